/*
 * Replaces named anime abilities with custom effects: Run matches the action's name, starts the
 * matching routine on the shared runner and returns true, or returns false so the caller keeps the
 * stock behaviour. Beams, slashes and punches mostly pick a target through the kit helpers, draw
 * effects and apply Hurt to enemy units that pass a distance test, while buff-style powers loop
 * until their duration ends. Several powers store a Watch in a per-unit dictionary, and the public
 * Hit and Died read those entries when a unit is damaged or killed, to regrow health, break breath
 * stacks, set off blood bursts or extend Blood Rush. The passing flag and the taking counter keep
 * Run and Take from re-entering themselves while a stock or stolen action is fired from inside
 * this class.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
	// Overhauls of anime attacks and power-ups.
	// Each Run replaces the stock action outright; InZone/EnterZone are public.
	public static class MC_Rework
	{
		/// <summary>
		/// Per-cast record shared by the tracking maps: ctx is the casting context, until is the
		/// expiry time that On checks, next is the rate gate for blood bursts, and stack holds the
		/// breath bonus that Hit can reset to zero.
		/// </summary>
		private class Watch { public MC_AbilityCtx ctx; public float until; public float next; public float stack; }
		/// <summary>
		/// Each map is keyed by the casting unit, so a recast replaces the earlier entry instead of
		/// adding a second one. The dictionary handed to MC_BattleReset.Track is stored as whatever
		/// Track returns.
		/// </summary>
		private static readonly Dictionary<DataHandler, Watch> regen = MC_BattleReset.Track(new Dictionary<DataHandler, Watch>());
		private static readonly Dictionary<DataHandler, Watch> breath = MC_BattleReset.Track(new Dictionary<DataHandler, Watch>());
		private static readonly Dictionary<DataHandler, Watch> blood = MC_BattleReset.Track(new Dictionary<DataHandler, Watch>());
		private static readonly Dictionary<DataHandler, Watch> rush = MC_BattleReset.Track(new Dictionary<DataHandler, Watch>());
		/// <summary>
		/// Maps a unit to the Time.time at which its zone state ends; InZone compares against it
		/// and EnterZone pushes it 8 seconds ahead.
		/// </summary>
		private static readonly Dictionary<DataHandler, float> zone = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
		/// <summary>
		/// Count of stolen actions being fired right now. Take exits at once while it is above
		/// zero, so a stolen steal cannot chain into another steal.
		/// </summary>
		private static int taking;
		/// <summary>
		/// True only while Original runs a stock action, so a nested call into Run returns false
		/// instead of taking the action over again.
		/// </summary>
		private static bool passing;

		private static Color Col(MC_AbilityCtx c, Color series) { return MC_AnimeKit.Col(c, series); }
		/// <summary>
		/// All coroutines in this class are started on this runner from MC_AbilityKit rather than
		/// on the casting unit.
		/// </summary>
		private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
		private static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }
		private static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f) { MC_AnimeKit.Hurt(c, d, dmg, push, up); }
		private static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r) { return MC_AnimeKit.Foes(c, at, r); }
		private static DataHandler Target(MC_AbilityCtx c, float range) { return MC_AnimeKit.Target(c, range); }

		// flat direction to the target, or forward when there's none.
		private static Vector3 Aim(MC_AbilityCtx c, float range)
		{
			// Falls back to the unit's forward when no target is in range. The flattened vector is
			// normalized unless it is almost zero, for example a target straight overhead, in
			// which case world forward is returned instead.
			DataHandler t = Target(c, range);
			Vector3 v = Flat(t != null ? t.mainRig.position - c.Pos : c.Forward);
			return v.sqrMagnitude > 0.01f ? v.normalized : Vector3.forward;
		}

		/// <summary>
		/// Main rig's world Y scale used as a size factor, floored at 0.6 so small units still get
		/// visible crystal plates.
		/// </summary>
		private static float Size(MC_AbilityCtx c) { return Mathf.Max(0.6f, c.data.mainRig.transform.lossyScale.y); }

		// runs the stock action without being swallowed by Run again.
		private static void Original(MC_AbilityCtx c, AbAction a)
		{
			// The flag is set before the stock run and cleared in finally, so an exception from
			// RunNow cannot leave Run refusing every later action.
			passing = true;
			try { MC_AnimeKit.RunNow(c, a); }
			finally { passing = false; }
		}

		/// <summary>
		/// Returns true when this class takes over the action and false to leave it to the stock
		/// path. It also returns false while passing is set, when either argument is null, or when
		/// the caster is not alive.
		/// </summary>
		public static bool Run(MC_AbilityCtx c, AbAction a)
		{
			if (passing || c == null || a == null || !MC_PFx.Alive(c.data)) return false;
			switch (a.Name)
			{
				// Most cases start a coroutine on R and return true at once; the effect then plays
				// out over the following frames.
				case "Kaioken": R.StartCoroutine(Kaioken(c)); return true;
				case "Super Saiyan": R.StartCoroutine(SuperSaiyan(c)); return true;
				case "Hollow Mask": R.StartCoroutine(HollowMask(c)); return true;
				case "Sage Mode": R.StartCoroutine(SageMode(c)); return true;
				case "Gear Second": R.StartCoroutine(GearSecond(c)); return true;
				case "Demon Regeneration": R.StartCoroutine(DemonRegen(c)); return true;
				case "Titan Hardening": R.StartCoroutine(Hardening(c)); return true;
				case "Total Concentration": R.StartCoroutine(Concentration(c)); return true;
				case "Blood Rush": R.StartCoroutine(BloodRush(c)); return true;
				case "Phasing": R.StartCoroutine(Phasing(c)); return true;
				// Only the entry of this name in the Dragon Ball category is taken over;
				// same-named actions from other categories fall through to the stock behaviour.
				case "Ultra Instinct":
					if (a.Category == "Dragon Ball") { R.StartCoroutine(UltraInstinct(c)); return true; }
					return false;
				case "Kamehameha": R.StartCoroutine(Kamehameha(c)); return true;
				case "Final Flash": R.StartCoroutine(FinalFlash(c)); return true;
				case "Galick Gun": R.StartCoroutine(GalickGun(c)); return true;
				case "Cero": R.StartCoroutine(Cero(c)); return true;
				case "Special Beam Cannon": R.StartCoroutine(BeamCannon(c)); return true;
				// Byakurai, Don't Move and Shadow Clone Jutsu are plain methods and finish within
				// this call instead of running as coroutines.
				case "Byakurai": Byakurai(c); return true;
				case "Heat Vision": R.StartCoroutine(HeatVision(c)); return true;
				case "Getsuga Tensho": R.StartCoroutine(Getsuga(c)); return true;
				case "Three-Sword Tornado": R.StartCoroutine(SwordTornado(c)); return true;
				case "Jajanken - Scissors": R.StartCoroutine(Scissors(c)); return true;
				case "Detroit Smash": R.StartCoroutine(Detroit(c)); return true;
				case "Solar Flare": R.StartCoroutine(SolarFlare(c)); return true;
				case "Cursed Speech - Don't Move": DontMove(c); return true;
				case "Almighty Push": R.StartCoroutine(AlmightyPush(c)); return true;
				case "Exploding Blood": R.StartCoroutine(ExplodingBlood(c)); return true;
				case "Black Flash": R.StartCoroutine(BlackFlash(c)); return true;
				case "Divergent Fist": R.StartCoroutine(Divergent(c)); return true;
				case "Black Flash Chain": R.StartCoroutine(FlashChain(c)); return true;
				case "Jajanken - Rock": R.StartCoroutine(Rock(c)); return true;
				case "Jajanken - Paper": R.StartCoroutine(Paper(c)); return true;
				case "Shadow Clone Jutsu": CloneJutsu(c); return true;
				case "Shadow Clones (with abilities)":
					// Keeps the stock action, run through Original so Run does not swallow it
					// again, and only adds a shout before it and four smoke puffs around the
					// caster after it.
					MC_HeroFx.Say(c.data, "MULTI SHADOW CLONE!", Col(c, new Color(1f, 0.6f, 0.2f)), 0.9f, 1.6f);
					Original(c, a);
					Poofs(c.Pos, 4, 2.5f);
					return true;
				// All three steal variants share Take, which branches on the action name for
				// colour, seal length and the extra cast.
				case "Skill Hunter":
				case "Power Steal":
				case "Copy":
					R.StartCoroutine(Take(c, a.Name));
					return true;
				default:
					return false;
			}
		}

		// beam from c.Pos along dir, stopped by the map or the target if something's in the way.
		private static Vector3 BeamEnd(MC_AbilityCtx c, Vector3 dir, float length)
		{
			// Start point is lifted 0.25 and pushed 0.7 ahead of the caster, so the raycast and
			// the returned end use the same origin.
			Vector3 from = c.Pos + Vector3.up * 0.25f + dir * 0.7f;
			RaycastHit hit;
			// Map geometry is checked first; the raycast only tests the Map layer, so units never
			// stop it.
			if (Physics.Raycast(from, dir, out hit, length, LayerMask.GetMask("Map"))) return hit.point;
			// With no wall, the end snaps to the current target if it is closer than the beam
			// length, even when it is off the beam line; otherwise the end is the full length.
			// Example: length 12 and a target 8 away gives the target's position.
			DataHandler b = Target(c, length + 5f);
			if (b != null && (b.mainRig.position - from).magnitude < length) return b.mainRig.position;
			return from + dir * length;
		}

		// beam at the target, with an eruption where it ends.
		private static IEnumerator Kamehameha(MC_AbilityCtx c)
		{
			Color blue = Col(c, new Color(0.4f, 0.8f, 1f));
			// Target search reaches 10 beyond the beam length, so AimDir can still aim at a unit
			// slightly out of reach.
			Vector3 dir = MC_AnimeKit.AimDir(c, Target(c, c.radius + 10f));
			// Floored at 0.2 seconds so a zero duration still gives a beam that lasts.
			float secs = Mathf.Max(0.2f, c.duration);
			// legs dig in for the discharge
			R.StartCoroutine(DigIn(c, 0.7f, secs));
			// Waits for the whole beam; DigIn runs alongside, starting after 0.7 seconds, the same
			// value passed to Beam as its fifth argument.
			yield return MC_AnimeKit.Beam(c, dir, c.radius, 1.4f, c.amount, 0.7f, secs, blue, 25f);
			// The caster may have died during the beam, in which case the finishing eruption and
			// blast are skipped.
			if (!MC_PFx.Alive(c.data)) yield break;
			Vector3 end = BeamEnd(c, dir, c.radius);
			MC_FxPlus.Eruption(MC_PFx.Ground(end), blue, 1.2f, true);
			MC_FxPlus.Glow(end, Color.white, 4f, 0.3f, true);
			// Final blast deals 35% of amount within 3.5 of the end point; with amount 100 that is
			// 35.
			MC_AnimeKit.Explode(c, end, c.amount * 0.35f, 3.5f, 500f);
			MC_CamShake.Shake(0.3f, 0.3f);
		}

		private static IEnumerator DigIn(MC_AbilityCtx c, float delay, float secs)
		{
			// After the delay, dust is thrown at the feet on about 30% of frames for secs seconds,
			// stopping early if the caster dies.
			yield return new WaitForSeconds(delay);
			float end = Time.time + secs;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				if (Random.value < 0.3f) MC_Vfx.Burst(c.Feet, new Color(0.5f, 0.45f, 0.4f, 0.8f), 3, 2f, 0.2f, 0.5f, 1f, 0.3f);
				yield return null;
			}
		}

		// lights up in both hands while charging, then one sweeping flash.
		private static IEnumerator FinalFlash(MC_AbilityCtx c)
		{
			Color gold = Col(c, new Color(1f, 0.9f, 0.3f));
			Vector3 dir = MC_AnimeKit.AimDir(c, Target(c, c.radius + 10f));
			float secs = Mathf.Max(0.3f, c.duration);
			MC_AnimeKit.Root(c, 0.8f); // feet stay put
			// Sideways axis on the ground plane, perpendicular to the aim, used to place the two
			// charging lights.
			Vector3 side = Vector3.Cross(Vector3.up, dir);
			float t0 = Time.time;
			// Charge may stretch or shrink the 0.6 second window, but the progress f still divides
			// by 0.6; Lerp clamps it, so the lights meet in the middle and stay there once f
			// passes 1.
			while (Time.time < t0 + MC_AnimeKit.Charge(c, 0.6f) && MC_PFx.Alive(c.data))
			{
				float f = (Time.time - t0) / 0.6f;
				Vector3 at = c.Pos + dir * 0.7f + Vector3.up * 0.3f;
				// The two lights start 1.4 to each side and close in to the centre as f goes from
				// 0 to 1, while their size grows from 0.6 to 1.6.
				float sp = Mathf.Lerp(1.4f, 0f, f);
				MC_FxPlus.Glow(at + side * sp, gold, 0.6f + f, 0.06f, true);
				MC_FxPlus.Glow(at - side * sp, gold, 0.6f + f, 0.06f, true);
				yield return new WaitForSeconds(0.04f);
			}
			if (!MC_PFx.Alive(c.data)) yield break;
			MC_CombatHud.Flash(new Color(1f, 0.95f, 0.7f), 0.5f, 0.2f);
			// the beam sweeps from -25° to +25° around the aim.
			float sweep = 25f;
			// The beam starts at -25 degrees and the lambda maps progress k to Lerp(-25, 25, k)
			// degrees around the aim, so k = 0.5 points straight along the aim and k = 1 ends 25
			// degrees to the other side.
			yield return MC_AnimeKit.Beam(c, Quaternion.AngleAxis(-sweep, Vector3.up) * dir, c.radius, 2.6f, c.amount,
				0.5f, secs, gold, 30f, (float k) => Quaternion.AngleAxis(Mathf.Lerp(-sweep, sweep, k), Vector3.up) * dir);
			// Three scorch trenches follow the -25, 0 and +25 degree lines, from 2 units out to
			// the beam length capped at 20.
			if (MC_PFx.Alive(c.data))
				for (int k = -1; k <= 1; k++)
					MC_HeroFx.Trench(c.Pos + Quaternion.AngleAxis(sweep * k, Vector3.up) * dir * 2f,
						c.Pos + Quaternion.AngleAxis(sweep * k, Vector3.up) * dir * Mathf.Min(c.radius, 20f), 1.4f, new Color(1f, 0.85f, 0.4f, 0.8f));
		}

		// beam with side arcs that jump to foes near it.
		private static IEnumerator GalickGun(MC_AbilityCtx c)
		{
			Color purple = Col(c, new Color(0.65f, 0.3f, 1f));
			Vector3 dir = MC_AnimeKit.AimDir(c, Target(c, c.radius + 10f));
			float secs = Mathf.Max(0.2f, c.duration);
			// Arcs get 0.4 seconds more than the beam because Arcs itself waits 0.4 seconds before
			// starting.
			R.StartCoroutine(Arcs(c, dir, c.radius, secs + 0.4f, purple));
			yield return MC_AnimeKit.Beam(c, dir, c.radius, 1.3f, c.amount, 0.4f, secs, purple, 26f);
		}

		private static IEnumerator Arcs(MC_AbilityCtx c, Vector3 dir, float length, float secs, Color col)
		{
			yield return new WaitForSeconds(0.4f); // wait for the beam itself
			float end = Time.time + secs;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				// Origin and far end are rebuilt each tick from the caster's current position, so
				// arcs follow a moving caster while the direction stays fixed.
				Vector3 origin = c.Pos + Vector3.up * 0.25f;
				Vector3 far = origin + dir * length;
				// Searches a sphere centred halfway along the beam with radius half the length
				// plus 3, which covers the whole segment and the band beside it.
				foreach (DataHandler f in Foes(c, Vector3.Lerp(origin, far, 0.5f), length * 0.5f + 3f))
				{
					float dist = MC_AnimeKit.SegDist(f.mainRig.position, origin, far);
					// Only foes between 1.2 and 4 from the beam line qualify, so near the beam but
					// not inside it. Each has a 40% chance per 0.15 second tick of an arc dealing
					// 8% of amount.
					if (dist > 1.2f && dist < 4f && Random.value < 0.4f)
					{
						// Projects the foe onto the beam direction so the arc leaves the beam from
						// the point level with it.
						float along = Vector3.Dot(f.mainRig.position - origin, dir);
						MC_Vfx.Lightning(origin + dir * along, f.mainRig.position, col, 0.06f, 0.15f, 7, 0.4f);
						Hurt(c, f, c.amount * 0.08f, Vector3.zero);
					}
				}
				yield return new WaitForSeconds(0.15f);
			}
		}

		private static IEnumerator Cero(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(1f, 0.15f, 0.2f));
			Vector3 dir = MC_AnimeKit.AimDir(c, Target(c, c.radius + 10f));
			// weaker per-tick than Kamehameha.
			yield return MC_AnimeKit.Beam(c, dir, c.radius, 1.2f, c.amount * 0.8f, 0.4f, Mathf.Max(0.2f, c.duration), red, 18f);
			if (!MC_PFx.Alive(c.data)) yield break;
			// End point is found after the beam using the same wall and target rules as
			// Kamehameha.
			Vector3 end = BeamEnd(c, dir, c.radius);
			MC_FxAnim burst = MC_FxPlus.Piece("MC_CeroBurst", MC_Stands.Sphere, MC_FxPlus.GlowTex,
				new Color(red.r, red.g, red.b, 0.5f), end, Quaternion.identity, 0.5f);
			// The burst sphere grows from 0.5 to 6 across its life, with the in and out fractions
			// set directly on the returned piece.
			burst.from = Vector3.one * 0.5f; burst.to = Vector3.one * 6f; burst.inFrac = 0.3f; burst.outFrac = 0.5f;
			MC_FxPlus.Shockwave(MC_PFx.Ground(end), 0.3f, 4f, red, 0.4f);
			// Foes within 3 of the end take 30% of amount and are pushed 10 outward with 4 upward.
			foreach (DataHandler f in Foes(c, end, 3f))
				Hurt(c, f, c.amount * 0.3f, Flat(f.mainRig.position - end).normalized * 10f, 4f);
			MC_CamShake.Shake(0.2f, 0.2f);
		}

		private static IEnumerator BeamCannon(MC_AbilityCtx c)
		{
			Color yellow = Col(c, new Color(0.9f, 1f, 0.4f));
			Color spiral = new Color(1f, 0.5f, 0.85f);
			// Length floored at 5 so the cannon always reaches a few units.
			float len = Mathf.Max(5f, c.radius);
			MC_AnimeKit.Root(c, 0.9f);
			Transform head = c.data.head != null ? c.data.head : c.data.mainRig.transform;
			float t0 = Time.time;
			// Charge loop polls every 0.05 seconds. Death ends the cast silently, while an
			// interruption the host reports after t0 shows INTERRUPTED and is noted for this slot
			// before quitting.
			while (Time.time < t0 + MC_AnimeKit.Charge(c, 0.8f))
			{
				if (!MC_PFx.Alive(c.data)) yield break;
				if (c.host != null && c.host.Interrupted(t0))
				{
					MC_FloatText.Show(c.data.mainRig.transform, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
					c.host.NoteInterrupted(c.slot);
					yield break;
				}
				// a held point of light in front of the head.
				Vector3 pt = head.position + Flat(c.data.mainRig.transform.forward) * 0.25f;
				MC_Vfx.Lightning(pt + Random.onUnitSphere * 0.8f, pt, yellow, 0.03f, 0.08f, 5, 0.2f);
				MC_FxPlus.Glow(pt, yellow, 0.4f + (Time.time - t0), 0.06f, true);
				yield return new WaitForSeconds(0.05f);
			}
			// The target is picked after the charge, so one that moved during the wind-up is still
			// aimed at.
			DataHandler mark = Target(c, len + 5f);
			Vector3 from = head.position + Flat(c.data.mainRig.transform.forward) * 0.3f;
			Vector3 aim = (mark != null ? mark.mainRig.position - from : c.Forward).normalized;
			Vector3 to = from + aim * len;
			RaycastHit hit;
			if (Physics.Raycast(from, aim, out hit, len, LayerMask.GetMask("Map"))) to = hit.point;
			// After the map raycast, MC_InfinityGuard.BeamEnd may shorten the line further, before
			// any damage is dealt.
			to = MC_InfinityGuard.BeamEnd(from, to, c.Team, c.unit, 0.9f);
			MC_Vfx.HitStop(0.05f);
			MC_FxPlus.Beam(new[] { from, to }, yellow, 0.25f, 0.5f, 0.7f);
			MC_FxPlus.Beam(new[] { from, to }, Color.white, 0.08f, 0.4f, 0.7f);
			// perp and spin are two axes at right angles to the aim, used as the cosine and sine
			// directions of the spiral around the core.
			Vector3 perp = Vector3.Cross(aim, Vector3.Cross(Vector3.up, aim)).normalized;
			Vector3 spin = Vector3.Cross(aim, perp).normalized;
			// About six points per unit of length, clamped to 12..400: a 10-unit beam gets 60
			// points.
			int segs = Mathf.Clamp(Mathf.RoundToInt((to - from).magnitude * 6f), 12, 400);
			Vector3[] path = new Vector3[segs];
			for (int j = 0; j < segs; j++)
			{
				float f = (float)j / (segs - 1);
				// The angle grows 4 radians per unit of distance, so a 10-unit beam winds 40
				// radians, about 6.4 turns, at radius 0.35.
				float ang = f * (to - from).magnitude * 4f;
				path[j] = Vector3.Lerp(from, to, f) + (perp * Mathf.Cos(ang) + spin * Mathf.Sin(ang)) * 0.35f;
			}
			MC_FxPlus.Beam(path, spiral, 0.07f, 0.6f, 0.7f);
			// Every live enemy unit within 0.9 of the final segment takes full amount, so the hit
			// line matches the drawn beam after any shortening.
			foreach (DataHandler f in MC_PFx.Units())
			{
				if (!MC_PFx.Alive(f) || f.team == c.Team) continue;
				if (MC_AnimeKit.SegDist(f.mainRig.position, from, to) > 0.9f) continue;
				Hurt(c, f, c.amount, aim * 6f, 1f);
				MC_Vfx.Burst(f.mainRig.position, yellow, 16, 6f, 0.12f, 0.3f, 0f, 0.2f);
				MC_SeriesLook.Blood(f.mainRig.position, 0.7f);
			}
			MC_Decals.Place(MC_PFx.Ground(to), "crack", new Color(0.05f, 0.05f, 0.05f, 0.95f), 1.2f, 20f);
			MC_FxPlus.Glow(to, yellow, 2.5f, 0.25f, true);
			MC_CamShake.ShakeDir(aim, 0.25f, 0.2f);
		}

		// instant lightning bolt from the hand toward the target, stopped by the map.
		private static void Byakurai(MC_AbilityCtx c)
		{
			Color white = Col(c, new Color(0.9f, 0.95f, 1f));
			// Same hit logic as the cannon but instant and from the right hand, with a 0.8 hit
			// width and no charge, guard or interruption check.
			float len = Mathf.Max(5f, c.radius);
			Transform src = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
			DataHandler mark = Target(c, len + 5f);
			Vector3 from = src.position;
			Vector3 aim = (mark != null ? mark.mainRig.position - from : c.Forward).normalized;
			Vector3 to = from + aim * len;
			RaycastHit hit;
			if (Physics.Raycast(from, aim, out hit, len, LayerMask.GetMask("Map"))) to = hit.point;
			MC_Vfx.Lightning(from, to, white, 0.16f, 0.25f, 18, 0.4f);
			MC_Vfx.Lightning(from, to, new Color(0.6f, 0.75f, 1f), 0.06f, 0.3f, 22, 0.7f);
			MC_Vfx.Flash(from, white, 8f, 5f, 0.12f);
			MC_FxPlus.Glow(from, Color.white, 1f, 0.15f, true);
			foreach (DataHandler f in MC_PFx.Units())
			{
				if (!MC_PFx.Alive(f) || f.team == c.Team) continue;
				if (MC_AnimeKit.SegDist(f.mainRig.position, from, to) > 0.8f) continue;
				Hurt(c, f, c.amount, aim * 4f, 0.5f);
				MC_FxRework.Go(MC_FxPlus.Crackle(f.mainRig.transform, white, 0.4f, 0.08f, 0.6f));
			}
		}

		// eye beams sweep across the ground, burning what they cross.
		private static IEnumerator HeatVision(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(1f, 0.1f, 0.05f));
			float len = Mathf.Max(5f, c.radius);
			float secs = Mathf.Max(0.3f, c.duration);
			Vector3 dir = Aim(c, len + 5f);
			MC_AnimeKit.Root(c, secs + 0.2f); // stay put
			MC_Vfx.GlowEyes(c.unit, red, secs + 0.3f);
			// Eyes start glowing 0.2 seconds before the beam lines appear.
			yield return new WaitForSeconds(0.2f);
			LineRenderer l1 = MC_Vfx.Line("MC_HeatVision", red, 0.12f, 2);
			LineRenderer l2 = MC_Vfx.Line("MC_HeatVision", red, 0.12f, 2);
			LineRenderer core = MC_Vfx.Line("MC_HeatVisionCore", Color.white, 0.04f, 2);
			float t0 = Time.time, nextTick = 0f;
			float tickDmg = c.amount / Mathf.Max(1f, secs / 0.1f) * 2f; // twice c.amount spread over the whole beam
			// The three line renderers are destroyed in finally, whether the loop ends by time or
			// by the caster dying.
			try
			{
				while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
				{
					float f = (Time.time - t0) / secs;
					Vector3 eyes = (c.data.head != null ? c.data.head : c.data.mainRig.transform).position + Flat(c.data.mainRig.transform.forward) * 0.15f;
					// f runs from 0 to 1 over the beam. The aim swings from -30 to +30 degrees,
					// and the ground point reaches 0.7 of len at both ends and the full len in the
					// middle, since Lerp(0.4 len, len, 0.5 + 0.5 sin(f pi)) gives 0.7 len at f = 0
					// and len at f = 0.5.
					Vector3 aim = Quaternion.AngleAxis(Mathf.Lerp(-30f, 30f, f), Vector3.up) * dir;
					Vector3 to = MC_PFx.Ground(c.Pos + aim * Mathf.Lerp(len * 0.4f, len, 0.5f + 0.5f * Mathf.Sin(f * Mathf.PI)));
					Vector3 off = Vector3.Cross(Vector3.up, aim) * 0.06f;
					l1.SetPosition(0, eyes + off); l1.SetPosition(1, to + off * 3f);
					l2.SetPosition(0, eyes - off); l2.SetPosition(1, to - off * 3f);
					core.SetPosition(0, eyes); core.SetPosition(1, to);
					// Damage ticks every 0.1 seconds: with amount 100 and secs 2, tickDmg is 100 /
					// 20 * 2 = 10, and each foe within 1.6 of the burn point also gets a burn of
					// 10% of amount.
					if (Time.time >= nextTick)
					{
						nextTick = Time.time + 0.1f;
						MC_Decals.Place(to, "crack", new Color(1f, 0.35f, 0.05f, 0.8f), 0.9f, 6f, true, -1f);
						MC_Vfx.Burst(to, new Color(1f, 0.5f, 0.1f), 6, 3f, 0.12f, 0.3f, -0.5f, 0.2f);
						foreach (DataHandler target in Foes(c, to, 1.6f))
						{
							Hurt(c, target, tickDmg, Vector3.zero);
							MC_AnimeKit.Burn(c, target, c.amount * 0.1f, 2f);
						}
					}
					yield return null;
				}
			}
			finally { Object.Destroy(l1.gameObject); Object.Destroy(l2.gameObject); Object.Destroy(core.gameObject); }
		}

		// a black-and-red crescent wave that travels out and cuts each foe once.
		private static IEnumerator Getsuga(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(0.9f, 0.08f, 0.12f));
			Color black = new Color(0.04f, 0.01f, 0.03f, 0.95f);
			float len = Mathf.Max(5f, c.radius);
			Vector3 dir = Aim(c, len + 5f);
			Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
			// The wave starts 0.8 ahead of and 0.2 below the caster's position and keeps that
			// origin as it travels.
			Vector3 origin = c.Pos + Vector3.down * 0.2f + dir * 0.8f;
			MC_HeroFx.Say(c.data, "GETSUGA... TENSHO!", red, 0.9f, 1.6f);
			MC_SlashVary.Arc(MC_SlashVary.Look.BigCrescent, c.data, c.Pos + dir * 0.8f, dir, Vector3.Cross(dir, side), 1.6f, 160f, red, 0.25f, 0.4f);
			LineRenderer body = MC_Vfx.Line("MC_Getsuga", black, 1.1f, 15);
			LineRenderer edge = MC_Vfx.Line("MC_GetsugaEdge", red, 0.28f, 15);
			LineRenderer core = MC_Vfx.Line("MC_GetsugaCore", new Color(1f, 0.6f, 0.6f), 0.08f, 15);
			// Records foes already cut, so each takes the slash once however many frames it
			// overlaps the wave.
			HashSet<DataHandler> hit = new HashSet<DataHandler>();
			// A random id lets MC_BeamClash recognise this wave across its per-frame NoteSlash
			// calls.
			int slashId = Random.Range(1, int.MaxValue);
			float travelled = 0f, nextFx = 0f;
			const int Segs = 15;
			try
			{
				while (travelled < len)
				{
					// The wave moves 24 units per second, so a 10-unit reach takes about 0.42
					// seconds.
					travelled += 24f * Time.deltaTime;
					float f = travelled / len;
					// Width grows from 3 to 7 as the wave travels.
					float w = Mathf.Lerp(3f, 7f, f);
					Vector3 mid = origin + dir * travelled;
					MC_BeamClash.NoteSlash(slashId, c.Team, mid + Vector3.up * 0.6f, w * 0.5f);
					for (int j = 0; j < Segs; j++)
					{
						// Segs / 2 is integer 7, so sideways runs from -1 through 0 to 1 across
						// the 15 points. The ends are swept back by 0.4 w and dropped from height
						// 1.2 to 0.3, giving the crescent shape.
						float sideways = (j - Segs / 2) / (float)(Segs / 2);
						Vector3 p = mid + side * sideways * w * 0.5f - dir * (sideways * sideways) * w * 0.4f + Vector3.up * (1.2f - sideways * sideways * 0.9f);
						body.SetPosition(j, p - dir * 0.15f);
						edge.SetPosition(j, p + dir * 0.35f);
						core.SetPosition(j, p + dir * 0.45f);
					}
					if (Time.time >= nextFx)
					{
						nextFx = Time.time + 0.05f;
						MC_Decals.Place(MC_PFx.Ground(mid), "crack", new Color(0.06f, 0.02f, 0.03f, 0.9f), w * 0.35f, 15f);
						MC_Vfx.Burst(mid + side * Random.Range(-0.5f, 0.5f) * w + Vector3.up, Random.value < 0.5f ? red : black, 4, 3f, 0.2f, 0.4f, -0.2f, 0.2f);
					}
					foreach (DataHandler f2 in MC_PFx.Units())
					{
						if (!MC_PFx.Alive(f2) || f2.team == c.Team || hit.Contains(f2)) continue;
						Vector3 dlt = f2.mainRig.position - mid;
						// Hit box around the wave centre: sideways within half the width plus 0.4,
						// within 1.5 along the travel direction, and less than 3 apart vertically.
						if (Mathf.Abs(Vector3.Dot(dlt, side)) > w * 0.5f + 0.4f || Mathf.Abs(Vector3.Dot(dlt, dir)) > 1.5f || Mathf.Abs(dlt.y) >= 3f) continue;
						hit.Add(f2);
						Hurt(c, f2, c.amount, dir * 8f, 3f);
						MC_SeriesLook.Blood(f2.mainRig.position, 0.9f);
						MC_Vfx.Burst(f2.mainRig.position, red, 20, 6f, 0.2f, 0.3f, 0.3f, 0.2f);
					}
					yield return null;
				}
			}
			finally { Object.Destroy(body.gameObject); Object.Destroy(edge.gameObject); Object.Destroy(core.gameObject); }

			// The finishing effects sit at the full reach, one unit up, wherever the wave actually
			// stopped.
			Vector3 end = origin + dir * len + Vector3.up;
			MC_HeroFx.Trench(c.Pos + dir * 1.5f, origin + dir * len, 1.2f, new Color(0.8f, 0.05f, 0.1f, 0.7f));
			MC_FxPlus.Glow(end, red, 4f, 0.25f, true);
			MC_FxPlus.Shockwave(MC_PFx.Ground(end), 0.3f, 4f, black, 0.4f);
			MC_FxPlus.Streaks(end, red, 20, 10f, 0.4f, 0.1f, 0f);
			MC_CamShake.Shake(0.2f, 0.25f);
		}

		// a travelling tornado of slashes that catches foes, spins them and throws them out.
		private static IEnumerator SwordTornado(MC_AbilityCtx c)
		{
			Color green = Col(c, new Color(0.4f, 0.9f, 0.5f));
			// Reach floored at 4. The column moves 8 units per second, so a reach of 8 lasts about
			// a second.
			float len = Mathf.Max(4f, c.radius);
			Vector3 dir = Aim(c, len + 5f);
			MC_HeroFx.Say(c.data, "SANTORYU... TATSUMAKI!", green, 0.9f, 1.6f);
			Vector3 at = c.Feet + dir * 1.5f;
			MC_FxRework.Vortex(at, green, 2.5f, len / 8f + 0.3f, true);
			List<DataHandler> caught = new List<DataHandler>();
			float travelled = 0f, nextTick = 0f, nextArc = 0f;
			// Each tick deals an eighth of amount to everyone caught, every 0.15 seconds; a
			// one-second run gives about 7 ticks, roughly 0.875 of amount per foe.
			float tick = c.amount / 8f;
			while (travelled < len)
			{
				travelled += 8f * Time.deltaTime;
				at = MC_PFx.Ground(c.Feet + dir * (1.5f + travelled));
				if (Time.time >= nextArc)
				{
					nextArc = Time.time + 0.05f;
					// slashes in a ring around the column.
					float h = Random.Range(0.3f, 3.5f);
					Vector3 outward = Quaternion.AngleAxis(Random.value * 360f, Vector3.up) * Vector3.forward;
					MC_SlashVary.Arc(MC_SlashVary.Look.Ring, c.data, at + Vector3.up * h, outward, Vector3.up,
						1.2f + h * 0.35f, 200f, Random.value < 0.3f ? Color.white : green, 0.15f, 0.12f);
					MC_Vfx.Burst(at + Vector3.up * 0.2f, new Color(0.7f, 0.85f, 0.7f, 0.5f), 3, 3f, 0.2f, 0.4f, -0.5f, 1f);
				}
				// Foes stay in caught until the tornado ends; the Contains check keeps each listed
				// once.
				foreach (DataHandler f in Foes(c, at, 3f)) if (!caught.Contains(f)) caught.Add(f);
				foreach (DataHandler f in caught)
				{
					if (!MC_PFx.Alive(f)) continue;
					MC_Hover.For(f, 0.2f);
					// Each foe is pulled a quarter of the remaining gap per frame toward a point
					// 1.2 from the column at height 2.2, circling at 500 degrees per second and
					// offset by its hash code so foes spread around the ring.
					Vector3 want = at + Quaternion.AngleAxis(Time.time * 500f + f.GetHashCode() % 360, Vector3.up) * Vector3.forward * 1.2f + Vector3.up * 2.2f;
					MC_UnitOps.Teleport(f, (want - f.mainRig.position) * 0.25f);
				}
				if (Time.time >= nextTick)
				{
					nextTick = Time.time + 0.15f;
					foreach (DataHandler f in caught) if (MC_PFx.Alive(f)) Hurt(c, f, tick, Vector3.zero);
				}
				yield return null;
			}
			// At the end each living caught foe is thrown 9 outward from the column's last
			// position and 7 upward.
			foreach (DataHandler f in caught) if (MC_PFx.Alive(f)) MC_UnitOps.Impulse(f, Flat(f.mainRig.position - at).normalized * 9f + Vector3.up * 7f);
			MC_FxPlus.Shockwave(at, 0.3f, 4f, green, 0.4f);
		}

		// a forward blade that grows out of the hand before the cut.
		private static IEnumerator Scissors(MC_AbilityCtx c)
		{
			Color gold = Col(c, new Color(1f, 0.9f, 0.4f));
			float len = Mathf.Max(3f, c.radius);
			Vector3 dir = Aim(c, len + 5f);
			Transform hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
			MC_HeroFx.Say(c.data, "SCISSORS!", gold, 0.9f, 1.6f);
			GameObject blade = GameObject.CreatePrimitive(PrimitiveType.Cube);
			// The collider is removed so the visual blade never pushes units; the timed Destroy
			// removes it after 1 second if the explicit Destroy below is not reached.
			Object.Destroy(blade.GetComponent<Collider>());
			blade.GetComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(gold, true);
			Object.Destroy(blade, 1f);
			float t0 = Time.time;
			// The blade extends over 0.2 seconds: its length grows to 1.8 while its centre moves
			// 0.9 ahead of the hand, so its back end stays at the hand.
			while (blade != null && Time.time < t0 + 0.2f)
			{
				float f = (Time.time - t0) / 0.2f;
				blade.transform.position = hand.position + dir * f * 0.9f;
				blade.transform.rotation = Quaternion.LookRotation(dir);
				blade.transform.localScale = new Vector3(0.06f, 0.18f, 1.8f * f);
				yield return null;
			}
			if (blade != null) Object.Destroy(blade);
			if (!MC_PFx.Alive(c.data)) yield break;
			Vector3 side = Vector3.Cross(Vector3.up, dir);
			Vector3 near = c.Pos + Vector3.up * 0.3f;
			Vector3 far = near + dir * len;
			MC_SlashVary.Arc(MC_SlashVary.Look.Cross, c.data, c.Pos + dir * 1f, dir, Vector3.up, 2.2f, 150f, gold, 0.25f, 0.3f);
			MC_HeroFx.Cut(near - side * 0.3f, far + side * 0.3f, gold, 0.25f);
			MC_Vfx.Flash(c.Pos + dir, gold, 6f, 4f, 0.15f);
			foreach (DataHandler f in MC_PFx.Units())
			{
				if (!MC_PFx.Alive(f) || f.team == c.Team) continue;
				// Foes within 1.6 of the segment from chest height to len ahead take full amount.
				if (MC_AnimeKit.SegDist(f.mainRig.position, near, far) > 1.6f) continue;
				Hurt(c, f, c.amount, dir * 6f, 2f);
				MC_SeriesLook.Blood(f.mainRig.position, 0.8f);
				MC_Vfx.Burst(f.mainRig.position, gold, 14, 5f, 0.15f, 0.3f, 0.3f, 0.2f);
			}
		}

		// a punch whose air blast travels down a line, hitting each foe once.
		private static IEnumerator Detroit(MC_AbilityCtx c)
		{
			Color green = Col(c, new Color(0.4f, 1f, 0.5f));
			// Reach is the radius floored at 4, times 1.6: radius 5 gives 8.
			float reach = Mathf.Max(4f, c.radius) * 1.6f;
			Vector3 dir = Aim(c, reach);
			Vector3 side = Vector3.Cross(Vector3.up, dir);
			Transform hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
			MC_Vfx.HitStop(0.08f); // the punch's own weight, before anything travels
			MC_HeroFx.ImpactFrame(c.Pos + dir * 1.5f, green, 1.2f);
			MC_Fx3.Punch(hand.position + dir * 0.5f, dir, green, 2f);
			MC_CamShake.ShakeDir(dir, 0.5f, 0.45f);
			MC_Feel.PlayBass(c.Pos);
			HashSet<DataHandler> hit = new HashSet<DataHandler>();
			// The blast steps 2.5 units at a time from 1: with reach 8 that is s = 1, 3.5 and 6,
			// one step every 0.02 seconds.
			for (float s = 1f; s <= reach; s += 2.5f)
			{
				Vector3 at = c.Pos + dir * s;
				// Colour follows s % 5: s = 1 and 6 give green, s = 3.5 gives white.
				MC_Fx3.AirBlast(at - dir * 1.5f, dir, 4f, 35f, s % 5f < 2.5f ? green : Color.white, 1.6f);
				MC_Decals.Place(MC_PFx.Ground(at), "crack", new Color(0.12f, 0.08f, 0.05f, 0.85f), 2.4f, 15f);
				MC_Rocks.Burst(MC_PFx.Ground(at) + side * Random.Range(-1.5f, 1.5f), 3, 7f, 0.2f);
				foreach (DataHandler f in Foes(c, at, 2.6f))
					if (hit.Add(f)) Hurt(c, f, c.amount * Mathf.Lerp(1f, 0.6f, s / reach), dir * 26f, 6f);
				yield return new WaitForSeconds(0.02f);
			}
			MC_HeroFx.Trench(c.Pos + dir, c.Pos + dir * reach, 2f, new Color(0.5f, 1f, 0.6f, 0.4f));
			// Only at amount 200 or more does the user take 4% of its own max health, with a cloud
			// and falling streaks over the blast line.
			if (c.amount >= 200f && MC_PFx.Alive(c.data))
			{
				// an overpowered punch hurts the user's arm
				Hurt(c, c.data, c.data.maxHealth * 0.04f, Vector3.zero);
				MC_FloatText.Show(c.data.mainRig.transform, "my arm...", new Color(1f, 0.6f, 0.5f));
				MC_SeriesLook.Blood(hand.position, 0.6f);
				// The cloud sits 14 up over the midpoint, and 30 streaks fall from random flat
				// points within half the reach of it.
				Vector3 top = c.Pos + dir * reach * 0.5f + Vector3.up * 14f;
				MC_FxPlus.Glow(top, new Color(0.55f, 0.6f, 0.65f, 0.6f), reach, 4f, false);
				for (int k = 0; k < 30; k++)
				{
					Vector3 p = top + Flat(Random.insideUnitSphere) * reach * 0.5f;
					MC_FxPlus.Beam(new[] { p, p + Vector3.down * 3f }, new Color(0.7f, 0.8f, 1f, 0.4f), 0.03f, 0.4f, 0.7f);
				}
			}
		}

		// bright burst from the head that blinds foes in range.
		private static IEnumerator SolarFlare(MC_AbilityCtx c)
		{
			float r = Mathf.Max(3f, c.radius);
			float secs = Mathf.Max(0.5f, c.duration);
			MC_AnimeKit.Root(c, 0.35f); // brief feet-in-place
			MC_HeroFx.Say(c.data, "SOLAR FLARE!", new Color(1f, 1f, 0.8f), 0.9f, 1.6f);
			Transform head = c.data.head != null ? c.data.head : c.data.mainRig.transform;
			// short wind-up glow
			MC_FxPlus.Glow(head.position, Color.white, 0.6f, 0.3f, true);
			// Charge may adjust the 0.3 second wind-up; the flash is centred on the head's
			// position after it.
			yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.3f));
			if (!MC_PFx.Alive(c.data)) yield break;
			Vector3 pos = head.position;
			MC_Vfx.Flash(pos, Color.white, r * 3f, 12f, 0.6f);
			MC_FxPlus.Glow(pos, Color.white, r * 1.5f, 0.5f, true);
			MC_FxPlus.Glow(pos, new Color(1f, 1f, 0.8f), r * 0.6f, 0.9f, true);
			MC_CombatHud.Flash(Color.white, 0.75f, 0.5f);
			MC_FxPlus.Streaks(pos, Color.white, 40, 20f, 0.3f, 0.08f, 0f);
			// The foe list is taken once, so units that come into range later are neither blinded
			// nor staggered.
			List<DataHandler> blind = Foes(c, pos, r);
			int shown = 0;
			foreach (DataHandler f in blind)
			{
				MC_TimedBuff.For(f)?.Set("mc_blind", 0.35f, -0.85f, 0f, secs);
				MC_Vfx.GlowEyes(f.unit, Color.white, secs);
				// Only the first three blinded foes show the shout, which keeps the text readable
				// in a crowd.
				if (shown++ < 3) MC_FloatText.Show(f.mainRig.transform, "MY EYES!", Color.white);
			}
			// blinded foes stagger about
			float end = Time.time + secs;
			// Every 0.4 seconds for secs seconds, each living blinded foe is nudged in a random
			// flat direction.
			while (Time.time < end)
			{
				foreach (DataHandler f in blind) if (MC_PFx.Alive(f)) MC_UnitOps.Impulse(f, Flat(Random.onUnitSphere).normalized * 2.5f);
				yield return new WaitForSeconds(0.4f);
			}
		}

		// foes nearby freeze in place.
		private static void DontMove(MC_AbilityCtx c)
		{
			Color col = Col(c, new Color(0.6f, 0.3f, 0.9f));
			float r = Mathf.Max(2f, c.radius);
			float secs = Mathf.Max(0.3f, c.duration);
			MC_SeriesLook.SpeechMark(c.data, col, r);
			MC_WorldText.Show(c.Pos + Vector3.up * 2.4f, "DON'T MOVE", col, 1.3f, 1.4f);
			MC_Waves.Ring(c.Pos, r, 0.6f, 0.1f);
			for (int i = 0; i < 3; i++)
				MC_PFx.Pulse(c.Feet, 0.3f + i * 0.5f, r, new Color(col.r, col.g, col.b, 0.6f - i * 0.15f), 0.2f, 0.5f + i * 0.15f);
			// A fresh key per cast goes to both HoldUnit and Release, so each release pairs with
			// this cast's hold.
			object key = new object();
			bool hitSomething = false;
			foreach (DataHandler f in Foes(c, c.Pos, r))
			{
				// half as long against anyone with more than double your health, and it costs the user
				bool tough = f.maxHealth > c.data.maxHealth * 2f;
				float held = tough ? secs * 0.5f : secs;
				// Only tough foes set hitSomething, so the self-cost below is paid once per cast
				// when at least one of them was held.
				hitSomething |= tough;
				MC_Freeze.HoldUnit(f, key, Time.time + held, false); // a full stop, not a heavy slow
				MC_FxRework.Go(MC_FxPlus.TintBody(f.unit, col, held, 0.35f, 3f, 0.4f));
				// Each foe gets its own release, timed to its own hold length.
				R.StartCoroutine(Release(f, key, held));
			}
			if (hitSomething)
			{
				// The cost is 5% of the user's max health, whatever the number of tough foes.
				Hurt(c, c.data, c.data.maxHealth * 0.05f, Vector3.zero);
				MC_SeriesLook.Blood((c.data.head != null ? c.data.head : c.data.mainRig.transform).position, 0.6f);
				MC_FloatText.Show(c.data.mainRig.transform, "*cough*", new Color(0.9f, 0.2f, 0.25f));
			}
		}

		private static IEnumerator Release(DataHandler d, object key, float after)
		{
			yield return new WaitForSeconds(after);
			MC_Freeze.ReleaseUnit(d, key);
		}

		// a shockwave that throws foes back and wipes out enemy shots in range.
		private static IEnumerator AlmightyPush(MC_AbilityCtx c)
		{
			Color sky = Col(c, new Color(0.8f, 0.8f, 1f));
			float r = Mathf.Max(3f, c.radius);
			// Centre and feet are taken once, so every effect stays where the push began.
			Vector3 at = c.Pos, feet = c.Feet;
			MC_HeroFx.Say(c.data, "SHINRA TENSEI!", sky, 1.1f, 1.6f);
			MC_Vfx.HitStop(0.08f);
			MC_FxRework.WindSphere(at, r, 0.5f, sky);
			MC_AbilityFx.PushRing(at, r, sky);
			MC_Waves.Ring(at, r, 0.6f, 0.25f);
			MC_FxPlus.Shockwave(feet, 0.5f, r * 1.2f, sky, 0.6f);
			MC_Vfx.Crater(feet, r * 0.4f);
			MC_Feel.PlayBass(at);
			MC_CamShake.Shake(0.45f, 0.5f);
			// 24 cracks at 15 degree steps cover the whole circle, each at a random distance
			// between 30% and 100% of r.
			for (int i = 0; i < 24; i++)
				MC_Decals.Place(MC_PFx.Ground(feet + Quaternion.AngleAxis(i * 15f, Vector3.up) * Vector3.forward * Random.Range(r * 0.3f, r)),
					"crack", new Color(0.1f, 0.08f, 0.07f, 0.85f), 1.8f, 20f);
			foreach (MC_Shot shot in MC_SceneCache.AllShots())
			{
				// Shots that are dead, farther than r, or friendly to the caster's team are left
				// alone; the rest burst and are killed.
				if (!shot.Alive || (shot.position - at).magnitude > r || shot.IsFriendly(c.Team)) continue;
				MC_Vfx.Burst(shot.position, sky, 6, 3f, 0.12f, 0.25f, 0f, 0.2f);
				shot.Kill();
			}
			foreach (DataHandler f in Foes(c, at, r))
			{
				// nearness is 1 at the centre and 0 at the edge: with r = 6, a foe 3 away gives
				// 0.5, so damage 1.0 times amount, push 29 outward and lift 9.
				float nearness = 1f - Mathf.Clamp01((f.mainRig.position - at).magnitude / r);
				Hurt(c, f, c.amount * (0.5f + nearness), Flat(f.mainRig.position - at).normalized * (18f + nearness * 22f), 6f + nearness * 6f);
			}
			// brief recovery after the push
			yield return new WaitForSeconds(0.1f);
			MC_TimedBuff.For(c.data)?.Set("mc_pushinterval", 0.4f, -0.5f, 0f, 1.2f);
		}

		// a blood zone around the user; while it lasts, taking damage sets off fiery bursts.
		private static IEnumerator ExplodingBlood(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(1f, 0.3f, 0.4f));
			float secs = Mathf.Max(0.5f, c.duration);
			MC_ZoneRunner.Create(c.Feet, c.radius, secs, c.amount, c.amount * 0.5f, null, null, c.Team, true, c.unit, red);
			// Registers the cast in blood so Hit can call Ignite for this unit until the duration
			// ends.
			blood[c.data] = new Watch { ctx = c, until = Time.time + secs };
			MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.7f, 0.05f, 0.1f, 0.45f), secs, 18f, 1.2f, 0.6f);
			MC_SeriesLook.Blood(c.Pos, 1.2f);
			yield break;
		}

		// a fiery burst around the bleeding user.
		private static void Ignite(MC_AbilityCtx c)
		{
			if (c == null || !MC_PFx.Alive(c.data)) return;
			// deliberately plain — one burst where the user stands, not a re-cast of the whole ability
			Color red = new Color(1f, 0.35f, 0.25f);
			// Burst radius is 60% of the ability radius but never below 2; foes inside take three
			// times amount plus a burn of amount.
			float rad = Mathf.Max(2f, c.radius * 0.6f);
			Vector3 at = c.Pos;
			MC_FxRework.FireNova(MC_PFx.Ground(at), rad, red);
			MC_FxPlus.Glow(at, red, 2.5f, 0.2f, true);
			foreach (DataHandler f in Foes(c, at, rad))
			{
				Hurt(c, f, c.amount * 3f, Flat(f.mainRig.position - at).normalized * 8f, 3f);
				MC_AnimeKit.Burn(c, f, c.amount, 2f);
			}
		}

		// --- public surface ---
		public static bool InZone(DataHandler d)
		{
			float until;
			// Null units and units that never entered return false.
			return d != null && zone.TryGetValue(d, out until) && Time.time < until;
		}
		public static void EnterZone(DataHandler d)
		{
			if (d == null || d.mainRig == null) return;
			bool was = InZone(d);
			// Every call refreshes the 8 second window, but the text and crackles play only when
			// the unit was not already in it.
			zone[d] = Time.time + 8f;
			if (!was) { // one reveal per entry — exit just lets the 8s lapse

				Color red = new Color(1f, 0.1f, 0.15f);
				MC_FloatText.Show(d.mainRig.transform, "THE ZONE", red);
				MC_FxRework.Go(MC_FxPlus.Crackle(d.mainRig.transform, red, 8f, 0.2f, 0.9f));
				MC_FxRework.Go(MC_FxPlus.Crackle(d.mainRig.transform, new Color(0.03f, 0f, 0.02f), 8f, 0.25f, 0.9f));
			}
		}
		private static void EnterZone(MC_AbilityCtx c) { EnterZone(c.data); }

		// too far gets dashed to within fist range first
		private static DataHandler CloseIn(MC_AbilityCtx c, float range)
		{
			// Looks 4 beyond range. A target farther than 1.6 gets the caster teleported to 1.2
			// short of it along the flat line, at the target's height, with a faint streak marking
			// the dash.
			DataHandler f = Target(c, range + 4f);
			if (f == null) return null;
			if ((f.mainRig.position - c.Pos).magnitude > 1.6f)
			{
				Vector3 dest = f.mainRig.position - Flat(f.mainRig.position - c.Pos).normalized * 1.2f;
				MC_FxPlus.Beam(new[] { c.Pos, dest }, new Color(1f, 1f, 1f, 0.4f), 0.35f, 0.2f, 0.7f);
				MC_UnitOps.Teleport(c.data, dest - c.Pos);
			}
			return f;
		}

		private static void FlashFx(MC_AbilityCtx c, Vector3 at, Vector3 dir, float scale)
		{
			Color red = Col(c, new Color(0.9f, 0.05f, 0.1f));
			// Ten bolts of length 1.2 to 2.6 times scale burst out from the hit point, every third
			// one red.
			for (int i = 0; i < 10; i++)
			{
				Vector3 p = Random.onUnitSphere * Random.Range(1.2f, 2.6f) * scale;
				MC_Vfx.Lightning(at, at + p, i % 3 == 0 ? red : new Color(0.03f, 0f, 0.02f, 1f), 0.1f, 0.4f, 8, 0.5f);
			}
			MC_SeriesLook.BlackFlash(at, dir);
			MC_Fx3.Punch(at, dir, red, 2f * scale);
			MC_CombatHud.Flash(Color.black, 0.55f, 0.08f);
			// A 0.16 second hitstop, longer than the plain punches in this class use, marks each
			// flash.
			MC_Vfx.HitStop(0.16f);
			MC_CamShake.PunchToward(at, 0.3f, 0.2f);
		}

		// 70% odds while in the zone, 30% otherwise.
		private static IEnumerator BlackFlash(MC_AbilityCtx c)
		{
			DataHandler t = CloseIn(c, Mathf.Max(2f, c.radius));
			if (t == null || !MC_PFx.Alive(c.data)) yield break;
			Vector3 dir = Flat(t.mainRig.position - c.Pos).normalized;
			float odds = InZone(c.data) ? 0.7f : 0.3f;
			if (Random.value < odds)
			{
				FlashFx(c, t.mainRig.position, dir, 1f);
				MC_Banner.Show("BLACK FLASH", Col(c, new Color(0.9f, 0.05f, 0.1f)));
				Hurt(c, t, c.amount * 2.5f, dir * 18f, 5f);
				// A landed flash refreshes the zone, which raises the odds of the next one.
				EnterZone(c);
			}
			else
			{
				MC_Fx3.Punch(t.mainRig.position, dir, new Color(0.4f, 0.35f, 0.9f), 0.8f);
				// A miss still lands a weaker punch for 75% of amount.
				Hurt(c, t, c.amount * 0.75f, dir * 8f, 2f);
				MC_FloatText.Show(c.data.mainRig.transform, "no spark...", new Color(0.7f, 0.7f, 0.8f));
			}
		}

		// a light punch, then a delayed second impact that carries through to foes behind.
		private static IEnumerator Divergent(MC_AbilityCtx c)
		{
			Color blue = Col(c, new Color(0.3f, 0.5f, 1f));
			DataHandler t = CloseIn(c, Mathf.Max(2f, c.radius));
			if (t == null) yield break;
			Vector3 dir = Flat(t.mainRig.position - c.Pos).normalized;
			MC_Fx3.Punch(t.mainRig.position, dir, blue, 0.6f);
			// The first hit deals 60% of amount; after 0.35 seconds, if the target lives, a second
			// hit for 130% lands at its new position.
			Hurt(c, t, c.amount * 0.6f, dir * 3f, 1f);
			yield return new WaitForSeconds(0.35f); // the window between the two hits
			if (!MC_PFx.Alive(t)) yield break;
			Vector3 at = t.mainRig.position;
			MC_Fx3.Punch(at, dir, blue, 1.6f);
			MC_Fx3.AirBlast(at, dir, 5f, 40f, blue, 1.2f);
			MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, 3f, blue, 0.4f);
			MC_Vfx.HitStop(0.05f);
			Hurt(c, t, c.amount * 1.3f, dir * 10f, 3f);
			// Foes within 5 of that point and within 25 degrees of the punch direction from it
			// take 70% of amount.
			foreach (DataHandler f in Foes(c, at, 5f))
				if (f != t && Vector3.Angle(dir, Flat(f.mainRig.position - at)) < 25f) Hurt(c, f, c.amount * 0.7f, dir * 8f, 2f);
		}

		// 1–10 strikes in a row; after the first, each may break the chain, less often in the zone.
		private static IEnumerator FlashChain(MC_AbilityCtx c)
		{
			// count is clamped to 1..10 strikes.
			int n = Mathf.Clamp(c.count, 1, 10);
			DataHandler t = CloseIn(c, Mathf.Max(2f, c.radius));
			MC_StayUpright.For(c.data, n * 0.4f + 0.5f); // don't topple mid-barrage
			for (int i = 0; i < n; i++)
			{
				if (!MC_PFx.Alive(c.data)) yield break;
				if (!MC_PFx.Alive(t))
				{
					t = CloseIn(c, Mathf.Max(2f, c.radius));
					if (t == null) yield break;
				}
				else if ((t.mainRig.position - c.Pos).magnitude > 1.8f) CloseIn(c, 30f);
				// From the second strike on, the chain goes on with chance 0.85 in the zone or
				// 0.65 outside; all ten strikes outside the zone happen with 0.65^9, about 2%.
				if (i > 0 && Random.value > (InZone(c.data) ? 0.85f : 0.65f))
				{
					MC_FloatText.Show(c.data.mainRig.transform, "THE CHAIN BREAKS", new Color(0.7f, 0.7f, 0.8f));
					yield break;
				}
				Vector3 dir = Flat(t.mainRig.position - c.Pos).normalized;
				FlashFx(c, t.mainRig.position, dir, 1f + i * 0.15f);
				// Strike i deals amount times (1 + 0.5 i): the fourth strike, i = 3, deals 2.5
				// times amount with push 10 and lift 5.
				Hurt(c, t, c.amount * (1f + 0.5f * i), dir * (4f + i * 2f), 2f + i);
				MC_FloatText.Show(t.mainRig.transform, "BLACK FLASH x" + (i + 1), new Color(1f, 0.1f, 0.15f));
				EnterZone(c);
				yield return new WaitForSeconds(0.35f);
			}
		}

		// telegraphed charge with ground pings, then one heavy punch.
		private static IEnumerator Rock(MC_AbilityCtx c)
		{
			Color gold = Col(c, new Color(1f, 0.85f, 0.3f));
			// The wind-up is duration clamped to 0.2..0.6 before Charge adjusts it; the root lasts
			// 0.05 longer.
			float charge = MC_AnimeKit.Charge(c, Mathf.Clamp(c.duration, 0.2f, 0.6f));
			MC_AnimeKit.Root(c, charge + 0.05f); // rooted for the whole windup
			Transform hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
			MC_FxAnim orb = MC_FxPlus.GlowPiece(hand.position, gold, 1.6f, charge + 0.3f, true);
			// The orb follows the hand and starts at a fifth of its size.
			orb.follow = hand;
			orb.from = Vector3.one * 0.2f; orb.pulse = 0.3f;
			MC_HeroFx.Say(c.data, "ROCK!", gold, 0.9f, 1.6f);
			float t0 = Time.time;
			while (Time.time < t0 + charge)
			{
				if (!MC_PFx.Alive(c.data)) yield break;
				if (c.host != null && c.host.Interrupted(t0))
				{
					MC_FloatText.Show(c.data.mainRig.transform, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
					c.host.NoteInterrupted(c.slot);
					yield break;
				}
				MC_FxPlus.Shockwave(c.Feet, 1.6f, 0.2f, gold, 0.2f);
				yield return new WaitForSeconds(0.1f);
			}
			// The target is found only after the wind-up, and CloseIn may dash the caster to it.
			DataHandler t = CloseIn(c, Mathf.Max(2f, c.radius));
			if (t == null) yield break;
			Vector3 dir = Flat(t.mainRig.position - c.Pos).normalized;
			Vector3 at = t.mainRig.position;
			MC_Vfx.HitStop(0.1f);
			MC_HeroFx.ImpactFrame(at, gold, 1f);
			MC_Fx3.Punch(at, dir, gold, 2f);
			MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 4f, gold, 0.4f);
			MC_Vfx.Crater(MC_PFx.Ground(at), 1.4f);
			MC_Rocks.Burst(MC_PFx.Ground(at), 10, 8f, 0.2f);
			MC_CamShake.PunchToward(at, 0.35f, 0.25f);
			Hurt(c, t, c.amount, dir * 22f, 6f);
		}

		// a growing orb thrown at the target, exploding on impact.
		private static IEnumerator Paper(MC_AbilityCtx c)
		{
			Color gold = Col(c, new Color(1f, 0.9f, 0.4f));
			Transform hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
			MC_HeroFx.Say(c.data, "PAPER!", gold, 0.9f, 1.6f);
			GameObject orb = MC_AnimeKit.Orb(gold, 0.2f);
			float t0 = Time.time;
			// The orb grows from 0.2 to 0.9 over 0.4 seconds, held 0.4 ahead of the hand.
			while (orb != null && Time.time < t0 + 0.4f && MC_PFx.Alive(c.data))
			{
				orb.transform.position = hand.position + c.Forward * 0.4f;
				orb.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 0.9f, (Time.time - t0) / 0.4f);
				yield return null;
			}
			// Ends the cast if the orb is gone or the caster died, removing any orb still there.
			if (orb == null || !MC_PFx.Alive(c.data)) { if (orb != null) Object.Destroy(orb); yield break; }
			float dmg = c.amount, rad = Mathf.Max(1f, c.radius);
			// Flies at speed 25 toward the Target within 40, or toward a point 20 ahead when there
			// is none. dmg and rad are copied into locals first, so the impact callback uses the
			// values from the throw.
			R.StartCoroutine(MC_AnimeKit.Fly(c, orb, orb.transform.position, Target(c, 40f), c.Pos + c.Forward * 20f, 25f, delegate(Vector3 a)
			{
				MC_AnimeKit.Explode(c, a, dmg, rad, 600f);
				MC_FxPlus.Eruption(MC_PFx.Ground(a), gold, rad / 3f, true);
				MC_FxPlus.Glow(a, Color.white, rad * 1.2f, 0.25f, true);
				MC_CamShake.Shake(0.25f, 0.25f);
			}, false));
		}

		// --- Naruto ---
		private static void Poofs(Vector3 at, int n, float spread)
		{
			// n smoke puffs scattered on the ground plane within spread of at.
			for (int i = 0; i < n; i++)
				MC_FxRework.Poof(at + Flat(Random.insideUnitSphere) * spread, 1.2f);
		}

		// 2–10 copies, then a log left behind as the user slips aside.
		private static void CloneJutsu(MC_AbilityCtx c)
		{
			Color orange = Col(c, new Color(1f, 0.6f, 0.2f));
			// Copy count is twice count, clamped to 2..10: count 3 gives 6. Strength is 40% of
			// amount clamped to 1..100.
			int n = Mathf.Clamp(c.count * 2, 2, 10);
			float str = Mathf.Clamp(c.amount * 0.4f, 1f, 100f);
			MC_HeroFx.Say(c.data, "SHADOW CLONE JUTSU!", orange, 0.9f, 1.6f);
			Vector3 at = c.Pos;
			Poofs(at, n, 3f);
			// Copies are spawned only when there is a host; the dash and log below happen either
			// way.
			if (c.host != null) c.host.SummonCopies(c.bp, n, at, str, orange);
			// dash aside while the copies take over
			Vector3 side = Vector3.Cross(Vector3.up, c.Forward) * (Random.value < 0.5f ? 4f : -4f);
			// the substitution sign — the wood log that gets left behind
			GameObject log = MC_SeriesLook.Model.Box(new Color(0.45f, 0.3f, 0.18f), new Vector3(0.45f, 1.4f, 0.45f), 3f);
			log.transform.position = MC_PFx.Ground(at) + Vector3.up * 0.7f;
			log.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 12f);
			MC_UnitOps.Teleport(c.data, side);
			MC_FxRework.Poof(at + side, 1f);
		}

		// takes a nearby foe's strongest power: seals it on them and casts it ourselves.
		private static IEnumerator Take(MC_AbilityCtx c, string how)
		{
			// StartCoroutine runs this up to its first yield straight away, so a steal fired from
			// inside the Fire calls below sees taking above zero and exits here.
			if (taking > 0) yield break;
			Color col = how == "Copy" ? Col(c, new Color(0.9f, 0.88f, 1f)) : how == "Skill Hunter" ? Col(c, new Color(0.55f, 0.3f, 0.85f)) : Col(c, new Color(0.9f, 0.3f, 0.9f));
			float r = Mathf.Max(3f, c.radius);
			DataHandler victim = null;
			MC_UnitPowers vp = null;
			int pick = 0;
			// Checks up to the six nearest foes within r; the first one with a blueprint and a
			// qualifying slot is chosen, not the one with the largest value overall.
			foreach (DataHandler f in MC_AnimeKit.NearestFoes(c, 6, r))
			{
				MC_UnitPowers vpc = f.unit != null ? f.unit.GetComponent<MC_UnitPowers>() : null;
				if (vpc == null || vpc.Blueprint == null) continue;
				// the enabled slot with the highest amount
				int best = -1; float bestAmt = -1f;
				// Slots 1..32 are scanned; a slot counts when B accepts its .enabled key, and the
				// largest F value for its .amount key wins, ties staying on the lower slot.
				for (int i = 1; i <= 32; i++)
					if (MC_UnitPowerStore.B(vpc.Blueprint, "ab" + i + ".enabled")
						&& MC_UnitPowerStore.F(vpc.Blueprint, "ab" + i + ".amount") > bestAmt)
					{ bestAmt = MC_UnitPowerStore.F(vpc.Blueprint, "ab" + i + ".amount"); best = i; }
				// best stays -1 when no slot qualified, and that foe is skipped.
				if (best <= 0) continue;
				victim = f; vp = vpc; pick = best;
				break;
			}
			if (victim == null) { MC_FloatText.Show(c.data.mainRig.transform, "NOTHING TO TAKE", col); yield break; }
			// The catalogue action from the slot's .action key supplies the name shown in the
			// float texts.
			string stolen = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(vp.Blueprint, "ab" + pick + ".action")).Name;
			// the borrowed power scales with this ability's own level
			float power = Mathf.Max(0.1f, c.amount / 100f);
			// Example: amount 50 gives power 0.5 for the stolen cast, and 0.3 for Copy's second
			// cast.
			switch (how)
			{
				case "Skill Hunter":
				{
					Vector3 from = c.Pos;
					Vector3 dest = victim.mainRig.position - Flat(victim.mainRig.position - from).normalized * 1.1f;
					// Skill Hunter dashes to 1.1 short of the victim before sealing its slot.
					MC_UnitOps.Teleport(c.data, dest - from);
					MC_FxRework.DashDress("Skill Hunter", from, dest, col);
					GameObject book = MC_SeriesLook.Model.Box(new Color(0.25f, 0.12f, 0.35f), new Vector3(0.5f, 0.08f, 0.38f), 1.6f);
					book.transform.position = c.Pos + Vector3.up * 0.9f + c.Forward * 0.4f;
					MC_FxPlus.GlowPiece(book.transform.position, col, 1.2f, 1.2f, true).follow = book.transform;
					MC_FloatText.Show(c.data.mainRig.transform, "SKILL HUNTER: " + stolen.ToUpperInvariant(), col);
					// a 120s lock on the victim's slot
					vp.Seal(pick, 120f);
					MC_FloatText.Show(victim.mainRig.transform, "STOLEN", col);
					yield return new WaitForSeconds(0.4f);
					break;
				}
				case "Copy":
				{
					MC_FxPlus.Glow(c.Pos + Vector3.up * 3f, col, 3f, 0.8f, false);
					MC_SeriesLook.Gum(c.data.mainRig.transform, victim.mainRig.transform, 0.5f, col);
					MC_HeroFx.Say(c.data, "RIKA!", col, 0.9f, 1.6f);
					MC_FloatText.Show(c.data.mainRig.transform, "COPY: " + stolen.ToUpperInvariant(), col);
					yield return new WaitForSeconds(0.3f);
					break;
				}
				default: // Power Steal — a short seal
				{
					MC_PFx.Bolt(victim.mainRig.position, c.Pos, col, 0.1f, 0.4f);
					MC_FloatText.Show(c.data.mainRig.transform, "POWER STEAL: " + stolen.ToUpperInvariant(), col);
					// Power Steal seals the slot for 10 seconds; Copy seals nothing.
					vp.Seal(pick, 10f);
					MC_FloatText.Show(victim.mainRig.transform, "SEALED", col);
					MC_FxRework.Go(MC_FxPlus.TintBody(victim.unit, new Color(0.4f, 0.4f, 0.45f), 2f, 0.5f, 0f, 0.4f));
					break;
				}
			}
			// Nothing is fired if the caster died during the branch's wait or there is no host.
			if (!MC_PFx.Alive(c.data) || c.host == null) yield break;
			taking++;
			// taking is raised around Fire and lowered in finally, so the guard is released even
			// if Fire throws.
			try { MC_AbilityKit.Fire(c.host, pick, false, power, vp.Blueprint); }
			finally { taking--; }
			if (how == "Copy")
			{
				// Copy fires the same slot again after 4 seconds at 60% power if the caster, host
				// and victim's blueprint are all still there.
				yield return new WaitForSeconds(4f);
				if (MC_PFx.Alive(c.data) && c.host != null && vp != null && vp.Blueprint != null)
				{
					MC_HeroFx.Say(c.data, "AGAIN, RIKA.", col, 0.9f, 1.6f);
					taking++;
					try { MC_AbilityKit.Fire(c.host, pick, false, power * 0.6f, vp.Blueprint); }
					finally { taking--; }
				}
			}
		}

		// health cost that never takes the user below 10% of max health.
		private static void Drain(DataHandler d, float percentPerSecond, float dt)
		{
			// The check runs before subtracting, so the last frame can take health slightly below
			// 10%. Example: max 1000 at 5% per second with dt 0.02 drains 1 per frame.
			if (d.health > d.maxHealth * 0.1f) d.health -= d.maxHealth * percentPerSecond / 100f * dt;
		}

		// Kaioken in three escalating stages; each drains health.
		private static IEnumerator Kaioken(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(1f, 0.15f, 0.15f));
			float secs = Mathf.Max(1f, c.duration);
			// step scales the bonuses: amount 150 gives 1.5, so move 1.45, 1.75, 2.2 and attack
			// 0.9, 1.5, 2.7 across the stages; amounts under 20 are floored at 0.2.
			float step = Mathf.Max(0.2f, c.amount / 100f);
			MC_AnimeKit.Aura(c, secs, red, 1f);
			string[] names = { "KAIOKEN!", "KAIOKEN TIMES THREE!", "KAIOKEN TIMES TEN!" };
			float[] move = { 1f + 0.3f * step, 1f + 0.5f * step, 1f + 0.8f * step };
			float[] attack = { 0.6f * step, 1f * step, 1.8f * step };
			float[] burn = { 1f, 2.5f, 5f }; // % of max health per second during that level
			float start = Time.time;
			int last = -1;
			while (Time.time < start + secs && MC_PFx.Alive(c.data))
			{
				// The stage is the third of the duration reached: with secs 9, second 4 gives (4 /
				// 9) * 3 = 1.33, stage 1; Min(2) keeps the index in range.
				int phase = Mathf.Min(2, (int)((Time.time - start) / secs * 3f));
				if (phase != last)
				{
					last = phase;
					// The buff is set only when the stage changes, each time for the rest of the
					// duration.
					MC_TimedBuff.For(c.data)?.Set("mc_kaioken", move[phase], attack[phase], 0f, start + secs - Time.time);
					MC_HeroFx.Say(c.data, names[phase], red, 0.9f + phase * 0.15f, 1.6f);
					MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f + phase * 2.5f, red, 0.45f);
					MC_FxPlus.Glow(c.Pos, red, 3f + phase * 1.5f, 0.3f, true);
					MC_CombatHud.Flash(new Color(1f, 0.15f, 0.1f), 0.2f + phase * 0.1f, 0.15f);
					MC_CamShake.Shake(0.1f + phase * 0.1f, 0.25f);
					MC_FxPlus.Flames(c.data.mainRig.transform, red, start + secs - Time.time, 40f + phase * 40f, 2.6f + phase * 0.5f, 0.5f, 0.55f);
					if (phase == 2)
					{
						MC_Feel.RaiseDebris(c.Feet, 1.2f, secs / 3f); // the ×10 stage raises debris
						MC_Vfx.HitStop(0.06f); // the slight speed-freeze at the ×10 burst
					}
				}
				Drain(c.data, burn[phase], Time.deltaTime);
				// Stages 1 and 2 throw crackles on about 8% and 16% of frames.
				if (phase >= 1 && Random.value < 0.08f * phase)
					MC_Vfx.Lightning(c.Pos + Random.insideUnitSphere * 0.6f, c.Pos + Random.insideUnitSphere * 1.6f, new Color(1f, 0.5f, 0.45f), 0.04f, 0.12f, 6, 0.3f);
				yield return null;
			}
			if (!MC_PFx.Alive(c.data)) yield break;
			// After a full run a 2.5 second strain buff follows; dying before the end skips it.
			MC_TimedBuff.For(c.data)?.Set("mc_kaiostrain", 0.6f, -0.3f, 0f, 2.5f);
			MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.85f, 0.85f, 0.85f, 0.5f), 2.5f, 12f, 0.7f, 1.4f);
			MC_FloatText.Show(c.data.mainRig.transform, "*strained*", new Color(1f, 0.6f, 0.55f));
		}

		private static IEnumerator SuperSaiyan(MC_AbilityCtx c)
		{
			Color gold = Col(c, new Color(1f, 0.85f, 0.2f));
			float secs = Mathf.Max(1f, c.duration);
			MC_AnimeKit.Root(c, 0.7f); // rooted during the charge
			MC_StayUpright.For(c.data, 1f);
			MC_HeroFx.Say(c.data, "HAAAAAAA!!", gold, 1.1f, 1.6f);
			float t0 = Time.time;
			// A 0.7 second scream with lightning every 0.08 seconds, matching the root length
			// above.
			while (Time.time < t0 + 0.7f && MC_PFx.Alive(c.data))
			{
				Vector3 at = c.Pos;
				MC_Vfx.Lightning(at + Vector3.up * 6f + Random.insideUnitSphere * 2f, at, new Color(1f, 0.95f, 0.6f), 0.08f, 0.15f, 10, 0.8f);
				MC_CamShake.Shake(0.08f, 0.1f);
				yield return new WaitForSeconds(0.08f);
			}
			if (!MC_PFx.Alive(c.data)) yield break;
			MC_Vfx.HitStop(0.08f);
			MC_Banner.Show("SUPER SAIYAN", gold);
			MC_AnimeKit.Aura(c, secs, gold, 1f + c.amount / 200f, c.amount / 100f, 0.3f, 5f);
			MC_FxPlus.Pillar(c.Feet, gold, 1.3f, 14f, 0.8f);
			MC_Vfx.Crater(c.Feet, 1.6f);
			float end = Time.time + secs;
			// The first orb comes after 1 second, then one every 2.2 seconds; the timer resets
			// even when no target is within 22.
			float next = Time.time + 1f;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				if (Time.time >= next)
				{
					next = Time.time + 2.2f;
					DataHandler t = Target(c, 22f);
					if (t != null)
					{
						// Orb damage is 20 plus 0.6 times amount, exploding within 2.2.
						float dmg = 20f + c.amount * 0.6f;
						Transform hand = Random.value < 0.5f ? c.data.leftHand : c.data.rightHand;
						Vector3 from = hand != null ? hand.position : c.Pos;
						GameObject ball = MC_AnimeKit.Orb(gold, 0.35f);
						R.StartCoroutine(MC_AnimeKit.Fly(c, ball, from, t, t.mainRig.position, 30f, delegate(Vector3 at)
						{
							MC_AnimeKit.Explode(c, at, dmg, 2.2f, 300f);
							MC_FxPlus.Glow(at, gold, 2f, 0.2f, true);
						}, false));
					}
				}
				yield return null;
			}
		}

		// a white hollow mask built over the face.
		private static GameObject Mask(DataHandler d)
		{
			// Built unparented in world space with parts scaled by s, then parented to the head
			// keeping its world pose.
			Transform head = d.head != null ? d.head : d.mainRig.transform;
			float s = Mathf.Max(0.6f, d.mainRig.transform.lossyScale.y);
			Vector3 fwd = Flat(d.mainRig.transform.forward);
			if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
			GameObject mask = new GameObject("MC_HollowMask");
			mask.transform.position = head.position + fwd.normalized * 0.16f * s;
			mask.transform.rotation = Quaternion.LookRotation(fwd);
			Transform mt = mask.transform;
			Color white = new Color(0.95f, 0.94f, 0.9f), red = new Color(0.8f, 0.05f, 0.08f), dark = new Color(0.02f, 0.02f, 0.02f);
			Part(mt, PrimitiveType.Sphere, white, new Vector3(0f, 0f, 0f), new Vector3(0.34f, 0.4f, 0.16f) * s);
			Part(mt, PrimitiveType.Sphere, dark, new Vector3(-0.075f, 0.05f, 0.05f) * s, new Vector3(0.08f, 0.05f, 0.04f) * s);
			Part(mt, PrimitiveType.Sphere, dark, new Vector3(0.075f, 0.05f, 0.05f) * s, new Vector3(0.08f, 0.05f, 0.04f) * s);
			Part(mt, PrimitiveType.Cube, red, new Vector3(-0.075f, 0.13f, 0.05f) * s, new Vector3(0.025f, 0.12f, 0.02f) * s, true);
			Part(mt, PrimitiveType.Cube, red, new Vector3(-0.075f, -0.05f, 0.05f) * s, new Vector3(0.025f, 0.14f, 0.02f) * s, true);
			for (int i = 0; i < 5; i++)
				Part(mt, PrimitiveType.Cube, dark, new Vector3((i - 2) * 0.035f, -0.12f, 0.06f) * s, new Vector3(0.012f, 0.05f, 0.02f) * s, false);
			// Starts at 1% scale; HollowMask grows it.
			mt.localScale = Vector3.one * 0.01f;
			mask.transform.SetParent(head, true);
			return mask;
		}

		private static GameObject Part(Transform parent, PrimitiveType type, Color col, Vector3 pos, Vector3 scale, bool glow = false)
		{
			GameObject part = GameObject.CreatePrimitive(type);
			// The primitive's collider is removed and shadows are turned off, so mask parts are
			// visual only.
			Object.Destroy(part.GetComponent<Collider>());
			part.transform.SetParent(parent, false);
			part.transform.localPosition = pos;
			part.transform.localScale = scale;
			MeshRenderer r = part.GetComponent<MeshRenderer>();
			r.sharedMaterial = MC_ModelKit.Mat(col, glow);
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			return part;
		}

		private static IEnumerator HollowMask(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(1f, 0.1f, 0.12f));
			float secs = Mathf.Max(1f, c.duration);
			GameObject mask = Mask(c.data);
			MC_FloatText.Show(c.data.mainRig.transform, "...", Color.white);
			MC_FxPlus.Streaks(c.data.head != null ? c.data.head.position : c.Pos, new Color(0.95f, 0.95f, 0.9f), 20, -4f, 0.4f, 0.06f, 0f);
			float t0 = Time.time;
			while (mask != null && Time.time < t0 + 0.45f)
			{
				// Grows to 1 over the parent's lossy X scale, so under the head's scale the mask
				// ends near world scale 1 and the parts keep their s-based sizes; the Max guards a
				// zero scale.
				mask.transform.localScale = Vector3.one * Mathf.Lerp(0.01f, 1f / Mathf.Max(0.01f, mask.transform.parent.lossyScale.x), (Time.time - t0) / 0.45f);
				yield return null;
			}
			MC_Vfx.HitStop(0.06f);
			MC_AnimeKit.Aura(c, secs, red, 1f + c.amount / 150f, c.amount / 100f, 0.1f);
			bool healed = false;
			float end = Time.time + secs;
			// First cero after 1.2 seconds, then every 3 seconds at a target within 20, for 60
			// plus amount through Beam.
			float nextCero = Time.time + 1.2f;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				if (Time.time >= nextCero)
				{
					nextCero = Time.time + 3f;
					DataHandler t = Target(c, 20f);
					if (t != null) R.StartCoroutine(MC_AnimeKit.Beam(c, (t.mainRig.position - c.Pos).normalized, 18f, 0.8f, 60f + c.amount, 0.25f, 0.35f, red, 10f));
				}
				// Once per cast, dropping under 25% health heals 20% of max health.
				if (!healed && c.data.health < c.data.maxHealth * 0.25f)
				{
					healed = true;
					MC_PFx.Heal(c.data, c.data.maxHealth * 0.2f);
					MC_FloatText.Show(c.data.mainRig.transform, "HOLLOW REGENERATION", red);
					MC_FxPlus.Glow(c.Pos, red, 3f, 0.4f, true);
					MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.05f, 0.03f, 0.03f, 0.7f), 1f, 30f, 1f, 1.5f);
				}
				yield return null;
			}
			// The mask shatters and is destroyed when the loop ends, whether by time or by death.
			if (mask != null)
			{
				Vector3 at = mask.transform.position;
				MC_ProjFx.Shards(at, Vector3.one * 0.3f, new Color(0.95f, 0.94f, 0.9f), 10, 3f);
				MC_Vfx.Burst(at, Color.white, 12, 3f, 0.08f, 0.4f, 1f, 0.2f);
				Object.Destroy(mask);
			}
			if (MC_PFx.Alive(c.data)) MC_TimedBuff.For(c.data)?.Set("mc_maskstrain", 0.7f, -0.2f, 0f, 1.5f);
		}

		private static IEnumerator SageMode(MC_AbilityCtx c)
		{
			Color orange = Col(c, new Color(1f, 0.55f, 0.1f));
			Color green = new Color(0.45f, 0.95f, 0.45f);
			float secs = Mathf.Max(1f, c.duration);
			// A 1.05 second root covers the 1 second gather before Charge adjusts it.
			MC_AnimeKit.Root(c, 1.05f);
			MC_StayUpright.For(c.data, 1.3f);
			MC_FloatText.Show(c.data.mainRig.transform, "gathering nature energy...", green);
			MC_FxSwirl.Make(c.data.mainRig.transform, green, 3f, 0.5f, 1f, 4, 4f);
			float t0 = Time.time;
			while (Time.time < t0 + MC_AnimeKit.Charge(c, 1.0f))
			{
				if (!MC_PFx.Alive(c.data)) yield break;
				if (c.host != null && c.host.Interrupted(t0))
				{
					MC_FloatText.Show(c.data.mainRig.transform, "NATURE ENERGY LOST", new Color(1f, 0.4f, 0.3f));
					c.host.NoteInterrupted(c.slot);
					yield break;
				}
				MC_Vfx.Burst(c.Pos + Random.onUnitSphere * 2.5f, green, 2, -3f, 0.1f, 0.6f, 0f, 0.2f);
				yield return new WaitForSeconds(0.06f);
			}
			MC_Banner.Show("SAGE MODE", orange);
			MC_AnimeKit.Aura(c, secs, orange, 1.2f, 0.3f, 0.15f, c.amount);
			MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.75f, 0.1f), secs);
			// Raises dodge to at least 30 and extends its end time, without shortening a longer
			// bonus already running.
			if (c.host != null) { c.host.dodgeBonus = Mathf.Max(c.host.dodgeBonus, 30f); c.host.dodgeBonusUntil = Mathf.Max(c.host.dodgeBonusUntil, Time.time + secs); }
			float end = Time.time + secs;
			float next = 0f;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				// A foe within 3.8 takes 40 plus twice amount and starts a 0.9 second cooldown;
				// with no such foe the check repeats after 0.15.
				if (Time.time >= next)
				{
					DataHandler t = Target(c, 3.8f);
					if (t != null && (t.mainRig.position - c.Pos).magnitude < 3.8f)
					{
						next = Time.time + 0.9f;
						Vector3 dir = Flat(t.mainRig.position - c.Pos).normalized;
						Hurt(c, t, 40f + c.amount * 2f, dir * 12f, 4f);
						MC_FxPlus.Shockwave(t.mainRig.position, 0.2f, 2f, orange, 0.25f);
						MC_Waves.Ring(t.mainRig.position, 1.5f, 0.25f, 0.08f);
						MC_Vfx.Burst(t.mainRig.position, green, 10, 4f, 0.12f, 0.3f, 0f, 0.2f);
					}
					else next = Time.time + 0.15f;
				}
				yield return null;
			}
		}

		// pink aura with steam; dashes in front of nearby targets for jet punches while active
		private static IEnumerator GearSecond(MC_AbilityCtx c)
		{
			Color pink = Col(c, new Color(1f, 0.6f, 0.7f));
			Color steam = new Color(0.95f, 0.95f, 0.95f, 0.55f);
			float secs = Mathf.Max(1f, c.duration);
			MC_HeroFx.Say(c.data, "GEAR... SECOND!", pink, 0.9f, 1.6f);
			MC_AnimeKit.Aura(c, secs, pink, 1f + c.amount / 100f, c.amount / 100f, 0f, 0f, 1f);
			float end = Time.time + secs;
			float next = Time.time + 0.6f;
			// Jet punch damage is 30 plus amount; the first chance comes after 0.6 seconds.
			float dmg = 30f + c.amount;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				if (Time.time >= next)
				{
					DataHandler t = Target(c, 12f);
					// A target within 12 gets the caster teleported 1.1 in front of it and punched
					// with 18 push; the next punch waits 1.2 seconds, or 0.2 when there was no
					// target.
					if (t != null && (t.mainRig.position - c.Pos).magnitude < 12f)
					{
						next = Time.time + 1.2f;
						Vector3 from = c.Pos;
						Vector3 dir = Flat(t.mainRig.position - from).normalized;
						Vector3 dest = t.mainRig.position - dir * 1.1f;
						MC_UnitOps.Teleport(c.data, dest - from);
						MC_Vfx.Burst(from, steam, 14, 3f, 0.4f, 0.6f, -0.5f, 0.5f);
						MC_PFx.Bolt(from, dest, new Color(pink.r, pink.g, pink.b, 0.4f), 0.4f, 0.2f);
						MC_FxRework.DashDress("Gear Second", from, dest, pink);
						Hurt(c, t, dmg, dir * 18f, 4f);
						MC_Fx3.Punch(t.mainRig.position, dir, pink, 1f);
						MC_FloatText.Show(t.mainRig.transform, "JET PISTOL", pink);
					}
					else next = Time.time + 0.2f;
				}
				yield return null;
			}
			if (!MC_PFx.Alive(c.data)) yield break;
			MC_TimedBuff.For(c.data)?.Set("mc_gearstrain", 0.65f, -0.2f, 0f, 1.5f);
			MC_FxPlus.Puffs(c.data.mainRig.transform, steam, 1.5f, 30f, 1f, 2f);
			MC_FloatText.Show(c.data.mainRig.transform, "*pant pant*", Color.white);
		}

		// heals every 0.8s while active; a big hit meanwhile regrows part of what was lost.
		private static IEnumerator DemonRegen(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(0.8f, 0.1f, 0.2f));
			float secs = Mathf.Max(0.5f, c.duration);
			MC_AnimeKit.Aura(c, secs, red, 1f);
			// Registered for Hit, which starts Regrow on big hits while this lasts.
			regen[c.data] = new Watch { ctx = c, until = Time.time + secs };
			float end = Time.time + secs;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				// Heals 80% of amount every 0.8 seconds: secs 4 gives about five heals, four times
				// amount in all.
				MC_PFx.Heal(c.data, c.amount * 0.8f);
				MC_Vfx.Burst(c.Pos, red, 14, 2.5f, 0.15f, 0.4f, 0.4f, 0.4f);
				MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, red, 0.35f, 0.45f, 0f, 0.4f));
				MC_FxPlus.Glow(c.Pos, red, 1.6f, 0.25f, false);
				yield return new WaitForSeconds(0.8f);
			}
		}

		private static IEnumerator Regrow(DataHandler d, float amount)
		{
			yield return new WaitForSeconds(0.3f); // limbs regrow over 0.3s
			if (!MC_PFx.Alive(d)) yield break;
			Color red = new Color(0.75f, 0.06f, 0.12f);
			Vector3 at = d.mainRig.position;
			for (int i = 0; i < 8; i++)
			{
				Vector3 from = at + Random.onUnitSphere * 0.9f;
				MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, at, 0.5f) + Random.insideUnitSphere * 0.2f, at }, red, 0.05f, 0.35f, 0.7f);
			}
			// The heal lands after the 0.3 second delay only if the unit is still alive.
			MC_PFx.Heal(d, amount);
			MC_FloatText.Show(d.mainRig.transform, "REGROWN", red);
		}

		// crystal plates on up to ten limbs; close foes get struck now and then
		private static IEnumerator Hardening(MC_AbilityCtx c)
		{
			Color crystal = Col(c, new Color(0.7f, 0.95f, 1f));
			float secs = Mathf.Max(0.5f, c.duration);
			MC_AnimeKit.Aura(c, secs, crystal, 0.8f, 0f, Mathf.Clamp01(c.amount / 100f));
			List<GameObject> plates = new List<GameObject>();
			if (c.data.allRigs != null && c.data.allRigs.AllRigs != null)
			{
				int n = 0;
				foreach (Rigidbody rig in c.data.allRigs.AllRigs)
				{
					// Only the first ten non-null rigs get plates; later rigs are skipped but
					// still iterated.
					if (rig == null || n >= 10) continue;
					n++;
					GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
					Object.Destroy(plate.GetComponent<Collider>());
					plate.name = "MC_CrystalPlate";
					MeshRenderer r = plate.GetComponent<MeshRenderer>();
					r.sharedMaterial = MC_ModelKit.Mat(new Color(0.65f, 0.9f, 1f));
					r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
					plate.transform.position = rig.position + Random.insideUnitSphere * 0.05f;
					plate.transform.rotation = Random.rotation;
					plate.transform.localScale = Vector3.one * 0.18f * Size(c);
					// Parented with world position kept, so each plate rides its limb.
					plate.transform.SetParent(rig.transform, true);
					plates.Add(plate);
				}
			}
			MC_Vfx.Burst(c.Pos, new Color(0.8f, 1f, 1f), 60, 4f, 0.3f, 0.6f, 0.3f, 0.2f);
			MC_FloatText.Show(c.data.mainRig.transform, "HARDENING", crystal);
			float end = Time.time + secs;
			float next = Time.time + 0.5f;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				if (Time.time >= next)
				{
					// Strike check every 1.5 seconds, first at 0.5; a target within 2.8 takes a
					// flat 80.
					next = Time.time + 1.5f;
					DataHandler t = Target(c, 2.8f);
					if (t != null && (t.mainRig.position - c.Pos).magnitude < 2.8f)
					{
						Vector3 dir = Flat(t.mainRig.position - c.Pos).normalized;
						Hurt(c, t, 80f, dir * 10f, 3f);
						MC_ProjFx.Shards(t.mainRig.position, Vector3.one * 0.6f, new Color(0.7f, 0.95f, 1f), 8, 6f);
						MC_FxPlus.Glow(t.mainRig.position, crystal, 1.5f, 0.15f, true);
						MC_Fx3.Punch(t.mainRig.position, dir, crystal, 0.8f);
					}
				}
				yield return null;
			}
			// Plates still present shatter and are destroyed when the hardening ends.
			foreach (GameObject p in plates)
				if (p != null) { MC_ProjFx.Shards(p.transform.position, Vector3.one * 0.2f, new Color(0.7f, 0.95f, 1f), 3, 3f); Object.Destroy(p); }
		}

		// breath stacks +0.05 per second up to 0.4; a big hit breaks them.
		private static IEnumerator Concentration(MC_AbilityCtx c)
		{
			Color col = Col(c, new Color(0.7f, 0.9f, 1f));
			float secs = Mathf.Max(0.5f, c.duration);
			MC_AnimeKit.Aura(c, secs, col, 1.25f, 0.15f, 0f, c.amount);
			Watch w = new Watch { ctx = c, until = Time.time + secs };
			// Registered so Hit can zero w.stack on a hit over 10% of max health; the loop then
			// climbs again from 0.
			breath[c.data] = w;
			float end = Time.time + secs;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				// The stack rises 0.05 per second and caps at 0.4 after 8 seconds; the buff gets 1
				// + stack * 0.5 and stack, 1.2 and 0.4 at the cap, refreshed for 1.2 seconds so it
				// lapses soon after the loop stops.
				w.stack = Mathf.Min(0.4f, w.stack + 0.05f);
				MC_TimedBuff.For(c.data)?.Set("mc_breath", 1f + w.stack * 0.5f, w.stack, 0f, 1.2f);
				Transform src = c.data.head != null ? c.data.head : c.data.mainRig.transform;
				Vector3 at = src.position + Flat(c.data.mainRig.transform.forward) * 0.2f;
				MC_Vfx.Burst(at, new Color(0.92f, 0.96f, 1f, 0.6f), 6 + (int)(w.stack * 30f), 1.2f, 0.15f, 0.7f, -0.2f, 0.05f);
				if (w.stack >= 0.4f) MC_FxPlus.Glow(at, col, 0.8f, 0.3f, false);
				yield return new WaitForSeconds(1f);
			}
		}

		// lifelink aura; each kill while it lasts extends it and heals.
		private static IEnumerator BloodRush(MC_AbilityCtx c)
		{
			Color red = Col(c, new Color(0.8f, 0.05f, 0.1f));
			float secs = Mathf.Max(0.5f, c.duration);
			MC_LifelinkRunner.Start(c.unit, c.amount, secs, red);
			MC_AnimeKit.Aura(c, secs, red, 1f);
			Watch w = new Watch { ctx = c, until = Time.time + secs };
			rush[c.data] = w; // Died extends w.until while this entry lives
			MC_TimedBuff.For(c.data)?.Set("mc_bloodrush", 1.35f, 0.25f, 0f, secs);
			MC_Vfx.Stream(c.data.mainRig.transform, new Color(0.6f, 0.02f, 0.05f), 25f, secs, 0.12f, 1.5f, 1f, 0.5f);
			// The loop tests w.until rather than a fixed end, so each kill that Died counts keeps
			// the tint going a second longer.
			while (Time.time < w.until && MC_PFx.Alive(c.data))
			{
				MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, red, 0.5f, 0.5f, 3f, 0.4f));
				yield return new WaitForSeconds(0.5f);
			}
		}

		// ghostly shimmer that hurts and slows foes touching the user
		private static IEnumerator Phasing(MC_AbilityCtx c)
		{
			Color soft = Col(c, new Color(1f, 0.9f, 0.5f));
			float secs = Mathf.Max(0.2f, c.duration);
			MC_AnimeKit.Aura(c, secs, soft, 1f, 0f, 1f);
			float end = Time.time + secs;
			float nextHit = 0f;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				MC_FxPlus.GhostUnit(c.unit, Random.insideUnitSphere * 0.15f, new Color(soft.r, soft.g, soft.b, 0.35f), 0.1f);
				// Every 0.3 seconds, foes within 1.4 take 15 and a 0.5 second slow.
				if (Time.time >= nextHit)
				{
					nextHit = Time.time + 0.3f;
					foreach (DataHandler f in Foes(c, c.Pos, 1.4f))
					{
						Hurt(c, f, 15f, Vector3.zero);
						MC_TimedBuff.For(f)?.Set("mc_phased", 0.5f, -0.3f, 0f, 0.5f);
						MC_Vfx.Lightning(c.Pos, f.mainRig.position, soft, 0.03f, 0.1f, 5, 0.2f);
					}
				}
				yield return new WaitForSeconds(0.06f);
			}
		}

		// dodge bonus while active; close foes get countered from behind.
		private static IEnumerator UltraInstinct(MC_AbilityCtx c)
		{
			Color silver = Col(c, new Color(0.85f, 0.9f, 1f));
			float secs = Mathf.Max(0.5f, c.duration);
			if (c.host != null)
			{
				// Overwrites any dodge bonus with amount, unlike Sage Mode, which keeps the larger
				// value.
				c.host.dodgeBonus = c.amount;
				c.host.dodgeBonusUntil = Time.time + secs;
			}
			MC_AnimeKit.Aura(c, secs, silver, 1.3f, 0.3f, 0f);
			MC_Banner.Show("ULTRA INSTINCT", silver);
			float end = Time.time + secs;
			float next = 0f;
			while (Time.time < end && MC_PFx.Alive(c.data))
			{
				if (Time.time >= next)
				{
					DataHandler t = Target(c, 2.8f);
					// A foe within 2.8 is countered for 60 damage with a 0.7 second cooldown;
					// otherwise the check repeats every 0.1.
					if (t != null && (t.mainRig.position - c.Pos).magnitude < 2.8f)
					{
						next = Time.time + 0.7f;
						Vector3 from = c.Pos;
						Vector3 dir = Flat(t.mainRig.position - from).normalized;
						// land just behind the target
						Vector3 dest = t.mainRig.position + dir * 1.1f;
						MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(silver.r, silver.g, silver.b, 0.5f), 0.35f);
						MC_UnitOps.Teleport(c.data, dest - from);
						// Knockback runs along -dir, back toward where the caster came from.
						Hurt(c, t, 60f, -dir * 10f, 3f);
						MC_SlashVary.Arc(MC_SlashVary.Look.Ribbon, c.data, t.mainRig.position, -dir, Vector3.up,
							1f, 100f, silver, 0.15f, 0.12f);
						MC_Vfx.Burst(t.mainRig.position, Color.white, 12, 5f, 0.12f, 0.2f, 0f, 0.2f);
					}
					else next = Time.time + 0.1f;
				}
				yield return null;
			}
		}

		// --- original rolls ---
		private static bool On(Dictionary<DataHandler, Watch> map, DataHandler d, out Watch w)
		{
			// An entry counts only while Time.time is before its until; expired entries stay in
			// the map and fail this test.
			return map.TryGetValue(d, out w) && w != null && Time.time < w.until;
		}

		// reactions to a unit taking damage.
		public static void Hit(DataHandler victim, Unit damager, int kind, float lost)
		{
			// Null, dead or zero-damage hits are ignored.
			if (victim == null || lost <= 0f || !MC_PFx.Alive(victim)) return;
			// frac is the hit as a share of max health, floored at 1: 150 lost of 1000 is 0.15,
			// enough for regrowth (over 0.12) and for breaking breath (over 0.10).
			float frac = lost / Mathf.Max(1f, victim.maxHealth);
			Watch w;
			// a big hit during regeneration regrows half of what was lost
			if (frac > 0.12f && On(regen, victim, out w)) R.StartCoroutine(Regrow(victim, lost * 0.5f));
			if (frac > 0.10f && On(breath, victim, out w) && w.stack > 0f)
			{
				w.stack = 0f;
				MC_FloatText.Show(victim.mainRig.transform, "BREATH BROKEN", new Color(0.8f, 0.85f, 0.95f));
				MC_Vfx.Burst(victim.mainRig.position + Vector3.up * 0.5f, Color.white, 12, 3f, 0.12f, 0.4f, -0.2f, 0.2f);
			}
			// at most every 0.6s, a hit on the bleeder sets off a burst
			if (On(blood, victim, out w) && Time.time >= w.next)
			{
				// w.next starts at 0, so the first hit bursts at once; later ones wait 0.6
				// seconds.
				w.next = Time.time + 0.6f;
				Ignite(w.ctx);
			}
		}

		// a kill during Blood Rush extends it by a second and heals 8% of max health.
		public static void Died(DataHandler victim, Unit killer)
		{
			// Only kills with a known killer and its data count.
			if (killer == null || killer.data == null) return;
			Watch w;
			if (On(rush, killer.data, out w))
			{
				// Each kill adds a second, sets the buff again for the new remaining time and
				// heals 8% of max health.
				w.until += 1f;
				MC_TimedBuff.For(killer.data)?.Set("mc_bloodrush", 1.35f, 0.25f, 0f, w.until - Time.time);
				MC_PFx.Heal(killer.data, killer.data.maxHealth * 0.08f);
				if (victim != null && victim.mainRig != null)
				{
					MC_SeriesLook.Blood(victim.mainRig.position, 1.4f);
					MC_PFx.Bolt(victim.mainRig.position, killer.data.mainRig.position, new Color(0.7f, 0.02f, 0.05f), 0.08f, 0.4f);
				}
				MC_FloatText.Show(killer.data.mainRig.transform, "MORE", new Color(0.9f, 0.1f, 0.15f));
			}
		}
	}
}
