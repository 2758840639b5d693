/*
 * Holds a leader's per-modifier values with English labels and descriptions, each array sized to
 * AwLeaderEffectsCodec.ModifierCount. HasModifiers is true when any value is nonzero, and Clone
 * copies all three arrays.
 */
namespace ElleLia;

public sealed class AwLeaderEffectsProfile
{
    public int[] Modifiers { get; set; } = new int[AwLeaderEffectsCodec.ModifierCount];
    public string[] EnglishLabels { get; set; } = new string[AwLeaderEffectsCodec.ModifierCount];
    public string[] EnglishDescriptions { get; set; } = new string[AwLeaderEffectsCodec.ModifierCount];
    public bool HasModifiers { get { foreach (var value in Modifiers) if (value != 0) return true; return false; } }
    public AwLeaderEffectsProfile Clone() => new()
    {
        Modifiers = (int[])Modifiers.Clone(),
        EnglishLabels = (string[])EnglishLabels.Clone(),
        EnglishDescriptions = (string[])EnglishDescriptions.Clone()
    };
}
