/*
 * Plays the visual effects for form transformations and lightning moves, as fire-and-forget calls
 * into MC_FxPlus, MC_Vfx, MC_Feel and related effect classes. MC_TransformFx.Play starts a burst
 * and the held form look on every call that passes its liveness check. It then chooses a per-name
 * set of one-shot effects and lingering ones that last the form's seconds, and runs repeating
 * pulses as coroutines on the shared MC_AbilityKit.Runner. MC_ThunderFx builds one random zigzag
 * path and reuses it for layered beams, a ground scorch and a crackle coroutine. Its two strike
 * coroutines pick their victims first, teleport and draw the streaks, then wait a fraction of a
 * second before hurting and cutting each victim still alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // ---------------------------------------------------------------
    //  Every form gets its own entrance and lingering effects, played
    //  the moment it turns on. The form look itself is held by
    //  MC_FormLook for the form's duration.
    // ---------------------------------------------------------------
    public static class MC_TransformFx
    {
        // ---------------------------------------------------------- look presets

        /// <summary>Eye colour per form.</summary>
        public static Color EyeColour(string name, Color colour)
        {
            // Only five names have fixed eye colours, and Hollow Mask falls through to share the
            // Bankai red. Any other name, null included, lands on default and gets the passed
            // colour back unchanged.
            switch (name)
            {
                case "Super Saiyan":    return new Color(0.25f, 0.95f, 0.9f);   // sea-green eyes
                case "Hollow Mask":
                case "Bankai":          return new Color(1f, 0.08f, 0.1f);      // red eyes
                case "Ultra Instinct":  return new Color(0.85f, 0.9f, 1f);      // silver
                case "Sage Mode":       return new Color(1f, 0.6f, 0.1f);       // wise orange
                default:                return colour;                         // eyes follow the colour
            }
        }

        // ------------------------------------------------------------- public

        public static bool Play(string name, MC_AbilityCtx c, Color col, float secs)
        {
            // This bails out before mainRig is touched, so a null context or a dead unit plays
            // nothing and reports false.
            if (c == null || !MC_PFx.Alive(c.data)) return false;
            var rig = c.data.mainRig.transform;
            var feet = c.Feet;
            // Most radii below are multiplied by sc, and the 0.6 floor keeps small units visible:
            // a rig scale of 0.3 gives 0.6, while a scale of 2 gives 2.
            float sc = Mathf.Max(0.6f, rig.lossyScale.y);

            // ---- form look: held from the first frame, until it ends ----
            MC_FxForms.FormBurst(feet, rig, col, sc);
            // The burst and the look start before the name is matched, so a name that reaches
            // default still gets both even though Play then returns false.
            MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset(name, col), secs);

            // Each case fires its one-shot effects at once and gives its lingering effects secs as
            // their length, so they end with the form.
            switch (name)
            {
                // ================================================= Saiyan line

                case "Super Saiyan":
                {
                    // The eruption uses the caller's colour, not a fixed gold.
                    Color gold = col;
                    MC_FxPlus.Eruption(feet, gold, sc, false);
                    MC_Feel.RaiseDebris(feet, sc, secs, 14);
                    MC_CombatHud.Flash(new Color(1f, 0.95f, 0.6f), 0.35f, 0.25f);
                    return true;
                }
                // These four names add nothing beyond the burst and look already started, yet
                // still return true.
                case "Majin Vegeta":
                case "Super Saiyan 2":
                case "Super Saiyan 3":
                case "Super Saiyan Blue":
                {
                    // The look preset carries everything for these forms.
                    return true;
                }

                case "Kaioken":
                {
                    Color red = col;
                    // Three rings are staggered in time and size. For i = 0, 1 and 2 the delays
                    // are 0, 0.12 and 0.24 s and the radii are 2.5, 4.7 and 6.9 times sc.
                    for (int i = 0; i < 3; i++)
                    {
                        // r is declared inside the loop, so each closure captures its own radius
                        // rather than the last one.
                        float r = (2.5f + i * 2.2f) * sc;
                        // c.Pos is read when the delayed action fires, so each ring appears where
                        // the unit is at that moment.
                        R.StartCoroutine(Later(i * 0.12f, () =>
                        {
                            MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.3f, r, red, 0.45f);
                            MC_FxPlus.Glow(c.Pos, red, 3f * sc, 0.25f, true);
                            MC_CamShake.Shake(0.08f, 0.12f);
                        }));
                    }
                    MC_CombatHud.Flash(new Color(1f, 0.2f, 0.15f), 0.3f, 0.2f);
                    MC_Feel.RaiseDebris(feet, sc, secs, 8);
                    // A smaller ring with 0.7 alpha pulses every 0.55 s under the unit until secs
                    // run out or the unit dies.
                    R.StartCoroutine(Every(c, secs, 0.55f, p =>
                        MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.3f, 2.2f * sc, new Color(red.r, red.g, red.b, 0.7f), 0.35f)));
                    return true;
                }
                case "Bankai":
                {
                    // Red is raised to at least 0.85, and green and blue are cut to 30% (blue plus
                    // 0.05). For example, col (0.2, 0.5, 1) gives (0.85, 0.15, 0.35).
                    Color crim = new Color(Mathf.Max(col.r, 0.85f), col.g * 0.3f, col.b * 0.3f + 0.05f);
                    Color dark = new Color(0.04f, 0.01f, 0.03f, 0.9f);
                    // Each opening effect is paired, one dark and one crimson, with the same call
                    // and slightly different numbers.
                    MC_FxPlus.Pillar(feet, dark, 1.8f * sc, 22f * sc, 1.2f);
                    MC_FxPlus.Pillar(feet, crim, 2.2f * sc, 18f * sc, 1.0f);
                    MC_FxPlus.Shockwave(feet, 0.3f, 10f * sc, crim, 0.9f);
                    MC_FxPlus.Shockwave(feet, 0.3f, 7f * sc, dark, 1.1f);
                    MC_FxPlus.Streaks(c.Pos, dark, 40, 14f, 0.5f, 0.15f, 0.4f);
                    MC_FxPlus.Streaks(c.Pos, crim, 40, 16f, 0.45f, 0.12f, 0.4f);
                    MC_CombatHud.Tint(new Color(0.25f, 0f, 0.05f, 0.35f), 0.7f);
                    MC_Feel.RaiseDebris(feet, sc * 1.3f, secs, 20);
                    MC_Vfx.SlowMo(0.35f, 0.35f);
                    MC_CamShake.Shake(0.3f, 0.5f);
                    // flames wreathing the body
                    MC_FxPlus.Flames(rig, dark, secs, 90f, 2.8f, 0.5f, 0.7f);
                    MC_FxPlus.Flames(rig, crim, secs, 45f, 3.2f, 0.3f, 0.35f);
                    // GroundGlow returns an object whose pulse field is set straight away, here
                    // 0.4.
                    MC_FxPlus.GroundGlow(rig, feet, crim, 3.0f * sc, secs).pulse = 0.4f;
                    // Every 0.8 s a dark ring is dropped at the ground point under the unit's
                    // current position.
                    R.StartCoroutine(Every(c, secs, 0.8f, p =>
                        MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.4f, 3f * sc, new Color(0.08f, 0.01f, 0.03f, 0.7f), 0.6f)));
                    return true;
                }
                case "Hollow Mask":
                {
                    // Red glow at the head, dark smoke and the red crackle
                    // of hollow power
                    Color red = new Color(1f, 0.08f, 0.1f);
                    Color dark = new Color(0.03f, 0.02f, 0.03f, 0.85f);
                    // The effects centre on the head when it exists and fall back to the unit
                    // position when it does not.
                    var helm = c.data.head != null ? c.data.head.position : c.Pos;
                    MC_FxPlus.Shockwave(feet, 0.3f, 6f * sc, dark, 0.8f);
                    MC_FxPlus.Glow(helm, red, 3.5f * sc, 0.4f, true);
                    MC_FxPlus.Streaks(helm, dark, 30, 10f, 0.5f, 0.15f, -0.3f);
                    MC_CombatHud.Tint(new Color(0.1f, 0f, 0f, 0.3f), 0.5f);
                    MC_FxPlus.Puffs(rig, dark, secs, 20f, 1.1f, 1.8f);
                    MC_FxPlus.Flames(rig, new Color(0.6f, 0.04f, 0.06f), secs, 40f, 2.4f, 0.35f, 0.4f);
                    // Crackle is an iterator, so its body only runs once it is started on the
                    // runner; calling it without StartCoroutine would draw nothing.
                    R.StartCoroutine(MC_FxPlus.Crackle(rig, red, secs, 0.25f, 0.9f * sc));
                    return true;
                }
                case "Gear Second":
                {
                    Color pink = col;
                    // A short 0.5 s puff of the shared steam colour comes first, then a lighter
                    // stream that lasts the whole form.
                    MC_FxPlus.Puffs(rig, Steam, 0.5f, 90f, 1.5f, 2f);
                    MC_FxPlus.Shockwave(feet, 0.3f, 4f * sc, pink, 0.5f);
                    MC_FxPlus.Puffs(rig, Steam, secs, 24f, 0.8f, 2.4f);
                    R.StartCoroutine(Every(c, secs, 0.7f, p =>
                        MC_FxPlus.Streaks(p, pink, 8, 5f, 0.3f, 0.08f, -0.4f)));
                    return true;
                }
                case "Gear Fourth":
                {
                    Color tone = col;
                    MC_FxPlus.Puffs(rig, Steam, 0.6f, 120f, 2.2f, 2f);
                    MC_FxPlus.Shockwave(feet, 0.3f, 7f * sc, new Color(0.7f, 0.25f, 0.15f), 0.6f);
                    MC_FxPlus.Glow(c.Pos, tone, 5f * sc, 0.4f, true);
                    MC_CamShake.Shake(0.25f, 0.4f);
                    MC_FxPlus.Puffs(rig, Steam, secs, 16f, 1.4f, 2f);
                    MC_FxPlus.Flames(rig, tone, secs, 30f, 2f, 0.6f, 0.6f);
                    // The ground point is worked out once per pulse and shared by the ring and the
                    // debris burst, so both land in the same place.
                    R.StartCoroutine(Every(c, secs, 0.9f, p =>
                    {
                        Vector3 g = MC_PFx.Ground(p);
                        MC_FxPlus.Shockwave(g, 0.4f, 3f * sc, new Color(0.55f, 0.35f, 0.25f, 0.8f), 0.4f);
                        MC_Vfx.Burst(g, new Color(0.45f, 0.38f, 0.3f, 0.9f), 8, 3f, 0.2f, 0.9f, 1.2f, 0.8f);
                    }));
                    return true;
                }
                case "Sage Mode":
                {
                    Color orange = col;
                    Color green = new Color(0.45f, 0.95f, 0.45f);
                    MC_FxPlus.Shockwave(feet, 0.4f, 6f * sc, orange, 1.2f);
                    MC_FxPlus.Shockwave(feet, 0.4f, 4f * sc, green, 1.4f);
                    MC_FxPlus.Glow(c.Pos, orange, 3f * sc, 0.8f, false);
                    MC_FxPlus.Orbit(rig, green, secs, 8, 1.1f, 1.6f, false);
                    MC_FxPlus.Flames(rig, orange, secs, 25f, 1.4f, 0.4f, 0.35f);
                    MC_FxPlus.GroundGlow(rig, feet, orange, 2.6f * sc, secs).pulse = 0.25f;
                    MC_FxPlus.Puffs(rig, new Color(0.6f, 0.95f, 0.6f, 0.25f), secs, 4f, 0.7f, 0.5f);
                    return true;
                }
                case "Ultra Instinct":
                {
                    // These effects use a fixed silver and ignore col, which still reaches only
                    // the burst and the look preset.
                    Color silver = new Color(0.8f, 0.88f, 1f);
                    MC_FxPlus.Pillar(feet, silver, 0.9f * sc, 20f * sc, 0.9f);
                    MC_FxPlus.Shockwave(feet, 0.3f, 6f * sc, silver, 0.7f);
                    MC_CombatHud.Flash(Color.white, 0.4f, 0.2f);
                    return true;
                }

                // ================================================= Titan line

                case "Titan Shift":
                {
                    // An eruption and a scald of steam around the body
                    Color hot = new Color(1f, 0.55f, 0.2f);
                    // The eruption is 1.4 times the unit scale and uses a fixed pale yellow, not
                    // col.
                    MC_FxPlus.Eruption(feet, new Color(1f, 0.92f, 0.5f), sc * 1.4f, true);
                    MC_Feel.RaiseDebris(feet, sc * 1.5f, secs, 24);
                    MC_FxPlus.Puffs(rig, Steam, 0.8f, 140f, 2.5f, 2f);
                    MC_FxPlus.Puffs(rig, Steam, secs, 28f, 1.8f, 2.5f);
                    // electricity drawn on the fresh body
                    R.StartCoroutine(MC_FxPlus.Crackle(
                        rig, new Color(1f, 0.92f, 0.5f), Mathf.Min(1.5f, secs), 0.06f, 1.4f * sc));
                    MC_FxPlus.GroundGlow(rig, feet, hot, 3.0f * sc, secs).pulse = 0.3f;
                    return true;
                }
                case "Susanoo":
                {
                    // Every Susanoo effect uses the caller's colour.
                    Color blk = col;
                    MC_FxPlus.Pillar(feet, blk, 2.0f * sc, 14f * sc, 0.9f);
                    MC_FxPlus.Shockwave(feet, 0.3f, 6f * sc, blk, 0.7f);
                    MC_FxPlus.Flames(rig, blk, secs, 110f, 3.6f, 0.75f, 0.75f);
                    MC_FxPlus.Orbit(rig, MC_FxPlus.Hot(blk, 0.4f), secs, 3, 1.4f, 1.2f, true);
                    MC_FxPlus.GroundGlow(rig, feet, blk, 4f * sc, secs).pulse = 0.3f;
                    return true;
                }

                // ================================================= generic forms

                case "Transformation (timed form)":
                case "Ascend (next stage)":
                {
                    // Each stage climbed makes the ascension bigger.
                    int stage = c.host != null ? Mathf.Clamp(c.host.stage, 1, 3) : 1;
                    // For Ascend, k is 0.8 + 0.25 × stage, giving 1.05, 1.3 and 1.55 for stages 1
                    // to 3. Transformation always uses 1.1. k scales the eruption, the debris, the
                    // flames and the ground glow.
                    float k = name == "Ascend (next stage)" ? 0.8f + stage * 0.25f : 1.1f;
                    MC_FxPlus.Eruption(feet, col, sc * k, true);
                    MC_Feel.RaiseDebris(feet, sc * k, secs, 14);
                    MC_Feel.Haze(rig, col, secs, 2.2f * sc);
                    MC_CombatHud.Flash(MC_FxPlus.Hot(col, 0.5f), 0.3f, 0.2f);
                    MC_FxPlus.Flames(rig, col, secs, 90f * k, 2.6f * k, 0.45f, 0.5f);
                    MC_FxPlus.Orbit(rig, MC_FxPlus.Hot(col, 0.3f), secs, 2, 1.2f, 1.8f, true);
                    MC_FxPlus.GroundGlow(rig, feet, col, 3f * sc * k, secs).pulse = 0.3f;
                    // The fourth Crackle argument is divided by k, so at stage 3 it drops from 0.3
                    // to about 0.19.
                    R.StartCoroutine(MC_FxPlus.Crackle(rig, MC_FxPlus.Hot(col, 0.5f), secs, 0.3f / k, 0.8f * sc));
                    return true;
                }
                // Both names share one plain set of effects, all in the caller's colour.
                case "Become giant":
                case "Rage":
                {
                    Color tone = col;
                    MC_FxPlus.Shockwave(feet, 0.3f, 5f * sc, tone, 0.6f);
                    MC_FxPlus.Glow(c.Pos, tone, 3f * sc, 0.35f, true);
                    MC_FxPlus.Flames(rig, tone, secs, 60f, 2.2f, 0.45f, 0.5f);
                    MC_FxPlus.GroundGlow(rig, feet, tone, 2.6f * sc, secs).pulse = 0.5f;
                    return true;
                }
                // Reached by any unlisted name, after the burst and the look have already started.
                default:
                    return false;
            }
        }

        // ------------------------------------------------------------ helpers

        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// This near-white steam at 0.55 alpha is shared by the Gear and Titan cases.
        /// </summary>
        static readonly Color Steam = new Color(0.92f, 0.92f, 0.95f, 0.55f);

        /// <summary>
        /// The action runs at once and then every `every` seconds until the deadline passes or the
        /// unit dies, and each call receives c.Pos at that moment. With seconds 3 and every 0.55,
        /// calls land near 0, 0.55, 1.1, 1.65, 2.2 and 2.75 s, about six in all.
        /// </summary>
        static IEnumerator Every(MC_AbilityCtx c, float seconds, float every, System.Action<Vector3> act)
        {
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // An exception thrown by the action is swallowed, so the loop goes on to the next
                // pulse instead of ending.
                try { act(c.Pos); } catch (Exception) { }
                yield return new WaitForSeconds(every);
            }
        }

        /// <summary>
        /// Waits once, then runs the action a single time, with no check on whether the unit is
        /// still alive.
        /// </summary>
        static IEnumerator Later(float seconds, System.Action act)
        {
            yield return new WaitForSeconds(seconds);
            act();
        }
    }

    // ===================================================================
    //  Lightning moves: flash step and teleport-strikes - a lingering
    //  line of zigzag arcs, sparks off everything struck, and a clap
    //  of thunder.
    // ===================================================================
    public static class MC_ThunderFx
    {
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        // --------------------------------------------------------- public API

        /// <summary>Charging stance: a glow and converging rings at the feet,
        /// crackle on the body, and the unit pressed down into a crouch.</summary>
        public static void Stance(MC_AbilityCtx c, Color col, float seconds)
        {
            var rig = c.data.mainRig.transform;
            var feet = c.Feet;
            // The glow outlasts the stance by 0.15 s.
            MC_FxPlus.GroundGlow(rig, feet, col, 2.6f, seconds + 0.15f).pulse = 0.6f;
            // The larger value is passed first, the reverse of the outward rings in Play, which
            // gives the converging rings.
            MC_FxPlus.Shockwave(feet, 3.5f, 0.3f, col, seconds);
            MC_FxPlus.Shockwave(feet, 2.2f, 0.2f, MC_FxPlus.Hot(col, 0.5f), seconds * 0.8f);
            R.StartCoroutine(MC_FxPlus.Crackle(rig, col, seconds, 0.04f, 0.9f));
            // The crouch runs alongside the visuals for the same number of seconds.
            R.StartCoroutine(Crouch(c.data, seconds));
        }

        /// <summary>
        /// The Rigidbodies are looked up once. On each physics step, until the time is up or the
        /// unit dies, the head is pushed down at 30 and the torso at 18 as acceleration, so the
        /// push does not depend on mass. A missing part is skipped.
        /// </summary>
        static IEnumerator Crouch(DataHandler d, float seconds)
        {
            Rigidbody head = d.head != null ? d.head.GetComponent<Rigidbody>() : null;
            Rigidbody torso = d.torso != null ? d.torso.GetComponent<Rigidbody>() : null;
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(d))
            {
                head?.AddForce(Vector3.down * 30f, ForceMode.Acceleration);
                torso?.AddForce(Vector3.down * 18f, ForceMode.Acceleration);
                // Waiting for the fixed step keeps one push per physics update whatever the frame
                // rate.
                yield return new WaitForFixedUpdate();
            }
        }

        /// <summary>
        /// The number of segments is the length divided by 2.5, rounded and clamped to 3..8. A 10 m
        /// span gives 4 segments and 5 points, and a 30 m span is clamped to 8. The end points are
        /// exact. Interior points alternate sides: odd indices go negative and even ones positive,
        /// by amp times a random 0.5..1, with a small upward bias between -0.1 and 0.25 amp.
        /// </summary>
        static Vector3[] ZigZag(Vector3 from, Vector3 to, float amp)
        {
            Vector3 span = to - from;
            int n = Mathf.Clamp(Mathf.RoundToInt(span.magnitude / 2.5f), 3, 8);
            Vector3 side = Vector3.Cross(Vector3.up, span).normalized;
            // A vertical span makes the cross product zero, so a fixed right vector stands in as
            // the side direction.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            var pts = new Vector3[n + 1];
            pts[0] = from;
            pts[n] = to;
            for (int i = 1; i < n; i++)
            {
                pts[i] = Vector3.Lerp(from, to, (float)i / n)
                       + side * ((i % 2 == 0 ? 1f : -1f) * amp * UnityEngine.Random.Range(0.5f, 1f))
                       + Vector3.up * UnityEngine.Random.Range(-0.1f, 0.25f) * amp;
            }
            return pts;
        }

        /// <summary>A lightning line from one point to another, with a
        /// scorch mark along the ground and a clap of thunder.</summary>
        public static void Streak(Vector3 from, Vector3 to, Color col, float scale)
        {
            Vector3[] path = ZigZag(from, to, 0.45f * scale);
            // The same path is drawn three times, as a translucent copy of col, col itself and a
            // Hot variant, so all the layers bend identically.
            MC_FxPlus.Beam(path, new Color(col.r, col.g, col.b, 0.35f), 3.2f * scale, 1.1f, 0.8f);
            MC_FxPlus.Beam(path, col, 1.1f * scale, 0.95f, 0.75f);
            MC_FxPlus.Beam(path, MC_FxPlus.Hot(col, 0.9f), 0.32f * scale, 0.8f, 0.7f);
            MC_FxPlus.Glow(from, col, 2.6f * scale, 0.35f, true);
            MC_FxPlus.Glow(to, MC_FxPlus.Hot(col, 0.3f), 4.2f * scale, 0.5f, true);
            MC_FxPlus.Glow(to, col, 6f * scale, 0.45f, false);
            // Five spark bursts sit at 0, ¼, ½, ¾ and 1 along the straight line between the two
            // ends, both ends included.
            for (int i = 0; i <= 4; i++)
                MC_FxPlus.Streaks(Vector3.Lerp(from, to, i / 4f), col, 10, 9f, 0.35f, 0.09f, 0.5f);
            // The crackle follows the zigzag points, not the straight line.
            R.StartCoroutine(PathCrackle(path, col, 0.7f));

            // scorch along the ground
            var scorch = new Vector3[path.Length];
            for (int i = 0; i < path.Length; i++)
                scorch[i] = MC_PFx.Ground(path[i]) + Vector3.up * 0.04f;
            MC_FxPlus.Beam(scorch, new Color(0.08f, 0.06f, 0.03f, 0.7f), 0.55f * scale, 4f, 0.5f);
            MC_FxPlus.Beam(scorch, new Color(col.r, col.g * 0.8f, col.b * 0.4f, 0.8f), 0.25f * scale, 1.2f, 0.9f);

            MC_Vfx.Flash(Vector3.Lerp(from, to, 0.5f), col, 12f, 5f, 0.35f);
            MC_Vfx.Flash(to, col, 10f, 6f, 0.4f);
            MC_Feel.Flicker(Vector3.Lerp(from, to, 0.5f) + Vector3.up, col, true, 0.6f, 16f);
            MC_Feel.Thunder(to);
        }

        /// <summary>
        /// Every 0.035 s this draws a short arc from a random point on a random segment of the
        /// path. The integer Random.Range excludes its maximum, so i stops at Length - 2 and i + 1
        /// stays in range. The path needs at least two points, and ZigZag always gives at least
        /// four.
        /// </summary>
        static IEnumerator PathCrackle(Vector3[] pts, Color col, float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                int i = UnityEngine.Random.Range(0, pts.Length - 1);
                Vector3 at = Vector3.Lerp(pts[i], pts[i + 1], UnityEngine.Random.value);
                MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 0.9f + Vector3.up * 0.2f, col, 0.035f, 0.1f, 5, 0.25f);
                yield return new WaitForSeconds(0.035f);
            }
        }

        /// <summary>
        /// Two crossing slashes are drawn: a Lightning-look arc starting 1.4 behind the point along
        /// dir, and a Thin arc from 0.9 behind it. The Thin arc is tilted down and to the side by
        /// the low vector.
        /// </summary>
        static void Cut(Vector3 at, Vector3 dir, Color col)
        {
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 low = (side - Vector3.up * 0.7f).normalized;
            MC_SlashVary.Arc(MC_SlashVary.Look.Lightning, null, at - dir * 1.4f, dir,
                             (Vector3.up + side * 0.3f).normalized, 1.4f, 140f, MC_FxPlus.Hot(col, 0.5f), 0.4f, 0.35f);
            MC_SlashVary.Arc(MC_SlashVary.Look.Thin, null, at - dir * 0.9f, low,
                             Vector3.Cross(low, dir).normalized, 1.4f, 140f, MC_FxPlus.Hot(col, 0.5f), 0.4f, 0.35f);
            MC_FxPlus.Glow(at, col, 3f, 0.35f, true);
            MC_FxPlus.Streaks(at, col, 18, 8f, 0.35f, 0.09f, 0.8f);
            MC_Vfx.Flash(at, col, 6f, 4f, 0.2f);
        }

        /// <summary>Flash step: dash along a line (stopped short of walls),
        /// then cut every enemy the line passed.</summary>
        public static IEnumerator Flash(MC_AbilityCtx c, Vector3 dir, float distance, float damage, Color col)
        {
            Vector3 from = c.Pos;
            Vector3 to = from + dir * distance;
            RaycastHit wall;
            // Only the "Map" layer is tested, and the dash stops 0.8 short of the wall it hits.
            if (Physics.Raycast(from, dir, out wall, distance, LayerMask.GetMask("Map")))
                to = wall.point - dir * 0.8f;

            // Victims are chosen before the teleport: live enemies within 1.6 of the from–to
            // segment. Damage then goes to whoever was on the path, even if they move during the
            // wait.
            var hits = new List<DataHandler>();
            foreach (DataHandler u in MC_PFx.Units())
            {
                if (MC_PFx.Alive(u) && u.team != c.Team && MC_AnimeKit.SegDist(u.mainRig.position, from, to) <= 1.6f)
                    hits.Add(u);
            }

            MC_StayUpright.For(c.data, 1f);
            // Teleport is given the offset, not the destination.
            MC_UnitOps.Teleport(c.data, to - from);
            Streak(from, to, col, 1.2f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(from), 0.3f, 3.5f, col, 0.5f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(to), 0.3f, 4.5f, col, 0.6f);
            MC_CombatHud.Flash(new Color(1f, 0.97f, 0.75f), 0.4f, 0.15f);
            MC_CamShake.Shake(0.18f, 0.25f);
            MC_Vfx.HitStop(0.07f);
            foreach (DataHandler u in hits)
                MC_FxPlus.Streaks(u.mainRig.position, Color.white, 10, 6f, 0.25f, 0.07f, 0.5f);

            // The cuts land 0.28 s after the streak, and any victim that died in that gap is
            // skipped.
            yield return new WaitForSeconds(0.28f);

            foreach (DataHandler u in hits)
            {
                if (!MC_PFx.Alive(u)) continue;
                // The knockback is sideways, perpendicular to the dash direction, at a strength of
                // 3.
                MC_AnimeKit.Hurt(c, u, damage, Vector3.Cross(Vector3.up, dir) * 3f, 2f);
                Cut(u.mainRig.position, dir, col);
            }
            // The second shake only happens when something was struck.
            if (hits.Count > 0) MC_CamShake.Shake(0.12f, 0.2f);
        }

        /// <summary>Teleport from target to target, then cut them all at once.</summary>
        public static IEnumerator Sixfold(MC_AbilityCtx c, List<DataHandler> targets, float damage, Color col)
        {
            // Upright time grows with the chain: 0.09 s per target plus 0.9 s, so six targets give
            // 1.44 s.
            MC_StayUpright.For(c.data, targets.Count * 0.09f + 0.9f);
            // struck and dirs are parallel lists, so index i in one always matches index i in the
            // other.
            var struck = new List<DataHandler>();
            var dirs = new List<Vector3>();
            foreach (DataHandler t in targets)
            {
                // If the caster dies mid-chain, the coroutine ends and no one is cut, not even
                // targets already visited.
                if (!MC_PFx.Alive(c.data)) yield break;
                if (!MC_PFx.Alive(t)) continue;

                Vector3 from = c.Pos;
                Vector3 dir = MC_AnimeKit.Flat(t.mainRig.position - from);
                // The caster lands 1.3 times dir past the target, on its far side, and the next
                // hop starts from there.
                Vector3 to = t.mainRig.position + dir * 1.3f;
                MC_UnitOps.Teleport(c.data, to - from);
                Streak(from, to, col, 1f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(to), 0.3f, 2.5f, col, 0.4f);
                MC_CombatHud.Flash(new Color(1f, 0.97f, 0.75f), 0.18f, 0.07f);
                MC_FxPlus.Streaks(t.mainRig.position, Color.white, 8, 6f, 0.25f, 0.07f, 0.5f);
                struck.Add(t);
                dirs.Add(dir);
                // Each hop takes 0.085 s, so six targets take about half a second before the
                // finish.
                yield return new WaitForSeconds(0.085f);
            }

            // The finishing glow and ring appear at wherever the last hop ended.
            MC_FxPlus.Glow(c.Pos, col, 5f, 0.5f, true);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 5f, col, 0.6f);
            MC_CamShake.Shake(0.2f, 0.3f);
            MC_Vfx.HitStop(0.08f);

            // After 0.25 s every target is cut at once, each along the direction it was approached
            // from.
            yield return new WaitForSeconds(0.25f);

            for (int i = 0; i < struck.Count; i++)
            {
                // A target that died during the chain or the pause gets no damage or cut.
                if (!MC_PFx.Alive(struck[i])) continue;
                MC_AnimeKit.Hurt(c, struck[i], damage, dirs[i] * 3f, 2f);
                Cut(struck[i].mainRig.position, dirs[i], col);
            }
        }
    }
}
