/// <summary>
/// Builds a small synthetic world on disk and runs the CLI's world and world-distance commands
/// against it, checking the exit code, the JSON result and the files in the output directory.
/// WriteWorld writes five raw rasters and a world.json that names them, and every test calls it
/// before Run. The strayColour flag places one pixel whose colour no sector lists, which the world
/// command must refuse without creating any output. The first test also reads back the river
/// rendering cache to check the size of the water style grid.
/// </summary>
public class WorldTests
{
    /// <summary>
    /// A 64×64 world in 2×2 chunks: three land sectors, a sea, an ocean and a lake, each colour in
    /// its kind's hue range, with a river through land sector 1.
    /// </summary>
    private static void WriteWorld(Cli cli, bool strayColour = false)
    {
        // Kind 0 is land and any other kind is water (see the water flag below). Water sectors
        // have owner 0. Together the rectangles cover every pixel of the 64×64 map.
        var sectors = new (int Id, int Kind, int Colour, int X0, int X1, int Y0, int Y1, int Owner)[]
        {
            (1, 0, 0xC03030, 0, 15, 0, 31, 1), (2, 0, 0xC06030, 16, 31, 0, 31, 1), (3, 0, 0xC09030, 0, 31, 32, 47, 2),
            (4, 1, 0x3060C0, 32, 63, 0, 31, 0), (5, 2, 0xA030C0, 32, 63, 32, 63, 0), (6, 3, 0x30C030, 0, 31, 48, 63, 0)
        };
        var regions = new List<byte>();
        var rivers = new List<byte>();
        var biomes = new List<byte>();
        var heights = new List<byte>();
        var geography = new List<byte>();
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // First throws when no rectangle contains the pixel, so an edited sector table
                // must still leave no gaps.
                var sector = sectors.First(s => x >= s.X0 && x <= s.X1 && y >= s.Y0 && y <= s.Y1);
                // Pixel (40,40) lies in sector 5, and 0x123456 matches none of the six sector
                // colours.
                int colour = strayColour && x == 40 && y == 40 ? 0x123456 : sector.Colour;
                bool water = sector.Kind != 0;
                // Each pixel is stored as three bytes, red first, and each byte cast keeps the low
                // 8 bits: 0xC06030 gives C0, 60, 30.
                regions.AddRange(new[] { (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour });
                // Value 150 marks column x = 8 over rows 2–29, which lie inside land sector 1.
                // Other water pixels get 89 and other land pixels get 90.
                rivers.Add(x == 8 && y >= 2 && y <= 29 ? (byte)150 : water ? (byte)89 : (byte)90);
                biomes.Add(water ? (byte)1 : (byte)0);
                // Land heights vary from 100 to 149. For example, (10,45) in sector 3 gives 100 +
                // 55 % 50 = 105.
                heights.Add(water ? (byte)20 : (byte)(100 + (x + y) % 50));
                // x * 4 reaches at most 252, so the first two bytes never wrap. The third byte
                // stays at 120.
                geography.AddRange(new[] { (byte)(x * 4), (byte)(y * 4), (byte)120 });
            }
        cli.Write("regions.raw", regions.ToArray());
        cli.Write("rivers.raw", rivers.ToArray());
        cli.Write("biomes.raw", biomes.ToArray());
        cli.Write("height.raw", heights.ToArray());
        cli.Write("geography.raw", geography.ToArray());
        // Colours are written as '#' plus six hex digits, so 0xC03030 becomes "#C03030". The two
        // chunk widths and the two chunk heights each add up to 64, the size of the map.
        cli.WriteJson("world.json", new
        {
            width = 64,
            height = 64,
            horizontal_tiles = 1,
            chunk_widths = new[] { 32, 32 },
            chunk_heights = new[] { 32, 32 },
            sectors = sectors.Select(s => new { id = s.Id, kind = s.Kind, color = "#" + s.Colour.ToString("X6"), subregion_id = 0, owner = s.Owner }),
            regions_raw = "regions.raw",
            rivers_raw = "rivers.raw",
            biomes_raw = "biomes.raw",
            height_raw = "height.raw",
            geography_raw = "geography.raw",
            biomes = new[] { new { id = 1, gameplay = 0, color = "#22AA22" }, new { id = 2, gameplay = 1, color = "#2222AA" } },
            countries = new[] { new { id = 1, color = "#FF0000" }, new { id = 2, color = "#00FF00" } },
            control = new { hasTextAdvancedSettings = false, horizontalTiles = 1 }
        });
    }

    [Fact]
    public void WorldWritesEveryCacheWithTheRiverWaterStyle()
    {
        using var cli = new Cli();
        WriteWorld(cli);
        var (exit, result) = cli.Run("world", "world.json", "out");
        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("prepared").GetBoolean());
        var files = Directory.GetFiles(cli.PathOf("out")).Select(Path.GetFileName).ToHashSet();
        // The world command must write exactly 21 files into out.
        Assert.Equal(21, files.Count);
        Assert.Contains("sector_terrain.bin", files);
        Assert.Contains("scene_countryTextRegionCache.bin", files);
        // The water style is averaged from geography under the river raster's water pixels,
        // read chunk by chunk.
        using var stream = File.OpenRead(cli.PathOf("out/scene_river_rendering.bin"));
        var rendering = AwRiverRenderData.Read(stream, default);
        Assert.NotEmpty(rendering.Segments);
        // The grid width must equal the 64-pixel map width, with 3 bytes per cell.
        Assert.Equal(64, rendering.WaterStyleWidth);
        Assert.Equal(64 * rendering.WaterStyleHeight * 3, rendering.WaterStyle.Length);
    }

    [Fact]
    public void WorldDistanceWritesOnlyTheOwnershipDistanceTextures()
    {
        using var cli = new Cli();
        WriteWorld(cli);
        var (exit, result) = cli.Run("world-distance", "world.json", "out");
        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("prepared").GetBoolean());
        // The distance command writes exactly this one file and none of the 21 from the full
        // command.
        Assert.Equal(new[] { "scene_ownershipDistanceTextures.bin" }, Directory.GetFiles(cli.PathOf("out")).Select(Path.GetFileName));
    }

    [Fact]
    public void WorldRefusesAColourThatNoSectorRegisters()
    {
        using var cli = new Cli();
        WriteWorld(cli, strayColour: true);
        var (exit, result) = cli.Run("world", "world.json", "out");
        Assert.Equal(1, exit);
        Assert.Equal("The province map contains an unregistered RGB color.", result.GetProperty("error").GetString());
        // After the refusal the output directory must not exist, so no partial cache is left
        // behind.
        Assert.False(Directory.Exists(cli.PathOf("out")));
    }
}
