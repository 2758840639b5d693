/*
 * Converts political world state to a versioned binary format and back, with Validate as the rule
 * set both directions share. Write first validates the state. It then emits a header, the version
 * and each section in a fixed order, sorting most collections by key so equal content yields equal
 * bytes. Read takes the same sequence, skips the sections an older version lacks, rejects trailing
 * bytes and validates what it built. Counteroffer fields are stored in their own section after the
 * territory requests they refer to. The optional war diplomacy data is a length-prefixed blob
 * encoded by AwWarDiplomacyCodec.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class AwPoliticalWorldCodec
{
    /// <summary>
    /// Read checks this against the first Int32 of the stream and rejects any other value as an
    /// unsupported format.
    /// </summary>
    private const int Magic = 0x4C4F5041;
    /// <summary>
    /// Always written by Write. Read accepts versions 1 through this value and gates each later
    /// section on it, so adding a section needs a higher number here and a matching version check
    /// in Read.
    /// </summary>
    private const int Version = 11;
    public const int MaximumMoneyOffers = 4096;
    public const int MaximumCountryAlertIncidents = 4096;
    /// <summary>
    /// 72 × 1024 × 1024 = 75,497,472 bytes. Write enforces it on its finished output, and Read
    /// enforces it on its input before parsing anything.
    /// </summary>
    public const int MaximumBytes = 72 * 1024 * 1024;
    public const int MaximumZones = 4096;
    /// <summary>
    /// Bounds each region list read by ReadCount. In Validate it also bounds the running totals
    /// across all zones, all territory requests and all request memories.
    /// </summary>
    public const int MaximumRegions = 450000;

    /// <summary>
    /// Throws InvalidDataException if the state breaks a Validate rule or the output grows past
    /// MaximumBytes. With includeWar false only a false flag is written, and Read turns that into a
    /// null WarDiplomacy.
    /// </summary>
    public static byte[] Write(AwPoliticalWorldState state, bool includeWar = true)
    {
        // No country or region sets are passed, so the country checks here only reject id 0 and
        // the region checks only reject non-positive ids.
        Validate(state);
        using MemoryStream mem = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(mem);
        writer.Write(Magic);
        writer.Write(Version);
        writer.Write(state.Zones.Count);
        // Zones are ordered by id and their regions by value, so the bytes do not depend on list
        // order. Validate has already made zone ids unique.
        foreach (AwDemilitarizedZone zone in state.Zones.OrderBy(static value => value.ZoneId))
        {
            writer.Write(zone.ZoneId);
            writer.Write(zone.OwnerCountryId);
            writer.Write(zone.RegionIds.Count);
            foreach (int regionId in zone.RegionIds.OrderBy(static value => value))
                writer.Write(regionId);
        }

        // Each colony record holds two ushorts. Sorting by colony id gives a total order because
        // Validate allows one relation per colony.
        writer.Write(state.Colonies.Count);
        foreach (AwColonyRelation relation in state.Colonies.OrderBy(static value => value.ColonyCountryId))
        {
            writer.Write(relation.ColonyCountryId);
            writer.Write(relation.MetropoleCountryId);
        }
        writer.Write(state.Embargoes.Count);
        // ThenBy orders the embargoes of one source. Validate keeps source–target pairs unique, so
        // the order is total.
        foreach (AwTradeEmbargo embargo in state.Embargoes.OrderBy(static value => value.SourceCountryId).ThenBy(static value => value.TargetCountryId))
        {
            writer.Write(embargo.SourceCountryId);
            writer.Write(embargo.TargetCountryId);
        }
        writer.Write(state.LastMoneyTransferIds.Count);
        // Each entry is a ushort key followed by an Int64 value. Read consumes them in that order
        // in its TryAdd call.
        foreach (var entry in state.LastMoneyTransferIds.OrderBy(static value => value.Key))
        {
            writer.Write(entry.Key);
            writer.Write(entry.Value);
        }
        writer.Write(state.NextEventId);
        writer.Write(state.AiSchedules.Count);
        // Each entry is written as ushort id, four Int64 days, a byte kind, a ushort target, an
        // Int32 region and a bool. Read expects this same layout for version 7 and later.
        foreach (KeyValuePair<ushort, AwAiDiplomacySchedule> entry in state.AiSchedules.OrderBy(static value => value.Key))
        {
            writer.Write(entry.Key);
            writer.Write(entry.Value.NextReviewDay);
            writer.Write(entry.Value.NextUltimatumDay);
            writer.Write(entry.Value.NextDirectDay);
            writer.Write(entry.Value.LastDirectDay);
            writer.Write(entry.Value.LastDirectKind);
            writer.Write(entry.Value.LastDirectTargetId);
            writer.Write(entry.Value.LastDirectRegionId);
            writer.Write(entry.Value.CreatedAutonomy);
        }
        writer.Write(state.AiTargetMemory.Count);
        // The uint key is written whole. Validate treats its high and low 16 bits as two different
        // countries.
        foreach (KeyValuePair<uint, AwAiDiplomacyTargetMemory> entry in state.AiTargetMemory.OrderBy(static value => value.Key))
        {
            writer.Write(entry.Key);
            writer.Write(entry.Value.NextUltimatumDay);
            writer.Write(entry.Value.LastClosedInstanceId);
            writer.Write(entry.Value.Accepted);
            writer.Write(entry.Value.Refused);
        }
        // The id counter precedes the requests. Validate requires every RequestId to be below it.
        writer.Write(state.NextTerritoryRequestId);
        writer.Write(state.TerritoryRequests.Count);
        // Only the base request fields go here. Counteroffer flags and offered regions follow in a
        // later section, after the money offers.
        foreach (AwTerritoryRequest request in state.TerritoryRequests.OrderBy(static value => value.RequestId))
        {
            writer.Write(request.RequestId);
            writer.Write(request.RequesterCountryId);
            writer.Write(request.OwnerCountryId);
            writer.Write(request.CreatedMinute);
            writer.Write(request.RegionIds.Count);
            foreach (int regionId in request.RegionIds.OrderBy(static value => value))
                writer.Write(regionId);
        }
        writer.Write(state.PendingColonyIncome.Count);
        foreach (var entry in state.PendingColonyIncome.OrderBy(static value => value.Key))
        {
            writer.Write(entry.Key);
            writer.Write(entry.Value);
        }
        writer.Write(state.CountryAlertIncidents.Count);
        // The sort keys match the uniqueness key Validate builds from country, kind and sector, so
        // no two incidents tie.
        foreach (AwCountryAlertIncident incident in state.CountryAlertIncidents.OrderBy(static value => value.CountryId)
            .ThenBy(static value => value.Kind).ThenBy(static value => value.SectorId))
        {
            writer.Write(incident.CountryId);
            writer.Write(incident.EnemyCountryId);
            writer.Write(incident.SectorId);
            // Kind is stored as a single byte, and Read casts it back from that byte.
            writer.Write((byte)incident.Kind);
            writer.Write(incident.Minute);
        }
        writer.Write(state.NextMoneyOfferId);
        writer.Write(state.MoneyOffers.Count);
        foreach (AwMoneyOffer offer in state.MoneyOffers.OrderBy(static value => value.RequestId))
        {
            writer.Write(offer.RequestId);
            writer.Write(offer.SenderCountryId);
            writer.Write(offer.RecipientCountryId);
            writer.Write(offer.Amount);
            writer.Write(offer.CreatedMinute);
        }
        // Only requests flagged as counteroffers get a record, keyed by RequestId. Read resolves
        // that id against the requests it has already loaded.
        AwTerritoryRequest[] counterOffers = state.TerritoryRequests
            .Where(static request => request.CounterOffer)
            .OrderBy(static request => request.RequestId)
            .ToArray();
        writer.Write(counterOffers.Length);
        foreach (AwTerritoryRequest request in counterOffers)
        {
            writer.Write(request.RequestId);
            writer.Write(request.InitiatedByOwner);
            writer.Write(request.OfferedRegionIds.Count);
            foreach (int regionId in request.OfferedRegionIds.OrderBy(static id => id))
                writer.Write(regionId);
        }
        writer.Write(state.RequestMemory.Count);
        // This section is written in the dictionary's own enumeration order rather than sorted.
        foreach (var memory in state.RequestMemory)
        {
            writer.Write(memory.Key);
            writer.Write(memory.Value.Day);
            writer.Write(memory.Value.Basis);
            writer.Write(memory.Value.Outcome);
            writer.Write(memory.Value.FirstRegion);
            // RegionCount and the actual array length are both written. Validate has already
            // required them to be equal, and Read relies on that when it rebuilds the array from
            // the second value.
            writer.Write(memory.Value.RegionCount);
            writer.Write(memory.Value.RegionIds.Length);
            foreach (int regionId in memory.Value.RegionIds)
                writer.Write(regionId);
        }
        // Read looks for this flag only in version 11 and later streams.
        writer.Write(includeWar);
        if (includeWar)
        {
            byte[] war = AwWarDiplomacyCodec.Write(state.WarDiplomacy);
            // The length prefix lets Read bound the nested blob and slice exactly that many bytes
            // before decoding it.
            writer.Write(war.Length);
            writer.Write(war);
        }
        // The limit is checked only after everything is written, so an oversized state is
        // serialized in full before it is rejected.
        if (mem.Length > MaximumBytes)
            throw new InvalidDataException("Political state exceeds its size limit.");
        return mem.ToArray();
    }

    /// <summary>
    /// Returns a fresh, unvalidated state for null or empty input. Otherwise it throws
    /// InvalidDataException on format or rule errors, or EndOfStreamException when the data is cut
    /// short.
    /// </summary>
    public static AwPoliticalWorldState Read(byte[] data)
    {
        AwPoliticalWorldState state = new AwPoliticalWorldState();
        // Empty input is not an error here and skips both header parsing and Validate.
        if (data == null || data.Length == 0)
            return state;
        if (data.Length > MaximumBytes)
            throw new InvalidDataException("Political state exceeds its size limit.");
        using MemoryStream mem = new MemoryStream(data, false);
        using BinaryReader reader = new BinaryReader(mem);
        if (reader.ReadInt32() != Magic)
            throw new InvalidDataException("Unsupported political state format.");
        int version = reader.ReadInt32();
        // Rejects version 0, negative versions and any version newer than this code writes.
        if (version < 1 || version > Version)
            throw new InvalidDataException("Unsupported political state format.");
        // Each count is bounded before its loop runs, so a corrupt count fails at once instead of
        // driving a huge loop.
        int zones = ReadCount(reader, MaximumZones);
        for (int i = 0; i < zones; i++)
        {
            AwDemilitarizedZone zone = new AwDemilitarizedZone
            {
                ZoneId = reader.ReadInt32(),
                OwnerCountryId = reader.ReadUInt16()
            };
            int regions = ReadCount(reader, MaximumRegions);
            for (int j = 0; j < regions; j++)
                zone.RegionIds.Add(reader.ReadInt32());
            state.Zones.Add(zone);
        }
        int colonies = ReadCount(reader, ushort.MaxValue);
        for (int i = 0; i < colonies; i++)
            state.Colonies.Add(new AwColonyRelation { ColonyCountryId = reader.ReadUInt16(), MetropoleCountryId = reader.ReadUInt16() });
        // 65,535 × 8 = 524,280, the same limit Validate applies to embargoes.
        int embargoes = ReadCount(reader, checked(ushort.MaxValue * 8));
        for (int i = 0; i < embargoes; i++)
            state.Embargoes.Add(new AwTradeEmbargo { SourceCountryId = reader.ReadUInt16(), TargetCountryId = reader.ReadUInt16() });
        // Everything from here on is gated by version. A version 1 stream ends after embargoes,
        // and the later fields keep the defaults of a new state.
        if (version >= 2)
        {
            int transfers = ReadCount(reader, ushort.MaxValue);
            for (int i = 0; i < transfers; i++)
            {
                // C# evaluates arguments left to right, so the ushort key is read before the Int64
                // value, matching Write. A repeated key fails TryAdd.
                if (!state.LastMoneyTransferIds.TryAdd(reader.ReadUInt16(), reader.ReadInt64()))
                    throw new InvalidDataException("Money transfer state contains a duplicate country.");
            }
        }
        if (version >= 3)
            state.NextEventId = reader.ReadInt64();
        if (version >= 4)
        {
            int schedules = ReadCount(reader, ushort.MaxValue);
            for (int i = 0; i < schedules; i++)
            {
                ushort id = reader.ReadUInt16();
                long reviewDay = reader.ReadInt64();
                long ultimatumDay = reader.ReadInt64();
                // Streams older than version 6 store no direct day, so it starts equal to the
                // review day.
                long directDay = version >= 6 ? reader.ReadInt64() : reviewDay;
                AwAiDiplomacySchedule schedule = new AwAiDiplomacySchedule
                {
                    NextReviewDay = reviewDay,
                    NextUltimatumDay = ultimatumDay,
                    NextDirectDay = directDay
                };
                // Before version 7 the last-direct fields keep their defaults. Validate then still
                // checks them, including the kind limit of 10.
                if (version >= 7)
                {
                    schedule.LastDirectDay = reader.ReadInt64();
                    schedule.LastDirectKind = reader.ReadByte();
                    schedule.LastDirectTargetId = reader.ReadUInt16();
                    schedule.LastDirectRegionId = reader.ReadInt32();
                    schedule.CreatedAutonomy = reader.ReadBoolean();
                }
                if (!state.AiSchedules.TryAdd(id, schedule))
                    throw new InvalidDataException("Duplicate AI diplomacy schedule.");
            }
            // Target memory was added together with the schedules, so it is read inside the same
            // version 4 block.
            int targetsCount = ReadCount(reader, checked(ushort.MaxValue * 8));
            for (int i = 0; i < targetsCount; i++)
            {
                uint key = reader.ReadUInt32();
                AwAiDiplomacyTargetMemory memory = new AwAiDiplomacyTargetMemory
                {
                    NextUltimatumDay = reader.ReadInt64(),
                    LastClosedInstanceId = reader.ReadInt64(),
                    Accepted = reader.ReadByte(),
                    Refused = reader.ReadByte()
                };
                if (!state.AiTargetMemory.TryAdd(key, memory))
                    throw new InvalidDataException("Duplicate AI diplomacy target memory.");
            }
        }
        if (version >= 5)
        {
            state.NextTerritoryRequestId = reader.ReadInt64();
            // 4096 is the same cap Validate places on TerritoryRequests.Count.
            int requests = ReadCount(reader, 4096);
            for (int i = 0; i < requests; i++)
            {
                AwTerritoryRequest request = new AwTerritoryRequest
                {
                    RequestId = reader.ReadInt64(),
                    RequesterCountryId = reader.ReadUInt16(),
                    OwnerCountryId = reader.ReadUInt16(),
                    CreatedMinute = reader.ReadInt64()
                };
                int regions = ReadCount(reader, MaximumRegions);
                for (int j = 0; j < regions; j++)
                    request.RegionIds.Add(reader.ReadInt32());
                state.TerritoryRequests.Add(request);
            }
        }
        if (version >= 8)
        {
            int pending = ReadCount(reader, ushort.MaxValue);
            for (int i = 0; i < pending; i++)
            {
                // Keys are unique per country. The positive-amount rule is left to Validate.
                if (!state.PendingColonyIncome.TryAdd(reader.ReadUInt16(), reader.ReadInt64()))
                    throw new InvalidDataException("Duplicate pending colony income.");
            }
        }
        if (version >= 9)
        {
            int incidents = ReadCount(reader, MaximumCountryAlertIncidents);
            for (int i = 0; i < incidents; i++)
            {
                state.CountryAlertIncidents.Add(new AwCountryAlertIncident
                {
                    CountryId = reader.ReadUInt16(),
                    EnemyCountryId = reader.ReadUInt16(),
                    SectorId = reader.ReadInt32(),
                    Kind = (AwCountryAlertIncidentKind)reader.ReadByte(),
                    Minute = reader.ReadInt64()
                });
            }
        }
        if (version >= 10)
        {
            state.NextMoneyOfferId = reader.ReadInt64();
            int offers = ReadCount(reader, MaximumMoneyOffers);
            for (int i = 0; i < offers; i++)
            {
                state.MoneyOffers.Add(new AwMoneyOffer
                {
                    RequestId = reader.ReadInt64(),
                    SenderCountryId = reader.ReadUInt16(),
                    RecipientCountryId = reader.ReadUInt16(),
                    Amount = reader.ReadInt64(),
                    CreatedMinute = reader.ReadInt64()
                });
            }
        }
        if (version >= 11)
        {
            // This depends on TerritoryRequests having been filled in the version 5 block above.
            int counterOffers = ReadCount(reader, 4096);
            for (int i = 0; i < counterOffers; i++)
            {
                long id = reader.ReadInt64();
                // Find scans linearly, which is bounded by 4096 requests per lookup. An id with no
                // matching request aborts the read.
                AwTerritoryRequest request = state.TerritoryRequests.Find(item => item.RequestId == id) ??
                    throw new InvalidDataException("Invalid counteroffer reference.");
                // A second record naming the same request is rejected, so each request takes
                // counteroffer data only once.
                if (request.CounterOffer)
                    throw new InvalidDataException("Invalid counteroffer reference.");
                request.CounterOffer = true;
                request.InitiatedByOwner = reader.ReadBoolean();
                int regions = ReadCount(reader, MaximumRegions);
                for (int j = 0; j < regions; j++)
                    request.OfferedRegionIds.Add(reader.ReadInt32());
            }
            // 65,536 matches Validate's RequestMemory cap.
            int memories = ReadCount(reader, 65536);
            for (int i = 0; i < memories; i++)
            {
                ulong key = reader.ReadUInt64();
                AwDiplomacyRequestMemory memory = new AwDiplomacyRequestMemory
                {
                    Day = reader.ReadInt64(),
                    Basis = reader.ReadDouble(),
                    Outcome = reader.ReadByte(),
                    FirstRegion = reader.ReadInt32(),
                    RegionCount = reader.ReadInt32()
                };
                // Allocation is bounded by MaximumRegions. Validate later requires this length to
                // equal RegionCount and the ids to be strictly ascending.
                int count = ReadCount(reader, MaximumRegions);
                memory.RegionIds = new int[count];
                for (int j = 0; j < count; j++)
                    memory.RegionIds[j] = reader.ReadInt32();
                if (!state.RequestMemory.TryAdd(key, memory))
                    throw new InvalidDataException("Duplicate diplomacy response memory.");
            }
            if (reader.ReadBoolean())
            {
                // The blob length is bounded by the war codec's own size limit before any bytes
                // are read.
                int length = ReadCount(reader, AwWarDiplomacyCodec.MaximumBytes);
                // ReadBytes returns a shorter array at end of stream rather than throwing, hence
                // the length comparison.
                byte[] warData = reader.ReadBytes(length);
                if (warData.Length != length)
                    throw new EndOfStreamException();
                state.WarDiplomacy = AwWarDiplomacyCodec.Read(warData);
            }
            else
            {
                // For version 11 streams a false flag sets WarDiplomacy to null explicitly.
                state.WarDiplomacy = null;
            }
        }
        // Any bytes left after the last expected field make the whole payload invalid, even if
        // every section parsed.
        if (mem.Position != mem.Length)
            throw new InvalidDataException("Political state contains trailing bytes.");
        // No country or region sets are passed, so only structural rules are enforced here. Checks
        // against a live world need a separate call with those sets.
        Validate(state);
        return state;
    }

    /// <summary>
    /// Throws InvalidDataException at the first rule broken and returns nothing otherwise. A null
    /// countryIds or regionIds reduces membership checks to "nonzero country" and "positive
    /// region".
    /// </summary>
    public static void Validate(AwPoliticalWorldState state, ISet<ushort> countryIds = null, ISet<int> regionIds = null)
    {
        // A null state is rejected here too. NextEventId must lie in 1 through long.MaxValue − 1.
        if (state == null || state.NextEventId <= 0 || state.NextEventId == long.MaxValue ||
            state.Zones.Count > MaximumZones ||
            state.Colonies.Count > ushort.MaxValue || state.Embargoes.Count > checked(ushort.MaxValue * 8))
            throw new InvalidDataException("Political state count is invalid.");
        if (state.CountryAlertIncidents.Count > MaximumCountryAlertIncidents)
            throw new InvalidDataException("Too many country alert incidents.");
        HashSet<ulong> alertKeys = new HashSet<ulong>();
        foreach (AwCountryAlertIncident incident in state.CountryAlertIncidents)
        {
            // Bits 40–55 hold the country, bits 32–39 the kind byte and the low 32 bits the
            // sector. SectorId is required to be positive, so the uint cast keeps its value. For
            // example, country 3 and sector 25 give 3·2^40 + kind·2^32 + 25.
            ulong key = ((ulong)incident.CountryId << 40) | ((ulong)(byte)incident.Kind << 32) | (uint)incident.SectorId;
            if (!ValidCountry(incident.CountryId, countryIds) || !ValidCountry(incident.EnemyCountryId, countryIds) ||
                incident.CountryId == incident.EnemyCountryId || incident.SectorId <= 0 || incident.Minute < 0 ||
                (regionIds != null && !regionIds.Contains(incident.SectorId)) ||
                (incident.Kind != AwCountryAlertIncidentKind.CapitalCaptured &&
                incident.Kind != AwCountryAlertIncidentKind.NavalLanding) || !alertKeys.Add(key))
                throw new InvalidDataException("Invalid country alert incident.");
        }
        HashSet<int> zoneIds = new HashSet<int>();
        HashSet<int> zoneRegions = new HashSet<int>();
        int zoneRegionCount = 0;
        foreach (AwDemilitarizedZone zone in state.Zones)
        {
            // Zone ids must be positive and unique, owners must be valid countries, and every zone
            // needs at least one region.
            if (zone == null || zone.ZoneId <= 0 || !zoneIds.Add(zone.ZoneId) || !ValidCountry(zone.OwnerCountryId, countryIds) ||
                zone.RegionIds.Count == 0)
                throw new InvalidDataException("A demilitarized zone has an invalid ID or owner.");
            // The checked addition throws OverflowException rather than wrapping. The total across
            // all zones is also held to MaximumRegions.
            zoneRegionCount = checked(zoneRegionCount + zone.RegionIds.Count);
            if (zoneRegionCount > MaximumRegions)
                throw new InvalidDataException("Too many demilitarized regions.");
            foreach (int region in zone.RegionIds)
            {
                // zoneRegions spans all zones, so a region may belong to at most one demilitarized
                // zone.
                if (region <= 0 || !zoneRegions.Add(region) ||
                    (regionIds != null && !regionIds.Contains(region)))
                    throw new InvalidDataException("A demilitarized region is duplicated or missing.");
            }
        }
        // Keying by colony id allows each colony one metropole and rejects a second relation for
        // it.
        Dictionary<ushort, ushort> colonyParents = new Dictionary<ushort, ushort>();
        foreach (AwColonyRelation relation in state.Colonies)
        {
            if (relation == null || !ValidCountry(relation.ColonyCountryId, countryIds) ||
                !ValidCountry(relation.MetropoleCountryId, countryIds) ||
                relation.ColonyCountryId == relation.MetropoleCountryId ||
                !colonyParents.TryAdd(relation.ColonyCountryId, relation.MetropoleCountryId))
                throw new InvalidDataException("A colony relation is duplicated or invalid.");
        }
        // safe records countries whose parent chain is already known to end. Later walks stop when
        // they reach one, so each chain is followed roughly once.
        HashSet<ushort> safe = new HashSet<ushort>();
        HashSet<ushort> visiting = new HashSet<ushort>();
        foreach (ushort colony in colonyParents.Keys)
        {
            visiting.Clear();
            ushort current = colony;
            // For the relations A→B and B→A, the walk from A adds A, moves to B, adds B, returns
            // to A and fails on the repeated add. For A→B→C, where C has no parent, the walk stops
            // at C.
            while (!safe.Contains(current) && colonyParents.TryGetValue(current, out ushort parent))
            {
                if (!visiting.Add(current))
                    throw new InvalidDataException("Colony relations contain a cycle.");
                current = parent;
            }
            // After a walk that ends, every country visited on the way is marked safe.
            foreach (ushort value in visiting)
                safe.Add(value);
        }
        // The key is source << 16 | target, so A embargoing B and B embargoing A are distinct and
        // both allowed.
        HashSet<uint> embargoPairs = new HashSet<uint>();
        foreach (AwTradeEmbargo embargo in state.Embargoes)
        {
            if (embargo == null || !ValidCountry(embargo.SourceCountryId, countryIds) ||
                !ValidCountry(embargo.TargetCountryId, countryIds) ||
                embargo.SourceCountryId == embargo.TargetCountryId ||
                !embargoPairs.Add(((uint)embargo.SourceCountryId << 16) | embargo.TargetCountryId))
                throw new InvalidDataException("A trade embargo is duplicated or invalid.");
        }
        foreach (var entry in state.LastMoneyTransferIds)
        {
            // A country's last transfer id must be positive.
            if (!ValidCountry(entry.Key, countryIds) || entry.Value <= 0)
                throw new InvalidDataException("A money transfer sequence is invalid.");
        }
        if (state.PendingColonyIncome.Count > ushort.MaxValue)
            throw new InvalidDataException("Too many pending colony income entries.");
        foreach (var entry in state.PendingColonyIncome)
        {
            if (!ValidCountry(entry.Key, countryIds) || entry.Value <= 0)
                throw new InvalidDataException("Pending colony income is invalid.");
        }
        // Offer ids must fall in 1 through NextMoneyOfferId − 1, so the counter must itself be at
        // least 1.
        if (state.NextMoneyOfferId <= 0 || state.MoneyOffers.Count > MaximumMoneyOffers)
            throw new InvalidDataException("Invalid money offer state.");
        HashSet<long> moneyOfferIds = new HashSet<long>();
        HashSet<uint> moneyOfferPairs = new HashSet<uint>();
        foreach (AwMoneyOffer offer in state.MoneyOffers)
        {
            if (offer == null || offer.RequestId <= 0 || offer.RequestId >= state.NextMoneyOfferId ||
                !moneyOfferIds.Add(offer.RequestId) ||
                !ValidCountry(offer.SenderCountryId, countryIds) ||
                !ValidCountry(offer.RecipientCountryId, countryIds) ||
                offer.SenderCountryId == offer.RecipientCountryId ||
                !moneyOfferPairs.Add(((uint)offer.SenderCountryId << 16) | offer.RecipientCountryId) ||
                offer.Amount <= 0 || offer.CreatedMinute < 0)
                throw new InvalidDataException("Invalid money offer.");
        }

        // 4096 matches the count limit Read uses for territory requests and counteroffers.
        if (state.NextTerritoryRequestId <= 0 || state.TerritoryRequests.Count > 4096)
            throw new InvalidDataException("Invalid territory request state.");
        HashSet<long> requestIds = new HashSet<long>();
        HashSet<uint> requestPairs = new HashSet<uint>();
        int requestRegionCount = 0;
        foreach (AwTerritoryRequest request in state.TerritoryRequests)
        {
            if (request == null || request.RequestId <= 0 || request.RequestId >= state.NextTerritoryRequestId ||
                !requestIds.Add(request.RequestId) || !ValidCountry(request.RequesterCountryId, countryIds) ||
                !ValidCountry(request.OwnerCountryId, countryIds) ||
                request.RequesterCountryId == request.OwnerCountryId ||
                !requestPairs.Add(((uint)request.RequesterCountryId << 16) | request.OwnerCountryId) ||
                request.CreatedMinute < 0 || request.RegionIds.Count == 0)
                throw new InvalidDataException("Invalid territory request.");
            // This set is per request, so a region may appear in several requests but only once
            // within one.
            HashSet<int> regions = new HashSet<int>();
            foreach (int region in request.RegionIds)
            {
                if (region <= 0 || !regions.Add(region) || (regionIds != null && !regionIds.Contains(region)))
                    throw new InvalidDataException("Invalid territory request region.");
            }
            requestRegionCount += request.RegionIds.Count;
            if (requestRegionCount > MaximumRegions)
                throw new InvalidDataException("Too many pending territory request regions.");
        }
        // 65,536 matches the bound Read applies to this section.
        if (state.RequestMemory.Count > 65536) throw new InvalidDataException("Too much diplomacy response memory.");
        foreach (var memory in state.RequestMemory)
        {
            // The low 16 bits and the next 16 bits of the key must both be nonzero. The upper 32
            // bits are not checked.
            if ((ushort)memory.Key == 0 || (ushort)(memory.Key >> 16) == 0 ||
                memory.Value.Day < 0 || !double.IsFinite(memory.Value.Basis) || memory.Value.Basis < 0 ||
                memory.Value.Outcome > 3 || memory.Value.FirstRegion < 0 || memory.Value.RegionCount < 0)
                throw new InvalidDataException("Invalid diplomacy response memory.");
        }
        int memoryRegions = 0;
        foreach (AwDiplomacyRequestMemory memory in state.RequestMemory.Values)
        {
            if (memory.RegionIds == null || memory.RegionIds.Length != memory.RegionCount)
                throw new InvalidDataException("Invalid request memory package.");
            // Starting previous at 0 makes the first id at least 1 and each next id larger. For
            // example, {4, 9, 12} passes, while {4, 4} and {9, 4} fail.
            int previous = 0;
            foreach (int region in memory.RegionIds)
            {
                if (region <= previous) throw new InvalidDataException("Request memory regions are not canonical.");
                previous = region;
            }
            memoryRegions += memory.RegionIds.Length;
            if (memoryRegions > MaximumRegions) throw new InvalidDataException("Too many request memory regions.");
        }
        // These checks only do something beyond the nonzero id test when countryIds or regionIds
        // are given.
        if (state.WarDiplomacy != null)
        {
            foreach (AwWarEpisode episode in state.WarDiplomacy.Episodes.Values)
            {
                foreach (ushort id in episode.Participants.Keys)
                {
                    if (!ValidCountry(id, countryIds)) throw new InvalidDataException("A conflict participant is missing.");
                }
            }
            foreach (KeyValuePair<int, AwWarRegion> region in state.WarDiplomacy.Regions)
            {
                // Only regions with a positive Value must exist in regionIds.
                if (region.Value.Value > 0 && regionIds != null && !regionIds.Contains(region.Key))
                    throw new InvalidDataException("A conflict acquisition region is missing.");
            }
        }
        foreach (AwTerritoryRequest request in state.TerritoryRequests)
        {
            // A request that is not a counteroffer must have InitiatedByOwner false and no offered
            // regions.
            if (!request.CounterOffer && (request.InitiatedByOwner || request.OfferedRegionIds.Count != 0)) throw new InvalidDataException("Invalid territory proposal flags.");
            if (!request.CounterOffer) continue;
            HashSet<int> offered = new HashSet<int>();
            foreach (int region in request.OfferedRegionIds)
            {
                // Offered regions must be a duplicate-free subset of the request's own regions.
                if (!request.RegionIds.Contains(region) || !offered.Add(region))
                    throw new InvalidDataException("Invalid counteroffer package.");
            }
            // A counteroffer must offer at least one region.
            if (offered.Count == 0) throw new InvalidDataException("Empty territory counteroffer.");
        }
        if (state.AiSchedules.Count > ushort.MaxValue || state.AiTargetMemory.Count > checked(ushort.MaxValue * 8))
            throw new InvalidDataException("AI diplomacy memory exceeds its limit.");
        foreach (KeyValuePair<ushort, AwAiDiplomacySchedule> entry in state.AiSchedules)
        {
            // A LastDirectTargetId of 0 passes without a country check. Any other value must be a
            // valid country. LastDirectKind may not exceed 10.
            if (!ValidCountry(entry.Key, countryIds) || entry.Value == null || entry.Value.NextReviewDay < 0 ||
                entry.Value.NextUltimatumDay < 0 || entry.Value.NextDirectDay < 0 ||
                entry.Value.LastDirectDay < 0 || entry.Value.LastDirectKind > 10 || entry.Value.LastDirectRegionId < 0 ||
                (entry.Value.LastDirectTargetId != 0 && !ValidCountry(entry.Value.LastDirectTargetId, countryIds)))
                throw new InvalidDataException("Invalid AI diplomacy schedule.");
        }
        foreach (KeyValuePair<uint, AwAiDiplomacyTargetMemory> entry in state.AiTargetMemory)
        {
            // The key is read as two ushorts, high and low 16 bits, which must be two different
            // valid countries. LastClosedInstanceId must be positive.
            if (!ValidCountry((ushort)(entry.Key >> 16), countryIds) || !ValidCountry((ushort)entry.Key, countryIds) ||
                (ushort)(entry.Key >> 16) == (ushort)entry.Key ||
                entry.Value == null || entry.Value.NextUltimatumDay < 0 || entry.Value.LastClosedInstanceId <= 0)
                throw new InvalidDataException("Invalid AI diplomacy target memory.");
        }
    }

    /// <summary>
    /// Reads an Int32 count and rejects negative values and values above maximum before the caller
    /// loops or allocates.
    /// </summary>
    private static int ReadCount(BinaryReader reader, int maximum)
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > maximum)
            throw new InvalidDataException("Political state count is invalid.");
        return count;
    }

    /// <summary>
    /// Id 0 is never valid. With no known set, any nonzero id passes.
    /// </summary>
    private static bool ValidCountry(ushort id, ISet<ushort> known)
    {
        return id != 0 && (known == null || known.Contains(id));
    }
}
