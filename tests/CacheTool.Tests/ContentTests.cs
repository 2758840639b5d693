/*
 * Drives the content command end to end. Authored writes a small authoring JSON into a scratch
 * directory, along with the PNG, Ogg and context files it names. The content command packs them
 * into content.zip, and references then checks that archive against context.json. The defaults
 * make both commands succeed. Each failure test changes one input: a banner media id with no media
 * entry, a PNG with a trailing byte, or a music path with backslash segments.
 */
using System.Buffers.Binary;
using System.IO.Compression;

public class ContentTests
{
    /// <summary>
    /// A one-colour RGB PNG. Nothing on this path checks chunk CRCs, so they are left zero.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        // A chunk is a big-endian data length, four ASCII type bytes, the data, and four CRC bytes
        // that stay zero; hence the data length plus 12.
        static byte[] Chunk(string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            return chunk;
        }
        // The 13-byte IHDR: width, height, bit depth 8 and colour type 2 (truecolour RGB), with
        // compression, filter and interlace left 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        using var pixels = new MemoryStream();
        // Each row is filter byte 0 and width×3 zero bytes, so the image is black; a 16×16 image
        // is 16×49 = 784 bytes before compression. The zlib stream leaves pixels open, and it is
        // disposed before ToArray so that its compressed output is flushed.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            for (int y = 0; y < height; y++) { zlib.WriteByte(0); zlib.Write(new byte[width * 3]); }
        return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }
            .Concat(Chunk("IHDR", header)).Concat(Chunk("IDAT", pixels.ToArray())).Concat(Chunk("IEND", [])).ToArray();
    }

    /// <summary>
    /// One item of each content kind. Decision media has only id 1, so any other bannerMediaId
    /// names missing media. The one musicPath is shared by all four audio lists.
    /// </summary>
    private static object Authoring(int bannerMediaId, string musicPath) => new
    {
        Ui = new { CurrencySymbol = "Cr", Icons = new object[] { new { Id = 1, File = "icon.png", LegacyName = "money" }, new { Id = 32, File = "cursor.png", LegacyName = "cursor", CursorHotspot = new[] { 1, 2 } } } },
        DifficultyProfiles = new[] { new { Id = "3f2504e0-4f89-11d3-9a0c-0305e82c3301", EnglishName = "Normal", EnglishDescription = "Even odds.", ColorHex = "#9BAAB7", Behavior = new[] { 0, 10, -10, 0, 0, 0, 0, 0, 0, 0, 50, -50 } } },
        Localization = new[] { new { Language = "English", Entries = new[] { new { Key = "greeting", Value = "Hello" } } } },
        Leaders = new { Names = new[] { new { CountryId = 1, Name = "Ada Lind" }, new { CountryId = 2, Name = "Bo Varg" } } },
        News = new
        {
            Definitions = new[] { new { Id = 1, Kind = AwNewsKind.Ordinary, SenderCountryId = 1, WholeWorld = true, ScenarioActions = true, Title = new { Value = "Roads opened" }, Body = new { Value = "The new roads are open." },
                PublishActions = new[] { new { Kind = AwNewsActionKind.AddTreasury, TargetCountryId = 1, Value = 500 } } } },
            Events = new[] { new { Id = 1, NewsId = 1, Condition = AwHistoricalEventConditionKind.AbsoluteDayReached, Threshold = 30 } }
        },
        PoliticalWorld = new { Zones = new[] { new { ZoneId = 1, OwnerCountryId = 1, RegionIds = new[] { 10 } } } },
        Formations = new { Revision = 1, Definitions = new[] { new { Id = 1, Name = "Union", Enabled = true, ResultCountryId = 1, AllowedCountries = new[] { 1, 2 },
            Requirements = new { Id = 1, Kind = AwFormationRequirementKind.Stability, Value = 10 } } } },
        Decisions = new
        {
            Definitions = new[] { new { Id = 1, Enabled = true, AllCountries = true, Name = "Public works", BannerMediaId = bannerMediaId,
                Requirements = new { Id = 1, Kind = AwFormationRequirementKind.HasFormed, ReferenceId = 1 }, Costs = new[] { new { Kind = AwDecisionCostKind.Treasury, Amount = 100 } } } },
            Media = new[] { new { Id = 1, Name = "banner", File = "banner.png" } }
        },
        Audio = new
        {
            Music = new[] { new { Path = musicPath, File = "theme.ogg" } },
            MusicSettings = new[] { new { Path = musicPath, SceneUsage = 1, Volume = 0.8 } },
            MusicCategories = new[] { new { Path = musicPath, Category = "calm" } },
            MusicCategoryPriorities = new[] { new { Category = "calm", Priority = 1 } }
        }
    };

    private static Cli Authored(int bannerMediaId = 1, byte[] icon = null, string musicPath = "music/theme.ogg")
    {
        var cli = new Cli();
        cli.Write("icon.png", icon ?? Png(16, 16));
        cli.Write("cursor.png", Png(32, 32));
        cli.Write("banner.png", Png(64, 32));
        // Only the four-byte Ogg capture pattern followed by 60 zero bytes.
        cli.Write("theme.ogg", "OggS"u8.ToArray().Concat(new byte[60]).ToArray());
        cli.WriteJson("authoring.json", Authoring(bannerMediaId, musicPath));
        // Countries 1 and 2 match the country ids used by the leaders, news, zone and formation in
        // the authoring.
        cli.WriteJson("context.json", new { schema = 1, countries = new[] { 1, 2 }, sectors = new[] { new[] { 10, 0 }, new[] { 11, 0 }, new[] { 500, 1 } } });
        return cli;
    }

    [Fact]
    public void ContentBuildsAnArchiveThatReferencesAccepts()
    {
        using var cli = Authored();
        var (exit, result) = cli.Run("content", "authoring.json", "content.zip");
        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("prepared").GetBoolean());
        // Compared in order. Profile names drop the GUID's hyphens, icon ids 1 and 32 are padded
        // to four digits, and loc_ takes the language name.
        Assert.Equal(new[]
        {
            "audio_music.bin", "audio_music_categories.bin", "audio_music_settings.bin", "country_decision_media.bin",
            "country_decisions.bin", "country_formations.bin", "difficulty_profile_3f2504e04f8911d39a0c0305e82c3301.bin",
            "leader_portraits.bin", "leaders.bin", "loc_English.bin", "news.bin", "political_world.bin", "ui_currency.bin",
            "ui_icon_0001.bin", "ui_icon_0032.bin"
        }, result.GetProperty("authoring_entries").EnumerateArray().Select(name => name.GetString()));
        (exit, result) = cli.Run("references", "content.zip", "context.json");
        // The second run reads the content.zip that the first run wrote into the same directory.
        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("references_validated").GetBoolean());
    }

    [Fact]
    public void ContentRefusesADecisionWhoseBannerIsMissing()
    {
        using var cli = Authored(bannerMediaId: 2);
        var (exit, result) = cli.Run("content", "authoring.json", "content.zip");
        Assert.Equal(1, exit);
        Assert.Equal("Decision refers to missing media.", result.GetProperty("error").GetString());
        // A refused build leaves no partial archive behind.
        Assert.False(File.Exists(cli.PathOf("content.zip")));
    }

    [Fact]
    public void ReferencesRefusesAUiIconPngWithBytesAfterItsEnd()
    {
        // One extra byte after IEND: content still succeeds, and only references rejects it.
        using var cli = Authored(icon: Png(16, 16).Append((byte)0).ToArray());
        Assert.Equal(0, cli.Run("content", "authoring.json", "content.zip").Exit);
        var (exit, result) = cli.Run("references", "content.zip", "context.json");
        Assert.Equal(1, exit);
        Assert.Equal("ui_icon_0001.bin: UI image PNG is malformed.", result.GetProperty("error").GetString());
    }

    [Fact]
    public void ReferencesRefusesAnAudioPathThatLeavesItsFolderThroughBackslashes()
    {
        // One path climbs two folders with backslash .. segments, the other starts with two
        // backslashes. Each gets its own Cli, so the runs share no files.
        foreach (string path in new[] { "music\\..\\..\\theme.ogg", "\\\\host\\share\\theme.ogg" })
        {
            using var cli = Authored(musicPath: path);
            Assert.Equal(0, cli.Run("content", "authoring.json", "content.zip").Exit);
            var (exit, result) = cli.Run("references", "content.zip", "context.json");
            Assert.Equal(1, exit);
            Assert.Equal("audio entries: Audio path is not a safe relative .ogg path.", result.GetProperty("error").GetString());
        }
    }
}
