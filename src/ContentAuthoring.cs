/*
 * Reads one authoring JSON document, turns each section it contains into binary entries kept in
 * memory, and only then writes them all into a new zip. Run deserializes the source and adds byte
 * arrays to one map keyed by entry name, in a fixed section order. The helpers Entry, Records and
 * Text build those arrays through a BinaryWriter. Every file the JSON points to (media, portraits,
 * icons, audio) is read during this pass. Because the map sorts its keys ordinally, the zip and
 * the returned name list share one order.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>
/// Builds the content archive that the references command reads from one authoring JSON document.
/// </summary>
internal static class ContentAuthoring
{
    /// <summary>
    /// The UI icon slots are 1 to 35; 32 to 35 are the cursors.
    /// </summary>
    public static bool IsUiIconId(int id) => id >= 1 && id <= 35;

    /// <summary>
    /// Every entry is built in memory first and the zip is created only after the last one, so a
    /// refused catalogue leaves no archive. File names in the JSON are read as given.
    /// </summary>
    public static CacheToolResult Run(string authoringPath, string outputZip)
    {
        // Checked before anything is read or built, so a run aimed at an existing file does no
        // work at all.
        if (File.Exists(outputZip)) throw new IOException("Select a new content output archive.");
        // IncludeFields = true makes System.Text.Json bind public fields as well as properties.
        var source = JsonSerializer.Deserialize<AwWorldAuthoringSource>(File.ReadAllBytes(authoringPath), new JsonSerializerOptions { IncludeFields = true });
        // Add throws ArgumentException on a repeated name, for example two localization items with
        // the same Language. That happens before the archive is opened, so a duplicate leaves no
        // output.
        var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        if (source.Decisions is { } decisions)
        {
            // The media bytes are read here, so a missing media file throws before any entry
            // exists.
            var catalogue = new AwDecisionCatalogue
            {
                Revision = decisions.Revision,
                Variables = decisions.Variables,
                Definitions = decisions.Definitions,
                Media = decisions.Media.Select(item => new AwDecisionMedia { Id = item.Id, Name = item.Name, Bytes = File.ReadAllBytes(item.File) }).ToList()
            };
            // The catalogue entry and the media entry are both written from the same catalogue
            // object.
            entries.Add(AwDecisionCodec.CatalogueEntry, AwDecisionCodec.Write(catalogue));
            entries.Add(AwDecisionCodec.MediaEntry, AwDecisionCodec.WriteMedia(catalogue));
        }
        if (source.Formations != null) entries.Add(AwFormationCodec.CatalogueEntry, AwFormationCodec.Write(source.Formations));
        if (source.Leaders is { } leaders)
        {
            // ToDictionary throws on a repeated CountryId, in both the names and the portraits
            // lists.
            entries.Add("leaders.bin", ReferenceLeaderCodec.WriteNames(leaders.Names.ToDictionary(item => item.CountryId, item => item.Name)));
            entries.Add("leader_portraits.bin", ReferenceLeaderCodec.WritePortraits(leaders.Portraits.ToDictionary(item => item.CountryId, item => File.ReadAllBytes(item.File))));
        }
        // Each credit list is written only when it is authored, even if empty.
        foreach (var (name, records) in new[] { (AwCountryAssetCreditsCodec.LeaderEntry, source.AssetCredits?.Leaders), (AwCountryAssetCreditsCodec.FlagEntry, source.AssetCredits?.Flags) })
            if (records != null) entries.Add(name, AwCountryAssetCreditsCodec.Write(name, records.ToDictionary(item => item.CountryId, item => item.Fields)));
        // The header is the raw four magic bytes, then an Int32 version 1 and an Int32 pair count,
        // followed by each key and value as Text. Two entries give a 12-byte header and two pairs.
        foreach (var language in source.Localization ?? [])
            entries.Add("loc_" + language.Language + ".bin", Entry(writer =>
            {
                writer.Write("AWLB"u8);
                writer.Write(1);
                writer.Write(language.Entries.Count);
                foreach (var entry in language.Entries)
                {
                    Text(writer, entry.Key);
                    Text(writer, entry.Value);
                }
            }));
        // Version 2 appends the RGB bytes of ColorHex. Unlike the other entries, its text uses
        // BinaryWriter's 7-bit encoded length.
        foreach (var profile in source.DifficultyProfiles ?? [])
            entries.Add("difficulty_profile_" + Guid.Parse(profile.Id).ToString("N", CultureInfo.InvariantCulture) + ".bin", Entry(writer =>
            {
                // The file name uses the Guid in "N" form, 32 hex digits without hyphens, so an Id
                // that is not a Guid throws FormatException.
                writer.Write(2);
                writer.Write(profile.EnglishName);
                writer.Write(profile.EnglishDescription);
                // The checked cast throws OverflowException for any value outside -128 to 127. For
                // example, 200 is refused rather than written as -56.
                foreach (var value in profile.Behavior) writer.Write(checked((sbyte)value));
                // TrimStart lets "#FF8000" and "FF8000" both give the bytes FF 80 00.
                // FromHexString throws on an odd digit count or a non-hex character.
                writer.Write(Convert.FromHexString(profile.ColorHex.TrimStart('#')));
            }));
        if (source.Ui is { } ui)
        {
            if (ui.CurrencySymbol != null)
                entries.Add("ui_currency.bin", Entry(writer =>
                {
                    // An Int32 magic, then version 1, then the symbol as Text.
                    writer.Write(0x41575543);
                    writer.Write(1);
                    Text(writer, ui.CurrencySymbol);
                }));
            foreach (var icon in ui.Icons)
            {
                var png = File.ReadAllBytes(icon.File);
                // Throws InvalidDataException unless the bytes start with the PNG signature
                // followed by IHDR. The width and height come from that chunk, not from the JSON.
                UiPresentationCodec.ReadPngDimensions(png, out var width, out var height);
                // Only a cursor with a hotspot uses version 2. A missing sprite rect covers the
                // whole image.
                var cursor = icon.Id >= 32 && icon.Id <= 35 && icon.CursorHotspot != null;
                // For a 64 by 32 PNG with no SpriteRect, the rect becomes 0, 0, 64, 32.
                var rect = icon.SpriteRect ?? [0, 0, width, height];
                // The Id is padded to four digits, so icon 7 becomes ui_icon_0007.bin.
                entries.Add("ui_icon_" + icon.Id.ToString("D4", CultureInfo.InvariantCulture) + ".bin", Entry(writer =>
                {
                    writer.Write(0x41575549);
                    // Version 2 differs only by the two hotspot values written after
                    // PixelsPerUnit.
                    writer.Write(cursor ? 2 : 1);
                    writer.Write(icon.Id);
                    Text(writer, icon.LegacyName);
                    writer.Write(width);
                    writer.Write(height);
                    // Rect x, y, width, height; pivot x, y; border left, bottom, right, top.
                    foreach (var value in rect.Concat(icon.Pivot).Concat(icon.Border)) writer.Write(value);
                    writer.Write(icon.PixelsPerUnit);
                    if (cursor)
                    {
                        writer.Write(icon.CursorHotspot[0]);
                        writer.Write(icon.CursorHotspot[1]);
                    }
                    // The whole PNG file is stored after its Int32 length.
                    writer.Write(png.Length);
                    writer.Write(png);
                }));
            }
        }
        if (source.Ideologies is { } ideologies)
        {
            // Authored definitions may replace the built-ins, which cannot be removed.
            var state = AwIdeologyDefaults.Create();
            foreach (var definition in ideologies.Definitions) state.Definitions[definition.Id] = definition;
            foreach (var icon in ideologies.Icons) state.Icons.Add(icon.Id, File.ReadAllBytes(icon.File));
            foreach (var assignment in ideologies.Assignments) state.Assignments.Add(assignment.CountryId, assignment.IdeologyId);
            foreach (var entry in AwIdeologyCodec.WriteEntries(state)) entries.Add(entry.Key, entry.Value);
        }
        if (source.StateTraits is { } traits)
        {
            var state = AwStateTraitDefaults.Create();
            foreach (var definition in traits.Definitions) state.Definitions.Add(definition.Id, definition);
            foreach (var icon in traits.Icons) state.Icons.Add(icon.Id, File.ReadAllBytes(icon.File));
            // Each country's traits are keyed by trait Id in a SortedDictionary, so they are held
            // in numeric Id order. A trait Id repeated within one country makes ToDictionary
            // throw.
            foreach (var country in traits.Assignments)
                state.Assignments.Add(country.CountryId, new SortedDictionary<ulong, AwStateTraitAssignment>(country.Traits.ToDictionary(item => item.Id, item => new AwStateTraitAssignment(item.DurationDays))));
            foreach (var entry in AwStateTraitCodec.WriteEntries(state)) entries.Add(entry.Key, entry.Value);
        }
        if (source.LeaderEffects is { } effects)
        {
            // Starts empty, unlike ideologies and state traits, which start from their defaults.
            var state = new AwLeaderEffectsState();
            foreach (var profile in effects.Profiles)
                state.Profiles.Add(profile.CountryId, new AwLeaderEffectsProfile { Modifiers = profile.Modifiers, EnglishLabels = profile.EnglishLabels, EnglishDescriptions = profile.EnglishDescriptions });
            foreach (var entry in AwLeaderEffectsCodec.WriteEntries(state)) entries.Add(entry.Key, entry.Value);
        }
        if (source.Audio is { } audio)
        {
            // The clip catalogues have no header; each record is a path and the length-prefixed
            // OGG bytes.
            foreach (var (name, clips) in new[] { ("audio_music.bin", audio.Music), ("audio_sounds.bin", audio.Sounds), ("audio_sfx.bin", audio.Sfx) })
                Records(entries, name, null, clips, (writer, item) =>
                {
                    Text(writer, item.Path);
                    // Records runs this writer at once through Entry, so the clip files are also
                    // read before the archive is created.
                    var bytes = File.ReadAllBytes(item.File);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                });
            // Given a magic, Records writes the magic and version 1 before the count; Usage is
            // stored as an Int32.
            Records(entries, "audio_sound_settings.bin", 0x41575353, audio.SoundSettings, (writer, item) =>
            {
                Text(writer, item.Path);
                writer.Write((int)item.Usage);
                writer.Write(item.Volume);
            });
            // The three optional strings have no authoring field and are written absent (-1).
            Records(entries, "audio_sfx_settings.bin", 0x41574658, audio.SfxSettings, (writer, item) =>
            {
                Text(writer, item.Path);
                writer.Write((int)item.Mode);
                writer.Write(item.Volume);
                writer.Write(item.ZoomThresholdEnabled);
                writer.Write(item.ZoomThreshold);
                writer.Write(item.PlayWhenAnySectorSelected);
                writer.Write(item.SelectedSectorVolume);
                writer.Write(item.PlayFullVolumeWhenNoSelectionSfx);
                // Both enums here, Mode and TargetSectorType, are stored as Int32 like the other
                // settings enums.
                writer.Write((int)item.TargetSectorType);
                writer.Write(item.TargetCountryId);
                writer.Write(-1);
                writer.Write(item.TargetSectorId);
                writer.Write(-1);
                writer.Write(-1);
                Text(writer, item.SubRegionCanonical);
            });
            Records(entries, "audio_music_settings.bin", 0x41574D53, audio.MusicSettings, (writer, item) =>
            {
                Text(writer, item.Path);
                writer.Write(item.Volume);
                writer.Write((int)item.SceneUsage);
            });
            Records(entries, "audio_music_priorities.bin", 0x41574D50, audio.MusicPriorities, (writer, item) =>
            {
                Text(writer, item.Path);
                writer.Write(item.Priority);
            });
            // One entry holds both the path categories and the category priorities.
            if (audio.MusicCategories is { Count: > 0 } || audio.MusicCategoryPriorities is { Count: > 0 })
                entries.Add("audio_music_categories.bin", Entry(writer =>
                {
                    // Each list writes its own count, 0 when it is null. Three categories with no
                    // priorities give count 3, three path and category pairs, then 0.
                    writer.Write(0x41574D43);
                    writer.Write(1);
                    writer.Write(audio.MusicCategories?.Count ?? 0);
                    foreach (var item in audio.MusicCategories ?? [])
                    {
                        Text(writer, item.Path);
                        Text(writer, item.Category);
                    }
                    writer.Write(audio.MusicCategoryPriorities?.Count ?? 0);
                    foreach (var item in audio.MusicCategoryPriorities ?? [])
                    {
                        Text(writer, item.Category);
                        writer.Write(item.Priority);
                    }
                }));
        }
        if (source.News is { } news)
        {
            var definitions = new List<AwNewsDefinition>();
            foreach (var item in news.Definitions)
            {
                // An empty or null MediaFile or OggFile leaves the matching bytes null instead of
                // reading a file.
                var definition = new AwNewsDefinition
                {
                    Id = item.Id,
                    Kind = item.Kind,
                    SenderCountryId = item.SenderCountryId,
                    WholeWorld = item.WholeWorld,
                    Title = NewsText(item.Title),
                    Body = NewsText(item.Body),
                    ScenarioActions = item.ScenarioActions,
                    MediaKind = item.MediaKind,
                    MediaBytes = string.IsNullOrEmpty(item.MediaFile) ? null : File.ReadAllBytes(item.MediaFile),
                    OggBytes = string.IsNullOrEmpty(item.OggFile) ? null : File.ReadAllBytes(item.OggFile),
                    PreferVideoAudio = item.PreferVideoAudio
                };
                // Recipients, choices and the four action lists are appended to lists the
                // definition already holds. Choices are converted through NewsText and actions
                // through NewsAction.
                definition.RecipientCountryIds.AddRange(item.RecipientCountryIds);
                definition.Choices.AddRange(item.Choices.Select(NewsText));
                definition.PublishActions.AddRange(item.PublishActions.Select(NewsAction));
                definition.AcceptActions.AddRange(item.AcceptActions.Select(NewsAction));
                definition.RejectActions.AddRange(item.RejectActions.Select(NewsAction));
                definition.ExpireActions.AddRange(item.ExpireActions.Select(NewsAction));
                definitions.Add(definition);
            }
            // Historical events are copied field by field and written into the same news.bin entry
            // as the definitions.
            var events = news.Events.Select(item => new AwHistoricalEventDefinition
            {
                Id = item.Id,
                NewsId = item.NewsId,
                Condition = item.Condition,
                CountryId = item.CountryId,
                OtherCountryId = item.OtherCountryId,
                SectorId = item.SectorId,
                Threshold = item.Threshold,
                Repeatable = item.Repeatable
            }).ToList();
            entries.Add("news.bin", AwNewsCodec.Write(definitions, events));
        }
        if (source.PoliticalWorld is { } political)
        {
            var state = new AwPoliticalWorldState();
            foreach (var item in political.Zones)
            {
                // Each zone's region ids are appended after the object is built, the same way news
                // recipients are.
                var zone = new AwDemilitarizedZone { ZoneId = item.ZoneId, OwnerCountryId = item.OwnerCountryId };
                zone.RegionIds.AddRange(item.RegionIds);
                state.Zones.Add(zone);
            }
            state.Colonies.AddRange(political.Colonies.Select(item => new AwColonyRelation { ColonyCountryId = item.ColonyCountryId, MetropoleCountryId = item.MetropoleCountryId }));
            state.Embargoes.AddRange(political.Embargoes.Select(item => new AwTradeEmbargo { SourceCountryId = item.SourceCountryId, TargetCountryId = item.TargetCountryId }));
            entries.Add("political_world.bin", AwPoliticalWorldCodec.Write(state));
        }

        // This is the only place the output file is created. Disposing the archive at the end of
        // the using statement writes the zip's central directory, which makes the file complete.
        using (var archive = ZipFile.Open(outputZip, ZipArchiveMode.Create))
            foreach (var entry in entries)
            {
                // One zip entry per map key, with the bytes copied unchanged, in ordinal key
                // order.
                using var stream = archive.CreateEntry(entry.Key).Open();
                stream.Write(entry.Value);
            }
        // The names listed are the map keys, in the same ordinal order as the zip entries.
        return new CacheToolResult { prepared = true, game_required = false, authoring_entries = entries.Keys.ToArray() };
    }

    private static byte[] Entry(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed. The inner block
        // ends first, so everything written is flushed before ToArray copies the bytes.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) write(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a magic and version 1 header when a magic is given, then the count and the records.
    /// A null or empty list writes no entry.
    /// </summary>
    private static void Records<T>(SortedDictionary<string, byte[]> entries, string name, int? magic, List<T>? items, Action<BinaryWriter, T> write)
    {
        // Unlike the localization and profile loops, an empty list here produces no entry at all.
        if (items is not { Count: > 0 }) return;
        entries.Add(name, Entry(writer =>
        {
            // Without a magic, as for the clip catalogues, the entry starts directly with the
            // Int32 count.
            if (magic is { } value)
            {
                writer.Write(value);
                writer.Write(1);
            }
            writer.Write(items.Count);
            foreach (var item in items) write(writer, item);
        }));
    }

    /// <summary>
    /// An Int32 byte length and the UTF-8 bytes, the string form the content and audio readers use.
    /// </summary>
    private static void Text(BinaryWriter writer, string value)
    {
        // The length is a byte count, not a character count, so "é" is written as length 2. A null
        // value makes GetBytes throw ArgumentNullException.
        var bytes = Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Copies the three text fields one to one.
    /// </summary>
    private static AwNewsText NewsText(AwNewsTextAuthoringSource text) =>
        new() { UseTranslationSlot = text.UseTranslationSlot, Value = text.Value, EnglishFallback = text.EnglishFallback };

    private static AwNewsAction NewsAction(AwNewsActionAuthoringSource item)
    {
        var action = new AwNewsAction
        {
            Kind = item.Kind,
            TargetCountryId = item.TargetCountryId,
            TargetSectorId = item.TargetSectorId,
            Payload = item.Payload,
            Value = item.Value,
            SecondaryValue = item.SecondaryValue
        };
        // Region ids are appended to the action's own list rather than assigned.
        action.RegionIds.AddRange(item.RegionIds);
        return action;
    }
}
