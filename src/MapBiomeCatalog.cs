using UnityEngine;

/// <summary>
/// The biome catalogue in force; WorldCaches sets it from the world spec.
/// </summary>
public static class BiomeTexturePalette
{
    public static MapBiomeCatalog Current { get; set; }
}

/// <summary>
/// Biome rasters index Entries by position.
/// </summary>
public sealed class MapBiomeCatalog
{
    public List<MapBiomeDefinition> Entries = new List<MapBiomeDefinition>();

    /// <summary>
    /// Packs the colour as 0xRRGGBB; alpha is dropped.
    /// </summary>
    public static int Pack(Color32 color) => (color.r << 16) | (color.g << 8) | color.b;
}

public sealed class MapBiomeDefinition
{
    public int Id;
    public byte Gameplay;
    public Color32 Color;
}
