/*
 * Checks that an uploaded MP4 or WebM byte array has the expected container structure, codec, size
 * and duration without decoding any frames, and reports the duration in seconds or a user-facing
 * error. TryValidate rejects tiny input and dispatches on the media kind. The MP4 path walks
 * ISO-BMFF boxes recursively to find a movie header and an H.264 sample entry. The WebM path walks
 * EBML elements recursively to collect codec, track type, frame size, timecode scale and duration.
 * Both walkers stop past nesting depth 8 and after 100,000 elements, and every read stays inside
 * the enclosing element; multi-byte integers are read big-endian.
 */
using System.Text;

namespace ElleLia;

/// <summary>
/// Validates the container and receiving-client profile without decoding.
/// </summary>
public static class AwNewsVideoValidation
{
    private const int MaximumWebmBytes = 32 * 1024 * 1024;
    private const double MaximumMp4Seconds = 60;
    private const double MaximumWebmSeconds = 30;

    public static bool TryValidate(
        AwNewsMediaKind kind,
        byte[] data,
        out double seconds,
        out string? error)
    {
        seconds = 0;
        error = null;
        if (data is null || data.Length < 32)
        {
            error = "The video file is empty or truncated.";
            return false;
        }

        // Kinds other than Mp4 and Webm fail without the bytes being inspected.
        return kind == AwNewsMediaKind.Mp4
            ? ValidateMp4(data, out seconds, out error)
            : kind == AwNewsMediaKind.Webm
                ? ValidateWebm(data, out seconds, out error)
                : Fail(out error, "The selected media is not a video.");
    }

    #region MP4 / ISO-BMFF

    private static bool ValidateMp4(byte[] data, out double seconds, out string? error)
    {
        seconds = 0;
        error = null;
        var fileTypeOk = false;
        var h264 = false;
        var duration = false;
        var position = 0;
        var elements = 0;
        // Top-level boxes are walked in order until the first malformed header. ftyp only has to
        // appear somewhere at this level, and each moov body is searched for the duration and
        // codec.
        while (position + 8 <= data.Length && elements++ < 100_000)
        {
            if (!TryReadMp4Box(data, position, data.Length, out var body, out var next, out var type))
                break;
            if (type == Fourcc("ftyp")) fileTypeOk = true;
            if (type == Fourcc("moov"))
                ScanMp4(data, body, next, 0, ref h264, ref duration, ref seconds);
            position = next;
        }

        // All checks must pass together; for example, an mvhd giving 61 seconds fails even when
        // ftyp and an avc1 entry are present.
        if (!fileTypeOk || !duration || !h264 || seconds <= 0 || seconds > MaximumMp4Seconds)
            return Fail(out error,
                "Use an MP4 with H.264 video and a duration of at most 60 seconds.");
        return true;
    }

    private static void ScanMp4(
        byte[] data, int start, int end, int depth,
        ref bool avc, ref bool duration, ref double seconds)
    {
        // Boxes nested deeper than 8 levels are ignored rather than treated as an error.
        if (depth > 8) return;
        var position = start;
        var elements = 0;
        while (position + 8 <= end && elements++ < 100_000)
        {
            if (!TryReadMp4Box(data, position, end, out var body, out var next, out var type))
                break;

            // Version 0 stores 32-bit creation and modification times, so the timescale is at
            // body+12 and the 32-bit duration at body+16. Version 1 stores 64-bit times, so the
            // timescale moves to body+20 and a 64-bit duration to body+24. Example: timescale 600
            // and 18000 ticks give 30 seconds. A later mvhd overwrites an earlier result, and a
            // zero timescale or zero tick count leaves the flag unchanged.
            if (type == Fourcc("mvhd") && body + 20 <= next)
            {
                var version = data[body];
                if (version == 0 && body + 20 <= next)
                {
                    var timescale = ReadUInt32(data, body + 12);
                    var ticks = ReadUInt32(data, body + 16);
                    if (timescale > 0 && ticks > 0)
                    {
                        seconds = ticks / (double)timescale;
                        duration = true;
                    }
                }
                else if (version == 1 && body + 32 <= next)
                {
                    var timescale = ReadUInt32(data, body + 20);
                    var ticks = ReadUInt64(data, body + 24);
                    if (timescale > 0 && ticks > 0)
                    {
                        seconds = ticks / (double)timescale;
                        duration = true;
                    }
                }
            }
            if (type == Fourcc("avc1") || type == Fourcc("avc3"))
                avc = true;

            // Recursive descent into common container boxes.
            if (type == Fourcc("moov") || type == Fourcc("trak") ||
                type == Fourcc("mdia") || type == Fourcc("minf") ||
                type == Fourcc("stbl"))
            {
                ScanMp4(data, body, next, depth + 1, ref avc, ref duration, ref seconds);
            }
            else if (type == Fourcc("stsd") && body + 8 <= next)
            {
                // The stsd payload begins with 4 bytes of version and flags and a 4-byte entry
                // count, so both are skipped and the sample entries are read as boxes.
                ScanMp4(data, body + 8, next, depth + 1, ref avc, ref duration, ref seconds);
            }
            position = next;
        }
    }

