/*
 * Checks a reference data zip against a JSON context that lists country ids and [sector id, byte]
 * pairs, where regions are the sectors whose byte is 0. Every entry is first loaded into memory
 * under limits on names, sizes and duplicates, and then the entry groups are validated in a fixed
 * order. Later steps use results from earlier ones: ideology and national spirit definitions, news
 * and events, and formations feed the decision checks, and leader names gate the portraits.
 * Failures in decoding are passed through Read, so the message names the entry or group at fault.
 * On success it returns a CacheToolResult with the number of distinct countries.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

internal static class ReferenceValidation {
    /// <summary>
    /// Only the four listed exception types are wrapped, with the entry name prefixed and the
    /// original kept as the inner exception; any other exception passes through unchanged.
    /// </summary>
    private static T Read<T>(string name, Func<T> read) {
        try { return read(); }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or EndOfStreamException or OverflowException) {
            throw new InvalidDataException(name + ": " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Only names that start with the prefix are checked; a name that matches no prefix is not
    /// checked here.
    /// </summary>
    private static void CheckCountryEntries(IEnumerable<string> names, string prefix, Func<string, bool> valid) {
        foreach (string name in names.Where(name => name.StartsWith(prefix, StringComparison.Ordinal))) {
            if (!valid(name)) throw new InvalidDataException(name + ": unsupported or noncanonical binary entry name.");
        }
    }

    public static CacheToolResult Run(string archivePath, string contextPath) {
        using JsonDocument context = JsonDocument.Parse(File.ReadAllBytes(contextPath));
        if (context.RootElement.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException("Unsupported reference validation context.");
        // Duplicate ids collapse in the set, so the count reported at the end is the number of
        // distinct countries.
        var countries = context.RootElement.GetProperty("countries").EnumerateArray().Select(item => item.GetUInt16()).ToHashSet();
        // ToDictionary throws ArgumentException on a repeated sector id.
        var sectors = context.RootElement.GetProperty("sectors").EnumerateArray().ToDictionary(item => item[0].GetInt32(), item => item[1].GetByte());
        var regions = sectors.Where(pair => pair.Value == 0).Select(pair => pair.Key).ToHashSet();
        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        // Ordinal sorting fixes the order of entries, so the checks below run in the same sequence
        // for the same archive.
        var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries) {
            // Entry names may not contain a directory part, each entry may be at most 256 MiB, the
            // total may be at most 512 MiB, and names must be unique.
            if (entry.FullName != Path.GetFileName(entry.FullName) || entry.Length > 256L * 1024 * 1024 ||
                total + entry.Length > 512L * 1024 * 1024 || entries.ContainsKey(entry.FullName)) {
                throw new InvalidDataException("Invalid reference validation archive entry: " + entry.FullName);
            }
            using Stream input = entry.Open();
            using MemoryStream memory = new MemoryStream();
            input.CopyTo(memory);
            // The declared uncompressed length must match the bytes actually read, so an entry
            // whose stated size differs from its content is rejected.
            if (memory.Length != entry.Length) throw new InvalidDataException("Truncated reference entry: " + entry.FullName);
            entries.Add(entry.FullName, memory.ToArray());
            total += entry.Length;
        }

        foreach (var pair in entries) {
            if (pair.Key == "ui_currency.bin" || pair.Key.StartsWith("ui_icon_", StringComparison.Ordinal) ||
                pair.Key.StartsWith("difficulty_profile_", StringComparison.Ordinal) ||
                pair.Key.StartsWith("loc_", StringComparison.Ordinal)) {
                Read(pair.Key, () => { ReferenceContentValidation.Validate(pair.Key, pair.Value); return true; });
            }
        }
        // Both credit files are optional, but every id they credit must be a known country.
        foreach (string name in new[] { "leader_asset_credits.bin", "flag_asset_credits.bin" }) {
            if (!entries.TryGetValue(name, out byte[] creditBytes)) continue;
            var credits = Read(name, () => AwCountryAssetCreditsCodec.Read(name, creditBytes));
            foreach (ushort id in credits.Keys) if (!countries.Contains(id)) throw new InvalidDataException(name + ": countryId=" + id + " is missing from the world registry.");
        }
        Read("audio entries", () => { ReferenceAudioValidation.Validate(entries, countries, sectors); return true; });
        CheckCountryEntries(entries.Keys, "ideology_", name => AwIdeologyCodec.IsEntry(name));
        CheckCountryEntries(entries.Keys, "country_ideology_", name => AwIdeologyCodec.TryCountryId(name, out _));
        CheckCountryEntries(entries.Keys, "national_spirit_", name => AwStateTraitCodec.IsEntry(name));
        CheckCountryEntries(entries.Keys, "country_national_spirits_", name => AwStateTraitCodec.TryCountryId(name, out _));
        CheckCountryEntries(entries.Keys, "country_leader_effects_", name => AwLeaderEffectsCodec.IsEntry(name));
        // Leader effect text entries are checked with the same IsEntry test as the leader effect
        // entries.
        CheckCountryEntries(entries.Keys, "country_leader_effect_text_", name => AwLeaderEffectsCodec.IsEntry(name));
        var ideologyEntries = entries.Where(pair => AwIdeologyCodec.IsEntry(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
        // Ids 1 to 11 always count as known, and every ideology_definition_ entry adds its id. The
        // full catalogue is built before any assignment is checked because, in ordinal order,
        // country_ideology_ names come before ideology_definition_ names.
        var ideologyIds = Enumerable.Range(1, 11).Select(id => (ulong)id).ToHashSet();
        foreach (string name in ideologyEntries.Keys) {
            if (AwIdeologyCodec.TryIdeologyId(name, "ideology_definition_", out ulong id)) ideologyIds.Add(id);
        }
        foreach (var pair in ideologyEntries) {
            if (AwIdeologyCodec.TryCountryId(pair.Key, out ushort countryId) && !countries.Contains(countryId))
                throw new InvalidDataException(pair.Key + ": countryId=" + countryId + " is missing from the world registry.");
            // Each ideology entry is decoded by its kind: a country assignment, a definition, an
            // icon, or, for any other name, the system data. An assignment to 0 skips the
            // catalogue check.
            Read(pair.Key, () => {
                if (AwIdeologyCodec.TryCountryId(pair.Key, out ushort id)) {
                    ulong ideology = AwIdeologyCodec.ReadAssignment(pair.Value, id);
                    if (ideology != 0 && !ideologyIds.Contains(ideology))
                        throw new InvalidDataException("countryId=" + id + ", ideologyId=" + ideology + " is missing from the ideology catalog.");
                } else if (AwIdeologyCodec.TryIdeologyId(pair.Key, "ideology_definition_", out _)) {
                    AwIdeologyCodec.ReadDefinition(pair.Value);
                } else if (AwIdeologyCodec.TryIdeologyId(pair.Key, "ideology_icon_", out ulong iconId)) {
                    AwIdeologyCodec.ReadIcon(pair.Value, iconId);
                } else {
                    AwIdeologyCodec.ReadSystem(pair.Value);
                }
                return true;
            });
        }
        // The third argument tells Validate whether any ideology entry was present in the archive.
        AwIdeologyState ideologies = Read("ideology_system.bin", () => AwIdeologyCodec.ReadEntries(ideologyEntries, null, false));
        Read("ideology_system.bin", () => { AwIdeologyCodec.Validate(ideologies, countries, ideologyEntries.Count > 0); return true; });
        var stateTraitEntries = entries.Where(pair => AwStateTraitCodec.IsEntry(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var pair in stateTraitEntries) {
            if (AwStateTraitCodec.TryCountryId(pair.Key, out ushort countryId) && !countries.Contains(countryId))
                throw new InvalidDataException(pair.Key + ": countryId=" + countryId + " is missing from the world registry.");
        }
        // The definitions in ideologies and stateTraits are used again below by the formation and
        // decision checks.
        AwStateTraitState stateTraits = Read("national_spirit_system.bin", () => AwStateTraitCodec.ReadEntries(stateTraitEntries, null, false));
        Read("national_spirit_system.bin", () => { AwStateTraitCodec.Validate(stateTraits, countries, true); return true; });
        var effectEntries = entries.Where(pair => AwLeaderEffectsCodec.IsEntry(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var pair in effectEntries) {
            if (AwLeaderEffectsCodec.TryCountryId(pair.Key, out ushort countryId) && !countries.Contains(countryId))
                throw new InvalidDataException(pair.Key + ": countryId=" + countryId + " is missing from the world registry.");
        }
        Read("country_leader_effects", () => { AwLeaderEffectsCodec.Validate(AwLeaderEffectsCodec.ReadEntries(effectEntries, null), countries); return true; });
        if (entries.TryGetValue("political_world.bin", out byte[] political))
            Read("political_world.bin", () => {
                AwPoliticalWorldCodec.Validate(AwPoliticalWorldCodec.Read(political), countries, regions);
                return true;
            });
        // Both lists start empty so that the formation and decision checks still run when news.bin
        // is absent.
        var news = new List<AwNewsDefinition>();
        var events = new List<AwHistoricalEventDefinition>();
        if (entries.TryGetValue("news.bin", out byte[] newsBytes))
            Read("news.bin", () => {
            AwNewsCodec.Read(newsBytes, out news, out events);
            KitNewsReferences.ValidateNewsAuthoringReferences(news, events, countries, regions, sectors.Keys.ToHashSet());
            return true;
        });
        // Formations stay null when the entry is absent, and that null is passed on to the
        // decision checks.
        AwFormationCatalogue formations = null;
        if (entries.TryGetValue("country_formations.bin", out byte[] formationBytes))
            Read("country_formations.bin", () => {
                formations = AwFormationCodec.Read(formationBytes);
                AwFormationCodec.Validate(formations, countries, regions);
                AwFormationCodec.ValidateScenarioReferences(formations, ideologies.Definitions.Keys, stateTraits.Definitions.Keys, news, events);
                return true;
            });
        // The decision checks run if either the catalogue or the media entry exists; the one that
        // is absent is passed as null.
        byte[] decisionBytes = entries.TryGetValue("country_decisions.bin", out var decisionCatalogue) ? decisionCatalogue : null;
        byte[] decisionMedia = entries.TryGetValue("country_decision_media.bin", out var media) ? media : null;
        if (decisionBytes != null || decisionMedia != null)
            Read("country_decisions.bin", () => {
                AwDecisionCatalogue decisions = AwDecisionCodec.Read(decisionBytes, decisionMedia);
                AwDecisionCodec.Validate(decisions, countries, regions);
                AwDecisionCodec.ValidateScenarioReferences(decisions, ideologies.Definitions.Keys, stateTraits.Definitions.Keys,
                    news, events, formations);
                return true;
            });
        // Leader names are read before the portraits because each portrait id must have a name,
        // and names are already limited to known countries, so portraits are too.
        var leaders = entries.TryGetValue("leaders.bin", out byte[] leaderBytes)
            ? Read("leaders.bin", () => ReferenceLeaderCodec.ReadNames(leaderBytes))
            : new Dictionary<ushort, string>();
        foreach (ushort id in leaders.Keys) if (!countries.Contains(id)) throw new InvalidDataException("leaders.bin: countryId=" + id + " is missing from the world registry.");
        if (entries.TryGetValue("leader_portraits.bin", out byte[] portraits))
            foreach (ushort id in Read("leader_portraits.bin", () => ReferenceLeaderCodec.ReadPortraits(portraits)).Keys)
                if (!leaders.ContainsKey(id)) throw new InvalidDataException("leader_portraits.bin: countryId=" + id + " has no leader name.");

        // countries.Count is the number of distinct ids in the context, not the number of ids
        // listed.
        return new CacheToolResult { prepared = true, game_required = false, countries = countries.Count, references_validated = true };
    }
}
