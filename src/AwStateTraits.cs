/*
 * Holds state-trait data: definitions and icon bytes keyed by a ulong id, plus per-country maps
 * from trait id to a duration and expiry day. Clone copies the definitions and assignment maps but
 * shares the icon arrays. The defaults class creates an empty state and draws random custom ids
 * that miss every existing definition.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

/// <summary>
/// Two assignments are equal only when both duration and expiry match; expiry defaults to 0.
/// </summary>
public readonly struct AwStateTraitAssignment : IEquatable<AwStateTraitAssignment>
{
	public readonly int DurationDays;
	public readonly int ExpiresAtDay;

	public AwStateTraitAssignment(int durationDays, int expiresAtDay = 0)
	{
		DurationDays = durationDays;
		ExpiresAtDay = expiresAtDay;
	}

	public bool Equals(AwStateTraitAssignment other)
	{
		return DurationDays == other.DurationDays && ExpiresAtDay == other.ExpiresAtDay;
	}

	public override bool Equals(object obj) => obj is AwStateTraitAssignment other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(DurationDays, ExpiresAtDay);
}

public sealed class AwStateTraitState
{
	public SortedDictionary<ulong, AwStateTraitDefinition> Definitions { get; } = new SortedDictionary<ulong, AwStateTraitDefinition>();
	public SortedDictionary<ulong, byte[]> Icons { get; } = new SortedDictionary<ulong, byte[]>();
	public SortedDictionary<ushort, SortedDictionary<ulong, AwStateTraitAssignment>> Assignments { get; } = new SortedDictionary<ushort, SortedDictionary<ulong, AwStateTraitAssignment>>();
	public bool IncludesIcons { get; set; } = true;
	public bool IsSession { get; set; }

	public AwStateTraitState Clone(bool includeIcons = true)
	{
		// The clone reports icons only if they were requested and the source had them.
		AwStateTraitState clone = new AwStateTraitState { IncludesIcons = includeIcons && IncludesIcons, IsSession = IsSession };
		foreach (KeyValuePair<ulong, AwStateTraitDefinition> definition in Definitions)
		{
			clone.Definitions.Add(definition.Key, definition.Value.Clone());
		}

		if (includeIcons)
		{
			foreach (KeyValuePair<ulong, byte[]> icon in Icons)
			{
				// Icon byte arrays are shared, so editing an array's contents shows in both
				// states.
				clone.Icons.Add(icon.Key, icon.Value);
			}
		}

		foreach (KeyValuePair<ushort, SortedDictionary<ulong, AwStateTraitAssignment>> country in Assignments)
		{
			// Each country gets a new inner dictionary, so adding or removing assignments on the
			// clone leaves the source unchanged.
			clone.Assignments.Add(country.Key, new SortedDictionary<ulong, AwStateTraitAssignment>(country.Value));
		}

		return clone;
	}
}

public static class AwStateTraitDefaults
{
	public static AwStateTraitState Create()
	{
		return new AwStateTraitState();
	}

	public static ulong CreateCustomId(AwStateTraitState state)
	{
		using RandomNumberGenerator random = RandomNumberGenerator.Create();
		byte[] raw = new byte[8];
		for (int attempt = 0; attempt < 64; attempt++)
		{
			random.GetBytes(raw);
			// Clearing the top bit keeps the id at or below long.MaxValue.
			ulong id = BitConverter.ToUInt64(raw, 0) & 0x7FFFFFFFFFFFFFFFUL;
			// Ids below 1024 and ids already defined are rejected; each attempt draws a fresh 8
			// bytes.
			if (id >= 1024 && !state.Definitions.ContainsKey(id)) return id;
		}

		// Reached only after all 64 draws are rejected.
		throw new InvalidOperationException("Could not allocate a state trait ID.");
	}
}
