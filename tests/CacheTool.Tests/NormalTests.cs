/// <summary>
/// Runs the normal command on an 8×6 map described by a JSON spec of raw rasters, shade heights and
/// normal settings. One test checks the per-pixel RGB output for a steady slope. The other checks
/// that a regions raster whose colour matches no sector is refused.
/// </summary>
public class NormalTests
{
    /// <summary>
    /// The two sectors register red and blue, exactly the colours WriteRasters puts in regions.raw;
    /// shade_heights lists 0 to 255 in order.
    /// </summary>
    private static object Spec(string regions) => new
    {
        width = 8,
        height = 6,
        height_raw = "height.raw",
        geography_raw = "geography.raw",
        regions_raw = regions,
        shade_heights = Enumerable.Range(0, 256).ToArray(),
        sectors = new[] { new { color = "#FF0000", kind = 0 }, new { color = "#0000FF", kind = 1 } },
        normal_settings = new Dictionary<string, object>
        {
            ["sampleRadius"] = 2, ["heightStrength"] = 2.6, ["baseContribution"] = 1, ["diagonalWeight"] = 0.65,
            ["distanceFalloff"] = 1.5, ["preBlurIterations"] = 1, ["preBlurStrength"] = 0.45, ["detailIterations"] = 2,
            ["maxDetailIterations"] = 2, ["detailStrength"] = 0.4, ["geoChunkBlendPercent"] = 50, ["minNormalZ"] = 0.3,
            ["maxGradient"] = 18, ["heightDifferenceThreshold"] = 0.003, ["skipGeoForWater"] = true
        }
    };

    private static void WriteRasters(Cli cli)
    {
        // Heights rise to the right; the left half is land (red), the right half sea (blue).
        cli.Write("height.raw", Enumerable.Range(0, 48).Select(pixel => (byte)(pixel % 8 * 30)).ToArray());
        // Three bytes per pixel whose first byte is pixel×5, at most 235, so it stays within a
        // byte. The heights above are column×30, from 0 at x 0 to 210 at x 7.
        cli.Write("geography.raw", Enumerable.Range(0, 48).SelectMany(pixel => new[] { (byte)(pixel * 5), (byte)100, (byte)50 }).ToArray());
        cli.Write("regions.raw", Enumerable.Range(0, 48).SelectMany(pixel => pixel % 8 < 4 ? new byte[] { 255, 0, 0 } : new byte[] { 0, 0, 255 }).ToArray());
    }

    [Fact]
    public void NormalWritesOneRgbNormalPerPixel()
    {
        using var cli = new Cli();
        WriteRasters(cli);
        cli.WriteJson("spec.json", Spec("regions.raw"));
        var (exit, result) = cli.Run("normal", "spec.json", "normal.rgb");
        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("prepared").GetBoolean());
        byte[] map = File.ReadAllBytes(cli.PathOf("normal.rgb"));
        Assert.Equal(8 * 6 * 3, map.Length);
        // A slope rising to the right tilts every interior normal left (red below 128) and keeps
        // it pointing up (blue above 128).
        for (int y = 0; y < 6; y++)
            for (int x = 1; x < 7; x++)
            {
                // Edge columns 0 and 7 are skipped; byte (y×8+x)×3 is the red channel and the byte
                // two further on is blue.
                Assert.True(map[(y * 8 + x) * 3] < 128);
                Assert.True(map[(y * 8 + x) * 3 + 2] > 128);
            }
    }

    [Fact]
    public void NormalRefusesARegionColourThatNoSectorRegisters()
    {
        using var cli = new Cli();
        WriteRasters(cli);
        // Every pixel is (1, 2, 3), which matches neither sector colour.
        cli.Write("unknown.raw", Enumerable.Range(0, 48).SelectMany(_ => new byte[] { 1, 2, 3 }).ToArray());
        cli.WriteJson("spec.json", Spec("unknown.raw"));
        var (exit, result) = cli.Run("normal", "spec.json", "normal.rgb");
        Assert.Equal(1, exit);
        // The check runs inside Parallel.For, so the message comes wrapped in an AggregateException's.
        Assert.Contains("RegionsTexture contains an unregistered color.", result.GetProperty("error").GetString());
    }
}
