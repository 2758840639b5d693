/*
 * Turns a byte raster of river thickness into river segments ready for rendering. Pixels at or
 * above RiverTextureEncoding.Thickest become an active set, which is thinned to one-pixel
 * centerlines, linked into a neighbor graph and given a breadth-first distance from pixels beside
 * water. Chains of that graph are walked into polylines, oriented by distance, smoothed and cut
 * into segments that carry widths and accumulated length, plus short extra segments for drains and
 * lone pixels. The raster wraps horizontally but not vertically, so x is unwrapped along each
 * chain, and the result is indexed by Prepare before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public static class AwRiverRasterBuilder
{
    public static AwRiverRenderData Build(byte[] values, int width, int height, CancellationToken token)
    {
        RiverTextureEncoding.Validate(values);
        // Width and height are bounded by 8192 before the checked product is taken, so the
        // multiply cannot overflow (8192 × 8192 is 67,108,864).
        if (width < 1 || height < 1 || width > 8192 || height > 8192 || values.Length != checked(width * height))
            throw new ArgumentException("River raster dimensions are invalid.");
        var active = new SortedSet<int>();
        byte maximum = RiverTextureEncoding.Thickest;
        for (int k = 0; k < values.Length; k++)
        {
            if ((k & 65535) == 0) token.ThrowIfCancellationRequested();
            if (values[k] >= RiverTextureEncoding.Thickest)
            {
                active.Add(k);
                if (active.Count > 2000000) throw new ArgumentException("River raster exceeds the supported active pixel count.");
                if (values[k] > maximum) maximum = values[k];
            }
        }
        var removal = new List<int>();
        bool changed;
        // Thinning repeats rounds of two sub-passes until a round removes nothing. Mask bit d is
        // set when the neighbor in direction d is active: 0 is +y, 2 is +x, 4 is −y, 6 is −x, and
        // odd directions are diagonals.
        do
        {
            changed = false;
            for (int pass = 0; pass < 2; pass++)
            {
                token.ThrowIfCancellationRequested();
                removal.Clear();
                foreach (int key in active)
                {
                    int mask = 0, count = 0;
                    for (int direction = 0; direction < 8; direction++)
                    {
                        int candidate = Neighbor(key, direction, width, height);
                        if (candidate >= 0 && active.Contains(candidate)) { mask |= 1 << direction; count++; }
                    }
                    if (count < 2 || count > 6) continue;
                    // transitions counts clear-to-set steps around the ring of eight neighbors;
                    // exactly one means the active neighbors form a single arc, so removing the
                    // pixel does not split them.
                    int transitions = 0;
                    for (int direction = 0; direction < 8; direction++)
                        if ((mask & (1 << direction)) == 0 && (mask & (1 << ((direction + 1) & 7))) != 0) transitions++;
                    if (transitions != 1) continue;
                    // Pass 0 keeps a pixel whose neighbors 0, 2 and 4 are all active, or 2, 4 and
                    // 6; pass 1 uses 0, 2, 6 and 0, 4, 6, so the two passes erode opposite sides.
                    bool corner = pass == 0 ? (mask & 0b0010101) == 0b0010101 : (mask & 0b1000101) == 0b1000101;
                    bool endpoint = pass == 0 ? (mask & 0b1010100) == 0b1010100 : (mask & 0b1010001) == 0b1010001;
                    if (!corner && !endpoint) removal.Add(key);
                }
                // Removals wait until the pass ends, so every pixel in a pass is judged against
                // the same set, and the SortedSet is not changed while it is enumerated.
                if (removal.Count <= 0) continue;
                changed = true;
                for (int k = 0; k < removal.Count; k++) active.Remove(removal[k]);
            }
        } while (changed);
        var neighborsByKey = new Dictionary<int, List<int>>(active.Count);
        var distance = new Dictionary<int, float>(active.Count);
        var queue = new Queue<int>();
        // Breadth-first spread from the queued seeds: an unreached neighbor gets its parent's
        // distance plus 1, or 1.4142135 when both the wrapped x and y change. A distance is fixed
        // when first found, in hop order.
        void Expand()
        {
            while (queue.Count > 0)
            {
                if ((distance.Count & 4095) == 0) token.ThrowIfCancellationRequested();
                int key = queue.Dequeue();
                foreach (int next in neighborsByKey[key])
                    if (!distance.ContainsKey(next))
                    {
                        int deltaX = Math.Abs(next % width - key % width);
                        if (deltaX > width / 2) deltaX = width - deltaX;
                        float step = deltaX != 0 && next / width != key / width ? 1.4142135f : 1f;
                        distance[next] = distance[key] + step;
                        queue.Enqueue(next);
                    }
            }
        }
        // Maps a value to a width from 0.8666667 (value 100 or less) down to 0.26 (value equal to
        // maximum), the range AwRiverRenderData accepts; with maximum 200, a value of 150 gives
        // 0.8666667 − 0.6066667 × 0.5 ≈ 0.5633.
        float WidthFor(int key) => 0.8666667f - 0.6066667f * Math.Clamp((values[key] - 100f) / Math.Max(1, maximum - 100), 0f, 1f);
        // Packs an undirected edge into one long with the smaller index in the high 32 bits, so
        // (a, b) and (b, a) share a key.
        long Edge(int a, int b) => ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
        var segments = new List<AwRiverSegment>(active.Count);
        var visited = new HashSet<long>();
        // Walks from start through next while the current pixel has exactly two links, stopping at
        // a tip, a junction or an edge already walked, so each chain is traced once.
        void Trace(int start, int next)
        {
            if (!visited.Add(Edge(start, next))) return;
            var coordinates = new List<int> { start };
            int previous = start, current = next;
            while (true)
            {
                coordinates.Add(current);
                List<int> node = neighborsByKey[current];
                if (node.Count != 2) break;
                int chosen = node[0] == previous ? node[1] : node[0];
                if (!visited.Add(Edge(current, chosen))) break;
                previous = current;
                current = chosen;
            }
            // The chain is reversed when needed so its first pixel has the larger distance.
            if (distance[coordinates[0]] < distance[coordinates[coordinates.Count - 1]])
                coordinates.Reverse();
            var points = new List<Vector4>(coordinates.Count);
            float lastX = coordinates[0] % width + 0.5f;
            for (int k = 0; k < coordinates.Count; k++)
            {
                int key = coordinates[k];
                float x = key % width + 0.5f;
                // Unwraps x relative to the previous point: width 100, lastX 99.5 and x 0.5 give
                // round(0.99) = 1, so x becomes 100.5.
                x += (float)Math.Round((lastX - x) / width) * width;
                points.Add(new Vector4(x, key / width + 0.5f, WidthFor(key), 0f));
                lastX = x;
            }
            // Each of two rounds replaces every edge by points at one quarter and three quarters
            // and keeps the ends, so n points become 2n (3 → 6 → 12); the width in z is blended
            // too.
            for (int iteration = 0; iteration < 2 && points.Count > 2; iteration++)
            {
                token.ThrowIfCancellationRequested();
                var smooth = new List<Vector4>(points.Count * 2) { points[0] };
                for (int k = 0; k < points.Count - 1; k++)
                {
                    Vector4 from = points[k], to = points[k + 1];
                    Vector4 p0 = from * 0.75f + to * 0.25f, p1 = from * 0.25f + to * 0.75f;
                    smooth.Add(p0);
                    smooth.Add(p1);
                }
                smooth.Add(points[points.Count - 1]);
                points.Clear();
                points.AddRange(smooth);
            }
            // Segments are emitted from the last point backward; water starts at that pixel's
            // distance and grows by each segment's length, so Water.z is the value at point a and
            // Water.w at point b.
            float water = distance[coordinates[coordinates.Count - 1]];
            for (int k = points.Count - 2; k >= 0; k--)
            {
                Vector4 a = points[k], b = points[k + 1];
                float dx = b.x - a.x, dy = b.y - a.y, length = (float)Math.Sqrt(dx * dx + dy * dy);
                if (length <= 0.001f) continue;
                segments.Add(new AwRiverSegment { Points = new Vector4(a.x, a.y, b.x, b.y), Water = new Vector4(a.z, b.z, water + length, water) });
                water += length;
                if (segments.Count > 2000000) throw new ArgumentException("River raster exceeds the supported segment count.");
            }
        }
        // A diagonal neighbor is linked only when neither orthogonal pixel beside it is active, so
        // corners do not form triangles. A pixel with an orthogonal Water neighbor and at most two
        // links seeds the distance search at 0.
        foreach (int key in active)
        {
            var neighbors = new List<int>(3);
            bool hasDrain = false;
            for (int direction = 0; direction < 8; direction++)
            {
                int candidate = Neighbor(key, direction, width, height);
                if (candidate < 0) continue;
                if ((direction & 1) == 0 && values[candidate] == RiverTextureEncoding.Water) hasDrain = true;
                if (!active.Contains(candidate)) continue;
                if ((direction & 1) != 0)
                {
                    int left = Neighbor(key, (direction + 7) & 7, width, height), right = Neighbor(key, (direction + 1) & 7, width, height);
                    if ((left >= 0 && active.Contains(left)) || (right >= 0 && active.Contains(right))) continue;
                }
                neighbors.Add(candidate);
            }
            neighborsByKey.Add(key, neighbors);
            if (hasDrain && neighbors.Count <= 2) { distance[key] = 0f; queue.Enqueue(key); }
        }
        Expand();
        // Components no seed reached are seeded from their first pixel in index order, so every
        // active pixel has a distance before Trace reads it.
        foreach (int key in active)
            if (!distance.ContainsKey(key))
            { token.ThrowIfCancellationRequested(); distance[key] = 0f; queue.Enqueue(key); Expand(); }
        // Chains are traced first from tips and junctions so they start there; the second sweep
        // only picks up closed loops of two-link pixels.
        foreach (int id in active)
        {
            token.ThrowIfCancellationRequested();
            if (neighborsByKey[id].Count != 2)
                foreach (int next in neighborsByKey[id]) Trace(id, next);
        }
        foreach (int id in active)
        {
            token.ThrowIfCancellationRequested();
            foreach (int next in neighborsByKey[id]) Trace(id, next);
        }
        // Pixels with at most one link get an extra segment to an orthogonal Water neighbor
        // (Water.w of −1), or, when isolated with no water beside them, a vertical stub 0.9 long
        // centered on the pixel.
        foreach (int key in active)
        {
            token.ThrowIfCancellationRequested();
            if (neighborsByKey[key].Count > 1) continue;
            int drain = -1;
            for (int direction = 0; direction < 8; direction += 2)
            {
                int candidate = Neighbor(key, direction, width, height);
                if (candidate >= 0 && values[candidate] == RiverTextureEncoding.Water) { drain = candidate; break; }
            }
            if (drain >= 0)
            {
                float endX = key % width + 0.5f, drainX = drain % width + 0.5f;
                if (drainX - endX > width / 2f) drainX -= width;
                if (drainX - endX < -width / 2f) drainX += width;
                segments.Add(new AwRiverSegment
                {
                    Points = new Vector4(endX, key / width + 0.5f, drainX, drain / width + 0.5f),
                    Water = new Vector4(WidthFor(key), WidthFor(key), 0f, -1f)
                });
            }
            else if (neighborsByKey[key].Count == 0)
            {
                float x = key % width + 0.5f, y = key / width + 0.5f;
                segments.Add(new AwRiverSegment
                {
                    Points = new Vector4(x, y + 0.45f, x, y - 0.45f),
                    Water = new Vector4(WidthFor(key), WidthFor(key), 0.9f, 0f)
                });
            }
        }
        var data = new AwRiverRenderData { Width = width, Height = height, Directed = false, Segments = segments.ToArray() };
        data.Prepare(token);
        return data;
    }

    private static readonly int[] Dx = { 0, 1, 1, 1, 0, -1, -1, -1 };
    private static readonly int[] Dy = { 1, 1, 0, -1, -1, -1, 0, 1 };
    /// <summary>
    /// Returns the index one step in the given direction, wrapping x around the width and returning
    /// −1 past the first or last row.
    /// </summary>
    private static int Neighbor(int key, int direction, int width, int height)
    {
        int x = key % width + Dx[direction], y = key / width + Dy[direction];
        if (y < 0 || y >= height) return -1;
        x = ((x % width) + width) % width;
        return y * width + x;
    }
}
