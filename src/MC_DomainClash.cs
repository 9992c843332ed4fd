using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using GarneNo;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// One live domain. When two enemy domains overlap they clash. The leader drives the contest.
    /// Allies overlapping a running clash join their side as helpers. Damage taken by a side's
    /// casters pushes the seam back. The clash ends when one side wins, one side collapses, or both break.
    /// </summary>
    public class MC_DomainClash
    {
        public Team team;
        public Vector3 centre;
        public float radius;
        public float power;
        public DataHandler caster;
        public Color colour;
        public bool broken;
        public string name = "DOMAIN";
        public float refine = 100f;
        private float nextCheck;
        /// <summary>True for a domain without a barrier.</summary>
        public bool open;
        private float clashLen = 4f;
        /// <summary>0 ongoing, 1 this side wins, 2 this side collapses, 3 both break.</summary>
        private int outcome;
        private float clashStart;
        private bool finishing;
        /// <summary>
        /// This side's edge from weighing both sides, 0 to 1.
        /// </summary>
        private float edgeShare = 0.5f;
        private float nextPushText;
        /// <summary>Caster health at the last measurement, or -1 if it has not been measured yet.</summary>
        private float lastHp = -1f;
        public float lowest = 1f;
        /// <summary>The allied domain this one helps, after it joined a clash that was already running.</summary>
        public MC_DomainClash joinedTo;
        public MC_DomainClash rival;
        private bool leader;
        /// <summary>
        /// The leader's side of the seam, 0 to 1. The follower holds the rest.
        /// </summary>
        public float share = 0.5f;
        public readonly List<MC_DomainClash> helpers = new List<MC_DomainClash>();

        /// <summary>
        /// One list shared by every domain of every team.
        /// </summary>
        private static readonly List<MC_DomainClash> all = new List<MC_DomainClash>();

        public static MC_DomainClash Register(MC_AbilityCtx c, Vector3 centre, float radius, Color colour)
        {
            MC_DomainClash d = new MC_DomainClash
            {
                team = c.Team,
                centre = centre,
                radius = radius,
                power = (Mathf.Max(1f, c.amount) + 30f) * Mathf.Max(1f, radius) * MC_DomainRules.LevelPower(c),
                caster = c.data,
                colour = colour,
                name = MC_AnimeKit.AbilityName(c),
                refine = MC_DomainRules.Refinement(c)
            };
            all.Add(d);
            return d;
        }

        /// <summary>The leading side of the first running clash, or null if none is running.</summary>
        public static MC_DomainClash LeadClash()
        {
            // The first running clash in registration order wins.
            foreach (MC_DomainClash c in all)
                if (c != null && c.leader && c.Clashing)
                    return c;
            return null;
        }

        /// <summary>What this sphere is worth against another: its power times its refinement, scaled by barrier and caster health.</summary>
        private float Base(MC_DomainClash vs)
        {
            // With no caster or no max health, half health is assumed.
            float hp = caster != null && caster.maxHealth > 0f ? Mathf.Clamp01(caster.health / caster.maxHealth) : 0.5f;
            // An open domain's skill grows with radius, 0.8 to 1.4 (radius 12 gives 1.2). Against
            // a barrier it is multiplied by 1.35, 1.62 in that case. A barrier gives 1.15.
            float skill = open ? Mathf.Clamp((radius / 10f), 0.8f, 1.4f) : 1.15f;
            if (open && vs != null && !vs.open)
                skill *= 1.35f;
            // The health factor runs from 0.5 at zero health to 1.5 at full.
            return power * (refine / 100f) * skill * (0.5f + hp);
        }

        /// <summary>This side's whole weight against one enemy sphere: its own worth plus that of every unbroken helper.</summary>
        private float Side(MC_DomainClash vs)
        {
            float w = Base(vs);
            foreach (MC_DomainClash h in helpers)
                if (h != null && !h.broken)
                    w += h.Base(vs);
            return w;
        }

        /// <summary>A unit's share over its clashing domain — the leader's weighing, or the one it pours into as a helper. -1 if it has none.</summary>
        public static float ShareOf(DataHandler d)
        {
            foreach (MC_DomainClash c in all)
            {
                if (c == null || c.caster != d || c.broken)
                    continue;
                // A helper reports the share of the side it joined.
                MC_DomainClash e = c.joinedTo ?? c;
                if (e.Clashing)
                    return e.share;
            }
            return -1f;
        }

        /// <summary>Strength: push scaled by the caster's health, jittered so it stays a contest.</summary>
        private float Strength()
        {
            float hp = caster != null && caster.maxHealth > 0f ? Mathf.Clamp01(caster.health / caster.maxHealth) : 0.5f;
            return power * (0.5f + hp) * UnityEngine.Random.Range(0.85f, 1.15f);
        }

        /// <summary>Share of max health lost by this side's casters since the last measurement.</summary>
        private float Loss()
        {
            float loss = 0f;
            foreach (MC_DomainClash m in Members())
            {
                if (m.caster == null || m.caster.maxHealth <= 0f)
                    continue;
                // A dead caster counts as zero health. The first reading only sets the baseline,
                // and healing never counts as negative loss.
                float now = m.caster.Dead ? 0f : m.caster.health;
                if (m.lastHp >= 0f)
                    loss += Mathf.Max(0f, m.lastHp - now) / m.caster.maxHealth;
                m.lastHp = now;
            }
            return loss;
        }

        private IEnumerable<MC_DomainClash> Members()
        {
            yield return this;
            foreach (MC_DomainClash h in helpers)
                if (h != null && !h.broken)
                    yield return h;
        }

        /// <summary>
        /// The live contest. The side whose casters take more damage falls back, the other presses.
        /// A strong push also shows as text and effects at the seam.
        /// </summary>
        private void LiveStep(float time, float k)
        {
            float lossMe = Loss();
            float lossMate = rival.Loss();
            // For the first 15% of the clash length the share eases back toward even, at most 0.1
            // per step, and damage does not count.
            if (k < 0.15f)
                share = Mathf.MoveTowards(share, 0.5f, 0.1f);
            else
            {
                /* The side with the better edge drifts forward; damage taken pushes it back. */
                float known = (edgeShare - 0.5f) * 0.03f;
                // Each side's loss is a fraction of max health, so a rival losing 0.06 more than
                // this side gives +0.18. The clamp keeps one step within 0.3.
                float pushed = Mathf.Clamp((lossMate - lossMe) * 3f, -0.3f, 0.3f);
                share = Mathf.Clamp01(share + known + pushed + UnityEngine.Random.Range(-0.008f, 0.008f));
                if (Mathf.Abs(pushed) >= 0.05f && Time.time >= nextPushText)
                {
                    nextPushText = Time.time + 0.6f;
                    // A positive push shows its text and effects at this side's caster, in this
                    // side's colour.
                    MC_DomainClash hurt = pushed > 0f ? this : rival;
                    if (hurt.caster != null && hurt.caster.mainRig != null)
                        MC_FloatText.Show(hurt.caster.mainRig.transform, Mathf.Abs(pushed) >= 0.12f ? "THE SEAM BUCKLES!" : "PUSH!", hurt.colour);
                    if (SeamChord(out Vector3 fmid, out Vector3 fside, out float fhalf))
                    {
                        MC_FxPlus.Glow(fmid + Vector3.up * 2f, hurt.colour, 6f + Mathf.Abs(pushed) * 30f, 0.35f, true);
                        MC_FxPlus.Shockwave(fmid, 0.3f, 6f, hurt.colour, 0.4f);
                    }
                    MC_CamShake.Shake(Mathf.Clamp(Mathf.Abs(pushed), 0.08f, 0.3f), 0.25f);
                }
            }
            // The follower's share always mirrors the leader's. The lowest share each side reached
            // is kept alongside.
            rival.share = 1f - share;
            lowest = Mathf.Min(lowest, share);
            rival.lowest = Mathf.Min(rival.lowest, rival.share);
            // Reaching 0.96 or 0.04 ends the clash at once, before the time limit.
            if (share >= 0.96f || share <= 0.04f)
            {
                outcome = share >= 0.96f ? 1 : 2;
                Finish();
                return;
            }
            // At 1.6 times the clash length a verdict is forced. A draw needs the share within
            // 0.04 of even and a roll below three times the stalemate setting; a setting of 10
            // gives a 30% chance.
            if (k >= 1.6f)
            {
                float drawC = Mathf.Clamp01(MC_CombatHooks.DomainStalemate / 100f);
                outcome = Mathf.Abs(share - 0.5f) < 0.04f && UnityEngine.Random.value < drawC * 3f
                    ? 3
                    : (share >= 0.5f ? 1 : 2);
                Finish();
            }
        }

        /// <summary>
        /// Sets each side's edge from its weight against the other's and restarts the health
        /// measurement of both sides.
        /// </summary>
        private void Decide()
        {
            if (rival == null)
                return;
            float mine = Side(rival);
            float theirs = rival.Side(this);
            // Edge from relative weight, floored so a zero total cannot divide by zero. With 300
            // against 100 the leader's edge is 0.75 and the rival's 0.25. In LiveStep that drifts
            // the share by (0.75 - 0.5) * 0.03 = 0.0075 per step.
            edgeShare = mine / Mathf.Max(0.01f, mine + theirs);
            rival.edgeShare = 1f - edgeShare;
            // Every member is reset and measured again, so damage from before this weighing does
            // not count as a push.
            foreach (MC_DomainClash m in Members())
                m.lastHp = -1f;
            foreach (MC_DomainClash m in rival.Members())
                m.lastHp = -1f;
            Loss();
            rival.Loss();
        }

        /// <summary>1 the domain beat another, 2 one collapsed under another, 0 a domain was played.</summary>
        private static void Note(MC_DomainClash e, int kind)
        {
            try
            {
                e?.caster?.unit?.GetComponent<MC_UnitPowers>()?.NoteDomain(kind);
            }
            catch { }
        }

        private void Finish()
        {
            // Set first so later checks never step a clash that is ending.
            finishing = true;
            MC_Rivalry.DomainEnd(this, rival, outcome);
            MC_DomainClash other = rival;
            // In a draw both sides break and both casters get the stun buff. Their helpers break
            // on their own next check.
            if (outcome == 3)
            {
                broken = true;
                other.broken = true;
                MC_Banner.Show("BOTH DOMAINS COLLAPSE", Color.Lerp(colour, other.colour, 0.5f));
                foreach (MC_DomainClash e in new[] { this, other })
                {
                    Note(e, 2);
                    if (e.caster != null)
                        MC_TimedBuff.For(e.caster)?.Set("mc_stun", 0.1f, -0.9f, 0f, 1.5f);
                }
                return;
            }
            MC_DomainClash win = outcome == 1 ? this : other;
            MC_DomainClash lose = outcome == 1 ? other : this;
            lose.broken = true;
            /* The losing side's helpers break with it. */
            foreach (MC_DomainClash h in lose.helpers)
                if (h != null)
                    h.broken = true;
            Note(win, 1);
            Note(lose, 2);
            MC_Banner.Show(win.name.ToUpperInvariant() + " PREVAILS", win.colour);
            MC_FxPlus.Shockwave(lose.centre, 0.5f, lose.radius * 1.3f, win.colour, 0.7f);
            MC_FxPlus.Glow(lose.centre + Vector3.up * 2f, win.colour, lose.radius * 1.6f, 0.6f, false);
            if (lose.caster != null && lose.caster.mainRig != null)
                MC_FloatText.Show(lose.caster.mainRig.transform, "SWALLOWED", win.colour);
        }

        /// <summary>
        /// Once removed, the rival sees this domain as unregistered and drops it.
        /// </summary>
        public static void Unregister(MC_DomainClash e) { all.Remove(e); }

        /// <summary>A fresh map carries nothing clashing between games.</summary>
        public static void ClearAll()
        {
            // Domains are marked broken before the list is cleared, so any held reference stops at
            // its next check.
            foreach (MC_DomainClash e in all)
                if (e != null)
                    e.broken = true;
            all.Clear();
        }

        public bool Registered { get { return all.Contains(this); } }
        public bool Clashing { get { return rival != null && !rival.broken && !broken; } }

        /// <summary>Periodic update: drives a running clash, joins an ally's clash, or starts a clash with an overlapping enemy domain.</summary>
        public void Check()
        {
            if (broken || Time.time < nextCheck)
                return;
            // A clashing domain checks every 0.1 s and an idle one every 0.5 s.
            nextCheck = Time.time + (rival != null ? 0.1f : 0.5f);
            all.RemoveAll(e => e == null);
            // Helpers never step the clash; they break when the ally they joined breaks.
            if (joinedTo != null)
            {
                if (joinedTo.broken)
                    broken = true;
                return;
            }
            if (rival != null)
            {
                // A rival that broke or left the list is dropped; this domain stays unbroken and
                // may clash again.
                if (rival.broken || !rival.Registered)
                {
                    rival = null;
                    return;
                }
                /* Only the leader drives the clash. */
                if (leader && !finishing)
                {
                    float el = Time.time - clashStart;
                    LiveStep(el, el / Mathf.Max(0.5f, clashLen));
                }
                return;
            }
            if (!MC_CombatHooks.On(MC_CombatHooks.DomainClashes, true))
                return;
            /* An overlapping enemy domain that is already clashing with an ally:
               join that ally's side as a helper. */
            foreach (MC_DomainClash s in all.ToArray())
            {
                if (s == this || s.broken || s.team == team || !s.Clashing || s.rival == null || s.rival.team != team)
                    continue;
                // The spheres must overlap by more than 3% of the summed radii; with radii 10 and
                // 10 the centres must be within 19.4.
                if ((Vector3.ProjectOnPlane(s.centre - centre, Vector3.up)).magnitude > (radius + s.radius) * 0.97f)
                    continue;
                // A helper joins the ally's side, never the enemy's, and from then on only follows
                // that ally.
                joinedTo = s.rival;
                joinedTo.helpers.Add(this);
                // Decide must run on the leader, because only the leader's steps use the edge.
                MC_DomainClash driver = joinedTo.leader ? joinedTo : s;
                // Late joiners change the edge only in the first 60% of the clash; after that
                // their weight counts only through damage taken as members.
                if (Time.time - driver.clashStart < driver.clashLen * 0.6f)
                    driver.Decide();
                MC_Banner.Show("ALLY DOMAIN JOINS", colour);
                MC_FxPlus.Shockwave(centre, 0.5f, radius, colour, 0.6f);
                Note(this, 0);
                return;
            }
            foreach (MC_DomainClash o in all.ToArray())
            {
                // Only enemy domains that are neither paired nor helping can be challenged.
                if (o == this || o.broken || o.team == team || o.rival != null || o.joinedTo != null)
                    continue;
                Vector3 gap = Vector3.ProjectOnPlane(o.centre - centre, Vector3.up);
                if (gap.magnitude > (radius + o.radius) * 0.97f)
                    continue;
                rival = o;
                o.rival = this;
                // The domain that finds the overlap leads and drives the contest; the other only
                // mirrors its share.
                leader = true;
                o.leader = false;
                finishing = false;
                share = 0.5f;
                o.share = 0.5f;
                clashStart = Time.time;
                // Each clash gets its own random length, 3.2 to 5 times the length setting.
                clashLen = UnityEngine.Random.Range(3.2f, 5f) * MC_CombatHooks.DomainClashLength;
                lowest = 1f;
                o.lowest = 1f;
                Decide();
                if (open != o.open)
                {
                    // When only one side lacks a barrier, the text shows over that side's caster.
                    MC_DomainClash lost = open ? this : o;
                    if (lost.caster != null && lost.caster.mainRig != null)
                        MC_FloatText.Show(lost.caster.mainRig.transform, "NO BARRIER - THE EDGE", lost.colour);
                }
                Note(this, 0);
                Note(o, 0);
                MC_DomainHud.Wake();
                if (MC_CombatHooks.On(MC_CombatHooks.DomainSlowMo, true))
                    MC_Vfx.SlowMo(0.35f, 0.6f);
                MC_CamShake.FovPunch(10f, 0.7f);
                MC_Feel.PlayBass(centre);
                Color cc = Color.Lerp(colour, o.colour, 0.5f);
                MC_Banner.Show("DOMAIN CLASH", cc);
                Vector3 mid = (centre + o.centre) * 0.5f + Vector3.up * 2f;
                for (int b = 0; b < 8; b++)
                    MC_Vfx.Lightning(mid, mid + UnityEngine.Random.onUnitSphere * 6f, (b % 2 == 0 ? colour : o.colour), 0.12f, 0.35f, 8, 0.8f);
                MC_FxPlus.Glow(mid, Color.white, 8f, 0.4f, true);
                MC_CombatHud.Flash(cc, 0.35f, 0.2f);
                MC_CamShake.Shake(0.3f, 0.4f);
                MC_ClashSeam.Make(this, o);
                MC_Rivalry.DomainStart(this, o);
                return;
            }
            return;
        }

        // -------------------------------------------------------------------------
        // Where the two spheres meet. The seam is a plane across the line between
        // the centres, placed between the bare margins by the leader's share.
        // -------------------------------------------------------------------------

        /// <summary>Leader first, follower second, the flat direction from leader to follower, the seam distance along it, and the distance between the centres.</summary>
        private bool Seam(out MC_DomainClash lead, out MC_DomainClash follow, out Vector3 dir, out float seam, out float d)
        {
            lead = leader ? this : rival;
            follow = leader ? rival : this;
            dir = Vector3.forward;
            seam = 0f;
            d = 0f;
            if (lead == null || follow == null)
                return false;
            Vector3 g = follow.centre - lead.centre;
            g.y = 0f;
            d = g.magnitude;
            // Coincident centres give no direction, so there is no seam.
            if (d < 0.01f)
                return false;
            dir = g / d;
            float bareFollow = Mathf.Max(0f, d - follow.radius);
            float bareLead = Mathf.Min(lead.radius, d);
            // The seam lies between where the follower's sphere begins and where the leader's
            // ends, placed by the leader's share. With centres 15 apart and radii 10 the span is 5
            // to 10: 7.5 at an even share, 9.8 at 0.96.
            seam = Mathf.Lerp(bareFollow, bareLead, lead.share);
            return true;
        }

        /// <summary>How much of the field a point sees: 1 outside the rival's sphere, otherwise how far the point lies on this side of the seam.</summary>
        public float Visibility(Vector3 p)
        {
            if (!Clashing || !Seam(out MC_DomainClash lead, out MC_DomainClash follow, out Vector3 dir, out float seam, out float d))
                return 1f;
            Vector3 f = p - lead.centre;
            f.y = 0f;
            float along = Vector3.Dot(f, dir) - seam;
            MC_DomainClash inLead = leader ? follow : lead;
            Vector3 fl = p - inLead.centre;
            fl.y = 0f;
            // The rival's sphere is tested with half a unit of slack.
            if (fl.magnitude > inLead.radius + 0.5f)
                return 1f;
            // The leader sees up to the seam and the follower beyond it, each fading over one unit
            // around it.
            return leader ? Mathf.Clamp01(0.5f - along) : Mathf.Clamp01(0.5f + along);
        }

        /// <summary>The chord where the two spheres cross: its centre, the side direction along it, and half its length. Where the seam sits in the field.</summary>
        public bool SeamChord(out Vector3 mid, out Vector3 side, out float half)
        {
            mid = centre;
            side = Vector3.right;
            half = 0f;
            if (!Clashing || !Seam(out MC_DomainClash lead, out MC_DomainClash follow, out Vector3 dir, out float seam, out float d))
                return false;
            mid = lead.centre + dir * seam;
            side = Vector3.Cross(Vector3.up, dir);
            float hl = lead.radius * lead.radius - seam * seam;
            float hf = follow.radius * follow.radius - (d - seam) * (d - seam);
            // Half the chord is limited by the smaller of the two spheres' cuts at the seam. Under
            // 0.1 counts as no chord.
            half = Mathf.Sqrt(Mathf.Max(0f, Mathf.Min(hl, hf)));
            return half > 0.1f;
        }

        /// <summary>True if a point falls inside any enemy sphere.</summary>
        public static bool InsideEnemyDomain(Vector3 p, Team team)
        {
            foreach (MC_DomainClash e in all)
            {
                if (e == null || e.broken || e.team == team)
                    continue;
                Vector3 g = p - e.centre;
                g.y = 0f;
                if (g.magnitude <= e.radius)
                    return true;
            }
            return false;
        }

        /// <summary>True if a point falls inside this team's own sphere.</summary>
        public static bool InsideTeamDomain(Vector3 p, Team team)
        {
            foreach (MC_DomainClash e in all)
            {
                if (e == null || e.broken || e.team != team)
                    continue;
                Vector3 g = p - e.centre;
                g.y = 0f;
                if (g.magnitude <= e.radius)
                    return true;
            }
            return false;
        }

        /// <summary>Breaks every enemy domain whose sphere reaches the given area and returns how many broke.</summary>
        public static int BreakNear(Team team, Vector3 pos, float range)
        {
            int n = 0;
            foreach (MC_DomainClash e in all)
            {
                if (e == null || e.broken || e.team == team)
                    continue;
                // Unlike the inside checks, this distance includes height.
                if ((e.centre - pos).magnitude <= range + e.radius)
                {
                    e.broken = true;
                    n++;
                }
            }
            return n;
        }

        /// <summary>True if any living enemy unit stands inside a domain of this caster.</summary>
        public static bool EnemyInOwnDomain(DataHandler caster)
        {
            foreach (MC_DomainClash e in all)
            {
                if (e == null || e.broken || e.caster != caster)
                    continue;
                foreach (DataHandler t in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(t) || t.team == e.team)
                        continue;
                    Vector3 g = t.mainRig.position - e.centre;
                    g.y = 0f;
                    if (g.magnitude <= e.radius)
                        return true;
                }
            }
            return false;
        }

        public static bool EnemyDomainNear(Team team, Vector3 pos, float range)
        {
            foreach (MC_DomainClash e in all)
            {
                if (e == null || e.broken || e.team == team)
                    continue;
                if ((e.centre - pos).magnitude <= range + e.radius)
                    return true;
            }
            return false;
        }
    }
}
