/*
 * Picks one representative texel for each sector from its run-length spans and stores the results
 * on the sector data. RebuildSectorRepresentativeTexels fills fresh arrays indexed by sector id by
 * calling TryComputeSectorRepresentativeTexel for ids 1 to maxSectorId, and assigns them to the
 * data only at the end. The computation finds the weighted centroid of a sector's visible texels
 * and then returns the covered texel nearest that centroid. The nested SectorGraphCache is the
 * adjacency data RegionColorUtil checks for colour conflicts.
 */
using System;
using System.Threading;

public class MapSettings
{
    public static void RebuildSectorRepresentativeTexels(SectorStaticData data, CancellationToken token = default)
    {
        // No data or no positive sector id leaves the existing arrays as they are.
        if (data == null || data.maxSectorId <= 0)
            return;

        // Index 0 is allocated but never filled, so the arrays can be indexed directly by sector
        // id.
        int capacity = data.maxSectorId + 1;

        int[] representativeX = new int[capacity];
        int[] representativeY = new int[capacity];

        // -1 marks ids with no computable texel, including id 0.
        for (int i = 0; i < capacity; i++)
        {
            representativeX[i] = -1;
            representativeY[i] = -1;
        }

        for (int sectorId = 1; sectorId <= data.maxSectorId; sectorId++)
        {
            // Cancellation throws before the assignment below, so a cancelled rebuild leaves the
            // previous arrays on data untouched.
            token.ThrowIfCancellationRequested();

            if (TryComputeSectorRepresentativeTexel(data, sectorId, out int texX, out int texY))
            {
                representativeX[sectorId] = texX;
                representativeY[sectorId] = texY;
            }
        }

        data.sectorRepresentativeX = representativeX;
        data.sectorRepresentativeY = representativeY;
    }

    public static bool TryComputeSectorRepresentativeTexel(
        SectorStaticData data,
        int sectorId,
        out int texX,
        out int texY)
    {
        texX = 0;
        texY = 0;

        // Sector ids start at 1; id 0 and negative ids fail with both outputs left at 0.
        if (data == null || sectorId <= 0)
            return false;

        if (data.regionWidth <= 0 || data.regionHeight <= 0)
            return false;

        if (data.sectorSpanOffsets == null ||
            data.sectorSpanCounts == null ||
            data.spanStarts == null ||
            data.spanLengths == null)
            return false;

        if (sectorId >= data.sectorSpanOffsets.Length ||
            sectorId >= data.sectorSpanCounts.Length)
            return false;

        int sectorSpanOffset = data.sectorSpanOffsets[sectorId];
        int sectorSpanCount = data.sectorSpanCounts[sectorId];

        if (sectorSpanCount <= 0 || sectorSpanOffset < 0)
            return false;

        // Written as offset > length - count rather than offset + count > length so a large offset
        // cannot overflow; with the check below, every index from offset to offset + count - 1 is
        // inside both span arrays.
        if (sectorSpanOffset > data.spanStarts.Length - sectorSpanCount)
            return false;

        if (sectorSpanOffset > data.spanLengths.Length - sectorSpanCount)
            return false;

        int width = data.regionWidth;
        int height = data.regionHeight;

        long sumX = 0;
        long sumY = 0;
        long sumWeight = 0;
        bool added = false;

        for (int i = 0; i < sectorSpanCount; i++)
        {
            int spanIndex = sectorSpanOffset + i;

            int spanStart = data.spanStarts[spanIndex];
            int spanLength = data.spanLengths[spanIndex];

            if (spanLength <= 0 || spanStart < 0)
                continue;

            // spanStart is a row-major texel index: with width 100, a start of 250 gives row 2 and
            // column 50.
            int y = spanStart / width;
            int xStart = spanStart - y * width;
            int xEnd = xStart + spanLength - 1;

            if (y < 0 || y >= height || xStart >= width || xEnd < 0)
                continue;

            if (xStart < 0)
                xStart = 0;

            // A span running past the row's end is trimmed at width - 1 rather than continuing on
            // the next row.
            if (xEnd >= width)
                xEnd = width - 1;

            if (xEnd < xStart)
                continue;

            int visibleLength = xEnd - xStart + 1;
            long weight = visibleLength;

            // Σ x over consecutive integers xStart..xEnd.
            long spanSumX = weight * (2L * xStart + visibleLength - 1L) / 2L;

            // The series formula is exact in integers because n(2a + n - 1) is always even: xStart
            // 3 and length 4 give 4 × 9 / 2 = 18 = 3 + 4 + 5 + 6.
            sumX += spanSumX;
            sumY += weight * y;
            sumWeight += weight;
            added = true;
        }

        // A sector whose spans are all empty or off the region has no representative.
        if (!added || sumWeight <= 0)
            return false;

        double coarseCenterX = sumX / (double)sumWeight;
        double coarseCenterY = sumY / (double)sumWeight;

        bool found = false;
        double bestDistance = double.PositiveInfinity;
        int bestX = 0;
        int bestY = 0;

        // The centroid of a non-convex sector can fall outside it, so the second pass picks the
        // nearest texel the sector covers.
        int startX = (int)System.Math.Round(coarseCenterX, System.MidpointRounding.AwayFromZero);

        for (int i = 0; i < sectorSpanCount; i++)
        {
            int spanIndex = sectorSpanOffset + i;

            int spanStart = data.spanStarts[spanIndex];
            int spanLength = data.spanLengths[spanIndex];

            if (spanLength <= 0 || spanStart < 0)
                continue;

            int y = spanStart / width;
            int xStart = spanStart - y * width;
            int xEnd = xStart + spanLength - 1;

            if (y < 0 || y >= height || xStart >= width || xEnd < 0)
                continue;

            if (xStart < 0)
                xStart = 0;

            if (xEnd >= width)
                xEnd = width - 1;

            if (xEnd < xStart)
                continue;

            // Clamping the rounded centroid column into the span gives that span's texel nearest
            // the column; column 12 against a span covering 20..30 gives 20.
            int candidateX = UnityEngine.Mathf.Clamp(startX, xStart, xEnd);

            double dx = candidateX - coarseCenterX;
            double dy = y - coarseCenterY;
            double distance = dx * dx + dy * dy;

            // Strict less-than keeps the earliest span on ties.
            if (!found || distance < bestDistance)
            {
                found = true;
                bestDistance = distance;
                bestX = candidateX;
                bestY = y;
            }
        }

        if (!found)
            return false;

        texX = bestX;
        texY = bestY;
        return true;
    }

