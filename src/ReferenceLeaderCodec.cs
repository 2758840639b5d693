/*
 * Encodes and decodes two binary blobs keyed by nonzero ushort country id: leader names and leader
 * portraits. Each blob is an Int32 marker, an Int32 version and an Int32 record count, followed by
 * records that the writers sort by id. The readers reject a wrong marker or version, a bad count,
 * zero or duplicate ids, invalid values and any bytes left after the last record. Names go through
 * NormalizeName in both directions. Portraits go through TryValidatePortrait, which sends WebM
 * data to the news video validator and everything else to a structural PNG check. Version 1
 * portrait blobs can still be read, but they hold PNG only.
 */
using System.Text;

public static class ReferenceLeaderCodec {
    public const int Width = 512;
    public const int Height = 768;
    /// <summary>
    /// MaximumEncodedBytes caps a PNG in TryValidatePng and a record in a version 1 portrait blob,
    /// while MaximumPortraitBytes caps a record in a version 2 blob.
    /// </summary>
    public const int MaximumEncodedBytes = 4 * 1024 * 1024;
    public const int MaximumWebmBytes = 8 * 1024 * 1024;
    public const int MaximumPortraitBytes = 8 * 1024 * 1024;
    public const int MaximumNameLength = 96;
    /// <summary>
    /// The readers compare the first Int32 of a blob against these markers, so passing a names blob
    /// to ReadPortraits, or the reverse, is rejected at once.
    /// </summary>
    private const int NamesMarker = 0x4C445231;
    private const int PortraitsMarker = 0x4C505231;
    private const int Version = 1;
    /// <summary>
    /// WritePortraits always writes PortraitMediaVersion, and ReadPortraits accepts it or Version;
    /// ReadNames accepts only Version.
    /// </summary>
    private const int PortraitMediaVersion = 2;

    /// <summary>
    /// Only the first four bytes are checked, and null or shorter input returns false, so such data
    /// falls through to the PNG path.
    /// </summary>
    public static bool IsWebm(byte[] data) {
        // An EBML document starts with the EBML header element ID.
        return data != null && data.Length >= 4 &&
            data[0] == 0x1A && data[1] == 0x45 && data[2] == 0xDF && data[3] == 0xA3;
    }

    /// <summary>
    /// The 8 MB cap on WebM is checked before the video validator runs, and the duration it reports
    /// is discarded; null input ends up in TryValidatePng, which reports the size error.
    /// </summary>
    public static bool TryValidatePortrait(byte[] data, out string error) {
        if (IsWebm(data)) {
            if (data.Length > MaximumWebmBytes) {
                error = "Animated portrait exceeds 8 MB.";
                return false;
            }
            double ignored;
            return AwNewsVideoValidation.TryValidate(AwNewsMediaKind.Webm, data, out ignored, out error);
        }
        return TryValidatePng(data, out error);
    }

