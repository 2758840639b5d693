/// <summary>
/// The root of the content authoring JSON. A null catalogue is not authored and writes no entry.
/// </summary>
internal sealed class AwWorldAuthoringSource
{
    /// <summary>
    /// Each root property has no initializer, so it remains null until a source sets it. An
    /// authored but empty catalogue is therefore a non-null object with empty lists.
    /// </summary>
    public AwDecisionCatalogueAuthoringSource? Decisions { get; set; }
    /// <summary>
    /// Formations uses AwFormationCatalogue directly, rather than an authoring-source wrapper like
    /// its neighbours.
    /// </summary>
    public AwFormationCatalogue? Formations { get; set; }
    public AwLeaderCatalogueAuthoringSource? Leaders { get; set; }
    public AwCountryAssetCreditsAuthoringSource? AssetCredits { get; set; }
    /// <summary>
    /// Localization and DifficultyProfiles are bare lists rather than catalogue objects. Null means
    /// not set, while an empty list is a set but empty collection.
    /// </summary>
    public List<AwLocalizationLanguageAuthoringSource>? Localization { get; set; }
    public List<AwDifficultyProfileAuthoringSource>? DifficultyProfiles { get; set; }
    public AwUiAppearanceAuthoringSource? Ui { get; set; }
    public AwIdeologyCatalogueAuthoringSource? Ideologies { get; set; }
    public AwStateTraitCatalogueAuthoringSource? StateTraits { get; set; }
    public AwLeaderEffectsCatalogueAuthoringSource? LeaderEffects { get; set; }
    public AwAudioCatalogueAuthoringSource? Audio { get; set; }
    public AwNewsCatalogueAuthoringSource? News { get; set; }
    public AwPoliticalWorldAuthoringSource? PoliticalWorld { get; set; }
}
internal sealed class AwDecisionMediaAuthoringSource
{
    public int Id { get; set; }
    /// <summary>
    /// Name and File start as empty strings, never null, and Id starts at 0.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
}
internal sealed class AwDecisionCatalogueAuthoringSource
{
    /// <summary>
    /// Revision starts at 1 rather than 0, so a catalogue that never sets it still carries revision
    /// 1. The three lists start empty, never null.
    /// </summary>
    public int Revision { get; set; } = 1;
    public List<AwFormationVariable> Variables { get; set; } = [];
    public List<AwDecisionDefinition> Definitions { get; set; } = [];
    public List<AwDecisionMediaAuthoringSource> Media { get; set; } = [];
}
internal sealed class AwLeaderNameAuthoringSource
{
    /// <summary>
    /// Names and portraits are separate lists keyed by CountryId, so a country may have a name
    /// without a portrait or the reverse. Nothing here prevents two entries for the same country.
    /// </summary>
    public ushort CountryId { get; set; }
    public string Name { get; set; } = string.Empty;
}
internal sealed class AwLeaderPortraitAuthoringSource
{
    public ushort CountryId { get; set; }
    public string File { get; set; } = string.Empty;
}
internal sealed class AwLeaderCatalogueAuthoringSource
{
    public List<AwLeaderNameAuthoringSource> Names { get; set; } = [];
    public List<AwLeaderPortraitAuthoringSource> Portraits { get; set; } = [];
}
/// <summary>
/// Fields starts as an empty array, never null, and this type fixes neither its length nor what
/// each element holds.
/// </summary>
internal sealed class AwCountryAssetCreditRecordAuthoringSource { public ushort CountryId { get; set; } public string[] Fields { get; set; }=Array.Empty<string>(); }
/// <summary>
/// Unlike the other catalogues, Leaders and Flags have no initializer. Both stay null unless set,
/// so code reading them must handle null.
/// </summary>
internal sealed class AwCountryAssetCreditsAuthoringSource { public List<AwCountryAssetCreditRecordAuthoringSource> Leaders { get; set; } public List<AwCountryAssetCreditRecordAuthoringSource> Flags { get; set; } }
internal sealed class AwLocalizationEntryAuthoringSource
{
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Key and Value start as empty strings rather than null.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}
internal sealed class AwLocalizationLanguageAuthoringSource
{
    public string Language { get; set; } = string.Empty;
    /// <summary>
    /// Entries is a flat key-value list, so this type does not prevent duplicate keys within one
    /// language.
    /// </summary>
    public List<AwLocalizationEntryAuthoringSource> Entries { get; set; } = [];
}
internal sealed class AwDifficultyProfileAuthoringSource
{
    public string Id { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public string EnglishDescription { get; set; } = string.Empty;
    /// <summary>
    /// ColorHex defaults to the text "#9BAAB7".
    /// </summary>
    public string ColorHex { get; set; } = "#9BAAB7";
    /// <summary>
    /// Behavior defaults to a 12-element array of zeros. A source may supply an array of another
    /// length, and this type does not check it.
    /// </summary>
    public int[] Behavior { get; set; } = new int[12];
}
internal sealed class AwUiIconAuthoringSource
{
    public int Id { get; set; }
    public string File { get; set; } = string.Empty; public string LegacyName { get; set; }=string.Empty;
    /// <summary>
    /// SpriteRect and CursorHotspot are nullable while the other arrays start with values, so null
    /// here marks an unset rectangle or hotspot rather than an empty array.
    /// </summary>
    public float[]? SpriteRect { get; set; }
    /// <summary>
    /// Pivot defaults to the centre (0.5, 0.5), Border to four zeros and PixelsPerUnit to 100.
    /// </summary>
    public float[] Pivot { get; set; } = [0.5f, 0.5f];
    public float[] Border { get; set; } = new float[4];
    public float PixelsPerUnit { get; set; } = 100f;
    public int[]? CursorHotspot { get; set; }
}
internal sealed class AwUiAppearanceAuthoringSource
{ public string? CurrencySymbol { get; set; }
  public List<AwUiIconAuthoringSource> Icons { get; set; } = [];
}
/// <summary>
/// The ideology and state trait catalogues share this icon type, whose Id is a ulong like
/// IdeologyId in assignments and Id in state trait assignments.
/// </summary>
internal sealed class AwPixelIconAuthoringSource { public ulong Id { get; set; } public string File { get; set; }=string.Empty; }
internal sealed class AwIdeologyAssignmentAuthoringSource { public ushort CountryId { get; set; } public ulong IdeologyId { get; set; } }
/// <summary>
/// The three lists are independent, so this type does not require an assignment's IdeologyId to
/// match a definition or icon.
/// </summary>
internal sealed class AwIdeologyCatalogueAuthoringSource { public List<AwIdeologyDefinition> Definitions { get; set; }=[];public List<AwPixelIconAuthoringSource> Icons { get; set; }=[];public List<AwIdeologyAssignmentAuthoringSource> Assignments { get; set; }=[]; }
/// <summary>
/// DurationDays starts at 0, and this type places no range on it.
/// </summary>
internal sealed class AwStateTraitAssignmentAuthoringSource { public ulong Id { get; set; } public int DurationDays { get; set; } }
/// <summary>
/// Each country carries its own list of traits, each with its own duration.
/// </summary>
internal sealed class AwStateTraitCountryAssignmentAuthoringSource { public ushort CountryId { get; set; } public List<AwStateTraitAssignmentAuthoringSource> Traits { get; set; }=[]; }
internal sealed class AwStateTraitCatalogueAuthoringSource
{ public List<AwStateTraitDefinition> Definitions { get; set; }=[];public List<AwPixelIconAuthoringSource> Icons { get; set; }=[];public List<AwStateTraitCountryAssignmentAuthoringSource> Assignments { get; set; }=[]; }

internal sealed class AwLeaderEffectsCatalogueAuthoringSource { public List<AwLeaderEffectsProfileAuthoringSource> Profiles { get; set; }=[]; }
/// <summary>
/// Modifiers, EnglishLabels and EnglishDescriptions are parallel arrays of 11 slots each. The label
/// and description arrays start filled with null strings, not empty ones.
/// </summary>
internal sealed class AwLeaderEffectsProfileAuthoringSource { public ushort CountryId { get; set; } public int[] Modifiers { get; set; }=new int[11]; public string[] EnglishLabels { get; set; }=new string[11]; public string[] EnglishDescriptions { get; set; }=new string[11]; }

internal sealed class AwAudioResourceAuthoringSource
{
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Path and File start as empty strings.
    /// </summary>
    public string File { get; set; } = string.Empty;
}

internal sealed class AwAudioCatalogueAuthoringSource
{
    /// <summary>
    /// Every audio list is nullable and starts null, unlike the empty-list defaults elsewhere in
    /// this file, so an unset list stays distinguishable from an empty one.
    /// </summary>
    public List<AwAudioResourceAuthoringSource>? Music { get; set; }
    public List<AwAudioResourceAuthoringSource>? Sounds { get; set; }
    public List<AwAudioResourceAuthoringSource>? Sfx { get; set; }
    public List<AwAudioSoundSettingAuthoringSource>? SoundSettings { get; set; }
    public List<AwAudioSfxSettingAuthoringSource>? SfxSettings { get; set; }
    public List<AwAudioMusicSettingAuthoringSource>? MusicSettings { get; set; }
    /// <summary>
    /// Music priorities are keyed by path, category priorities are keyed by category name, and
    /// MusicCategories links each path to a category.
    /// </summary>
    public List<AwAudioPriorityAuthoringSource>? MusicPriorities { get; set; }
    public List<AwAudioCategoryAuthoringSource>? MusicCategories { get; set; }
    public List<AwAudioCategoryPriorityAuthoringSource>? MusicCategoryPriorities { get; set; }
}
/// <summary>
/// UseTranslationSlot starts false, and Value and EnglishFallback start empty. A text can therefore
/// hold both a value and separate English text.
/// </summary>
internal sealed class AwNewsTextAuthoringSource { public bool UseTranslationSlot { get; set; } public string Value { get; set; }=string.Empty;public string EnglishFallback { get; set; } = string.Empty;}
internal sealed class AwNewsActionAuthoringSource
{ public AwNewsActionKind Kind { get; set; } public ushort TargetCountryId { get; set; } public int TargetSectorId { get; set; } public string Payload { get; set; }=string.Empty; public long Value { get; set; } public long SecondaryValue { get; set; } public List<int> RegionIds { get; set; }=[]; }
/// <summary>
/// Kind defaults to AwNewsKind.Ordinary. Title and Body start as fresh text objects, so neither is
/// null unless a source sets it to null.
/// </summary>
internal sealed class AwNewsDefinitionAuthoringSource
{ public int Id { get; set; } public AwNewsKind Kind { get; set; } = AwNewsKind.Ordinary; public ushort SenderCountryId { get; set; } public List<ushort> RecipientCountryIds { get; set; }=[]; public bool WholeWorld { get; set; } public AwNewsTextAuthoringSource Title { get; set; }=new(); public AwNewsTextAuthoringSource Body { get; set; }=new();
  /// <summary>
  /// Publish, accept, reject and expire actions are held in four separate lists, each of which
  /// starts empty.
  /// </summary>
  public List<AwNewsTextAuthoringSource> Choices { get; set; }=[]; public List<AwNewsActionAuthoringSource> PublishActions { get; set; }=[];public List<AwNewsActionAuthoringSource> AcceptActions { get; set; } = [];public List<AwNewsActionAuthoringSource> RejectActions { get; set; }=[];public List<AwNewsActionAuthoringSource> ExpireActions { get; set; } = []; public bool ScenarioActions { get; set; }
    public AwNewsMediaKind MediaKind { get; set; } public string MediaFile { get; set; } = string.Empty; public string OggFile { get; set; } = string.Empty;
    /// <summary>
    /// PreferVideoAudio is the only flag in this class that defaults to true; WholeWorld and
    /// ScenarioActions default to false.
    /// </summary>
    public bool PreferVideoAudio { get; set; } = true; }
/// <summary>
/// An event refers to a news definition through NewsId. Condition sits beside CountryId,
/// OtherCountryId, SectorId and Threshold in one flat record, and Repeatable defaults to false.
/// </summary>
internal sealed class AwHistoricalEventAuthoringSource { public int Id { get; set; } public int NewsId { get; set; } public AwHistoricalEventConditionKind Condition { get; set; } public ushort CountryId { get; set; } public ushort OtherCountryId { get; set; } public int SectorId { get; set; } public long Threshold { get; set; } public bool Repeatable { get; set; } }
internal sealed class AwNewsCatalogueAuthoringSource
{ public List<AwNewsDefinitionAuthoringSource> Definitions { get; set; }=[]; public List<AwHistoricalEventAuthoringSource> Events { get; set; }=[]; }
internal sealed class AwPoliticalWorldAuthoringSource
{ public List<AwDemilitarizedZoneAuthoringSource> Zones { get; set; }=[];public List<AwColonyRelationAuthoringSource> Colonies { get; set; }=[];public List<AwTradeEmbargoAuthoringSource> Embargoes { get; set; }=[]; }
/// <summary>
/// A zone groups its region ids under one owning country.
/// </summary>
internal sealed class AwDemilitarizedZoneAuthoringSource { public int ZoneId { get; set; } public ushort OwnerCountryId { get; set; } public List<int> RegionIds { get; set; }=[]; }
/// <summary>
/// The two ids are held in separate, named fields, so swapping them describes a different relation.
/// </summary>
internal sealed class AwColonyRelationAuthoringSource { public ushort ColonyCountryId { get; set; } public ushort MetropoleCountryId { get; set; } }
/// <summary>
/// Source and target are separate fields, so an embargo from A to B is a different record from one
/// from B to A.
/// </summary>
internal sealed class AwTradeEmbargoAuthoringSource { public ushort SourceCountryId { get; set; } public ushort TargetCountryId { get; set; } }
/// <summary>
/// LeaderCountryId is held apart from MemberCountryIds, and nothing here requires the leader to
/// appear in the member list.
/// </summary>
internal sealed class AwAllianceAuthoringSource { public ushort AllianceId { get; set; } public string Name { get; set; }=string.Empty; public ushort LeaderCountryId { get; set; } public List<ushort> MemberCountryIds { get; set; }=[];public long Treasury { get; set; } }
/// <summary>
/// ForceType defaults to Land and CurrentSectorType to Region, the only members of their enums, so
/// both hold value 0 unless set.
/// </summary>
internal sealed class AwMilitaryEntryAuthoringSource { public int EntryId { get; set; } public AwMilitaryForceType ForceType { get; set; } = AwMilitaryForceType.Land; public ushort OwnerId { get; set; } public long Amount { get; set; } public int CurrentSectorId { get; set; } public AwMilitarySectorType CurrentSectorType { get; set; } public string TaskKey { get; set; } = string.Empty; public long StartedMinute { get; set; } public bool IgnorePlayerPlans { get; set; } }
internal sealed class AwAudioSoundSettingAuthoringSource
{
    /// <summary>
    /// Usage defaults to SoundUsage.None and Volume to 1.
    /// </summary>
    public string Path { get; set; } = string.Empty; public SoundUsage Usage { get; set; } = SoundUsage.None; public float Volume { get; set; } = 1f;
}
internal sealed class AwAudioSfxSettingAuthoringSource
{
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Mode starts at NotConfigured (0), and the target fields near the end keep their zero or
    /// empty defaults unless set.
    /// </summary>
    public AwSfxPlaybackMode Mode { get; set; } = AwSfxPlaybackMode.NotConfigured;
    public float Volume { get; set; } = 1f;
    /// <summary>
    /// Zoom gating is on by default, with a threshold of 0.5.
    /// </summary>
    public bool ZoomThresholdEnabled { get; set; } = true;
    public float ZoomThreshold { get; set; } = 0.5f;
    /// <summary>
    /// PlayWhenAnySectorSelected defaults to true and SelectedSectorVolume to 1, while
    /// PlayFullVolumeWhenNoSelectionSfx defaults to false.
    /// </summary>
    public bool PlayWhenAnySectorSelected { get; set; } = true;
    public float SelectedSectorVolume { get; set; } = 1f;
    public bool PlayFullVolumeWhenNoSelectionSfx { get; set; }
    public AwAudioSectorType TargetSectorType { get; set; }
    public ushort TargetCountryId { get; set; }
    public int TargetSectorId { get; set; }
    public string SubRegionCanonical { get; set; } = string.Empty;
}
internal sealed class AwAudioMusicSettingAuthoringSource
{
    /// <summary>
    /// SceneUsage defaults to Any (0), and Volume defaults to 1.
    /// </summary>
    public AwMusicSceneUsage SceneUsage { get; set; }
    public string Path { get; set; } = string.Empty;
    public float Volume { get; set; } = 1f;
}
internal sealed class AwAudioCategoryAuthoringSource
{
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Each entry links one path to a category name, and both start empty.
    /// </summary>
    public string Category { get; set; } = string.Empty;
}
internal sealed class AwAudioCategoryPriorityAuthoringSource
{
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Priority defaults to 0 when a source does not set it.
    /// </summary>
    public int Priority { get; set; }
}
internal sealed class AwAudioPriorityAuthoringSource
{
    /// <summary>
    /// This type's Priority also defaults to 0, and it is paired with a path rather than a
    /// category.
    /// </summary>
    public int Priority { get; set; }
    public string Path { get; set; } = string.Empty;
}
/// <summary>
/// SFX playback modes 0 to 7 as the settings file stores them: 2 targets a country, 3 a sector
/// and 4 a subregion.
/// </summary>
internal enum AwSfxPlaybackMode { NotConfigured = 0, Everywhere = 1, Country = 2, Sector = 3, SubRegion = 4 }
/// <summary>
/// Music event types 0 to 2 as the settings file stores them.
/// </summary>
internal enum AwMusicSceneUsage { Any = 0, Menu = 1, Game = 2 }
/// <summary>
/// The sector kinds of the world registry: 0 land region, 1 sea, 2 ocean, 3 lake.
/// </summary>
internal enum AwAudioSectorType { Region = 0, Sea = 1, Ocean = 2, Lake = 3 }
/// <summary>
/// Only Land exists, with value 0.
/// </summary>
internal enum AwMilitaryForceType { Land = 0 }
/// <summary>
/// Only Region exists, with value 0, which is also the default of CurrentSectorType.
/// </summary>
internal enum AwMilitarySectorType { Region = 0 }
