/// <summary>
/// Checks rule enforcement in several game-data areas by calling each rules class or codec directly
/// and comparing its result or the exact exception message. The areas are news trigger chains
/// (depth and cycles), the range of news action kinds the news codec will write, which actions
/// decisions accept, the dependencies of formation requirements, keeping icons out of cloned states
/// that have none, refusing an ideology snapshot that fails validation, and lake colour generation.
/// Tests share only the News helper.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// Each trigger becomes one TriggerNews publish action pointing at another id, so a list of
    /// these definitions forms a chain or a loop by id alone.
    /// </summary>
    private static AwNewsDefinition News(int id, params int[] triggers)
    {
        var news = new AwNewsDefinition { Id = id, SenderCountryId = 1, WholeWorld = true, ScenarioActions = true, Title = new AwNewsText { Value = "News " + id }, Body = new AwNewsText { Value = "Body" } };
        foreach (int trigger in triggers) news.PublishActions.Add(new AwNewsAction { Kind = AwNewsActionKind.TriggerNews, Value = trigger });
        return news;
    }

    [Fact]
    public void NewsChainsAreLimitedInDepthAndMayNotLoop()
    {
        // News 1 triggers 2, which triggers 3, and so on: 16 levels pass, 17 are too deep.
        AwNewsChainRules.Validate(Enumerable.Range(1, 16).Select(id => id < 16 ? News(id, id + 1) : News(id)).ToList());
        // Seventeen definitions, each id below 17 triggering id + 1, give one level more than the
        // sixteen that passed just above.
        var deep = Enumerable.Range(1, 17).Select(id => id < 17 ? News(id, id + 1) : News(id)).ToList();
        Assert.Equal("The synchronous news chain is too deep.", Assert.Throws<InvalidDataException>(() => AwNewsChainRules.Validate(deep)).Message);
        // Two definitions that trigger each other form a two-step loop, and the expected message
        // is the cycle one rather than the depth one.
        var loop = new List<AwNewsDefinition> { News(1, 2), News(2, 1) };
        Assert.Equal("The synchronous news chain contains a cycle.", Assert.Throws<InvalidDataException>(() => AwNewsChainRules.Validate(loop)).Message);
    }

    [Fact]
    public void NewsActionKindsOutsideTheStoredRangeAreRefused()
    {
        // Casting the raw bytes straight to the enum builds kinds that may not be declared
        // members, so Write sees values outside the range it stores.
        foreach (byte raw in new byte[] { 0, 70 })
        {
            var news = News(1);
            news.PublishActions.Add(new AwNewsAction { Kind = (AwNewsActionKind)raw });
            Assert.Equal("A news action is invalid.", Assert.Throws<InvalidDataException>(() => AwNewsCodec.Write([news], [])).Message);
        }
        // The same path must still accept AddScenarioVariable, which shows the refusal above does
        // not reach this kind.
        var last = News(1);
        last.PublishActions.Add(new AwNewsAction { Kind = AwNewsActionKind.AddScenarioVariable, Value = 1 });
        Assert.NotEmpty(AwNewsCodec.Write([last], []));
    }

    [Fact]
    public void DecisionsCannotUseReplyOrWaterOwnershipActions()
    {
        Assert.True(AwDecisionCodec.IsSupportedAction(AwNewsActionKind.AddStability));
        Assert.True(AwDecisionCodec.IsSupportedAction(AwNewsActionKind.DemandIndependence));
        foreach (var kind in new[] { AwNewsActionKind.AcceptPeaceRequest, AwNewsActionKind.DeclineAllianceInvitation,
            AwNewsActionKind.AcceptAllianceJoinRequest, AwNewsActionKind.DeclineAllianceJoinRequest, AwNewsActionKind.TransferSea })
            Assert.False(AwDecisionCodec.IsSupportedAction(kind));
    }

    [Fact]
    public void FormationRequirementKindsTakeTheDependenciesOfTheirBlock()
    {
        Assert.Equal(AwFormationDependency.Economy, AwFormationRules.Describe(AwFormationRequirementKind.Corruption).Dependencies);
        Assert.Equal(AwFormationDependency.Economy, AwFormationRules.Describe(AwFormationRequirementKind.ImmigrationToRegions).Dependencies);
        Assert.Equal(AwFormationDependency.Economy | AwFormationDependency.Military,
            AwFormationRules.Describe(AwFormationRequirementKind.CompanyPositiveProfitIdeologyMatch).Dependencies);
        // This is the only kind here with two non-economy flags, and the only one checked for
        // Reference.
        var variable = AwFormationRules.Describe(AwFormationRequirementKind.CountryVariableValue);
        Assert.Equal(AwFormationDependency.Time | AwFormationDependency.Scenario, variable.Dependencies);
        Assert.True(variable.Reference);
        Assert.Equal(AwFormationDependency.Politics, AwFormationRules.Describe(AwFormationRequirementKind.HasNewsEvent).Dependencies);
    }

    [Fact]
    public void CloningAStateThatHasNoIconsDoesNotClaimIcons()
    {
        // The second, parameterless Clone must keep IncludesIcons false after Clone(false) rather
        // than turning it back on.
        Assert.False(AwStateTraitDefaults.Create().Clone(false).Clone().IncludesIcons);
        Assert.False(AwIdeologyDefaults.Create().Clone(false).Clone().IncludesIcons);
        Assert.False(AwNationalSpiritDefaults.Create().Clone(false).Clone().IncludesIcons);
    }

    [Fact]
    public void AnIdeologySnapshotThatFailsValidationIsNotInstalled()
    {
        var state = AwIdeologyDefaults.CreateDefinitions();
        state.Definitions[1].EnglishName = "Renamed";
        // The snapshot decodes, but Install needs an icon for every definition.
        Assert.Throws<InvalidDataException>(() => AwIdeologyDefaults.Install(AwIdeologyCodec.WriteSnapshot(state)));
        // A fresh Create still returns the default name, so the failed Install left the installed
        // definitions unchanged.
        Assert.Equal("Conservatism", AwIdeologyDefaults.Create().Definitions[1].EnglishName);
    }

    [Fact]
    public void GeneratedLakeColoursLieInTheirGenerationPalette()
    {
        // Seed 1 makes the 2000 lake colours the same on every run, so any failure can be
        // reproduced.
        var random = new Random(1);
        for (int i = 0; i < 2000; i++)
            Assert.True(RegionColorUtil.IsColorInGenerationPalette(MapSettings.RegionType.Lake, RegionColorUtil.GenerateColor(MapSettings.RegionType.Lake, random)));
    }
}
