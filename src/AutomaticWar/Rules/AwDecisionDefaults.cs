/*
 * Builds the built-in decision catalogue: four enabled, repeatable decisions open to all
 * countries, with cooldowns of 180 or 360 days. Each decision pairs a requirement tree with a list
 * of costs and a list of effects. Three private helpers build the common pieces: a scaled treasury
 * cost, a single-condition requirement and a fixed-value news effect. Every call to
 * CreateCatalogue constructs new objects, so a caller can edit the catalogue it gets without
 * changing what the next call returns.
 */
namespace AutomaticWar.Rules;

public static class AwDecisionDefaults
{
    /// <summary>
    /// Identifier passed as ReferenceId for the state trait that Military Exercises adds for 30
    /// days. It is public, so code outside this class can refer to the same trait.
    /// </summary>
    public const ulong MilitaryExercisesTraitId = 4708307034172049748UL;

    /// <summary>
    /// Only Definitions is filled, so Revision keeps its default of 1 and Variables and Media stay
    /// empty. Revenue Advance has no Costs and builds its treasury effect inline, because
    /// NewsEffect only sets a fixed Value and this effect scales with population income. Military
    /// Exercises nests its two conditions under an All root with Id 1, so the children take Ids 2
    /// and 3.
    /// </summary>
    public static AwDecisionCatalogue CreateCatalogue() => new()
    {
        Definitions =
        {
            new AwDecisionDefinition
            {
                // Integrity Review requires corruption of at least 1 before its -1 corruption
                // effect. Public Confidence Campaign mirrors this, requiring stability of at most
                // 99 before its +1.
                Id = 1, Enabled = true, Name = "Integrity Review",
                Description = "Investigate public offices and reduce corruption by one point. The cost is based on your current population income.",
                AllCountries = true, SortOrder = 10, Repeatable = true, CooldownDays = 180,
                Requirements = Requirement(1, AwFormationRequirementKind.Corruption, AwFormationComparison.AtLeast, 1m),
                Costs = [ScaledTreasury(AwScenarioAmountBasis.PopulationDailyIncome, 2m)],
                Effects = [NewsEffect(AwNewsActionKind.AddCorruption, -1)]
            },
            new AwDecisionDefinition
            {
                Id = 2, Enabled = true, Name = "Public Confidence Campaign",
                Description = "A measured civic campaign raises stability by one point. The cost is based on your current population income.",
                AllCountries = true, SortOrder = 20, Repeatable = true, CooldownDays = 180,
                Requirements = Requirement(1, AwFormationRequirementKind.Stability, AwFormationComparison.AtMost, 99m),
                Costs = [ScaledTreasury(AwScenarioAmountBasis.PopulationDailyIncome, 1m)],
                Effects = [NewsEffect(AwNewsActionKind.AddStability, 1)]
            },
            new AwDecisionDefinition
            {
                Id = 3, Enabled = true, Name = "Revenue Advance",
                Description = "Raise emergency funds equal to two days of population income. The advance increases corruption by one point and can be used once per year.",
                AllCountries = true, SortOrder = 30, Repeatable = true, CooldownDays = 360,
                Requirements = Requirement(1, AwFormationRequirementKind.Corruption, AwFormationComparison.AtMost, 99m),
                Effects =
                [
                    new AwFormationEffect { Kind = AwFormationEffectKind.News, News = new AwFormationNewsEffect
                    {
                        Kind = AwNewsActionKind.AddTreasury, AmountBasis = AwScenarioAmountBasis.PopulationDailyIncome, ScaleMultiplier = 2m
                    } },
                    NewsEffect(AwNewsActionKind.AddCorruption, 1)
                ]
            },
            new AwDecisionDefinition
            {
                Id = 4, Enabled = true, Name = "Military Exercises",
                Description = "Conduct a month of organized field exercises. Land forces gain a 2% attack bonus for 30 days. " +
                              "Requires peace and costs one day of gross income plus 1 Political Will.",
                AllCountries = true, SortOrder = 40, Repeatable = true, CooldownDays = 180,
                Requirements = new AwFormationRequirement
                {
                    Id = 1, Kind = AwFormationRequirementKind.All, SetMode = AwFormationSetMode.All,
                    Children =
                    [
                        Requirement(2, AwFormationRequirementKind.LandForces, AwFormationComparison.AtLeast, 1m),
                        Requirement(3, AwFormationRequirementKind.WarCount, AwFormationComparison.Equal, 0m)
                    ]
                },
                Costs =
                [
                    ScaledTreasury(AwScenarioAmountBasis.GrossDailyIncome, 1m),
                    new AwDecisionCost { Kind = AwDecisionCostKind.PoliticalWill, Amount = 1m }
                ],
                Effects = [new AwFormationEffect { Kind = AwFormationEffectKind.AddStateTrait,
                    ReferenceId = MilitaryExercisesTraitId, DurationDays = 30 }]
            }
        }
    };

    /// <summary>
    /// Sets only the basis and multiplier, so Amount keeps its default of 1.
    /// </summary>
    private static AwDecisionCost ScaledTreasury(AwScenarioAmountBasis basis, decimal multiplier) =>
        new() { Kind = AwDecisionCostKind.Treasury, AmountBasis = basis, ScaleMultiplier = multiplier };

    /// <summary>
    /// Builds a leaf condition with no children that compares one quantity against value.
    /// </summary>
    private static AwFormationRequirement Requirement(
        int id, AwFormationRequirementKind kind, AwFormationComparison comparison, decimal value) =>
        new() { Id = id, Kind = kind, Comparison = comparison, Value = value };

    /// <summary>
    /// Builds a news effect with a fixed Value and no amount basis.
    /// </summary>
    private static AwFormationEffect NewsEffect(AwNewsActionKind kind, long value) =>
        new() { Kind = AwFormationEffectKind.News, News = new AwFormationNewsEffect { Kind = kind, Value = value } };
}
