/*
 * Holds river segments together with a spatial index and a downscaled coverage raster, and reads
 * and writes them in a versioned binary layout. Read checks every field against the raster size
 * and the stored counts; for versions before 5 it rescales widths to the current range and
 * rebuilds the index with Prepare. Prepare bins segments into 2-unit cells grouped into tiles of 4
 * × 4 cells, storing only tiles that hold references, then BuildCoverage rasterizes the river
 * area. Write emits the current version and needs Prepare to have run whenever there are segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

public sealed class AwRiverRenderData
{
    public const uint Magic = 827479873u;
    public const int CurrentVersion = 5;
    public const float MinimumWidth = 0.26f;
    public const float MaximumWidth = 0.8666667f;
    /// <summary>
    /// A tile spans TileSize / CellSize = 4 cells per axis, so each stored tile owns 16 consecutive
    /// entries of Cells.
    /// </summary>
    public const int TileSize = 8;
    public const int CellSize = 2;
    public const float SearchRadius = 2f;
    public int Width;
    public int Height;
    public bool Directed;
    public AwRiverSegment[] Segments;
    /// <summary>
    /// One entry per tile: 0 means nothing stored, otherwise slot + 1, so slot s owns Cells[16s]
    /// through Cells[16s + 15].
    /// </summary>
    public float[] TileMap;
    public AwRiverCell[] Cells;
    public uint[] References;
    public int CoverageWidth;
    public int CoverageHeight;
    /// <summary>
    /// Two bytes per coverage cell, a little-endian 16-bit half float holding the fraction of the
    /// cell covered by river.
    /// </summary>
    public byte[] Coverage;
    public int WaterStyleWidth;
    public int WaterStyleHeight;
    /// <summary>
    /// Three bytes per entry, at most 64 × 64 entries; passed through as raw bytes.
    /// </summary>
    public byte[] WaterStyle;

    public static AwRiverRenderData Read(Stream stream, CancellationToken token)
    {
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
        {
            if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Unsupported river rendering data.");
            int version = reader.ReadInt32();
            if (version < 1 || version > CurrentVersion) throw new InvalidDataException("Unsupported river rendering version.");
            var data = new AwRiverRenderData { Width = reader.ReadInt32(), Height = reader.ReadInt32(), Directed = reader.ReadInt32() != 0 };
            int segmentCount = reader.ReadInt32();
            if (data.Width < 1 || data.Height < 1 || data.Width > 8192 || data.Height > 8192 || segmentCount < 0 || segmentCount > 2000000)
                throw new InvalidDataException("Invalid river rendering dimensions or segment count.");
            // Older files are checked against their own width range and then scaled:
            // 0.1–0.33333334 times 2.6 and 0.2–0.6666667 times 1.3 both give 0.26–0.8666667.
            float minimum = version < 3 ? 0.1f : version < 5 ? 0.2f : MinimumWidth;
            float maximum = version < 3 ? 0.33333334f : version < 5 ? 0.6666667f : MaximumWidth;
            data.Segments = new AwRiverSegment[segmentCount];
            for (int k = 0; k < segmentCount; k++)
            {
                if ((k & 4095) == 0) token.ThrowIfCancellationRequested();
                var points = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                var water = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // Ends may lie one unit beyond the rows and up to twice the width in x, since
                // Build unwraps x past the seam, but one segment may not span more than half the
                // width.
                if (!Finite(points) || !Finite(water) || points.y < -1f || points.w < -1f || points.y > data.Height + 1 || points.w > data.Height + 1
                    || Math.Abs(points.x) > data.Width * 2 || Math.Abs(points.z) > data.Width * 2 || Math.Abs(points.z - points.x) > data.Width / 2f
                    || water.x < minimum - 0.001f || water.y < minimum - 0.001f || water.x > maximum + 0.001f || water.y > maximum + 0.001f)
                    throw new InvalidDataException("Invalid river rendering segment.");
                data.Segments[k] = new AwRiverSegment { Points = points, Water = water };
            }
            if (version >= 2 && segmentCount > 0)
            {
                int tileCount = reader.ReadInt32();
                int cellCount = reader.ReadInt32();
                int referenceCount = reader.ReadInt32();
                data.CoverageWidth = reader.ReadInt32();
                data.CoverageHeight = reader.ReadInt32();
                // One tile per 8 × 8 block, rounded up; the coverage size must match what
                // BuildCoverage derives from the same scale.
                int expectedTiles = checked((data.Width + TileSize - 1) / TileSize * ((data.Height + TileSize - 1) / TileSize));
                int scale = Math.Max(1, (Math.Max(data.Width, data.Height) + 2047) / 2048);
                if (tileCount != expectedTiles || cellCount < 16 || cellCount > tileCount * 16 || cellCount % 16 != 0 || referenceCount < 1 || referenceCount > 40000000
                    || data.CoverageWidth < 1 || data.CoverageWidth > 2048 || data.CoverageHeight < 1 || data.CoverageHeight > 2048
                    || data.CoverageWidth != (data.Width + scale - 1) / scale || data.CoverageHeight != (data.Height + scale - 1) / scale)
                    throw new InvalidDataException("Invalid prepared river rendering index.");
                data.TileMap = new float[tileCount];
                for (int k = 0; k < tileCount; k++)
                {
                    float tile = reader.ReadSingle();
                    // A tile entry must be a whole number no larger than the number of stored
                    // tiles.
                    if (!float.IsFinite(tile) || tile < 0f || tile > cellCount / 16 || tile != (int)tile)
                        throw new InvalidDataException("Invalid river tile index.");
                    data.TileMap[k] = tile;
                }
                data.Cells = new AwRiverCell[cellCount];
                for (int k = 0; k < cellCount; k++)
                {
                    if ((k & 65535) == 0) token.ThrowIfCancellationRequested();
                    uint offset = reader.ReadUInt32();
                    uint count = reader.ReadUInt32();
                    // The sum is taken in ulong so a huge offset cannot wrap past the check.
                    if ((ulong)offset + count > (ulong)referenceCount) throw new InvalidDataException("Invalid river cell range.");
                    data.Cells[k] = new AwRiverCell { Offset = offset, Count = count };
                }
                data.References = new uint[referenceCount];
                for (int k = 0; k < referenceCount; k++)
                {
                    if ((k & 65535) == 0) token.ThrowIfCancellationRequested();
                    uint reference = reader.ReadUInt32();
                    if (reference >= segmentCount) throw new InvalidDataException("Invalid river segment reference.");
                    data.References[k] = reference;
                }
                int coverageBytes = checked(data.CoverageWidth * data.CoverageHeight * 2);
                data.Coverage = reader.ReadBytes(coverageBytes);
                if (data.Coverage.Length != coverageBytes) throw new EndOfStreamException();
                // 15360 is what BuildCoverage writes for an area of 1 (exponent 15 shifted left by
                // 10), the largest value it can produce.
                for (int k = 0; k < coverageBytes; k += 2)
                    if ((data.Coverage[k] | (data.Coverage[k + 1] << 8)) > 15360)
                        throw new InvalidDataException("Invalid river area coverage.");
            }
            if (version >= 4 && segmentCount > 0)
            {
                data.WaterStyleWidth = reader.ReadInt32();
                data.WaterStyleHeight = reader.ReadInt32();
                // Both style sides are zero or both nonzero.
                if (data.WaterStyleWidth < 0 || data.WaterStyleHeight < 0 || data.WaterStyleWidth > 64 || data.WaterStyleHeight > 64 || (data.WaterStyleWidth == 0) != (data.WaterStyleHeight == 0))
                    throw new InvalidDataException("Invalid river water style dimensions.");
                int styleBytes = checked(data.WaterStyleWidth * data.WaterStyleHeight * 3);
                data.WaterStyle = reader.ReadBytes(styleBytes);
                if (data.WaterStyle.Length != styleBytes) throw new EndOfStreamException();
            }
            // The stream must end exactly here; a byte still readable from the underlying stream
            // rejects the data.
            if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException("River rendering data contains trailing bytes.");
            // Indexes from older versions, or none for version 1, are rebuilt after the widths are
            // scaled, since coverage depends on width.
            if (version < 5)
            {
                float factor = version < 3 ? 2.6f : 1.3f;
                for (int k = 0; k < segmentCount; k++)
                {
                    if ((k & 4095) == 0) token.ThrowIfCancellationRequested();
                    data.Segments[k].Water.x *= factor;
                    data.Segments[k].Water.y *= factor;
                }
                data.Prepare(token);
            }
            return data;
        }
    }

    /// <summary>
    /// Mirrors Read's layout for the current version; with no segments it stops after the segments,
    /// which is all Read expects in that case.
    /// </summary>
    public void Write(Stream stream)
    {
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(Magic);
            writer.Write(CurrentVersion);
            writer.Write(Width);
            writer.Write(Height);
            writer.Write(Directed ? 1 : 0);
            writer.Write(Segments.Length);
            for (int k = 0; k < Segments.Length; k++)
            {
                AwRiverSegment segment = Segments[k];
                writer.Write(segment.Points.x); writer.Write(segment.Points.y); writer.Write(segment.Points.z); writer.Write(segment.Points.w);
                writer.Write(segment.Water.x); writer.Write(segment.Water.y); writer.Write(segment.Water.z); writer.Write(segment.Water.w);
            }
            if (Segments.Length == 0) return;
            writer.Write(TileMap.Length);
            writer.Write(Cells.Length);
            writer.Write(References.Length);
            writer.Write(CoverageWidth);
            writer.Write(CoverageHeight);
            for (int k = 0; k < TileMap.Length; k++) writer.Write(TileMap[k]);
            for (int k = 0; k < Cells.Length; k++) { writer.Write(Cells[k].Offset); writer.Write(Cells[k].Count); }
            for (int k = 0; k < References.Length; k++) writer.Write(References[k]);
            writer.Write(Coverage);
            writer.Write(WaterStyleWidth);
            writer.Write(WaterStyleHeight);
            // Style sides are always written but the bytes only when present, so Read accepts the
            // file only if their length is 3 × width × height.
            if (WaterStyle != null) writer.Write(WaterStyle);
        }
    }

    private static bool Finite(Vector4 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z) && float.IsFinite(value.w);
    }

    /// <summary>
    /// A segment is registered in each 2-unit cell whose center lies within 3.4142141 of it, which
    /// is SearchRadius plus the cell's half-diagonal √2, so any point of the cell within
    /// SearchRadius of the segment finds it. x ranges are wrapped by modulo; y is clamped to the
    /// rows.
    /// </summary>
    public void Prepare(CancellationToken token)
    {
        if (Segments.Length == 0) return;
        int tilesX = (Width + TileSize - 1) / TileSize, tilesY = (Height + TileSize - 1) / TileSize;
        int cellsX = (Width + CellSize - 1) / CellSize, cellsY = (Height + CellSize - 1) / CellSize;
        var cellSegments = new Dictionary<int, List<uint>>();
        for (int k = 0; k < Segments.Length; k++)
        {
            if ((k & 4095) == 0) token.ThrowIfCancellationRequested();
            Vector4 p = Segments[k].Points;
            int minX = (int)Math.Floor((Math.Min(p.x, p.z) - SearchRadius) / CellSize);
            int maxX = (int)Math.Floor((Math.Max(p.x, p.z) + SearchRadius) / CellSize);
            int minY = Math.Max(0, (int)Math.Floor((Math.Min(p.y, p.w) - SearchRadius) / CellSize));
            int maxY = Math.Min(cellsY - 1, (int)Math.Floor((Math.Max(p.y, p.w) + SearchRadius) / CellSize));
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float centerX = (x + 0.5f) * CellSize, centerY = (y + 0.5f) * CellSize;
                    if (DistanceToSegment(centerX, centerY, p) > 3.4142141f) continue;
                    int cell = y * cellsX + (x % cellsX + cellsX) % cellsX;
                    if (!cellSegments.TryGetValue(cell, out List<uint> list))
                        cellSegments.Add(cell, list = new List<uint>(8));
                    list.Add((uint)k);
                }
        }
        // Tiles holding any cell are collected in sorted order and given consecutive slots; a
        // cell's tile is (cellY / 4, cellX / 4).
        var tiles = new SortedSet<int>();
        foreach (int cell in cellSegments.Keys)
            tiles.Add(cell / cellsX / 4 * tilesX + cell % cellsX / 4);
        TileMap = new float[checked(tilesX * tilesY)];
        Cells = new AwRiverCell[checked(tiles.Count * 16)];
        var references = new List<uint>();
        int slot = 0;
        foreach (int tile in tiles)
        {
            token.ThrowIfCancellationRequested();
            TileMap[tile] = slot + 1;
            int tileX = tile % tilesX, tileY = tile / tilesX;
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                {
                    int cellX = tileX * 4 + column, cellY = tileY * 4 + row;
                    int index = slot * 16 + row * 4 + column;
                    // Every cell of a stored tile gets an offset, even empty or out-of-range
                    // cells, whose count stays 0.
                    Cells[index].Offset = (uint)references.Count;
                    if (cellX < cellsX && cellY < cellsY && cellSegments.TryGetValue(cellY * cellsX + cellX, out List<uint> list))
                    {
                        Cells[index].Count = (uint)list.Count;
                        references.AddRange(list);
                    }
                }
            slot++;
        }
        References = references.ToArray();
        BuildCoverage(token);
    }

    /// <summary>
    /// Projects the point onto the segment, clamps the parameter to [0, 1] and returns the distance
    /// to that point; the floored denominator turns a zero-length segment into distance to its
    /// start.
    /// </summary>
    public static float DistanceToSegment(float x, float y, Vector4 p)
    {
        float dx = p.z - p.x, dy = p.w - p.y;
        float t = Math.Clamp(((x - p.x) * dx + (y - p.y) * dy) / Math.Max(dx * dx + dy * dy, 1e-10f), 0f, 1f);
        float ex = x - p.x - dx * t, ey = y - p.y - dy * t;
        return (float)Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// scale is the smallest integer keeping both coverage sides at most 2048: width 5000 gives
    /// scale 3 and CoverageWidth 1667. Each pixel is sampled 4 × 4, and each sample keeps its
    /// largest coverage over all segments so overlaps do not add up.
    /// </summary>
    private void BuildCoverage(CancellationToken token)
    {
        int scale = Math.Max(1, (Math.Max(Width, Height) + 2047) / 2048);
        CoverageWidth = (Width + scale - 1) / scale;
        CoverageHeight = (Height + scale - 1) / scale;
        int samplesX = Width * 4, samplesY = Height * 4;
        var samples = new Dictionary<long, float>();
        for (int k = 0; k < Segments.Length; k++)
        {
            if ((k & 2047) == 0) token.ThrowIfCancellationRequested();
            AwRiverSegment segment = Segments[k];
            Vector4 p = segment.Points;
            // Half the wider end plus a margin bounds the sample rectangle.
            float reach = Math.Max(segment.Water.x, segment.Water.y) * 0.5f + 0.18f;
            int minX = (int)Math.Floor((Math.Min(p.x, p.z) - reach) * 4f);
            int maxX = (int)Math.Floor((Math.Max(p.x, p.z) + reach) * 4f);
            int minY = Math.Max(0, (int)Math.Floor((Math.Min(p.y, p.w) - reach) * 4f));
            int maxY = Math.Min(samplesY - 1, (int)Math.Floor((Math.Max(p.y, p.w) + reach) * 4f));
            float dx = p.z - p.x, dy = p.w - p.y;
            float lengthSquared = Math.Max(dx * dx + dy * dy, 1e-10f);
            float length = (float)Math.Sqrt(lengthSquared);
            float normalX = -dy / length, normalY = dx / length;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float sampleX = (x + 0.5f) / 4f, sampleY = (y + 0.5f) / 4f;
                    float along = ((sampleX - p.x) * dx + (sampleY - p.y) * dy) / lengthSquared;
                    float t = Math.Clamp(along, 0f, 1f);
                    float riverWidth = segment.Water.x + (segment.Water.y - segment.Water.x) * t;
                    float offset = (sampleX - p.x) * normalX + (sampleY - p.y) * normalY;
                    // A sample is a quarter-unit square; its spread across the line is the sum of
                    // two uniform spans |normalX|/4 and |normalY|/4, which BoxCdf integrates.
                    float extentX = Math.Abs(normalX) / 4f, extentY = Math.Abs(normalY) / 4f;
                    // Past either end, distance and direction to the nearest endpoint replace the
                    // perpendicular ones, giving the segment rounded caps.
                    if (along < 0f || along > 1f)
                    {
                        float ex = sampleX - p.x - dx * t, ey = sampleY - p.y - dy * t;
                        offset = (float)Math.Sqrt(ex * ex + ey * ey);
                        float inverse = 1f / Math.Max(offset, 1e-05f);
                        extentX = Math.Abs(ex) * inverse / 4f;
                        extentY = Math.Abs(ey) * inverse / 4f;
                    }
                    // Fraction of the sample square inside the strip of width riverWidth centered
                    // on the line.
                    float cover = BoxCdf(riverWidth * 0.5f - offset, extentX, extentY) - BoxCdf(-riverWidth * 0.5f - offset, extentX, extentY);
                    if (cover <= 0f) continue;
                    long sample = (long)y * samplesX + (x % samplesX + samplesX) % samplesX;
                    if (!samples.TryGetValue(sample, out float previous) || cover > previous)
                        samples[sample] = cover;
                }
        }
        var area = new float[checked(CoverageWidth * CoverageHeight)];
        // Each coverage cell averages scale² × 16 samples, so samples no segment touched count as
        // 0.
        float weight = 1f / (scale * scale * 4 * 4);
        foreach (KeyValuePair<long, float> pair in samples)
        {
            int column = (int)(pair.Key % samplesX) / 4 / scale;
            int row = (int)(pair.Key / samplesX) / 4 / scale;
            area[row * CoverageWidth + column] += pair.Value * weight;
        }
        Coverage = new byte[checked(area.Length * 2)];
        for (int k = 0; k < area.Length; k++)
        {
            // Float to half: rebias the exponent from 127 to 15, round by adding half of the 13
            // dropped mantissa bits, and shift into a denormal when the exponent is 0 or less, or
            // give 0 below −10. The clamp keeps the sign bit clear and the value at most 1.
            int bits = BitConverter.SingleToInt32Bits(Math.Clamp(area[k], 0f, 1f));
            int exponent = ((bits >>> 23) & 255) - 127 + 15;
            int mantissa = bits & 0x7FFFFF;
            uint half = (uint)(exponent <= 0
                ? exponent < -10 ? 0 : ((mantissa | 0x800000) + (1 << (13 - exponent))) >>> (14 - exponent)
                : (exponent << 10) + ((mantissa + 4096) >>> 13));
            Coverage[k * 2] = (byte)half;
            Coverage[k * 2 + 1] = (byte)(half >> 8);
        }
    }

    /// <summary>
    /// Cumulative distribution of the sum of two centered uniform spans of widths a and b: a
    /// quadratic rise, a linear middle and a quadratic fall over a + b. If one width is under 1e-05
    /// it becomes a linear ramp, e.g. a = 0, b = 0.25, value 0.0625 gives 0.0625 / 0.25 + 0.5 =
    /// 0.75.
    /// </summary>
    public static float BoxCdf(float value, float a, float b)
    {
        float larger = Math.Max(a, b), smaller = Math.Min(a, b);
        if (smaller < 1e-05f) return Math.Clamp(value / Math.Max(larger, 1e-05f) + 0.5f, 0f, 1f);
        float shifted = value + (larger + smaller) * 0.5f;
        if (shifted <= 0f) return 0f;
        // At shifted = smaller this branch and the next both give smaller / (2 × larger), so the
        // pieces join.
        if (shifted < smaller) return shifted * shifted / (2f * larger * smaller);
        if (shifted < larger) return (shifted - smaller * 0.5f) / larger;
        if (shifted < larger + smaller)
        {
            float rest = larger + smaller - shifted;
            return 1f - rest * rest / (2f * larger * smaller);
        }
        return 1f;
    }
}
