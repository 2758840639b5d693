/// <summary>
/// The map's control settings, read from control.json by field name. Without
/// hasTextAdvancedSettings, DualSpriteShaderController replaces every country text value with its
/// fixed defaults.
/// </summary>
public class MapControlSettings
{
    public bool hasTextAdvancedSettings;
    public int horizontalTiles;
    public int countryTextFitIterations;
    public int countryTextScaleXFitIterations;
    public int countryTextMaskSampleGrid;
    public int countryTextMaskSampleGridMax;
    public int countryTextPlacementSampleGrid;
    public int countryTextPlacementSampleGridMax;
    public float countryTextPlacementInsideRatio;
    public int countryTextAnchorSearchRadius;
    public int countryTextAnchorCoarseMinPixels;
    public int countryTextAnchorCoarseStep;
    public int countryTextWaterNeighborPadding;
    public int countryTextBorderSafetyMargin;
    public int countryTextBattleBorderSafetyMargin;
    public float countryTextMinRectAxis;
    public float countryTextFitSkipRatio;
    public bool countryTextIgnoreEnclosedLakes;
}
