/*
 * Defines the serializable data for formations. Each definition has one requirement tree, a list
 * of effects and cost fields, and the catalogue groups definitions with variables.
 * AwFormationSession keeps per-run state in sorted dictionaries, and Clone copies it entry by
 * entry. AwFormationRules builds one descriptor per requirement kind when the class is first used.
 * The descriptor holds a spaced label, dependency flags, and flags for whether the kind uses
 * regions or a reference id. Walk, Compare and Summary then traverse, test and render requirement
 * nodes using those descriptors.
 */
using System;
using System.Collections.Generic;

[Serializable]
public sealed class AwFormationRequirement {
/// <summary>
/// Value and UpperValue are the thresholds passed to Compare, and UpperValue is only read for
/// Between. Id, Value, UpperValue and SubjectThreshold default to 1, not 0.
/// </summary>
public AwFormationRequirementKind Kind; public int Id = 1; public AwFormationComparison Comparison; public AwFormationSetMode SetMode; public decimal Value = 1; public decimal UpperValue = 1; public AwFormationSubjectScope SubjectScope; public AwFormationSetMode SubjectSetMode; public int SubjectThreshold = 1; public AwFormationControlScope ControlScope; public ushort CountryId; public ushort OtherCountryId; public ulong ReferenceId;
/// <summary>
/// Children is where group kinds keep their sub-requirements, and Walk visits them depth-first. For
/// non-group kinds, Summary ignores Children.
/// </summary>
public List<ushort> CountryIds = []; public List<int> RegionIds = []; public List<int> ExcludedRegionIds = []; public bool CompareCountryValue; public int CompareVariableId; public int ChoiceIndex; public List<AwFormationRequirement> Children = [];
}
[Serializable]
public sealed class AwFormationEffect {
/// <summary>
/// Every effect gets its own News object whatever its Kind, so News is never null after
/// construction. DurationDays starts at -1 rather than 0.
/// </summary>
public AwFormationEffectKind Kind; public ushort CountryId; public ulong ReferenceId; public long Value; public int DurationDays = -1; public AwFormationNewsEffect News = new();
}
[Serializable]
public sealed class AwFormationNewsEffect {
public AwNewsActionKind Kind = AwNewsActionKind.AddTreasury; public ushort TargetCountryId; public int TargetSectorId; public decimal ScaleMultiplier = 1; public long Value; public long SecondaryValue; public string Payload = string.Empty; public AwScenarioAmountBasis AmountBasis; public List<int> RegionIds = [];
}
[Serializable]
public sealed class AwFormationVariable {
public int Id; public string Name = string.Empty; public AwFormationVariableScope Scope; public AwFormationVariableType Type; public long DefaultValue;
}
[Serializable]
public sealed class AwFormationDefinition {
public int Id; public string Name = string.Empty; public string Description = string.Empty; public bool Enabled; public ushort ResultCountryId; public bool UniqueInWorld; public long MoneyCost; public decimal PoliticalWillCost; public List<ushort> AllowedCountries = [];
public bool CopyName = true, CopyFlag = true, CopyColor = true;
/// <summary>
/// Requirements is a single root node rather than a list. Several conditions must sit under a group
/// kind such as All or Any.
/// </summary>
public AwFormationRequirement Requirements = new(); public List<AwFormationEffect> Effects = [];
}
[Serializable]
public sealed class AwFormationCatalogue { public int Revision = 1; public List<AwFormationDefinition> Definitions = []; public List<AwFormationVariable> Variables = []; }
/// <summary>
/// Instances order by country first, then formation, then requirement. This is the iteration order
/// of the Since map.
/// </summary>
public readonly struct AwFormationProgressKey(ushort country, int formation, int requirement) : IComparable<AwFormationProgressKey> {
public readonly ushort CountryId = country; public readonly int FormationId = formation; public readonly int RequirementId = requirement;
/// <summary>
/// The comparison is lexicographic. (1, 9, 0) sorts before (2, 0, 0) because the country decides
/// first, and the later fields only break ties.
/// </summary>
public int CompareTo(AwFormationProgressKey other) { var c = CountryId.CompareTo(other.CountryId); if (c == 0) c = FormationId.CompareTo(other.FormationId); return c == 0 ? RequirementId.CompareTo(other.RequirementId) : c; }
}
public sealed class AwFormationSession {
/// <summary>
/// ObservedMinute starts at -1, while StartedMinute and CatalogueRevision start at 0.
/// </summary>
public long ObservedMinute = -1, StartedMinute; public int CatalogueRevision;
public readonly SortedDictionary<ulong, long> Completed = [];
public readonly SortedDictionary<ushort, int> Active = [];
public readonly SortedDictionary<ulong, long> Variables = [];
public readonly SortedDictionary<ulong, long> VariableMinutes = [];
public readonly SortedDictionary<AwFormationProgressKey, long> Since = [];
public readonly SortedDictionary<ushort, uint> Colors = [];
public readonly SortedDictionary<ulong, long> Milestones = [];
/// <summary>
/// The dictionaries are readonly fields, so the copy fills its own fresh instances instead of
/// reassigning them. All keys and values are value types, so changing the clone leaves the original
/// untouched.
/// </summary>
public AwFormationSession Clone() { var copy = new AwFormationSession { CatalogueRevision = CatalogueRevision, StartedMinute = StartedMinute, ObservedMinute = ObservedMinute }; foreach (var x in Completed) copy.Completed.Add(x.Key, x.Value); foreach (var x in Active) copy.Active.Add(x.Key, x.Value); foreach (var x in Variables) copy.Variables.Add(x.Key, x.Value); foreach (var x in VariableMinutes) copy.VariableMinutes.Add(x.Key, x.Value); foreach (var x in Since) copy.Since.Add(x.Key, x.Value); foreach (var x in Colors) copy.Colors.Add(x.Key, x.Value); foreach (var x in Milestones) copy.Milestones.Add(x.Key, x.Value); return copy; }
/// <summary>
/// The id is cast to uint before widening, so a negative id fills the upper bits instead of
/// sign-extending over the country bits. Example: id 3, country 5 gives (3 &lt;&lt; 16) | 5 =
/// 196613. Distinct (id, country) pairs always give distinct keys.
/// </summary>
public static ulong Key(int id, ushort country) => ((ulong)(uint)id << 16) | country;
}
/// <summary>
/// Known defaults to true, and Children holds nested results.
/// </summary>
public sealed class AwFormationEvaluation { public int RequirementId; public bool Met; public bool Known = true; public decimal Current, Required; public string Text; public readonly List<AwFormationEvaluation> Children = []; }
public sealed class AwFormationRequirementDescriptor { public readonly string Label; public readonly AwFormationDependency Dependencies; public readonly bool Regions, Reference; public AwFormationRequirementDescriptor(string label, AwFormationDependency dependencies, bool regions=false, bool reference=false) { Label=label; Dependencies=dependencies; Regions=regions; Reference=reference; } }
public static class AwFormationRules {
/// <summary>
/// Build runs once during static initialization, and Describe only reads the resulting table.
/// </summary>
static readonly Dictionary<AwFormationRequirementKind, AwFormationRequirementDescriptor> descriptors = Build();
static Dictionary<AwFormationRequirementKind, AwFormationRequirementDescriptor> Build() {
    var result = new Dictionary<AwFormationRequirementKind, AwFormationRequirementDescriptor>();
    foreach (AwFormationRequirementKind kind in Enum.GetValues<AwFormationRequirementKind>()) {
        // Kinds that match no branch below keep the Politics default.
        AwFormationDependency deps = AwFormationDependency.Politics;
        bool regions = kind == AwFormationRequirementKind.ControlledRegions || kind == AwFormationRequirementKind.CapitalInRegions || kind == AwFormationRequirementKind.RegionPopulation || kind == AwFormationRequirementKind.RegionForces || kind == AwFormationRequirementKind.RegionsWithoutBattle || kind == AwFormationRequirementKind.RegionsInDmz || kind == AwFormationRequirementKind.RegionsConnected;
        // The branches form an else-if chain, so the first match wins. The range tests depend on
        // the numeric order of the enum members, so reordering the enum changes which kinds fall
        // into each range.
        if (regions || kind == AwFormationRequirementKind.RegionCount || kind == AwFormationRequirementKind.HasCoast || kind == AwFormationRequirementKind.BordersCountry) deps = AwFormationDependency.Control | AwFormationDependency.Politics;
        else if (kind >= AwFormationRequirementKind.Stability && kind <= AwFormationRequirementKind.Corruption
            || kind >= AwFormationRequirementKind.CompanyGoodsRegionsFlag && kind <= AwFormationRequirementKind.ImmigrationToRegions) deps = AwFormationDependency.Economy;
        else if (kind is >= AwFormationRequirementKind.CompanyProfitable and <= AwFormationRequirementKind.CompanyPositiveProfitIdeologyMatch) deps = AwFormationDependency.Economy | AwFormationDependency.Military;
        else if (kind is AwFormationRequirementKind.Ideology or AwFormationRequirementKind.Modifier) deps = AwFormationDependency.Ideology | AwFormationDependency.StateTraits;
        else if (kind is AwFormationRequirementKind.StateTrait or AwFormationRequirementKind.StateTraitDaysRemaining) deps = AwFormationDependency.StateTraits | AwFormationDependency.Time;
        else if (kind is AwFormationRequirementKind.AbsoluteDay or AwFormationRequirementKind.DaysSinceStart or AwFormationRequirementKind.ForDays) deps = AwFormationDependency.Time;
        else if (kind is >= AwFormationRequirementKind.GlobalVariableValue and <= AwFormationRequirementKind.CountryVariableValue) deps = AwFormationDependency.Time | AwFormationDependency.Scenario;
        // These additions run after the chain and OR onto whatever it chose. RegionForces ends as
        // Control, Politics and Military, and RegionPopulation gains Economy on top of Control and
        // Politics.
        if (kind == AwFormationRequirementKind.RegionForces) deps |= AwFormationDependency.Military;
        if (kind == AwFormationRequirementKind.RegionPopulation) deps |= AwFormationDependency.Economy;
        if (kind == AwFormationRequirementKind.RegionsWithoutBattle) deps |= AwFormationDependency.Military;
        // Reference marks kinds whose ReferenceId is shown by Summary as "#id". These are
        // ideology, modifier, state trait kinds and the variable-value range.
        bool reference = kind == AwFormationRequirementKind.Ideology || kind == AwFormationRequirementKind.StateTrait || kind == AwFormationRequirementKind.StateTraitDaysRemaining || kind >= AwFormationRequirementKind.GlobalVariableValue && kind <= AwFormationRequirementKind.CountryVariableValue || kind == AwFormationRequirementKind.Modifier;
        // The regex inserts a space before each capital that follows a lowercase letter.
        // "RegionsWithoutBattle" becomes "Regions Without Battle".
        result.Add(kind, new AwFormationRequirementDescriptor(System.Text.RegularExpressions.Regex.Replace(kind.ToString(), "(?<=[a-z])([A-Z])", " $1"), deps, regions, reference));
    }
    return result;
}
/// <summary>
/// Only declared enum values have entries. An integer cast to the enum outside them throws
/// ArgumentOutOfRangeException instead of returning null.
/// </summary>
public static AwFormationRequirementDescriptor Describe(AwFormationRequirementKind kind) => descriptors.TryGetValue(kind, out var d) ? d : throw new ArgumentOutOfRangeException(nameof(kind));
/// <summary>
/// ForDays counts as a group even though Build gives it the Time dependency.
/// </summary>
public static bool IsGroup(AwFormationRequirementKind kind) => kind is AwFormationRequirementKind.All or AwFormationRequirementKind.Any or AwFormationRequirementKind.Not or AwFormationRequirementKind.AtLeast or AwFormationRequirementKind.ForDays;
/// <summary>
/// The traversal is pre-order: a node is yielded before its children, and children follow in list
/// order. A null root yields nothing, and so does a null entry in Children.
/// </summary>
public static IEnumerable<AwFormationRequirement> Walk(AwFormationRequirement node) { if (node == null) yield break; yield return node; foreach (var child in node.Children) foreach (var x in Walk(child)) yield return x; }
/// <summary>
/// Between is inclusive at both ends. If value exceeds upper, nothing passes, and an unlisted
/// comparison always returns false.
/// </summary>
public static bool Compare(decimal actual, AwFormationComparison comparison, decimal value, decimal upper) => comparison switch { AwFormationComparison.AtLeast => actual >= value, AwFormationComparison.AtMost => actual <= value, AwFormationComparison.Equal => actual == value, AwFormationComparison.NotEqual => actual != value, AwFormationComparison.Greater => actual > value, AwFormationComparison.Less => actual < value, AwFormationComparison.Between => actual >= value && actual <= upper, _ => false };
/// <summary>
/// Invariant culture and at most two decimals keep the output stable across locales. 3 prints as
/// "3" and 1.234 as "1.23".
/// </summary>
public static string Number(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Between and any unlisted value both fall to "between".
/// </summary>
public static string ComparisonLabel(AwFormationComparison comparison) => comparison switch { AwFormationComparison.AtLeast => ">=", AwFormationComparison.AtMost => "<=", AwFormationComparison.Equal => "=", AwFormationComparison.NotEqual => "!=", AwFormationComparison.Greater => ">", AwFormationComparison.Less => "<", _ => "between" };
/// <summary>
/// Groups print only their label, plus Value for AtLeast and ForDays. Other kinds print the label,
/// optional reference, optional region count and set mode, then the comparison and Value. Example:
/// Stability, AtLeast, 50 gives "Stability &gt;= 50". With Between, 10 and 20, the suffix becomes
/// "between 10 – 20".
/// </summary>
public static string Summary(AwFormationRequirement node) { var label = Describe(node.Kind).Label; if (IsGroup(node.Kind)) return label + (node.Kind is AwFormationRequirementKind.AtLeast or AwFormationRequirementKind.ForDays ? " " + Number(node.Value) : string.Empty); string regions = Describe(node.Kind).Regions ? $" ({node.RegionIds.Count} regions, {node.SetMode})" : string.Empty; string reference = Describe(node.Kind).Reference ? $" #{node.ReferenceId}" : string.Empty; return $"{label}{reference}{regions} {ComparisonLabel(node.Comparison)} {Number(node.Value)}" + (node.Comparison == AwFormationComparison.Between ? $" – {Number(node.UpperValue)}" : ""); }
}
