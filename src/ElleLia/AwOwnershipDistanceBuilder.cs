/*
 * Builds an 8-bit map of distance to the nearest change of owner identity for one rectangle of the
 * owner raster, with one cell per Scale by Scale pixels and a Guard cell border. BuildChunk copies
 * the rectangle, plus a margin wide enough to cover the radius, into Scratch. It then marks each
 * coarse cell that contains an identity change as a seed, spreads nearest-seed coordinates by jump
 * flooding and converts each output cell's distance to a byte. Scratch buffers grow and are reused
 * across calls, so one Scratch must not serve overlapping calls.
 */
namespace ElleLia;

/// <summary>
/// Derives a downscaled boundary-distance field from the numeric owner raster.
/// </summary>
public static class AwOwnershipDistanceBuilder
{
    public const int Scale = 4;
    public const int Guard = 1;
    public const int DefaultRadius = 192;

    /// <summary>
    /// Matches BuildChunk's output side length; for example, 256 gives 64 + 2 = 66.
    /// </summary>
    public static int OutputSize(int size) => DivideRoundUp(size, Scale) + Guard * 2;

    /// <summary>
    /// Builds one 8-bit boundary-distance chunk. Distances are measured in
    /// atlas pixels, normalized by the radius, and rounded half to even.
    /// </summary>
    public static byte[] BuildChunk(
        uint[] mapIdentities,
        int mapWidth,
        int mapHeight,
        int offsetX,
        int offsetY,
        int width,
        int height,
        int radius,
        bool wrapX,
        Scratch scratch,
        CancellationToken token = default)
    {
        // The checked product throws OverflowException instead of wrapping when the map area
        // exceeds the int range.
        if (mapWidth <= 0 || mapHeight <= 0 ||
            mapIdentities is null || mapIdentities.Length < checked(mapWidth * mapHeight))
            throw new ArgumentException("The ownership identity raster is invalid.");
        if (offsetX < 0 || offsetY < 0 || width <= 0 || height <= 0 ||
            offsetX > mapWidth - width || offsetY > mapHeight - height)
            throw new ArgumentException("The ownership distance chunk is outside the map.");
        if (scratch is null) throw new ArgumentNullException(nameof(scratch));

        // seedGuard adds enough coarse cells beyond the guard that boundaries up to one radius
        // outside the rectangle still become seeds. Example: width 256 and radius 192 give
        // gridWidth 66, seedGuard 49, a padded width of 164 cells, 656 owner pixels and originX =
        // offsetX - 200.
        radius = Clamp(radius, 32, 255);
        var gridWidth = DivideRoundUp(width, Scale) + Guard * 2;
        var gridHeight = DivideRoundUp(height, Scale) + Guard * 2;
        var seedGuard = DivideRoundUp(radius, Scale) + 1;
        var paddedOwnerWidth = gridWidth + seedGuard * 2;
        var paddedOwnerHeight = gridHeight + seedGuard * 2;
        var ownerWidth = paddedOwnerWidth * Scale;
        var ownerHeight = paddedOwnerHeight * Scale;
        var ownerPixels = ownerWidth * ownerHeight;
        var seedCells = paddedOwnerWidth * paddedOwnerHeight;
        scratch.Ensure(ownerPixels, seedCells);
        var identities = scratch.identities;
        var originX = offsetX - (Guard + seedGuard) * Scale;
        var originY = offsetY - (Guard + seedGuard) * Scale;

        // Rows outside the map repeat the nearest edge row. Columns wrap when wrapX is set (for
        // example, -3 with width 1000 becomes 997) or otherwise repeat the edge column, so a map
        // edge alone never creates a boundary.
        for (var y = 0; y < ownerHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            var globalY = Clamp(originY + y, 0, mapHeight - 1);
            var sourceRow = globalY * mapWidth;
            var targetRow = y * ownerWidth;
            for (var x = 0; x < ownerWidth; x++)
            {
                var globalX = originX + x;
                if (wrapX)
                {
                    globalX %= mapWidth;
                    if (globalX < 0) globalX += mapWidth;
                }
                else
                {
                    globalX = Clamp(globalX, 0, mapWidth - 1);
                }
                identities[targetRow + x] = mapIdentities[sourceRow + globalX];
            }
        }

        var seedRead = scratch.seedRead;
        var seedWrite = scratch.seedWrite;
        for (var y = 0; y < paddedOwnerHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            var row = y * paddedOwnerWidth;
            for (var x = 0; x < paddedOwnerWidth; x++)
            {
                // A cell becomes a seed when any of its pixels differs from its top-left anchor,
                // when its right column differs from the pixel to its right, or when its bottom
                // row differs from the pixel below. This catches an identity change lying exactly
                // between two cells. Cells without a change get uint.MaxValue.
                var boundary = false;
                var ownerX = x * Scale;
                var ownerY = y * Scale;
                var anchor = identities[
                    Math.Min(ownerY, ownerHeight - 1) * ownerWidth + Math.Min(ownerX, ownerWidth - 1)];
                for (var subY = 0; subY < Scale && !boundary; subY++)
                {
                    var sampleY = Math.Min(ownerY + subY, ownerHeight - 1);
                    var sampleRow = sampleY * ownerWidth;
                    var belowRow = Math.Min(ownerHeight - 1, sampleY + 1) * ownerWidth;
                    for (var subX = 0; subX < Scale; subX++)
                    {
                        var sampleX = Math.Min(ownerX + subX, ownerWidth - 1);
                        var identity = identities[sampleRow + sampleX];
                        boundary = identity != anchor ||
                            (subX == Scale - 1 &&
                             identity != identities[sampleRow + Math.Min(sampleX + 1, ownerWidth - 1)]) ||
                            (subY == Scale - 1 && identity != identities[belowRow + sampleX]);
                        if (boundary) break;
                    }
                }
                seedRead[row + x] = boundary ? PackSeed(x, y) : uint.MaxValue;
            }
        }

        // The first jump is the largest power of two below the larger padded side: 164 rounds up
        // to 256 and halves to 128. Passes then run 128, 64 and so on down to 1, swapping buffers
        // after each so the next pass reads the latest result.
        var powerOfTwo = 1;
        var required = Math.Max(paddedOwnerWidth, paddedOwnerHeight);
        while (powerOfTwo < required) powerOfTwo <<= 1;
        powerOfTwo >>= 1;
        powerOfTwo = Math.Max(1, powerOfTwo);
        while (true)
        {
            JumpFlood(seedRead, seedWrite, paddedOwnerWidth, paddedOwnerHeight, powerOfTwo,
                uint.MaxValue, token);
            (seedRead, seedWrite) = (seedWrite, seedRead);
            if (powerOfTwo <= 1) break;
            powerOfTwo >>= 1;
        }
        // After the final swap, one more step-1 pass reads the latest field and writes into
        // seedWrite, which becomes the result.
        JumpFlood(seedRead, seedWrite, paddedOwnerWidth, paddedOwnerHeight, 1, uint.MaxValue, token);
        var seeds = seedWrite;
        var result = new byte[gridWidth * gridHeight];

        for (var y = 0; y < gridHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            var targetRow = y * gridWidth;
            // Output cell (x, y) sits at padded cell (x + seedGuard, y + seedGuard). Example: a
            // seed 3 cells across and 4 down is 5 cells, or 20 pixels, away; with radius 192 that
            // is 0.104, and 0.104 × 255 = 26.56, which rounds to 27. Seed cells give 0, while
            // cells at or beyond the radius, or with no seed, give 255.
            var paddedRow = y + seedGuard;
            var seedRow = paddedRow * paddedOwnerWidth;
            for (var x = 0; x < gridWidth; x++)
            {
                var paddedColumn = x + seedGuard;
                var seed = seeds[seedRow + paddedColumn];
                var distance = 1f;
                if (seed != uint.MaxValue)
                {
                    var seedX = (int)(seed & 0xFFFF);
                    var seedY = (int)(seed >> 16);
                    float deltaX = Math.Abs(paddedColumn - seedX);
                    float deltaY = Math.Abs(paddedRow - seedY);
                    var ownerDeltaX = deltaX * Scale;
                    var ownerDeltaY = deltaY * Scale;
                    var squared = ownerDeltaX * ownerDeltaX + ownerDeltaY * ownerDeltaY;
                    distance = Clamp01(Sqrt(squared) / Math.Max(radius, 1));
                }
                result[targetRow + x] = (byte)Clamp(
                    RoundToInt(distance * 255f), 0, 255);
            }
        }
        return result;
    }

