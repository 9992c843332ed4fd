/*
 * Runs the domain-expansion mechanic: timed per-unit states, per-cast settings, a live barrier and
 * its on-screen banner. MC_DomainRules keeps short-lived per-unit states (sure-hit stamps,
 * burnout, guards, notice throttles, counter windows) in static dictionaries keyed by DataHandler
 * and passed through MC_BattleReset.Track. Per-cast settings are read from MC_UnitPowerStore under
 * the context's slot prefix. A barrier is made with Run.Start, ticked with Step until it returns
 * false, then closed with End. MC_DomainHud is created on first use by Title or Wake, then draws
 * the expansion title and the clash bar from static state in OnGUI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // The rules of domain expansion: a sure hit reaches units inside an open barrier,
    // while a closed expansion or a protection stops it.
    public static class MC_DomainRules
    {
        public static bool SureHit;

        // Stamping a domain this same moment guarantees the struck unit is swept into it.
        public static void MarkSureHit(DataHandler d)
        {
            // Stores the current time for the unit; RecentSureHit reads this stamp.
            if (d != null)
            {
                // When the map passes 400 entries it is emptied whole rather than pruned, so every
                // older stamp is lost at once; this only bounds its size.
                if (sureHitAt.Count > 400) sureHitAt.Clear();
                sureHitAt[d] = Time.time;
            }
        }

        public static bool RecentSureHit(DataHandler d)
        {
            // Example: stamped at 10.0, a query at 10.3 is true and one at 10.35 is false, because
            // the comparison is strict.
            return d != null && sureHitAt.TryGetValue(d, out float t) && Time.time - t < 0.35f;
        }

        // Our named domain-class abilities. Domain Shatter is deliberately NOT one of them -
        // it is an ANTI-domain ability and must never BE amplification.
        public static readonly string[] DomainNames = new string[]
        {
            "Infinite Void", "Malevolent Shrine", "Coffin of the Iron Mountain",
            "Self-Embodiment of Perfection", "Time Cell Moon Palace", "Chimera Shadow Garden",
            "Idle Death Gamble", "Deadly Sentencing", "Horizon of the Captivating Skandha",
            "Custom Domain",
        };

        public static bool IsDomainName(string name)
        {
            // A name counts when it is in the fixed list or when MC_AnimeKit classes its wind as
            // Domain, so names outside the list can still qualify.
            return !string.IsNullOrEmpty(name) &&
                   (Array.IndexOf(DomainNames, name) >= 0 || MC_AnimeKit.WindOf(name) == MC_AnimeKit.Wind.Domain);
        }

        /// <summary>
        /// Applies the same two tests to the action's Name; a null action is never a domain.
        /// </summary>
        public static bool IsDomainAbility(AbAction a)
        {
            if (a == null) return false;
            return Array.IndexOf(DomainNames, a.Name) >= 0 ||
                   MC_AnimeKit.WindOf(a.Name) == MC_AnimeKit.Wind.Domain;
        }

        // BURNED OUT: a caster drained for a while after the domain ends.
        private static readonly Dictionary<DataHandler, float> burnout = MC_BattleReset.Track<DataHandler, float>(new Dictionary<DataHandler, float>());

        public static void Burn(DataHandler d, float seconds)
        {
            if (d == null || seconds <= 0f) return;
            // The end time is overwritten, not extended: a 2 s burn applied during a 10 s burn
            // cuts the remaining time to 2 s.
            burnout[d] = Time.time + seconds;
            if (d.mainRig != null)
            {
                MC_FloatText.Show(d.mainRig.transform, "BURNED OUT", new Color(0.7f, 0.7f, 0.75f));
                // The smoke lasts at most 4 s even when the burnout is longer.
                MC_FxPlus.Puffs(d.mainRig.transform, new Color(0.25f, 0.25f, 0.3f, 0.5f), Mathf.Min(seconds, 4f), 8f, 0.5f, 1.2f);
            }
        }

        public static bool BurnedOut(DataHandler d)
        {
            // Expired entries stay in the map and simply read as false.
            return d != null && burnout.TryGetValue(d, out float until) && Time.time < until;
        }

        public static float BurnLeft(DataHandler d)
        {
            // Example: burnout ends at 12.0 and the time is 10.5, so 1.5 is returned; once past
            // the end, the Max clamps it to 0.
            return d != null && burnout.TryGetValue(d, out float until) ? Mathf.Max(0f, until - Time.time) : 0f;
        }

        // A guard around a unit that blocks every input, generic sure-hit included.
        private struct Guard { public float until; public string label; }
        /// <summary>
        /// One guard per unit; a new Protect replaces both the end time and the label of the old
        /// one.
        /// </summary>
        private static readonly Dictionary<DataHandler, Guard> guards = MC_BattleReset.Track<DataHandler, Guard>(new Dictionary<DataHandler, Guard>());
        public static void Protect(DataHandler d, float seconds, string label)
        {
            if (d == null) return;
            // The duration has a floor of 0.1 s, so Protect(d, 0, ...) still guards for 0.1 s.
            guards[d] = new Guard { until = Time.time + Mathf.Max(0.1f, seconds), label = label };
        }
        public static bool Protected(DataHandler d, out string label)
        {
            label = null;
            // The out label is null whenever false is returned, including for expired guards left
            // in the map.
            if (d == null || !guards.TryGetValue(d, out Guard g) || Time.time >= g.until) return false;
            label = g.label;
            return true;
        }

        // The SURE-HIT ruling: units standing in their own team's domain or under a
        // protection are removed from the list, with a short notice over their head.
        public static void FilterSureHit(List<DataHandler> inside)
        {
            // RemoveAll drops every unit for which the predicate returns true, so a true result
            // means the sure hit does not reach it.
            inside.RemoveAll(d =>
            {
                // Null units and units without a rig are removed silently, with no notice.
                if (d == null || d.mainRig == null) return true;
                string reason = null;
                // Standing in the team's own domain takes precedence, so a protected unit there
                // shows OWN DOMAIN rather than its guard label.
                if (MC_DomainClash.InsideTeamDomain(d.mainRig.position, d.team)) reason = "OWN DOMAIN";
                else if (Protected(d, out string pl)) reason = pl;
                if (reason == null) return false;
                // The notice is shown at most once per unit every 1.5 s, so repeated filtering
                // does not stack text over one head.
                if (!blockedText.TryGetValue(d, out float lt) || Time.time - lt > 1.5f)
                {
                    // Same wholesale clear as the sure-hit stamps, here past 300 entries.
                    if (blockedText.Count > 300) blockedText.Clear();
                    blockedText[d] = Time.time;
                    MC_FloatText.Show(d.mainRig.transform, "SURE-HIT BLOCKED - " + reason, new Color(0.75f, 0.9f, 1f));
                }
                return true;
            });
        }

        private static readonly Dictionary<DataHandler, float> blockedText = MC_BattleReset.Track<DataHandler, float>(new Dictionary<DataHandler, float>());
        private static readonly Dictionary<DataHandler, float> sureHitAt = MC_BattleReset.Track<DataHandler, float>(new Dictionary<DataHandler, float>());

        // ---- per-cast DOMAIN CONFIG ----
        // Level 1 EXPOSED and level 3 PERFECTED change the cast itself, not the wind-up.
        public static int Level(MC_AbilityCtx c)
        {
            // Reads the integer at "<slot>.domLevel" and clamps it to 0..3; a missing context,
            // blueprint or slot gives 0.
            return c != null && c.bp != null && c.slot != null ? Mathf.Clamp(MC_UnitPowerStore.I(c.bp, c.slot + ".domLevel"), 0, 3) : 0;
        }
        // reach and power multipliers for the level
        public static float LevelReach(MC_AbilityCtx c) { switch (Level(c)) { case 1: return 0.6f; case 3: return 1.8f; default: return 1f; } }
        /// <summary>
        /// Levels 0 and 2 fall to the default of 1; for example, level 1 gives a radius of 10 a
        /// reach of 6 and 0.6 power, and level 3 gives 18 and 1.15.
        /// </summary>
        public static float LevelPower(MC_AbilityCtx c) { switch (Level(c)) { case 1: return 0.6f; case 3: return 1.15f; default: return 1f; } }
        // Per-domain OPEN LAW. Levels 1 and 3 are always open; otherwise the slot's type
        // decides, and failing that each domain keeps its native law.
        public static bool Open(MC_AbilityCtx c, string name)
        {
            int lv = Level(c);
            if (lv == 1 || lv == 3) return true;
            // domType 1 forces a closed barrier and 2 forces an open one; any other stored value
            // falls through to the per-name rules.
            int typ = c != null && c.bp != null && c.slot != null ? MC_UnitPowerStore.I(c.bp, c.slot + ".domType") : 0;
            if (typ == 1) return false;
            if (typ == 2) return true;
            // A Custom Domain is open unless its "t1" ability option is set.
            if (name == "Custom Domain" && c != null) return !MC_AbilityOptions.B(c, name, "t1");
            // With no type set, every other name, including those only classed as Domain by wind,
            // is closed.
            return name == "Malevolent Shrine"; // Shrine's own iconic rule is the exception
        }
        // the slot's refinement weight, 100 when there is no slot
        public static float Refinement(MC_AbilityCtx c)
        {
            // A stored refinement of 0 or below becomes 1, giving a shell of 254 in Run.Start.
            return c != null && c.bp != null && c.slot != null ? Mathf.Max(1f, MC_UnitPowerStore.F(c.bp, c.slot + ".domRefine")) : 100f;
        }
        // per-slot domain settings
        public static float SlotF(MC_AbilityCtx c, string key) { return c != null && c.bp != null && c.slot != null ? MC_UnitPowerStore.F(c.bp, c.slot + "." + key) : 0f; }
        /// <summary>
        /// SlotB is false and SlotF is 0 when there is no context, blueprint or slot.
        /// </summary>
        public static bool SlotB(MC_AbilityCtx c, string key) { return c != null && c.bp != null && c.slot != null && MC_UnitPowerStore.B(c.bp, c.slot + "." + key); }

        // ---------- expansion reveal ----------
        public static void Expand(Vector3 ground, float radius, Color colour, string name)
        {
            // When this hook reports off, none of the reveal runs: no dome, title, sound, slow
            // motion or camera punch.
            if (!MC_CombatHooks.On(MC_CombatHooks.DomainExpansionFx, true)) return;
            MC_FxAnim dome = MC_FxPlus.Piece("MC_DomainUnfold", MC_Stands.Sphere,
                Texture2D.whiteTexture, new Color(0.01f, 0.01f, 0.02f, 0.92f),
                ground + Vector3.up * 1f, Quaternion.identity, 0.9f);
            // The dome grows from 0.3 to 2.2 times the radius; a radius of 10 ends at a scale of
            // 22.
            dome.from = Vector3.one * 0.3f;
            dome.to = Vector3.one * radius * 2.2f;
            dome.inFrac = 0.02f; dome.outFrac = 0.45f; dome.easePow = 3f;
            MC_FxPlus.Glow(ground + Vector3.up, colour, radius * 0.8f, 0.5f, false);
            MC_FxPlus.Shockwave(ground, 0.4f, radius * 1.15f, new Color(colour.r, colour.g, colour.b, 0.8f), 0.55f);
            MC_DomainHud.Title(name, colour);
            MC_Feel.PlayBass(ground);
            MC_Feel.PlayWords("domain", new[] { "gong", "bell", "boom", "chime" }, ground, 1f, 0.6f);
            // Slow motion has its own hook, so it can be off while the rest of the reveal plays.
            if (MC_CombatHooks.On(MC_CombatHooks.DomainSlowMo, true)) MC_Vfx.SlowMo(0.4f, 0.55f);
            MC_CamShake.FovPunch(-8f, 0.6f);
        }

        // ---------- domain shatter reveal ----------
        public static void BreakFx(Vector3 ground, float radius, Color colour)
        {
            // Fourteen crack lines start at 0.9 of the radius; y is forced into the 0.2..1 range
            // before normalising, so every start lies on the upper half of the dome.
            for (int i = 0; i < 14; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.8f + 0.2f;
                Vector3 s = ground + dir.normalized * radius * 0.9f;
                Vector3[] pts = new Vector3[5];
                pts[0] = s;
                // Each of the four further points steps a random 0.12 of the radius with a
                // downward bias, so the cracks run down the dome.
                for (int k = 1; k < 5; k++) pts[k] = pts[k - 1] + (UnityEngine.Random.onUnitSphere + Vector3.down * 0.4f) * radius * 0.12f;
                MC_FxPlus.Beam(pts, Color.white, 0.12f, 0.45f, 0.7f);
            }
            for (int i = 0; i < 6; i++)
            {
                Vector3 p = UnityEngine.Random.onUnitSphere; p.y = Mathf.Abs(p.y);
                // Shard box size is clamped to 1.5..5: a radius of 2 gives 1.5, 10 gives 4 and 20
                // gives 5.
                MC_ProjFx.Shards(ground + p * radius * 0.7f + Vector3.up * 1.5f, Vector3.one * Mathf.Clamp(radius * 0.4f, 1.5f, 5f), colour, 18, 7f);
            }
            MC_ProjFx.Glass(ground);
            MC_DomainShield.Shatter(ground);
            MC_Waves.Ring(ground + Vector3.up * 2f, radius * 1.2f, 0.7f, 0.12f);
            MC_Decals.Place(ground, "crack", new Color(0.9f, 0.95f, 1f, 0.8f), radius * 0.9f, 6f, true, -1f);
            MC_Vfx.Flash(ground + Vector3.up * 2f, Color.white, radius * 2.5f, 8f, 0.4f);
            MC_FxPlus.Glow(ground + Vector3.up * 2f, Color.white, radius * 1.5f, 0.25f, true);
            MC_CombatHud.Flash(Color.white, 0.4f, 0.25f);
            MC_CamShake.Shake(0.35f, 0.45f);
        }

        // ---------- anti-domain defences ----------
        private static readonly Dictionary<DataHandler, float> blossom = MC_BattleReset.Track<DataHandler, float>(new Dictionary<DataHandler, float>());
        private static readonly Dictionary<DataHandler, float> blossomDamage = MC_BattleReset.Track<DataHandler, float>(new Dictionary<DataHandler, float>());

        public static bool Defence(MC_AbilityCtx c, AbAction a)
        {
            // True only for the two anti-domain names, each started as a coroutine on
            // MC_AbilityKit.Runner; any other action returns false.
            switch (a.Name)
            {
                case "Hollow Wicker Basket":
                    MC_AbilityKit.Runner.StartCoroutine(Wicker(c));
                    return true;
                case "Falling Blossom Emotion":
                    MC_AbilityKit.Runner.StartCoroutine(Blossom(c));
                    return true;
                default:
                    return false;
            }
        }

        // a woven cage of lines around the caster that guards it and softens incoming harm
        private static IEnumerator Wicker(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, new Color(0.85f, 0.8f, 0.6f));
            // The duration has a floor of 0.5 s.
            float dur = Mathf.Max(0.5f, c.duration);
            Protect(c.data, dur, "HOLLOW WICKER BASKET");
            MC_FloatText.Show(c.data.mainRig.transform, "HOLLOW WICKER BASKET", col);
            // The buff value is 1 minus amount/100, clamped to 0..1: an amount of 30 gives 0.7 and
            // 100 or more gives 0.
            MC_TimedBuff.For(c.data)?.Set("mc_wicker", Mathf.Clamp01(1f - c.amount / 100f), 0f, 0.2f, dur);
            float end = Time.time + dur;
            float t0 = Time.time;
            // The loop only draws; the guard set by Protect lasts its own time even if the caster
            // dies first.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 basePos = MC_PFx.Ground(c.Pos) + Vector3.up * 0.08f;
                // The cage turns at 40 degrees per second.
                float spin = (Time.time - t0) * 40f;
                for (int k = 0; k < 6; k++)
                {
                    // Six posts 60 degrees apart each rise 1.4 while sweeping 50 degrees; the
                    // mirrored set turns the other way, so the two sets cross into a weave.
                    float ang = spin + k * 60f;
                    Vector3 low = basePos + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * 1.2f;
                    Vector3 high = basePos + Quaternion.AngleAxis(ang + 50f, Vector3.up) * Vector3.forward * 1.2f + Vector3.up * 1.4f;
                    MC_FxPlus.Beam(new[] { low, high }, new Color(col.r, col.g, col.b, 0.75f), 0.03f, 0.12f, 0.7f);
                    Vector3 lowBack = basePos + Quaternion.AngleAxis(-ang, Vector3.up) * Vector3.forward * 1.2f;
                    Vector3 highBack = basePos + Quaternion.AngleAxis(-ang - 50f, Vector3.up) * Vector3.forward * 1.2f + Vector3.up * 1.4f;
                    MC_FxPlus.Beam(new[] { lowBack, highBack }, new Color(col.r, col.g, col.b, 0.75f), 0.03f, 0.12f, 0.7f);
                }
                // The lines are redrawn every 0.1 s at the new spin angle.
                yield return new WaitForSeconds(0.1f);
            }
        }

        // a guard that also counters melee attackers close by (see OnHit)
        private static IEnumerator Blossom(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, new Color(0.55f, 0.75f, 1f));
            float dur = Mathf.Max(0.5f, c.duration);
            Protect(c.data, dur, "FALLING BLOSSOM EMOTION");
            // OnHit reads this end time and the damage below, so both must be set for the counter
            // to work.
            blossom[c.data] = Time.time + dur;
            // A negative amount stores 0 counter damage.
            blossomDamage[c.data] = Mathf.Max(0f, c.amount);
            MC_FloatText.Show(c.data.mainRig.transform, "FALLING BLOSSOM EMOTION", col);
            MC_Vfx.Stream(c.data.mainRig.transform, col, 30f, dur, 0.15f, 0.8f, -0.1f, 0.9f);
            float end = Time.time + dur;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                MC_FxRework.Ring(MC_PFx.Ground(c.Pos) + Vector3.up * 0.06f, Vector3.up, new Color(col.r, col.g, col.b, 0.5f), 1.4f, 1.6f, 0.4f);
                yield return new WaitForSeconds(0.35f);
            }
        }

        public static void OnHit(DataHandler victim, Landfall.TABS.Unit damager, int kind)
        {
            // Nothing happens outside an open blossom window; expired entries are left in the map.
            if (victim == null || damager == null || damager.data == null || !blossom.TryGetValue(victim, out float until) || Time.time >= until) return;
            DataHandler attacker = damager.data;
            if (attacker.team == victim.team || attacker.mainRig == null || victim.mainRig == null ||
                (attacker.mainRig.position - victim.mainRig.position).magnitude > 3.5f) return;
            Vector3 dir = MC_AnimeKit.Flat(attacker.mainRig.position - victim.mainRig.position);
            MC_SlashVary.Arc(MC_SlashVary.Look.Generic, null, attacker.mainRig.position, dir, Vector3.up, 1.3f, 150f, new Color(0.6f, 0.8f, 1f), 0.3f, 0.3f);
            // Uses the stored damage, or 40 if the victim has none stored.
            MC_PFx.Damage(attacker, blossomDamage.TryGetValue(victim, out float dmg) ? dmg : 40f, dir, victim.unit);
            MC_FloatText.Show(attacker.mainRig.transform, "COUNTER", new Color(0.6f, 0.8f, 1f));
        }

        // =====================================================================
        //  THE LIVING DOMAIN. A domain is a STATE you are sitting inside: it
        //  holds a SHELL of strength you can break from the outside, it TRAPS
        //  the people in it until your shell is gone, it lets anyone fast or
        //  protected ESCAPE, and AMPLIFIES your side.
        // =====================================================================
        public class Run
        {
            public MC_AbilityCtx c;
            public MC_DomainClash clash;
            public Vector3 ground;
            public float radius;
            public bool open;
            public float shell, shellMax;
            public readonly HashSet<DataHandler> trapped = new HashSet<DataHandler>();
            /// <summary>
            /// While false, Step always returns true and End does nothing.
            /// </summary>
            public bool real = true;
            public bool alliesBuffed;
            /// <summary>
            /// These timers start at 0, so the first Step runs both the buff and the barrier rules
            /// at once.
            /// </summary>
            float nextRule, nextBuff, nextTrapText;

            public static Run Start(MC_AbilityCtx c, MC_DomainClash clash, Vector3 ground, float radius, string name)
            {
                // The shell is 250 plus four times the refinement: with no slot, refinement is 100
                // and the shell is 650; a refinement of 200 gives 1050.
                Run r = new Run { c = c, clash = clash, ground = ground, radius = radius,
                    open = MC_DomainRules.Open(c, name), alliesBuffed = MC_DomainRules.SlotB(c, "domAllies") };
                // the SHELL scales with the Refinement weight
                r.shellMax = r.shell = 250f + MC_DomainRules.Refinement(c) * 4f;
                // The clash record is told whether this barrier is open.
                if (clash != null) clash.open = r.open;
                // CLOSED domain: everyone already inside is TRAPPED from the first frame
                if (!r.open)
                {
                    // Trapping happens only here, so enemies who walk in later are never trapped;
                    // distance is measured flat, with height ignored.
                    foreach (DataHandler d in MC_PFx.Units())
                        if (MC_PFx.Alive(d) && d.team != c.Team && (Vector3.ProjectOnPlane(d.mainRig.position - ground, Vector3.up)).magnitude <= radius) r.trapped.Add(d);
                }
                return r;
            }

            // ONE tick of the running domain. Returns false the moment the shell breaks
            // from the OUTSIDE.
            public bool Step()
            {
                if (!real) return true;
                // Buffing runs every 0.5 s whether the domain is open or closed.
                if (Time.time >= nextBuff)
                {
                    nextBuff = Time.time + 0.5f; BuffInside();
                }

                // The trap, escape and shell rules apply only to closed domains, behind their
                // hook, at most every 0.1 s.
                if (!open && MC_CombatHooks.On(MC_CombatHooks.DomainBarrierRules, true) && Time.time >= nextRule)
                {
                    nextRule = Time.time + 0.1f;

                    // --- the TRAP and the ESCAPE, for units already inside ---
                    List<DataHandler> freed = null;
                    // Freed units go into a separate list because removing from the HashSet while
                    // enumerating it would throw.
                    foreach (DataHandler d in trapped)
                    {
                        // Dead or frozen units are skipped but stay in the trapped set.
                        if (!MC_PFx.Alive(d) || MC_Freeze.IsFrozen(d)) continue;
                        Vector3 off = Vector3.ProjectOnPlane(d.mainRig.position - ground, Vector3.up);
                        float dist = off.magnitude;
                        // Only units in the band from 0.92 to 1.6 of the radius are handled; with
                        // a radius of 10 that is 9.2..16. A unit beyond it stays trapped but is
                        // left alone. Escape is rolled on every tick, up to ten times a second.
                        if (dist > radius * 0.92f && dist < radius * 1.6f && TryEscape(d, off))
                        {
                            if (freed == null) freed = new List<DataHandler>();
                            freed.Add(d);
                        }
                        else if (dist > radius * 0.92f && dist < radius * 1.6f)
                        {
                            // pressed against the wall with nothing to get out with: shoved back IN
                            MC_UnitOps.Impulse(d, -off.normalized * 6f + Vector3.up * 1.5f);
                            MC_FxRework.Ring(d.mainRig.position, off.normalized, new Color(c.colour.r, c.colour.g, c.colour.b, 0.8f), 0.3f, 1.4f, 0.25f);
                            // The text timer is shared by the whole domain, so only one TRAPPED
                            // notice appears every 1.2 s, whichever unit triggers it.
                            if (Time.time >= nextTrapText) { nextTrapText = Time.time + 1.2f; MC_FloatText.Show(d.mainRig.transform, "TRAPPED", c.colour); }
                        }
                    }
                    if (freed != null) foreach (DataHandler d in freed) trapped.Remove(d);

                    // --- the OUTSIDE working to break the shell ---
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        // Trapped enemies do not count as attackers from outside.
                        if (!MC_PFx.Alive(d) || d.team == c.Team || trapped.Contains(d)) continue;
                        float dist = Vector3.ProjectOnPlane(d.mainRig.position - ground, Vector3.up).magnitude;
                        // Only enemies in a 2.2-wide ring just outside the wall wear at the shell.
                        if (dist <= radius || dist >= radius + 2.2f) continue;
                        // Each tick removes 4 plus 0.4% of the unit's max health: a 500-health
                        // unit removes 6 per tick, 60 per second, breaking a 650 shell in about 11
                        // s.
                        shell -= 4f + d.maxHealth * 0.004f;
                        // The crack amount is the spent fraction of the shell; the Max keeps a
                        // zero shellMax from dividing by zero.
                        MC_DomainShield.Crack(ground, 1f - shell / Mathf.Max(1f, shellMax));
                        if (UnityEngine.Random.value < 0.25f)
                        {
                            Vector3 spot = ground + MC_AnimeKit.Flat(d.mainRig.position - ground).normalized * radius + Vector3.up * UnityEngine.Random.Range(0.5f, 2.5f);
                            MC_FxPlus.Glow(spot, Color.white, 1.2f, 0.12f, true);
                            MC_FxPlus.Beam(new[] { spot, spot + UnityEngine.Random.onUnitSphere * 0.6f, spot + UnityEngine.Random.onUnitSphere * 1.1f }, new Color(1f, 1f, 1f, 0.8f), 0.05f, 0.5f, 0.7f);
                        }
                    }
                    // This check also catches a shell drained by escapes in the same tick.
                    if (shell <= 0f)
                    {
                        if (c.data != null && c.data.mainRig != null) MC_FloatText.Show(c.data.mainRig.transform, "BARRIER BROKEN FROM OUTSIDE", Color.white);
                        return false;
                    }
                }
                return true;
            }

            // a fast or protected unit gets OUT. Returns true when it escaped.
            bool TryEscape(DataHandler d, Vector3 off)
            {
                // A unit counts as fast when MC_Speedster reports it speeding or when its
                // blueprint speed multiplier is at least 1.3.
                bool speed = MC_Speedster.Speeding(d) || (d.unit != null && d.unit.unitBlueprint != null && d.unit.unitBlueprint.movementSpeedMuiltiplier >= 1.3f);
                bool protect = MC_DomainRules.Protected(d, out string _);
                if (!speed && !protect) return false;
                // 8% chance under a protection plus 5% for a sprinter, scaled down by refinement
                float roll = (protect ? 0.08f : 0f) + (speed ? 0.05f : 0f);
                // Example: a protected fast unit at refinement 100 rolls 0.13; at 200 it rolls
                // 0.065; at 10 the floor of 30 lifts it to about 0.43.
                roll *= 100f / Mathf.Max(30f, MC_DomainRules.Refinement(c));
                if (UnityEngine.Random.value >= roll) return false;
                Vector3 dir = off.normalized;
                Vector3 out_ = ground + dir * radius + Vector3.up * 1.2f;
                // land is the offset from the unit to a point 2.5 past the wall along its own
                // direction, with the height dropped.
                Vector3 land = ground + dir * (radius + 2.5f) - d.mainRig.position; land.y = 0f;
                MC_UnitOps.Teleport(d, land);
                // Each escape costs 8% of the full shell, so five escapes from a 650 shell cost
                // 260.
                shell -= shellMax * 0.08f;
                MC_DomainShield.Crack(ground, 1f - shell / Mathf.Max(1f, shellMax));
                for (int k = 0; k < 5; k++)
                {
                    Vector3[] pts = new Vector3[4];
                    pts[0] = out_;
                    for (int i = 1; i < 4; i++) pts[i] = pts[i - 1] + (UnityEngine.Random.onUnitSphere + Vector3.down * 0.2f) * 0.9f;
                    MC_FxPlus.Beam(pts, Color.white, 0.07f, 0.4f, 0.7f);
                }
                MC_FxPlus.Glow(out_, Color.white, 3f, 0.25f, true);
                MC_ProjFx.Shards(out_, Vector3.one * 1.2f, c.colour, 10, 5f);
                MC_FloatText.Show(d.mainRig.transform, "ESCAPED", Color.white);
                MC_CamShake.Shake(0.12f, 0.2f);
                var pw = d.unit?.GetComponent<MC_UnitPowers>();
                // The escape is recorded on the unit's powers component when it has one.
                if (pw != null) pw.NoteEscape();
                return true;
            }

            void BuffInside()
            {
                foreach (DataHandler d in MC_PFx.Units())
                {
                    // The caster is always buffed; other allies only when the slot's domAllies
                    // setting is on.
                    if (!MC_PFx.Alive(d) || d.team != c.Team || (d != c.data && !alliesBuffed)) continue;
                    if ((Vector3.ProjectOnPlane(d.mainRig.position - ground, Vector3.up)) .magnitude > radius) continue;
                    // Refreshed every 0.5 s while the unit stays inside.
                    MC_TimedBuff.For(d)?.Set("mc_domainboost", 1.12f, 0.25f, 0.15f, 0.7f);
                    // Heals 0.5% of max health per call: a 1000-health unit gets 5 every half
                    // second, 10 per second.
                    if (d.maxHealth > 0f && d.health < d.maxHealth) MC_PFx.Heal(d, d.maxHealth * 0.005f);
                    if (UnityEngine.Random.value < 0.3f)
                        MC_FxPlus.Glow(d.mainRig.position, new Color(c.colour.r, c.colour.g, c.colour.b, 0.5f), 1.6f, 0.4f, false);
                }
            }

            public void End(bool broken)
            {
                if (!real) return;
                // BURNOUT: maintaining a barrier drains the caster.
                float burn = MC_DomainRules.SlotF(c, "domBurnout");
                // With no domBurnout value set the duration is 0, and Burn then returns without
                // any effect.
                if (MC_PFx.Alive(c.data)) MC_DomainRules.Burn(c.data, burn > 0f ? burn : 0f);
                if (broken)
                {
                    MC_DomainRules.BreakFx(ground, radius, c.colour);
                    // The break effects have already played; an exception from NoteDomain is
                    // swallowed so it does not escape End.
                    try { c.host?.NoteDomain(3); } catch (Exception) { }
                }
            }
        }
    }

    // the domain expansion title and the domain clash bar
    public class MC_DomainHud : MonoBehaviour
    {
        /// <summary>
        /// Static state: only the latest title is kept, and every call to Title replaces it.
        /// </summary>
        private static MC_DomainHud instance;
        private static string title;
        private static float titleAt = -10f;
        private static Color titleColour;

        private GUIStyle big, small;

        private static MC_DomainHud Ensure()
        {
            if (instance == null)
            {
                GameObject go = new GameObject("MC_DomainHud");
                // The HUD object survives scene loads, so Ensure creates it only once.
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MC_DomainHud>();
            }
            return instance;
        }

        /// <summary>
        /// Stamped with unscaled time, so the slow motion from Expand does not stretch the banner.
        /// </summary>
        public static void Title(string name, Color colour) { Ensure(); title = name; titleColour = colour; titleAt = Time.unscaledTime; }

        // creates the HUD object if it does not exist yet; OnGUI draws the title/clash HUD.
        public static void Wake() { Ensure(); }

        void OnGUI()
        {
            if (!MC_CombatHooks.On(MC_CombatHooks.Banners, true)) return;
            // Sizes scale against a 1080-pixel-high screen.
            float s = Screen.height / 1080f;
            // The styles are built on the first OnGUI call and reused after that.
            if (big == null)
            {
                big = new GUIStyle { fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter };
                small = new GUIStyle { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }
            Color was = GUI.color;
            float age = Time.unscaledTime - titleAt;
            if (age < 2.4f && !string.IsNullOrEmpty(title))
            {
                // Fades in over 0.25 s and out over the last 0.6 s of the 2.4 s life: at age 2.1
                // the alpha is 0.5.
                float a = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((2.4f - age) / 0.6f);
                float bandH = Screen.height * 0.36f;
                small.fontSize = Mathf.RoundToInt(22f * s);
                small.normal.textColor = new Color(1f, 1f, 1f, 0.85f * a);
                GUI.Label(new Rect(0f, bandH - 52f * s, Screen.width, 30f * s), "D O M A I N   E X P A N S I O N", small);
                // The title starts 8% larger and settles to normal over 0.4 s: at age 0, with s =
                // 1, the font size is about 63.
                big.fontSize = Mathf.RoundToInt(58f * s * (1f + 0.08f * (1f - Mathf.Clamp01(age / 0.4f))));
                // Each character of the upper-cased title is separated by a space.
                string spaced = string.Join(" ", System.Array.ConvertAll(title.ToUpperInvariant().ToCharArray(), (char ch) => ch.ToString()));
                big.normal.textColor = new Color(0f, 0f, 0f, 0.75f * a);
                // A dark copy offset by 3 pixels is drawn first as a shadow.
                GUI.Label(new Rect(3f, bandH + 3f, Screen.width, 80f * s), spaced, big);
                // The title colour is blended halfway toward white.
                big.normal.textColor = new Color(Mathf.Lerp(titleColour.r, 1f, 0.5f), Mathf.Lerp(titleColour.g, 1f, 0.5f), Mathf.Lerp(titleColour.b, 1f, 0.5f), a);
                GUI.Label(new Rect(0f, bandH, Screen.width, 80f * s), spaced, big);
            }
            MC_DomainClash clash = MC_DomainClash.LeadClash();
            // The bar is drawn only when the lead clash has a rival.
            if (clash != null && clash.rival != null)
            {
                float barW = 600f * s, barH = 14f * s;
                float bx = (Screen.width - barW) * 0.5f, by = 160f * s;
                // The own colour fills the share on the left and the rival colour fills the rest;
                // a share of 0.7 fills 70% with the own colour.
                float sh = Mathf.Clamp01(clash.share);
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(new Rect(bx - 3f, by - 3f, barW + 6f, barH + 6f), Texture2D.whiteTexture);
                GUI.color = clash.colour; GUI.DrawTexture(new Rect(bx, by, barW * sh, barH), Texture2D.whiteTexture);
                GUI.color = clash.rival.colour; GUI.DrawTexture(new Rect(bx + barW * sh, by, barW * (1f - sh), barH), Texture2D.whiteTexture);
                // A white marker sits at the split between the two sides.
                GUI.color = Color.white; GUI.DrawTexture(new Rect(bx + barW * sh - 3f * s, by - 4f * s, 6f * s, barH + 8f * s), Texture2D.whiteTexture);
                small.fontSize = Mathf.RoundToInt(16f * s);
                // The small style is shared with the title, so its alignment is changed here and
                // reset to centre below.
                small.alignment = TextAnchor.MiddleLeft; small.normal.textColor = clash.colour;
                GUI.Label(new Rect(bx, by + barH + 3f * s, barW * 0.5f, 22f * s), clash.name.ToUpperInvariant(), small);
                small.alignment = TextAnchor.MiddleRight; small.normal.textColor = clash.rival.colour;
                GUI.Label(new Rect(bx + barW * 0.5f, by + barH + 3f * s, barW * 0.5f, 22f * s), clash.rival.name.ToUpperInvariant(), small);
                small.alignment = TextAnchor.MiddleCenter; small.normal.textColor = Color.white;
                GUI.Label(new Rect(bx, by - 26f * s, barW, 22f * s), "DOMAIN CLASH", small);
            }
            // Restores the GUI colour so later OnGUI drawing is not tinted.
            GUI.color = was;
        }
    }
}
