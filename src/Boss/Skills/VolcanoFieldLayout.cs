using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>
/// A polar grid of rings by sectors around Center. Mask holds ring * Sectors + sector, true meaning
/// a lava cell.
/// </summary>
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

	internal bool[] Mask;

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
		float num = ((float)ring + 0.5f) * RingWidth;
		float num2 = (AngleOffset + ((float)sector + 0.5f) * SectorDeg) * ((float)Math.PI / 180f);
		return new Vector3(Center.x + Mathf.Cos(num2) * num, Center.y, Center.z + Mathf.Sin(num2) * num);
	}

	internal bool TryCell(Vector3 pos, out int ring, out int sector)
	{
		Vector2 vector = new Vector2(pos.x - Center.x, pos.z - Center.z);
		// The ring can equal or exceed Rings past the outer edge, and TryCell then returns false;
		// the sector is still filled in.
		ring = Mathf.FloorToInt(vector.magnitude / RingWidth);
		float num = Mathf.Atan2(vector.y, vector.x) * 57.29578f;
		// Repeat wraps the angle into [0, 360). The Min guards against float rounding producing a
		// sector equal to Sectors.
		sector = Mathf.Min(Sectors - 1, Mathf.FloorToInt(Mathf.Repeat(num - AngleOffset, 360f) / SectorDeg));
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
		// Lava erupts outward like a wave. For example, Warn 2, RingWidth 5, speed 9 gives ring 0
		// at 2 + 2.5/9 ≈ 2.28 s and ring 2 at 2 + 12.5/9 ≈ 3.39 s.
		return Warn + ((float)ring + 0.5f) * RingWidth / Mathf.Max(0.1f, EruptSpeed);
	}

	internal float MaxEruptDelay()
	{
		// The outermost ring erupts last; the delay does not depend on the sector.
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
		// A hash over size and mask, used to compare layouts. Overflow wraps silently, since C# is
		// unchecked by default.
		int num = 17 + Rings * 31 + Sectors;
		for (int i = 0; i < Mask.Length; i++)
		{
			num = num * 31 + (Mask[i] ? 1 : 0);
		}
		return num;
	}

	internal static VolcanoFieldLayout Generate(Dictionary<string, object> p, Vector3 center, Vector3 arenaCenter, float floorRadius, IList<Vector3> players, float warn, float active)
	{
		float num = Mathf.Max(1f, (float)RiftJson.GetNum(p, "ringWidth", 5.0));
		int num2 = Mathf.Max(1, RiftJson.GetInt(p, "maxRings", 9));
		int num3 = Mathf.Max(3, RiftJson.GetInt(p, "sectors", 12));
		int num4 = Mathf.Clamp(RiftJson.GetInt(p, "safeSpokes", 3), 1, num3);
		int num5 = RiftJson.GetInt(p, "safeRingMin", 2);
		int num6 = Mathf.Max(num5, RiftJson.GetInt(p, "safeRingMax", 4));
		float num7 = (float)RiftJson.GetNum(p, "lavaChance", 0.6);
		float num8 = (float)RiftJson.GetNum(p, "maxLavaFraction", 0.6);
		bool flag = RiftJson.GetBool(p, "innerLavaRing", defaultValue: true);
		int num9 = RiftJson.GetInt(p, "volcanoCount", 4);
		// The ring count covers the floor as seen from a centre that may be off the arena centre.
		// For example, floorRadius 30 and offset 4 with ringWidth 5 gives ceil(34/5) = 7, capped
		// at maxRings.
		int num10 = Mathf.Max(1, Mathf.Min(num2, Mathf.CeilToInt((floorRadius + SwampSkillCommon.Horizontal(center, arenaCenter)) / num)));
		VolcanoFieldLayout volcanoFieldLayout = new VolcanoFieldLayout
		{
			Center = center,
			RingWidth = num,
			Rings = num10,
			Sectors = num3,
			AngleOffset = UnityEngine.Random.Range(0f, 360f / (float)num3),
			Warn = warn,
			Active = active,
			EruptSpeed = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "eruptSpeed", 9.0)),
			Mask = new bool[num10 * num3]
		};
		bool[] array = new bool[num10 * num3];
		for (int i = 0; i < num10; i++)
		{
			for (int j = 0; j < num3; j++)
			{
				int num11 = i * num3 + j;
				// Cells whose centre falls off the arena floor can never become lava.
				array[num11] = SwampSkillCommon.Horizontal(volcanoFieldLayout.CellCenter(i, j), arenaCenter) <= floorRadius;
				volcanoFieldLayout.Mask[num11] = array[num11] && UnityEngine.Random.value < num7;
			}
		}
		int num12 = UnityEngine.Random.Range(0, num3);
		for (int k = 0; k < num4; k++)
		{
			// Safe spokes are spread evenly. For example, 12 sectors with 3 spokes gives the start
			// sector plus 0, 4 and 8.
			int num13 = (num12 + k * num3 / num4) % num3;
			volcanoFieldLayout.SafeSpokes.Add(num13);
			// Ring 0 is left out of the spoke clearing, so the inner ring is controlled only by
			// innerLavaRing.
			for (int l = 1; l < num10; l++)
			{
				volcanoFieldLayout.Mask[l * num3 + num13] = false;
			}
		}
		// The ring draw is clamped into the grid, so a small arena may force the safe ring down to
		// ring 0.
		volcanoFieldLayout.SafeRing = Mathf.Clamp(UnityEngine.Random.Range(num5, num6 + 1), 0, num10 - 1);
		for (int m = 0; m < num3; m++)
		{
			volcanoFieldLayout.Mask[volcanoFieldLayout.SafeRing * num3 + m] = false;
		}
		if (flag)
		{
			for (int n = 0; n < num3; n++)
			{
				// This runs after the safe spokes and safe ring are cleared, so it can make ring 0
				// lava again even when ring 0 is the safe ring.
				volcanoFieldLayout.Mask[n] = array[n];
			}
		}
		foreach (Vector3 player in players)
		{
			// A player standing on lava with no non-lava neighbour gets the cell beside it in the
			// same sector cleared, so every player has an escape next to them.
			if (!volcanoFieldLayout.TryCell(player, out var ring, out var sector) || !array[ring * num3 + sector] || !volcanoFieldLayout.Mask[ring * num3 + sector])
			{
				continue;
			}
			int[][] array2 = new int[4][]
			{
				new int[2] { ring, (sector + 1) % num3 },
				new int[2] { ring, (sector - 1 + num3) % num3 },
				new int[2] { ring - 1, sector },
				new int[2] { ring + 1, sector }
			};
			bool flag2 = false;
			int[][] array3 = array2;
			foreach (int[] array4 in array3)
			{
				if (array4[0] >= 0 && array4[0] < num10 && array[array4[0] * num3 + array4[1]] && !volcanoFieldLayout.Mask[array4[0] * num3 + array4[1]])
				{
					flag2 = true;
					break;
				}
			}
			if (!flag2)
			{
				int num14 = ((ring > 0 && array[(ring - 1) * num3 + sector]) ? (ring - 1) : ((ring + 1 < num10 && array[(ring + 1) * num3 + sector]) ? (ring + 1) : (-1)));
				if (num14 >= 0)
				{
					volcanoFieldLayout.Mask[num14 * num3 + sector] = false;
				}
			}
		}
		int num15 = 0;
		int num16 = 0;
		for (int num17 = 0; num17 < array.Length; num17++)
		{
			if (array[num17])
			{
				num15++;
			}
			if (volcanoFieldLayout.Mask[num17])
			{
				num16++;
			}
		}
		// Above maxLavaFraction of the floor cells, lava is removed from the cells farthest from
		// any safe spoke first, with a 0.5 random jitter to break ties.
		if (num15 > 0 && (float)num16 > num8 * (float)num15)
		{
			List<KeyValuePair<float, int>> list = new List<KeyValuePair<float, int>>();
			// Ring 0 is skipped when the inner ring is forced to lava, so the cap cannot remove
			// it.
			for (int num18 = (flag ? 1 : 0); num18 < num10; num18++)
			{
				for (int num19 = 0; num19 < num3; num19++)
				{
					if (volcanoFieldLayout.Mask[num18 * num3 + num19])
					{
						list.Add(new KeyValuePair<float, int>(volcanoFieldLayout.SpokeDistance(num19) + UnityEngine.Random.value * 0.5f, num18 * num3 + num19));
					}
				}
			}
			list.Sort((KeyValuePair<float, int> a, KeyValuePair<float, int> b) => b.Key.CompareTo(a.Key));
			foreach (KeyValuePair<float, int> item in list)
			{
				if ((float)num16 <= num8 * (float)num15)
				{
					break;
				}
				volcanoFieldLayout.Mask[item.Value] = false;
				num16--;
			}
		}
		List<Vector2Int> list2 = new List<Vector2Int>();
		// Volcanoes sit only on lava cells in ring 2 or further out, and never within 3 m of a
		// player.
		for (int num20 = 2; num20 < num10; num20++)
		{
			for (int num21 = 0; num21 < num3; num21++)
			{
				if (!volcanoFieldLayout.Mask[num20 * num3 + num21])
				{
					continue;
				}
				Vector3 b2 = volcanoFieldLayout.CellCenter(num20, num21);
				bool flag3 = false;
				foreach (Vector3 player2 in players)
				{
					if (SwampSkillCommon.Horizontal(player2, b2) < 3f)
					{
						flag3 = true;
						break;
					}
				}
				if (!flag3)
				{
					list2.Add(new Vector2Int(num20, num21));
				}
			}
		}
		// A Fisher–Yates shuffle; after it, at most one volcano is placed per sector.
		for (int num22 = list2.Count - 1; num22 > 0; num22--)
		{
			int index = UnityEngine.Random.Range(0, num22 + 1);
			Vector2Int vector2Int = list2[num22];
			list2[num22] = list2[index];
			list2[index] = vector2Int;
		}
		HashSet<int> hashSet = new HashSet<int>();
		foreach (Vector2Int item2 in list2)
		{
			if (volcanoFieldLayout.Volcanoes.Count >= num9)
			{
				break;
			}
			if (hashSet.Add(item2.y))
			{
				volcanoFieldLayout.Volcanoes.Add(item2);
			}
		}
		Plugin.Log.LogInfo((object)$"[Rift] 용암 격자 생성: 용암 칸 {num16}/{num15}, 안전 바큇살 시작 섹터 {num12}, 안전 고리 {volcanoFieldLayout.SafeRing}, 화산 {volcanoFieldLayout.Volcanoes.Count}");
		return volcanoFieldLayout;
	}

	private float SpokeDistance(int sector)
	{
		int num = Sectors;
		foreach (int safeSpoke in SafeSpokes)
		{
			int num2 = Mathf.Abs(sector - safeSpoke);
			num = Mathf.Min(num, Mathf.Min(num2, Sectors - num2));
		}
		return num;
	}

	internal string Encode()
	{
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		byte[] array = new byte[(Mask.Length + 7) / 8];
		for (int i = 0; i < Mask.Length; i++)
		{
			if (Mask[i])
			{
				// The bits are packed least-significant first, eight cells per byte, and written
				// as two-digit hex.
				array[i >> 3] |= (byte)(1 << (i & 7));
			}
		}
		StringBuilder stringBuilder = new StringBuilder(array.Length * 2);
		byte[] array2 = array;
		foreach (byte b in array2)
		{
			stringBuilder.Append(b.ToString("X2", invariantCulture));
		}
		StringBuilder stringBuilder2 = new StringBuilder();
		for (int j = 0; j < Volcanoes.Count; j++)
		{
			if (j > 0)
			{
				stringBuilder2.Append(';');
			}
			stringBuilder2.Append(Volcanoes[j].x.ToString(invariantCulture)).Append(',').Append(Volcanoes[j].y.ToString(invariantCulture));
		}
		// Version 2 format:
		// RingWidth|Rings|Sectors|AngleOffset|Warn|Active|EruptSpeed|maskHex|volcanoes, with
		// volcanoes written as "ring,sector" pairs joined by ';'. The floats use F2, so a decoded
		// value may differ slightly from the generated one.
		return string.Join("|", "2", RingWidth.ToString("F2", invariantCulture), Rings.ToString(invariantCulture), Sectors.ToString(invariantCulture), AngleOffset.ToString("F2", invariantCulture), Warn.ToString("F2", invariantCulture), Active.ToString("F2", invariantCulture), EruptSpeed.ToString("F2", invariantCulture), stringBuilder.ToString(), stringBuilder2.ToString());
	}

	internal static VolcanoFieldLayout Decode(string text, Vector3 center)
	{
		try
		{
			CultureInfo invariantCulture = CultureInfo.InvariantCulture;
			string[] array = text.Split('|');
			bool flag = array.Length != 0 && array[0] == "2";
			// Version 1 has no EruptSpeed field; num shifts the later field indices to match.
			if ((!flag || array.Length < 10) && (array.Length < 9 || !(array[0] == "1")))
			{
				throw new FormatException("형식 버전/필드 수");
			}
			int num = (flag ? 1 : 0);
			VolcanoFieldLayout volcanoFieldLayout = new VolcanoFieldLayout
			{
				Center = center,
				RingWidth = float.Parse(array[1], invariantCulture),
				Rings = int.Parse(array[2], invariantCulture),
				Sectors = int.Parse(array[3], invariantCulture),
				AngleOffset = float.Parse(array[4], invariantCulture),
				Warn = float.Parse(array[5], invariantCulture),
				Active = float.Parse(array[6], invariantCulture),
				EruptSpeed = (flag ? Mathf.Max(0.1f, float.Parse(array[7], invariantCulture)) : 9f)
			};
			if (volcanoFieldLayout.Rings < 1 || volcanoFieldLayout.Sectors < 3 || volcanoFieldLayout.RingWidth <= 0f)
			{
				throw new FormatException("격자 크기");
			}
			volcanoFieldLayout.Mask = new bool[volcanoFieldLayout.Rings * volcanoFieldLayout.Sectors];
			string text2 = array[7 + num];
			// The mask length must match the grid exactly: 2 hex characters per 8 cells, rounded
			// up.
			if (text2.Length != (volcanoFieldLayout.Mask.Length + 7) / 8 * 2)
			{
				throw new FormatException("마스크 길이");
			}
			for (int i = 0; i < volcanoFieldLayout.Mask.Length; i++)
			{
				int num2 = int.Parse(text2.Substring((i >> 3) * 2, 2), NumberStyles.HexNumber, invariantCulture);
				volcanoFieldLayout.Mask[i] = (num2 & (1 << (i & 7))) != 0;
			}
			if (array[8 + num].Length > 0)
			{
				string[] array2 = array[8 + num].Split(';');
				foreach (string text3 in array2)
				{
					string[] array3 = text3.Split(',');
					int num3 = int.Parse(array3[0], invariantCulture);
					int num4 = int.Parse(array3[1], invariantCulture);
					// Volcanoes outside the grid are skipped rather than failing the whole decode.
					if (num3 >= 0 && num3 < volcanoFieldLayout.Rings && num4 >= 0 && num4 < volcanoFieldLayout.Sectors)
					{
						volcanoFieldLayout.Volcanoes.Add(new Vector2Int(num3, num4));
					}
				}
			}
			return volcanoFieldLayout;
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning((object)("[Rift] 용암 격자 해석 실패 - 표시를 생략합니다: " + ex.Message));
			// Any parse error returns null, and the caller must handle that.
			return null;
		}
	}
}
