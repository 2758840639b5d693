/// <summary>
/// Serializes and restores the war contribution state as a versioned binary blob, using
/// BinaryWriter and BinaryReader, which are little-endian. The state holds conflict episodes keyed
/// by id, regions keyed by sector, and per-sector effort tables keyed by country. Write validates
/// the whole state first, then emits a header followed by three count-prefixed sections in a fixed
/// order, and Read consumes them in that same order. Each region must name an episode that was read
/// before it, so the episode section must come first. Both directions finish with Validate, which
/// enforces cross-record rules that the per-record readers cannot see.
/// </summary>
public static class AwWarDiplomacyCodec
{
    /// <summary>
    /// Magic is the format marker that Read checks first. MaximumSectors caps the size of both the
    /// region section and the effort section.
    /// </summary>
    const int Magic = 0x41575743, MaximumSectors = 450000;
    /// <summary>
    /// MaximumBytes is 64 MiB and bounds both encoded output and accepted input. MaximumEpisodes
    /// caps the episode count and is also the largest legal episode id, which matches NextId being
    /// at most 65535 with every id below it.
    /// </summary>
    public const int MaximumBytes = 67108864, MaximumEpisodes = 65534;
    public static byte[] Write(AwWarDiplomacyState state)
    {
        // Validating up front means an invalid state throws before any bytes are produced.
        Validate(state);
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        // Header layout is the marker, version 1, NextId and then the episode count. Read takes
        // NextId back with ReadInt64, so its written width must stay eight bytes.
        writer.Write(Magic); writer.Write(1); writer.Write(state.NextId); writer.Write(state.Episodes.Count);
        // Pairs are always included here, because Read passes a null previous episode and must get
        // every episode's pairs from the stream.
        foreach (AwWarEpisode item in state.Episodes.Values) WriteEpisode(writer, item, true);
        writer.Write(state.Regions.Count);
        // Each region is written after its sector key, which is the same order in which Read calls
        // Sector and then ReadRegion.
        foreach (KeyValuePair<int,AwWarRegion> item in state.Regions) { writer.Write(item.Key); WriteRegion(writer, item.Value); }
        writer.Write(state.Effort.Count);
        foreach (KeyValuePair<int, SortedDictionary<ushort,double>> item in state.Effort) { writer.Write(item.Key); WriteEffort(writer, item.Value); }
        // The limit is checked only after the whole encoding exists, and Read applies the same
        // limit on input.
        if (stream.Length > MaximumBytes) throw new InvalidDataException("War contribution state exceeds its size limit.");
        return stream.ToArray();
    }
    public static AwWarDiplomacyState Read(byte[] bytes)
    {
        AwWarDiplomacyState state = new();
        // Null or empty input is not an error: it yields a fresh default state without running
        // Validate.
        if (bytes is not { Length: > 0 }) return state;
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("War contribution state exceeds its size limit.");
        using MemoryStream stream = new(bytes,false); using BinaryReader reader = new(stream);
        // Both header words must match exactly, so any version other than 1 is rejected. Truncated
        // input surfaces from BinaryReader as EndOfStreamException rather than
        // InvalidDataException.
        if (reader.ReadInt32()!=Magic||reader.ReadInt32()!=1) throw new InvalidDataException("Invalid war contribution format.");
        state.NextId = reader.ReadInt64();
        int count = Count(reader,MaximumEpisodes);
        // A repeated episode id is rejected rather than overwriting the earlier entry.
        for (int i=0;i<count;i++) {AwWarEpisode item=ReadEpisode(reader,null); if (!state.Episodes.TryAdd(item.Id,item)) throw new InvalidDataException("Duplicate conflict.");}
        count = Count(reader,MaximumSectors);
        // A region whose WarId is absent from the episodes loaded so far is rejected, as is a
        // sector that appears twice.
        for (int i=0;i<count;i++) { int sector=Sector(reader); AwWarRegion item=ReadRegion(reader); if (!state.Episodes.ContainsKey(item.WarId)||!state.Regions.TryAdd(sector,item)) throw new InvalidDataException("Invalid conflict region."); }
        count = Count(reader,MaximumSectors);
        for (int i=0;i<count;i++) if (!state.Effort.TryAdd(Sector(reader),ReadEffort(reader))) throw new InvalidDataException("Duplicate operation.");
        // NextId 5 with an episode id of 5 is rejected, since every id must be below NextId.
        // Leftover bytes after the effort section are rejected too.
        if (state.NextId<=0||state.NextId>65535||state.Episodes.Keys.Any(id=>id>=state.NextId)||stream.Position!=stream.Length) throw new InvalidDataException("Invalid conflict sequence.");
        // This run adds cross-record checks, such as a credited country having to be a participant
        // of its region's episode.
        Validate(state);
        return state;
    }
    public static void Validate(AwWarDiplomacyState state)
    {
        // NextId must lie in 1..65535, and the three collection counts must stay within their
        // caps.
        if (state is null||state.NextId<=0||state.NextId>65535||state.Episodes.Count>MaximumEpisodes||state.Regions.Count>MaximumSectors||state.Effort.Count>MaximumSectors) throw new InvalidDataException("Invalid war contribution counts.");
        // Collects active pair keys across every episode, so that one pair cannot be active in two
        // episodes.
        HashSet<uint> activePairs=[];
        foreach (KeyValuePair<long,AwWarEpisode> pair in state.Episodes)
        {
            AwWarEpisode item=pair.Value;
            if (item is null||item.Id!=pair.Key||item.Id>=state.NextId) throw new InvalidDataException("Invalid conflict sequence.");
            ValidateEpisode(item);
            // If the same key appears in episodes 2 and 9, the second Add fails and the state is
            // rejected.
            foreach (uint key in item.ActivePairs) if (!activePairs.Add(key)) throw new InvalidDataException("A war pair belongs to multiple active conflicts.");
        }
        foreach (KeyValuePair<int,AwWarRegion> pair in state.Regions)
        {
            AwWarRegion item=pair.Value;
            // A region with Value 0 may have OriginalOwner 0 and any credited country, but it
            // cannot be Settled. A positive Value needs a nonzero owner and a credited country
            // that participates in the referenced episode.
            if (pair.Key<=0||item is null||!state.Episodes.TryGetValue(item.WarId,out AwWarEpisode episode)||!ValidNumber(item.Value)||item.ObjectiveSides>3||item.Value>0&&(item.OriginalOwner==0||!episode.Participants.ContainsKey(item.CreditedCountry))||item.Settled&&item.Value==0) throw new InvalidDataException("Invalid conflict region.");
        }
        foreach (KeyValuePair<int,SortedDictionary<ushort,double>> pair in state.Effort)
        {
            // Each sector's effort table is keyed by nonzero countries holding non-negative finite
            // values.
            if (pair.Key<=0||pair.Value is null||pair.Value.Count>ushort.MaxValue) throw new InvalidDataException("Invalid conflict operation.");
            foreach (KeyValuePair<ushort,double> item in pair.Value) if (item.Key==0||!ValidNumber(item.Value)) throw new InvalidDataException("Invalid operation contribution.");
        }
    }
    static void ValidateEpisode(AwWarEpisode episode)
    {
        // ClosedMinute 0 means the episode is open. For example, Started 100 with Closed 90 is
        // rejected, while Closed 0 is accepted. A closed episode must have no active pairs.
        if (episode.Id<=0||episode.Id>MaximumEpisodes||episode.StartedMinute<0||episode.ClosedMinute<0||episode.ClosedMinute!=0&&episode.ClosedMinute<episode.StartedMinute||episode.LandCost<=0||episode.FleetCost<=0||episode.AirCost<=0||!ValidNumber(episode.Pool)||episode.Participants.Count>ushort.MaxValue||episode.ActivePairs.Count>524280||episode.ActivePairs.Count>0&&episode.ClosedMinute!=0) throw new InvalidDataException("Invalid conflict.");
        foreach (KeyValuePair<ushort,AwWarParticipant> participant in episode.Participants)
        {
            // Support is the only participant figure allowed to be negative.
            AwWarParticipant item=participant.Value; if (participant.Key==0||item is null||item.Side>1||item.JoinedMinute<episode.StartedMinute||!ValidNumber(item.Combat)||!ValidNumber(item.Operations)||!ValidNumber(item.Benefits)||!ValidNumber(item.Support,true)) throw new InvalidDataException("Invalid conflict participant.");
        }
        // A key packs two countries: the high 16 bits hold the smaller id and the low 16 bits the
        // larger one. For example, 0x00030007 pairs countries 3 and 7, and both must be
        // participants on opposite sides.
        foreach (uint key in episode.ActivePairs)
            if ((ushort)(key>>16)>=(ushort)key||!episode.Participants.TryGetValue((ushort)(key>>16),out AwWarParticipant attacker)||!episode.Participants.TryGetValue((ushort)key,out AwWarParticipant defender)||attacker.Side==defender.Side) throw new InvalidDataException("Invalid conflict opponents.");
    }
    public static void WriteEpisode(BinaryWriter writer, AwWarEpisode episode, bool includePairs)
    {
        // Field order and widths here must mirror ReadEpisode exactly.
        ValidateEpisode(episode); writer.Write(episode.Id);writer.Write(episode.StartedMinute);writer.Write(episode.ClosedMinute);writer.Write(episode.Partial);writer.Write(episode.Pool);writer.Write(episode.LandCost);writer.Write(episode.FleetCost);writer.Write(episode.AirCost);
        writer.Write(episode.Participants.Count);foreach (KeyValuePair<ushort,AwWarParticipant> item in episode.Participants) { writer.Write(item.Key);AwWarParticipant value=item.Value;writer.Write(value.Side);writer.Write(value.Combat);writer.Write(value.Operations);writer.Write(value.Support);writer.Write(value.Benefits);writer.Write(value.JoinedMinute); }
        // A boolean flag precedes the pairs, so a reader can tell whether the pairs are present.
        writer.Write(includePairs); if (includePairs) { writer.Write(episode.ActivePairs.Count);foreach (uint key in episode.ActivePairs)writer.Write(key);}
    }
    public static AwWarEpisode ReadEpisode(BinaryReader reader, AwWarEpisode previous)
    {
        AwWarEpisode episode=new(){Id=reader.ReadInt64(),StartedMinute=reader.ReadInt64(),ClosedMinute=reader.ReadInt64(),Partial=reader.ReadBoolean(),Pool=Number(reader),
            LandCost=reader.ReadInt64(),FleetCost=reader.ReadInt64(),AirCost=reader.ReadInt64()};
        // These are early field checks, and the full rule set runs at the end of this method.
        if (episode.Id<=0||episode.Id>MaximumEpisodes||episode.StartedMinute<0||episode.ClosedMinute<0||episode.LandCost<=0||episode.FleetCost<=0||episode.AirCost<=0) throw new InvalidDataException("Invalid conflict.");
        // Each participant's fields are read in Write's order, and only Support is read as a
        // signed number.
        int participants=Count(reader,ushort.MaxValue); for (int i=0;i<participants;i++) { ushort country=Country(reader); AwWarParticipant item=new(){Side=reader.ReadByte(),Combat=Number(reader),Operations=Number(reader),Support=Number(reader,true),Benefits=Number(reader),JoinedMinute=reader.ReadInt64()};
            if (item.Side>1||item.JoinedMinute<0||!episode.Participants.TryAdd(country,item)) throw new InvalidDataException("Invalid conflict participant."); }
        // The low-before-high ordering of a key is enforced by the final ValidateEpisode. When the
        // flag is false, the episode takes previous.ActivePairs if a previous episode is given,
        // and otherwise keeps its default pairs.
        if (reader.ReadBoolean()) { int pairs=Count(reader,524280);for (int i=0;i<pairs;i++) { uint key=reader.ReadUInt32();if (!episode.Participants.TryGetValue((ushort)(key>>16),out AwWarParticipant attacker)||!episode.Participants.TryGetValue((ushort)key,out AwWarParticipant defender)||attacker.Side==defender.Side||!episode.ActivePairs.Add(key)) throw new InvalidDataException("Invalid conflict opponents.");}}
        else if (previous is not null) episode.ActivePairs=previous.ActivePairs;
        // Running the full check here also applies rules skipped above, such as JoinedMinute not
        // being earlier than StartedMinute.
        ValidateEpisode(episode); return episode;
    }
    public static void WriteRegion(BinaryWriter writer, AwWarRegion region) { writer.Write(region.WarId);writer.Write(region.OriginalOwner);writer.Write(region.CreditedCountry);writer.Write(region.Value);writer.Write(region.ObjectiveSides);writer.Write(region.Settled); }
    /// <summary>
    /// Only a nonzero CreditedCountry is checked here, because participant membership needs the
    /// episode and is checked in Validate.
    /// </summary>
    public static AwWarRegion ReadRegion(BinaryReader reader) { AwWarRegion region=new(){WarId=reader.ReadInt64(),OriginalOwner=reader.ReadUInt16(),CreditedCountry=reader.ReadUInt16(),Value=Number(reader),ObjectiveSides=reader.ReadByte(),Settled=reader.ReadBoolean()}; if(region.WarId<=0||region.WarId>MaximumEpisodes||region.ObjectiveSides>3||region.Value>0&&(region.OriginalOwner==0||region.CreditedCountry==0)||region.Settled&&region.Value==0)throw new InvalidDataException("Invalid war acquisition.");return region; }
    /// <summary>
    /// A null table is written as count 0 and is read back as an empty dictionary.
    /// </summary>
    public static void WriteEffort(BinaryWriter writer, SortedDictionary<ushort,double> effort) { writer.Write(effort?.Count??0);if(effort is not null)foreach(KeyValuePair<ushort,double> item in effort){writer.Write(item.Key);writer.Write(item.Value);} }
    /// <summary>
    /// A zero country or a repeated country key is rejected.
    /// </summary>
    public static SortedDictionary<ushort,double> ReadEffort(BinaryReader reader) { SortedDictionary<ushort,double> effort=[];int count=Count(reader,ushort.MaxValue);for(int i=0;i<count;i++)if(!effort.TryAdd(Country(reader),Number(reader)))throw new InvalidDataException("Duplicate operation participant.");return effort; }
    static double Number(BinaryReader reader, bool signed = false) { double value=reader.ReadDouble();if(!ValidNumber(value,signed))throw new InvalidDataException("Invalid contribution value.");return value; }
    /// <summary>
    /// Accepts finite values up to 1e28 in magnitude. For example, -5 passes only when signed is
    /// true, and 1e29 always fails.
    /// </summary>
    static bool ValidNumber(double value, bool signed = false) => double.IsFinite(value)&&Math.Abs(value)<=1e28&&(signed||value>=0);
    /// <summary>
    /// Rejects a negative count or a count above the given maximum before any loop allocates for
    /// it.
    /// </summary>
    static int Count(BinaryReader reader,int maximum) { int count=reader.ReadInt32();if(count<0||count>maximum)throw new InvalidDataException("Invalid contribution count.");return count; }
    static ushort Country(BinaryReader reader) { ushort country=reader.ReadUInt16();if(country==0)throw new InvalidDataException("Invalid contribution country.");return country; }
    /// <summary>
    /// Sectors must be positive, so 0 is rejected along with negative keys.
    /// </summary>
    static int Sector(BinaryReader reader) { int sector=reader.ReadInt32();if(sector<=0)throw new InvalidDataException("Invalid contribution sector.");return sector; }
}