    private static uint PackSeed(int x, int y) => (uint)((x & 0xFFFF) | ((y & 0xFFFF) << 16));

    /// <summary>
    /// Each cell keeps whichever of its own seed and the seeds at the eight cells a jump away is
    /// nearest; the strict comparison keeps the current seed on a tie. Reads come only from read
    /// and writes go only to write, so the order in which cells are visited within a pass does not
    /// change the result.
    /// </summary>
    private static void JumpFlood(
        uint[] seedRead,
        uint[] seedWrite,
        int width,
        int height,
        int jump,
        uint invalidSeed,
        CancellationToken token)
    {
        var read = seedRead;
        var write = seedWrite;
        for (var y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var bestSeed = read[row + x];
                var best = bestSeed == invalidSeed
                    ? uint.MaxValue
                    : SeedDistanceSquared(x, y, bestSeed);
                for (var dy = -1; dy <= 1; dy++)
                {
                    var sampleY = y + dy * jump;
                    if (sampleY < 0 || sampleY >= height) continue;
                    var sampleRow = sampleY * width;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var sampleX = x + dx * jump;
                        if (sampleX < 0 || sampleX >= width) continue;
                        var seed = read[sampleRow + sampleX];
                        if (seed == invalidSeed) continue;
                        var distance = SeedDistanceSquared(x, y, seed);
                        if (distance < best)
                        {
                            best = distance;
                            bestSeed = seed;
                        }
                    }
                }
                write[row + x] = bestSeed;
            }
        }
    }

    /// <summary>
    /// Works in padded coarse cells; a squared distance is enough for comparison, so no square root
    /// is taken.
    /// </summary>
    private static uint SeedDistanceSquared(int x, int y, uint seed)
    {
        var seedX = (int)(seed & 0xFFFF);
        var seedY = (int)(seed >> 16);
        var dx = x - seedX;
        var dy = y - seedY;
        return (uint)(dx * dx + dy * dy);
    }

    /// <summary>
    /// Ceiling division that treats inputs below 1 as 1: 10 and 4 give 3, and 0 gives 1.
    /// </summary>
    private static int DivideRoundUp(int value, int divisor) =>
        Math.Max(1, (Math.Max(1, value) + divisor - 1) / divisor);

    private static int Clamp(int value, int minimum, int maximum) =>
        Math.Min(maximum, Math.Max(minimum, value));

    private static float Clamp01(float value) => Math.Min(1f, Math.Max(0f, value));

    private static float Sqrt(float value) => (float)Math.Sqrt(value);

    /// <summary>
    /// Half-to-even rounding: 26.5 becomes 26 and 27.5 becomes 28.
    /// </summary>
    private static int RoundToInt(float value) =>
        (int)Math.Round(value, MidpointRounding.ToEven);

    public sealed class Scratch
    {
        internal uint[] identities = Array.Empty<uint>();
        internal uint[] seedRead = Array.Empty<uint>();
        internal uint[] seedWrite = Array.Empty<uint>();

        /// <summary>
        /// Buffers only grow. Each call overwrites every entry it later reads, so leftover data
        /// from an earlier, larger call is never used.
        /// </summary>
        internal void Ensure(int ownerPixelCount, int seedCellCount)
        {
            if (identities.Length < ownerPixelCount)
                Array.Resize(ref identities, ownerPixelCount);
            if (seedRead.Length < seedCellCount) Array.Resize(ref seedRead, seedCellCount);
            if (seedWrite.Length < seedCellCount) Array.Resize(ref seedWrite, seedCellCount);
        }
    }
}