    /// <summary>
    /// A size of 1 means a 64-bit size follows the type, which makes a 16-byte header; a size of 0
    /// means the box runs to end. A size smaller than the header or past end fails. Every accepted
    /// box is therefore at least 8 bytes, which guarantees the callers' loops advance, and the int
    /// cast cannot overflow.
    /// </summary>
    private static bool TryReadMp4Box(
        byte[] data, int position, int end,
        out int body, out int next, out uint type)
    {
        body = next = 0;
        type = 0;
        if (position < 0 || position + 8 > end) return false;
        ulong size32 = ReadUInt32(data, position);
        type = ReadUInt32(data, position + 4);
        body = position + 8;
        ulong size = size32;
        if (size32 == 1)
        {
            if (position + 16 > end) return false;
            size = ReadUInt64(data, position + 8);
            body += 8;
        }
        else if (size32 == 0)
        {
            size = (ulong)(end - position);
        }
        if (size < (ulong)(body - position) || size > (ulong)(end - position))
            return false;
        next = position + (int)size;
        return true;
    }

    #endregion

    #region WebM / EBML

    private static bool ValidateWebm(byte[] data, out double seconds, out string? error)
    {
        seconds = 0;
        error = null;
        // The byte limit is checked before any scanning.
        if (data.Length > MaximumWebmBytes)
            return Fail(out error, "WebM animation exceeds the 32 MB profile.");

        var vp8 = false;
        var videoTrack = false;
        ulong width = 0;
        ulong height = 0;
        double durationTicks = 0;
        // Scale is in nanoseconds per duration tick and applies when no scale element is found.
        // With this default, a duration of 5000.0 gives 5 seconds.
        ulong timecodeScale = 1_000_000;
        var position = 0;
        var elements = 0;
        ScanEbml(data, ref position, data.Length, 0, ref elements, ref vp8, ref videoTrack,
            ref durationTicks, ref timecodeScale, ref width, ref height);
        seconds = durationTicks * timecodeScale / 1_000_000_000.0;
        // The negated comparison also rejects a NaN duration, because every comparison with NaN is
        // false.
        if (!vp8 || !videoTrack || width == 0 || height == 0 ||
            width > 2048 || height > 2048 || !(seconds > 0) || seconds > MaximumWebmSeconds)
            return Fail(out error,
                "Use a WebM/VP8 animation up to 2048x2048 and 30 seconds.");
        return true;
    }

