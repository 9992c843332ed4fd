/*
 * Picks and plays a body pose for an ability action. Play first checks the context, the config and
 * a per-slot ".anim" setting. It then resolves an archetype: a name lookup in MC_PoseTable.Map
 * refined by Remap's keyword rules, or, when nothing maps and the slot has opted in, a style-based
 * fallback from Generic. HoldFor turns the archetype and the context's duration and count into a
 * hold time for MC_PoseLib.Play. Barrage-like names also start an MC_FistRush sized from the same
 * context.
 */
using System;
using UnityEngine;

namespace GarneNo {
	public static class MC_AbilityPoses {
		public static MC_PoseLib.Arch ArchOf(AbAction a) {
			MC_PoseLib.Arch r;
			// A missing action and an unmapped name both give None, which Play treats as having no
			// table pose.
			if (a == null || a.Name == null || !MC_PoseTable.Map.TryGetValue(a.Name, out r)) return MC_PoseLib.Arch.None;
			return r;
		}

		private static MC_PoseLib.Arch Generic(AbAction a) {
			if (a == null) return MC_PoseLib.Arch.Cast;
			switch (MC_FeelAb.StyleOf(a)) {
				case MC_Feel.WindStyle.Forward: return MC_PoseLib.Arch.Dash;
				case MC_Feel.WindStyle.Projectile: return MC_PoseLib.Arch.SideCast;
				case MC_Feel.WindStyle.Burst: return MC_PoseLib.Arch.Burst;
				case MC_Feel.WindStyle.Guard: return MC_PoseLib.Arch.Brace;
				// Styles without a pose of their own fall back on aim: a targeted ability gets
				// Cast, a no-target one Neutral.
				default: return a.Aim != AbAim.NoTarget ? MC_PoseLib.Arch.Cast : MC_PoseLib.Arch.Neutral;
			}
		}

		/// Plays the ability's body pose. Returns whether one was played.
		public static bool Play(MC_AbilityCtx c, AbAction a, float windUp) {
			if (c == null || c.dry || a == null || !MC_FrameCfg.AbilityPosesOn || !MC_PFx.Alive(c.data) || c.unit == null) return false;
			MC_PoseLib.Arch arch = Remap(a, ArchOf(a));
			bool sig = MC_PoseLib.HasSignature(a.Name);
			// The slot's ".anim" value reads as 0 when there is no bp or slot. A value of 2
			// suppresses the pose, and 1 opts an unmapped move into Generic.
			int anim = c.bp != null && !string.IsNullOrEmpty(c.slot) ? MC_UnitPowerStore.I(c.bp, c.slot + ".anim") : 0;
			if (anim == 2) return false; // locked aside: the ability keeps the game's own presentation
			// A signature move goes on to play even without a table archetype, passing None
			// through.
			if (arch == MC_PoseLib.Arch.None && !sig) {
				if (anim != 1) return false;
				arch = Generic(a); // opted in: a generic body per style
			}
			if (!MC_Pose.AbilityAnimates(c.bp, c.slot, true)) return false;
			// Possessed units play the pose at 70% speed.
			float gait = MC_PossessKeys.IsPossessed(c.unit) ? 0.7f : 1f;
			bool played = MC_PoseLib.Play(c.data, arch, windUp, gait, HoldFor(c, arch, sig), a.Name);
			if (IsBarrage(a, arch)) {
				// With no count, duration (at least 0.8) is clamped to 0.6–4. Example: count 40
				// gives 2.6 s, and 40/2.6 exceeds 9, so the rate is 9. Count 5 gives 0.325,
				// clamped to 0.6, and 5/0.6 ≈ 8.3 keeps the rate at 5.
				float est = Mathf.Clamp(c.count > 0 ? c.count * 0.065f : Mathf.Max(0.8f, c.duration), 0.6f, 4f);
				MC_FistRush.Begin(c.data, Mathf.Max(0.05f, windUp), est, c.count > 0 && c.count / est > 9f ? 9f : 5f, c.data.targetData);
				// A started rush counts as played even if MC_PoseLib.Play returned false.
				played = true;
			}
			return played;
		}

