/*
 * Turns named abilities into timed coroutine effects, and adds rivalry scenes for two particular
 * domain pairings and for certain beam clashes. MC_Rework9.Run matches an action name, checks that
 * the target is alive, and starts one coroutine on the shared runner. Each coroutine waits between
 * steps and re-checks that the caster and target are alive after each wait. MC_Rivalry is driven
 * from outside through DomainStart/DomainEnd and BeamStart/BeamSurge/BeamPowerUp/BeamEnd, and each
 * entry point returns early unless the rivalry setting is on and the names match. MC_IsClone
 * removes a duplicate unit after a deadline or after heavy damage.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Rework9
    {
        /// <summary>
        /// Every coroutine here is started on this runner, so all of them run on one shared
        /// MonoBehaviour.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Returns true only when the name matches a case and the target passes MC_PFx.Alive. A
        /// null context, data or main rig, or an unknown name, returns false and starts nothing.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            DataHandler target = c.data.targetData;
            // Liveness is checked once, before the switch, so a matched name with a dead target
            // returns false without starting its coroutine.
            bool live = MC_PFx.Alive(target);
            switch (a.Name)
            {
                case "AP Shot": if (live) R.StartCoroutine(ApShot(c, target)); return live;
                case "Howitzer Impact": if (live) R.StartCoroutine(Howitzer(c, target)); return live;
                case "Cluster": if (live) R.StartCoroutine(Cluster(c, target)); return live;
                case "Jet Burn": if (live) R.StartCoroutine(JetBurn(c, target)); return live;
                case "Hellflame": if (live) R.StartCoroutine(Hellflame(c, target)); return live;
                case "Prominence Burn": if (live) R.StartCoroutine(Prominence(c, target)); return live;
            }
            return false;
        }

        /// <summary>
        /// Shared tints: Boom for explosions, Fire for flame beams, White for the sun beam.
        /// </summary>
        private static readonly Color Boom = new Color(1f, 0.6f, 0.15f);
        private static readonly Color Fire = new Color(1f, 0.4f, 0.08f);
        private static readonly Color White = new Color(1f, 0.95f, 0.8f);

        // ---------- shared blast ----------

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// Aim point a quarter unit above the main rig, so beams and bursts land on the body
        /// instead of at the rig's pivot.
        /// </summary>
        private static Vector3 Chest(DataHandler d)
        {
            return d.mainRig.position + Vector3.up * 0.25f;
        }

        /// <summary>
        /// Uses the right hand when there is one, otherwise one unit above the caster position.
        /// </summary>
        private static Vector3 Palm(MC_AbilityCtx c)
        {
            return c.data.rightHand != null ? c.data.rightHand.position : c.Pos + Vector3.up;
        }

        /// <summary>
        /// Area hit used by several abilities: visuals, then damage and a flat outward push on
        /// every foe within radius. The push uses Flat, so a foe standing exactly at the centre is
        /// pushed along Vector3.forward.
        /// </summary>
        private static void Blast(MC_AbilityCtx c, Vector3 at, float radius, float damage, float force)
        {
            // Ring scale is radius/4 clamped to 0.6–1.8. For radius 2.5 it is 0.625, and the last
            // flag is false; at radius 4 the scale is 1 and the flag turns true.
            MC_Shape.Release(at, radius, Boom, Mathf.Clamp(radius / 4f, 0.6f, 1.8f), radius >= 4f);
            MC_Vfx.Flash(at + Vector3.up, Boom, radius * 3f, 6f, 0.2f);
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, at, radius))
                MC_AnimeKit.Hurt(c, foe, damage, Flat(foe.mainRig.position - at) * force, force * 0.25f);
        }

        // ==================== Finishing Machine ====================

        // AP Shot - a bright flare in the palm, a lance to the target with recoil,
        // and a blast at the target on impact.
        private static IEnumerator ApShot(MC_AbilityCtx c, DataHandler t)
        {
            MC_Shape.Cast(c, MC_PoseLib.Arch.Palm, 0.5f, "AP Shot");
            // Three palm glows sized 0.5, 0.9 and 1.3, 0.05 s apart, make a short wind-up before
            // the shot.
            for (int i = 0; i < 3; i++)
            {
                MC_FxPlus.Glow(Palm(c), Boom, 0.5f + i * 0.4f, 0.15f, true);
                yield return new WaitForSeconds(0.05f);
            }
            // Both units can die during the wind-up, so both are checked again before any hit.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
            Vector3 muzzle = Palm(c);
            Vector3 far = Chest(t);
            Vector3 dir = (far - muzzle).normalized;
            MC_FxPlus.Beam(new[] { muzzle, far }, Boom, 0.5f, 0.2f, 0.7f);
            MC_FxPlus.Beam(new[] { muzzle, far }, Color.white, 0.15f, 0.25f, 0.7f);
            // Recoil pushes the caster back along the shot line with a small upward lift.
            MC_UnitOps.Impulse(c.data, -dir * 9f + Vector3.up * 1.5f);
            MC_Vfx.Burst(muzzle, Boom, 16, 7f, 0.25f, 0.4f, 0.2f, 0.2f);
            // The short delay lets the beam appear before the blast, so the target is checked
            // again afterwards.
            yield return new WaitForSeconds(0.08f);
            if (!MC_PFx.Alive(t)) yield break;
            // The blast radius is never below 2.5 even when the context radius is smaller.
            Blast(c, t.mainRig.position, Mathf.Max(2.5f, c.radius), c.amount, 9f);
            MC_Vfx.HitStop(0.05f);
        }

        // Howitzer Impact - the caster launches toward the target, is pushed along for a
        // moment, then slams down in a blast with a pillar of fire.
        private static IEnumerator Howitzer(MC_AbilityCtx c, DataHandler t)
        {
            MC_Shape.Cast(c, MC_PoseLib.Arch.Sweetener, 0.3f, "Howitzer Impact", "HOWITZER IMPACT", Boom);
            // The launch is aimed on the ground plane toward the target, with a strong upward part
            // for the arc.
            MC_UnitOps.Impulse(c.data, Flat(t.mainRig.position - c.Pos) * 14f + Vector3.up * 8f);
            float start = Time.time;
            // Steers for 0.6 s, about a dozen 0.05 s ticks, and stops early if the caster dies.
            // The target may die while the loop keeps running.
            while (Time.time < start + 0.6f && MC_PFx.Alive(c.data))
            {
                MC_Vfx.Burst(c.Pos, Boom, 6, 5f, 0.25f, 0.4f, 0.1f, 0.2f);
                MC_FxPlus.Glow(Palm(c), Boom, 0.6f, 0.15f, true);
                // Extra acceleration toward the target is applied only while it is alive, so the
                // caster keeps drifting otherwise.
                if (MC_PFx.Alive(t)) c.data.mainRig.AddForce(Flat(t.mainRig.position - c.Pos) * 18f, ForceMode.Acceleration);
                yield return new WaitForSeconds(0.05f);
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            // If the target died in flight, the slam lands on the caster's own position.
            Vector3 at = MC_PFx.Alive(t) ? t.mainRig.position : c.Pos;
            // The downward impulse comes before the blast so the caster drops into the explosion.
            MC_UnitOps.Impulse(c.data, Vector3.down * 8f);
            Blast(c, at, Mathf.Max(4f, c.radius), c.amount, 14f);
            MC_Vfx.HitStop(0.1f);
            MC_FxPlus.Pillar(MC_PFx.Ground(at), Boom, 1.5f, 10f, 0.5f);
        }

        // Cluster - shells walked along a line toward the target one burst at a time;
        // count and range set the length of the line.
        private static IEnumerator Cluster(MC_AbilityCtx c, DataHandler t)
        {
            MC_Shape.Cast(c, MC_PoseLib.Arch.Solo, 0.6f, "Cluster");
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.15f));
            // At least three shells, and the line is at least 4 units long.
            int n = Mathf.Max(3, c.count);
            float len = Mathf.Max(4f, c.radius);
            Vector3 origin = MC_PFx.Ground(c.Pos);
            // Without a live target, the line follows the caster's facing.
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - origin) : Flat(c.data.mainRig.transform.forward);
            for (int i = 1; i <= n && MC_PFx.Alive(c.data); i++)
            {
                float dist = (float)i / n;
                // Shells are spaced evenly out to len and wobble sideways by sin(i*1.7)*0.8. With
                // n = 3 and len = 4, shells land about 1.33, 2.67 and 4 units out.
                Vector3 shell = origin + dir * len * dist + Vector3.Cross(Vector3.up, dir) * Mathf.Sin(i * 1.7f) * 0.8f;
                MC_FxPlus.Beam(new[] { Palm(c), shell + Vector3.up * 0.3f }, new Color(Boom.r, Boom.g, Boom.b, 0.5f), 0.08f, 0.1f, 0.7f);
                // Later shells hit wider: radius 2 + dist*1.2, so 2.4 for the first shell and 3.2
                // for the last.
                Blast(c, shell, 2f + dist * 1.2f, c.amount, 6f);
                yield return new WaitForSeconds(0.08f);
            }
        }

        // ==================== Ant Spirit ====================

        // Jet Burn - explode behind you and ride the blast in. Burns on contact,
        // smoke behind, hit-stop.
        private static IEnumerator JetBurn(MC_AbilityCtx c, DataHandler t)
        {
            MC_Shape.Cast(c, MC_PoseLib.Arch.Redirect, 0.2f, "Jet Burn", "JET BURN", Fire);
            float start = Time.time;
            bool hit = false;
            // The dash ends after 0.7 s, when either unit dies, or once contact is detected.
            while (Time.time < start + 0.7f && MC_PFx.Alive(c.data) && MC_PFx.Alive(t) && !hit)
            {
                Vector3 dir = Flat(t.mainRig.position - c.Pos);
                c.data.mainRig.AddForce(dir * 45f, ForceMode.Acceleration);
                MC_Vfx.Burst(c.Pos - dir * 0.6f + Vector3.up * 0.8f, Fire, 5, 4f, 0.4f, 0.4f, -0.2f, 0.2f);
                MC_FxPlus.Glow(c.Pos - dir * 0.8f + Vector3.up * 0.8f, Fire, 0.7f, 0.2f, false);
                // Contact compares squared distance, so no square root is needed; hit is read at
                // the next loop check after the wait.
                hit = (t.mainRig.position - c.Pos).sqrMagnitude < 6.7599993f;
                yield return new WaitForSeconds(0.04f);
            }
            // A dash that timed out without contact still falls through to the hit below, as long
            // as both units are alive.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
            Vector3 to = Flat(t.mainRig.position - c.Pos);
            MC_AnimeKit.Hurt(c, t, c.amount, to * 12f, 4f);
            // The burn lasts at least one second.
            MC_AnimeKit.Burn(c, t, 14f, Mathf.Max(1f, c.duration));
            MC_HeroFx.ImpactFrame(Chest(t), Fire, 1f);
            MC_Vfx.Burst(Chest(t), Fire, 30, 9f, 0.35f, 0.6f, 0.2f, 0.2f);
            MC_Vfx.HitStop(0.08f);
            MC_CamShake.Shake(0.4f, 0.3f);
        }

        // Hellflame - a fan of fire from the palm that tracks the target for the channel,
        // burning whatever is inside the cone.
        private static IEnumerator Hellflame(MC_AbilityCtx c, DataHandler t)
        {
            MC_Shape.Cast(c, MC_PoseLib.Arch.Palm, 0.6f, "Hellflame");
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.15f));
            // The starting direction is taken after the charge wait, then eased toward the target
            // each tick.
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            float reach = Mathf.Max(4f, c.radius);
            float start = Time.time;
            while (Time.time < start + 0.8f && MC_PFx.Alive(c.data))
            {
                // A slerp of 15% per 0.1 s tick lets the fan lag behind a fast-moving target.
                if (MC_PFx.Alive(t)) dir = Vector3.Slerp(dir, Flat(t.mainRig.position - c.Pos), 0.15f);
                Vector3 palm = Palm(c);
                // Five flame tongues at -22, -11, 0, 11 and 22 degrees, each wobbling about ±5.
                // The centre tongue is widest (0.5), and the outer ones narrow to 0.34.
                for (int k = -2; k <= 2; k++)
                {
                    Vector3 lick = Quaternion.Euler(0f, k * 11f + Mathf.Sin(Time.time * 14f + k) * 5f, 0f) * dir;
                    Vector3 tip = palm + lick * reach + Vector3.up * Mathf.Sin(Time.time * 9f + k) * 0.4f;
                    MC_FxPlus.Beam(new[] { palm, tip }, new Color(Fire.r, Fire.g, Fire.b, 0.7f), 0.5f - Mathf.Abs(k) * 0.08f, 0.12f, 0.7f);
                }
                MC_Vfx.Burst(palm + dir * reach * 0.6f, Fire, 4, 4f, 0.4f, 0.4f, -0.3f, 1f);
                // Broad search in a sphere halfway along the reach, then an angle test below 38
                // degrees on the flat plane keeps only foes inside the cone.
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, c.Pos + dir * reach * 0.5f, reach * 0.55f))
                    if (Vector3.Angle(dir, Flat(foe.mainRig.position - c.Pos)) < 38f)
                    {
                        // Each tick deals 12% of amount, and the burn's strength is the full
                        // amount.
                        MC_AnimeKit.Hurt(c, foe, c.amount * 0.12f, dir * 2f, 0f);
                        MC_AnimeKit.Burn(c, foe, c.amount, Mathf.Max(1f, c.duration));
                    }
                yield return new WaitForSeconds(0.1f);
            }
        }

        // Prominence Burn - a sun gathered over the caster, charged, then released as a
        // held beam for the duration - everything in it burns.
        private static IEnumerator Prominence(MC_AbilityCtx c, DataHandler t)
        {
            // The beam holds for at least half a second.
            float secs = Mathf.Max(0.5f, c.duration);
            // The pose runs through the charge (about 1.2 s) plus the beam time.
            MC_Shape.Cast(c, MC_PoseLib.Arch.Transform, 1.2f + secs, "Prominence Burn", "PROMINENCE BURN", White);
            // This post effect stays on until look.End at the end of the coroutine, which runs
            // even if the caster dies during the charge.
            MC_PostFx look = MC_PostFx.Make("Prominence", -20f, new Color(1f, 0.92f, 0.8f), 12f, 0.3f, new Color(0.3f, 0.05f, 0f), 0.3f, 0.2f);
            for (int i = 0; i < 10 && MC_PFx.Alive(c.data); i++)
            {
                // k rises from 0 to 1 over ten steps: glows gather closer (scatter 1.6 down to
                // 0.6) and grow from 0.6 to 2.4.
                float k = i / 9f;
                MC_FxPlus.Glow(c.Pos + Vector3.up + Random.insideUnitSphere * (1.6f - k), White, 0.6f + k * 1.8f, 0.2f, true);
                MC_Vfx.Burst(c.Pos + Vector3.up, Fire, 4, 5f + k * 6f, 0.4f, 0.5f, -0.4f, 0.6f);
                yield return new WaitForSeconds(0.08f);
            }
            if (MC_PFx.Alive(c.data))
            {
                // The beam direction is fixed once at release and does not track the target.
                Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : Flat(c.data.mainRig.transform.forward);
                float len = Mathf.Max(6f, c.radius);
                float begin = Time.time;
                while (Time.time < begin + secs && MC_PFx.Alive(c.data))
                {
                    Vector3 from = c.Pos + Vector3.up * 1.2f;
                    Vector3 to = from + dir * len;
                    MC_FxPlus.Beam(new[] { from, to }, Fire, 1.6f, 0.15f, 0.7f);
                    MC_FxPlus.Beam(new[] { from, to }, White, 0.6f, 0.15f, 0.7f);
                    MC_Vfx.Burst(to, Fire, 6, 6f, 0.4f, 0.4f, 0.2f, 0.2f);
                    MC_CamShake.Shake(0.3f, 0.15f);
                    // The sphere search covers the whole segment plus 2, then SegDist keeps foes
                    // whose chest is within 2 units of the beam line.
                    foreach (DataHandler foe in MC_AnimeKit.Foes(c, (from + to) * 0.5f, len * 0.5f + 2f))
                        if (MC_AnimeKit.SegDist(Chest(foe), from, to) < 2f)
                        {
                            // Damage per tick is scaled by 1/secs. With ticks every 0.12 s this
                            // totals roughly amount for any duration; for example, secs = 2 gives
                            // 0.06*amount per tick.
                            MC_AnimeKit.Hurt(c, foe, c.amount * 0.12f / secs, dir * 4f, 1f);
                            MC_AnimeKit.Burn(c, foe, 25f, 3f);
                        }
                    yield return new WaitForSeconds(0.12f);
                }
                MC_HeroFx.ImpactFrame(c.Pos + dir * len + Vector3.up, White, 1.4f);
            }
            look.End(0.5f);
        }
    }

    // Rival showdowns between matching domains and beam clashes
    public static class MC_Rivalry
    {
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Gate read on every call, so a settings change applies to the next clash.
        /// </summary>
        private static bool On { get { return MC_CombatHooks.On(MC_HeroSettings.Rivalries, true); } }

        // ==================== the Domains ====================

        private static bool IsVoid(MC_DomainClash d) { return d != null && d.name == "Infinite Void"; }
        /// <summary>
        /// Identified by exact name; the order of the pair does not matter.
        /// </summary>
        private static bool IsShrine(MC_DomainClash d) { return d != null && d.name == "Malevolent Shrine"; }

        /// <summary>
        /// Both casters shout their domain's name. The special scene starts only when one domain is
        /// the void and the other is the shrine.
        /// </summary>
        public static void DomainStart(MC_DomainClash a, MC_DomainClash b)
        {
            if (!On || a == null || b == null) return;
            Shout(a.caster, a.name.ToUpperInvariant() + "!", a.colour);
            Shout(b.caster, b.name.ToUpperInvariant() + "!", b.colour);
            // Each of vo and sh can come from either argument.
            MC_DomainClash vo = IsVoid(a) ? a : (IsVoid(b) ? b : null);
            MC_DomainClash sh = IsShrine(a) ? a : (IsShrine(b) ? b : null);
            if (vo != null && sh != null) R.StartCoroutine(VoidVsShrine(vo, sh));
        }

        private static void Shout(DataHandler d, string text, Color colour)
        {
            if (MC_PFx.Alive(d)) MC_HeroFx.Say(d, text, colour, 1f, 1.8f);
        }

        // the Shrine slashes at the Void's shell, cracking it as the Void claims ground,
        // while the Void floods up the Shrine's side of the seam.
        private static IEnumerator VoidVsShrine(MC_DomainClash v, MC_DomainClash s)
        {
            MC_Banner.Show("INFINITE VOID  vs  MALEVOLENT SHRINE", Color.Lerp(v.colour, s.colour, 0.5f));
            MC_CombatHud.Flash(Color.white, 0.4f, 0.3f);
            // The clash visuals centre between the two domains.
            Vector3 mid = (v.centre + s.centre) * 0.5f;
            MC_HeroFx.ImpactFrame(mid + Vector3.up * 2f, Color.Lerp(v.colour, s.colour, 0.5f), 1.2f);
            yield return new WaitForSeconds(1.2f);
            Shout(s.caster, "Your barrier is in the way.", s.colour);
            // Sukuna slashes the inside of the Void's shell; Gojo's lines fall as the Void claims ground
            float nextSlash = 0f, nextFlood = 0f, crack = 0f;
            bool lineGojo = false;
            // The scene stops after 30 s even if neither domain breaks.
            float giveUp = Time.time + 30f;
            // The loop also ends when the void's rival is no longer this shrine.
            while (!v.broken && !s.broken && v.rival == s && Time.time < giveUp)
            {
                // Direction from the void toward the shrine; slashes fan within ±60 degrees around
                // it.
                Vector3 fromS = MC_AnimeKit.Flat(s.centre - v.centre);
                if (Time.time >= nextSlash)
                {
                    nextSlash = Time.time + 0.12f;
                    Vector3 ax = (Quaternion.AngleAxis(Random.Range(-60f, 60f), Vector3.up) * fromS + Vector3.up * Random.Range(0.1f, 0.8f)).normalized;
                    // Slash points sit on the void's shell, squashed to 80% height.
                    Vector3 at = v.centre + new Vector3(ax.x * v.radius, ax.y * v.radius * 0.8f, ax.z * v.radius);
                    MC_HeroKits.InkSlash(at, Random.Range(1.6f, 3.2f), Random.value * 360f, new Color(0.08f, 0.01f, 0.02f, 0.9f), 0.3f);
                    MC_SlashVary.Arc(MC_SlashVary.Look.Thin, null, at, Vector3.Cross(ax, Vector3.up).normalized, ax, 1.4f, 90f, new Color(1f, 0.2f, 0.15f), 0.2f, 0.15f);
                    // Cracking follows the void's share and never heals: share 0.5 gives 0.55,
                    // share 1 gives 0.15, and the running maximum is kept.
                    crack = Mathf.Max(crack, Mathf.Clamp01(0.15f + (1f - v.share) * 0.8f));
                    MC_DomainShield.Crack(v.centre, crack);
                }
                if (Time.time >= nextFlood)
                {
                    nextFlood = Time.time + 0.35f;
                    Vector3 from = v.centre + Vector3.up * v.radius * 0.45f, chord, fwdD; float half;
                    // Water rises only when SeamChord returns a chord; otherwise this flood tick
                    // draws nothing.
                    if (v.SeamChord(out chord, out fwdD, out half))
                    {
                        // the Void spills up Sukuna's walls: blue water rises along the inside of the shell
                        Vector3 up = chord + fwdD * Random.Range(-half, half) * 0.8f + Vector3.up * Random.Range(0.5f, 3f);
                        MC_FxPlus.Beam(new[] { from, up }, new Color(0.85f, 0.92f, 1f, 0.8f), 0.12f, 0.4f, 0.8f);
                        MC_FxPlus.Glow(up, new Color(0.8f, 0.9f, 1f), 1.6f, 0.25f, true);
                    }
                }
                // Said once per clash, the first time the void holds over 60%.
                if (!lineGojo && v.share > 0.6f) { lineGojo = true; Shout(v.caster, "Is that all?", v.colour); }
                // Runs every frame; slashes and floods are paced by their own timers.
                yield return null;
            }
        }

        /// <summary>
        /// outcome 1 means a wins, 3 ends with no scene, and any other value means b wins.
        /// </summary>
        public static void DomainEnd(MC_DomainClash a, MC_DomainClash b, int outcome)
        {
            if (!On || a == null || b == null || outcome == 3) return;
            MC_DomainClash win = outcome == 1 ? a : b;
            MC_DomainClash lose = outcome == 1 ? b : a;
            // Only the void and shrine pairing gets an ending, whichever side won.
            if (!((IsVoid(win) && IsShrine(lose)) || (IsShrine(win) && IsVoid(lose)))) return;
            if (IsShrine(win))
            {
                MC_DomainShield.Shatter(lose.centre);
                for (int i = 0; i < 6; i++)
                {
                    // Mirrors the point above the centre so shards never start below the domain.
                    Vector3 q = lose.centre + Random.onUnitSphere * lose.radius * 0.7f; q.y = Mathf.Abs(q.y - lose.centre.y) + lose.centre.y;
                    MC_FxPlus.Streaks(q, new Color(0.8f, 0.9f, 1f), 14, 8f, 0.8f, 0.1f, 2f);
                }
                MC_HeroFx.ImpactFrame(lose.centre + Vector3.up * 2f, win.colour, 1.4f);
                Shout(win.caster, "Stand proud.", win.colour);
            }
            else
            {
                // A void win scatters thirty white glows inside the loser's upper half instead of
                // shattering it.
                for (int i = 0; i < 30; i++)
                {
                    Vector3 q = lose.centre + Random.insideUnitSphere * lose.radius * 0.8f; q.y = Mathf.Abs(q.y - lose.centre.y) + lose.centre.y;
                    MC_FxPlus.Glow(q, Color.white, Random.Range(0.3f, 0.8f), Random.Range(0.6f, 1.4f), false);
                }
                MC_HeroFx.ImpactFrame(lose.centre + Vector3.up * 2f, win.colour, 1.4f);
                Shout(win.caster, "I alone am the honored one.", win.colour);
            }
        }

        // ==================== the Saiyan Prince war ====================

        private static bool Kame(string n) { return n != null && n.Contains("Kamehameha"); }
        /// <summary>
        /// Substring match, so variants of these beam names also count.
        /// </summary>
        private static bool PrinceBeam(string n) { return n != null && (n.Contains("Galick") || n.Contains("Final Flash") || n.Contains("Big Bang") || n.Contains("Gamma Burst")); }

        /// <summary>
        /// Only the first entry on each side decides, and a Kamehameha must face one of the
        /// prince's beams.
        /// </summary>
        private static bool Saiyan(MC_ClashMatch m)
        {
            if (!On || m == null) return false;
            string a = m.sideA.Count > 0 && m.sideA[0] != null ? m.sideA[0].name : "";
            string b = m.sideB.Count > 0 && m.sideB[0] != null ? m.sideB[0].name : "";
            return (Kame(a) && PrinceBeam(b)) || (PrinceBeam(a) && Kame(b));
        }

        /// <summary>
        /// Calls the rival unit's name in capitals, uses a set call for one name, and falls back to
        /// a generic cry when no name is found.
        /// </summary>
        private static string RivalCall(MC_BeamClash rival)
        {
            string n = rival != null && rival.c != null && rival.c.unit != null ? MC_CombatHooks.UnitName(rival.c.unit) : "";
            if (n.Contains("Goku")) return "KAKAROT!!";
            return !string.IsNullOrEmpty(n) ? n.ToUpperInvariant() + "!!" : "HAAAAA!!";
        }

        /// <summary>
        /// First entry with a context and unit data; null if none qualifies.
        /// </summary>
        private static MC_BeamClash Lead(List<MC_BeamClash> side)
        {
            foreach (MC_BeamClash b in side) if (b != null && b.c != null && b.c.data != null) return b;
            return null;
        }

        public static void BeamStart(MC_ClashMatch m)
        {
            if (!Saiyan(m)) return;
            MC_BeamClash a = Lead(m.sideA), b = Lead(m.sideB);
            if (a == null || b == null) return;
            MC_Banner.Show(a.name.ToUpperInvariant() + "  vs  " + b.name.ToUpperInvariant(), Color.Lerp(a.colour, b.colour, 0.5f));
            MC_HeroFx.Say(a.c.data, RivalCall(b), a.colour, 1.1f, 1.6f);
            MC_HeroFx.Say(b.c.data, RivalCall(a), b.colour, 1.1f, 1.6f);
            MC_HeroFx.ImpactFrame(m.point, Color.Lerp(a.colour, b.colour, 0.5f), 1f);
            // A gathering aura on both leads, each in its own beam colour.
            foreach (MC_BeamClash c in new[] { a, b }) R.StartCoroutine(MC_HeroFx.Gather(c.c.data.mainRig.transform, c.colour, 2f, 1.2f));
        }

        // a cry and a furrow in the ground each time a side gains ground
        public static void BeamSurge(MC_ClashMatch m, int side)
        {
            if (!Saiyan(m)) return;
            // side 1 means side A; any other value means side B.
            MC_BeamClash c = Lead(side == 1 ? m.sideA : m.sideB);
            if (c == null) return;
            MC_HeroFx.Say(c.c.data, Pushes[Random.Range(0, Pushes.Length)], c.colour, 0.9f, 1f);
            Vector3 me = c.c.data.mainRig.position;
            // The furrow runs from near the surging unit to a random point 40–90% of the way to
            // the clash point.
            Vector3 spot = Vector3.Lerp(me, m.point, Random.Range(0.4f, 0.9f));
            MC_HeroFx.Cut(me + MC_AnimeKit.Flat(spot - me) * 1.5f, spot, new Color(0.2f, 0.15f, 0.12f, 0.9f), 0.3f);
            MC_Feel.RaiseDebris(MC_PFx.Ground(spot), 0.8f, 1f, 8);
        }

        // Super Saiyan: hair up, gold aura
        public static void BeamPowerUp(MC_ClashMatch m, List<MC_BeamClash> winners)
        {
            // Hair, form, eruption, flames, a flash and a callout, all on the first usable winner.
            if (!Saiyan(m)) return;
            MC_BeamClash w = Lead(winners);
            if (w == null) return;
            Color gold = new Color(1f, 0.85f, 0.25f);
            MC_HeroFx.Hair(w.c.data, w.c.bp, gold, 8f, 0.7f, 0.2f);
            MC_HeroKits.SetForm(w.c.data, 50f, 8f);
            MC_FxPlus.Eruption(MC_PFx.Ground(w.c.data.mainRig.position), gold, 1.3f, true);
            MC_FxPlus.Flames(w.c.data.mainRig.transform, gold, 8f, 100f, 2.8f, 0.5f, 0.55f);
            MC_HeroFx.ImpactFrame(w.c.data.mainRig.position, gold, 1.2f);
            // A Kamehameha winner gets a fixed callout; any other beam shouts its own name.
            string call = Kame(w.name) ? "x10 KAMEHAMEHAAAA!!" : w.name.ToUpperInvariant() + "!!";
            MC_HeroFx.Say(w.c.data, call, gold, 1.3f, 2f);
        }

        public static void BeamEnd(MC_ClashMatch m, List<MC_BeamClash> winners, Vector3 loserAt)
        {
            if (!Saiyan(m)) return;
            MC_BeamClash w = Lead(winners);
            // Trench, crater and flash still play without a winner, in white.
            Color wc = w != null ? w.colour : Color.white;
            MC_HeroFx.Trench(m.point, loserAt, 1.4f, wc);
            MC_HeroFx.Crater(loserAt, 3f, wc, -1f);
            MC_HeroFx.ImpactFrame(loserAt, wc, 1.4f);
        }

        /// <summary>
        /// Random cries picked by BeamSurge.
        /// </summary>
        private static readonly string[] Pushes = { "HAAAAAA!!", "MORE...!", "GRRAAAH!!", "NOT... YET!!" };
    }

    // Duplicates are temporary.
    public class MC_IsClone : MonoBehaviour
    {
        /// <summary>
        /// Deadline in Time.time. Left at its default of zero, the clone vanishes on its first
        /// Update.
        /// </summary>
        public float until;
        private Unit unit;
        private bool gone;
        private float spawned;
        /// <summary>
        /// -1 means not yet recorded; the health baseline is taken after a 0.6 s delay.
        /// </summary>
        private float startHealth = -1f;

        private void Start()
        {
            unit = GetComponent<Unit>();
            spawned = Time.time;
        }

        private void Update()
        {
            // gone stops a second Poof once the clone has vanished.
            if (gone || unit == null || unit.data == null) return;
            DataHandler d = unit.data;
            if (d.Dead) { Poof(d); return; }
            if (startHealth < 0f && Time.time > spawned + 0.6f) startHealth = d.health; // after the create finishes
            // The clone also vanishes below half its baseline health; with a baseline of 100, a
            // hit that leaves it at 49 removes it.
            if (Time.time >= until || (startHealth > 0f && d.health < startHealth * 0.5f)) Poof(d);
        }

        // the clone vanishes: a puff of smoke, everything it renders or holds is hidden,
        // and it is killed if still alive.
        private void Poof(DataHandler d)
        {
            // Set first, so the Update guard stops any further Poof.
            gone = true;
            if (d.mainRig != null) MC_Vfx.Burst(d.mainRig.position, new Color(0.85f, 0.85f, 0.85f), 50, 3f, 0.7f, 0.8f, -0.2f, 0.6f);
            // hide the whole body AND every prop attached to the unit, plus both held weapons
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) if (r != null) r.enabled = false;
            foreach (GameObject g in MC_ScaleSync.Attached(unit)) if (g != null) g.SetActive(false);
            WeaponHandler w = GetComponentInChildren<WeaponHandler>();
            if (w != null) { if (w.rightWeapon != null) w.rightWeapon.gameObject.SetActive(false); if (w.leftWeapon != null) w.leftWeapon.gameObject.SetActive(false); }
            // Damage above current health kills the clone even if it has since healed.
            if (!d.Dead) MC_PFx.Damage(d, d.health + 99999f, Vector3.up, null);
        }
    }
}
