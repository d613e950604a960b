/*
 * Lays out bolt positions for landing end plates and picks which stringers a plate bolts to.
 * BuildColumns finds the bounding box of a plate outline in along/Z coordinates and places two
 * bolt columns 150 mm apart about its along-midpoint, each with bolt rows 30 mm below and above
 * the mid height. MatchStringerIndices keeps stringers on the plate's side whose along range
 * reaches within 5 mm of the plate midpoint, sorts them by start, and returns at most the first
 * and last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

public static class LandingEndPlateBoltCalculator
{
	public const double AlongCtcMm = 150.0;
	public const double VertCtcMm = 60.0;
	public const double AlongEdgeMm = 35.0;
	public const double VertEdgeMm = 30.0;
	public const double DiameterMm = 16.0;
	public const double HoleToleranceMm = 2.0;

	public static bool NutsInboardInverted(bool isLeft) => isLeft;

	/// <summary>
	/// One bolt column: its along position and the Z of its lower and upper bolt.
	/// </summary>
	public readonly record struct Column(double Along, double ZLower, double ZUpper);

	public static IReadOnlyList<Column> BuildColumns(IReadOnlyList<ColumnPlatePointXz> outline)
	{
		ArgumentNullException.ThrowIfNull(outline);
		// Fewer than three points cannot bound a plate, so no bolts are placed.
		if (outline.Count < 3)
		{
			return Array.Empty<Column>();
		}

		double alongMin = outline.Min(p => p.X);
		double alongMax = outline.Max(p => p.X);
		double zMin = outline.Min(p => p.Z);
		double zMax = outline.Max(p => p.Z);
		double alongSpan = alongMax - alongMin;
		double zSpan = zMax - zMin;

		// The plate must exceed each bolt spacing by at least 1 mm; otherwise no bolts are placed.
		if (alongSpan < AlongCtcMm + 1.0 || zSpan < VertCtcMm + 1.0)
			return Array.Empty<Column>();

		double midAlong = 0.5 * (alongMin + alongMax);
		// Example: outline along 0..300 and Z 0..200 gives columns at 75 and 225 with bolts at Z
		// 70 and 130. Half VertEdgeMm either side puts rows 60 mm apart, equal to VertCtcMm.
		double zMid = 0.5 * (zMin + zMax);
		return new[]
		{
			new Column(midAlong - 0.5 * AlongCtcMm, zMid - VertEdgeMm, zMid + VertEdgeMm),
			new Column(midAlong + 0.5 * AlongCtcMm, zMid - VertEdgeMm, zMid + VertEdgeMm),
		};
	}

	public static IReadOnlyList<int> MatchStringerIndices(
		IReadOnlyList<(bool IsLeft, double AlongMin, double AlongMax)> stringers,
		bool epIsLeft,
		double epAlongMin,
		double epAlongMax)
	{
		ArgumentNullException.ThrowIfNull(stringers);
		double epMid = 0.5 * (epAlongMin + epAlongMax);

		var candidates = new List<(int Idx, double AlongMin)>();
		for (int k = 0; k < stringers.Count; k++)
		{
			var (isLeft, a0, a1) = stringers[k];
			if (isLeft != epIsLeft) continue;
			// A stringer counts if its range overlaps a 10 mm band centred on the plate midpoint.
			if (a1 < epMid - 5.0 || a0 > epMid + 5.0) continue;

			candidates.Add((k, a0));
		}

		candidates.Sort((a, b) => a.AlongMin.CompareTo(b.AlongMin));
		// Two or fewer matches are returned in along order. With more, only the outermost two are
		// kept.
		if (candidates.Count <= 2)
			return candidates.Select(c => c.Idx).ToList();

		return new[] { candidates[0].Idx, candidates[^1].Idx };
	}
}
