/// <summary>
/// The player commands that ServerBase maps news actions to. Never stored.
/// </summary>
public enum AwGameplayCommandKind
{
    None,
    DeclareWar,
    StartWarPreparation,
    CancelWarPreparation,
    SendPeaceRequest,
    SendTradeRequest,
    SendAllianceRequest,
    SendAllianceInvitationRequest,
    SendAllianceJoinRequest,
    AcceptPeaceRequest,
    DeclinePeaceRequest,
    AcceptTradeDeal,
    DeclineTradeDeal,
    AcceptAllianceRequest,
    DeclineAllianceRequest,
    AcceptAllianceInvitationRequest,
    DeclineAllianceInvitationRequest,
    AcceptAllianceJoinRequest,
    DeclineAllianceJoinRequest,
    MobilizeLandForces,
    RedistributeLandForces,
    ChangeCapital,
    ColonizeRegion,
    StartBattle,
    CancelPeaceRequest,
    CancelTradeRequest,
    CancelTradeRequestWithPoliticalWillCost,
    CancelTradeDeal,
    CancelTradeDealWithPoliticalWillCost,
    CancelAllianceCreationRequest,
    CancelAllianceInvitationRequest,
    CancelAllianceJoinRequest,
    KickAllianceMember,
    LeaveAlliance,
    DissolveAlliance,
    AddMoneyToAlliance,
    WithdrawMoneyFromAlliance,
    ChangeNavalBaseSector,
    RenameCountry,
    RenameAlliance
}

/// <summary>
/// The country changes that ServerBase maps scenario news actions to. Never stored.
/// </summary>
public enum AwDebugCountryMutationKind
{
    None,
    MoneyAdd,
    MoneySet,
    PoliticalWillAdd,
    PopulationAdd,
    StabilitySet,
    CorruptionSet,
    SetRelationship
}
