/// <summary>
/// AwLandTerrain holds five terrain multipliers. AwBattleTerrainHint pairs one with a country id, a
/// local flag and a revision number. AwBiomeProfile reads a slice of two parallel arrays of biome
/// kinds and cell counts and sums every count into Total. It looks up each kind's gameplay category
/// in the catalog and computes a count-weighted average for the four land multipliers, once, in its
/// constructor.
/// </summary>
public readonly struct AwLandTerrain
{
	public readonly double Attack;
	public readonly double Cover;
	public readonly double Advance;
	public readonly double March;
	public readonly double Crossing;

	/// <summary>
	/// Crossing defaults to 0, so Neutral and every terrain built by AwBiomeProfile carry Crossing
	/// 0.
	/// </summary>
	public AwLandTerrain(double attack, double cover, double advance, double march, double crossing = 0)
	{
		Attack = attack;
		Cover = cover;
		Advance = advance;
		March = march;
		Crossing = crossing;
	}

	public static AwLandTerrain Neutral => new AwLandTerrain(1, 1, 1, 1);
}

public readonly struct AwBattleTerrainHint
{
	public readonly ushort CountryId;
	public readonly bool Local;
	public readonly int Revision;
	public readonly AwLandTerrain Terrain;

	public AwBattleTerrainHint(ushort countryId, bool local, int revision, in AwLandTerrain terrain)
	{
		CountryId = countryId;
		Local = local;
		Revision = revision;
		Terrain = terrain;
	}
}

public readonly struct AwBiomeProfile
{
	private readonly byte[] kinds;
	private readonly uint[] counts;
	private readonly int offset;
	private readonly int length;
	private readonly AwLandTerrain land;
	public readonly ulong Total;

	/// <summary>
	/// Only references to kinds and counts are stored, so Count and KindAt see later changes to
	/// those arrays, while Land keeps the averages computed here.
	/// </summary>
	public AwBiomeProfile(byte[] kinds, uint[] counts, int offset, int length, MapBiomeCatalog catalog)
	{
		this.kinds = kinds;
		this.counts = counts;
		this.offset = offset;
		this.length = length;
		Total = 0;
		double landTotal = 0;
		double attack = 0;
		double cover = 0;
		double advance = 0;
		double march = 0;
		for (int index = offset; index < offset + length; index++)
		{
			uint count = counts[index];
			Total += count;
			int gameplay = catalog.Entries[kinds[index]].Gameplay;
			// Categories below 3 still add to Total but take no part in the land averages.
			if (gameplay < 3) continue;
			landTotal += count;
			// Categories 6, 5 and 3 get their own factors, and any other category of 3 or more
			// gets 1; with 3 cells of category 6 and 1 of category 4, attack = (3×0.8 + 1×1) / 4 =
			// 0.85.
			attack += count * (gameplay == 6 ? 0.8 : gameplay == 5 ? 0.95 : gameplay == 3 ? 0.9 : 1);
			cover += count * (gameplay == 6 ? 1.25 : gameplay == 5 ? 1.05 : gameplay == 3 ? 1.15 : 1);
			advance += count * (gameplay == 6 ? 0.7 : gameplay == 5 ? 0.9 : gameplay == 3 ? 0.85 : 1);
			march += count * (gameplay == 6 ? 1.45 : gameplay == 5 ? 1.15 : gameplay == 3 ? 1.2 : 1);
		}

		// If no cell is land, the four averages would divide by zero, so Neutral is used instead.
		land = landTotal > 0
			? new AwLandTerrain(attack / landTotal, cover / landTotal, advance / landTotal, march / landTotal)
			: AwLandTerrain.Neutral;
	}

	/// <summary>
	/// Linear scan of the slice that returns the count of the first matching kind, or 0 when the
	/// kind is absent.
	/// </summary>
	public uint Count(int biome)
	{
		for (int index = offset; index < offset + length; index++)
			if (kinds[index] == biome) return counts[index];
		return 0;
	}

	public int DistinctCount => length;
	/// <summary>
	/// The index is relative to the slice and runs from 0 to DistinctCount - 1.
	/// </summary>
	public int KindAt(int index) => kinds[offset + index];
	/// <summary>
	/// Checking Total also covers a default-constructed profile, whose stored land is all zeros.
	/// </summary>
	public AwLandTerrain Land => Total != 0 ? land : AwLandTerrain.Neutral;
}
