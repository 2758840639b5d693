/// <summary>
/// Neighbor lists indexed by sector id: offsets and counts locate each sector's run in ids, and
/// types holds each listed neighbor's sector type.
/// </summary>
public sealed class SectorNeighborCacheData
{
    public int maxId;
    public int total;
    public int[] offsets;
    public int[] counts;
    public int[] ids;
    public byte[] types;
}

/// <summary>
/// Boundary blocks indexed by sector id: each active sector followed by its neighbors.
/// </summary>
public sealed class SectorBoundaryCacheData
{
    public int maxId;
    public int total;
    public int[] offsets;
    public int[] counts;
    public int[] ids;
}