    public enum RegionType : byte
    {
        Region,
        Sea,
        Ocean,
        Lake
    }

    public enum HorizontalTopologyMode : byte
    {
        Unknown = 0,
        Finite = 1,
        Wrapped = 2
    }

    public sealed class SectorStaticData
    {
        public HorizontalTopologyMode horizontalTopologyMode;
        [NonSerialized]
        public AwTerrainGeography terrainGeography;

        public int maxSectorId;
        public int[] sectorIdToColorKey;
        public byte[] sectorIdToType;
        public int[] colorKeys;
        public int[] colorKeySectorIds;

        public int regionWidth;
        public int regionHeight;

        public int[] sectorSpanOffsets;
        public int[] sectorSpanCounts;
        public int[] spanStarts;
        public int[] spanLengths;

        public int[] sectorPixelPerimeters;
        public int[] sectorTravelMinutes;
        /// <summary>
        /// -1 in both arrays means the sector has no representative.
        /// </summary>
        public int[] sectorRepresentativeX;
        public int[] sectorRepresentativeY;
        public int medianRegionPerimeter;
        public int medianSeaPerimeter;
        public int medianOceanPerimeter;
    }

    /// <summary>
    /// Neighbours of node i are neighborIndices from neighborOffsets[i] up to, but not including,
    /// neighborOffsets[i + 1].
    /// </summary>
    public sealed class SectorGraphCache
    {
        public HorizontalTopologyMode horizontalTopologyMode;
        public int maxSectorId;
        public int nodeCount;

        public int[] sectorIdToNodeIndex;
        public int[] nodeIndexToSectorId;

        public int[] neighborOffsets;
        public int[] neighborIndices;

        public byte[] nodeTypes;

        public int[] baseColorKeys;
        public int[] subRegionGroupIds;
        public int[] subRegionColorKeys;
        public int[] paletteColorKeys;
    }
}
