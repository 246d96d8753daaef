/*
 * Splits a sphere into latitude bands counted from the south pole, each cut into cells of nearly
 * equal width and numbered in one run, band after band. The constructor fills each band's cell
 * count and first index once, and Cell, Row and Centre convert between directions and cell numbers
 * through those arrays. Every sample goes through At, which calls the injected sampler and then
 * pointAt. Jitter and Offset also reject spots less than 1.5 above the sea.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnvoysOfOdin
{
	/// <summary>What StartMeadows walks on: cells with their neighbours, sampled for land and meadows.</summary>
	internal interface ISurface
	{
		int Cell(Vector3 p);
		void Neighbours(int cell, List<int> into);
		bool Sample(int cell, out Vector3 point, out float aboveSea, out bool meadows);
		bool Jitter(int cell, float u, float v, out Vector3 point, out bool meadows);
		bool Offset(Vector3 from, float distance, float bearing, out Vector3 point);
		float Distance(Vector3 a, Vector3 b);
	}

	/// <summary>A round world: bands of latitude about a step high, each cut into cells about a step wide.</summary>
	internal sealed class SphereSurface : ISurface
	{
		/// <summary>The height above sea and whether it is meadows, in a direction.</summary>
		internal delegate bool Sampler(Vector3 direction, out float aboveSea, out bool meadows);

		private readonly float radius;
		private readonly float band;
		private readonly int[] widths;
		/// <summary>
		/// Holds the index of each band's first cell, plus one more entry with the total cell
		/// count, so the array ascends and Row can binary-search it.
		/// </summary>
		private readonly int[] first;
		private readonly Sampler sample;
		private readonly Func<Vector3, float, Vector3> pointAt;

		internal SphereSurface(float radius, float step, Sampler sample, Func<Vector3, float, Vector3> pointAt)
		{
			this.radius = radius;
			this.sample = sample;
			this.pointAt = pointAt;
			// Half a meridian divided by the step, at least one band: radius 1000 and step 100
			// give round(31.4) = 31 bands of pi/31 radians each.
			int rows = Math.Max(1, (int)Math.Round(Math.PI * radius / step));
			band = (float)Math.PI / rows;
			widths = new int[rows];
			first = new int[rows + 1];
			for(int i = 0; i < rows; i++)
			{
				widths[i] = Math.Max(1, (int)Math.Round(2 * Math.PI * radius * Math.Cos(Latitude(i, 0.5f)) / step));
				first[i + 1] = first[i] + widths[i];
			}
		}

		private float Latitude(int row, float within) => -(float)Math.PI / 2 + (row + within) * band;
		private float Width(int row) => 2 * (float)Math.PI / widths[row];
		/// <summary>
		/// A miss returns the complement of the next larger entry, so ~row - 1 is the band that
		/// holds the cell: with first = {0, 3, 12, ...}, cell 5 gives ~row = 2, which is band 1.
		/// </summary>
		private int Row(int cell) { int row = Array.BinarySearch(first, cell); return row >= 0 ? row : ~row - 1; }

		private static Vector3 Direction(float lat, float lon) =>
			new Vector3((float)(Math.Cos(lat) * Math.Cos(lon)), (float)Math.Sin(lat), (float)(Math.Cos(lat) * Math.Sin(lon)));

		public int Cell(Vector3 p)
		{
			Vector3 d = p.normalized;
			if(d == Vector3.zero) return -1;
			int row = Math.Min(widths.Length - 1, Math.Max(0, (int)Math.Floor((Math.Asin(Mathf.Clamp(d.y, -1f, 1f)) + Math.PI / 2) / band)));
			double lon = Math.Atan2(d.z, d.x);
			if(lon < 0) lon += 2 * Math.PI;
			return first[row] + (int)(lon / Width(row)) % widths[row];
		}

		private Vector3 Centre(int cell, float u, float v)
		{
			int row = Row(cell);
			return Direction(Latitude(row, 0.5f + u), (cell - first[row] + 0.5f + v) * Width(row));
		}

		public void Neighbours(int cell, List<int> into)
		{
			int row = Row(cell), at = cell - first[row], n = widths[row];
			// Adds the cells east and west, wrapping around the band. A one-cell band has none,
			// and in a two-cell band both sides are the same cell, added once. The list is not
			// cleared, and cells already in it are skipped.
			foreach(int side in new[] { at + 1, at + n - 1 })
				if(side % n != at && !into.Contains(first[row] + side % n)) into.Add(first[row] + side % n);
			// The cells of the bands above and below that share a stretch of longitude with this one.
			foreach(int other in new[] { row - 1, row + 1 })
			{
				if(other < 0 || other >= widths.Length) continue;
				int m = widths[other];
				// Picks the cells of the other band whose longitude span overlaps this cell. With
				// n = 3, m = 9 and at = 1 that runs from floor(3) to ceil(6), giving cells 3 to 5.
				int from = (int)Math.Floor((double)at * m / n), to = (int)Math.Ceiling((double)(at + 1) * m / n);
				for(int k = from; k < Math.Max(to, from + 1) && k - from < m; k++)
					if(!into.Contains(first[other] + k % m)) into.Add(first[other] + k % m);
			}
		}

		private bool At(Vector3 direction, out Vector3 point, out float aboveSea, out bool meadows)
		{
			bool ok = sample(direction, out aboveSea, out meadows);
			point = pointAt(direction, aboveSea);
			return ok;
		}

		public bool Sample(int cell, out Vector3 point, out float aboveSea, out bool meadows) =>
			At(Centre(cell, 0f, 0f), out point, out aboveSea, out meadows);

		public bool Jitter(int cell, float u, float v, out Vector3 point, out bool meadows) =>
			At(Centre(cell, u * 0.45f, v * 0.45f), out point, out float above, out meadows) && above >= 1.5f;

		/// <summary>Along the great circle from a point, the bearing counted from north towards east.</summary>
		public bool Offset(Vector3 from, float distance, float bearing, out Vector3 point)
		{
			Vector3 up = from.normalized;
			Vector3 north = (Vector3.up - up * Vector3.Dot(Vector3.up, up)).normalized;
			if(north == Vector3.zero) north = new Vector3(1, 0, 0);
			Vector3 east = Vector3.Cross(up, north);
			Vector3 along = north * Mathf.Cos(bearing) + east * Mathf.Sin(bearing);
			float angle = distance / radius;
			return At(up * Mathf.Cos(angle) + along * Mathf.Sin(angle), out point, out float above, out bool _) && above >= 1.5f;
		}

		/// <summary>
		/// Arc length between the two directions at the sphere's radius, ignoring heights. The
		/// clamp stops rounding from pushing the dot product past 1, where Acos gives NaN.
		/// </summary>
		public float Distance(Vector3 a, Vector3 b) =>
			radius * (float)Math.Acos(Mathf.Clamp(Vector3.Dot(a.normalized, b.normalized), -1f, 1f));
	}
}
