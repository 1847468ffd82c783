/*
 * Draws the client-side visuals for a boss chain mechanic: a sky bracket, a per-slot bind with a
 * chain, a following shackle, a contact ring and a countdown, and beams that strike the marked
 * player. Numbered events arrive through Event and build or tear down state held in static
 * collections. Bind views are keyed by slot and beams are kept in a list. A single persistent
 * ChainsDriver MonoBehaviour then animates everything each frame and expires stale entries. Chain
 * state stored on the boss ZDO is read by Poll to rebuild views after a join, and by Guide to
 * decide which banner the local player sees. The Closed set stops Poll from rebuilding chains that
 * already ended.
 */
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;
using static Rift.Boss.Skills.PlainsSkillCommon;
using static Rift.Boss.Skills.SwampSkillCommon;

namespace Rift.VFX
{
	// Chains of Fate (berserk special). A ChainSky bracket appears over the boss.
	// Everyone sees a floor seal and bind marker under the marked player. A 6-knot
	// chain runs from the anchor to that player, and the shackle follows them.
	// A contact ring fills while other players stand close. A countdown shows over
	// the player, then a beam strikes them. Guidance banners tell players what to
	// do. Running chains are recovered from the boss ZDO on join or rejoin.
	internal static class PlainsChainsVFX
	{
		private static readonly Color Teal = new Color(0.2f, 1f, 0.9f, 1f);
		/// <summary>
		/// Countdown colour once five or fewer seconds remain.
		/// </summary>
		private static readonly Color Red = new Color(1f, 0.35f, 0.25f, 1f);
		/// <summary>
		/// One view per slot, created lazily by GetView and removed by End, by the driver's timeout
		/// or by Shutdown.
		/// </summary>
		private static readonly Dictionary<int, SlotView> Views = new Dictionary<int, SlotView>();
		/// <summary>
		/// Live beams; UpdateBeams drops each one when its duration passes or its root is gone.
		/// </summary>
		private static readonly List<BeamView> Beams = new List<BeamView>();
		/// <summary>
		/// Keys of chains ended locally, formed as EndMs * 4 + slot (e.g. EndMs 120000, slot 2
		/// gives 480002). Poll skips them even while the ZDO string still lists them.
		/// </summary>
		private static readonly HashSet<long> Closed = new HashSet<long>();
		/// <summary>
		/// At most one bracket is tracked, because Sky destroys the previous one before spawning.
		/// </summary>
		private static GameObject _sky;
		/// <summary>
		/// Single per-frame updater, created once by Driver; its Owner is repointed on every event.
		/// </summary>
		private static ChainsDriver _driver;
		/// <summary>
		/// End time from the latest Begin; Shutdown uses it to close slots 0 to 2.
		/// </summary>
		private static long _lastEndMs;
		/// <summary>
		/// Time.time when the local player was last marked. It starts far in the past so the time
		/// windows in Guide fail until a first mark.
		/// </summary>
		private static float _boundSeen = -999f;
		private static Font _font;

		private sealed class SlotView
		{
			internal int Slot;
			internal long PlayerId;
			/// <summary>
			/// Absolute end in NowMs milliseconds; the driver discards the view 5 s after this.
			/// </summary>
			internal long EndMs;
			/// <summary>
			/// Floor point used for the shackle, chain end and countdown whenever the marked player
			/// cannot be found.
			/// </summary>
			internal Vector3 Fix;
			internal Vector3 Anchor;
			/// <summary>
			/// Set by Link or Poll; BuildBind does nothing until it is true.
			/// </summary>
			internal bool HasAnchor;
			internal GameObject BindRoot; // anchor marker
			internal GameObject Shackle;  // separate so it can follow the player
			internal LineRenderer Chain;
			internal LineRenderer RingOuter;
			internal LineRenderer RingInner;
			/// <summary>
			/// Kept even when there are no rings, so UpdateContact can push it into the contact
			/// shader.
			/// </summary>
			internal float Prog;          // current fill 0..1 (for material refresh)
			internal float Radius = 1.5f;
			internal Renderer ContactBundle;
			internal TextMesh Count;
			/// <summary>
			/// LastTouch and LastFill cache the last values sent to the shader, and LastShown the
			/// last countdown second, so updates only happen on change.
			/// </summary>
			internal float LastTouch = -1f;
			internal float LastFill = -1f;
			internal int LastShown = -1;
			internal float Hold = -1f;
		}

