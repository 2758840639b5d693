/// <summary>
/// Prints a CacheToolResult as JSON to standard output, and error messages to standard error.
/// </summary>
internal static class AwLogGate
{
    public static void Log(CacheToolResult value)
        => Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(value, CacheJsonContext.Default.CacheToolResult));

    public static void LogError(string message) => Console.Error.WriteLine(message);
}
