/*
 * Classifies and generates region colours by HSV hue band and checks colour keys against the
 * generation palette and against each other. Classification tests fixed half-open hue ranges;
 * generation draws hue, saturation and value inside inset bounds, rounds to Color32 and
 * re-classifies to log a mismatch. TryGetGenerationBounds mirrors those inset bounds so
 * IsColorInGenerationPalette can accept colours after 8-bit rounding. Colour keys are 0xRRGGBB
 * integers where non-positive values pass every check. The adjacency check walks a
 * SectorGraphCache and compares each neighbouring pair once.
 */
using UnityEngine;

public static class RegionColorUtil
{
    // HSV hue ranges [0, 1]
    public const float RegionHueMin = 0.00f; // red family
    public const float RegionHueMax = 0.17f; // yellow family start

    public const float LakeHueMin = 0.29f;
    public const float LakeHueMax = 0.37f;

    public const float SeaHueMin = 0.55f;
    public const float SeaHueMax = 0.65f;

    public const float OceanHueMin = 0.75f;
    public const float OceanHueMax = 0.85f;

    /// <summary>
    /// Hue inset applied inside each range during generation, keeping new colours away from range
    /// edges.
    /// </summary>
    const float Margin = 0.02f;
    /// <summary>
    /// Subtracted from upper bounds so a generated value stays strictly below the exclusive
    /// maximum.
    /// </summary>
    const float RangeExclusiveEpsilon = 0.0001f;
    /// <summary>
    /// One 8-bit channel step, about 0.0039, plus the epsilon: the slack allowed for Color32
    /// rounding.
    /// </summary>
    const float Color32PaletteTolerance = (1f / 255f) + RangeExclusiveEpsilon;

    /// <summary>
    /// Squared RGB distances, compared with GetColorKeyDistanceSquared so no square root is needed:
    /// 2304 for most neighbours, 576 when both are lakes.
    /// </summary>
    const int SubRegionAdjacentMinColorDistanceSquared = 48 * 48;
    const int LakeAdjacentMinColorDistanceSquared = 24 * 24;

    // Guesses the type by hue ownership.
    // Values outside every range go to the nearest hue range.
    public static MapSettings.RegionType GuessRegionType(Color32 color)
    {
        Color.RGBToHSV(color, out float h, out _, out _);

        // The four ranges do not overlap, so at most one flag is true.
        bool inRegion = (h >= RegionHueMin && h < RegionHueMax);
        bool inLake = (h >= LakeHueMin && h < LakeHueMax);
        bool inSea = (h >= SeaHueMin && h < SeaHueMax);
        bool inOcean = (h >= OceanHueMin && h < OceanHueMax);

        if (inLake) return MapSettings.RegionType.Lake;
        if (inSea) return MapSettings.RegionType.Sea;
        if (inOcean) return MapSettings.RegionType.Ocean;
        if (inRegion) return MapSettings.RegionType.Region;

        // Only Region, Sea and Ocean enter the fallback, ties going to Region, then Sea. For h =
        // 0.45 Region is 0.28 away and Sea 0.10, so Sea wins; for h = 0.95 Ocean, 0.10 away, wins.
        float regionDist = DistanceToRange(h, RegionHueMin, RegionHueMax);
        float seaDist = DistanceToRange(h, SeaHueMin, SeaHueMax);
        float oceanDist = DistanceToRange(h, OceanHueMin, OceanHueMax);

        if (regionDist <= seaDist && regionDist <= oceanDist)
            return MapSettings.RegionType.Region;
        if (seaDist <= oceanDist)
            return MapSettings.RegionType.Sea;
        return MapSettings.RegionType.Ocean;
    }

