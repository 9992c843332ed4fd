/*
 * Runs a set of hero moves as Unity coroutines, each reading its target, radius, count, amount and
 * duration from the MC_AbilityCtx it is given. Most moves follow one pattern: pick a target or
 * aim, optionally wait out a charge, re-check Ok(c) and the target after each wait, then spawn
 * effects and hurt foes found near a point. Helpers are shared across moves: BlueOrb builds the
 * orb for Blue and BlueTeleport, Lead places Blue's orb, Markings is started by KingOfCurses, and
 * PurpleShot serves both HollowPurple moves. Child coroutines started with R.StartCoroutine run on
 * their own, so the caller does not wait for them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    // ----------------------------------------------------------------------
    // HERO MOVES — REDO.
    // ----------------------------------------------------------------------
    public static partial class MC_Redo
    {
        // ==================================================================
        // JUJUTSU
        // ==================================================================
        private static partial class JujutsuA
        {
            // -------------------------------------------------- FLYING CUT
            // A blade flies out along the aim, hurting each foe it passes once,
            // and leaves a cut on the ground behind it.
            internal static IEnumerator FlyingCut(MC_AbilityCtx c, Vector3 from, Vector3 dir, float reach, float tilt, Color col, float dmg)
            {
                // The side axis is the horizontal perpendicular to the aim, turned by tilt degrees
                // around the aim, so a non-zero tilt slants the blade's width.
                Vector3 side = Quaternion.AngleAxis(tilt, dir) * Vector3.Cross(Vector3.up, dir).normalized;
                LineRenderer blade = MC_Vfx.Line("MC_DismantleBlade", col, 0.07f, 3);
                LineRenderer core = MC_Vfx.Line("MC_DismantleCore", Color.white, 0.025f, 3);
                // Holds every foe already cut, so a foe the blade overlaps for several frames is
                // hurt only on the first one.
                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                float gone = 0f;
                // The loop ends when the blade reaches full reach or when either line object has
                // been destroyed elsewhere.
                while (gone < reach && blade != null && core != null)
                {
                    // The tip advances 45 units per second and is clamped at reach; with reach 18
                    // the flight lasts about 0.4 seconds.
                    gone = Mathf.Min(reach, gone + 45f * Time.deltaTime);
                    Vector3 tip = from + dir * gone;
                    Vector3 ahead = dir * 0.25f;
                    // The three points form a chevron: both ends sit 0.9 to either side of the tip
                    // and the middle point leads it by 0.25 along the aim.
                    blade.SetPosition(0, tip - side * 0.9f);
                    blade.SetPosition(1, tip + ahead);
                    blade.SetPosition(2, tip + side * 0.9f);
                    // The white core reuses the same chevron at 80% of the width, so it sits
                    // inside the coloured blade.
                    core.SetPosition(0, tip - side * 0.9f * 0.8f);
                    core.SetPosition(1, tip + ahead);
                    core.SetPosition(2, tip + side * 0.9f * 0.8f);
                    // Foes are searched within 1.4 of the tip on every frame, so fast frames and
                    // slow frames cover the same path but at different spacing.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, tip, 1.4f))
                    {
                        if (hit.Add(f))
                        {
                            MC_AnimeKit.Hurt(c, f, dmg, dir * 2f, 0.3f);
                            MC_FxPlus.Streaks(f.mainRig.position, new Color(0.7f, 0f, 0.05f), 10, 5f, 0.3f, 0.07f, 1f);
                            MC_HeroKits.InkSlash(f.mainRig.position, 1.8f, UnityEngine.Random.Range(-60f, 60f), Ink, 0.3f);
                        }
                    }
                    yield return null;
                }
                // Either line may already be gone if the loop ended early, hence the separate null
                // checks.
                if (blade != null) UnityEngine.Object.Destroy(blade.gameObject);
                if (core != null) UnityEngine.Object.Destroy(core.gameObject);
                // The ground cut is laid only after the flight, running from 1.5 along the aim to
                // the full reach.
                MC_HeroFx.Cut(MC_PFx.Ground(from + dir * 1.5f), MC_PFx.Ground(from + dir * reach),
                    new Color(0.3f, 0.02f, 0.03f, 0.85f), 0.12f);
            }

            // ---------------------------------------------- DISMANTLE STORM
            // A flurry of cuts along the aim, then one crossed finishing cut.
            internal static IEnumerator DismantleStorm(MC_AbilityCtx c)
            {
                // The target search range is radius plus 4, but never below 6.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(6f, c.radius + 4f));
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                Color ink = MC_AnimeKit.Col(c, Ink);
                // Slashes are spread out to reach, which is at least 4.
                float reach = Mathf.Max(4f, c.radius);
                // The number of slashes is the move's count, clamped to 3 through 30.
                int n = Mathf.Clamp(c.count, 3, 30);
                Vector3 origin = c.Pos;
                MC_HeroFx.Say(c.data, "Dismantle.", Red, 0.8f, 1f);

                MC_SlashVary.Arc(MC_SlashVary.Look.Flurry, c.data, origin + Vector3.up * 0.4f,
                    dir, Vector3.up, 2f, 170f, Red, 0.3f, 0.3f);
                for (int i = 0; i < n; i++)
                {
                    // Ok(c) is checked before each slash, so the flurry stops as soon as the
                    // context is no longer valid.
                    if (!Ok(c)) yield break;
                    // along is the midpoint of slot i out of n; with n 4 it is 0.125, 0.375,
                    // 0.625, 0.875, and with reach 10 the Lerp below places the slashes at 3, 5, 7
                    // and 9.
                    float along = (i + 0.5f) / n;
                    // Each slash is swung up to 35 degrees left or right of the aim around the
                    // vertical.
                    Vector3 d = Quaternion.AngleAxis(UnityEngine.Random.Range(-35f, 35f), Vector3.up) * dir;
                    Vector3 at = origin + d * Mathf.Lerp(2f, reach, along)
                        + Vector3.up * UnityEngine.Random.Range(0f, 1.6f);
                    // Odd slashes get an extra 180 degrees, so consecutive cuts alternate their
                    // sweep.
                    float turn = UnityEngine.Random.Range(-70f, 70f) + (i % 2 == 0 ? 0f : 180f);
                    MC_HeroKits.InkSlash(at, UnityEngine.Random.Range(3f, 4.8f), turn, ink, 0.45f);
                    // No hit set is kept here, so a foe standing where several slashes land is
                    // hurt by each of them.
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, at, 2f))
                    {
                        MC_AnimeKit.Hurt(c, h, c.amount, d * 4f, 0.6f);
                        MC_FxPlus.Streaks(h.mainRig.position, new Color(0.7f, 0f, 0.05f), 10, 5f, 0.3f, 0.08f, 1f);
                    }
                    // Only even slashes leave a ground cut, laid across the slash direction with a
                    // half-length of 1 to 2.
                    if (i % 2 == 0)
                    {
                        Vector3 g = MC_PFx.Ground(at);
                        Vector3 w = Vector3.Cross(d, Vector3.up) * UnityEngine.Random.Range(1f, 2f);
                        MC_HeroFx.Cut(g - w, g + w, new Color(0.25f, 0.02f, 0.03f, 0.9f), 0.2f);
                    }
                    // At 0.04 seconds per slash, the full 30 slashes take about 1.2 seconds.
                    yield return new WaitForSeconds(0.04f);
                }
                if (!Ok(c)) yield break;

                // The finisher sits at 60% of reach, one unit up, and its two slashes at plus and
                // minus 35 degrees form the cross.
                Vector3 final = origin + dir * reach * 0.6f + Vector3.up * 1f;
                MC_HeroKits.InkSlash(final, 8f, 35f, ink, 0.6f);
                MC_HeroKits.InkSlash(final, 8f, -35f, ink, 0.6f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(final), 0.4f, 4f, Red, 0.45f);
                MC_CamShake.ShakeDir(dir, 0.3f, 0.3f);
                foreach (DataHandler h in MC_AnimeKit.Foes(c, final, CleaveMax))
                {
                    // The finishing cut deals 1.5 times the amount, over a radius of CleaveMax.
                    MC_AnimeKit.Hurt(c, h, c.amount * 1.5f, dir * 8f, 2f);
                    MC_SeriesLook.Blood(h.mainRig.position, 0.8f);
                }
            }

            // ------------------------------------------------------- FUGA
            // One flaming arrow: the hero looses it, it flies at the target, and
            // it bursts into fire where it lands. If it never lands it fizzles.
            internal static IEnumerator Fuga(MC_AbilityCtx c)
            {
                Color fire = MC_AnimeKit.Col(c, new Color(1f, 0.45f, 0.08f));
                // Targets are searched within 50; with no target the arrow flies at the fallback
                // point.
                DataHandler t = MC_AnimeKit.Target(c, 50f);
                // The burst radius is the move's radius, but at least 1.5.
                float rad = Mathf.Max(1.5f, c.radius);

                GameObject arrow = MC_Vfx.Orb(fire, 0.45f, true);
                // Scaling the local z axis to 2 stretches the orb into an arrow shape that points
                // wherever the rotation below faces.
                arrow.transform.localScale = new Vector3(0.35f, 0.35f, 2f);
                MC_FxPlus.Flames(arrow.transform, fire, 3f, 90f, 0.6f, 0.25f, 0.35f);
                MC_FxAnim halo = MC_FxPlus.GlowPiece(arrow.transform.position,
                    new Color(1f, 0.85f, 0.5f), 1.6f, 3f, false);
                // The halo follows the arrow instead of being parented to it, which is why it is
                // destroyed separately further down.
                halo.follow = arrow.transform;
                halo.pulse = 0.3f;

                Vector3 loose = MC_HeroKits.Hands(c, 1f) + Vector3.up * 0.3f;
                // where starts as the fallback, 25 ahead of the hero, and is replaced by the
                // callback's position only on landing.
                Vector3 fallback = c.Pos + c.Forward * 25f;
                bool landed = false;
                Vector3 where = fallback;

                MC_FxPlus.Glow(loose, Color.white, 2f, 0.15f, true);
                // Fly runs as its own coroutine; this method learns of the landing only through
                // the callback setting landed and where.
                R.StartCoroutine(MC_AnimeKit.Fly(c, arrow, loose, t, fallback, 42f,
                    at => { landed = true; where = at; }, false, 0f, 40f));
                // The wait gives up 2 seconds after launch whether or not the arrow has landed.
                float give = Time.time + 2f;
                while (!landed && Time.time < give)
                {
                    // Each frame the arrow is turned to face the live target, or the fallback
                    // point once the target is gone or was never found.
                    if (arrow != null)
                        arrow.transform.rotation = Quaternion.LookRotation(
                            (t != null && MC_PFx.Alive(t) ? t.mainRig.position : fallback) - arrow.transform.position);
                    yield return null;
                }
                // The halo is removed on both outcomes, landed or not.
                if (halo != null) UnityEngine.Object.Destroy(halo.gameObject);

                if (!landed)
                {
                    // Never reached the target — it fizzles in the air rather than
                    // holding the cast forever.
                    if (arrow != null) UnityEngine.Object.Destroy(arrow);
                    yield break;
                }

                // Ground-level effects use g, while the airborne ones use the landing point
                // itself.
                Vector3 g = MC_PFx.Ground(where);
                MC_FxPlus.Glow(where, Color.white, rad * 1.5f, 0.2f, true);
                MC_Fx3.Fireball(where, rad, fire);
                MC_FxPlus.Pillar(g, fire, rad * 0.55f, rad * 4f, 1.3f);
                // The eruption size is rad divided by 3, clamped to 0.6 through 3; rad 6 gives 2,
                // and rad 12 gives 3.
                MC_FxPlus.Eruption(g, fire, Mathf.Clamp(rad / 3f, 0.6f, 3f), true);
                // Six jets sit 60 degrees apart at half the radius; adding 1.5 up to each flat
                // direction tilts them about 56 degrees above the ground.
                for (int i = 0; i < 6; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward;
                    MC_Fx3.FlameJet(g + d * rad * 0.5f, (d + Vector3.up * 1.5f).normalized,
                        rad * 0.9f, 25f, fire, 0.6f, 1f);
                }
                MC_FxPlus.Shockwave(g, 0.5f, rad * 1.6f, fire, 0.6f);
                MC_Waves.Ring(where, rad * 1.4f, 0.5f, 0.12f);
                MC_HeroFx.ImpactFrame(where, fire, 1.1f);
                MC_Feel.Scar(g, rad, MC_Element.Fire);

                // Every foe within rad of the landing point is hurt by the full amount, pushed out
                // from it, and burned for at least 0.5 seconds.
                foreach (DataHandler h in MC_AnimeKit.Foes(c, where, rad))
                {
                    MC_AnimeKit.Hurt(c, h, c.amount, Flat(h.mainRig.position - where) * 14f, 7f);
                    MC_AnimeKit.Burn(c, h, 20f, Mathf.Max(0.5f, c.duration));
                }
            }

            // ------------------------------------------------------- KAMUTOKE
            // A charged lightning strike on the target, arcing on to foes near it.
            internal static IEnumerator Kamutoke(MC_AbilityCtx c)
            {
                // A target within 45 is required; without one the move ends before any effect.
                DataHandler t = MC_AnimeKit.Target(c, 45f);
                if (t == null) yield break;
                Color bolt = MC_AnimeKit.Col(c, new Color(0.8f, 0.88f, 1f));
                // The charge effects and the wait happen only when the charge is positive.
                float charge = MC_AnimeKit.Charge(c, 0.5f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    Vector3 above = MC_HeroKits.Head(c.data) + Vector3.up * 0.9f;
                    // The hand glow outlasts the charge by 0.1 seconds, so it is still showing
                    // when the strike lands.
                    Hold(Hand(c), bolt, 1.6f, charge + 0.1f, true);
                    R.StartCoroutine(MC_FxPlus.Crackle(c.data.mainRig.transform, bolt, charge, 0.05f, 1.2f));
                    MC_Vfx.Lightning(above, above + Vector3.up * 30f, bolt, 0.15f, 0.4f, 12, 1f);
                    MC_CombatHud.Tint(new Color(0.15f, 0.18f, 0.35f), charge + 0.6f);
                    MC_FxAnim mark = MC_FxPlus.GroundGlow(t.mainRig.transform, t.mainRig.position, bolt,
                        Mathf.Max(2f, c.radius) * 1.2f, charge + 0.1f);
                    mark.pulse = 0.5f;
                    mark.pulseSpeed = 25f;
                    yield return new WaitForSeconds(charge);
                }
                // The target is checked again after the wait, since it may have died during the
                // charge.
                if (!Ok(c) || !MC_PFx.Alive(t)) yield break;

                Vector3 at = t.mainRig.position;
                Vector3 g = MC_PFx.Ground(at);
                MC_FxRework.Strike(g, bolt, 1.8f);
                // Three bolts drop from 28 above with random horizontal offsets of up to 1.5; the
                // first is white and widest, and the widths are 0.35, 0.27 and 0.19.
                for (int i = 0; i < 3; i++)
                {
                    MC_PFx.Bolt(at + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 28f, UnityEngine.Random.Range(-1.5f, 1.5f)),
                        at, i == 0 ? Color.white : bolt, 0.35f - i * 0.08f, 0.45f);
                }
                MC_CombatHud.Flash(new Color(0.85f, 0.9f, 1f), 0.4f, 0.2f);
                MC_FxPlus.Glow(at, Color.white, 6f, 0.3f, true);
                MC_Waves.Ring(at, 6f, 0.5f, 0.12f);
                MC_HeroFx.Crater(g, 2.5f, new Color(0.7f, 0.8f, 1f, 0.7f), -1f);
                MC_Feel.Thunder(g);
                // Only the chosen target takes the full amount and the 0.8-second stun.
                MC_HeroKits.Strike(c, t, c.amount, Vector3.down * 4f, 2f, bolt, MC_Element.Lightning, true);
                MC_HeroKits.Stun(t, 0.8f);
                // Foes within the radius, at least 1, are chained to; the target itself is skipped
                // so it is not hurt twice, and the others take half damage and a 0.5-second stun.
                foreach (DataHandler h in MC_AnimeKit.Foes(c, at, Mathf.Max(1f, c.radius)))
                {
                    if (h == t) continue;
                    MC_Vfx.Lightning(at, h.mainRig.position, bolt, 0.1f, 0.35f, 9, 0.7f);
                    MC_Vfx.Lightning(at, h.mainRig.position, Color.white, 0.04f, 0.25f, 9, 0.7f);
                    MC_AnimeKit.Hurt(c, h, c.amount * 0.5f, Flat(h.mainRig.position - at) * 6f, 2f);
                    MC_HeroKits.Stun(h, 0.5f);
                }
            }

            // ------------------------------------------------- KING OF CURSES
            // The finger total is the move's count (1 to 20); every five fingers
            // is one stage.
            internal static void KingOfCurses(MC_AbilityCtx c)
            {
                // Ensure returns the fingers passive; if it returns null the move does nothing.
                MC_HeroPassive fingers = MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.Fingers, MC_HeroKits.CurseRed);
                if (fingers == null) return;
                // The finger total is set from the count, not added to the previous value.
                fingers.value = Mathf.Clamp(c.count, 1, 20);
                // The stage is the whole number of fives: 1 to 4 fingers give 0, 5 to 9 give 1, 10
                // to 14 give 2, 15 to 19 give 3, and 20 gives 4.
                int stage = Mathf.FloorToInt(fingers.value / 5f);
                Transform body = c.data.mainRig.transform;
                MC_Vfx.GlowEyes(c.unit, MC_HeroKits.CurseRed, 99999f);
                // Markings runs on R for 0.9 seconds, while this method returns at once.
                R.StartCoroutine(Markings(c.data, 0.9f));

                Vector3 feet = c.Feet;
                MC_FxPlus.Pillar(feet, new Color(0.5f, 0.02f, 0.05f), 1f, 9f, 1f);
                MC_FxPlus.Shockwave(feet, 0.4f, 6f, MC_HeroKits.CurseRed, 0.6f);
                MC_Waves.Ring(c.Pos, 5f, 0.5f, 0.08f);
                MC_SeriesLook.CursedFlames(body, 2.5f, 1f);
                MC_WorldText.Show(c.Pos + Vector3.up * 2.4f, Mathf.RoundToInt(fingers.value).ToString() + " / 20 FINGERS",
                    MC_HeroKits.CurseRed, 1f, 1.8f, true, default(Vector3));
                // Stage 0 applies none of the stage effects.
                if (stage > 0)
                {
                    MC_HeroKits.SukunaStage(fingers, stage);
                    // The extra flames are added only at exactly stage 3.
                    if (stage == 3)
                        MC_FxPlus.Flames(body, new Color(0.5f, 0.02f, 0.05f), 99999f, 30f, 2.4f, 0.4f, 0.45f);
                    // Stage 2 and higher also start the form look.
                    if (stage >= 2)
                        MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Simple(MC_HeroKits.CurseRed, false, 0.5f), 99999f);
                }
            }

            /// <summary>
            /// Draws short dark three-point strokes around the body every 0.05 seconds until the
            /// time is up or the unit dies, about 18 strokes over 0.9 seconds.
            /// </summary>
            internal static IEnumerator Markings(DataHandler d, float seconds)
            {
                float end = Time.time + seconds;
                while (Time.time < end && MC_PFx.Alive(d))
                {
                    Vector3 from = d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.45f + Vector3.up * UnityEngine.Random.Range(-0.2f, 0.6f);
                    // The stroke half-width is a random horizontal direction of length 0.22, and
                    // the middle point is jittered slightly so each stroke bends.
                    Vector3 dirV = Vector3.Cross(Vector3.up, UnityEngine.Random.onUnitSphere).normalized * 0.22f;
                    MC_FxPlus.Beam(new[] { from - dirV, from + UnityEngine.Random.insideUnitSphere * 0.06f, from + dirV },
                        new Color(0.04f, 0.01f, 0.02f, 0.95f), 0.035f, 1.5f, 0.7f);
                    yield return new WaitForSeconds(0.05f);
                }
            }

            // ------------------------------------------------------- BLUE
            // An orb with a dark shell and a spinning ring, all following it.
            internal static GameObject BlueOrb(Vector3 at, Color col, float size)
            {
                // Builds the orb plus a dark shell and a spinning ring that follow it; only the
                // orb is returned.
                GameObject orb = MC_Vfx.Orb(col, size, false);
                orb.transform.position = at;
                MC_FxAnim shell = MC_FxPlus.GlowPiece(at, new Color(0.02f, 0.03f, 0.1f, 0.95f), size * 1.2f, 99f, false);
                shell.follow = orb.transform;
                shell.pulse = 0.2f;
                MC_FxAnim ring = MC_FxPlus.Piece("MC_BlueRing", MC_FxPlus.Quad, MC_FxPlus.RingTex, col, at, Quaternion.identity, 99f);
                ring.follow = orb.transform;
                ring.billboard = true;
                // from and to are equal, so the ring keeps a fixed size of size times CleaveMax.
                ring.from = ring.to = Vector3.one * size * CleaveMax;
                ring.spin = 400f;
                ring.inFrac = ring.outFrac = 0.001f;
                // Parenting the shell and ring to the orb means that destroying the returned orb
                // removes them too, before their 99-second life ends.
                shell.transform.SetParent(orb.transform, true);
                ring.transform.SetParent(orb.transform, true);
                return orb;
            }

            // Where a foe will be after `seconds`, by its flat velocity.
            internal static Vector3 Lead(DataHandler t, float seconds)
            {
                // Only horizontal velocity is used, capped at 8; a velocity of (10, 3, 0) over 0.3
                // seconds becomes (8, 0, 0), placing the point 2.4 ahead.
                Vector3 v = t.mainRig.velocity;
                v.y = 0f;
                return t.mainRig.position + Vector3.ClampMagnitude(v, 8f) * seconds;
            }

            // An orb set ahead of the target pulls foes in and grinds them, then
            // bursts.
            internal static IEnumerator Blue(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, MC_HeroKits.GojoBlue);
                DataHandler t = MC_AnimeKit.Target(c, 40f);
                float charge = MC_AnimeKit.Charge(c, 0.2f);
                if (charge > 0f)
                {
                    Hold(Hand(c), col, 0.9f, charge + 0.05f, true);
                    yield return new WaitForSeconds(charge);
                }
                if (!Ok(c)) yield break;

                // The orb leads a live target by 0.3 seconds, or otherwise sits 6 ahead of the
                // hero, raised one unit in both cases.
                Vector3 centre = (t != null && MC_PFx.Alive(t) ? Lead(t, 0.3f) : c.Pos + c.Forward * 6f) + Vector3.up * 1f;
                // The pull radius is at least 2, and the hold lasts at least 0.5 seconds.
                float r = Mathf.Max(2f, c.radius);
                float secs = Mathf.Max(0.5f, c.duration);
                GameObject orb = BlueOrb(centre, col, 0.7f);
                MC_FxPlus.Glow(centre, Color.white, 2.5f, 0.15f, true);
                MC_Waves.Ring(centre, 2.5f, 0.3f, 0.08f);

                float end = Time.time + secs;
                // All three timers start at zero, so the first frame fires a damage tick, a streak
                // and a ripple.
                float nextTick = 0f;
                float nextStreak = 0f;
                float nextRipple = 0f;
                // Ticks come every 0.15 seconds, about secs/0.15 times, so the total is near 0.6
                // times the amount for any duration; amount 100 over 3 seconds gives 3 per tick
                // over about 20 ticks, totalling 60.
                float tickDmg = c.amount * 0.6f * 0.15f / secs;
                Vector3 g = MC_PFx.Ground(centre);
                while (Time.time < end && Ok(c))
                {
                    // grown rises from 0 to 1 over the hold, scaling the orb from 1 to 1.8 with a
                    // small wobble.
                    float grown = 1f - (end - Time.time) / secs;
                    if (orb != null)
                        orb.transform.localScale = Vector3.one * (1f + grown * 0.8f + Mathf.Sin(Time.time * 40f) * 0.08f);

                    // Every foe in the radius is pulled toward the centre with a strength capped
                    // at a distance of 4, plus a small lift, both scaled by frame time.
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, centre, r))
                    {
                        Vector3 pull = centre - h.mainRig.position;
                        MC_UnitOps.Impulse(h, pull.normalized * Mathf.Min(pull.magnitude, 4f) * 20f * Time.deltaTime
                            + Vector3.up * 4f * Time.deltaTime);
                    }
                    if (Time.time >= nextTick)
                    {
                        nextTick = Time.time + 0.15f;
                        // Damage ticks reach only the inner 60% of the pull radius.
                        foreach (DataHandler h in MC_AnimeKit.Foes(c, centre, r * 0.6f))
                            MC_AnimeKit.Hurt(c, h, tickDmg, Vector3.zero, 0f);
                    }
                    if (Time.time >= nextStreak)
                    {
                        nextStreak = Time.time + 0.05f;
                        Vector3 from = centre + UnityEngine.Random.onUnitSphere * r;
                        MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, centre, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.5f, centre },
                            col, 0.06f, 0.22f, 0.9f);
                    }
                    if (Time.time >= nextRipple)
                    {
                        nextRipple = Time.time + 0.22f;
                        MC_FxPlus.Shockwave(g, r, 0.3f, new Color(col.r, col.g, col.b, 0.6f), 0.3f);
                        MC_Feel.RaiseDebris(g + Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(1f, r), 0.6f, 0.8f, 5);
                    }
                    yield return null;
                }
                // The orb is removed even when Ok(c) fails, but the closing burst is skipped in
                // that case.
                if (orb != null) UnityEngine.Object.Destroy(orb);
                if (!Ok(c)) yield break;

                MC_FxPlus.Glow(centre, Color.white, 4f, 0.2f, true);
                Impact(centre, col, 2f, ImpactStyle.Energy);
                MC_Waves.Ring(centre, r, 0.45f, 0.12f);
                MC_HeroFx.Crater(g, r * 0.4f, new Color(col.r, col.g, col.b, 0.6f), -1f);
                MC_CamShake.Shake(0.25f, 0.3f);
                // The burst adds 0.4 times the amount to the inner foes, bringing a foe held there
                // for the whole time to about the full amount.
                foreach (DataHandler h in MC_AnimeKit.Foes(c, centre, r * 0.6f))
                    MC_AnimeKit.Hurt(c, h, c.amount * 0.4f, Flat(h.mainRig.position - centre) * 5f, 3f);
            }

            // ------------------------------------------------- BLUE TELEPORT
            // A pin marks the spot beside the target; the hero blinks there and
            // strikes the target away.
            internal static IEnumerator BlueTeleport(MC_AbilityCtx c)
            {
                // A target within the radius, at least 5, is required.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                Color col = MC_AnimeKit.Col(c, MC_HeroKits.GojoBlue);
                // The pin only marks the spot during the charge and is removed before the blink.
                Vector3 pinAt = MC_HeroKits.Beside(c, t, 1.1f, false) + Vector3.up * 0.3f;
                float charge = MC_AnimeKit.Charge(c, 0.15f);
                GameObject pin = BlueOrb(pinAt, col, 0.25f);
                if (charge > 0f)
                {
                    Hold(Hand(c), col, 0.8f, charge, true);
                    yield return new WaitForSeconds(charge);
                }
                if (pin != null) UnityEngine.Object.Destroy(pin);
                if (!Ok(c) || !MC_PFx.Alive(t)) yield break;

                Vector3 from = c.Pos;
                // The landing spot is worked out again because the target may have moved during
                // the charge.
                Vector3 to = MC_HeroKits.Beside(c, t, 1.1f, false);
                // Six beams with random starting offsets of up to 0.8 trace the path from the old
                // position to the new one.
                for (int i = 0; i < 6; i++)
                {
                    Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.8f;
                    MC_FxPlus.Beam(new[] { from + jitter, to }, col, 0.08f, 0.25f, 0.9f);
                }
                MC_HeroKits.Blink(c, to, col);
                MC_FxRework.Vortex(to + Vector3.up * 0.3f, col, 1.4f, 0.4f, true);
                if (!MC_PFx.Alive(t)) yield break;

                // The direction is taken after the blink, from the hero's new position to the
                // target.
                Vector3 dir = Flat(t.mainRig.position - c.Pos);
                // The target is first nudged toward the hero, then 0.06 seconds later struck away
                // along dir with a force of 18.
                MC_UnitOps.Impulse(t, -dir * 3f);
                yield return new WaitForSeconds(0.06f);
                if (!MC_PFx.Alive(t) || !Ok(c)) yield break;

                Vector3 at = t.mainRig.position;
                // The final flag passed to Strike is set only when the amount is at least 150.
                MC_HeroKits.Strike(c, t, c.amount, dir * 18f, 4f, col, MC_Element.Gravity, c.amount >= 150f);
                // The burst orb and its parented pieces are destroyed after 0.2 seconds.
                UnityEngine.Object.Destroy(BlueOrb(at, col, 0.4f), 0.2f);
                MC_FxPlus.Glow(at, Color.white, 2.5f, 0.15f, true);
                MC_Waves.Ring(at, 3f, 0.4f, 0.1f);
                MC_FxRework.Ring(at, dir, col, 0.3f, 2.5f, 0.3f);
            }

            // ------------------------------------------------------- BLINDFOLD
            // The hero takes off whatever covers the eyes; for the duration the
            // eyes glow and cooldowns run faster. The covering comes back after.
            internal static IEnumerator Blindfold(MC_AbilityCtx c)
            {
                // The effect lasts at least 1 second.
                float secs = Mathf.Max(1f, c.duration);
                Color eye = MC_AnimeKit.Col(c, new Color(0.35f, 0.85f, 1f));
                Transform head = HeadT(c.data);
                float charge = MC_AnimeKit.Charge(c, 0.3f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    Hold(head, eye, 1f, charge + 0.05f, false);
                    MC_FxRework.Ring(head.position, Vector3.up, eye, 1.4f, 0.2f, charge);
                    yield return new WaitForSeconds(charge);
                }
                if (!Ok(c)) yield break;

                // Only renderers this move switched off are recorded, so coverings that were
                // already hidden stay hidden afterwards.
                List<Renderer> off = new List<Renderer>();
                foreach (Renderer worn in MC_HeroKits.Worn(c, new[] { "glass", "blindfold", "bandage", "mask" }))
                {
                    if (worn != null && worn.enabled)
                    {
                        worn.enabled = false;
                        off.Add(worn);
                    }
                }
                // The host stage is raised to at least 1 for the duration.
                bool raised = c.host != null && c.host.stage < 1;
                if (c.host != null) c.host.stage = Mathf.Max(c.host.stage, 1);

                MC_FormLook.Begin(c.data, c.bp, new MC_FormLook.Look
                {
                    rim = new Color(0.6f, 0.85f, 1f),
                    rimBoost = 1.5f,
                    rimFlicker = 0.2f,
                    eyes = eye
                }, secs);
                MC_FxAnim ring = MC_FxPlus.Piece("MC_SixEyes", MC_FxPlus.Quad, MC_FxPlus.RingTex, eye, head.position, Quaternion.identity, 0.6f);
                ring.follow = head;
                ring.billboard = true;
                ring.from = Vector3.one * 0.3f;
                ring.to = Vector3.one * 6f;
                ring.inFrac = 0.05f;
                ring.outFrac = 0.8f;
                ring.spin = 90f;
                Hold(head, Color.white, 2.4f, 0.2f, true);
                // This glow covers the whole duration and pulses, while the one before it is a
                // 0.2-second flash.
                Hold(head, eye, 1.2f, secs, true).pulse = 0.3f;
                MC_CombatHud.Flash(new Color(0.75f, 0.9f, 1f), 0.25f, 0.25f);
                MC_Waves.Ring(c.Pos, 8f, 0.6f, 0.1f);
                MC_FxPlus.Shockwave(c.Feet, 0.4f, 6f, eye, 0.6f);
                MC_HeroFx.Say(c.data, "I'll take this seriously.", eye, 0.8f, 1.8f);
                // If the unit has no timed-buff holder, the null-conditional call sets nothing.
                MC_TimedBuff.For(c.data)?.Set("mc_sixeyes", 1.1f, 0.2f, 0f, secs);

                float end = Time.time + secs;
                // Each beat is 0.5 seconds long, and every fourth beat, every 2 seconds, adds a
                // white flash at the head.
                int beat = 0;
                while (Time.time < end && Ok(c))
                {
                    // Each beat reduces cooldowns by the amount divided by 100 times 0.5, with
                    // negative amounts treated as 0; amount 100 gives 0.5 per beat.
                    c.host?.ReduceCooldowns(Mathf.Max(0f, c.amount) / 100f * 0.5f);
                    MC_FxRework.Ring(c.Pos, Vector3.up, new Color(eye.r, eye.g, eye.b, 0.35f), 1.1f, 1.3f, 0.5f);
                    beat++;
                    if (beat % 4 == 0) Hold(head, Color.white, 0.9f, 0.2f, true);
                    yield return new WaitForSeconds(0.5f);
                }
                // Drops back only if this raised it and stage is still 1, so a higher stage is kept.
                if (raised && c.host != null && c.host.stage == 1) c.host.stage = 0;
                // The coverings come back even if the loop ended early because Ok(c) failed;
                // renderers destroyed in the meantime are skipped.
                foreach (Renderer worn in off)
                {
                    if (worn != null) worn.enabled = true;
                }
            }

            // ------------------------------------------------- HOLLOW PURPLE
            internal static IEnumerator HollowPurple(MC_AbilityCtx c)
            {
                // Yielding the inner enumerator makes this coroutine wait until the whole shot has
                // run; the radius passed is at least 10.
                yield return PurpleShot(c, Mathf.Max(10f, c.radius), 2.5f, 26f, c.amount, 1.6f, false);
            }

            // The charged version: a lead-in, a tinted screen, then a bigger shot.
            internal static IEnumerator HollowPurple200(MC_AbilityCtx c)
            {
                // The charge is requested for the duration, but never less than 0.6 seconds.
                float charge = MC_AnimeKit.Charge(c, Mathf.Max(0.6f, c.duration));
                if (charge > 0f)
                    yield return MC_HeroKits.GojoPurpleLeadIn(c, charge, true);
                if (!Ok(c)) yield break;
                MC_CombatHud.Tint(new Color(0.25f, 0.1f, 0.4f), 1.6f);
                MC_SeriesLook.Ultimate(c.Pos, MC_HeroKits.GojoPurple, false);
                // The charged shot uses a radius of at least 12, larger values than the plain
                // version, and true for its last argument.
                yield return PurpleShot(c, Mathf.Max(12f, c.radius), 4.5f, 30f, c.amount, CrossMax, true);
            }
        }
    }
}
