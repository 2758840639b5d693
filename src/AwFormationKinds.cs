// AwFormationCodec reads these enums as bytes and checks them with Enum.IsDefined, so each one
// that it reads is byte-sized. Value 0 is named where a default object is checked.

/// <summary>
/// AwFormationRules relies on declaration order: Stability to Corruption, CompanyGoodsRegionsFlag
/// to ImmigrationToRegions, CompanyProfitable to CompanyPositiveProfitIdeologyMatch,
/// GlobalVariableValue to CountryVariableValue and NewsCalendarState to NewsChoice are blocks.
/// </summary>
public enum AwFormationRequirementKind : byte
{
    All = 0,
    Any = 1,
    Not = 2,
    AtLeast = 3,
    ForDays = 4,
    Stability = 5,
    Corruption = 6,
    ControlledRegions = 7,
    CapitalInRegions = 8,
    RegionCount = 9,
    HasCoast = 10,
    BordersCountry = 11,
    RegionPopulation = 12,
    RegionForces = 13,
    RegionsWithoutBattle = 14,
    RegionsInDmz = 15,
    RegionsConnected = 16,
    LandForces = 17,
    WarCount = 18,
    Ideology = 19,
    Modifier = 20,
    StateTrait = 21,
    StateTraitDaysRemaining = 22,
    AbsoluteDay = 23,
    DaysSinceStart = 24,
    HasFormed = 25,
    ActiveFormation = 26,
    DaysSinceFormation = 27,
    Variable = 28,
    DaysSinceVariable = 29,
    GlobalVariableValue = 30,
    CountryVariableValue = 31,
    NewsCalendarState = 32,
    HasNewsEvent = 33,
    NewsEventCount = 34,
    NewsChoice = 35,
    HistoricalEventTriggered = 36,
    HasExecutedDecision = 37,
    DecisionExecutionCount = 38,
    DaysSinceDecision = 39,
    CompanyGoodsRegionsFlag = 40,
    ImmigrationToRegions = 41,
    CompanyProfitable = 42,
    CompanyPositiveProfitIdeologyMatch = 43
}

public enum AwFormationComparison : byte { AtLeast = 0, AtMost = 1, Equal = 2, NotEqual = 3, Greater = 4, Less = 5, Between = 6 }

public enum AwFormationSetMode : byte { All = 0, Count = 1, Percent = 2 }

public enum AwFormationControlScope : byte { Owned = 0 }

/// <summary>
/// SelectedCountries needs a country list, so it is not the default.
/// </summary>
public enum AwFormationSubjectScope : byte { Self = 0, SelectedCountries = 1 }

public enum AwFormationVariableScope : byte { Global = 0, Country = 1 }

public enum AwFormationVariableType : byte { Integer = 0, Boolean = 1 }

public enum AwFormationEffectKind : byte { News = 0, Ideology = 1, AddStateTrait = 2, RemoveStateTrait = 3, SetVariable = 4, AddVariable = 5 }

/// <summary>
/// Fixed amounts are the default; a country basis scales a treasury amount.
/// </summary>
public enum AwScenarioAmountBasis : byte { Fixed = 0, PopulationDailyIncome = 1, GrossDailyIncome = 2 }

[Flags]
public enum AwFormationDependency
{
    None = 0,
    Politics = 1,
    Control = 2,
    Economy = 4,
    Military = 8,
    Ideology = 16,
    StateTraits = 32,
    Time = 64,
    Scenario = 128
}