    /// <summary>
    /// Exact half-open hue test with no tolerance; any other enum value yields false.
    /// </summary>
    public static bool IsColorInTypeRange(MapSettings.RegionType type, Color32 color)
    {
        Color.RGBToHSV(color, out float h, out _, out _);

        return type switch
        {
            MapSettings.RegionType.Region => h >= RegionHueMin && h < RegionHueMax,
            MapSettings.RegionType.Lake => h >= LakeHueMin && h < LakeHueMax,
            MapSettings.RegionType.Sea => h >= SeaHueMin && h < SeaHueMax,
            MapSettings.RegionType.Ocean => h >= OceanHueMin && h < OceanHueMax,
            _ => false
        };
    }

    public static MapSettings.RegionType GetRegionType(Color32 color) => GuessRegionType(color);

    /// <summary>
    /// Each path draws exactly three values from rng: hue, saturation, value. An unrecognised type
    /// draws from the whole HSV cube.
    /// </summary>
    public static Color32 GenerateColor(MapSettings.RegionType regionType, System.Random rng)
    {
        float h;
        float satMin;
        float satMax;
        float valMin;
        float valMax;

        switch (regionType)
        {
            case MapSettings.RegionType.Region:
                // Hue is inset by Margin on both sides, 0.02 to just under 0.15 for Region, while
                // saturation and value use the full band.
                h = RandomRangeSafe(rng, RegionHueMin, RegionHueMax);
                satMin = 0.30f;
                satMax = 1.00f;
                valMin = 0.30f;
                valMax = 1.00f;
                break;
            case MapSettings.RegionType.Lake:
                h = RandomRangeSafe(rng, LakeHueMin, LakeHueMax);
                satMin = 0.30f;
                satMax = 0.50f;
                valMin = 0.20f;
                valMax = 0.40f;
                break;
            case MapSettings.RegionType.Sea:
                h = RandomRangeSafe(rng, SeaHueMin, SeaHueMax);
                satMin = 0.40f;
                satMax = 1.00f;
                valMin = 0.50f;
                valMax = 1.00f;
                break;
            case MapSettings.RegionType.Ocean:
                h = RandomRangeSafe(rng, OceanHueMin, OceanHueMax);
                satMin = 0.40f;
                satMax = 0.80f;
                valMin = 0.40f;
                valMax = 0.70f;
                break;
            default:
                h = RandomRange(rng, 0f, 1f);
                satMin = 0.00f;
                satMax = 1.00f;
                valMin = 0.00f;
                valMax = 1.00f;
                break;
        }

        float s = RandomRange(rng, satMin, satMax);
        float v = RandomRange(rng, valMin, valMax);

        Color rgb = Color.HSVToRGB(h, s, v);
        // Converting to Color32 rounds each channel to 8 bits, which can move the hue into another
        // type's range.
        Color32 color = rgb;

        MapSettings.RegionType resolvedType = GetRegionType(color);
        // A mismatch is only logged; the colour is still returned.
        if (resolvedType != regionType)
        {
            AwLogGate.LogError($"Invalid color type. Expected {regionType}, got {resolvedType}.");
        }

        return color;
    }

    /// <summary>
    /// Uses the inset generation bounds, widened by Color32PaletteTolerance on every side. One 8-bit
    /// step moves the hue and saturation of a dim or grey colour further, so hue is widened by
    /// Color32PaletteTolerance / (6 × chroma) where that is more, and saturation by
    /// Color32PaletteTolerance / value.
    /// </summary>
    public static bool IsColorInGenerationPalette(MapSettings.RegionType regionType, Color32 color)
    {
        if (!TryGetGenerationBounds(
            regionType,
            out float hueMin,
            out float hueMax,
            out float satMin,
            out float satMax,
            out float valMin,
            out float valMax))
        {
            return false;
        }

        Color.RGBToHSV(color, out float hue, out float saturation, out float value);
        // Example: saturation 0.3 and value 0.2 give a hue tolerance of about 0.0040 / 0.36 ≈
        // 0.011 and a saturation tolerance of about 0.0040 / 0.2 ≈ 0.020.
        float hueTolerance = Mathf.Max(Color32PaletteTolerance, Color32PaletteTolerance / (6f * saturation * value));
        float saturationTolerance = Color32PaletteTolerance / value;
        return hue >= hueMin - hueTolerance &&
               hue < hueMax + hueTolerance &&
               saturation >= satMin - saturationTolerance &&
               saturation < satMax + saturationTolerance &&
               value >= valMin - Color32PaletteTolerance &&
               value < valMax + Color32PaletteTolerance;
    }

