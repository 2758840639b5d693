/*
 * Encodes leader-effect profiles as named binary entries and as one snapshot that bundles them.
 * Each country gets two entries: one with its eleven modifiers and one with its labels and
 * descriptions. WriteEntries validates a state and builds both entries per country. WriteSnapshot
 * wraps those entries in a single buffer, with names in ordinal order. ReadSnapshot checks that
 * layout, and ReadEntries decodes the entries over an optional inherited state. Both readers
 * enforce per-entry and total size limits, and they finish with the same Validate used before
 * writing.
 */
using System.Globalization;
using System.Text;

namespace ElleLia.Services;

// Per-country entries plus one full snapshot. Countries missing from the entries keep the values
// of the inherited state.
public static class AwLeaderEffectsCodec
{
    public const string NumericPrefix = "country_leader_effects_";
    public const string TextPrefix = "country_leader_effect_text_";
    public const string PlayerEntry = "player_leader_effects.bin";
    public const int MaximumSnapshotBytes = 20971520;
    public const int MaximumEntryBytes = 65536;
    public const int ModifierCount = 11;
    private const uint NumericMagic = 0x4E4C_5741; // AWLN
    private const uint TextMagic = 0x544C_5741;    // AWLT
    private const uint SnapshotMagic = 0x534C_5741; // AWLS
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// The id is zero-padded to five digits, so id 42 gives "country_leader_effects_00042.bin".
    /// </summary>
    public static string NumericEntry(ushort id) => NumericPrefix + id.ToString("D5", CultureInfo.InvariantCulture) + ".bin";

    public static string TextEntry(ushort id) => TextPrefix + id.ToString("D5", CultureInfo.InvariantCulture) + ".bin";

    /// <summary>
    /// This accepts only names in the exact form produced by NumericEntry or TextEntry, and it
    /// reports the id they carry.
    /// </summary>
    public static bool TryCountryId(string name, out ushort id)
    {
        id = 0;
        var prefix = name?.StartsWith(NumericPrefix, StringComparison.Ordinal) == true ? NumericPrefix :
            name?.StartsWith(TextPrefix, StringComparison.Ordinal) == true ? TextPrefix : null;
        // The nine extra characters are five digits plus ".bin". NumberStyles.None rejects signs
        // and spaces. A value above ushort.MaxValue such as "70000" fails to parse, and id 0 is
        // refused.
        if (prefix == null || name!.Length != prefix.Length + 9 ||
            !name.EndsWith(".bin", StringComparison.Ordinal) ||
            !ushort.TryParse(name.AsSpan(prefix.Length, 5), NumberStyles.None, CultureInfo.InvariantCulture, out id) || id == 0)
        {
            return false;
        }

        // Rebuilding the name from the parsed id confirms that the candidate is in canonical form,
        // not merely similar to it.
        return name == (prefix == NumericPrefix ? NumericEntry(id) : TextEntry(id));
    }

    public static bool IsEntry(string name) => TryCountryId(name, out _);

    /// <summary>
    /// Indexes 3 through 9 are cost modifiers and may go down to -8000. Every other index may go
    /// down to -10000, and all indexes share the upper bound of 40000.
    /// </summary>
    public static bool IsCost(int index) => index >= 3 && index <= 9;

    public static int Minimum(int index) => IsCost(index) ? -8000 : -10000;

