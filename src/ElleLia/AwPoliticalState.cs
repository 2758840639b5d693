namespace ElleLia;

/// <summary>A demilitarized zone held by one owner country.</summary>
public sealed class AwDemilitarizedZone
{
    public int ZoneId;
    public ushort OwnerCountryId;
    public readonly List<int> RegionIds = new();
}

/// <summary>One active colony-to-metropole relationship.</summary>
public sealed class AwColonyRelation
{
    public ushort ColonyCountryId;
    public ushort MetropoleCountryId;
}

/// <summary>A directional trade embargo from one country to another.</summary>
public sealed class AwTradeEmbargo
{
    public ushort SourceCountryId;
    public ushort TargetCountryId;
}

/// <summary>One provisional requester-to-owner land exchange awaiting response.</summary>
public sealed class AwTerritoryRequest
{
    public long RequestId;
    public ushort RequesterCountryId;
    public ushort OwnerCountryId;
    public long CreatedMinute;
    public readonly List<int> OfferedRegionIds = new();
    public readonly List<int> RegionIds = new();
    public bool CounterOffer;
    public bool InitiatedByOwner;
}

/// <summary>Only the two named kinds are valid; stored as a byte.</summary>
public enum AwCountryAlertIncidentKind : byte { CapitalCaptured = 1, NavalLanding = 2 }

/// <summary>An alert raised against a country, such as its capital being captured.</summary>
public sealed class AwCountryAlertIncident
{
    public ushort CountryId;
    public ushort EnemyCountryId;
    public int SectorId;
    public AwCountryAlertIncidentKind Kind;
    public long Minute;
}

/// <summary>A money offer from one country to another.</summary>
public sealed class AwMoneyOffer
{
    public long RequestId;
    public ushort SenderCountryId;
    public ushort RecipientCountryId;
    public long Amount;
    public long CreatedMinute;
}

/// <summary>All world-level political state independent of any one in-progress war.</summary>
public sealed class AwPoliticalWorldState
{
    /// <summary>
    /// This is the only field left assignable, so the whole war diplomacy object can be replaced.
    /// </summary>
    public AwWarDiplomacyState WarDiplomacy = new();
    /// <summary>
    /// A SortedDictionary enumerates in key order, so iteration is repeatable.
    /// </summary>
    public readonly SortedDictionary<ulong, AwDiplomacyRequestMemory>
        RequestMemory = new();
    public readonly List<AwDemilitarizedZone> Zones = new();
    public readonly List<AwColonyRelation> Colonies = new();
    public readonly List<AwTradeEmbargo> Embargoes = new();
    /// <summary>
    /// Keyed by country ID.
    /// </summary>
    public readonly Dictionary<ushort, long> LastMoneyTransferIds = new();
    public readonly Dictionary<ushort, long> PendingColonyIncome = new();
    public readonly List<AwCountryAlertIncident> CountryAlertIncidents = new();
    /// <summary>
    /// Each ID counter starts at 1 and lives beside the list it numbers.
    /// </summary>
    public long NextEventId = 1;
    public long NextMoneyOfferId = 1;
    public readonly List<AwMoneyOffer> MoneyOffers = new();
    public long NextTerritoryRequestId = 1;
    public readonly List<AwTerritoryRequest> TerritoryRequests = new();
    /// <summary>
    /// Schedules are keyed by ushort country ID. Target memory uses a uint key.
    /// </summary>
    public readonly Dictionary<ushort, AwAiDiplomacySchedule> AiSchedules = new();
    public readonly Dictionary<uint, AwAiDiplomacyTargetMemory> AiTargetMemory = new();
}
