/*
 * Defines news definitions, the effects they carry and historical event triggers, checks them
 * against fixed game rules, and stores them in a versioned binary format. AwNewsActionRules checks
 * one action. AwNewsChainRules bounds the nested publications caused by TriggerNews actions.
 * AwNewsCodec writes and reads the format and validates both ways: Write validates before it
 * serializes, and Read validates after the whole buffer is consumed. Read upgrades version 1 data
 * by filling in the fields that version 2 added, so callers always get the version 2 shape.
 */
using System.Text;

/// <summary>
/// A piece of news text. When UseTranslationSlot is set, ValidateText also requires a non-blank
/// EnglishFallback that is no longer than the limit for Value.
/// </summary>
public sealed class AwNewsText { public bool UseTranslationSlot; public string Value = string.Empty; public string EnglishFallback = string.Empty; }
/// <summary>
/// One effect of a news item. The meaning of each field depends on Kind. For example, TriggerNews
/// reads a news ID from Value, PlaySound reads a SoundUsage name from Payload and a volume from
/// Value, and ChangeLeader and ChangeFlag read a source country ID from SecondaryValue.
/// </summary>
public sealed class AwNewsAction
{
    public AwNewsActionKind Kind;
    public ushort TargetCountryId;
    public int TargetSectorId;
    public long Value;
    public long SecondaryValue;
    public string Payload = string.Empty;
    /// <summary>
    /// Must hold unique positive IDs. They are written in ascending order and are only stored from
    /// format version 2 on.
    /// </summary>
    public readonly List<int> RegionIds = new();
}

/// <summary>
/// Kind decides which audience, choices and action lists are allowed; AwNewsCodec.Validate enforces
/// each combination.
/// </summary>
public sealed class AwNewsDefinition
{
    public int Id;
    public ushort SenderCountryId;
    public bool WholeWorld;
    /// <summary>
    /// Zero IDs and duplicates are rejected. WholeWorld is only allowed for ordinary news.
    /// </summary>
    public readonly List<ushort> RecipientCountryIds = new();
    public AwNewsKind Kind = AwNewsKind.Ordinary;
    public AwNewsText Title = new();
    public AwNewsText Body = new();
    public readonly List<AwNewsText> Choices = new();
    public readonly List<AwNewsAction> PublishActions = new();
    public readonly List<AwNewsAction> AcceptActions = new();
    public readonly List<AwNewsAction> RejectActions = new();
    public readonly List<AwNewsAction> ExpireActions = new();
    /// <summary>
    /// Passed as the scenario flag to AwNewsActionRules.Validate, so it unlocks the action kinds
    /// that RequiresScenario lists. Version 1 data has no stored value, and Read derives it.
    /// </summary>
    public bool ScenarioActions;
    public AwNewsMediaKind MediaKind;
    /// <summary>
    /// MediaBytes must be present exactly when MediaKind is not None. OggBytes is optional, and an
    /// empty array comes back as null after a round trip.
    /// </summary>
    public byte[]? MediaBytes; public byte[]? OggBytes; public bool PreferVideoAudio = true;
}