		private static bool IsBarrage(AbAction a, MC_PoseLib.Arch arch) {
			if (a == null || a.Name == null) return false;
			string n = a.Name.ToLowerInvariant();
			// Exclusions are checked first, so "Star Platinum: Time Stop Rush" is not a barrage
			// despite "rush". " ora" and " ari" need a leading space, so they never match at the
			// start of a name.
			if (n.Contains("road roller") || n.Contains("time stop") || n.Contains("blast") || n.Contains("beam")) return false;
			if (Has(n, "barrage", "flurry", "gatling", " ora", "muda", "dora", " ari", "wryyy", "rush", "fury", "consecutive", "rage fists", "combo")) return true;
			return a.CountLabel != null && (a.CountLabel.ToLowerInvariant().Contains("punch") || a.CountLabel.ToLowerInvariant().Contains("fist"));
		}

		static float HoldFor(MC_AbilityCtx c, MC_PoseLib.Arch arch, bool sig) {
			float dur = Mathf.Max(0f, c.duration);
			switch (arch) {
				case MC_PoseLib.Arch.Channel: return dur > 0f ? Mathf.Min(dur, 6f) : 0.8f;
				// Example: 10 hits hold 0.8 s; 100 hits would be 8 s and clamp to 4.
				case MC_PoseLib.Arch.Flurry: return Mathf.Clamp(c.count > 0 ? c.count * 0.08f : dur, 0.5f, 4f);
				case MC_PoseLib.Arch.Spin: return Mathf.Clamp(dur > 0f ? dur : 0.6f, 0.4f, 3f);
				case MC_PoseLib.Arch.Grip: return dur > 0f ? Mathf.Min(dur, 3f) : 0.6f;
				case MC_PoseLib.Arch.Beam: return 1.2f;
				case MC_PoseLib.Arch.Cast: case MC_PoseLib.Arch.Neutral: return 0.35f;
				default: return sig ? 0.3f : 0.15f;
			}
		}


		private static MC_PoseLib.Arch Remap(AbAction a, MC_PoseLib.Arch arch) {
			// Generic's fallback never passes through here; only table archetypes are remapped.
			if (arch == MC_PoseLib.Arch.None || a == null || a.Name == null) return arch;
			string n = a.Name.ToLowerInvariant();
			// Rules are tried in order and the first match wins, so a name containing both "spin"
			// and "jump" becomes Spin. The last two rules only change Summon, or Overhead and
			// Swing, archetypes.
			if (Has(n, "spin", "tornado", "whirl", "cyclone", "vortex", "dance", "rotation", "revolv")) return MC_PoseLib.Arch.Spin;
			if (Has(n, "dive", "plunge", "falling")) return MC_PoseLib.Arch.Fall;
			if (Has(n, "leap", "jump", "flip", "somersault", "pounce")) return MC_PoseLib.Arch.Leap;
			if (Has(n, "thrust", "spear", "lance", "stab", "pierc", "impale", "skewer")) return MC_PoseLib.Arch.Thrust;
			if (arch == MC_PoseLib.Arch.Summon && Has(n, "jutsu", "clone", "summon", "release", "style")) return MC_PoseLib.Arch.Invoke;
			if ((arch == MC_PoseLib.Arch.Overhead || arch == MC_PoseLib.Arch.Swing) && Has(n, "greatsword", "great sword", "zanpakuto", "two-hand", "cleaver", "executioner", "bankai", "claymore")) return MC_PoseLib.Arch.Greatsword;
			return arch;
		}

		private static bool Has(string n, params string[] words) {
			foreach (string w in words) if (n.Contains(w)) return true;
			return false;
		}
	}
}
