/*
 * Checks authored news definitions and historical events against sets of known country, region and
 * sector IDs, and throws InvalidDataException at the first problem found. The codec and chain
 * rules run first. Then, for each definition, the sender and recipients are checked, and each of
 * the four action lists is checked twice: once as a whole package for duplicates and forbidden
 * combinations, and once action by action for references and value shapes. A null ID set skips the
 * checks that would use it. ServerBase's mapping helpers decide which actions count as scenario
 * actions and which ones have a gameplay handler.
 */
using System.Collections.Generic;
using System.IO;

public static class KitNewsReferences
{
    public static void ValidateNewsAuthoringReferences(IReadOnlyList<AwNewsDefinition> definitions,
        IReadOnlyList<AwHistoricalEventDefinition> events, ISet<ushort> countryIds, ISet<int> regionIds,
        ISet<int> sectorIds = null)
    {
        AwNewsCodec.Validate(definitions, events);
        AwNewsChainRules.Validate(definitions);
        foreach (var definition in definitions)
        {
            if (countryIds != null && !countryIds.Contains(definition.SenderCountryId)) throw new InvalidDataException($"News {definition.Id} refers to a missing sender country ID.");
            foreach (var recipient in definition.RecipientCountryIds) if (countryIds != null && !countryIds.Contains(recipient)) throw new InvalidDataException($"News {definition.Id} refers to a missing recipient country ID.");
            // Only the accept branch passes true, which is what lets demand actions appear there
            // and nowhere else.
            ValidateNewsActionPackage(definition, definition.PublishActions, false);
            ValidateNewsActionPackage(definition, definition.AcceptActions, true);
            ValidateNewsActionPackage(definition, definition.RejectActions, false);
            ValidateNewsActionPackage(definition, definition.ExpireActions, false);
            ValidateNewsActionReferences(definition.Id, definition.PublishActions, countryIds, regionIds, sectorIds);
            ValidateNewsActionReferences(definition.Id, definition.AcceptActions, countryIds, regionIds, sectorIds);
            ValidateNewsActionReferences(definition.Id, definition.RejectActions, countryIds, regionIds, sectorIds);
            ValidateNewsActionReferences(definition.Id, definition.ExpireActions, countryIds, regionIds, sectorIds);
        }
        // Event country IDs of 0 mean no country and are not looked up. The sector is checked only
        // for the CountryOwnsSector condition.
        foreach (var @event in events)
        {
            if (countryIds != null && ((@event.CountryId != 0 && !countryIds.Contains(@event.CountryId)) || (@event.OtherCountryId != 0 && !countryIds.Contains(@event.OtherCountryId)))) throw new InvalidDataException($"Historical event {@event.Id} refers to a missing country ID.");
            if (@event.Condition == AwHistoricalEventConditionKind.CountryOwnsSector && sectorIds != null && !sectorIds.Contains(@event.SectorId)) throw new InvalidDataException($"Historical event {@event.Id} refers to a missing sector ID.");
        }
    }

