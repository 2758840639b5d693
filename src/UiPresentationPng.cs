using System.Buffers.Binary;

/// <summary>
/// Reads the size of a UI PNG from its IHDR chunk.
/// </summary>
internal static class UiPresentationCodec
{
    public static void ReadPngDimensions(byte[] png, out int width, out int height)
    {
        // The 8-byte signature is followed by the IHDR chunk: its length, its type, then the
        // big-endian width and height at offsets 16 and 20.
        if (!UiPresentationPng.HasSignature(png) || png.Length < 24 || png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R')
            throw new InvalidDataException("UI image must be a PNG.");
        width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
    }
}

/// <summary>
/// Checks a UI PNG's framing as ReferenceLeaderCodec.TryValidatePng does, at any size.
/// </summary>
internal static class UiPresentationPng
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static bool HasSignature(byte[] png) => png != null && png.Length >= 8 && png.AsSpan(0, 8).SequenceEqual(Signature);

    /// <summary>
    /// Throws unless the IHDR chunk comes first with 13 bytes, every chunk is framed inside the
    /// file, and an empty IEND chunk ends it.
    /// </summary>
    public static void Validate(byte[] png)
    {
        if (!HasSignature(png) || png.Length < 45) throw new InvalidDataException("UI image must be a PNG.");
        int offset = 8;
        bool end = false;
        while (offset + 12 <= png.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            if (length < 0 || offset + 12L + length > png.Length) break;
            string type = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
            if (offset == 8 && (type != "IHDR" || length != 13)) break;
            offset += length + 12;
            if (type == "IEND")
            {
                end = length == 0;
                break;
            }
        }
        if (!end || offset != png.Length) throw new InvalidDataException("UI image PNG is malformed.");
    }
}
