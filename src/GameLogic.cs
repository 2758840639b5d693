/// <summary>
/// Turns command text into bytes, and checks and packs a seven-field budget. A single string
/// becomes its raw UTF-8 bytes. Two strings go through BinaryWriter, so each one is written as a
/// length prefix followed by its UTF-8 bytes. Null counts as empty. A budget passes when each field
/// is from 0 to 200 and its total is at most 200.
/// </summary>
internal static class AwGameplayCommandPayload
{
    public static byte[] EncodeString(string value) => System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);

    public static byte[] EncodeTwoStrings(string first, string second)
    {
        using var stream = new System.IO.MemoryStream();
        using var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write(first ?? string.Empty);
        writer.Write(second ?? string.Empty);
        return stream.ToArray();
    }
}

internal static class AwBudgetAllocationCodec
{
    public const int MaximumValue = 200;
    /// <summary>
    /// The total shares the single-field cap of 200.
    /// </summary>
    public const int MaximumTotal = MaximumValue;

    public static bool IsValid(AwBudgetAllocation allocation) =>
        IsValueValid(allocation.Corruption) &&
        IsValueValid(allocation.Stability) &&
        IsValueValid(allocation.Factories) &&
        IsValueValid(allocation.Research) &&
        IsValueValid(allocation.Land) &&
        IsValueValid(allocation.Sea) &&
        IsValueValid(allocation.Air) &&
        allocation.Total <= MaximumTotal;

    /// <summary>
    /// Each field is cut to its low byte and placed eight bits above the previous one, filling bits
    /// 0 to 55. For example, Corruption 10 and Stability 20 pack to 10 + 20×256 = 5130.
    /// </summary>
    public static long Pack(AwBudgetAllocation allocation) =>
        (byte)allocation.Corruption
            | ((long)(byte)allocation.Stability << 8)
            | ((long)(byte)allocation.Factories << 16)
            | ((long)(byte)allocation.Research << 24)
            | ((long)(byte)allocation.Land << 32)
            | ((long)(byte)allocation.Sea << 40)
            | ((long)(byte)allocation.Air << 48);

    private static bool IsValueValid(int value) => value >= 0 && value <= MaximumValue;
}