    public static bool IsColorKeyInGenerationPalette(MapSettings.RegionType regionType, int colorKey)
    {
        // Non-positive keys count as unassigned and are accepted.
        if (colorKey <= 0)
            return true;

        // Unpacks 0xRRGGBB with opaque alpha; hue, saturation and value do not depend on alpha.
        Color32 color = new Color32(
            (byte)((colorKey >> 16) & 0xFF),
            (byte)((colorKey >> 8) & 0xFF),
            (byte)(colorKey & 0xFF),
            255);

        return IsColorInGenerationPalette(regionType, color);
    }

    public static bool AreSubRegionColorKeysDistinctEnough(int firstColorKey, int secondColorKey)
    {
        // Unassigned keys always pass and identical keys always fail. Example: 0x102030 against
        // 0x403030 differs by 48 in red and 16 in green, 2304 + 256 = 2560 ≥ 2304, so they pass.
        if (firstColorKey <= 0 || secondColorKey <= 0)
            return true;
        if (firstColorKey == secondColorKey)
            return false;

        return GetColorKeyDistanceSquared(firstColorKey, secondColorKey) >=
               SubRegionAdjacentMinColorDistanceSquared;
    }

    public static bool AreSubRegionColorKeysDistinctEnough(
        int firstColorKey,
        int secondColorKey,
        MapSettings.RegionType firstType,
        MapSettings.RegionType secondType)
    {
        // The looser lake threshold applies only when both sides are lakes.
        if (firstType != MapSettings.RegionType.Lake || secondType != MapSettings.RegionType.Lake)
            return AreSubRegionColorKeysDistinctEnough(firstColorKey, secondColorKey);

        if (firstColorKey <= 0 || secondColorKey <= 0)
            return true;

        return GetColorKeyDistanceSquared(firstColorKey, secondColorKey) >=
               LakeAdjacentMinColorDistanceSquared;
    }

    /// <summary>
    /// Bits above 24 are ignored; the result is at most 3 × 255² = 195075.
    /// </summary>
    public static int GetColorKeyDistanceSquared(int firstColorKey, int secondColorKey)
    {
        int redDelta = ((firstColorKey >> 16) & 0xFF) - ((secondColorKey >> 16) & 0xFF);
        int greenDelta = ((firstColorKey >> 8) & 0xFF) - ((secondColorKey >> 8) & 0xFF);
        int blueDelta = (firstColorKey & 0xFF) - (secondColorKey & 0xFF);
        return redDelta * redDelta + greenDelta * greenDelta + blueDelta * blueDelta;
    }

