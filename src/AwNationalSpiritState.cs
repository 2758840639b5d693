/*
 * Converts a catalog of national spirit definitions, 256×256 RGB24 icons and per-country
 * assignments to versioned binary form, and reads it back. There are two forms: a set of named
 * entries (a system entry plus one per definition, icon and country) or a single snapshot. Every
 * payload goes through Write and Read, which add a magic number and version and, on reading,
 * reject bad sizes, unknown versions and trailing bytes. Validate checks the whole state,
 * including ranges, text, references to definitions and total size. It runs before entries or
 * snapshots are written and after they are read. Sorted dictionaries keep the output independent
 * of insertion order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Canonical national spirit state encoding.
/// Encodings ignore dictionary insertion order and use 63-bit random IDs for custom content.
/// </summary>
public static class AwNationalSpiritCodec
{
    public const string SystemEntry = "national_spirit_system.bin";
    public const string PlayerEntry = "player_national_spirits.bin";
    public const string DefinitionPrefix = "national_spirit_definition_";
    public const string IconPrefix = "national_spirit_icon_";
    public const string CountryPrefix = "country_national_spirits_";
    /// <summary>
    /// Every definition carries exactly this many modifier values, and ValidateDefinition checks
    /// their ranges by index.
    /// </summary>
    public const int ModifierCount = 11;
    public const int MaximumDefinitions = 256;
    public const int MaximumPerCountry = 64;
    public const int MaximumDurationDays = 1000000;
    public const int IconSize = 256;
    /// <summary>
    /// 256 × 256 × 3 = 196,608 bytes of raw pixels per icon, with no row padding.
    /// </summary>
    public const int IconPixelBytes = IconSize * IconSize * 3;
    /// <summary>
    /// The snapshot limit (68,157,440 bytes) leaves room for all 256 icons as well as the gameplay
    /// data.
    /// </summary>
    public const int MaximumSnapshotBytes = 65 * 1024 * 1024;
    public const int MaximumGameplayBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Each kind of payload has its own magic value, so Read rejects bytes that belong to a
    /// different kind of entry.
    /// </summary>
    private const int SystemMagic = 0x41575353;
    private const int DefinitionMagic = 0x41575344;
    private const int IconMagic = 0x41575349;
    private const int CountryMagic = 0x41575343;
    private const int SnapshotMagic = 0x41575350;
    private const int Version = 1;
    /// <summary>
    /// Definitions and snapshots use version 2 only when a definition sets ProhibitAviation, so
    /// data without that flag keeps version 1 bytes.
    /// </summary>
    private const int AviationRestrictionVersion = 2;
    /// <summary>
    /// No byte-order mark, and invalid UTF-8 or lone surrogates throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Example: ID 1024 becomes national_spirit_definition_0000000000000400.bin, with 16 lowercase
    /// hex digits.
    /// </summary>
    public static string DefinitionEntry(ulong id) { return DefinitionPrefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin"; }
    public static string IconEntry(ulong id) { return IconPrefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin"; }
    /// <summary>
    /// Example: country 42 becomes country_national_spirits_00042.bin.
    /// </summary>
    public static string CountryEntry(ushort id) { return CountryPrefix + id.ToString("D5", CultureInfo.InvariantCulture) + ".bin"; }
    /// <summary>
    /// The name must be the prefix, 16 hex digits and ".bin", and it must equal the name rebuilt
    /// from the parsed ID. Uppercase hex or IDs below 1024 are therefore rejected, so each ID has
    /// exactly one accepted entry name.
    /// </summary>
    public static bool TryNationalSpiritId(string name, string prefix, out ulong id) {
        id = 0;
        return name != null && name.Length == prefix.Length + 20 && name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".bin", StringComparison.Ordinal)
            && ulong.TryParse(name.Substring(prefix.Length, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id) && IsValidId(id)
            && name == prefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin";
    }
    /// <summary>
    /// Requires exactly five digits with no sign or whitespace. A value above 65535, such as 99999,
    /// fails to parse, and 00000 is rejected because country 0 is never valid.
    /// </summary>
    public static bool TryCountryId(string name, out ushort id) {
        id = 0;
        return name != null && name.Length == CountryPrefix.Length + 9 && name.StartsWith(CountryPrefix, StringComparison.Ordinal) && name.EndsWith(".bin", StringComparison.Ordinal)
            && ushort.TryParse(name.Substring(CountryPrefix.Length, 5), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id != 0 && name == CountryEntry(id);
    }
    public static bool IsEntry(string name) {
        return name == SystemEntry || TryNationalSpiritId(name, DefinitionPrefix, out _) || TryNationalSpiritId(name, IconPrefix, out _) || TryCountryId(name, out _);
    }
    /// <summary>
    /// Valid IDs are 1024 through 2^63−1. CreateCustomId produces only values in this range.
    /// </summary>
    public static bool IsValidId(ulong id) { return id >= 1024UL && id <= long.MaxValue; }

    /// <summary>
    /// The optional countries set limits which country keys may carry assignments. requireIcons
    /// demands an icon for every definition.
    /// </summary>
    public static void Validate(AwNationalSpiritState state, ISet<ushort> countries = null, bool requireIcons = false) {
        if (state == null || state.Definitions.Count > MaximumDefinitions || state.Icons.Count > MaximumDefinitions) throw new InvalidDataException("National spirit catalog size is invalid.");
        foreach (var d in state.Definitions) {
            ValidateDefinition(d.Value);
            if (d.Key != d.Value.Id) throw new InvalidDataException("National spirit ID does not match its record.");
            if (requireIcons && !state.Icons.ContainsKey(d.Key)) throw new InvalidDataException("National spirit icon is missing: " + d.Value.EnglishName);
        }
        // Every icon must belong to an existing definition and be exactly IconPixelBytes long.
        foreach (var icon in state.Icons) if (!state.Definitions.ContainsKey(icon.Key) || icon.Value == null || icon.Value.Length != IconPixelBytes) throw new InvalidDataException("National spirit RGB24 icon is invalid.");
        if (state.Assignments.Count > ushort.MaxValue) throw new InvalidDataException("Too many country national spirit assignments.");
        long assignmentBytes = 0;
        foreach (var country in state.Assignments) {
            if (country.Key == 0 || countries != null && !countries.Contains(country.Key) || country.Value == null || country.Value.Count > MaximumPerCountry) throw new InvalidDataException("Country national spirit assignments are invalid.");
            // Each country costs 21 bytes in a snapshot: a 2-byte key, a 4-byte length and a
            // 15-byte payload header. Each assignment adds 16 bytes for an 8-byte ID and two
            // 4-byte ints.
            assignmentBytes += 21 + country.Value.Count * 16L;
            foreach (var item in country.Value) { if (!state.Definitions.ContainsKey(item.Key)) throw new InvalidDataException("A national spirit reference is missing."); ValidateAssignment(item.Value, state.IsSession); }
        }
        // Each definition is charged 10005 bytes, just above the 10000-byte payload cap plus its
        // 4-byte length prefix. The extra 1024 covers headers.
        long estimated = assignmentBytes + state.Definitions.Count * 10005L + 1024;
        // Gameplay data must fit in 16 MiB, and gameplay data plus icons (8-byte ID plus pixels
        // each) must fit in the snapshot limit. Example: 256 icons take 50,333,696 bytes, which
        // leaves 17,823,744 bytes.
        if (estimated > MaximumGameplayBytes || estimated + state.Icons.Count * (IconPixelBytes + 8L) > MaximumSnapshotBytes) throw new InvalidDataException("National spirit state exceeds its total size limit.");
    }
    public static void ValidateDefinition(AwNationalSpiritDefinition definition) {
        if (definition == null || !IsValidId(definition.Id)) throw new InvalidDataException("National spirit ID is invalid.");
        if (definition.DefaultDurationDays < 0 || definition.DefaultDurationDays > MaximumDurationDays) throw new InvalidDataException("National spirit duration is invalid.");
        ValidateText(definition.EnglishName, 1, 80); ValidateText(definition.EnglishDescription, 0, 2048);
        if (definition.Modifiers == null || definition.Modifiers.Length != ModifierCount) throw new InvalidDataException("National spirit modifier count is invalid.");
        for (int i = 0; i < ModifierCount; i++) {
            // Modifiers at indexes 3 through 9 may go down to −8000; all others may go down to
            // −10000. Every modifier has an upper bound of 40000.
            int minimum = i >= 3 && i <= 9 ? -8000 : -10000;
            if (definition.Modifiers[i] < minimum || definition.Modifiers[i] > 40000) throw new InvalidDataException("National spirit modifier is outside its supported range.");
        }
    }
    private static void ValidateText(string text, int minimum, int maximum) {
        // Lengths are counted in UTF-16 chars. When text is required (minimum above 0),
        // all-whitespace text is also rejected.
        if (text == null || text.Length < minimum || text.Length > maximum || (minimum > 0 && string.IsNullOrWhiteSpace(text))) throw new InvalidDataException("National spirit text length is invalid.");
        // Control characters other than newline, carriage return and tab are rejected, and so are
        // '<' and '>'. && binds tighter than ||, so the control-character check is one group.
        foreach (char c in text) if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t' || c == '<' || c == '>') throw new InvalidDataException("National spirit text must be plain text.");
        // Called only for its side effect: the strict encoder throws on lone surrogates, which
        // would otherwise pass the character checks.
        Utf8.GetByteCount(text);
    }
    /// <summary>
    /// Layout is magic (int32), version (int32), then content, with all values little-endian as
    /// BinaryWriter writes them.
    /// </summary>
    private static byte[] Write(int magic, Action<BinaryWriter> content, int version = Version) {
        using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream, Utf8, true); writer.Write(magic); writer.Write(version); content(writer); return stream.ToArray();
    }
    /// <summary>
    /// Size is checked before parsing. maximumVersion lets definitions and snapshots accept version
    /// 2. After the content delegate returns, any unread byte fails the read, so every payload must
    /// be consumed exactly.
    /// </summary>
    private static T Read<T>(byte[] bytes, int magic, int maximumBytes, Func<BinaryReader, T> content, int maximumVersion = Version) {
        if (bytes == null || bytes.Length < 8 || bytes.Length > maximumBytes) throw new InvalidDataException("National spirit entry size is invalid.");
        using var stream = new MemoryStream(bytes, false); using var reader = new BinaryReader(stream, Utf8, true);
        int fileMagic = reader.ReadInt32(); int version = reader.ReadInt32();
        if (fileMagic != magic || version < 1 || version > maximumVersion) throw new InvalidDataException("National spirit format version is invalid.");
        T value = content(reader); if (stream.Position != stream.Length) throw new InvalidDataException("National spirit entry contains trailing data.");
        return value;
    }
    /// <summary>
    /// Writes an int32 byte count and then the UTF-8 bytes, instead of BinaryWriter's 7-bit length
    /// prefix, so ReadText can check the length before reading.
    /// </summary>
    private static void WriteText(BinaryWriter writer, string value) { byte[] payload = Utf8.GetBytes(value); writer.Write(payload.Length); writer.Write(payload); }
    private static string ReadText(BinaryReader reader, int maximumCharacters) {
        // A UTF-8 char takes at most 4 bytes, so the byte length is capped at four times the char
        // limit (320 for an 80-char name). It may not exceed the bytes left. The exact char limit
        // is checked later by ValidateDefinition.
        int length = reader.ReadInt32(); if (length < 0 || length > maximumCharacters * 4 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("National spirit text payload is invalid.");
        byte[] payload = reader.ReadBytes(length); if (payload.Length != length) throw new EndOfStreamException(); return Utf8.GetString(payload);
    }
    /// <summary>
    /// The system entry is exactly 12 bytes: the header plus a zero flags int. ReadSystem caps the
    /// size at 12, and an 8-byte entry fails when the flags int is read.
    /// </summary>
    public static byte[] WriteSystem() { return Write(SystemMagic, writer => writer.Write(0)); }
    public static void ReadSystem(byte[] bytes) { Read(bytes, SystemMagic, 12, reader => { if (reader.ReadInt32() != 0) throw new InvalidDataException("National spirit system flags are invalid."); return true; }); }
    private static void ValidateAssignment(AwNationalSpiritAssignment value, bool session) {
        // Outside a session, ExpiresAtDay must be 0. In a session, a duration of 0 requires an
        // expiry of 0, and a positive duration requires the expiry to be later than it. Example:
        // duration 30 with expiry 31 passes, but expiry 30 fails.
        if (value.DurationDays < 0 || value.DurationDays > MaximumDurationDays || value.ExpiresAtDay < 0 || (!session && value.ExpiresAtDay != 0) || (session && (value.DurationDays == 0 ? value.ExpiresAtDay != 0 : value.ExpiresAtDay <= value.DurationDays))) throw new InvalidDataException("National spirit duration or expiration is invalid.");
    }
    public static byte[] WriteDefinition(AwNationalSpiritDefinition definition) {
        ValidateDefinition(definition);
        int version = definition.ProhibitAviation ? AviationRestrictionVersion : Version;
        // Payload is the ID, name, description, 11 modifiers and the default duration. The single
        // 1 byte follows only in version 2.
        return Write(DefinitionMagic, writer => { writer.Write(definition.Id); WriteText(writer, definition.EnglishName); WriteText(writer, definition.EnglishDescription); foreach (int value in definition.Modifiers) writer.Write(value); writer.Write(definition.DefaultDurationDays); if (definition.ProhibitAviation) writer.Write((byte)1); }, version);
    }
    public static AwNationalSpiritDefinition ReadDefinition(byte[] bytes) {
        return Read(bytes, DefinitionMagic, 10000, reader => {
            var definition = new AwNationalSpiritDefinition { Id = reader.ReadUInt64(), EnglishName = ReadText(reader, 80), EnglishDescription = ReadText(reader, 2048) };
            for (int i = 0; i < ModifierCount; i++) definition.Modifiers[i] = reader.ReadInt32();
            definition.DefaultDurationDays = reader.ReadInt32();
            // The content delegate is not given the version, so it reads the header version again
            // from offset 4 to decide whether the flag byte is present.
            if (BitConverter.ToInt32(bytes, sizeof(int)) >= AviationRestrictionVersion) {
                byte value = reader.ReadByte();
                // Only 0 or 1 is accepted. A version-2 payload holding 0 still reads, even though
                // the writer never produces one.
                if (value > 1) throw new InvalidDataException("National spirit aviation restriction is invalid.");
                definition.ProhibitAviation = value != 0;
            }
            // Read data is checked by the same rules as written data, so IDs, text and modifier
            // ranges are enforced on input.
            ValidateDefinition(definition); return definition;
        }, AviationRestrictionVersion);
    }
    public static byte[] WriteIcon(ulong id, byte[] pixels) {
        if (!IsValidId(id) || pixels == null || pixels.Length != IconPixelBytes) throw new InvalidDataException("Select a 256 x 256 RGB24 national spirit icon.");
        // Entry size is 8 header bytes + 8 ID + 3 × 4 for width, height and length + 196,608
        // pixels = IconPixelBytes + 28, the cap ReadIcon uses.
        return Write(IconMagic, writer => { writer.Write(id); writer.Write(IconSize); writer.Write(IconSize); writer.Write(pixels.Length); writer.Write(pixels); });
    }
    public static byte[] ReadIcon(byte[] bytes, ulong expectedId) {
        return Read(bytes, IconMagic, IconPixelBytes + 28, reader => {
            // The embedded ID must match the ID from the entry name. The width, height and length
            // fields must hold the fixed values.
            if (reader.ReadUInt64() != expectedId || !IsValidId(expectedId) || reader.ReadInt32() != IconSize || reader.ReadInt32() != IconSize || reader.ReadInt32() != IconPixelBytes) throw new InvalidDataException("National spirit icon header is invalid.");
            byte[] pixels = reader.ReadBytes(IconPixelBytes); if (pixels.Length != IconPixelBytes) throw new EndOfStreamException(); return pixels;
        });
    }
    public static byte[] WriteAssignment(ushort countryId, SortedDictionary<ulong, AwNationalSpiritAssignment> assignments, bool session = false) {
        if (countryId == 0 || assignments == null || assignments.Count > MaximumPerCountry) throw new InvalidDataException("Country national spirit assignment is invalid.");
        // Size is 15 bytes (header, country, session flag, count) plus 16 per assignment.
        // SortedDictionary iterates in ascending ID order, which ReadAssignment requires. A bad
        // item throws partway through, and no bytes are returned.
        return Write(CountryMagic, writer => { writer.Write(countryId); writer.Write(session); writer.Write(assignments.Count); foreach (var item in assignments) { if (!IsValidId(item.Key)) throw new InvalidDataException("National spirit ID is invalid."); ValidateAssignment(item.Value, session); writer.Write(item.Key); writer.Write(item.Value.DurationDays); writer.Write(item.Value.ExpiresAtDay); } });
    }
    public static SortedDictionary<ulong, AwNationalSpiritAssignment> ReadAssignment(byte[] bytes, ushort expectedCountryId, bool session = false) {
        return Read(bytes, CountryMagic, 15 + MaximumPerCountry * 16, reader => {
            // The embedded country must match the one the caller expects, and the session flag
            // must equal the caller's mode.
            if (reader.ReadUInt16() != expectedCountryId || expectedCountryId == 0 || reader.ReadBoolean() != session) throw new InvalidDataException("Country national spirit assignment header is invalid.");
            // Exactly count × 16 bytes must remain, so a short or padded payload fails here.
            int count = reader.ReadInt32(); if (count < 0 || count > MaximumPerCountry || count * 16L != reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("National spirit assignment count is invalid.");
            var result = new SortedDictionary<ulong, AwNationalSpiritAssignment>(); ulong previous = 0;
            // previous starts at 0, and IDs must rise strictly, so duplicates or out-of-order IDs
            // fail even though a SortedDictionary would accept them.
            for (int i = 0; i < count; i++) { ulong id = reader.ReadUInt64(); var value = new AwNationalSpiritAssignment(reader.ReadInt32(), reader.ReadInt32()); ValidateAssignment(value, session); if (!IsValidId(id) || id <= previous) throw new InvalidDataException("National spirit assignment IDs are not canonical."); previous = id; result.Add(id, value); }
            return result;
        });
    }
    /// <summary>
    /// Icons are required by default here. Sessions are refused after validation, so every
    /// assignment is written in non-session form.
    /// </summary>
    public static SortedDictionary<string, byte[]> WriteEntries(AwNationalSpiritState state, bool requireIcons = true) {
        Validate(state, null, requireIcons); if (state.IsSession) throw new InvalidDataException("Active national spirit sessions cannot be written as scenario entries.");
        // Entries are ordered by ordinal name, and the system entry is always included.
        var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { [SystemEntry] = WriteSystem() };
        foreach (var definition in state.Definitions) entries.Add(DefinitionEntry(definition.Key), WriteDefinition(definition.Value));
        foreach (var icon in state.Icons) entries.Add(IconEntry(icon.Key), WriteIcon(icon.Key, icon.Value));
        foreach (var country in state.Assignments) entries.Add(CountryEntry(country.Key), WriteAssignment(country.Key, country.Value));
        return entries;
    }
    public static AwNationalSpiritState ReadEntries(IReadOnlyDictionary<string, byte[]> entries, AwNationalSpiritState inherited = null, bool requireIcons = false) {
        // Starts from a full copy of the inherited state, icons included, or from an empty state.
        // Entries replace items by key but never remove any.
        var state = inherited != null ? inherited.Clone(true) : AwNationalSpiritDefaults.Create();
        // Names that match no known pattern are skipped.
        foreach (var entry in entries) {
            if (entry.Key == SystemEntry) { ReadSystem(entry.Value); continue; }
            // The ID in the entry name must equal the ID inside the payload.
            if (TryNationalSpiritId(entry.Key, DefinitionPrefix, out ulong id)) { var definition = ReadDefinition(entry.Value); if (definition.Id != id) throw new InvalidDataException("National spirit definition entry ID does not match its payload."); state.Definitions[id] = definition; continue; }
            if (TryNationalSpiritId(entry.Key, IconPrefix, out id)) { state.Icons[id] = ReadIcon(entry.Value, id); continue; }
            if (TryCountryId(entry.Key, out ushort countryId)) state.Assignments[countryId] = ReadAssignment(entry.Value, countryId);
        }
        // The final check catches problems across entries, such as an icon without a definition or
        // an assignment to an unknown definition.
        Validate(state, null, requireIcons); return state;
    }
    public static byte[] WriteSnapshot(AwNationalSpiritState state, bool includeIcons = true) {
        Validate(state, null, false);
        int version = Version;
        // A single flagged definition raises the whole snapshot to version 2.
        foreach (AwNationalSpiritDefinition definition in state.Definitions.Values)
            if (definition.ProhibitAviation) { version = AviationRestrictionVersion; break; }
        byte[] bytes = Write(SnapshotMagic, writer => {
            // Layout is the icons flag, the session flag, then length-prefixed definition
            // payloads.
            writer.Write(includeIcons); writer.Write(state.IsSession); writer.Write(state.Definitions.Count);
            foreach (var d in state.Definitions) { byte[] payload = WriteDefinition(d.Value); writer.Write(payload.Length); writer.Write(payload); }
            writer.Write(includeIcons ? state.Icons.Count : 0);
            // Icons are written as the ID and raw pixels with no length, because their size is
            // fixed.
            if (includeIcons) foreach (var i in state.Icons) { writer.Write(i.Key); writer.Write(i.Value); }
            writer.Write(state.Assignments.Count);
            // The country key is also stored outside the payload, so ReadSnapshot can check key
            // order before parsing. ReadAssignment then checks that it matches the embedded one.
            foreach (var c in state.Assignments) { byte[] payload = WriteAssignment(c.Key, c.Value, state.IsSession); writer.Write(c.Key); writer.Write(payload.Length); writer.Write(payload); }
        }, version);
        if (bytes.Length > MaximumSnapshotBytes) throw new InvalidDataException("National spirit snapshot is too large.");
        return bytes;
    }
    public static AwNationalSpiritState ReadSnapshot(byte[] bytes) {
        // A null or empty snapshot yields a fresh empty state rather than an error.
        if (bytes == null || bytes.Length == 0) return AwNationalSpiritDefaults.Create();
        return Read(bytes, SnapshotMagic, MaximumSnapshotBytes, reader => {
            var state = new AwNationalSpiritState { IncludesIcons = reader.ReadBoolean(), IsSession = reader.ReadBoolean() };
            int definitions = reader.ReadInt32(); if (definitions is < 0 or > MaximumDefinitions) throw new InvalidDataException("National spirit catalog count is invalid.");
            ulong previous = 0;
            // Each definition payload must be 64 to 10000 bytes and fit in the remaining data. IDs
            // must rise strictly.
            for (int i = 0; i < definitions; i++) { int length = reader.ReadInt32(); if (length < 64 || length > 10000 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("National spirit definition length is invalid."); var definition = ReadDefinition(reader.ReadBytes(length)); if (definition.Id <= previous) throw new InvalidDataException("National spirit definitions are not canonical."); previous = definition.Id; state.Definitions.Add(definition.Id, definition); }
            // There can be no more icons than definitions, none unless the icons flag is set, and
            // all of them must fit in the remaining bytes. Example: 2 icons need 393,232 bytes.
            int icons = reader.ReadInt32(); if (icons < 0 || icons > definitions || (!state.IncludesIcons && icons != 0) || icons * (IconPixelBytes + 8L) > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("National spirit icon count is invalid.");
            // The earlier remaining-bytes check ensures each ReadBytes call returns full pixel
            // data. Validate later ties each icon to a definition.
            previous = 0; for (int i = 0; i < icons; i++) { ulong id = reader.ReadUInt64(); if (id <= previous) throw new InvalidDataException("National spirit icons are not canonical."); previous = id; state.Icons.Add(id, reader.ReadBytes(IconPixelBytes)); }
            // Each country needs at least 21 bytes, so the count is checked against the remaining
            // data before reading.
            int countries = reader.ReadInt32(); if (countries < 0 || countries > ushort.MaxValue || countries * 21L > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("National spirit country count is invalid.");
            ushort previousCountry = 0;
            // Country keys must rise strictly. A payload is 15 bytes (no assignments) to 1039
            // bytes (64 assignments).
            for (int i = 0; i < countries; i++) { ushort id = reader.ReadUInt16(); int length = reader.ReadInt32(); if (id <= previousCountry || length < 15 || length > 15 + MaximumPerCountry * 16 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("National spirit country payload is invalid."); previousCountry = id; state.Assignments.Add(id, ReadAssignment(reader.ReadBytes(length), id, state.IsSession)); }
            // Checks references across sections, such as assignments to known definitions, and the
            // total size limits.
            Validate(state, null, false); return state;
        }, AviationRestrictionVersion);
    }
}
/// <summary>
/// A definition record. Modifiers starts as an 11-element zero array, which ReadDefinition fills in
/// place.
/// </summary>
public sealed class AwNationalSpiritDefinition {
    public ulong Id { get; set; } public string EnglishName { get; set; } = string.Empty; public string EnglishDescription { get; set; } = string.Empty;
    public int[] Modifiers { get; set; } = new int[AwNationalSpiritCodec.ModifierCount]; public int DefaultDurationDays { get; set; } public bool ProhibitAviation { get; set; }
    /// <summary>
    /// The modifier array is copied, so editing the clone's values leaves the original unchanged.
    /// </summary>
    public AwNationalSpiritDefinition Clone() { return new AwNationalSpiritDefinition { Id = Id, EnglishName = EnglishName, EnglishDescription = EnglishDescription, Modifiers = Modifiers != null ? (int[])Modifiers.Clone() : null, DefaultDurationDays = DefaultDurationDays, ProhibitAviation = ProhibitAviation }; }
}
/// <summary>
/// Days are signed ints. ExpiresAtDay defaults to 0, the only value allowed outside a session.
/// Equality compares both fields.
/// </summary>
public readonly struct AwNationalSpiritAssignment : IEquatable<AwNationalSpiritAssignment> {
    public readonly int DurationDays; public readonly int ExpiresAtDay;
    public AwNationalSpiritAssignment(int durationDays, int expiresAtDay = 0) { DurationDays = durationDays; ExpiresAtDay = expiresAtDay; }
    public bool Equals(AwNationalSpiritAssignment other) { return DurationDays == other.DurationDays && ExpiresAtDay == other.ExpiresAtDay; }
    public override bool Equals(object obj) { return obj is AwNationalSpiritAssignment other && Equals(other); }
    public override int GetHashCode() { return HashCode.Combine(DurationDays, ExpiresAtDay); }
}
/// <summary>
/// Sorted dictionaries make iteration ascending, which the snapshot reader requires and which makes
/// output independent of insertion order.
/// </summary>
public sealed class AwNationalSpiritState {
    public SortedDictionary<ulong, AwNationalSpiritDefinition> Definitions { get; } = new();
    public SortedDictionary<ulong, byte[]> Icons { get; } = new();
    public SortedDictionary<ushort, SortedDictionary<ulong, AwNationalSpiritAssignment>> Assignments { get; } = new();
    public bool IncludesIcons { get; set; } = true;
    public bool IsSession { get; set; }
    /// <summary>
    /// IncludesIcons stays true only if both the argument and the source allow it. Icon byte arrays
    /// are shared with the source, not copied. Each country's assignment dictionary is rebuilt, and
    /// its struct values are copied.
    /// </summary>
    public AwNationalSpiritState Clone(bool includeIcons = true) {
        var result = new AwNationalSpiritState { IncludesIcons = includeIcons && IncludesIcons, IsSession = IsSession };
        foreach (var item in Definitions) result.Definitions.Add(item.Key, item.Value.Clone());
        if (includeIcons) foreach (var item in Icons) result.Icons.Add(item.Key, item.Value);
        foreach (var item in Assignments) result.Assignments.Add(item.Key, new SortedDictionary<ulong, AwNationalSpiritAssignment>(item.Value));
        return result;
    }
}
public static class AwNationalSpiritDefaults {
    public static AwNationalSpiritState Create() => new AwNationalSpiritState();
    /// <summary>
    /// Draws 8 random bytes and clears the top bit, giving 0 to 2^63−1. It retries when the value
    /// is below 1024 or already used, and throws after 64 failed attempts. Any returned ID passes
    /// IsValidId.
    /// </summary>
    public static ulong CreateCustomId(AwNationalSpiritState state) {
        using var generator = RandomNumberGenerator.Create(); byte[] bytes = new byte[8];
        for (int attempt = 0; attempt < 64; attempt++) { generator.GetBytes(bytes); ulong id = BitConverter.ToUInt64(bytes, 0) & long.MaxValue; if (id >= 1024 && !state.Definitions.ContainsKey(id)) return id; }
        throw new InvalidOperationException("Could not allocate a national spirit ID.");
    }
}
