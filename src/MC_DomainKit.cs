/*
 * Registers option tables for five named domains and runs an ability action by dispatching on its
 * name. Each routine reads its options through MC_AbilityOptions and captures the cast position
 * once. It then starts MC_AnimeKit.Domain on the shared runner with a callback that receives the
 * list of caught units and applies damage, buffs and effects. The option keys registered in
 * Options must match the keys each routine later reads, and float defaults pair with F reads while
 * bool defaults pair with B reads. Garden and Gamble keep locals captured by the callback, so
 * state such as the next slip time or a won jackpot carries from one tick to the next. Sentencing
 * is itself a coroutine: it starts its domain separately, then runs a timed trial on one target.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Further domains, built only from existing helpers:
    /// MC_Fx3 VFX, MC_SlashVary looks, MC_UnitOps control, MC_TimedBuff states,
    /// MC_Feel sounds. No new subsystem.
    ///
    /// They are visitation domains: arrivals keep being caught.
    /// </summary>
    public static class MC_DomainKit
    {
        /// <summary>
        /// Resolved through MC_AbilityKit.Runner on every access; every coroutine in this class,
        /// including the domains themselves, runs on that runner.
        /// </summary>
        private static MC_KitRunner R => MC_AbilityKit.Runner;
        /// <summary>
        /// Shorthand for one option entry; the tip is left null unless given.
        /// </summary>
        private static MC_AbilityOptions.Opt O(string key, string label, object def, string tip = null)
        { return new MC_AbilityOptions.Opt { Key = key, Label = label, Default = def, Tip = tip }; }

        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            reg["Chimera Shadow Garden"] = new[] {
                O("t1", "Slips through the shadows behind enemies", true),
                O("o1", "Shikigami strike chance %", 25f),
            };
            reg["Idle Death Gamble"] = new[] {
                O("o1", "Jackpot chance per second %", 20f),
                O("o2", "Jackpot lasts after the domain (s)", 6f),
            };
            reg["Deadly Sentencing"] = new[] {
                O("o1", "Death penalty chance %", 25f),
                O("o2", "Confiscation lasts (s)", 10f),
                O("t1", "Can be found not guilty (15%)", true),
            };
            reg["Horizon of the Captivating Skandha"] = new[] {
                O("o1", "Fish per enemy each bite", 3f),
            };
            // The choice stores an index from 0 to 5; Custom adds 1, so index 0 (Slashes) lands in
            // the switch default and index 1 (Freeze) lands in case 2.
            reg["Custom Domain"] = new[] {
                MC_AbilityOptions.Choice("o1", "Effect", 0, new[] { "Slashes", "Freeze", "Burn", "Drain life", "Pull to the centre", "Lightning" }),
                O("o2", "Hits per second", 3f),
                O("o3", "Darkness (0 bright - 1 black)", 0.7f),
                O("t1", "Barrier with walls (off: open)", true),
                O("t2", "Heals allies inside", false),
                O("t3", "Floating shapes in the sky", true),
                O("t4", "Grid on the floor", true),
            };
        }

        /// <summary>
        /// Returns true only for the five names below and false for any other name, so nothing is
        /// started for unknown actions.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            switch (a.Name)
            {
                case "Chimera Shadow Garden": Garden(c, a.Name); return true;
                case "Idle Death Gamble": Gamble(c, a.Name); return true;
                // Sentencing is an iterator, so calling it without StartCoroutine would run none
                // of its body.
                case "Deadly Sentencing": R.StartCoroutine(Sentencing(c, a.Name)); return true;
                case "Horizon of the Captivating Skandha": Skandha(c, a.Name); return true;
                case "Custom Domain": Custom(c, a.Name); return true;
            }
            return false;
        }

        private static Vector3 Flat(Vector3 v) => MC_AnimeKit.Flat(v);

        // shadow garden: no floor of its own - the caught sink, shikigami surface behind them ---
        private static void Garden(MC_AbilityCtx c, string n)
        {
            var col = MC_AnimeKit.Col(c, new Color(0.3f, 0.42f, 0.95f));
            // Read once, so the domain stays where it was cast even if the caster moves.
            var centre = c.Pos;
            bool slip = MC_AbilityOptions.B(c, n, "t1");
            // The percentage option becomes a probability, for example 25 gives 0.25; values over
            // 100 clamp to certainty.
            float wolf = Mathf.Clamp01(MC_AbilityOptions.F(c, n, "o1") / 100f);
            // Captured by the callback, so the first slip comes no sooner than 1.5 s in and each
            // later one at least 2.5 s after the previous.
            float nextSlip = Time.time + 1.5f;
            R.StartCoroutine(MC_AnimeKit.Domain(c, centre, Mathf.Max(3f, c.radius), Mathf.Max(0.5f, c.duration), col, 0.4f, list =>
            {
                foreach (var d in list)
                {
                    // The last argument is the buff length. At 0.6 s, and refreshed every 0.4 s
                    // tick, the buff holds while a unit stays caught and lapses soon after it
                    // leaves.
                    MC_TimedBuff.For(d)?.Set("mc_shadowsink", 0.5f, -0.2f, 0f, 0.6f);
                    var head = MC_PFx.Ground(d.mainRig.position);
                    MC_FxPlus.Beam(new[] { head, head + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.2f, d.mainRig.position },
                        new Color(0.02f, 0.02f, 0.05f, 0.95f), 0.15f, 0.4f, 0.2f);
                    MC_AnimeKit.Hurt(c, d, c.amount, Vector3.down * 2f);
                    if (UnityEngine.Random.value < wolf)
                    {
                        // a blue wolf beside them strikes from outside
                        var from = d.mainRig.position + Flat(UnityEngine.Random.onUnitSphere) * 1.2f;
                        MC_FxPlus.Glow(from, new Color(0.45f, 0.6f, 1f), 1f, 0.2f, true);
                        MC_Fx3.Punch(d.mainRig.position, Flat(d.mainRig.position - from), new Color(0.25f, 0.3f, 0.6f), 1.4f);
                        // The wolf strike is a second hit at twice the amount, on top of the base
                        // hit above.
                        MC_AnimeKit.Hurt(c, d, c.amount * 2f, Flat(d.mainRig.position - from) * 6f, 2f);
                    }
                }
                // the user steps out of the shadow behind a caught enemy
                if (slip && list.Count > 0 && Time.time >= nextSlip && MC_PFx.Alive(c.data))
                {
                    nextSlip = Time.time + 2.5f;
                    var d = list[UnityEngine.Random.Range(0, list.Count)];
                    // A point 1.4 units opposite the enemy's flattened facing.
                    var behind = d.mainRig.position + Flat(d.mainRig.transform.forward) * -1.4f;
                    MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.02f, 0.02f, 0.05f, 0.8f), 0.4f, 30f, 0.8f, 0.4f);
                    // Teleport is given the offset from c.Pos rather than the absolute point.
                    MC_UnitOps.Teleport(c.data, behind - c.Pos);
                    MC_FxRework.Ring(MC_PFx.Ground(behind) + Vector3.up * 0.07f, Vector3.up, col, 0.2f, 1.6f, 0.4f);
                }
            }));
        }

        // jackpot: a visible roll; a won one gives regeneration for the domain and a little after ---
        private static void Gamble(MC_AbilityCtx c, string n)
        {
            var col = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.2f));
            float chance = Mathf.Clamp01(MC_AbilityOptions.F(c, n, "o1") / 100f);
            float after = Mathf.Max(0f, MC_AbilityOptions.F(c, n, "o2"));
            float secs = Mathf.Max(0.5f, c.duration);
            // Latches after the first win, so at most one jackpot can happen per domain and
            // rolling stops after it.
            bool won = false;
            var centre = c.Pos;
            // With a 0.5 s tick, a roll happens on the first tick at or after each full second.
            float nextRoll = Time.time + 1f;
            R.StartCoroutine(MC_AnimeKit.Domain(c, centre, Mathf.Max(3f, c.radius), secs, col, 0.5f, list =>
            {
                foreach (var d in list) MC_AnimeKit.Hurt(c, d, c.amount);
                // Damage has already been dealt above, so caught enemies keep taking hits even
                // after a win or between rolls.
                if (won || Time.time < nextRoll || !MC_PFx.Alive(c.data)) return;
                nextRoll = Time.time + 1f;
                var at = c.data.mainRig.position + Vector3.up * 2.2f;
                var reel = new[] { "1", "3", "4", "6", "7", "8" };
                if (UnityEngine.Random.value < chance)
                {
                    won = true;
                    MC_WorldText.Show(at, "7  7  7", col, 1.4f, 2f, true);
                    MC_Banner.Show("JACKPOT!!", col);
                    MC_PFx.Heal(c.data, c.data.maxHealth);
                    // The regeneration covers the domain plus the extra time, for example 10 s + 6
                    // s = 16 s.
                    float rest = secs + after;
                    MC_TimedBuff.For(c.data)?.Set("mc_jackpot", 1.3f, 0.3f, 0.6f, rest);
                    MC_FxPlus.Pillar(c.Feet, col, 1.5f, 14f, 1f);
                    MC_FxPlus.Shockwave(c.Feet, 0.4f, 6f, col, 0.6f);
                    MC_FxPlus.Flames(c.data.mainRig.transform, new Color(0.5f, 1f, 0.6f), rest, 50f, 2f, 0.45f, 0.45f);
                    MC_Feel.PlayBass(c.Pos);
                    // Starts a separate coroutine, so the regeneration outlives the domain
                    // callback.
                    R.StartCoroutine(Regenerate(c.data, rest));
                }
                else
                {
                    // a miss reads as three reels in a pattern, not one number
                    var r1 = reel[UnityEngine.Random.Range(0, reel.Length)];
                    // r2 copies r1 40% of the time, and otherwise matches it by chance with
                    // probability 1/6, so RIICHI shows on 0.4 + 0.6 × 1/6 = 50% of misses.
                    var r2 = UnityEngine.Random.value < 0.4f ? r1 : reel[UnityEngine.Random.Range(0, reel.Length)];
                    var r3 = reel[UnityEngine.Random.Range(0, reel.Length)];
                    MC_WorldText.Show(at, r1 + "  " + r2 + "  " + r3 + (r1 == r2 ? "   RIICHI!" : ""),
                        new Color(1f, 1f, 1f, 0.9f), 0.8f, 0.9f, false);
                }
            }));
        }

        private static IEnumerator Regenerate(DataHandler d, float seconds)
        {
            float end = Time.time + seconds;
            // Ends early if the unit dies. Each 0.25 s step heals 4% of max health, about 16% per
            // second.
            while (Time.time < end && MC_PFx.Alive(d))
            {
                MC_PFx.Heal(d, d.maxHealth * 0.04f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        // sentencing: a trial targeted at one enemy, then a visibly uneven result ---
        private static IEnumerator Sentencing(MC_AbilityCtx c, string n)
        {
            var gold = MC_AnimeKit.Col(c, new Color(0.95f, 0.8f, 0.4f));
            float r = Mathf.Max(3f, c.radius);
            // At least 2.5 s, matching the 0.6 s + 1.9 s the trial waits before its verdict.
            float hold = Mathf.Max(2.5f, c.duration);
            var centre = c.Pos;
            R.StartCoroutine(MC_AnimeKit.Domain(c, centre, r, hold, gold, 1f, list =>
            {
                foreach (var d in list) MC_AnimeKit.Hurt(c, d, c.amount * 0.3f);
            }));
            yield return new WaitForSeconds(0.6f);
            var target = MC_AnimeKit.Target(c, r);
            // Only the trial stops here; the domain was started separately and runs out its time.
            if (target == null || !MC_PFx.Alive(c.data)) yield break;
            MC_FloatText.Show(target.mainRig.transform, "ON TRIAL", gold);
            MC_FxPlus.Beam(new[] { target.mainRig.position + Vector3.up * 3f, target.mainRig.position },
                new Color(1f, 0.9f, 0.5f, 0.7f), 0.5f, 2f, 0.3f);
            // Lasts 2 s, just covering the 1.9 s wait before the verdict.
            MC_TimedBuff.For(target)?.Set("mc_trial", 0.2f, -0.5f, 0f, 2f);
            yield return new WaitForSeconds(1.9f);
            // Both the target and the caster are checked again, because either may have died
            // during the trial.
            if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data)) yield break;
            MC_Feel.PlayWords("gavel", new[] { "gavel", "knock", "wood" }, target.mainRig.position, 1f, 0.9f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(target.mainRig.position), 0.3f, 3f, gold, 0.4f);
            // This roll decides only "not guilty"; the death penalty uses a fresh roll below.
            float verdict = UnityEngine.Random.value;
            // not guilty does nothing - but the gavel and the trial still play
            if (MC_AbilityOptions.B(c, n, "t1") && verdict < 0.15f)
            {
                MC_Banner.Show("NOT GUILTY", Color.white);
                yield break;
            }
            // Rolled only when not acquitted. With the 15% acquittal on and 25% here, outcomes are
            // 15% not guilty, 0.85 × 0.25 = 21.25% death and 63.75% confiscation.
            float death = Mathf.Clamp01(MC_AbilityOptions.F(c, n, "o1") / 100f);
            if (UnityEngine.Random.value < death)
            {
                MC_Banner.Show("DEATH PENALTY", new Color(1f, 0.3f, 0.3f));
                var at = target.mainRig.position;
                var sky = at + Vector3.up * 6f;
                MC_FxPlus.Beam(new[] { sky, at }, Color.white, 0.5f, 0.3f, 0.7f);
                MC_FxPlus.Beam(new[] { sky, at }, gold, 1.4f, 0.4f, 0.7f);
                // When the caster is within 0.1 units horizontally of the target, the flattened
                // offset is too short to normalise, so the arc falls back to Vector3.forward.
                MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, c.data, at + Vector3.up * 0.5f, Vector3.down,
                    Flat(c.Pos - at).sqrMagnitude > 0.01f ? Flat(c.Pos - at).normalized : Vector3.forward,
                    2.5f, 160f, Color.white, 0.4f, 0.6f);
                MC_FxPlus.Glow(at, Color.white, 6f, 0.3f, true);
                MC_CamShake.Shake(0.4f, 0.4f);
                MC_Vfx.HitStop(0.12f);
                // Eight times the base amount, the largest single hit in this class.
                MC_AnimeKit.Hurt(c, target, c.amount * 8f, Vector3.down * 6f);
            }
            else
            {
                // At least 1 s.
                float seconds = Mathf.Max(1f, MC_AbilityOptions.F(c, n, "o2"));
                MC_Banner.Show("GUILTY - CONFISCATION", gold);
                // sealed: no skills for a while, shown with a gold glow
                var silenced = target.unit.GetComponent<MC_Silenced>() ?? target.unit.gameObject.AddComponent<MC_Silenced>();
                // The end time is overwritten, not extended, so a later verdict replaces an
                // earlier one's length.
                silenced.until = Time.time + seconds;
                MC_TimedBuff.For(target)?.Set("mc_confiscated", 0.9f, -0.5f, 0f, seconds);
                MC_FloatText.Show(target.mainRig.transform, "CONFISCATED", gold);
                MC_FxPlus.Glow(target.mainRig.position, gold, 2.5f, 0.4f, true);
            }
        }

        // skandha: a domain of fish swimming in at each caught enemy ---
        private static void Skandha(MC_AbilityCtx c, string n)
        {
            var col = MC_AnimeKit.Col(c, new Color(0.25f, 0.55f, 0.95f));
            // Clamped to 1 through 8 fish; the default of 3 draws three beams per enemy on each
            // bite.
            int fish = Mathf.Clamp(Mathf.RoundToInt(MC_AbilityOptions.F(c, n, "o1")), 1, 8);
            // a few different fish swim per enemy every bite
            var fishColours = new[] { new Color(1f, 0.55f, 0.2f), new Color(0.3f, 0.7f, 1f), new Color(1f, 0.9f, 0.4f) };
            var centre = c.Pos;
            R.StartCoroutine(MC_AnimeKit.Domain(c, centre, Mathf.Max(3f, c.radius), Mathf.Max(0.5f, c.duration), col, 0.3f, list =>
            {
                foreach (var d in list)
                {
                    for (int i = 0; i < fish; i++)
                    {
                        var from = d.mainRig.position + UnityEngine.Random.onUnitSphere * 2.5f;
                        // Keeps each fish's starting point at least 0.5 above the ground under it,
                        // so no beam starts below the floor.
                        from.y = Mathf.Max(from.y, MC_PFx.Ground(from).y + 0.5f);
                        var to = d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.3f;
                        var fc = fishColours[UnityEngine.Random.Range(0, fishColours.Length)];
                        MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, to, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.4f, to },
                            fc, 0.12f, 0.2f, 0.4f);
                        MC_FxPlus.Glow(to, fc, 0.5f, 0.12f, false);
                    }
                    // Damage scales with the fish count, for example 3 fish deal three times the
                    // amount per bite.
                    MC_AnimeKit.Hurt(c, d, c.amount * fish, UnityEngine.Random.onUnitSphere * 1.5f, 0.3f);
                }
            }));
        }

        // custom: authors pick the effect and tune it, with guardrails ---
        private static void Custom(MC_AbilityCtx c, string n)
        {
            var col = c.colour;
            // Rounded and clamped to 0 through 5, then shifted by 1, so for example Burn, index 2,
            // becomes case 3.
            int effect = Mathf.Clamp(Mathf.RoundToInt(MC_AbilityOptions.F(c, n, "o1")), 0, 5) + 1;
            // Hits per second are clamped to 0.2 through 10, giving 0.1 to 5 s between ticks; the
            // default 3 gives about 0.33 s. The result is passed where the other domains pass a
            // fixed tick.
            float every = 1f / Mathf.Clamp(MC_AbilityOptions.F(c, n, "o2"), 0.2f, 10f);
            bool healAllies = MC_AbilityOptions.B(c, n, "t2");
            float r = Mathf.Max(3f, c.radius);
            var centre = c.Pos;
            R.StartCoroutine(MC_AnimeKit.Domain(c, centre, r, Mathf.Max(0.5f, c.duration), col, every, list =>
            {
                foreach (var d in list)
                {
                    var at = d.mainRig.position;
                    switch (effect)
                    {
                        case 2: // freeze (the MC_Freeze hold)
                            // The hold ends 0.1 s after the next tick is due, so each tick renews
                            // it and the freeze stays continuous while a unit is caught.
                            MC_Freeze.HoldUnit(d, c, Time.time + every + 0.1f, false, 1f);
                            MC_FxPlus.Glow(at, new Color(0.75f, 0.95f, 1f), 1.4f, 0.25f, false);
                            MC_AnimeKit.Hurt(c, d, c.amount * 0.4f);
                            break;
                        case 3: // burn
                            MC_Feel.Embers(MC_PFx.Ground(at), 0.6f, 0.5f);
                            MC_FxPlus.Glow(at, new Color(1f, 0.45f, 0.1f), 1.3f, 0.25f, false);
                            MC_AnimeKit.Hurt(c, d, c.amount);
                            break;
                        case 4: // drain: a red tether so the pull is visible, heal the user
                            MC_FxPlus.Beam(new[] { at, c.Pos }, new Color(0.8f, 0.1f, 0.2f, 0.7f), 0.06f, 0.25f, 0.7f);
                            MC_AnimeKit.Hurt(c, d, c.amount);
                            // The heal runs once per caught enemy, so draining three enemies heals
                            // the caster 1.5 times the amount each tick.
                            MC_PFx.Heal(c.data, c.amount * 0.5f);
                            break;
                        case 5: // pull to the centre
                            // An enemy exactly at the centre gives a zero flattened offset, which
                            // normalises to zero in Unity, so it gets only the upward push.
                            MC_UnitOps.Impulse(d, Flat(centre - at).normalized * 6f + Vector3.up);
                            MC_AnimeKit.Hurt(c, d, c.amount * 0.5f);
                            break;
                        case 6: // lightning: a bright arc straight down, a small stun
                            // The bolt starts 12 units above the unit and ends at it.
                            MC_Vfx.Lightning(at + Vector3.up * 12f, at,
                                Color.Lerp(col, Color.white, 0.4f), 0.15f, 0.25f, 10, 0.8f);
                            MC_AnimeKit.Hurt(c, d, c.amount * 1.3f, Vector3.up * 2f, 1f);
                            break;
                        default: // slashes, the domain default
                            {
                                // A random direction per hit; the slash plane is set across it and
                                // the arc sweeps along it.
                                var dir = UnityEngine.Random.onUnitSphere;
                                MC_SlashVary.Arc(MC_SlashVary.Look.Generic, c.data, at - dir * 0.6f,
                                    Vector3.Cross(dir, Vector3.up).normalized, dir, 1.1f, 120f, col, 0.3f, 0.25f);
                                MC_AnimeKit.Hurt(c, d, c.amount);
                            }
                            break;
                    }
                }
                // Ally healing runs after the enemy loop on each tick, and only when its toggle is
                // on.
                if (!healAllies) return;
                foreach (var d in MC_PFx.Units())
                {
                    // Matches by team only, so the caster is healed too when it stands inside the
                    // radius.
                    if (!MC_PFx.Alive(d) || d.team != c.Team) continue;
                    var off = Flat(d.mainRig.position - centre);
                    // Uses horizontal distance from the cast centre against the same radius given
                    // to the domain.
                    if (off.magnitude <= r) MC_PFx.Heal(d, c.amount * 0.5f);
                }
            }));
        }
    }
}
