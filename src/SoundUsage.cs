/// <summary>
/// Members are numbered in value order, not by screen, so groups such as Planning appear more than
/// once. An integer cast to this type maps by number, so renumbering changes its meaning.
/// </summary>
public enum SoundUsage {
	/// <summary>
	/// Sits below every real entry, leaving zero for ButtonClick.
	/// </summary>
	None = -1,
	// UI.
	ButtonClick = 0,
	ButtonHover = 1,

	// Planning.
	PlanningSwordHover = 2,
	PlanningShieldHover = 3,

	// Base game scene.
	GameStart = 4,

	// Planning.
	PlanningToolSelect = 5,

	// Settings screen.
	SettingsOpen = 6,

	// Faction screen.
	DiplomacyDefault = 7,

	// Planning.
	PlanningMapAction = 8,

	// Faction screen - Prepare war.
	DiplomacyStartWarPreparation = 9,
	DiplomacyCancelWarPreparation = 10,
	DiplomacyDeclareWar = 11,

	// Faction screen - Send peace.
	DiplomacySendPeaceRequest = 12,
	DiplomacyAcceptPeaceRequest = 13,
	DiplomacyDeclinePeaceRequest = 14,
	DiplomacyCancelPeaceRequest = 15,

	// Faction screen - Trade.
	DiplomacySendTradeRequest = 16,
	DiplomacyAcceptTradeDeal = 17,
	DiplomacyDeclineTradeDeal = 18,
	DiplomacyCancelTradeRequest = 19,
	DiplomacyCancelTradeDeal = 20,

	// Faction screen - Send Alliance Creation request.
	DiplomacySendAllianceRequest = 21,
	DiplomacyAcceptAllianceRequest = 22,
	DiplomacyDeclineAllianceRequest = 23,
	DiplomacyCancelAllianceCreationRequest = 24,

	// Faction screen - Send Alliance Join request.
	DiplomacySendAllianceJoinRequest = 25,
	DiplomacyAcceptAllianceJoinRequest = 26,
	DiplomacyDeclineAllianceJoinRequest = 27,
	DiplomacyCancelAllianceJoinRequest = 28,

	// Faction screen - Send Alliance Invitation request.
	DiplomacySendAllianceInvitationRequest = 29,
	DiplomacyAcceptAllianceInvitationRequest = 30,
	DiplomacyDeclineAllianceInvitationRequest = 31,
	DiplomacyCancelAllianceInvitationRequest = 32,

	// Faction screen - Alliance member Leave / Dissolve Alliance.
	DiplomacyLeaveAlliance = 33,
	DiplomacyDissolveAlliance = 34,

	// Faction screen - Alliance member Donate / Withdraw money.
	DiplomacyAddMoneyToAlliance = 35,
	/// <summary>
	/// Highest value; a new member takes 37 rather than a slot inside its group.
	/// </summary>
	DiplomacyWithdrawMoneyFromAlliance = 36,
}