public static class AwNewsActionRules
{
    /// <summary>
    /// Validate always rejects these four kinds, whatever the scenario flag says.
    /// </summary>
    public static bool IsWaterOwnership(AwNewsActionKind kind)
        => kind is AwNewsActionKind.ColonizeSea or AwNewsActionKind.ColonizeOcean or AwNewsActionKind.TransferSea or AwNewsActionKind.TransferOcean;
    /// <summary>
    /// The same set as RequiresScenario plus SetBudgetAllocation.
    /// </summary>
    public static bool IsExtended(AwNewsActionKind kind)
        => kind is AwNewsActionKind.SetBudgetAllocation or AwNewsActionKind.TransferRegion or AwNewsActionKind.ChangeLeader
           or AwNewsActionKind.ChangeFlag or AwNewsActionKind.PlaySound or AwNewsActionKind.TriggerNews
           or AwNewsActionKind.SetScenarioVariable or AwNewsActionKind.AddScenarioVariable;
    public static bool RequiresScenario(AwNewsActionKind kind)
        => kind is AwNewsActionKind.TransferRegion or AwNewsActionKind.ChangeLeader or AwNewsActionKind.ChangeFlag
           or AwNewsActionKind.PlaySound or AwNewsActionKind.TriggerNews
           or AwNewsActionKind.SetScenarioVariable or AwNewsActionKind.AddScenarioVariable;
    /// <summary>
    /// Parses exactly seven comma-separated integers in the order corruption, stability, factories,
    /// research, land, sea, air, then leaves the range rules to AwBudgetAllocationCodec.IsValid.
    /// For example, "10, 20, 30, 40, 50, 25, 25" parses, while "1,2,3" fails on the part count and
    /// "1,2,x,4,5,6,7" fails on parsing. A null text becomes an empty string, which splits into one
    /// part and fails.
    /// </summary>
    internal static bool TryBudget(string text, out AwBudgetAllocation allocation)
    {
        allocation = default;
        var parts = (text ?? string.Empty).Split(',');
        if (parts.Length != 7) { return false; }
        var values = new int[7];
        for (var i = 0; i < parts.Length; i++)
        {
            // Each part is trimmed and parsed with the invariant culture, so the result does not
            // depend on the machine's locale.
            if (!int.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out values[i])) { return false; }
        }
        allocation = new AwBudgetAllocation { Corruption = values[0], Stability = values[1], Factories = values[2], Research = values[3], Land = values[4], Sea = values[5], Air = values[6] };
        return AwBudgetAllocationCodec.IsValid(allocation);
    }
    /// <summary>
    /// Returns true with a null error when the action passes. Only the first rule that fails is
    /// reported.
    /// </summary>
    public static bool Validate(AwNewsAction? action, bool scenario, out string error)
    {
        error = null;
        // A null Payload becomes empty, so the later Trim and Any calls cannot throw.
        var raw = action?.Payload ?? string.Empty;
        // The chain order matters. For example, ChangeFlag with a target of 0 gets the shared
        // target message before the flag-specific one. PlaySound needs IsDefined because
        // Enum.TryParse also accepts numeric strings. ChangeLeader needs either a source country
        // or a name, and a name must be within the codec's maximum length and contain no control
        // characters.
        if (action is null) { error = "An action is missing."; }
        else if (IsWaterOwnership(action.Kind)) { error = "Seas and oceans remain neutral under the current game rules. Water ownership actions are unavailable."; }
        else if (RequiresScenario(action.Kind) && !scenario) { error = "This action requires historical scenario authority."; }
        else if (action.Kind == AwNewsActionKind.SetBudgetAllocation && !TryBudget(action.Payload, out _))
            { error = "Enter seven budget values: corruption, stability, factories, research, land, sea, air. Each must be 0–200 and their total at most 200."; }
        else if (action.Kind == AwNewsActionKind.TransferRegion && (action.TargetCountryId == 0 || action.TargetSectorId <= 0))
            { error = "Choose a receiving country and a Region ID."; }
        else if ((action.Kind == AwNewsActionKind.ChangeLeader || action.Kind == AwNewsActionKind.ChangeFlag) &&
                 (action.TargetCountryId == 0 || action.SecondaryValue is < 0 or > ushort.MaxValue))
            { error = "Choose a target country and a valid source country ID."; }
        else if (action.Kind == AwNewsActionKind.ChangeFlag && action.SecondaryValue == 0)
            { error = "Choose the country whose flag will be copied."; }
        else if (action.Kind == AwNewsActionKind.ChangeLeader &&
                 ((action.SecondaryValue == 0 && string.IsNullOrWhiteSpace(action.Payload)) ||
                  raw.Trim().Length > ReferenceLeaderCodec.MaximumNameLength || raw.Any(char.IsControl)))
            { error = "Enter a leader name or choose a source country."; }
        else if (action.Kind == AwNewsActionKind.PlaySound &&
                 (!Enum.TryParse(action.Payload, false, out SoundUsage usage) || !Enum.IsDefined(usage) ||
                  usage == SoundUsage.None || action.Value is < 0 or > 100))
            { error = "Choose an existing sound usage and a volume from 0 to 100."; }
        else if (action.Kind == AwNewsActionKind.TriggerNews && action.Value is <= 0 or > int.MaxValue)
            { error = "Enter an existing news definition ID."; }
        else if ((action.Kind == AwNewsActionKind.AddStability || action.Kind == AwNewsActionKind.AddCorruption) &&
                 action.Value is < -100 or > 100)
            { error = "Enter a change from -100 to 100 percentage points."; }
        // Runs outside the chain and only when no earlier rule failed, which also means action is
        // not null here. Value must fit a positive int.
        if (error is null && (action.Kind == AwNewsActionKind.SetScenarioVariable || action.Kind == AwNewsActionKind.AddScenarioVariable) &&
            (action.Value <= 0 || action.Value > int.MaxValue))
        { error = "Choose an existing scenario variable ID."; }
        return error is null;
    }
}

