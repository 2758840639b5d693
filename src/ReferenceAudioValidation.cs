/*
 * Checks a set of named audio entries, each a byte array, and throws InvalidDataException at the
 * first malformed one. Validate first reads the three clip catalogues into sets of paths. It then
 * checks each settings entry that is present against the matching set, the given country IDs and
 * the sector map. Every reader opens the bytes as a read-only MemoryStream and reads little-endian
 * fields in a fixed order through shared helpers for sizes, counts, strings and paths. Each then
 * requires that no bytes are left over. Text is decoded as strict UTF-8, so malformed bytes raise
 * a decoding exception rather than InvalidDataException.
 */
using System.Text;

internal static class ReferenceAudioValidation
{
    /// <summary>
    /// Catalogues are read before any settings, because each settings check looks its paths up in
    /// them. A missing catalogue yields an empty set, so the ContainsKey flag passed alongside
    /// tells the check whether to enforce membership at all; without it every path would fail
    /// whenever the catalogue entry is absent. countries holds the allowed SFX country IDs, and
    /// sectors maps each sector ID to its sector type.
    /// </summary>
    public static void Validate(
        System.Collections.Generic.IReadOnlyDictionary<string, byte[]> entries,
        System.Collections.Generic.ISet<ushort> countries,
        System.Collections.Generic.IReadOnlyDictionary<int, byte> sectors)
    {
        var music = ReadCatalogue(entries, "audio_music.bin");
        var sounds = ReadCatalogue(entries, "audio_sounds.bin");
        var sfx = ReadCatalogue(entries, "audio_sfx.bin");
        if (entries.TryGetValue("audio_sound_settings.bin", out var soundSettings))
            ValidateSoundSettings(soundSettings, sounds, entries.ContainsKey("audio_sounds.bin"));
        if (entries.TryGetValue("audio_sfx_settings.bin", out var sfxSettings))
            ValidateSfxSettings(sfxSettings, sfx, entries.ContainsKey("audio_sfx.bin"), countries, sectors);
        if (entries.TryGetValue("audio_music_settings.bin", out var musicSettings))
            ValidateMusicSettings(musicSettings, music, entries.ContainsKey("audio_music.bin"));
        if (entries.TryGetValue("audio_music_priorities.bin", out var priorities))
            ValidateMusicPriorities(priorities, music, entries.ContainsKey("audio_music.bin"));
        if (entries.TryGetValue("audio_music_categories.bin", out var categories))
            ValidateMusicCategories(categories, music, entries.ContainsKey("audio_music.bin"));
    }

