/*
 * Drives the client-side visuals and sounds for three boss skill families: falling embers with
 * range markers, explosions and optional spike meteors; a flurry of dash, claw and bite strikes;
 * and a holy zone with a restorable floor. Ember objects are kept per id in EmberMeteors,
 * EmberRanges and EmberMarks, flurry objects in the FlurryFx list with _flurryWarn and
 * _flurryAura, and holy state in _holyZone, _holyFloor, _holyStage and _holyKept. Most effects
 * first try a prefab from AshBundle and build procedural geometry when the spawn returns null.
 * Per-frame animation runs through AshView.Attach callbacks that receive the age and total life.
 * EventFlurry and EventHoly turn numeric event codes into calls to the handlers below.
 */
using System;
using System.Collections.Generic;
using Rift.Config;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.VFX
{
    internal static partial class AshVFX
    {
		/// <summary>
		/// Shows the landing area of one ember. It first clears any meteor and range already stored
		/// for this id, so a repeated id replaces the old objects instead of leaving them behind.
		/// The range stays hidden for the fall time, then shows dimly while the ember arms, then
		/// shows fully. It returns the meteor it was given.
		/// </summary>
		private static GameObject EmberStay(BossPhaseController owner, int id, Vector3 pos, float fall, GameObject meteor)
		{
			EmberGone(id);
			if (meteor != null)
				EmberMeteors[id] = meteor;

			Dictionary<string, object> cfg = owner.PhaseParams("ash_ember_fall");
			float arm = Mathf.Max(0.0f, (float)RiftJson.GetNum(cfg, "armSeconds", 1.5));
			float radius = (float)RiftJson.GetNum(cfg, "explosionRadius", 8.0);
			// One second is the floor on the configured life, and three seconds are always added,
			// so the default of 25 gives a life of 28.
			float life = Mathf.Max(1f, (float)RiftJson.GetNum(cfg, "meteorLifeSeconds", 25.0)) + 3f;
			fall = Mathf.Max(0.1f, fall);

			// The prefab is scaled against a base radius of 8, so the default radius gives scale 1
			// and a radius of 12 gives 1.5.
			GameObject fx = AshBundle.Spawn("Rift_FxEmberBlastRange",
				Vector3.one * (radius / 8f));
			if (fx != null)
			{
				fx.transform.position = FloorFx.Marker(pos);
				Renderer[] rs = fx.GetComponentsInChildren<Renderer>(true);
				// Alpha is set to zero before the first callback runs, so the marker never shows
				// during the first frame of the fall.
				AshP2Props.SetFloat(rs, AlphaId, 0f);
				AshView.Attach(fx, fall + life, delegate (float age, float total)
				{
					// Example with fall 2 and arm 1.5: at age 1 alpha is 0, at age 2.75 it is 0.3,
					// and from age 3.5 on it is 1.
					float alpha = age < fall ? 0f : age < fall + arm ? 0.3f : 1f;
					AshP2Props.SetFloat(rs, AlphaId, alpha);
					// Fill runs from 0 to 1 across the arm window. With fall 2 and arm 1.5, age
					// 2.75 gives 0.75 / 1.5 = 0.5. The 0.1 floor keeps a zero arm time from
					// dividing by zero.
					AshP2Props.SetFloat(rs, FillId, age < fall ? 0f : Mathf.Clamp01((age - fall) / Mathf.Max(0.1f, arm)));
				});
				EmberRanges[id] = fx;
				return meteor;
			}
			// This procedural ring is used only when the range prefab could not be spawned. It is
			// drawn at the full radius, not scaled.
			GameObject go = new GameObject("Rift_AshEmberRange");
			go.transform.position = FloorFx.Marker(pos);
			LineRenderer ring = AshFx.Ring(go.transform, "ring",
				radius, 0.1f, AshFx.WithAlpha(AshFx.Red, 0.8f), 0.03f);
			ring.enabled = false; // armed pulse only
			AshView.Attach(go, fall + life, delegate (float age, float total)
			{
				// The ring component may already have been destroyed while the callback is still
				// attached, so the callback stops early in that case.
				if (ring == null)
					return;
				ring.enabled = age >= fall + arm;
				// Alpha swings between 0.4 and 0.9. Adding the id to the phase keeps rings with
				// different ids from pulsing in step.
				float alpha = 0.65f + 0.25f * Mathf.Sin((age * 4f) + id);
				ring.startColor = ring.endColor = AshFx.WithAlpha(AshFx.Red, alpha);
			});
			EmberRanges[id] = go;
			return meteor;
		}

		/// <summary>
		/// Removes both the meteor and the range stored for an id. It is safe to call when neither
		/// exists. The map entries are removed even when the stored object was already destroyed,
		/// which Unity reports as null.
		/// </summary>
		private static void EmberGone(int id)
		{
            GameObject meteor;
			if (EmberMeteors.TryGetValue(id, out meteor) && meteor != null)
				UnityEngine.Object.Destroy(meteor);
			GameObject range;
			if (EmberRanges.TryGetValue(id, out range) && range != null)
				UnityEngine.Object.Destroy(range);
			EmberMeteors.Remove(id);
			EmberRanges.Remove(id);
		}

		/// <summary>
		/// Clears the ember's stay objects and plays its blast. The radius has a floor of 1. A
		/// prefab blast is scaled by radius / 8 and destroyed after 3 seconds; without the prefab,
		/// a ground burst of half the radius and a ring expanding from 0.5 to the full radius are
		/// used instead. Sound and camera shake play only when the local player is within 60 units.
		/// </summary>
		private static GameObject EmberExplode(BossPhaseController owner, int id, Vector3 pos, float radius)
		{
			EmberGone(id);
			Vector3 ground = FloorFx.Marker(pos);
			radius = Mathf.Max(1f, radius);
			GameObject fx = AshBundle.Spawn("Rift_FxEmberBlast", Vector3.one * (radius / 8f));
			if (fx != null)
			{
				fx.transform.position = ground;
				foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
					ps.Play(true);
				UnityEngine.Object.Destroy(fx, 3.0f);
				if (PlainsVFX.NearLocal(pos, 60f))
				{
					ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
					RaidVfxUtil.Shake(pos, 1.2f, 40f);
				}
				return Track(fx);
			}
			// The procedural fallback returns only the expanding ring, but the burst is still
			// passed to Track.
			Track(ProceduralVFX.CreateGroundBurst(owner, ground, radius * 0.5f, AshFx.Ember,
				new Color(1f, 0.85f, 0.4f, 1f), 0.6f));
			if (PlainsVFX.NearLocal(pos, 60f))
			{
				ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
				RaidVfxUtil.Shake(pos, 1.2f, 40f);
			}
			return Track(ProceduralVFX.CreateExpandingRing(owner, ground, 0.5f, radius,
				new Color(1f, 0.55f, 0.15f, 0.95f), 0.5f, 0.1f, 0f));
		}

		/// <summary>
		/// Returns null and does nothing unless the Plains_MeteorSpike asset is loaded. Otherwise
		/// it replaces any earlier mark for the id with a ground burst that charges over the warn
		/// time, which has a floor of 0.3 seconds.
		/// </summary>
		private static GameObject EmberSpikeWarn(BossPhaseController owner, int id, Vector3 pos, float warn)
		{
			if (PlainsBundle.Get("Plains_MeteorSpike") == null)
				return null;
			GameObject prev;
			if (EmberMarks.TryGetValue(id, out prev) && prev != null)
				UnityEngine.Object.Destroy(prev);
			EmberMarks.Remove(id);
			warn = Mathf.Max(0.3f, warn);
			if (PlainsVFX.NearLocal(pos, 30f))
				ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1f);
			GameObject go = ProceduralVFX.CreateGroundBurst(owner, FloorFx.Marker(pos),
				MarkRadius(owner), new Color(0.9f, 0.12f, 0.05f, 1f), new Color(1f, 0.5f, 0.35f, 1f), warn);
			if (go == null)
				return null;
			EmberMarks[id] = go;
			return Track(go);
		}

		/// <summary>
		/// Drops a spike meteor through PlainsMeteorVFX, and only when the Plains_MeteorSpike asset
		/// is present. Here the 0.5 floor is applied after three seconds are added to
		/// meteorLifeSeconds, so the default gives 28. The mark left by EmberSpikeWarn is handed
		/// over: its Fall child is hidden and its Impact child is animated by the ShardImpact
		/// coroutine.
		/// </summary>
		private static GameObject EmberSpikeFall(BossPhaseController owner, int id, Vector3 pos, float fall)
		{
			if (PlainsBundle.Get("Plains_MeteorSpike") == null)
				return null;
			fall = Mathf.Max(0.1f, fall);
			float life = Mathf.Max(0.5f, (float)RiftJson.GetNum(owner.PhaseParams("ash_ember_fall"), "meteorLifeSeconds", 25.0) + 3f);
			GameObject go = PlainsMeteorVFX.Fall(owner, id, pos, fall, life, MeteorSkyHeight, MarkRadius(owner), true);
			if (go == null)
				return null;
			GameObject mark;
			if (EmberMarks.TryGetValue(id, out mark) && mark != null)
			{
				Transform fallTf = mark.transform.Find("Fall");
				if (fallTf != null)
					fallTf.gameObject.SetActive(false);
				Transform impact = mark.transform.Find("Impact");
				if (impact != null)
					owner.StartCoroutine(ShardImpact(mark, impact, pos, fall));
				// When an Impact child exists, the mark lives six seconds past the landing so the
				// shard animation can finish; a fall of 1.2 keeps it until 7.2 seconds.
				UnityEngine.Object.Destroy(mark, impact != null ? fall + 6f : fall);
			}
			EmberMarks.Remove(id);
			return Track(go);
		}

		/// <summary>
		/// Handles flurry event codes 150 to 155. Only the approach dash, code 152, returns its
		/// object; any other code, including unknown ones, returns null.
		/// </summary>
		private static GameObject EventFlurry(BossPhaseController owner, int id, int type,
			Vector3 pos, float f)
		{
			switch (type)
			{
				case 150: FlurryCast(owner, pos, f); break;
				case 151: FlurryTarget(owner, id, pos, f); break;
				case 152: return FlurryApproach(owner, id, pos, f);
				case 153: FlurryWarn(owner, id, pos, f); break;
				case 154: FlurryStrike(owner, id, pos); break;
				// The float argument picks how the flurry is cleared: 0 lets the aura fade over
				// 0.3 seconds, and 1 destroys everything at once.
				case 155: ClearFlurry(f < 0.5f); break;
			}
			return null;
		}

		/// <summary>
		/// The warn object is tracked in FlurryFx too, so the loop destroys it; only the field
		/// needs clearing here.
		/// </summary>
		private static void ClearFlurry(bool fadeAura = false)
		{
			_flurryWarn = null;
			foreach (GameObject go in FlurryFx)
			{
				if (go == null)
					continue;
				if (fadeAura && go == _flurryAura)
					UnityEngine.Object.Destroy(go, 0.3f);
				else
					UnityEngine.Object.Destroy(go);
			}
			FlurryFx.Clear();
			_flurryAura = null;
		}

		/// <summary>
		/// Null entries are pruned before each add, so objects that destroyed themselves on a timer
		/// do not pile up in the list over a long fight.
		/// </summary>
		private static void FlurryTrack(GameObject go)
		{
			if (go == null)
				return;
			FlurryFx.RemoveAll(item => item == null);
			FlurryFx.Add(go);
		}

		/// <summary>
		/// Starts a new flurry by clearing the previous one. The aura is skipped entirely when the
		/// local player is more than 90 units away, and the cast sound plays only within 60. Each
		/// frame the aura follows the owner's position and flattened facing, and its fill ramps in
		/// over 0.5 seconds. It lives at least 3 seconds.
		/// </summary>
		private static void FlurryCast(BossPhaseController owner, Vector3 pos, float life)
		{
			ClearFlurry();
			if (!PlainsVFX.NearLocal(pos, 90f))
				return;
			if (PlainsVFX.NearLocal(pos, 60f))
				AshFlurrySfx.PlayCast(pos);
			GameObject aura = AshBundle.Spawn("Rift_FxFlurryAura", Vector3.one);
			if (aura == null)
				return;
			foreach (ParticleSystem ps in aura.GetComponentsInChildren<ParticleSystem>(true))
				ps.Play(true);
			Renderer[] renderers = aura.GetComponentsInChildren<Renderer>(true);
			aura.transform.position = FloorFx.Surface(pos);
			AshView.Attach(aura, Mathf.Max(3f, life), delegate (float age, float total)
			{
				if (aura == null || owner == null)
					return;
				Vector3 here = owner.transform.position;
				aura.transform.position = FloorFx.Surface(here);
				Vector3 fwd = owner.transform.forward;
				fwd.y = 0f;
				// This guard stops LookRotation from getting a near-zero vector when the owner
				// faces almost straight up or down.
				if (fwd.sqrMagnitude > 0.0001f)
					aura.transform.rotation = Quaternion.LookRotation(fwd);
				FlurrySetProps(renderers, Mathf.Clamp01(age / 0.5f), -1f, 0f, 0f, null);
			});
			_flurryAura = aura;
			FlurryTrack(aura);
		}

		/// <summary>
		/// The id packs a direction angle and a line length, which AshP1Math.UnpackLine decodes.
		/// The dash prefab is stretched along z by the length, so local z from 0 to 1 spans the
		/// whole line, and the Head child moves along it. With seconds 0.8 at age 0.4, progress is
		/// 0.5 and the head sits halfway.
		/// </summary>
		private static GameObject FlurryApproach(BossPhaseController owner, int id, Vector3 pos, float seconds)
		{
			float dirAngle, length;
			AshP1Math.UnpackLine(id, out dirAngle, out length);
			Vector3 dir = new Vector3(Mathf.Cos(dirAngle), 0f, Mathf.Sin(dirAngle));
			GameObject dash = AshBundle.Spawn("Rift_FxFlurryDash", new Vector3(1f, 1f, length));
			if (dash == null)
			{
				// No prefab: the generic line dash is the fallback
				return ChargeDash(owner, id, pos, seconds);
			}
			// The 0.05 floor is applied only on the prefab path and keeps age / seconds finite;
			// ChargeDash gets the raw value.
			seconds = Mathf.Max(0.05f, seconds);
			Vector3 ground = FloorFx.Surface(pos);
			dash.transform.position = ground;
			dash.transform.rotation = Quaternion.LookRotation(dir);
			foreach (ParticleSystem ps in dash.GetComponentsInChildren<ParticleSystem>(true))
				ps.Play(true);
			Transform head = dash.transform.Find("Head");
			List<Renderer> fillList = new List<Renderer>();
			// Any of these children that is missing, or has no Renderer, is skipped, so a prefab
			// with fewer fill layers still works.
			foreach (string path in new[] { "Scorch", "Lava", "Sheet" })
			{
				Transform tf = dash.transform.Find(path);
				Renderer r = tf != null ? tf.GetComponent<Renderer>() : null;
				if (r != null)
					fillList.Add(r);
			}
			Renderer[] fillArr = fillList.ToArray();
			bool landed = false;
			AshView.Attach(dash, seconds + 2.5f, delegate (float age, float total)
			{
				if (dash == null)
					return;
				float progress = Mathf.Clamp01(age / seconds);
				if (head != null)
					head.localPosition = new Vector3(0f, 0f, progress);
				FlurrySetProps(fillArr, progress, -1f, 0f, 0f, null);
				// The landed flag makes the landing effect spawn once, on the first frame at or
				// after the dash time, even though the callback keeps running for 2.5 seconds
				// more.
				if (landed || age < seconds)
					return;
				landed = true;
				GameObject impact = AshBundle.Spawn("Rift_FxFlurryLand", Vector3.one);
				if (impact == null)
					return;
				// The landing effect goes at the far end of the line, the start point plus the
				// direction times the length.
				impact.transform.position = FloorFx.Surface(ground + (dir * length));
				impact.transform.rotation = Quaternion.LookRotation(dir);
				foreach (ParticleSystem ps in impact.GetComponentsInChildren<ParticleSystem>(true))
					ps.Play(true);
				UnityEngine.Object.Destroy(impact, 2f);
				FlurryTrack(impact);
			});
			if (PlainsVFX.NearLocal(pos, 60f))
				AshChargeSfx.PlayDash(pos);
			FlurryTrack(dash);
			return dash;
		}

		/// <summary>
		/// Acts only for the local player, and only when AshDeck maps that player's id to this
		/// packId. It shows a 3-second banner and a ring that follows the player each frame for at
		/// least one second.
		/// </summary>
		private static void FlurryTarget(BossPhaseController owner, int packId, Vector3 pos, float f)
		{
			Player local = Player.m_localPlayer;
			if (local == null || AshDeck.PackId(local.GetPlayerID()) != packId)
				return;
			RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_flurry_targeted"), 3f, true);
			GameObject go = new GameObject("Rift_AshFlurryTarget");
			go.transform.position = FloorFx.Marker(local.transform.position);
			AshFx.Ring(go.transform, "ring", 1.6f, 0.2f, AshFx.WithAlpha(AshFx.Flame, 0.95f), 0f);
			AshView.Attach(go, Mathf.Max(1f, f), delegate (float age, float total)
			{
				if (go != null && Player.m_localPlayer != null)
					go.transform.position = FloorFx.Marker(Player.m_localPlayer.transform.position);
			});
			FlurryTrack(go);
		}

		/// <summary>
		/// Kind 2 is treated as a bite, and every other kind uses the claw values. Angles from the
		/// config are in degrees and come out in radians. The defaults are a claw radius of 8 with
		/// a 55° half angle, a bite radius of 10 with a 20° half angle, and a 30° side offset.
		/// </summary>
		private static void FlurryShape(BossPhaseController owner, int kind,
			out float radius, out float half, out float side)
		{
			Dictionary<string, object> cfg = owner.PhaseParams("fader_flurry");
			bool bite = kind == 2;
			radius = (float)(bite
				? RiftJson.GetNum(cfg, "biteRadius", 10.0) : RiftJson.GetNum(cfg, "clawRadius", 8.0));
			half = (float)(bite
				? RiftJson.GetNum(cfg, "biteHalfAngle", 20.0)
				: RiftJson.GetNum(cfg, "clawHalfAngle", 55.0)) * Mathf.Deg2Rad;
			side = (float)RiftJson.GetNum(cfg, "clawSideOffset", 30.0) * Mathf.Deg2Rad;
		}

		/// <summary>
		/// Replaces the current warning with a fan aimed at the strike center, which
		/// AshP4Math.StrikeCenter works out from the unpacked kind, angle and side offset. The fan
		/// fills over the warn time and stays 0.6 seconds longer unless FlurryStrike or ClearFlurry
		/// removes it first.
		/// </summary>
		private static void FlurryWarn(BossPhaseController owner, int packed, Vector3 pos, float warn)
		{
			if (_flurryWarn != null)
				UnityEngine.Object.Destroy(_flurryWarn);
			_flurryWarn = null;
			int kind;
			float angle;
			AshP4Math.UnpackStrike(packed, out kind, out angle);
			float radius, half, side;
			FlurryShape(owner, kind, out radius, out half, out side);
			float actual = AshP4Math.StrikeCenter(kind, angle, side);
			bool bite = kind == 2;
			Color color = bite ? FlurryBiteColor : FlurryClawColor;
			// The 0.1 floor keeps the age / warn division in the callbacks finite.
			warn = Mathf.Max(0.1f, warn);
			Vector3 marker = FloorFx.Marker(pos);
			if (PlainsVFX.NearLocal(pos, 40f))
				AshFlurrySfx.PlayWarn(pos);

			GameObject go = AshBundle.Spawn("Rift_FxFlurryWarn", Vector3.one * radius);
			if (go != null)
			{
				go.transform.position = marker;
				go.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(actual), 0f, Mathf.Sin(actual)));
				foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
					ps.Play(true);
				Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
				// Kind 1 mirrors the sweep direction. The shader gets the half angle in degrees,
				// so the default claw passes 55, with mode 1 for a bite and 0 for a claw.
				float dir = kind == 1 ? -1f : 1f;
				AshView.Attach(go, warn + 0.6f, delegate (float age, float total)
				{
					FlurrySetProps(renderers, Mathf.Clamp01(age / warn), half * Mathf.Rad2Deg,
						dir, bite ? 1f : 0f, color);
				});
				_flurryWarn = go;
				FlurryTrack(go);
				return;
			}

			// Procedural backup: translucent fan filling from the center as the warn runs out
			GameObject root = new GameObject("Rift_AshFlurryWarn");
			root.transform.position = marker;
			Mesh outerMesh = AshFx.FanMesh(radius, actual - half, actual + half, 24);
			// The inner fan has a unit radius and starts at scale zero. Each frame it is scaled to
			// radius × progress, so with radius 8 at half progress it is 4 wide and its alpha is
			// 0.5.
			Mesh innerMesh = AshFx.FanMesh(1f, actual - half, actual + half, 24);
			MeshRenderer outer = AshFx.Shape(root.transform, "outer", outerMesh, Vector3.zero, Vector3.one);
			MeshRenderer inner = AshFx.Shape(root.transform, "inner", innerMesh,
				new Vector3(0f, 0.01f, 0f), Vector3.zero);
			AshFx.Tint(outer, AshFx.WithAlpha(color, 0.3f));
			AshView.Attach(root, warn + 0.6f, delegate (float age, float total)
			{
				float progress = Mathf.Clamp01(age / warn);
				inner.transform.localScale = new Vector3(radius * progress, 1f, radius * progress);
				AshFx.Tint(inner, AshFx.WithAlpha(color, 0.25f + (0.5f * progress)));
			}, outerMesh, innerMesh);
			_flurryWarn = root;
			FlurryTrack(root);
		}

		/// <summary>
		/// Removes the pending warning and plays the strike, using the same shape math as
		/// FlurryWarn so the hit lines up with the fan that was shown.
		/// </summary>
		private static void FlurryStrike(BossPhaseController owner, int packed, Vector3 pos)
		{
			if (_flurryWarn != null)
				UnityEngine.Object.Destroy(_flurryWarn);
			_flurryWarn = null;
			int kind;
			float angle;
			AshP4Math.UnpackStrike(packed, out kind, out angle);
			float radius, half, side;
			FlurryShape(owner, kind, out radius, out half, out side);
			float actual = AshP4Math.StrikeCenter(kind, angle, side);
			bool bite = kind == 2;
			Vector3 look = new Vector3(Mathf.Cos(actual), 0f, Mathf.Sin(actual));
			Color color = bite ? FlurryBiteColor : FlurryClawColor;
			Vector3 marker = FloorFx.Marker(pos);

			GameObject go = AshBundle.Spawn(bite ? "Rift_FxFlurryBite" : "Rift_FxFlurrySlash",
				Vector3.one * (radius / (bite ? 10f : 8f)));
			if (go != null)
			{
				go.transform.position = FloorFx.Surface(pos);
				go.transform.rotation = Quaternion.LookRotation(look);
				// Kind 1 is mirrored by negating the x scale, which flips the slash to the other
				// side.
				if (kind == 1)
					go.transform.localScale = new Vector3(-go.transform.localScale.x,
						go.transform.localScale.y, go.transform.localScale.z);
				foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
					ps.Play(true);
				Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
				AshView.Attach(go, 4f, delegate (float age, float total)
				{
					// Fill reaches full at 0.4 seconds and the progress value at 0.22 seconds. The
					// object itself stays attached for 4 seconds.
					FlurrySetProps(renderers, Mathf.Clamp01(age / 0.4f), -1f, 0f, 0f, color);
					FlurrySetProgress(renderers, Mathf.Clamp01(age / 0.22f));
				});
				FlurryTrack(go);
			}
			else if (bite)
			{
				// Procedural bite: a warm burst straight ahead of the maw
				Vector3 spot = FloorFx.Marker(pos + look * 6f);
				FlurryTrack(ProceduralVFX.CreateGroundBurst(owner, spot, 2.5f,
					AshFx.WithAlpha(color, 0.6f), new Color(1f, 0.8f, 0.5f, 1f), 0.8f));
				FlurryTrack(ProceduralVFX.CreateExpandingRing(owner, spot, 0.5f, 4f, color, 0.4f, 0.1f, 0f));
			}
			else
			{
				// Procedural claw: the fan flashes and fades through the strike
				GameObject root = new GameObject("Rift_AshFlurrySlash");
				root.transform.position = marker;
				Mesh mesh = AshFx.FanMesh(radius, actual - half, actual + half, 24);
				MeshRenderer fan = AshFx.Shape(root.transform, "fan", mesh, Vector3.zero, Vector3.one);
				AshFx.Tint(fan, AshFx.WithAlpha(color, 0.8f));
				// The fan fades linearly over its 0.2-second life; at age 0.1 its alpha is 0.4.
				AshView.Attach(root, 0.2f, delegate (float age, float total)
				{
					AshFx.Tint(fan, AshFx.WithAlpha(color, 0.8f * (1f - (age / total))));
				}, mesh);
				FlurryTrack(root);
				// The ring is placed halfway out along the strike direction.
				FlurryTrack(ProceduralVFX.CreateExpandingRing(owner, marker + (look * radius * 0.5f),
					0.5f, 2.5f, color, 0.3f, 0.1f, 0f));
			}
			// Bites are heard from further away and shake harder: sound within 60 units against 50
			// for claws, and a shake of 1.2 within 30 against 0.6 within 20.
			if (PlainsVFX.NearLocal(pos, bite ? 60f : 50f))
			{
				if (bite)
					AshFlurrySfx.PlayBite(pos);
				else
					AshFlurrySfx.PlayClaw(pos);
			}
			if (PlainsVFX.NearLocal(pos, bite ? 30f : 20f))
				RaidVfxUtil.Shake(pos, bite ? 1.2f : 0.6f, bite ? 30f : 20f);
		}

		// Nullable-color form of the shared flurry setter (-1/null = leave untouched)
		private static void FlurrySetProps(Renderer[] renderers, float fill, float arcDeg,
			float dir, float mode, Color? color)
		{
			foreach (Renderer r in renderers)
			{
				if (r == null)
					continue;
				// The renderer's current block is read first, so values set earlier, such as the
				// progress from FlurrySetProgress, survive. The one FlurryBlock is reused for
				// every renderer, so it is never kept between calls.
				r.GetPropertyBlock(FlurryBlock);
				if (fill >= 0f)
					FlurryBlock.SetFloat(FlurryFillId, fill);
				if (arcDeg >= 0f)
				{
					FlurryBlock.SetFloat(FlurryArcId, arcDeg);
					FlurryBlock.SetFloat(FlurryDirId, dir);
					FlurryBlock.SetFloat(FlurryModeId, mode);
				}
				if (color.HasValue)
					FlurryBlock.SetColor(FlurryColorId, color.Value);
				r.SetPropertyBlock(FlurryBlock);
			}
		}

		/// <summary>
		/// Writes only the progress value and keeps every other property already in each renderer's
		/// block.
		/// </summary>
		private static void FlurrySetProgress(Renderer[] renderers, float progress)
		{
			foreach (Renderer r in renderers)
			{
				if (r == null)
					continue;
				r.GetPropertyBlock(FlurryBlock);
				FlurryBlock.SetFloat(FlurryProgressId, progress);
				r.SetPropertyBlock(FlurryBlock);
			}
		}

		/// <summary>
		/// Handles holy event codes 44 to 49. Code 44 replaces the zone view, 45 updates its
		/// progress, 46 restores the floor, 47 marks a failure, and 48 and 49 remove only the zone
		/// view while leaving the floor in place. Sounds here depend on MistVFX.LocalInArena rather
		/// than a distance.
		/// </summary>
		private static GameObject EventHoly(BossPhaseController owner, int id, int type,
			Vector3 pos, float f)
		{
			switch (type)
			{
				case 44:
					ClearHolyZone();
					// The id is scaled by 0.1 before it is passed on, so an id of 25 becomes 2.5.
					_holyZone = AshHolyZoneView.Create(pos, f, id * 0.1f);
					if (MistVFX.LocalInArena(pos))
						AshHolySfx.PlayCreate(pos);
					break;

				case 45:
					if (_holyZone != null)
						_holyZone.SetProgress(f);
					break;

				case 46:
					HolyRestore(owner, id, pos, f);
					break;

				case 47:
					if (_holyZone != null)
						_holyZone.Fail();
					if (MistVFX.LocalInArena(pos))
						AshHolySfx.PlayFail(pos);
					break;

				case 48:
				case 49:
					ClearHolyZone();
					break;
			}
			return null;
		}

        private static void ClearHolyZone()
        {
            if (_holyZone != null)
                UnityEngine.Object.Destroy(_holyZone.gameObject);
            _holyZone = null;
        }
        /// <summary>
        /// Resetting the stage and kept radius to zero lets HolySyncFloor rebuild from any later
        /// stage above zero.
        /// </summary>
        private static void ClearHolyFloor()
        {
            if (_holyFloor != null)
                UnityEngine.Object.Destroy(_holyFloor);
            _holyFloor = null;
            _holyStage = 0;
            _holyKept = 0f;
        }
        /// <summary>
        /// Removes both the zone view and the floor.
        /// </summary>
        private static void ClearHoly()
        {
            ClearHolyZone();
            ClearHolyFloor();
        }

        /// <summary>
        /// Marks the zone as a success, rebuilds the floor for the new stage, and sends a ring out
        /// from radius 1 to the full radius. The restore sound gets a flag that is true once the
        /// stage reaches the round count set in the ash_holy_zone parameters.
        /// </summary>
        private static void HolyRestore(BossPhaseController owner, int stage, Vector3 center, float radius)
        {
            if (_holyZone != null)
                _holyZone.Success();
            HolyBuildFloor(owner, stage, center, radius, true);
            Track(ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(center),
                1f, radius, new Color(0.7f, 0.92f, 1f, 0.9f), 0.8f, 0.1f, 0f));
            if (PlainsVFX.NearLocal(center, 80f))
            {
                AshHolySfx.PlayRestore(center, stage >= AshHolyZoneSkill.RoundCount(owner.PhaseParams("ash_holy_zone")));
                RaidVfxUtil.Shake(center, 0.6f, 60f);
            }
        }

        /// <summary>
        /// Type 198 only warns: a red edge ring pulses for 3 seconds. Any other type applies the
        /// shrink by rebuilding the floor at the new stage and radius, or clears it.
        /// </summary>
        private static void HolyDecayFx(BossPhaseController owner, int stage, int type, Vector3 center, float radius)
        {
            if (type == 198)
            {
                // the edge glows red where the next strip dies
                GameObject root = new GameObject("Rift_AshHolyDecayWarn");
                root.transform.position = FloorFx.Marker(center) + (Vector3.up * 0.1f);
                LineRenderer ring = AshFx.Ring(root.transform, "edge",
                    Mathf.Max(0.5f, radius), 0.5f, AshFx.Red, 0.05f);
                AshView.Attach(root, 3f, delegate(float age, float life)
                {
                    ring.startColor = ring.endColor =
                        AshFx.WithAlpha(AshFx.Red, 0.55f + 0.45f * Mathf.Sin(age * 12f));
                });
                Track(root);
                if (PlainsVFX.NearLocal(center, 80f))
                    ProceduralAudio.PlayLayeredWarningSfx(center, 1f);
            }
            else
            {
                // A stage or radius of zero or below means no floor is left, so the floor is
                // cleared and its stage is reset.
                if (stage <= 0 || radius <= 0f)
                    ClearHolyFloor();
                else
                    HolyBuildFloor(owner, stage, center, radius, false);
                if (PlainsVFX.NearLocal(center, 80f))
                    RaidVfxUtil.Shake(center, 0.6f, 60f);
            }
        }

        // A client entering mid-zone missed the stage event — backfill the floor
        private static void HolySyncFloor(BossPhaseController owner, Vector3 center)
        {
            // The stage is read from the boss's ZNetView; a null owner or boss passes null to
            // AshHolyZoneSkill.Stage. The floor is rebuilt only when that stage is above the
            // locally recorded _holyStage, or when no floor exists. For example, a local stage of
            // 1 against a networked stage of 3 rebuilds it at KeptRadius for stage 3.
            int stage = AshHolyZoneSkill.Stage(owner != null && owner.Boss != null
                ? owner.Boss.GetComponent<ZNetView>() : null);
            if (stage > 0 && (stage > _holyStage || _holyFloor == null))
                HolyBuildFloor(owner, stage, center, AshHolyZoneSkill.KeptRadius(owner, stage), false);
        }
    }
}
