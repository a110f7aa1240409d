using UnityEngine;

namespace Cyteren
{
	/// <summary>
	/// The island's walkable shell: an elliptical dome with its zones, rope
	/// ladders, spawn and respawn points and the trade names and colours.
	/// </summary>
	public static class Shell
	{
		public const float RX = 150f;                  // x semi-axis
		public const float RZ = 112f;                  // z semi-axis
		public const float Height = 34f;               // dome top above BaseY
		public const float BaseY = -4f;                // height at the dome's edge
		public const float FenceR = 0.93f;             // normalized radius of the ladder posts
		public const float WalkR = 0.88f;
		public const float SeaY = 0f;
		public const float FallY = -2.5f;              // below this a settler has fallen off
		public const float LakeR = 0.17f;              // normalized radius of the lake

		/// <summary>Normalized elliptical radius of a point; 1 at the dome's edge.</summary>
		public static float R(float x, float z)
		{
			// For example, (75, 0) gives 0.5.
			return Mathf.Sqrt(x / RX * (x / RX) + z / RZ * (z / RZ));
		}

		/// <summary>The dome's height at a point; BaseY outside it.</summary>
		public static float Y(float x, float z)
		{
			float r2 = x / RX * (x / RX) + z / RZ * (z / RZ);
			if (r2 >= 1f) return BaseY;
			// This is a half-ellipsoid profile. At the centre it is -4 + 34 = 30, and at r = 0.6
			// it is -4 + 34 * 0.8 = 23.2.
			return BaseY + Height * Mathf.Sqrt(1f - r2);
		}

		public static Vector3 Surface(float x, float z)
		{
			return new Vector3(x, Y(x, z), z);
		}

		/// <summary>The surface point at an angle (degrees) and normalized radius.</summary>
		public static Vector3 At(float angleDeg, float r)
		{
			float a = angleDeg * Mathf.Deg2Rad;
			// A radius above 1 gives a point off the dome, at BaseY.
			return Surface(Mathf.Cos(a) * r * RX, Mathf.Sin(a) * r * RZ);
		}

		public static Vector3 LakeCentre => Surface(0.45f * RX, -0.42f * RZ);

		public static Zone ZoneAt(float x, float z)
		{
			float nx = x / RX;
			float nz = z / RZ;
			// Zones are tested in order and the first match wins, so Lookout and Tail take
			// precedence over the lake.
			if (Mathf.Sqrt(nx * nx + nz * nz) < 0.26f) return Zone.Crown;
			if (nz > 0.55f && Mathf.Abs(nx) < 0.22f) return Zone.Lookout;
			if (nz < -0.6f && Mathf.Abs(nx) < 0.3f) return Zone.Tail;
			float lx = nx - 0.45f;
			float lz = nz + 0.42f;
			// The circle is in normalized coordinates, so the lake is elliptical in world space.
			if (lx * lx + lz * lz < LakeR * LakeR) return Zone.Lake;
			if (nz >= 0f) return nx < 0f ? Zone.Forest : Zone.Meadow;
			return nx < 0f ? Zone.Quarry : Zone.Shore;
		}

		/// <summary>Back on the shell at the rope ladder nearest to where the settler fell.</summary>
		public static Vector3 RespawnNear(Vector3 p)
		{
			float best = float.MaxValue;
			float angle = 0f;
			foreach (float a in LadderAngles)
			{
				// Distance is measured to each ladder post at FenceR. The respawn lands just
				// inside, at 0.89.
				float d = (At(a, FenceR) - p).sqrMagnitude;
				if (d < best)
				{
					best = d;
					angle = a;
				}
			}
			return At(angle, 0.89f) + Vector3.up * 1.3f;
		}

		public static Vector3 SpawnPoint(int index)
		{
			// Eight points, 45° apart starting at 22°, close to the crown at radius 0.06.
			return At(index * 45f + 22f, 0.06f) + Vector3.up * 1.3f;
		}

		/// <summary>Angles (degrees) of the rope ladders.</summary>
		public static readonly float[] LadderAngles = { 0f, 65f, 180f, 270f };

		public static readonly string[] TradeNames = { "Woodworker", "Smith", "Tailor", "Cook" };

		/// <summary>
		/// Parallel to TradeNames. Tint wraps a trade by this array's length.
		/// </summary>
		public static readonly Color[] TradeColors =
		{
			new Color(0.63f, 0.38f, 0.17f),
			new Color(0.27f, 0.38f, 0.49f),
			new Color(0.48f, 0.29f, 0.52f),
			new Color(0.25f, 0.54f, 0.23f),
		};

		public enum Zone
		{
			Crown,
			Forest,
			Meadow,
			Quarry,
			Shore,
			Lake,
			Lookout,
			Tail,
		}
	}
}