    /// <summary>
    /// Reads count records, each a path string, an Int32 data length and that many bytes of OGG
    /// data, and returns the set of paths. Unlike the settings entries, a catalogue has no magic
    /// and version header. When the entry is absent, the set comes back empty.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> ReadCatalogue(
        System.Collections.Generic.IReadOnlyDictionary<string, byte[]> entries,
        string name)
    {
        var paths = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        if (!entries.TryGetValue(name, out var bytes)) return paths;
        using var stream = Open(bytes, 256 * 1024 * 1024);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        for (int count = Count(reader, 100000), i = 0; i < count; i++)
        {
            var path = AudioPath(ReadString(reader, 4096));
            var length = reader.ReadInt32();
            // The length must cover at least the four-byte tag and fit in what remains, so the
            // skip below cannot move past the end of the stream.
            if (length < 4 || length > 128 * 1024 * 1024 || length > stream.Length - stream.Position)
                throw new InvalidDataException(name + ": OGG data length is invalid.");
            var tag = reader.ReadBytes(4);
            if (Encoding.ASCII.GetString(tag) != "OggS")
                throw new InvalidDataException(name + ": audio data is not OGG.");
            // Skips the rest of the clip after the tag; for a length of 1000 the tag takes 4 bytes
            // and 996 are skipped.
            stream.Position += length - 4;
            // Paths compare ordinally, so "a.ogg" and "A.ogg" count as different clips.
            if (!paths.Add(path)) throw new InvalidDataException(name + ": audio paths are duplicated.");
        }
        End(stream, name);
        return paths;
    }

    /// <summary>
    /// Each record is a path, an Int32 usage from 0 to 36 and a Single volume; a path may appear
    /// once and, when audio_sounds.bin is present, must name a clip in it.
    /// </summary>
    private static void ValidateSoundSettings(
        byte[] bytes,
        System.Collections.Generic.HashSet<string> sounds,
        bool hasCatalogue)
    {
        using var stream = Open(bytes, 32 * 1024 * 1024);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        Header(reader, 0x41575353);
        var paths = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (int count = Count(reader, 100000), i = 0; i < count; i++)
        {
            var path = AudioPath(ReadString(reader, 4096));
            var usage = reader.ReadInt32();
            var volume = reader.ReadSingle();
            if (usage is < 0 or > 36 || !Volume(volume) || !paths.Add(path))
                throw new InvalidDataException("Sound settings contain an invalid usage, volume or duplicate path.");
            RequireIfCatalogueExists(hasCatalogue, sounds, path, "audio_sounds.bin");
        }
        End(stream, "audio_sound_settings.bin");
    }

    /// <summary>
    /// Each record is laid out as path, kind, volume, flag, fade, flag, cap, flag, sector type,
    /// UInt16 country, optional string, sector, two optional strings and subregion. The flags and
    /// optional strings are read only to keep the position in step and are not checked.
    /// </summary>
    private static void ValidateSfxSettings(
        byte[] bytes,
        System.Collections.Generic.HashSet<string> sfx,
        bool hasCatalogue,
        System.Collections.Generic.ISet<ushort> countries,
        System.Collections.Generic.IReadOnlyDictionary<int, byte> sectors)
    {
        using var stream = Open(bytes, 64 * 1024 * 1024);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        Header(reader, 0x41574658);
        var paths = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (int count = Count(reader, 100000), i = 0; i < count; i++)
        {
            var path = AudioPath(ReadString(reader, 4096));
            var kind = reader.ReadInt32();
            var volume = reader.ReadSingle();
            reader.ReadBoolean();
            var fade = reader.ReadSingle();
            reader.ReadBoolean();
            var cap = reader.ReadSingle();
            reader.ReadBoolean();
            var sectorType = reader.ReadInt32();
            var country = reader.ReadUInt16();
            ReadOptionalString(reader, 4096);
            var sector = reader.ReadInt32();
            ReadOptionalString(reader, 4096);
            ReadOptionalString(reader, 4096);
            var subregion = ReadString(reader, 4096);
            // These checks hold for every record whatever its kind: kind 0 to 7, volume and cap in
            // range, finite fade, sector type 0 to 3, non-negative sector and a unique path.
            if (kind is < 0 or > 7 || !Volume(volume) || !Volume(cap) || !float.IsFinite(fade) ||
                sectorType is < 0 or > 3 || sector < 0 || !paths.Add(path))
            {
                throw new InvalidDataException("SFX settings contain an invalid playback record.");
            }
            RequireIfCatalogueExists(hasCatalogue, sfx, path, "audio_sfx.bin");
            // Kind 2 needs a nonzero country that is present in countries.
            if (kind == 2 && (country == 0 || !countries.Contains(country)))
                throw new InvalidDataException("SFX country target references a missing country ID.");
            // Kind 3 needs a positive sector ID whose entry in sectors equals this record's sector
            // type; for example, sector 5 mapped to type 1 passes only when sectorType is 1.
            if (kind == 3 && (sector <= 0 || !sectors.TryGetValue(sector, out var typed) || typed != sectorType))
                throw new InvalidDataException("SFX sector target references a missing sector ID or sector type.");
            // Kind 4 needs a subregion with at least one non-whitespace character; other kinds
            // still read the subregion but ignore it.
            if (kind == 4 && string.IsNullOrWhiteSpace(subregion))
                throw new InvalidDataException("SFX subregion target requires its canonical subregion key.");
        }
        End(stream, "audio_sfx_settings.bin");
    }

    /// <summary>
    /// Each record is a path, a Single volume and an Int32 event type from 0 to 2.
    /// </summary>
    private static void ValidateMusicSettings(
        byte[] bytes,
        System.Collections.Generic.HashSet<string> music,
        bool hasCatalogue)
    {
        using var stream = Open(bytes, 32 * 1024 * 1024);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        Header(reader, 0x41574D53);
        var paths = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (int count = Count(reader, 100000), i = 0; i < count; i++)
        {
            var path = AudioPath(ReadString(reader, 4096));
            var volume = reader.ReadSingle();
            var eventType = reader.ReadInt32();
            if (!Volume(volume) || eventType is < 0 or > 2 || !paths.Add(path))
                throw new InvalidDataException("Music settings contain an invalid usage, volume or duplicate path.");
            RequireIfCatalogueExists(hasCatalogue, music, path, "audio_music.bin");
        }
        End(stream, "audio_music_settings.bin");
    }

    /// <summary>
    /// Each record is a path followed by an Int32 priority that must be at least 1.
    /// </summary>
    private static void ValidateMusicPriorities(
        byte[] bytes,
        System.Collections.Generic.HashSet<string> music,
        bool hasCatalogue)
    {
        using var stream = Open(bytes, 32 * 1024 * 1024);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        Header(reader, 0x41574D50);
        var paths = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (int count = Count(reader, 100000), i = 0; i < count; i++)
        {
            var path = AudioPath(ReadString(reader, 4096));
            if (reader.ReadInt32() <= 0 || !paths.Add(path))
                throw new InvalidDataException("Music priorities contain an invalid priority or duplicate path.");
            RequireIfCatalogueExists(hasCatalogue, music, path, "audio_music.bin");
        }
        End(stream, "audio_music_priorities.bin");
    }

    /// <summary>
    /// The entry holds two sections read one after the other: path-to-category records, then
    /// category-to-priority records.
    /// </summary>
    private static void ValidateMusicCategories(
        byte[] bytes,
        System.Collections.Generic.HashSet<string> music,
        bool hasCatalogue)
    {
        using var stream = Open(bytes, 32 * 1024 * 1024);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        Header(reader, 0x41574D43);
        var paths = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (int count = Count(reader, 100000), i = 0; i < count; i++)
        {
            var path = AudioPath(ReadString(reader, 4096));
            // Categories are trimmed before the check, so a name made only of spaces is rejected.
            var category = ReadString(reader, 4096).Trim();
            if (category.Length == 0 || !paths.Add(path))
                throw new InvalidDataException("Music categories contain an invalid category or duplicate path.");
            RequireIfCatalogueExists(hasCatalogue, music, path, "audio_music.bin");
        }
        var priorityCategories = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // The second section has its own count and requires each trimmed category to be non-empty,
        // unique and paired with a positive priority.
        for (int count = Count(reader, 100000), i = 0; i < count; i++)
        {
            var category = ReadString(reader, 4096).Trim();
            var priority = reader.ReadInt32();
            if (category.Length == 0 || priority <= 0 || !priorityCategories.Add(category))
                throw new InvalidDataException("Music category priorities contain an invalid or duplicate record.");
        }
        End(stream, "audio_music_categories.bin");
    }

    /// <summary>
    /// Membership is enforced only when the catalogue entry exists, as Validate decides through
    /// hasCatalogue.
    /// </summary>
    private static void RequireIfCatalogueExists(
        bool hasCatalogue,
        System.Collections.Generic.HashSet<string> paths,
        string path,
        string name)
    {
        if (hasCatalogue && !paths.Contains(path))
            throw new InvalidDataException(name + ": audio settings refer to a missing clip " + path + ".");
    }

    /// <summary>
    /// Accepts finite values from 0 to 2 inclusive: 2.0 passes, while 2.01, -0.1 and NaN fail.
    /// </summary>
    private static bool Volume(float value) => float.IsFinite(value) && value >= 0f && value <= 2f;

    /// <summary>
    /// Accepts relative paths ending in .ogg with no colon and no empty, "." or ".." segment, where
    /// '/' and '\' both separate segments. For example, "music/a.ogg" passes and "music//a.ogg" and
    /// "music\..\a.ogg" fail.
    /// </summary>
    private static string AudioPath(string value)
    {
        // The path may also be at most 240 characters long, and the extension check ignores case,
        // so "a.OGG" passes. A leading backslash leaves an empty first segment and fails. The
        // value is returned unchanged.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 240 || value.StartsWith('/') ||
            value.EndsWith('/') || value.IndexOf(':') >= 0 ||
            !string.Equals(Path.GetExtension(value), ".ogg", StringComparison.OrdinalIgnoreCase) ||
            value.Split('/', '\\').Any(part =>
                string.IsNullOrWhiteSpace(part) || part == "." || part == ".."))
            throw new InvalidDataException("Audio path is not a safe relative .ogg path.");
        return value;
    }

    /// <summary>
    /// Twelve bytes is the smallest entry accepted, enough for a header and a count; each caller
    /// passes its own upper size.
    /// </summary>
    private static MemoryStream Open(byte[] bytes, int maximum)
    {
        if (bytes == null || bytes.Length < 12 || bytes.Length > maximum)
            throw new InvalidDataException("Audio entry size is invalid.");
        return new MemoryStream(bytes, false);
    }

    /// <summary>
    /// Every settings entry begins with its own Int32 magic value followed by version 1.
    /// </summary>
    private static void Header(BinaryReader reader, int magic)
    {
        if (reader.ReadInt32() != magic || reader.ReadInt32() != 1)
            throw new InvalidDataException("Audio settings format is unsupported.");
    }

    /// <summary>
    /// Counts above the caller's maximum, 100000 for every entry here, are rejected before any
    /// record is read.
    /// </summary>
    private static int Count(BinaryReader reader, int maximum)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > maximum) throw new InvalidDataException("Audio record count is invalid.");
        return count;
    }

    /// <summary>
    /// Reads an Int32 byte length and then that many UTF-8 bytes. The length is checked against the
    /// bytes left, so a short entry fails with InvalidDataException.
    /// </summary>
    private static string ReadString(BinaryReader reader, int maximum)
    {
        var length = reader.ReadInt32();
        if (length < 0 || length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Audio text length is invalid.");
        return StrictUtf8.GetString(reader.ReadBytes(length));
    }

    /// <summary>
    /// Works like ReadString, except that a length of -1 marks an absent string and yields an empty
    /// string.
    /// </summary>
    private static string ReadOptionalString(BinaryReader reader, int maximum)
    {
        var length = reader.ReadInt32();
        if (length == -1) return string.Empty;
        if (length < 0 || length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Audio text length is invalid.");
        return StrictUtf8.GetString(reader.ReadBytes(length));
    }

    /// <summary>
    /// Any unread byte after the last record rejects the entry.
    /// </summary>
    private static void End(Stream stream, string name)
    {
        if (stream.Position != stream.Length)
            throw new InvalidDataException(name + ": unexpected trailing data.");
    }

    /// <summary>
    /// Emits no byte-order mark and throws on invalid UTF-8 instead of substituting replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}
