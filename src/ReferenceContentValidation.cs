/*
 * Checks single content entries, chosen by name, and throws InvalidDataException when one is
 * malformed. Validate picks a checker from the entry name: the currency entry, UI icon slots,
 * difficulty profiles or localization packages; any other name passes unchecked. Each checker
 * reads the bytes in a fixed field order and rejects leftover bytes at the end. Currency, icon and
 * binary localization text goes through strict UTF-8, while difficulty profiles use
 * BinaryReader.ReadString with ordinary UTF-8 and JSON packages use JsonDocument.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

internal static class ReferenceContentValidation
{
    /// <summary>
    /// The currency name must match exactly and the others match by ordinal prefix, checked in this
    /// order, so a name takes at most one branch.
    /// </summary>
    public static void Validate(string name, byte[] bytes)
    {
        if (name == "ui_currency.bin")
        {
            ValidateCurrency(bytes);
            return;
        }
        if (name.StartsWith("ui_icon_", StringComparison.Ordinal))
        {
            ValidateUiIcon(name, bytes);
            return;
        }
        if (name.StartsWith("difficulty_profile_", StringComparison.Ordinal))
        {
            ValidateDifficultyProfile(name, bytes);
            return;
        }
        if (name.StartsWith("loc_", StringComparison.Ordinal)) ValidateLocalization(bytes);
    }

    /// <summary>
    /// The entry is a header followed by one length-prefixed string of at most 96 bytes, within 128
    /// bytes in total.
    /// </summary>
    private static void ValidateCurrency(byte[] bytes)
    {
        using var stream = Open(bytes, 128);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        Header(reader, 0x41575543);
        var text = ReadString(reader, 96);
        // The text must have 1 to 24 characters after trimming, no control characters and none of
        // <, > or &, and it must end the entry exactly.
        if (text.Length == 0 || text.Trim().Length == 0 || text.Trim().Length > 24 ||
            text.Any(character => char.IsControl(character)) || text.IndexOfAny(['<', '>', '&']) >= 0 ||
            stream.Position != stream.Length)
            throw new InvalidDataException("UI currency entry is invalid.");
    }

    private static void ValidateUiIcon(string name, byte[] bytes)
    {
        // The name must be 16 characters long, and the four characters after the ui_icon_ prefix
        // must parse to an ID that ContentAuthoring.IsUiIconId accepts; ui_icon_0032.bin gives 32.
        if (name.Length != 16 || !int.TryParse(name[8..12], out var id) ||
            !ContentAuthoring.IsUiIconId(id))
            throw new InvalidDataException("UI icon entry name is not a current Runtime Mod Studio slot.");
        // The limit allows a 32 MiB PNG plus 2048 bytes for the metadata in front of it.
        using var stream = Open(bytes, 32 * 1024 * 1024 + 2048);
        using var reader = new BinaryReader(stream, StrictUtf8, true);
        if (reader.ReadInt32() != 0x41575549) throw new InvalidDataException("UI icon payload is invalid.");
        var version = reader.ReadInt32();
        // IDs 32 to 35 are cursor slots; only they may use version 2, which adds a hotspot.
        var isCursor = id >= 32 && id <= 35;
        if (version != 1 && (version != 2 || !isCursor))
            throw new InvalidDataException("UI icon version is unsupported.");
        // The ID stored in the payload must repeat the one in the name.
        if (reader.ReadInt32() != id) throw new InvalidDataException("UI icon payload ID does not match its slot.");
        var spriteName = ReadString(reader, 512);
        var width = reader.ReadInt32();
        var height = reader.ReadInt32();
        var rectX = reader.ReadSingle();
        var rectY = reader.ReadSingle();
        var rectWidth = reader.ReadSingle();
        var rectHeight = reader.ReadSingle();
        var pivotX = reader.ReadSingle();
        var pivotY = reader.ReadSingle();
        var borderLeft = reader.ReadSingle();
        var borderBottom = reader.ReadSingle();
        var borderRight = reader.ReadSingle();
        var borderTop = reader.ReadSingle();
        var scale = reader.ReadSingle();
        var hotspotX = 0;
        var hotspotY = 0;
        // Version 2 appends two Int32 hotspot coordinates; version 1 leaves them at zero.
        if (version == 2)
        {
            hotspotX = reader.ReadInt32();
            hotspotY = reader.ReadInt32();
        }
        var length = reader.ReadInt32();
        // The sprite rectangle must lie inside the image, the pivot must be within 0 to 1, and
        // each border pair must fit inside the rectangle. The pixel count is capped at 16777216,
        // so 8192 by 4096 fails even though each side is allowed. The PNG length must equal
        // exactly the bytes that remain.
        if (spriteName.Length > 256 || width <= 0 || height <= 0 || width > 8192 || height > 8192 ||
            (long)width * height > 16777216 || !Finite(rectX) || !Finite(rectY) || !Finite(rectWidth) ||
            !Finite(rectHeight) || rectX < 0 || rectY < 0 ||
            rectWidth <= 0 || rectHeight <= 0 || rectX + rectWidth > width || rectY + rectHeight > height ||
            !Finite(pivotX) || !Finite(pivotY) ||
            pivotX < 0 || pivotX > 1 || pivotY < 0 || pivotY > 1 ||
            !Finite(borderLeft) || !Finite(borderBottom) || !Finite(borderRight) || !Finite(borderTop) ||
            borderLeft < 0 || borderBottom < 0 || borderRight < 0 || borderTop < 0 ||
            borderLeft + borderRight > rectWidth || borderBottom + borderTop > rectHeight ||
            !Finite(scale) || scale <= 0 ||
            length <= 0 || length > 32 * 1024 * 1024 || length != stream.Length - stream.Position)
            throw new InvalidDataException("UI icon metadata is invalid.");
        // The PNG's own dimensions, read by UiPresentationCodec, must equal the declared width and
        // height, and the bytes must also pass UiPresentationPng.Validate.
        var png = reader.ReadBytes(length);
        UiPresentationCodec.ReadPngDimensions(png, out var pngWidth, out var pngHeight);
        UiPresentationPng.Validate(png);
        if (pngWidth != width || pngHeight != height)
            throw new InvalidDataException("UI icon PNG dimensions do not match its metadata.");
        // Cursors must be at most 128 by 128, use the whole image as their rectangle and keep the
        // hotspot inside it; with width 32, hotspotX may run from 0 to 31.
        if (isCursor &&
            (width > 128 || height > 128 || rectX != 0 || rectY != 0 || rectWidth != width ||
                rectHeight != height || hotspotX < 0 || hotspotY < 0 || hotspotX >= width ||
                hotspotY >= height))
            throw new InvalidDataException("Cursor icon metadata is invalid.");
        if (stream.Position != stream.Length)
            throw new InvalidDataException("UI icon contains trailing bytes.");
    }

    /// <summary>
    /// The name is difficulty_profile_ plus 32 hex digits plus .bin, 55 characters in all.
    /// Rebuilding the name from the parsed GUID in lowercase N format and comparing rejects
    /// uppercase hex and any other suffix; the empty GUID is also refused.
    /// </summary>
    private static void ValidateDifficultyProfile(string name, byte[] bytes)
    {
        if (name.Length != 55 || !Guid.TryParseExact(name[19..51], "N", out var profileId) ||
            profileId == Guid.Empty || name !=
                "difficulty_profile_" + profileId.ToString("N", System.Globalization.CultureInfo.InvariantCulture) +
                ".bin")
            throw new InvalidDataException("Difficulty profile entry name is invalid.");
        using var stream = Open(bytes, 8192);
        // Texts here use BinaryReader.ReadString, which expects a 7-bit encoded length prefix, not
        // the Int32 prefix used by ReadString below.
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        var version = reader.ReadInt32();
        if (version is not 1 and not 2)
            throw new InvalidDataException("Difficulty profile version is unsupported.");
        var displayName = reader.ReadString();
        var description = reader.ReadString();
        // The display name must be non-blank and at most 80 characters; the description may be up
        // to 1000.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > 80 || description.Length > 1000)
            throw new InvalidDataException("Difficulty profile text is invalid.");
        // Twelve signed bytes follow, each within -50 to 50.
        for (var i = 0; i < 12; i++)
        {
            var value = reader.ReadSByte();
            if (value is < -50 or > 50)
                throw new InvalidDataException("Difficulty profile behavior is outside the current range.");
        }
        // Version 2 carries three further bytes, read without checking their values; ReadBytes
        // returns fewer bytes at the end of the stream, so a short read throws here.
        if (version == 2 && reader.ReadBytes(3).Length != 3)
            throw new EndOfStreamException();
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Difficulty profile contains trailing bytes.");
    }

    /// <summary>
    /// Two formats are accepted: a binary package starting with ASCII AWLB, or otherwise a JSON
    /// object whose entries array holds key and value strings. Both allow up to 200000 entries with
    /// keys and values up to 1024 * 1024 (bytes in binary, characters in JSON), and both need
    /// non-blank keys that are unique by ordinal comparison.
    /// </summary>
    private static void ValidateLocalization(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0 || bytes.Length > 256 * 1024 * 1024)
            throw new InvalidDataException("Localization package size is invalid.");
        if (bytes.Length >= 4 && bytes[0] == 'A' && bytes[1] == 'W' && bytes[2] == 'L' && bytes[3] == 'B')
        {
            // This branch does not go through Open, so an entry shorter than its fixed fields ends
            // with EndOfStreamException from BinaryReader.
            using var stream = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(stream, StrictUtf8, true);
            // Skips the four magic bytes already checked above.
            reader.ReadBytes(4);
            if (reader.ReadInt32() != 1)
                throw new InvalidDataException("Localization package version is unsupported.");
            var count = reader.ReadInt32();
            if (count < 0 || count > 200000)
                throw new InvalidDataException("Localization entry count is invalid.");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < count; i++)
            {
                var key = ReadString(reader, 1024 * 1024);
                // Values are read only to advance the position; beyond length and UTF-8 their
                // content is not checked.
                ReadString(reader, 1024 * 1024);
                if (string.IsNullOrWhiteSpace(key) || !keys.Add(key))
                    throw new InvalidDataException("Localization package contains an invalid or duplicate key.");
            }
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Localization package contains trailing bytes.");
            return;
        }
        // Anything without the binary magic is parsed as JSON, and invalid JSON throws
        // JsonException from JsonDocument.Parse.
        using var json = JsonDocument.Parse(bytes);
        var root = json.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("entries", out var entries) ||
            entries.ValueKind != JsonValueKind.Array || entries.GetArrayLength() > 200000)
            throw new InvalidDataException("Localization JSON package is invalid.");
        var jsonKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("key", out var keyElement) ||
                !entry.TryGetProperty("value", out var valueElement) ||
                keyElement.ValueKind != JsonValueKind.String || valueElement.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("Localization JSON entry is invalid.");
            var key = keyElement.GetString();
            var value = valueElement.GetString();
            if (string.IsNullOrWhiteSpace(key) || key.Length > 1024 * 1024 || value.Length > 1024 * 1024 ||
                !jsonKeys.Add(key))
                throw new InvalidDataException("Localization JSON entry key or value is invalid.");
        }
    }

    /// <summary>
    /// Requires at least 8 bytes, enough for a magic value and version or for a length prefix, and
    /// at most the caller's limit.
    /// </summary>
    private static MemoryStream Open(byte[] bytes, int maximum)
    {
        if (bytes == null || bytes.Length < 8 || bytes.Length > maximum)
            throw new InvalidDataException("Content entry size is invalid.");
        return new MemoryStream(bytes, false);
    }

    /// <summary>
    /// The length is not compared in advance with the bytes left; a short read is caught afterwards
    /// and throws EndOfStreamException.
    /// </summary>
    private static string ReadString(BinaryReader reader, int maximum)
    {
        var length = reader.ReadInt32();
        if (length < 0 || length > maximum) throw new InvalidDataException("Content string length is invalid.");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return StrictUtf8.GetString(bytes);
    }

    /// <summary>
    /// Expects the caller's Int32 magic value followed by version 1.
    /// </summary>
    private static void Header(BinaryReader reader, int magic)
    {
        if (reader.ReadInt32() != magic || reader.ReadInt32() != 1)
            throw new InvalidDataException("Content entry version is unsupported.");
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Throws on malformed UTF-8 instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
