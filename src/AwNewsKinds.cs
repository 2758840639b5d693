/// <summary>
/// Stored as a byte. AwNewsCodec accepts AddStability (1) up to 69, the last member. Declaration
/// order carries meaning: TransferRegion to DemandIndependence are the political kinds, and
/// DemandAlliance to DemandIndependence the demands. The accept and decline kinds take raw values
/// 9 to 16, 55 and 56, which decisions cannot use.
/// </summary>
public enum AwNewsActionKind : byte
{
    AddStability = 1,
    AddCorruption = 2,
    AddTreasury = 3,
    SetTreasury = 4,
    AddPoliticalWill = 5,
    AddPopulation = 6,
    SetStability = 7,
    SetCorruption = 8,
    AcceptPeaceRequest = 9,
    DeclinePeaceRequest = 10,
    AcceptTradeDeal = 11,
    DeclineTradeDeal = 12,
    AcceptAllianceRequest = 13,
    DeclineAllianceRequest = 14,
    AcceptAllianceInvitation = 15,
    DeclineAllianceInvitation = 16,
    SetRelationship = 17,
    DeclareWar = 18,
    StartWarPreparation = 19,
    CancelWarPreparation = 20,
    SendPeaceRequest = 21,
    SendTradeRequest = 22,
    SendAllianceRequest = 23,
    SendAllianceInvitation = 24,
    SendAllianceJoinRequest = 25,
    MobilizeLandForces = 26,
    RedistributeLandForces = 27,
    ChangeCapital = 28,
    ColonizeRegion = 29,
    ColonizeSea = 30,
    ColonizeOcean = 31,
    StartBattle = 32,
    CancelPeaceRequest = 33,
    CancelTradeRequest = 34,
    CancelTradeRequestWithPoliticalWillCost = 35,
    CancelTradeDeal = 36,
    CancelTradeDealWithPoliticalWillCost = 37,
    CancelAllianceCreationRequest = 38,
    CancelAllianceInvitationRequest = 39,
    CancelAllianceJoinRequest = 40,
    KickAllianceMember = 41,
    LeaveAlliance = 42,
    DissolveAlliance = 43,
    AddMoneyToAlliance = 44,
    WithdrawMoneyFromAlliance = 45,
    ChangeNavalBaseSector = 46,
    RenameCountry = 47,
    RenameAlliance = 48,
    TransferSea = 49,
    TransferOcean = 50,
    SetBudgetAllocation = 51,
    ChangeLeader = 52,
    ChangeFlag = 53,
    PlaySound = 54,
    AcceptAllianceJoinRequest = 55,
    DeclineAllianceJoinRequest = 56,
    TransferRegion = 57,
    TransferMoney = 58,
    SetTradeEmbargo = 59,
    CreateDemilitarizedZone = 60,
    RemoveDemilitarizedZone = 61,
    DemandAlliance = 62,
    DemandTerritory = 63,
    DemandDemilitarizedZone = 64,
    DemandMoney = 65,
    DemandIndependence = 66,
    TriggerNews = 67,
    SetScenarioVariable = 68,
    AddScenarioVariable = 69
}

/// <summary>
/// Stored as a byte; Validate accepts Ordinary to GlobalVote.
/// </summary>
public enum AwNewsKind : byte { Ordinary = 0, Ultimatum = 1, GlobalVote = 2 }

/// <summary>
/// Stored as a byte. None means no media bytes; Webm is the highest valid kind.
/// </summary>
public enum AwNewsMediaKind : byte { None = 0, Image = 1, Mp4 = 2, Webm = 3 }

/// <summary>
/// Stored as a byte; Validate accepts TechnologyFancyCount to CountryAtWarWith.
/// </summary>
public enum AwHistoricalEventConditionKind : byte
{
    TechnologyFancyCount = 0,
    AbsoluteDayReached = 1,
    CountryOwnsSector = 2,
    CountryRelationshipAtLeast = 3,
    CountryAtWarWith = 4
}
