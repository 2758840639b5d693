/*
 * Precomputes country-label layout geometry for a raster map whose columns can wrap horizontally,
 * working from prepared sector spans and a sector adjacency graph. BuildPreparedCountryTextCaches
 * drives the whole process. It sorts the sources, builds per-region pixel moments once and shares
 * them across sources, splits each source's land sectors into connected fragments, and turns each
 * fragment either into a moment-only approximate component or into a component built by
 * CountryTextGeometryBuilder. The builder keeps reusable mask buffers between calls, so a mask it
 * returns is valid only until its next call. Components are sorted, hashed together with the
 * layout settings and the source membership, and returned as cache entries. The file also defines
 * packed battle-raster structs and the plain data structs those caches use.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public class DualSpriteShaderController
{
    /// <summary>
    /// Placement mode written on callout components. These are components too small for any fitted
    /// rectangle: they get a 1x1 text size and an anchor at the component pixel nearest the
    /// centroid.
    /// </summary>
    private const int CountryTextCalloutPlacementMode = 6;
    /// <summary>
    /// A valid center rectangle is replaced by the deep (preferred-anchor) rectangle only when the
    /// center area is below this share of the deep area. This choice is recorded as placement mode
    /// 3.
    /// </summary>
    private const float CountryTextCenterPreferRatio = 0.65f;
    /// <summary>
    /// Upper bound on how many pixels ComputeConcaveDirection samples. Larger components are read
    /// with a stride so that roughly this many pixels are visited.
    /// </summary>
    private const int CountryTextConcaveSampleMax = 4096;
    /// <summary>
    /// Added to the concave bias before its sign is taken, so a slightly negative bias down to
    /// -0.25 still yields direction +1.
    /// </summary>
    private const float CountryTextConcaveUpBias = 0.25f;
    /// <summary>
    /// First value mixed into ComputeLayoutSettingsHash. Changing it changes every exported
    /// layoutSettingsHash and LayoutSchema.
    /// </summary>
    private const int CountryTextLayoutAlgorithmVersion = 8;
    public const int CountryTextLayoutFamilyCountries = 0;
    /// <summary>
    /// Map width at which resolution-scaled thresholds apply unchanged. A map 4096 pixels wide gets
    /// scale 0.5, so its margins, axes and area thresholds shrink to match.
    /// </summary>
    private const float CountryTextLayoutReferenceMapWidth = 8192f;
    private const int CountryTextPlacementRectModeRelaxedCenter = 4;
    private const int CountryTextPlacementRectModeRelaxedDeep = 5;
    /// <summary>
    /// Share of a source's total fragment pixels (1%) at or above which a non-largest fragment
    /// still gets exact mask geometry instead of a moment-only approximation.
    /// </summary>
    private const float CountryTextRegionCacheApproximateComponentMaxShare = 0.01f;
    /// <summary>
    /// Minimum sample-grid side used by the relaxed rectangle test, passed as the grid base to
    /// IsPlacementRectInsideMask.
    /// </summary>
    private const int CountryTextRelaxedPlacementGridBase = 6;
    /// <summary>
    /// Maximum sample-grid side for the relaxed rectangle test. The adaptive grid is clamped to
    /// this value.
    /// </summary>
    private const int CountryTextRelaxedPlacementGridMax = 14;
    /// <summary>
    /// Multiplies pixel density (pixels per rotated-bounds area) to get the inside ratio the
    /// relaxed rectangle must reach before clamping.
    /// </summary>
    private const float CountryTextRelaxedPlacementInsideDensityScale = 0.78f;
    /// <summary>
    /// Upper clamp on the relaxed inside ratio. Dense components still only need 68% of samples
    /// inside.
    /// </summary>
    private const float CountryTextRelaxedPlacementInsideRatioMax = 0.68f;
    /// <summary>
    /// Lower clamp on the relaxed inside ratio, so sparse components still need 30% of samples
    /// inside.
    /// </summary>
    private const float CountryTextRelaxedPlacementInsideRatioMin = 0.30f;
    /// <summary>
    /// Relaxed rectangle scale cap for components at or beyond the large end of the pixel-count
    /// range.
    /// </summary>
    private const float CountryTextRelaxedPlacementMaxScaleMax = 0.9f;
    /// <summary>
    /// Relaxed rectangle scale cap for components at the relaxed minimum pixel count.
    /// </summary>
    private const float CountryTextRelaxedPlacementMaxScaleMin = 0.7f;
    /// <summary>
    /// Minimum long side of the bounds, in reference-width pixels, before relaxed placement is
    /// tried. It is multiplied by the resolution scale.
    /// </summary>
    private const float CountryTextRelaxedPlacementMinLongAxis = 900f;
    /// <summary>
    /// Minimum pixel count, at reference resolution, for relaxed placement. It is scaled by the
    /// square of the resolution scale.
    /// </summary>
    private const int CountryTextRelaxedPlacementMinPixels = 300000;
    /// <summary>
    /// Minimum short side of the bounds, in reference-width pixels, for relaxed placement.
    /// </summary>
    private const float CountryTextRelaxedPlacementMinShortAxis = 320f;
    /// <summary>
    /// The relaxed rectangle is adopted only if its area is at least this multiple of the strict
    /// rectangle area.
    /// </summary>
    private const float CountryTextRelaxedPlacementMinStrictAreaGain = 1.55f;
    /// <summary>
    /// Anisotropy below this leaves the text angle at zero, because near-round shapes have no
    /// stable principal axis.
    /// </summary>
    private const float CountryTextRotationMinAnisotropy = 0.06f;
    /// <summary>
    /// Fraction of the principal-axis angle kept at the minimum anisotropy. It rises linearly to
    /// the full angle at the strong threshold.
    /// </summary>
    private const float CountryTextRotationMinStrength = 0.35f;
    /// <summary>
    /// Anisotropy at or above which the full principal-axis angle is used.
    /// </summary>
    private const float CountryTextRotationStrongAnisotropy = 0.22f;
    private const int CountryTextSourceKindCountry = 0;
    /// <summary>
    /// Source kind that keeps its membership in the non-geometry source hash even when sourceId is
    /// nonzero.
    /// </summary>
    private const int CountryTextSourceKindSubRegion = 4;
    /// <summary>
    /// Minimum number of regions a countries-family source needs before it can be treated as a
    /// single whole-landmass component.
    /// </summary>
    private const int CountryTextWorldOwnerMinRegionCount = 1024;
    /// <summary>
    /// Share of all land color keys a source must cover (90%) to be treated as a whole landmass.
    /// </summary>
    private const float CountryTextWorldOwnerRegionShareThreshold = 0.9f;

    /// <summary>
    /// Sum of the integers start..start+length-1 in closed form: start*l + l(l-1)/2. For start 3
    /// and length 4 this is 12+6 = 18 = 3+4+5+6. A length of 0 or less gives 0.
    /// </summary>
    private static long SumLinearRange(int start, int length) { if (length <= 0) return 0; long l = length; return start * l + l * (l - 1) / 2; }
    /// <summary>
    /// Sum of k squared for k = 1..value, using n(n+1)(2n+1)/6 in double so large rows do not
    /// overflow. Values of 0 or less return 0, which lets SumSquaresRange subtract the part before
    /// a start of 0 or 1.
    /// </summary>
    private static double SumSquaresInclusive(long value) { if (value <= 0) return 0.0; return value * (value + 1.0) * (2.0 * value + 1.0) / 6.0; }
    // Closed form for a sum of (start+i)^2 over i in [0, length).
    private static double SumSquaresRange(int start, int length) { if (length <= 0) return 0.0; long last = (long)start + length - 1; long before = start - 1L; return SumSquaresInclusive(last) - SumSquaresInclusive(before); }
    /// <summary>
    /// Builds a component from moments alone. The centroid is the sums divided by pixelCount,
    /// bounds are the inclusive min/max, and every anchor (center, deep, relaxed) is the centroid.
    /// Every text size equals the bounds size, no rectangle flag is set and the mode is 0. The
    /// angle comes from the same covariance rule as exact geometry. The aggregate must hold at
    /// least one pixel because it divides by pixelCount. For example, minX 10 and maxX 19 give
    /// width 10.
    /// </summary>
    private static CountryTextComponent BuildCountryTextApproximateComponent(in CountryTextMomentAggregate aggregate) { float cx = (float)(aggregate.sumX / (double)aggregate.pixelCount); float cy = (float)(aggregate.sumY / (double)aggregate.pixelCount); float w = Mathf.Max(1f, aggregate.maxX - aggregate.minX + 1); float h = Mathf.Max(1f, aggregate.maxY - aggregate.minY + 1); return new CountryTextComponent { bounds = new CountryTextBounds { center = new Vector2(cx, cy), width = w, height = h, minX = aggregate.minX, minY = aggregate.minY, maxX = aggregate.maxX, maxY = aggregate.maxY }, anchor = new Vector2(cx, cy), pixelCount = aggregate.pixelCount, angle = ComputeCountryTextMomentAngle(in aggregate), concaveFactor = 1f, rotatedWidth = w, rotatedHeight = h, textWidth = w, textHeight = h, centerAnchor = new Vector2(cx, cy), deepAnchor = new Vector2(cx, cy), centerTextWidth = w, centerTextHeight = h, deepTextWidth = w, deepTextHeight = h, relaxedAnchor = new Vector2(cx, cy), relaxedTextWidth = w, relaxedTextHeight = h, relaxedInsideRatio = 1f, hasRelaxedRect = false, hasCenterRect = false, hasDeepRect = false, placementRectMode = 0 }; }
    /// <summary>
    /// Wrap rule for a component whose bounds cross the map seam: a column left of minX is read as
    /// one map width further right. With width 100, minX 90 and x 5, the pixel is placed at 105, so
    /// the component keeps contiguous coordinates.
    /// </summary>
    private static int ResolveCountryTextComponentX(int x, int minX, int mapWidth)
    { return x >= minX ? x : x + mapWidth; }
    /// <summary>
    /// Sort order for exported components: larger pixel count first, then smaller centroid x, then
    /// smaller centroid y. This makes export order independent of fragment discovery order.
    /// Components equal on all three compare as 0.
    /// </summary>
    private static int CompareCountryComponents(CountryTextComponent a, CountryTextComponent b)
    {
        int sizeCompare = b.pixelCount.CompareTo(a.pixelCount);
        if (sizeCompare != 0)
            return sizeCompare;

        int xCompare = a.bounds.center.x.CompareTo(b.bounds.center.x);
        if (xCompare != 0)
            return xCompare;

        return a.bounds.center.y.CompareTo(b.bounds.center.y);

    }
    /// <summary>
    /// Flattens a component into a serializable record by splitting each Vector2 into separate x/y
    /// floats. stableComponentId is not carried over.
    /// </summary>
    private static CountryTextComponentData ToComponentData(in CountryTextComponent component)
    {
        return new CountryTextComponentData
        {
            pixelCount = component.pixelCount,
            angle = component.angle,
            concaveFactor = component.concaveFactor,
            rotatedWidth = component.rotatedWidth,
            rotatedHeight = component.rotatedHeight,
            textWidth = component.textWidth,
            textHeight = component.textHeight,
            centerTextWidth = component.centerTextWidth,
            centerTextHeight = component.centerTextHeight,
            deepTextWidth = component.deepTextWidth,
            deepTextHeight = component.deepTextHeight,
            relaxedTextWidth = component.relaxedTextWidth,
            relaxedTextHeight = component.relaxedTextHeight,
            boundsCenterX = component.bounds.center.x,
            boundsCenterY = component.bounds.center.y,
            boundsWidth = component.bounds.width,
            boundsHeight = component.bounds.height,
            boundsMinX = component.bounds.minX,
            boundsMinY = component.bounds.minY,
            boundsMaxX = component.bounds.maxX,
            boundsMaxY = component.bounds.maxY,
            anchorX = component.anchor.x,
            anchorY = component.anchor.y,
            centerAnchorX = component.centerAnchor.x,
            centerAnchorY = component.centerAnchor.y,
            deepAnchorX = component.deepAnchor.x,
            deepAnchorY = component.deepAnchor.y,
            relaxedAnchorX = component.relaxedAnchor.x,
            relaxedAnchorY = component.relaxedAnchor.y,
            relaxedInsideRatio = component.relaxedInsideRatio,
            hasCenterRect = component.hasCenterRect,
            hasDeepRect = component.hasDeepRect,
            hasRelaxedRect = component.hasRelaxedRect,
            placementRectMode = component.placementRectMode
        };
    }
    /// <summary>
    /// One FNV-1a style step: xor the 32-bit value into the 64-bit state, then multiply by the
    /// 64-bit FNV prime. The multiplication wraps silently on overflow.
    /// </summary>
    private static ulong UpdateCountryTextSettingsHash(ulong hash, uint value)
    {
        hash ^= value;
        hash *= 1099511628211UL;
        return hash;
    }
    /// <summary>
    /// Reinterprets the int's bits as uint so negative settings hash by bit pattern instead of
    /// throwing or being clamped.
    /// </summary>
    private static ulong UpdateCountryTextSettingsHash(ulong hash, int value)
    {
        return UpdateCountryTextSettingsHash(hash, unchecked((uint)value));
    }
    /// <summary>
    /// Hashes a float by its raw IEEE bits. Any bit-level change, including 0f versus -0f, changes
    /// the hash, which makes settings hashes sensitive to exact values.
    /// </summary>
    private static ulong UpdateCountryTextSettingsHash(ulong hash, float value)
    {
        return UpdateCountryTextSettingsHash(hash, unchecked((uint)BitConverter.SingleToInt32Bits(value)));
    }
    /// <summary>
    /// Same xor-then-multiply step as UpdateCountryTextSettingsHash. It is used for component
    /// hashes, source hashes and the final LayoutSchema step.
    /// </summary>
    private static ulong HashStep(ulong hash, int value) { return (hash ^ unchecked((uint)value)) * 1099511628211UL; }
    /// <summary>
    /// Floats here are hashed through their GetHashCode value, not their raw bits as in the
    /// settings hash.
    /// </summary>
    private static ulong HashStep(ulong hash, float value) { return HashStep(hash, value.GetHashCode()); }
    /// <summary>
    /// Hashes a 64-bit value as two 32-bit steps, low half first and then high half, so both halves
    /// affect the result.
    /// </summary>
    private static ulong HashStep(ulong hash, ulong value) { hash = HashStep(hash, unchecked((int)value)); hash = HashStep(hash, unchecked((int)(value >> 32))); return hash; }
    /// <summary>
    /// Hashes the geometry fields in a fixed order: pixel count, bounds, anchor, angle, concave
    /// factor, rotated size and text size. The center, deep and relaxed fields are not included,
    /// and reordering these steps changes every exported componentHash.
    /// </summary>
    private static ulong ComputeCountryTextComponentHash(in CountryTextComponent component)
    {
        var h = 1469598103934665603UL;
        h = HashStep(h, component.pixelCount); h = HashStep(h, component.bounds.center.x); h = HashStep(h, component.bounds.center.y);
        h = HashStep(h, component.bounds.width); h = HashStep(h, component.bounds.height); h = HashStep(h, component.bounds.minX);
        h = HashStep(h, component.bounds.minY); h = HashStep(h, component.bounds.maxX); h = HashStep(h, component.bounds.maxY);
        h = HashStep(h, component.anchor.x); h = HashStep(h, component.anchor.y); h = HashStep(h, component.angle);
        h = HashStep(h, component.concaveFactor); h = HashStep(h, component.rotatedWidth); h = HashStep(h, component.rotatedHeight);
        h = HashStep(h, component.textWidth); h = HashStep(h, component.textHeight); return h;
    }
    /// <summary>
    /// Returns the label angle in degrees from the second moments. It computes the covariance as
    /// E[xx]-mean², measures anisotropy as (λ1-λ2)/(λ1+λ2) through sqrt((cxx-cyy)²+4cxy²)/trace,
    /// and takes the principal axis as half of atan2(2cxy, cxx-cyy). The result is 0 for an invalid
    /// aggregate, a single pixel, zero spread or anisotropy below 0.06.
    /// </summary>
    private static float ComputeCountryTextMomentAngle(in CountryTextMomentAggregate aggregate)
    {
        if (!aggregate.valid || aggregate.pixelCount <= 1)
            return 0f;
        var count = (double)aggregate.pixelCount;
        var meanX = aggregate.sumX / count;
        var meanY = aggregate.sumY / count;
        var covXX = aggregate.sumXX / count - (meanX * meanX);
        var covYY = aggregate.sumYY / count - (meanY * meanY);
        var covXY = aggregate.sumXY / count - (meanX * meanY);
        var trace = covXX + covYY;
        if (trace <= 0d)
            return 0f;

        var anisotropy = Math.Sqrt((covXX - covYY) * (covXX - covYY) + 4d * covXY * covXY) / trace;
        if (anisotropy < CountryTextRotationMinAnisotropy)
            return 0f;

        var axisAngle = (float)(0.5 * Math.Atan2(2d * covXY, covXX - covYY) * Mathf.Rad2Deg);
        // The angle is damped by how elongated the shape is. Anisotropy 0.14 lies halfway between
        // 0.06 and 0.22, so strongness is 0.5 and the scale is 0.35+0.65*0.5 = 0.675. A 40° axis
        // then yields 27°.
        var strongness = Mathf.InverseLerp(CountryTextRotationMinAnisotropy, CountryTextRotationStrongAnisotropy, (float)anisotropy);
        var scaled = Mathf.Lerp(CountryTextRotationMinStrength, 1f, strongness);
        return axisAngle * scaled;
    }
    /// <summary>
    /// 32-bit FNV-1a over the string's UTF-16 code units. A null or empty string returns the
    /// unmodified offset basis, so both hash the same.
    /// </summary>
    private static int ComputeCountryTextTextHash(string text)
    {
        var hash = unchecked((int)2166136261);
        if (string.IsNullOrEmpty(text))
            return hash;

        for (var i = 0; i < text.Length; i++)
        {
            hash ^= text[i];
            hash = unchecked(hash * 16777619);
        }

        return hash;
    }
    /// <summary>
    /// Order-independent hash of a set of 32-bit color keys. Each key is mixed on its own, then the
    /// results are combined by xor and by wrapping sum, neither of which depends on enumeration
    /// order. A null or empty set returns 0.
    /// </summary>
    private static ulong ComputeColorKeyHash(HashSet<uint> colorKeys)
    {
        if (colorKeys == null || colorKeys.Count == 0)
            return 0UL;

        var xorHash = 0UL;
        var sumHash = 0UL;
        foreach (var key in colorKeys)
        {
            var identity = MixCountryTextColorIdentity(key);
            xorHash ^= identity;
            sumHash += identity;
        }

        return FinalizeCountryTextColorIdentity(xorHash, sumHash, colorKeys.Count);
    }
    /// <summary>
    /// Spreads one 32-bit key over 64 bits: add a constant, do two xor-shift-multiply rounds, then
    /// a final xor-shift. After this, keys that differ by one bit give unrelated identities before
    /// they are combined.
    /// </summary>
    private static ulong MixCountryTextColorIdentity(uint key)
    {
        var x = key + 0x9e3779b97f4a7c15UL;
        x = (x ^ (x >> 30)) * 0xbf58476d1ce4e5b9UL;
        x = (x ^ (x >> 27)) * 0x94d049bb133111ebUL;
        return x ^ (x >> 31);
    }
    /// <summary>
    /// Merges the xor and sum accumulators of a set into one value. The sum is rotated so its bits
    /// do not line up with the xor, and the count is mixed in so sets whose xor cancels still
    /// differ by size. One more xor-shift-multiply round follows. A count of 0 or less returns 0.
    /// </summary>
    private static ulong FinalizeCountryTextColorIdentity(ulong identityXor, ulong identitySum, int count)
    {
        if (count <= 0)
            return 0UL;

        // Rotates left by 17 bits (the shifts 17 and 47 add to 64), so no bits are lost.
        var rotatedSum = (identitySum << 17) | (identitySum >> 47);
        var mixed = identityXor ^ rotatedSum ^ ((ulong)(uint)count * 0xd6e8feb86659fd93UL);
        mixed = (mixed ^ (mixed >> 32)) * 0xd6e8feb86659fd93UL;
        return mixed ^ (mixed >> 32);
    }
    /// <summary>
    /// Hashes a label source. With geometryOnly, names and sourceVersion are skipped so that only
    /// what shapes geometry is hashed. Otherwise a source with a nonzero id that is not a
    /// sub-region returns early with marker 2 and leaves every membership output zeroed. Membership
    /// is hashed through sector keys (marker 1) when any exist, or through region ids (marker 0).
    /// </summary>
    private static ulong ComputeCountryTextSourceEntryHash(in CountryTextSourceEntry entry, out bool usesTypedSectors, out ulong sectorKeyHash, out int sectorKeyCount, out ulong regionIdHash, out int regionIdCount, bool geometryOnly = false)
    {
        usesTypedSectors = entry.sectorKeys != null && entry.sectorKeys.Count > 0;
        sectorKeyHash = 0UL;
        sectorKeyCount = 0;
        regionIdHash = 0UL;
        regionIdCount = 0;
        var hash = 14695981039346656037UL;
        if (!geometryOnly)
        {
            hash = HashStep(hash, ComputeCountryTextTextHash(entry.name ?? string.Empty));
            hash = HashStep(hash, ComputeCountryTextTextHash(entry.displayName ?? string.Empty));
        }

        hash = HashStep(hash, entry.countryId);
        hash = HashStep(hash, entry.sourceKind);
        hash = HashStep(hash, entry.sourceId);
        if (!geometryOnly)
            hash = HashStep(hash, entry.sourceVersion);

        hash = HashStep(hash, entry.regionCount);
        // Early exit for identified non-sub-region sources. Their identity comes from countryId,
        // kind, id and version, so the region list does not enter the hash. usesTypedSectors is
        // still reported as computed above.
        if (!geometryOnly && entry.sourceId != 0 && entry.sourceKind != CountryTextSourceKindSubRegion)
        {
            hash = HashStep(hash, 2);
            return hash;
        }

        // Typed sector keys take priority over region ids whenever the set is non-empty.
        // regionIdHash and regionIdCount then stay 0.
        if (usesTypedSectors)
        {
            sectorKeyHash = ComputeCountryTextSectorKeyHash(entry.sectorKeys, out sectorKeyCount);
            hash = HashStep(hash, 1);
            hash = HashStep(hash, sectorKeyHash);
            hash = HashStep(hash, sectorKeyCount);
        }
        else
        {
            regionIdHash = ComputeCountryTextRegionIdHash(entry.regionIds, out regionIdCount);
            hash = HashStep(hash, 0);
            hash = HashStep(hash, regionIdHash);
            hash = HashStep(hash, regionIdCount);
        }

        return hash;
    }
    /// <summary>
    /// Set-style hash of region ids that ignores ids of 0 or less. count reports how many ids were
    /// actually mixed in, which is the count passed to the finalizer and exported as sourceCount.
    /// </summary>
    private static ulong ComputeCountryTextRegionIdHash(IEnumerable<int> regionIds, out int count)
    {
        count = 0;
        var xorHash = 0UL;
        var sumHash = 0UL;
        if (regionIds != null)
        {
            foreach (var regionId in regionIds)
            {
                if (regionId <= 0)
                    continue;

                var identity = MixCountryTextColorIdentity(unchecked((uint)regionId));
                xorHash ^= identity;
                sumHash += identity;
                count++;
            }
        }

        return FinalizeCountryTextColorIdentity(xorHash, sumHash, count);
    }
    /// <summary>
    /// Set-style hash of 64-bit sector keys that skips key 0. Each key's low and high 32-bit halves
    /// are mixed separately and xored into one identity before the set-level combine.
    /// </summary>
    private static ulong ComputeCountryTextSectorKeyHash(HashSet<long> sectorKeys, out int count)
    {
        count = 0;
        var xorHash = 0UL;
        var sumHash = 0UL;
        if (sectorKeys != null)
        {
            foreach (var sectorKey in sectorKeys)
            {
                if (sectorKey == 0)
                    continue;

                var value = unchecked((ulong)sectorKey);
                // Each half goes through the same 32-bit mixer, and the two results are xored into
                // a single 64-bit identity for this key.
                var identity = MixCountryTextColorIdentity(unchecked((uint)value)) ^ MixCountryTextColorIdentity(unchecked((uint)(value >> 32)));
                xorHash ^= identity;
                sumHash += identity;
                count++;
            }
        }

        return FinalizeCountryTextColorIdentity(xorHash, sumHash, count);
    }

    /// <summary>
    /// Computes one region's raw pixel moments from its prepared spans. Each span lies in a single
    /// row: row = start / width and the first column = start % width. The sums come from closed
    /// forms, not a per-pixel loop. Spans with a negative start, non-positive length or a row
    /// outside the height are skipped. Coordinates are left unwrapped. The method returns false
    /// when nothing remains.
    /// </summary>
    internal static bool TryBuildPreparedCountryTextRegionMoment(MapSettings.SectorStaticData data, int regionId, out CountryTextRegionMomentData moment)
    {
        moment = default;
        if (!TryGetPreparedCountryTextSpans(data, regionId, out var spanOffset, out var spanCount))
            return false;

        var width = data.regionWidth;
        var height = data.regionHeight;
        var spanStarts = data.spanStarts;
        var spanLengths = data.spanLengths;
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = -1;
        var maxY = -1;
        var sumX = 0L;
        var sumY = 0L;
        var sumXX = 0.0;
        var sumYY = 0.0;
        var sumXY = 0.0;
        var pixelCount = 0;
        var spanEnd = spanOffset + spanCount;
        for (var spanIndex = spanOffset; spanIndex < spanEnd; spanIndex++)
        {
            var start = spanStarts[spanIndex];
            var length = spanLengths[spanIndex];
            if (length <= 0 || start < 0)
                continue;

            // Example: with width 100, a span starting at 205 with length 3 is row 2 covering
            // columns 5..7. It adds sumX 18, sumY 6, sumXX 25+36+49 = 110, sumXY 2*18 = 36 and
            // sumYY 4*3 = 12.
            var row = start / width;
            if (row < 0 || row >= height)
                continue;

            var segMinX = start % width;
            if (segMinX < minX)
                minX = segMinX;
            if (row < minY)
                minY = row;

            var segMaxX = segMinX + length - 1;
            if (segMaxX > maxX)
                maxX = segMaxX;
            if (row > maxY)
                maxY = row;

            var segSumX = SumLinearRange(segMinX, length);
            sumX += segSumX;
            sumY += row * (long)length;
            // The sum of x² over the columns comes from the difference of two prefix sums of
            // squares. Columns 5..7 give 140-30 = 110.
            sumXX += SumSquaresRange(segMinX, length);
            sumXY += row * segSumX;
            // The row is cast to double before squaring so that large rows times length cannot
            // overflow int.
            sumYY += (double)row * row * length;
            pixelCount += length;
        }

        // Rejects regions whose spans were all skipped. The min/max checks also catch bounds left
        // at their sentinel values.
        if (pixelCount <= 0 || minX == int.MaxValue || minY == int.MaxValue || maxX < minX || maxY < minY)
            return false;

        moment = new CountryTextRegionMomentData
        {
            regionId = regionId,
            pixelCount = pixelCount,
            sumX = sumX,
            sumY = sumY,
            sumXX = sumXX,
            sumYY = sumYY,
            sumXY = sumXY,
            minX = minX,
            minY = minY,
            maxX = maxX,
            maxY = maxY
        };
        return true;
    }

    /// <summary>
    /// Resolves the slice of span arrays owned by a sector id. It returns false for null data, a
    /// non-positive id, an id beyond the offset or count tables, or a zero count. The range check
    /// is written as offset &lt;= length - count so that offset+count cannot overflow int.
    /// </summary>
    private static bool TryGetPreparedCountryTextSpans(
        MapSettings.SectorStaticData data,
        int id,
        out int offset,
        out int count)
    {
        offset = 0;
        count = 0;
        if (data == null || data.regionWidth < 1 || data.regionHeight < 1 || id <= 0 ||
            data.sectorSpanOffsets == null || data.sectorSpanCounts == null || data.spanStarts == null || data.spanLengths == null ||
            id >= data.sectorSpanOffsets.Length || id >= data.sectorSpanCounts.Length)
        {
            return false;
        }

        offset = data.sectorSpanOffsets[id];
        count = data.sectorSpanCounts[id];
        return offset >= 0 && count > 0 && offset <= data.spanStarts.Length - count && offset <= data.spanLengths.Length - count;
    }

    /// <summary>
    /// One label source as given to BuildPreparedCountryTextCaches. RegionIds may be null or
    /// contain non-positive or repeated ids, which the builder filters out.
    /// </summary>
    internal sealed class CountryTextPreparedSource { public ushort CountryId; public int LayoutFamily; public int SourceKind; public int SourceId; public int[] RegionIds; }
    /// <summary>
    /// Result of BuildPreparedCountryTextCaches: a layout schema hash, region-keyed component
    /// exports, per-region moments sorted by id, and geometry entries for every source that
    /// produced components.
    /// </summary>
    internal sealed class CountryTextPreparedCaches
    {
        public ulong LayoutSchema;
        public CountryTextComponentRegionCacheExportEntry[] Regions;
        public CountryTextRegionMomentData[] Moments;
        public CountryTextLayoutGeometryCacheEntry[] Geometry;
    }

    /// <summary>
    /// Builds all prepared label caches. Missing span, type, color or adjacency tables throw
    /// InvalidDataException. Sources are processed in a fixed order, and each one is reduced to
    /// valid land ids that are then split into adjacency-connected fragments. Each fragment becomes
    /// either an exact mask-based component or a moment-only one, and a whole-landmass source
    /// becomes one approximate component. Any cancellation throws OperationCanceledException.
    /// </summary>
    internal static CountryTextPreparedCaches BuildPreparedCountryTextCaches(
        MapSettings.SectorStaticData data,
        MapSettings.SectorGraphCache graph,
        MapControlSettings control,
        IReadOnlyList<CountryTextPreparedSource> sources,
        Func<int, int, uint> readColor,
        CancellationToken token)
    {
        if (data?.sectorIdToColorKey == null || data.sectorIdToType == null ||
            graph?.sectorIdToNodeIndex == null || graph.neighborOffsets == null || graph.neighborIndices == null || graph.nodeIndexToSectorId == null)
        {
            throw new InvalidDataException("Prepared sector spans and adjacency are required for country text geometry.");
        }

        // Missing advanced settings are replaced with fixed defaults before the layout hash is
        // computed, so the hash reflects the values actually used.
        control = ResolvePreparedCountryTextControlSettings(control);
        var settings = new CountryTextGeometrySettings
        {
            Control = control,
            Width = data.regionWidth,
            Height = data.regionHeight,
            HorizontalTiles = Math.Max(1, control.horizontalTiles),
            LayoutFamily = CountryTextLayoutFamilyCountries
        };
        var builder = new CountryTextGeometryBuilder { Settings = settings, Token = token };
        // Lake expansion needs to read map colors. When the caller supplies no reader, one is
        // built from the span tables, which costs a sort over all spans.
        if (control.countryTextIgnoreEnclosedLakes && readColor == null)
            readColor = CreatePreparedCountryTextSpanColorReader(data, token);

        // Computed once, while LayoutFamily is still the countries family. The hash does not
        // include LayoutFamily or HorizontalTiles, so the per-source family changes below do not
        // affect it.
        var layoutSchema = builder.ComputeLayoutSettingsHash();
        var moments = new Dictionary<int, CountryTextRegionMomentData>();
        // Lake groups are built once for the whole map and shared across sources. Each source then
        // picks only the groups whose shores it fully owns.
        var lakeGroups = BuildPreparedCountryTextLakeGroups(data, graph, token);
        var regionExports = new List<CountryTextComponentRegionCacheExportEntry>();
        var geometryExports = new List<CountryTextLayoutGeometryCacheEntry>();
        // Pixel buffer reused for every exact fragment to avoid reallocating large lists. It is
        // cleared before each use.
        var largeComponentPixels = new List<int>(1024);
        // Counts sector ids 1..n-1 that are land with a nonzero color key. It is the denominator
        // of the whole-landmass share test. Id 0 is never counted.
        var landColorCount = Enumerable.Range(1, Math.Min(data.sectorIdToColorKey.Length, data.sectorIdToType.Length) - 1)
            .Count(id => data.sectorIdToType[id] == (byte)MapSettings.RegionType.Region && data.sectorIdToColorKey[id] != 0);
        // Sorts by family, kind, sourceId and then countryId so that output order and moment-cache
        // growth do not depend on input order. LINQ ordering is stable, so full ties keep their
        // input order.
        foreach (var source in sources.OrderBy(value => value.LayoutFamily).ThenBy(value => value.SourceKind).ThenBy(value => value.SourceId).ThenBy(value => value.CountryId))
        {
            token.ThrowIfCancellationRequested();
            // Keeps only positive ids, removes duplicates and sorts them ascending. Fragments,
            // membership hashes and exported componentRegions all depend on this ordering.
            var regionIds = (source.RegionIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().OrderBy(id => id).ToArray();
            if (regionIds.Length == 0)
                continue;

            // The builder's settings copy is changed per source. The local settings value keeps
            // its original family and is only used here for HorizontalTiles.
            builder.Settings.LayoutFamily = source.LayoutFamily;
            var colors = new HashSet<uint>();
            foreach (var regionId in regionIds)
            {
                // Any membership id past the tables or not typed as land aborts the whole build
                // instead of being skipped.
                if (regionId >= data.sectorIdToColorKey.Length || regionId >= data.sectorIdToType.Length || data.sectorIdToType[regionId] != (byte)MapSettings.RegionType.Region)
                    throw new InvalidDataException("Country text membership contains an invalid land sector ID.");
                colors.Add(unchecked((uint)data.sectorIdToColorKey[regionId]));
                // The shared moment dictionary fills lazily. A region listed by several sources is
                // measured once, and a region whose spans are unusable gets no entry and later
                // adds nothing to aggregates.
                if (!moments.ContainsKey(regionId) && TryBuildPreparedCountryTextRegionMoment(data, regionId, out var moment))
                    moments[regionId] = moment;
            }

            // Set form of the membership, used to test whether every shore of a lake group belongs
            // to this source.
            var idSet = new HashSet<int>(regionIds);
            var lakeKeys = new HashSet<uint>();
            var includedLakes = new List<CountryTextLakeGroup>();
            if (control.countryTextIgnoreEnclosedLakes)
            {
                foreach (var group in lakeGroups)
                {
                    // Only unblocked lakes whose every shore belongs to this source are folded in.
                    if (group.blocked || !group.shoreRegionIds.All(idSet.Contains)) continue;
                    // Both the group and its color keys are recorded. The keys enter lakeKeyHash
                    // and also tell the mask expander which neighboring colors to flood.
                    includedLakes.Add(group); lakeKeys.UnionWith(group.keys);
                }
            }
            // Left null when no lake qualifies, so mask building skips lake expansion for this
            // source entirely. The lambda captures this source's includedLakes list.
            builder.ExpandLakes = includedLakes.Count == 0 ? null : (mask, pixels, minX, minY, boxWidth, boxHeight, mapWidth, keys) =>
                ExpandPreparedCountryTextLakes(data, includedLakes, readColor, mask, pixels, minX, minY, boxWidth, boxHeight, mapWidth, keys, token);

            var components = new List<CountryTextComponent>();
            var componentMemberships = new List<int[]>();
            // Splits the membership into connected groups using the sector adjacency graph. Each
            // group is sorted ascending, and the groups come in order of their lowest id.
            var partitions = PartitionPreparedCountryTextRegions(regionIds, graph, token);
            // Whole-landmass test. It needs the countries family, at least 1024 ids, and ids
            // numbering at least 90% of land color keys. With 2000 land keys, a source needs 1800
            // or more ids.
            var wholeLandmass = source.LayoutFamily == CountryTextLayoutFamilyCountries && regionIds.Length >= CountryTextWorldOwnerMinRegionCount
                && regionIds.Length >= landColorCount * CountryTextWorldOwnerRegionShareThreshold;
            long totalFragmentPixels = 0;
            var largestFragmentPixels = 0;
            var fragmentMoments = new (CountryTextMomentAggregate aggregate, int[] ids)[partitions.Count];
            // Independent regions are connected components, so component aggregates sum exactly.
            for (var i = 0; i < partitions.Count; i++)
            {
                // Aggregates are summed from cached region moments, so per-fragment totals cost
                // one pass over ids, not over pixels.
                fragmentMoments[i] = (BuildPreparedCountryTextMomentAggregate(data, partitions[i], moments, settings.HorizontalTiles, token), partitions[i]);
                totalFragmentPixels += fragmentMoments[i].aggregate.pixelCount;
                largestFragmentPixels = Math.Max(largestFragmentPixels, fragmentMoments[i].aggregate.pixelCount);
            }

            // A source covering nearly all land becomes one moment-only component for its whole
            // membership, which skips per-pixel geometry on the largest inputs. If that aggregate
            // is invalid, the per-fragment path below runs instead.
            if (wholeLandmass)
            {
                var whole = BuildPreparedCountryTextMomentAggregate(data, regionIds, moments, settings.HorizontalTiles, token);
                if (whole.valid)
                {
                    // Moment bounds cross the seam for wrapped maps. Unwrapping shifts the columns
                    // left of the largest empty gap by one width before the centroid is taken.
                    if (!TryUnwrapPreparedCountryTextMomentAggregate(data, regionIds, settings.HorizontalTiles, ref whole, token))
                        throw new InvalidDataException("Country text wrapped moments are invalid.");
                    components.Add(BuildCountryTextApproximateComponent(in whole));
                    componentMemberships.Add(regionIds);
                }
            }

            // Per-fragment path, used when no whole-landmass component was produced.
            if (components.Count == 0)
            {
            for (var fragmentIndex = 0; fragmentIndex < fragmentMoments.Length; fragmentIndex++)
            {
                token.ThrowIfCancellationRequested();
                var ids = fragmentMoments[fragmentIndex].ids;
                var fragmentMoment = fragmentMoments[fragmentIndex].aggregate;
                // Fragments whose regions all lacked moments are skipped, so they yield no
                // component and no membership entry.
                if (!fragmentMoment.valid)
                    continue;
                // A fragment gets exact geometry if it is the only one, ties for the largest, or
                // holds at least 1% of the source's pixels; smaller ones get moment-only
                // components. Example: 1500 of 200000 pixels is 0.75%, so it is approximated.
                var exactGeometry = partitions.Count <= 1
                    || fragmentMoment.pixelCount >= largestFragmentPixels
                    || totalFragmentPixels <= 0
                        || (double)fragmentMoment.pixelCount / totalFragmentPixels >= CountryTextRegionCacheApproximateComponentMaxShare;
                // Assigned on both branches below. Every branch either assigns it or throws.
                CountryTextComponent component;
                if (!exactGeometry)
                {
                    // Approximated fragments still need seam unwrapping, because
                    // BuildCountryTextApproximateComponent takes the moments as they are.
                    if (!TryUnwrapPreparedCountryTextMomentAggregate(data, ids, settings.HorizontalTiles, ref fragmentMoment, token))
                        throw new InvalidDataException("Country text wrapped moments are invalid.");
                    component = BuildCountryTextApproximateComponent(in fragmentMoment);
                }
                else
                {
                    // Expands the fragment's spans into a flat list of global pixel indices, which
                    // BuildComponentGeometry needs to build masks and extents.
                    largeComponentPixels.Clear();
                    foreach (var regionId in ids)
                    {
                        if (!TryGetPreparedCountryTextSpans(data, regionId, out var offset, out var count))
                            continue;
                        for (var spanIndex = offset; spanIndex < offset + count; spanIndex++)
                        {
                            // Checks for cancellation once every 4096 spans, since this loop can
                            // touch millions of pixels.
                            if ((spanIndex & 4095) == 0)
                                token.ThrowIfCancellationRequested();
                            var start = data.spanStarts[spanIndex];
                            var length = data.spanLengths[spanIndex];
                            for (var pixel = start; pixel < start + length; pixel++)
                                largeComponentPixels.Add(pixel);
                        }
                    }

                    // The fragment moments are passed unwrapped. BuildComponentGeometry unwraps
                    // them itself from the pixel list. A fragment that yields neither a rectangle
                    // nor a callout makes this throw and abort the entire build.
                    if (!builder.BuildComponentGeometry(largeComponentPixels, lakeKeys, data.regionWidth, fragmentMoment.minX, fragmentMoment.minY, fragmentMoment.maxX, fragmentMoment.maxY,
                        fragmentMoment.sumX, fragmentMoment.sumY, fragmentMoment.sumXX, fragmentMoment.sumYY, fragmentMoment.sumXY, fragmentMoment.pixelCount, out component))
                        throw new InvalidDataException("Country text component geometry could not be prepared.");
                }
                components.Add(component);
                componentMemberships.Add(ids);
            }
            }

            // A source whose fragments were all invalid produces no exports at all.
            if (components.Count == 0)
                continue;

            // Sorts indices rather than components so that memberships, component data and
            // component hashes can all be reordered by the same permutation and stay aligned.
            var order = Enumerable.Range(0, components.Count).OrderBy(index => index, Comparer<int>.Create((left, right) => CompareCountryComponents(components[left], components[right]))).ToArray();
            var sortedComponents = order.Select(index => ToComponentData(components[index])).ToArray();
            var componentHashes = order.Select(index => ComputeCountryTextComponentHash(components[index])).ToArray();
            // Region-keyed exports exist only for the countries family with a nonzero country id.
            // Other sources appear only in the geometry list.
            if (source.LayoutFamily == CountryTextLayoutFamilyCountries && source.CountryId != 0)
            {
                regionExports.Add(new CountryTextComponentRegionCacheExportEntry
                {
                    countryId = source.CountryId,
                    name = string.Empty,
                    colorKeyHash = ComputeColorKeyHash(colors),
                    colorKeyCount = colors.Count,
                    lakeKeyHash = ComputeColorKeyHash(lakeKeys),
                    borderSafetyMargin = Math.Max(0, control.countryTextBorderSafetyMargin),
                    battleBorderSafetyMargin = Math.Max(0, control.countryTextBattleBorderSafetyMargin),
                    battleFrontHash = 0,
                    minRectAxis = Math.Max(0f, control.countryTextMinRectAxis),
                    layoutSettingsHash = layoutSchema,
                    componentRegions = order.Select(index => componentMemberships[index]).ToArray(),
                    components = sortedComponents,
                    componentHashes = componentHashes
                });
            }

            // Hashes the source in geometry-only mode. No sector keys are supplied, so the
            // region-id path is always taken, and sourceCount equals the number of positive ids
            // hashed.
            var sourceHash = ComputeCountryTextSourceEntryHash(new CountryTextSourceEntry
            {
                countryId = source.CountryId, sourceId = source.SourceId, sourceKind = source.SourceKind, regionIds = regionIds, regionCount = regionIds.Length
            }, out var usesTypedSectors, out var sectorKeyHash, out var sectorKeyCount, out var regionIdHash, out var sourceRegionIdCount, true);
            geometryExports.Add(new CountryTextLayoutGeometryCacheEntry
            {
                layoutFamily = source.LayoutFamily,
                countryId = source.CountryId,
                name = string.Empty, displayName = string.Empty,
                sourceHash = sourceHash, sourceCount = sourceRegionIdCount, usesTypedSectors = usesTypedSectors, sectorKeyHash = sectorKeyHash, sectorKeyCount = sectorKeyCount, regionIdHash = regionIdHash, regionIdCount = sourceRegionIdCount,
                colorKeyHash = ComputeColorKeyHash(colors), colorKeyCount = colors.Count,
                lakeKeyHash = ComputeColorKeyHash(lakeKeys), borderSafetyMargin = Math.Max(0, control.countryTextBorderSafetyMargin),
                battleBorderSafetyMargin = Math.Max(0, control.countryTextBattleBorderSafetyMargin), minRectAxis = Math.Max(0f, control.countryTextMinRectAxis),
                layoutSettingsHash = layoutSchema, components = sortedComponents, componentHashes = componentHashes
            });
        }

        // One extra zero step is applied to the layout hash for the schema value, so LayoutSchema
        // differs from the per-entry layoutSettingsHash.
        return new CountryTextPreparedCaches
        {
            LayoutSchema = HashStep(layoutSchema, 0),
            Regions = regionExports.ToArray(),
            Moments = moments.OrderBy(value => value.Key).Select(value => value.Value).ToArray(),
            Geometry = geometryExports.ToArray()
        };
    }
    /// <summary>
    /// Builds a pixel-to-color lookup from the span tables. It records which sector owns each span,
    /// sorts span indices by start, and for each query binary-searches the span with the greatest
    /// start not after the pixel. Pixels outside any span, or in spans no sector owns, read as 0. A
    /// corrupt sector span range throws.
    /// </summary>
    private static Func<int, int, uint> CreatePreparedCountryTextSpanColorReader(MapSettings.SectorStaticData data, CancellationToken token)
    {
        // Spans are looked up by the greatest start not after the requested pixel.
        var order = Enumerable.Range(0, data.spanStarts.Length).ToArray();
        // Maps each span index to its owning sector. Spans that no sector claims keep 0, which the
        // reader turns into color 0.
        var sectorIds = new int[order.Length];
        for (var sectorId = 1; sectorId < data.sectorSpanOffsets.Length && sectorId < data.sectorSpanCounts.Length; sectorId++)
        {
            token.ThrowIfCancellationRequested();
            var offset = data.sectorSpanOffsets[sectorId]; var count = data.sectorSpanCounts[sectorId];
            if (offset < 0 || count < 0 || offset > order.Length - count)
                throw new InvalidDataException("Sector span range is invalid.");
            for (var span = offset; span < offset + count; span++)
                sectorIds[span] = sectorId;
        }

        // Sorting indices instead of the starts themselves keeps the span arrays and sectorIds
        // indexed by the original span number.
        Array.Sort(order, (left, right) => data.spanStarts[left].CompareTo(data.spanStarts[right]));
        return (x, y) =>
        {
            // Checked multiplication, so coordinates large enough to overflow the pixel index
            // throw instead of wrapping to a wrong pixel.
            var pixel = checked(y * data.regionWidth + x);
            var low = 0; var high = order.Length - 1; var found = -1;
            while (low <= high)
            {
                var middle = low + (high - low) / 2;
                // Upper-bound search. With starts 0, 50 and 120, pixel 60 settles on the span
                // starting at 50. If that span's length is 5, then 60-50 = 10 is past its end and
                // the reader returns 0.
                if (data.spanStarts[order[middle]] <= pixel) { found = order[middle]; low = middle + 1; }
                else high = middle - 1;
            }
            if (found < 0 || pixel - data.spanStarts[found] >= data.spanLengths[found])
                return 0;
            var sectorId = sectorIds[found];
            return sectorId <= 0 || sectorId >= data.sectorIdToColorKey.Length ? 0U : unchecked((uint)data.sectorIdToColorKey[sectorId]);
        };
    }
    /// <summary>
    /// Grows a component mask with the included lakes it touches. Each pixel present on entry
    /// checks its four neighbors in the box. A neighbor not yet in the mask whose map color is one
    /// of this source's lake keys causes that color's whole lake group to be stamped into the mask,
    /// clipped to the box. Pixels added here are not scanned again, so only lakes adjacent to the
    /// original shape join.
    /// </summary>
    private static void ExpandPreparedCountryTextLakes(
        MapSettings.SectorStaticData data,
        IReadOnlyList<CountryTextLakeGroup> groups,
        Func<int, int, uint> readColor,
        BitArray mask,
        List<int> localPixels,
        int minX,
        int minY,
        int boxWidth,
        int boxHeight,
        int width,
        HashSet<uint> keys,
        CancellationToken token)
    {
        if (readColor == null || groups.Count == 0)
            return;

        // Lookup from any lake color to its group. Every color of a multi-lake group points to the
        // same group.
        var byColor = new Dictionary<uint, CountryTextLakeGroup>();
        foreach (var group in groups)
            foreach (var color in group.keys)
                byColor[color] = group;

        var expanded = new HashSet<int>();
        // Tests one local neighbor cell. It converts the cell back to wrapped map coordinates,
        // reads its color and, on a first match, adds the group's lake pixels.
        void Try(int local)
        {
            if (mask[local])
                return;

            // Local column plus minX can pass the map width after unwrapping, so the modulo maps
            // it back onto the real map column.
            var mappedX = (minX + local % boxWidth) % width;
            var mappedY = minY + local / boxWidth;
            if (mappedX < 0)
                mappedX += width;

            var color = readColor(mappedX, mappedY);
            // A group is expanded at most once, keyed by its first (smallest) lake id. Colors
            // outside this source's lake keys are ignored even if they belong to a lake.
            if (!keys.Contains(color) || !byColor.TryGetValue(color, out var group) || !expanded.Add(group.lakeIds[0]))
                return;

            foreach (var lake in group.lakeIds)
            {
                if (!TryGetPreparedCountryTextSpans(data, lake, out var offset, out var count))
                    continue;

                for (var span = offset; span < offset + count; span++)
                {
                    var start = data.spanStarts[span];
                    var end = start + data.spanLengths[span];
                    for (var global = start; global < end; global++)
                    {
                        var x = global % width;
                        // Same seam rule as ResolveCountryTextComponentX, so lake pixels land in
                        // the component's unwrapped frame.
                        var resolvedX = x >= minX ? x : x + width;
                        var y = global / width;
                        // Lake pixels outside the component's bounding box are dropped. The mask
                        // never grows past the box computed from land pixels.
                        if (resolvedX < minX || resolvedX >= minX + boxWidth || y < minY || y >= minY + boxHeight)
                            continue;

                        var candidate = (y - minY) * boxWidth + (resolvedX - minX);
                        if (!mask[candidate])
                        {
                            mask[candidate] = true;
                            localPixels.Add(candidate);
                        }
                    }
                }
            }
        }

        // Caps the scan at the entry count. Lake pixels appended during the loop are not used as
        // seeds.
        var initialCount = localPixels.Count;
        for (var index = 0; index < initialCount; index++)
        {
            // Checks for cancellation every 8192 seed pixels.
            if ((index & 8191) == 0)
                token.ThrowIfCancellationRequested();

            var local = localPixels[index];
            var x = local % boxWidth;
            var y = local / boxWidth;
            if (x > 0) Try(local - 1);
            if (x + 1 < boxWidth) Try(local + 1);
            if (y > 0) Try(local - boxWidth);
            if (y + 1 < boxHeight) Try(local + boxWidth);
        }
    }
    /// <summary>
    /// A connected set of lake sectors. lakeIds is sorted and keys runs parallel to it.
    /// shoreRegionIds holds the land sectors touching the group, sorted. blocked marks groups that
    /// reach a non-land, non-lake sector or an unknown id, or that have no shore. Blocked groups
    /// are never folded into a label.
    /// </summary>
    private sealed class CountryTextLakeGroup { public int[] lakeIds; public uint[] keys; public int[] shoreRegionIds; public bool blocked; }
    /// <summary>
    /// When advanced text settings are absent, writes a fixed default set onto control and returns
    /// it. All of these values feed ComputeLayoutSettingsHash, so changing a default changes every
    /// exported layout hash.
    /// </summary>
    internal static MapControlSettings ResolvePreparedCountryTextControlSettings(MapControlSettings control)
    {
        if (control.hasTextAdvancedSettings)
            return control;

        control.countryTextFitIterations = 16;
        control.countryTextScaleXFitIterations = 8;
        control.countryTextMaskSampleGrid = 16;
        control.countryTextMaskSampleGridMax = 28;
        control.countryTextPlacementSampleGrid = 8;
        control.countryTextPlacementSampleGridMax = 20;
        control.countryTextPlacementInsideRatio = 0.96f;
        control.countryTextAnchorSearchRadius = 8;
        control.countryTextAnchorCoarseMinPixels = 45000;
        control.countryTextAnchorCoarseStep = 4;
        control.countryTextWaterNeighborPadding = 5;
        control.countryTextBorderSafetyMargin = 8;
        control.countryTextBattleBorderSafetyMargin = 0;
        control.countryTextMinRectAxis = 7f;
        control.countryTextFitSkipRatio = 0.1445f;
        control.countryTextIgnoreEnclosedLakes = false;
        return control;
    }
    /// <summary>
    /// Splits ids into adjacency-connected groups by breadth-first search that stays inside the id
    /// set. A neighbor outside the set is ignored because removing it from remaining fails. Seeds
    /// are taken in input order, so with ascending input the groups are ordered by their lowest id.
    /// Each group is then sorted.
    /// </summary>
    private static List<int[]> PartitionPreparedCountryTextRegions(int[] ids, MapSettings.SectorGraphCache graph, CancellationToken token)
    {
        var remaining = new HashSet<int>(ids);
        var components = new List<int[]>();
        var queue = new List<int>();
        foreach (var seed in ids)
        {
            token.ThrowIfCancellationRequested();
            if (!remaining.Remove(seed))
                continue;
            queue.Clear(); queue.Add(seed);
            // The queue grows while it is walked, which turns this loop into a breadth-first
            // search without a separate queue type.
            for (var index = 0; index < queue.Count; index++)
                VisitPreparedCountryTextNeighbors(graph, queue[index], neighbor => { if (remaining.Remove(neighbor)) queue.Add(neighbor); });
            queue.Sort();
            components.Add(queue.ToArray());
        }
        return components;
    }
    /// <summary>
    /// Enumerates neighbor sector ids from compressed adjacency: node n's neighbors are
    /// neighborIndices[offsets[n]..offsets[n+1]). Unknown ids and nodes are skipped quietly.
    /// Inconsistent offsets throw. Neighbor node indices outside nodeIndexToSectorId are dropped.
    /// </summary>
    private static void VisitPreparedCountryTextNeighbors(MapSettings.SectorGraphCache graph, int id, Action<int> visit)
    {
        if (id <= 0 || id >= graph.sectorIdToNodeIndex.Length)
            return;
        var node = graph.sectorIdToNodeIndex[id]; if (node < 0 || node + 1 >= graph.neighborOffsets.Length) return;
        var begin = graph.neighborOffsets[node]; var end = graph.neighborOffsets[node + 1];
        if (begin < 0 || end < begin || end > graph.neighborIndices.Length) throw new InvalidDataException("Country text adjacency range is invalid.");
        for (var index = begin; index < end; index++)
        {
            var adjacent = graph.neighborIndices[index];
            if (adjacent >= 0 && adjacent < graph.nodeIndexToSectorId.Length)
                visit(graph.nodeIndexToSectorId[adjacent]);
        }
    }
    /// <summary>
    /// Groups lake sectors into connected sets by flood-filling through lake-to-lake adjacency from
    /// each lake in ascending id order. Land neighbors are collected as shores, and any other
    /// neighbor marks the group blocked.
    /// </summary>
    private static List<CountryTextLakeGroup> BuildPreparedCountryTextLakeGroups(MapSettings.SectorStaticData data, MapSettings.SectorGraphCache graph, CancellationToken token)
    {
        var remaining = new HashSet<int>(Enumerable.Range(1, data.sectorIdToType.Length - 1)
            .Where(id => data.sectorIdToType[id] == (byte)MapSettings.RegionType.Lake));
        var groups = new List<CountryTextLakeGroup>();
        foreach (var seed in remaining.OrderBy(id => id).ToArray())
        {
            token.ThrowIfCancellationRequested();
            if (!remaining.Remove(seed))
                continue;
            var members = new List<int> { seed };
            var shores = new HashSet<int>();
            var blocked = false;
            // Include shores and every lake transitively reachable through lake adjacency.
            for (var index = 0; index < members.Count; index++)
            {
                VisitPreparedCountryTextNeighbors(graph, members[index], id =>
                {
                    // An id outside the type table cannot be classified, so the group is
                    // conservatively blocked.
                    if (id <= 0 || id >= data.sectorIdToType.Length)
                    {
                        blocked = true;
                        return;
                    }

                    var type = (MapSettings.RegionType)data.sectorIdToType[id];
                    // Land neighbors are shores. A lake counts as enclosed by a source only if all
                    // of its shores are that source's regions.
                    if (type == MapSettings.RegionType.Region)
                        shores.Add(id);
                    else if (type == MapSettings.RegionType.Lake)
                    {
                        if (remaining.Remove(id))
                            members.Add(id);
                    }
                    else
                    {
                        // Any neighbor type other than land or lake blocks the group, so such
                        // lakes are never absorbed into a country label.
                        blocked = true;
                    }
                });
            }

            members.Sort();
            groups.Add(new CountryTextLakeGroup
            {
                lakeIds = members.ToArray(),
                keys = members.Select(id => unchecked((uint)data.sectorIdToColorKey[id])).ToArray(),
                shoreRegionIds = shores.OrderBy(id => id).ToArray(),
                blocked = blocked || shores.Count == 0
            });
        }

        return groups;
    }
    /// <summary>
    /// Moves a seam-crossing aggregate into a contiguous frame. Without horizontal tiling, or when
    /// the extent is at most half the width, it returns unchanged. Otherwise it finds the widest
    /// run of uncovered columns, treating columns cyclically, and makes the first covered column
    /// after it the new minX. Pixels left of that column shift by +width in sumX, sumXX and sumXY.
    /// It returns false for bad data or a span that runs past its row end.
    /// </summary>
    private static bool TryUnwrapPreparedCountryTextMomentAggregate(
        MapSettings.SectorStaticData data,
        IEnumerable<int> regionIds,
        int tiles,
        ref CountryTextMomentAggregate aggregate,
        CancellationToken token)
    {
        if (tiles < 2)
            return true;

        if (data == null || data.regionWidth < 1 || data.regionHeight < 1)
            return false;

        var width = data.regionWidth;
        var span = aggregate.maxX - aggregate.minX + 1;
        if (span <= width / 2)
            return true;

        var pool = ArrayPool<int>.Shared;
        // One extra slot because the difference array's end marker localX+length can equal width
        // for a span that reaches the last column.
        var histogram = pool.Rent(width + 1);
        Array.Clear(histogram, 0, width + 1);
        try
        {
            foreach (var regionId in regionIds)
            {
                if (regionId <= 0)
                    continue;

                token.ThrowIfCancellationRequested();
                if (!TryGetPreparedCountryTextSpans(data, regionId, out var offset, out var count))
                    return false;

                var starts = data.spanStarts;
                var lengths = data.spanLengths;
                for (var spanIndex = offset; spanIndex < offset + count; spanIndex++)
                {
                    var start = starts[spanIndex];
                    var length = lengths[spanIndex];
                    if (start < 0 || length <= 0)
                        continue;

                    var localX = start % width;
                    // A span crossing into the next row would break the per-row coverage
                    // histogram, so the aggregate is rejected.
                    if (length > width - localX)
                        return false;

                    histogram[localX]++;
                    // Difference array: +1 at the span start and -1 one past its end. The running
                    // sum below then gives the number of spans covering each column.
                    histogram[localX + length]--;
                }
            }

            // Starts with the current layout's wrap-around gap (width - span) as the one to beat.
            // previousX begins one tile to the left, so the first covered column measures its gap
            // from the last covered column of the previous repeat.
            var bestStart = aggregate.minX;
            var bestGap = width - span;
            var previousX = aggregate.maxX - width;
            var coveringSpans = 0;
            for (var x = 0; x < width; x++)
            {
                coveringSpans += histogram[x];
                if (coveringSpans <= 0)
                    continue;

                // Example: width 100 with columns 0..9 and 90..99 covered. The gaps are 0 until x
                // = 90, which gives 90-9-1 = 80. The new minX becomes 90 and maxX becomes
                // 90+100-80-1 = 109, so columns 0..9 move to 100..109.
                var gap = x - previousX - 1;
                if (gap > bestGap)
                {
                    bestGap = gap;
                    bestStart = x;
                }

                previousX = x;
            }

            // The largest gap already lies outside the current bounds, so no shift is needed.
            if (bestStart == aggregate.minX)
                return true;

            foreach (var regionId in regionIds)
            {
                if (regionId <= 0)
                    continue;

                token.ThrowIfCancellationRequested();
                if (!TryGetPreparedCountryTextSpans(data, regionId, out var offset, out var count))
                    return false;

                var starts = data.spanStarts;
                var lengths = data.spanLengths;
                for (var spanIndex = offset; spanIndex < offset + count; spanIndex++)
                {
                    var start = starts[spanIndex];
                    if (start < 0 || lengths[spanIndex] <= 0)
                        continue;

                    var localX = start % width;
                    // Pixels of this span lying left of the new start move one width right. The
                    // count is clamped to [0, length].
                    var givenToFirst = Math.Min(lengths[spanIndex], Math.Max(0, bestStart - localX));
                    if (givenToFirst <= 0)
                        continue;

                    var amount = (long)givenToFirst;
                    var sum = SumLinearRange(localX, givenToFirst);
                    var shift = (double)width;
                    // Shifting x to x+w adds w*n to Σx and 2wΣx + w²n to Σx², and adds w*y*n to
                    // Σxy for a span in row y. Σy and Σy² are unaffected.
                    aggregate.sumX += width * amount;
                    aggregate.sumXX += 2.0 * shift * sum + shift * shift * amount;
                    aggregate.sumXY += (double)width * (start / width) * amount;
                }
            }

            // The new bounds span the width minus the largest gap. This matches the +width shift
            // applied to the left columns.
            aggregate.minX = bestStart;
            aggregate.maxX = bestStart + width - bestGap - 1;
            return true;
        }
        finally
        {
            pool.Return(histogram);
        }
    }
    /// <summary>
    /// Sums cached region moments over ids. Ids without a cached moment are skipped, and the pixel
    /// total uses checked addition so overflow throws. The aggregate is valid only if at least one
    /// moment contributed. Bounds come straight from the region bounds and are not unwrapped.
    /// </summary>
    private static CountryTextMomentAggregate BuildPreparedCountryTextMomentAggregate(
        MapSettings.SectorStaticData data,
        IEnumerable<int> ids,
        IReadOnlyDictionary<int, CountryTextRegionMomentData> moments,
        int tiles,
        CancellationToken token)
    {
        var aggregate = new CountryTextMomentAggregate { minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1 };
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            if (!moments.TryGetValue(id, out var moment))
                continue;
            aggregate.pixelCount = checked(aggregate.pixelCount + moment.pixelCount);
            aggregate.sumX += moment.sumX; aggregate.sumY += moment.sumY; aggregate.sumXX += moment.sumXX;
            aggregate.sumYY += moment.sumYY; aggregate.sumXY += moment.sumXY;
            aggregate.minX = Math.Min(aggregate.minX, moment.minX); aggregate.maxX = Math.Max(aggregate.maxX, moment.maxX);
            aggregate.minY = Math.Min(aggregate.minY, moment.minY); aggregate.maxY = Math.Max(aggregate.maxY, moment.maxY);
            aggregate.regionCount++;
        }

        aggregate.valid = aggregate.pixelCount > 0 && aggregate.maxX >= aggregate.minX && aggregate.maxY >= aggregate.minY;
        return aggregate;
    }
    /// <summary>
    /// Computes exact label geometry for one fragment at a time. It holds the resolved settings,
    /// the cancellation token, an optional lake expander and optional timing hooks. Mask and pixel
    /// buffers are kept in fields and reused across calls, so masks from one call are overwritten
    /// by the next and one builder must not be used concurrently.
    /// </summary>
    private sealed class CountryTextGeometryBuilder
    {
        public CountryTextGeometrySettings Settings;
        public CancellationToken Token;
        /// <summary>
        /// Called with the mask, local pixel list, minX, minY, box width, box height, map width and
        /// lake keys. It adds lake cells to both the mask and the list in place.
        /// </summary>
        public Action<BitArray, List<int>, int, int, int, int, int, HashSet<uint>> ExpandLakes;
        /// <summary>
        /// Optional clock. When it is null, BeginCountryTextTiming returns -1 and every matching
        /// EndTiming call is skipped.
        /// </summary>
        public Func<long> BeginTiming;
        public Action<string, long> EndTiming;
        /// <summary>
        /// Reused bit mask. It is reallocated only when the box area changes, otherwise only the
        /// bits set last time are cleared.
        /// </summary>
        private BitArray countryTextReusableComponentMask;
        /// <summary>
        /// Local indices set in the reusable mask. The next TryBuildComponentMask call uses it to
        /// clear exactly those bits, and erosion compacts it to match the mask.
        /// </summary>
        private List<int> countryTextReusableComponentMaskPixels;
        /// <summary>
        /// Scratch list of pixels removed in one erosion pass.
        /// </summary>
        private List<int> countryTextMaskErosionBuffer;
        /// <summary>
        /// Downsampled mask for the coarse anchor search. It is reused the same way as the full
        /// mask.
        /// </summary>
        private BitArray countryTextReusableCoarseMask;
        /// <summary>
        /// Cells set in the coarse mask, used to clear it cheaply on the next coarse search.
        /// </summary>
        private List<int> countryTextReusableCoarseMaskPixels;

        private MapControlSettings Control => Settings.Control;
        private long BeginCountryTextTiming()
        {
            return BeginTiming == null ? -1L : BeginTiming();
        }
        private void EndCountryTextTiming(string name, long started)
        {
            if (started >= 0L)
                EndTiming?.Invoke(name, started);
        }
        /// <summary>
        /// Settings accessors clamp control values into usable ranges, so zero or negative
        /// configuration cannot stall binary searches or produce empty grids.
        /// </summary>
        private int CountryTextFitIterationsSetting => Mathf.Max(1, Control.countryTextFitIterations);
        private int CountryTextScaleXFitIterationsSetting => Mathf.Max(1, Control.countryTextScaleXFitIterations);
        private int CountryTextMaskSampleGridSetting => Mathf.Max(2, Control.countryTextMaskSampleGrid);
        /// <summary>
        /// The maximum is never below the base grid, even if configured lower.
        /// </summary>
        private int CountryTextMaskSampleGridMaxSetting => Mathf.Max(CountryTextMaskSampleGridSetting, Control.countryTextMaskSampleGridMax);
        private int CountryTextPlacementSampleGridSetting => Mathf.Max(2, Control.countryTextPlacementSampleGrid);
        private int CountryTextPlacementSampleGridMaxSetting => Mathf.Max(CountryTextPlacementSampleGridSetting, Control.countryTextPlacementSampleGridMax);
        /// <summary>
        /// Clamped to [0,1] so a required-inside count can always be met by a fully inside
        /// rectangle.
        /// </summary>
        private float CountryTextPlacementInsideRatioSetting => Mathf.Clamp01(Control.countryTextPlacementInsideRatio);
        private int CountryTextAnchorSearchRadiusSetting => Mathf.Max(1, Control.countryTextAnchorSearchRadius);
        private int CountryTextAnchorCoarseMinPixelsSetting => Mathf.Max(1, Control.countryTextAnchorCoarseMinPixels);
        private int CountryTextAnchorCoarseStepSetting => Mathf.Max(1, Control.countryTextAnchorCoarseStep);
        private int CountryTextWaterNeighborPaddingSetting => Mathf.Max(1, Control.countryTextWaterNeighborPadding);
        /// <summary>
        /// A negative margin is treated as no erosion.
        /// </summary>
        private int CountryTextBorderSafetyMarginSetting => Mathf.Max(0, Control.countryTextBorderSafetyMargin);
        private int CountryTextBattleBorderSafetyMarginSetting => Mathf.Max(0, Control.countryTextBattleBorderSafetyMargin);
        private float CountryTextMinRectAxisSetting => Mathf.Max(0f, Control.countryTextMinRectAxis);
        private float CountryTextFitSkipRatioSetting => Mathf.Max(0f, Control.countryTextFitSkipRatio);
        private bool CountryTextIgnoreEnclosedLakesSetting => Control.countryTextIgnoreEnclosedLakes;

        /// <summary>
        /// Builds the bounding-box mask of one component in its unwrapped frame. Each global pixel
        /// maps to a local index (y-minY)*boxWidth + (x-minX), with seam wrapping. Duplicates and
        /// out-of-box pixels are skipped. Included lakes are added next, and the result is eroded
        /// by the border margin. The returned mask and list are builder-owned buffers. An empty
        /// pixel list or degenerate box returns false.
        /// </summary>
        public bool TryBuildComponentMask(
            List<int> componentPixels,
            int minX,
            int minY,
            int maxX,
            int maxY,
            int mapWidth,
            HashSet<uint> lakeKeys,
            out BitArray mask,
            out List<int> allPixels,
            out int boxWidth,
            out int boxHeight,
            int borderSafetyMarginOverride = int.MinValue)
        {
            mask = null;
            allPixels = null;
            boxWidth = maxX - minX + 1;
            boxHeight = maxY - minY + 1;
            if (componentPixels == null || componentPixels.Count == 0)
                return false;

            if (boxWidth <= 0 || boxHeight <= 0)
                return false;

            var maskLength = boxWidth * boxHeight;
            if (maskLength <= 0)
                return false;

            var allocatedFreshMask = false;
            // A mask of a different area cannot be reused, because its indexing differs.
            if (countryTextReusableComponentMask == null || countryTextReusableComponentMask.Length != maskLength)
            {
                countryTextReusableComponentMask = new BitArray(maskLength);
                allocatedFreshMask = true;
            }

            // First use of the pixel list. A mask created earlier by another path may hold stale
            // bits, so it is fully cleared unless it was just allocated.
            if (countryTextReusableComponentMaskPixels == null)
            {
                countryTextReusableComponentMaskPixels = new List<int>(Mathf.Max(1024, componentPixels.Count));
                if (!allocatedFreshMask)
                    countryTextReusableComponentMask.SetAll(false);
            }
            else
            {
                if (!allocatedFreshMask)
                {
                    // Clears only the bits the previous call set, which costs the previous pixel
                    // count instead of the full box area.
                    for (var i = 0; i < countryTextReusableComponentMaskPixels.Count; i++)
                    {
                        var previousPixel = countryTextReusableComponentMaskPixels[i];
                        if ((uint)previousPixel < (uint)countryTextReusableComponentMask.Length)
                            countryTextReusableComponentMask[previousPixel] = false;
                    }
                }

                countryTextReusableComponentMaskPixels.Clear();
            }

            if (countryTextReusableComponentMaskPixels.Capacity < componentPixels.Count)
                countryTextReusableComponentMaskPixels.Capacity = componentPixels.Count;

            mask = countryTextReusableComponentMask;
            allPixels = countryTextReusableComponentMaskPixels;
            var localPixelsTimed = BeginCountryTextTiming();
            for (var i = 0; i < componentPixels.Count; i++)
            {
                var globalIndex = componentPixels[i];
                var x = globalIndex % mapWidth;
                var resolvedX = ResolveCountryTextComponentX(x, minX, mapWidth);
                var y = globalIndex / mapWidth;
                var localX = resolvedX - minX;
                var localY = y - minY;
                var localIndex = localY * boxWidth + localX;
                // The unsigned compare rejects both negative and too-large indices in one test.
                // Checking the mask bit keeps allPixels free of duplicates.
                if ((uint)localIndex < (uint)maskLength && !mask[localIndex])
                {
                    mask[localIndex] = true;
                    allPixels.Add(localIndex);
                }
            }

            EndCountryTextTiming("BuildComponentMaskLocalPixels", localPixelsTimed);
            // Lake expansion runs before erosion, so the margin is measured from the combined
            // land-plus-lake outline and inner lake shores do not erode the label area.
            if (lakeKeys != null && lakeKeys.Count > 0)
            {
                var t = BeginCountryTextTiming();
                ExpandLakes?.Invoke(
                    mask,
                    allPixels,
                    minX,
                    minY,
                    boxWidth,
                    boxHeight,
                    mapWidth,
                    lakeKeys);
                EndCountryTextTiming("ExpandMaskWithLakes", t);
            }

            // int.MinValue means no override: the configured margin is used, scaled by resolution.
            // A margin of 8 on a 4096-wide map becomes round(8*0.5) = 4 passes.
            var borderSafetyMargin = borderSafetyMarginOverride == int.MinValue
                ? Mathf.Max(0, Mathf.RoundToInt(CountryTextBorderSafetyMarginSetting * ResolveCountryTextLayoutResolutionScale()))
                : Mathf.Max(0, borderSafetyMarginOverride);
            if (borderSafetyMargin > 0 && allPixels.Count > 0)
            {
                var borderErodeTimedStarted = BeginCountryTextTiming();
                ApplyCountryTextBorderSafetyMargin(mask, allPixels, boxWidth, boxHeight, borderSafetyMargin);
                EndCountryTextTiming("ApplyCountryTextBorderSafetyMargin", borderErodeTimedStarted);
            }

            return true;
        }
        /// <summary>
        /// Shrinks the mask by one 4-connected pixel layer per pass, for margin passes. In each
        /// pass, every mask pixel on the box edge or next to an empty neighbor is removed at once.
        /// allPixels is compacted after each pass so it stays equal to the set bits. Boxes 2 or
        /// fewer pixels wide or high are left untouched, and the loop stops early when nothing is
        /// removed or nothing remains.
        /// </summary>
        public void ApplyCountryTextBorderSafetyMargin(
            BitArray mask,
            List<int> allPixels,
            int boxWidth,
            int boxHeight,
            int margin)
        {
            if (mask == null || allPixels == null || allPixels.Count == 0)
                return;
            if (boxWidth <= 2 || boxHeight <= 2)
                return;

            var maskLength = boxWidth * boxHeight;
            if (maskLength <= 0 || mask.Length < maskLength)
                return;

            var iterations = Mathf.Max(0, margin);
            if (iterations <= 0)
                return;

            var erodeBuffer = countryTextMaskErosionBuffer;
            if (erodeBuffer == null)
                erodeBuffer = countryTextMaskErosionBuffer = new List<int>(Mathf.Max(256, allPixels.Count));

            if (erodeBuffer.Capacity < allPixels.Count)
                erodeBuffer.Capacity = allPixels.Count;

            for (var pass = 0; pass < iterations; pass++)
            {
                Token.ThrowIfCancellationRequested();
                erodeBuffer.Clear();
                var sourcePixels = 0;
                for (var i = 0; i < allPixels.Count; i++)
                {
                    var local = allPixels[i];
                    if ((uint)local >= (uint)maskLength || !mask[local])
                        continue;

                    sourcePixels++;
                    var x = local % boxWidth;
                    var y = local / boxWidth;
                    // Box-edge pixels always erode. This also guarantees the neighbor reads below
                    // stay inside the box.
                    var onBoundary = x == 0 || y == 0 || x == boxWidth - 1 || y == boxHeight - 1;
                    if (!onBoundary &&
                        (!mask[local - 1] || !mask[local + 1] ||
                         !mask[local - boxWidth] || !mask[local + boxWidth]))
                    {
                        onBoundary = true;
                    }

                    if (onBoundary)
                        erodeBuffer.Add(local);
                }

                if (sourcePixels <= 0 || erodeBuffer.Count <= 0)
                    break;

                // Removal is delayed until the whole pass is scanned, so pixels exposed by this
                // pass are not removed in the same pass and each pass peels exactly one layer.
                for (var i = 0; i < erodeBuffer.Count; i++)
                {
                    var local = erodeBuffer[i];
                    if ((uint)local < (uint)maskLength)
                        mask[local] = false;
                }

                // Compaction in place, keeping order, so later scans and the next build's clearing
                // see only live pixels.
                var write = 0;
                for (var i = 0; i < allPixels.Count; i++)
                {
                    var local = allPixels[i];
                    if ((uint)local >= (uint)maskLength || !mask[local])
                        continue;

                    allPixels[write++] = local;
                }

                if (write < allPixels.Count)
                    allPixels.RemoveRange(write, allPixels.Count - write);

                if (allPixels.Count <= 0)
                    break;
            }
        }
        /// <summary>
        /// Finds the point deepest inside the mask, in map coordinates, with ties broken toward the
        /// given center. When the box area reaches the coarse threshold, a coarse anchor is found
        /// on a downsampled mask, then refined in a window of radius*step pixels around it. If
        /// either step fails, the search runs over the whole box. Override arguments of 0 or less
        /// fall back to settings.
        /// </summary>
        public bool TryComputeComponentAnchorWithMask(
            BitArray mask,
            List<int> allPixels,
            int boxWidth,
            int boxHeight,
            int minX,
            int minY,
            float centerX,
            float centerY,
            out Vector2 anchor,
            int coarseMinPixelsOverride = -1,
            int coarseStepOverride = -1,
            int anchorSearchRadiusOverride = -1)
        {
            anchor = default;
            if (mask == null || allPixels == null || allPixels.Count == 0)
                return false;
            if (boxWidth <= 0 || boxHeight <= 0)
                return false;

            var maskLength = boxWidth * boxHeight;
            if (maskLength <= 0 || mask.Length < maskLength)
                return false;

            var coarseMinPixels = coarseMinPixelsOverride > 0 ? coarseMinPixelsOverride : CountryTextAnchorCoarseMinPixelsSetting;
            var coarseStep = coarseStepOverride > 0 ? coarseStepOverride : CountryTextAnchorCoarseStepSetting;
            var anchorSearchRadius = anchorSearchRadiusOverride > 0 ? anchorSearchRadiusOverride : CountryTextAnchorSearchRadiusSetting;
            // The threshold compares box area, not pixel count. With a default of 45000, a 300x150
            // box uses the coarse search even if it is sparse.
            if (maskLength >= coarseMinPixels
                && TryComputeComponentAnchorCoarse(mask, allPixels, boxWidth, boxHeight, minX, minY, centerX, centerY, coarseStep, out var localX, out var localY))
            {
                // Window half-size in fine pixels. Radius 8 with step 4 gives 32, so the
                // refinement works on at most a 65x65 window.
                var windowMargin = anchorSearchRadius * coarseStep;
                var windowMinX = Math.Max(0, localX - windowMargin);
                var windowMinY = Math.Max(0, localY - windowMargin);
                var windowMaxX = Math.Min(boxWidth - 1, localX + windowMargin);
                var windowMaxY = Math.Min(boxHeight - 1, localY + windowMargin);
                if (TryComputeComponentAnchorWithMaskWindow(
                    mask,
                    allPixels,
                    boxWidth,
                    boxHeight,
                    minX,
                    minY,
                    centerX,
                    centerY,
                    windowMinX,
                    windowMinY,
                    windowMaxX,
                    windowMaxY,
                    out anchor))
                {
                    return true;
                }
            }

            return TryComputeComponentAnchorWithMaskWindow(
                mask,
                allPixels,
                boxWidth,
                boxHeight,
                minX,
                minY,
                centerX,
                centerY,
                0,
                0,
                boxWidth - 1,
                boxHeight - 1,
                out anchor);
        }
        /// <summary>
        /// Downsamples the mask by step: a coarse cell is set if any fine pixel in it is set. It
        /// then runs the window search over the whole coarse mask, with the center expressed in
        /// coarse units, and maps the coarse anchor back to the middle of its fine cell, clamped
        /// into the box. A step of 1 or less returns false.
        /// </summary>
        public bool TryComputeComponentAnchorCoarse(
            BitArray mask,
            List<int> allPixels,
            int boxWidth,
            int boxHeight,
            int minX,
            int minY,
            float centerX,
            float centerY,
            int step,
            out int localX,
            out int localY)
        {
            localX = 0;
            localY = 0;
            if (step <= 1)
                return false;

            if (mask == null || allPixels == null || allPixels.Count == 0)
                return false;

            // Ceiling division, so partial cells at the right and bottom edges still exist.
            var coarseWidth = (boxWidth + step - 1) / step;
            var coarseHeight = (boxHeight + step - 1) / step;
            var coarseArea = coarseWidth * coarseHeight;
            if (coarseArea <= 0)
                return false;

            var allocatedFreshCoarseMask = false;
            if (countryTextReusableCoarseMask == null || countryTextReusableCoarseMask.Length != coarseArea)
            {
                countryTextReusableCoarseMask = new BitArray(coarseArea);
                allocatedFreshCoarseMask = true;
            }

            // The coarse list can never hold more cells than the coarse area or the fine pixel
            // count.
            var coarsePixelCapacity = Mathf.Min(allPixels.Count, coarseArea);
            if (countryTextReusableCoarseMaskPixels == null)
            {
                countryTextReusableCoarseMaskPixels = new List<int>(Mathf.Max(256, coarsePixelCapacity));
                if (!allocatedFreshCoarseMask)
                    countryTextReusableCoarseMask.SetAll(false);
            }
            else
            {
                if (!allocatedFreshCoarseMask)
                {
                    for (var i = 0; i < countryTextReusableCoarseMaskPixels.Count; i++)
                    {
                        var previousPixel = countryTextReusableCoarseMaskPixels[i];
                        if ((uint)previousPixel < (uint)countryTextReusableCoarseMask.Length)
                            countryTextReusableCoarseMask[previousPixel] = false;
                    }
                }

                countryTextReusableCoarseMaskPixels.Clear();
            }

            if (countryTextReusableCoarseMaskPixels.Capacity < coarsePixelCapacity)
                countryTextReusableCoarseMaskPixels.Capacity = coarsePixelCapacity;

            var coarseMask = countryTextReusableCoarseMask;
            var coarsePixels = countryTextReusableCoarseMaskPixels;
            for (var i = 0; i < allPixels.Count; i++)
            {
                var local = allPixels[i];
                var originalLocalX = local % boxWidth;
                var originalLocalY = local / boxWidth;
                var coarseX = originalLocalX / step;
                var coarseY = originalLocalY / step;
                var coarseLocal = coarseY * coarseWidth + coarseX;
                if (!coarseMask[coarseLocal])
                {
                    coarseMask[coarseLocal] = true;
                    coarsePixels.Add(coarseLocal);
                }
            }

            if (coarsePixels.Count == 0)
                return false;

            // The center is moved into coarse local coordinates. minX and minY are then passed as
            // 0, so distances are measured in coarse units.
            var centerCoarseX = (centerX - minX) / step;
            var centerCoarseY = (centerY - minY) / step;
            if (!TryComputeComponentAnchorWithMaskWindow(
                coarseMask,
                coarsePixels,
                coarseWidth,
                coarseHeight,
                0,
                0,
                centerCoarseX,
                centerCoarseY,
                0,
                0,
                coarseWidth - 1,
                coarseHeight - 1,
                out var coarseAnchor))
            {
                return false;
            }

            // Example: coarse anchor (10.3, 4.6) with step 4 rounds to cell (10,5), whose middle
            // is local (42, 22).
            var approxX = Mathf.RoundToInt(coarseAnchor.x);
            var approxY = Mathf.RoundToInt(coarseAnchor.y);

            localX = approxX * step + step / 2;
            localY = approxY * step + step / 2;
            if (localX < 0)
                localX = 0;
            if (localY < 0)
                localY = 0;
            if (localX >= boxWidth)
                localX = boxWidth - 1;
            if (localY >= boxHeight)
                localY = boxHeight - 1;

            return true;
        }
        /// <summary>
        /// Multi-source breadth-first search from boundary pixels inside the window. A pixel is a
        /// seed if it lies on the box edge or has a 4-neighbor outside the mask. Depth then
        /// approximates 4-connected distance to the nearest boundary. The deepest reached pixel
        /// wins, and among equals the one nearer the center, with the first visited kept on exact
        /// ties. The winner is then smoothed over its 3x3 mask neighbors. Window edges are not
        /// seeds, and pixels unreachable from a seed stay unvisited.
        /// </summary>
        public static bool TryComputeComponentAnchorWithMaskWindow(
            BitArray mask,
            List<int> allPixels,
            int boxWidth,
            int boxHeight,
            int minX,
            int minY,
            float centerX,
            float centerY,
            int winMinX,
            int winMinY,
            int winMaxX,
            int winMaxY,
            out Vector2 anchor)
        {
            anchor = default;
            if (mask == null || allPixels == null || allPixels.Count == 0)
                return false;

            if (boxWidth <= 0 || boxHeight <= 0)
                return false;

            if (winMinX < 0 || winMinY < 0
                || winMaxX < winMinX || winMaxY < winMinY)
            {
                return false;
            }

            var winWidth = winMaxX - winMinX + 1;
            var winHeight = winMaxY - winMinY + 1;
            var winSize = winWidth * winHeight;
            if (winSize <= 0)
                return false;

            var pool = ArrayPool<int>.Shared;
            const int bfsUnvisited = -1;
            // Pooled arrays may be longer than requested. Only the first winSize entries are
            // initialized and used.
            var depthMap = pool.Rent(winSize);
            var bfsQueue = pool.Rent(winSize);
            var bfsHead = 0;
            var bfsTail = 0;
            try
            {
                Array.Fill(depthMap, bfsUnvisited, 0, winSize);

                for (var i = 0; i < allPixels.Count; i++)
                {
                    var local = allPixels[i];
                    var localX = local % boxWidth;
                    var localY = local / boxWidth;
                    if (localX < winMinX || localX > winMaxX || localY < winMinY || localY > winMaxY)
                        continue;

                    // The box-edge test comes first, so the four neighbor reads that follow stay
                    // inside the mask.
                    var onBoundary = localX == 0 || localY == 0 || localX == boxWidth - 1 || localY == boxHeight - 1;
                    if (!onBoundary &&
                        (!mask[local - 1] || !mask[local + 1] ||
                         !mask[local - boxWidth] || !mask[local + boxWidth]))
                    {
                        onBoundary = true;
                    }

                    if (!onBoundary)
                        continue;

                    var wi = (localY - winMinY) * winWidth + (localX - winMinX);
                    if ((uint)wi >= (uint)winSize)
                        continue;

                    // Each pixel is enqueued at most once, which bounds the queue by winSize.
                    if (depthMap[wi] != bfsUnvisited)
                        continue;

                    depthMap[wi] = 0;
                    bfsQueue[bfsTail++] = wi;
                }

                if (bfsTail == 0)
                    return false;

                var found = false;
                var bestLocal = 0;
                var bestDepth = 0;
                float bestDist2 = 0;
                while (bfsHead < bfsTail)
                {
                    var wi = bfsQueue[bfsHead++];
                    var depth = depthMap[wi];
                    var lx = wi % winWidth;
                    var ly = wi / winWidth;
                    var aX = lx + winMinX;
                    var aY = ly + winMinY;
                    var dx = (minX + aX) - centerX;
                    var dy = (minY + aY) - centerY;
                    var dist2 = dx * dx + dy * dy;
                    // Breadth-first order yields non-decreasing depth, so a later pixel replaces
                    // the best only when it is deeper or equally deep and strictly closer to the
                    // center.
                    if (!found
                        || depth > bestDepth
                        || (depth == bestDepth && dist2 < bestDist2))
                    {
                        found = true;
                        bestLocal = wi;
                        bestDepth = depth;
                        bestDist2 = dist2;
                    }

                    if (aX > winMinX)
                    {
                        // li indexes the full box mask to test the neighbor. li2 indexes the
                        // window arrays. The search never leaves the window.
                        var li = aY * boxWidth + (aX - 1);
                        var li2 = wi - 1;
                        if (mask[li] && depthMap[li2] == bfsUnvisited)
                        {
                            depthMap[li2] = depth + 1;
                            bfsQueue[bfsTail++] = li2;
                        }
                    }

                    if (aX < winMaxX)
                    {
                        var li = aY * boxWidth + (aX + 1);
                        var li2 = wi + 1;
                        if (mask[li] && depthMap[li2] == bfsUnvisited)
                        {
                            depthMap[li2] = depth + 1;
                            bfsQueue[bfsTail++] = li2;
                        }
                    }

                    if (aY > winMinY)
                    {
                        var li = (aY - 1) * boxWidth + aX;
                        var li2 = wi - winWidth;
                        if (mask[li] && depthMap[li2] == bfsUnvisited)
                        {
                            depthMap[li2] = depth + 1;
                            bfsQueue[bfsTail++] = li2;
                        }
                    }

                    if (aY < winMaxY)
                    {
                        var li = (aY + 1) * boxWidth + aX;
                        var li2 = wi + winWidth;
                        if (mask[li] && depthMap[li2] == bfsUnvisited)
                        {
                            depthMap[li2] = depth + 1;
                            bfsQueue[bfsTail++] = li2;
                        }
                    }
                }

                if (!found)
                    return false;

                // Smooths the seed with its filled 3x3 neighbors, with the seed weighted 2. If all
                // nine are filled, the weights total 10 and the symmetric average lands on the
                // seed itself.
                var seedX = winMinX + bestLocal % winWidth;
                var seedY = winMinY + bestLocal / winWidth;
                var sumX = 0f;
                var sumY = 0f;
                var sumW = 0f;
                for (var dyNeighbor = -1; dyNeighbor <= 1; dyNeighbor++)
                {
                    var ny = seedY + dyNeighbor;
                    if (ny < 0 || ny >= boxHeight) continue;
                    for (var dxNeighbor = -1; dxNeighbor <= 1; dxNeighbor++)
                    {
                        var nx = seedX + dxNeighbor;
                        if (nx < 0 || nx >= boxWidth) continue;
                        var local = ny * boxWidth + nx;
                        if ((uint)local >= (uint)mask.Length || !mask[local])
                            continue;

                        var w = dxNeighbor == 0 && dyNeighbor == 0 ? 2f : 1f;
                        sumX += (minX + nx) * w;
                        sumY += (minY + ny) * w;
                        sumW += w;
                    }
                }

                // The seed is always a mask pixel, so sumW is at least 2. The fallback is only a
                // guard.
                if (sumW > 0f)
                    anchor = new Vector2(sumX / sumW, sumY / sumW);
                else
                    anchor = new Vector2(minX + seedX, minY + seedY);

                return true;
            }
            finally
            {
                pool.Return(depthMap);
                pool.Return(bfsQueue);
            }
        }
        /// <summary>
        /// Fits a rectangle centered on center and rotated by angle. The center must pass the
        /// bilinear inside test. The method marches outward along the axis and its normal in both
        /// directions and takes the shorter side of each pair as the half extent. It then
        /// binary-searches a scale in (0,1) whose scaled rectangle passes the sampled inside-ratio
        /// test. Example: extents 40 and 10 with best scale 0.75 give 60x15. The result must still
        /// meet the minimum axis.
        /// </summary>
        public bool TryComputePlacementRectWithMask(
            BitArray mask,
            int boxWidth,
            int boxHeight,
            int minX,
            int minY,
            int maxX,
            int maxY,
            Vector2 center,
            float angle,
            out float rectWidth,
            out float rectHeight,
            float minAxis = -1f,
            int fitIterationsOverride = -1,
            int placementGridBaseOverride = -1,
            int placementGridMaxOverride = -1,
            float placementInsideRatioOverride = float.NaN)
        {
            rectWidth = 0f;
            rectHeight = 0f;
            if (mask == null)
                return false;

            var maskLength = boxWidth * boxHeight;
            if (boxWidth <= 0 || boxHeight <= 0 || maskLength <= 0 || mask.Length < maskLength)
                return false;

            var t = BeginCountryTextTiming();
            var anchorInside = IsPlacementPointInside(center.x, center.y, mask, minX, minY, maxX, maxY, boxWidth);
            EndCountryTextTiming("IsPlacementPointInside", t);
            if (!anchorInside)
                return false;

            var rad = angle * Mathf.Deg2Rad;
            var sin = Mathf.Sin(rad);
            var cos = Mathf.Cos(rad);
            var axisX = new Vector2(cos, sin);
            var axisY = new Vector2(-sin, cos);

            t = BeginCountryTextTiming();
            var extentX = FindPlacementExtent(center, axisX, mask, minX, minY, maxX, maxY, boxWidth);
            EndCountryTextTiming("FindPlacementExtent", t);
            t = BeginCountryTextTiming();
            extentX = Mathf.Min(extentX, FindPlacementExtent(center, -axisX, mask, minX, minY, maxX, maxY, boxWidth));
            EndCountryTextTiming("FindPlacementExtent", t);
            t = BeginCountryTextTiming();
            var extentY = FindPlacementExtent(center, axisY, mask, minX, minY, maxX, maxY, boxWidth);
            EndCountryTextTiming("FindPlacementExtent", t);
            t = BeginCountryTextTiming();
            extentY = Mathf.Min(extentY, FindPlacementExtent(center, -axisY, mask, minX, minY, maxX, maxY, boxWidth));
            EndCountryTextTiming("FindPlacementExtent", t);
            var maxHalfWidth = extentX;
            var maxHalfHeight = extentY;
            if (maxHalfWidth <= 0f || maxHalfHeight <= 0f)
                return false;

            var scaleHigh = 1f;
            var scaleLow = 0f;
            var bestScale = 0f;
            var fitIterations = fitIterationsOverride > 0 ? fitIterationsOverride : CountryTextFitIterationsSetting;
            var gridBase = placementGridBaseOverride > 0 ? placementGridBaseOverride : CountryTextPlacementSampleGridSetting;
            var gridMax = placementGridMaxOverride > 0 ? placementGridMaxOverride : CountryTextPlacementSampleGridMaxSetting;
            var insideRatio = float.IsNaN(placementInsideRatioOverride) ? CountryTextPlacementInsideRatioSetting : Mathf.Clamp01(placementInsideRatioOverride);
            var iterations = Mathf.Max(1, fitIterations);
            // Bisection starts at 0.5. After n iterations the scale is known to 1/2^n, and
            // bestScale keeps the largest passing value seen.
            for (var i = 0; i < iterations; i++)
            {
                var scale = (scaleLow + scaleHigh) * 0.5f;
                var halfWidth = maxHalfWidth * scale;
                var halfHeight = maxHalfHeight * scale;
                t = BeginCountryTextTiming();
                var fits = IsPlacementRectInsideMask(
                    center,
                    halfWidth,
                    halfHeight,
                    axisX,
                    axisY,
                    mask,
                    minX,
                    minY,
                    maxX,
                    maxY,
                    boxWidth,
                    gridBase,
                    gridMax,
                    insideRatio);
                EndCountryTextTiming("IsPlacementRectInsideMask", t);
                if (fits)
                {
                    bestScale = scale;
                    scaleLow = scale;
                }
                else
                {
                    scaleHigh = scale;
                }
            }

            if (bestScale <= 0f)
                return false;

            // The sizes are written even when the minimum-axis check then fails.
            // RecoverCountryTextInternalRects relies on these sizes to restore undersized
            // rectangles.
            rectWidth = maxHalfWidth * 2f * bestScale;
            rectHeight = maxHalfHeight * 2f * bestScale;
            return IsCountryTextMinRectAxisSatisfied(rectWidth, rectHeight, minAxis);
        }
        /// <summary>
        /// Minimum rectangle side scaled with map resolution. 7 at reference width becomes 3.5 on a
        /// 4096-wide map.
        /// </summary>
        public float ResolveCountryTextMinRectAxisThreshold()
        {
            return Mathf.Max(0f, CountryTextMinRectAxisSetting * ResolveCountryTextLayoutResolutionScale());
        }
        /// <summary>
        /// Map width divided by the reference width, clamped to [0.125, 4]. A 16384-wide map gives
        /// 2, and a map at most 1024 wide gives 0.125.
        /// </summary>
        public float ResolveCountryTextLayoutResolutionScale()
        {
            if (Settings.Width <= 0)
                return 1f;
            return Mathf.Clamp(Settings.Width / CountryTextLayoutReferenceMapWidth, 0.125f, 4f);
        }
        /// <summary>
        /// Area thresholds scale with the square of the resolution scale. 300000 at scale 0.5
        /// becomes 75000. The result is never below 1 for a positive reference.
        /// </summary>
        public int ResolveCountryTextPixelAreaThreshold(int referencePixels)
        {
            if (referencePixels <= 0)
                return 0;
            var scale = ResolveCountryTextLayoutResolutionScale();
            return Mathf.Max(1, Mathf.RoundToInt(referencePixels * scale * scale));
        }
        /// <summary>
        /// A negative minAxis selects the resolution-scaled setting. Both sides must reach the
        /// threshold.
        /// </summary>
        public bool IsCountryTextMinRectAxisSatisfied(float rectWidth, float rectHeight, float minAxis = -1f)
        {
            var resolvedMinAxis = minAxis >= 0f ? minAxis : ResolveCountryTextMinRectAxisThreshold();
            var minRectAxis = Mathf.Max(0f, resolvedMinAxis);
            return rectWidth >= minRectAxis && rectHeight >= minRectAxis;
        }
        /// <summary>
        /// Walks unit steps from center along direction and returns the last whole distance still
        /// inside the mask. It returns 0 when the first step is already outside, and at most the
        /// larger box side.
        /// </summary>
        public static float FindPlacementExtent(
            Vector2 center,
            Vector2 direction,
            BitArray mask,
            int minX,
            int minY,
            int maxX,
            int maxY,
            int boxWidth)
        {
            if (mask == null)
                return 0f;

            var maxDistance = Mathf.Max(maxX - minX + 1, maxY - minY + 1);
            var result = 0f;
            for (var distance = 1; distance <= maxDistance; distance++)
            {
                var sampleX = center.x + direction.x * distance;
                var sampleY = center.y + direction.y * distance;
                if (!IsPlacementPointInside(
                        sampleX,
                        sampleY,
                        mask,
                        minX,
                        minY,
                        maxX,
                        maxY,
                        boxWidth))
                {
                    break;
                }

                result = distance;
            }

            return result;
        }
        /// <summary>
        /// Reads one mask cell addressed in unwrapped map coordinates. Cells outside the bounds
        /// read as empty.
        /// </summary>
        public static bool IsMaskCellFilled(
            int ix,
            int iy,
            BitArray mask,
            int minX,
            int minY,
            int maxX,
            int maxY,
            int boxWidth)
        {
            if (mask == null)
                return false;
            if (ix < minX || ix > maxX || iy < minY || iy > maxY)
                return false;

            var idx = (iy - minY) * boxWidth + (ix - minX);
            return (uint)idx < (uint)mask.Length && mask[idx];
        }
        /// <summary>
        /// Bilinear inside test. The four cells around the point are weighted by the fractional
        /// offsets, and the point counts as inside when the filled weight is at least 0.5. At
        /// (10.5, 20) with (10,20) filled and (11,20) empty, the weight is 0.5, so it is inside. At
        /// maxX or maxY the far cells collapse onto the near ones.
        /// </summary>
        public static bool IsPlacementPointInside(float x, float y, BitArray mask, int minX, int minY, int maxX, int maxY, int boxWidth)
        {
            if (mask == null)
                return false;
            if (x < minX || x > maxX || y < minY || y > maxY)
                return false;

            var sampleX = Mathf.Clamp(x, minX, maxX);
            var sampleY = Mathf.Clamp(y, minY, maxY);
            var x0 = Mathf.FloorToInt(sampleX);
            var y0 = Mathf.FloorToInt(sampleY);
            var x1 = Mathf.Min(x0 + 1, maxX);
            var y1 = Mathf.Min(y0 + 1, maxY);
            var tx = sampleX - x0;
            var ty = sampleY - y0;
            if (x0 == x1 && y0 == y1)
                return IsMaskCellFilled(x0, y0, mask, minX, minY, maxX, maxY, boxWidth);

            var mix = 0f;
            var wx0 = (1f - tx) * (1f - ty);
            var wx1 = tx * (1f - ty);
            var wx2 = (1f - tx) * ty;
            var wx3 = tx * ty;
            if (IsMaskCellFilled(x0, y0, mask, minX, minY, maxX, maxY, boxWidth))
                mix += wx0;
            if (IsMaskCellFilled(x1, y0, mask, minX, minY, maxX, maxY, boxWidth))
                mix += wx1;
            if (IsMaskCellFilled(x0, y1, mask, minX, minY, maxX, maxY, boxWidth))
                mix += wx2;
            if (IsMaskCellFilled(x1, y1, mask, minX, minY, maxX, maxY, boxWidth))
                mix += wx3;

            // The 0.5 threshold on the blended weight lets samples halfway between a filled and an
            // empty cell count as inside, which makes fits less sensitive to sub-pixel position.
            return mix >= 0.5f;
        }
        /// <summary>
        /// Samples a baseGrid x baseGrid lattice covering the rotated rectangle edge to edge and
        /// needs ceil(total*ratio) samples inside, clamped to [1, total]. The test stops early once
        /// the misses so far make the target unreachable. With grid 10 and ratio 0.96, 96 of 100
        /// samples are required, so the fifth miss returns false.
        /// </summary>
        public bool IsPlacementRectInsideMask(Vector2 center, float halfWidth, float halfHeight, Vector2 axisX, Vector2 axisY,
                                             BitArray mask, int minX, int minY, int maxX, int maxY, int boxWidth,
                                             int placementGridBaseOverride = -1, int placementGridMaxOverride = -1, float placementInsideRatioOverride = float.NaN)
        {
            if (halfWidth <= 0f || halfHeight <= 0f || mask == null)
                return false;

            var gridBase = placementGridBaseOverride > 0 ? placementGridBaseOverride : CountryTextPlacementSampleGridSetting;
            var gridMax = placementGridMaxOverride > 0 ? placementGridMaxOverride : CountryTextPlacementSampleGridMaxSetting;
            var insideRatioTarget = float.IsNaN(placementInsideRatioOverride) ? CountryTextPlacementInsideRatioSetting : Mathf.Clamp01(placementInsideRatioOverride);
            var baseGrid = ResolveAdaptiveCountryTextGrid(gridBase, halfWidth * 2f, halfHeight * 2f, gridMax);
            // Parameter step so samples run from 0 to 1 inclusive, putting the outer rows and
            // columns exactly on the rectangle edges.
            var step = 1f / (baseGrid - 1);
            var totalSamples = baseGrid * baseGrid;
            var requiredInside = Mathf.Clamp(Mathf.CeilToInt(totalSamples * insideRatioTarget), 1, totalSamples);
            var inside = 0;
            var evaluated = 0;
            for (var yi = 0; yi < baseGrid; yi++)
            {
                var tv = yi * step;
                var localY = Mathf.Lerp(-halfHeight, halfHeight, tv);
                var pointOnLeft = center + axisY * localY - axisX * halfWidth;
                var pointOnRight = center + axisY * localY + axisX * halfWidth;
                for (var xi = 0; xi < baseGrid; xi++)
                {
                    var tu = xi * step;
                    var sample = Vector2.Lerp(pointOnLeft, pointOnRight, tu);
                    if (IsPlacementPointInside(sample.x, sample.y, mask, minX, minY, maxX, maxY, boxWidth))
                        inside++;

                    evaluated++;
                    // The early exit assumes every remaining sample could still be inside.
                    var remaining = totalSamples - evaluated;
                    if (inside + remaining < requiredInside)
                        return false;
                }
            }

            return inside >= requiredInside;
        }
        /// <summary>
        /// Decides which side of the label axis holds more of the shape. For sampled pixels it
        /// takes the signed distance along the rotated axis's normal from the anchor. The bias is
        /// Σsigned/Σ|signed|, in [-1, 1]. The result is +1 when bias+0.25 ≥ 0 and -1 otherwise. A
        /// bias of -0.2 gives +1 and -0.4 gives -1. Empty input or zero bias returns +1.
        /// </summary>
        public static float ComputeConcaveDirection(
            List<int> componentPixels,
            int width,
            float centerX,
            float centerY,
            float angle,
            out float bias,
            int minX = 0)
        {
            bias = 0f;
            if (componentPixels == null || componentPixels.Count == 0 || width <= 0)
                return 1f;

            var rad = angle * Mathf.Deg2Rad;
            var sin = Mathf.Sin(rad);
            var cos = Mathf.Cos(rad);
            var weighted = 0d;
            var absSum = 0d;
            var pixelCount = componentPixels.Count;
            var sampleStep = 1;
            // Stride is the ceiling of count/4096. 10000 pixels give a stride of 3 and about 3334
            // samples.
            if (pixelCount > CountryTextConcaveSampleMax)
                sampleStep = Mathf.Max(1, (pixelCount + CountryTextConcaveSampleMax - 1) / CountryTextConcaveSampleMax);

            for (var i = 0; i < pixelCount; i += sampleStep)
            {
                var globalIndex = componentPixels[i];
                var x = globalIndex % width;
                var resolvedX = ResolveCountryTextComponentX(x, minX, width);
                var y = globalIndex / width;
                var dx = resolvedX - centerX;
                var dy = y - centerY;
                var signed = (-dx * sin) + (dy * cos);
                var abs = Math.Abs(signed);
                weighted += signed;
                absSum += abs;
            }

            if (absSum > 0d)
                bias = (float)(weighted / absSum);

            if (Mathf.Approximately(bias, 0f))
                return 1f;

            return (bias + CountryTextConcaveUpBias) >= 0f ? 1f : -1f;
        }
        /// <summary>
        /// Magnitude of the concave factor. Elongation maps the aspect ratio as (ratio-1)/3 into
        /// [0,1], which sets a base of 0.04..0.1, and |bias|*1.2 sets a strength of 0.6..1. For
        /// 300x100 with bias 0.5, the elongation is 0.667, the base 0.08 and the strength 0.84,
        /// giving 0.0672.
        /// </summary>
        public static float ComputeConcaveFactor(float width, float height, float bias)
        {
            var minExtent = Mathf.Max(1f, Mathf.Min(width, height));
            var maxExtent = Mathf.Max(1f, Mathf.Max(width, height));
            var elongation = Mathf.Clamp01((maxExtent / minExtent - 1f) / 3f);
            var relative = Mathf.Lerp(0.04f, 0.1f, elongation);
            var b = Mathf.Clamp01(Mathf.Abs(bias) * 1.2f);
            var strength = Mathf.Lerp(0.6f, 1f, b);
            return relative * strength;
        }
        /// <summary>
        /// Applies to the countries family when neither rectangle was accepted. A rectangle whose
        /// sizes are positive is marked present, which restores fits that failed only the
        /// minimum-axis check.
        /// </summary>
        public void RecoverCountryTextInternalRects(BitArray mask,
            float centerWidth,
            float centerHeight,
            float deepWidth,
            float deepHeight,
            ref bool hasCenter,
            ref bool hasDeep)
        {
            if (mask == null || hasCenter || hasDeep || Settings.LayoutFamily != CountryTextLayoutFamilyCountries)
                return;

            hasCenter = centerWidth > 0f && centerHeight > 0f;
            hasDeep = deepWidth > 0f && deepHeight > 0f;
        }
        /// <summary>
        /// Builds a placeholder component for fragments too small for any label rectangle. Its
        /// anchor is the component pixel nearest the given center, with the seam resolved. It has
        /// 1x1 text size, the bounding size as rotated size, and callout mode. The method returns
        /// false for other families, empty input or no non-negative pixel.
        /// </summary>
        public bool TryBuildCountryTextCalloutComponent(
            List<int> pixels,
            int mapWidth,
            int pixelCount,
            int minX,
            int minY,
            int maxX,
            int maxY,
            Vector2 center,
            out CountryTextComponent component)
        {
            component = default;
            if (Settings.LayoutFamily != CountryTextLayoutFamilyCountries || pixels == null || pixels.Count == 0 || mapWidth <= 0 || pixelCount <= 0)
                return false;

            // The callout anchor is the component pixel nearest to the geometric centre.
            var anchor = center;
            var bestDist = float.PositiveInfinity;
            for (var i = 0; i < pixels.Count; i++)
            {
                var global = pixels[i];
                if (global < 0)
                    continue;
                var px = new Vector2(ResolveCountryTextComponentX(global % mapWidth, minX, mapWidth), global / mapWidth);
                var dist = Vector2.SqrMagnitude(px - center);
                // Strictly smaller distances replace the best, so the earliest of equally near
                // pixels is kept.
                if (!(dist >= bestDist))
                {
                    bestDist = dist;
                    anchor = px;
                }
            }
            // Stays infinite only if every pixel index was negative, in which case there is no
            // anchor.
            if (!float.IsFinite(bestDist))
                return false;

            var bounds = new CountryTextBounds
            {
                center = center,
                minX = minX,
                minY = minY,
                maxX = maxX,
                maxY = maxY,
                width = Mathf.Max(1f, maxX - minX + 1f),
                height = Mathf.Max(1f, maxY - minY + 1f)
            };
            component = new CountryTextComponent
            {
                bounds = bounds,
                pixelCount = pixelCount,
                anchor = anchor,
                centerAnchor = anchor,
                deepAnchor = anchor,
                textWidth = 1f,
                textHeight = 1f,
                rotatedWidth = Mathf.Max(1f, maxX - minX + 1f),
                rotatedHeight = Mathf.Max(1f, maxY - minY + 1f),
                placementRectMode = CountryTextCalloutPlacementMode
            };
            return true;
        }
        /// <summary>
        /// Seam unwrapping for an explicit pixel list. It marks occupied columns, finds the widest
        /// uncovered cyclic gap the same way as the prepared-moment version, and recomputes sumX,
        /// sumXX and sumXY from scratch in the new frame. sumY and sumYY are left alone because
        /// rows do not change. It returns false when tiling is off, the extent is at most half the
        /// width, or the bounds already start after the largest gap.
        /// </summary>
        public bool TryUnwrapCountryTextComponentStatistics(
            List<int> pixels,
            int width,
            ref int minX,
            ref int maxX,
            ref long sumX,
            ref double sumXX,
            ref double sumXY)
        {
            if (Settings.HorizontalTiles < 2 || width <= 0 || pixels == null || pixels.Count == 0 || maxX - minX + 1 <= width / 2)
                return false;

            var pool = ArrayPool<int>.Shared;
            var occurrence = pool.Rent(width);
            Array.Clear(occurrence, 0, width);
            try
            {
                for (var i = 0; i < pixels.Count; i++)
                    occurrence[pixels[i] % width] = 1;

                var bestStart = minX;
                var bestGap = width - (maxX - minX + 1);
                // previousX starts one tile left of maxX, so the first occupied column's gap wraps
                // around from the previous repeat.
                var previousX = maxX - width;
                for (var x = 0; x < width; x++)
                {
                    if (occurrence[x] == 0)
                        continue;

                    var gap = x - previousX - 1;
                    if (gap > bestGap)
                    {
                        bestGap = gap;
                        bestStart = x;
                    }

                    previousX = x;
                }

                if (bestStart == minX)
                    return false;

                minX = bestStart;
                maxX = bestStart + width - bestGap - 1;
                sumX = 0L;
                sumXX = 0d;
                sumXY = 0d;
                for (var i = 0; i < pixels.Count; i++)
                {
                    var local = pixels[i];
                    var x = ResolveCountryTextComponentX(local % width, minX, width);
                    var y = local / width;
                    var xx = (double)x;
                    sumX += x;
                    sumXX += xx * xx;
                    sumXY += xx * y;
                }

                return true;
            }
            finally
            {
                pool.Return(occurrence);
            }
        }
        /// <summary>
        /// Picks the sample-grid side for a rectangle. It adds 6, 4 or 2 for a short side of at
        /// most 24, 48 or 96, plus 2 or 1 for elongation of at least 2.5 or 1.75, then clamps to
        /// [base, max(base, maxGrid)]. Base 8 on a 40x120 rectangle gives 8+4+2 = 14.
        /// </summary>
        public static int ResolveAdaptiveCountryTextGrid(int baseGrid, float width, float height, int maxGrid)
        {
            var grid = Mathf.Max(1, baseGrid);
            if (grid <= 1)
                return 1;

            var minExtent = Mathf.Max(1f, Mathf.Min(width, height));
            var maxExtent = Mathf.Max(minExtent, Mathf.Max(width, height));
            if (minExtent <= 24f)
                grid += 6;
            else if (minExtent <= 48f)
                grid += 4;
            else if (minExtent <= 96f)
                grid += 2;

            var elongation = maxExtent / minExtent;
            if (elongation >= 2.5f)
                grid += 2;
            else if (elongation >= 1.75f)
                grid += 1;

            var cappedMaxGrid = Mathf.Max(Mathf.Max(1, baseGrid), maxGrid);
            return Mathf.Clamp(grid, Mathf.Max(1, baseGrid), cappedMaxGrid);
        }
        /// <summary>
        /// Full geometry for one fragment. The steps run in this order: unwrap statistics, centroid
        /// and angle, projected extents, local mask, preferred anchor, strict rectangles at the
        /// center and anchor, choice between them, relaxed upgrade, callout fallback, and finally
        /// the concave factor. count must be positive because it divides. It returns false only
        /// when no rectangle, callout or large enough text size results.
        /// </summary>
        public bool BuildComponentGeometry(List<int> componentPixels, HashSet<uint> lakeKeys, int width, int minX, int minY, int maxX, int maxY,
            long sumX, long sumY, double sumXX, double sumYY, double sumXY, int count, out CountryTextComponent component)
        {
            Token.ThrowIfCancellationRequested();
            component = default;
            // Must run before the centroid and the extent loop, because both read coordinates
            // through ResolveCountryTextComponentX with the possibly updated minX.
            TryUnwrapCountryTextComponentStatistics(componentPixels, width, ref minX, ref maxX, ref sumX, ref sumXX, ref sumXY);
            // Complete the center from aggregate moments.
            var rawCenterX = (float)sumX / count;
            var rawCenterY = (float)sumY / count;
            var boundsWidth = Mathf.Max(1f, maxX - minX + 1);
            var boundsHeight = Mathf.Max(1f, maxY - minY + 1);
            var rotationAngle = 0f;
            // Same damped principal-axis rule as ComputeCountryTextMomentAngle, applied to the
            // unwrapped sums.
            if (count > 1)
            {
                var meanX = (double)sumX / count;
                var meanY = (double)sumY / count;
                var covXX = sumXX / count - meanX * meanX;
                var covYY = sumYY / count - meanY * meanY;
                var covXY = sumXY / count - meanX * meanY;
                var trace = covXX + covYY;
                if (trace > 0d)
                {
                    var anisotropy = Math.Sqrt((covXX - covYY) * (covXX - covYY) + 4d * covXY * covXY) / trace;
                    if (anisotropy >= CountryTextRotationMinAnisotropy)
                    {
                        rotationAngle = (float)(0.5 * Math.Atan2(2d * covXY, covXX - covYY) * Mathf.Rad2Deg);
                        var strongness = Mathf.InverseLerp(CountryTextRotationMinAnisotropy, CountryTextRotationStrongAnisotropy, (float)anisotropy);
                        var scaled = Mathf.Lerp(CountryTextRotationMinStrength, 1f, strongness);
                        rotationAngle *= scaled;
                    }
                }
            }

            var rad = rotationAngle * Mathf.Deg2Rad;
            var sin = Mathf.Sin(rad);
            var cos = Mathf.Cos(rad);
            var minAxisReal = float.PositiveInfinity;
            var maxAxisReal = float.NegativeInfinity;
            var minAxisNormal = float.PositiveInfinity;
            var maxAxisNormal = float.NegativeInfinity;
            var axisBoundsTimed = BeginCountryTextTiming();
            // Projects every pixel onto the rotated axis and its normal. The ranges give the
            // component's extent in the label's own frame.
            for (var index = 0; index < componentPixels.Count; index++)
            {
                if ((index & 8191) == 0)
                    Token.ThrowIfCancellationRequested();

                var local = componentPixels[index];
                var x = ResolveCountryTextComponentX(local % width, minX, width);
                var y = local / width;
                var axisReal = x * cos + y * sin;
                var axisNormal = -x * sin + y * cos;
                if (axisReal < minAxisReal)
                    minAxisReal = axisReal;
                if (axisReal > maxAxisReal)
                    maxAxisReal = axisReal;
                if (axisNormal < minAxisNormal)
                    minAxisNormal = axisNormal;
                if (axisNormal > maxAxisNormal)
                    maxAxisNormal = axisNormal;
            }

            EndCountryTextTiming("ComponentAxisBounds", axisBoundsTimed);
            var center = new Vector2(rawCenterX, rawCenterY);
            BitArray componentMask = null;
            List<int> allComponentPixels = null;
            var localMaskWidth = 0;
            var localMaskHeight = 0;
            var maskDerivedTimed = BeginCountryTextTiming();
            // int.MinValue selects the resolution-scaled border margin. Failure leaves
            // componentMask null, and every rectangle step below then reports false.
            var built = TryBuildComponentMask(componentPixels, minX, minY, maxX, maxY, width, lakeKeys, out componentMask, out allComponentPixels, out localMaskWidth, out localMaskHeight, int.MinValue);
            EndCountryTextTiming("BuildComponentMaskLocal", maskDerivedTimed);
            var preferredAnchor = center;
            var anchorTimed = BeginCountryTextTiming();
            var hasPreferredAnchor = built && TryComputeComponentAnchorWithMask(
                componentMask,
                allComponentPixels,
                localMaskWidth,
                localMaskHeight,
                minX,
                minY,
                rawCenterX,
                rawCenterY,
                out preferredAnchor);
            EndCountryTextTiming("TryComputeComponentAnchor", anchorTimed);
            if (!hasPreferredAnchor)
                preferredAnchor = center;
            // A centroid outside the eroded mask, as in ring or crescent shapes, is replaced by
            // the deepest interior point, so the center rectangle has a valid origin.
            if (built && !IsPlacementPointInside(center.x, center.y, componentMask, minX, minY, maxX, maxY, localMaskWidth))
                center = preferredAnchor;

            var rotatedWidth = boundsWidth;
            var rotatedHeight = boundsHeight;
            if (!float.IsInfinity(minAxisReal) && !float.IsInfinity(minAxisNormal))
            {
                // +1 turns the coordinate span into an inclusive pixel count.
                rotatedWidth = Mathf.Max(1f, maxAxisReal - minAxisReal + 1);
                rotatedHeight = Mathf.Max(1f, maxAxisNormal - minAxisNormal + 1);
            }

            var textWidth = rotatedWidth;
            var textHeight = rotatedHeight;
            var anchor = center;
            var placementRectMode = 0; // 0: none, 1: center, 2: preferred-anchor, 3: preferred-anchor over center
            // Sizes stay 0 when the fit fails. These zeros are exported as the center and deep
            // text sizes.
            var centerRectWidth = 0f;
            var centerRectHeight = 0f;
            var preferredRectWidth = 0f;
            var preferredRectHeight = 0f;
            var centerRectTimed = BeginCountryTextTiming();
            var hasCenterRect = built && TryComputePlacementRectWithMask(
                componentMask,
                localMaskWidth,
                localMaskHeight,
                minX,
                minY,
                maxX,
                maxY,
                center,
                rotationAngle,
                out centerRectWidth,
                out centerRectHeight);
            EndCountryTextTiming("TryComputePlacementRect", centerRectTimed);
            bool hasPreferredRect;
            // A second fit is run only if the anchors differ by more than 0.1 pixel. Otherwise the
            // center result is reused for the deep slot.
            if ((preferredAnchor - center).sqrMagnitude > 0.01f)
            {
                var preferredRectTimed = BeginCountryTextTiming();
                hasPreferredRect = built && TryComputePlacementRectWithMask(
                    componentMask,
                    localMaskWidth,
                    localMaskHeight,
                    minX,
                    minY,
                    maxX,
                    maxY,
                    preferredAnchor,
                    rotationAngle,
                    out preferredRectWidth,
                    out preferredRectHeight);
                EndCountryTextTiming("TryComputePlacementRect", preferredRectTimed);
            }
            else
            {
                hasPreferredRect = hasCenterRect;
                preferredRectWidth = centerRectWidth;
                preferredRectHeight = centerRectHeight;
            }

            RecoverCountryTextInternalRects(componentMask, centerRectWidth, centerRectHeight, preferredRectWidth, preferredRectHeight, ref hasCenterRect, ref hasPreferredRect);
            // A center rectangle is the default choice (mode 1).
            if (hasCenterRect)
            {
                textWidth = centerRectWidth;
                textHeight = centerRectHeight;
                anchor = center;
                placementRectMode = 1;
            }

            if (hasPreferredRect)
            {
                if (!hasCenterRect)
                {
                    textWidth = preferredRectWidth;
                    textHeight = preferredRectHeight;
                    anchor = preferredAnchor;
                    placementRectMode = 2;
                }
                else
                {
                    // Keep the center unless its usable area is below the preferred ratio of the deep rect.
                    var centerRect = centerRectWidth * centerRectHeight;
                    // Example: center 100x20 = 2000 and preferred 120x30 = 3600. Because 2000 <
                    // 0.65*3600 = 2340, the preferred anchor wins with mode 3.
                    var preferredRect = preferredRectWidth * preferredRectHeight;
                    if (preferredRect > 0f && centerRect < preferredRect * CountryTextCenterPreferRatio)
                    {
                        textWidth = preferredRectWidth;
                        textHeight = preferredRectHeight;
                        anchor = preferredAnchor;
                        placementRectMode = 3;
                    }
                }
            }

            // Can overwrite the chosen anchor, size and mode with a looser-fitting rectangle on
            // large components. It always supplies the relaxed output values.
            TryApplyRelaxedCountryTextPlacement(
                componentMask,
                localMaskWidth,
                localMaskHeight,
                minX,
                minY,
                maxX,
                maxY,
                center,
                preferredAnchor,
                rotationAngle,
                boundsWidth,
                boundsHeight,
                rotatedWidth,
                rotatedHeight,
                count,
                ref anchor,
                ref textWidth,
                ref textHeight,
                ref placementRectMode,
                out var relaxedAnchor,
                out var relaxedTextWidth,
                out var relaxedTextHeight,
                out var relaxedInsideRatio,
                out var hasRelaxedRect);
            // The callout is used only when no strict rectangle exists and the current text size
            // is below the minimum axis.
            if (!hasCenterRect && !hasPreferredRect && !IsCountryTextMinRectAxisSatisfied(textWidth, textHeight) &&
                TryBuildCountryTextCalloutComponent(
                    componentPixels,
                    width,
                    count,
                    minX,
                    minY,
                    maxX,
                    maxY,
                    new Vector2(rawCenterX, rawCenterY),
                    out component))
            {
                return true;
            }

            // No rectangle and an undersized text size, with no callout possible, means the
            // fragment cannot be labeled.
            if (!hasCenterRect && !hasPreferredRect && !IsCountryTextMinRectAxisSatisfied(textWidth, textHeight))
                return false;

            var concaveDirectionTimed = BeginCountryTextTiming();
            // Concavity is measured around the final anchor and angle, so it describes the shape
            // as seen from where the text sits.
            var concaveDirection = ComputeConcaveDirection(componentPixels, width, anchor.x, anchor.y, rotationAngle, out var concaveBias, minX);
            EndCountryTextTiming("ComputeConcaveDirection", concaveDirectionTimed);
            var concaveFactorTimed = BeginCountryTextTiming();
            // The sign comes from the direction and the magnitude from the bounds aspect and bias
            // strength.
            var concaveFactor = ComputeConcaveFactor(boundsWidth, boundsHeight, concaveBias) * concaveDirection;
            EndCountryTextTiming("ComputeConcaveFactor", concaveFactorTimed);

            component = new CountryTextComponent
            {
                bounds = new CountryTextBounds
                {
                    center = new Vector2(rawCenterX, rawCenterY),
                    width = boundsWidth,
                    height = boundsHeight,
                    minX = minX,
                    minY = minY,
                    maxX = maxX,
                    maxY = maxY
                },
                anchor = anchor,
                pixelCount = count,
                angle = rotationAngle,
                concaveFactor = concaveFactor,
                rotatedWidth = rotatedWidth,
                rotatedHeight = rotatedHeight,
                textWidth = textWidth,
                textHeight = textHeight,
                centerTextWidth = centerRectWidth,
                centerTextHeight = centerRectHeight,
                deepTextWidth = preferredRectWidth,
                deepTextHeight = preferredRectHeight,
                centerAnchor = center,
                deepAnchor = preferredAnchor,
                relaxedAnchor = relaxedAnchor,
                relaxedTextWidth = relaxedTextWidth,
                relaxedTextHeight = relaxedTextHeight,
                relaxedInsideRatio = relaxedInsideRatio,
                hasRelaxedRect = hasRelaxedRect,
                hasCenterRect = hasCenterRect,
                hasDeepRect = hasPreferredRect,
                placementRectMode = placementRectMode
            };
            return true;
        }
        /// <summary>
        /// Looser placement for large components only. At scale s, it requires pixelCount ≥
        /// 300000s², a long side ≥ 900s and a short side ≥ 320s. The inside ratio is density*0.78
        /// clamped to [0.30, 0.68], and the maximum scale is 0.7..0.9 by pixel count. Center and
        /// deep anchors are tried, and the deep one wins only with a strictly larger area or when
        /// the center fails. The result is adopted only with at least 1.55x the current area.
        /// </summary>
        public bool TryApplyRelaxedCountryTextPlacement(
            BitArray mask,
            int boxWidth,
            int boxHeight,
            int minX,
            int minY,
            int maxX,
            int maxY,
            Vector2 centerAnchor,
            Vector2 deepAnchor,
            float angle,
            float boundsWidth,
            float boundsHeight,
            float rotatedWidth,
            float rotatedHeight,
            int pixelCount,
            ref Vector2 anchor,
            ref float textWidth,
            ref float textHeight,
            ref int placementRectMode,
            out Vector2 relaxedAnchor,
            out float relaxedWidth,
            out float relaxedHeight,
            out float relaxedInsideRatio,
            out bool hasRelaxedRect,
            float minRectAxis = -1f)
        {
            // Out values default to the current anchor and size with ratio 0, and keep these when
            // relaxed placement is not applied.
            relaxedAnchor = anchor;
            relaxedWidth = textWidth;
            relaxedHeight = textHeight;
            relaxedInsideRatio = 0f;
            hasRelaxedRect = false;
            var layoutResolutionScale = ResolveCountryTextLayoutResolutionScale();
            var areaScale = layoutResolutionScale * layoutResolutionScale;
            var relaxedMinPixels = ResolveCountryTextPixelAreaThreshold(CountryTextRelaxedPlacementMinPixels);
            var relaxedMinLongAxis = CountryTextRelaxedPlacementMinLongAxis * layoutResolutionScale;
            var relaxedMinShortAxis = CountryTextRelaxedPlacementMinShortAxis * layoutResolutionScale;
            if (mask == null || boxWidth <= 0 || boxHeight <= 0 || pixelCount < relaxedMinPixels)
                return false;

            var longAxis = Mathf.Max(boundsWidth, boundsHeight);
            var shortAxis = Mathf.Min(boundsWidth, boundsHeight);
            if (longAxis < relaxedMinLongAxis || shortAxis < relaxedMinShortAxis)
                return false;

            if (rotatedWidth <= 0f || rotatedHeight <= 0f)
                return false;

            var rotatedArea = Mathf.Max(1f, rotatedWidth * rotatedHeight);
            var pixelDensity = Mathf.Clamp01(pixelCount / rotatedArea);
            // Example at scale 1: a 2000x800 rotated box holding 1,000,000 pixels has density
            // 0.625, so the ratio is 0.4875. The maximum scale is lerp(0.7, 0.9, 700000/4700000),
            // about 0.73.
            var insideRatio = Mathf.Clamp(
                pixelDensity * CountryTextRelaxedPlacementInsideDensityScale,
                CountryTextRelaxedPlacementInsideRatioMin,
                CountryTextRelaxedPlacementInsideRatioMax);
            var relaxedMaxScale = Mathf.Lerp(
                CountryTextRelaxedPlacementMaxScaleMin,
                CountryTextRelaxedPlacementMaxScaleMax,
                Mathf.InverseLerp(relaxedMinPixels, Mathf.Max(relaxedMinPixels + 1f, 5000000f * areaScale), pixelCount));
            // Floors the current area at 1, so a zero-size strict result still needs a relaxed
            // area of at least 1.55.
            var currentArea = Mathf.Max(1f, Mathf.Max(0f, textWidth) * Mathf.Max(0f, textHeight));
            var applied = false;
            Vector2 bestRelaxedAnchor = default;
            var bestRelaxedWidth = 0f;
            var bestRelaxedHeight = 0f;
            var bestRelaxedMode = placementRectMode;

            if (TryComputeRelaxedPlacementRectWithMask(
                mask,
                boxWidth,
                boxHeight,
                minX,
                minY,
                maxX,
                maxY,
                centerAnchor,
                angle,
                rotatedWidth,
                rotatedHeight,
                relaxedMaxScale,
                insideRatio,
                out var centerRelaxedWidth,
                out var centerRelaxedHeight,
                minRectAxis))
            {
                applied = true;
                bestRelaxedAnchor = centerAnchor;
                bestRelaxedWidth = centerRelaxedWidth;
                bestRelaxedHeight = centerRelaxedHeight;
                bestRelaxedMode = CountryTextPlacementRectModeRelaxedCenter;
            }

            if ((deepAnchor - centerAnchor).sqrMagnitude > 0.01f
                && TryComputeRelaxedPlacementRectWithMask(
                    mask,
                    boxWidth,
                    boxHeight,
                    minX,
                    minY,
                    maxX,
                    maxY,
                    deepAnchor,
                    angle,
                    rotatedWidth,
                    rotatedHeight,
                    relaxedMaxScale,
                    insideRatio,
                    out var deepRelaxedWidth,
                    out var deepRelaxedHeight,
                    minRectAxis))
            {
                var candidateArea = deepRelaxedWidth * deepRelaxedHeight;
                var bestArea = bestRelaxedWidth * bestRelaxedHeight;
                if (!applied || candidateArea > bestArea)
                {
                    applied = true;
                    bestRelaxedAnchor = deepAnchor;
                    bestRelaxedWidth = deepRelaxedWidth;
                    bestRelaxedHeight = deepRelaxedHeight;
                    bestRelaxedMode = CountryTextPlacementRectModeRelaxedDeep;
                }
            }

            if (!applied)
                return false;

            var associatedArea = bestRelaxedWidth * bestRelaxedHeight;
            // Example: a current 200x50 text area of 10000 needs a relaxed area of at least 15500
            // to be adopted.
            if (associatedArea < currentArea * CountryTextRelaxedPlacementMinStrictAreaGain)
                return false;

            anchor = bestRelaxedAnchor;
            textWidth = bestRelaxedWidth;
            textHeight = bestRelaxedHeight;
            placementRectMode = bestRelaxedMode;
            relaxedAnchor = bestRelaxedAnchor;
            relaxedWidth = bestRelaxedWidth;
            relaxedHeight = bestRelaxedHeight;
            relaxedInsideRatio = insideRatio;
            hasRelaxedRect = true;
            return true;
        }
        /// <summary>
        /// Binary-searches a scale in (0, maxScale] applied to the full rotated bounds, not to
        /// marched extents. The inside test uses grid 6..14 and the given relaxed ratio. A rotated
        /// size of 2000x800 with best scale 0.5 yields 1000x400. The center must be inside, and the
        /// minimum axis applies.
        /// </summary>
        public bool TryComputeRelaxedPlacementRectWithMask(
            BitArray mask,
            int boxWidth,
            int boxHeight,
            int minX,
            int minY,
            int maxX,
            int maxY,
            Vector2 center,
            float angle,
            float rotatedWidth,
            float rotatedHeight,
            float maxScale,
            float placementInsideRatio,
            out float rectWidth,
            out float rectHeight,
            float minRectAxis = -1f)
        {
            rectWidth = 0f;
            rectHeight = 0f;
            if (mask == null || rotatedWidth <= 0f || rotatedHeight <= 0f || maxScale <= 0f)
                return false;

            if (!IsPlacementPointInside(center.x, center.y, mask, minX, minY, maxX, maxY, boxWidth))
                return false;

            var rad = angle * Mathf.Deg2Rad;
            var sin = Mathf.Sin(rad);
            var cos = Mathf.Cos(rad);
            var axisX = new Vector2(cos, sin);
            var axisY = new Vector2(-sin, cos);

            var scaleLow = 0f;
            var scaleHigh = Mathf.Clamp01(maxScale);
            var bestScale = 0f;
            var iterations = Mathf.Max(1, CountryTextFitIterationsSetting);
            for (var i = 0; i < iterations; i++)
            {
                var scale = (scaleLow + scaleHigh) * 0.5f;
                var halfWidthBase = rotatedWidth * 0.5f * scale;
                var halfHeightBase = rotatedHeight * 0.5f * scale;
                if (IsPlacementRectInsideMask(center,
                    halfWidthBase,
                    halfHeightBase,
                    axisX,
                    axisY,
                    mask,
                    minX,
                    minY,
                    maxX,
                    maxY,
                    boxWidth,
                    CountryTextRelaxedPlacementGridBase,
                    CountryTextRelaxedPlacementGridMax,
                    placementInsideRatio))
                {
                    bestScale = scale;
                    scaleLow = scale;
                }
                else
                {
                    scaleHigh = scale;
                }
            }

            if (bestScale <= 0f)
                return false;

            var finalWidth = rotatedWidth * bestScale;
            var finalHeight = rotatedHeight * bestScale;
            rectWidth = finalWidth;
            rectHeight = finalHeight;
            return IsCountryTextMinRectAxisSatisfied(finalWidth, finalHeight, minRectAxis);
        }
        /// <summary>
        /// Hashes everything that changes geometry: the algorithm version, resolution scale and
        /// every resolved setting, in a fixed order. Ints are hashed by bit pattern, floats by IEEE
        /// bits and the lake flag as 0 or 1. Neither LayoutFamily nor HorizontalTiles is part of
        /// it.
        /// </summary>
        public ulong ComputeLayoutSettingsHash()
        {
            var hash = 14695981039346656037UL;
            hash = UpdateCountryTextSettingsHash(hash, CountryTextLayoutAlgorithmVersion);
            hash = UpdateCountryTextSettingsHash(hash, ResolveCountryTextLayoutResolutionScale());
            hash = UpdateCountryTextSettingsHash(hash, CountryTextFitIterationsSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextScaleXFitIterationsSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextMaskSampleGridSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextMaskSampleGridMaxSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextPlacementSampleGridSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextPlacementSampleGridMaxSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextPlacementInsideRatioSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextAnchorSearchRadiusSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextAnchorCoarseMinPixelsSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextAnchorCoarseStepSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextWaterNeighborPaddingSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextBorderSafetyMarginSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextBattleBorderSafetyMarginSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextMinRectAxisSetting);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextIgnoreEnclosedLakesSetting ? 1 : 0);
            hash = UpdateCountryTextSettingsHash(hash, CountryTextFitSkipRatioSetting);
            return hash;
        }
    }
    /// <summary>
    /// One horizontal raster run stored in three 16-bit fields. The setters throw for negative
    /// values or values above 65535, because the unsigned cast turns negatives into huge values.
    /// </summary>
    public struct BattleSectorRasterRun
    {
        private ushort packedY;
        private ushort packedXStart;
        private ushort packedLength;

        public int y { readonly get => packedY; set => packedY = PackRasterCoordinate(value, nameof(y)); }
        public int xStart { readonly get => packedXStart; set => packedXStart = PackRasterCoordinate(value, nameof(xStart)); }
        public int length { readonly get => packedLength; set => packedLength = PackRasterCoordinate(value, nameof(length)); }

        private static ushort PackRasterCoordinate(int value, string fieldName)
        {
            if ((uint)value > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(fieldName, value, "Battle raster run value exceeds the packed UInt16 range.");

            return (ushort)value;
        }
    }

    /// <summary>
    /// Packs a boundary pixel's local index into the low 29 bits and its neighbor count (0..4) into
    /// the top 3 bits of one uint.
    /// </summary>
    public struct BattleSectorRasterBoundaryHeader
    {
        private uint packedValue;
        private const int NeighborCountShift = 29;
        private const uint LocalIndexMask = 0x1FFFFFFFu;
        private const uint NeighborCountMask = 0xE0000000u;

        public uint PackedValue { readonly get => packedValue; set => packedValue = value; }
        public int localIndex { readonly get => (int)(packedValue & LocalIndexMask); set
        {
            if ((uint)value > LocalIndexMask)
                throw new ArgumentOutOfRangeException(nameof(value), value, "Battle raster boundary local index exceeds the packed 29-bit range.");
            // Replaces only the index bits and keeps the count bits.
            packedValue = (packedValue & NeighborCountMask) | (uint)value;
        } }
        public byte count { readonly get => (byte)((packedValue & NeighborCountMask) >> NeighborCountShift); set
        {
            if (value > 4)
                throw new ArgumentOutOfRangeException(nameof(value), value, "Battle raster boundary supports at most four neighbors.");
            // Replaces only the count bits. The value 4 needs 3 bits, which fit above bit 29.
            packedValue = (packedValue & LocalIndexMask) | ((uint)value << NeighborCountShift);
        } }
    }

    /// <summary>
    /// Packs a neighbor's 24-bit color key into bits 0..23 and a direction code into bits 24..26.
    /// Code 0 is none, 1 is dx -1, 2 is dx +1, 3 is dy -1 and 4 is dy +1.
    /// </summary>
    public struct BattleSectorRasterNeighbor
    {
        private uint packedValue;
        private const uint ColorKeyMask = 0xFFFFFFu;
        private const int DirectionShift = 24;
        private const uint DirectionMask = 0x07000000u;

        public uint PackedValue { readonly get => packedValue; set => packedValue = value; }
        public int key { readonly get => (int)(packedValue & ColorKeyMask); set
        {
            if ((uint)value > ColorKeyMask)
                throw new ArgumentOutOfRangeException(nameof(value), value, "Battle raster neighbor color key exceeds 24 bits.");
            packedValue = (packedValue & DirectionMask) | (uint)value;
        } }
        /// <summary>
        /// Setting dx re-encodes with the current dy, so a nonzero dx while dy is nonzero throws.
        /// Clear one axis before setting the other.
        /// </summary>
        public sbyte dx {
            readonly get => GetDirectionCode() switch { 1 => -1, 2 => 1, _ => 0 };
            set => SetDirection(value, dy);
        }
        public sbyte dy {
            readonly get => GetDirectionCode() switch { 3 => -1, 4 => 1, _ => 0 };
            set => SetDirection(dx, value);
        }
        /// <summary>
        /// Unsigned right shift. The masked value never uses the top bit, so a signed shift would
        /// give the same result.
        /// </summary>
        private readonly int GetDirectionCode() => unchecked((int)((packedValue & DirectionMask) >>> DirectionShift));
        private void SetDirection(sbyte directionX, sbyte directionY)
        {
            var code = (directionX, directionY) switch
            {
                (0, 0) => 0, (-1, 0) => 1, (1, 0) => 2,
                (0, -1) => 3, (0, 1) => 4,
                _ => throw new ArgumentOutOfRangeException(nameof(directionX), $"Unsupported battle raster boundary direction ({directionX},{directionY}).")
            };
            // The code is at most 4, so shifting it by 24 stays inside the direction mask and
            // leaves the key bits intact.
            packedValue = (packedValue & ColorKeyMask) | (uint)(code << DirectionShift);
        }
    }

    public struct BattleSectorRasterCacheData
    {
        public BattleSectorRasterArchiveHeader header;
        public BattleSectorRasterArchiveEntry[] entries;
        public BattleSectorRasterRun[] runs;
        public BattleSectorRasterBoundaryHeader[] boundaryHeaders;
        public BattleSectorRasterNeighbor[] boundaryNeighbors;
        /// <summary>
        /// True only when entries and runs are non-empty and the header has a positive size.
        /// Boundary arrays are not checked.
        /// </summary>
        public bool HasData => entries != null && entries.Length > 0 && runs != null && runs.Length > 0 && header.width > 0 && header.height > 0;
    }

    public struct BattleSectorRasterArchiveEntry
    {
        public int key, minX, minY, boxWidth, boxHeight, boxSize, pixelCount, runOffset, runCount, boundaryOffset, boundaryCount, boundaryNeighborOffset;
    }

    public struct BattleSectorRasterArchiveHeader
    {
        public int width, height, tiles, chunkCount;
    }

    /// <summary>
    /// Bounds in the component's unwrapped frame. minX..maxX and minY..maxY are inclusive, and maxX
    /// may exceed the map width after seam unwrapping.
    /// </summary>
    private struct CountryTextBounds
    {
        public Vector2 center;
        public float width;
        public float height;
        public int minX;
        public int minY;
        public int maxX;
        public int maxY;
    }

    /// <summary>
    /// Working form of a fragment's label geometry. centerAnchor and deepAnchor are the two strict
    /// fit origins, and anchor and text size hold whichever placement was chosen. placementRectMode
    /// records that choice: 0 none, 1 center, 2 deep, 3 deep over center, 4 and 5 relaxed, 6
    /// callout.
    /// </summary>
    private struct CountryTextComponent
    {
        public int stableComponentId;
        public CountryTextBounds bounds;
        public Vector2 anchor;
        public Vector2 centerAnchor;
        public Vector2 deepAnchor;
        public int pixelCount;
        public float angle;
        public float concaveFactor;
        public float rotatedWidth;
        public float rotatedHeight;
        public float textWidth;
        public float textHeight;
        public float centerTextWidth;
        public float centerTextHeight;
        public float deepTextWidth;
        public float deepTextHeight;
        public Vector2 relaxedAnchor;
        public float relaxedTextWidth;
        public float relaxedTextHeight;
        public float relaxedInsideRatio;
        public bool hasRelaxedRect;
        public bool hasCenterRect;
        public bool hasDeepRect;
        public int placementRectMode;
    }

    /// <summary>
    /// Flattened, serializable copy of a component. Vectors are split into x/y floats and the
    /// stable id is omitted.
    /// </summary>
    public struct CountryTextComponentData
    {
        public int pixelCount;
        public float angle;
        public float concaveFactor;
        public float rotatedWidth;
        public float rotatedHeight;
        public float textWidth;
        public float textHeight;
        public float centerTextWidth;
        public float centerTextHeight;
        public float deepTextWidth;
        public float deepTextHeight;
        public float relaxedTextWidth;
        public float relaxedTextHeight;
        public float relaxedAnchorX;
        public float relaxedAnchorY;
        public float relaxedInsideRatio;
        public float boundsCenterX;
        public float boundsCenterY;
        public float boundsWidth;
        public float boundsHeight;
        public int boundsMinX;
        public int boundsMinY;
        public int boundsMaxX;
        public int boundsMaxY;
        public float anchorX;
        public float anchorY;
        public float centerAnchorX;
        public float centerAnchorY;
        public float deepAnchorX;
        public float deepAnchorY;
        public bool hasCenterRect;
        public bool hasDeepRect;
        public bool hasRelaxedRect;
        public int placementRectMode;
    }

    /// <summary>
    /// Region-keyed cache entry. componentRegions[i] lists the sector ids of components[i], and
    /// componentHashes runs parallel to both in sorted component order.
    /// </summary>
    public struct CountryTextComponentRegionCacheExportEntry
    {
        public ushort countryId;
        public string name;
        public ulong colorKeyHash;
        public int colorKeyCount;
        public ulong lakeKeyHash;
        public int borderSafetyMargin;
        public int battleBorderSafetyMargin;
        public ulong battleFrontHash;
        public float minRectAxis;
        public ulong layoutSettingsHash;
        public int[][] componentRegions;
        public CountryTextComponentData[] components;
        public ulong[] componentHashes;
    }

    /// <summary>
    /// Geometry inputs for the builder. Width drives the resolution scale, and HorizontalTiles of 2
    /// or more enables seam unwrapping.
    /// </summary>
    internal struct CountryTextGeometrySettings
    {
        public MapControlSettings Control;
        public int Width;
        public int Height;
        public int HorizontalTiles;
        public int LayoutFamily;
    }

    /// <summary>
    /// Source-keyed cache entry. It holds the hashes identifying membership, colors, lakes, margins
    /// and layout settings, plus the sorted components and their hashes.
    /// </summary>
    public struct CountryTextLayoutGeometryCacheEntry
    {
        public int layoutFamily;
        public string name;
        public string displayName;
        public ushort countryId;
        public ulong sourceHash;
        public int sourceCount;
        public bool usesTypedSectors;
        public ulong sectorKeyHash;
        public int sectorKeyCount;
        public ulong regionIdHash;
        public int regionIdCount;
        public ulong colorKeyHash;
        public int colorKeyCount;
        public ulong lakeKeyHash;
        public ulong battleFrontHash;
        public int borderSafetyMargin;
        public int battleBorderSafetyMargin;
        public float minRectAxis;
        public ulong layoutSettingsHash;
        public CountryTextComponentData[] components;
        public ulong[] componentHashes;
    }

    public struct CountryTextLayoutSourceSignatureData
    {
        public int layoutFamily;
        public int controlVersion;
        public ulong sourceSignature;
    }

    /// <summary>
    /// Running sums for a set of pixels. The sums use unwrapped coordinates only after unwrapping
    /// has run. valid is set only once at least one pixel was counted.
    /// </summary>
    private struct CountryTextMomentAggregate
    {
        public int pixelCount;
        public long sumX;
        public long sumY;
        public double sumXX;
        public double sumYY;
        public double sumXY;
        public int minX;
        public int minY;
        public int maxX;
        public int maxY;
        public int regionCount;
        public bool valid;
    }

    /// <summary>
    /// Raw moments of one region in map coordinates, never unwrapped. Aggregates are built by
    /// adding these field by field.
    /// </summary>
    public struct CountryTextRegionMomentData
    {
        public int regionId;
        public int pixelCount;
        public long sumX;
        public long sumY;
        public double sumXX;
        public double sumYY;
        public double sumXY;
        public int minX;
        public int minY;
        public int maxX;
        public int maxY;
    }

    /// <summary>
    /// Input to ComputeCountryTextSourceEntryHash. A non-empty sectorKeys takes priority over
    /// regionIds, and regionCount is hashed separately from the ids.
    /// </summary>
    private struct CountryTextSourceEntry
    {
        public string name;
        public string displayName;
        public IEnumerable<int> regionIds;
        public HashSet<long> sectorKeys;
        public int regionCount;
        public ushort countryId;
        public int sourceKind;
        public int sourceId;
        public int sourceVersion;
    }

    public struct SectorBoundsCacheEntry
    {
        public int key;
        public float minX;
        public float maxX;
        public float minY;
        public float maxY;
        public bool initialized;
    }
}
