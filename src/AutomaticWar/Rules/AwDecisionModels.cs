/*
 * Serializable data shapes for decisions. A catalogue holds a revision, the definitions, shared
 * variables and media byte blobs. Each definition carries one requirement tree plus lists of costs
 * and effects. Fields are public and start as empty strings, arrays or lists, so a newly
 * constructed object holds no null collections.
 */
using System.Text.Json.Serialization;

namespace AutomaticWar.Rules;

public enum AwDecisionCostKind { Treasury = 0, Stability = 1, Corruption = 2, PoliticalWill = 3,
    GameVariable = 4, Warscore = 5, Influence = 6, Factories = 7 }

[Serializable]
public sealed class AwDecisionCost
{
    public AwDecisionCostKind Kind;
    public AwScenarioAmountBasis AmountBasis;
    public int VariableId;
    /// <summary>
    /// Both default to 1, so a cost that sets only Kind has an Amount and ScaleMultiplier of 1.
    /// </summary>
    public decimal Amount = 1m;
    public decimal ScaleMultiplier = 1m;
}

[Serializable]
public sealed class AwDecisionMedia
{
    public int Id;
    public string Name = string.Empty;
    public byte[] Bytes = Array.Empty<byte>();
}

[Serializable]
public sealed class AwDecisionDefinition
{
    public int Id;
    public bool Enabled;
    public bool AllCountries;
    public int SortOrder;
    public string Name = string.Empty;
    public string Description = string.Empty;
    public int BannerMediaId;
    public int IconMediaId;
    public bool Repeatable;
    public int CooldownDays;
    public List<ushort> AllowedCountries = [];
    public AwFormationRequirement Requirements = new();
    public List<AwDecisionCost> Costs = [];
    public List<AwFormationEffect> Effects = [];
}

[Serializable]
public sealed class AwDecisionCatalogue
{
    public int Revision = 1;
    public List<AwDecisionDefinition> Definitions = [];
    public List<AwFormationVariable> Variables = [];
    public List<AwDecisionMedia> Media = [];
}
