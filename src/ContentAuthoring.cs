/// <summary>
/// Builds the content archive that the references command reads from one authoring JSON document.
/// </summary>
internal static class ContentAuthoring
{
    /// <summary>
    /// The UI icon slots are 1 to 35; 32 to 35 are the cursors.
    /// </summary>
    public static bool IsUiIconId(int id) => id >= 1 && id <= 35;

    public static CacheToolResult Run(string authoringPath, string outputZip)
    {
        throw new NotImplementedException();
    }
}
