/*
 * Holds leader profiles keyed by country id in ascending order and can copy them, calling each
 * profile's Clone.
 */
namespace ElleLia.Services;

// Data-only leader profiles by country id.
public sealed class AwLeaderEffectsState
{
    public AwLeaderEffectsState Clone()
    {
        var clone = new AwLeaderEffectsState();
        foreach (var pair in Profiles)
        {
            clone.Profiles.Add(pair.Key, pair.Value.Clone());
        }

        return clone;
    }

    public SortedDictionary<ushort, AwLeaderEffectsProfile> Profiles { get; } = new();
}
