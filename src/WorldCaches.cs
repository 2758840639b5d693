/*
 * Turns a JSON world description plus raw raster files into a new directory of binary world
 * caches, stopping with InvalidDataException at the first inconsistency. Run parses sizes and
 * sector records into arrays indexed by sector ID and checks every province pixel against the
 * registered colors. It then cuts the province raster into chunks and scans it row by row for
 * spans, perimeters, boundary counts and adjacency edges. Those results feed the sector graph,
 * neighbor, boundary, battle raster, bounds, visual boundary, terrain, ownership and label caches,
 * with river, texture and ownership-distance files built alongside. RunOwnershipDistance repeats
 * the shared checks and writes only the ownership-distance textures.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine;

/// <summary>
/// Rebuilds every gameplay world cache at a runtime-mod resolution.
/// </summary>
public static class WorldCaches
{
    /// <summary>
    /// Written as the leading int of scene_battleSectorRasterCache.bin when the cache has entries
    /// and runs; an empty cache is written as a single 0 instead.
    /// </summary>
    private const int BattleSectorRasterCacheFormatV2 = -16;

    /// <summary>
    /// Shared by both entry points before any chunk sizes are read. Example: 4096 by 2048 with 1
    /// copy passes, while 4098 fails because 4098 % 4 is 2. With at most 8192 by 8192, width *
    /// height * 3 stays below int.MaxValue, so the later checked multiplications do not overflow
    /// for accepted sizes.
    /// </summary>
    private static void ValidateWorldDimensions(int width, int height, int horizontalTiles)
    {
        if (width < 64 || height < 64 || width > 8192 || height > 8192 || width % 4 != 0 || height % 4 != 0)
        {
            throw new InvalidDataException("World dimensions must be multiples of four from 64 through 8192.");
        }
        if (horizontalTiles < 1 || horizontalTiles > 16)
        {
            throw new InvalidDataException("Horizontal map copies must be an integer from 1 to 16.");
        }
    }

    /// <summary>
    /// Reads a JSON array of integers in document order; an empty array yields an empty array, and
    /// a non-array or non-integer element makes System.Text.Json throw.
    /// </summary>
    private static int[] Axis(JsonElement values)
    {
        return values.EnumerateArray().Select(v => v.GetInt32()).ToArray();
    }

    /// <summary>
    /// Parses a hex color string after removing leading '#' characters, so "#FF8000" becomes
    /// 0xFF8000, which is 16744448. Callers unpack the result as 0xRRGGBB.
    /// </summary>
    private static int Rgb(JsonElement value)
    {
        return Convert.ToInt32(value.GetString().TrimStart('#'), 16);
    }

    /// <summary>
    /// Loads the raw file whose path is stored under key and requires the exact byte length.
    /// Example: a 4096 by 2048 RGB layer must hold 4096 * 2048 * 3 = 25165824 bytes; any other size
    /// stops the run before the bytes are used.
    /// </summary>
    private static byte[] Raster(JsonElement spec, string key, int length)
    {
        byte[] bytes = File.ReadAllBytes(spec.GetProperty(key).GetString());
        if (bytes.Length != length)
        {
            throw new InvalidDataException(key + " does not match the world dimensions.");
        }
        return bytes;
    }

    /// <summary>
    /// Creates or overwrites folder/name and hands a BinaryWriter to action; the using declarations
    /// dispose writer and stream when action returns, so each file is complete before the next Save
    /// starts.
    /// </summary>
    private static void Save(string folder, string name, Action<BinaryWriter> action)
    {
        using FileStream stream = File.Create(Path.Combine(folder, name));
        using BinaryWriter writer = new BinaryWriter(stream);
        action(writer);
    }

    /// <summary>
    /// Steps run in a fixed order: size and sector validation, the province color check, chunking,
    /// the row scan in BuildSectorStaticData, graph coloring, and only then directory creation and
    /// the cache writes. Later writes depend on earlier results, such as the boundary cache on the
    /// neighbor cache and both bounds caches on the battle raster cache.
    /// </summary>
    public static void Run(string input, string output)
    {
        // Refuses an existing directory, so caches from an earlier run are not left beside new
        // ones; the directory itself is created later, after most validation.
        if (Directory.Exists(output))
        {
            throw new IOException("Select a new world cache output directory.");
        }

        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(input));
        JsonElement root = document.RootElement;
        int width = root.GetProperty("width").GetInt32();
        int height = root.GetProperty("height").GetInt32();
        int horizontalTiles = root.GetProperty("horizontal_tiles").GetInt32();
        ValidateWorldDimensions(width, height, horizontalTiles);
        int[] chunkWidths = Axis(root.GetProperty("chunk_widths"));
        int[] chunkHeights = Axis(root.GetProperty("chunk_heights"));
        // Each chunk side must be 1..1024 and each axis must add up to the world size. Example:
        // width 4096 works as four 1024-wide chunks; three would sum to 3072 and fail. An empty
        // axis sums to 0 and fails too, since the world is at least 64 wide.
        if (chunkWidths.Any(value => value < 1 || value > 1024) ||
            chunkHeights.Any(value => value < 1 || value > 1024) ||
            chunkWidths.Sum() != width || chunkHeights.Sum() != height)
        {
            throw new InvalidDataException("Invalid world chunk dimensions.");
        }

        // Between 1 and 500000 sector records are accepted.
        JsonElement[] sectors = root.GetProperty("sectors").EnumerateArray().ToArray();
        if (sectors.Length < 1 || sectors.Length > 500000)
        {
            throw new InvalidDataException("Invalid world sector count.");
        }
        // The largest ID sizes every per-sector array below, so IDs index directly and slot 0
        // stays unused. Only the largest ID is range-checked here; the remaining records are
        // checked one by one in the loop.
        int maxId = sectors.Max(v => v.GetProperty("id").GetInt32());
        if (maxId < 1 || maxId > 500000)
        {
            throw new InvalidDataException("Sector IDs must be within 1..500000.");
        }

        // A zero in colors marks an ID not yet seen, which the loop uses to detect repeated IDs,
        // since accepted colors are positive.
        int[] colors = new int[maxId + 1];
        byte[] types = new byte[maxId + 1];
        int[] subregions = new int[maxId + 1];
        ushort[] owners = new ushort[maxId + 1];
        Dictionary<int, int> colorToId = new Dictionary<int, int>();
        foreach (JsonElement item in sectors)
        {
            int id = item.GetProperty("id").GetInt32();
            int rgb = Rgb(item.GetProperty("color"));
            int kind = item.GetProperty("kind").GetInt32();
            // Rejects non-positive IDs, non-positive colors, kinds outside 0..3, a repeated ID
            // (colors[id] already set) and a repeated color (TryAdd fails). TryAdd is tested last,
            // so the dictionary only gains an entry when the other tests pass.
            if (id < 1 || id > maxId || rgb <= 0 || kind < 0 || kind > 3 || colors[id] != 0 || !colorToId.TryAdd(rgb, id))
            {
                throw new InvalidDataException("Sector IDs and RGB colors must be unique and nonzero.");
            }
            // Unpacks 0xRRGGBB into an opaque Color32 so the engine's hue range for the sector
            // type can be checked.
            Color32 color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            if (!RegionColorUtil.IsColorInTypeRange((MapSettings.RegionType)kind, color))
            {
                throw new InvalidDataException("Sector " + id + " RGB color is outside the engine hue range for its sector type.");
            }
            colors[id] = rgb;
            types[id] = (byte)kind;
            subregions[id] = item.GetProperty("subregion_id").GetInt32();
            // GetUInt16 throws for an owner outside 0..65535.
            owners[id] = item.GetProperty("owner").GetUInt16();
        }

        // The province raster is row-major with three bytes per pixel. Every pixel must carry a
        // registered color; since colors must be positive, a pure black pixel fails this check.
        byte[] rgbRaster = Raster(root, "regions_raw", checked(width * height * 3));
        for (int offset=0; offset<rgbRaster.Length; offset += 3)
        {
            if (!colorToId.ContainsKey((rgbRaster[offset] << 16) | (rgbRaster[offset + 1] << 8) | rgbRaster[offset + 2]))
            {
                throw new InvalidDataException("The province map contains an unregistered RGB color.");
            }
        }

        // Cuts the province raster into a grid of chunk copies in row-major order, so Index equals
        // the chunk's position in the list; the region texture cache later writes them in this
        // order.
        List<RuntimeModDerivedRegionChunk> chunks = new List<RuntimeModDerivedRegionChunk>();
        int chunkY = 0;
        for (int by=0; by<chunkHeights.Length; by++)
        {
            int chunkX = 0;
            for (int bx=0; bx<chunkWidths.Length; bx++)
            {
                byte[] rgb = new byte[checked(chunkWidths[bx] * chunkHeights[by] * 3)];
                for (int y=0; y<chunkHeights[by]; y++)
                {
                    // Copies one chunk row per call. Example: in a 4096-wide world, row y of the
                    // chunk at offset (1024, 512) starts at byte ((512 + y) * 4096 + 1024) * 3 of
                    // the full raster and at y * chunkWidth * 3 in the chunk.
                    Buffer.BlockCopy(rgbRaster, ((chunkY + y) * width + chunkX) * 3,
                        rgb, y * chunkWidths[bx] * 3, chunkWidths[bx] * 3);
                }
                chunks.Add(new RuntimeModDerivedRegionChunk
                {
                    Index = chunks.Count,
                    ChunkX = bx,
                    ChunkY = by,
                    OffsetX = chunkX,
                    OffsetY = chunkY,
                    Width = chunkWidths[bx],
                    Height = chunkHeights[by],
                    Rgb = rgb
                });
                // chunkX and chunkY accumulate the widths and heights already placed, giving each
                // chunk's pixel offset.
                chunkX += chunkWidths[bx];
            }
            chunkY += chunkHeights[by];
        }

        // The chunk-list constructor leaves Width and Height at 0, so SetDimensions must run
        // before the scan; with 0 the row buffers would be empty and no sector would be found.
        RuntimeModDerivedMap map = new RuntimeModDerivedMap(chunks);
        map.SetDimensions(width, height);
        // Horizontal wrapping is on whenever more than one horizontal copy is requested; the
        // default token never cancels.
        MapSettings.SectorStaticData data = BuildSectorStaticData(
            map,
            horizontalTiles > 1, maxId, colors, types, colorToId, default,
            out HashSet<long> edges,
            out HashSet<int> activeIds,
            out int[] battleBoundaryCounts,
            out int[] battleBoundaryNeighborCounts);
        // activeIds holds only IDs found on the raster, all of them registered, so equal counts
        // mean every registered sector has at least one pixel.
        if (activeIds.Count != sectors.Length)
        {
            throw new InvalidDataException("Every registered sector must have pixels in the province map.");
        }
        // The graph's neighbor lists come from the same edge set as the neighbor and boundary
        // caches written below.
        MapSettings.SectorGraphCache graph = BuildSectorGraphCache(maxId, colors, types, edges);
        graph.horizontalTopologyMode = data.horizontalTopologyMode;
        // Must run before the graph and ownership caches are written, since both store the
        // subregion color keys it fills in.
        PrepareGroupColors(graph, subregions);

        // Created only after the checks above; errors from here on happen after files already
        // exist in it, and the Directory.Exists check refuses that path on a retry.
        Directory.CreateDirectory(output);
        byte[] height8 = Raster(root, "height_raw", width * height);
        byte[] normals = new byte[checked(width * height * 3)];
        // height_scale defaults to 0.1 when absent.
        float scale = root.TryGetProperty("height_scale", out JsonElement scaleElement) ? scaleElement.GetSingle() : 0.1f;
        for (int y=0; y<height; y++)
        {
            for (int x=0; x<width; x++)
            {
                // Central differences of the height bytes, scaled by height_scale and halved. At
                // the map edge the index is clamped, so that side samples the pixel itself, and x
                // does not wrap even when horizontal copies are requested. Example: neighbors 120
                // and 100 with scale 0.1 give hx = 20 * 0.1 * 0.5 = 1.0.
                float hx = (height8[y * width + Math.Min(width - 1, x + 1)] - height8[y * width + Math.Max(0, x - 1)]) * scale * 0.5f;
                float hy = (height8[Math.Min(height - 1, y + 1) * width + x] - height8[Math.Max(0, y - 1) * width + x]) * scale * 0.5f;
                // The length of (-hx, -hy, 1). Dividing by it
                // normalizes the vector.
                float length = MathF.Sqrt(hx * hx + hy * hy + 1f);
                int dst = (y * width + x) * 3;
                // Maps each unit normal component from -1..1 to 0..255. Continuing the example
                // with hy = 0: length is about 1.414, red is round((0.5 - 0.354) * 255) = 37,
                // green 127.5 rounds to even 128 under MathF.Round, and blue is round(0.854 * 255)
                // = 218.
                normals[dst] = (byte)Math.Clamp((int)MathF.Round((0.5f - hx / length * 0.5f) * 255f), 0, 255);
                normals[dst + 1] = (byte)Math.Clamp((int)MathF.Round((0.5f - hy / length * 0.5f) * 255f), 0, 255);
                normals[dst + 2] = (byte)Math.Clamp((int)MathF.Round((0.5f + 0.5f / length) * 255f), 0, 255);
            }
        }
        // A supplied normal_raw replaces the computed normals for both normal.rgb and the normal
        // texture cache; the computed array is used only when the property is absent.
        byte[] bakedNormals = root.TryGetProperty("normal_raw", out _) ? Raster(root, "normal_raw", width * height * 3) : normals;
        File.WriteAllBytes(Path.Combine(output, "normal.rgb"), bakedNormals);
        // Writes the chunked geography and normal textures and their identical android copies.
        WritePortableTextureCaches(root, output, width, height, chunkWidths, chunkHeights, bakedNormals);

        // Each payload writer throws when its data is missing or empty, after its leading int is
        // already written, leaving that file partly written.
        Save(output, "sector_static.bin", writer => WriteSectorStaticDataPayload(writer, "sector_static.bin", data));
        Save(output, "sector_graph.bin", writer => WriteSectorGraphCachePayload(writer, "sector_graph.bin", graph));
        // Neighbor data is built first because the boundary cache copies its per-sector neighbor
        // lists.
        SectorNeighborCacheData neighbors = BuildNeighborCache(maxId, types, edges);
        Save(output, "serverbase_sectorNeighbors.bin", writer => WriteSectorNeighborCachePayload(writer, "serverbase_sectorNeighbors.bin", neighbors));
        Save(output, "serverbase_sectorBoundary.bin", writer => WriteSectorBoundaryCachePayload(
            writer, "serverbase_sectorBoundary.bin", BuildBoundaryCache(neighbors, activeIds, types)));
        // Reuses the chunked map and the span arrays from the scan; the scan's boundary counts
        // size the boundary arrays, and the build checks them again pixel by pixel.
        var battleSectorRasterCache = BuildRuntimeModBattleSectorRasterCache(
            map,
            data,
            colors,
            battleBoundaryCounts,
            battleBoundaryNeighborCounts,
            horizontalTiles,
            default);
        File.WriteAllBytes(Path.Combine(output, "scene_battleSectorRasterCache.bin"),
            SerializeRuntimeModBattleSectorRasterCache(battleSectorRasterCache));
        // Both bounds caches come from the same entries: the first normalizes x by the width of
        // all horizontal copies, the second by a single copy.
        File.WriteAllBytes(Path.Combine(output, "scene_sectorBoundsCache.bin"),
            SerializeRuntimeModSectorBoundsCache(BuildRuntimeModSectorBoundsCache(battleSectorRasterCache, horizontalTiles)));
        File.WriteAllBytes(Path.Combine(output, "scene_sectorBoundsLocalCache.bin"),
            SerializeRuntimeModSectorBoundsCache(BuildRuntimeModSectorBoundsCache(battleSectorRasterCache, 1)));
        // Leading int is minus the chunk count minus one; each chunk then writes its index, fixed
        // flag values, its size, its pixel count and the raw RGB bytes, which
        // BinaryWriter.Write(byte[]) emits without a length prefix.
        Save(output, "scene_regionTextureCache.bin", writer =>
            {
                writer.Write(-(chunks.Count + 1));
                foreach (RuntimeModDerivedRegionChunk chunk in chunks)
                {
                    writer.Write(chunk.Index);
                    writer.Write(true);
                    writer.Write(chunk.Width);
                    writer.Write(chunk.Height);
                    writer.Write(0);
                    writer.Write(false);
                    writer.Write(chunk.Width * chunk.Height);
                    writer.Write(chunk.Rgb);
                }
            });
        // Works on the full raster rather than the chunks; the chunk count only goes into the
        // header.
        SaveBoundaries(output, rgbRaster, width, height, horizontalTiles, chunks.Count);

        // The river mask is one byte per pixel. Water style is computed only when the rendering
        // has segments; otherwise the rendering is written as AwRiverRasterBuilder returned it.
        byte[] rivers = Raster(root, "rivers_raw", width * height);
        AwRiverRenderData rendering = AwRiverRasterBuilder.Build(rivers, width, height, default);
        byte[] geography = Raster(root, "geography_raw", checked(width * height * 3));
        if (rendering.Segments.Length != 0) PrepareWaterStyle(rendering, rivers, geography, chunkWidths, chunkHeights);
        using (FileStream stream = File.Create(Path.Combine(output, "scene_river_rendering.bin"))) rendering.Write(stream);

        // Biome entries keep their JSON order. The catalog is set as the global
        // BiomeTexturePalette.Current before the raster check and stays set after Run returns.
        MapBiomeCatalog biomeCatalog = new MapBiomeCatalog();
        biomeCatalog.Entries = root.GetProperty("biomes").EnumerateArray().Select(value =>
        {
            int rgb = Rgb(value.GetProperty("color"));
            return new MapBiomeDefinition
            {
                Id = value.GetProperty("id").GetInt32(),
                Gameplay = value.GetProperty("gameplay").GetByte(),
                Color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255)
            };
        }).ToList();
        BiomeTexturePalette.Current = biomeCatalog;
        byte[] biomes = Raster(root, "biomes_raw", width * height);
        // Raster bytes are checked against the entry count, so each byte is treated as a position
        // in the list rather than matched to an Id. Example: with 12 entries, any byte of 12 or
        // more stops the run.
        if (biomes.Any(value => value >= BiomeTexturePalette.Current.Entries.Count))
        {
            throw new InvalidDataException("Unknown biome raster index.");
        }
        // Terrain is built from the scan's span arrays, so it sees the same sector layout as the
        // other caches.
        AwTerrainGeography terrain = AwTerrainGeography.Build(width, height, biomes, rivers, data.sectorIdToType,
            data.sectorSpanOffsets, data.sectorSpanCounts, data.spanStarts, data.spanLengths, default, false);
        using (FileStream stream = File.Create(Path.Combine(output, "sector_terrain.bin"))) terrain.Write(stream);

        // Country ID to 0xRRGGBB; ToDictionary throws on a repeated country ID.
        Dictionary<ushort, int> countryColors = root.GetProperty("countries").EnumerateArray().ToDictionary(
            v => v.GetProperty("id").GetUInt16(), v => Rgb(v.GetProperty("color")));
        // Each active kind-3 sector takes the owner of the kind-0 sectors it touches when they all
        // share one owner; otherwise its owner becomes 0. Example: neighbors owned by 5 and 5 give
        // 5, by 5 and 7 give 0, and no kind-0 neighbor gives 0 because the array is empty. The
        // whole edge set is scanned once per such sector.
        foreach (int lake in activeIds.Where(id => types[id] == 3))
        {
            // Edges hold the smaller ID in the high 32 bits and the larger in the low bits;
            // whichever side is not the current sector is taken as the neighbor.
            IEnumerable<int> touching = edges.Where(edge => (int)(edge >> 32) == lake || (int)edge == lake)
                .Select(edge => (int)(edge >> 32) == lake ? (int)edge : (int)(edge >> 32))
                .Where(id => types[id] == 0).Distinct();
            ushort[] lakeOwners = touching.Select(id => owners[id]).Distinct().ToArray();
            owners[lake] = lakeOwners.Length == 1 ? lakeOwners[0] : (ushort)0;
        }
        // Reads the sector records from the JSON again and applies its own lake rule, so it does
        // not see the owners array changed above.
        WriteOwnershipDistanceCaches(root, output, width, height, chunkWidths, chunkHeights, rgbRaster, horizontalTiles > 1);
        // Layout: node count, then per node its ID, color as uint, an owned flag, 1f, sixteen
        // floats and twenty zero floats, 160 bytes per node. Nodes are ordered by base color key,
        // which is unique because sector colors are unique.
        Save(output, "scene_ownershipCache.bin", writer =>
        {
            writer.Write(graph.nodeCount);
            foreach (int i in Enumerable.Range(0, graph.nodeCount).OrderBy(index => graph.baseColorKeys[index]))
            {
                int id = graph.nodeIndexToSectorId[i];
                // Kinds 1 and 2 are written unowned whatever their JSON owner;
                // countryColors[owner] throws KeyNotFoundException for an owner missing from the
                // countries list.
                ushort owner = types[id] == 1 || types[id] == 2 ? (ushort)0 : owners[id];
                int countryColor = owner == 0 ? 0 : countryColors[owner];
                int key = graph.subRegionColorKeys[i];
                writer.Write(id);
                writer.Write((uint)colors[id]);
                writer.Write(owner == 0 ? 0f : 1f);
                writer.Write(1f);

                // Slots 0..3 get the country color as 0..1 channels plus the owned flag, slots
                // 4..6 the subregion color key channels; the other slots keep the listed
                // constants. Example: country color 0xFF8000 gives 1, about 0.502 and 0.
                float[] floats = new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, .65f, .35f, 0f, 0f };
                floats[0] = ((countryColor >> 16) & 255) / 255f;
                floats[1] = ((countryColor >> 8) & 255) / 255f;
                floats[2] = (countryColor & 255) / 255f;
                floats[3] = owner == 0 ? 0f : 1f;
                floats[4] = ((key >> 16) & 255) / 255f;
                floats[5] = ((key >> 8) & 255) / 255f;
                floats[6] = (key & 255) / 255f;
                foreach (float value in floats) writer.Write(value);
                for (int k=0; k<20; k++) writer.Write(0f);
            }
        });

        // Parsed through the source-generated CacheJsonContext; horizontalTiles is overwritten
        // with the validated value.
        MapControlSettings control = JsonSerializer.Deserialize<MapControlSettings>(root.GetProperty("control").GetRawText(), CacheJsonContext.Default.MapControlSettings);
        control.horizontalTiles = horizontalTiles;
        // One label source per country in ascending ID order, listing its active kind-0 sectors in
        // ascending ID order; countries with no such sector are dropped.
        DualSpriteShaderController.CountryTextPreparedSource[] sources = countryColors.Keys
            .OrderBy(id => id).Select(id => new DualSpriteShaderController.CountryTextPreparedSource
        {
            CountryId = id,
            SourceId = id,
            RegionIds = activeIds.Where(sid => types[sid] == 0 && owners[sid] == id).OrderBy(sid => sid).ToArray()
        }).Where(v => v.RegionIds.Length != 0).ToArray();
        var labels = DualSpriteShaderController.BuildPreparedCountryTextCaches(
            data, graph, control, sources, null, default);
        Save(output, "scene_countryTextRegionCache.bin", writer =>
            Writers.WriteCountryTextRegionCacheData(writer, labels.LayoutSchema, labels.Regions, labels.Moments));
        // The geometry cache gets an empty source-signature array.
        Save(output, "scene_countryTextLayoutGeometryCache.bin", writer =>
            Writers.WriteCountryTextLayoutGeometryCacheData(writer,
                Array.Empty<DualSpriteShaderController.CountryTextLayoutSourceSignatureData>(), labels.Geometry));
        // For each graph node, its sector ID and neighbor sector IDs. Nodes are in ascending ID
        // order and each neighbor range is sorted by node index, so the neighbor IDs come out
        // ascending as well.
        var report = Enumerable.Range(0, graph.nodeCount).Select(index => new
        {
            id = graph.nodeIndexToSectorId[index],
            neighbors = graph.neighborIndices.Skip(graph.neighborOffsets[index]).Take(graph.neighborOffsets[index + 1] - graph.neighborOffsets[index]).Select(n => graph.nodeIndexToSectorId[n]).ToArray()
        }).ToArray();
        File.WriteAllText(Path.Combine(output, "geometry-report.json"), JsonSerializer.Serialize(report));
    }

    /// <summary>
    /// Gives each graph node a subregion group ID and a color key so that adjacent nodes in
    /// different groups get colors the engine rates as distinct enough. Groups and random draws
    /// follow a fixed order with a fixed seed, so the same input yields the same colors.
    /// </summary>
    private static void PrepareGroupColors(MapSettings.SectorGraphCache graph, int[] sourceGroups)
    {
        SortedDictionary<(byte type, int group), List<int>> groups = new SortedDictionary<(byte, int), List<int>>();
        // A node's group is (type, subregion_id), or (type, own ID) when subregion_id is not
        // positive; a sector without a subregion therefore shares a group with any same-type
        // sectors whose subregion_id equals its ID.
        for (int node=0; node<graph.nodeCount; node++)
        {
            int id = graph.nodeIndexToSectorId[node];
            (byte type, int group) key = (graph.nodeTypes[node], sourceGroups[id] > 0 ? sourceGroups[id] : id);
            if (!groups.TryGetValue(key, out List<int> nodes))
            {
                groups[key] = nodes = new List<int>();
            }
            nodes.Add(node);
        }

        // Group IDs start at 1, kind-3 groups first, then by (type, group). Example: groups (0,
        // 10), (0, 12) and (3, 4) get IDs 2, 3 and 1.
        int groupId = 0;
        foreach (KeyValuePair<(byte type, int group), List<int>> group in groups
            .OrderBy(value => value.Key.type == 3 ? 0 : 1)
            .ThenBy(value => value.Key))
        {
            groupId++;
            foreach (int node in group.Value)
            {
                graph.subRegionGroupIds[node] = groupId;
            }
        }

        // Colors are assigned group by group in the same order. A candidate must fall in the
        // type's generation palette and differ enough from each neighbor in another group;
        // neighbors of groups not yet colored still hold key 0 at that point.
        System.Random random = new System.Random(190731);
        foreach (KeyValuePair<(byte type, int group), List<int>> group in groups
            .OrderBy(value => value.Key.type == 3 ? 0 : 1)
            .ThenBy(value => value.Key))
        {
            bool assigned = false;
            // Up to 8192 draws per group; the loop stops at the first accepted candidate.
            for (int attempt=0; attempt < 8192 && !assigned; attempt++)
            {
                Color32 candidate = RegionColorUtil.GenerateColor((MapSettings.RegionType)group.Key.type, random);
                if (!RegionColorUtil.IsColorInGenerationPalette((MapSettings.RegionType)group.Key.type, candidate))
                {
                    continue;
                }

                int colorKey = (candidate.r << 16) | (candidate.g << 8) | candidate.b;
                // Neighbors in the same group are skipped, so all members of a group can share one
                // color.
                assigned = group.Value.All(node => Enumerable.Range(
                    graph.neighborOffsets[node],
                    graph.neighborOffsets[node + 1] - graph.neighborOffsets[node]).All(offset =>
                        graph.subRegionGroupIds[node] == graph.subRegionGroupIds[graph.neighborIndices[offset]] ||
                        RegionColorUtil.AreSubRegionColorKeysDistinctEnough(
                            colorKey,
                            graph.subRegionColorKeys[graph.neighborIndices[offset]],
                            (MapSettings.RegionType)group.Key.type,
                            (MapSettings.RegionType)graph.nodeTypes[graph.neighborIndices[offset]])));
                if (assigned)
                {
                    foreach (int node in group.Value)
                    {
                        graph.subRegionColorKeys[node] = colorKey;
                    }
                }
            }

            // A group with no acceptable draw stops the run.
            if (!assigned)
            {
                throw new InvalidDataException("The subregion adjacency cannot be colored within the current palette.");
            }
        }
        // A final check across the whole graph once every group has a color.
        if (!RegionColorUtil.AreAdjacentSubRegionCacheColorsDistinct(graph))
        {
            throw new InvalidDataException("Invalid subregion palette adjacency.");
        }
    }

    /// <summary>
    /// Writes scene_visualBoundaryCache.bin from the full province raster: each pair of differing
    /// colors that meet horizontally or vertically, the pixel positions where they meet, and a
    /// bounding box per color.
    /// </summary>
    private static void SaveBoundaries(string output, byte[] rgb, int width, int height, int tiles, int chunks)
    {
        var contacts=new SortedDictionary<ulong,List<uint>>();
        int Color(int x, int y)
        {
            int o=(y*width+x)*3;
            return (rgb[o]<<16)|(rgb[o+1]<<8)|rgb[o+2];
        }
        // Records one contact for a pixel and its right or lower neighbor when their colors
        // differ.
        void Contact(int first,int second,int x,int y,bool vertical)
        {
            if(first==second)return;
            // The key puts the smaller color in the high 32 bits, so both orders of a pair share
            // one list; SortedDictionary keeps pairs in ascending key order.
            ulong k=((ulong)Math.Min(first,second)<<32)|(uint)Math.Max(first,second);
            if(!contacts.TryGetValue(k,out List<uint> list))contacts[k]=list=new List<uint>();
            // Packs x into bits 0..12, y into bits 13..25, bit 30 for a vertical contact and bit
            // 31 when the first color is the larger one. Example: a horizontal contact at (100,
            // 50) with the smaller color first packs to 100 | 50 << 13 = 409700. Sizes up to 8192
            // keep y below bit 26.
            list.Add((uint)(x|(y<<13)|(vertical?1<<30:0)|(first>second?1<<31:0)));
        }
        // Bounding box per color as minX, maxX, minY, maxY in pixels, ordered by color.
        var bounds=new SortedDictionary<int,int[]>();
        for(int y=0;y<height;y++)
        {
            for(int x=0;x<width;x++)
            {
                int color=Color(x,y);
                if(!bounds.TryGetValue(color,out int[] b))bounds[color]=b=new[]{x,x,y,y};
                b[0]=Math.Min(b[0],x);b[1]=Math.Max(b[1],x);
                b[2]=Math.Min(b[2],y);b[3]=Math.Max(b[3],y);
                // The last column pairs with column 0 only when horizontal copies are requested;
                // rows do not wrap.
                if(x+1<width)Contact(color,Color(x+1,y),x,y,false);
                else if(tiles>1)Contact(color,Color(0,y),x,y,false);
                if(y+1<height)Contact(color,Color(x,y+1),x,y,true);
            }
        }
        // Header is -18, width, height, copies, chunk count and 0, then per color pair both colors
        // and its contact count times 12, written twice. Then the total times 12, a byte 1, and
        // each contact repeated 12 times with the repeat index 0..11 in bits 26..29, which the
        // packing above leaves free.
        Save(output, "scene_visualBoundaryCache.bin", writer =>
            {
                writer.Write(-18);writer.Write(width);writer.Write(height);writer.Write(tiles);writer.Write(chunks);writer.Write(0);
                writer.Write(contacts.Count);
                foreach (KeyValuePair<ulong, List<uint>> pair in contacts)
                {
                    writer.Write((uint)(pair.Key >> 32));
                    writer.Write((uint)pair.Key);
                    writer.Write(pair.Value.Count * 12);writer.Write(pair.Value.Count * 12);
                }
                writer.Write(contacts.Values.Sum(v => v.Count) * 12);writer.Write((byte)1);
                foreach(List<uint> values in contacts.Values)foreach(uint value in values)for(uint i=0;i<12;i++)writer.Write(value|i<<26);
                writer.Write(bounds.Count);
                foreach(KeyValuePair<int,int[]> pair in bounds)
                {
                    writer.Write((uint)pair.Key);writer.Write(true);
                    // Stores each bounding-box edge as its pixel center normalized to 0..65535.
                    // Example: minX 0 in a 4096-wide map gives round(0.5 / 4096 * 65535) = 8, and
                    // maxX 4095 gives 65527.
                    for(int i=0;i<4;i++)writer.Write((ushort)Math.Clamp(MathF.Round((pair.Value[i]+.5f)/(i<2?width:height)*65535f),0,65535));
                }
            });
    }

    /// <summary>
    /// One grid cell of the province raster: ChunkX/ChunkY is the cell's grid position,
    /// OffsetX/OffsetY its top-left pixel, and Rgb its own row-major pixels, three bytes each.
    /// </summary>
    private sealed class RuntimeModDerivedRegionChunk
    {
        public int Index;
        public int ChunkX;
        public int ChunkY;
        public int OffsetX;
        public int OffsetY;
        public int Width;
        public int Height;
        public byte[] Rgb;
    }

    /// <summary>
    /// Gives row-by-row access to sector IDs, either from a list of chunk copies or from existing
    /// sector spans. FillSectorRow uses the spans when the span constructor was used and the chunks
    /// otherwise.
    /// </summary>
    private sealed class RuntimeModDerivedMap
    {
        private readonly List<RuntimeModDerivedRegionChunk> chunks;
        private readonly MapSettings.SectorStaticData spanData;
        private readonly int[] orderedSpans;
        private readonly int[] spanSectorIds;

        /// <summary>
        /// Builds the span-backed form: validates the span arrays, records which sector owns each
        /// span, and sorts span indices by start so FillSectorRow can binary-search a row.
        /// </summary>
        public RuntimeModDerivedMap(MapSettings.SectorStaticData source)
        {
            if (source == null || source.regionWidth <= 0 || source.regionHeight <= 0 ||
                source.spanStarts == null || source.spanLengths == null ||
                source.sectorSpanOffsets == null || source.sectorSpanCounts == null ||
                source.spanStarts.Length != source.spanLengths.Length)
            {
                throw new InvalidDataException("Sector spans are required to rebuild map topology.");
            }

            spanData = source;
            chunks = new List<RuntimeModDerivedRegionChunk>();
            Width = source.regionWidth;
            Height = source.regionHeight;
            orderedSpans = Enumerable.Range(0, source.spanStarts.Length).ToArray();
            spanSectorIds = new int[orderedSpans.Length];
            // Sector IDs start at 1; slot 0 of the offset arrays is ignored, and spans outside
            // every sector's range keep ID 0.
            for (int sectorId = 1; sectorId < source.sectorSpanOffsets.Length && sectorId < source.sectorSpanCounts.Length; sectorId++)
            {
                int offset = source.sectorSpanOffsets[sectorId];
                int count = source.sectorSpanCounts[sectorId];
                // offset > Length - count rejects ranges past the end without computing offset +
                // count.
                if (offset < 0 || count < 0 || offset > spanSectorIds.Length - count)
                {
                    throw new InvalidDataException("Sector span range is invalid.");
                }
                for (int i = offset; i < offset + count; i++)
                {
                    spanSectorIds[i] = sectorId;
                }
            }
            // orderedSpans holds span indices, not starts; the comparison reads the start behind
            // each index.
            Array.Sort(orderedSpans, (left, right) => source.spanStarts[left].CompareTo(source.spanStarts[right]));
        }

        /// <summary>
        /// The chunk-backed form; a null list becomes empty, and Width and Height stay 0 until
        /// SetDimensions.
        /// </summary>
        public RuntimeModDerivedMap(List<RuntimeModDerivedRegionChunk> values)
        {
            chunks = values ?? new List<RuntimeModDerivedRegionChunk>();
        }

        public IReadOnlyList<RuntimeModDerivedRegionChunk> Chunks
        {
            get
            {
                return chunks;
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void SetDimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Fills destination[0..length) with sector IDs for columns startX..startX + length - 1 of
        /// row y, from whichever chunks cover each column. Rows outside the map and colors missing
        /// from colorToSector leave zeros. Example: startX 1000 and length 100 read columns
        /// 1000..1099 into slots 0..99.
        /// </summary>
        public void FillSectorRowRange(int y, int startX, int length, int[] destination, Dictionary<int, int> colorToSector)
        {
            Array.Clear(destination, 0, destination.Length);
            if (y < 0 || y >= Height)
            {
                return;
            }

            for (int chunkIndex=0; chunkIndex<chunks.Count; chunkIndex++)
            {
                RuntimeModDerivedRegionChunk chunk = chunks[chunkIndex];
                if (y < chunk.OffsetY || y >= chunk.OffsetY + chunk.Height)
                {
                    continue;
                }

                // Clips the requested range to this chunk's columns.
                int chunkStart=Math.Max(startX, chunk.OffsetX);
                int end=Math.Min(startX + length, chunk.OffsetX + chunk.Width);
                int localRowOffset=(y - chunk.OffsetY) * chunk.Width;
                for (int x=chunkStart; x<end; x++)
                {
                    int sourceOffset=(localRowOffset + x - chunk.OffsetX) * 3;
                    int color=(chunk.Rgb[sourceOffset] << 16) | (chunk.Rgb[sourceOffset + 1] << 8) | chunk.Rgb[sourceOffset + 2];
                    if (colorToSector.TryGetValue(color, out int id))
                    {
                        destination[x - startX]=id;
                    }
                }
            }
        }

        /// <summary>
        /// Fills destination, which should be Width long, with the sector ID of each pixel of row
        /// y; pixels without a known sector stay 0.
        /// </summary>
        public void FillSectorRow(int y, int[] destination, Dictionary<int, int> colorToSector)
        {
            Array.Clear(destination, 0, destination.Length);
            if (spanData != null)
            {
                // Lower-bound binary search for the first span starting at or after the row start.
                // Example: with Width 4096 and y 3 the row starts at 12288, and a span starting at
                // 12300 with length 20 fills slots 12..31.
                long absoluteRowStart=checked((long)y * Width);
                int first=0;
                int last=orderedSpans.Length;
                while (first < last)
                {
                    int middle=first + ((last - first) / 2);
                    if (spanData.spanStarts[orderedSpans[middle]] < absoluteRowStart)
                    {
                        first=middle + 1;
                    }
                    else
                    {
                        last=middle;
                    }
                }

                // Spans are visited in start order until one begins in a later row.
                for (int ordered=first; ordered<orderedSpans.Length; ordered++)
                {
                    int spanIndex=orderedSpans[ordered];
                    int start=spanData.spanStarts[spanIndex] - checked((int)absoluteRowStart);
                    if (start >= Width)
                    {
                        break;
                    }

                    int length=spanData.spanLengths[spanIndex];
                    // A span must lie within its row; otherwise the span data is rejected.
                    if (start < 0 || length < 0 || start > Width - length)
                    {
                        throw new InvalidDataException("Sector span crosses the map row boundary.");
                    }
                    for (int x=0; x<length; x++)
                    {
                        destination[start + x] = spanSectorIds[spanIndex];
                    }
                }
                return;
            }

            // Chunk-backed path: each chunk covering row y writes its columns, converting colors
            // through colorToSector.
            for (int chunkIndex=0; chunkIndex<chunks.Count; chunkIndex++)
            {
                RuntimeModDerivedRegionChunk chunk = chunks[chunkIndex];
                if (y < chunk.OffsetY || y >= chunk.OffsetY + chunk.Height)
                {
                    continue;
                }

                int localY = y - chunk.OffsetY;
                int start = Math.Max(0, chunk.OffsetX);
                int end = Math.Min(destination.Length, chunk.OffsetX + chunk.Width);
                for (int x=start; x<end; x++)
                {
                    int localX = x - chunk.OffsetX;
                    int sourceOffset = (localY * chunk.Width + localX) * 3;
                    if (sourceOffset < 0 || sourceOffset + 2 >= chunk.Rgb.Length)
                    {
                        continue;
                    }
                    int color = (chunk.Rgb[sourceOffset] << 16) | (chunk.Rgb[sourceOffset + 1] << 8) | chunk.Rgb[sourceOffset + 2];
                    if (colorToSector.TryGetValue(color, out int id))
                    {
                        destination[x] = id;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One pass over the rows with three rolling buffers (previous, current, next) collects
    /// per-sector pixel perimeters, span runs, boundary pixel counts and neighbor side counts, plus
    /// the set of adjacency edges. Spans are then grouped by ID into flat arrays, per-type median
    /// perimeters give travel minutes, and the results are packed into SectorStaticData.
    /// </summary>
    private static MapSettings.SectorStaticData BuildSectorStaticData(
        RuntimeModDerivedMap map,
        bool wrapX,
        int maxId,
        int[] idToColor,
        byte[] idToType,
        Dictionary<int, int> colorToId,
        CancellationToken token,
        out HashSet<long> edges,
        out HashSet<int> activeIds,
        out int[] battleBoundaryCounts,
        out int[] battleBoundaryNeighborCounts)
    {
        // Sorted color keys with the matching sector ID at the same index.
        List<int> colorKeys = colorToId.Keys.ToList();
        colorKeys.Sort();
        int[] colorKeySectorIds = new int[colorKeys.Count];
        for (int index=0; index<colorKeys.Count; index++)
        {
            colorKeySectorIds[index] = colorToId[colorKeys[index]];
        }

        int[] perimeters = new int[maxId + 1];
        int[] counts = new int[maxId + 1];
        List<int> starts = new List<int>();
        List<int> lengths = new List<int>();
        List<int> sectors = new List<int>();
        edges = new HashSet<long>();
        activeIds = new HashSet<int>();
        bool[] active = new bool[maxId + 1];
        battleBoundaryCounts = new int[maxId + 1];
        battleBoundaryNeighborCounts = new int[maxId + 1];

        // Each buffer holds one row of sector IDs; only the row below is read ahead.
        int[] previous = new int[map.Width];
        int[] current = new int[map.Width];
        int[] next = new int[map.Width];
        map.FillSectorRow(0, current, colorToId);
        if (map.Height > 1)
        {
            map.FillSectorRow(1, next, colorToId);
        }

        for (int y=0; y<map.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            int previousPairLow=-1;
            int previousPairHigh=-1;
            for (int x=0; x<map.Width; x++)
            {
                int id=current[x];
                if (id > 0 && id <= maxId)
                {
                    if (!active[id])
                    {
                        active[id]=true;
                        activeIds.Add(id);
                    }
                    // -1 marks a side beyond the map edge; with wrapping, column 0 and the last
                    // column are neighbors.
                    int left=x > 0 ? x - 1 : (wrapX ? map.Width - 1 : -1);
                    int right=x + 1 < map.Width ? x + 1 : (wrapX ? 0 : -1);
                    bool boundary=false;
                    int neighborCount=0;

                    // Each side that touches the map edge or another sector adds 1 to the
                    // perimeter, but only sides inside the map add to neighborCount. Example: an
                    // interior single-pixel sector scores perimeter 4 and neighborCount 4; on the
                    // left edge without wrapping it scores 4 and 3.
                    if (left < 0 || (map.Width > 1 && current[left] != id))
                    {
                        perimeters[id]++;
                        boundary=true;
                        if (left >= 0) neighborCount++;
                    }
                    if (right < 0 || (map.Width > 1 && current[right] != id))
                    {
                        perimeters[id]++;
                        boundary=true;
                        if (right >= 0) neighborCount++;
                    }
                    if (y == 0 || previous[x] != id)
                    {
                        perimeters[id]++;
                        boundary=true;
                        if (y > 0) neighborCount++;
                    }
                    if (y + 1 >= map.Height || next[x] != id)
                    {
                        perimeters[id]++;
                        boundary=true;
                        if (y + 1 < map.Height) neighborCount++;
                    }
                    // battleBoundaryCounts counts boundary pixels and battleBoundaryNeighborCounts
                    // their inside-map differing sides; BuildRuntimeModBattleSectorRasterCache
                    // later writes exactly these numbers of records.
                    if (boundary)
                    {
                        battleBoundaryCounts[id]++;
                        battleBoundaryNeighborCounts[id] += neighborCount;
                    }
                    // Only right and lower contacts are added; the left and upper ones are the
                    // same pairs seen from the other pixel.
                    if (right >= 0 && map.Width > 1 && current[right] != id)
                    {
                        AddRuntimeModDerivedEdge(edges, id, current[right]);
                    }
                    if (y + 1 < map.Height && next[x] != id && next[x] > 0)
                    {
                        int a=Math.Min(id, next[x]);
                        int b=Math.Max(id, next[x]);
                        // Skips repeat inserts while the same pair continues along a horizontal
                        // border; the set would ignore duplicates anyway.
                        if (a != previousPairLow || b != previousPairHigh)
                        {
                            edges.Add(((long)a << 32) | (uint)b);
                            previousPairLow=a;
                            previousPairHigh=b;
                        }
                    }
                }
            }

            // Cuts the row into runs of equal IDs; each run with a valid ID becomes a span with
            // the absolute start y * Width + x. Runs of 0 are skipped.
            int segmentStart=0;
            while (segmentStart < map.Width)
            {
                int id=current[segmentStart];
                int segmentEnd=segmentStart + 1;
                while (segmentEnd < map.Width && current[segmentEnd] == id)
                {
                    segmentEnd++;
                }
                if (id > 0 && id <= maxId)
                {
                    counts[id]++;
                    starts.Add(y * map.Width + segmentStart);
                    lengths.Add(segmentEnd - segmentStart);
                    sectors.Add(id);
                }
                segmentStart=segmentEnd;
            }

            // Rotates the buffers without copying; the freed buffer is refilled with row y + 2 or
            // cleared past the last row.
            int[] oldPrevious=previous;
            previous=current;
            current=next;
            next=oldPrevious;
            if (y + 2 < map.Height)
            {
                map.FillSectorRow(y + 2, next, colorToId);
            }
            else
            {
                Array.Clear(next, 0, next.Length);
            }
        }

        // Counting sort: offsets are prefix sums of counts, and spans are placed per ID in the
        // order they were found, so each sector's spans stay in row-major order. Example: counts
        // 0, 0, 1, 0, 0, 2 for IDs 0..5 give offsets 0, 0, 0, 1, 1, 1.
        int[] offsets = new int[maxId + 1];
        int[] write = new int[maxId + 1];
        int total=0;
        for (int id=0; id<=maxId; id++)
        {
            offsets[id]=total;
            write[id]=total;
            total += counts[id];
        }
        int[] spanStarts=new int[total];
        int[] spanLengths=new int[total];
        for (int i=0; i<starts.Count; i++)
        {
            int id=sectors[i];
            if (id > 0 && id <= maxId)
            {
                int index=write[id]++;
                spanStarts[index]=starts[i];
                spanLengths[index]=lengths[i];
            }
        }

        // Medians over the sectors of each type with a positive perimeter; a type with no such
        // sector gets 1.
        int medianRegionPerimeter=ComputeRuntimeModDerivedMedian(perimeters, idToType, (byte)MapSettings.RegionType.Region);
        int medianSeaPerimeter=ComputeRuntimeModDerivedMedian(perimeters, idToType, (byte)MapSettings.RegionType.Sea);
        int medianOceanPerimeter=ComputeRuntimeModDerivedMedian(perimeters, idToType, (byte)MapSettings.RegionType.Ocean);
        int[] travelMinutes=new int[maxId + 1];
        for (int id=1; id<=maxId; id++)
        {
            byte type=idToType[id];
            if (type == (byte)MapSettings.RegionType.Region || type == (byte)MapSettings.RegionType.Sea || type == (byte)MapSettings.RegionType.Ocean)
            {
                // Sea and ocean sectors compare against their median divided by 1.3 and rounded,
                // at least 1; regions use their median directly. Example: a sea median of 260
                // gives 200. Sectors of other types keep 0 minutes.
                int reference=type == (byte)MapSettings.RegionType.Region ? medianRegionPerimeter
                    : Mathf.Max(1, Mathf.RoundToInt((type == (byte)MapSettings.RegionType.Sea ? medianSeaPerimeter : medianOceanPerimeter) / 1.3f));
                travelMinutes[id]=ServerBase.CalculateSectorTravelMinutesForPerimeter(
                    ServerBase.DefaultSectorTravelMinutesForMedianSector,
                    map.Width,
                    Mathf.Max(1, perimeters[id]),
                    reference);
            }
        }

        MapSettings.SectorStaticData data=new MapSettings.SectorStaticData
        {
            horizontalTopologyMode=wrapX ? MapSettings.HorizontalTopologyMode.Wrapped : MapSettings.HorizontalTopologyMode.Finite,
            maxSectorId=maxId,
            sectorIdToColorKey=idToColor,
            sectorIdToType=idToType,
            colorKeys=colorKeys.ToArray(),
            colorKeySectorIds=colorKeySectorIds,
            regionWidth=map.Width,
            regionHeight=map.Height,
            sectorSpanOffsets=offsets,
            sectorSpanCounts=counts,
            spanStarts=spanStarts,
            spanLengths=spanLengths,
            sectorPixelPerimeters=perimeters,
            sectorTravelMinutes=travelMinutes,
            medianRegionPerimeter=medianRegionPerimeter,
            medianSeaPerimeter=medianSeaPerimeter,
            medianOceanPerimeter=medianOceanPerimeter
        };
        // Called last, once spans, dimensions and IDs are in place on data.
        MapSettings.RebuildSectorRepresentativeTexels(data, token);
        return data;
    }

    /// <summary>
    /// Adds an unordered pair once, with the smaller ID in the high 32 bits. Example: 7 and 3 give
    /// (3 &lt;&lt; 32) | 7 = 12884901895. Zero or negative IDs and self pairs are ignored.
    /// </summary>
    private static void AddRuntimeModDerivedEdge(HashSet<long> edges, int first, int second)
    {
        if (first <= 0 || second <= 0 || first == second)
        {
            return;
        }
        int a=Math.Min(first, second);
        int b=Math.Max(first, second);
        edges.Add(((long)a << 32) | (uint)b);
    }

    /// <summary>
    /// Median of the positive perimeters of one type, at least 1. Example: 10, 20, 30, 40 give
    /// round(25.0) = 25; an empty list gives 1, so callers do not receive 0.
    /// </summary>
    private static int ComputeRuntimeModDerivedMedian(int[] perimeters, byte[] types, byte wantedType)
    {
        List<int> values=new List<int>();
        int usable=Math.Min(perimeters == null ? 0 : perimeters.Length, types == null ? 0 : types.Length);
        for (int id=1; id < usable; id++)
        {
            if (types[id] == wantedType && perimeters[id] > 0)
            {
                values.Add(perimeters[id]);
            }
        }
        if (values.Count == 0)
        {
            return 1;
        }
        values.Sort();
        int middle = values.Count / 2;
        return values.Count % 2 == 0
            ? Math.Max(1, Mathf.RoundToInt((values[middle - 1] + values[middle]) * 0.5f))
            : Math.Max(1, values[middle]);
    }

    /// <summary>
    /// Builds a compressed adjacency graph over the registered sectors: node i is the i-th
    /// registered ID in ascending order, and its neighbors are neighborIndices[neighborOffsets[i]
    /// .. neighborOffsets[i + 1]).
    /// </summary>
    private static MapSettings.SectorGraphCache BuildSectorGraphCache(int maxId, int[] idToColor, byte[] idToType, HashSet<long> edges)
    {
        List<int> sectors = new List<int>();
        for (int id=1; id<=maxId; id++)
        {
            if (idToColor[id] != 0 && idToType[id] <= 3)
            {
                sectors.Add(id);
            }
        }

        int[] sectorIdToNode=new int[maxId + 1];
        Array.Fill(sectorIdToNode, -1);
        for (int node=0; node<sectors.Count; node++)
        {
            sectorIdToNode[sectors[node]]=node;
        }

        // Two passes over the edges: the first counts each node's degree, the second writes both
        // directions of each edge into place. Example: nodes [2, 5, 9] with edges (2,5) and (2,9)
        // give offsets 0, 2, 3, 4 and indices 1, 2, 0, 0.
        int[] counts=new int[sectors.Count];
        foreach (long edge in edges)
        {
            int left=(int)(edge >> 32);
            int right=(int)(edge & uint.MaxValue);
            if (left <= 0 || right <= 0 || left >= sectorIdToNode.Length || right >= sectorIdToNode.Length)
            {
                continue;
            }
            int a=sectorIdToNode[left];
            int b=sectorIdToNode[right];
            if (a >= 0 && b >= 0)
            {
                counts[a]++;
                counts[b]++;
            }
        }

        // The extra final offset lets each node's range end be read as offsets[i + 1].
        int[] offsets=new int[sectors.Count + 1];
        int total=0;
        for (int i=0; i<sectors.Count; i++)
        {
            offsets[i]=total;
            total=checked(total + counts[i]);
        }
        offsets[sectors.Count]=total;

        int[] indices=new int[total];
        int[] write=new int[sectors.Count];
        Array.Copy(offsets, write, sectors.Count);
        foreach (long edge in edges)
        {
            int leftSector=(int)(edge >> 32);
            int rightSector=(int)(edge & uint.MaxValue);
            if (leftSector <= 0 || rightSector <= 0 || leftSector >= sectorIdToNode.Length || rightSector >= sectorIdToNode.Length)
            {
                continue;
            }
            int left=sectorIdToNode[leftSector];
            int right=sectorIdToNode[rightSector];
            if (left >= 0 && right >= 0)
            {
                indices[write[left]++]=right;
                indices[write[right]++]=left;
            }
        }
        // HashSet order is not fixed, so each range is sorted to make the output repeatable.
        for (int i=0; i<sectors.Count; i++)
        {
            int count=counts[i];
            if (count > 1) Array.Sort(indices, offsets[i], count);
        }

        int[] baseColorKeys=new int[sectors.Count];
        byte[] nodeTypes=new byte[sectors.Count];
        for (int i=0; i<sectors.Count; i++)
        {
            baseColorKeys[i]=idToColor[sectors[i]];
            nodeTypes[i]=idToType[sectors[i]];
        }

        // Group IDs and subregion keys start at zero and are filled by PrepareGroupColors;
        // paletteColorKeys is a separate copy of the base keys.
        return new MapSettings.SectorGraphCache
        {
            maxSectorId=maxId,
            nodeCount=sectors.Count,
            sectorIdToNodeIndex=sectorIdToNode,
            nodeIndexToSectorId=sectors.ToArray(),
            neighborOffsets=offsets,
            neighborIndices=indices,
            nodeTypes=nodeTypes,
            baseColorKeys=baseColorKeys,
            subRegionGroupIds=new int[sectors.Count],
            subRegionColorKeys=new int[sectors.Count],
            paletteColorKeys=baseColorKeys.ToArray()
        };
    }

    /// <summary>
    /// Per-ID neighbor lists over edges whose ends both have type 0..2, so kind-3 sectors appear in
    /// none. offsets and counts are indexed by sector ID, and types holds the type of each listed
    /// neighbor.
    /// </summary>
    private static SectorNeighborCacheData BuildNeighborCache(int maxId, byte[] typesById, HashSet<long> edges)
    {
        int[] counts=new int[maxId+1];
        foreach(long e in edges){int a=(int)(e>>32),b=(int)(e&0xffffffffu);if(a>0&&b>0&&a<=maxId&&b<=maxId&&a<typesById.Length&&b<typesById.Length&&typesById[a]<=2&&typesById[b]<=2){counts[a]++;counts[b]++;}}
        // Offsets start at ID 1; IDs without neighbors get count 0 and the running total as
        // offset.
        int[] offsets=new int[maxId+1];int total=0;for(int i=1;i<=maxId;i++){offsets[i]=total;total=checked(total+counts[i]);}
        int[] ids=new int[total];byte[] types=new byte[total];int[] write=offsets.ToArray();
        foreach(long e in edges){int a=(int)(e>>32),b=(int)(e&0xffffffffu);if(a>0&&b>0&&a<=maxId&&b<=maxId&&a<typesById.Length&&b<typesById.Length&&typesById[a]<=2&&typesById[b]<=2){ids[write[a]++]=b;ids[write[b]++]=a;}}
        // Sorted per sector for repeatable output, since edge order is not fixed.
        for(int i=1;i<=maxId;i++){int n=counts[i];if(n>1)Array.Sort(ids,offsets[i],n);}
        for(int i=0;i<ids.Length;i++){int n=ids[i];types[i]=n>0&&n<typesById.Length?typesById[n]:(byte)0;}
        return new SectorNeighborCacheData{maxId=maxId,total=total,offsets=offsets,counts=counts,ids=ids,types=types};
    }

    /// <summary>
    /// For each active sector of type 0..2, a block of its own ID followed by its neighbor IDs.
    /// Example: sector 4 with neighbors 2 and 9 gets [4, 2, 9] with count 3. Other IDs keep count 0
    /// and offset 0.
    /// </summary>
    private static SectorBoundaryCacheData BuildBoundaryCache(SectorNeighborCacheData neighbor, HashSet<int> activeIds, byte[] typesById)
    {
        int[] offsets=new int[neighbor.maxId+1];int[] counts=new int[neighbor.maxId+1];int total=0;
        for(int i=1;i<=neighbor.maxId;i++)if(activeIds.Contains(i)&&i<typesById.Length&&typesById[i]<=2){offsets[i]=total;counts[i]=neighbor.counts[i]+1;total=checked(total+counts[i]);}
        int[] ids=new int[total];
        for(int i=1;i<=neighbor.maxId;i++){int c=counts[i];if(c<=0)continue;int o=offsets[i];ids[o]=i;int n=c-1;if(n>0)Array.Copy(neighbor.ids,neighbor.offsets[i],ids,o+1,n);}
        return new SectorBoundaryCacheData{maxId=neighbor.maxId,total=total,offsets=offsets,counts=counts,ids=ids};
    }

    /// <summary>
    /// Builds per-sector raster records in color-key order: a bounding box, span runs relative to
    /// that box, and reserved slots for boundary pixels and their differing neighbors. A second row
    /// scan fills those slots, and the counts it produces must match the ones from
    /// BuildSectorStaticData.
    /// </summary>
    private static DualSpriteShaderController.BattleSectorRasterCacheData BuildRuntimeModBattleSectorRasterCache(
        RuntimeModDerivedMap map,
        MapSettings.SectorStaticData staticData,
        int[] colorKeysById,
        int[] boundaryCounts,
        int[] boundaryNeighborCounts,
        int horizontalTiles,
        CancellationToken token)
    {
        if (map == null || staticData == null || map.Width <= 0 || map.Height <= 0 ||
            staticData.sectorSpanOffsets == null || staticData.sectorSpanCounts == null ||
            staticData.spanStarts == null || staticData.spanLengths == null)
        {
            return default;
        }

        // Here maxId is an exclusive bound: the arrays from Run have length maxId + 1, so the
        // minimum equals that length and the loop below covers every real ID.
        int maxId=Math.Min(colorKeysById?.Length ?? 0, Math.Min(staticData.sectorSpanOffsets.Length,
            Math.Min(staticData.sectorSpanCounts.Length, Math.Min(boundaryCounts?.Length ?? 0, boundaryNeighborCounts?.Length ?? 0))));
        List<int> ordered=new List<int>();
        for (int id=1; id<maxId; id++)
        {
            if (colorKeysById[id] != 0 && staticData.sectorSpanCounts[id] > 0)
            {
                ordered.Add(id);
            }
        }
        // Color-key order, with ID as tie-break; entries and boundary slots follow this order.
        ordered.Sort((left, right) =>
        {
            int colorCompare=colorKeysById[left].CompareTo(colorKeysById[right]);
            return colorCompare == 0 ? left.CompareTo(right) : colorCompare;
        });
        if (ordered.Count == 0)
        {
            return default;
        }

        // Per-ID box corners for the second pass, and each sector's first boundary and neighbor
        // slot; -1 marks a sector with no entry.
        int[] minX=Enumerable.Repeat(int.MaxValue, maxId).ToArray();
        int[] minY=Enumerable.Repeat(int.MaxValue, maxId).ToArray();
        int[] maxX=new int[maxId];
        int[] boundaryWrite=new int[maxId];
        int[] neighborWrite=new int[maxId];
        Array.Fill(boundaryWrite, -1);
        Array.Fill(neighborWrite, -1);
        List<DualSpriteShaderController.BattleSectorRasterArchiveEntry> entries=new List<DualSpriteShaderController.BattleSectorRasterArchiveEntry>(ordered.Count);
        List<DualSpriteShaderController.BattleSectorRasterRun> runs=new List<DualSpriteShaderController.BattleSectorRasterRun>(staticData.spanStarts.Length);
        int totalBoundaryCount=0;
        int totalNeighborCount=0;

        for (int index=0; index<ordered.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            int id=ordered[index];
            int start=staticData.sectorSpanOffsets[id];
            int count=staticData.sectorSpanCounts[id];
            // Skips sectors whose span range does not fit the span arrays.
            if (start < 0 || count <= 0 || start > staticData.spanStarts.Length - count || start > staticData.spanLengths.Length - count)
            {
                continue;
            }

            int minimumX=int.MaxValue;
            int minimumY=int.MaxValue;
            int maximumX=-1;
            int maximumY=-1;
            int pixelCount=0;
            for (int i=start; i<start + count; i++)
            {
                int spanStart=staticData.spanStarts[i];
                int spanLength=staticData.spanLengths[i];
                if (spanStart < 0 || spanLength <= 0)
                {
                    continue;
                }

                // Span starts are absolute, so row and column come from dividing by the map width.
                // Example: start 8292 in a 4096-wide map is row 2, column 100.
                int y=spanStart / map.Width;
                int x=spanStart - (y * map.Width);
                minimumX=Math.Min(minimumX, x);
                minimumY=Math.Min(minimumY, y);
                maximumX=Math.Max(maximumX, x + spanLength - 1);
                maximumY=Math.Max(maximumY, y);
                pixelCount=checked(pixelCount + spanLength);
            }
            if (minimumX == int.MaxValue || maximumX < minimumX || maximumY < minimumY || pixelCount <= 0)
            {
                continue;
            }

            int boxWidth=maximumX - minimumX + 1;
            int boxHeight=maximumY - minimumY + 1;
            int boxSize=checked(boxWidth * boxHeight);
            // Runs keep the sector's span order and are stored relative to the box corner.
            int runOffset=runs.Count;
            for (int i=start; i<start + count; i++)
            {
                int spanStart=staticData.spanStarts[i];
                int spanLength=staticData.spanLengths[i];
                if (spanStart < 0 || spanLength <= 0)
                {
                    continue;
                }

                int y=spanStart / map.Width;
                int x=spanStart - (y * map.Width);
                runs.Add(new DualSpriteShaderController.BattleSectorRasterRun
                {
                    y=y - minimumY,
                    xStart=x - minimumX,
                    length=spanLength
                });
            }

            // Slots are reserved back to back in entry order, each sized by the scan's counts.
            boundaryWrite[id]=totalBoundaryCount;
            neighborWrite[id]=totalNeighborCount;
            minX[id]=minimumX;
            minY[id]=minimumY;
            maxX[id]=maximumX;
            entries.Add(new DualSpriteShaderController.BattleSectorRasterArchiveEntry
            {
                key=colorKeysById[id],
                minX=minimumX,
                minY=minimumY,
                boxWidth=boxWidth,
                boxHeight=boxHeight,
                boxSize=boxSize,
                pixelCount=pixelCount,
                runOffset=runOffset,
                runCount=runs.Count - runOffset,
                boundaryOffset=totalBoundaryCount,
                boundaryCount=boundaryCounts[id],
                boundaryNeighborOffset=totalNeighborCount
            });
            totalBoundaryCount=checked(totalBoundaryCount + boundaryCounts[id]);
            totalNeighborCount=checked(totalNeighborCount + boundaryNeighborCounts[id]);
        }

        if (entries.Count == 0 || runs.Count == 0)
        {
            return default;
        }

        // The second pass repeats the side rules of BuildSectorStaticData, so each pixel yields
        // the same number of boundary and neighbor records.
        bool wrapX=horizontalTiles > 1;
        var boundaryHeaders=new DualSpriteShaderController.BattleSectorRasterBoundaryHeader[totalBoundaryCount];
        var boundaryNeighbors=new DualSpriteShaderController.BattleSectorRasterNeighbor[totalNeighborCount];
        int[] boundaryNext=boundaryWrite.ToArray();
        int[] neighborNext=neighborWrite.ToArray();
        int[] previous=new int[map.Width];
        int[] current=new int[map.Width];
        int[] next=new int[map.Width];
        // A reverse color map rebuilt from colorKeysById, so IDs match those behind the spans.
        Dictionary<int, int> colorToSector=BuildRuntimeModColorToSectorMap(colorKeysById);
        map.FillSectorRow(0, current, colorToSector);
        if (map.Height > 1)
        {
            map.FillSectorRow(1, next, colorToSector);
        }

        for (int y=0; y<map.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x=0; x<map.Width; x++)
            {
                int id=current[x];
                // Pixels of sectors without an entry are skipped.
                if (id <= 0 || id >= maxId || boundaryWrite[id] < 0)
                {
                    continue;
                }

                int left=x > 0 ? x - 1 : (wrapX ? map.Width - 1 : -1);
                int right=x + 1 < map.Width ? x + 1 : (wrapX ? 0 : -1);
                bool boundary=false;
                int neighborCount=0;

                // Adds one record per side whose sector differs and marks the pixel as a boundary
                // pixel. neighborCount ends between 0 and 4, which fits the byte count in the header.
                void AddNeighbor(int neighborId, sbyte dx, sbyte dy)
                {
                    if (neighborId == id)
                    {
                        return;
                    }
                    boundary=true;
                    int key=neighborId > 0 && neighborId < colorKeysById.Length ? colorKeysById[neighborId] : 0;
                    boundaryNeighbors[neighborNext[id]++]=new DualSpriteShaderController.BattleSectorRasterNeighbor
                    {
                        key=key,
                        dx=dx,
                        dy=dy
                    };
                    neighborCount++;
                }

                // A map-edge side marks a boundary pixel but adds no neighbor record, matching the
                // scan's counts.
                if (left < 0)
                {
                    boundary=true;
                }
                else if (map.Width > 1)
                {
                    AddNeighbor(current[left], -1, 0);
                }
                if (right < 0)
                {
                    boundary=true;
                }
                else if (map.Width > 1)
                {
                    AddNeighbor(current[right], 1, 0);
                }
                if (y == 0)
                {
                    boundary=true;
                }
                else
                {
                    AddNeighbor(previous[x], 0, -1);
                }
                if (y + 1 >= map.Height)
                {
                    boundary=true;
                }
                else
                {
                    AddNeighbor(next[x], 0, 1);
                }

                if (boundary)
                {
                    // Index of this pixel inside the sector's bounding box, row by row. A pixel at
                    // (130, 40) in a box that starts at (128, 38) and is 10 wide gets 2 * 10 + 2 =
                    // Only sectors that got an entry reach this point, so minX, minY and maxX
                    // are set for them.
                    int localIndex=checked((y - minY[id]) * (maxX[id] - minX[id] + 1) + x - minX[id]);
                    // Records go to the sector's next free slot, so each sector's headers are in
                    // row-major pixel order.
                    boundaryHeaders[boundaryNext[id]++]=new DualSpriteShaderController.BattleSectorRasterBoundaryHeader
                    {
                        localIndex=localIndex,
                        count=(byte)neighborCount
                    };
                }
            }

            // Same buffer rotation as in BuildSectorStaticData.
            int[] swap=previous;
            previous=current;
            current=next;
            next=swap;
            if (y + 2 < map.Height)
            {
                map.FillSectorRow(y + 2, next, colorToSector);
            }
            else
            {
                Array.Clear(next, 0, next.Length);
            }
        }

        // Each sector must have filled exactly its reserved slots; any difference stops the run.
        for (int index=0; index<ordered.Count; index++)
        {
            int id=ordered[index];
            if (boundaryWrite[id] >= 0)
            {
                if (boundaryNext[id] != boundaryWrite[id] + boundaryCounts[id] ||
                    neighborNext[id] != neighborWrite[id] + boundaryNeighborCounts[id])
                {
                    throw new InvalidDataException("Battle sector raster boundary count mismatch for sector ID " + id + ".");
                }
            }
        }

        // The header stores at least 1 as the copy count.
        return new DualSpriteShaderController.BattleSectorRasterCacheData
        {
            header=new DualSpriteShaderController.BattleSectorRasterArchiveHeader
            {
                width=map.Width,
                height=map.Height,
                tiles=Math.Max(1, horizontalTiles),
                chunkCount=map.Chunks.Count
            },
            entries=entries.ToArray(),
            runs=runs.ToArray(),
            boundaryHeaders=boundaryHeaders,
            boundaryNeighbors=boundaryNeighbors
        };
    }

    /// <summary>
    /// Maps each nonzero color key to its sector ID; if two IDs share a key the smaller ID wins.
    /// </summary>
    private static Dictionary<int, int> BuildRuntimeModColorToSectorMap(int[] colorKeysById)
    {
        Dictionary<int, int> colorToSector=new Dictionary<int, int>();
        for (int id=1; id < (colorKeysById?.Length ?? 0); id++)
        {
            int key=colorKeysById[id];
            if (key != 0 && (!colorToSector.TryGetValue(key, out int existing) || id < existing))
            {
                colorToSector[key]=id;
            }
        }
        return colorToSector;
    }

    /// <summary>
    /// Serializes the battle raster cache as nine header ints, twelve ints per entry, three ushorts
    /// per run, then the packed boundary headers and neighbors. With no entries or no runs the
    /// whole file is a single int 0.
    /// </summary>
    private static byte[] SerializeRuntimeModBattleSectorRasterCache(
        DualSpriteShaderController.BattleSectorRasterCacheData data)
    {
        DualSpriteShaderController.BattleSectorRasterArchiveEntry[] entries=data.entries ?? Array.Empty<DualSpriteShaderController.BattleSectorRasterArchiveEntry>();
        DualSpriteShaderController.BattleSectorRasterRun[] runs=data.runs ?? Array.Empty<DualSpriteShaderController.BattleSectorRasterRun>();
        DualSpriteShaderController.BattleSectorRasterBoundaryHeader[] boundaryHeaders=data.boundaryHeaders ?? Array.Empty<DualSpriteShaderController.BattleSectorRasterBoundaryHeader>();
        DualSpriteShaderController.BattleSectorRasterNeighbor[] boundaryNeighbors=data.boundaryNeighbors ?? Array.Empty<DualSpriteShaderController.BattleSectorRasterNeighbor>();
        // The capacity is only a starting size for the stream.
        using (MemoryStream stream=new MemoryStream(entries.Length == 0 || runs.Length == 0 ? 4 :
            checked(36 + (entries.Length * 48) + (runs.Length * 6) + (boundaryHeaders.Length * 4) + (boundaryNeighbors.Length * 4))))
        using (BinaryWriter writer=new BinaryWriter(stream, Encoding.UTF8, true))
        {
            if (entries.Length == 0 || runs.Length == 0)
            {
                writer.Write(0);
                return stream.ToArray();
            }
            writer.Write(BattleSectorRasterCacheFormatV2);
            writer.Write(data.header.width);
            writer.Write(data.header.height);
            writer.Write(data.header.tiles);
            writer.Write(data.header.chunkCount);
            writer.Write(entries.Length);
            writer.Write(runs.Length);
            writer.Write(boundaryHeaders.Length);
            writer.Write(boundaryNeighbors.Length);
            for (int i=0; i<entries.Length; i++)
            {
                DualSpriteShaderController.BattleSectorRasterArchiveEntry entry=entries[i];
                writer.Write(entry.key);
                writer.Write(entry.minX);
                writer.Write(entry.minY);
                writer.Write(entry.boxWidth);
                writer.Write(entry.boxHeight);
                writer.Write(entry.boxSize);
                writer.Write(entry.pixelCount);
                writer.Write(entry.runOffset);
                writer.Write(entry.runCount);
                writer.Write(entry.boundaryOffset);
                writer.Write(entry.boundaryCount);
                writer.Write(entry.boundaryNeighborOffset);
            }
            // Run fields are written as ushort; they are offsets inside a box of a map at most
            // 8192 pixels on each side.
            for (int i=0; i<runs.Length; i++)
            {
                writer.Write((ushort)runs[i].y);
                writer.Write((ushort)runs[i].xStart);
                writer.Write((ushort)runs[i].length);
            }
            for (int i=0; i<boundaryHeaders.Length; i++)
            {
                writer.Write(boundaryHeaders[i].PackedValue);
            }
            for (int i=0; i<boundaryNeighbors.Length; i++)
            {
                writer.Write(boundaryNeighbors[i].PackedValue);
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Turns each entry's box into normalized pixel-center bounds. Example: minX 100 on a 4096-wide
    /// map gives 100.5 / 8192 = 0.01227 when two copies are counted and 100.5 / 4096 = 0.02454 for
    /// one.
    /// </summary>
    private static DualSpriteShaderController.SectorBoundsCacheEntry[] BuildRuntimeModSectorBoundsCache(
        DualSpriteShaderController.BattleSectorRasterCacheData battleSectorRasterCache,
        int horizontalTiles)
    {
        DualSpriteShaderController.BattleSectorRasterArchiveEntry[] entries=battleSectorRasterCache.entries;
        int width=battleSectorRasterCache.header.width;
        int height=battleSectorRasterCache.header.height;
        if (entries == null || entries.Length == 0 || width <= 0 || height <= 0)
        {
            return Array.Empty<DualSpriteShaderController.SectorBoundsCacheEntry>();
        }

        // Only x is divided by the full tiled width; y uses the map height.
        float totalWidth=checked(width * Math.Max(1, horizontalTiles));
        float totalHeight=height;
        DualSpriteShaderController.SectorBoundsCacheEntry[] bounds=new DualSpriteShaderController.SectorBoundsCacheEntry[entries.Length];
        for (int i=0; i<entries.Length; i++)
        {
            DualSpriteShaderController.BattleSectorRasterArchiveEntry entry=entries[i];
            int maximumX=entry.minX + entry.boxWidth - 1;
            int maximumY=entry.minY + entry.boxHeight - 1;
            bounds[i]=new DualSpriteShaderController.SectorBoundsCacheEntry
            {
                key=entry.key,
                initialized=true,
                minX=Mathf.Clamp01((entry.minX + 0.5f) / totalWidth),
                maxX=Mathf.Clamp01((maximumX + 0.5f) / totalWidth),
                minY=Mathf.Clamp01((entry.minY + 0.5f) / totalHeight),
                maxY=Mathf.Clamp01((maximumY + 0.5f) / totalHeight)
            };
        }
        return bounds;
    }

    /// <summary>
    /// Writes the entry count, then 21 bytes per entry: int key, bool flag and four floats.
    /// </summary>
    private static byte[] SerializeRuntimeModSectorBoundsCache(
        DualSpriteShaderController.SectorBoundsCacheEntry[] entries)
    {
        int count=entries != null ? entries.Length : 0;
        using (MemoryStream stream=new MemoryStream(checked(4 + (count * 21))))
        using (BinaryWriter writer=new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(count);
            for (int i=0; i<count; i++)
            {
                DualSpriteShaderController.SectorBoundsCacheEntry value=entries[i];
                writer.Write(value.key);
                writer.Write(value.initialized);
                writer.Write(value.minX);
                writer.Write(value.maxX);
                writer.Write(value.minY);
                writer.Write(value.maxY);
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// After the leading int 7 come the max ID and then each array and scalar in the order written
    /// below, ending with the topology mode byte.
    /// </summary>
    private static void WriteSectorStaticDataPayload(BinaryWriter bw, string name, MapSettings.SectorStaticData data)
    {
        bw.Write(7);
        if (data == null || data.sectorIdToColorKey == null || data.sectorIdToType == null)
        {
            ThrowInvalidCache(name, "Sector static data is missing.");
            bw.Write(0);
            return;
        }

        bw.Write(data.maxSectorId);
        WriteCompactIntArray(bw, data.sectorIdToColorKey);
        WriteByteArray(bw, data.sectorIdToType);
        WriteCompactIntArray(bw, data.colorKeys);
        WriteCompactIntArray(bw, data.colorKeySectorIds);
        bw.Write(data.regionWidth);
        bw.Write(data.regionHeight);
        WriteCompactIntArray(bw, data.sectorSpanOffsets);
        WriteCompactIntArray(bw, data.sectorSpanCounts);
        WriteCompactIntArray(bw, data.spanStarts);
        WriteCompactIntArray(bw, data.spanLengths);
        WriteCompactIntArray(bw, data.sectorPixelPerimeters);
        bw.Write(data.medianRegionPerimeter);
        bw.Write(data.medianSeaPerimeter);
        bw.Write(data.medianOceanPerimeter);
        WriteCompactIntArray(bw, data.sectorTravelMinutes);
        WriteCompactIntArray(bw, data.sectorRepresentativeX);
        WriteCompactIntArray(bw, data.sectorRepresentativeY);
        bw.Write((byte)data.horizontalTopologyMode);
    }

    /// <summary>
    /// Same scheme with leading int 3; int arrays here are written as index-value pairs.
    /// </summary>
    private static void WriteSectorGraphCachePayload(BinaryWriter bw, string name, MapSettings.SectorGraphCache data)
    {
        bw.Write(3);
        if (data == null || data.nodeCount <= 0 ||
            data.sectorIdToNodeIndex == null ||
            data.nodeIndexToSectorId == null ||
            data.neighborOffsets == null ||
            data.neighborIndices == null ||
            data.nodeTypes == null ||
            data.baseColorKeys == null ||
            data.subRegionGroupIds == null ||
            data.subRegionColorKeys == null ||
            data.paletteColorKeys == null)
        {
            ThrowInvalidCache(name, "Sector graph cache is missing or invalid.");
            bw.Write(0);
            return;
        }

        bw.Write(data.nodeCount);
        bw.Write(data.maxSectorId);
        WriteDeterministicIntArray(bw, data.sectorIdToNodeIndex);
        WriteDeterministicIntArray(bw, data.nodeIndexToSectorId);
        WriteDeterministicIntArray(bw, data.neighborOffsets);
        WriteDeterministicIntArray(bw, data.neighborIndices);
        WriteByteArray(bw, data.nodeTypes);
        WriteDeterministicIntArray(bw, data.baseColorKeys);
        WriteDeterministicIntArray(bw, data.subRegionGroupIds);
        WriteDeterministicIntArray(bw, data.subRegionColorKeys);
        WriteDeterministicIntArray(bw, data.paletteColorKeys);
        bw.Write((byte)data.horizontalTopologyMode);
    }

    /// <summary>
    /// Leading int 1, then max ID, total, the three int arrays and the neighbor type bytes.
    /// </summary>
    private static void WriteSectorNeighborCachePayload(BinaryWriter bw, string name, SectorNeighborCacheData data)
    {
        bw.Write(1);
        if (data == null || data.maxId <= 0 || data.offsets == null || data.counts == null || data.ids == null || data.types == null)
        {
            ThrowInvalidCache(name, "Sector neighbor cache is missing or invalid.");
            bw.Write(0);
            return;
        }
        if (data.total <= 0)
        {
            // Goes through ThrowInvalidCache, so a map with no adjacency between sectors of type
            // 0..2 stops the run.
            ThrowInvalidCache(name, "Sector neighbor cache has zero neighbor entries.");
        }

        bw.Write(data.maxId);
        bw.Write(data.total);
        WriteDeterministicIntArray(bw, data.offsets);
        WriteDeterministicIntArray(bw, data.counts);
        WriteDeterministicIntArray(bw, data.ids);
        WriteByteArray(bw, data.types);
    }

    private static void WriteSectorBoundaryCachePayload(BinaryWriter bw, string name, SectorBoundaryCacheData data)
    {
        bw.Write(1);
        if (data == null || data.maxId <= 0 || data.offsets == null || data.counts == null || data.ids == null)
        {
            ThrowInvalidCache(name, "Sector boundary cache is missing or invalid.");
            bw.Write(0);
            return;
        }
        // An empty boundary cache also stops the run.
        if (data.total <= 0)
        {
            ThrowInvalidCache(name, "Sector boundary cache has zero entries.");
        }

        bw.Write(data.maxId);
        bw.Write(data.total);
        WriteIntArray(bw, data.offsets);
        WriteIntArray(bw, data.counts);
        WriteIntArray(bw, data.ids);
    }

    /// <summary>
    /// 16384 ints per copy, so the rented buffer needs 65536 bytes.
    /// </summary>
    private const int CompactIntArrayChunkElements=16 * 1024;

    /// <summary>
    /// A present flag and a length, then the raw ints in memory order, copied in blocks through a
    /// pooled buffer; the rented buffer may be larger, so only the filled bytes are written.
    /// </summary>
    private static void WriteCompactIntArray(BinaryWriter bw, int[] values)
    {
        bool hasValue=values != null;
        bw.Write(hasValue);
        if (!hasValue) return;

        bw.Write(values.Length);
        if (values.Length == 0) return;

        const int ChunkBytes=CompactIntArrayChunkElements * sizeof(int);
        byte[] buffer=ArrayPool<byte>.Shared.Rent(ChunkBytes);
        try
        {
            int offset=0;
            while (offset < values.Length)
            {
                int count=Math.Min(CompactIntArrayChunkElements, values.Length - offset);
                int bytes=count * sizeof(int);
                Buffer.BlockCopy(values, offset * sizeof(int), buffer, 0, bytes);
                bw.Write(buffer, 0, bytes);
                offset += count;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Length -1 for null, otherwise the length and then the raw bytes.
    /// </summary>
    private static void WriteByteArray(BinaryWriter bw, byte[] data)
    {
        if (data == null)
        {
            bw.Write(-1);
            return;
        }

        bw.Write(data.Length);
        bw.Write(data);
    }

    /// <summary>
    /// Present flag and length, then (index, value) per element, 8 bytes each. Example: [5, 9]
    /// becomes true, 2, 0, 5, 1, 9.
    /// </summary>
    private static void WriteDeterministicIntArray(BinaryWriter bw, int[] values)
    {
        bool hasValue=values != null;
        bw.Write(hasValue);
        if (!hasValue)
        {
            return;
        }

        bw.Write(values.Length);
        for (int i=0; i<values.Length; i++)
        {
            bw.Write(i);
            bw.Write(values[i]);
        }
    }

    /// <summary>
    /// Length -1 for null, otherwise the length and then each value; unlike WriteCompactIntArray
    /// there is no present flag.
    /// </summary>
    private static void WriteIntArray(BinaryWriter bw, int[] values)
    {
        if (values == null)
        {
            bw.Write(-1);
            return;
        }

        bw.Write(values.Length);
        for (int i=0; i<values.Length; i++)
        {
            bw.Write(values[i]);
        }
    }

    /// <summary>
    /// Sets the rendering's water style grid: 64 columns, geography colors sampled at water pixels
    /// surrounded by water, averaged per cell in linear light, with empty cells copied from the
    /// nearest covered cell. If no sample is found the style stays empty.
    /// </summary>
    private static void BuildRiverWaterStyle(RiverLayerSource source, string geographyPath, CancellationToken token)
    {
        using RuntimeModResizeTextureReader rivers = new RuntimeModResizeTextureReader(
            source.Path, TextureFormat.R8, false, 1);
        using RuntimeModResizeTextureReader geography = new RuntimeModResizeTextureReader(
            geographyPath, TextureFormat.RGB24, true, 3);
        // Clears the style first, so the early return leaves an empty style.
        AwRiverRenderData rendering=source.Rendering;
        rendering.WaterStyleWidth=0;
        rendering.WaterStyleHeight=0;
        rendering.WaterStyle=Array.Empty<byte>();

        const int StyleWidth=64;
        // The row count keeps the map's aspect ratio, rounded up and held to 1..64. Example: 4096
        // by 2048 gives (2048 * 64 + 4095) / 4096 = 32.
        int styleHeight=Math.Max(1,Math.Min(64,(rendering.Height*StyleWidth+rendering.Width-1)/rendering.Width));
        double[] sumR=new double[StyleWidth*styleHeight];
        double[] sumG=new double[StyleWidth*styleHeight];
        double[] sumB=new double[StyleWidth*styleHeight];
        int[] counts=new int[StyleWidth*styleHeight];
        SortedDictionary<int,int> columns=new SortedDictionary<int,int>();
        SortedDictionary<int,int> rows=new SortedDictionary<int,int>();
        Dictionary<long,RuntimeModResizeTextureHeader> rivergrid=new Dictionary<long,RuntimeModResizeTextureHeader>();
        // Chunks in one grid column must share a width and chunks in one row a height; a repeated
        // grid position makes Add throw.
        foreach(RuntimeModResizeTextureHeader chunk in rivers.Headers)
        {
            if((columns.TryGetValue(chunk.ChunkX,out int width)&&width!=chunk.Width)||(rows.TryGetValue(chunk.ChunkY,out int height)&&height!=chunk.Height))
                throw new InvalidDataException("River chunk dimensions are inconsistent.");
            columns[chunk.ChunkX]=chunk.Width;rows[chunk.ChunkY]=chunk.Height;
            rivergrid.Add(BuildCoordinateKey(chunk.ChunkX,chunk.ChunkY),chunk);
        }
        // Columns and rows must run from 0 without gaps, and their sizes must add up to the
        // rendering's size.
        int actualWidth=0;for(int i=0;i<columns.Count;i++){if(!columns.TryGetValue(i,out int width))throw new InvalidDataException("River chunk columns are incomplete.");actualWidth=checked(actualWidth+width);}
        int actualHeight=0;for(int i=0;i<rows.Count;i++){if(!rows.TryGetValue(i,out int height))throw new InvalidDataException("River chunk rows are incomplete.");actualHeight=checked(actualHeight+height);}
        // The grid must be full, and the geography must have as many chunks as the rivers.
        if(actualWidth!=rendering.Width||actualHeight!=rendering.Height||rivergrid.Count!=columns.Count*rows.Count||geography.Headers.Count!=rivergrid.Count)
            throw new InvalidDataException("River and canonical geography layouts do not match the prepared rendering.");
        // Each geography chunk must sit at a distinct river chunk position.
        HashSet<long> geographyCoordinates=new HashSet<long>();
        foreach(RuntimeModResizeTextureHeader chunk in geography.Headers)
        {
            long key=BuildCoordinateKey(chunk.ChunkX,chunk.ChunkY);
            if(!rivergrid.ContainsKey(key)||!geographyCoordinates.Add(key))
                throw new InvalidDataException("Canonical geography does not cover every river chunk.");
        }
        // Pixel origin of each grid column and row, from running sums of their sizes.
        int[] columnStarts=new int[columns.Count];int[] rowStarts=new int[rows.Count];
        for(int i=1;i<columnStarts.Length;i++)columnStarts[i]=columnStarts[i-1]+columns[i-1];
        for(int i=1;i<rowStarts.Length;i++)rowStarts[i]=rowStarts[i-1]+rows[i-1];
        // Standard sRGB decoding table, so averages are taken in linear light. Example: byte 128
        // decodes to about 0.216.
        double[] srgbToLinear=new double[256];
        for(int i=0;i<srgbToLinear.Length;i++)
        {
            double value=i/255.0;
            srgbToLinear[i]=value<=0.04045?value/12.92:Math.Pow((value+0.055)/1.055,2.4);
        }

        foreach(RuntimeModResizeTextureHeader chunk in geography.Headers)
        {
            token.ThrowIfCancellationRequested();
            if(!rivergrid.TryGetValue(BuildCoordinateKey(chunk.ChunkX,chunk.ChunkY),out RuntimeModResizeTextureHeader riverChunk))continue;
            byte[] riverMask=rivers.ReadRaw(riverChunk,token);
            byte[] geographyRgb=geography.ReadRaw(chunk,token);
            // Samples every eighth pixel starting at 1 in each direction, staying one pixel inside
            // the chunk so all four neighbors exist.
            for(int y=1;y<riverChunk.Height-1;y+=8)
            {
                token.ThrowIfCancellationRequested();
                for(int x=1;x<riverChunk.Width-1;x+=8)
                {
                    int sample=y*riverChunk.Width+x;
                    // A sample counts only when it and its four neighbors are water.
                    if(riverMask[sample]!=RiverTextureEncoding.Water||riverMask[sample-1]!=RiverTextureEncoding.Water||riverMask[sample+1]!=RiverTextureEncoding.Water||riverMask[sample-riverChunk.Width]!=RiverTextureEncoding.Water||riverMask[sample+riverChunk.Width]!=RiverTextureEncoding.Water)continue;
                    // Scales the position into the geography chunk, which lets a geography chunk
                    // differ in size from its river chunk.
                    int geographyX=Math.Min(chunk.Width-1,(int)((x+0.5)*chunk.Width/riverChunk.Width));
                    int geographyY=Math.Min(chunk.Height-1,(int)((y+0.5)*chunk.Height/riverChunk.Height));
                    int geographyPixel=(geographyY*chunk.Width+geographyX)*3;
                    int globalX=columnStarts[chunk.ChunkX]+x, globalY=rowStarts[chunk.ChunkY]+y;
                    // Maps the global pixel into the style grid. Example: x 2050 on a 4096-wide
                    // map lands in column 2050 * 64 / 4096 = 32.
                    int cell=Math.Min(StyleWidth-1,globalX*StyleWidth/rendering.Width);
                    int styleRow=Math.Min(styleHeight-1,globalY*styleHeight/rendering.Height);
                    int style=styleRow*StyleWidth+cell;
                    counts[style]++;sumR[style]+=srgbToLinear[geographyRgb[geographyPixel]];
                    sumG[style]+=srgbToLinear[geographyRgb[geographyPixel+1]];
                    sumB[style]+=srgbToLinear[geographyRgb[geographyPixel+2]];
                }
            }
        }

        List<int> covered=new List<int>();
        for(int i=0;i<counts.Length;i++)if(counts[i]>0)covered.Add(i);
        if(covered.Count==0)return;
        rendering.WaterStyleWidth=StyleWidth;
        rendering.WaterStyleHeight=styleHeight;
        rendering.WaterStyle=new byte[StyleWidth*styleHeight*3];
        for(int i=0;i<counts.Length;i++)
        {
            if((i&63)==0)token.ThrowIfCancellationRequested();
            int selected=i;
            // An empty cell copies the nearest covered cell; x distance wraps around the 64
            // columns, y does not, and the earliest covered cell wins ties.
            if(counts[i]==0)
            {
                int nearest=int.MaxValue;
                foreach(int cell in covered)
                {
                    int xdist=Math.Abs(i%StyleWidth-cell%StyleWidth);xdist=Math.Min(xdist,StyleWidth-xdist);
                    int ydist=i/StyleWidth-cell/StyleWidth;int distance=xdist*xdist+ydist*ydist;
                    if(distance<nearest){nearest=distance;selected=cell;}
                }
            }
            for(int channel=0;channel<3;channel++)
            {
                double[][] values={sumR,sumG,sumB};
                double linear=values[channel][selected]/counts[selected];
                // Standard sRGB encoding, then rounding half away from zero and clamping to a
                // byte.
                double encoded=linear<=0.0031308?linear*12.92:1.055*Math.Pow(linear,1.0/2.4)-0.055;
                rendering.WaterStyle[i*3+channel]=(byte)Math.Clamp((int)Math.Round(encoded*255.0,MidpointRounding.AwayFromZero),0,255);
            }
        }
    }

    /// <summary>
    /// Any missing or empty cache stops the whole run at that write.
    /// </summary>
    private static void ThrowInvalidCache(string name, string message)
    {
        throw new InvalidDataException(name + ": " + message);
    }

    /// <summary>
    /// Standalone entry that repeats Run's size and chunk checks and writes only
    /// scene_ownershipDistanceTextures.bin; sector colors are checked as the raster is read.
    /// </summary>
    public static void RunOwnershipDistance(string input, string output)
    {
        if (Directory.Exists(output))
        {
            throw new IOException("Select a new ownership-distance output directory.");
        }
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(input));
        JsonElement root = document.RootElement;
        int width = root.GetProperty("width").GetInt32();
        int height = root.GetProperty("height").GetInt32();
        int tiles = root.GetProperty("horizontal_tiles").GetInt32();
        ValidateWorldDimensions(width, height, tiles);
        int[] widths = Axis(root.GetProperty("chunk_widths"));
        int[] heights = Axis(root.GetProperty("chunk_heights"));
        if (widths.Length == 0 || heights.Length == 0 || widths.Sum() != width || heights.Sum() != height || widths.Concat(heights).Any(value => value < 1 || value > 1024))
        {
            throw new InvalidDataException("Invalid world chunk dimensions.");
        }
        byte[] rgb = Raster(root, "regions_raw", checked(width * height * 3));
        Directory.CreateDirectory(output);
        WriteOwnershipDistanceCaches(root, output, width, height, widths, heights, rgb, tiles > 1);
    }

    /// <summary>
    /// Builds one owner value per pixel from the sector records, optionally gives lakes the owner
    /// of a uniform shore, and writes one distance texture per chunk built by
    /// AwOwnershipDistanceBuilder.
    /// </summary>
    private static void WriteOwnershipDistanceCaches(JsonElement spec, string output, int width,
        int height, int[] widths, int[] heights, byte[] rgb, bool wrapX)
    {
        Dictionary<int, DistanceSector> byColor = new Dictionary<int, DistanceSector>();
        HashSet<int> ids = new HashSet<int>();
        // Resolves a pixel to its sector record; an unregistered color stops the run.
        DistanceSector At(int x, int y)
        {
            int offset = (y * width + x) * 3;
            int color = (rgb[offset] << 16) | (rgb[offset + 1] << 8) | rgb[offset + 2];
            if (!byColor.TryGetValue(color, out DistanceSector value))
            {
                throw new InvalidDataException("The province map contains an unregistered RGB color.");
            }
            return value;
        }
        // Records are validated here as well, since RunOwnershipDistance calls this method without
        // Run's sector checks. can_recolor defaults to true.
        foreach (JsonElement item in spec.GetProperty("sectors").EnumerateArray())
        {
            int id = item.GetProperty("id").GetInt32();
            int kind = item.GetProperty("kind").GetInt32();
            int color = Rgb(item.GetProperty("color"));
            if (id < 1 || id > 500000 || kind < 0 || kind > 3 || color <= 0 || !ids.Add(id)) throw new InvalidDataException("Invalid ownership-distance sector record.");
            DistanceSector sector = new DistanceSector
            {
                Id = id,
                Kind = (byte)kind,
                Owner = item.GetProperty("owner").GetUInt16(),
                CanRecolor = !item.TryGetProperty("can_recolor", out JsonElement recolor) || recolor.GetBoolean()
            };
            if (!byColor.TryAdd(color, sector)) throw new InvalidDataException("Sector RGB colors must be unique.");
        }
        if (ids.Count == 0 || ids.Count > 500000) throw new InvalidDataException("Invalid ownership-distance sector count.");
        // lake_country_recolor decides when present; otherwise control.regionRecolorMode equal to
        // 2 or 16 turns it on, and with neither property it stays on.
        bool recolorLakeContacts = true;
        if (spec.TryGetProperty("lake_country_recolor", out JsonElement lakeToggle)) recolorLakeContacts = lakeToggle.GetBoolean();
        else if (spec.TryGetProperty("control", out JsonElement control) &&
            control.TryGetProperty("regionRecolorMode", out JsonElement mode))
            recolorLakeContacts = mode.GetInt32() == 2 || mode.GetInt32() == 16;
        uint[] ownerValues = new uint[checked(width * height)];
        bool isRecolorableLake(DistanceSector value) => value.Kind == 3 && value.CanRecolor;
        bool recolorLakes = byColor.Values.Any(isRecolorableLake) && recolorLakeContacts;
        // Looks at one neighbor pixel of a lake; rows outside the map are ignored, and columns
        // wrap only with horizontal copies. The first kind-0 owner seen becomes the shore owner,
        // and a different owner later marks the shore mixed.
        void Shore(DistanceSector lake, int x, int y)
        {
            if (y < 0 || y >= height) return;
            if (x < 0 || x >= width)
            {
                if (!wrapX) return;
                x = x < 0 ? width - 1 : 0;
            }
            DistanceSector neighbor = At(x, y);
            if (neighbor.Kind != 0) return;
            if (!lake.HasShore)
            {
                lake.HasShore = true;
                lake.ShoreOwner = neighbor.Owner;
            }
            else if (lake.ShoreOwner != neighbor.Owner)
            {
                lake.MixedShore = true;
            }
        }
        // First pass: non-lake pixels get their owner, with bit 16 added for kinds 1 and 2;
        // unowned pixels get 0. Example: owner 12 gives 65548 for kind 1 and 12 for kind 0. Lake
        // pixels stay 0 here.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                DistanceSector value = At(x, y);
                if (value.Kind == 3)
                {
                    // A lake with a pixel on the top or bottom row loses Interior and is not
                    // recolored.
                    if (y == 0 || y == height - 1) value.Interior = false;
                    continue;
                }
                ownerValues[y * width + x] = value.Owner == 0 ? 0u : (value.Kind == 1 || value.Kind == 2 ? 1u << 16 : 0u) | value.Owner;
            }
        }
        // Without recoloring, lake pixels keep 0 whatever owner the JSON gives them.
        if (recolorLakes)
        {
            // The shore scan skips the first and last rows and stops probing a lake once its shore
            // is mixed.
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    DistanceSector lake = At(x, y);
                    if (lake.Kind != 3 || !lake.CanRecolor || !lake.Interior || lake.MixedShore) continue;
                    Shore(lake, x - 1, y);
                    Shore(lake, x + 1, y);
                    Shore(lake, x, y - 1);
                    Shore(lake, x, y + 1);
                }
            }
            // A lake keeps an owner only if it is recolorable, interior and has a uniform shore;
            // the value is written without the bit-16 flag.
            foreach (DistanceSector lake in byColor.Values.Where(value => value.Kind == 3))
            {
                lake.Owner = lake.CanRecolor && lake.Interior && lake.HasShore && !lake.MixedShore ? lake.ShoreOwner : (ushort)0;
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    DistanceSector value = At(x, y);
                    if (value.Kind == 3) ownerValues[y * width + x] = value.Owner;
                }
            }
        }
        // ownership_distance_radius falls back to the builder's default; one scratch object is
        // reused for every chunk.
        int radius = spec.TryGetProperty("ownership_distance_radius", out JsonElement radiusValue) ? radiusValue.GetInt32() : AwOwnershipDistanceBuilder.DefaultRadius;
        AwOwnershipDistanceBuilder.Scratch scratch=new AwOwnershipDistanceBuilder.Scratch();
        using FileStream fileStream=File.Create(Path.Combine(output,"scene_ownershipDistanceTextures.bin"));
        using BinaryWriter bw=new BinaryWriter(fileStream);
        // Leading int is minus the chunk count minus one; chunks follow in row-major grid order,
        // each named Chunk_bx_by.
        bw.Write(-(widths.Length*heights.Length+1));
        int top=0;
        for (int by=0;by<heights.Length;by++)
        {
            int left=0;
            for (int bx=0;bx<widths.Length;bx++)
            {
                byte[] chunk=AwOwnershipDistanceBuilder.BuildChunk(ownerValues,width,height,left,top,widths[bx],heights[by],
                    radius,wrapX,scratch,default);
                byte[] name=Encoding.UTF8.GetBytes("Chunk_"+bx+"_"+by);
                bw.Write(name.Length);
                bw.Write(name);
                bw.Write(bx);
                bw.Write(by);
                // Stored sizes are the builder's output sizes, not the chunk pixel sizes; the
                // format is written as TextureFormat.R8 followed by 1.
                bw.Write(AwOwnershipDistanceBuilder.OutputSize(widths[bx]));
                bw.Write(AwOwnershipDistanceBuilder.OutputSize(heights[by]));
                bw.Write((int)TextureFormat.R8);
                bw.Write(1);
                bw.Write(chunk.Length);
                bw.Write(chunk);
                left+=widths[bx];
            }
            top+=heights[by];
        }
    }

    /// <summary>
    /// Mutable per-sector state for one WriteOwnershipDistanceCaches call; the shore fields and
    /// Interior change while the raster is scanned.
    /// </summary>
    private sealed class DistanceSector
    {
        public int Id;
        public byte Kind;
        public ushort Owner;
        public bool CanRecolor;
        public bool HasShore;
        public bool MixedShore;
        public ushort ShoreOwner;
        /// <summary>
        /// Starts true; only a lake touching the top or bottom row is set to false.
        /// </summary>
        public bool Interior=true;
    }

    /// <summary>
    /// Writes an RGB texture set: a leading int of minus the chunk count minus one, then per chunk
    /// its name, grid position, size, TextureFormat.RGB24, mip level count and byte length,
    /// followed by every mip level from full size down to 1 by 1.
    /// </summary>
    private static void WritePortableTexture(string path, byte[] pixels, int width, int[] widths, int[] heights)
    {
        using FileStream stream=File.Create(path);using BinaryWriter bw=new BinaryWriter(stream);
        // Each mip halves both sides, at least 1, averaging up to four parent samples with
        // rounding as (sum + n / 2) / n. Example: 10, 11, 11, 12 give 46 / 4 = 11, and a 1024 by
        // 512 chunk gets 11 levels; once a side is 1, only one sample along it is used.
        bw.Write(-(widths.Length*heights.Length+1));int top=0;for(int by=0;by<heights.Length;by++){int left=0;for(int bx=0;bx<widths.Length;bx++){int w=widths[bx],h=heights[by],levels=0;byte[] level=new byte[w*h*3];for(int y=0;y<h;y++)Buffer.BlockCopy(pixels,((top+y)*width+left)*3,level,y*w*3,w*3);using MemoryStream encoded=new MemoryStream();for(;;){encoded.Write(level,0,level.Length);levels++;if(w==1&&h==1)break;int lw=Math.Max(1,w>>1),lh=Math.Max(1,h>>1);byte[] next=new byte[lw*lh*3];for(int y=0;y<lh;y++)for(int x=0;x<lw;x++)for(int c=0;c<3;c++){int sum=0,n=0;for(int dy=0;dy<2&&y*2+dy<h;dy++)for(int dx=0;dx<2&&x*2+dx<w;dx++){sum+=level[((y*2+dy)*w+x*2+dx)*3+c];n++;}next[(y*lw+x)*3+c]=(byte)((sum+n/2)/n);}level=next;w=lw;h=lh;}byte[] name=Encoding.UTF8.GetBytes("Chunk_"+bx+"_"+by);bw.Write(name.Length);bw.Write(name);bw.Write(bx);bw.Write(by);bw.Write(widths[bx]);bw.Write(heights[by]);bw.Write((int)TextureFormat.RGB24);bw.Write(levels);bw.Write((int)encoded.Length);encoded.Position=0;encoded.CopyTo(stream);left+=widths[bx];}top+=heights[by];}
    }
    /// <summary>
    /// Geography is read again from geography_raw, and the android files are byte copies of the
    /// written ones.
    /// </summary>
    private static void WritePortableTextureCaches(JsonElement spec, string output, int width, int height, int[] widths, int[] heights, byte[] normals)
    {
        WritePortableTexture(Path.Combine(output, "scene_geoTextures.bin"), Raster(spec, "geography_raw", checked(width * height * 3)), width, widths, heights);
        WritePortableTexture(Path.Combine(output, "scene_normalTextures.bin"), normals, width, widths, heights);
        foreach (string suffix in new[] { "geo", "normal" })
        {
            File.Copy(Path.Combine(output, "scene_" + suffix + "Textures.bin"),
                Path.Combine(output, "scene_" + suffix + "Textures_android.bin"));
        }
    }
    /// <summary>
    /// x in the high 32 bits, y in the low bits, so distinct positions give distinct keys.
    /// </summary>
    private static long BuildCoordinateKey(int x,int y)=>((long)x<<32)|(uint)y;

    /// <summary>
    /// Registers the in-memory rasters under the names rivers and geography with the world chunk
    /// layout, then passes those names where BuildRiverWaterStyle expects paths.
    /// </summary>
    private static void PrepareWaterStyle(AwRiverRenderData rendering,byte[] rivers,byte[] geography,int[] widths,int[] heights)
    {
        RuntimeModResizeTextureReader.Register("rivers",rivers,1,widths,heights);
        RuntimeModResizeTextureReader.Register("geography",geography,3,widths,heights);
        BuildRiverWaterStyle(new RiverLayerSource{Path="rivers",Rendering=rendering},"geography",default);
    }
    /// <summary>
    /// Pairs the registered river layer name with the rendering whose water style is built.
    /// </summary>
    private sealed class RiverLayerSource { public string Path; public AwRiverRenderData Rendering; }
}
