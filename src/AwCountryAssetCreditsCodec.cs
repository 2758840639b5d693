/// <summary>
/// Converts between a binary blob and a map from nonzero ushort country IDs to six strings each,
/// for two named entries whose layouts differ only in the leading four-byte magic. Read checks the
/// whole layout and returns the records sorted by ID: magic, version 1, record count, per-string
/// limits, and no trailing bytes. Write emits the same layout in ascending ID order, so a blob it
/// returns passes Read under the same entry name.
/// </summary>
public static class AwCountryAssetCreditsCodec
{
    public const string LeaderEntry = "leader_asset_credits.bin";
    public const string FlagEntry = "flag_asset_credits.bin";
    /// <summary>
    /// Caps a whole blob at 4 MiB, on both read and write.
    /// </summary>
    public const int MaximumBytes = 4194304;
    /// <summary>
    /// Caps the UTF-8 byte length of any single string.
    /// </summary>
    private const int MaximumStringBytes = 65536;
    /// <summary>
    /// Writes no byte-order mark, and throws on invalid UTF-8 while decoding instead of
    /// substituting characters.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

    public static bool IsEntry(string name)
    {
        return name == LeaderEntry || name == FlagEntry;
    }

    /// <summary>
    /// Unknown names throw here, so Read and Write reject them before touching any data.
    /// </summary>
    private static uint Magic(string name)
    {
        if (name == LeaderEntry)
        {
            return 0x4c435741;
        }
        if (name == FlagEntry)
        {
            return 0x46435741;
        }
        throw new System.IO.InvalidDataException("Unknown country artwork credit entry.");
    }

    public static System.Collections.Generic.SortedDictionary<ushort, string[]> Read(string name, byte[] bytes)
    {
        uint expected = Magic(name);
        System.Collections.Generic.SortedDictionary<ushort, string[]> result = new System.Collections.Generic.SortedDictionary<ushort, string[]>();
        // A missing blob means no credits, but the name has already been validated above.
        if (bytes == null)
        {
            return result;
        }
        // Twelve bytes is the fixed header of magic, version and count, four bytes each.
        if (bytes.Length < 12 || bytes.Length > MaximumBytes)
        {
            throw new System.IO.InvalidDataException("Invalid artwork credit size.");
        }
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes, false))
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(ms, Utf8))
        {
            if (reader.ReadUInt32() != expected || reader.ReadInt32() != 1)
            {
                throw new System.IO.InvalidDataException("Invalid artwork credit header.");
            }
            int count = reader.ReadInt32();
            if (count < 0 || count > ushort.MaxValue)
            {
                throw new System.IO.InvalidDataException("Invalid artwork credit count.");
            }
            for (int record = 0; record < count; record++)
            {
                ushort identifier = reader.ReadUInt16();
                /// <summary>
                /// ID 0 is refused, and a repeated ID throws instead of overwriting the earlier
                /// record.
                /// </summary>
                if (identifier == 0 || result.ContainsKey(identifier))
                {
                    throw new System.IO.InvalidDataException("Invalid artwork credit country ID.");
                }
                string[] values = new string[6];
                for (int value = 0; value < values.Length; value++)
                {
                    int length = ReadLength(reader);
                    // Checking the remaining length first stops ReadBytes from quietly returning
                    // fewer bytes than the prefix declared.
                    if (length > MaximumStringBytes || length > ms.Length - ms.Position)
                    {
                        throw new System.IO.InvalidDataException("Invalid artwork credit text size.");
                    }
                    values[value] = Utf8.GetString(reader.ReadBytes(length));
                }
                result.Add(identifier, values);
            }
            // Every byte must belong to a record, so a blob longer than its stated count is
            // refused.
            if (ms.Position != ms.Length)
            {
                throw new System.IO.InvalidDataException("Trailing artwork credit bytes.");
            }
            return result;
        }
    }

    /// <summary>
    /// Decodes the 7-bit length prefix that BinaryWriter.Write(string) produces, lowest group
    /// first, with the high bit meaning another byte follows. For example, 0xAC 0x02 gives 0x2C
    /// plus 2 shifted left by 7, which is 300. A fifth byte above 7 would push the value past
    /// int.MaxValue, so it is refused.
    /// </summary>
    private static int ReadLength(System.IO.BinaryReader reader)
    {
        int value = 0;
        for (int shift = 0; shift < 35; shift += 7)
        {
            byte next = reader.ReadByte();
            if (shift == 28 && next > 7)
            {
                throw new System.IO.InvalidDataException("Invalid artwork credit string length.");
            }
            value |= (next & 0x7F) << shift;
            if ((next & 0x80) == 0)
            {
                return value;
            }
        }
        throw new System.IO.InvalidDataException("Invalid artwork credit string length.");
    }

    public static byte[] Write(string name, System.Collections.Generic.IReadOnlyDictionary<ushort, string[]> records)
    {
        if (records == null || records.Count > ushort.MaxValue)
        {
            throw new System.IO.InvalidDataException("Invalid artwork credit records.");
        }
        using (System.IO.MemoryStream output = new System.IO.MemoryStream())
        {
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(output, Utf8, true))
            {
                writer.Write(Magic(name));
                writer.Write(1);
                writer.Write(records.Count);
                // Sorting makes the output independent of the caller's enumeration order. A
                // dictionary that does not also implement IDictionary is copied first.
                System.Collections.Generic.IDictionary<ushort, string[]> mutable = records as System.Collections.Generic.IDictionary<ushort, string[]>;
                System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<ushort, string[]>> sorted = new System.Collections.Generic.SortedDictionary<ushort, string[]>(mutable != null ? mutable : Copy(records));
                foreach (System.Collections.Generic.KeyValuePair<ushort, string[]> pair in sorted)
                {
                    // Each record needs a nonzero key and exactly six strings, matching what Read
                    // expects.
                    if (pair.Key == 0 || pair.Value == null || pair.Value.Length != 6)
                    {
                        throw new System.IO.InvalidDataException("Invalid artwork credit record.");
                    }
                    writer.Write(pair.Key);
                    foreach (string raw in pair.Value)
                    {
                        // Null strings are stored as empty ones.
                        string value = raw ?? string.Empty;
                        int bytes = Utf8.GetByteCount(value);
                        // Estimates the prefix BinaryWriter will add. Three bytes cover every
                        // length up to the string cap, so the check bounds the blob before
                        // anything is written.
                        int prefix = bytes < 128 ? 1 : (bytes < 16384 ? 2 : 3);
                        if (bytes > MaximumStringBytes || output.Length + bytes + prefix > MaximumBytes)
                        {
                            throw new System.IO.InvalidDataException("Artwork credits exceed size limits.");
                        }
                        writer.Write(value);
                    }
                }
                // Pushes any buffered bytes into the stream before it is copied out.
                writer.Flush();
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// Makes a shallow copy, so the string arrays stay shared with the source.
    /// </summary>
    private static System.Collections.Generic.IDictionary<ushort, string[]> Copy(System.Collections.Generic.IReadOnlyDictionary<ushort, string[]> source)
    {
        System.Collections.Generic.Dictionary<ushort, string[]> copy = new System.Collections.Generic.Dictionary<ushort, string[]>(source.Count);
        foreach (System.Collections.Generic.KeyValuePair<ushort, string[]> pair in source)
        {
            copy.Add(pair.Key, pair.Value);
        }
        return copy;
    }
}