    private static void ScanEbml(
        byte[] data, ref int position, int end, int depth, ref int elements,
        ref bool vp8, ref bool videoTrack, ref double durationTicks,
        ref ulong timecodeScale, ref ulong width, ref ulong height)
    {
        if (depth > 8) return;
        // elements is passed by reference through every level, so the 100,000 cap covers the whole
        // file. A malformed header silently ends scanning at its level.
        while (position < end && elements++ < 100_000)
        {
            var cursor = position;
            if (!TryReadVint(data, ref cursor, end, true, out var id) ||
                !TryReadVint(data, ref cursor, end, false, out var size))
                return;
            // An all-ones size marks unknown length and is treated as running to the parent's end.
            // A declared size past that end stops this level.
            if (size == ulong.MaxValue) size = (ulong)(end - cursor);
            if (size > (ulong)(end - cursor)) return;
            var body = cursor;
            var payloadEnd = body + (int)size;
            // The codec string must equal "V_VP8" exactly. Strings longer than 64 bytes are not
            // examined.
            if (id == 0x86 && size <= 64)
            {
                if (Encoding.ASCII.GetString(data, body, (int)size) == "V_VP8") vp8 = true;
            }
            else if (id == 0x83 && size == 1 && data[body] == 1) videoTrack = true;
            else if (id == 0x2AD7B1 && size > 0 && size <= 8)
                timecodeScale = ReadUnsigned(data, body, (int)size);
            else if (id == 0xB0 && size > 0 && size <= 8)
                width = ReadUnsigned(data, body, (int)size);
            else if (id == 0xBA && size > 0 && size <= 8)
                height = ReadUnsigned(data, body, (int)size);
            else if (id == 0x4489 && size == 4)
            {
                // EBML floats are big-endian, so the bytes are reversed into the order
                // BitConverter reads on a little-endian machine. Only 4- and 8-byte durations are
                // used.
                var reversed = new byte[4];
                for (var index = 0; index < 4; index++)
                    reversed[3 - index] = data[body + index];
                durationTicks = BitConverter.ToSingle(reversed, 0);
            }
            else if (id == 0x4489 && size == 8)
            {
                var reversed = new byte[8];
                for (var index = 0; index < 8; index++)
                    reversed[7 - index] = data[body + index];
                durationTicks = BitConverter.ToDouble(reversed, 0);
            }

            // Only these IDs are descended into; every other element is skipped whole by jumping
            // to payloadEnd. body is a local copy, so how far the child advances does not move
            // this level's position.
            if (id == 0x1A45DFA3 || id == 0x18538067 || id == 0x1654AE6B ||
                id == 0x1549A966 || id == 0xAE || id == 0xE0)
            {
                ScanEbml(data, ref body, payloadEnd, depth + 1, ref elements,
                    ref vp8, ref videoTrack, ref durationTicks, ref timecodeScale,
                    ref width, ref height);
            }
            position = payloadEnd;
        }
    }

    /// <summary>
    /// The count of leading zero bits in the first byte gives the length: 0x85 is one byte with
    /// value 5, and 0x40 0x02 is two bytes with value 2. IDs keep the marker bit and are limited to
    /// 4 bytes, so they compare directly with the constants above. Sizes drop the marker and may
    /// use up to 8 bytes. A first byte of 0 gives length 9 and fails.
    /// </summary>
    private static bool TryReadVint(
        byte[] data, ref int position, int end, bool isId, out ulong value)
    {
        value = 0;
        if (position >= end) return false;
        var first = data[position];
        var length = 1;
        var marker = 0x80;
        while (length <= 8 && (first & marker) == 0)
        {
            marker >>= 1;
            length++;
        }
        if (length > (isId ? 4 : 8) || position + length > end) return false;
        value = isId ? first : (ulong)(first & (marker - 1));
        for (var index = 1; index < length; index++)
            value = (value << 8) | data[position + index];
        position += length;
        // A size with all data bits set, such as the single byte 0xFF giving 0x7F, is returned as
        // ulong.MaxValue to mean unknown length.
        if (!isId && value == (1UL << (length * 7)) - 1)
            value = ulong.MaxValue;
        return true;
    }

    private static ulong ReadUnsigned(byte[] data, int position, int length)
    {
        ulong value = 0;
        for (var index = 0; index < length; index++)
            value = (value << 8) | data[position + index];
        return value;
    }

    #endregion

    /// <summary>
    /// Packs four characters big-endian so the result equals ReadUInt32 of a box's type field.
    /// </summary>
    private static uint Fourcc(string value) =>
        (uint)(value[0] << 24 | value[1] << 16 | value[2] << 8 | value[3]);

    private static uint ReadUInt32(byte[] data, int position) =>
        (uint)data[position] << 24 | (uint)data[position + 1] << 16 |
        (uint)data[position + 2] << 8 | data[position + 3];

    private static ulong ReadUInt64(byte[] data, int position) =>
        (ulong)ReadUInt32(data, position) << 32 | ReadUInt32(data, position + 4);

    /// <summary>
    /// Sets the message and returns false so callers can return it directly.
    /// </summary>
    private static bool Fail(out string? error, string message)
    {
        error = message;
        return false;
    }
}
