/*
 * Encodes and decodes an ideology catalog of definitions, 256×256 RGB24 icons and per-country
 * assignments, either as separate named binary entries or as one snapshot blob. Every payload
 * starts with a 32-bit magic and a version, written by Write and checked by Read, and Read also
 * rejects trailing bytes. Entry names carry the ID, and readers check the ID inside a payload
 * against the one in its name. Both entry and snapshot paths run Validate on the whole state.
 * AwIdeologyEffects sums basis-point modifiers from several sources and scales incomes and costs
 * with them.
 */
using System.Globalization;
using System.Text;

namespace ElleLia;

public static class AwIdeologyCodec
{
    public const string SystemEntry = "ideology_system.bin";
    public const string PlayerEntry = "player_ideologies.bin";
    public const string DefinitionPrefix = "ideology_definition_";
    public const string IconPrefix = "ideology_icon_";
    public const string CountryPrefix = "country_ideology_";
    /// <summary>
    /// Number of modifiers per definition, and also the number of built-in ideologies (IDs 1 to
    /// 11), so Validate's minimum catalog size equals it.
    /// </summary>
    public const int ModifierCount = 11;
    public const int MaximumDefinitions = 256;
    public const int IconSize = 256;
    /// <summary>
    /// Bytes in one icon: 256 × 256 pixels × 3 bytes = 196,608, with no row padding.
    /// </summary>
    public const int IconPixelBytes = IconSize * IconSize * 3;
    public const int MaximumSnapshotBytes = 68_157_440;
    private const int SystemMagic = 0x41574953;
    private const int DefinitionMagic = 0x41574944;
    private const int IconMagic = 0x41574949;
    private const int CountryMagic = 0x41574943;
    private const int SnapshotMagic = 0x41574950;
    private const int Version = 1;
    /// <summary>
    /// UTF-8 without a byte-order mark that throws on invalid input, so bad surrogates or byte
    /// sequences fail to encode or decode instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// The ID is padded to 16 lowercase hex digits, e.g. ID 12 gives
    /// "ideology_definition_000000000000000c.bin".
    /// </summary>
    public static string DefinitionEntry(ulong id) => DefinitionPrefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin";
    public static string IconEntry(ulong id) => IconPrefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin";
    /// <summary>
    /// The country ID is padded to five decimal digits, e.g. 42 gives "country_ideology_00042.bin".
    /// </summary>
    public static string CountryEntry(ushort id) => CountryPrefix + id.ToString("D5", CultureInfo.InvariantCulture) + ".bin";

