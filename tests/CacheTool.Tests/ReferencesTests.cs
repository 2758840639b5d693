/*
 * Builds content archives directly with the tool's codecs, not through the content command. It
 * zips the entries into content.zip and runs references against a fixed context of countries 1 and
 * 2. Archive gives a set whose references all resolve. Each of its two parameters breaks one
 * reference: a leader for a country the context lacks, or a decision prerequisite naming a
 * formation that isn't defined.
 */
using System.IO.Compression;

public class ReferencesTests
{
    private static readonly object Context = new { schema = 1, countries = new[] { 1, 2 }, sectors = new[] { new[] { 10, 0 }, new[] { 11, 0 }, new[] { 500, 1 } } };

    private static AwNewsText Text(string value) => new() { Value = value };

    /// <summary>
    /// An ultimatum from country 1 to 2 whose acceptance hands region 10 over.
    /// </summary>
    private static AwNewsDefinition Ultimatum()
    {
        // Sender 1 and recipient 2 are both in the context, and on acceptance the demand targets
        // region 10 of country 2.
        var news = new AwNewsDefinition { Id = 1, SenderCountryId = 1, Kind = AwNewsKind.Ultimatum, Title = Text("Terms"), Body = Text("Yield the border region.") };
        news.RecipientCountryIds.Add(2);
        news.Choices.Add(Text("Accept"));
        news.Choices.Add(Text("Refuse"));
        var demand = new AwNewsAction { Kind = AwNewsActionKind.DemandTerritory, TargetCountryId = 2 };
        demand.RegionIds.Add(10);
        news.AcceptActions.Add(demand);
        return news;
    }

    private static AwFormationCatalogue Formations() => new()
    {
        Definitions =
        {
            new AwFormationDefinition
            {
                // Formation 7 is the only one defined, so a decision pointing at any other id has
                // nothing to resolve to.
                Id = 7, Name = "Union", Enabled = true, ResultCountryId = 1, AllowedCountries = { 1, 2 },
                Requirements = new AwFormationRequirement { Id = 1, Kind = AwFormationRequirementKind.ControlledRegions, RegionIds = { 10, 11 }, SetMode = AwFormationSetMode.Count, Value = 2 }
            }
        }
    };

    /// <summary>
    /// The default decisions plus one that requires formation 7 to have formed.
    /// </summary>
    private static AwDecisionCatalogue Decisions(int formationId)
    {
        // Adds decision 5 to the defaults. Its HasFormed requirement takes the formation id as
        // ReferenceId, so the default 7 resolves and 8 does not.
        var catalogue = AwDecisionDefaults.CreateCatalogue();
        catalogue.Definitions.Add(new AwDecisionDefinition
        {
            Id = 5, Enabled = true, Name = "Celebrate the union", AllCountries = true,
            Requirements = new AwFormationRequirement { Id = 1, Kind = AwFormationRequirementKind.HasFormed, ReferenceId = (ulong)formationId },
            Effects = { new AwFormationEffect { Kind = AwFormationEffectKind.News, News = new AwFormationNewsEffect { Kind = AwNewsActionKind.AddStability, Value = 1 } } }
        });
        return catalogue;
    }

    /// <summary>
    /// Country 1 always gets a leader; leaderCountry names the second, 2 by default and 3 in the
    /// refusal test. formationId goes to Decisions.
    /// </summary>
    private static Dictionary<string, byte[]> Archive(ushort leaderCountry = 2, int formationId = 7)
    {
        var political = new AwPoliticalWorldState();
        // A capital-captured alert for country 2 against country 1 in sector 10, all ids the
        // context knows.
        political.CountryAlertIncidents.Add(new AwCountryAlertIncident { CountryId = 2, EnemyCountryId = 1, SectorId = 10, Kind = AwCountryAlertIncidentKind.CapitalCaptured, Minute = 60 });
        var currency = new MemoryStream();
        using (var writer = new BinaryWriter(currency))
        {
            // BinaryWriter.Write(byte[]) adds no length prefix, so the 3 written before it must
            // equal the byte count of "Cr$".
            writer.Write(0x41575543);
            writer.Write(1);
            writer.Write(3);
            writer.Write("Cr$"u8.ToArray());
        }
        // The default Military Exercises decision adds this state trait, which needs an icon.
        var traits = AwStateTraitDefaults.Create();
        // The trait is added under its own id twice: once as a definition, and once with an icon
        // of 256×256×3 = 196,608 zero bytes.
        traits.Definitions.Add(AwDecisionDefaults.MilitaryExercisesTraitId,
            new AwStateTraitDefinition { Id = AwDecisionDefaults.MilitaryExercisesTraitId, EnglishName = "Exercises", AttackBonus = 2 });
        traits.Icons.Add(AwDecisionDefaults.MilitaryExercisesTraitId, new byte[256 * 256 * 3]);
        // Starts from the state trait entries. The indexer assignments then add the rest, and
        // would replace an entry of the same name rather than fail.
        return new Dictionary<string, byte[]>(AwStateTraitCodec.WriteEntries(traits, false))
        {
            ["ui_currency.bin"] = currency.ToArray(),
            ["leaders.bin"] = ReferenceLeaderCodec.WriteNames(new Dictionary<ushort, string> { [1] = "Ada Lind", [leaderCountry] = "Bo Varg" }),
            ["leader_asset_credits.bin"] = AwCountryAssetCreditsCodec.Write(AwCountryAssetCreditsCodec.LeaderEntry,
                new Dictionary<ushort, string[]> { [1] = ["Portrait", "Author", "CC0", "", "", ""] }),
            ["political_world.bin"] = AwPoliticalWorldCodec.Write(political),
            ["news.bin"] = AwNewsCodec.Write([Ultimatum()], []),
            ["country_formations.bin"] = AwFormationCodec.Write(Formations()),
            ["country_decisions.bin"] = AwDecisionCodec.Write(Decisions(formationId))
        };
    }

    private static (int Exit, System.Text.Json.JsonElement Result) Validate(Cli cli, Dictionary<string, byte[]> entries)
    {
        // Each dictionary key becomes a zip entry name holding its bytes unchanged.
        using (var archive = ZipFile.Open(cli.PathOf("content.zip"), ZipArchiveMode.Create))
            foreach (var pair in entries)
                using (var stream = archive.CreateEntry(pair.Key).Open()) stream.Write(pair.Value);
        cli.WriteJson("context.json", Context);
        return cli.Run("references", "content.zip", "context.json");
    }

    [Fact]
    public void ReferencesAcceptsAnArchiveWhoseReferencesAllResolve()
    {
        using var cli = new Cli();
        var (exit, result) = Validate(cli, Archive());
        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("references_validated").GetBoolean());
        Assert.Equal(2, result.GetProperty("countries").GetInt32());
    }

    [Fact]
    public void ReferencesRefusesALeaderOfAnUnknownCountry()
    {
        using var cli = new Cli();
        var (exit, result) = Validate(cli, Archive(leaderCountry: 3));
        Assert.Equal(1, exit);
        Assert.Equal("leaders.bin: countryId=3 is missing from the world registry.", result.GetProperty("error").GetString());
    }

    [Fact]
    public void ReferencesRefusesADecisionThatRequiresAnUnknownFormation()
    {
        using var cli = new Cli();
        var (exit, result) = Validate(cli, Archive(formationId: 8));
        Assert.Equal(1, exit);
        Assert.Equal("country_decisions.bin: Decision formation prerequisite is missing.", result.GetProperty("error").GetString());
    }
}
