/*
 * Lays a polar grid of rings and angular sectors around a centre and marks each cell as lava or
 * not. Generate builds the grid from a parameter dictionary and player positions, choosing safe
 * spokes, a safe ring, a lava cap and volcano cells. Encode writes a pipe-separated text string,
 * and Decode rebuilds a layout from that text and a caller-supplied centre, returning null on any
 * parse error. TryCell, IsLava and IsLavaErupted map a world position to a cell by horizontal
 * radius and angle. A lava cell erupts at StartTime plus Warn plus the time a wave moving at
 * EruptSpeed needs to reach the cell's middle radius. StartTime and Center are not encoded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

internal class VolcanoFieldLayout
{
	internal Vector3 Center;

	internal float RingWidth;

	internal int Rings;

	internal int Sectors;

	internal float AngleOffset;

	internal float Warn;

	internal float Active;

	internal float StartTime;

	/// <summary>
	/// Ring-major flags, indexed ring * Sectors + sector.
	/// </summary>
	internal bool[] Mask;

	/// <summary>
	/// x is the ring and y is the sector.
	/// </summary>
	internal readonly List<Vector2Int> Volcanoes = new List<Vector2Int>();

	internal readonly List<int> SafeSpokes = new List<int>();

	internal int SafeRing;

	internal float EruptSpeed = 9f;

	internal const float DefaultEruptSpeed = 9f;

	internal float SectorDeg => 360f / (float)Sectors;

	internal bool IsLavaCell(int ring, int sector)
	{
		return Mask[ring * Sectors + sector];
	}

	internal Vector3 CellCenter(int ring, int sector)
	{
		// Uses the middle of the ring: ring 2 with RingWidth 5 gives radius 12.5.
		float radius = ((float)ring + 0.5f) * RingWidth;
		float angle = (AngleOffset + ((float)sector + 0.5f) * SectorDeg) * Mathf.Deg2Rad;
		return new Vector3(Center.x + Mathf.Cos(angle) * radius, Center.y, Center.z + Mathf.Sin(angle) * radius);
	}

	internal bool TryCell(Vector3 pos, out int ring, out int sector)
	{
		Vector2 offset = new Vector2(pos.x - Center.x, pos.z - Center.z);
		// The ring can exceed Rings for far positions, and TryCell then returns false; it is never
		// negative.
		ring = Mathf.FloorToInt(offset.magnitude / RingWidth);
		float angleDeg = Mathf.Atan2(offset.y, offset.x) * 57.29578f;
		// Repeat wraps the angle into [0, 360), and Min guards against rounding that would yield
		// Sectors.
		sector = Mathf.Min(Sectors - 1, Mathf.FloorToInt(Mathf.Repeat(angleDeg - AngleOffset, 360f) / SectorDeg));
		return ring >= 0 && ring < Rings;
	}

	internal bool IsLava(Vector3 pos)
	{
		int ring;
		int sector;
		return TryCell(pos, out ring, out sector) && IsLavaCell(ring, sector);
	}

	internal float EruptDelay(int ring, int sector)
	{
		// The sector does not affect timing: Warn 2, ring 2, width 5 and speed 9 give 2 + 12.5 / 9
		// ≈ 3.39 s.
		return Warn + ((float)ring + 0.5f) * RingWidth / Mathf.Max(0.1f, EruptSpeed);
	}

	internal float MaxEruptDelay()
	{
		return EruptDelay(Rings - 1, 0);
	}

	internal bool IsLavaErupted(Vector3 pos, float now)
	{
		int ring;
		int sector;
		return TryCell(pos, out ring, out sector) && IsLavaCell(ring, sector) && now >= StartTime + EruptDelay(ring, sector);
	}

	internal int MaskHash()
	{
		// Combines the grid size and every mask bit in order, so the same bits in a different grid
		// shape hash differently.
		int hash = 17 + Rings * 31 + Sectors;
		for (int i = 0; i < Mask.Length; i++)
		{
			hash = hash * 31 + (Mask[i] ? 1 : 0);
		}
		return hash;
	}

	internal static VolcanoFieldLayout Generate(Dictionary<string, object> p, Vector3 center, Vector3 arenaCenter, float floorRadius, IList<Vector3> players, float warn, float active)
	{
		float ringWidth = Mathf.Max(1f, (float)RiftJson.GetNum(p, "ringWidth", 5.0));
		int maxRings = Mathf.Max(1, RiftJson.GetInt(p, "maxRings", 9));
		int sectors = Mathf.Max(3, RiftJson.GetInt(p, "sectors", 12));
		int safeSpokes = Mathf.Clamp(RiftJson.GetInt(p, "safeSpokes", 3), 1, sectors);
		int safeRingMin = RiftJson.GetInt(p, "safeRingMin", 2);
		int safeRingMax = Mathf.Max(safeRingMin, RiftJson.GetInt(p, "safeRingMax", 4));
		float lavaChance = (float)RiftJson.GetNum(p, "lavaChance", 0.6);
		float maxLavaFraction = (float)RiftJson.GetNum(p, "maxLavaFraction", 0.6);
		bool innerLavaRing = RiftJson.GetBool(p, "innerLavaRing", defaultValue: true);
		int volcanoCount = RiftJson.GetInt(p, "volcanoCount", 4);
		// Adds enough rings to cover the floor from an off-centre origin: floorRadius 30, offset 5
		// and width 5 give ceil(35 / 5) = 7, capped by maxRings.
		int rings = Mathf.Max(1, Mathf.Min(maxRings, Mathf.CeilToInt((floorRadius + SwampSkillCommon.Horizontal(center, arenaCenter)) / ringWidth)));
		VolcanoFieldLayout volcanoFieldLayout = new VolcanoFieldLayout
		{
			Center = center,
			RingWidth = ringWidth,
			Rings = rings,
			Sectors = sectors,
			AngleOffset = UnityEngine.Random.Range(0f, 360f / (float)sectors),
			Warn = warn,
			Active = active,
			EruptSpeed = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "eruptSpeed", 9.0)),
			Mask = new bool[rings * sectors]
		};
		bool[] onFloor = new bool[rings * sectors];
		for (int i = 0; i < rings; i++)
		{
			for (int j = 0; j < sectors; j++)
			{
				int idx = i * sectors + j;
				// Cells whose centre lies off the floor never become lava from the random roll.
				onFloor[idx] = SwampSkillCommon.Horizontal(volcanoFieldLayout.CellCenter(i, j), arenaCenter) <= floorRadius;
				volcanoFieldLayout.Mask[idx] = onFloor[idx] && UnityEngine.Random.value < lavaChance;
			}
		}
		int spokeStart = UnityEngine.Random.Range(0, sectors);
		for (int k = 0; k < safeSpokes; k++)
		{
			// Spreads the spokes evenly with integer division: 12 sectors, 3 spokes and start 5
			// give 5, 9 and 1.
			int spoke = (spokeStart + k * sectors / safeSpokes) % sectors;
			volcanoFieldLayout.SafeSpokes.Add(spoke);
			// Starts at ring 1, so ring 0 keeps its rolled value on the spokes.
			for (int l = 1; l < rings; l++)
			{
				volcanoFieldLayout.Mask[l * sectors + spoke] = false;
			}
		}
		// Random.Range excludes its integer maximum, hence the +1; the result is clamped to
		// existing rings.
		volcanoFieldLayout.SafeRing = Mathf.Clamp(UnityEngine.Random.Range(safeRingMin, safeRingMax + 1), 0, rings - 1);
		for (int m = 0; m < sectors; m++)
		{
			volcanoFieldLayout.Mask[volcanoFieldLayout.SafeRing * sectors + m] = false;
		}
		// Applied after the safe ring, so when SafeRing clamps to 0, for example with one ring,
		// the on-floor cells of ring 0 become lava again.
		if (innerLavaRing)
		{
			for (int n = 0; n < sectors; n++)
			{
				volcanoFieldLayout.Mask[n] = onFloor[n];
			}
		}
		foreach (Vector3 player in players)
		{
			// Only players standing in an on-floor lava cell are checked, against their four
			// neighbours; side neighbours wrap around the sectors.
			if (!volcanoFieldLayout.TryCell(player, out var ring, out var sector) || !onFloor[ring * sectors + sector] || !volcanoFieldLayout.Mask[ring * sectors + sector])
			{
				continue;
			}
			int[][] neighbours = new int[4][]
			{
				new int[2] { ring, (sector + 1) % sectors },
				new int[2] { ring, (sector - 1 + sectors) % sectors },
				new int[2] { ring - 1, sector },
				new int[2] { ring + 1, sector }
			};
			bool hasSafeNeighbour = false;
			foreach (int[] neighbour in neighbours)
			{
				if (neighbour[0] >= 0 && neighbour[0] < rings && onFloor[neighbour[0] * sectors + neighbour[1]] && !volcanoFieldLayout.Mask[neighbour[0] * sectors + neighbour[1]])
				{
					hasSafeNeighbour = true;
					break;
				}
			}
			if (!hasSafeNeighbour)
			{
				// With no safe neighbour, the inner cell is cleared by preference, otherwise the
				// outer cell, if it is on the floor.
				int clearRing = ((ring > 0 && onFloor[(ring - 1) * sectors + sector]) ? (ring - 1) : ((ring + 1 < rings && onFloor[(ring + 1) * sectors + sector]) ? (ring + 1) : (-1)));
				if (clearRing >= 0)
				{
					volcanoFieldLayout.Mask[clearRing * sectors + sector] = false;
				}
			}
		}
		int floorCells = 0;
		int lavaCells = 0;
		for (int i = 0; i < onFloor.Length; i++)
		{
			if (onFloor[i])
			{
				floorCells++;
			}
			if (volcanoFieldLayout.Mask[i])
			{
				lavaCells++;
			}
		}
		// Caps lava at a fraction of floor cells: 60 floor cells at 0.6 allow at most 36.
		if (floorCells > 0 && (float)lavaCells > maxLavaFraction * (float)floorCells)
		{
			List<KeyValuePair<float, int>> candidates = new List<KeyValuePair<float, int>>();
			// Ring 0 is never trimmed when innerLavaRing is set.
			for (int ring = (innerLavaRing ? 1 : 0); ring < rings; ring++)
			{
				for (int sector = 0; sector < sectors; sector++)
				{
					if (volcanoFieldLayout.Mask[ring * sectors + sector])
					{
						// Scores each cell by its circular sector distance from the nearest safe
						// spoke plus jitter below 0.5. Sorted descending, the cells farthest from
						// spokes are cleared first; the jitter only shuffles cells at equal
						// distance.
						candidates.Add(new KeyValuePair<float, int>(volcanoFieldLayout.SpokeDistance(sector) + UnityEngine.Random.value * 0.5f, ring * sectors + sector));
					}
				}
			}
			candidates.Sort((KeyValuePair<float, int> a, KeyValuePair<float, int> b) => b.Key.CompareTo(a.Key));
			foreach (KeyValuePair<float, int> item in candidates)
			{
				if ((float)lavaCells <= maxLavaFraction * (float)floorCells)
				{
					break;
				}
				volcanoFieldLayout.Mask[item.Value] = false;
				// Keeps lavaCells current so the loop can stop and the log shows the final count.
				lavaCells--;
			}
		}
		List<Vector2Int> volcanoCells = new List<Vector2Int>();
		// Volcanoes come only from lava cells in ring 2 outward and not within 3 m of any player.
		for (int ring = 2; ring < rings; ring++)
		{
			for (int sector = 0; sector < sectors; sector++)
			{
				if (!volcanoFieldLayout.Mask[ring * sectors + sector])
				{
					continue;
				}
				Vector3 cellCenter = volcanoFieldLayout.CellCenter(ring, sector);
				bool nearPlayer = false;
				foreach (Vector3 player in players)
				{
					if (SwampSkillCommon.Horizontal(player, cellCenter) < 3f)
					{
						nearPlayer = true;
						break;
					}
				}
				if (!nearPlayer)
				{
					volcanoCells.Add(new Vector2Int(ring, sector));
				}
			}
		}
		// Fisher–Yates shuffle, so the volcanoes picked below are a random subset.
		for (int i = volcanoCells.Count - 1; i > 0; i--)
		{
			int index = UnityEngine.Random.Range(0, i + 1);
			Vector2Int swap = volcanoCells[i];
			volcanoCells[i] = volcanoCells[index];
			volcanoCells[index] = swap;
		}
		HashSet<int> usedSectors = new HashSet<int>();
		foreach (Vector2Int cell in volcanoCells)
		{
			if (volcanoFieldLayout.Volcanoes.Count >= volcanoCount)
			{
				break;
			}
			// Allows at most one volcano per sector, up to volcanoCount.
			if (usedSectors.Add(cell.y))
			{
				volcanoFieldLayout.Volcanoes.Add(cell);
			}
		}
		Plugin.Log.LogInfo($"[Rift] 용암 격자 생성: 용암 칸 {lavaCells}/{floorCells}, 안전 바큇살 시작 섹터 {spokeStart}, 안전 고리 {volcanoFieldLayout.SafeRing}, 화산 {volcanoFieldLayout.Volcanoes.Count}");
		return volcanoFieldLayout;
	}

	private float SpokeDistance(int sector)
	{
		// Sectors serves as the result with no spokes. Distance wraps around: with 12 sectors,
		// sector 1 and spoke 11 are 2 apart.
		int nearest = Sectors;
		foreach (int safeSpoke in SafeSpokes)
		{
			int diff = Mathf.Abs(sector - safeSpoke);
			nearest = Mathf.Min(nearest, Mathf.Min(diff, Sectors - diff));
		}
		return nearest;
	}

	internal string Encode()
	{
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		byte[] bytes = new byte[(Mask.Length + 7) / 8];
		for (int i = 0; i < Mask.Length; i++)
		{
			if (Mask[i])
			{
				// Packs bits least-significant first, eight per byte: an 84-cell mask becomes 11
				// bytes, or 22 hex characters.
				bytes[i >> 3] |= (byte)(1 << (i & 7));
			}
		}
		StringBuilder maskHex = new StringBuilder(bytes.Length * 2);
		foreach (byte b in bytes)
		{
			maskHex.Append(b.ToString("X2", invariantCulture));
		}
		StringBuilder volcanoText = new StringBuilder();
		for (int j = 0; j < Volcanoes.Count; j++)
		{
			if (j > 0)
			{
				volcanoText.Append(';');
			}
			volcanoText.Append(Volcanoes[j].x.ToString(invariantCulture)).Append(',').Append(Volcanoes[j].y.ToString(invariantCulture));
		}
		// Floats are written with two decimals, so a decoded AngleOffset or RingWidth can differ
		// from the generated value by rounding.
		return string.Join("|", "2", RingWidth.ToString("F2", invariantCulture), Rings.ToString(invariantCulture), Sectors.ToString(invariantCulture), AngleOffset.ToString("F2", invariantCulture), Warn.ToString("F2", invariantCulture), Active.ToString("F2", invariantCulture), EruptSpeed.ToString("F2", invariantCulture), maskHex.ToString(), volcanoText.ToString());
	}

	internal static VolcanoFieldLayout Decode(string text, Vector3 center)
	{
		try
		{
			CultureInfo invariantCulture = CultureInfo.InvariantCulture;
			string[] fields = text.Split('|');
			// Only version "2" with at least 10 fields or version "1" with at least 9 fields is
			// accepted; anything else throws into the catch below.
			bool isV2 = fields.Length != 0 && fields[0] == "2";
			// Version 1 has no EruptSpeed field; shift moves the later field indices to match.
			if ((!isV2 || fields.Length < 10) && (fields.Length < 9 || !(fields[0] == "1")))
			{
				throw new FormatException("형식 버전/필드 수");
			}
			int shift = (isV2 ? 1 : 0);
			VolcanoFieldLayout volcanoFieldLayout = new VolcanoFieldLayout
			{
				Center = center,
				RingWidth = float.Parse(fields[1], invariantCulture),
				Rings = int.Parse(fields[2], invariantCulture),
				Sectors = int.Parse(fields[3], invariantCulture),
				AngleOffset = float.Parse(fields[4], invariantCulture),
				Warn = float.Parse(fields[5], invariantCulture),
				Active = float.Parse(fields[6], invariantCulture),
				EruptSpeed = (isV2 ? Mathf.Max(0.1f, float.Parse(fields[7], invariantCulture)) : 9f)
			};
			// Validates the grid size before the mask array is allocated from it.
			if (volcanoFieldLayout.Rings < 1 || volcanoFieldLayout.Sectors < 3 || volcanoFieldLayout.RingWidth <= 0f)
			{
				throw new FormatException("격자 크기");
			}
			volcanoFieldLayout.Mask = new bool[volcanoFieldLayout.Rings * volcanoFieldLayout.Sectors];
			string maskHex = fields[7 + shift];
			// The hex length must match the grid exactly, e.g. 7 rings × 12 sectors = 84 cells
			// need 22 characters.
			if (maskHex.Length != (volcanoFieldLayout.Mask.Length + 7) / 8 * 2)
			{
				throw new FormatException("마스크 길이");
			}
			for (int i = 0; i < volcanoFieldLayout.Mask.Length; i++)
			{
				int maskByte = int.Parse(maskHex.Substring((i >> 3) * 2, 2), NumberStyles.HexNumber, invariantCulture);
				volcanoFieldLayout.Mask[i] = (maskByte & (1 << (i & 7))) != 0;
			}
			if (fields[8 + shift].Length > 0)
			{
				string[] pairs = fields[8 + shift].Split(';');
				foreach (string pair in pairs)
				{
					string[] parts = pair.Split(',');
					int ring = int.Parse(parts[0], invariantCulture);
					int sector = int.Parse(parts[1], invariantCulture);
					// Out-of-range volcano cells are dropped, while a malformed pair, such as one
					// without a comma, throws and the whole layout is rejected.
					if (ring >= 0 && ring < volcanoFieldLayout.Rings && sector >= 0 && sector < volcanoFieldLayout.Sectors)
					{
						volcanoFieldLayout.Volcanoes.Add(new Vector2Int(ring, sector));
					}
				}
			}
			return volcanoFieldLayout;
		}
		catch (Exception ex)
		{
			// Any failure yields null, so callers must handle a missing layout.
			Plugin.Log.LogWarning("[Rift] 용암 격자 해석 실패 - 표시를 생략합니다: " + ex.Message);
			return null;
		}
	}
}
