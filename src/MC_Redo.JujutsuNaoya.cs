/*
 * Coroutines for several abilities, each driven by one MC_AbilityCtx: Jackpot, DivineDogs and a
 * set of Naoya abilities (FpsDash, AfterimageBarrage, CursedSpirit, FrameField, FrameSkip,
 * FrameSync). Each one reads the context's count, amount, radius and duration, clamps them to safe
 * ranges, and reads per-ability option values by ability name and key ("o1", "t1" and so on)
 * through MC_AbilityOptions. It then plays effects, applies damage, summons or moves units, and
 * yields between steps, checking Ok(c) again after waits so a cast can stop partway. The Naoya
 * abilities share NaoyaCol, Step, Room and Plan, and most add stacks through MC_NaoyaState.
 * FrameSkip leaves pane collection to MC_NaoyaGuard for a time window and then launches each
 * collected pane with FlyPane on MC_Redo.R.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using GarneNo.UnitCreator.Scripts;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // =============================================================== JUJUTSU - A

        private static partial class JujutsuA
        {
            // reel of colours over the head, ending on the result
            internal static IEnumerator Jackpot(MC_AbilityCtx c)
            {
                // Four reel colours. Gold and green are kept as locals because the win branch uses
                // them again.
                var gold = new Color(1f, 0.85f, 0.25f);
                var green = new Color(0.4f, 1f, 0.5f);
                var reel = new[] { gold, green, new Color(1f, 0.3f, 0.35f),
                                   new Color(0.4f, 0.7f, 1f) };

                var head = HeadT(c.data);
                var side = Vector3.Cross(Vector3.up, c.Forward).normalized;

                // The spin lasts at least 0.3 seconds, even when Charge returns less or zero.
                float wait = Mathf.Max(0.3f, MC_AnimeKit.Charge(c, 0.7f));
                float end = Time.time + wait;
                int f = 0;
                // Redraws three glows every 0.08 seconds until the spin time runs out or Ok(c)
                // fails. The side offsets (i - 1) * 0.55 put the slots at -0.55, 0 and +0.55
                // across the unit.
                while (Time.time < end && Ok(c))
                {
                    // The colour index is (f + 2i + 0 or 1) mod 4, because Random.Range on ints
                    // excludes the top value. For example, f = 3 and i = 2 give 3 + 4 + 1 = 8, and
                    // 8 mod 4 = 0, which is gold.
                    for (int i = 0; i < 3; i++)
                        MC_FxPlus.Glow(head.position + Vector3.up * 1.1f
                                       + side * ((i - 1) * 0.55f),
                                       reel[(f + i * 2 + Random.Range(0, 2)) % reel.Length],
                                       0.55f, 0.1f, true);
                    f++;
                    yield return new WaitForSeconds(0.08f);
                }
                // The loop can also end because Ok(c) failed, so this check keeps a dead cast from
                // rolling a result.
                if (!Ok(c))
                    yield break;

                // Option o1 is the win chance in percent, clamped to 0..100. With o1 = 25, a roll
                // of Random.value * 100 below 25 wins. With o1 = 0 the roll can never win.
                bool hit = Random.value * 100f
                           < Mathf.Clamp(MC_AbilityOptions.F(c, "Jackpot", "o1"),
                                         0f, 100f);

                // ------------------------------------------------- miss
                var spot = head.position + Vector3.up * 1.1f;
                // Losing draws three grey slots and a poof. If option t1 is on and a host exists,
                // half the cooldown is cut.
                if (!hit)
                {
                    for (int i = 0; i < 3; i++)
                        MC_FxPlus.Glow(spot + side * ((i - 1) * 0.55f),
                                       new Color(0.5f, 0.5f, 0.55f),
                                       0.5f, 0.5f, false);
                    MC_FxRework.Poof(spot, 0.6f);
                    if (MC_AbilityOptions.B(c, "Jackpot", "t1") && c.host != null)
                        c.host.CutCooldown(c.slot, 0.5f);
                    yield break;
                }

                // ------------------------------------------------- 777

                float a = Mathf.Max(0.5f, c.duration);

                // On a win, the three slots turn solid gold. The run length a, at least 0.5
                // seconds, drives the lasting effects below.
                for (int i = 0; i < 3; i++)
                    MC_FxPlus.Glow(spot + side * ((i - 1) * 0.55f), gold,
                                   0.9f, 0.8f, true);
                MC_Banner.Show("JACKPOT!", gold);

                // A one-off burst: a white flash, a screen flash, a gold pillar, a green shockwave
                // and a 6-unit wave ring at the unit.
                MC_FxPlus.Glow(c.Pos + Vector3.up, Color.white, 5f, 0.3f, true);
                MC_CombatHud.Flash(new Color(1f, 0.9f, 0.5f), 0.3f, 0.3f);
                MC_FxPlus.Pillar(c.Feet, gold, 1.3f, 12f, 1.2f);
                MC_FxPlus.Shockwave(c.Feet, 0.4f, 6f, green, 0.6f);
                MC_Waves.Ring(c.Pos, 6f, 0.5f, 0.1f);

                // a special standing show for the whole run
                MC_AnimeKit.Aura(c, a, green, 1.2f, 0.3f, 0.2f,
                                 c.amount, 0f, null);
                // Puffs and a six-body gold orbit follow the main rig for the whole run a.
                MC_FxPlus.Puffs(c.data.mainRig.transform,
                                new Color(0.95f, 0.95f, 1f, 0.55f),
                                a, 25f, 1.2f, 2.5f);
                MC_FxPlus.Orbit(c.data.mainRig.transform, gold, a, 6, 1.4f,
                                220f, true);
                // Sixteen sparks alternate gold and green. They are scattered within 3 units of a
                // point 2 units above the unit.
                for (int i = 0; i < 16; i++)
                    MC_FxPlus.Glow(c.Pos + Random.insideUnitSphere * 3f
                                   + Vector3.up * 2f,
                                   i % 2 == 0 ? gold : green, 0.6f, 1f, true);
            }

            // a pack of dark hounds rising out of an ink puddle;
            // count, unit and amount choose how many and what
            internal static IEnumerator DivineDogs(MC_AbilityCtx c)
            {
                // Summoning goes through the host, so without one the ability does nothing.
                if (c.host == null) yield break;

                // The hound tint goes through MC_AnimeKit.Col, and the puddle sits on the ground 2
                // units in front of the caster.
                var shade = MC_AnimeKit.Col(c, new Color(0.12f, 0.12f, 0.16f));
                var spot = c.Pos + c.Forward * 2f;
                var shrine = MC_PFx.Ground(spot);

                // the ink arrives before the hounds do
                Hold(Hand(c), new Color(0.6f, 0.65f, 0.8f),
                     0.9f, 0.4f, true);
                // The puddle and smoke are placed before the charge wait, so they appear before
                // any hound.
                MC_SeriesLook.InkPuddle(shrine, CrossMax, 1.5f);
                MC_FxRework.Smoke(shrine + Vector3.up * 0.3f,
                                  new Color(0.05f, 0.05f, 0.08f, 0.8f),
                                  0.8f, 1.6f, 30f);

                // The charge wait is skipped entirely when Charge returns zero or less. Ok(c) is
                // checked afterwards because the cast may have ended during the wait.
                float wait = MC_AnimeKit.Charge(c, 0.3f);
                if (wait > 0f)
                    yield return new WaitForSeconds(wait);
                if (!Ok(c))
                    yield break;

                // Records the list length before summoning. The loop below starts at this index,
                // so it only touches entries added by this cast.
                int from = c.host.summoned.Count;
                // At least one hound is summoned.
                int count = Mathf.Max(1, c.count);
                // A non-empty "unit" string summons that named unit. Otherwise copies of c.bp are
                // made, with amount clamped to 5..300.
                string unit = c.S("unit");
                if (!string.IsNullOrEmpty(unit))
                    c.host.Summon(unit, count, spot, shade);
                else
                    c.host.SummonCopies(c.bp, count, spot,
                                        Mathf.Clamp(c.amount, 5f, 300f),
                                        shade, 0f);

                // every hound steps out of the murk already inked
                for (int i = from; i < c.host.summoned.Count; i++)
                {
                    var d = c.host.summoned[i];
                    // Entries that are no longer alive are skipped, so their rig is never read.
                    if (!MC_PFx.Alive(d))
                        continue;
                    MC_FxPlus.Pillar(MC_PFx.Ground(d.mainRig.position),
                                     new Color(0.08f, 0.08f, 0.12f, 0.9f),
                                     0.6f, 3f, 0.6f);
                    MC_FxPlus.Puffs(d.mainRig.transform,
                                    new Color(0.05f, 0.05f, 0.08f, 0.5f),
                                    8f, 10f, 0.7f, 0.8f);
                    if (d.unit != null)
                        MC_Vfx.GlowEyes(d.unit, Color.white, 9999f);

                    // and the first thing a hound does is lunge at what is nearest
                    DataHandler hit = MC_PQ.Nearest(d.mainRig.position, 20f, true,
                                                    c.Team, false, null);
                    if (hit != null)
                        MC_UnitOps.Impulse(d, (MC_Redo.Flat(
                            hit.mainRig.position - d.mainRig.position) * 8f)
                            + Vector3.up * 4f);
                }
            }

            // --- Naoya

            internal static Color NaoyaCol(MC_AbilityCtx c)
            {
                // Naoya effects all share this tint: MC_ProjFx.Blue passed through the context's
                // colour lookup.
                return MC_AnimeKit.Col(c, MC_ProjFx.Blue);
            }

            /// <summary>
            /// Leaves an afterimage at the current pose first, then teleports. Teleport takes an
            /// offset, so the target point is turned into to - c.Pos. Swapping the order would
            /// place the ghost at the destination.
            /// </summary>
            internal static void Step(MC_AbilityCtx c, Vector3 to, Color col,
                                      float ghostLife)
            {
                MC_ProjFx.GhostHere(c.data, col, ghostLife, 0.12f, true);
                MC_UnitOps.Teleport(c.data, to - c.Pos);
            }

            // back the step off the wall instead of driving through it
            internal static float Room(Vector3 from, Vector3 dir, float dist)
            {
                // Only hits on the "Map" layer whose normal.y is below 0.55 count, meaning steep
                // faces. Floors and gentle slopes do not stop the step. RaycastAll returns hits in
                // no set order, so the loop keeps the shortest distance.
                foreach (var h in Physics.RaycastAll(from, dir, dist,
                                   LayerMask.GetMask("Map")))
                    if (h.normal.y < 0.55f && h.distance < dist)
                        dist = h.distance;
                // Pulls back 0.6 from the nearest wall, never below 0. For example, dist 8 with a
                // wall at 5 gives 4.4. With no wall it gives 7.4.
                return Mathf.Max(0f, dist - 0.6f);
            }

            internal static void Plan(Vector3 from, Vector3 to, Vector3 dir,
                                      int frames, float life)
            {
                // One panel for every two frames, clamped to 2..12. Ten frames give five panels at
                // 0.2, 0.4 and so on up to 1.0 of the path. Each panel lives 0.02 seconds longer
                // than the one before.
                int panels = Mathf.Clamp(frames / 2, 2, 12);
                for (int k = 1; k <= panels; k++)
                    MC_ProjFx.Panel(Vector3.Lerp(from, to, (float)k / panels)
                                    + Vector3.up * 0.2f, 0.9f, 1.35f,
                                    life + k * 0.02f).transform.rotation =
                        Quaternion.LookRotation(dir);
            }

            // short hops at 24 FPS, hits optionally trapped as a frame
            internal static IEnumerator FpsDash(MC_AbilityCtx c)
            {
                var col = NaoyaCol(c);
                // The hop count comes from option o1, rounded and clamped to 3..48. Options t1, t2
                // and t3 are read here and below: trapping hit foes, real per-hop teleports, and a
                // film strip at the end.
                int frames = Mathf.Clamp(Mathf.RoundToInt(
                    MC_AbilityOptions.F(c, "24 FPS Dash", "o1")), 3, 48);
                bool frameThem = MC_AbilityOptions.B(c, "24 FPS Dash", "t1");
                bool stopMotion = MC_AbilityOptions.B(c, "24 FPS Dash", "t2");

                // Reach is at least 2. The target search looks 5 units further than that.
                float max = Mathf.Max(2f, c.radius);
                var locked = MC_AnimeKit.Target(c, max + 5f);
                var dir = MC_AnimeKit.AimDir(c, locked);

                // a possessed unit dashes where the camera looks; otherwise
                // the run reaches a little past a locked target
                if (MC_PossessKeys.IsPossessed(c.unit))
                {
                    // When possessed, the dash follows the camera's flattened forward, unless the
                    // camera points almost straight up or down (squared length 0.01 or less). In
                    // that case the aim direction is kept.
                    var cam = MC_CombatHud.Cam();
                    if (cam != null && MC_Redo.Flat(cam.transform.forward)
                            .sqrMagnitude > 0.01f)
                        dir = MC_Redo.Flat(cam.transform.forward);
                }
                else if (locked != null)
                {
                    // Reach becomes the target distance plus 2, clamped between max and max + 5.
                    // With max 6, a target 8 away gives 10. A target 2 away gives 4, which is
                    // raised to 6.
                    max = Mathf.Clamp((locked.mainRig.position - c.Pos).magnitude
                                      + 2f, max, max + 5f);
                }

                var start = c.Pos;
                // The start height above ground, clamped to 0.3..2.5, is reapplied at every hop,
                // so the dash follows the terrain at a steady height.
                float height = Mathf.Clamp(start.y - MC_PFx.Ground(start).y,
                                           0.3f, 2.5f);
                // Casts from 0.6 above the start so low bumps do not block the step.
                float dist = Room(start + Vector3.up * 0.6f, dir, max);
                var end = MC_PFx.Ground(start + dir * dist) + Vector3.up * height;

                MC_ProjFx.Click(start);
                MC_CombatHud.Flash(Color.white, 0.2f, 0.05f);

                // every frame it will be, up front
                Plan(start, end, dir, frames, frames * Frame + 0.25f);

                // Adds one Naoya stack and keeps the unit upright for the full hop time plus 0.4
                // seconds.
                MC_NaoyaState.For(c.data, col).Add(1);
                MC_StayUpright.For(c.data, frames * Frame + 0.4f);
                MC_FxRework.Ring(start, dir, Color.white, 0.4f, 1.8f, 0.25f);

                // Each foe is damaged at most once per dash. The set remembers who was already
                // struck.
                var hit = new HashSet<DataHandler>();
                float trap = Mathf.Max(0.2f, c.duration);
                var prev = start;

                // Hop i lands at i / frames along the line and is snapped back to ground plus
                // height.
                for (int i = 1; i <= frames; i++)
                {
                    if (!Ok(c))
                        yield break;
                    var at = MC_PFx.Ground(Vector3.Lerp(start, end,
                                           (float)i / frames)) + Vector3.up * height;

                    // Stop-motion moves the unit at every hop. Otherwise only a ghost is drawn at
                    // each hop, and the unit is moved once after the loop. Ghost life grows by
                    // 0.015 per hop, so later images linger longer.
                    if (stopMotion)
                        Step(c, at, col, 0.35f + i * 0.015f);
                    else
                        MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity,
                                        at - c.Pos, col, 0.35f + i * 0.015f,
                                        0.12f, true, 30);

                    // hit anyone along the hop
                    foreach (var e in MC_AnimeKit.Foes(c, (prev + at) * 0.5f,
                                         (at - prev).magnitude * 0.5f + 1.6f))
                    {
                        // The sphere query is centred mid-hop with radius half the hop plus 1.6,
                        // so it covers everything within 1.6 of the segment. SegDist then keeps
                        // only foes truly within 1.6 of the hop line.
                        if (hit.Contains(e)
                            || MC_AnimeKit.SegDist(e.mainRig.position, prev, at)
                               > 1.6f)
                            continue;
                        hit.Add(e);
                        // Damage is amount, with knockback along the dash direction times 3.
                        MC_AnimeKit.Hurt(c, e, c.amount, dir * 3f, 1f);
                        MC_FxPlus.Glow(e.mainRig.position, Color.white,
                                       1.6f, 0.15f, true);
                        MC_ProjFx.Glass(e.mainRig.position);
                        if (frameThem)
                            MC_ProjFrame.Make(c.data, e, trap, true, 1f, col);
                    }
                    // The next hop's segment starts where this one ended.
                    prev = at;
                    yield return new WaitForSeconds(Frame);
                }
                // A cast that ended on the last hop skips the landing effects and the final
                // teleport.
                if (!Ok(c))
                    yield break;

                // In stop-motion mode the last Step has already put the unit at the final hop, so
                // the single teleport is only needed in ghost mode.
                if (!stopMotion)
                    MC_UnitOps.Teleport(c.data, end - c.Pos);

                // Option t3 lays a film strip on the ground from start to end.
                if (MC_AbilityOptions.B(c, "24 FPS Dash", "t3"))
                    MC_ProjFx.FilmStrip(MC_PFx.Ground(start),
                                        MC_PFx.Ground(end), col, 0.9f);

                MC_FxRework.Ring(end, dir, col, 0.3f, 2.2f, 0.3f);
                MC_Waves.Ring(end, 2.5f, 0.3f, 0.06f);
            }

            // blink between a ring of afterimages at a 24 FPS beat,
            // then land one heavy finishing blow
            internal static IEnumerator AfterimageBarrage(MC_AbilityCtx c)
            {
                var col = NaoyaCol(c);
                // A target within radius (at least 2) is required. Without one, nothing happens
                // and no stack is added.
                var t = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius));
                if (t == null)
                    yield break;

                MC_NaoyaState.For(c.data, col).Add(1);

                // Exact mode (option t2) always lands 24 hits and spreads the same total over
                // them. With count 6 and amount 20, normal mode is 6 × 20 = 120 and exact mode is
                // 24 × 5 = 120.
                bool exact = MC_AbilityOptions.B(c, "Afterimage Barrage", "t2");
                int req = Mathf.Clamp(c.count, 2, 16);
                int n = exact ? 24 : req;
                float perHit = exact ? c.amount * req / 24f
                                     : c.amount;
                // At most 12 afterimage spots. Later hits reuse them through i % spots.
                int spots = Mathf.Min(n, 12);
                // A random start angle turns the whole ring.
                float ring = Random.value * 360f;

                MC_ProjFx.Click(t.mainRig.position);
                // Holds the target for the whole barrage plus 0.15 seconds. The time is stretched
                // by 1.5 outside exact mode, where each beat is slower.
                MC_Freeze.HoldUnit(t, c, Time.time + n * Frame
                                   * (exact ? 1f : 1.5f) + 0.15f);

                // lay the whole ring out first and keep it for the whole
                // burst
                var centre = t.mainRig.position;
                // Spots sit 1.5 units around the target's starting position. Each ghost is turned
                // to face inward (-v) and lives past the end of the barrage.
                var at = new Vector3[spots];
                for (int i = 0; i < spots; i++)
                {
                    var v = Quaternion.AngleAxis(ring + i * 360f / spots,
                                                 Vector3.up) * Vector3.forward;
                    at[i] = centre + v * 1.5f;
                    MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.FromToRotation(
                                        MC_Redo.Flat(c.data.mainRig.transform.forward), -v),
                                    at[i] - c.Pos, col,
                                    n * Frame * 1.5f + 0.3f, 0.15f, true, 20);
                }

                for (int i = 0; i < n; i++)
                {
                    // Stops as soon as the target dies or the cast ends, so later hits and the
                    // finisher are skipped.
                    if (!MC_PFx.Alive(t) || !Ok(c))
                        yield break;
                    // The centre is refreshed every hit so beams and punches follow a moving
                    // target. The ring spots stay where they were first placed.
                    centre = t.mainRig.position;
                    var fa = at[i % spots];
                    // face the unit from this afterimage
                    var face = MC_Redo.Flat(centre - fa);

                    MC_FxPlus.Beam(new[] { fa + Vector3.up * 0.3f, centre },
                                   Color.white, 0.07f, 0.12f, 0.7f);
                    // and a strike at the unit every time, or the barrage is a
                    // shoot into empty ground
                    MC_Fx3.Punch(centre, face, col, 1.1f);
                    // afterimage beat: a ring at the unit
                    MC_FxRework.Ring(centre, face, new Color(1f, 1f, 1f, 0.6f),
                                     0.2f, 1.1f, 0.15f);
                    // Barrage hits do damage with no knockback.
                    MC_AnimeKit.Hurt(c, t, perHit, Vector3.zero);
                    // A brief hit stop on hits 0, 6, 12 and 18.
                    if (i % 6 == 0)
                        MC_Vfx.HitStop(0.03f);

                    // one hit each 24 FPS frame, or at 16 FPS when not exact
                    yield return new WaitForSeconds(exact ? Frame : 1f / 16f);
                }
                if (!MC_PFx.Alive(t) || !Ok(c))
                    yield break;

                // step back out from the unit, then the finishing blow
                var from = MC_Redo.Flat(t.mainRig.position - c.Pos);
                // Steps back to a point on the caster's side of the target, 1.1 times the
                // flattened offset away from it.
                var fallback = t.mainRig.position - from * 1.1f;
                Step(c, fallback, col, 0.5f);
                // The push direction is taken again after the step, because the caster has moved.
                // The finisher does double damage with knockback of that direction times 12.
                var home = MC_Redo.Flat(t.mainRig.position - c.Pos);
                MC_Redo.Impact(t.mainRig.position, Color.white, 1.6f,
                               MC_Redo.ImpactStyle.Blunt);
                MC_Fx3.Punch(t.mainRig.position, home, Color.white, 2.2f);
                MC_AnimeKit.Hurt(c, t, c.amount * 2f, home * 12f, 3f);
                MC_HeroFx.ImpactFrame(t.mainRig.position, col, 0.8f);
                // Option t1 also traps the target. The trap time comes from o1, at least 0.2
                // seconds.
                if (MC_AbilityOptions.B(c, "Afterimage Barrage", "t1"))
                    MC_ProjFrame.Make(c.data, t, Mathf.Max(0.2f,
                        MC_AbilityOptions.F(c, "Afterimage Barrage", "o1")),
                        true, 1f, col);
            }

            // gather shadow, then take the cursed form for the span;
            // options fill the Naoya stacks and trail afterimages
            internal static IEnumerator CursedSpirit(MC_AbilityCtx c)
            {
                var col = NaoyaCol(c);
                var pale = new Color(0.85f, 0.84f, 0.9f);
                // The form lasts at least 0.5 seconds.
                float span = Mathf.Max(0.5f, c.duration);

                // The unit is rooted while charging. Without a charge, the loop below is skipped.
                float wait = MC_AnimeKit.Charge(c, 0.45f);
                if (wait > 0f)
                {
                    MC_AnimeKit.Root(c, wait);
                    float end = Time.time + wait;
                    // Every two Frames, draws a short dark streak near the unit and one panel. The
                    // panel is set 1.3 units out in a flat random direction.
                    while (Time.time < end && Ok(c))
                    {
                        // the pull toward the transformation: shadow eats in
                        var p = c.Pos + Random.insideUnitSphere * 0.5f;
                        var away = Random.onUnitSphere * 0.3f;
                        // Streaks live wait + 0.3 seconds, so early ones are still there when the
                        // charge ends.
                        MC_FxPlus.Beam(new[] { p - away,
                                               p + Random.insideUnitSphere * 0.1f,
                                               p + away },
                                       new Color(0.08f, 0.06f, 0.1f, 0.9f),
                                       0.04f, wait + 0.3f, 0.7f);
                        var pn = MC_ProjFx.Panel(c.Pos + MC_Redo.Flat(
                                        Random.onUnitSphere) * 1.3f +
                                    Vector3.up * Random.Range(0f, 1f),
                                    0.8f, 1.2f, 0.125f);
                        // Each panel is turned to face away from the unit's centre.
                        pn.transform.rotation = Quaternion.LookRotation(
                            MC_Redo.Flat(pn.transform.position - c.Pos));
                        yield return new WaitForSeconds(Frame * 2f);
                    }
                }
                if (!Ok(c))
                    yield break;

                // Sets the host's form end time to span seconds from now.
                c.host.formUntil = Time.time + span;
                // Aura strength is amount / 100.
                MC_AnimeKit.Aura(c, span, col, 1.3f, c.amount / 100f, 0.25f,
                                 0f, 0f, null);
                // Grows the unit only with a positive radius and when it is not already giant. The
                // scale is 1 + radius / 100, so radius 50 gives 1.5.
                if (c.radius > 0f && !c.host.giant)
                    c.host.StartCoroutine(c.host.Giant(1f + c.radius / 100f, span));
                MC_FormLook.Begin(c.data, c.bp,
                                   MC_FormLook.Simple(pale, false, 0.8f), span);
                MC_Vfx.GlowEyes(c.unit, new Color(0.8f, 0.9f, 1f), span);
                MC_FxPlus.Puffs(c.data.mainRig.transform,
                                new Color(0.15f, 0.15f, 0.2f, 0.6f),
                                span, 15f, 0.8f, 1.5f);
                MC_ProjFx.Shards(c.Pos + Vector3.up * 0.6f,
                                 new Vector3(2f, 2f, 2f), col, 24, 7f);
                MC_ProjFx.Glass(c.Pos);
                MC_FxPlus.Pillar(c.Feet, pale, 1.3f, 10f, 0.9f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 5f, col, 0.6f);
                MC_HeroFx.ImpactFrame(c.Pos, pale, 1f);
                MC_Banner.Show("CURSED SPIRIT", pale);

                // Option t2 fills the stacks to their maximum and holds them for the span.
                var ns = MC_NaoyaState.For(c.data, col);
                if (MC_AbilityOptions.B(c, "Cursed Spirit Naoya", "t2"))
                {
                    ns.holdUntil = Time.time + span;
                    ns.Add(ns.max);
                }
                // trail afterimages for the whole span
                if (MC_AbilityOptions.B(c, "Cursed Spirit Naoya", "t1"))
                {
                    // With option t1 the coroutine runs for the span, leaving a faint ghost on
                    // about half the ticks. Without it the ability ends here, right after the form
                    // begins.
                    float end = Time.time + span;
                    while (Time.time < end && Ok(c))
                    {
                        // a burst of images left in its wake all through the run
                        if (Random.value < 0.5f)
                            MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity,
                                            Random.insideUnitSphere * 0.12f,
                                            new Color(col.r, col.g, col.b, 0.45f),
                                            Frame * 3f, 0f, false, 14);
                        yield return new WaitForSeconds(Frame * 2f);
                    }
                }
            }

            // panels circle the user and trap every foe inside the ring
            internal static IEnumerator FrameField(MC_AbilityCtx c)
            {
                var col = NaoyaCol(c);
                // Panel count is 3..16, ring radius at least 1.5, field time at least 0.5 seconds,
                // and trap time from o1, at least 0.2 seconds.
                int n = Mathf.Clamp(c.count, 3, 16);
                float r = Mathf.Max(1.5f, c.radius);
                float dur = Mathf.Max(0.5f, c.duration);
                float trap = Mathf.Max(0.2f,
                    MC_AbilityOptions.F(c, "Frame Field", "o1"));

                MC_NaoyaState.For(c.data, col).Add(1);

                var panels = new List<GameObject>();
                // Panels get dur + 1 seconds of life, so they outlast the loop. The cleanup after
                // the loop destroys them explicitly.
                for (int i = 0; i < n; i++)
                    panels.Add(MC_ProjFx.Panel(c.Pos, 1.1f, 1.7f, dur + 1f));

                // one line linking them, redrawn with the ring
                var edge = MC_FxPlus.MakeLoop("MC_FrameFieldEdge",
                                              new Color(col.r, col.g, col.b, 0.6f),
                                              0.08f, 48);

                // Stores when each foe was last trapped. A foe can be caught again only after trap
                // + 1 seconds. With trap 2, a foe caught at second 1 is safe until second 4.
                var last = new Dictionary<DataHandler, float>();
                float start = Time.time, end = start + dur;

                MC_ProjFx.Click(c.Pos);
                MC_FxRework.Ring(c.Pos, Vector3.up, Color.white,
                                 0.4f, r, 0.35f);

                // Runs every frame. The ring follows the unit because the centre is read again
                // each time.
                while (Time.time < end && Ok(c))
                {
                    float t = Time.time - start;
                    var cen = c.Pos;
                    var ground = MC_PFx.Ground(cen);

                    // redraw the bar under the panels
                    MC_FxPlus.SetLoop(edge, ground + Vector3.up * 0.06f, r,
                                      0f, t * 20f);

                    // alternate panels spin the other way on an inner,
                    // higher ring
                    for (int i = 0; i < n; i++)
                    {
                        // Panels that have already been destroyed are skipped.
                        if (panels[i] == null)
                            continue;
                        // Even panels turn at 35 degrees per second at radius r and height 0.5.
                        // Odd panels turn the other way at 50 degrees per second, at 0.8r and
                        // height 1. Every panel bobs by 0.12, offset by its index.
                        bool far = i % 2 == 1;
                        float ang = (far ? -t * 50f : t * 35f)
                                    + i * 360f / n;
                        var dirn = Quaternion.AngleAxis(ang, Vector3.up)
                                   * Vector3.forward;
                        var rr = far ? r * 0.8f : r;
                        panels[i].transform.position =
                            cen + dirn * rr
                            + Vector3.up * ((far ? 1f : 0.5f)
                                            + Mathf.Sin(Time.time * 2f + i) * 0.12f);
                        panels[i].transform.rotation = Quaternion.LookRotation(dirn);
                        // panels open out one after another
                        float snap = Mathf.Clamp01(t * 6f - i * 0.15f);
                        // Width grows as t * 6 - i * 0.15, clamped to 0..1. Panel 0 is fully open
                        // at about 0.17 seconds, and panel 4 at about 0.27 seconds.
                        panels[i].transform.localScale =
                            new Vector3(1.1f * snap, 1.7f, 1f);
                    }

                    // anyone inside the ring gets trapped as a frame
                    foreach (var foe in MC_AnimeKit.Foes(c, cen, r))
                    {
                        float lt;
                        // A foe still within its re-trap delay is skipped before it is hit.
                        if (last.TryGetValue(foe, out lt)
                            && Time.time - lt < trap + 1f)
                            continue;
                        last[foe] = Time.time;

                        // The beam starts at a random panel, or at the centre if that panel is
                        // gone.
                        int near = Random.Range(0, n);
                        var panel = panels[near] != null
                            ? panels[near].transform.position : cen;
                        MC_FxPlus.Beam(new[] { panel,
                                               foe.mainRig.position },
                                       Color.white, 0.06f, 0.15f, 0.7f);
                        MC_ProjFx.Click(foe.mainRig.position);
                        MC_AnimeKit.Hurt(c, foe, c.amount, Vector3.zero);
                        MC_ProjFrame.Make(c.data, foe, trap, true, 1f, col);
                    }
                    yield return null;
                }

                // The shared loop line is removed once the field ends, whether by time or by Ok(c)
                // failing.
                if (edge != null)
                    Object.Destroy(edge.gameObject);
                // panels shatter outward as the field drops
                foreach (var p in panels)
                    if (p != null)
                    {
                        MC_ProjFx.Shards(p.transform.position,
                                         new Vector3(1.1f, 1.7f, 0.1f),
                                         col, 8, 4f);
                        Object.Destroy(p);
                    }
            }

            // skip frames for a while, then send the collected panes
            // at nearby foes
            internal static IEnumerator FrameSkip(MC_AbilityCtx c)
            {
                var col = NaoyaCol(c);
                var d = c.data;
                float life = Mathf.Max(0.5f, c.duration);

                // Opens the guard's skip window, with chance amount / 100 clamped to 0..1 and
                // count 1..24. The pane list is emptied here, and whatever is in it when the
                // window closes is read back below.
                var g = MC_NaoyaGuard.For(d);
                g.skipUntil = Time.time + life;
                g.skipChance = Mathf.Clamp01(c.amount / 100f);
                g.skipMax = Mathf.Clamp(c.count, 1, 24);
                g.colour = col;
                g.panes.Clear();

                MC_NaoyaState.For(d, col).Add(1);
                MC_ProjFx.Click(c.Pos);
                MC_CombatHud.Flash(Color.white, 0.15f, 0.05f);
                MC_FxPlus.Glow(c.Pos, col, 3f, 0.2f, true);
                MC_ProjFx.GhostHere(d, Color.white, 0.3f, 0f, false);
                MC_FxRework.Ring(c.Pos, Vector3.up,
                                 new Color(1f, 1f, 1f, 0.7f),
                                 0.3f, 2.5f, 0.3f);

                // frame-skip look on the unit
                if (MC_AbilityOptions.B(c, "Frame Skip", "t1"))
                    MC_FrameSkipLook.For(c.unit, life, col);

                // Waits frame by frame through the window, ending early if the cast stops.
                float end = Time.time + life;
                while (Time.time < end && Ok(c))
                    yield return null;

                // Closes the window, then takes the panes into a local copy and empties the
                // guard's list. From here on this routine alone handles them.
                g.skipUntil = 0f;
                var panes = new List<GameObject>(g.panes);
                g.panes.Clear();
                // If the cast ended, the panes are destroyed rather than launched.
                if (!Ok(c))
                {
                    foreach (var p in panes)
                        if (p != null) Object.Destroy(p);
                    yield break;
                }

                // --- every pane flies at a nearby enemy; a pane with no
                //     enemy left shatters where it is
                float dmg = Mathf.Max(0f,
                    MC_AbilityOptions.F(c, "Frame Skip", "o1"));
                bool frameThem = MC_AbilityOptions.B(c, "Frame Skip", "t2");
                // Asks for as many nearby foes (within 20) as there are panes, but at least one.
                // Panes are shared out round-robin: 5 panes and 2 foes give 0, 1, 0, 1, 0.
                var foes = MC_AnimeKit.NearestFoes(c, Mathf.Max(1, panes.Count),
                                                   20f);
                if (panes.Count > 0)
                    MC_ProjFx.Click(c.Pos);

                for (int i = 0; i < panes.Count; i++)
                {
                    var pane = panes[i];
                    if (pane == null)
                        continue;
                    // With no foes at all, every pane shatters in place.
                    var foe = foes.Count > 0 ? foes[i % foes.Count] : null;
                    if (foe == null)
                    {
                        MC_ProjFx.Shards(pane.transform.position,
                                         new Vector3(0.8f, 1.2f, 0.1f),
                                         col, 8, 3f);
                        Object.Destroy(pane);
                        continue;
                    }
                    // The flight runs on MC_Redo.R, so it continues by itself while this loop
                    // moves on. Launches are two Frames apart.
                    MC_Redo.R.StartCoroutine(FlyPane(c, pane, foe, dmg,
                                                      frameThem, col));
                    // stagger the launches
                    yield return new WaitForSeconds(Frame * 2f);
                }
            }

            // hand Naoya stacks to allies in range
            internal static IEnumerator FrameSync(MC_AbilityCtx c)
            {
                var col = NaoyaCol(c);
                // Hold time is at least 0.5 seconds, radius at least 1, stacks given at least 1,
                // and the stack cap from o1 is 1..20. Option t1 lets the caster sync itself.
                float secs = Mathf.Max(0.5f, c.duration);
                float r = Mathf.Max(1f, c.radius);
                int give = Mathf.Max(1, c.count);
                int most = Mathf.Clamp(
                    Mathf.RoundToInt(MC_AbilityOptions.F(c, "Frame Sync", "o1")),
                    1, 20);
                bool self = MC_AbilityOptions.B(c, "Frame Sync", "t1");

                MC_ProjFx.Click(c.Pos);
                var ground = c.Feet;
                MC_FxPlus.Shockwave(ground, 0.4f, r, col, 0.5f);
                MC_FxRework.Ring(c.Pos, Vector3.up, Color.white,
                                 0.4f, r, 0.4f);
                // film strips around the rim
                for (int i = 0; i < 8; i++)
                {
                    // Eight strips around the rim at 0.95r. Each covers 40 degrees of its
                    // 45-degree step, which leaves small gaps.
                    var rim = ground + Quaternion.AngleAxis(i * 45f, Vector3.up)
                              * Vector3.forward * r * 0.95f;
                    var rim2 = ground + Quaternion.AngleAxis(i * 45f + 40f,
                                   Vector3.up) * Vector3.forward * r * 0.95f;
                    MC_ProjFx.FilmStrip(rim, rim2, col, 0.8f);
                }

                int hit = 0;
                // Counts living units on the caster's team within r (straight-line distance). The
                // caster is included only when t1 is on.
                foreach (var u in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(u) || u.team != c.Team)
                        continue;
                    if (u == c.data && !self)
                        continue;
                    if ((u.mainRig.position - c.Pos).magnitude > r)
                        continue;

                    // The cap is only ever raised and the hold only extended. The per-stack value
                    // is overwritten with amount / 100 each time.
                    var ns = MC_NaoyaState.For(u, col);
                    ns.max = Mathf.Max(ns.max, most);
                    ns.perStack = Mathf.Max(0f, c.amount) / 100f;
                    ns.holdUntil = Mathf.Max(ns.holdUntil, Time.time + secs);
                    ns.Add(give);

                    // a panel on each unit, facing the camera
                    MC_ProjFx.GhostHere(u, Color.white, 0.5f, 0.2f, true);
                    var pane = MC_ProjFx.Panel(u.mainRig.position
                                               + Vector3.up * 0.2f,
                                               1f, 1.6f, 0.25f);
                    // The panel faces along the flattened line from the camera to the unit.
                    var camx = MC_CombatHud.Cam();
                    if (camx != null)
                        pane.transform.rotation = Quaternion.LookRotation(
                            MC_Redo.Flat(u.mainRig.position
                                         - camx.transform.position));
                    if (u != c.data)
                        MC_FxPlus.Beam(new[] { c.Pos, u.mainRig.position },
                                       new Color(col.r, col.g, col.b, 0.7f),
                                       0.05f, 0.4f, 0.7f);
                    MC_FxPlus.Glow(u.mainRig.position, col, 1.4f, 0.2f, true);
                    // Waits one Frame after every fourth unit synced, so a crowd is processed over
                    // several frames.
                    if (++hit % 4 == 0)
                        yield return new WaitForSeconds(Frame);
                }
                // The banner appears only when at least two units were synced.
                if (hit > 1)
                    MC_Banner.Show("FRAME SYNC", col);
            }
        }
    }
}
