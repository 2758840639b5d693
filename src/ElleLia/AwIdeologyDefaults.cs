/*
 * Supplies the starting ideology catalog. Install reads a snapshot, requires an icon for every
 * definition, and only then replaces the stored catalog. Create hands out a clone of that catalog,
 * or the eleven built-in definitions without icons when nothing was installed. CreateCustomId
 * draws random, unused IDs in the custom range.
 */
using System.Text;

namespace ElleLia;

public static class AwIdeologyDefaults
{
    /// <summary>
    /// ReadSystem rejects any system entry whose cost differs from this value.
    /// </summary>
    public const int ChangePoliticalWillCost = 100;

    private static AwIdeologyState? defaults;

    /// <summary>
    /// Both checks run before the assignment, so a snapshot that fails leaves the earlier catalog
    /// in place.
    /// </summary>
    public static void Install(byte[] snapshot)
    {
        var state = AwIdeologyCodec.ReadSnapshot(snapshot);
        AwIdeologyCodec.Validate(state, null, true);
        defaults = state;
    }

    /// <summary>
    /// Callers always get a clone, so changes to the result never alter the installed catalog.
    /// </summary>
    public static AwIdeologyState Create() => defaults?.Clone() ?? CreateDefinitions();

    /// <summary>
    /// Built-in catalog of IDs 1 to 11 with no icons, so it passes Validate only when icons are not
    /// required. Modifier arguments follow index order, e.g. Conservatism's -1500 at index 3 brings
    /// stability improvement cost down to 85%.
    /// </summary>
    public static AwIdeologyState CreateDefinitions()
    {
        var state = new AwIdeologyState();
        Add(state, 1, "Conservatism", "Tradition and steady domestic development.", 0, 500, 0, -1500, 0, 0, 500, 0, 0, 0, 0);
        Add(state, 2, "Liberalism", "Open trade and investment in research.", 0, 0, 1500, 0, 0, 0, -1000, 1000, 0, 0, 0);
        Add(state, 3, "Social Democracy", "Social stability and accountable institutions.", -500, 0, 0, -1000, -1500, 0, 0, 0, 0, 0, 0);
        Add(state, 4, "Authoritarian Democracy", "Central direction with electoral institutions.", 0, 0, 0, 0, 0, 0, 500, -1000, 0, 0, 1000);
        Add(state, 5, "Autocracy", "Centralized authority and directed industrial development.", 0, 0, 0, 0, 1000, -1000, 0, 0, 0, 0, 1500);
        Add(state, 6, "Communism", "Planned industrial development and mass mobilization.", 0, 0, -1000, 0, 0, -1500, 0, -1000, 0, 0, 0);
        Add(state, 7, "Monarchy", "Dynastic authority and domestic continuity.", 0, 0, 0, -1500, 1000, 0, 0, 0, 0, 0, 1000);
        Add(state, 8, "Military Junta", "Military administration and armed production priorities.", 0, 0, 0, 0, 0, 0, 1000, -1500, -1000, -1000, 0);
        Add(state, 9, "Tribe", "Local loyalties and community mobilization.", 0, 0, 0, -1500, 0, 1000, 1500, -1000, 0, 0, 0);
        Add(state, 10, "Fascism", "Authoritarian mobilization and directed industry.", 0, 0, -1500, 0, 0, -1000, 0, -2000, 0, 0, 0);
        Add(state, 11, "Caliphate", "Religious political authority and communal cohesion.", 0, 0, 0, -1000, 0, 0, 1000, 0, 0, 0, 1500);
        return state;
    }

    private static void Add(AwIdeologyState state, ulong id, string name, string description, params int[] modifiers)
    {
        state.Definitions.Add(id, new AwIdeologyDefinition { Id = id, EnglishName = name, EnglishDescription = description, Modifiers = modifiers });
    }

    /// <summary>
    /// Makes up to 64 tries. Eight random bytes with the top bit cleared give an ID no greater than
    /// long.MaxValue, which is accepted when it is at least 1024 and unused, matching IsValidId's
    /// custom range; otherwise it throws.
    /// </summary>
    public static ulong CreateCustomId(AwIdeologyState state)
    {
        using var generator = System.Security.Cryptography.RandomNumberGenerator.Create();
        var buffer = new byte[8];
        for (var attempt = 0; attempt < 64; attempt++)
        {
            generator.GetBytes(buffer);
            var id = BitConverter.ToUInt64(buffer, 0) & long.MaxValue;
            if (id >= 1024 && !state.Definitions.ContainsKey(id)) return id;
        }
        throw new InvalidOperationException("Could not allocate an ideology ID.");
    }
}
