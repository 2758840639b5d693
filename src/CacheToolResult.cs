/// <summary>
/// Mutable data holder with three flags, two counts, an error string and a string array, all
/// auto-properties without validation.
/// </summary>
public sealed class CacheToolResult {
    public bool prepared { get; set; }
    public int countries { get; set; }
    public int moments { get; set; }
    public bool game_required { get; set; }
    public string error { get; set; }
    public bool references_validated { get; set; }
    public string[] authoring_entries { get; set; }
}