    /// <summary>
    /// When countries is given, every profile key must be in that set. Labels and descriptions may
    /// be null, but the three arrays must each hold exactly ModifierCount items.
    /// </summary>
    public static void Validate(AwLeaderEffectsState state, ISet<ushort>? countries = null)
    {
        if (state == null || state.Profiles.Count > ushort.MaxValue)
        {
            throw new InvalidDataException("Invalid leader effects state.");
        }

        var totalText = 0L;
        foreach (var pair in state.Profiles)
        {
            var p = pair.Value;
            if (pair.Key == 0 || countries?.Contains(pair.Key) == false || p == null ||
                p.Modifiers == null || p.Modifiers.Length != ModifierCount ||
                p.EnglishLabels == null || p.EnglishLabels.Length != ModifierCount ||
                p.EnglishDescriptions == null || p.EnglishDescriptions.Length != ModifierCount)
            {
                throw new InvalidDataException("Leader effects reference an invalid country or layout.");
            }

            for (var i = 0; i < ModifierCount; i++)
            {
                if (p.Modifiers[i] < Minimum(i) || p.Modifiers[i] > 40000) throw new InvalidDataException("Leader modifier is outside its supported range.");
                ValidateText(p.EnglishLabels[i], 96);
                ValidateText(p.EnglishDescriptions[i], 1024);
                // The running total adds the UTF-8 bytes of each label and description plus 10 per
                // slot. It is summed across all profiles, so many small texts can still exceed the
                // limit.
                totalText += Utf8.GetByteCount(p.EnglishLabels[i] ?? string.Empty) + Utf8.GetByteCount(p.EnglishDescriptions[i] ?? string.Empty) + 10L;
                if (totalText > MaximumSnapshotBytes - 4194304) throw new InvalidDataException("Leader effect text exceeds its total size limit.");
            }
        }
    }

    private static void ValidateText(string? value, int maximum)
    {
        if (value == null) return;
        // This limit counts UTF-16 chars, not encoded bytes.
        if (value.Length > maximum) throw new InvalidDataException("Leader effect text is too long.");
        _ = Utf8.GetByteCount(value); // rejects lone surrogates.
        foreach (var character in value)
        {
            // Newline, carriage return and tab are the only control characters allowed.
            if (char.IsControl(character) && character is not '\n' and not '\r' and not '\t')
            {
                throw new InvalidDataException("Leader effect text contains a control character.");
            }
        }
    }