    /// <summary>
    /// Accepts only the exact name DefinitionEntry or IconEntry would build: the prefix, 16 hex
    /// digits and ".bin" (hence prefix length + 20), with an ID that IsValidId allows.
    /// AllowHexSpecifier also parses uppercase, so the final comparison is what makes the name
    /// canonical, e.g. "…000000000000000C.bin" parses to 12 but is rejected.
    /// </summary>
    public static bool TryIdeologyId(string? name, string prefix, out ulong id)
    {
        id = 0;
        return name is not null && name.Length == prefix.Length + 20
            && name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".bin", StringComparison.Ordinal)
            && ulong.TryParse(name.AsSpan(prefix.Length, 16), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out id) && IsValidId(id)
            && name == prefix + id.ToString("x16", CultureInfo.InvariantCulture) + ".bin";
    }

    /// <summary>
    /// Needs the prefix, exactly five digits and ".bin" (prefix length + 9). NumberStyles.None
    /// admits only digits, ushort parsing rejects values such as "99999", ID 0 is refused, and the
    /// round trip through CountryEntry demands the canonical spelling.
    /// </summary>
    public static bool TryCountryId(string? name, out ushort id)
    {
        id = 0;
        return name is not null && name.Length == CountryPrefix.Length + 9
            && name.StartsWith(CountryPrefix, StringComparison.Ordinal) && name.EndsWith(".bin", StringComparison.Ordinal)
            && ushort.TryParse(name.AsSpan(CountryPrefix.Length, 5), NumberStyles.None,
                CultureInfo.InvariantCulture, out id) && id != 0
            && name == CountryEntry(id);
    }

    /// <summary>
    /// True for the system entry or any canonically named definition, icon or country entry.
    /// </summary>
    public static bool IsEntry(string? name) => name == SystemEntry ||
        TryIdeologyId(name, DefinitionPrefix, out _) || TryIdeologyId(name, IconPrefix, out _) ||
        TryCountryId(name, out _);

    /// <summary>
    /// Built-in IDs are 1 to 11 and custom IDs run from 1024 to long.MaxValue, so 12–1023 and any
    /// ID with the top bit set are refused.
    /// </summary>
    public static bool IsValidId(ulong id) => id is >= 1 and <= 11 || id >= 1024 && id <= long.MaxValue;

    /// <summary>
    /// Checks a whole catalog and throws InvalidDataException on the first problem it finds. When
    /// countries is given, assignment keys must appear in it. requireIcons demands an icon for
    /// every definition.
    /// </summary>
    public static void Validate(AwIdeologyState? state, ISet<ushort>? countries = null, bool requireIcons = false)
    {
        // A null state fails here. Otherwise the catalog needs 11 to 256 definitions and at most
        // 256 icons.
        if (state is null || state.Definitions.Count < ModifierCount || state.Definitions.Count > MaximumDefinitions
            || state.Icons.Count > MaximumDefinitions)
        {
            throw new InvalidDataException("Ideology catalog size is invalid.");
        }

        // All eleven built-ins must be present, so a catalog can add custom ideologies but cannot
        // drop a built-in one.
        for (ulong id = 1; id <= ModifierCount; id++)
        {
            if (!state.Definitions.ContainsKey(id))
            {
                throw new InvalidDataException("A built-in ideology definition is missing.");
            }
        }

        foreach (var pair in state.Definitions)
        {
            ValidateDefinition(pair.Value);
            // The key must equal the record's Id, because entry names and snapshots are written
            // from keys and read back from record IDs.
            if (pair.Key != pair.Value.Id)
            {
                throw new InvalidDataException("Ideology ID does not match its record.");
            }
            if (requireIcons && !state.Icons.ContainsKey(pair.Key))
            {
                throw new InvalidDataException("Ideology icon is missing: " + pair.Value.EnglishName);
            }
        }

        foreach (var icon in state.Icons)
        {
            // Each icon must belong to an existing definition and be exactly IconPixelBytes long.
            // A null array also fails.
            if (!state.Definitions.ContainsKey(icon.Key) || icon.Value is null || icon.Value.Length != IconPixelBytes)
            {
                throw new InvalidDataException("Ideology RGB24 icon is invalid.");
            }
        }

        // Keys are ushort and zero is refused below, so at most 65,535 assignments can exist, the
        // same limit ReadSnapshot applies.
        if (state.Assignments.Count > ushort.MaxValue)
        {
            throw new InvalidDataException("Too many country ideology assignments.");
        }

        foreach (var pair in state.Assignments)
        {
            // The first matching condition is reported: a zero country, then a country outside the
            // optional registry, then a nonzero ideology with no definition. Ideology 0 is exempt
            // from the lookup.
            var problem = pair.Key == 0 ? "country ID is zero"
                : countries is not null && !countries.Contains(pair.Key) ? "country is missing from the world registry"
                : pair.Value != 0 && !state.Definitions.ContainsKey(pair.Value) ? "ideology definition is missing"
                : null;
            if (problem is not null)
            {
                // The message names the country, the ideology and the entry file that holds the
                // assignment, so the bad entry can be found.
                throw new InvalidDataException("Country ideology reference is invalid: countryId=" +
                    pair.Key.ToString(CultureInfo.InvariantCulture) + ", ideologyId=" +
                    pair.Value.ToString(CultureInfo.InvariantCulture) + ", entry=" + CountryEntry(pair.Key) + ": " + problem + ".");
            }
        }
    }

    /// <summary>
    /// Requires a valid ID, a name of 1–80 characters, a description of 0–2048 characters, and
    /// exactly eleven modifiers, each within its range.
    /// </summary>
    public static void ValidateDefinition(AwIdeologyDefinition? definition)
    {
        if (definition is null || !IsValidId(definition.Id))
        {
            throw new InvalidDataException("Ideology ID is invalid.");
        }
        ValidateText(definition.EnglishName, 1, 80);
        ValidateText(definition.EnglishDescription, 0, 2048);
        if (definition.Modifiers is null || definition.Modifiers.Length != ModifierCount)
        {
            throw new InvalidDataException("Ideology modifier count is invalid.");
        }
        for (var i = 0; i < ModifierCount; i++)
        {
            // Indices 3 to 9 are the cost modifiers in AwIdeologyEffects. Their floor of -8000
            // keeps Apply's factor at 2000 or more, so a cost stays at least 20% of its base. The
            // other modifiers may reach -10000, which scales a value to zero.
            var minimum = i is >= 3 and <= 9 ? -8000 : -10000;
            if (definition.Modifiers[i] < minimum || definition.Modifiers[i] > 40000)
            {
                throw new InvalidDataException("Ideology modifier is outside its supported range.");
            }
        }
    }

    private static void ValidateText(string? text, int minimum, int maximum)
    {
        // A nonzero minimum also forbids text made only of whitespace.
        if (text is null || text.Length < minimum || text.Length > maximum || minimum > 0 && string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("Ideology text length is invalid.");
        }
        foreach (var c in text)
        {
            // Angle brackets are refused, and '\n', '\r' and '\t' are the only control characters
            // allowed.
            if (c is '<' or '>' || char.IsControl(c) && c is not '\n' and not '\r' and not '\t')
            {
                throw new InvalidDataException("Ideology text must be plain text.");
            }
        }
        // The result is unused. Encoding with the throwing UTF-8 instance rejects unpaired
        // surrogates, which the character checks let through.
        Utf8.GetByteCount(text);
    }

    /// <summary>
    /// Every payload starts with the format's magic and Version as little-endian 32-bit integers,
    /// followed by the content. The writer is disposed before ToArray, so its output is flushed,
    /// and leaveOpen keeps the stream usable for the copy.
    /// </summary>
    private static byte[] Write(int magic, Action<BinaryWriter> content)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Utf8, true))
        {
            writer.Write(magic);
            writer.Write(Version);
            content(writer);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Counterpart of Write. It bounds the size (at least the 8 header bytes), checks magic and
    /// Version, runs the content reader and then requires every byte to have been consumed. Reading
    /// past the end makes BinaryReader throw EndOfStreamException.
    /// </summary>
    private static T Read<T>(byte[]? bytes, int magic, int maximumBytes, Func<BinaryReader, T> content)
    {
        if (bytes is null || bytes.Length < 8 || bytes.Length > maximumBytes)
        {
            throw new InvalidDataException("Ideology entry size is invalid.");
        }
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream, Utf8, true);
        if (reader.ReadInt32() != magic || reader.ReadInt32() != Version)
        {
            throw new InvalidDataException("Ideology format version is invalid.");
        }
        var value = content(reader);
        // Leftover bytes are an error, so each payload has exactly one valid length for its
        // content.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("Ideology entry contains trailing data.");
        }
        return value;
    }

    /// <summary>
    /// Text is stored as a 32-bit byte count followed by the UTF-8 bytes, not in BinaryWriter's
    /// 7-bit-prefixed string form.
    /// </summary>
    private static void WriteText(BinaryWriter writer, string value)
    {
        var bytes = Utf8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static string ReadText(BinaryReader reader, int maximumCharacters)
    {
        var length = reader.ReadInt32();
        // Bounds the byte count before allocating: at most 4 bytes per allowed character, and no
        // more than the bytes left in the stream. The character limit itself is enforced later by
        // ValidateDefinition.
        if (length < 0 || length > maximumCharacters * 4 || length > reader.BaseStream.Length - reader.BaseStream.Position)
        {
            throw new InvalidDataException("Ideology text payload is invalid.");
        }
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
        {
            throw new EndOfStreamException();
        }
        // Decoding throws on invalid UTF-8 because Utf8 was created with error detection on.
        return Utf8.GetString(bytes);
    }

    /// <summary>
    /// The system entry stores only the fixed Political Will cost of changing ideology.
    /// </summary>
    public static byte[] WriteSystem() => Write(SystemMagic, writer => writer.Write(AwIdeologyDefaults.ChangePoliticalWillCost));

    /// <summary>
    /// The 12-byte limit is the 8-byte header plus one int. Any other cost value is rejected, and
    /// the lambda returns true only to fit Read's generic result.
    /// </summary>
    public static void ReadSystem(byte[]? bytes) => Read(bytes, SystemMagic, 12, reader =>
    {
        if (reader.ReadInt32() != AwIdeologyDefaults.ChangePoliticalWillCost)
        {
            throw new InvalidDataException("Ideology change cost must be 100 Political Will.");
        }
        return true;
    });

    /// <summary>
    /// Layout after the header: 64-bit ID, name, description, then eleven 32-bit modifiers.
    /// Validating first means an invalid definition is never written.
    /// </summary>
    public static byte[] WriteDefinition(AwIdeologyDefinition definition)
    {
        ValidateDefinition(definition);
        return Write(DefinitionMagic, writer =>
        {
            writer.Write(definition.Id);
            WriteText(writer, definition.EnglishName);
            WriteText(writer, definition.EnglishDescription);
            foreach (var value in definition.Modifiers) writer.Write(value);
        });
    }

    /// <summary>
    /// Fields are read in WriteDefinition's order into a new definition, whose Modifiers array
    /// already has eleven slots, and the result is then validated as a whole.
    /// </summary>
    public static AwIdeologyDefinition ReadDefinition(byte[]? bytes) => Read(bytes, DefinitionMagic, 10_000, reader =>
    {
        var definition = new AwIdeologyDefinition
        {
            Id = reader.ReadUInt64(),
            EnglishName = ReadText(reader, 80),
            EnglishDescription = ReadText(reader, 2048)
        };
        for (var i = 0; i < ModifierCount; i++) definition.Modifiers[i] = reader.ReadInt32();
        ValidateDefinition(definition);
        return definition;
    });

    /// <summary>
    /// Layout after the header: ID, width, height and byte count, followed by the raw pixels.
    /// </summary>
    public static byte[] WriteIcon(ulong id, byte[]? pixels)
    {
        if (!IsValidId(id) || pixels is null || pixels.Length != IconPixelBytes)
        {
            throw new InvalidDataException("Select a 256 x 256 RGB24 ideology icon.");
        }
        return Write(IconMagic, writer =>
        {
            writer.Write(id);
            writer.Write(IconSize);
            writer.Write(IconSize);
            writer.Write(pixels.Length);
            writer.Write(pixels);
        });
    }

    /// <summary>
    /// The limit is header (8) + ID (8) + three ints (12) + pixels. The payload ID must equal the
    /// one taken from the entry name, so an icon cannot be filed under another ideology.
    /// </summary>
    public static byte[] ReadIcon(byte[]? bytes, ulong expectedId) => Read(bytes, IconMagic, IconPixelBytes + 28, reader =>
    {
        if (reader.ReadUInt64() != expectedId || !IsValidId(expectedId) || reader.ReadInt32() != IconSize ||
            reader.ReadInt32() != IconSize || reader.ReadInt32() != IconPixelBytes)
        {
            throw new InvalidDataException("Ideology icon header is invalid.");
        }
        var pixels = reader.ReadBytes(IconPixelBytes);
        if (pixels.Length != IconPixelBytes) throw new EndOfStreamException();
        return pixels;
    });

    /// <summary>
    /// Country 0 is refused and ideology 0 is accepted; any other ideology must pass IsValidId. The
    /// payload is a 16-bit country followed by a 64-bit ideology.
    /// </summary>
    public static byte[] WriteAssignment(ushort countryId, ulong ideologyId)
    {
        if (countryId == 0 || ideologyId != 0 && !IsValidId(ideologyId))
        {
            throw new InvalidDataException("Ideology assignment ID is invalid.");
        }
        return Write(CountryMagic, writer =>
        {
            writer.Write(countryId);
            writer.Write(ideologyId);
        });
    }

    /// <summary>
    /// The payload is exactly 18 bytes: 8 header, 2 country, 8 ideology. The country inside it must
    /// match the one parsed from the entry name.
    /// </summary>
    public static ulong ReadAssignment(byte[]? bytes, ushort expectedCountryId) => Read(bytes, CountryMagic, 18, reader =>
    {
        var country = reader.ReadUInt16();
        var ideology = reader.ReadUInt64();
        if (country == 0 || country != expectedCountryId || ideology != 0 && !IsValidId(ideology))
        {
            throw new InvalidDataException("Ideology assignment payload is invalid.");
        }
        return ideology;
    });

    /// <summary>
    /// Validates first, then builds the system entry plus one named payload per definition, icon
    /// and assignment. The ordinal SortedDictionary fixes the entry order, and Add would throw on a
    /// repeated name, which distinct keys never produce. Icons are required by default.
    /// </summary>
    public static SortedDictionary<string, byte[]> WriteEntries(AwIdeologyState state, bool requireIcons = true)
    {
        Validate(state, null, requireIcons);
        var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { [SystemEntry] = WriteSystem() };
        foreach (var definition in state.Definitions) entries.Add(DefinitionEntry(definition.Key), WriteDefinition(definition.Value));
        foreach (var icon in state.Icons) entries.Add(IconEntry(icon.Key), WriteIcon(icon.Key, icon.Value));
        foreach (var assignment in state.Assignments) entries.Add(CountryEntry(assignment.Key), WriteAssignment(assignment.Key, assignment.Value));
        return entries;
    }

    /// <summary>
    /// Starts from a copy of inherited, or from AwIdeologyDefaults.Create(), and overlays the
    /// entries. Each recognized entry adds or replaces its item by ID, unrecognized names are
    /// skipped, and nothing in the base is removed. The merged result is validated once at the end,
    /// so entries may arrive in any order.
    /// </summary>
    public static AwIdeologyState ReadEntries(IReadOnlyDictionary<string, byte[]> entries, AwIdeologyState? inherited = null, bool requireIcons = false)
    {
        var state = inherited?.Clone() ?? AwIdeologyDefaults.Create();
        foreach (var pair in entries)
        {
            if (pair.Key == SystemEntry)
            {
                // The system entry is only checked and changes no state.
                ReadSystem(pair.Value);
            }
            else if (TryIdeologyId(pair.Key, DefinitionPrefix, out var definitionId))
            {
                var definition = ReadDefinition(pair.Value);
                // The entry name and the payload must carry the same ID, mirroring Validate's key
                // check.
                if (definition.Id != definitionId) throw new InvalidDataException("Ideology definition entry ID does not match its payload.");
                state.Definitions[definitionId] = definition;
            }
            else if (TryIdeologyId(pair.Key, IconPrefix, out var iconId))
            {
                state.Icons[iconId] = ReadIcon(pair.Value, iconId);
            }
            else if (TryCountryId(pair.Key, out var countryId))
            {
                state.Assignments[countryId] = ReadAssignment(pair.Value, countryId);
            }
        }
        Validate(state, null, requireIcons);
        return state;
    }

    /// <summary>
    /// Snapshot layout: icon flag; definition count; each definition as a length-prefixed
    /// definition payload with its own header; icon count, then ID and raw pixels per icon;
    /// assignment count, then 16-bit country and 64-bit ideology pairs. Icons are not required
    /// here.
    /// </summary>
    public static byte[] WriteSnapshot(AwIdeologyState state, bool includeIcons = true)
    {
        Validate(state, null, false);
        return Write(SnapshotMagic, writer =>
        {
            writer.Write(includeIcons);
            writer.Write(state.Definitions.Count);
            foreach (var definition in state.Definitions)
            {
                var bytes = WriteDefinition(definition.Value);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            // With includeIcons false, the count is written as 0 and no icon data follows, which
            // is what ReadSnapshot expects when the flag is off.
            writer.Write(includeIcons ? state.Icons.Count : 0);
            if (includeIcons) foreach (var icon in state.Icons)
            {
                writer.Write(icon.Key);
                writer.Write(icon.Value);
            }
            writer.Write(state.Assignments.Count);
            foreach (var assignment in state.Assignments)
            {
                writer.Write(assignment.Key);
                writer.Write(assignment.Value);
            }
        });
    }

    /// <summary>
    /// Reads WriteSnapshot's layout within MaximumSnapshotBytes and sets IncludesIcons from the
    /// stored flag. Each definition goes through ReadDefinition, so it keeps its own header check
    /// and validation.
    /// </summary>
    public static AwIdeologyState ReadSnapshot(byte[]? bytes) => Read(bytes, SnapshotMagic, MaximumSnapshotBytes, reader =>
    {
        var state = new AwIdeologyState { IncludesIcons = reader.ReadBoolean() };
        var definitionCount = reader.ReadInt32();
        if (definitionCount < ModifierCount || definitionCount > MaximumDefinitions)
        {
            throw new InvalidDataException("Ideology snapshot catalog size is invalid.");
        }
        for (var i = 0; i < definitionCount; i++)
        {
            var length = reader.ReadInt32();
            // Lengths outside 60–10,000, or larger than the bytes remaining, fail before any
            // allocation.
            if (length < 60 || length > 10_000 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("Ideology definition length is invalid.");
            }
            var definition = ReadDefinition(reader.ReadBytes(length));
            // TryAdd turns a repeated ID into an error instead of a silent overwrite.
            if (!state.Definitions.TryAdd(definition.Id, definition)) throw new InvalidDataException("Duplicate ideology ID.");
        }
        var iconCount = reader.ReadInt32();
        // There can be no more icons than definitions, and none at all when the flag is off.
        if (iconCount < 0 || iconCount > definitionCount || !state.IncludesIcons && iconCount != 0)
        {
            throw new InvalidDataException("Ideology snapshot icon count is invalid.");
        }
        for (var i = 0; i < iconCount; i++)
        {
            var id = reader.ReadUInt64();
            // Icon pixels have no length prefix, so exactly IconPixelBytes are read. Whether each
            // icon ID has a definition is checked only by the final Validate.
            var pixels = reader.ReadBytes(IconPixelBytes);
            if (pixels.Length != IconPixelBytes || !state.Icons.TryAdd(id, pixels)) throw new InvalidDataException("Ideology snapshot icon is invalid.");
        }
        var assignments = reader.ReadInt32();
        // Each assignment takes 10 bytes, and the count must fill exactly the rest of the buffer,
        // e.g. 3 assignments need 30 remaining bytes.
        if (assignments < 0 || assignments > ushort.MaxValue ||
            (long)assignments * (sizeof(ushort) + sizeof(ulong)) != reader.BaseStream.Length - reader.BaseStream.Position)
        {
            throw new InvalidDataException("Ideology snapshot assignment count is invalid.");
        }
        for (var i = 0; i < assignments; i++)
        {
            // A repeated country is an error. Country 0 and unknown ideologies are left to
            // Validate.
            if (!state.Assignments.TryAdd(reader.ReadUInt16(), reader.ReadUInt64())) throw new InvalidDataException("Duplicate country ideology assignment.");
        }
        // Checks cross references such as icon and assignment targets, without requiring icons.
        Validate(state, null, false);
        return state;
    });
}

/// <summary>
/// One ideology: its ID, English text, and eleven modifiers in the index order AwIdeologyEffects
/// reads them.
/// </summary>
public sealed class AwIdeologyDefinition
{
    public ulong Id { get; set; }
    public string EnglishName { get; set; } = string.Empty;
    public string EnglishDescription { get; set; } = string.Empty;
    public int[] Modifiers { get; set; } = new int[AwIdeologyCodec.ModifierCount];
    /// <summary>
    /// Translation keys use the same 16-digit lowercase hex form as entry names, e.g. ID 12 gives
    /// "ideology_000000000000000c_name".
    /// </summary>
    public string NameTranslationKey => "ideology_" + Id.ToString("x16", CultureInfo.InvariantCulture) + "_name";
    public string DescriptionTranslationKey => "ideology_" + Id.ToString("x16", CultureInfo.InvariantCulture) + "_description";
    /// <summary>
    /// Copies the Modifiers array so edits to the clone do not reach the original, and a null array
    /// stays null. The strings are shared.
    /// </summary>
    public AwIdeologyDefinition Clone() => new()
    {
        Id = Id,
        EnglishName = EnglishName,
        EnglishDescription = EnglishDescription,
        Modifiers = Modifiers is { } values ? (int[])values.Clone() : null!
    };
}

/// <summary>
/// Catalog state keyed by ID. SortedDictionary iterates in ascending key order, which fixes the
/// order of written entries and snapshot records.
/// </summary>
public sealed class AwIdeologyState
{
    public SortedDictionary<ulong, AwIdeologyDefinition> Definitions { get; } = new();
    public SortedDictionary<ulong, byte[]> Icons { get; } = new();
    public SortedDictionary<ushort, ulong> Assignments { get; } = new();
    public bool IncludesIcons { get; set; } = true;
    /// <summary>
    /// Definitions are cloned deeply and assignments are copied. Icon byte arrays are shared with
    /// the original rather than copied, and are left out when includeIcons is false. IncludesIcons
    /// stays true only if it was already true and icons are included.
    /// </summary>
    public AwIdeologyState Clone(bool includeIcons = true)
    {
        var clone = new AwIdeologyState { IncludesIcons = includeIcons && IncludesIcons };
        foreach (var definition in Definitions) clone.Definitions.Add(definition.Key, definition.Value.Clone());
        if (includeIcons) foreach (var icon in Icons) clone.Icons.Add(icon.Key, icon.Value);
        foreach (var assignment in Assignments) clone.Assignments.Add(assignment.Key, assignment.Value);
        return clone;
    }
}

/// <summary>
/// A resolved modifier set with one field per AwIdeologyModifier, used to scale incomes and costs
/// by basis points.
/// </summary>
public readonly struct AwIdeologyEffects : IEquatable<AwIdeologyEffects>
{
    private readonly int populationIncome;
    private readonly int factoryIncome;
    private readonly int tradeIncome;
    private readonly int stabilityCost;
    private readonly int corruptionCost;
    private readonly int factoryCost;
    private readonly int researchCost;
    private readonly int landCost;
    private readonly int fleetCost;
    private readonly int aircraftCost;
    private readonly int willGain;

    /// <summary>
    /// Takes values[0] to values[10] in the same order as a definition's Modifiers, so values needs
    /// at least eleven elements. The values are used as given.
    /// </summary>
    public AwIdeologyEffects(int[] values)
    {
        populationIncome = values[0];
        factoryIncome = values[1];
        tradeIncome = values[2];
        stabilityCost = values[3];
        corruptionCost = values[4];
        factoryCost = values[5];
        researchCost = values[6];
        landCost = values[7];
        fleetCost = values[8];
        aircraftCost = values[9];
        willGain = values[10];
    }

    /// <summary>
    /// default supplies state traits of all zeros, so only ideology and leader are summed.
    /// </summary>
    public AwIdeologyEffects(AwIdeologyEffects ideology, AwIdeologyEffects leader) : this(ideology, leader, default)
    {
    }

    /// <summary>
    /// Each field is the three-way sum computed in long, clamped between
    /// AwLeaderEffectsCodec.Minimum for that modifier index and 40000. E.g. ideology -1500 plus
    /// leader -1000 on stability cost gives -2500, which is then raised to Minimum(3) if that is
    /// higher.
    /// </summary>
    public AwIdeologyEffects(AwIdeologyEffects ideology, AwIdeologyEffects leader, AwIdeologyEffects stateTraits)
    {
        populationIncome = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(0),
            (long)ideology.populationIncome + leader.populationIncome + stateTraits.populationIncome));
        factoryIncome = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(1),
            (long)ideology.factoryIncome + leader.factoryIncome + stateTraits.factoryIncome));
        tradeIncome = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(2),
            (long)ideology.tradeIncome + leader.tradeIncome + stateTraits.tradeIncome));
        stabilityCost = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(3),
            (long)ideology.stabilityCost + leader.stabilityCost + stateTraits.stabilityCost));
        corruptionCost = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(4),
            (long)ideology.corruptionCost + leader.corruptionCost + stateTraits.corruptionCost));
        factoryCost = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(5),
            (long)ideology.factoryCost + leader.factoryCost + stateTraits.factoryCost));
        researchCost = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(6),
            (long)ideology.researchCost + leader.researchCost + stateTraits.researchCost));
        landCost = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(7),
            (long)ideology.landCost + leader.landCost + stateTraits.landCost));
        fleetCost = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(8),
            (long)ideology.fleetCost + leader.fleetCost + stateTraits.fleetCost));
        aircraftCost = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(9),
            (long)ideology.aircraftCost + leader.aircraftCost + stateTraits.aircraftCost));
        willGain = (int)Math.Min(40000L, Math.Max(AwLeaderEffectsCodec.Minimum(10),
            (long)ideology.willGain + leader.willGain + stateTraits.willGain));
    }

    /// <summary>
    /// Maps each AwIdeologyModifier to its field; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public int Get(AwIdeologyModifier modifier) => modifier switch
    {
        AwIdeologyModifier.PopulationIncome => populationIncome,
        AwIdeologyModifier.FactoryIncome => factoryIncome,
        AwIdeologyModifier.TradeIncome => tradeIncome,
        AwIdeologyModifier.StabilityImprovementCost => stabilityCost,
        AwIdeologyModifier.AntiCorruptionCost => corruptionCost,
        AwIdeologyModifier.FactoryConstructionCost => factoryCost,
        AwIdeologyModifier.ResearchCost => researchCost,
        AwIdeologyModifier.LandMobilizationCost => landCost,
        AwIdeologyModifier.FleetProductionCost => fleetCost,
        AwIdeologyModifier.AircraftProductionCost => aircraftCost,
        AwIdeologyModifier.PoliticalWillGain => willGain,
        _ => throw new ArgumentOutOfRangeException(nameof(modifier))
    };

    /// <summary>
    /// Incomes round down and costs round up, through Apply's cost flag.
    /// </summary>
    public long ApplyIncome(long value, AwIdeologyModifier modifier) => Apply(value, Get(modifier), false);
    public long ApplyCost(long value, AwIdeologyModifier modifier) => Apply(value, Get(modifier), true);

    /// <summary>
    /// Scales value by (10000 + basisPoints) / 10000. Negative input counts as 0, and basisPoints
    /// below -10000 throw. The value is split into whole ten-thousands and a remainder so each
    /// product stays small, and an overflowing whole part saturates at long.MaxValue.
    /// </summary>
    public static long Apply(long value, int basisPoints, bool cost)
    {
        if (basisPoints == 0) return value;
        var factor = 10_000L + basisPoints;
        long nonNegative = Math.Max(0, value);
        long whole = nonNegative / 10_000L, fraction = nonNegative % 10_000L;
        if (factor < 0) throw new ArgumentOutOfRangeException(nameof(basisPoints));
        if (factor != 0 && whole > long.MaxValue / factor) return long.MaxValue;
        // E.g. value 12345 with basisPoints -1500: factor 8500, whole 1, fraction 2345. Then
        // 1×8500 = 8500 and 2345×8500 = 19,932,500, giving 1993 with a remainder, so income yields
        // 10493 and cost rounds up to 10494.
        long wholeResult = whole * factor, fractionProduct = fraction * factor;
        long fractionResult = fractionProduct / 10_000L;
        if (cost && fractionProduct % 10_000L != 0) fractionResult++;
        long result = wholeResult > long.MaxValue - fractionResult ? long.MaxValue : wholeResult + fractionResult;
        // A cost never drops below 1, even when the factor is 0 or the value is 0 or negative.
        return cost ? Math.Max(1, result) : result;
    }

    public bool Equals(AwIdeologyEffects other) => populationIncome == other.populationIncome && factoryIncome == other.factoryIncome && tradeIncome == other.tradeIncome && stabilityCost == other.stabilityCost && corruptionCost == other.corruptionCost && factoryCost == other.factoryCost && researchCost == other.researchCost && landCost == other.landCost && fleetCost == other.fleetCost && aircraftCost == other.aircraftCost && willGain == other.willGain;
    public override bool Equals(object? obj) => obj is AwIdeologyEffects other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(populationIncome, factoryIncome, tradeIncome, stabilityCost, corruptionCost, factoryCost, researchCost, landCost);
}
