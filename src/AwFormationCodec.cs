/*
 * Serializes a formation catalogue and a per-session formation state to and from length-prefixed
 * little-endian binary blobs, and checks catalogues for structural and reference errors. Write
 * validates a catalogue, then emits a magic number, a version and the revision, followed by
 * variables and definitions sorted by ID; each definition carries a recursively written
 * requirement tree and a list of effects. Read mirrors that layout with a bound on every count and
 * string, rejects trailing bytes, then runs Validate, which also detects prerequisite cycles
 * through Visit. ValidateScenarioReferences adds checks against the scenario's ideologies, state
 * traits, news and historical events. WriteSession and ReadSession round-trip counters and
 * dictionaries without checking them against any catalogue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// All members are static and keep no state between calls; each call builds and disposes its own
/// stream, writer or reader.
/// </summary>
public static class AwFormationCodec {
  public const string CatalogueEntry = "country_formations.bin";
  public const string SessionEntry = "player_country_formations.bin";
  /// <summary>
  /// This 64 MiB cap covers both directions: Input rejects larger blobs, and Write and WriteSession
  /// throw if their output grows past it.
  /// </summary>
  public const int MaximumBytes = 64 * 1024 * 1024;
  /// <summary>
  /// Bounds both the variable list and the definition list, both when reading and in Validate.
  /// </summary>
  public const int MaximumDefinitions = 4096;
  /// <summary>
  /// Used as several limits: the number of requirement nodes per tree, the child count of one node,
  /// the UTF-8 byte length of names, and the depth of the prerequisite chain in Visit.
  /// </summary>
  public const int MaximumNodes = 256;
  /// <summary>
  /// Caps each region list, whether on a requirement node or on a news effect.
  /// </summary>
  public const int MaximumRegions = 450000;
  /// <summary>
  /// The two magic values keep catalogue and session blobs apart; a session blob given to Read
  /// fails its first check.
  /// </summary>
  const int CatalogueMagic = 0x464E5741;
  const int SessionMagic = 0x46535741;
  /// <summary>
  /// Version 2 adds AmountBasis and ScaleMultiplier to each news effect. Write always emits version
  /// 2, and Read also accepts version 1, leaving those two fields as a new AwFormationNewsEffect
  /// sets them.
  /// </summary>
  const int CatalogueVersion = 2;
  /// <summary>
  /// ReadSession accepts only this exact version.
  /// </summary>
  const int SessionVersion = 1;

  /// <summary>
  /// Writes an int32 byte count followed by UTF-8 bytes, and writes null as a zero-length string,
  /// so it reads back as empty rather than null. The limit counts bytes, not characters: 100
  /// characters of three bytes each make 300 bytes, which exceeds MaximumNodes (256).
  /// </summary>
  static void Text(BinaryWriter writer, string value, int maximum) {
    var data = Encoding.UTF8.GetBytes(value ?? string.Empty);
    if (data.Length > maximum) throw new InvalidDataException("Formation text is too long.");
    writer.Write(data.Length); writer.Write(data);
  }

  /// <summary>
  /// Checks the declared length against both the limit and the bytes left in the stream before
  /// reading, so a corrupt length fails here instead of yielding a short string. The strict decoder
  /// throws DecoderFallbackException on malformed UTF-8, not InvalidDataException.
  /// </summary>
  static string Text(BinaryReader reader, int maximum) {
    var count = Count(reader, maximum);
    if (count > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Formation text is truncated.");
    return new UTF8Encoding(false, true).GetString(reader.ReadBytes(count));
  }

  /// <summary>
  /// Reads a signed int32 count. Negative counts and counts above the limit are rejected, and zero
  /// is allowed. Remaining bytes are not checked here, so a truncated list surfaces as
  /// EndOfStreamException from the reads in the loop that follows.
  /// </summary>
  static int Count(BinaryReader reader, int maximum) {
    var count = reader.ReadInt32(); if (count < 0 || count > maximum) throw new InvalidDataException("Formation item count is invalid.");
    return count;
  }

  /// <summary>
  /// Reads one byte and rejects values T does not define. Enum.IsDefined needs the boxed byte to
  /// match T's underlying type, so T must be byte-backed, which matches the single-byte casts used
  /// on the write side.
  /// </summary>
  static T EnumValue<T>(BinaryReader reader) where T : struct, Enum {
    var raw = reader.ReadByte(); if (!Enum.IsDefined(typeof(T), raw)) throw new InvalidDataException("Unsupported formation value.");
    return (T)Enum.ToObject(typeof(T), raw);
  }

  /// <summary>
  /// Called after the last field, so extra bytes after a well-formed blob make the whole read fail.
  /// </summary>
  static void End(BinaryReader reader) { if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected trailing formation data."); }
  /// <summary>
  /// Eight bytes is the smallest blob that holds the magic and version int32s. The stream is opened
  /// read-only over the caller's array.
  /// </summary>
  static MemoryStream Input(byte[] data) { if (data == null || data.Length < 8 || data.Length > MaximumBytes) throw new InvalidDataException("Formation entry size is invalid."); return new MemoryStream(data, false); }

  /// <summary>
  /// Calls Validate without country or region sets, so only structure and internal references are
  /// checked. Because entries are sorted by ID, the output depends only on the contents, not on
  /// list order. Effects and requirement children are written in list order.
  /// </summary>
  public static byte[] Write(AwFormationCatalogue catalogue) {
    Validate(catalogue);
    using (var stream = new MemoryStream())
    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
      // The header is three int32s: magic, format version, and catalogue revision.
      writer.Write(CatalogueMagic); writer.Write(CatalogueVersion); writer.Write(catalogue.Revision);
      writer.Write(catalogue.Variables.Count);
      // Read adds entries in stream order, so a catalogue that has been round-tripped ends up with
      // its lists sorted by ID.
      foreach (var variable in catalogue.Variables.OrderBy(item => item.Id)) {
        writer.Write(variable.Id); Text(writer, variable.Name, MaximumNodes);
        writer.Write((byte)variable.Scope); writer.Write((byte)variable.Type); writer.Write(variable.DefaultValue);
      }
      writer.Write(catalogue.Definitions.Count);
      foreach (var definition in catalogue.Definitions.OrderBy(item => item.Id)) {
        writer.Write(definition.Id); writer.Write(definition.Enabled); writer.Write(definition.ResultCountryId);
        // Names are limited to MaximumNodes bytes and descriptions to 16 KiB, the same limits Read
        // enforces.
        Text(writer, definition.Name, MaximumNodes); Text(writer, definition.Description, 16 * 1024);
        writer.Write(definition.AllowedCountries.Count);
        // Sorting means AllowedCountries[0] is the lowest ID after a round trip.
        // ValidateScenarioReferences uses that first entry as the default news target.
        foreach (var country in definition.AllowedCountries.OrderBy(item => item)) writer.Write(country);
        writer.Write(definition.CopyName); writer.Write(definition.CopyFlag); writer.Write(definition.CopyColor); writer.Write(definition.UniqueInWorld);
        writer.Write(definition.MoneyCost); writer.Write(definition.PoliticalWillCost);
        WriteRequirement(writer, definition.Requirements);
        writer.Write(definition.Effects.Count);
        foreach (var effect in definition.Effects) {
          writer.Write((byte)effect.Kind); writer.Write(effect.CountryId); writer.Write(effect.ReferenceId);
          writer.Write(effect.Value); writer.Write(effect.DurationDays);
          // Every effect gets a news record on disk. Because Read always creates a News object, an
          // effect whose News was null reads back with a non-null default one.
          var news = effect.News ?? new AwFormationNewsEffect();
          writer.Write((byte)news.Kind); writer.Write(news.TargetCountryId); writer.Write(news.TargetSectorId);
          writer.Write(news.Value); writer.Write(news.SecondaryValue); Text(writer, news.Payload, 16 * 1024);
          writer.Write(news.RegionIds.Count); foreach (var region in news.RegionIds.OrderBy(item => item)) writer.Write(region);
          // These are the two fields that exist only from version 2 on.
          writer.Write((byte)news.AmountBasis); writer.Write(news.ScaleMultiplier);
        }
      }
      // Checked after everything has been written, so the call throws instead of returning a blob
      // that Input would reject.
      if (stream.Length > MaximumBytes) throw new InvalidDataException("Formation catalogue is too large.");
      return stream.ToArray();
    }
  }

  /// <summary>
  /// Writes the node's own fields, then the child count, then each child recursively in pre-order.
  /// There is no null or depth check here; Write relies on Validate having rejected null nodes and
  /// depth beyond 16.
  /// </summary>
  internal static void WriteRequirement(BinaryWriter writer, AwFormationRequirement node) {
    writer.Write(node.Id); writer.Write((byte)node.Kind); writer.Write((byte)node.Comparison);
    writer.Write((byte)node.SetMode); writer.Write((byte)node.ControlScope); writer.Write(node.CountryId); writer.Write(node.OtherCountryId);
    writer.Write(node.ReferenceId); writer.Write(node.Value); writer.Write(node.UpperValue); writer.Write(node.CompareCountryValue);
    // Region and country lists are sorted; children keep their order.
    writer.Write(node.RegionIds.Count); foreach (var region in node.RegionIds.OrderBy(item => item)) writer.Write(region);
    writer.Write(node.CompareVariableId); writer.Write(node.ChoiceIndex);
    writer.Write((byte)node.SubjectScope); writer.Write((byte)node.SubjectSetMode); writer.Write(node.SubjectThreshold);
    writer.Write(node.CountryIds.Count); foreach (var country in node.CountryIds.OrderBy(item => item)) writer.Write(country);
    writer.Write(node.ExcludedRegionIds.Count); foreach (var region in node.ExcludedRegionIds.OrderBy(item => item)) writer.Write(region);
    writer.Write(node.Children.Count); foreach (var child in node.Children) WriteRequirement(writer, child);
  }

  /// <summary>
  /// depth is 0 at the root. nodes is shared by reference across the whole tree, so the limit
  /// applies to the total number of nodes, not per branch.
  /// </summary>
  internal static AwFormationRequirement ReadRequirement(BinaryReader reader, int depth, ref int nodes) {
    // The counter is incremented before the comparison, so it includes the current node: a tree
    // may hold 256 nodes, and the 257th throws. depth may reach 16, which gives 17 levels.
    if (depth > 16 || ++nodes > MaximumNodes) throw new InvalidDataException("Formation requirements are too complex.");
    var node = new AwFormationRequirement {
      Id = reader.ReadInt32(), Kind = EnumValue<AwFormationRequirementKind>(reader), Comparison = EnumValue<AwFormationComparison>(reader),
      SetMode = EnumValue<AwFormationSetMode>(reader), ControlScope = EnumValue<AwFormationControlScope>(reader), CountryId = reader.ReadUInt16(), OtherCountryId = reader.ReadUInt16(),
      ReferenceId = reader.ReadUInt64(), Value = reader.ReadDecimal(), UpperValue = reader.ReadDecimal(), CompareCountryValue = reader.ReadBoolean()
    };
    // IDs are stored as read; positivity, distinctness and existence are checked later by Validate
    // through ValidateRegions.
    var count = Count(reader, MaximumRegions); for (var index = 0; index < count; index++) node.RegionIds.Add(reader.ReadInt32());
    node.CompareVariableId = reader.ReadInt32(); node.ChoiceIndex = reader.ReadInt32();
    node.SubjectScope = EnumValue<AwFormationSubjectScope>(reader); node.SubjectSetMode = EnumValue<AwFormationSetMode>(reader); node.SubjectThreshold = reader.ReadInt32();
    // The cap of ushort.MaxValue matches the one ValidateRequirement applies to CountryIds.
    count = Count(reader, ushort.MaxValue); for (var index = 0; index < count; index++) node.CountryIds.Add(reader.ReadUInt16());
    count = Count(reader, MaximumRegions);
    for (var index = 0; index < count; index++) node.ExcludedRegionIds.Add(reader.ReadInt32());
    // The child count is bounded by MaximumNodes, but the shared nodes counter is the tighter
    // limit across the tree.
    count = Count(reader, MaximumNodes); for (var index = 0; index < count; index++) node.Children.Add(ReadRequirement(reader, depth + 1, ref nodes));
    return node;
  }

  /// <summary>
  /// A null or empty input returns a fresh catalogue without reading or validating anything. Any
  /// other input must pass the magic and version checks, be consumed completely, and then pass
  /// Validate. No country or region sets are given, so those IDs are not checked against a scenario
  /// here.
  /// </summary>
  public static AwFormationCatalogue Read(byte[] data) {
    if (data == null || data.Length == 0) return new AwFormationCatalogue();
    using (var stream = Input(data)) using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
      // A wrong magic number is reported with the same message as a wrong version.
      if (reader.ReadInt32() != CatalogueMagic) throw new InvalidDataException("Unsupported formation catalogue version.");
      // version is kept because the effect loop below reads the version 2 fields only when they
      // are present.
      var version = reader.ReadInt32(); if (version < 1 || version > CatalogueVersion) throw new InvalidDataException("Unsupported formation catalogue version.");
      var catalogue = new AwFormationCatalogue { Revision = reader.ReadInt32() };
      var count = Count(reader, MaximumDefinitions);
      for (var index = 0; index < count; index++) catalogue.Variables.Add(new AwFormationVariable {
        Id = reader.ReadInt32(), Name = Text(reader, MaximumNodes), Scope = EnumValue<AwFormationVariableScope>(reader),
        Type = EnumValue<AwFormationVariableType>(reader), DefaultValue = reader.ReadInt64()
      });
      count = Count(reader, MaximumDefinitions);
      for (var index = 0; index < count; index++) {
        // Object initializers evaluate in textual order, which matches the write order of Id,
        // Enabled, ResultCountryId, Name and Description.
        var definition = new AwFormationDefinition { Id = reader.ReadInt32(), Enabled = reader.ReadBoolean(), ResultCountryId = reader.ReadUInt16(), Name = Text(reader, MaximumNodes), Description = Text(reader, 16 * 1024) };
        var allowed = Count(reader, ushort.MaxValue); for (var item = 0; item < allowed; item++) definition.AllowedCountries.Add(reader.ReadUInt16());
        definition.CopyName = reader.ReadBoolean(); definition.CopyFlag = reader.ReadBoolean(); definition.CopyColor = reader.ReadBoolean(); definition.UniqueInWorld = reader.ReadBoolean();
        definition.MoneyCost = reader.ReadInt64(); definition.PoliticalWillCost = reader.ReadDecimal();
        // A fresh counter for each definition makes MaximumNodes a per-tree limit.
        var nodes = 0; definition.Requirements = ReadRequirement(reader, 0, ref nodes);
        // 32 matches the effect limit that Validate enforces.
        var effects = Count(reader, 32);
        for (var item = 0; item < effects; item++) {
          var effect = new AwFormationEffect { Kind = EnumValue<AwFormationEffectKind>(reader), CountryId = reader.ReadUInt16(), ReferenceId = reader.ReadUInt64(), Value = reader.ReadInt64(), DurationDays = reader.ReadInt32() };
          // The news kind is cast without checking it here; Validate, called at the end of Read,
          // rejects kinds that are not defined.
          effect.News = new AwFormationNewsEffect { Kind = (AwNewsActionKind)reader.ReadByte(), TargetCountryId = reader.ReadUInt16(), TargetSectorId = reader.ReadInt32(), Value = reader.ReadInt64(), SecondaryValue = reader.ReadInt64(), Payload = Text(reader, 16 * 1024) };
          for (int regionCount = Count(reader, MaximumRegions), region = 0; region < regionCount; region++) effect.News.RegionIds.Add(reader.ReadInt32());
          // Version 1 blobs lack these two fields, so nothing is read for them.
          if (version >= 2) { effect.News.AmountBasis = (AwScenarioAmountBasis)reader.ReadByte(); effect.News.ScaleMultiplier = reader.ReadDecimal(); }
          definition.Effects.Add(effect);
        }
        catalogue.Definitions.Add(definition);
      }
      // Trailing bytes are reported before content errors because End runs before Validate.
      End(reader); Validate(catalogue); return catalogue;
    }
  }

  /// <summary>
  /// Passing null for countries or regions skips the existence checks for those IDs. Definition IDs
  /// are collected in their own pass before any requirement is checked, so a prerequisite may refer
  /// to a definition listed later. Cycle detection runs last, after every reference is known to
  /// resolve.
  /// </summary>
  public static void Validate(AwFormationCatalogue catalogue, ISet<ushort> countries = null, ISet<int> regions = null) {
    if (catalogue == null || catalogue.Revision < 1 || catalogue.Definitions == null || catalogue.Variables == null || catalogue.Definitions.Count > MaximumDefinitions || catalogue.Variables.Count > MaximumDefinitions) throw new InvalidDataException("Formation catalogue is invalid.");
    var ids = new HashSet<int>();
    var variables = new HashSet<int>();
    foreach (var variable in catalogue.Variables) {
      // Each variable needs a positive, unique ID and defined enum values. A Boolean variable's
      // default must be 0 or 1.
      if (variable == null || variable.Id <= 0 || !variables.Add(variable.Id) || !Enum.IsDefined(typeof(AwFormationVariableScope), variable.Scope) || !Enum.IsDefined(typeof(AwFormationVariableType), variable.Type) || variable.Type == AwFormationVariableType.Boolean && variable.DefaultValue != 0 && variable.DefaultValue != 1) throw new InvalidDataException("Formation variable definition is invalid.");
    }
    // This pass fills ids completely before ValidateRequirement uses it as the set of known
    // definitions.
    foreach (var definition in catalogue.Definitions) if (definition == null || definition.Id <= 0 || !ids.Add(definition.Id)) throw new InvalidDataException("Formation IDs must be positive and unique.");
    foreach (var definition in catalogue.Definitions) {
      // AllowedCountries must not be empty, because ValidateScenarioReferences reads its first
      // entry.
      if (definition.MoneyCost < 0 || definition.PoliticalWillCost < 0 || definition.AllowedCountries == null || definition.AllowedCountries.Count == 0 || definition.Effects == null || definition.Effects.Count > 32) throw new InvalidDataException("Formation " + definition.Id + " has invalid eligibility, costs or effects.");
      // The result country and every allowed country must be nonzero; effect and requirement
      // country IDs may be 0.
      ValidateCountry(definition.ResultCountryId, countries, false);
      var allowed = new HashSet<ushort>();
      foreach (var country in definition.AllowedCountries) { ValidateCountry(country, countries, false); if (!allowed.Add(country)) throw new InvalidDataException("Duplicate eligible country ID."); }
      // Each definition gets a new ID set, so requirement IDs need to be unique only within one
      // tree.
      var count = 0; ValidateRequirement(definition.Requirements, new HashSet<int>(), 0, ref count, countries, regions, ids, variables);
      foreach (var effect in definition.Effects) {
        if (effect == null || !Enum.IsDefined(typeof(AwFormationEffectKind), effect.Kind)) throw new InvalidDataException("Formation effect is invalid.");
        ValidateCountry(effect.CountryId, countries, true);
        // ReferenceId is an unsigned 64-bit value, so it is range-checked before the cast to int.
        if (effect.Kind == AwFormationEffectKind.SetVariable || effect.Kind == AwFormationEffectKind.AddVariable) { if (effect.ReferenceId > int.MaxValue || !variables.Contains((int)effect.ReferenceId)) throw new InvalidDataException("Unknown formation variable ID."); }
        if (effect.Kind == AwFormationEffectKind.News) {
          if (effect.News == null || !Enum.IsDefined(typeof(AwNewsActionKind), effect.News.Kind)) throw new InvalidDataException("Unknown formation news action.");
          // A basis other than Fixed is allowed only for AddTreasury. ScaleMultiplier must lie
          // in (0, 1000000].
          if (!Enum.IsDefined(typeof(AwScenarioAmountBasis), effect.News.AmountBasis) || effect.News.ScaleMultiplier <= 0 || effect.News.ScaleMultiplier > 1000000 || effect.News.AmountBasis != AwScenarioAmountBasis.Fixed && effect.News.Kind != AwNewsActionKind.AddTreasury) throw new InvalidDataException("Formation result amount scaling is invalid.");
          ValidateCountry(effect.News.TargetCountryId, countries, true); ValidateRegions(effect.News.RegionIds, regions);
          // A zero or negative sector ID is not checked; a positive one must be a known land
          // region when a region set is given.
          if (effect.News.TargetSectorId > 0 && regions != null && !regions.Contains(effect.News.TargetSectorId)) throw new InvalidDataException("Formation effect refers to a missing land region.");
        }
      }
    }
    // visiting holds the IDs on the current path, and visited holds the IDs already proven free
    // of cycles.
    var visiting = new HashSet<int>(); var visited = new HashSet<int>();
    // Built only after the IDs are proven unique, so ToDictionary cannot hit a duplicate key.
    var map = catalogue.Definitions.ToDictionary(item => item.Id);
    // visited is shared across roots, so the tree of each definition is walked at most once in
    // total.
    foreach (var id in ids) Visit(id, map, visiting, visited);
  }

  /// <summary>
  /// Depth-first search over prerequisite edges. For example, if A requires HasFormed B and B
  /// requires HasFormed A: visiting A adds {A}, visiting B adds {A, B}, and the second visit to A
  /// fails to add, which reports a cycle. A chain of MaximumNodes unfinished definitions is
  /// rejected as too deep.
  /// </summary>
  static void Visit(int id, Dictionary<int, AwFormationDefinition> definitions, HashSet<int> visiting, HashSet<int> visited) {
    if (visited.Contains(id)) return; if (visiting.Count >= MaximumNodes) throw new InvalidDataException("Formation prerequisite chain is too deep.");
    if (!visiting.Add(id)) throw new InvalidDataException("Formation prerequisites contain a cycle.");
    // The lookup succeeds because ValidateRequirement has already confirmed that these reference
    // IDs are in ids. Only HasFormed and DaysSinceFormation create edges; ActiveFormation
    // references are not followed.
    foreach (var node in AwFormationRules.Walk(definitions[id].Requirements))
      if (node.Kind == AwFormationRequirementKind.HasFormed || node.Kind == AwFormationRequirementKind.DaysSinceFormation) Visit((int)node.ReferenceId, definitions, visiting, visited);
    // An ID is marked finished only after all its prerequisites are, so a later root that reaches
    // it returns at once.
    visiting.Remove(id); visited.Add(id);
  }

  /// <summary>
  /// A null countries, regions, definitions or variables set skips that existence check, as
  /// decisions do before their scenario references are resolved.
  /// </summary>
  internal static void ValidateRequirement(AwFormationRequirement node, HashSet<int> ids, int depth, ref int count, ISet<ushort> countries, ISet<int> regions, ISet<int> definitions, ISet<int> variables) {
    // Rejects null nodes, depth beyond 16, more than MaximumNodes nodes in the tree, non-positive
    // or repeated IDs, undefined enum values, and null Children or CountryIds lists.
    if (node == null || depth > 16 || ++count > MaximumNodes || node.Id <= 0 || !ids.Add(node.Id) || !Enum.IsDefined(typeof(AwFormationRequirementKind), node.Kind) || !Enum.IsDefined(typeof(AwFormationComparison), node.Comparison) || !Enum.IsDefined(typeof(AwFormationSetMode), node.SetMode) || !Enum.IsDefined(typeof(AwFormationControlScope), node.ControlScope) || !Enum.IsDefined(typeof(AwFormationSubjectScope), node.SubjectScope) || !Enum.IsDefined(typeof(AwFormationSetMode), node.SubjectSetMode) || node.Children == null || node.CountryIds == null || node.CountryIds.Count > ushort.MaxValue) throw new InvalidDataException("Formation requirement is invalid.");
    ValidateCountry(node.CountryId, countries, true); ValidateCountry(node.OtherCountryId, countries, true);
    ValidateRegions(node.RegionIds, regions);
    ValidateRegions(node.ExcludedRegionIds, regions);
    // Subject countries must be nonzero and distinct.
    var subjects = new HashSet<ushort>(); foreach (var country in node.CountryIds) { ValidateCountry(country, countries, false); if (!subjects.Add(country)) throw new InvalidDataException("Duplicate requirement country ID."); }
    if (node.SubjectScope == AwFormationSubjectScope.SelectedCountries && node.CountryIds.Count == 0) throw new InvalidDataException("Select countries for the requirement group.");
    // A CompareVariableId of 0 means no comparison variable and is never looked up.
    if (node.CompareVariableId != 0 && variables != null && !variables.Contains(node.CompareVariableId)) throw new InvalidDataException("Comparison variable ID is missing.");
    // ChoiceIndex must lie in 0..255. A Percent threshold for subjects must lie in 0..100.
    if (node.ChoiceIndex < 0 || node.ChoiceIndex > 255 || node.SubjectThreshold < 0 || node.SubjectSetMode == AwFormationSetMode.Percent && node.SubjectThreshold > 100) throw new InvalidDataException("Requirement choice or country threshold is invalid.");
    var requiredRegions = new HashSet<int>(node.RegionIds);
    // ValidateRegions has already made both lists distinct, so equal counts mean every required
    // region is excluded. With RegionIds {3, 5}, excluding {5} passes, while excluding {3, 5} or
    // {7} is rejected.
    if (node.ExcludedRegionIds.Any(id => !requiredRegions.Contains(id)) || node.RegionIds.Count > 0 && node.ExcludedRegionIds.Count == node.RegionIds.Count) throw new InvalidDataException("Excluded regions must belong to the required set and cannot exclude its entire contents.");
    if (IsCountSet(node.Kind)) {
      // In Count mode the threshold cannot exceed the regions left after exclusion: with 10
      // required and 2 excluded, Value must lie in 0..8.
      if (node.SetMode == AwFormationSetMode.Percent && (node.Value < 0 || node.Value > 100) || node.SetMode == AwFormationSetMode.Count && (node.Value < 0 || node.Value > node.RegionIds.Count - node.ExcludedRegionIds.Count)) throw new InvalidDataException("The region threshold is outside the selected set.");
    }
    var group = AwFormationRules.IsGroup(node.Kind);
    // Group kinds need at least one child and other kinds need none. Not and ForDays need exactly
    // one child. AtLeast needs a whole number between 1 and the child count, so 2 of 3 children
    // passes and 2.5 fails. ForDays needs a whole number of days from 1 to 365000. Between needs
    // Value ≤ UpperValue.
    if (group && node.Children.Count == 0 || !group && node.Children.Count != 0 || (node.Kind == AwFormationRequirementKind.Not || node.Kind == AwFormationRequirementKind.ForDays) && node.Children.Count != 1 || node.Kind == AwFormationRequirementKind.AtLeast && (node.Value < 1 || node.Value > node.Children.Count || decimal.Truncate(node.Value) != node.Value) || node.Kind == AwFormationRequirementKind.ForDays && (node.Value < 1 || node.Value > 365000 || decimal.Truncate(node.Value) != node.Value) || node.Comparison == AwFormationComparison.Between && node.Value > node.UpperValue) throw new InvalidDataException("Formation requirement group or comparison is invalid.");
    // Kinds described as region-based must name at least one region.
    if (AwFormationRules.Describe(node.Kind).Regions && node.RegionIds.Count == 0) throw new InvalidDataException("Choose at least one required land region.");
    // ActiveFormation references are checked to exist here, even though Visit does not follow
    // them.
    if (node.Kind == AwFormationRequirementKind.HasFormed || node.Kind == AwFormationRequirementKind.ActiveFormation || node.Kind == AwFormationRequirementKind.DaysSinceFormation) { if (node.ReferenceId > int.MaxValue || definitions != null && !definitions.Contains((int)node.ReferenceId)) throw new InvalidDataException("Formation prerequisite ID is missing."); }
    if (node.Kind == AwFormationRequirementKind.Variable || node.Kind == AwFormationRequirementKind.DaysSinceVariable) { if (node.ReferenceId > int.MaxValue || variables != null && !variables.Contains((int)node.ReferenceId)) throw new InvalidDataException("Formation variable ID is missing."); }
    foreach (var child in node.Children) ValidateRequirement(child, ids, depth + 1, ref count, countries, regions, definitions, variables);
  }

  /// <summary>
  /// Zero passes only when allowZero is true. A nonzero ID must be in the set when a set is given.
  /// </summary>
  static void ValidateCountry(ushort id, ISet<ushort> countries, bool allowZero) { if (id == 0 ? !allowZero : countries != null && !countries.Contains(id)) throw new InvalidDataException("Formation refers to a missing country ID."); }
  /// <summary>
  /// These four kinds use Value as a region threshold, which the check in ValidateRequirement
  /// bounds by SetMode.
  /// </summary>
  static bool IsCountSet(AwFormationRequirementKind kind) { return kind == AwFormationRequirementKind.ControlledRegions || kind == AwFormationRequirementKind.RegionsWithoutBattle || kind == AwFormationRequirementKind.RegionsConnected || kind == AwFormationRequirementKind.RegionsInDmz; }
  /// <summary>
  /// A region list must be non-null, within MaximumRegions, and contain positive, distinct IDs that
  /// exist in the region set when one is given.
  /// </summary>
  static void ValidateRegions(List<int> values, ISet<int> regions) {
    if (values == null || values.Count > MaximumRegions) throw new InvalidDataException("Formation region list is invalid.");
    var seen = new HashSet<int>(); foreach (var id in values) if (id <= 0 || !seen.Add(id) || regions != null && !regions.Contains(id)) throw new InvalidDataException("Formation regions must be distinct existing land IDs.");
  }

  /// <summary>
  /// Calls Validate first, which guarantees that variable IDs referenced by effects exist before
  /// variableMap is indexed below.
  /// </summary>
  public static void ValidateScenarioReferences(AwFormationCatalogue catalogue, IEnumerable<ulong> ideologyIds, IEnumerable<ulong> stateTraitIds, IReadOnlyList<AwNewsDefinition> news, IReadOnlyList<AwHistoricalEventDefinition> events) {
    Validate(catalogue);
    var ideologies = new HashSet<ulong>(ideologyIds); var traits = new HashSet<ulong>(stateTraitIds);
    var newsMap = news.ToDictionary(item => item.Id); var eventIds = new HashSet<int>(events.Select(item => item.Id));
    var variableMap = catalogue.Variables.ToDictionary(item => item.Id);
    foreach (var definition in catalogue.Definitions) {
      foreach (var node in AwFormationRules.Walk(definition.Requirements)) {
        if (node.Kind == AwFormationRequirementKind.Ideology && !ideologies.Contains(node.ReferenceId)) throw new InvalidDataException("Unknown ideology ID in formation " + definition.Id);
        if ((node.Kind == AwFormationRequirementKind.StateTrait || node.Kind == AwFormationRequirementKind.StateTraitDaysRemaining) && !traits.Contains(node.ReferenceId)) throw new InvalidDataException("Unknown state trait ID in formation " + definition.Id);
        // A modifier reference must fit in a byte and be a defined AwIdeologyModifier value.
        if (node.Kind == AwFormationRequirementKind.Modifier && (node.ReferenceId > byte.MaxValue || !Enum.IsDefined(typeof(AwIdeologyModifier), (byte)node.ReferenceId))) throw new InvalidDataException("Unknown modifier in formation " + definition.Id);
        // This range test depends on enum order: every kind numbered from NewsCalendarState
        // through NewsChoice is treated as a news reference.
        if (node.Kind >= AwFormationRequirementKind.NewsCalendarState && node.Kind <= AwFormationRequirementKind.NewsChoice) {
          if (node.ReferenceId > int.MaxValue || !newsMap.TryGetValue((int)node.ReferenceId, out var newsDefinition)) throw new InvalidDataException("Unknown news ID in formation " + definition.Id);
          // The choice index must be below the referenced news definition's choice count.
          if (node.Kind == AwFormationRequirementKind.NewsChoice && node.ChoiceIndex >= newsDefinition.Choices.Count) throw new InvalidDataException("News choice index is outside the definition.");
        }
        if (node.Kind == AwFormationRequirementKind.HistoricalEventTriggered && (node.ReferenceId > int.MaxValue || !eventIds.Contains((int)node.ReferenceId))) throw new InvalidDataException("Unknown historical event ID in formation " + definition.Id);
      }
      foreach (var effect in definition.Effects) {
        if (effect.Kind == AwFormationEffectKind.Ideology && !ideologies.Contains(effect.ReferenceId)) throw new InvalidDataException("Formation effect refers to an unknown ideology.");
        // A duration of -1 is accepted, and so is any value from 0 to 365000 days.
        if ((effect.Kind == AwFormationEffectKind.AddStateTrait || effect.Kind == AwFormationEffectKind.RemoveStateTrait) && (!traits.Contains(effect.ReferenceId) || effect.DurationDays < -1 || effect.DurationDays > 365000)) throw new InvalidDataException("Formation state trait effect or duration is invalid.");
        // Indexing cannot fail here, because Validate has already confirmed that SetVariable
        // reference IDs exist.
        if (effect.Kind == AwFormationEffectKind.SetVariable && variableMap[(int)effect.ReferenceId].Type == AwFormationVariableType.Boolean && effect.Value != 0 && effect.Value != 1) throw new InvalidDataException("Boolean variable values must be zero or one.");
        if (effect.Kind == AwFormationEffectKind.News) {
          // The formation effect is copied into an AwNewsAction so it can pass the shared news
          // validation. A target of 0 is replaced by the first allowed country, which is the
          // lowest ID once the catalogue has been through Write.
          var item = effect.News; var action = new AwNewsAction { Kind = item.Kind, TargetCountryId = item.TargetCountryId == 0 ? definition.AllowedCountries[0] : item.TargetCountryId, TargetSectorId = item.TargetSectorId, Value = item.Value, SecondaryValue = item.SecondaryValue, Payload = item.Payload };
          action.RegionIds.AddRange(item.RegionIds); if (!AwNewsActionRules.Validate(action, true, out var error)) throw new InvalidDataException(error);
          if (item.Kind == AwNewsActionKind.TriggerNews && !newsMap.ContainsKey((int)item.Value)) throw new InvalidDataException("Formation effect refers to an unknown news definition.");
          if ((item.Kind == AwNewsActionKind.SetScenarioVariable || item.Kind == AwNewsActionKind.AddScenarioVariable) && !variableMap.ContainsKey((int)item.Value)) throw new InvalidDataException("Formation effect refers to an unknown scenario variable.");
        }
      }
    }
  }

  /// <summary>
  /// Writes the session without validating it. The header is magic, version and catalogue revision,
  /// followed by the two minute counters and then each collection as a count followed by its
  /// entries. The layout must match ReadSession field for field.
  /// </summary>
  public static byte[] WriteSession(AwFormationSession state) {
    using (var stream = new MemoryStream())
    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
      writer.Write(SessionMagic); writer.Write(SessionVersion); writer.Write(state.CatalogueRevision);
      writer.Write(state.StartedMinute); writer.Write(state.ObservedMinute);
      WritePairs(writer, state.Completed);
      writer.Write(state.Active.Count); foreach (var item in state.Active) { writer.Write(item.Key); writer.Write(item.Value); }
      WritePairs(writer, state.Variables);
      WritePairs(writer, state.VariableMinutes);
      writer.Write(state.Since.Count); foreach (var item in state.Since) { writer.Write(item.Key.CountryId); writer.Write(item.Key.FormationId); writer.Write(item.Key.RequirementId); writer.Write(item.Value); }
      writer.Write(state.Colors.Count); foreach (var item in state.Colors) { writer.Write(item.Key); writer.Write(item.Value); }
      WritePairs(writer, state.Milestones);
      if (stream.Length > MaximumBytes) throw new InvalidDataException("Formation session is too large.");
      return stream.ToArray();
    }
  }

  /// <summary>
  /// SortedDictionary enumerates in ascending key order, so pair lists are written sorted by key.
  /// </summary>
  static void WritePairs(BinaryWriter writer, SortedDictionary<ulong, long> pairs) { writer.Write(pairs.Count); foreach (var item in pairs) { writer.Write(item.Key); writer.Write(item.Value); } }
  /// <summary>
  /// Up to one million pairs are read. SortedDictionary.Add throws on a repeated key, which a blob
  /// produced by WritePairs cannot contain.
  /// </summary>
  static void ReadPairs(BinaryReader reader, SortedDictionary<ulong, long> pairs) { for (int count = Count(reader, 1000000), index = 0; index < count; index++) pairs.Add(reader.ReadUInt64(), reader.ReadInt64()); }

  /// <summary>
  /// A null or empty input yields a fresh session. Any other input must have the exact magic and
  /// version and must be consumed completely. CatalogueRevision is read but not compared with any
  /// catalogue here.
  /// </summary>
  public static AwFormationSession ReadSession(byte[] data) {
    if (data == null || data.Length == 0) return new AwFormationSession();
    using (var stream = Input(data)) using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
      if (reader.ReadInt32() != SessionMagic || reader.ReadInt32() != SessionVersion) throw new InvalidDataException("Unsupported formation session version.");
      var state = new AwFormationSession { CatalogueRevision = reader.ReadInt32(), StartedMinute = reader.ReadInt64(), ObservedMinute = reader.ReadInt64() };
      ReadPairs(reader, state.Completed);
      var active = Count(reader, ushort.MaxValue); for (var index = 0; index < active; index++) state.Active.Add(reader.ReadUInt16(), reader.ReadInt32());
      ReadPairs(reader, state.Variables);
      ReadPairs(reader, state.VariableMinutes);
      var since = Count(reader, 1000000);
      for (var index = 0; index < since; index++) state.Since.Add(new AwFormationProgressKey(reader.ReadUInt16(), reader.ReadInt32(), reader.ReadInt32()), reader.ReadInt64());
      var colors = Count(reader, ushort.MaxValue); for (var index = 0; index < colors; index++) state.Colors.Add(reader.ReadUInt16(), reader.ReadUInt32());
      ReadPairs(reader, state.Milestones);
      // Trailing bytes after the milestone pairs fail the whole read.
      End(reader); return state;
    }
  }
}
