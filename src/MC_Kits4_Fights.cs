/*
 * Plays the four spirit-blade abilities. TensaZangetsu writes the caster's bankai end time into
 * the shared table when its t2 option is on, then loops flash-steps for the duration. BlackGetsuga
 * and Jujisho read InBankai at cast time to enlarge their crescents and raise damage by 1.4 times.
 * Mugetsu charges, throws the largest crescent and hits a cone, and can then drain the caster and
 * erase its bankai entry. Each move checks after its wind-up that the caster is alive; the
 * crescents themselves are moved and resolved by MC_Kits4Fx.Crescent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Kits4
    {
        // ---- transformations ----
        // Bankai - Tensa Zangetsu: a release blast throws foes back, then a big speed boost and flash-steps next to enemies
        private static IEnumerator TensaZangetsu(MC_AbilityCtx c)
        {
            Color g = Col(c, GetsugaRed);
            // Speed is a fraction from a percent capped at 300, and the blast radius is capped at
            // 15 m; the shockwave is drawn 1 m wider than the damage radius.
            float secs = Mathf.Max(1f, c.duration), speed = Mathf.Clamp(c.amount, 0f, 300f) / 100f, blast = Mathf.Clamp(c.radius, 0f, 15f);
            MC_HeroFx.Say(c.data, "BAN...", g, 1f, 1f);
            MC_Redo.AuraBurst(c.data.mainRig.transform, g, 0.6f);
            float w = W(c, 0.5f);
            // The caster is rooted for the wind-up plus 0.1 s while streaks, randomly red or
            // black, are drawn every 0.05 s.
            if (w > 0f) { MC_AnimeKit.Root(c, w + 0.1f); float t0 = Time.time; while (Time.time < t0 + w && Alive(c.data)) { MC_FxPlus.Streaks(c.Pos + UnityEngine.Random.onUnitSphere * 2.5f, UnityEngine.Random.value < 0.5f ? g : GetsugaBlack, 2, -4f, 0.4f, 0.08f, 0f); yield return Wait(0.05f); } }
            if (!Alive(c.data)) yield break;
            MC_HeroFx.Say(c.data, "KAI! TENSA ZANGETSU", g, 1.2f, 1.8f);
            MC_Banner.Show("BANKAI", g);
            MC_FxPlus.Pillar(c.Feet, GetsugaBlack, 1.5f, 10f, 0.8f); MC_FxPlus.Pillar(c.Feet, g, 0.7f, 10f, 0.6f);
            MC_FxStyle.Shockwave(c.Feet, g, blast + 1f, 0.5f, MC_FxStyle.Family.Spirit);
            MC_CamShake.Shake(0.3f, 0.4f);
            MC_HeroFx.ImpactFrame(c.Pos, g, 0.8f);
            foreach (DataHandler f in Foes(c, c.Pos, blast)) Hurt(c, f, 30f, Fl(f.mainRig.position - c.Pos) * 12f, 4f);
            // Stored as an absolute end time, so a second cast overwrites it with the later end.
            // With t2 off, Getsuga moves stay normal size during this Bankai.
            if (MC_AbilityOptions.B(c, NTensa, "t2")) bankai[c.data] = Time.time + secs;
            MC_AnimeKit.Aura(c, secs, g, 1f + speed, 0.3f, 0.2f, 0f, 0f, null, 1f);
            R.StartCoroutine(MC_FxRework.Afterimages(c.data, new Color(0.15f, 0.03f, 0.06f, 0.6f), secs, 0.12f));
            bool blink = MC_AbilityOptions.B(c, NTensa, "t1");
            // The first flash-step check comes 1.5 s after the release.
            float end = Time.time + secs, next = Time.time + 1.5f;
            while (Time.time < end && Alive(c.data))
            {
                if (blink && Time.time >= next)
                {
                    DataHandler f = T(c, 16f);
                    // Only targets more than 4 m away are blinked to. After a blink the next one
                    // waits 2.5 s; after a miss it retries in 0.4 s.
                    if (f != null && MC_UnitOps.Flat(f.mainRig.position - c.Pos).magnitude > 4f)
                    {
                        next = Time.time + 2.5f;
                        Vector3 from = c.Pos;
                        MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(0.1f, 0.02f, 0.05f, 0.6f), 0.3f);
                        Vector3 d = Fl(f.mainRig.position - from);
                        // The caster lands 1.5 m short of the target along the approach line and
                        // 0.8 m to a random side of it.
                        Vector3 to = f.mainRig.position - d * 1.5f + Side(d) * (UnityEngine.Random.value < 0.5f ? 0.8f : -0.8f);
                        MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(from, MC_UnitOps.Flat(to - from)));
                        MC_Weapons3Fx.Streak(from + Vector3.up * 0.4f, c.Pos + Vector3.up * 0.4f, g);
                        MC_FxStyle.Slash(MC_GrappleKit.Chest(f), d, Side(d), 1.4f, 150f, g, 0.25f, -1f, MC_FxStyle.Family.Spirit);
                        MC_GameSwing.Toward(c.data, f, 0.25f);
                        // Each blink cut deals a fixed 40, whatever the amount.
                        Hurt(c, f, 40f, d * 4f, 1f);
                    }
                    else next = Time.time + 0.4f;
                }
                yield return Wait(0.1f);
            }
        }

        // ---- Getsuga Tensho: a huge crescent with red-black edges ----
        private static Vector3 GetsugaOrigin(MC_AbilityCtx c, Vector3 dir, float size)
        { return c.Pos + dir * 1.3f + Vector3.up * (0.4f + 0.3f * size); }

        /// <summary>
        /// Bankai is checked once at cast time, so entering or leaving it during the wind-up does
        /// not change this throw.
        /// </summary>
        private static IEnumerator BlackGetsuga(MC_AbilityCtx c)
        {
            Color g = Col(c, GetsugaRed);
            bool bk = InBankai(c.data);
            // In Bankai the crescent size is 3 instead of 1.6 and damage is 1.4 times higher: 210
            // becomes 294.
            float len = Mathf.Clamp(c.radius, 5f, 60f), size = bk ? 3f : 1.6f, dmg = c.amount * (bk ? 1.4f : 1f);
            MC_Redo.AuraBurst(c.data.mainRig.transform, g, 0.5f);
            MC_HeroFx.Say(c.data, "GETSUGA...", g, 1f, 1f);
            float w = W(c, 0.35f);
            if (w > 0f) { MC_AnimeKit.Root(c, w + 0.1f); yield return Wait(w); }
            if (!Alive(c.data)) yield break;
            // The target is picked only after the wind-up, with 5 m of slack past the length.
            DataHandler t = T(c, len + 5f);
            Vector3 dir = Fl(MC_AnimeKit.AimDir(c, t));
            if (t != null) MC_GameSwing.Toward(c.data, t, 0.25f);
            MC_HeroFx.Say(c.data, "TENSHO!", g, 1.2f, 1.2f);
            // The slash size works out to 0.96 times the crescent size: about 1.5 normally and
            // about 2.9 in Bankai.
            MC_FxStyle.Slash(c.Pos + dir + Vector3.up * 0.6f, dir, Side(dir), 1.6f * size * 0.6f, 180f, g, 0.3f, -1f, MC_FxStyle.Family.Spirit);   // forward slash in Getsuga colours
            MC_Vfx.Flash(c.Pos, g, 10f, 5f, 0.25f);
            MC_CamShake.ShakeDir(dir, 0.25f, 0.25f);
            // GetsugaOrigin starts the crescent 1.3 m ahead and 0.4 + 0.3 times size up: 0.88 m
            // normally, 1.3 m in Bankai.
            yield return Step(MC_Kits4Fx.Crescent(c, GetsugaOrigin(c, dir, size), dir, len, 30f, size, 90f, GetsugaBlack, g, dmg, null, null));
        }

        // Getsuga Jujisho: two crescents crossing into an X, bursting where they meet
        private static IEnumerator Jujisho(MC_AbilityCtx c)
        {
            Color g = Col(c, GetsugaRed);
            bool bk = InBankai(c.data);
            float len = Mathf.Clamp(c.radius, 5f, 60f), size = bk ? 2.4f : 1.4f, dmg = c.amount * (bk ? 1.4f : 1f);
            // The burst radius comes from count, clamped to 1-10, and grows 1.4 times in Bankai,
            // so 3 becomes 4.2.
            float burst = Mathf.Clamp(c.count, 1, 10) * (bk ? 1.4f : 1f);
            MC_HeroFx.Say(c.data, "GETSUGA JUJISHO!", g, 1.1f, 1.4f);
            float w = W(c, 0.4f);
            if (w > 0f) { MC_AnimeKit.Root(c, w + 0.1f); MC_Redo.AuraBurst(c.data.mainRig.transform, g, w); yield return Wait(w); }
            if (!Alive(c.data)) yield break;
            DataHandler t = T(c, len + 5f);
            Vector3 dir = Fl(MC_AnimeKit.AimDir(c, t));
            if (t != null) MC_GameSwing.Toward(c.data, t, 0.25f);
            // The burst is latched by fired, so it happens at most once, whichever of the second
            // crescent's two callbacks calls it first.
            bool fired = false;
            Action<Vector3> boom = at =>
            {
                if (fired) return;
                fired = true;
                MC_Weapons3Fx.Cross(at, dir, g, 2, burst);
                MC_FxStyle.Burst(at, g, burst * 0.7f, MC_FxStyle.Family.Spirit);
                MC_FxStyle.Shockwave(MC_PFx.Ground(at), g, burst * 1.4f, 0.4f, MC_FxStyle.Family.Spirit);
                MC_Weapons3Fx.Scar(at, g, burst * 0.8f); MC_CamShake.PunchToward(at, 0.3f, 0.3f);
                // Every foe in the burst radius takes 0.6 of full damage, on top of each
                // crescent's half share.
                foreach (DataHandler f in Foes(c, at, burst)) Hurt(c, f, dmg * 0.6f, Fl(f.mainRig.position - at) * 10f, 4f);
            };
            Vector3 o = GetsugaOrigin(c, dir, size);
            MC_FxStyle.Slash(c.Pos + dir + Vector3.up * 0.6f, dir, Side(dir), size, 200f, g, 0.3f, -1f, MC_FxStyle.Family.Spirit);
            // The +45 degree crescent runs on its own; only the -45 degree one is awaited and
            // carries the burst callbacks, so the X bursts once.
            R.StartCoroutine(MC_Kits4Fx.Crescent(c, o, dir, len, 30f, size, +45f, GetsugaBlack, g, dmg * 0.5f, null, null));
            yield return Step(MC_Kits4Fx.Crescent(c, o, dir, len, 30f, size, -45f, GetsugaBlack, g, dmg * 0.5f, d => boom(MC_GrappleKit.Chest(d)), boom));
        }

        // Mugetsu: the Final Getsuga Tensho: a wall of black that devours the field, draining it afterwards (option)
        private static IEnumerator Mugetsu(MC_AbilityCtx c)
        {
            Color g = Col(c, GetsugaRed);
            // Reach is clamped to 5-60 m, and the charge asks W for 1.2 s.
            float reach = Mathf.Clamp(c.radius, 5f, 60f);
            MC_HeroFx.Say(c.data, "This is the Final Getsuga Tensho...", g, 0.8f, 1.6f);
            float w = W(c, 1.2f);
            // The caster is rooted and kept upright a little longer than the charge, so the
            // release happens while it is still held.
            MC_AnimeKit.Root(c, w + 0.6f); MC_StayUpright.For(c.data, w + 0.8f);
            // gathering: reiatsu dragged into the blade
            float t0 = Time.time;
            while (Time.time < t0 + w && Alive(c.data))
            {
                MC_FxPlus.Streaks(c.Pos + UnityEngine.Random.onUnitSphere * 3f, GetsugaBlack, 3, -5f, 0.4f, 0.12f, 0f);
                MC_FxPlus.Glow(c.Pos, GetsugaBlack, 3f, 0.2f, false);
                if (UnityEngine.Random.value < 0.3f) MC_FxStyle.Lightning(c.Pos + Vector3.up * 0.5f, c.Pos + UnityEngine.Random.onUnitSphere * 2f, g, 0.05f, MC_FxStyle.Family.Spirit);
                yield return Wait(0.06f);
            }
            if (!Alive(c.data)) yield break;
            DataHandler t = T(c, reach + 5f);
            Vector3 dir = Fl(MC_AnimeKit.AimDir(c, t));
            MC_HeroFx.Say(c.data, "MUGETSU", g, 1.6f, 2f);
            MC_Banner.Show("MUGETSU", new Color(0.3f, 0.02f, 0.05f));
            MC_CombatHud.Flash(new Color(0f, 0f, 0f), 0.7f, 0.6f);
            MC_Vfx.HitStop(0.12f);
            MC_CamShake.Shake(0.5f, 0.8f);
            // the black wall: pillars marching ahead
            Vector3 right = Side(dir);
            // Six rows of three pillars march out to the full reach. Row i sits at i/6 of the
            // reach and spreads wider further out: the side pillars are 2 m off the centre line in
            // row 1 and 4.5 m off in row 6.
            for (int i = 1; i <= 6; i++)
            {
                float f = i / 6f;
                Vector3 b = MC_PFx.Ground(c.Pos + dir * reach * f);
                for (int k = -1; k <= 1; k++) MC_FxPlus.Pillar(b + right * k * (1.5f + 3f * f), GetsugaBlack, 1.2f + f, 12f, 1.2f);
            }
            // The dome is centred halfway along the reach, with a radius of 0.55 of the reach.
            MC_FxStyle.Dome(MC_PFx.Ground(c.Pos + dir * reach * 0.5f), reach * 0.55f, GetsugaBlack, 1.2f, MC_FxStyle.Family.Spirit);
            // the final crescent along the engagement direction
            yield return Step(MC_Kits4Fx.Crescent(c, GetsugaOrigin(c, dir, 4f), dir, reach, 34f, 4.5f, 90f, GetsugaBlack, g, c.amount, null, null));
            // After the crescent finishes, every foe within reach and within 35 degrees of the aim
            // direction takes another quarter of amount.
            foreach (DataHandler f in Foes(c, c.Pos, reach))
                if (Vector3.Angle(Fl(f.mainRig.position - c.Pos), dir) <= 35f) { Hurt(c, f, c.amount * 0.25f, dir * 6f, 2f); MC_Redo.Impact(f.mainRig.position, g, 1.2f, MC_Redo.ImpactStyle.Dark); }
            if (MC_AbilityOptions.B(c, NMugetsu, "t1") && Alive(c.data))
            {
                // The drain lasts for the duration, floored at 0.5 s.
                float d = Mathf.Max(0.5f, c.duration);
                MC_FloatText.Show(c.data.mainRig.transform, "DRAINED", new Color(0.7f, 0.7f, 0.75f));
                // The timed buff is stored under the mc_mugetsu key with values 0.7, -0.5 and 0;
                // the null-conditional skips it when For returns null.
                MC_TimedBuff.For(c.data)?.Set("mc_mugetsu", 0.7f, -0.5f, 0f, d);
                // Removing the entry ends Bankai at once, so later Getsuga moves are back to
                // normal size.
                bankai.Remove(c.data);
            }
        }
    }
}