/// <summary>
/// Bounds synchronous chains in which a TriggerNews publish action publishes another definition,
/// which can trigger further ones.
/// </summary>
public static class AwNewsChainRules
{
    public const int MaximumDepth = 16;
    public const int MaximumPublications = 64;

    /// <summary>
    /// Throws InvalidDataException on a cycle, a missing target or a chain over the limits.
    /// Dictionary.Add throws on a duplicate definition ID.
    /// </summary>
    public static void Validate(IReadOnlyList<AwNewsDefinition> definitions)
    {
        var map = new Dictionary<int, AwNewsDefinition>();
        foreach (var definition in definitions) { map.Add(definition.Id, definition); }
        var sizes = new Dictionary<int, int>();
        var depths = new Dictionary<int, int>();
        var active = new HashSet<int>();
        // The depth argument is the length of the path walked so far. For each ID it records a
        // size, counting the definition and every publication below it, and a height, counting the
        // levels below it including itself.
        void Visit(int id, int depth)
        {
            if (depth > MaximumDepth) { throw new InvalidDataException("The synchronous news chain is too deep."); }
            if (!map.TryGetValue(id, out var item)) { throw new InvalidDataException("A chained news definition is missing."); }
            // Finished IDs are memoized, so a definition reached by several parents is walked only
            // once. Its size is still added to every parent.
            if (sizes.ContainsKey(id)) { return; }
            // An ID that is still on the active path means a child leads back to an ancestor.
            if (!active.Add(id)) { throw new InvalidDataException("The synchronous news chain contains a cycle."); }
            var size = 1;
            var nested = 1;
            foreach (var action in item.PublishActions)
            {
                if (action.Kind != AwNewsActionKind.TriggerNews) { continue; }
                // A Value outside the int range throws OverflowException instead of wrapping to
                // some other ID.
                var childId = checked((int)action.Value);
                Visit(childId, depth + 1);
                // For example, if A triggers B and C and neither triggers anything, A gets size
                // 1+1+1 = 3 and height max(1, 1+1) = 2.
                size += sizes[childId];
                nested = Math.Max(nested, depths[childId] + 1);
                if (size > MaximumPublications || nested > MaximumDepth)
                    { throw new InvalidDataException("The synchronous news chain exceeds its limit."); }
            }
            // Leaving the active set only after all children are done lets a shared child, reached
            // again later, be treated as finished rather than as a cycle.
            active.Remove(id);
            sizes.Add(id, size);
            depths.Add(id, nested);
        }
        // Every definition is visited as a root, so every ID in map has an entry in sizes and
        // depths for the second pass.
        foreach (var definition in definitions) { Visit(definition.Id, 1); }
        // Accept, reject and expire actions are not followed by Visit, so this pass checks the
        // triggers in all four lists against the stored totals.
        foreach (var definition in definitions)
        {
            foreach (var actions in new[] { definition.PublishActions, definition.AcceptActions, definition.RejectActions, definition.ExpireActions })
            {
                // Starts at 1 to count the definition itself.
                var total = 1;
                foreach (var action in actions)
                {
                    if (action.Kind != AwNewsActionKind.TriggerNews) { continue; }
                    if (!map.ContainsKey((int)action.Value))
                        { throw new InvalidDataException($"News {definition.Id} references a missing news definition."); }
                    total += sizes[(int)action.Value];
                    // Uses >= because the triggering definition adds one level above the child's
                    // height. A child of height 16 would therefore make 17 levels.
                    if (depths[(int)action.Value] >= MaximumDepth || total > MaximumPublications)
                        { throw new InvalidDataException($"News {definition.Id} exceeds the synchronous news chain limit."); }
                }
            }
        }
    }
}