		private sealed class BeamView
		{
			internal int Slot;
			internal GameObject Root;
			internal Transform Beam;
			internal Transform Core;
			internal LineRenderer LineA;
			internal LineRenderer LineB;
			internal float Start;
			internal float Duration;
			/// <summary>
			/// Beam end used when the slot's view or its player is missing.
			/// </summary>
			internal Vector3 FallbackTarget;
			/// <summary>
			/// Guarantees the impact burst spawns once per beam.
			/// </summary>
			internal bool Impact;
		}

		/// <summary>
		/// Routes events 120 to 127. For most of them id is the chain slot; for 126 it is a guide
		/// text index. Only 120 returns an object.
		/// </summary>
		internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
		{
			if (owner == null) return null;
			switch (type)
			{
				case 120: return Sky(owner, pos, f);
				case 121: Begin(owner, id, pos, f); return null;
				case 122: Link(owner, id, pos, f); return null;
				case 123: Progress(id, f); return null;
				case 124: End(owner, id, pos, f); return null;
				case 125: Beam(owner, id, pos, f); return null;
				case 126: Guide(owner, id, f); return null;
				case 127: Shutdown(); return null;
			}
			return null;
		}

		private static GameObject Sky(BossPhaseController owner, Vector3 bossPos, float cast)
		{
			Driver(owner);
			if (_sky != null) Object.Destroy(_sky);
			// Within 160 m, plays the wrath sound, or a ground burst if PlayWrath returns false.
			if (PlainsVFX.NearLocal(bossPos, 160f) && !YagluthAudio.PlayWrath(bossPos)) ProceduralAudio.PlayGroundBurstSfx(bossPos, 1f);
			if (GameCamera.instance != null) GameCamera.instance.AddShake(bossPos, 60f, 1f, false);
			// Height of the bracket above the boss comes from tuning, 12 m by default.
			float height = (float)RiftJson.GetNum(owner.PhaseParams("plains_berserk"), "chainSkyHeight", 12d);
			Vector3 sky = bossPos + Vector3.up * height;
			GameObject prefab = PlainsBundle.Get("Plains_ChainSkyCircle");
			if (prefab != null)
			{
				_sky = Object.Instantiate(prefab, sky, Quaternion.identity);
				foreach (ParticleSystem ps in _sky.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
			}
			else
			{
				_sky = new GameObject("Rift_ChainSkyFallback");
				_sky.transform.position = sky;
				PlainsVFX.NewRing(_sky.transform, "outer", 0.4f, PlainsVFX.DeepRed).transform.localScale = new Vector3(6f, 1f, 6f);
				PlainsVFX.NewRing(_sky.transform, "inner", 0.3f, PlainsVFX.Orange).transform.localScale = new Vector3(3.5f, 1f, 3.5f);
			}
			// Timed destroy after 60 s; Unity's null comparison on _sky then reports it gone.
			Object.Destroy(_sky, 60f);
			return _sky;
		}

		private static void Begin(BossPhaseController owner, int slot, Vector3 fix, float seconds)
		{
			Driver(owner);
			// Default end from the event's duration, replaced below when the ZDO already holds
			// this slot.
			long end = NowMs() + (long)(seconds * 1000f);
			long pid = 0;
			ChainSlot found;
			// A slot persisted on the boss ZDO supplies both the player and the end time, so every
			// client agrees on them.
			bool havePersisted = TryZdoSlot(owner, slot, out found);
			if (havePersisted) { pid = found.PlayerId; end = found.EndMs; }
			else
			{
				// Without ZDO data, the closest player strictly within 3 m of the floor point is
				// taken; none leaves pid at 0.
				Player near = NearestPlayer(fix, 3f);
				if (near != null) pid = near.GetPlayerID();
			}
			_lastEndMs = end;
			SlotView v = GetView(slot);
			v.PlayerId = pid;
			v.EndMs = end;
			v.Fix = fix;
			if (PlainsVFX.NearLocal(fix, 120f)) ProceduralAudio.PlayGroundBurstSfx(fix, 0.6f);
			Vector3 marker = FloorFx.Marker(fix);
			GameObject erupt = PlainsBundle.Get("Plains_ChainErupt");
			if (erupt != null)
			{
				GameObject gv = Object.Instantiate(erupt, marker, Quaternion.identity);
				foreach (ParticleSystem ps in gv.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
				Object.Destroy(gv, 3f);
			}
			else ProceduralVFX.CreateExpandingRing(owner, marker, 0.5f, 2.2f, Teal, 0.9f, 0.1f, 0f);
			Player local = Player.m_localPlayer;
			// Only the marked client starts local handling and stamps _boundSeen for Guide.
			if (local != null && pid != 0 && local.GetPlayerID() == pid)
			{
				PlainsChainsLocal.Begin(owner, fix, end);
				_boundSeen = Time.time;
			}
			// Builds nothing until Link supplies the anchor, so Begin and Link may arrive in
			// either order.
			BuildBind(v);
		}

		private static void Link(BossPhaseController owner, int slot, Vector3 anchor, float seconds)
		{
			Driver(owner);
			SlotView v = GetView(slot);
			v.Anchor = anchor; v.HasAnchor = true;
			// Keeps an end time already set by Begin or Poll.
			if (v.EndMs == 0) v.EndMs = NowMs() + (long)(seconds * 1000f);
			BuildBind(v);
		}

		private static SlotView GetView(int slot)
		{
			SlotView v;
			if (!Views.TryGetValue(slot, out v)) Views[slot] = v = new SlotView { Slot = slot };
			return v;
		}

		private static void BuildBind(SlotView v)
		{
			// Returns when already built, when there is no anchor, or when neither a player nor a
			// floor point is known (&& binds tighter than ||).
			if (v.BindRoot != null || !v.HasAnchor || v.PlayerId == 0 && v.Fix == Vector3.zero) return;
			Vector3 marker = FloorFx.Marker(v.Anchor);
			GameObject bind = PlainsBundle.Get("Plains_ChainBind");
			if (bind != null)
			{
				v.BindRoot = Object.Instantiate(bind, marker, Quaternion.identity);
				Transform ch = v.BindRoot.transform.Find("Chain");
				Transform sh = v.BindRoot.transform.Find("Shackle");
				v.Chain = ch != null ? ch.GetComponent<LineRenderer>() : null;
				// The shackle is unparented, keeping its world position, so it can follow the
				// player independently; DestroyView must therefore destroy it separately.
				if (sh != null) { sh.SetParent(null, true); v.Shackle = sh.gameObject; }
				Transform cont = v.BindRoot.transform.Find("Contact");
				if (cont != null)
				{
					v.ContactBundle = cont.GetComponentInChildren<Renderer>();
					// The prefab contact is scaled relative to 1.5, e.g. a tuned radius of 3
					// doubles it. The radius never goes below 0.5.
					cont.localScale *= Mathf.Max(0.5f, (float)RiftJson.GetNum(OwnerParams(), "chainContactRadius", 1.5)) / 1.5f;
				}
			}
			else
			{
				v.BindRoot = new GameObject("Rift_ChainBindFallback");
				v.BindRoot.transform.position = marker;
				PlainsVFX.NewRing(v.BindRoot.transform, "anchor", 0.12f, Teal).transform.localScale = new Vector3(0.6f, 1f, 0.6f);
				v.Shackle = new GameObject("Rift_ChainShackleFallback");
				PlainsVFX.NewRing(v.Shackle.transform, "shackle", 0.1f, Teal).transform.localScale = new Vector3(0.6f, 1f, 0.6f);
			}
			v.Radius = Mathf.Max(0.5f, (float)RiftJson.GetNum(OwnerParams(), "chainContactRadius", 1.5));
			// Procedural rings are made only when the prefab gives no contact renderer. The inner
			// fill starts at near-zero scale and is grown by Progress.
			if (v.ContactBundle == null)
			{
				v.RingOuter = PlainsVFX.NewRing(v.BindRoot.transform, "contactRing", 0.12f, new Color(Teal.r, Teal.g, Teal.b, 0.8f));
				v.RingOuter.transform.localScale = new Vector3(v.Radius, 1f, v.Radius);
				v.RingInner = PlainsVFX.NewRing(v.BindRoot.transform, "contactFill", 0.2f, new Color(1f, 0.85f, 0.3f, 0.9f));
				v.RingInner.transform.localScale = new Vector3(0.01f, 1f, 0.01f);
			}
			if (v.Chain == null)
			{
				GameObject lr = new GameObject("chain");
				lr.transform.SetParent(v.BindRoot.transform, false);
				v.Chain = lr.AddComponent<LineRenderer>();
				v.Chain.useWorldSpace = true;
				v.Chain.startWidth = v.Chain.endWidth = 0.08f;
				v.Chain.sharedMaterial = PlainsVFX.LineMat();
				v.Chain.startColor = v.Chain.endColor = Teal;
			}
			v.Chain.useWorldSpace = true;
			// Six points, matching the knot loop in UpdateView.
			v.Chain.positionCount = 6;
			if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
			// Parented with world transform kept, so the 0.06 scale stays a world scale.
			// UpdateView moves it above the player every frame.
			GameObject cg = new GameObject("count");
			cg.transform.localScale = Vector3.one * 0.06f;
			v.Count = cg.AddComponent<TextMesh>();
			v.Count.font = _font; v.Count.fontSize = 100; v.Count.anchor = TextAnchor.LowerCenter; v.Count.alignment = TextAlignment.Center;
			cg.GetComponent<MeshRenderer>().sharedMaterial = _font.material;
			cg.transform.SetParent(v.BindRoot.transform, true);
		}

		// Latest plains_berserk tuning (contact radius).
		private static Dictionary<string, object> OwnerParams()
		{
			// Null when there is no driver or owner.
			return _driver != null && _driver.Owner != null ? _driver.Owner.PhaseParams("plains_berserk") : null;
		}

		private static void Progress(int slot, float progress)
		{
			SlotView v;
			if (!Views.TryGetValue(slot, out v)) return;
			progress = Mathf.Clamp01(progress);
			v.Prog = progress;
			if (v.RingOuter == null || v.RingInner == null) return;
			// Fill radius is radius times progress, e.g. 1.5 × 0.4 gives 0.6, floored at 0.01 so
			// the ring never collapses.
			float r = Mathf.Max(0.01f, v.Radius * progress);
			v.RingInner.transform.localScale = new Vector3(r, 1f, r);
			Color c = Color.Lerp(new Color(Teal.r, Teal.g, Teal.b, 0.8f), new Color(1f, 0.85f, 0.3f, 1f), progress);
			v.RingOuter.startColor = v.RingOuter.endColor = c;
			// Outer ring width grows from 0.12 to 0.24 as progress goes from 0 to 1.
			v.RingOuter.startWidth = v.RingOuter.endWidth = 0.12f + 0.12f * progress;
		}

		private static void End(BossPhaseController owner, int slot, Vector3 pos, float f)
		{
			// A negative f ends the chain without the break sound or burst.
			if (f >= 0f)
			{
				if (PlainsVFX.NearLocal(pos, 120f)) ProceduralAudio.PlayGroundBurstSfx(pos, 0.5f);
				GameObject burst = PlainsBundle.Get("Plains_ChainBreak");
				if (burst != null)
				{
					GameObject go = Object.Instantiate(burst, FloorFx.Marker(pos), Quaternion.identity);
					foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
					Object.Destroy(go, 3f);
				}
				else ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(pos), 0.3f, 2.5f, Teal, 0.6f, 0.1f, 0f);
			}
			SlotView v;
			if (Views.TryGetValue(slot, out v))
			{
				// Recorded before removal so a later Poll cannot rebuild this chain from ZDO data.
				Closed.Add(v.EndMs * 4 + slot);
				// Ends local handling only if the local player was the marked one.
				Local(v, false);
				DestroyView(v);
				Views.Remove(slot);
			}
		}

		private static void Local(SlotView v, bool notify)
		{
			Player local = Player.m_localPlayer;
			if (local != null && v.PlayerId != 0 && local.GetPlayerID() == v.PlayerId) PlainsChainsLocal.End();
		}

		/// <summary>
		/// The count text and the detached shackle are destroyed explicitly alongside the bind
		/// root.
		/// </summary>
		private static void DestroyView(SlotView v)
		{
			if (v.BindRoot != null) Object.Destroy(v.BindRoot);
			if (v.Shackle != null) Object.Destroy(v.Shackle);
			if (v.Count != null) Object.Destroy(v.Count.gameObject);
		}

		private static void Beam(BossPhaseController owner, int slot, Vector3 target, float seconds)
		{
			Driver(owner);
			if (PlainsVFX.NearLocal(target, 120f)) ProceduralAudio.PlayGroundBurstSfx(target, 0.8f);
			// Duration is at least 0.6 s, so the final 0.6 s impact window always fits.
			BeamView b = new BeamView { Slot = slot, Start = Time.time, Duration = Mathf.Max(0.6f, seconds), FallbackTarget = target };
			GameObject prefab = PlainsBundle.Get("Plains_ChainBeam");
			if (prefab != null)
			{
				// Spawned at the boss; UpdateBeams sets its position and orientation every frame.
				b.Root = Object.Instantiate(prefab, owner.transform.position, Quaternion.identity);
				b.Beam = b.Root.transform.Find("Beam");
				b.Core = b.Root.transform.Find("Core");
				foreach (ParticleSystem ps in b.Root.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
			}
			// Line fallback when the prefab is missing or lacks a Beam child; any prefab root is
			// reused as the parent.
			if (b.Beam == null)
			{
				if (b.Root == null) b.Root = new GameObject("Rift_ChainBeamFallback");
				b.LineA = NewBeamLine(b.Root.transform, 0.5f, new Color(1f, 0.55f, 0.1f, 0.9f));
				b.LineB = NewBeamLine(b.Root.transform, 0.15f, new Color(1f, 1f, 0.85f, 1f));
			}
			Beams.Add(b);
		}

		private static LineRenderer NewBeamLine(Transform parent, float width, Color c)
		{
			GameObject go = new GameObject("beam");
			go.transform.SetParent(parent, false);
			LineRenderer lr = go.AddComponent<LineRenderer>();
			lr.useWorldSpace = true; lr.positionCount = 2;
			lr.startWidth = lr.endWidth = width;
			lr.sharedMaterial = PlainsVFX.LineMat();
			lr.startColor = lr.endColor = c;
			return lr;
		}

		// --- guidance banners (shown for at least 5s) ---

		private static void Guide(BossPhaseController owner, int index, float f)
		{
			// Index into FrostKeys; banners show only to a local player inside the arena.
			if (index < 0 || index >= RiftPlainsTexts.FrostKeys.Length || !PlainsRageVFX.LocalInArena(owner)) return;
			string key = RiftPlainsTexts.FrostKeys[index];
			bool bound = LocalBound(owner);
			// The free-player order is shown only to unbound players.
			if (key == "rift_chains_guide_free") { if (bound) return; }
			else if (key == "rift_chains_guide_bound" || key == "rift_chains_guide_solo")
			{
				if (!bound && Time.time - _boundSeen > 3f) return; // joined while marked -> no stale order
			}
			else if (key == "rift_chains_beam_hit") { if (!LocalHitByBeam(owner) && Time.time - _boundSeen > 30f) return; }
			else if (key != "rift_chains_released") return;
			// A non-negative f is rounded and passed into the text.
			string text = f >= 0f ? RiftPlainsTexts.Get(key, Mathf.RoundToInt(f)) : RiftPlainsTexts.Get(key);
			// Display time is tuned, 6 s by default, and never below 5 s.
			float show = Mathf.Max(5f, (float)RiftJson.GetNum(owner.PhaseParams("plains_berserk"), "chainGuideSeconds", 6));
			RiftCenterBanner.Show(text, show, false);
		}

		private static List<ChainSlot> ZdoSlots(BossPhaseController owner)
		{
			ZNetView nview = owner != null ? owner.GetComponent<ZNetView>() : null;
			ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
			// An invalid or missing view yields an empty list.
			return zdo != null ? ChainsMath.Parse(zdo.GetString("Rift_Chains", "")) : new List<ChainSlot>();
		}

		private static bool TryZdoSlot(BossPhaseController owner, int slot, out ChainSlot found)
		{
			// Only slots that carry a player count as found.
			foreach (ChainSlot cs in ZdoSlots(owner)) if (cs.Slot == slot && cs.PlayerId != 0) { found = cs; return true; }
			found = default(ChainSlot);
			return false;
		}

		internal static bool LocalBound(BossPhaseController owner)
		{
			Player local = Player.m_localPlayer;
			if (local == null || owner == null) return false;
			long now = NowMs();
			long me = local.GetPlayerID();
			foreach (ChainSlot cs in ZdoSlots(owner))
				if (cs.PlayerId == me && cs.State == 0 && now <= cs.EndMs + 1000) return true;
			return false;
		}

		private static bool LocalHitByBeam(BossPhaseController owner)
		{
			Player local = Player.m_localPlayer;
			if (local == null) return false;
			foreach (ChainSlot cs in ZdoSlots(owner)) if (cs.PlayerId == local.GetPlayerID() && cs.State == 2) return true;
			return false;
		}

		// --- positional replication via ZDO (ground-truth recovery) ---

		internal static void Poll(Character boss, ZNetView nview)
		{
			// Rebuilds views only when none exist locally, so it serves joiners and rejoiners and
			// stops once any view is present.
			if (Views.Count > 0 || boss == null || nview == null || !nview.IsValid()) return;
			BossPhaseController owner = boss.GetComponent<BossPhaseController>();
			ZDO zdo = nview.GetZDO();
			if (owner == null || zdo == null) return;
			string enc = zdo.GetString("Rift_Chains", "");
			if (enc.Length == 0) return;
			long now = NowMs();
			foreach (ChainSlot cs in ChainsMath.Parse(enc))
			{
				// Skips slots not in state 0, slots more than 5 s past their end, and anchors
				// lying at x = z = 0.
				if (cs.State != 0 || now > cs.EndMs + 5000 || cs.Ax == 0 && cs.Az == 0) continue;
				if (Closed.Contains(cs.EndMs * 4 + cs.Slot)) continue;
				Driver(owner);
				SlotView v = GetView(cs.Slot);
				v.PlayerId = cs.PlayerId; v.EndMs = cs.EndMs;
				// Coordinates are stored in hundredths, e.g. 1234 becomes 12.34; the floor point
				// reuses the anchor's height.
				v.Fix = new Vector3(cs.Tx / 100f, cs.Ay / 100f, cs.Tz / 100f);
				v.Anchor = new Vector3(cs.Ax / 100f, cs.Ay / 100f, cs.Az / 100f);
				v.HasAnchor = true;
				Player local = Player.m_localPlayer;
				// Local handling restarts only when none is already active.
				if (local != null && local.GetPlayerID() == cs.PlayerId && PlainsChainsLocal.Active == null)
				{
					PlainsChainsLocal.Begin(owner, v.Fix, cs.EndMs);
					_boundSeen = Time.time;
				}
				BuildBind(v);
			}
		}

		internal static void Shutdown()
		{
			// Closes slots 0 to 2 for the latest end time so Poll won't rebuild them.
			for (int i = 0; i < 3; i++) Closed.Add(_lastEndMs * 4 + i);
			foreach (SlotView v in Views.Values) DestroyView(v);
			Views.Clear();
			foreach (BeamView b in Beams) { if (b.Root != null) Object.Destroy(b.Root); }
			Beams.Clear();
			if (_sky != null) Object.Destroy(_sky);
			_sky = null;
			// Local handling ends whether or not the local player was marked.
			PlainsChainsLocal.End();
		}

		private static Player NearestPlayer(Vector3 pos, float range)
		{
			Player best = null;
			float bd = range;
			foreach (Player p in Player.GetAllPlayers())
			{
				if (p == null) continue;
				float d = Vector3.Distance(p.transform.position, pos);
				if (d < bd) { bd = d; best = p; }
			}
			return best;
		}

		private static Player FindPlayer(long id)
		{
			if (id == 0) return null;
			// Returns the first player with this id; an id of 0 never matches.
			foreach (Player p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == id) return p;
			return null;
		}

		// --- driver: shackle follow, count, beam tracking ---

		private static void Driver(BossPhaseController owner)
		{
			if (_driver != null)
			{
				_driver.Owner = owner;
				return;
			}
			GameObject go = new GameObject("Rift_ChainsDriver");
			Object.DontDestroyOnLoad(go);
			_driver = go.AddComponent<ChainsDriver>();
			_driver.Owner = owner;
		}

		private sealed class ChainsDriver : MonoBehaviour
		{
			internal BossPhaseController Owner;

			private void Update()
			{
				// A destroyed or missing owner triggers a full teardown of anything still shown.
				if (Owner == null)
				{
					if (Views.Count > 0 || Beams.Count > 0 || _sky != null) Shutdown();
					return;
				}
				if (Views.Count == 0 && Beams.Count == 0) return;
				long now = NowMs();
				List<int> gone = null;
				foreach (SlotView v in Views.Values)
				{
					// Views 5 s past their end are collected here and removed after the loop,
					// because the dictionary can't change during enumeration.
					if (now > v.EndMs + 5000)
					{
						(gone ?? (gone = new List<int>())).Add(v.Slot);
						continue;
					}
					UpdateView(v, now);
				}
				if (gone != null) foreach (int slot in gone) { DestroyView(Views[slot]); Views.Remove(slot); }
				UpdateBeams();
			}
		}

		private static void UpdateView(SlotView v, long now)
		{
			Player target = FindPlayer(v.PlayerId);
			Vector3 foot = target != null ? target.transform.position : v.Fix;
			// The shackle follows the player; when the player is not found it
			// stays at the floor point.
			if (v.Shackle != null) v.Shackle.transform.position = foot + Vector3.up * 0.25f;
			if (v.Chain != null && v.HasAnchor)
			{
				Vector3 a = v.Anchor + Vector3.up * 0.8f;
				Vector3 b = foot + Vector3.up * 1.1f;
				// Knots lie at t = 0, 0.2 … 1 and sag by sin(πt) × 0.35. The ends stay put, while
				// t = 0.4 and 0.6 drop about 0.33.
				for (int k = 0; k < 6; k++)
				{
					float t = k / 5f;
					Vector3 p = Vector3.Lerp(a, b, t);
					float arc = Mathf.Sin(t * Mathf.PI) * 0.35f; // knots sag
					v.Chain.SetPosition(k, p + Vector3.down * arc);
				}
			}
			UpdateContact(v, foot);
			if (v.Count == null) return;
			// Seconds left rounded up, e.g. 4.2 s shows 5; after the end it stays at 0.
			int shown = Mathf.Max(0, Mathf.CeilToInt((v.EndMs - now) / 1000f));
			Camera cam = Camera.main;
			v.Count.transform.position = foot + Vector3.up * 3.2f;
			if (cam != null) v.Count.transform.rotation = cam.transform.rotation;
			// Text, colour and the beep change only when the shown second changes. The beep plays
			// for the marked local player from 5 down to 1.
			if (shown == v.LastShown) return;
			v.LastShown = shown;
			v.Count.text = shown.ToString();
			v.Count.color = shown <= 5 ? Red : Teal;
			Player local = Player.m_localPlayer;
			if (shown <= 5 && shown > 0 && local != null && v.PlayerId == local.GetPlayerID()) ProceduralAudio.PlayCountdownBeep();
		}

		private static void UpdateContact(SlotView v, Vector3 foot)
		{
			if (v.ContactBundle == null || !v.HasAnchor) return;
			float touch = 0f;
			foreach (Player p in Player.GetAllPlayers())
			{
				// The marked player and dead players never count as contact.
				if (p == null || p.IsDead() || p.GetPlayerID() == v.PlayerId) continue;
				Vector3 pp = p.transform.position;
				if (ChainsMath.InContact(Horizontal(pp, v.Anchor), pp.y - v.Anchor.y, v.Radius)) { touch = 1f; break; }
			}
			// Skips the property block update when neither touch nor fill changed.
			if (touch == v.LastTouch && Mathf.Approximately(v.Prog, v.LastFill)) return;
			v.LastTouch = touch; v.LastFill = v.Prog;
			MaterialPropertyBlock mpb = new MaterialPropertyBlock();
			v.ContactBundle.GetPropertyBlock(mpb);
			mpb.SetFloat("_Touch", touch);
			mpb.SetFloat("_Fill", v.Prog);
			v.ContactBundle.SetPropertyBlock(mpb);
		}

		private static void UpdateBeams()
		{
			// Iterates backwards so RemoveAt doesn't skip entries.
			for (int i = Beams.Count - 1; i >= 0; i--)
			{
				BeamView b = Beams[i];
				float t = Time.time - b.Start;
				if (b.Root == null || t > b.Duration)
				{
					if (b.Root != null) Object.Destroy(b.Root);
					Beams.RemoveAt(i);
					continue;
				}
				Transform src = _driver != null && _driver.Owner != null ? _driver.Owner.transform : null;
				Character co = src != null ? src.GetComponent<Character>() : null;
				// The beam starts at the boss's head, or 8 m above the fallback target when no
				// boss character is found.
				Vector3 origin = co != null ? co.GetHeadPoint() : b.FallbackTarget + Vector3.up * 8f;
				SlotView v;
				// The beam follows the marked player while the slot's view exists.
				Player target = Views.TryGetValue(b.Slot, out v) ? FindPlayer(v.PlayerId) : null;
				Vector3 impact = (target != null ? target.transform.position : b.FallbackTarget) + Vector3.up * 1f;
				float len = Vector3.Distance(origin, impact);
				// Thin (0.15) until the last 0.6 s, then full width; e.g. with 2 s duration it
				// widens at t = 1.4.
				float thin = t < b.Duration - 0.6f ? 0.15f : 1f;
				if (b.Beam != null)
				{
					b.Root.transform.position = origin;
					b.Root.transform.rotation = Quaternion.LookRotation((impact - origin).normalized);
					b.Beam.localScale = new Vector3(thin, thin, len);
					if (b.Core != null) b.Core.localScale = new Vector3(thin * 0.4f, thin * 0.4f, len);
				}
				else if (b.LineA != null)
				{
					b.LineA.SetPosition(0, origin); b.LineA.SetPosition(1, impact);
					b.LineA.endWidth = b.LineA.startWidth = 0.5f * thin;
					b.LineB.SetPosition(0, origin); b.LineB.SetPosition(1, impact);
					b.LineB.endWidth = b.LineB.startWidth = 0.15f * thin;
				}
				// The impact burst spawns once, when the full-width window begins.
				if (!b.Impact && t >= b.Duration - 0.6f)
				{
					b.Impact = true;
					GameObject burst = PlainsBundle.Get("Plains_ChainBeamImpact");
					if (burst != null)
					{
						GameObject gv = Object.Instantiate(burst, impact, Quaternion.identity);
						foreach (ParticleSystem ps in gv.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
						Object.Destroy(gv, 2f);
					}
					else if (_driver != null) ProceduralVFX.CreateExpandingRing(_driver, FloorFx.Marker(impact), 0.5f, 3f, PlainsVFX.Orange, 0.8f, 0.1f, 0f);
				}
			}
		}
	}
}
