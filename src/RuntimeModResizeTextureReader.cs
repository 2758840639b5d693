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
        for (int y = 0; y < texture.Heights.Length; y++)
            for (int x = 0; x < texture.Widths.Length; x++)
                Headers.Add(new RuntimeModResizeTextureHeader { ChunkX = x, ChunkY = y, Width = texture.Widths[x], Height = texture.Heights[y] });
    }

    /// <summary>
    /// The chunk's pixels row by row, Width × Height × bytes per pixel.
    /// </summary>
    public byte[] ReadRaw(RuntimeModResizeTextureHeader header, CancellationToken token)
    {
        int size = texture.BytesPerPixel;
        int stride = texture.Widths.Sum() * size;
        byte[] chunk = new byte[header.Width * header.Height * size];
        // The chunk starts below the rows of the chunks above it and right of the columns before it.
        int start = texture.Heights.Take(header.ChunkY).Sum() * stride + texture.Widths.Take(header.ChunkX).Sum() * size;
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