    public static string NormalizeName(string value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return string.Empty;
        }
        string trimmed = value.Trim();
        // Names that are too long are rejected rather than cut, and control characters include tab
        // and newline; for example "  Ana  " becomes "Ana", while a name with a newline becomes
        // empty, which every caller treats as invalid.
        if (trimmed.Length > MaximumNameLength || trimmed.Any(char.IsControl)) {
            return string.Empty;
        }
        return trimmed;
    }

    public static byte[] WriteNames(IReadOnlyDictionary<ushort, string> names) {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(NamesMarker);
        writer.Write(Version);
        // Zero ids and blank names are dropped before the count is written, so the count matches
        // the records; a nonblank name that still fails NormalizeName throws instead of being
        // skipped.
        var ordered = (names ?? new Dictionary<ushort, string>())
            .Where(pair => pair.Key != 0 && !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => pair.Key).ToArray();
        writer.Write(ordered.Length);
        foreach (var pair in ordered) {
            string normalized = NormalizeName(pair.Value);
            if (normalized.Length == 0) {
                throw new InvalidDataException("Leader name is invalid.");
            }
            writer.Write(pair.Key);
            // BinaryWriter writes a 7-bit encoded length prefix and then UTF-8 bytes, which is the
            // layout ReadString expects in ReadNames.
            writer.Write(normalized);
        }
        return stream.ToArray();
    }

    public static byte[] WritePortraits(IReadOnlyDictionary<ushort, byte[]> portraits) {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(PortraitsMarker);
        writer.Write(PortraitMediaVersion);
        // Each portrait is validated before it is written, so one bad image throws and no partial
        // blob is returned.
        var ordered = (portraits ?? new Dictionary<ushort, byte[]>())
            .Where(pair => pair.Key != 0 && pair.Value != null)
            .OrderBy(pair => pair.Key).ToArray();
        writer.Write(ordered.Length);
        foreach (var pair in ordered) {
            string error;
            if (!TryValidatePortrait(pair.Value, out error)) {
                throw new InvalidDataException(error);
            }
            writer.Write(pair.Key);
            // Each record is the id, an Int32 byte length and then the raw bytes, which is the
            // layout ReadPortraits walks.
            writer.Write(pair.Value.Length);
            writer.Write(pair.Value);
        }
        return stream.ToArray();
    }

    public static bool TryValidatePng(byte[] png, out string error) {
        error = null;
        // 45 bytes is the smallest possible valid file: an 8-byte signature, a 25-byte IHDR chunk
        // (12 bytes of framing plus 13 of data) and a 12-byte empty IEND chunk.
        if (png == null || png.Length < 45 || png.Length > MaximumEncodedBytes) {
            error = "Portrait PNG size is invalid.";
            return false;
        }
        byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        for (int i = 0; i < signature.Length; i++) {
            if (png[i] != signature[i]) {
                error = "Portrait image must be a PNG.";
                return false;
            }
        }
        int offset = 8;
        bool header = false, end = false;
        // Every chunk holds a 4-byte length, a 4-byte type, its data and a 4-byte CRC, so it takes
        // length + 12 bytes.
        while (offset + 12 <= png.Length) {
            int length = ReadBigEndianInt32(png, offset);
            // Adding 12L makes the sum a long, so a large length cannot overflow; a length with
            // the top bit set comes back negative from ReadBigEndianInt32.
            if (length < 0 || offset + 12L + length > png.Length) {
                break;
            }
            int type = offset + 4;
            if (png[type] == 'I' && png[type + 1] == 'H' && png[type + 2] == 'D' && png[type + 3] == 'R') {
                // IHDR data starts at offset + 8: width at +8, height at +12, bit depth at +16 and
                // colour type at +17. The image must be 512x768, 8-bit, and RGB (2) or RGBA (6),
                // with only one IHDR chunk.
                if (header || length != 13 || ReadBigEndianInt32(png, offset + 8) != Width ||
                    ReadBigEndianInt32(png, offset + 12) != Height || png[offset + 16] != 8 ||
                    (png[offset + 17] != 2 && png[offset + 17] != 6)) {
                    break;
                }
                header = true;
            }
            // The offset moves past the chunk before the IEND test, so after a zero-length IEND it
            // points just past the file's end when nothing follows.
            offset += length + 12;
            if (png[type] == 'I' && png[type + 1] == 'E' && png[type + 2] == 'N' && png[type + 3] == 'D') {
                end = length == 0;
                break;
            }
        }
        // A loop that stopped on a bad chunk leaves the offset short, and bytes after IEND leave
        // it short of the end, so both cases fail here along with a missing header or IEND.
        if (!header || !end || offset != png.Length) {
            error = "Portrait PNG must be a complete 512x768 RGB or RGBA image.";
            return false;
        }
        return true;
    }

    public static Dictionary<ushort, string> ReadNames(byte[] bytes) {
        Dictionary<ushort, string> names = new Dictionary<ushort, string>();
        if (bytes == null || bytes.Length == 0) {
            return names;
        }
        using MemoryStream stream = new MemoryStream(bytes, false);
        using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
        // Input shorter than a field makes BinaryReader throw EndOfStreamException rather than
        // InvalidDataException.
        if (reader.ReadInt32() != NamesMarker || reader.ReadInt32() != Version) {
            throw new InvalidDataException("Leader names format is invalid.");
        }
        int count = reader.ReadInt32();
        // Ids 1 through 65535 give at most 65535 distinct nonzero keys, so a larger count can
        // never be valid.
        if (count < 0 || count > ushort.MaxValue) {
            throw new InvalidDataException("Leader count is invalid.");
        }
        for (int index = 0; index < count; index++) {
            ushort countryId = reader.ReadUInt16();
            string name = NormalizeName(reader.ReadString());
            // TryAdd returning false rejects a repeated id; a stored name with padding is accepted
            // but trimmed here.
            if (countryId == 0 || name.Length == 0 || !names.TryAdd(countryId, name)) {
                throw new InvalidDataException("Leader record is invalid.");
            }
        }
        if (stream.Position != stream.Length) {
            throw new InvalidDataException("Leader names contain trailing data.");
        }
        return names;
    }

    public static Dictionary<ushort, byte[]> ReadPortraits(byte[] bytes) {
        Dictionary<ushort, byte[]> portraits = new Dictionary<ushort, byte[]>();
        if (bytes == null || bytes.Length == 0) {
            return portraits;
        }
        using MemoryStream stream = new MemoryStream(bytes, false);
        using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
        if (reader.ReadInt32() != PortraitsMarker) {
            throw new InvalidDataException("Leader portraits format is invalid.");
        }
        int version = reader.ReadInt32();
        if (version != Version && version != PortraitMediaVersion) {
            throw new InvalidDataException("Leader portraits version is invalid.");
        }
        int count = reader.ReadInt32();
        if (count < 0 || count > ushort.MaxValue) {
            throw new InvalidDataException("Leader portrait count is invalid.");
        }
        for (int index = 0; index < count; index++) {
            ushort countryId = reader.ReadUInt16();
            int length = reader.ReadInt32();
            // Version 1 records allow 4 MB and PNG only, while version 2 records allow 8 MB and
            // WebM as well. The length is checked against the bytes left in the stream so that a
            // truncated record fails here and ReadBytes never returns a short array.
            int limit = version == Version ? MaximumEncodedBytes : MaximumPortraitBytes;
            if (countryId == 0 || length < 45 || length > limit || length > stream.Length - stream.Position) {
                throw new InvalidDataException("Leader portrait record is invalid.");
            }
            byte[] portrait = reader.ReadBytes(length);
            string error;
            if (!(version == Version ? TryValidatePng(portrait, out error) : TryValidatePortrait(portrait, out error)) ||
                !portraits.TryAdd(countryId, portrait)) {
                // TryValidatePng leaves error null on success, so a duplicate id after a valid PNG
                // reports the fallback message.
                throw new InvalidDataException(error ?? "Duplicate leader portrait.");
            }
        }
        if (stream.Position != stream.Length) {
            throw new InvalidDataException("Leader portraits contain trailing data.");
        }
        return portraits;
    }

    /// <summary>
    /// PNG stores lengths and dimensions big-endian; for example, bytes 00 00 02 00 give 512. The
    /// result is signed, so values of 2^31 or more come back negative.
    /// </summary>
    private static int ReadBigEndianInt32(byte[] bytes, int offset) {
        return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
    }
}
