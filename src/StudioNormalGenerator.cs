/*
 * Turns a height raster described by a JSON spec into a raw RGB normal map. Run maps each height
 * byte through the 256-entry shade_heights table, optionally box-blurs the heights, then pulls
 * them back toward the unblurred values by an amount that grows with height. For each pixel it
 * sums weighted gradients over several distances, builds a unit normal, optionally blends in a
 * normal from geography-image luminance, enforces a minimum upward component and writes three
 * bytes. NormalizeSettings runs first, so every setting is clamped or defaulted before use.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System;

public static class StudioNormalGenerator
{
    /// <summary>
    /// The spec stores a file path under key; the file must hold exactly size bytes.
    /// </summary>
    static byte[] Raster(JsonElement spec, string key, int size)
    {
        var data = File.ReadAllBytes(spec.GetProperty(key).GetString()!);
        if (data.Length != size) throw new InvalidDataException(key + " does not match the map dimensions.");
        return data;
    }

    static float Setting(JsonElement settings, string key) => settings.GetProperty(key).GetSingle();
    static int IntSetting(JsonElement settings, string key) => settings.GetProperty(key).GetInt32();
    static float Clamp(float value, float minimum, float maximum) => MathF.Min(maximum, MathF.Max(minimum, value));
    /// <summary>
    /// Differences smaller in magnitude than threshold count as flat; a threshold of 0 disables
    /// this.
    /// </summary>
    static float Threshold(float value, float threshold) => threshold > 0f && MathF.Abs(value) < threshold ? 0f : value;
    /// <summary>
    /// Clamp-to-edge sampling, so border gradients reuse the edge row or column.
    /// </summary>
    static float Sample(float[] values, int width, int height, int x, int y) => values[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

    /// <summary>
    /// Sums central differences at distances 1 to weights.Length, each scaled by its weight; gx
    /// grows when the right side is higher, gy when the row below is higher.
    /// </summary>
    static void Gradient(float[] values, int width, int height, int x, int y, float[] weights, float diagonalWeight,
        float threshold, out float gx, out float gy)
    {
        gx = 0f;
        gy = 0f;
        for (int step = 1; step <= weights.Length; step++)
        {
            var weight = weights[step - 1];
            float left = Sample(values, width, height, x - step, y), right = Sample(values, width, height, x + step, y);
            float up = Sample(values, width, height, x, y - step), down = Sample(values, width, height, x, y + step);
            gx += Threshold(right - left, threshold) * weight;
            gy += Threshold(down - up, threshold) * weight;
            if (diagonalWeight > 0f)
            {
                // Both diagonal pairs feed each axis, each at half of weight × diagonalWeight.
                var diagonal = weight * diagonalWeight * 0.5f;
                float downRight = Sample(values, width, height, x + step, y + step), downLeft = Sample(values, width, height, x - step, y + step);
                float upRight = Sample(values, width, height, x + step, y - step), upLeft = Sample(values, width, height, x - step, y - step);
                gx += (Threshold(downRight - downLeft, threshold) + Threshold(upRight - upLeft, threshold)) * diagonal;
                gy += (Threshold(downRight - upRight, threshold) + Threshold(downLeft - upLeft, threshold)) * diagonal;
            }
        }
    }

    static void NormalizeSettings(JsonElement settings, out int radius, out float strength, out float contribution, out float diagonal,
        out float falloff, out int blurIterations, out float blurStrength, out int detailIterations, out int maxDetailIterations,
        out float detailStrength, out float geographyBlend, out float minZ, out float maxGradient, out float threshold, out bool skipGeoForWater)
    {
        // Every key must be present; GetProperty throws when one is missing.
        radius = IntSetting(settings, "sampleRadius");
        strength = Setting(settings, "heightStrength");
        contribution = Setting(settings, "baseContribution");
        diagonal = Setting(settings, "diagonalWeight");
        falloff = Setting(settings, "distanceFalloff");
        blurIterations = IntSetting(settings, "preBlurIterations");
        blurStrength = Setting(settings, "preBlurStrength");
        detailIterations = IntSetting(settings, "detailIterations");
        maxDetailIterations = IntSetting(settings, "maxDetailIterations");
        detailStrength = Setting(settings, "detailStrength");
        geographyBlend = Setting(settings, "geoChunkBlendPercent");
        minZ = Setting(settings, "minNormalZ");
        maxGradient = Setting(settings, "maxGradient");
        threshold = Setting(settings, "heightDifferenceThreshold");
        skipGeoForWater = settings.GetProperty("skipGeoForWater").GetBoolean();
        // A sampleRadius below 1 discards every other setting and substitutes one fixed preset.
        if (radius < 1)
        {
            radius = 4; strength = 2.6f; contribution = 1f; diagonal = .65f; falloff = 1.5f; blurIterations = 2; blurStrength = .45f;
            detailIterations = 2; maxDetailIterations = 2; detailStrength = .4f; geographyBlend = 0f; minZ = .3f;
            maxGradient = 18f; threshold = .003f; skipGeoForWater = false;
        }
        radius = Math.Clamp(radius, 1, 12);
        // Non-positive strength or contribution falls back to its default instead of the minimum,
        // so contribution is at least 0.01 and the normals built in Run never have zero length.
        strength = strength <= 0f ? 2.6f : Clamp(strength, .01f, 32f);
        contribution = contribution <= 0f ? 1f : Clamp(contribution, .01f, 8f);
        diagonal = Clamp(diagonal, 0f, 4f);
        falloff = falloff < 0f ? 1.5f : Clamp(falloff, 0f, 8f);
        blurIterations = Math.Clamp(blurIterations, 0, 12);
        blurStrength = Clamp(blurStrength, 0f, 1f);
        detailIterations = Math.Clamp(detailIterations, 0, 12);
        maxDetailIterations = Math.Max(detailIterations, Math.Clamp(maxDetailIterations, 0, 12));
        detailStrength = Clamp(detailStrength, 0f, 1f);
        // Percent to fraction: 25 becomes 0.25.
        geographyBlend = Clamp(geographyBlend, 0f, 100f) * .01f;
        minZ = Clamp(minZ, 0f, 1f);
        // Negative means default; 0 is kept and disables gradient capping in Run.
        maxGradient = maxGradient < 0f ? 18f : maxGradient;
        threshold = threshold < 0f ? .003f : MathF.Min(threshold, 1f);
    }

    public static void Run(string input, string output)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(input));
        var spec = document.RootElement; int width = spec.GetProperty("width").GetInt32(), height = spec.GetProperty("height").GetInt32();
        // Limits are checked before multiplying, so width * height cannot overflow.
        if (width < 1 || height < 1 || width > 8192 || height > 8192 || (long)width * height > 536_870_911)
            throw new InvalidDataException("Map dimensions are outside the supported range.");
        int count = checked(width * height);
        NormalizeSettings(spec.GetProperty("normal_settings"), out int radius, out float strength, out float contribution, out float diagonal,
            out float falloff, out int blurIterations, out float blurStrength, out int detailIterations, out int maxDetailIterations,
            out float detailStrength, out float geographyBlend, out float minZ, out float maxGradient, out float threshold, out bool skipGeoForWater);
        // Weight 1 / d^(1 + falloff); falloff 1.5 and radius 4 give 1, about 0.177, 0.064 and
        // 0.031.
        var weights = Enumerable.Range(1, radius).Select(distance => MathF.Pow(1f / distance, 1 + falloff)).ToArray();
        var originalBytes = Raster(spec, "height_raw", count);
        // Geography and region rasters hold three bytes per pixel and are read only when a setting
        // needs them.
        var geographyBytes = geographyBlend > 0f ? Raster(spec, "geography_raw", checked(count * 3)) : Array.Empty<byte>();
        var regionBytes = skipGeoForWater && geographyBlend > 0f ? Raster(spec, "regions_raw", checked(count * 3)) : Array.Empty<byte>();
        float[]? geography = null;
        if (geographyBlend > 0f)
        {
            geography = new float[count];
            // Rec. 709 luminance of each RGB triple, scaled to [0, 1].
            for (int pixel = 0, offset = 0; pixel < count; pixel++, offset += 3)
                geography[pixel] = (0.2126f * geographyBytes[offset] + 0.7152f * geographyBytes[offset + 1] + 0.0722f * geographyBytes[offset + 2]) / 255f;
        }
        var shadeHeights = spec.GetProperty("shade_heights").EnumerateArray().Select(value => value.GetInt32()).ToArray();
        if (shadeHeights.Length != 256) throw new InvalidDataException("shade_heights must contain exactly 256 values.");
        var original = new float[count];
        for (int index = 0; index < count; index++)
            original[index] = shadeHeights[originalBytes[index]];
        // A copy, because the detail pass needs original unchanged.
        var processed = (float[])original.Clone();
        for (int iteration = 0; iteration < blurIterations && blurStrength > 0f; iteration++)
        {
            var next = new float[count];
            // Rows read processed and write next, so parallel rows never read a half-updated
            // neighbour.
            Parallel.For(0, height, y => {
                int row = y * width;
                for (int x = 0; x < width; x++)
                {
                    // Mean of the eight surrounding samples, centre excluded; processed moves
                    // toward it by blurStrength.
                    float box = (Sample(processed, width, height, x - 1, y - 1) + Sample(processed, width, height, x, y - 1) +
                        Sample(processed, width, height, x + 1, y - 1) + Sample(processed, width, height, x - 1, y) +
                        Sample(processed, width, height, x + 1, y) + Sample(processed, width, height, x - 1, y + 1) +
                        Sample(processed, width, height, x, y + 1) + Sample(processed, width, height, x + 1, y + 1)) / 8f;
                    next[row + x] = processed[row + x] + (box - processed[row + x]) * blurStrength;
                }
            });
            processed = next;
        }
        if (detailIterations > 0 || maxDetailIterations > 0)
        {
            if (detailStrength > 0f)
            {
                float maximum = original.Max();
                float inverseMaximum = maximum > 0f ? 1f / maximum : 0f;
                Parallel.For(0, count, index => {
                    float value = original[index];
                    // amount runs from detailIterations at height 0 or below to
                    // maxDetailIterations at the highest height; 1 - (1 - s)^amount equals
                    // blending by s that many times, so s 0.4 and amount 2 give 0.64.
                    float amount = detailIterations + (maxDetailIterations - detailIterations) * Clamp(value * inverseMaximum, 0f, 1f);
                    if (amount <= 0f) return;
                    float blend = 1f - MathF.Pow(1f - detailStrength, amount);
                    processed[index] += (value - processed[index]) * blend;
                });
            }
        }
        // Maps each sector's "#RRGGBB" colour to its kind; a duplicate colour or a kind outside
        // 0..255 throws.
        var typeByColor = spec.GetProperty("sectors").EnumerateArray().ToDictionary(value => Convert.ToInt32(value.GetProperty("color").GetString()!.TrimStart('#'), 16), value => checked((byte)value.GetProperty("kind").GetInt32()));
        var outputRgb = new byte[checked(count * 3)];
        // xy length that keeps a unit vector when z is pinned at minZ: 0.3 gives about 0.954.
        float planarLimit = MathF.Sqrt(MathF.Max(0f, 1f - minZ * minZ));
        Parallel.For(0, height, y => {
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                Gradient(processed, width, height, x, y, weights, diagonal, threshold, out float gx, out float gy);
                if (maxGradient > 0f)
                {
                    float magnitude = MathF.Sqrt(gx * gx + gy * gy);
                    // Rescales the gradient to maxGradient length, keeping its direction.
                    if (magnitude > maxGradient) { float scale = maxGradient / magnitude; gx *= scale; gy *= scale; }
                }
                // The normal opposes the slope; contribution is the unnormalised up component, so
                // larger values flatten the result.
                float red = -gx * strength, green = -gy * strength, blue = contribution;
                float inverse = 1f / MathF.Sqrt(red * red + green * green + blue * blue);
                red *= inverse; green *= inverse; blue *= inverse;
                bool useGeography = geographyBlend > 0f;
                // With skipGeoForWater only pixels whose region colour has kind 0 get the blend; a
                // colour missing from sectors throws.
                if (useGeography && skipGeoForWater)
                {
                    int regionOffset = (row + x) * 3;
                    int color = (regionBytes[regionOffset] << 16) | (regionBytes[regionOffset + 1] << 8) | regionBytes[regionOffset + 2];
                    if (!typeByColor.TryGetValue(color, out var regionType)) throw new InvalidDataException("RegionsTexture contains an unregistered color.");
                    useGeography = regionType == 0;
                }
                if (useGeography)
                {
                    Gradient(geography!, width, height, x, y, weights, diagonal, threshold, out float geographyGradientX, out float geographyGradientY);
                    float geographyRed = -geographyGradientX * strength, geographyGreen = -geographyGradientY * strength, geographyBlue = contribution;
                    float geographyInverse = 1f / MathF.Sqrt(geographyRed * geographyRed + geographyGreen * geographyGreen + geographyBlue * geographyBlue);
                    // The geography normal is added at geographyBlend weight and the sum
                    // renormalised.
                    red += geographyRed * geographyInverse * geographyBlend;
                    green += geographyGreen * geographyInverse * geographyBlend;
                    blue += geographyBlue * geographyInverse * geographyBlend;
                    float blendedInverse = 1f / MathF.Sqrt(red * red + green * green + blue * blue);
                    red *= blendedInverse; green *= blendedInverse; blue *= blendedInverse;
                }
                // Too-flat normals are tilted up to z = minZ, keeping their xy direction; one with
                // no xy part points straight up.
                if (minZ > 0f && blue < minZ)
                {
                    float planarLength = MathF.Sqrt(red * red + green * green);
                    if (planarLength > 0.000001f) { float scale = planarLimit / planarLength; red *= scale; green *= scale; blue = minZ; }
                    else { red = 0f; green = 0f; blue = 1f; }
                }
                int offset = (row + x) * 3;
                outputRgb[offset] = Encode(red); outputRgb[offset + 1] = Encode(green); outputRgb[offset + 2] = Encode(blue);
            }
        });
        // Headerless output: three bytes per pixel, row-major.
        File.WriteAllBytes(output, outputRgb);
    }
    /// <summary>
    /// Maps [-1, 1] to [0, 255]: 0 gives 127.5, which rounds to even 128; -1 gives 0 and 1 gives
    /// 255.
    /// </summary>
    static byte Encode(float value) => (byte)Math.Clamp((int)MathF.Round(Clamp(value * .5f + .5f, 0f, 1f) * 255f), 0, 255);
}
