using System.Threading;
using UnityEngine;

/// <summary>
/// One chunk of a texture split into a grid: its grid column and row and its size in pixels.
/// </summary>
public sealed class RuntimeModResizeTextureHeader
{
    public int ChunkX;
    public int ChunkY;
    public int Width;
    public int Height;
}

/// <summary>
/// Reads a raster chunk by chunk. Rasters are registered in memory under a name, which the reader
/// then opens as its path; the chunk grid is the registered column widths by row heights.
/// </summary>
public sealed class RuntimeModResizeTextureReader : IDisposable
{
    private sealed class Registration
    {
        public byte[] Pixels;
        public int BytesPerPixel;
        public int[] Widths;
        public int[] Heights;
    }

    private static readonly Dictionary<string, Registration> Registered = new Dictionary<string, Registration>(StringComparer.Ordinal);
    private readonly Registration texture;
    private readonly Dictionary<RuntimeModResizeTextureHeader, int> offsets = new Dictionary<RuntimeModResizeTextureHeader, int>();

    public List<RuntimeModResizeTextureHeader> Headers { get; } = new List<RuntimeModResizeTextureHeader>();

    /// <summary>
    /// pixels holds the whole raster row by row, its width the sum of widths.
    /// </summary>
    public static void Register(string name, byte[] pixels, int bytesPerPixel, int[] widths, int[] heights)
    {
        lock (Registered) Registered[name] = new Registration { Pixels = pixels, BytesPerPixel = bytesPerPixel, Widths = widths, Heights = heights };
    }

    public RuntimeModResizeTextureReader(string path, TextureFormat format, bool mipChain, int bytesPerPixel)
    {
        lock (Registered)
        {
            if (!Registered.TryGetValue(path, out texture)) throw new FileNotFoundException("The texture is not registered.", path);
        }
        if (texture.BytesPerPixel != bytesPerPixel) throw new InvalidDataException("The texture's pixel size does not match its format.");
        int top = 0;
        for (int y = 0; y < texture.Heights.Length; y++)
        {
            int left = 0;
            for (int x = 0; x < texture.Widths.Length; x++)
            {
                var header = new RuntimeModResizeTextureHeader { ChunkX = x, ChunkY = y, Width = texture.Widths[x], Height = texture.Heights[y] };
                Headers.Add(header);
                offsets.Add(header, top * RasterWidth + left);
                left += texture.Widths[x];
            }
            top += texture.Heights[y];
        }
    }

    private int RasterWidth => texture.Widths.Sum();

    /// <summary>
    /// The chunk's pixels row by row, Width × Height × bytes per pixel.
    /// </summary>
    public byte[] ReadRaw(RuntimeModResizeTextureHeader header, CancellationToken token)
    {
        int size = texture.BytesPerPixel;
        int stride = RasterWidth * size;
        byte[] chunk = new byte[header.Width * header.Height * size];
        int start = offsets[header] * size;
        for (int y = 0; y < header.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            Buffer.BlockCopy(texture.Pixels, start + y * stride, chunk, y * header.Width * size, header.Width * size);
        }
        return chunk;
    }

    public void Dispose()
    {
    }
}
