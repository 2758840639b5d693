/*
 * Converts scenario decisions to and from three versioned binary blobs: a catalogue of variables
 * and decision definitions, a separate media blob of PNG or JPEG images, and a per-game session
 * holding execution records, elapsed-since values and request history. Each blob starts with a
 * magic Int32 and a version Int32 that Input checks. Each reader ends with End, so trailing bytes
 * are rejected. The catalogue and media writers validate first and sort by ID, so equal catalogues
 * serialize identically. ValidateCore enforces limits and links within one catalogue, and
 * ValidateScenarioReferences checks IDs against the surrounding scenario.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class AwDecisionCodec
{
    public const string CatalogueEntry = "country_decisions.bin";
    public const string MediaEntry = "country_decision_media.bin";
    public const string SessionEntry = "player_country_decisions.bin";
    /// <summary>
    /// Byte ceiling (64 MiB) for a whole catalogue or session blob. Input checks it when reading,
    /// and the writers check it after building their output.
    /// </summary>
    public const int MaximumBytes = 67108864;
    public const int MaximumMediaBytes = 67108864;
    /// <summary>
    /// Per-image bounds: 8 MiB of encoded bytes, at most 4096 on either side and 4,194,304 pixels
    /// in total. A 4096×4096 image passes the side check but fails the pixel check.
    /// </summary>
    public const int MaximumImageBytes = 8388608;
    public const int MaximumImagePixels = 4194304;
    public const int MaximumImageDimension = 4096;
    public const int MaximumDefinitions = 4096;
    public const int MaximumMedia = 4096;
    /// <summary>
    /// Each blob kind has its own header value, so a media or session blob passed where a catalogue
    /// is expected fails in Input.
    /// </summary>
    private const int CatalogueMagic = 1145263937;
    private const int MediaMagic = 1145919297;
    private const int SessionMagic = 1146312513;
    /// <summary>
    /// Versions written today. Read accepts catalogue versions 1 through 2, while media and session
    /// blobs accept only version 1.
    /// </summary>
    private const int CatalogueVersion = 2;
    private const int MediaVersion = 1;
    private const int SessionVersion = 1;

    /// <summary>
    /// Reads an Int32 count and rejects negative or over-limit values before any loop or read uses
    /// it. The text reader also uses it for length prefixes.
    /// </summary>
    private static int Count(BinaryReader reader, int maximum)
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > maximum)
            throw new InvalidDataException("Decision item count exceeds its limit.");
        return count;
    }

    /// <summary>
    /// Writes an Int32 byte length followed by the UTF-8 bytes, and null is written as empty. The
    /// limit counts bytes, not characters, so 100 three-byte characters (300 bytes) fail a 256
    /// limit.
    /// </summary>
    private static void Text(BinaryWriter writer, string text, int limit)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        if (bytes.Length > limit)
            throw new InvalidDataException("Decision text exceeds its limit.");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Mirrors the text writer. The length is bounded both by the limit and by the bytes left in
    /// the stream. The strict decoder throws on malformed UTF-8 instead of substituting replacement
    /// characters.
    /// </summary>
    private static string Text(BinaryReader reader, int limit)
    {
        int length = Count(reader, limit);
        if (length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Truncated decision text.");
        return new UTF8Encoding(false, true).GetString(reader.ReadBytes(length));
    }

    /// <summary>
    /// Requires at least 8 bytes for magic and version, then checks both. The reader leaves the
    /// stream open, so the caller gets it positioned just after the version. On a bad header the
    /// stream is disposed before the throw. The version is passed out so callers can gate fields
    /// added later.
    /// </summary>
    private static MemoryStream Input(byte[] bytes, int magic, int maximum, int minimumVersion, int maximumVersion, out int version)
    {
        version = 0;
        if (bytes == null || bytes.Length < 8 || bytes.Length > maximum)
            throw new InvalidDataException("Decision entry size is invalid.");
        var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        int header = reader.ReadInt32();
        version = reader.ReadInt32();
        if (header != magic || version < minimumVersion || version > maximumVersion)
        {
            stream.Dispose();
            throw new InvalidDataException("Unsupported decision data version.");
        }
        return stream;
    }

    /// <summary>
    /// Rejects any bytes left after the last expected field, so a blob carrying extra data does not
    /// load.
    /// </summary>
    private static void End(BinaryReader reader)
    {
        if (reader.BaseStream.Position != reader.BaseStream.Length)
            throw new InvalidDataException("Unexpected trailing decision data.");
    }

    /// <summary>
    /// Validates with media references required, then writes the revision, variables sorted by ID
    /// and definitions sorted by ID. Allowed countries are sorted too, while costs and effects keep
    /// their list order. The field order here must match Read exactly.
    /// </summary>
    public static byte[] Write(AwDecisionCatalogue catalogue)
    {
        Validate(catalogue);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(CatalogueMagic);
        writer.Write(CatalogueVersion);
        writer.Write(catalogue.Revision);
        writer.Write(catalogue.Variables.Count);
        foreach (AwFormationVariable variable in catalogue.Variables.OrderBy(item => item.Id))
        {
            writer.Write(variable.Id);
            Text(writer, variable.Name, 256);
            writer.Write((byte)variable.Scope);
            writer.Write((byte)variable.Type);
            writer.Write(variable.DefaultValue);
        }
        writer.Write(catalogue.Definitions.Count);
        foreach (AwDecisionDefinition definition in catalogue.Definitions.OrderBy(item => item.Id))
        {
            writer.Write(definition.Id);
            writer.Write(definition.Enabled);
            Text(writer, definition.Name, 256);
            Text(writer, definition.Description, 16384);
            writer.Write(definition.AllCountries);
            writer.Write(definition.AllowedCountries.Count);
            foreach (ushort country in definition.AllowedCountries.OrderBy(item => item))
                writer.Write(country);
            writer.Write(definition.SortOrder);
            writer.Write(definition.BannerMediaId);
            writer.Write(definition.IconMediaId);
            writer.Write(definition.Repeatable);
            writer.Write(definition.CooldownDays);
            AwFormationCodec.WriteRequirement(writer, definition.Requirements);
            writer.Write(definition.Costs.Count);
            foreach (AwDecisionCost cost in definition.Costs)
            {
                writer.Write((byte)cost.Kind);
                writer.Write(cost.Amount);
                // The variable ID is stored only for game-variable costs, and other kinds store 0.
                // Read still reads this Int32 for every cost.
                writer.Write(cost.Kind == AwDecisionCostKind.GameVariable ? cost.VariableId : 0);
                // Amount basis and multiplier are the version 2 fields. Read expects them only
                // when the header version is 2 or more.
                writer.Write((byte)cost.AmountBasis);
                writer.Write(cost.ScaleMultiplier);
            }
            writer.Write(definition.Effects.Count);
            foreach (AwFormationEffect effect in definition.Effects)
                WriteEffect(writer, effect);
        }
        // Size is checked once the whole body is built, and nothing is returned for an oversized
        // catalogue.
        if (stream.Length > MaximumBytes)
            throw new InvalidDataException("Decision catalogue exceeds its limit.");
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the fixed effect fields and then a full news block for every effect, whatever its
    /// kind. This lets ReadEffect parse without branching on the effect kind.
    /// </summary>
    private static void WriteEffect(BinaryWriter writer, AwFormationEffect effect)
    {
        writer.Write((byte)effect.Kind);
        writer.Write(effect.CountryId);
        writer.Write(effect.ReferenceId);
        writer.Write(effect.Value);
        writer.Write(effect.DurationDays);
        // A missing news object is written as a default one, so after a round trip every effect
        // has a non-null News.
        AwFormationNewsEffect news = effect.News ?? new AwFormationNewsEffect();
        writer.Write((byte)news.Kind);
        writer.Write(news.TargetCountryId);
        writer.Write(news.TargetSectorId);
        writer.Write(news.Value);
        writer.Write(news.SecondaryValue);
        Text(writer, news.Payload, 16384);
        writer.Write(news.RegionIds.Count);
        foreach (int region in news.RegionIds.OrderBy(item => item))
            writer.Write(region);
        writer.Write((byte)news.AmountBasis);
        writer.Write(news.ScaleMultiplier);
    }

    /// <summary>
    /// Reads fields in WriteEffect's order. Enum bytes are cast without range checks. Read's final
    /// ValidateCore call checks the effect kind, and the news kind for news effects.
    /// </summary>
    private static AwFormationEffect ReadEffect(BinaryReader reader, int version)
    {
        var effect = new AwFormationEffect
        {
            Kind = (AwFormationEffectKind)reader.ReadByte(),
            CountryId = reader.ReadUInt16(),
            ReferenceId = reader.ReadUInt64(),
            Value = reader.ReadInt64(),
            DurationDays = reader.ReadInt32()
        };
        effect.News = new AwFormationNewsEffect
        {
            Kind = (AwNewsActionKind)reader.ReadByte(),
            TargetCountryId = reader.ReadUInt16(),
            TargetSectorId = reader.ReadInt32(),
            Value = reader.ReadInt64(),
            SecondaryValue = reader.ReadInt64(),
            Payload = Text(reader, 16384)
        };
        // The region count is bounded by the formation codec's limit, the same limit ValidateCore
        // applies to news regions.
        int regions = Count(reader, AwFormationCodec.MaximumRegions);
        for (int i = 0; i < regions; i++)
            effect.News.RegionIds.Add(reader.ReadInt32());
        // Version 1 blobs lack basis and multiplier, so these keep the news object's default
        // values.
        if (version >= 2)
        {
            effect.News.AmountBasis = (AwScenarioAmountBasis)reader.ReadByte();
            effect.News.ScaleMultiplier = reader.ReadDecimal();
        }
        return effect;
    }

    /// <summary>
    /// Either blob may be null or empty, and that part of the result then stays empty. The final
    /// ValidateCore call enforces media references only when a media blob was passed, even an empty
    /// one, so a catalogue can be loaded without its images.
    /// </summary>
    public static AwDecisionCatalogue Read(byte[]? catalogue, byte[]? media = null)
    {
        var result = new AwDecisionCatalogue();
        if (catalogue != null && catalogue.Length != 0)
        {
            using MemoryStream stream = Input(catalogue, CatalogueMagic, MaximumBytes, 1, CatalogueVersion, out int version);
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            result.Revision = reader.ReadInt32();
            // The variable limit of 4096 matches the variable ceiling in ValidateCore.
            int count = Count(reader, 4096);
            for (int i = 0; i < count; i++)
            {
                result.Variables.Add(new AwFormationVariable
                {
                    Id = reader.ReadInt32(),
                    Name = Text(reader, 256),
                    Scope = (AwFormationVariableScope)reader.ReadByte(),
                    Type = (AwFormationVariableType)reader.ReadByte(),
                    DefaultValue = reader.ReadInt64()
                });
            }
            count = Count(reader, MaximumDefinitions);
            for (int i = 0; i < count; i++)
            {
                var definition = new AwDecisionDefinition
                {
                    Id = reader.ReadInt32(),
                    Enabled = reader.ReadBoolean(),
                    Name = Text(reader, 256),
                    Description = Text(reader, 16384),
                    AllCountries = reader.ReadBoolean()
                };
                // Allows up to 65535 countries, enough for every nonzero ushort ID. ValidateCore
                // later rejects zero and duplicates.
                int items = Count(reader, 65535);
                for (int j = 0; j < items; j++)
                    definition.AllowedCountries.Add(reader.ReadUInt16());
                definition.SortOrder = reader.ReadInt32();
                definition.BannerMediaId = reader.ReadInt32();
                definition.IconMediaId = reader.ReadInt32();
                definition.Repeatable = reader.ReadBoolean();
                definition.CooldownDays = reader.ReadInt32();
                // A fresh node counter for each definition, passed by reference so the requirement
                // reader can update it while reading the tree.
                int nodes = 0;
                definition.Requirements = AwFormationCodec.ReadRequirement(reader, 0, ref nodes);
                // At most 32 costs here and 32 effects below, the same caps ValidateCore enforces.
                items = Count(reader, 32);
                for (int j = 0; j < items; j++)
                {
                    var cost = new AwDecisionCost
                    {
                        Kind = (AwDecisionCostKind)reader.ReadByte(),
                        Amount = reader.ReadDecimal(),
                        VariableId = reader.ReadInt32()
                    };
                    // Same version gate as in ReadEffect: version 1 costs keep the cost object's
                    // default basis and multiplier.
                    if (version >= 2)
                    {
                        cost.AmountBasis = (AwScenarioAmountBasis)reader.ReadByte();
                        cost.ScaleMultiplier = reader.ReadDecimal();
                    }
                    definition.Costs.Add(cost);
                }
                items = Count(reader, 32);
                for (int j = 0; j < items; j++)
                    definition.Effects.Add(ReadEffect(reader, version));
                result.Definitions.Add(definition);
            }
            End(reader);
        }
        if (media != null && media.Length != 0)
        {
            using MemoryStream stream = Input(media, MediaMagic, MaximumMediaBytes, 1, MediaVersion, out _);
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            int count = Count(reader, MaximumMedia);
            for (int i = 0; i < count; i++)
            {
                var item = new AwDecisionMedia { Id = reader.ReadInt32(), Name = Text(reader, 256) };
                // Each image length is bounded, then checked against the remaining bytes before
                // reading. Without this check ReadBytes would return a short array instead of
                // failing.
                int length = Count(reader, MaximumImageBytes);
                if (length > stream.Length - stream.Position)
                    throw new InvalidDataException("Truncated decision image.");
                item.Bytes = reader.ReadBytes(length);
                result.Media.Add(item);
            }
            End(reader);
        }
        // Checks run on the combined result. Through ValidateMedia, this also rejects any stored
        // image whose header is not a bounded PNG or JPEG.
        ValidateCore(result, null, null, media != null);
        return result;
    }

    /// <summary>
    /// Writes media sorted by ID in the layout Read expects: ID, name, Int32 byte length, raw
    /// bytes. Validate covers the whole catalogue, so a definition error also blocks writing media.
    /// </summary>
    public static byte[] WriteMedia(AwDecisionCatalogue catalogue)
    {
        Validate(catalogue);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(MediaMagic);
        writer.Write(MediaVersion);
        writer.Write(catalogue.Media.Count);
        foreach (AwDecisionMedia item in catalogue.Media.OrderBy(item => item.Id))
        {
            writer.Write(item.Id);
            Text(writer, item.Name, 256);
            writer.Write(item.Bytes.Length);
            writer.Write(item.Bytes);
        }
        if (stream.Length > MaximumMediaBytes)
            throw new InvalidDataException("Decision media exceeds its limit.");
        return stream.ToArray();
    }

    /// <summary>
    /// Public entry point that always requires media references to resolve. When the country and
    /// region sets are given, IDs must belong to them. When a set is null, that membership check is
    /// skipped.
    /// </summary>
    public static void Validate(AwDecisionCatalogue catalogue, ISet<ushort>? countries = null, ISet<int>? regions = null)
    {
        ValidateCore(catalogue, countries, regions, true);
    }

    private static void ValidateCore(AwDecisionCatalogue catalogue, ISet<ushort>? countries, ISet<int>? regions, bool requireMedia)
    {
        // Null collections, a non-positive revision or too many items reject the whole catalogue
        // before any item is examined.
        if (catalogue == null || catalogue.Revision <= 0 || catalogue.Definitions == null || catalogue.Variables == null
            || catalogue.Media == null || catalogue.Definitions.Count > MaximumDefinitions
            || catalogue.Variables.Count > 4096 || catalogue.Media.Count > MaximumMedia)
            throw new InvalidDataException("Decision catalogue is invalid.");
        var decisionIds = new HashSet<int>();
        var variableIds = new HashSet<int>();
        var mediaIds = new HashSet<int>();
        foreach (AwFormationVariable variable in catalogue.Variables)
        {
            // Variable IDs must be positive and unique, both enums defined, and a boolean default
            // must be 0 or 1.
            if (variable == null || variable.Id <= 0 || !variableIds.Add(variable.Id)
                || !Enum.IsDefined(variable.Scope) || !Enum.IsDefined(variable.Type)
                || variable.Type == AwFormationVariableType.Boolean && variable.DefaultValue != 0L && variable.DefaultValue != 1L)
                throw new InvalidDataException("Decision scenario variable is invalid.");
        }
        // Running size of the media blob. Each item adds its image bytes, its name bytes and 12
        // for its ID, name length and image length. The 12 taken off the limit covers the blob's
        // magic, version and count. Example: a 1,000-byte image with a 5-byte name adds 1,017,
        // giving a 1,029-byte blob.
        long mediaBytes = 0L;
        foreach (AwDecisionMedia item in catalogue.Media)
        {
            ValidateMedia(item);
            if (!mediaIds.Add(item.Id))
                throw new InvalidDataException("Decision media IDs must be unique.");
            mediaBytes += item.Bytes.Length + Encoding.UTF8.GetByteCount(item.Name ?? string.Empty) + 12;
            if (mediaBytes > MaximumMediaBytes - 12)
                throw new InvalidDataException("Decision media exceeds its limit.");
        }
        // Decision IDs are collected in a separate first pass, so a prerequisite may refer to a
        // decision that appears later in the list.
        foreach (AwDecisionDefinition definition in catalogue.Definitions)
        {
            if (definition == null || definition.Id <= 0 || !decisionIds.Add(definition.Id))
                throw new InvalidDataException("Decision IDs must be positive and unique.");
        }
        foreach (AwDecisionDefinition definition in catalogue.Definitions)
        {
            // A definition without AllCountries needs at least one allowed country. Cooldown runs
            // from 0 to 365000 days, and text limits are counted in UTF-8 bytes.
            if (Encoding.UTF8.GetByteCount(definition.Name ?? string.Empty) > 256
                || Encoding.UTF8.GetByteCount(definition.Description ?? string.Empty) > 16384
                || definition.AllowedCountries == null
                || !definition.AllCountries && definition.AllowedCountries.Count == 0
                || definition.CooldownDays < 0 || definition.CooldownDays > 365000
                || definition.Costs == null || definition.Costs.Count > 32
                || definition.Effects == null || definition.Effects.Count > 32)
                throw new InvalidDataException("Decision " + definition.Id + " has invalid text, availability or limits.");
            var allowed = new HashSet<ushort>();
            foreach (ushort country in definition.AllowedCountries)
            {
                // Country 0 is rejected, repeats are rejected, and a supplied country set
                // restricts IDs further.
                if (country == 0 || countries != null && !countries.Contains(country) || !allowed.Add(country))
                    throw new InvalidDataException("Decision country IDs must be distinct and valid.");
            }
            // Negative media IDs always fail. Zero IDs are not looked up, and positive IDs must
            // exist in the media list only when media is required.
            if (definition.BannerMediaId < 0 || definition.IconMediaId < 0
                || requireMedia && (definition.BannerMediaId != 0 && !mediaIds.Contains(definition.BannerMediaId)
                    || definition.IconMediaId != 0 && !mediaIds.Contains(definition.IconMediaId)))
                throw new InvalidDataException("Decision refers to missing media.");
            // Generic requirement checks come from the formation codec with a fresh node counter,
            // and the decision-specific check follows.
            int nodes = 0;
            AwFormationCodec.ValidateRequirement(definition.Requirements, new HashSet<int>(), 0, ref nodes, countries, regions, null, null);
            // Decision-prerequisite requirements must name a positive ID present in this
            // catalogue. Values above int.MaxValue fail before the cast, so they cannot wrap onto
            // a real ID.
            foreach (AwFormationRequirement requirement in AwFormationRules.Walk(definition.Requirements))
            {
                if (IsDecisionReference(requirement.Kind)
                    && (requirement.ReferenceId == 0UL || requirement.ReferenceId > int.MaxValue
                        || !decisionIds.Contains((int)requirement.ReferenceId)))
                    throw new InvalidDataException("Decision prerequisite ID is missing.");
            }
            foreach (AwDecisionCost cost in definition.Costs)
            {
                // Each cost needs defined enums, an amount above zero and at most long.MaxValue,
                // and a multiplier above 0 and at most 1000000. Only political will may be
                // fractional, so a treasury cost of 2.5 fails because it truncates to 2.
                if (cost == null || !Enum.IsDefined(cost.Kind) || cost.Amount <= decimal.Zero || cost.Amount > long.MaxValue
                    || !Enum.IsDefined(cost.AmountBasis) || cost.ScaleMultiplier <= decimal.Zero || cost.ScaleMultiplier > 1000000m
                    || cost.Kind != AwDecisionCostKind.PoliticalWill && decimal.Truncate(cost.Amount) != cost.Amount
                    || cost.Kind == AwDecisionCostKind.GameVariable && cost.VariableId <= 0)
                    throw new InvalidDataException("Decision cost is invalid.");
                // A non-fixed amount basis is allowed only on treasury costs.
                if (cost.AmountBasis != AwScenarioAmountBasis.Fixed && cost.Kind != AwDecisionCostKind.Treasury)
                    throw new InvalidDataException("Only treasury costs can use a country amount basis.");
                // Political will keeps at most three decimals. For example, 1.25 passes, while
                // 1.2345 normalizes to 1.235 and fails.
                if (cost.Kind == AwDecisionCostKind.PoliticalWill
                    && (cost.Amount != NormalizePoliticalWill(cost.Amount) || cost.Amount > 100000m))
                    throw new InvalidDataException("Political will costs support at most three decimal places and a maximum of 100000.");
                // Resource caps: stability at most 100, factories within Int32 range.
                if (cost.Kind == AwDecisionCostKind.Stability && cost.Amount > 100m
                    || cost.Kind == AwDecisionCostKind.Factories && cost.Amount > int.MaxValue)
                    throw new InvalidDataException("Decision cost exceeds the resource limit.");
                // Only variables in this catalogue are examined here, and a variable ID not found
                // here passes. ValidateScenarioReferences checks existence against the merged
                // variable set.
                if (cost.Kind == AwDecisionCostKind.GameVariable
                    && catalogue.Variables.Any(item => item.Id == cost.VariableId && item.Type != AwFormationVariableType.Integer))
                    throw new InvalidDataException("A decision resource must use an integer scenario variable.");
            }
            foreach (AwFormationEffect effect in definition.Effects)
            {
                // An effect country of 0 is accepted. A nonzero ID must be in the supplied country
                // set.
                if (effect == null || !Enum.IsDefined(effect.Kind)
                    || effect.CountryId != 0 && countries != null && !countries.Contains(effect.CountryId))
                    throw new InvalidDataException("Decision effect is invalid.");
                if (effect.Kind == AwFormationEffectKind.SetVariable || effect.Kind == AwFormationEffectKind.AddVariable)
                {
                    // Variable effects need an ID that fits a positive Int32. Whether the variable
                    // exists is checked in ValidateScenarioReferences.
                    if (effect.ReferenceId == 0UL || effect.ReferenceId > int.MaxValue)
                        throw new InvalidDataException("Decision effect variable ID is missing.");
                }
                if (effect.Kind == AwFormationEffectKind.News)
                {
                    AwFormationNewsEffect news = effect.News;
                    // IsSupportedAction filters out the news kinds that cannot be decision
                    // results.
                    if (news == null || !IsSupportedAction(news.Kind) || news.RegionIds == null)
                        throw new InvalidDataException("This news action cannot be used as a decision result.");
                    // As with costs, only AddTreasury may use a non-fixed basis, and the
                    // multiplier must be above 0 and at most 1000000.
                    if (!Enum.IsDefined(news.AmountBasis) || news.ScaleMultiplier <= decimal.Zero || news.ScaleMultiplier > 1000000m
                        || news.AmountBasis != AwScenarioAmountBasis.Fixed && news.Kind != AwNewsActionKind.AddTreasury)
                        throw new InvalidDataException("Decision result amount scaling is invalid.");
                    if (news.TargetCountryId != 0 && countries != null && !countries.Contains(news.TargetCountryId))
                        throw new InvalidDataException("Decision effect target is missing.");
                    // Regions must be positive, distinct, within the region limit and, when a set
                    // is supplied, members of it.
                    if (news.RegionIds.Count > AwFormationCodec.MaximumRegions
                        || news.RegionIds.Any(id => id <= 0 || regions != null && !regions.Contains(id))
                        || news.RegionIds.Distinct().Count() != news.RegionIds.Count)
                        throw new InvalidDataException("Decision effect land IDs are invalid.");
                    // For every kind except these two, TargetSectorId is checked as a region ID.
                    // For these two only its sign is checked.
                    bool sectorIsRegion = news.Kind != AwNewsActionKind.ChangeNavalBaseSector && news.Kind != AwNewsActionKind.StartBattle;
                    if (news.TargetSectorId < 0
                        || sectorIsRegion && news.TargetSectorId > 0 && regions != null && !regions.Contains(news.TargetSectorId))
                        throw new InvalidDataException("Decision effect sector ID is invalid.");
                }
            }
        }
    }

    /// <summary>
    /// Rounds to three decimals with midpoints away from zero, so 0.0005 becomes 0.001.
    /// ValidateCore requires political will costs to equal their normalized value.
    /// </summary>
    public static decimal NormalizePoliticalWill(decimal value)
    {
        return decimal.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Lists the requirement kinds whose ReferenceId names a decision. ValidateCore resolves these
    /// against this catalogue's IDs.
    /// </summary>
    public static bool IsDecisionReference(AwFormationRequirementKind kind)
    {
        return kind == AwFormationRequirementKind.HasExecutedDecision
            || kind == AwFormationRequirementKind.DecisionExecutionCount
            || kind == AwFormationRequirementKind.DaysSinceDecision;
    }

    /// <summary>
    /// Rejects undefined kinds, water-ownership kinds and the raw values 9 to 16, 55 and 56. Every
    /// other defined kind is allowed.
    /// </summary>
    public static bool IsSupportedAction(AwNewsActionKind kind)
    {
        if (!Enum.IsDefined(kind) || AwNewsActionRules.IsWaterOwnership(kind))
            return false;
        byte value = (byte)kind;
        if (value is >= 9 and <= 16 || value is 55 or 56)
            return false;
        return true;
    }

    /// <summary>
    /// Runs Validate first, then checks IDs against the wider scenario: ideologies, state traits,
    /// news, historical events and, when a formation catalogue is supplied, formations and their
    /// variables. A null ID list is treated as empty, so any reference of that kind fails.
    /// Formation prerequisites are checked only when formations is not null.
    /// </summary>
    public static void ValidateScenarioReferences(AwDecisionCatalogue catalogue, IEnumerable<ulong> ideologyIds,
        IEnumerable<ulong> stateTraitIds, IReadOnlyList<AwNewsDefinition> news,
        IReadOnlyList<AwHistoricalEventDefinition> events, AwFormationCatalogue? formations = null)
    {
        Validate(catalogue);
        var ideologies = new HashSet<ulong>(ideologyIds ?? Array.Empty<ulong>());
        var stateTraits = new HashSet<ulong>(stateTraitIds ?? Array.Empty<ulong>());
        // News definitions are keyed by ID so that both existence checks and choice-count checks
        // can look them up.
        Dictionary<int, AwNewsDefinition> newsById = (news ?? Array.Empty<AwNewsDefinition>()).ToDictionary(item => item.Id);
        var eventIds = new HashSet<int>((events ?? Array.Empty<AwHistoricalEventDefinition>()).Select(item => item.Id));
        HashSet<int>? formationIds = formations == null ? null : new HashSet<int>(formations.Definitions.Select(item => item.Id));
        Dictionary<int, AwFormationVariable> variables = catalogue.Variables.ToDictionary(item => item.Id);
        // Formation variables join the decision variables. A shared ID must agree on scope, type
        // and default, or the scenario is rejected.
        if (formations != null)
        {
            foreach (AwFormationVariable variable in formations.Variables)
            {
                if (variables.TryGetValue(variable.Id, out AwFormationVariable? existing)
                    && (existing.Scope != variable.Scope || existing.Type != variable.Type || existing.DefaultValue != variable.DefaultValue))
                    throw new InvalidDataException("Scenario variable ID " + variable.Id + " conflicts with the formation catalogue.");
                variables[variable.Id] = variable;
            }
        }
        foreach (AwDecisionDefinition definition in catalogue.Definitions)
        {
            foreach (AwFormationRequirement requirement in AwFormationRules.Walk(definition.Requirements))
            {
                // A nonzero comparison variable, and the referenced variable of Variable and
                // DaysSinceVariable requirements, must exist in the merged set. IDs above
                // int.MaxValue fail before the cast.
                if (requirement.CompareVariableId != 0 && !variables.ContainsKey(requirement.CompareVariableId)
                    || (requirement.Kind == AwFormationRequirementKind.Variable || requirement.Kind == AwFormationRequirementKind.DaysSinceVariable)
                        && (requirement.ReferenceId > int.MaxValue || !variables.ContainsKey((int)requirement.ReferenceId)))
                    throw new InvalidDataException("Decision requirement scenario variable is missing.");
                if (requirement.Kind == AwFormationRequirementKind.Ideology && !ideologies.Contains(requirement.ReferenceId)
                    || (requirement.Kind == AwFormationRequirementKind.StateTrait || requirement.Kind == AwFormationRequirementKind.StateTraitDaysRemaining)
                        && !stateTraits.Contains(requirement.ReferenceId)
                    || requirement.Kind == AwFormationRequirementKind.HistoricalEventTriggered
                        && (requirement.ReferenceId > int.MaxValue || !eventIds.Contains((int)requirement.ReferenceId)))
                    throw new InvalidDataException("Decision requirement scenario reference is missing.");
                if (requirement.Kind is AwFormationRequirementKind.HasNewsEvent or AwFormationRequirementKind.NewsChoice
                    or AwFormationRequirementKind.NewsEventCount)
                {
                    // A NewsChoice requirement also needs ChoiceIndex below the referenced news
                    // definition's choice count.
                    if (requirement.ReferenceId > int.MaxValue
                        || !newsById.TryGetValue((int)requirement.ReferenceId, out AwNewsDefinition? newsDefinition)
                        || requirement.Kind == AwFormationRequirementKind.NewsChoice && requirement.ChoiceIndex >= newsDefinition.Choices.Count)
                        throw new InvalidDataException("Decision requirement news reference is missing.");
                }
                if ((requirement.Kind == AwFormationRequirementKind.HasFormed || requirement.Kind == AwFormationRequirementKind.ActiveFormation
                        || requirement.Kind == AwFormationRequirementKind.DaysSinceFormation)
                    && formationIds != null
                    && (requirement.ReferenceId > int.MaxValue || !formationIds.Contains((int)requirement.ReferenceId)))
                    throw new InvalidDataException("Decision formation prerequisite is missing.");
            }
            foreach (AwFormationEffect effect in definition.Effects)
            {
                if ((effect.Kind == AwFormationEffectKind.SetVariable || effect.Kind == AwFormationEffectKind.AddVariable)
                    && (effect.ReferenceId > int.MaxValue || !variables.ContainsKey((int)effect.ReferenceId)))
                    throw new InvalidDataException("Decision result scenario variable is missing.");
                // State trait effects also bound DurationDays to the range -1 through 365000.
                if (effect.Kind == AwFormationEffectKind.Ideology && !ideologies.Contains(effect.ReferenceId)
                    || (effect.Kind == AwFormationEffectKind.AddStateTrait || effect.Kind == AwFormationEffectKind.RemoveStateTrait)
                        && (!stateTraits.Contains(effect.ReferenceId) || effect.DurationDays < -1 || effect.DurationDays > 365000))
                    throw new InvalidDataException("Decision result ideology or state trait is missing.");
                // The lookup cannot miss here, because the check above already threw for a missing
                // or out-of-range variable ID.
                if (effect.Kind == AwFormationEffectKind.SetVariable
                    && variables[(int)effect.ReferenceId].Type == AwFormationVariableType.Boolean
                    && effect.Value != 0L && effect.Value != 1L)
                    throw new InvalidDataException("Boolean scenario variables require zero or one.");
                if (effect.Kind == AwFormationEffectKind.News)
                {
                    AwFormationNewsEffect newsEffect = effect.News;
                    // The news effect is copied into an AwNewsAction so the shared news rules can
                    // check it. A zero target is passed as country 1, so those rules judge the
                    // other fields against a nonzero target.
                    var action = new AwNewsAction
                    {
                        Kind = newsEffect.Kind,
                        TargetCountryId = newsEffect.TargetCountryId == 0 ? (ushort)1 : newsEffect.TargetCountryId,
                        TargetSectorId = newsEffect.TargetSectorId,
                        Value = newsEffect.Value,
                        SecondaryValue = newsEffect.SecondaryValue,
                        Payload = newsEffect.Payload
                    };
                    action.RegionIds.AddRange(newsEffect.RegionIds);
                    if (!AwNewsActionRules.Validate(action, true, out string error))
                        throw new InvalidDataException(error);
                    // TriggerNews uses Value as a news ID, and the scenario-variable actions use
                    // it as a variable ID. Each must exist.
                    if (newsEffect.Kind == AwNewsActionKind.TriggerNews && !newsById.ContainsKey((int)newsEffect.Value))
                        throw new InvalidDataException("Decision result news definition is missing.");
                    if ((newsEffect.Kind == AwNewsActionKind.SetScenarioVariable || newsEffect.Kind == AwNewsActionKind.AddScenarioVariable)
                        && !variables.ContainsKey((int)newsEffect.Value))
                        throw new InvalidDataException("Decision result scenario variable is missing.");
                }
            }
            // Game-variable costs must name an existing integer variable in the merged set, which
            // also covers variables defined only by formations.
            foreach (AwDecisionCost cost in definition.Costs)
            {
                if (cost.Kind == AwDecisionCostKind.GameVariable
                    && (!variables.TryGetValue(cost.VariableId, out AwFormationVariable? variable) || variable.Type != AwFormationVariableType.Integer))
                    throw new InvalidDataException("Decision cost requires an existing integer scenario resource.");
            }
        }
    }

    /// <summary>
    /// Requires a positive ID, between 1 and MaximumImageBytes bytes, a name of at most 256 UTF-8
    /// bytes, and a header TryGetImageSize can read. The pixel product is computed as a long, so
    /// 4096×4096 (16,777,216) is compared without overflow and rejected, while 2048×2048
    /// (4,194,304) passes.
    /// </summary>
    public static void ValidateMedia(AwDecisionMedia media)
    {
        if (media == null || media.Id <= 0 || media.Bytes == null || media.Bytes.Length == 0
            || media.Bytes.Length > MaximumImageBytes
            || Encoding.UTF8.GetByteCount(media.Name ?? string.Empty) > 256
            || !TryGetImageSize(media.Bytes, out int width, out int height)
            || width > MaximumImageDimension || height > MaximumImageDimension
            || (long)width * height > MaximumImagePixels)
            throw new InvalidDataException("Decision media must be a bounded PNG or JPEG image.");
    }

    /// <summary>
    /// Reads only the header dimensions, never the full image. PNG is tried first: when the fixed
    /// header bytes match, width and height are big-endian Int32s at offsets 16 and 20, which is
    /// why inputs under 24 bytes fail.
    /// </summary>
    public static bool TryGetImageSize(byte[] bytes, out int width, out int height)
    {
        width = height = 0;
        if (bytes == null || bytes.Length < 24)
            return false;
        if (bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71
            && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10
            && bytes[12] == 73 && bytes[13] == 72 && bytes[14] == 68 && bytes[15] == 82)
        {
            width = ReadBig32(bytes, 16);
            height = ReadBig32(bytes, 20);
            // Header bytes of 128 or more give ReadBig32 a negative value, so requiring positive
            // values rejects those sizes.
            return width > 0 && height > 0;
        }
        // Any other input must start like a JPEG. The loop then walks its marker segments from
        // offset 2.
        if (bytes[0] != 0xFF || bytes[1] != 0xD8)
            return false;
        int offset = 2;
        while (offset + 3 < bytes.Length)
        {
            // Every segment must begin with 0xFF, and any extra 0xFF fill bytes after it are
            // skipped.
            if (bytes[offset++] != 0xFF)
                return false;
            while (offset < bytes.Length && bytes[offset] == 0xFF)
                offset++;
            if (offset >= bytes.Length)
                return false;
            int marker = bytes[offset++];
            // Reaching end-of-image or start-of-scan before a frame header means no dimensions can
            // be found.
            if (marker == 0xD9 || marker == 0xDA)
                return false;
            // TEM and restart markers stand alone with no length field, so the loop moves straight
            // to the next marker.
            if (marker == 0x01 || marker >= 0xD0 && marker <= 0xD7)
                continue;
            if (offset + 1 >= bytes.Length)
                return false;
            // The big-endian segment length includes its own two bytes and must fit within the
            // remaining data.
            int length = bytes[offset] << 8 | bytes[offset + 1];
            if (length < 2 || length > bytes.Length - offset)
                return false;
            // Start-of-frame markers are C0 to CF, except C4, C8 and CC, which are not frame
            // headers. After the length come one precision byte, then height and width as 16-bit
            // big-endian values.
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                if (length < 7)
                    return false;
                height = bytes[offset + 3] << 8 | bytes[offset + 4];
                width = bytes[offset + 5] << 8 | bytes[offset + 6];
                return width > 0 && height > 0;
            }
            // Skips to the next marker. Because length is at least 2, the offset always advances
            // and the loop ends.
            offset += length;
        }
        return false;
    }

    /// <summary>
    /// Assembles a big-endian Int32. A first byte of 128 or more gives a negative result.
    /// </summary>
    private static int ReadBig32(byte[] bytes, int offset)
    {
        return bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
    }

    /// <summary>
    /// Writes the session header, then executions, since entries and request records in the
    /// collections' enumeration order. Nothing is validated here. ReadSession enforces the entry
    /// counts and the request fields.
    /// </summary>
    public static byte[] WriteSession(AwDecisionSession session)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(SessionMagic);
        writer.Write(SessionVersion);
        writer.Write(session.CatalogueRevision);
        writer.Write(session.StartedMinute);
        writer.Write(session.InvocationEpoch);
        writer.Write(session.Executions.Count);
        foreach (KeyValuePair<ulong, AwDecisionExecution> execution in session.Executions)
        {
            writer.Write(execution.Key);
            writer.Write(execution.Value.Count);
            writer.Write(execution.Value.Minute);
        }
        writer.Write(session.Since.Count);
        // Each since entry is keyed by country, formation and requirement IDs and carries a long
        // value.
        foreach (KeyValuePair<AwFormationProgressKey, long> entry in session.Since)
        {
            writer.Write(entry.Key.CountryId);
            writer.Write(entry.Key.FormationId);
            writer.Write(entry.Key.RequirementId);
            writer.Write(entry.Value);
        }
        writer.Write(session.Requests.Count);
        foreach (KeyValuePair<ulong, AwDecisionRequestRecord> request in session.Requests)
        {
            writer.Write(request.Key);
            writer.Write(request.Value.RequestId);
            writer.Write(request.Value.CountryId);
            writer.Write(request.Value.DecisionId);
            writer.Write(request.Value.Applied);
        }
        // Only the total size is bounded on write.
        if (stream.Length > MaximumBytes)
            throw new InvalidDataException("Decision session exceeds its limit.");
        return stream.ToArray();
    }

    /// <summary>
    /// Null or empty input yields a fresh session instead of an error.
    /// </summary>
    public static AwDecisionSession ReadSession(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return new AwDecisionSession();
        using MemoryStream stream = Input(bytes, SessionMagic, MaximumBytes, 1, SessionVersion, out _);
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        var session = new AwDecisionSession
        {
            CatalogueRevision = reader.ReadInt32(),
            StartedMinute = reader.ReadInt64(),
            InvocationEpoch = reader.ReadUInt64()
        };
        // The execution and since tables may hold up to 1,000,000 entries each, and the request
        // history up to 65536.
        int count = Count(reader, 1000000);
        for (int i = 0; i < count; i++)
            session.Executions.Add(reader.ReadUInt64(), new AwDecisionExecution { Count = reader.ReadInt32(), Minute = reader.ReadInt64() });
        count = Count(reader, 1000000);
        // Constructor arguments are also read left to right: country, formation, then requirement,
        // followed by the value.
        for (int i = 0; i < count; i++)
            session.Since.Add(new AwFormationProgressKey(reader.ReadUInt16(), reader.ReadInt32(), reader.ReadInt32()), reader.ReadInt64());
        count = Count(reader, 65536);
        for (int i = 0; i < count; i++)
        {
            ulong key = reader.ReadUInt64();
            var record = new AwDecisionRequestRecord
            {
                RequestId = reader.ReadUInt32(),
                CountryId = reader.ReadUInt16(),
                DecisionId = reader.ReadInt32(),
                Applied = reader.ReadBoolean()
            };
            // A request record with a zero key, request or country, or a non-positive decision ID,
            // rejects the whole session.
            if (key == 0UL || record.RequestId == 0U || record.CountryId == 0 || record.DecisionId <= 0)
                throw new InvalidDataException("Invalid decision request history.");
            session.Requests.Add(key, record);
        }
        End(reader);
        return session;
    }
}