    /// <summary>
    /// Counters and sets are local to one action list, so a duplicate split across two lists, such
    /// as publish and accept, is not caught here. The invited country is the sole recipient when
    /// there is exactly one recipient, and 0 otherwise.
    /// </summary>
    private static void ValidateNewsActionPackage(AwNewsDefinition definition, IReadOnlyList<AwNewsAction> actions, bool accepted)
    {
        var alliances = 0; var independence = 0; var ordinaryDemands = 0; var invitedEmbargo = false;
        var regions = new HashSet<int>(); var embargoes = new HashSet<ushort>(); var removals = new HashSet<long>();
        var invitedCountry = definition.RecipientCountryIds.Count == 1 ? definition.RecipientCountryIds[0] : (ushort)0;
        foreach (var action in actions)
        {
            // This range test depends on the enum declaring the demand kinds from DemandAlliance
            // to DemandIndependence in one block.
            var demand = action.Kind is >= AwNewsActionKind.DemandAlliance and <= AwNewsActionKind.DemandIndependence;
            // A demand is allowed only in the accept branch of an Ultimatum with exactly one
            // recipient, and its target must be 0 or that recipient. With two recipients,
            // invitedCountry is 0, so any demand throws.
            if (demand && (!accepted || definition.Kind != AwNewsKind.Ultimatum || invitedCountry == 0 || (action.TargetCountryId != 0 && action.TargetCountryId != invitedCountry))) throw new InvalidDataException($"News {definition.Id} has a demand outside a recipient's acceptance branch.");
            if (demand && action.Kind != AwNewsActionKind.DemandIndependence) ordinaryDemands++;
            // An action counts as a scenario action if ServerBase maps it to a country mutation or
            // if the action rules say it requires a scenario. Either way, the definition must have
            // ScenarioActions set.
            var scenarioAction = ServerBase.TryMapNewsScenarioAction(action, out _, out _, out _) || AwNewsActionRules.RequiresScenario(action.Kind);
            if (!AwNewsActionRules.Validate(action, definition.ScenarioActions, out var reason)) throw new InvalidDataException($"News {definition.Id}: {reason}");
            if (scenarioAction && !definition.ScenarioActions) throw new InvalidDataException($"News {definition.Id} uses a scenario action without scenario authority.");
            // Because && binds tighter than ||, each counter is incremented only for its own kind.
            // A second DemandAlliance raises alliances to 2 and throws.
            if (action.Kind is AwNewsActionKind.DemandAlliance && ++alliances > 1 || action.Kind is AwNewsActionKind.DemandIndependence && ++independence > 1) throw new InvalidDataException($"News {definition.Id} repeats a unique political action.");
            // Embargoes are deduplicated by target country, and zone removals by their Value,
            // which holds the zone ID.
            if (action.Kind == AwNewsActionKind.SetTradeEmbargo && !embargoes.Add(action.TargetCountryId) || action.Kind == AwNewsActionKind.RemoveDemilitarizedZone && !removals.Add(action.Value)) throw new InvalidDataException($"News {definition.Id} repeats an embargo or zone removal.");
            // Records an embargo with value 1 aimed at the sole recipient. This is checked after
            // the loop against any alliance demand.
            if (action.Kind == AwNewsActionKind.SetTradeEmbargo && action.Value == 1 && action.TargetCountryId == invitedCountry) invitedEmbargo = true;
            if ((action.Kind is AwNewsActionKind.TransferMoney or AwNewsActionKind.SetTradeEmbargo) && action.TargetCountryId == definition.SenderCountryId) throw new InvalidDataException($"News {definition.Id} cannot target its sender for this action.");
            // TransferRegion's TargetSectorId and the RegionIds of territory and zone actions
            // share one set, so a region cannot be both transferred and demanded in the same list.
            if (action.Kind == AwNewsActionKind.TransferRegion && !regions.Add(action.TargetSectorId)) throw new InvalidDataException($"News {definition.Id} assigns the same Region ID more than once.");
            if (action.Kind is AwNewsActionKind.DemandTerritory or AwNewsActionKind.CreateDemilitarizedZone or AwNewsActionKind.DemandDemilitarizedZone) foreach (var regionId in action.RegionIds) if (!regions.Add(regionId)) throw new InvalidDataException($"News {definition.Id} assigns the same Region ID more than once.");
        }
        // DemandIndependence is left out of ordinaryDemands, so this rejects independence mixed
        // with any other demand kind.
        if (independence > 0 && ordinaryDemands > 0) throw new InvalidDataException($"News {definition.Id} combines colonial independence with another demand.");
        if (alliances > 0 && invitedEmbargo) throw new InvalidDataException($"News {definition.Id} embargoes the country invited to an alliance.");
    }

