/*
 * Maps news actions onto server-side operations and works out sector travel times.
 * TryMapPlayerNewsAction turns an action into a gameplay command kind with two numeric arguments
 * and an optional byte payload. TryMapNewsScenarioAction turns it into a country mutation with two
 * values. Both set every out parameter before any return and return false for null, unmapped kinds
 * or out-of-range values. KitNewsReferences uses these methods and IsPoliticalNewsAction to decide
 * whether an action has a handler. The travel-time method scales a base number of minutes by a
 * sector's perimeter.
 */
using System;

public static class ServerBase
{
    /// <summary>
    /// Relies on the enum declaring every kind from TransferRegion to DemandIndependence together.
    /// </summary>
    internal static bool IsPoliticalNewsAction(AwNewsActionKind kind) =>
        kind is >= AwNewsActionKind.TransferRegion and <= AwNewsActionKind.DemandIndependence;
    internal static bool TryMapPlayerNewsAction(AwNewsAction action, out AwGameplayCommandKind kind,
        out long value0, out long value1, out byte[] payload)
    {
        // value0 defaults to the target country, which is 0 when the action is null. The per-kind
        // switch below may replace it.
        kind = AwGameplayCommandKind.None; value0 = action?.TargetCountryId ?? 0; value1 = 0; payload = null;
        if (action == null) return false;
        // A money amount for the alliance must be positive.
        if ((action.Kind is AwNewsActionKind.AddMoneyToAlliance or AwNewsActionKind.WithdrawMoneyFromAlliance) && action.Value <= 0) return false;
        // SecondaryValue becomes value1 for these kinds and must fit in 0..65535.
        if ((action.Kind is AwNewsActionKind.ColonizeRegion or AwNewsActionKind.StartBattle or AwNewsActionKind.ChangeNavalBaseSector) && (action.SecondaryValue < 0 || action.SecondaryValue > ushort.MaxValue)) return false;
        // Any kind not listed here maps to None, and the method then returns false. The news
        // invitation kinds map to the commands whose names end in Request.
        kind = action.Kind switch
        {
            AwNewsActionKind.DeclareWar => AwGameplayCommandKind.DeclareWar,
            AwNewsActionKind.StartWarPreparation => AwGameplayCommandKind.StartWarPreparation,
            AwNewsActionKind.CancelWarPreparation => AwGameplayCommandKind.CancelWarPreparation,
            AwNewsActionKind.SendPeaceRequest => AwGameplayCommandKind.SendPeaceRequest,
            AwNewsActionKind.SendTradeRequest => AwGameplayCommandKind.SendTradeRequest,
            AwNewsActionKind.SendAllianceRequest => AwGameplayCommandKind.SendAllianceRequest,
            AwNewsActionKind.SendAllianceInvitation => AwGameplayCommandKind.SendAllianceInvitationRequest,
            AwNewsActionKind.SendAllianceJoinRequest => AwGameplayCommandKind.SendAllianceJoinRequest,
            AwNewsActionKind.AcceptPeaceRequest => AwGameplayCommandKind.AcceptPeaceRequest,
            AwNewsActionKind.DeclinePeaceRequest => AwGameplayCommandKind.DeclinePeaceRequest,
            AwNewsActionKind.AcceptTradeDeal => AwGameplayCommandKind.AcceptTradeDeal,
            AwNewsActionKind.DeclineTradeDeal => AwGameplayCommandKind.DeclineTradeDeal,
            AwNewsActionKind.AcceptAllianceRequest => AwGameplayCommandKind.AcceptAllianceRequest,
            AwNewsActionKind.DeclineAllianceRequest => AwGameplayCommandKind.DeclineAllianceRequest,
            AwNewsActionKind.AcceptAllianceInvitation => AwGameplayCommandKind.AcceptAllianceInvitationRequest,
            AwNewsActionKind.DeclineAllianceInvitation => AwGameplayCommandKind.DeclineAllianceInvitationRequest,
            AwNewsActionKind.MobilizeLandForces => AwGameplayCommandKind.MobilizeLandForces,
            AwNewsActionKind.RedistributeLandForces => AwGameplayCommandKind.RedistributeLandForces,
            AwNewsActionKind.ChangeCapital => AwGameplayCommandKind.ChangeCapital,
            AwNewsActionKind.ColonizeRegion => AwGameplayCommandKind.ColonizeRegion,
            AwNewsActionKind.StartBattle => AwGameplayCommandKind.StartBattle,
            AwNewsActionKind.CancelPeaceRequest => AwGameplayCommandKind.CancelPeaceRequest,
            AwNewsActionKind.CancelTradeRequest => AwGameplayCommandKind.CancelTradeRequest,
            AwNewsActionKind.CancelTradeRequestWithPoliticalWillCost => AwGameplayCommandKind.CancelTradeRequestWithPoliticalWillCost,
            AwNewsActionKind.CancelTradeDeal => AwGameplayCommandKind.CancelTradeDeal,
            AwNewsActionKind.CancelTradeDealWithPoliticalWillCost => AwGameplayCommandKind.CancelTradeDealWithPoliticalWillCost,
            AwNewsActionKind.CancelAllianceCreationRequest => AwGameplayCommandKind.CancelAllianceCreationRequest,
            AwNewsActionKind.CancelAllianceInvitationRequest => AwGameplayCommandKind.CancelAllianceInvitationRequest,
            AwNewsActionKind.CancelAllianceJoinRequest => AwGameplayCommandKind.CancelAllianceJoinRequest,
            AwNewsActionKind.KickAllianceMember => AwGameplayCommandKind.KickAllianceMember,
            AwNewsActionKind.LeaveAlliance => AwGameplayCommandKind.LeaveAlliance,
            AwNewsActionKind.DissolveAlliance => AwGameplayCommandKind.DissolveAlliance,
            AwNewsActionKind.AddMoneyToAlliance => AwGameplayCommandKind.AddMoneyToAlliance,
            AwNewsActionKind.WithdrawMoneyFromAlliance => AwGameplayCommandKind.WithdrawMoneyFromAlliance,
            AwNewsActionKind.ChangeNavalBaseSector => AwGameplayCommandKind.ChangeNavalBaseSector,
            AwNewsActionKind.RenameCountry => AwGameplayCommandKind.RenameCountry,
            AwNewsActionKind.RenameAlliance => AwGameplayCommandKind.RenameAlliance,
            AwNewsActionKind.AcceptAllianceJoinRequest => AwGameplayCommandKind.AcceptAllianceJoinRequest,
            AwNewsActionKind.DeclineAllianceJoinRequest => AwGameplayCommandKind.DeclineAllianceJoinRequest,
            _ => AwGameplayCommandKind.None
        };
        if (kind == AwGameplayCommandKind.None) return false;
        // Overrides the default arguments per kind. Alliance accept and decline keep the target
        // and add SecondaryValue. Mobilize, redistribute, leave and dissolve drop the target.
        // Sector kinds put the sector in value0. Money kinds put the amount in value0. Renames
        // carry the new name followed by the fixed text "News".
        switch (action.Kind)
        {
            case AwNewsActionKind.AcceptAllianceRequest or AwNewsActionKind.DeclineAllianceRequest: value1 = action.SecondaryValue; break;
            case AwNewsActionKind.MobilizeLandForces or AwNewsActionKind.RedistributeLandForces or AwNewsActionKind.LeaveAlliance or AwNewsActionKind.DissolveAlliance: value0 = 0; break;
            case AwNewsActionKind.ChangeCapital: value0 = action.TargetSectorId; break;
            case AwNewsActionKind.ColonizeRegion or AwNewsActionKind.StartBattle or AwNewsActionKind.ChangeNavalBaseSector: value0 = action.TargetSectorId; value1 = action.SecondaryValue; break;
            case AwNewsActionKind.AddMoneyToAlliance or AwNewsActionKind.WithdrawMoneyFromAlliance: value0 = action.Value; break;
            case AwNewsActionKind.RenameCountry or AwNewsActionKind.RenameAlliance: payload = AwGameplayCommandPayload.EncodeTwoStrings(action.Payload, "News"); break;
        }
        // Request and response kinds carry the action's Payload text as UTF-8 bytes, and a null
        // Payload gives an empty array.
        if (action.Kind == AwNewsActionKind.SendPeaceRequest || action.Kind == AwNewsActionKind.SendTradeRequest
            || action.Kind == AwNewsActionKind.SendAllianceRequest || action.Kind == AwNewsActionKind.SendAllianceInvitation
            || action.Kind == AwNewsActionKind.SendAllianceJoinRequest || action.Kind == AwNewsActionKind.AcceptPeaceRequest
            || action.Kind == AwNewsActionKind.DeclinePeaceRequest || action.Kind == AwNewsActionKind.AcceptAllianceInvitation
            || action.Kind == AwNewsActionKind.DeclineAllianceInvitation || action.Kind == AwNewsActionKind.AcceptAllianceRequest
            || action.Kind == AwNewsActionKind.DeclineAllianceRequest || action.Kind == AwNewsActionKind.AcceptAllianceJoinRequest
            || action.Kind == AwNewsActionKind.DeclineAllianceJoinRequest)
            payload = AwGameplayCommandPayload.EncodeString(action.Payload);
        return true;
    }
    internal static bool TryMapNewsScenarioAction(AwNewsAction action, out AwDebugCountryMutationKind mutation, out long value1, out long value2)
    {
        mutation = AwDebugCountryMutationKind.None; value1 = value2 = 0;
        // Every scenario mutation needs a target country. A target of 0 is rejected before the
        // kind is looked at.
        if (action == null || action.TargetCountryId == 0) return false;
        switch (action.Kind)
        {
            // Treasury and population additions pass Value through with no range check, while the
            // set and political-will kinds are bounded.
            case AwNewsActionKind.AddTreasury: mutation = AwDebugCountryMutationKind.MoneyAdd; value1 = action.Value; break;
            case AwNewsActionKind.SetTreasury: if (action.Value < 0) return false; mutation = AwDebugCountryMutationKind.MoneySet; value1 = action.Value; break;
            // The amount is passed as the bit pattern of a double. For example, Value 5 becomes
            // the bits of 5.0, which is 0x4014000000000000.
            case AwNewsActionKind.AddPoliticalWill: if (action.Value < -100000L || action.Value > 100000L) return false; mutation = AwDebugCountryMutationKind.PoliticalWillAdd; value1 = BitConverter.DoubleToInt64Bits(action.Value); break;
            case AwNewsActionKind.AddPopulation: mutation = AwDebugCountryMutationKind.PopulationAdd; value1 = action.Value; break;
            case AwNewsActionKind.SetStability: if (action.Value is < 0 or > 100) return false; mutation = AwDebugCountryMutationKind.StabilitySet; value1 = action.Value; break;
            case AwNewsActionKind.SetCorruption: if (action.Value is < 0 or > 100) return false; mutation = AwDebugCountryMutationKind.CorruptionSet; value1 = action.Value; break;
            // The other country goes in value1 and must be between 1 and 65535 and differ from the
            // target. The relationship value goes in value2 and must be between -100 and 100.
            case AwNewsActionKind.SetRelationship: if (action.SecondaryValue <= 0 || action.SecondaryValue > ushort.MaxValue || action.SecondaryValue == action.TargetCountryId || action.Value is < -100 or > 100) return false; mutation = AwDebugCountryMutationKind.SetRelationship; value1 = action.SecondaryValue; value2 = action.Value; break;
            default: return false;
        }
        return true;
    }
    /// <summary>
    /// Used as the base minutes when the caller passes 0 or less.
    /// </summary>
    public const int DefaultSectorTravelMinutesForMedianSector = 36;
    /// <summary>
    /// Computes minutes × 8152 × perimeter ÷ (width × median), rounded and clamped to 1..4032. A
    /// width of 0 or less becomes 8152, a median below 1 becomes 1, and a perimeter of 0 or less
    /// returns 0. With 36 minutes, width 8152 and median 100, a perimeter of 100 gives 36 and a
    /// perimeter of 150 gives 54.
    /// </summary>
    public static int CalculateSectorTravelMinutesForPerimeter(
        int minutes, int width, int perimeter, int median)
    {
        if (perimeter <= 0) return 0;
        minutes = Math.Clamp(minutes > 0 ? minutes
            : DefaultSectorTravelMinutesForMedianSector, 1, 4032);
        var denominator = (long)(width > 0 ? width : 8152)
            * Math.Max(1, median);
        // Adding half the denominator rounds to the nearest whole minute. The 8152L literal makes
        // the product long, so it does not overflow int.
        return (int)Math.Clamp((minutes * 8152L * perimeter + denominator / 2)
            / denominator, 1L, 4032L);
    }
}