    /// <summary>
    /// The layout is a magic number, a version of 1 and the id, eight bytes in all. After that come
    /// either eleven Int32 values (52 bytes in total) or eleven pairs of length-prefixed UTF-8
    /// strings.
    /// </summary>
    private static byte[] WriteProfile(ushort id, AwLeaderEffectsProfile profile, bool text)
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output, Utf8, true);
        writer.Write(text ? TextMagic : NumericMagic);
        writer.Write((ushort)1);
        writer.Write(id);
        for (var i = 0; i < ModifierCount; i++)
        {
            if (text)
            {
                // A null label or description is written as an empty string, so after a round trip
                // it reads back as "".
                writer.Write(profile.EnglishLabels![i] ?? string.Empty);
                writer.Write(profile.EnglishDescriptions![i] ?? string.Empty);
            }
            else
            {
                writer.Write(profile.Modifiers[i]);
            }
        }

        return output.ToArray();
    }

    public static SortedDictionary<string, byte[]> WriteEntries(AwLeaderEffectsState state)
    {
        Validate(state);
        // Ordinal sorting yields the strictly ascending name order that ReadSnapshot requires.
        var result = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var profile in state.Profiles)
        {
            result.Add(NumericEntry(profile.Key), WriteProfile(profile.Key, profile.Value, false));
            result.Add(TextEntry(profile.Key), WriteProfile(profile.Key, profile.Value, true));
        }

        return result;
    }

    /// <summary>
    /// Names that are not country entries are skipped. A country with only a numeric entry keeps
    /// its inherited texts, and a country with only a text entry keeps its inherited modifiers.
    /// </summary>
    public static AwLeaderEffectsState ReadEntries(IReadOnlyDictionary<string, byte[]> entries, AwLeaderEffectsState? inherited = null)
    {
        // The inherited state is cloned so that the decoding never changes it.
        var result = inherited?.Clone() ?? new AwLeaderEffectsState();
        var total = 0L;
        foreach (var pair in entries)
        {
            if (!TryCountryId(pair.Key, out var id)) continue;
            // Eight bytes is the header size written by WriteProfile.
            if (pair.Value == null || pair.Value.Length < 8 || pair.Value.Length > MaximumEntryBytes) throw new InvalidDataException("Leader effects entry is invalid.");
            total += pair.Value.Length;
            if (total > MaximumSnapshotBytes) throw new InvalidDataException("Leader entries exceed their total size limit.");

            var text = pair.Key.StartsWith(TextPrefix, StringComparison.Ordinal);
            using var input = new MemoryStream(pair.Value, false);
            using var reader = new BinaryReader(input, Utf8, true);
            if (reader.ReadUInt32() != (text ? TextMagic : NumericMagic) || reader.ReadUInt16() != 1 || reader.ReadUInt16() != id)
            {
                throw new InvalidDataException("Leader effects entry header is invalid.");
            }

            if (!result.Profiles.TryGetValue(id, out var profile))
            {
                result.Profiles.Add(id, profile = new AwLeaderEffectsProfile());
            }

            for (var i = 0; i < ModifierCount; i++)
            {
                if (text)
                {
                    profile.EnglishLabels[i] = reader.ReadString();
                    profile.EnglishDescriptions[i] = reader.ReadString();
                }
                else
                {
                    profile.Modifiers[i] = reader.ReadInt32();
                }
            }

            // Any bytes left over after the eleven slots mean the entry's length or type does not
            // match its name.
            if (input.Position != input.Length) throw new InvalidDataException("Leader effects entry has trailing bytes.");
        }

        // Validation runs after the merge so that inherited and new values are checked together.
        Validate(result);
        return result;
    }

    public static byte[] WriteSnapshot(AwLeaderEffectsState state)
    {
        var entries = WriteEntries(state);
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output, Utf8, true);
        writer.Write(SnapshotMagic);
        writer.Write((ushort)1);
        // The layout is the count, then for each entry its name, its Int32 length and its bytes.
        writer.Write(entries.Count);
        long numeric = 0;
        long textTotal = 0;
        foreach (var pair in entries)
        {
            if (pair.Key.StartsWith(NumericPrefix, StringComparison.Ordinal)) numeric += pair.Value.Length; else textTotal += pair.Value.Length;
            // The numeric and text totals are cumulative, so the check fails as soon as either
            // running sum crosses its limit.
            if (numeric > 4 * 1024 * 1024 || textTotal > 16 * 1024 * 1024) throw new InvalidDataException("Leader snapshot exceeds its component limit.");
            writer.Write(pair.Key);
            writer.Write(pair.Value.Length);
            writer.Write(pair.Value);
        }

        if (output.Length > MaximumSnapshotBytes) throw new InvalidDataException("Leader snapshot is too large.");
        return output.ToArray();
    }

    public static AwLeaderEffectsState ReadSnapshot(byte[] bytes)
    {
        // A null or empty buffer stands for a state with no profiles.
        if (bytes == null || bytes.Length == 0) return new AwLeaderEffectsState();
        if (bytes.Length > MaximumSnapshotBytes) throw new InvalidDataException("Leader snapshot is too large.");
        using var input = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(input, Utf8, true);
        if (reader.ReadUInt32() != SnapshotMagic || reader.ReadUInt16() != 1) throw new InvalidDataException("Leader snapshot header is invalid.");
        var count = reader.ReadInt32();
        // Each country contributes at most two entries, which allows up to 131070.
        if (count < 0 || count > ushort.MaxValue * 2) throw new InvalidDataException("Leader snapshot count is invalid.");
        var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        string? previous = null;
        long numeric = 0;
        long textTotal = 0;
        for (var i = 0; i < count; i++)
        {
            var name = reader.ReadString();
            var length = reader.ReadInt32();
            // Requiring a strictly ascending order rejects duplicate names. The length check
            // against the remaining bytes stops ReadBytes from returning a short array.
            if (!IsEntry(name) || (previous != null && StringComparer.Ordinal.Compare(previous, name) >= 0) ||
                length < 8 || length > MaximumEntryBytes || length > input.Length - input.Position)
            {
                throw new InvalidDataException("Leader snapshot entry is invalid.");
            }
            if (name.StartsWith(NumericPrefix, StringComparison.Ordinal)) numeric += length; else textTotal += length;
            if (numeric > 4 * 1024 * 1024 || textTotal > 16 * 1024 * 1024) throw new InvalidDataException("Leader snapshot exceeds its component limit.");
            entries.Add(name, reader.ReadBytes(length));
            previous = name;
        }

        if (input.Position != input.Length) throw new InvalidDataException("Leader snapshot has trailing bytes.");
        // No inherited state is passed, so a snapshot always describes the complete state.
        return ReadEntries(entries);
    }
}
