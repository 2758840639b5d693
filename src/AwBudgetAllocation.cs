/// <summary>
/// Seven integer budget shares, with Total summing all seven fields.
/// </summary>
internal struct AwBudgetAllocation
{
    public int Corruption, Stability, Factories, Research, Land, Sea, Air;
    public int Total => Corruption + Stability + Factories + Research + Land + Sea + Air;
}
