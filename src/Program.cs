/*
 * A command-line tool. Three-argument forms with a subcommand name run the references, content,
 * world-distance, world and normal tools. Any other three-argument call builds the country text
 * caches. That default path reads binary map geometry and JSON control settings from a zip archive
 * and region memberships from a JSON file. It then builds prepared country text data and writes
 * two cache files into a directory that must not yet exist. Every outcome, success or failure, is
 * reported through AwLogGate.Log, with exit code 0 or 1.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

internal static class Program
{
    /// <summary>
    /// Reads a count-prefixed int array. The count must be between 0 and maximum and must fit in
    /// the bytes left in the stream, so a corrupt count fails before any large allocation. For
    /// example, a maximum of 1001 accepts up to 1001 values, which need 4004 remaining bytes.
    /// </summary>
    private static int[] Ints(BinaryReader reader, int maximum)
    {
        var count = reader.ReadInt32();
        // The multiplication is done in long so that a large count cannot overflow into a small
        // size.
        if (count < 0 || count > maximum || (long)count * sizeof(int) > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid geometry array length.");
        var values = new int[count];
        for (var i = 0; i < count; i++) values[i] = reader.ReadInt32();
        return values;
    }

    private static int Main(string[] args)
    {
        try
        {
            // Each subcommand needs exactly three arguments, so a subcommand name with a different
            // count falls through to the argument check below.
            if (args.Length == 3 && args[0] == "references")
            {
                AwLogGate.Log(ReferenceValidation.Run(args[1], args[2]));
                return 0;
            }
            if (args.Length == 3 && args[0] == "content")
            {
                AwLogGate.Log(ContentAuthoring.Run(args[1], args[2]));
                return 0;
            }
            if (args.Length == 3 && args[0] == "world-distance")
            {
                WorldCaches.RunOwnershipDistance(args[1], args[2]);
                AwLogGate.Log(new CacheToolResult { prepared = true, game_required = false });
                return 0;
            }
            if (args.Length == 3 && args[0] == "world")
            {
                WorldCaches.Run(args[1], args[2]);
                AwLogGate.Log(new CacheToolResult { prepared = true, game_required = false });
                return 0;
            }
            if (args.Length == 3 && args[0] == "normal")
            {
                StudioNormalGenerator.Run(args[1], args[2]);
                AwLogGate.Log(new CacheToolResult { prepared = true, game_required = false });
                return 0;
            }
            if (args.Length != 3) throw new ArgumentException("Expected cache-data.zip, membership.json and a new output directory.");

            using var archive = ZipFile.OpenRead(args[0]);
            // The null-forgiving operator means a missing entry throws on Open. The catch block
            // reports that as a failure.
            using var geometry = archive.GetEntry("geometry.bin")!.Open();
            using var memory = new MemoryStream();
            geometry.CopyTo(memory);
            memory.Position = 0;
            using var reader = new BinaryReader(memory);
            // The header value must match exactly before any field is trusted.
            if (reader.ReadInt32() != 0x41474B31) throw new InvalidDataException("Unsupported geometry reference.");
            var width = reader.ReadInt32();
            var height = reader.ReadInt32();
            var maxSector = reader.ReadInt32();
            // These bounds cap the array limits below. For example, width*height is at most
            // 8192*8192 = 67,108,864, which still fits in an int.
            if (width < 1 || height < 1 || width > 8192 || height > 8192 || maxSector < 1 || maxSector > 500000)
                throw new InvalidDataException("Invalid geometry reference dimensions.");
            var data = new MapSettings.SectorStaticData
            {
                maxSectorId = maxSector,
                regionWidth = width,
                regionHeight = height,
                sectorIdToColorKey = Ints(reader, maxSector + 1)
            };
            var typeCount = reader.ReadInt32();
            // The type table has one byte per sector ID from 0 to maxSector, so it must have
            // exactly maxSector+1 entries.
            if (typeCount != maxSector + 1) throw new InvalidDataException("Invalid sector type count.");
            data.sectorIdToType = reader.ReadBytes(typeCount);
            data.sectorSpanOffsets = Ints(reader, maxSector + 1);
            data.sectorSpanCounts = Ints(reader, maxSector + 1);
            // The arrays must be read in exactly this order, because the stream has no field tags.
            data.spanStarts = Ints(reader, width * height);
            data.spanLengths = Ints(reader, width * height);
            var graph = new MapSettings.SectorGraphCache
            {
                sectorIdToNodeIndex = Ints(reader, maxSector + 1),
                nodeIndexToSectorId = Ints(reader, maxSector),
                neighborOffsets = Ints(reader, maxSector + 1),
                neighborIndices = Ints(reader, maxSector * 128)
            };
            // Bytes left over after the last array mean the layout does not match, so the input is
            // rejected.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
                throw new InvalidDataException("Unexpected geometry reference bytes.");

            using var controlEntry = archive.GetEntry("control.json")!.Open();
            var control = JsonSerializer.Deserialize(
                controlEntry,
                CacheJsonContext.Default.MapControlSettings)!;
            using var membershipInput = File.OpenRead(args[1]);
            // Each membership key becomes both the country ID and the source ID, and its value
            // becomes the region list.
            var sources = JsonSerializer.Deserialize(
                membershipInput,
                CacheJsonContext.Default.CountryMembership)!
                .Select(pair => new DualSpriteShaderController.CountryTextPreparedSource
                {
                    CountryId = pair.Key,
                    SourceId = pair.Key,
                    RegionIds = pair.Value
                })
                .ToArray();
            // The directory check runs before the expensive build, so a clash fails early. The
            // directory is created only after the build succeeds.
            if (Directory.Exists(args[2])) throw new IOException("The geometry output directory must be new.");
            var prepared = DualSpriteShaderController.BuildPreparedCountryTextCaches(
                data,
                graph,
                control,
                sources,
                null,
                default);
            Directory.CreateDirectory(args[2]);
            using (var stream = File.Create(Path.Combine(args[2], "scene_countryTextRegionCache.bin")))
            using (var writer = new BinaryWriter(stream))
                Writers.WriteCountryTextRegionCacheData(
                    writer,
                    prepared.LayoutSchema,
                    prepared.Regions,
                    prepared.Moments);
            // The layout geometry cache is written with an empty list of source signatures.
            using (var stream = File.Create(Path.Combine(args[2], "scene_countryTextLayoutGeometryCache.bin")))
            using (var writer = new BinaryWriter(stream))
                Writers.WriteCountryTextLayoutGeometryCacheData(
                    writer,
                    Array.Empty<DualSpriteShaderController.CountryTextLayoutSourceSignatureData>(),
                    prepared.Geometry);
            AwLogGate.Log(new CacheToolResult
            {
                prepared = true,
                countries = prepared.Regions.Length,
                moments = prepared.Moments.Length,
                game_required = false
            });
            return 0;
        }
        catch (Exception exception)
        {
            // Any exception is reported with prepared set to false and its message, and the tool
            // exits with 1.
            AwLogGate.Log(new CacheToolResult { prepared = false, error = exception.Message });
            return 1;
        }
    }
}