    public static bool AreAdjacentSubRegionCacheColorsDistinct(MapSettings.SectorGraphCache cache)
    {
        // False covers both a malformed cache and a too-similar adjacent pair.
        if (cache == null ||
            cache.neighborOffsets == null ||
            cache.neighborIndices == null ||
            cache.subRegionGroupIds == null ||
            cache.subRegionColorKeys == null ||
            cache.nodeTypes == null)
        {
            return false;
        }

        int nodeCount = cache.nodeCount;
        // nodeCount + 1 offsets are needed because each node's list ends at the next node's
        // offset.
        if (nodeCount <= 0 || cache.neighborOffsets.Length < nodeCount + 1)
            return false;

        if (cache.subRegionGroupIds.Length < nodeCount ||
            cache.subRegionColorKeys.Length < nodeCount ||
            cache.nodeTypes.Length < nodeCount)
        {
            return false;
        }

        for (int node = 0; node < nodeCount; node++)
        {
            int groupId = cache.subRegionGroupIds[node];
            int colorKey = cache.subRegionColorKeys[node];
            // Nodes without a group or colour are not compared with anything.
            if (groupId <= 0 || colorKey <= 0)
                continue;

            int begin = cache.neighborOffsets[node];
            int end = cache.neighborOffsets[node + 1];
            if (begin < 0 || end < begin || end > cache.neighborIndices.Length)
                return false;

            for (int cursor = begin; cursor < end; cursor++)
            {
                int neighbor = cache.neighborIndices[cursor];
                // Only neighbours with a larger index are compared, so a pair listed from both
                // ends is checked once.
                if (neighbor <= node)
                    continue;
                if (neighbor < 0 || neighbor >= nodeCount)
                    return false;

                int neighborGroupId = cache.subRegionGroupIds[neighbor];
                // Neighbours in the same group may share colours; ungrouped neighbours are
                // skipped.
                if (neighborGroupId <= 0 || neighborGroupId == groupId)
                    continue;

                int neighborColorKey = cache.subRegionColorKeys[neighbor];
                if (!AreSubRegionColorKeysDistinctEnough(
                        colorKey,
                        neighborColorKey,
                        (MapSettings.RegionType)cache.nodeTypes[node],
                        (MapSettings.RegionType)cache.nodeTypes[neighbor]))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Gives the bounds GenerateColor draws from: hue narrowed by Margin on both sides and upper
    /// bounds lowered by RangeExclusiveEpsilon. An unknown type returns false with all bounds 0.
    /// </summary>
    public static bool TryGetGenerationBounds(
        MapSettings.RegionType regionType,
        out float hueMin,
        out float hueMax,
        out float satMin,
        out float satMax,
        out float valMin,
        out float valMax)
    {
        hueMin = 0f;
        hueMax = 0f;
        satMin = 0f;
        satMax = 0f;
        valMin = 0f;
        valMax = 0f;

        switch (regionType)
        {
            case MapSettings.RegionType.Region:
                // RegionHueMin is 0, so Margin alone is the lower hue bound.
                hueMin = Margin;
                hueMax = RegionHueMax - Margin - RangeExclusiveEpsilon;
                satMin = 0.30f;
                satMax = 1.00f - RangeExclusiveEpsilon;
                valMin = 0.30f;
                valMax = 1.00f - RangeExclusiveEpsilon;
                return true;
            case MapSettings.RegionType.Lake:
                hueMin = LakeHueMin + Margin;
                hueMax = LakeHueMax - Margin - RangeExclusiveEpsilon;
                satMin = 0.30f;
                satMax = 0.50f - RangeExclusiveEpsilon;
                valMin = 0.20f;
                valMax = 0.40f - RangeExclusiveEpsilon;
                return true;
            case MapSettings.RegionType.Sea:
                hueMin = SeaHueMin + Margin;
                hueMax = SeaHueMax - Margin - RangeExclusiveEpsilon;
                satMin = 0.40f;
                satMax = 1.00f - RangeExclusiveEpsilon;
                valMin = 0.50f;
                valMax = 1.00f - RangeExclusiveEpsilon;
                return true;
            case MapSettings.RegionType.Ocean:
                hueMin = OceanHueMin + Margin;
                hueMax = OceanHueMax - Margin - RangeExclusiveEpsilon;
                satMin = 0.40f;
                satMax = 0.80f - RangeExclusiveEpsilon;
                valMin = 0.40f;
                valMax = 0.70f - RangeExclusiveEpsilon;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// NextDouble lies in [0, 1), so the result lies in [min, max - epsilon): 0.30..1.00 yields
    /// 0.30 up to below 0.9999.
    /// </summary>
    static float RandomRange(System.Random rng, float min, float max)
        => min + (float)rng.NextDouble() * (max - min - RangeExclusiveEpsilon);

    static float RandomRangeSafe(System.Random rng, float min, float max)
    {
        // A band no wider than twice Margin would leave an empty inset, so the whole band is used.
        float safeMin = min + Margin;
        float safeMax = max - Margin;
        if (safeMax <= safeMin)
            return RandomRange(rng, min, max);
        return RandomRange(rng, safeMin, safeMax);
    }

    static float DistanceToRange(float value, float min, float max)
    {
        if (value < min) return min - value;
        if (value > max) return value - max;
        return 0f;
    }
}
/// <summary>
/// Equal only when all four channels match, alpha included.
/// </summary>
public class Color32EqualityComparer : System.Collections.Generic.IEqualityComparer<UnityEngine.Color32>
{
    public bool Equals(UnityEngine.Color32 x, UnityEngine.Color32 y)
    {
        return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
    }

    public int GetHashCode(UnityEngine.Color32 obj)
    {
        return (((unchecked(17 * 23) + obj.r.GetHashCode()) * 23
            + obj.g.GetHashCode()) * 23
            + obj.b.GetHashCode()) * 23
            + obj.a.GetHashCode();
    }
}
public static class RiverTextureEncoding
{
    /// <summary>
    /// Water and Land are stored bytes, ImageWater is the grey level water is drawn with, and
    /// values from Thickest up are river values.
    /// </summary>
    public const byte Water = 89;
    public const byte Land = 90;
    public const byte Thickest = 100;
    public const byte ImageWater = 64;

    /// <summary>
    /// Valid bytes are exactly 89, 90 and 100 through 255.
    /// </summary>
    public static bool IsValid(byte value) =>
        value == Water || value == Land || value >= Thickest;

    public static bool TryEncode(UnityEngine.Color32 color, out byte value)
    {
        value = color.b;
        // Opaque #404040 maps to Water, although 64 is not a valid byte.
        if (color.a == 255 && color.r == ImageWater && color.g == ImageWater && color.b == ImageWater)
        {
            value = Water;
            return true;
        }

        // Accepts opaque pure blue with blue at least 100, or opaque grey at a valid level, which
        // covers #595959 and #5A5A5A. value is written even when false is returned.
        return color.a == 255 && color.r == 0 && color.g == 0 && value >= Thickest ||
               color.a == 255 && color.r == color.g && color.g == color.b && IsValid(value);
    }

    public static byte Encode(UnityEngine.Color32 color)
    {
        if (!TryEncode(color, out var value))
            throw new System.IO.InvalidDataException(
                "River pixels must be opaque #404040, legacy #595959, #5A5A5A or river values #646464..#FFFFFF / #000064..#0000FF.");
        return value;
    }

    public static UnityEngine.Color32 Decode(byte value)
    {
        // Inverse of TryEncode for valid bytes: 89 → #404040 → 89, 90 → #5A5A5A → 90, 150 → (0, 0,
        // 150) → 150.
        return value < Thickest ? DecodeGrayscale(value) : new UnityEngine.Color32(0, 0, value, 255);
    }

    /// <summary>
    /// Only Water changes; every other byte is its own grey level.
    /// </summary>
    public static byte ImageValue(byte value) => value == Water ? ImageWater : value;

    public static UnityEngine.Color32 DecodeGrayscale(byte value)
    {
        var image = ImageValue(value);
        return new UnityEngine.Color32(image, image, image, 255);
    }

    public static UnityEngine.Color32 Background(bool land) => DecodeGrayscale(land ? Land : Water);

    /// <summary>
    /// Throws on null data or at the first invalid byte.
    /// </summary>
    public static void Validate(byte[] values)
    {
        if (values == null) throw new System.IO.InvalidDataException("River data is missing.");
        for (int i = 0; i < values.Length; i++)
            if (!IsValid(values[i]))
                throw new System.IO.InvalidDataException("River data contains an invalid pixel value.");
    }
}