/// <summary>
/// Triggers news NewsId when Condition holds. Which of CountryId, OtherCountryId, SectorId and
/// Threshold matter depends on Condition.
/// </summary>
public sealed class AwHistoricalEventDefinition
{
    public int Id;
    public int NewsId;
    public AwHistoricalEventConditionKind Condition;
    public ushort CountryId;
    public ushort OtherCountryId;
    public int SectorId;
    public long Threshold;
    public bool Repeatable;
}

public static class AwNewsCodec
{
    /// <summary>
    /// Version 2 adds expire actions, the ScenarioActions flag and action region IDs. Read still
    /// accepts version 1.
    /// </summary>
    private const int Magic = 0x534E5741; private const int Version = 2;
    public const int ResponseMinutes = 20160;
    private const int MaximumMapRegions = 450000; private const byte MaximumActionKind = 69;
    /// <summary>
    /// Returns the serialized bytes. Invalid input throws before anything is written.
    /// </summary>
    public const int MaximumDefinitions = 4096; public const int MaximumEvents = 4096; public static byte[] Write(
        IReadOnlyList<AwNewsDefinition> definitions,
        IReadOnlyList<AwHistoricalEventDefinition> events)
    {
        if (definitions is null || events is null || definitions.Count > MaximumDefinitions || events.Count > MaximumEvents) { throw new InvalidDataException("The news or event count is invalid."); }
        // Sorting by ID makes the output independent of the input order. Validation runs on the
        // sorted copies, so nothing invalid is ever serialized.
        var orderedNews = definitions.OrderBy(item => item.Id).ToArray(); var orderedEvents = events.OrderBy(item => item.Id).ToArray(); Validate(orderedNews, orderedEvents); using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream, Encoding.UTF8, true); writer.Write(Magic); writer.Write(Version);
        writer.Write(orderedNews.Length); foreach (var news in orderedNews)
        {
            writer.Write(news.Id); writer.Write((byte)news.Kind); writer.Write(news.SenderCountryId); writer.Write(news.WholeWorld); writer.Write(news.RecipientCountryIds.Count);
            // Recipients are written in ascending order, while choices keep their order because
            // readers identify a choice by its position.
            foreach (var country in news.RecipientCountryIds.OrderBy(value => value)) { writer.Write(country); }
            WriteText(writer, news.Title); WriteText(writer, news.Body); writer.Write(news.Choices.Count);
            foreach (var choice in news.Choices) { WriteText(writer, choice); }
            WriteActions(writer, news.PublishActions); WriteActions(writer, news.AcceptActions); WriteActions(writer, news.RejectActions);
            WriteActions(writer, news.ExpireActions); writer.Write(news.ScenarioActions);
            // WriteBytes writes a length of 0 for null, so null and empty media look the same on
            // disk.
            writer.Write((byte)news.MediaKind); WriteBytes(writer, news.MediaBytes); WriteBytes(writer, news.OggBytes); writer.Write(news.PreferVideoAudio);
        }
        writer.Write(orderedEvents.Length);
        foreach (var historicalEvent in orderedEvents)
        {
            writer.Write(historicalEvent.Id); writer.Write(historicalEvent.NewsId); writer.Write((byte)historicalEvent.Condition);
            writer.Write(historicalEvent.CountryId); writer.Write(historicalEvent.OtherCountryId); writer.Write(historicalEvent.SectorId); writer.Write(historicalEvent.Threshold); writer.Write(historicalEvent.Repeatable);
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Null or empty data yields two empty lists. Anything else must be a complete, valid buffer,
    /// or InvalidDataException is thrown.
    /// </summary>
    public static void Read(byte[] data, out List<AwNewsDefinition> definitions, out List<AwHistoricalEventDefinition> events)
    {
        definitions = new(); events = new(); if (data is null || data.Length == 0) { return; }
        using var stream = new MemoryStream(data, false); using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        if (reader.ReadInt32() != Magic) { throw new InvalidDataException("Unsupported news entry format."); }
        // Both version 1 and version 2 are accepted, and the version then decides how actions and
        // definitions are read.
        var version = reader.ReadInt32(); if (version is < 1 or > Version) { throw new InvalidDataException("Unsupported news entry format."); }
        var count = ReadCount(reader, MaximumDefinitions);
        for (var newsIndex = 0; newsIndex < count; newsIndex++)
        {
            var news = new AwNewsDefinition { Id = reader.ReadInt32(), Kind = (AwNewsKind)reader.ReadByte(), SenderCountryId = reader.ReadUInt16(), WholeWorld = reader.ReadBoolean() };
            // Counts are bounded before any loop runs, so a corrupt count cannot start a huge
            // read. Validate applies the tighter rules afterwards.
            var recipientCount = ReadCount(reader, ushort.MaxValue); for (var i = 0; i < recipientCount; i++) { news.RecipientCountryIds.Add(reader.ReadUInt16()); }
            // Sixteen is the largest choice count that Validate allows for any kind.
            news.Title = ReadText(reader); news.Body = ReadText(reader); var choiceCount = ReadCount(reader, 16); for (var i = 0; i < choiceCount; i++) { news.Choices.Add(ReadText(reader)); }
            ReadActions(reader, news.PublishActions, version); ReadActions(reader, news.AcceptActions, version); ReadActions(reader, news.RejectActions, version);
            if (version >= 2) { ReadActions(reader, news.ExpireActions, version); news.ScenarioActions = reader.ReadBoolean(); }
            else
            {
                // Version 1 has no expire list, so each reject action is copied, including its
                // regions, into a new expire action.
                foreach (var action in news.RejectActions)
                {
                    var expireAction = new AwNewsAction
                    {
                        Kind = action.Kind,
                        TargetCountryId = action.TargetCountryId,
                        TargetSectorId = action.TargetSectorId,
                        Value = action.Value,
                        SecondaryValue = action.SecondaryValue,
                        Payload = action.Payload
                    };
                    expireAction.RegionIds.AddRange(action.RegionIds);
                    news.ExpireActions.Add(expireAction);
                }
                // Version 1 has no stored flag. It is set when any publish, accept or reject
                // action maps through ServerBase.TryMapNewsScenarioAction.
                news.ScenarioActions = news.PublishActions.Concat(news.AcceptActions).Concat(news.RejectActions).Any(action => ServerBase.TryMapNewsScenarioAction(action, out _, out _, out _));
            }
            news.MediaKind = (AwNewsMediaKind)reader.ReadByte(); news.MediaBytes = ReadBytes(reader, MaximumMediaBytes); news.OggBytes = ReadBytes(reader, MaximumOggBytes);
            news.PreferVideoAudio = reader.ReadBoolean(); definitions.Add(news);
        }
        count = ReadCount(reader, MaximumEvents);
        for (var eventIndex = 0; eventIndex < count; eventIndex++)
        {
            events.Add(new AwHistoricalEventDefinition { Id = reader.ReadInt32(), NewsId = reader.ReadInt32(), Condition = (AwHistoricalEventConditionKind)reader.ReadByte(), CountryId = reader.ReadUInt16(), OtherCountryId = reader.ReadUInt16(), SectorId = reader.ReadInt32(), Threshold = reader.ReadInt64(), Repeatable = reader.ReadBoolean() });
        }
        // Leftover bytes mean the buffer does not match the expected layout, so it is rejected
        // rather than ignored.
        if (stream.Position != stream.Length) { throw new InvalidDataException("The news entry contains trailing data."); }
        // Validates after parsing, so the parsed lists are returned only if they pass the same
        // rules Write enforces.
        Validate(definitions, events);
    }
    public const int MinutesPerDay = 24 * 60;
    /// <summary>
    /// Throws InvalidDataException at the first rule broken. Events are checked after all
    /// definitions, so every NewsId can be matched against the full set of news IDs.
    /// </summary>
    public static void Validate(IReadOnlyList<AwNewsDefinition> definitions, IReadOnlyList<AwHistoricalEventDefinition> events)
    {
        var newsIds = new HashSet<int>();
        foreach (var definition in definitions)
        {
            // newsIds.Add returns false on a repeat, which makes a duplicate news ID fail here.
            if (definition is null || definition.Id <= 0 || !newsIds.Add(definition.Id) || definition.SenderCountryId == 0)
            {
                throw new InvalidDataException("News IDs and sender country IDs must be unique and positive.");
            }

            // Only the kinds from Ordinary through GlobalVote are in range.
            if (definition.Kind is < AwNewsKind.Ordinary or > AwNewsKind.GlobalVote)
            {
                throw new InvalidDataException("The news type is invalid.");
            }

            ValidateText(definition.Title, 160);
            ValidateText(definition.Body, 8192);
            var recipients = new HashSet<ushort>();
            foreach (var country in definition.RecipientCountryIds)
            {
                if (country == 0 || !recipients.Add(country))
                {
                    throw new InvalidDataException("News recipients must have unique country IDs.");
                }
            }
            // Ordinary news needs the whole world or at least one recipient. It has no choices and
            // no accept or reject actions.
            if (definition.Kind == AwNewsKind.Ordinary)
            {
                if ((!definition.WholeWorld && recipients.Count == 0) || definition.Choices.Count != 0 ||
                    definition.AcceptActions.Count != 0 || definition.RejectActions.Count != 0)
                    { throw new InvalidDataException("Ordinary news audience or actions are invalid."); }
            }
            else if (definition.Kind == AwNewsKind.Ultimatum)
            {
                // An ultimatum targets exactly one recipient other than the sender, has exactly
                // two choices and has no publish actions.
                if (definition.WholeWorld || recipients.Count != 1 || recipients.Contains(definition.SenderCountryId) ||
                    definition.Choices.Count != 2 || definition.PublishActions.Count != 0)
                    { throw new InvalidDataException("An ultimatum needs one foreign recipient and two choices."); }
            }
            else if (definition.WholeWorld || recipients.Count < 2 || definition.Choices.Count is < 2 or > 16 ||
                     definition.PublishActions.Count != 0 || definition.AcceptActions.Count != 0 || definition.RejectActions.Count != 0)
            {
                // Every other kind in range needs at least two recipients, two to sixteen choices
                // and no publish, accept or reject actions, and it cannot target the whole world.
                throw new InvalidDataException("A vote needs at least two countries and has no actions.");
            }
            foreach (var choice in definition.Choices)
            {
                ValidateText(choice, 160);
            }
            ValidateActions(definition.PublishActions);
            ValidateActions(definition.AcceptActions);
            ValidateActions(definition.RejectActions);
            ValidateActions(definition.ExpireActions);
            foreach (var actions in new[] { definition.PublishActions, definition.AcceptActions, definition.RejectActions, definition.ExpireActions })
            {
                foreach (var action in actions)
                    { if (!AwNewsActionRules.Validate(action, definition.ScenarioActions, out var actionError)) { throw new InvalidDataException(actionError); } }
            }
            // Expire actions belong only to ultimatums. A version 1 non-ultimatum with reject
            // actions would gain copies here and fail.
            if (definition.Kind != AwNewsKind.Ultimatum && definition.ExpireActions.Count != 0)
            {
                throw new InvalidDataException("Only ultimatums have expiration actions.");
            }
            // MediaKind None must pair with null or empty bytes, and any other kind must pair with
            // data. Both byte arrays also have size caps.
            if (definition.MediaKind > AwNewsMediaKind.Webm || (definition.MediaKind == AwNewsMediaKind.None) != (definition.MediaBytes is null || definition.MediaBytes.Length == 0) ||
                definition.MediaBytes?.Length > MaximumMediaBytes || definition.OggBytes?.Length > MaximumOggBytes)
                { throw new InvalidDataException("The news media payload is invalid."); }
            // The leading bytes must match the declared kind. Ogg audio is checked whenever it is
            // present.
            if (definition.MediaKind == AwNewsMediaKind.Image && !IsImage(definition.MediaBytes) ||
                definition.MediaKind == AwNewsMediaKind.Mp4 && !IsMp4(definition.MediaBytes) ||
                definition.MediaKind == AwNewsMediaKind.Webm && !IsWebm(definition.MediaBytes) ||
                definition.OggBytes is { Length: > 0 } && !IsOgg(definition.OggBytes)) { throw new InvalidDataException("The news media type does not match its data."); }
            // Video containers also go through AwNewsVideoValidation, and its error message is
            // passed on unchanged.
            if (definition.MediaKind is AwNewsMediaKind.Mp4 or AwNewsMediaKind.Webm &&
                !AwNewsVideoValidation.TryValidate(definition.MediaKind, definition.MediaBytes, out _, out var mediaError))
            {
                throw new InvalidDataException(mediaError);
            }
        }
        var eventIds = new HashSet<int>();
        foreach (var historicalEvent in events)
        {
            // Events need unique positive IDs, a NewsId that exists among the definitions and a
            // Condition in the allowed range.
            if (historicalEvent is null || historicalEvent.Id <= 0 || !eventIds.Add(historicalEvent.Id) ||
                !newsIds.Contains(historicalEvent.NewsId) || historicalEvent.Condition < AwHistoricalEventConditionKind.TechnologyFancyCount ||
                historicalEvent.Condition > AwHistoricalEventConditionKind.CountryAtWarWith)
                { throw new InvalidDataException("The historical event definition is invalid."); }
            // Only AbsoluteDayReached works without a country.
            if (historicalEvent.Condition != AwHistoricalEventConditionKind.AbsoluteDayReached && historicalEvent.CountryId == 0)
                { throw new InvalidDataException("The historical event needs a country ID."); }
            if (historicalEvent.Condition == AwHistoricalEventConditionKind.CountryOwnsSector && historicalEvent.SectorId <= 0)
                { throw new InvalidDataException("The historical event needs a sector ID."); }
            // Relationship and war conditions compare two countries, so both IDs are required.
            if ((historicalEvent.Condition == AwHistoricalEventConditionKind.CountryRelationshipAtLeast ||
                 historicalEvent.Condition == AwHistoricalEventConditionKind.CountryAtWarWith) && historicalEvent.OtherCountryId == 0)
                { throw new InvalidDataException("The historical event needs another country ID."); }
        }
    }
    /// <summary>
    /// Title and choices are limited to 160 characters and the body to 8192.
    /// </summary>
    private static void ValidateText(AwNewsText? text, int maximumLength)
    {
        // Newline, carriage return and tab are the only control characters allowed in Value.
        if (text is null || string.IsNullOrWhiteSpace(text.Value) || text.Value.Length > maximumLength ||
            text.Value.Any(value => value is not ('\n' or '\r' or '\t') && char.IsControl(value)))
            { throw new InvalidDataException("News text is empty or too long."); }
        if (text.UseTranslationSlot && (string.IsNullOrWhiteSpace(text.EnglishFallback) || text.EnglishFallback.Length > maximumLength))
            { throw new InvalidDataException("A translation slot needs an English fallback."); }
    }
    private static void ValidateActions(IReadOnlyList<AwNewsAction> actions)
    {
        // At most 32 actions per list, the same limit ReadActions uses.
        if (actions.Count > 32) { throw new InvalidDataException("Too many news actions."); }
        foreach (var action in actions)
        {
            // Kind must lie between AddStability and byte value 69, and Payload must be at most
            // 4096 characters.
            if (action is null || action.Kind < AwNewsActionKind.AddStability || (byte)action.Kind > MaximumActionKind || action.Payload?.Length > 4096)
                { throw new InvalidDataException("A news action is invalid."); }
            if (action.RegionIds.Count > MaximumMapRegions)
                { throw new InvalidDataException("Too many news regions."); }
            // Region IDs must be positive and unique within one action, but the same ID may appear
            // in different actions.
            var regions = new HashSet<int>();
            foreach (var regionId in action.RegionIds)
            {
                if (regionId <= 0 || !regions.Add(regionId)) { throw new InvalidDataException("News regions must have unique positive IDs."); }
            }
        }
    }
    private static void WriteText(BinaryWriter writer, AwNewsText text)
    {
        // Each text is a flag followed by two length-prefixed strings, and null strings are
        // written as empty.
        writer.Write(text.UseTranslationSlot); writer.Write(text.Value ?? string.Empty); writer.Write(text.EnglishFallback ?? string.Empty);
    }
    /// <summary>
    /// Every string is capped at 8192 characters while reading. Validate later applies the tighter
    /// title and choice limits.
    /// </summary>
    private static AwNewsText ReadText(BinaryReader reader) => new() { UseTranslationSlot = reader.ReadBoolean(), Value = ReadString(reader, 8192), EnglishFallback = ReadString(reader, 8192) };
    /// <summary>
    /// The string is fully read before its length is checked.
    /// </summary>
    private static string ReadString(BinaryReader reader, int limit) { var value = reader.ReadString(); if (value.Length > limit) { throw new InvalidDataException("A news string exceeds its limit."); } return value; }
    private static void WriteActions(BinaryWriter writer, IReadOnlyList<AwNewsAction> actions)
    {
        writer.Write(actions.Count);
        foreach (var action in actions)
        {
            writer.Write((byte)action.Kind); writer.Write(action.TargetCountryId); writer.Write(action.TargetSectorId); writer.Write(action.Value); writer.Write(action.SecondaryValue); writer.Write(action.Payload ?? string.Empty);
            // Region IDs are written sorted, so equal sets produce identical bytes.
            writer.Write(action.RegionIds.Count); foreach (var regionId in action.RegionIds.OrderBy(value => value)) { writer.Write(regionId); }
        }
    }
    private static void ReadActions(BinaryReader reader, List<AwNewsAction> actions, int version)
    {
        var count = ReadCount(reader, 32);
        for (var i = 0; i < count; i++)
        {
            actions.Add(new AwNewsAction { Kind = (AwNewsActionKind)reader.ReadByte(), TargetCountryId = reader.ReadUInt16(), TargetSectorId = reader.ReadInt32(), Value = reader.ReadInt64(), SecondaryValue = reader.ReadInt64(), Payload = ReadString(reader, 4096) });
            // Version 1 actions have no region list, so their RegionIds stay empty.
            if (version >= 2) { var regions = ReadCount(reader, MaximumMapRegions); for (var r = 0; r < regions; r++) { actions[^1].RegionIds.Add(reader.ReadInt32()); } }
        }
    }
    public const int MaximumMediaBytes = 64 * 1024 * 1024; public const int MaximumOggBytes = 32 * 1024 * 1024;
    /// <summary>
    /// An empty array is written like null and is read back as null.
    /// </summary>
    private static void WriteBytes(BinaryWriter writer, byte[]? bytes) { writer.Write(bytes?.Length ?? 0); if (bytes is not null) { writer.Write(bytes); } }
    /// <summary>
    /// Checks the remaining stream length before reading, so a bad length fails with a clear error
    /// instead of returning a short array.
    /// </summary>
    private static byte[]? ReadBytes(BinaryReader reader, int limit) { var length = ReadCount(reader, limit); if (length > reader.BaseStream.Length - reader.BaseStream.Position) { throw new InvalidDataException("The news media payload is truncated."); } return length == 0 ? null : reader.ReadBytes(length); }
    /// <summary>
    /// Rejects negative counts and counts above the caller's limit. For example, ReadCount(reader,
    /// 16) accepts 0 to 16.
    /// </summary>
    private static int ReadCount(BinaryReader reader, int limit) { var count = reader.ReadInt32(); if (count < 0 || count > limit) { throw new InvalidDataException("A news entry count is invalid."); } return count; }
    /// <summary>
    /// Accepts one of two leading byte signatures and requires at least 12 bytes in all.
    /// </summary>
    private static bool IsImage(byte[]? bytes) => bytes is not null && bytes.Length >= 12 &&
        ((bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) || (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF));
    private static bool IsOgg(byte[]? bytes) => bytes is not null && bytes.Length >= 12 && bytes[0] == 0x4F && bytes[1] == 0x67 && bytes[2] == 0x67 && bytes[3] == 0x53;
    /// <summary>
    /// The signature is checked at bytes 4 to 7, not at the start of the file.
    /// </summary>
    private static bool IsMp4(byte[]? bytes) => bytes is not null && bytes.Length >= 12 && bytes[4] == 0x66 && bytes[5] == 0x74 && bytes[6] == 0x79 && bytes[7] == 0x70;
    private static bool IsWebm(byte[]? bytes) => bytes is not null && bytes.Length >= 12 && bytes[0] == 0x1A && bytes[1] == 0x45 && bytes[2] == 0xDF && bytes[3] == 0xA3;
}
