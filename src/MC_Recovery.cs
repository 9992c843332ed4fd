using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
	public static class MC_Recovery
	{
		/// <summary>Every ability ends in a small recovery on the caster's body: a thrust throws them forward, a follow-through swings them, a slam drops them, a settle lifts them, a twitch jolts them. The kind is read off the ability's family and wind style.</summary>
		public enum Kind { None, Thrust, FollowThrough, Slam, Sign, Reach, Slump, Settle, Skid, Twitch }
		/// <summary>
		/// Each unit maps to the id of its newest recovery; a run that finds another id stops.
		/// </summary>
		private static readonly Dictionary<global::DataHandler, int> playing = MC_BattleReset.Track(new Dictionary<global::DataHandler, int>());
		private static int next;
		public const float MinSize = 0.4f;

		public static Kind KindOf(MC_WindUps.Family f, MC_Feel.WindStyle style)
		{
			// The family decides first, the wind style refines it; without a known family the style alone picks the recovery.
			switch (f)
			{
				case MC_WindUps.Family.Ki: return style == MC_Feel.WindStyle.Free ? Kind.FollowThrough : Kind.Thrust;
				case MC_WindUps.Family.Jujutsu: return style == MC_Feel.WindStyle.Free ? Kind.FollowThrough : Kind.Sign;
				case MC_WindUps.Family.Force: return Kind.Reach;
				// Haki picks Thrust only for the enum's default style, Slam for every other.
				case MC_WindUps.Family.Haki: return style == default(MC_Feel.WindStyle) ? Kind.Thrust : Kind.Slam;
				case MC_WindUps.Family.Breathing: return style == MC_Feel.WindStyle.Edge ? Kind.Skid : Kind.FollowThrough;
				case MC_WindUps.Family.Chakra: return style == MC_Feel.WindStyle.Free ? Kind.FollowThrough : style == default(MC_Feel.WindStyle) ? Kind.Thrust : Kind.Sign;
				case MC_WindUps.Family.Psychic: return Kind.Slump;
				case MC_WindUps.Family.Tech: return Kind.Twitch;
				case MC_WindUps.Family.Heavy: return Kind.Slam;
			}
			switch (style)
			{
				case MC_Feel.WindStyle.Free: return Kind.FollowThrough;
				case MC_Feel.WindStyle.Sudden: return Kind.Slam;
				case MC_Feel.WindStyle.Call: return Kind.Settle;
				case MC_Feel.WindStyle.Edge: return Kind.Skid;
				default: return Kind.Thrust;
			}
		}

		public static void After(MC_AbilityCtx c, AbAction a)
		{
			// Called from the tail of every ability run, fenced off by the master wind-up switch and by dry runs.
			if (!MC_WindUps.Enabled || c == null || c.dry || a == null) { return; }
			Play(c, a, KindOf(MC_WindUps.FamilyOf(a), MC_FeelAb.StyleOf(a)));
		}

		internal static void AfterKit(MC_AbilityCtx c, AbAction a, MC_AnimeKit.Wind wind)
		{
			// The kit's wind picks the recovery where it has one of its own; otherwise the ability's family and style decide.
			if (!MC_WindUps.Enabled || c == null || c.dry || a == null) { return; }
			Kind k;
			switch (wind)
			{
				// These winds end with no recovery at all, not the family fallback.
				case MC_AnimeKit.Wind.None: case MC_AnimeKit.Wind.Domain: return;
				case MC_AnimeKit.Wind.Lightning: k = Kind.Skid; break;
				case MC_AnimeKit.Wind.Clap: k = Kind.Slam; break;
				case MC_AnimeKit.Wind.PowerUp: k = Kind.Settle; break;
				default: k = KindOf(MC_WindUps.FamilyOf(a), MC_FeelAb.StyleOf(a)); break;
			}
			Play(c, a, k);
		}

		private static void Play(MC_AbilityCtx c, AbAction a, Kind k)
		{
			// No recovery starts over a pose that is already playing.
			if (k == Kind.None || c.data == null || c.data.mainRig == null || !MC_PFx.Alive(c.data) || MC_Pose.IsPlaying(c.data)) { return; }
			bool ult = c.bp != null && MC_UnitPowerStore.B(c.bp, c.slot + ".ultimate");
			float size = MC_FeelAb.Size(c, a);
			if (size < MinSize && !ult) { return; }
			// Abilities under size 0.4 get none unless ultimate; an ultimate is lifted to at least
			// 0.7 and every size is capped at 1.
			size = Mathf.Clamp01(Mathf.Max(size, ult ? 0.7f : 0f));
			// Size 0.7 gives 0.434 seconds; size 1 gives 0.5.
			float seconds = Mathf.Lerp(0.28f, 0.5f, size);
			int id = ++next;
			// The new id supersedes any earlier run on this unit, which stops at its next step.
			playing[c.data] = id;
			MC_StayUpright.For(c.data, seconds + 0.1f);
			MC_AbilityKit.Runner.StartCoroutine(Run(c.data, k, size, seconds, id));
		}

		private static Rigidbody Body(Transform t) { return t != null ? t.GetComponent<Rigidbody>() : null; }

		private static IEnumerator Run(DataHandler d, Kind kind, float size, float seconds, int id)
		{
			// A rising then decaying push per kind, scaled by the ability's size: every push is relative to the caster's own facing. A newer recovery on the same unit ends this one.
			Rigidbody head = Body(d.head), torso = Body(d.torso), hand = Body(d.rightHand), left = Body(d.leftHand), footR = Body(d.footRight), footL = Body(d.footLeft);
			// Push strength runs from half at size 0 to full at size 1.
			float m = Mathf.Lerp(0.5f, 1f, size);
			// A random phase keeps twitches on different units out of step.
			float phase = UnityEngine.Random.value * 10f;
			float t0 = Time.time;
			while (Time.time < t0 + seconds)
			{
				// Forces go in after each physics step; Acceleration mode ignores each body's
				// mass.
				yield return new WaitForFixedUpdate();
				if (d == null || d.mainRig == null || !MC_PFx.Alive(d) || !playing.TryGetValue(d, out int cur) || cur != id) { yield break; }
				float p = (Time.time - t0) / seconds;
				// The envelope rises linearly to 1 at 15 percent of the window, then decays
				// quadratically to zero: at p 0.575 it is 0.25.
				float k = p < 0.15f ? p / 0.15f : Mathf.Pow(1f - (p - 0.15f) / 0.85f, 2f);
				float f = m * k;
				Vector3 face = MC_AnimeKit.Flat(d.mainRig.transform.forward);
				Vector3 side = Vector3.Cross(Vector3.up, face);
				switch (kind)
				{
					case Kind.Thrust:
						/// <summary>Forward throw on both hands, head and torso counter-tipped back: the body springs out of the strike, never settles in pose.</summary>
						hand?.AddForce((face * 30f + Vector3.up * 4f) * f, ForceMode.Acceleration);
						left?.AddForce((face * 30f + Vector3.up * 4f) * f, ForceMode.Acceleration);
						head?.AddForce((-face) * 14f * f, ForceMode.Acceleration);
						torso?.AddForce((-face) * 10f * f, ForceMode.Acceleration);
						break;
					case Kind.FollowThrough:
						/// <summary>The striking arm swings across the body and down, the off arm counter-balances the other way, the head rides with the arm, the right foot is pushed back: the classic slash-and-recover.</summary>
						hand?.AddForce((face * 22f - side * 28f + Vector3.down * 14f) * f, ForceMode.Acceleration);
						left?.AddForce((-face * 10f + side * 6f) * f, ForceMode.Acceleration);
						head?.AddForce((face * 10f - side * 6f + Vector3.down * 8f) * f, ForceMode.Acceleration);
						footR?.AddForce((-face) * 12f * f, ForceMode.Acceleration);
						break;
					case Kind.Slam:
						/// <summary>Stomp into the deck, arms driven down and out, the whole frame sinks and plants wide: the recovery of any ground blow.</summary>
						head?.AddForce((face * 8f + Vector3.down * 34f) * f, ForceMode.Acceleration);
						torso?.AddForce(Vector3.down * 26f * f, ForceMode.Acceleration);
						hand?.AddForce((face * 14f + Vector3.down * 30f) * f, ForceMode.Acceleration);
						left?.AddForce((face * 10f + Vector3.down * 22f) * f, ForceMode.Acceleration);
						footL?.AddForce(side * 10f * f, ForceMode.Acceleration);
						footR?.AddForce((-side) * 10f * f, ForceMode.Acceleration);
						break;
					case Kind.Sign:
						/// <summary>Both hands drawn together toward a point in front of the torso that sinks as the window runs, the head dipping slightly.</summary>
						if (hand != null && left != null)
						{
							// Without a torso the point sits 0.4 above the rig, MinSize reused as
							// that height.
							Vector3 mid = d.torso != null ? d.torso.position + face * 0.35f : d.mainRig.position + Vector3.up * MinSize + face * 0.35f;
							// The point sinks by up to 0.4, fully by about 71 percent of the
							// window.
							mid += Vector3.down * MinSize * Mathf.Clamp01(p * 1.4f);
							// Each hand is pulled in proportion to its distance from the point,
							// like a spring with no damping.
							hand.AddForce((mid - hand.position) * 60f * f, ForceMode.Acceleration);
							left.AddForce((mid - left.position) * 60f * f, ForceMode.Acceleration);
						}
						head?.AddForce(Vector3.down * 6f * f, ForceMode.Acceleration);
						break;
					case Kind.Reach:
						/// <summary>The hand and head driven out along the facing line, the hand rising then dropping over the window.</summary>
						hand?.AddForce((face * 34f + Vector3.up * Mathf.Lerp(8f, -10f, p)) * f, ForceMode.Acceleration);
						head?.AddForce(face * 6f * f, ForceMode.Acceleration);
						break;
					case Kind.Slump:
						/// <summary>The opposite release: head dragged down and forward, both hands dropping with it.</summary>
						head?.AddForce((face * 6f + Vector3.down * 24f) * f, ForceMode.Acceleration);
						hand?.AddForce(Vector3.down * 18f * f, ForceMode.Acceleration);
						left?.AddForce(Vector3.down * 18f * f, ForceMode.Acceleration);
						break;
					case Kind.Settle:
						/// <summary>The head and torso lift, the arms coming out wide to the sides.</summary>
						head?.AddForce((Vector3.up * 18f - face * 6f) * f, ForceMode.Acceleration);
						torso?.AddForce(Vector3.up * 10f * f, ForceMode.Acceleration);
						hand?.AddForce((side * 22f + Vector3.down * 6f) * f, ForceMode.Acceleration);
						left?.AddForce((-side * 22f + Vector3.down * 6f) * f, ForceMode.Acceleration);
						break;
					case Kind.Skid:
						/// <summary>Braking: the head and torso keep going while the right foot takes the catch, the striking arm thrown back for balance.</summary>
						head?.AddForce((face * 22f + Vector3.down * 12f) * f, ForceMode.Acceleration);
						torso?.AddForce((face * 10f + Vector3.down * 8f) * f, ForceMode.Acceleration);
						footR?.AddForce((-face) * 22f * f, ForceMode.Acceleration);
						hand?.AddForce((-face * 18f - side * 6f) * f, ForceMode.Acceleration);
						break;
					case Kind.Twitch:
						/// <summary>Tech and flicker moves: short sharp jolts on the hand and head, the instant snaps rather than a flow.</summary>
						if (Mathf.Sin((Time.time + phase) * 60f) > 0.6f)
						{
							hand?.AddForce(UnityEngine.Random.insideUnitSphere * 22f * f, ForceMode.Acceleration);
							head?.AddForce(UnityEngine.Random.insideUnitSphere * 12f * f, ForceMode.Acceleration);
						}
						break;
				}
			}
			// Only its own entry is removed, so a newer run's claim on the unit survives.
			if (d != null && playing.TryGetValue(d, out int c) && c == id) { playing.Remove(d); }
		}
	}
}
