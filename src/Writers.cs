/*
 * Serializes two country text caches to a BinaryWriter. The region cache is a ulong layout schema,
 * then region entries, then moments; the layout geometry cache is source signatures, then geometry
 * entries. Both public methods hand each array to WriteArray with a per-item writer. Region and
 * geometry entries both call WriteComponent, so changing the component layout changes both caches.
 * Bytes go out strictly in call order, and a reader has to take them back in that same order.
 */
using System.IO;
using static DualSpriteShaderController;

/// <summary>
/// Writes the country text caches: each struct's fields in declaration order, little-endian, every
/// array as an int count followed by its items, and strings with BinaryWriter.Write(string). A
/// null array or string is written as an empty one.
/// </summary>
internal static class Writers
{
    public static void WriteCountryTextRegionCacheData(BinaryWriter writer, ulong layoutSchema,
        CountryTextComponentRegionCacheExportEntry[] regions, CountryTextRegionMomentData[] moments)
    {
        writer.Write(layoutSchema);
        WriteArray(writer, regions, WriteRegion);
        WriteArray(writer, moments, WriteMoment);
    }

    /// <summary>
    /// Unlike the region cache, this one has no leading schema value: with both arrays null or
    /// empty it is just two zero counts, eight bytes.
    /// </summary>
    public static void WriteCountryTextLayoutGeometryCacheData(BinaryWriter writer,
        CountryTextLayoutSourceSignatureData[] signatures, CountryTextLayoutGeometryCacheEntry[] geometry)
    {
        WriteArray(writer, signatures, WriteSignature);
        WriteArray(writer, geometry, WriteGeometry);
    }

    /// <summary>
    /// Writes the length as an int, then each item through the callback. Null gives a count of 0
    /// and no items, the same bytes as an empty array. For example an int array {3, 4} with an int
    /// writer becomes the ints 2, 3, 4, twelve bytes.
    /// </summary>
    private static void WriteArray<T>(BinaryWriter writer, T[] values, Action<BinaryWriter, T> write)
    {
        writer.Write(values?.Length ?? 0);
        if (values == null) return;
        foreach (T value in values) write(writer, value);
    }

    /// <summary>
    /// Fields shared with WriteGeometry come in another order here (the two safety margins before
    /// battleFrontHash, where geometry puts them after), so the two entry layouts can't be merged
    /// without changing the bytes.
    /// </summary>
    private static void WriteRegion(BinaryWriter writer, CountryTextComponentRegionCacheExportEntry entry)
    {
        writer.Write(entry.countryId);
        // A null name is written as an empty string, whose length prefix is 0, so a reader can't
        // tell the two apart.
        writer.Write(entry.name ?? string.Empty);
        writer.Write(entry.colorKeyHash);
        writer.Write(entry.colorKeyCount);
        writer.Write(entry.lakeKeyHash);
        writer.Write(entry.borderSafetyMargin);
        writer.Write(entry.battleBorderSafetyMargin);
        writer.Write(entry.battleFrontHash);
        writer.Write(entry.minRectAxis);
        writer.Write(entry.layoutSettingsHash);
        // An array of arrays: the outer count, then each inner array with its own count. {{10,
        // 11}, {12}} becomes 2, 2, 10, 11, 1, 12, and a null inner array writes just 0.
        WriteArray(writer, entry.componentRegions, (w, regionIds) => WriteArray(w, regionIds, (x, id) => x.Write(id)));
        WriteArray(writer, entry.components, WriteComponent);
        WriteArray(writer, entry.componentHashes, (w, hash) => w.Write(hash));
    }

    private static void WriteGeometry(BinaryWriter writer, CountryTextLayoutGeometryCacheEntry entry)
    {
        writer.Write(entry.layoutFamily);
        writer.Write(entry.name ?? string.Empty);
        writer.Write(entry.displayName ?? string.Empty);
        writer.Write(entry.countryId);
        writer.Write(entry.sourceHash);
        writer.Write(entry.sourceCount);
        writer.Write(entry.usesTypedSectors);
        writer.Write(entry.sectorKeyHash);
        writer.Write(entry.sectorKeyCount);
        writer.Write(entry.regionIdHash);
        writer.Write(entry.regionIdCount);
        writer.Write(entry.colorKeyHash);
        writer.Write(entry.colorKeyCount);
        writer.Write(entry.lakeKeyHash);
        writer.Write(entry.battleFrontHash);
        writer.Write(entry.borderSafetyMargin);
        writer.Write(entry.battleBorderSafetyMargin);
        writer.Write(entry.minRectAxis);
        writer.Write(entry.layoutSettingsHash);
        WriteArray(writer, entry.components, WriteComponent);
        WriteArray(writer, entry.componentHashes, (w, hash) => w.Write(hash));
    }

    private static void WriteSignature(BinaryWriter writer, CountryTextLayoutSourceSignatureData signature)
    {
        writer.Write(signature.layoutFamily);
        writer.Write(signature.controlVersion);
        writer.Write(signature.sourceSignature);
    }

    private static void WriteMoment(BinaryWriter writer, CountryTextRegionMomentData moment)
    {
        writer.Write(moment.regionId);
        writer.Write(moment.pixelCount);
        writer.Write(moment.sumX);
        writer.Write(moment.sumY);
        writer.Write(moment.sumXX);
        writer.Write(moment.sumYY);
        writer.Write(moment.sumXY);
        writer.Write(moment.minX);
        writer.Write(moment.minY);
        writer.Write(moment.maxX);
        writer.Write(moment.maxY);
    }

    /// <summary>
    /// Component fields in one fixed order used by both caches. Each goes through the BinaryWriter
    /// overload for its declared type, so changing a field's type changes its width in the file.
    /// </summary>
    private static void WriteComponent(BinaryWriter writer, CountryTextComponentData component)
    {
        writer.Write(component.pixelCount);
        writer.Write(component.angle);
        writer.Write(component.concaveFactor);
        writer.Write(component.rotatedWidth);
        writer.Write(component.rotatedHeight);
        writer.Write(component.textWidth);
        writer.Write(component.textHeight);
        writer.Write(component.centerTextWidth);
        writer.Write(component.centerTextHeight);
        writer.Write(component.deepTextWidth);
        writer.Write(component.deepTextHeight);
        writer.Write(component.relaxedTextWidth);
        writer.Write(component.relaxedTextHeight);
        writer.Write(component.relaxedAnchorX);
        writer.Write(component.relaxedAnchorY);
        writer.Write(component.relaxedInsideRatio);
        writer.Write(component.boundsCenterX);
        writer.Write(component.boundsCenterY);
        writer.Write(component.boundsWidth);
        writer.Write(component.boundsHeight);
        writer.Write(component.boundsMinX);
        writer.Write(component.boundsMinY);
        writer.Write(component.boundsMaxX);
        writer.Write(component.boundsMaxY);
        writer.Write(component.anchorX);
        writer.Write(component.anchorY);
        writer.Write(component.centerAnchorX);
        writer.Write(component.centerAnchorY);
        writer.Write(component.deepAnchorX);
        writer.Write(component.deepAnchorY);
        writer.Write(component.hasCenterRect);
        writer.Write(component.hasDeepRect);
        writer.Write(component.hasRelaxedRect);
        writer.Write(component.placementRectMode);
    }
}
