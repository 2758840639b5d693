/*
 * Hand-builds a cache-data.zip holding a geometry.bin for a 16×16 map and a control.json. It then
 * runs the tool's default command on that archive, a JSON map from country id to sector ids, and
 * an output directory name. One test reads back the head of the region cache. The other checks
 * that sea sectors and an existing output directory are refused.
 */
using System.IO.Compression;

public class DefaultCommandTests
{
    /// <summary>
    /// A 16×16 map of five rectangles: 1 to 4 land, 5 sea, one span a row, node index id − 1.
    /// </summary>
    private static void WriteCacheData(Cli cli)
    {
        // Bounds are inclusive, so rectangle 4 spans x 8 to 11, four pixels per row.
        var rectangles = new Dictionary<int, (int X0, int X1, int Y0, int Y1)>
        {
            [1] = (0, 7, 0, 7), [2] = (8, 15, 0, 7), [3] = (0, 7, 8, 15), [4] = (8, 11, 8, 15), [5] = (12, 15, 8, 15)
        };
        var neighbors = new Dictionary<int, int[]> { [1] = [2, 3], [2] = [1, 4, 5], [3] = [1, 4], [4] = [2, 3, 5], [5] = [2, 4] };
        var spanOffsets = new int[6];
        var spanCounts = new int[6];
        var starts = new List<int>();
        var lengths = new List<int>();
        for (int id = 1; id <= 5; id++)
        {
            var (x0, x1, y0, y1) = rectangles[id];
            // Slot 0 of spanOffsets and spanCounts stays 0, so both arrays are indexed by id. Each
            // row becomes one span starting at y×16+x0; for example, rectangle 2's first span
            // starts at 8 with length 8.
            spanOffsets[id] = starts.Count;
            spanCounts[id] = y1 - y0 + 1;
            for (int y = y0; y <= y1; y++) { starts.Add(y * 16 + x0); lengths.Add(x1 - x0 + 1); }
        }
        var offsets = new List<int>();
        var indices = new List<int>();
        // Adjacency in offset form: node i's neighbours are indices[offsets[i]] up to
        // indices[offsets[i+1]], so a final offset closes the list. Node 0 (id 1) gets indices 1
        // and 2.
        for (int id = 1; id <= 5; id++) { offsets.Add(indices.Count); indices.AddRange(neighbors[id].Select(n => n - 1)); }
        offsets.Add(indices.Count);

        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, System.Text.Encoding.UTF8, true))
        {
            void Ints(IReadOnlyCollection<int> values) { writer.Write(values.Count); foreach (int value in values) writer.Write(value); }
            writer.Write(0x41474B31);
            writer.Write(16);
            writer.Write(16);
            writer.Write(5);
            Ints([0, 0x100020, 0x200020, 0x300020, 0x400020, 0x500020]);
            writer.Write(6);
            // Only the last byte, for id 5, is set, matching the one sea rectangle.
            writer.Write(new byte[] { 0, 0, 0, 0, 0, 1 });
            Ints(spanOffsets);
            Ints(spanCounts);
            Ints(starts);
            Ints(lengths);
            // Id to node index (id − 1, with −1 for the unused slot 0), then node index back to
            // id.
            Ints([-1, 0, 1, 2, 3, 4]);
            Ints([1, 2, 3, 4, 5]);
            Ints(offsets);
            Ints(indices);
        }
        using var archive = ZipFile.Open(cli.PathOf("cache-data.zip"), ZipArchiveMode.Create);
        using (var entry = archive.CreateEntry("geometry.bin").Open()) entry.Write(memory.ToArray());
        using (var entry = new StreamWriter(archive.CreateEntry("control.json").Open()))
            entry.Write("{\"hasTextAdvancedSettings\":false,\"horizontalTiles\":1}");
    }

    [Fact]
    public void DefaultCommandWritesCountryTextCaches()
    {
        using var cli = new Cli();
        WriteCacheData(cli);
        // Countries 1 and 2 own sectors 1, 2 and 3, 4, four sectors in all, which the moments
        // count of 4 asserts.
        File.WriteAllText(cli.PathOf("membership.json"), "{\"1\":[1,2],\"2\":[3,4]}");
        var (exit, result) = cli.Run("cache-data.zip", "membership.json", "out");
        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("prepared").GetBoolean());
        Assert.Equal(2, result.GetProperty("countries").GetInt32());
        Assert.Equal(4, result.GetProperty("moments").GetInt32());
        // The region cache holds the layout schema, then the two countries in id order.
        using var reader = new BinaryReader(File.OpenRead(cli.PathOf("out/scene_countryTextRegionCache.bin")));
        reader.ReadUInt64();
        Assert.Equal(2, reader.ReadInt32());
        // The first country id, read as a 16-bit value.
        Assert.Equal(1, reader.ReadUInt16());
        // Two empty arrays would make the geometry cache exactly eight bytes, so a longer file
        // means some item was written.
        Assert.True(new FileInfo(cli.PathOf("out/scene_countryTextLayoutGeometryCache.bin")).Length > 8);
    }

    [Fact]
    public void DefaultCommandRefusesSeaMembershipAndAnExistingOutput()
    {
        using var cli = new Cli();
        WriteCacheData(cli);
        File.WriteAllText(cli.PathOf("sea.json"), "{\"1\":[1,5]}");
        var (exit, result) = cli.Run("cache-data.zip", "sea.json", "out");
        Assert.Equal(1, exit);
        Assert.False(result.GetProperty("prepared").GetBoolean());
        Assert.Equal("Country text membership contains an invalid land sector ID.", result.GetProperty("error").GetString());
        // A refused run creates no output directory.
        Assert.False(Directory.Exists(cli.PathOf("out")));

        Directory.CreateDirectory(cli.PathOf("out"));
        File.WriteAllText(cli.PathOf("membership.json"), "{\"1\":[1,2]}");
        (exit, result) = cli.Run("cache-data.zip", "membership.json", "out");
        Assert.Equal(1, exit);
        Assert.Equal("The geometry output directory must be new.", result.GetProperty("error").GetString());
    }
}
