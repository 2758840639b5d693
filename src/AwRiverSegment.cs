using UnityEngine;

/// <summary>
/// Points holds the two ends (x0, y0, x1, y1); Water holds their widths and the water distances.
/// </summary>
public struct AwRiverSegment
{
    public Vector4 Points;
    public Vector4 Water;
}

/// <summary>
/// A run of Count references starting at Offset.
/// </summary>
public struct AwRiverCell
{
    public uint Offset;
    public uint Count;
}
