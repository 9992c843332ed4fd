/*
 * Unit abilities written as coroutines that each take an MC_AbilityCtx, pick a target with Target,
 * then mix timed waits, teleports, knockback and damage (through Hurt, Strike or Blast) with
 * visual effects. After each yield they re-check Alive on the caster and usually the target, and
 * stop or skip the finishing step once either is gone. Prop builds the collider-less primitives
 * used by PowerPole. FormBurst, FormStay and NoHair are shared by the Super Saiyan
 * transformations, which start their lasting effects at once and then end or run a timed loop.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo;

public static partial class MC_Redo
{
	private static partial class DragonBall
	{
		internal static IEnumerator MeteorCombo(MC_AbilityCtx c)
		{
			// The search radius is never below 5, even when c.radius is smaller.
			DataHandler target = Target(c, Mathf.Max(5f, c.radius));
			if (target == null)
			{
				yield break;
			}
			Color fx = Col(c, new Color(1f, 0.9f, 0.6f));
			// Clamped hit count: count 0 gives 3 hits and count 50 gives 20.
			int hits = Mathf.Clamp(c.count, 3, 20);
			// Upright and hover times grow with the hit count, 0.09 s per hit plus a margin. With
			// 10 hits the caster stays upright 1.9 s and the target hovers 1.3 s, while the loop
			// itself takes about 0.85 s.
			MC_StayUpright.For(c.data, hits * 0.09f + 1f);
			MC_UnitOps.Impulse(target, Vector3.up * 7f);
			MC_HoverStart(target, hits * 0.09f + 0.4f);
			Vector3 from = c.Pos;
			// The start angle is random, and each hit adds 100 to 160 degrees, so each strike
			// comes from a clearly different side.
			float angle = Random.Range(0f, 360f);
			for (int i = 0; i < hits; i++)
			{
				if (!Alive(target) || !Alive(c.data))
				{
					break;
				}
				angle += Random.Range(100f, 160f);
				// Appears 1.2 units from the target at that angle, with a vertical jitter between
				// -0.3 and 0.8.
				Vector3 offset = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward * 1.2f + Vector3.up * Random.Range(-0.3f, 0.8f);
				Vector3 to = target.mainRig.position + offset;
				MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, to - c.Pos));
				MC_Redo.Streak(from, c.Pos, fx, 0.5f);
				// Stored so the next streak starts where this teleport ended.
				from = c.Pos;
				MC_GameSwing.Toward(c.data, target, 0f);
				// Knockback points away from the side the caster appeared on, which is the
				// flattened offset reversed.
				Hurt(c, target, c.amount, -MC_Redo.Flat(offset) * 1.5f, 0.5f);
				// Even hits use the Blast style and odd hits use Energy.
				MC_Redo.Impact(target.mainRig.position, fx, 0.8f, (i % 2 == 0) ? MC_Redo.ImpactStyle.Blast : MC_Redo.ImpactStyle.Energy);
				MC_CamShake.Shake(0.06f, 0.06f);
				yield return Wait(0.085f);
			}
			// The loop can break early when either unit dies, so the hover is stopped here as
			// well.
			if (!Alive(target) || !Alive(c.data))
			{
				MC_HoverStop(target);
				yield break;
			}
			// The finisher starts 2.2 units above the target and hits downward for three times the
			// normal damage.
			Vector3 to2 = target.mainRig.position + Vector3.up * 2.2f;
			MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, to2 - c.Pos));
			MC_Redo.Streak(from, c.Pos, fx, 0.8f);
			MC_Vfx.HitStop(0.07f);
			MC_HoverStop(target);
			MC_HeroFx.ImpactFrame(target.mainRig.position, fx, 1.1f);
			Hurt(c, target, c.amount * 3f, Vector3.down * 30f, 0f);
			MC_Redo.Impact(target.mainRig.position, fx, 1.4f, MC_Redo.ImpactStyle.Blunt);
			yield return Wait(0.2f);
			// The target may have died from the slam, so the ground point falls back to the spot
			// under the caster.
			Vector3 ground = MC_PFx.Ground(Alive(target) ? target.mainRig.position : c.Pos);
			MC_Redo.Impact(ground, fx, 2f, MC_Redo.ImpactStyle.Ground);
			MC_Redo.Debris(ground, fx, 1.2f);
			MC_HeroFx.Crater(ground, 2.2f, new Color(1f, 0.85f, 0.5f, 0.5f), -1f);
			MC_CamShake.Shake(0.3f, 0.3f);
		}

		/// <summary>
		/// Builds a primitive with its collider removed and shadows off. With a parent the position
		/// and scale are local to it; without one they are world values.
		/// </summary>
		private static GameObject Prop(Transform parent, PrimitiveType type, Color col, Vector3 pos, Vector3 scale)
		{
			GameObject go = GameObject.CreatePrimitive(type);
			Object.Destroy(go.GetComponent<Collider>());
			if (parent != null)
			{
				go.transform.SetParent(parent, worldPositionStays: false);
			}
			go.transform.localPosition = pos;
			go.transform.localScale = scale;
			MeshRenderer rend = go.GetComponent<MeshRenderer>();
			rend.sharedMaterial = MC_SeriesLook.Model.Mat(col);
			rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			return go;
		}

		internal static IEnumerator PowerPole(MC_AbilityCtx c)
		{
			// No early exit on a missing target: the pole then extends along c.Forward.
			DataHandler t = Target(c, Mathf.Max(5f, c.radius + 5f));
			Color red = new Color(0.8f, 0.12f, 0.08f);
			Color gold = new Color(1f, 0.78f, 0.25f);
			Color glow = Col(c, new Color(1f, 0.6f, 0.2f));
			MC_HeroFx.Say(c.data, "EXTEND, POWER POLE!", glow, 0.9f, 1.2f);
			float secs = Charge(c, 0.15f);
			float len = Mathf.Max(4f, c.radius);
			// The hold covers the charge plus the 0.6 s extension loop, with a small margin.
			Hold(c, secs + 0.7f);
			if (secs > 0f)
			{
				MC_FxPlus.Glow(Hands(c, 0.5f), glow, 1.2f, secs, inPlace: true);
				yield return Wait(secs);
			}
			// The direction is fixed once here, so the pole does not follow a target that moves.
			Vector3 dir = ((t != null) ? (t.mainRig.position - Hands(c, 0.4f)).normalized : c.Forward);
			GameObject pole = new GameObject("MC_PowerPole");
			Object.Destroy(pole, 3f);
			GameObject shaft = Prop(pole.transform, PrimitiveType.Cylinder, red, new Vector3(0f, 0.5f, 0f), new Vector3(0.24f, 0.5f, 0.24f));
			// The caps are not children of the pole, so each gets its own 3 s destroy timer as a
			// fallback.
			GameObject capA = Prop(null, PrimitiveType.Cylinder, gold, Vector3.zero, new Vector3(0.3f, 0.15f, 0.3f));
			GameObject capB = Prop(null, PrimitiveType.Cylinder, gold, Vector3.zero, new Vector3(0.3f, 0.15f, 0.3f));
			Object.Destroy(capA, 3f);
			Object.Destroy(capB, 3f);
			// Records who has been struck, so each foe takes damage at most once per swing.
			HashSet<DataHandler> hit = new HashSet<DataHandler>();
			float t0 = Time.time;
			bool slammed = false;
			while (Time.time < t0 + 0.6f && Alive(c.data))
			{
				float k = (Time.time - t0) / 0.6f;
				// k runs from 0 to 1 over 0.6 s. The pole grows for the first 18%, holds full
				// length until 60%, then retracts over the last 40%. For example, k 0.09 gives
				// half length and k 0.8 gives 1-(0.2/0.4), also half.
				float len2 = len * ((k < 0.18f) ? (k / 0.18f) : ((k < 0.6f) ? 1f : (1f - (k - 0.6f) / 0.4f)));
				// The length floor of 0.3 keeps the shaft from collapsing to zero scale.
				len2 = Mathf.Max(0.3f, len2);
				Vector3 b = Hands(c, 0.4f);
				Vector3 end = b + dir * len2;
				pole.transform.SetPositionAndRotation(b, Quaternion.FromToRotation(Vector3.up, dir));
				// Unity's cylinder is 2 units tall, so a y scale of len2*0.5 gives length len2.
				// Centering it at len2*0.5 along the pole's local up, which is rotated onto dir,
				// puts its base at the hands.
				shaft.transform.localScale = new Vector3(0.24f, len2 * 0.5f, 0.24f);
				shaft.transform.localPosition = new Vector3(0f, len2 * 0.5f, 0f);
				capA.transform.SetPositionAndRotation(b, pole.transform.rotation);
				capB.transform.SetPositionAndRotation(end, pole.transform.rotation);
				// A coarse sphere around the pole's midpoint finds candidates, and SegDist then
				// keeps only foes within 1.2 of the shaft itself.
				foreach (DataHandler item in Foes(c, (b + end) * 0.5f, len2 * 0.5f + 1.2f))
				{
					if (MC_AnimeKit.SegDist(item.mainRig.position, b, end) < 1.2f && hit.Add(item))
					{
						Hurt(c, item, c.amount, dir * 22f, 4f);
						MC_Redo.Impact(item.mainRig.position, glow, 1.1f, MC_Redo.ImpactStyle.Blunt);
					}
				}
				// Fires once, on the first frame the pole reaches full length.
				if (!slammed && k >= 0.18f)
				{
					slammed = true;
					MC_FxPlus.Beam(new Vector3[2] { b, end }, glow, 0.5f, 0.2f, 0.7f);
					Vector3 v = MC_PFx.Ground(end);
					MC_Redo.Impact(end, glow, 1.5f, MC_Redo.ImpactStyle.Ground);
					// Debris only spawns when the tip is within 2 units of the ground below it.
					if (end.y - v.y < 2f)
					{
						MC_Redo.Debris(v, glow, 1f);
					}
					MC_CamShake.ShakeDir(dir, 0.2f, 0.2f);
				}
				yield return null;
			}
			// Runs whether the loop ran its full time or stopped because the caster died.
			Object.Destroy(pole);
			Object.Destroy(capA);
			Object.Destroy(capB);
		}

		internal static IEnumerator StretchGrab(MC_AbilityCtx c)
		{
			DataHandler t = Target(c, Mathf.Max(5f, c.radius));
			if (t == null)
			{
				yield break;
			}
			Color arm = new Color(0.4f, 0.75f, 0.35f);
			Color fx = Col(c, MC_HeroKits.NamekGreen);
			LineRenderer link = MC_Vfx.Line("MC_StretchArm", arm, 0.22f, 2);
			link.sharedMaterial = MC_SeriesLook.Model.Mat(arm);
			GameObject hand = MC_SeriesLook.Model.Hand(arm, 0.4f, 3f, false);
			// The arm line has a 3 s fallback destroy; the explicit cleanup at the end normally
			// removes it first.
			Object.Destroy(link.gameObject, 3f);
			Hold(c, 1.2f);
			float t0 = Time.time;
			// Reach phase: the arm end slides from the hands to the target over 0.2 s.
			while (Time.time < t0 + 0.2f && Alive(t) && Alive(c.data))
			{
				Vector3 handPos = Hands(c, 0.4f);
				Vector3 reach = Vector3.Lerp(handPos, t.mainRig.position, (Time.time - t0) / 0.2f);
				link.SetPosition(0, handPos);
				link.SetPosition(1, reach);
				hand.transform.SetPositionAndRotation(reach, Quaternion.LookRotation(Vector3.up, -(reach - handPos).normalized));
				yield return null;
			}
			if (Alive(t) && Alive(c.data))
			{
				MC_Redo.Impact(t.mainRig.position, fx, 0.7f, MC_Redo.ImpactStyle.Blunt);
				Vector3 from = t.mainRig.position;
				// The landing point is 2.5 units ahead of the caster and 0.8 above the ground.
				Vector3 to = MC_PFx.Ground(c.Pos + c.Forward * 2.5f) + Vector3.up * 0.8f;
				Vector3 mid = (from + to) * 0.5f + Vector3.up * 5f;
				t0 = Time.time;
				while (Time.time < t0 + 0.45f && Alive(t) && Alive(c.data))
				{
					float f = (Time.time - t0) / 0.45f;
					// Nested Lerps trace a quadratic Bezier curve. With the control point 5 units
					// up, the middle of the arc (f=0.5) sits 2.5 units above the straight line.
					Vector3 point = Vector3.Lerp(Vector3.Lerp(from, mid, f), Vector3.Lerp(mid, to, f), f);
					// Teleport takes a displacement, so the target's current position is
					// subtracted from the curve point.
					MC_UnitOps.Teleport(t, point - t.mainRig.position);
					Vector3 handPos = Hands(c, 0.4f);
					link.SetPosition(0, handPos);
					link.SetPosition(1, t.mainRig.position);
					hand.transform.position = t.mainRig.position;
					yield return null;
				}
				if (Alive(t))
				{
					Vector3 landed = t.mainRig.position;
					MC_HeroKits.Strike(c, t, c.amount, Vector3.down * 26f, 0f, fx, MC_Element.Energy, false);
					MC_Redo.Impact(MC_PFx.Ground(landed), fx, 1.6f, MC_Redo.ImpactStyle.Ground);
					MC_Redo.Debris(MC_PFx.Ground(landed), fx, 1f);
					MC_HeroFx.Crater(landed, 1.4f, new Color(0f, 0f, 0f, 0f), -1f);
					MC_CamShake.Shake(0.25f, 0.3f);
				}
			}
			// Null checks matter because Unity objects destroyed elsewhere compare equal to null.
			if (link != null)
			{
				Object.Destroy(link.gameObject);
			}
			if (hand != null)
			{
				Object.Destroy(hand);
			}
		}

		internal static IEnumerator Hakai(MC_AbilityCtx c)
		{
			DataHandler t = Target(c, Mathf.Max(5f, c.radius));
			if (t == null)
			{
				yield break;
			}
			Color col = Col(c, new Color(0.55f, 0.2f, 0.9f));
			Color dark = new Color(0.2f, 0.05f, 0.3f, 0.9f);
			float charge = Charge(c, 0.4f);
			// The hold covers the charge plus the 0.2 s before the hit.
			Hold(c, charge + 0.2f);
			MC_FxPlus.GlowPiece(Hands(c, 0.6f) + Vector3.up * 0.3f, col, 1.4f, charge + 0.3f, inPlace: true).pulse = 0.4f;
			MC_HeroFx.Say(c.data, "Hakai.", col, 1.1f, 1.4f);
			// The dark glow is attached to the target's rig so it follows the target while the
			// charge plays out.
			MC_FxPlus.GlowPiece(t.mainRig.position, dark, 2.2f, charge + 0.3f, inPlace: false).follow = t.mainRig.transform;
			if (charge > 0f)
			{
				yield return Wait(charge);
			}
			if (Alive(t) && Alive(c.data))
			{
				MC_FxPlus.Flames(t.mainRig.transform, col, 0.9f, 100f, 2.4f, 0.5f, 0.55f);
				MC_Redo.Impact(t.mainRig.position, col, 1.2f, MC_Redo.ImpactStyle.Dark);
				MC_HeroKits.Stun(t, 0.8f);
				// Erase is chosen when max health is no higher than the ability amount. With
				// amount 500 and maxHealth 400 the target is erased; with maxHealth 600 it is only
				// struck.
				bool erase = t.maxHealth <= c.amount;
				if (erase && t.unit != null)
				{
					MC_FxRework.Go(MC_FxPlus.TintBody(t.unit, new Color(0.35f, 0.32f, 0.38f), 1f, 0.9f, 0f, 0.4f));
				}
				yield return Wait(0.6f);
				if (Alive(t))
				{
					Vector3 position = t.mainRig.position;
					if (erase)
					{
						MC_FxPlus.Streaks(position, new Color(0.65f, 0.6f, 0.7f), 60, 2f, 1.4f, 0.07f, -0.8f);
						MC_FxRework.Smoke(MC_PFx.Ground(position), new Color(0.55f, 0.5f, 0.6f, 0.6f), 1.2f, 1.5f, 30f);
						MC_WorldText.Show(position + Vector3.up * 1.5f, "DESTROYED", col, 1.1f, 1.4f);
						// Dealing current health plus 9999 sends more damage than the target has
						// left.
						Hurt(c, t, t.health + 9999f, Vector3.up, 0f);
					}
					else
					{
						// Without an erase, c.count (at least 1) is used as the strike amount, not
						// c.amount.
						MC_HeroKits.Strike(c, t, Mathf.Max(1, c.count), Vector3.up, 2f, col, MC_Element.Dark, true);
						MC_FxPlus.Streaks(position, new Color(0.65f, 0.6f, 0.7f), 25, 2f, 1f, 0.06f, -0.6f);
					}
				}
			}
		}

		internal static IEnumerator FinalExplosion(MC_AbilityCtx c)
		{
			Color fx = Col(c, new Color(1f, 0.85f, 0.4f));
			float radius = Mathf.Max(3f, c.radius);
			float charge = Charge(c, 1.1f);
			Transform t = c.data.mainRig.transform;
			Hold(c, charge + 0.3f);
			MC_HeroFx.Say(c.data, "...Farewell.", fx, 1f, 1.6f);
			if (charge > 0f)
			{
				MC_FxPlus.Flames(t, fx, charge, 120f, 3f, 0.6f, 0.6f);
				// Gather runs as its own coroutine on MC_Redo.R, so it plays alongside this charge
				// loop.
				MC_Redo.R.StartCoroutine(MC_HeroFx.Gather(t, fx, charge, 1.6f));
				MC_Feel.RaiseDebris(c.Feet, 1.5f, charge, 20);
				float t0 = Time.time;
				while (Time.time < t0 + charge && Alive(c.data))
				{
					// k goes from 0 to 1 over the charge: the glow size grows from 2 to 7 and the
					// shake from 0.03 to 0.11.
					float k = (Time.time - t0) / charge;
					MC_FxPlus.Glow(c.Pos, fx, 2f + k * 5f, 0.12f, inPlace: false);
					// Bolt ends land in random flat directions from the feet, at a random scale
					// between 1 and 0.6×radius.
					Vector3 boltEnd = c.Feet + MC_Redo.Flat(Random.onUnitSphere) * Random.Range(1f, radius * 0.6f);
					MC_Vfx.Lightning(c.Pos, boltEnd, fx, 0.06f, 0.15f, 8, 0.5f);
					MC_CamShake.Shake(0.03f + k * 0.08f, 0.1f);
					yield return Wait(0.08f);
				}
			}
			// If the caster died while charging, nothing explodes.
			if (!Alive(c.data))
			{
				yield break;
			}
			Vector3 pos = c.Pos;
			Vector3 v = MC_PFx.Ground(pos);
			MC_CombatHud.Flash(new Color(1f, 0.95f, 0.8f), 0.6f, 0.4f);
			MC_HeroFx.ImpactFrame(pos, fx, 1.5f);
			MC_FxPlus.Glow(pos, Color.white, radius * 2.5f, 0.6f, inPlace: true);
			Dome(pos, fx, radius, 1.5f, 0.65f);
			MC_FxPlus.Pillar(v, fx, radius * 0.5f, 30f, 1.4f);
			MC_FxPlus.Shockwave(v, 1f, radius * 1.6f, fx, 1f);
			MC_FxPlus.Shockwave(v, 0.5f, radius * 1.1f, Color.white, 0.6f);
			MC_Redo.Debris(v, fx, radius * 0.4f);
			MC_Feel.RaiseDebris(v, 2.5f, 3f, 40);
			MC_HeroFx.Crater(pos, radius * 0.7f, new Color(1f, 0.6f, 0.2f, 0.7f), -1f);
			Blast(c, pos, radius, c.amount, 30f, 12f);
			MC_CamShake.Shake(0.6f, 0.7f);
			// The caster only kills itself when option t1 is on, a health handler exists and the
			// context is not dry. The extra 99999 goes past its current health.
			if (MC_AbilityOptions.B(c, "Final Explosion", "t1") && c.data.healthHandler != null && !c.dry)
			{
				c.data.healthHandler.TakeDamage(c.data.health + 99999f, Vector3.up, null, default(DamageType));
			}
		}

		internal static IEnumerator EyeBeams(MC_AbilityCtx c)
		{
			DataHandler t = Target(c, Mathf.Max(5f, c.radius));
			if (t == null)
			{
				yield break;
			}
			Color pink = Col(c, new Color(1f, 0.35f, 0.55f));
			float charge = Charge(c, 0.2f);
			float fire = 0.6f;
			Hold(c, charge + fire);
			MC_Vfx.GlowEyes(c.unit, pink, charge + fire + 0.2f);
			if (charge > 0f)
			{
				MC_FxPlus.GlowPiece(Head(c.data) + c.Forward * 0.15f, pink, 0.9f, charge, inPlace: true).follow = c.data.head;
				yield return Wait(charge);
			}
			// Four lines: two wide pink ones and two thin white cores. Even and odd indices sit on
			// opposite sides.
			LineRenderer[] lines = new LineRenderer[4];
			for (int i = 0; i < 4; i++)
			{
				lines[i] = MC_Vfx.Line("MC_EyeBeam", (i < 2) ? pink : Color.white, (i < 2) ? 0.14f : 0.05f, 2);
				Object.Destroy(lines[i].gameObject, fire + 1f);
			}
			float start = Time.time;
			float nextTick = 0f;
			// A tick every 0.1 s over 0.6 s gives about six ticks, so the total is close to
			// c.amount. nextTick starts at 0, so the first tick lands on the first frame.
			float per = c.amount / 6f;
			// Keeps the last known position, so the beam holds its aim if the target dies.
			Vector3 end = t.mainRig.position;
			Vector3 tip = end;
			bool cut = false;
			while (Time.time < start + fire && Alive(c.data))
			{
				if (Alive(t))
				{
					end = t.mainRig.position;
				}
				Vector3 eyes = Head(c.data) + c.Forward * 0.15f;
				tip = MC_InfinityGuard.BeamEnd(eyes, end, c.Team, c.unit, 0.3f);
				// The beam counts as blocked when BeamEnd returns a tip more than 0.01 units
				// (square 0.0001) from the target.
				cut = (tip - end).sqrMagnitude > 0.0001f;
				// A horizontal vector perpendicular to the aim, 0.09 long, separating the left and
				// right eye beams.
				Vector3 spread = Vector3.Cross(Vector3.up, MC_Redo.Flat(end - eyes)) * 0.09f;
				for (int j = 0; j < 4; j++)
				{
					Vector3 lineStart = eyes + ((j % 2 == 0) ? spread : (-spread));
					lines[j].SetPosition(0, lineStart);
					lines[j].SetPosition(1, tip);
				}
				if (Time.time >= nextTick)
				{
					nextTick = Time.time + 0.1f;
					MC_FxPlus.Glow(tip, pink, 1.2f, 0.12f, inPlace: true);
					MC_FxPlus.Streaks(tip, pink, 6, 6f, 0.2f, 0.05f, 0.5f);
					// Damage only lands while the beam actually reaches the target.
					if (Alive(t) && !cut)
					{
						Hurt(c, t, per, Vector3.zero, 0f);
					}
				}
				yield return null;
			}
			foreach (LineRenderer line in lines)
			{
				if (line != null)
				{
					Object.Destroy(line.gameObject);
				}
			}
			MC_Redo.Impact(tip, pink, 1.2f, MC_Redo.ImpactStyle.Pierce);
			if (Alive(t) && !cut)
			{
				MC_UnitOps.Impulse(t, MC_Redo.Flat(end - c.Pos) * 5f + Vector3.up * 2f);
			}
		}

		internal static IEnumerator InstantKamehameha(MC_AbilityCtx c)
		{
			DataHandler t = Target(c, 60f);
			if (t == null)
			{
				yield break;
			}
			Color col = Col(c, new Color(0.35f, 0.7f, 1f));
			float charge = Charge(c, 0.2f);
			MC_FxPlus.GlowPiece(Head(c.data) + c.Forward * 0.2f, Color.white, 1f, charge + 0.1f, inPlace: true).follow = c.data.head;
			MC_HeroFx.Say(c.data, "KAMEHAME...", col, 0.9f, 0.8f);
			MC_FxPlus.Glow(Hands(c, 0.3f), col, 1f, charge + 0.4f, inPlace: true);
			if (charge > 0f)
			{
				yield return Wait(charge);
			}
			if (!Alive(c.data) || !Alive(t))
			{
				yield break;
			}
			Vector3 pos = c.Pos;
			MC_FxPlus.GhostUnit(c.unit, Vector3.zero, col, 0.3f);
			MC_FxPlus.Glow(pos, Color.white, 2.5f, 0.2f, inPlace: true);
			// Picks a spot 3 units to a random side of the target, perpendicular to the line from
			// the caster.
			Vector3 offset = Vector3.Cross(Vector3.up, MC_Redo.Flat(t.mainRig.position - pos)) * ((Random.value < 0.5f) ? 3f : (-3f));
			MC_StayUpright.For(c.data, 1.5f);
			MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(pos, t.mainRig.position + offset - pos));
			MC_FxRework.Ring(c.Pos, Vector3.up, Color.white, 0.2f, 2f, 0.25f);
			yield return Wait(0.1f);
			if (Alive(c.data))
			{
				MC_HeroFx.Say(c.data, "HA!!", col, 1.4f, 1f);
				// Re-aimed at the target after the teleport; falls back to facing if the target
				// died.
				Vector3 forward = ((!Alive(t)) ? c.Forward : MC_Redo.Flat(t.mainRig.position - c.Pos));
				MC_CamShake.ShakeDir(forward, 0.2f, 0.25f);
				// Yielding the beam enumerator makes this coroutine wait for the beam to finish.
				yield return MC_AnimeKit.Beam(c, forward, Mathf.Max(5f, c.radius), 1.5f, c.amount, 0.05f, 1f, col, 22f);
			}
		}

		internal static IEnumerator GammaBurst(MC_AbilityCtx c)
		{
			Color fx = Col(c, new Color(0.5f, 0.85f, 1f));
			Color gold = new Color(1f, 0.85f, 0.35f);
			DataHandler t = Target(c, 60f);
			float len = Mathf.Max(5f, c.radius);
			float charge = Charge(c, 0.35f);
			Hold(c, charge);
			float t0 = Time.time;
			Vector3 side = Vector3.Cross(Vector3.up, c.Forward);
			// With a zero charge the loop never runs, so the division by charge below is never
			// reached.
			while (Time.time < t0 + charge && Alive(c.data))
			{
				float f = (Time.time - t0) / charge;
				Vector3 a = Hands(c, 0.8f);
				// The swirl turns f*12 radians while its radius shrinks from 0.9 to 0.1. The gold
				// and blue glows are mirrored about the hands.
				Vector3 swirl = (side * Mathf.Cos(f * 12f) + Vector3.up * Mathf.Sin(f * 12f)) * Mathf.Lerp(0.9f, 0.1f, f);
				MC_FxPlus.Glow(a + swirl, gold, 0.6f + f, 0.08f, inPlace: true);
				MC_FxPlus.Glow(a - swirl, fx, 0.6f + f, 0.08f, inPlace: true);
				yield return Wait(0.03f);
			}
			if (!Alive(c.data))
			{
				yield break;
			}
			// The target is re-checked after the charge, because the one found earlier may have
			// died or left range.
			t = Keep(c, t, 60f);
			Vector3 dir = MC_AnimeKit.AimDir(c, t);
			yield return MC_AnimeKit.Beam(c, dir, len, 2.8f, c.amount, 0.15f, Mathf.Max(0.3f, c.duration), fx, 16f);
			if (Alive(c.data))
			{
				// The impact lands on the target if it is alive and closer than the beam length;
				// otherwise at the beam's full reach.
				Vector3 impact = ((!(Alive(t) && (t.mainRig.position - c.Pos).magnitude < len)) ? (c.Pos + dir * len) : t.mainRig.position);
				MC_HeroFx.ImpactFrame(impact, fx, 1.1f);
				Dome(impact, fx, 3.5f, 0.8f, 0.55f);
				MC_Redo.Impact(impact, gold, 2.5f, MC_Redo.ImpactStyle.Blast);
				// The splash blast deals a quarter of the beam's amount.
				Blast(c, impact, 4f, c.amount * 0.25f, 14f, 6f);
				// The trench starts 3 units ahead and is capped at 20 units even for longer beams.
				MC_HeroFx.Trench(c.Pos + dir * 3f, c.Pos + dir * Mathf.Min(len, 20f), 1.4f, fx);
				MC_CamShake.Shake(0.35f, 0.35f);
			}
		}

		/// <summary>
		/// Every size, strength and push scales with scale. A null banner skips the banner, and
		/// foes within 3.5×scale are pushed outward and slightly up.
		/// </summary>
		private static void FormBurst(MC_AbilityCtx c, Color col, float scale, string banner)
		{
			Vector3 feet = c.Feet;
			MC_FxPlus.Eruption(feet, col, scale, true);
			MC_HeroFx.ImpactFrame(c.Pos, col, 0.8f * scale);
			MC_FxPlus.Pillar(feet, col, 1.2f * scale, 10f * scale, 0.8f);
			MC_Redo.Shockwave(feet, col, 4f * scale, 0.5f);
			MC_CamShake.Shake(0.25f * scale, 0.4f);
			if (banner != null)
			{
				MC_Banner.Show(banner, col);
			}
			foreach (DataHandler item in Foes(c, c.Pos, 3.5f * scale))
			{
				MC_UnitOps.Impulse(item, MC_Redo.Flat(item.mainRig.position - c.Pos) * 6f * scale + Vector3.up * 2f);
			}
		}

		private static void FormStay(MC_AbilityCtx c, Color col, float secs, MC_FormLook.Look look, float flames = 1f)
		{
			Transform body = c.data.mainRig.transform;
			// Flames and ground glow are skipped only for a look whose ki flag is set.
			if (look == null || !look.ki)
			{
				MC_FxPlus.Flames(body, col, secs, 90f * flames, CrossMax * Mathf.Sqrt(flames), 0.5f, 0.55f);
				MC_FxPlus.Flames(body, MC_FxPlus.Hot(col, 0.7f), secs, 35f * flames, CleaveMax, 0.25f, 0.3f);
				MC_FxPlus.GroundGlow(body, c.Feet, col, 3.5f, secs).pulse = 0.3f;
			}
			if (look != null)
			{
				MC_FormLook.Begin(c.data, c.bp, look, secs);
			}
		}

		/// <summary>
		/// Changes the passed look itself, clearing its hair color, and returns that same object.
		/// </summary>
		private static MC_FormLook.Look NoHair(MC_FormLook.Look look)
		{
			if (look != null)
			{
				look.hair = Color.clear;
			}
			return look;
		}

		internal static IEnumerator SuperSaiyan(MC_AbilityCtx c)
		{
			Color fx = Col(c, MC_HeroKits.SsjGold);
			float secs = Mathf.Max(1f, c.duration);
			// fury is amount/100. For example, amount 50 gives fury 0.5 and an aura scale of 1.25.
			float fury = c.amount / 100f;
			MC_HeroFx.Say(c.data, "HAAAAAAA!!", fx, 1.1f, 1f);
			MC_FxRework.Strike(c.Feet, fx, 1f);
			MC_Vfx.HitStop(0.06f);
			FormBurst(c, fx, 1.1f, "SUPER SAIYAN");
			MC_AnimeKit.Aura(c, secs, fx, 1f + fury * 0.5f, fury, 0.3f, 5f, 0f, null, 1f);
			FormStay(c, fx, secs, MC_FormLook.Saiyan("Super Saiyan", fx));
			// All lasting effects were started above, so the coroutine ends at once.
			yield break;
		}

		internal static IEnumerator SuperSaiyan2(MC_AbilityCtx c)
		{
			Color fx = Col(c, MC_HeroKits.SsjGold);
			Color spark = new Color(0.6f, 0.85f, 1f);
			float secs = Mathf.Max(1f, c.duration);
			float fury = c.amount / 100f;
			MC_HeroFx.Say(c.data, "HAAAAA!!", fx, 1.1f, 1.2f);
			FormBurst(c, fx, 1.25f, "SUPER SAIYAN 2");
			for (int i = 0; i < 6; i++)
			{
				MC_Vfx.Lightning(c.Pos, c.Feet + MC_Redo.Flat(Random.onUnitSphere) * 4f, spark, 0.08f, 0.3f, 10, 0.6f);
			}
			MC_AnimeKit.Aura(c, secs, fx, 1f + fury * 0.4f, fury, 0.35f, 0f, 0f, null, 1f);
			FormStay(c, fx, secs, MC_FormLook.Saiyan("Super Saiyan 2", fx), 1.2f);
			float end = Time.time + secs;
			// The arc damage grows with amount: amount 100 gives 15+15 = 30.
			float arc = 15f + c.amount * 0.15f;
			// The time is checked before each 0.8 s wait, so the first arc comes 0.8 s in and the
			// last can fall up to 0.8 s past secs.
			while (Time.time < end && Alive(c.data))
			{
				yield return Wait(0.8f);
				if (Alive(c.data))
				{
					DataHandler foe = null;
					// Only the first foe found within 4 units is struck on each pulse.
					foreach (DataHandler item in Foes(c, c.Pos, 4f))
					{
						foe = item;
						break;
					}
					if (foe != null)
					{
						MC_Vfx.Lightning(c.Pos, foe.mainRig.position, spark, 0.07f, 0.2f, 8, 0.4f);
						Hurt(c, foe, arc, MC_Redo.Flat(foe.mainRig.position - c.Pos) * 3f, 1f);
					}
				}
			}
		}
	}
}
