/*
 * Holds the per-slot logic for ability slots ab1..ab32 of a unit blueprint, all read and written
 * through MC_UnitPowerStore. Rating scores one slot and UnitRating adds the scores to a health
 * term. Balance repeatedly rescales damage and health against that total, and the timeline header
 * shows it. In battle, Filter builds target predicates that WorthIt uses to decide whether a slot
 * should fire. OnAbilityHit maps a landed hit back to its slot with SlotOf, records it, then
 * applies lifesteal, status, chain and pierce modifiers. Branch is a coroutine that watches a
 * slot's hit and kill counters for a short window, then fires a follow-up action through Fire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_SlotTools
    {
        // "About how many ★ ability power" an attack has: damage output per cooldown, expected targets in range.
        public static float Rating(UnitBlueprint u, string slot)
        {
            // A null blueprint or a disabled slot scores 0, so UnitRating only counts enabled
            // slots.
            if (u == null || !MC_UnitPowerStore.B(u, slot + ".enabled")) return 0f;
            AbAction a = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(u, slot + ".action"));
            // The cooldown is floored at 1 s to keep the division bounded. For trigger 0 the
            // effective period is the larger of cooldown and value, as in the timeline.
            float cd = Mathf.Max(1f, MC_UnitPowerStore.F(u, slot + ".cooldown"));
            if (MC_UnitPowerStore.I(u, slot + ".trigger") == 0) cd = Mathf.Max(cd, MC_UnitPowerStore.F(u, slot + ".value"));
            // Actions that take no amount are scored as if they dealt 60.
            float dmg = a.Uses_(AbUse.AMOUNT) ? Mathf.Max(0f, MC_UnitPowerStore.F(u, slot + ".amount")) : 60f;
            float radius = a.Uses_(AbUse.RADIUS) ? Mathf.Max(0f, MC_UnitPowerStore.F(u, slot + ".radius")) : 0f;
            float dur = a.Uses_(AbUse.DURATION) ? Mathf.Max(0f, MC_UnitPowerStore.F(u, slot + ".duration")) : 0f;
            int count = a.Uses_(AbUse.COUNT) ? Mathf.Max(1, MC_UnitPowerStore.I(u, slot + ".count")) : 1;
            // Self-aimed actions, and radius actions not aimed at all enemies, get 1 + 0.15 per
            // unit of radius, with radius capped at 15, so the multiplier runs from 1 to 3.25.
            float aim = a.Aim == AbAim.SELF || (a.Uses_(AbUse.RADIUS) && a.Aim != AbAim.ALL_ENEMIES) ? 1f + Mathf.Clamp(radius, 0f, 15f) * 0.15f : 1f;
            // With amount 100, count 1, aim 1 and cooldown 4 the score is 100·1·1/4·2 = 50, and a
            // duration of 3 adds 12 for 62. Count is capped at 10 here.
            float rating = dmg * Mathf.Min(count, 10) * aim / cd * 2f;
            rating += dur * 4f;
            if (a.Category == "Transform" || MC_FormKit.IsForm(a)) rating += 60f;
            if (MC_DomainRules.IsDomainAbility(a)) rating += 120f;
            // Modifier factors multiply: one copy and two chains give 1.6·1.6 = 2.56, modSize 150
            // adds ×1.5, echo ×1.5 and mastery ×1.2.
            rating *= 1f + MC_UnitPowerStore.I(u, slot + ".modCopies") * 0.6f;
            rating *= 1f + MC_UnitPowerStore.I(u, slot + ".modChain") * 0.3f;
            rating *= 1f + MC_UnitPowerStore.F(u, slot + ".modSize") / 300f;
            if (MC_UnitPowerStore.B(u, slot + ".modEcho")) rating *= 1.5f;
            if (MC_UnitPowerStore.B(u, slot + ".mastery")) rating *= 1.2f;
            return rating;
        }

        public static float UnitRating(UnitBlueprint u)
        {
            if (u == null) return 0f;
            // Health contributes a tenth of itself, so 600 health adds 60.
            float r = Mathf.Max(0f, u.health) / 10f;
            for (int i = 1; i <= 32; i++) r += Rating(u, "ab" + i);
            return r;
        }

        /// <summary>
        /// Entries line up by index with BalanceNames, which is what the caller's pick indexes.
        /// </summary>
        static readonly float[] BalanceTargets = { 300f, 600f, 1200f, 2400f, 5000f };
        public static readonly string[] BalanceNames = { "Weak (300)", "Normal (600)", "Strong (1200)", "Hero (2400)", "Boss (5000)" };

        // Scales damage and health until the power rating is about the target.
        public static void Balance(UnitBlueprint u, int pick)
        {
            if (u == null || pick < 0 || pick >= BalanceTargets.Length) return;
            float target = BalanceTargets[pick];
            // There are at most four passes, because scaling health by √k and damage by k does not
            // land exactly on the target in one step. The loop stops early once the rating is
            // within 3%.
            for (int pass = 0; pass < 4; pass++)
            {
                float cur = Mathf.Max(1f, UnitRating(u));
                // The current rating is floored at 1 to avoid dividing by zero, and k is clamped
                // to 0.2–5 so one pass changes values by at most fivefold.
                float k = Mathf.Clamp(target / cur, 0.2f, 5f);
                if (Mathf.Abs(k - 1f) < 0.03f) break;
                for (int i = 1; i <= 32; i++)
                {
                    string p = "ab" + i;
                    if (!MC_UnitPowerStore.B(u, p + ".enabled")) continue;
                    if (!MC_AbilityCatalog.Action(MC_UnitPowerStore.I(u, p + ".action")).Uses_(AbUse.AMOUNT)) continue;
                    // Only amounts of enabled slots whose action uses AMOUNT are scaled, and they
                    // are rounded to whole numbers. Ratings that come from the 60 default, from
                    // duration or from form bonuses stay the same.
                    MC_UnitPowerStore.Set(u, p + ".amount", Mathf.Round(MC_UnitPowerStore.F(u, p + ".amount") * k));
                }
                // With target 1200 and current 600, k is 2: amounts double and health grows about
                // 1.41×. Health never drops below 10.
                u.health = Mathf.Max(10f, Mathf.Round(u.health * Mathf.Sqrt(k)));
            }
            // The message reports the rating actually reached, which can differ from the target if
            // four passes run out.
            MCCreator._instance.Message_OK("Balanced to about " + Mathf.RoundToInt(UnitRating(u)) + " (target " + Mathf.RoundToInt(target) + ").");
        }

        /// <summary>
        /// The index is the stored targetFilter value; 0, "Any enemy", means no predicate.
        /// </summary>
        public static readonly string[] Filters = { "Any enemy", "Bosses and big units", "Enemies using an ability", "Ranged enemies", "Melee enemies", "Enemies below half health", "Enemies not stunned or frozen", "The strongest enemy nearby" };

        public static Func<DataHandler, bool> Filter(UnitBlueprint bp, string slot, DataHandler me)
        {
            int f = bp != null ? MC_UnitPowerStore.I(bp, slot + ".targetFilter") : 0;
            // A null return means no restriction, and callers test for null rather than calling
            // it.
            if (f <= 0) return null;
            // The caster's height scale is captured once, when the predicate is built.
            float mySize = me != null && me.mainRig != null ? Mathf.Abs(me.mainRig.transform.lossyScale.y) : 1f;
            switch (f)
            {
                // A target counts as big with at least 1500 max health or a height scale over 1.6×
                // the caster's.
                case 1: return d => d.maxHealth >= 1500f || Mathf.Abs(d.mainRig.transform.lossyScale.y) > mySize * 1.6f;
                case 2: return d => MC_Activity.Busy(d);
                case 3: return d => MC_UnitPowers.IsRangedUnit(d);
                case 4: return d => !MC_UnitPowers.IsRangedUnit(d);
                // Units with zero max health are excluded rather than divided by zero.
                case 5: return d => d.maxHealth > 0f && d.health / d.maxHealth < 0.5f;
                case 6:
                    return d =>
                    {
                        MC_TimedBuff tb = d.unit != null ? d.unit.GetComponent<MC_TimedBuff>() : null;
                        return !MC_Freeze.IsFrozen(d) && (tb == null || !tb.Has("mc_stun"));
                    };
                default:
                    // Filter values 7 and above pick the alive enemy with the highest max health
                    // across all units, ignoring range, at build time only. With no caster or no
                    // enemy, best stays null and the predicate matches no unit.
                    DataHandler best = null;
                    foreach (DataHandler d in MC_PFx.Units())
                        if (MC_PFx.Alive(d) && me != null && d.team != me.team && (best == null || d.maxHealth > best.maxHealth)) best = d;
                    return d => d == best;
            }
        }

        // The mod only fires an ability when it would hit something (otherwise it'd just eat cooldown).
        // Returns false and SAYS WHY otherwise.
        public static bool WorthIt(MC_UnitPowers host, int i, out string why)
        {
            why = null;
            UnitBlueprint u = host.BP; DataHandler c = host.DH;
            string slot = "ab" + i;
            // Without a blueprint, data handler or rig the check cannot run, so it allows firing
            // with no reason.
            if (u == null || c == null || c.mainRig == null) return true;
            AbAction a = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(u, slot + ".action"));
            Vector3 self = c.mainRig.position;
            float radius = Mathf.Max(0.5f, MC_UnitPowerStore.F(u, slot + ".radius"));
            Func<DataHandler, bool> f = Filter(u, slot, c);
            string desc = (a.Name + " " + a.Desc).ToLowerInvariant();

            if (MC_FormKit.IsForm(a) && MC_FormKit.Transformed(host)) { why = "already transformed"; return false; }

            // A healing ally action is allowed only when some ally on the caster's team, the
            // caster included, is under 85% health within the larger of radius and 8.
            if ((a.Aim == AbAim.ALL_ALLIES || a.Aim == AbAim.TARGET_ALLY) && (desc.Contains("heal") || desc.Contains("restore")))
            {
                foreach (DataHandler d in MC_PFx.Units())
                    if (MC_PFx.Alive(d) && d.team == c.team && d.maxHealth > 0f && d.health < d.maxHealth * 0.85f && (d.mainRig.position - self).magnitude <= Mathf.Max(radius, 8f)) return true;
                why = "nobody hurt"; return false;
            }
            // Other non-attack actions that aim neither at all enemies nor at self fire freely
            // unless a target filter is set.
            if (a.Aim != AbAim.ALL_ENEMIES && a.Aim != AbAim.SELF && a.Category != "Attack" && f == null) return true;

            // Reach is radius+3 for all-enemy radius actions, 45 for all-enemy actions without a
            // radius and for self actions, and radius+1 otherwise. Radius is floored at 0.5, so a
            // targeted action with radius 4 reaches 5.
            float range = a.Aim == AbAim.ALL_ENEMIES ? (a.Uses_(AbUse.RADIUS) ? radius + 3f : 45f) : (a.Aim == AbAim.SELF ? 45f : radius + 1f);
            DataHandler nearest = null; float best = float.MaxValue;
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.team == c.team) continue;
                float dd = (d.mainRig.position - self).magnitude;
                if (dd > range || (f != null && !f(d))) continue;
                if (dd < best) { best = dd; nearest = d; }
            }
            if (nearest == null) { why = f != null ? "no enemy matches its filter" : "no enemy in range"; return false; }
            // For beams only, a Map-layer linecast from 0.4 above the caster to the nearest valid
            // enemy must be clear.
            if (desc.Contains("beam") && Physics.Linecast(self + Vector3.up * 0.4f, nearest.mainRig.position, LayerMask.GetMask("Map"))) { why = "no line of sight"; return false; }
            return true;
        }

        /// <summary>
        /// Maps each victim to the last time a chain started from it; the dictionary is passed
        /// through MC_BattleReset.Track.
        /// </summary>
        static readonly Dictionary<DataHandler, float> lastChain = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// Set while the modifiers run, so any nested call to OnAbilityHit during them returns at
        /// once.
        /// </summary>
        static bool applying;

        // Called for every landed ability hit.
        public static void OnAbilityHit(DataHandler victim, Unit damager, float damage, string ability)
        {
            if (applying || victim == null || damager == null || string.IsNullOrEmpty(ability) || victim.mainRig == null) return;
            var host = damager.GetComponent<MC_UnitPowers>();
            var u = host != null ? host.BP : null;
            if (u == null) return;
            // Hits from abilities that match no enabled slot are ignored entirely, including for
            // the fight readout.
            int i = SlotOf(u, ability);
            if (i <= 0) return;
            MC_FightReadout.Hit(u, damager, i, damage);
            string slot = "ab" + i;
            applying = true;
            try
            {
                DataHandler me = damager.data;
                // on hit: drain + status
                float drain = MC_UnitPowerStore.F(u, slot + ".modLifesteal");
                // Lifesteal is a percentage of the hit: 50 damage at modLifesteal 20 heals 10. The
                // red beam is shown on about 30% of hits.
                if (drain > 0f && me != null) { MC_PFx.Heal(me, damage * drain / 100f); if (UnityEngine.Random.value < 0.3f && me.mainRig != null) MC_FxPlus.Beam(new[] { victim.mainRig.position, me.mainRig.position }, new Color(0.9f, 0.1f, 0.2f, 0.6f), 0.05f, 0.25f, 0.7f); }
                ApplyStatus(victim, MC_UnitPowerStore.I(u, slot + ".modStatus"), damager);
                // chain: to nearby enemies
                int chain = MC_UnitPowerStore.I(u, slot + ".modChain");
                // Chains are throttled to one start per victim every 0.4 s.
                if (chain > 0 && (!lastChain.TryGetValue(victim, out float lc) || Time.time - lc > 0.4f))
                {
                    lastChain[victim] = Time.time;
                    Vector3 from = victim.mainRig.position;
                    HashSet<DataHandler> hit = new HashSet<DataHandler> { victim };
                    // Each link jumps to the nearest enemy not yet hit within 7 of the previous
                    // link and deals half the original damage. The chain stops early when no such
                    // enemy exists.
                    for (int n = 0; n < chain; n++)
                    {
                        DataHandler nxt = null; float bd = 7f;
                        foreach (DataHandler d in MC_PFx.Units())
                            if (MC_PFx.Alive(d) && !hit.Contains(d) && d.team != damager.Team && (d.mainRig.position - from).magnitude < bd) { bd = (d.mainRig.position - from).magnitude; nxt = d; }
                        if (nxt == null) break;
                        hit.Add(nxt);
                        MC_Vfx.Lightning(from, nxt.mainRig.position, new Color(0.7f, 0.85f, 1f), 0.08f, 0.2f, 8, 0.4f);
                        MC_PFx.Damage(nxt, damage * 0.5f, (nxt.mainRig.position - from).normalized, damager);
                        from = nxt.mainRig.position;
                    }
                }
                // pierce: damage the next enemy along the same line
                if (MC_UnitPowerStore.B(u, slot + ".modPierce") && me != null && me.mainRig != null)
                {
                    Vector3 dir = MC_AnimeKit.Flat(victim.mainRig.position - me.mainRig.position);
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(d) || d == victim || d.team == damager.Team) continue;
                        Vector3 to = d.mainRig.position - victim.mainRig.position;
                        float along = Vector3.Dot(to, dir);
                        // Enemies ahead of the victim along the attacker-to-victim direction,
                        // under 3.5 further on and within 1 of that line, take 60% of the damage.
                        if (along > 0f && along < 3.5f && (to - dir * along).magnitude < 1f) { MC_PFx.Damage(d, damage * 0.6f, dir, damager); MC_FxPlus.Streaks(d.mainRig.position, Color.white, 6, 6f, 0.2f, 0.05f, 0f); }
                    }
                }
            }
            finally { applying = false; }
        }

        /// <summary>
        /// Index matches the modStatus value that ApplyStatus switches on; 0 and unknown values do
        /// nothing.
        /// </summary>
        public static readonly string[] Statuses = { "None", "Burn", "Freeze", "Stun", "Slow", "Mark" };

        public static void ApplyStatus(DataHandler d, int status, Unit by)
        {
            switch (status)
            {
                // Burn runs on MC_AbilityKit.Runner: 6 damage every 0.5 s for 3 s, about 36 in
                // total.
                case 1: MC_AbilityKit.Runner.StartCoroutine(BurnFor(d, 3f, by)); break;
                case 2: MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.FROZEN, 1.2f, 0f, d.mainRig.position, new Color(0.7f, 0.95f, 1f), Team.Red); break;
                // The null-conditional skips stun and slow when MC_TimedBuff.For returns null.
                case 3: MC_TimedBuff.For(d)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.8f); break;
                case 4: MC_TimedBuff.For(d)?.Set("mc_modslow", 0.5f, -0.2f, 0f, 2f); break;
                case 5: MC_StatusRunner.Mark(d, 4f, new Color(1f, 0.85f, 0.3f, 0.9f)); break;
            }
        }

        static IEnumerator BurnFor(DataHandler d, float seconds, Unit by)
        {
            MC_FxRework.OnBurn(d, seconds);
            float end = Time.time + seconds;
            // The burn ends early once the target is no longer alive.
            while (Time.time < end && MC_PFx.Alive(d)) { MC_PFx.Damage(d, 6f, Vector3.up, by); yield return new WaitForSeconds(0.5f); }
        }

        // Which slot a live ability belongs to (matches the action name or either extra action).
        public static int SlotOf(UnitBlueprint bp, string ability)
        {
            // The lowest enabled slot whose main or extra action has this name wins, so duplicate
            // actions always resolve to the first slot.
            for (int i = 1; i <= 32; i++)
            {
                string slot = "ab" + i;
                if (!MC_UnitPowerStore.B(bp, slot + ".enabled")) continue;
                if (MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, slot + ".action")).Name == ability) return i;
                for (int k = 2; k <= 3; k++)
                {
                    // Extra actions are stored 1-based with 0 meaning none, so they are shifted
                    // and bounds-checked before indexing Actions.
                    int ai = MC_UnitPowerStore.I(bp, slot + ".action" + k) - 1;
                    if (ai >= 0 && ai < MC_AbilityCatalog.Actions.Length && MC_AbilityCatalog.Actions[ai].Name == ability) return i;
                }
            }
            return 0;
        }

        public static IEnumerator Branch(MC_UnitPowers host, int i)
        {
            UnitBlueprint u = host.BP;
            string slot = "ab" + i;
            // Follow-up actions are stored 1-based, so -1 means unset; if all three are unset the
            // coroutine ends at once.
            int onHit = MC_UnitPowerStore.I(u, slot + ".onHit") - 1;
            int onMiss = MC_UnitPowerStore.I(u, slot + ".onMiss") - 1;
            int onKill = MC_UnitPowerStore.I(u, slot + ".onKill") - 1;
            if (onHit < 0 && onMiss < 0 && onKill < 0) yield break;
            // Counter snapshots let the loop detect hits and kills that happen after this point.
            int hits0 = host.SlotHits(i), kills0 = host.SlotKills(i);
            // The counters are watched for 1.5 s, polled every 0.1 s, and the coroutine stops if
            // the host is destroyed or dies.
            float end = Time.time + 1.5f;
            while (Time.time < end && host != null && MC_PFx.Alive(host.DH))
            {
                if (onKill >= 0 && host.SlotKills(i) > kills0) { Fire(host, i, onKill, "KILL!"); yield break; }
                // A kill takes priority: while onKill is set, a hit does not fire onHit early and
                // is only acted on after the window.
                if (onHit >= 0 && host.SlotHits(i) > hits0 && onKill < 0) { Fire(host, i, onHit, "HIT!"); yield break; }
                yield return new WaitForSeconds(0.1f);
            }
            if (host == null || !MC_PFx.Alive(host.DH)) yield break;
            // After the window, any new hit fires onHit if set; with no hit, onMiss fires. A hit
            // with onHit unset fires nothing.
            if (host.SlotHits(i) > hits0) { if (onHit >= 0) Fire(host, i, onHit, "HIT!"); }
            else if (onMiss >= 0) Fire(host, i, onMiss, "MISSED...");
        }

        static void Fire(MC_UnitPowers host, int slot, int action, string text)
        {
            // Out-of-range actions are ignored. The floating text needs a rig, but the forced fire
            // happens without one.
            if (action < 0 || action >= MC_AbilityCatalog.Actions.Length) return;
            if (host.DH != null && host.DH.mainRig != null)
                MC_FloatText.Show(host.DH.mainRig.transform, text + "  " + MC_AbilityCatalog.Actions[action].Name, new Color(1f, 0.9f, 0.6f));
            MC_AbilityKit.FireForced(host, slot, action);
        }

        // ------------------- first-30-seconds timeline -------------------
        public static void ShowTimeline(UnitBlueprint u) { MC_SlotTimeline.Open(u); }
    }
}
