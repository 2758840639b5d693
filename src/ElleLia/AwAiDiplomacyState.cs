namespace ElleLia;

/// <summary>Persisted per-AI peace scheduler and recent model memory.</summary>
public sealed class AwAiDiplomacySchedule
{
    /// <summary>
    /// Schedule fields count days, whereas offers and requests record minutes.
    /// </summary>
    public long NextReviewDay;
    public long NextUltimatumDay;
    public long NextDirectDay;
    public long LastDirectDay;
    public byte LastDirectKind;
    public ushort LastDirectTargetId;
    public int LastDirectRegionId;
    public bool CreatedAutonomy;
}

/// <summary>Per-target memory of AI diplomacy outcomes.</summary>
public sealed class AwAiDiplomacyTargetMemory
{
    public long NextUltimatumDay;
    public long LastClosedInstanceId;
    public byte Accepted;
    public byte Refused;
}
