namespace ElleLia;

/// <summary>
/// In the order of AwIdeologyEffects' values; the seven costs are 3 to 9.
/// </summary>
public enum AwIdeologyModifier : byte
{
    PopulationIncome = 0,
    FactoryIncome = 1,
    TradeIncome = 2,
    StabilityImprovementCost = 3,
    AntiCorruptionCost = 4,
    FactoryConstructionCost = 5,
    ResearchCost = 6,
    LandMobilizationCost = 7,
    FleetProductionCost = 8,
    AircraftProductionCost = 9,
    PoliticalWillGain = 10
}
