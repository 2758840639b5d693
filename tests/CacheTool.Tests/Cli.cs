/*
 * Test helper that makes a fresh temporary directory per instance and lets a test write input
 * files there. It starts the built CacheTool.dll through dotnet with that directory as the working
 * directory, and on Dispose it deletes the directory and everything in it.
 */
using System.Diagnostics;
using System.Text.Json;

/// <summary>
/// Runs the built tool as its users do, in a scratch working directory, and reads its JSON line.
/// </summary>
internal sealed class Cli : IDisposable
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "cachetool-" + Guid.NewGuid().ToString("N"));

    public Cli() => System.IO.Directory.CreateDirectory(Directory);

    public string PathOf(string name) => Path.Combine(Directory, name);

    public void Write(string name, byte[] bytes) => File.WriteAllBytes(PathOf(name), bytes);

    public void WriteJson(string name, object value) => File.WriteAllText(PathOf(name), JsonSerializer.Serialize(value));

    public (int Exit, JsonElement Result) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Directory, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CacheTool.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Only the last line of standard output is parsed as JSON, so earlier lines are ignored;
        // standard error is read and dropped.
        return (process.ExitCode, JsonDocument.Parse(output.Trim().Split('\n').Last()).RootElement.Clone());
    }

    public void Dispose() => System.IO.Directory.Delete(Directory, true);
}