    /// <summary>
    /// Checks each action on its own. The package-level rules are in ValidateNewsActionPackage.
    /// </summary>
    private static void ValidateNewsActionReferences(int newsId, IReadOnlyList<AwNewsAction> actions,
        ISet<ushort> countryIds, ISet<int> regionIds, ISet<int> sectorIds)
    {
        foreach (var action in actions)
        {
            // A target country of 0 means no target and is not looked up.
            if (action.TargetCountryId != 0 && countryIds != null && !countryIds.Contains(action.TargetCountryId)) throw new InvalidDataException($"News {newsId} action refers to a missing country ID.");
            // An action needs at least one consumer: a player command, a scenario mutation, the
            // political range or an extended kind. The mappers also reject bad values, so for
            // example AddMoneyToAlliance with Value 0 fails the player mapping and then has to be
            // accepted by another test.
            if (!ServerBase.TryMapPlayerNewsAction(action, out _, out _, out _, out _)
                && !ServerBase.TryMapNewsScenarioAction(action, out _, out _, out _)
                && !ServerBase.IsPoliticalNewsAction(action.Kind)
                && !AwNewsActionRules.IsExtended(action.Kind)) throw new InvalidDataException($"News {newsId} action {action.Kind} has no gameplay handler.");
            // For SetRelationship, SecondaryValue holds the other country, which must be between 1
            // and 65535 and known. This check runs only when countryIds is given.
            if (action.Kind == AwNewsActionKind.SetRelationship && countryIds != null && (action.SecondaryValue <= 0 || action.SecondaryValue > ushort.MaxValue || !countryIds.Contains((ushort)action.SecondaryValue))) throw new InvalidDataException($"News {newsId} action refers to a missing relationship country ID.");
            if (regionIds != null) foreach (var regionId in action.RegionIds) if (!regionIds.Contains(regionId)) throw new InvalidDataException($"News {newsId} action refers to a missing Region ID {regionId}.");
            // For ChangeLeader and ChangeFlag, a SecondaryValue of 0 means no source country and
            // is not checked.
            if ((action.Kind is AwNewsActionKind.ChangeLeader or AwNewsActionKind.ChangeFlag) && action.SecondaryValue != 0 && countryIds != null && (action.SecondaryValue < 0 || action.SecondaryValue > ushort.MaxValue || !countryIds.Contains((ushort)action.SecondaryValue))) throw new InvalidDataException($"News {newsId} action refers to a missing media source country ID.");
            // These three kinds keep a region ID in TargetSectorId, while StartBattle keeps a
            // sector ID there, so each is checked against its own set.
            if ((action.Kind is AwNewsActionKind.ChangeCapital or AwNewsActionKind.ColonizeRegion or AwNewsActionKind.TransferRegion) && regionIds != null && !regionIds.Contains(action.TargetSectorId)) throw new InvalidDataException($"News {newsId} action refers to a missing Region ID {action.TargetSectorId}.");
            else if (action.Kind == AwNewsActionKind.StartBattle && sectorIds != null && !sectorIds.Contains(action.TargetSectorId)) throw new InvalidDataException($"News {newsId} action refers to a missing sector ID {action.TargetSectorId}.");
            if ((action.Kind is AwNewsActionKind.TransferMoney or AwNewsActionKind.DemandMoney) && action.Value <= 0) throw new InvalidDataException($"News {newsId} money action needs a positive amount.");
            if ((action.Kind is AwNewsActionKind.TransferMoney or AwNewsActionKind.SetTradeEmbargo) && action.TargetCountryId == 0) throw new InvalidDataException($"News {newsId} action needs a target country ID.");
            if ((action.Kind is AwNewsActionKind.DemandTerritory or AwNewsActionKind.CreateDemilitarizedZone or AwNewsActionKind.DemandDemilitarizedZone) && action.RegionIds.Count == 0) throw new InvalidDataException($"News {newsId} action needs Region IDs.");
            // Only 0 and 1 are valid. The package check treats 1 aimed at the sole recipient as
            // embargoing the invited country.
            if (action.Kind == AwNewsActionKind.SetTradeEmbargo && action.Value is not 0 and not 1) throw new InvalidDataException($"News {newsId} embargo value must be 0 or 1.");
            // The zone ID is stored in a wider Value, so it must also fit a positive int.
            if (action.Kind == AwNewsActionKind.RemoveDemilitarizedZone && action.Value is <= 0 or > int.MaxValue) throw new InvalidDataException($"News {newsId} needs a valid zone ID.");
        }
    }
}
