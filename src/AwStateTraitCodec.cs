/*
 * Encodes and decodes the state-trait catalog, its icons and per-country assignments, both as
 * separately named scenario entries and as one snapshot blob, and rejects non-canonical input on
 * read. Every payload goes through the private Write and Read helpers. They frame it with a magic
 * number and a version, and on read they check the version range and require that the payload is
 * consumed to its last byte. Validate is the shared gate: WriteEntries and WriteSnapshot call it
 * before writing, and ReadEntries and ReadSnapshot call it after every piece is loaded, so
 * references between icons, assignments and definitions are checked only on the complete state.
 * Each definition payload uses the lowest format version that can hold its non-default fields.
 * AwStateTraitAiBehavior and AwStateTraitDefinition are the mutable records these methods fill and
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Defines the canonical scenario-local entries and strict native payloads for AW state traits.
/// </summary>
public static class AwStateTraitCodec {
    /// <summary>
    /// No byte-order mark is emitted, and encoding or decoding invalid UTF-16 or UTF-8 throws
    /// instead of substituting characters; ValidateText and ReadText depend on that throwing
    /// behaviour.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Singleton scenario entry.
    /// </summary>
    public const string SystemEntry = "national_spirit_system.bin";

    public const string PlayerEntry = "player_national_spirits.bin";

    /// <summary>
    /// One definition, canonically named entry per state trait.
    /// </summary>
    public const string DefinitionPrefix = "national_spirit_definition_";

    /// <summary>
    /// Icon prefix. Icons share each definition ID.
    /// </summary>
    public const string IconPrefix = "national_spirit_icon_";

    /// <summary>
    /// One optional entry per country, using its canonical five-digit decimal identifier.
    /// </summary>
    public const string CountryPrefix = "country_national_spirits_";

    /// <summary>
    /// Number of modifiers stored by the native format.
    /// </summary>
    public const int ModifierCount = 11;

    /// <summary>
    /// Product ceiling for the state trait catalog.
    /// </summary>
    public const int MaximumDefinitions = 256;

    /// <summary>
    /// Product ceiling for concurrently active traits on one country.
    /// </summary>
    public const int MaximumPerCountry = 64;

    /// <summary>
    /// Maximum finite state-trait lifetime, in simulation days.
    /// </summary>
    public const int MaximumDurationDays = 1000000;

    /// <summary>
    /// Required square RGB24 icon dimension.
    /// </summary>
    public const int IconSize = 256;

    /// <summary>
    /// Required square RGB24 icon pixel-data length (256 x 256 pixels x 3 bytes per pixel).
    /// </summary>
    public const int IconPixelBytes = IconSize * IconSize * 3;

    /// <summary>
    /// Square RGBA32 icon pixel-data length (256 x 256 pixels x 4 bytes per pixel).
    /// </summary>
    public const int IconRgbaPixelBytes = IconSize * IconSize * 4;
    /// <summary>
    /// ReadIcon sizes its entry limit from this value, so the larger RGBA32 length bounds both icon
    /// formats.
    /// </summary>
    public const int MaximumIconPixelBytes = IconRgbaPixelBytes;

    /// <summary>
    /// Upper bound for a serialized state trait snapshot, icons included.
    /// </summary>
    public const int MaximumSnapshotBytes = 68157440;

    /// <summary>
    /// Validate compares its estimate of definition and assignment bytes, icons excluded, against
    /// this ceiling.
    /// </summary>
    public const int MaximumGameplayBytes = 16777216;

    /// <summary>
    /// Each entry kind has its own magic, and Read rejects a payload whose first four bytes differ,
    /// so one kind of entry cannot be decoded as another.
    /// </summary>
    private const int SystemMagic = 0x41575353;
    private const int DefinitionMagic = 0x41575344;
    private const int IconMagic = 0x41575349;
    private const int CountryMagic = 0x41575343;
    private const int SnapshotMagic = 0x41575350;
    /// <summary>
    /// Version is the lowest version that Read accepts for every entry kind, and the default that
    /// Write stamps.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Definition versions 2 to 4 are cumulative: each adds fields after those of the version
    /// before it.
    /// </summary>
    private const int AviationRestrictionVersion = 2;
    private const int AiBehaviorVersion = 3;
    private const int CombatBonusVersion = 4;
    private const int AlphaIconSnapshotVersion = 5;
    /// <summary>
    /// This is the icon entry's own version counter, separate from the definition versions, even
    /// though it shares the value 2 with AviationRestrictionVersion.
    /// </summary>
    private const int RgbaIconVersion = 2;
    /// <summary>
    /// These bounds apply to AttackBonus and DefenseBonus; the modifier loop in ValidateDefinition
    /// uses the same 40000 ceiling as a literal.
    /// </summary>
    public const int MinimumCombatBonus = -8000;
    public const int MaximumCombatBonus = 40000;
    /// <summary>
    /// The ID is always written as 16 lowercase hex digits, which is the only form TryStateTraitId
    /// accepts back.
    /// </summary>
    public static string DefinitionEntry(ulong id) {
        return DefinitionPrefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin";
    }

    public static string IconEntry(ulong id) {
        return IconPrefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin";
    }

    /// <summary>
    /// For example, country 42 gives "country_national_spirits_00042.bin".
    /// </summary>
    public static string CountryEntry(ushort id) {
        return CountryPrefix + id.ToString("D5", CultureInfo.InvariantCulture) + ".bin";
    }

    /// <summary>
    /// Parses only a canonical, non-reserved state-trait identifier.
    /// </summary>
    public static bool TryStateTraitId(string name, string prefix, out ulong id) {
        // The expected length is the prefix plus 16 hex digits plus ".bin". The closing string
        // comparison is needed because hex parsing also accepts uppercase digits, and only the
        // lowercase form re-formatted by "x16" matches. For example, "...0000000000000ABC.bin"
        // parses but is rejected.
        id = 0;
        if (name == null || name.Length != prefix.Length + 20 || !name.StartsWith(prefix, StringComparison.Ordinal)
            || !name.EndsWith(".bin", StringComparison.Ordinal) || !ulong.TryParse(
                name.Substring(prefix.Length, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                out id) || !IsValidId(id))
            return false;
        return name == prefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin";
    }

    public static bool TryCountryId(string name, out ushort id) {
        // NumberStyles.None rejects signs and whitespace, and the re-formatting comparison after
        // the parse enforces exactly five zero-padded digits; country 0 is refused outright.
        id = 0;
        if (name == null || name.Length != CountryPrefix.Length + 9 ||
            !name.StartsWith(CountryPrefix, StringComparison.Ordinal) ||
            !name.EndsWith(".bin", StringComparison.Ordinal) ||
            !ushort.TryParse(name.Substring(CountryPrefix.Length, 5), NumberStyles.None,
                CultureInfo.InvariantCulture, out id) || id == 0)
            return false;
        return name == CountryEntry(id);
    }

    /// <summary>
    /// The match is exact: a name is an entry only in its canonical spelling with a valid ID. Any
    /// other name, including PlayerEntry, is not recognised here.
    /// </summary>
    public static bool IsEntry(string name) {
        ulong id;
        return name == SystemEntry || TryStateTraitId(name, DefinitionPrefix, out id) ||
            TryStateTraitId(name, IconPrefix, out id) || TryCountryId(name, out ushort country);
    }

    public static bool IsValidId(ulong id) {
        // IDs below 1024 and above long.MaxValue are refused, so an ID always fits a signed 64-bit
        // value.
        return id >= 1024 && id <= long.MaxValue;
    }

    /// <summary>
    /// Validates through native-compatible decoded state. Set requireIcons for custom scenario save/export.
    /// </summary>
    public static void Validate(AwStateTraitState state, ISet<ushort> countries = null, bool requireIcons = false) {
        // Icons are counted separately from definitions, but the icon loop below also requires
        // every icon to belong to a definition.
        if (state == null || state.Definitions.Count > MaximumDefinitions || state.Icons.Count > MaximumDefinitions)
            throw new InvalidDataException("State trait catalog size is invalid.");
        foreach (KeyValuePair<ulong, AwStateTraitDefinition> definition in state.Definitions) {
            // ValidateDefinition runs before the key comparison, so a null record throws as an
            // invalid ID rather than a null reference.
            ValidateDefinition(definition.Value);
            if (definition.Key != definition.Value.Id)
                throw new InvalidDataException("State trait ID does not match its record.");
            if (requireIcons && !state.Icons.ContainsKey(definition.Key))
                throw new InvalidDataException("State trait icon is missing: " + definition.Value.EnglishName);
        }

        long iconBytes = 0;
        foreach (KeyValuePair<ulong, byte[]> icon in state.Icons) {
            if (!state.Definitions.ContainsKey(icon.Key) || !IsValidIconPixels(icon.Value))
                throw new InvalidDataException("State trait icon must contain 256 x 256 RGB24 or RGBA32 pixels.");
            // Each icon counts its pixel length plus 8 bytes for the ulong ID that precedes it in
            // a snapshot.
            iconBytes += icon.Value.Length + 8L;
        }

        if (state.Assignments.Count > ushort.MaxValue)
            throw new InvalidDataException("Too many country state trait assignments.");
        long assignmentBytes = 0;
        foreach (KeyValuePair<ushort,
            SortedDictionary<ulong, AwStateTraitAssignment>> entry in state.Assignments) {
            if (entry.Key == 0)
                throw new InvalidDataException("Country state trait assignment has invalid countryId=0.");
            // The country set is optional; with null, as every caller in this class passes, any
            // nonzero country ID is accepted.
            if (countries != null && !countries.Contains(entry.Key)) {
                throw new InvalidDataException("Country state trait assignment references missing countryId=" +
                    entry.Key.ToString(CultureInfo.InvariantCulture) + ".");
            }
            if (entry.Value == null || entry.Value.Count > MaximumPerCountry) {
                throw new InvalidDataException("Country state trait assignment is invalid for countryId=" +
                    entry.Key.ToString(CultureInfo.InvariantCulture) + ".");
            }
            // 21 bytes per country is the snapshot framing (2-byte ID, 4-byte length) plus the
            // 15-byte assignment header, and each trait adds 16 bytes. Example: 65535 countries
            // with 64 traits each is 65535 × 1045 = 68,484,075 bytes, far above
            // MaximumGameplayBytes, so the size check below limits assignments well before the
            // count limits do.
            assignmentBytes += 21L + entry.Value.Count * 16L;
            foreach (KeyValuePair<ulong, AwStateTraitAssignment> pair in entry.Value) {
                if (!state.Definitions.ContainsKey(pair.Key))
                    throw new InvalidDataException("A state trait reference is missing.");
                // The session flag of the whole state selects the expiry rules for every
                // assignment.
                ValidateAssignment(pair.Value, state.IsSession);
            }
        }

        // 10005 bytes are reserved per definition plus a fixed 1024; with 256 definitions that is
        // 2,562,304 bytes. Icons are then added on top for the snapshot ceiling.
        long catalogBytes = state.Definitions.Count * 10005L + 1024L;
        long gameplayBytes = assignmentBytes + catalogBytes;
        if (gameplayBytes > MaximumGameplayBytes || gameplayBytes + iconBytes > MaximumSnapshotBytes)
            throw new InvalidDataException("State trait state exceeds its total size limit.");
    }

    private static bool IsValidIconPixels(byte[] pixels) {
        // Only the byte length is checked, 196,608 for RGB24 or 262,144 for RGBA32; the pixel
        // contents are not inspected.
        return pixels != null && (pixels.Length == IconPixelBytes || pixels.Length == IconRgbaPixelBytes);
    }

    public static void ValidateDefinition(AwStateTraitDefinition definition) {
        if (definition == null || !IsValidId(definition.Id))
            throw new InvalidDataException("State trait ID is invalid.");
        // Zero passes here, and MaximumDurationDays is inclusive.
        if (definition.DefaultDurationDays < 0 || definition.DefaultDurationDays > MaximumDurationDays)
            throw new InvalidDataException("State trait duration is invalid.");
        // Names need 1 to 80 characters and cannot be all whitespace; descriptions may be empty
        // and hold up to 2048. These counts are UTF-16 code units.
        ValidateText(definition.EnglishName, 1, 80);
        ValidateText(definition.EnglishDescription, 0, 2048);
        if (definition.Modifiers == null || definition.Modifiers.Length != ModifierCount)
            throw new InvalidDataException("State trait modifier count is invalid.");
        if (definition.AttackBonus < MinimumCombatBonus || definition.AttackBonus > MaximumCombatBonus ||
            definition.DefenseBonus < MinimumCombatBonus || definition.DefenseBonus > MaximumCombatBonus)
            throw new InvalidDataException("State trait combat bonus is outside its supported range.");
        if (definition.IfAiControlled == null)
            throw new InvalidDataException("State trait AI behavior is missing.");
        // Each of the twelve axes is read through Get with the cast index 0 to 11. Each value must
        // lie within ±MaximumShift, which also keeps it inside the sbyte that WriteDefinition
        // stores.
        for (int axis = 0; axis < 12; axis++) {
            int value = definition.IfAiControlled.Get((AwStateTraitAiAxis)axis);
            if (value < -AwStateTraitAiBehavior.MaximumShift || value > AwStateTraitAiBehavior.MaximumShift)
                throw new InvalidDataException(
                    "State trait AI behavior priorities must be between -50 and 50.");
        }
        for (int i = 0; i < ModifierCount; i++) {
            // Modifiers 3 through 9 have a floor of -8000 and the others -10000. All of them share
            // the 40000 ceiling.
            bool isCost = i >= 3 && i <= 9;
            int minimum = isCost ? -8000 : -10000;
            if (definition.Modifiers[i] < minimum || definition.Modifiers[i] > 40000) {
                throw new InvalidDataException("State trait modifier is outside its supported range.");
            }
        }
    }

    private static void ValidateText(string text, int minimum, int maximum) {
        // The whitespace test applies only when a minimum length is required, so an empty
        // description passes.
        if (text == null || text.Length < minimum || text.Length > maximum ||
            (minimum > 0 && string.IsNullOrWhiteSpace(text))) {
            throw new InvalidDataException("State trait text length is invalid.");
        }
        foreach (char c in text) {
            // Newline, carriage return and tab are the only control characters allowed, and angle
            // brackets are refused as well.
            if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')
                throw new InvalidDataException("State trait text must be plain text.");
            if (c == '<' || c == '>')
                throw new InvalidDataException("State trait text must be plain text.");
        }
        // The byte count is discarded. The call is kept because the throwing encoder raises an
        // exception on an unpaired surrogate, and that rejects text that WriteText could not
        // encode.
        Utf8.GetByteCount(text);
    }

    /// <summary>
    /// Every payload starts with the 4-byte magic and the 4-byte version, both little-endian from
    /// BinaryWriter. The array is copied out while the writer is still open.
    /// </summary>
    private static byte[] Write(int magic, Action<BinaryWriter> content, int version = Version) {
        using (MemoryStream output = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(output, Utf8, true)) {
            writer.Write(magic);
            writer.Write(version);
            content(writer);
            return output.ToArray();
        }
    }

    private static T Read<T>(byte[] bytes, int magic, int maximumBytes, Func<BinaryReader, T> content,
        int maximumVersion = Version) {
        // Every payload must at least hold its 8-byte header, and each caller passes its own upper
        // limit.
        if (bytes == null || bytes.Length < 8 || bytes.Length > maximumBytes)
            throw new InvalidDataException("State trait entry size is invalid.");
        using (MemoryStream input = new MemoryStream(bytes, false))
        using (BinaryReader reader = new BinaryReader(input, Utf8, true)) {
            int storedMagic = reader.ReadInt32();
            int storedVersion = reader.ReadInt32();
            // Versions from 1 up to the caller's maximum are accepted. Callers that need the
            // stored version read it again from byte offset 4 themselves.
            if (storedMagic != magic || storedVersion < Version || storedVersion > maximumVersion)
                throw new InvalidDataException("State trait format version is invalid.");
            T value = content(reader);
            // Any bytes left after the content delegate returns are rejected, so a payload has
            // exactly one valid length for its contents.
            if (input.Position != input.Length)
                throw new InvalidDataException("State trait entry contains trailing data.");
            return value;
        }
    }

    private static void WriteText(BinaryWriter writer, string value) {
        // The text is written as a 4-byte byte-count prefix followed by the UTF-8 bytes, without
        // the terminator or 7-bit length that BinaryWriter.Write(string) would use.
        byte[] bytes = Utf8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static string ReadText(BinaryReader reader, int maximumCharacters) {
        int length = reader.ReadInt32();
        // The byte length is capped at 4 bytes per allowed character and at the bytes remaining in
        // the stream, so a corrupt prefix cannot force a huge allocation. The exact character
        // limit is enforced later by ValidateDefinition.
        if (length < 0 || length > maximumCharacters * 4 ||
            length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("State trait text payload is invalid.");
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        // The throwing decoder rejects invalid UTF-8 here.
        return Utf8.GetString(bytes);
    }

    public static byte[] WriteSystem() {
        // The system entry has no content beyond a zero flags word, 12 bytes in all, which is also
        // the size limit ReadSystem passes.
        return Write(SystemMagic, delegate(BinaryWriter writer) { writer.Write(0); });
    }

    public static void ReadSystem(byte[] bytes) {
        // The result is discarded; the call only checks the header and that the flags word is
        // zero.
        Read(bytes, SystemMagic, 12, delegate(BinaryReader reader) {
            if (reader.ReadInt32() != 0)
                throw new InvalidDataException("State trait system flags are invalid.");
            return true;
        });
    }

    private static void ValidateAssignment(AwStateTraitAssignment value, bool session) {
        // Outside a session ExpiresAtDay must be 0. In a session a zero duration requires a zero
        // expiry, and a nonzero duration requires ExpiresAtDay greater than DurationDays. Example:
        // duration 30 with expiry 30 is rejected, while expiry 31 passes.
        if (value.DurationDays < 0 || value.DurationDays > MaximumDurationDays || value.ExpiresAtDay < 0 ||
            (!session && value.ExpiresAtDay != 0) ||
            (session && ((value.DurationDays == 0 && value.ExpiresAtDay != 0) ||
                (value.DurationDays != 0 && value.ExpiresAtDay <= value.DurationDays)))) {
            throw new InvalidDataException("State trait duration or expiration is invalid.");
        }
    }

    public static byte[] WriteDefinition(AwStateTraitDefinition definition) {
        // Validating first also ensures IfAiControlled is non-null before ResolveDefinitionVersion
        // reads it.
        ValidateDefinition(definition);
        int version = ResolveDefinitionVersion(definition);
        return Write(
            DefinitionMagic,
            delegate(BinaryWriter writer) {
            writer.Write(definition.Id);
            WriteText(writer, definition.EnglishName);
            WriteText(writer, definition.EnglishDescription);
            // Exactly ModifierCount values are written, since validation fixed the array length at
            // 11.
            foreach (int value in definition.Modifiers)
                writer.Write(value);
            writer.Write(definition.DefaultDurationDays);
            // Fields are appended in version order, and ReadDefinition reads them under the same
            // thresholds. A change to the order or the conditions must be made in both methods
            // together.
            if (version >= AviationRestrictionVersion)
                writer.Write((byte)(definition.ProhibitAviation ? 1 : 0));
            if (version >= AiBehaviorVersion) {
                for (int axis = 0; axis < 12; axis++)
                    writer.Write((sbyte)definition.IfAiControlled.Get((AwStateTraitAiAxis)axis));
            }
            if (version >= CombatBonusVersion) {
                writer.Write(definition.AttackBonus);
                writer.Write(definition.DefenseBonus);
            }
        }, version);
    }

    private static int ResolveDefinitionVersion(AwStateTraitDefinition definition) {
        // The highest feature present wins, and lower-version fields are still written at that
        // version. Example: a trait with only ProhibitAviation set is version 2; a nonzero
        // AttackBonus makes it version 4, which also writes the aviation byte and twelve zero AI
        // bytes.
        if (definition.AttackBonus != 0 || definition.DefenseBonus != 0)
            return CombatBonusVersion;
        if (!definition.IfAiControlled.IsNeutral())
            return AiBehaviorVersion;
        return definition.ProhibitAviation ? AviationRestrictionVersion : Version;
    }

    public static AwStateTraitDefinition ReadDefinition(byte[] bytes) {
        // 10000 bytes bound a definition entry, and ReadSnapshot applies the same bound to
        // embedded definitions.
        return Read(bytes, DefinitionMagic, 10000, delegate(BinaryReader reader) {
            AwStateTraitDefinition definition = new AwStateTraitDefinition();
            definition.Id = reader.ReadUInt64();
            definition.EnglishName = ReadText(reader, 80);
            definition.EnglishDescription = ReadText(reader, 2048);
            for (int i = 0; i < ModifierCount; i++)
                definition.Modifiers[i] = reader.ReadInt32();
            definition.DefaultDurationDays = reader.ReadInt32();
            // The version comes from the raw header, because Read has already consumed it. Fields
            // added in later versions keep their defaults when absent, so older payloads decode as
            // false aviation, neutral AI and zero bonuses.
            int storedVersion = BitConverter.ToInt32(bytes, 4);
            if (storedVersion >= AviationRestrictionVersion) {
                byte value = reader.ReadByte();
                // Only 0 and 1 are accepted, so each flag value has one byte encoding.
                if (value > 1)
                    throw new InvalidDataException("State trait aviation restriction is invalid.");
                definition.ProhibitAviation = value != 0;
            }
            if (storedVersion >= AiBehaviorVersion) {
                for (int axis = 0; axis < 12; axis++)
                    definition.IfAiControlled.Set((AwStateTraitAiAxis)axis, reader.ReadSByte());
            }
            if (storedVersion >= CombatBonusVersion) {
                definition.AttackBonus = reader.ReadInt32();
                definition.DefenseBonus = reader.ReadInt32();
            }
            // Range checks run after decoding, so a payload with a well-formed structure but
            // out-of-range values still fails.
            ValidateDefinition(definition);
            return definition;
        }, CombatBonusVersion);
    }

    public static byte[] WriteIcon(ulong id, byte[] pixels) {
        if (!IsValidId(id) || !IsValidIconPixels(pixels))
            throw new InvalidDataException("Select a 256 x 256 RGB24 or RGBA32 state trait icon.");
        // The pixel length decides the icon version: 1 for RGB24, 2 for RGBA32.
        int version = pixels.Length == IconRgbaPixelBytes ? RgbaIconVersion : Version;
        return Write(IconMagic, delegate(BinaryWriter writer) {
            // The header after the 8-byte frame is the ID, the width, the height and the pixel
            // length: 20 more bytes, so the frame totals 28, which ReadIcon adds to its size
            // limit.
            writer.Write(id);
            writer.Write(IconSize);
            writer.Write(IconSize);
            writer.Write(pixels.Length);
            writer.Write(pixels);
        }, version);
    }

    public static byte[] ReadIcon(byte[] bytes, ulong expectedId) {
        // The version is peeked before Read runs, because the expected pixel length depends on it;
        // an unsupported version is then refused by Read itself.
        int storedVersion = bytes != null && bytes.Length >= 8 ? BitConverter.ToInt32(bytes, 4) : 0;
        return Read(bytes, IconMagic, MaximumIconPixelBytes + 28, delegate(BinaryReader reader) {
            int expectedLength = storedVersion == Version ? IconPixelBytes :
                storedVersion == RgbaIconVersion ? IconRgbaPixelBytes : 0;
            // Every header field must match exactly: the caller's ID, 256 for both dimensions, and
            // the length that the version implies.
            if (reader.ReadUInt64() != expectedId || !IsValidId(expectedId) ||
                reader.ReadInt32() != IconSize || reader.ReadInt32() != IconSize ||
                reader.ReadInt32() != expectedLength) {
                throw new InvalidDataException("State trait icon header is invalid.");
            }
            byte[] pixels = reader.ReadBytes(expectedLength);
            if (pixels.Length != expectedLength) throw new EndOfStreamException();
            return pixels;
        }, RgbaIconVersion);
    }

    public static byte[] WriteAssignment(ushort countryId, SortedDictionary<ulong, AwStateTraitAssignment> assignments,
        bool session = false) {
        // Only the count and the country ID are checked here. Each assignment's ID and timing are
        // checked during the write loop, so an invalid pair throws while writing.
        if (countryId == 0 || assignments == null || assignments.Count > MaximumPerCountry)
            throw new InvalidDataException("Country state trait assignment is invalid.");
        return Write(
            CountryMagic, delegate(BinaryWriter writer) {
            writer.Write(countryId);
            // The session flag is stored so that ReadAssignment can refuse a payload read under
            // the other mode.
            writer.Write(session);
            writer.Write(assignments.Count);
            // SortedDictionary enumerates in ascending ID order, which is the strictly increasing
            // order that ReadAssignment requires. Each record is 8 + 4 + 4 = 16 bytes.
            foreach (KeyValuePair<ulong, AwStateTraitAssignment> pair in assignments) {
                if (!IsValidId(pair.Key)) throw new InvalidDataException("State trait ID is invalid.");
                ValidateAssignment(pair.Value, session);
                writer.Write(pair.Key);
                writer.Write(pair.Value.DurationDays);
                writer.Write(pair.Value.ExpiresAtDay);
            }
        });
    }

    public static SortedDictionary<ulong, AwStateTraitAssignment> ReadAssignment(byte[] bytes,
        ushort expectedCountryId,
        bool session = false) {
        // The size limit is the 15-byte header (8-byte frame, 2-byte country, 1-byte flag, 4-byte
        // count) plus 16 bytes for each of at most 64 traits, which is 1039 bytes.
        return Read(bytes, CountryMagic, 15 + 16 * MaximumPerCountry, delegate(BinaryReader reader) {
            if (reader.ReadUInt16() != expectedCountryId || expectedCountryId == 0 || reader.ReadBoolean() != session)
                throw new InvalidDataException("Country state trait assignment header is invalid.");
            int count = reader.ReadInt32();
            // The remaining bytes must equal count × 16 exactly. Example: count 3 needs exactly 48
            // bytes left, so a short or padded payload fails before any record is read.
            if (count < 0 || count > MaximumPerCountry ||
                count * 16L != reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("State trait assignment count is invalid.");
            SortedDictionary<ulong, AwStateTraitAssignment> result = new SortedDictionary<ulong, AwStateTraitAssignment
            >();
            ulong previous = 0;
            for (int i = 0; i < count; i++) {
                ulong id = reader.ReadUInt64();
                // The constructor takes the duration first and then the expiry, the same order
                // that WriteAssignment writes them.
                AwStateTraitAssignment value = new AwStateTraitAssignment(reader.ReadInt32(), reader.ReadInt32());
                ValidateAssignment(value, session);
                // IDs must strictly increase, which rules out duplicates and is what keeps the
                // encoding canonical.
                if (!IsValidId(id) || id <= previous)
                    throw new InvalidDataException("State trait assignment IDs are not canonical.");
                previous = id;
                result.Add(id, value);
            }
            return result;
        });
    }

    public static SortedDictionary<string, byte[]> WriteEntries(AwStateTraitState state,
        bool requireIcons = true) {
        // Icons are required by default here, unlike Validate and ReadEntries.
        Validate(state, null, requireIcons);
        // Only non-session state can be written as entries, and assignments are then written with
        // the session flag false.
        if (state.IsSession)
            throw new InvalidDataException("Active state trait sessions cannot be written as scenario entries.");
        // Entry names are keyed and ordered by ordinal comparison; the system entry is always
        // present.
        SortedDictionary<string, byte[]> result = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        result.Add(SystemEntry, WriteSystem());
        foreach (KeyValuePair<ulong, AwStateTraitDefinition> definition in state.Definitions)
            result.Add(DefinitionEntry(definition.Key), WriteDefinition(definition.Value));
        foreach (KeyValuePair<ulong, byte[]> icon in state.Icons)
            result.Add(IconEntry(icon.Key), WriteIcon(icon.Key, icon.Value));
        foreach (KeyValuePair<ushort, SortedDictionary<ulong, AwStateTraitAssignment>> assignment in
            state.Assignments)
            result.Add(CountryEntry(assignment.Key), WriteAssignment(assignment.Key, assignment.Value));
        return result;
    }

    public static AwStateTraitState ReadEntries(IReadOnlyDictionary<string, byte[]> entries,
        AwStateTraitState inherited = null,
        bool requireIcons = false) {
        // Loading starts from a clone of the inherited state or from the defaults. Entries then
        // replace matching definitions, icons and countries one key at a time, and anything not
        // named in the entries is kept.
        AwStateTraitState state = inherited != null ? inherited.Clone(true) : AwStateTraitDefaults.Create();
        // Unrecognised names, including non-canonical spellings, fall through every branch and are
        // ignored silently.
        foreach (KeyValuePair<string, byte[]> entry in entries) {
            if (entry.Key == SystemEntry) {
                ReadSystem(entry.Value);
            } else if (TryStateTraitId(entry.Key, DefinitionPrefix, out ulong definitionId)) {
                AwStateTraitDefinition definition = ReadDefinition(entry.Value);
                // The file name and the payload must agree on the ID.
                if (definition.Id != definitionId)
                    throw new InvalidDataException("State trait definition entry ID does not match its payload.");
                state.Definitions[definitionId] = definition;
            } else if (TryStateTraitId(entry.Key, IconPrefix, out ulong iconId)) {
                state.Icons[iconId] = ReadIcon(entry.Value, iconId);
            } else if (TryCountryId(entry.Key, out ushort countryId)) {
                // Assignments are always read as non-session entries.
                state.Assignments[countryId] = ReadAssignment(entry.Value, countryId);
            }
        }
        // Cross-references such as icons and assignments that point to definitions are checked
        // only here, after merging, so the enumeration order of the entries does not matter.
        Validate(state, null, requireIcons);
        return state;
    }

    public static byte[] WriteSnapshot(AwStateTraitState state, bool includeIcons = true) {
        Validate(state);
        // The snapshot version is the highest version any definition needs, raised to 5 only if
        // icons are included and at least one is RGBA32. Example: RGB24 icons with plain
        // definitions stay at version 1.
        int version = Version;
        foreach (AwStateTraitDefinition definition in state.Definitions.Values)
            version = Math.Max(version, ResolveDefinitionVersion(definition));
        if (includeIcons) {
            foreach (byte[] icon in state.Icons.Values) {
                if (icon.Length == IconRgbaPixelBytes) {
                    version = Math.Max(version, AlphaIconSnapshotVersion);
                    break;
                }
            }
        }
        byte[] snapshot = Write(SnapshotMagic, delegate(BinaryWriter writer) {
            // The includeIcons flag is stored so that ReadSnapshot can require an icon count of
            // zero when icons are left out.
            writer.Write(includeIcons);
            writer.Write(state.IsSession);
            writer.Write(state.Definitions.Count);
            foreach (KeyValuePair<ulong, AwStateTraitDefinition> definition in state.Definitions) {
                // Each definition is embedded as its full entry payload with a length prefix, so
                // it keeps its own version independent of the snapshot's.
                byte[] payload = WriteDefinition(definition.Value);
                writer.Write(payload.Length);
                writer.Write(payload);
            }
            writer.Write(includeIcons ? state.Icons.Count : 0);
            if (includeIcons) {
                foreach (KeyValuePair<ulong, byte[]> icon in state.Icons) {
                    writer.Write(icon.Key);
                    // Per-icon lengths are written only from version 5. Below that every icon is
                    // RGB24, because any RGBA32 icon would have raised the version, so the reader
                    // assumes the fixed RGB24 length.
                    if (version >= AlphaIconSnapshotVersion)
                        writer.Write(icon.Value.Length);
                    writer.Write(icon.Value);
                }
            }
            writer.Write(state.Assignments.Count);
            foreach (KeyValuePair<ushort, SortedDictionary<ulong, AwStateTraitAssignment>> pair in
                state.Assignments) {
                // Assignment payloads carry the state's session flag, unlike the entries that
                // WriteEntries produces.
                byte[] payload = WriteAssignment(pair.Key, pair.Value, state.IsSession);
                writer.Write(pair.Key);
                writer.Write(payload.Length);
                writer.Write(payload);
            }
        }, version);
        // Validate's estimate covers most of the size, but the actual length is checked again
        // against the same ceiling.
        if (snapshot.Length > MaximumSnapshotBytes) throw new InvalidDataException("State trait snapshot is too large.");
        return snapshot;
    }

    public static AwStateTraitState ReadSnapshot(byte[] bytes) {
        // A missing or empty snapshot is treated as the default state, not as an error.
        if (bytes == null || bytes.Length == 0) return AwStateTraitDefaults.Create();
        int snapshotVersion = bytes.Length >= 8 ? BitConverter.ToInt32(bytes, 4) : 0;
        return Read(bytes, SnapshotMagic, MaximumSnapshotBytes, delegate(BinaryReader reader) {
            // A fresh state is built, so nothing is inherited from defaults; Validate at the end
            // checks the whole result.
            AwStateTraitState state = new AwStateTraitState();
            state.IncludesIcons = reader.ReadBoolean();
            state.IsSession = reader.ReadBoolean();
            int definitionCount = reader.ReadInt32();
            if (definitionCount < 0 || definitionCount > MaximumDefinitions)
                throw new InvalidDataException("State trait catalog count is invalid.");
            ulong previous = 0;
            for (int i = 0; i < definitionCount; i++) {
                int length = reader.ReadInt32();
                // Each declared length must fit both the definition limit and the bytes still
                // unread before the read happens.
                if (length < 64 || length > 10000 || length > reader.BaseStream.Length - reader.BaseStream.Position)
                    throw new InvalidDataException("State trait definition length is invalid.");
                AwStateTraitDefinition definition = ReadDefinition(reader.ReadBytes(length));
                // Definition IDs must strictly increase across the snapshot.
                if (definition.Id <= previous)
                    throw new InvalidDataException("State trait definitions are not canonical.");
                previous = definition.Id;
                state.Definitions.Add(definition.Id, definition);
            }
            int iconCount = reader.ReadInt32();
            // Every icon entry takes at least its ID plus RGB24 pixels, and from version 5 also a
            // 4-byte length. Example: 3 icons at version 5 need at least 3 × 196,620 bytes left.
            // This bounds a corrupt count before any icon is allocated.
            long fixedIconEntryBytes = snapshotVersion >= AlphaIconSnapshotVersion ? 12L + IconPixelBytes :
                8L + IconPixelBytes;
            // There can be no more icons than definitions, and none at all when icons were left
            // out.
            if (iconCount < 0 || iconCount > definitionCount || (!state.IncludesIcons && iconCount != 0) ||
                iconCount * fixedIconEntryBytes > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("State trait icon count is invalid.");
            previous = 0;
            for (int i = 0; i < iconCount; i++) {
                ulong id = reader.ReadUInt64();
                if (id <= previous) throw new InvalidDataException("State trait icons are not canonical.");
                previous = id;
                int iconBytes = snapshotVersion >= AlphaIconSnapshotVersion ? reader.ReadInt32() : IconPixelBytes;
                // The length must be exactly one of the two icon sizes and fit in the bytes still
                // unread.
                if (iconBytes != IconPixelBytes && iconBytes != IconRgbaPixelBytes ||
                    iconBytes > reader.BaseStream.Length - reader.BaseStream.Position) {
                    throw new InvalidDataException("State trait icon payload length is invalid.");
                }
                byte[] pixels = reader.ReadBytes(iconBytes);
                if (pixels.Length != iconBytes) throw new EndOfStreamException();
                state.Icons.Add(id, pixels);
            }
            int countryCount = reader.ReadInt32();
            // 21 bytes is the smallest country record: the 2-byte ID, the 4-byte length and the
            // 15-byte empty assignment payload.
            if (countryCount < 0 || countryCount > ushort.MaxValue ||
                countryCount * 21L > reader.BaseStream.Length - reader.BaseStream.Position) {
                throw new InvalidDataException("State trait country count is invalid.");
            }
            ushort previousCountry = 0;
            for (int i = 0; i < countryCount; i++) {
                ushort id = reader.ReadUInt16();
                int length = reader.ReadInt32();
                // Country IDs must strictly increase from zero, which also rejects country 0. The
                // payload length must lie between the empty and the 64-trait assignment size.
                if (id <= previousCountry || length < 15 || length > 15 + 16 * MaximumPerCountry ||
                    length > reader.BaseStream.Length - reader.BaseStream.Position)
                    throw new InvalidDataException("State trait country payload is invalid.");
                previousCountry = id;
                // The expected country ID and the session flag passed in must match those inside
                // the embedded payload.
                state.Assignments.Add(id, ReadAssignment(reader.ReadBytes(length), id, state.IsSession));
            }
            // Icon and assignment references to definitions and the size totals are checked only
            // here, once the whole snapshot is decoded.
            Validate(state);
            return state;
        }, AlphaIconSnapshotVersion);
    }
}

/// <summary>
/// Optional bounded adjustment for the classic AI control axes while a state trait is active.
/// </summary>
public sealed class AwStateTraitAiBehavior {
    /// <summary>
    /// ValidateDefinition holds every axis within ±50, which also keeps each value inside the sbyte
    /// that WriteDefinition stores.
    /// </summary>
    public const int MaximumShift = 50;

    public int Defense {get; set;}
    public int Reserves {get; set;}
    public int Offense {get; set;}
    public int Industry {get; set;}
    public int Research {get; set;}
    public int Land {get; set;}
    public int Fleet {get; set;}
    public int Aviation {get; set;}
    public int Trade {get; set;}
    public int Alliances {get; set;}
    public int Peace {get; set;}
    public int WarInitiative {get; set;}

    /// <summary>
    /// Every axis enum value maps to one property, and any value without a case throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public int Get(AwStateTraitAiAxis axis) {
        switch (axis) {
        case AwStateTraitAiAxis.Defense: return Defense;
        case AwStateTraitAiAxis.Reserves: return Reserves;
        case AwStateTraitAiAxis.Offense: return Offense;
        case AwStateTraitAiAxis.Industry: return Industry;
        case AwStateTraitAiAxis.Research: return Research;
        case AwStateTraitAiAxis.Land: return Land;
        case AwStateTraitAiAxis.Fleet: return Fleet;
        case AwStateTraitAiAxis.Aviation: return Aviation;
        case AwStateTraitAiAxis.Trade: return Trade;
        case AwStateTraitAiAxis.Alliances: return Alliances;
        case AwStateTraitAiAxis.Peace: return Peace;
        case AwStateTraitAiAxis.WarInitiative: return WarInitiative;
        default: throw new System.ArgumentOutOfRangeException("axis");
        }
    }

    public void Set(AwStateTraitAiAxis axis, int value) {
        switch (axis) {
        case AwStateTraitAiAxis.Defense: Defense = value; break;
        case AwStateTraitAiAxis.Reserves: Reserves = value; break;
        case AwStateTraitAiAxis.Offense: Offense = value; break;
        case AwStateTraitAiAxis.Industry: Industry = value; break;
        case AwStateTraitAiAxis.Research: Research = value; break;
        case AwStateTraitAiAxis.Land: Land = value; break;
        case AwStateTraitAiAxis.Fleet: Fleet = value; break;
        case AwStateTraitAiAxis.Aviation: Aviation = value; break;
        case AwStateTraitAiAxis.Trade: Trade = value; break;
        case AwStateTraitAiAxis.Alliances: Alliances = value; break;
        case AwStateTraitAiAxis.Peace: Peace = value; break;
        case AwStateTraitAiAxis.WarInitiative: WarInitiative = value; break;
        default: throw new System.ArgumentOutOfRangeException("axis");
        }
    }

    public AwStateTraitAiBehavior Clone() {
        // All twelve properties are ints, so the shallow copy is fully independent of the
        // original.
        return (AwStateTraitAiBehavior)MemberwiseClone();
    }

    public bool IsNeutral() {
        // The codec loops over the axis enum cast from 0 to 11, and this method uses the same
        // loop. It is true only when all twelve axes are zero, and a neutral behaviour keeps a
        // definition below AiBehaviorVersion.
        for (int axis = 0; axis < 12; axis++) {
            if (Get((AwStateTraitAiAxis)axis) != 0)
                return false;
        }
        return true;
    }

    public bool HasSameValues(AwStateTraitAiBehavior other) {
        // A null argument is treated as an all-zero behaviour.
        if (other == null)
            return IsNeutral();
        for (int axis = 0; axis < 12; axis++) {
            AwStateTraitAiAxis current = (AwStateTraitAiAxis)axis;
            if (Get(current) != other.Get(current))
                return false;
        }
        return true;
    }
}

/// <summary>
/// The defaults are empty texts, eleven zero modifiers and a neutral AI behaviour, so a new
/// definition passes every check except the ID check and the rule that a name must not be empty.
/// </summary>
public sealed class AwStateTraitDefinition {
    public ulong Id {get; set;}
    public string EnglishName {get; set;} = string.Empty;
    public string EnglishDescription {get; set;} = string.Empty;
    public int[] Modifiers {get; set;} = new int[AwStateTraitCodec.ModifierCount];
    public int DefaultDurationDays {get; set;}
    public bool ProhibitAviation {get; set;}
    public int AttackBonus {get; set;}
    public int DefenseBonus {get; set;}
    public AwStateTraitAiBehavior IfAiControlled {get; set;} = new AwStateTraitAiBehavior();

    public AwStateTraitDefinition Clone() {
        // The modifiers array and the AI behaviour are copied so the clone can change them
        // independently, while the strings are shared because they are immutable. A null behaviour
        // becomes a new neutral one.
        return new AwStateTraitDefinition {
            Id = Id,
            EnglishName = EnglishName,
            EnglishDescription = EnglishDescription,
            Modifiers = Modifiers != null ? (int[])Modifiers.Clone() : null,
            DefaultDurationDays = DefaultDurationDays,
            ProhibitAviation = ProhibitAviation,
            AttackBonus = AttackBonus,
            DefenseBonus = DefenseBonus,
            IfAiControlled = IfAiControlled != null ? IfAiControlled.Clone() : new AwStateTraitAiBehavior()
        };
    }
}
