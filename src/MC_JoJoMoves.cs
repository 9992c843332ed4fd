/*
 * Maps each ability name to a JoJo-style move and runs it, mostly as a coroutine started on
 * MC_AbilityKit.Runner, so the move plays out over later frames after Run has already returned
 * true. A typical move resolves a Stand preset, summons an MC_Stand, steers it with Anchor and
 * Punch while MC_AnimeKit.Hurt deals the damage, and calls Dismiss when its loop ends or the
 * target or user dies. Per-ability settings come through F, B and Stand, always keyed by the
 * ability name that Run passes down. The standing dictionary is the only state shared between
 * casts, holding at most one free Stand per user. The finishers of the summon and barrage moves go
 * through Signature, which applies the preset's own side effect and returns a damage multiplier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    /// <summary>JoJo-themed abilities for the unit abilities list. Most of them summon the matching Stand,
    /// which strikes for the user while the move lasts.</summary>
    public static class MC_JoJoMoves
    {
        /// <summary>
        /// Shorthand for MC_AbilityKit.Runner, the object every coroutine here is started on;
        /// ClockFace reaches the same runner through MC_AbilityKit.Runner directly.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Must match the case labels in Run. OwnIntro answers from this array while Run switches
        /// on the literal strings, so a name added to only one of them is either claimed but never
        /// run, or run but not claimed.
        /// </summary>
        public static readonly string[] Names =
        {
            "Summon Stand", "Rapid Barrage", "Time Stop", "King Crimson", "Knife Throw (The World)",
            "Road Roller", "Killer Queen - Bomb", "Bites the Dust", "Emerald Splash", "Crossfire Hurricane",
            "Hamon Overdrive", "Silver Chariot Rush", "Sticky Fingers", "Made in Heaven", "Gold Experience Requiem"
        };
        /// <summary>
        /// Holds one live free-mode Stand per user, keyed by the user's DataHandler. The instance
        /// kept is the one MC_BattleReset.Track returns. SummonStand adds an entry only when free
        /// Stands apply and removes it when its loop exits. An entry whose Stand was destroyed
        /// compares equal to null under Unity's equality, so the next cast overwrites it.
        /// </summary>
        internal static readonly Dictionary<DataHandler, MC_Stand> standing = MC_BattleReset.Track(new Dictionary<DataHandler, MC_Stand>());
        /// <summary>
        /// True for any name in Names, whether or not Run later finds a target for it.
        /// </summary>
        public static bool OwnIntro(string name) { return Array.IndexOf(Names, name) >= 0; }

        /// <summary>
        /// F and B forward to MC_AbilityOptions with the ability name as the second argument, so
        /// the same key such as "o1" can mean something different in each move.
        /// </summary>
        static float F(MC_AbilityCtx c, string a, string k) { return MC_AbilityOptions.F(c, a, k); }
        static bool B(MC_AbilityCtx c, string a, string k) { return MC_AbilityOptions.B(c, a, k); }
        /// <summary>
        /// Hands Resolve the integer that MC_AbilityOptions.I gives for key "stand", plus a
        /// per-move fallback: 1 for the summon and barrage, 2 for Road Roller, 6 for Killer Queen
        /// and Bites the Dust, and so on.
        /// </summary>
        static MC_StandPreset Stand(MC_AbilityCtx c, string a, int fallback)
        {
            return MC_StandsAb.Resolve(MC_AbilityOptions.I(c, a, "stand"), fallback, c);
        }

        /// <summary>
        /// Returns true for every name in its switch, even when the move then does nothing. Rapid
        /// Barrage with no foe within c.radius + 4 starts no coroutine and still returns true. Any
        /// other name returns false.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            string n = a.Name;
            switch (n)
            {
                case "Summon Stand":             R.StartCoroutine(SummonStand(c, n)); return true;
                // The barrage target is picked here, before the coroutine starts. StandRush then
                // keeps hitting that same DataHandler until it or the user dies.
                case "Rapid Barrage":            { var t = MC_AnimeKit.Target(c, c.radius + 4f); if (t != null) R.StartCoroutine(StandRush(c, n, t)); return true; }
                case "Time Stop":                R.StartCoroutine(MC_TimeStop.Run(c, n)); return true;
                case "King Crimson":             R.StartCoroutine(MC_TimeStop.KingCrimson(c, n)); return true;
                case "Knife Throw (The World)":  R.StartCoroutine(Knives(c, n)); return true;
                case "Road Roller":              R.StartCoroutine(RoadRoller(c, n)); return true;
                // Killer Queen runs synchronously, so its bomb and cars exist before Run returns.
                case "Killer Queen - Bomb":      KillerQueen(c, n); return true;
                case "Bites the Dust":           R.StartCoroutine(BitesTheDust(c, n)); return true;
                case "Emerald Splash":           R.StartCoroutine(EmeraldSplash(c, n)); return true;
                case "Crossfire Hurricane":      R.StartCoroutine(Crossfire(c, n)); return true;
                case "Hamon Overdrive":          R.StartCoroutine(Hamon(c, n)); return true;
                case "Silver Chariot Rush":      R.StartCoroutine(Chariot(c, n)); return true;
                case "Sticky Fingers":           R.StartCoroutine(StickyFingers(c, n)); return true;
                case "Made in Heaven":           R.StartCoroutine(MadeInHeaven(c, n)); return true;
                case "Gold Experience Requiem":  R.StartCoroutine(Requiem(c, n)); return true;
                default: return false;
            }
        }

        // ---------------------------------------------------------------- shared bits

        /// <summary>The target a free Stand goes for: the nearest foe in a tight radius first,
        /// and only then the nearest inside the leash.</summary>
        internal static DataHandler FreeTarget(MC_AbilityCtx c, float leash)
        {
            // Both lookups are centred on the user, not on the Stand, so the leash is measured
            // from the owner. With leash 7 and nothing within 2.5, a foe 6 units away is still
            // taken.
            var free = MC_PQ.Nearest(c.Pos, 2.5f, true, c.Team, false);
            return free != null ? free : MC_PQ.Nearest(c.Pos, leash, true, c.Team, false);
        }

        /// <summary>The Stand shows up and attacks on its own for an ability's duration. On a mode with free
        /// Stands it becomes a LEASH instead: one Stand at a time, near the user, only on foes, held until
        /// the battle ends. Casting again while one is out keeps that one rather than stacking another.</summary>
        static IEnumerator SummonStand(MC_AbilityCtx c, string a)
        {
            MC_StandPreset p = Stand(c, a, 1);
            // Free mode is decided per unit from its blueprint's entity name. When there is no
            // blueprint or entity, null is passed and MC_FrameCfg decides.
            bool free = MC_FrameCfg.StandFreeFor(c.bp != null && c.bp.Entity != null ? c.bp.Entity.Name : null);
            MC_Stand existing;
            // In free mode a second cast only re-anchors the Stand already out, using the same
            // Anchor(null, null) call as when there is nothing to fight, and then ends. Outside
            // free mode casts stack, each with its own Stand and timer.
            if (free && standing.TryGetValue(c.data, out existing) && existing != null)
            { existing.Anchor(null, null); yield break; }       // already out: no second Stand
            // 9999 seconds keeps a free Stand out indefinitely and leaves the loop's battle check
            // to end it. Otherwise the hold is c.duration with a 0.5 s floor. The same hold sets
            // the Stand's life, the menacing effect and the guard buff.
            float hold = free ? 9999f : Mathf.Max(0.5f, c.duration);
            MC_Stand s = MC_Stand.Summon(c.data, p, F(c, a, "o1"), hold);
            // If Summon gives no Stand, the cast ends before anything is registered, shown or
            // buffed.
            if (s == null) yield break;
            if (free) standing[c.data] = s;
            // The leash is at least 7 units, and only FreeTarget uses it.
            float leash = Mathf.Max(7f, c.radius);
            MC_Banner.Show(p.Name.ToUpperInvariant() + "!", p.Colour);
            if (B(c, a, "t1")) MC_Menacing.For(c.data, hold, new Color(0.65f, 0.3f, 0.9f));
            // o3 is treated as a percentage and capped at 95 before becoming a fraction: 40 gives
            // 0.4 and 150 gives 0.95. Zero or below sets no buff.
            float guard = Mathf.Clamp(F(c, a, "o3"), 0f, 95f) / 100f;
            if (guard > 0f)
            {
                var tb = MC_TimedBuff.For(c.data);
                if (tb != null) tb.Set("mc_stand_guard", 1f, 0f, guard, hold);
            }
            // Seconds between volleys are o2 divided by the preset's speed, never below 0.08. With
            // o2 = 0.6, Silver Chariot with Stand powers on gives 0.6 / 1.6 = 0.375 s; any other
            // preset gives 0.6 s.
            float every = Mathf.Max(0.08f, F(c, a, "o2") / SpeedOf(p));
            // A finisher follows once this many punches have landed. Zero or less turns finishers
            // off.
            int finisherEvery = Mathf.RoundToInt(F(c, a, "o4"));
            bool cries = B(c, a, "t2");
            float end = Time.time + hold; float next = 0f; int punches = 0;
            // The loop runs until the hold elapses, the user dies or the Stand is gone. A free
            // Stand also stops as soon as neither MC_Battle.InBattleNow nor MC_Feel.TryActive is
            // true, and that is what ends its 9999 s hold.
            while (Time.time < end && MC_PFx.Alive(c.data) && s != null && (!free || MC_Battle.InBattleNow() || MC_Feel.TryActive))
            {
                // A free Stand looks around its owner through FreeTarget. A timed Stand searches
                // c.radius around its own current position instead.
                var t = free ? FreeTarget(c, leash) : MC_PQ.Nearest(s.transform.position, c.radius, true, c.Team, false);
                if (t == null) s.Anchor(null, null);       // nothing to fight: the Stand idles at your side
                else if (Time.time >= next)
                {
                    // The next volley time is set before the punches, so the three 0.05 s punches
                    // count against the interval. With every = 0.1, the next volley is already due
                    // when this one finishes.
                    next = Time.time + every;
                    Vector3 tp = t.mainRig.position; Vector3 dir = MC_AnimeKit.Flat(tp - c.Pos);
                    // The Stand is placed 1.1 units short of the target on the flat line from the
                    // user, lowered by 0.3 times its size, and faces the target point.
                    s.Anchor(tp - dir * 1.1f + Vector3.down * 0.3f * s.size, tp);
                    // Each volley is up to three hits of c.amount, 0.05 s apart, cut short if the
                    // target dies. tp is captured once, so later punches in the volley aim where
                    // the target was.
                    for (int k = 0; k < 3 && MC_PFx.Alive(t); k++)
                    {
                        s.Punch(tp + UnityEngine.Random.insideUnitSphere * 0.25f, k % 2, 0.07f);
                        MC_AnimeKit.Hurt(c, t, c.amount, dir * 0.6f, 0f);
                        MC_Fx3.Punch(tp, dir, p.Colour, 0.35f);
                        punches++;
                        if (cries && k == 0) MC_Stands.Cry(tp + Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 0.4f, p.Cry, p.Colour, 0.8f);
                        yield return new WaitForSeconds(0.05f);
                    }
                    // punches counts across volleys and resets only when a finisher fires, so with
                    // o4 = 6 the finisher comes after the second full volley. If the target is
                    // dead, the count carries over to the next target.
                    if (finisherEvery > 0 && punches >= finisherEvery && MC_PFx.Alive(t))
                    {
                        punches = 0;
                        // Signature runs while the Hurt arguments are evaluated, so its side
                        // effects (a stun, a bomb, the King Crimson teleport) happen before the
                        // finisher's damage. A returned 1.5 makes the hit 6 times c.amount.
                        s.Punch(tp, 1, 0.16f);
                        // The finisher carries the Stand's own signature effect.
                        MC_AnimeKit.Hurt(c, t, c.amount * 4f * Signature(c, p, s, t, dir), dir * 12f, 4f);
                        MC_FxPlus.Glow(tp, p.Colour, 3.5f, 0.3f, true);
                        MC_Vfx.HitStop(0.08f);
                        if (cries) MC_Stands.Cry(tp + Vector3.up * 1.6f, p.Finisher, p.Colour, 1.3f);
                    }
                }
                yield return null;
            }
            // The registry entry is dropped before Dismiss so a later cast never finds this Stand.
            // In timed mode nothing was registered.
            if (free) standing.Remove(c.data);
            if (s != null) s.Dismiss();
        }

        /// <summary>GHOST ARM: a faded forearm from elbow to fist, with a ghost fist at its end.</summary>
        internal static void ArmGhost(Vector3 elbow, Vector3 fist, Color colour, float size, float life = 0.1f)
        {
            // A capsule is stretched between elbow and fist: it is centred at the midpoint,
            // rotated so its up axis follows the arm, and scaled to half the arm length on y. Arms
            // shorter than 0.05 are skipped so the direction never divides by a near-zero length.
            Vector3 arm = fist - elbow;
            float len = arm.magnitude;
            if (len < 0.05f) return;
            MC_FxAnim piece = MC_FxPlus.Piece("MC_GhostArm", MC_Stands.Capsule, Texture2D.whiteTexture, colour, elbow + arm * 0.5f, Quaternion.FromToRotation(Vector3.up, arm / len), life);
            // from is 0.12 * size thick and half the arm long, and to is the same scaled by 1.1.
            // The ghost fist at the end is 0.2 * size.
            piece.from = new Vector3(0.12f * size, len * 0.5f, 0.12f * size);
            piece.to = piece.from * 1.1f;
            piece.inFrac = 0.05f; piece.outFrac = 0.9f;
            MC_Stands.Ghost(fist, Quaternion.LookRotation(arm / len, Vector3.up), colour, 0.2f * size, life);
        }

        /// <summary>
        /// Only Silver Chariot is faster, and only while Stand powers are on. Its 1.6 shortens
        /// SummonStand's volley interval and StandRush's punch delay by that factor. Every other
        /// preset, and a null one, gives 1.
        /// </summary>
        internal static float SpeedOf(MC_StandPreset p) { return MC_FrameCfg.StandPowersOn && p != null && p.Name == "Silver Chariot" ? 1.6f : 1f; }

        /// <summary>Each Stand's own extra effect on a finisher, unless Stand powers are off in the settings.
        /// Returns the finisher's damage multiplier.</summary>
        internal static float Signature(MC_AbilityCtx c, MC_StandPreset p, MC_Stand s, DataHandler t, Vector3 dir)
        {
            // Returns the neutral 1 with no side effect when powers are off, the preset is missing
            // or hidden, or either unit is dead. Unknown preset names also fall through to 1.
            if (!MC_FrameCfg.StandPowersOn || p == null || p.Hidden || !MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) return 1f;
            Vector3 v = t.mainRig.position;
            switch (p.Name)
            {
                case "Star Platinum":
                {
                    // A 0.6 s stun on the target. The 1.5 return raises the finisher's damage by
                    // half.
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.6f);
                    MC_FxPlus.Glow(v, Color.white, 2.5f, 0.15f, true);
                    return 1.5f;
                }
                case "The World":
                {
                    // The body just punched hangs there.
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0f, -1f, 0f, 1.2f);
                    MC_WorldText.Show(v + Vector3.up * 1.6f, "TOKI WO TOMARE", p.Colour, 0.9f, 1f);
                    MC_FxPlus.Shockwave(v, 0.2f, 2.2f, new Color(0.75f, 0.75f, 0.8f), 0.4f);
                    return 1f;
                }
                case "Crazy Diamond":
                {
                    // Mends the user, and a team-mate when one stands near.
                    MC_PFx.Heal(c.data, c.data.maxHealth * 0.08f);
                    // The extra array passes the user so the search leaves it out, and the result
                    // is still compared with c.data. When no team-mate qualifies, only the user is
                    // healed, by 8% of maximum health.
                    DataHandler buddy = MC_PQ.Nearest(c.Pos, 8f, true, c.Team, true, new[] { c.data });
                    if (buddy != null && buddy != c.data)
                    {
                        MC_PFx.Heal(buddy, buddy.maxHealth * 0.08f);
                        MC_FxPlus.Glow(buddy.mainRig.position, p.Accent, 1.6f, 0.4f);
                    }
                    MC_FxPlus.Glow(c.Pos, p.Accent, 1.6f, 0.4f);
                    return 1f;
                }
                case "Gold Experience":
                {
                    // The touched body is held still, and the user mends a little.
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0.2f, -0.7f, 0f, 0.9f);
                    MC_PFx.Heal(c.data, c.amount * 0.5f);
                    MC_FxPlus.Streaks(v, new Color(0.4f, 0.85f, 0.4f), 16, 4f, 0.5f, 0.1f, -0.4f);
                    return 1f;
                }
                case "King Crimson":
                {
                    // Moves the user to 1.3 units past the target along the attack direction, with
                    // a glow at both ends, before the damage lands. The 1.3 return scales that
                    // hit.
                    Vector3 b = v + dir * 1.3f;
                    MC_FxPlus.Glow(c.Pos, p.Colour, 2f, 0.12f);
                    MC_UnitOps.Teleport(c.data, b - c.Pos);
                    MC_FxPlus.Glow(b, p.Colour, 2f, 0.12f);
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0.2f, -0.8f, 0f, 0.5f);
                    return 1.3f;
                }
                case "Killer Queen":
                {
                    // The target carries a short-fused bomb, unless it already has one.
                    if (t.unit != null && t.unit.GetComponent<MC_KQBomb>() == null)
                    {
                        MC_KQBomb k = t.unit.gameObject.AddComponent<MC_KQBomb>();
                        k.owner = c.data; k.data = t; k.ctx = c;
                        k.until = Time.time + 1.5f; k.damage = c.amount * 2f;
                        k.selfMult = 1f; k.radius = 2.5f; k.onTouch = false; k.chain = false;
                        k.colour = p.Colour;
                        MC_WorldText.Show(v + Vector3.up * 1.6f, "BOMB", p.Colour, 1f, 1.2f);
                    }
                    return 1f;
                }
                // The burn value is c.amount * 0.25 with a floor of 5, so an amount of 12 still
                // gives 5.
                case "Magician's Red":
                {
                    // The hit sets the target burning.
                    if (t.unit != null) MC_Burning.Ignite(t.unit, Mathf.Max(5f, c.amount * 0.25f), 3f, 0, 0f, c.unit);
                    MC_FxPlus.Streaks(v, p.Colour, 18, 6f, 0.4f, 0.12f, -0.6f);
                    return 1f;
                }
                case "Hierophant Green":
                {
                    // Emerald tendrils reach up to three other foes near the target.
                    int tendrils = 0;
                    // Visits foes within 7 units of the target in the order Foes returns them,
                    // skipping the target and the dead. It stops after the third tendril, and each
                    // tendril deals a full c.amount.
                    foreach (DataHandler foe in MC_AnimeKit.Foes(c, v, 7f))
                    {
                        if (foe == t || !MC_PFx.Alive(foe)) continue;
                        // When StandRush calls Signature without a Stand, the beams start at the
                        // user instead.
                        MC_FxPlus.Beam(new[] { s != null ? s.transform.position + Vector3.up * 0.6f : c.Pos, foe.mainRig.position }, p.Colour, 0.12f, 0.2f, 0.7f);
                        MC_AnimeKit.Hurt(c, foe, c.amount, MC_AnimeKit.Flat(foe.mainRig.position - c.Pos) * 2f, 0f);
                        if (++tendrils >= 3) break;
                    }
                    return 1f;
                }
                case "Silver Chariot":
                {
                    MC_FxPlus.Streaks(v, p.Colour, 24, 12f, 0.25f, 0.06f, 0f);
                    return 1.2f;
                }
                case "Sticky Fingers":
                {
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0f, -1f, 0f, 1.2f);
                    MC_WorldText.Show(v + Vector3.up * 1.6f, "ARRIVEDERCI", p.Colour, 1f, 1f);
                    return 1.2f;
                }
                case "Gold Experience Requiem":
                {
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0f, -1f, 0f, 1.8f);
                    MC_FxPlus.Shockwave(v, 0.2f, 3f, p.Colour, 0.5f);
                    return 1.3f;
                }
                default: return 1f;
            }
        }
        static IEnumerator StandRush(MC_AbilityCtx c, string a, DataHandler t)
        {
            MC_StandPreset p = Stand(c, a, 1);
            // Punch speed is o4, floored at 0.2, times SpeedOf. It divides every timing below, so
            // a speed of 2 halves the barrage length.
            float speed = Mathf.Max(0.2f, F(c, a, "o4")) * SpeedOf(p);
            // The hit count is c.count clamped to 3..80.
            int hits = Mathf.Clamp(c.count, 3, 80);
            Color col = p.Colour;

            // Stand Proud (toggle): blink behind the target before the barrage starts.
            if (B(c, a, "t3") && MC_PFx.Alive(t))
            {
                // The blink is skipped when the computed spot is within 2 units of the user.
                Vector3 behind = t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1.8f;
                if ((behind - c.Pos).magnitude > 2f)
                {
                    MC_FxPlus.Beam(new[] { c.Pos, behind }, col, 0.4f, 0.3f, 0.7f);
                    MC_UnitOps.Teleport(c.data, behind - c.Pos);
                }
            }
            // hits * 0.045 / speed is the barrage length. For 20 hits at speed 1 that is 0.9 s,
            // giving MC_StayUpright 1.9 s, the rush buff 1.5 s and the Stand 2.3 s. That covers
            // the finisher's 0.08 s wait and the closing 0.4 s.
            MC_StayUpright.For(c.data, hits * 0.045f / speed + 1f);
            MC_TimedBuff.For(c.data)?.Set("mc_rush", 0.05f, 0f, 0.3f, hits * 0.045f / speed + 0.6f);
            MC_Stand standIn = MC_Stand.Summon(c.data, p, F(c, a, "o3"), hits * 0.045f / speed + 1.4f);
            // Without a Stand the barrage still runs and hurts, and the afterimages fall back to
            // size 1.
            float fistSize = standIn != null ? standIn.size : 1f;
            bool cries = B(c, a, "t1");

            for (int i = 0; i < hits; i++)
            {
                // Stops early when either side dies; the finisher is then skipped.
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) break;
                Vector3 tp = t.mainRig.position;
                Vector3 dir = MC_AnimeKit.Flat(tp - c.Pos);
                // side is the horizontal perpendicular to the attack line, used to scatter
                // afterimages and cries left and right.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                if (standIn != null)
                {
                    // The Stand strikes from in front of the target.
                    standIn.Anchor(tp - dir * 1.2f * standIn.size + Vector3.down * 0.35f * standIn.size, tp);
                    standIn.Punch(tp + UnityEngine.Random.insideUnitSphere * 0.3f, i % 2, 0.05f / speed);
                }
                // A few phantom reaches behind the real fist - afterimage energy.
                for (int g = 0; g < 4; g++)
                {
                    // Each afterimage sits 0.5 to 1.2 units back from the target, up to 0.7 to
                    // either side, and between -0.4 and 0.6 in height.
                    Vector3 gp = tp - dir * UnityEngine.Random.Range(0.5f, 1.2f) + side * UnityEngine.Random.Range(-0.7f, 0.7f) + Vector3.up * UnityEngine.Random.Range(-0.4f, 0.6f);
                    var gc = col; gc.a = 0.5f;
                    // With the Stand look on, each afterimage is a forearm reaching 0.7 * size
                    // toward the fist; otherwise it is a lone ghost fist.
                    if (MC_FrameCfg.StandLookOn) ArmGhost(gp - dir * 0.7f * fistSize, gp, gc, fistSize);
                    else MC_Stands.Ghost(gp, Quaternion.identity, gc, 0.22f * fistSize, 0.1f);
                }
                // Every barrage hit deals a full c.amount with a small push, so total damage grows
                // linearly with the hit count.
                MC_AnimeKit.Hurt(c, t, c.amount, dir * 0.4f, 0f);
                MC_Fx3.Punch(tp + UnityEngine.Random.insideUnitSphere * 0.25f, dir, col, 0.25f);
                if (i % 3 == 0) MC_FxPlus.Glow(tp + UnityEngine.Random.insideUnitSphere * 0.3f, Color.white, 1f, 0.08f, true);
                if (cries && i % 2 == 0) MC_Stands.Cry(tp + Vector3.up * UnityEngine.Random.Range(0.6f, 1.8f) + side * UnityEngine.Random.Range(-1.5f, 1.5f), p.Cry, col, UnityEngine.Random.Range(0.6f, 1.1f));
                yield return new WaitForSeconds(0.045f / speed);
            }
            // Finisher punch & heavy launch.
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                Vector3 tp = t.mainRig.position; Vector3 dir = MC_AnimeKit.Flat(tp - c.Pos);
                if (standIn != null) standIn.Punch(tp + dir * 0.5f, 1, 0.18f);
                yield return new WaitForSeconds(0.08f);
                if (B(c, a, "t2")) MC_Vfx.HitStop(0.16f);
                float sig = Signature(c, p, standIn, t, dir);  // the stand's own beat, if "Stand powers" is on
                // Finisher damage is c.amount times o1 (at least 1) times the signature, so amount
                // 10, o1 5 and Star Platinum's 1.5 give 75. o2 scales the launch and is never
                // negative.
                MC_AnimeKit.Hurt(c, t, c.amount * Mathf.Max(1f, F(c, a, "o1")) * sig, dir * Mathf.Max(0f, F(c, a, "o2")), 6f);
                MC_Fx3.Punch(tp, dir, col, 1.6f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(tp), 0.3f, 4f, col, 0.45f);
                MC_FxPlus.Streaks(tp, col, 40, 14f, 0.4f, 0.12f, 0.4f);
                MC_CamShake.FovPunch(6f, 0.3f);
                MC_CamShake.ShakeDir(dir, 0.35f, 0.3f);
                MC_Banner.Show(p.Finisher, col);
                MC_Stands.Cry(tp + Vector3.up * 1.8f, p.Finisher, col, 1.6f);
            }
            // This wait runs even when the barrage was cut short, so the Stand lingers 0.4 s
            // before Dismiss.
            yield return new WaitForSeconds(0.4f);
            if (standIn != null) standIn.Dismiss();
        }
        static IEnumerator Knives(MC_AbilityCtx c, string a)
        {
            // The knife count is c.count clamped to 1..40.
            int n = Mathf.Clamp(c.count, 1, 40);
            // Without t1, the knives are thrown with a null stop and the coroutine finishes on its
            // first step.
            if (B(c, a, "t1"))
            {
                // "ZA WARUDO!" : freeze the world, throw while frozen, resume together.
                var stop = new MC_TimeStop.Stop { user = c.data, team = c.Team, centre = c.Pos, radius = 0f };
                MC_Banner.Show("ZA WARUDO!", new Color(1f, 0.85f, 0.3f));
                var grey = MC_PostFx.Make("Knives", -85f, new Color(0.9f, 0.88f, 1f), 15f, 0.3f, Color.black, 0.1f, 0.15f, null);
                MC_TimeStop.ThrowKnives(c, c.data, n, F(c, a, "o1"), F(c, a, "o2"), c.amount, c.radius, B(c, a, "t2"), stop);
                yield return new WaitForSeconds(1.5f);
                // The grey screen starts fading over 0.3 s just before the banner and the release.
                grey.End(0.3f);
                MC_Banner.Show("TIME RESUMES", Color.white);
                // Whatever stop.knives holds after the 1.5 s wait is released together, and null
                // entries are skipped.
                foreach (var k in stop.knives) if (k != null) k.Release();
            }
            else MC_TimeStop.ThrowKnives(c, c.data, n, F(c, a, "o1"), F(c, a, "o2"), c.amount, c.radius, B(c, a, "t2"), null);
        }
        static IEnumerator RoadRoller(MC_AbilityCtx c, string a)
        {
            // A foe within 40 units sets the landing spot under it. With none, the roller drops 6
            // units ahead of the user.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 land = MC_PFx.Ground(t != null ? t.mainRig.position : c.Pos + c.Forward * 6f);

            MC_StandPreset p = Stand(c, a, 2);
            if (B(c, a, "t2"))
            {
                MC_Banner.Show("ZA WARUDO!", p.Colour);
                var grey = MC_PostFx.Make("Roller", -85f, new Color(0.9f, 0.88f, 1f), 15f, 0.3f, Color.black, 0.1f, 0.15f, null);
                foreach (var f in MC_AnimeKit.Foes(c, land, c.radius + 4f)) MC_TimedBuff.For(f)?.Set("mc_roller_stop", 0.02f, -0.95f, 0f, 2.6f);  // foes near the landing spot are held in place
                // A separate coroutine ends the grey look after 2.5 s, so the fall and pummel
                // below are not held up waiting for it.
                R.StartCoroutine(EndGrey(grey, 2.5f));
            }
            if (B(c, a, "t3")) MC_Banner.Show("ROAD ROLLER DA!", new Color(1f, 0.85f, 0.15f));

            // The drop height is o2 with a floor of 5, always above the rest height of 1.2 * scale
            // (at most 3.6), so the fall loop runs at least once.
            float drop = Mathf.Max(5f, F(c, a, "o2"));
            // Roller scale follows the radius: 7 gives 2, 1 is raised to 0.6, and 14 is capped at
            // 3.
            float scale = Mathf.Clamp(c.radius / 3.5f, 0.6f, 3f);
            var roller = BuildRoller(scale);
            roller.transform.position = land + Vector3.up * drop;
            roller.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-15f, 15f), UnityEngine.Random.value * 360f, UnityEngine.Random.Range(-20f, 20f));
            var shadow = MC_FxPlus.GroundGlow(null, land, new Color(0f, 0f, 0f, 0.6f), 3.5f * scale, 2f);
            float v = 0f;
            // The roller falls with a constant 30 units/s² acceleration while tumbling 40° a
            // second. It stops once its centre reaches 1.2 * scale above the ground and is then
            // snapped to exactly that height.
            while (roller.transform.position.y > land.y + 1.2f * scale)
            {
                v += 30f * Time.deltaTime;
                roller.transform.position += Vector3.down * v * Time.deltaTime;
                roller.transform.Rotate(Vector3.right, 40f * Time.deltaTime, Space.Self);
                yield return null;
            }
            roller.transform.position = land + Vector3.up * (1.2f * scale);
            MC_FxPlus.Shockwave(land, 0.5f, c.radius * 1.6f, new Color(0.75f, 0.65f, 0.5f), 0.6f);
            MC_Vfx.Burst(land + Vector3.up * 0.3f, new Color(0.45f, 0.38f, 0.3f, 0.95f), 50, 10f, 0.35f, 1.2f, 1.4f, c.radius * 0.5f);
            MC_Vfx.Crater(land, c.radius * 0.8f);
            MC_CamShake.Shake(0.45f, 0.5f); MC_CamShake.FovPunch(8f, 0.35f);
            MC_Feel.PlayBass(land);
            // Landing damage is a full c.amount to foes within c.radius, pushed away from the
            // landing point, plus a 1.5 s crushed buff.
            foreach (var f in MC_AnimeKit.Foes(c, land, c.radius))
            {
                MC_AnimeKit.Hurt(c, f, c.amount, MC_AnimeKit.Flat(f.mainRig.position - land) * 6f, 1f);
                MC_TimedBuff.For(f)?.Set("mc_crushed", 0.05f, -0.8f, 0f, 1.5f);
            }
            // The Stand pummels the roller from on top of it.
            MC_Stand s = MC_PFx.Alive(c.data) ? MC_Stand.Summon(c.data, p, 1.2f, 3f) : null;
            // The user jumps onto the roller only when a Stand was summoned. The pummel ticks
            // still run and hurt without one.
            Vector3 top = roller.transform.position + Vector3.up * (1.3f * scale);
            if (s != null) { MC_UnitOps.Teleport(c.data, top + Vector3.up * 0.6f - c.data.mainRig.position); MC_StayUpright.For(c.data, 2.5f); s.Anchor(top + Vector3.up * 0.2f, top); }
            // o1 sets the pummel ticks, 0..60, each 0.06 s apart, and each hurts foes within 0.7 *
            // radius for 0.08 * c.amount. For example, 25 ticks add up to 2 * c.amount.
            int hits = Mathf.Clamp(Mathf.RoundToInt(F(c, a, "o1")), 0, 60);
            for (int i = 0; i < hits; i++)
            {
                if (s != null) s.Punch(top + UnityEngine.Random.insideUnitSphere * 0.6f, i % 2, 0.05f);
                roller.transform.position = land + Vector3.up * (1.2f * scale) + UnityEngine.Random.insideUnitSphere * 0.08f;    // shuddering under it
                MC_Stands.Cry(top + Vector3.up * UnityEngine.Random.Range(0.8f, 2f) + UnityEngine.Random.insideUnitSphere, p.Cry, p.Colour, UnityEngine.Random.Range(0.7f, 1.2f));
                MC_FxPlus.Streaks(top, new Color(1f, 0.9f, 0.5f), 6, 5f, 0.2f, 0.07f, 0.8f);
                foreach (var f in MC_AnimeKit.Foes(c, land, c.radius * 0.7f)) MC_AnimeKit.Hurt(c, f, c.amount * 0.08f, Vector3.zero, 0f);
                yield return new WaitForSeconds(0.06f);
            }
            if (s != null) s.Dismiss();
            // With t1 the roller explodes using o3 and a 1.2 * radius reach, the user is thrown up
            // and back, and the roller is destroyed almost at once. Otherwise it stays for 2 s.
            if (B(c, a, "t1"))
            {
                MC_AnimeKit.Explode(c, land + Vector3.up, F(c, a, "o3"), c.radius * 1.2f, 800f);
                if (MC_PFx.Alive(c.data)) MC_UnitOps.Impulse(c.data, Vector3.up * 9f + c.Forward * -4f);
            }
            UnityEngine.Object.Destroy(roller, B(c, a, "t1") ? 0.05f : 2f);
            if (shadow != null) UnityEngine.Object.Destroy(shadow.gameObject);
        }

        static IEnumerator EndGrey(MC_PostFx grey, float after)
        {
            // The null check also catches an effect whose object was destroyed during the delay.
            yield return new WaitForSeconds(after);
            if (grey != null) grey.End(0.3f);
        }

        /// <summary>A procedural road roller built from primitives - no asset needed.</summary>
        static GameObject BuildRoller(float s)
        {
            // Every piece hangs under one root, so moving, rotating or destroying the root does
            // the same to the whole machine. The s factor scales each piece's size.
            var root = new GameObject("MC_RoadRoller");
            var t = root.transform;
            Color steel = new Color(0.95f, 0.78f, 0.1f, 1f), dark = new Color(0.12f, 0.12f, 0.13f, 1f), grip = new Color(0.55f, 0.56f, 0.58f, 1f);
            var m = MC_Stands.Solid;
            MC_Stands.Part(t, MC_Stands.Cube, m, steel, new Vector3(0f, 0.2f, -0.6f), new Vector3(2.2f, 1.3f, 2.8f) * s); // body
            MC_Stands.Part(t, MC_Stands.Cube, m, steel, new Vector3(0f, 1.25f, -1.1f), new Vector3(1.6f, 1.1f, 1.4f) * s);   // cab
            MC_Stands.Part(t, MC_Stands.Cube, m, new Color(0.25f, 0.35f, 0.45f, 1f), new Vector3(0f, 1.3f, -0.38f), new Vector3(1.3f, 0.7f, 0.05f) * s);  // window
            MC_Stands.Part(t, MC_Stands.Cube, m, dark, new Vector3(0f, 0.75f, 0.85f), new Vector3(2.3f, 0.25f, 0.25f) * s);     // front bar
            // The drum is built directly rather than through Part, and its collider is removed so
            // it has no physical collisions.
            var bx = GameObject.CreatePrimitive(PrimitiveType.Cylinder); UnityEngine.Object.Destroy(bx.GetComponent<Collider>());
            bx.transform.SetParent(t, false);
            bx.transform.localPosition = new Vector3(0f, -0.1f, 1.4f) * s;
            bx.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            bx.transform.localScale = new Vector3(1.6f, 1.15f, 1.6f) * s;
            // A property block tints this renderer alone and leaves the shared material's colour
            // untouched.
            var br = bx.GetComponent<MeshRenderer>(); br.sharedMaterial = m; var pb = new MaterialPropertyBlock(); pb.SetColor("_Color", grip); br.SetPropertyBlock(pb);  // the roller drum, darker than the body
            MC_Stands.Part(t, MC_Stands.Cube, m, dark, new Vector3(0f, -0.4f, -1.6f), new Vector3(2.4f, 0.8f, 0.8f) * s);     // rear rack
            return root;
        }

        /// <summary>Killer Queen's bomb on the foe in reach - a new bomb replaces an old one on the same
        /// body - followed by a few Sheer Heart Attack cars.</summary>
        static void KillerQueen(MC_AbilityCtx c, string a)
        {
            // Reach is c.radius + 6, never below 3.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 6f));
            MC_StandPreset p = Stand(c, a, 6);
            if (t != null && t.unit != null)
            {
                MC_Stand s = MC_Stand.Summon(c.data, p, 1f, 1.2f);
                if (s != null) { s.Anchor(t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1f, t.mainRig.position); s.Punch(t.mainRig.position, 1, 0.15f); }
                var old = t.unit.GetComponent<MC_KQBomb>();
                if (old != null) UnityEngine.Object.Destroy(old);   // one bomb per body
                var bomb = t.unit.gameObject.AddComponent<MC_KQBomb>();
                bomb.owner = c.data; bomb.data = t; bomb.ctx = c;
                // The fuse is c.duration with a 0.5 s floor. selfMult is o1, at least 1, and the
                // radius is at least 1. t1 sets onTouch and t2 sets chain.
                bomb.until = Time.time + Mathf.Max(0.5f, c.duration); bomb.damage = c.amount;
                bomb.selfMult = Mathf.Max(1f, F(c, a, "o1")); bomb.radius = Mathf.Max(1f, c.radius); bomb.onTouch = B(c, a, "t1"); bomb.chain = B(c, a, "t2");
                bomb.colour = p.Colour;
                MC_WorldText.Show(t.mainRig.position + Vector3.up * 1.6f, "BOMB", p.Colour, 1f, 1.2f);
                MC_FxPlus.Glow(t.mainRig.position, p.Colour, 3f, 0.35f, true);
            }
            // Spawns up to six cars within 1.2 of the user, each with 0.6 * c.amount. They are
            // made even when no bomb target was found.
            int cars = Mathf.Clamp(Mathf.RoundToInt(F(c, a, "o2")), 0, 6);
            for (int i = 0; i < cars; i++) MC_HeartAttack.Make(c, c.Pos + UnityEngine.Random.insideUnitSphere * 1.2f, c.amount * 0.6f);
        }

        public static void NoteBitesTheDust()
        {
            // Lets other code call MC_Rewind.Want without casting the move. BitesTheDust makes the
            // same call before anything else.
            MC_Rewind.Want();
        }

        /// <summary>Rewinds the units near the user to where they stood a moment ago, and optionally their
        /// health: allies get back health they lost, foes lose health they regained.</summary>
        static IEnumerator BitesTheDust(MC_AbilityCtx c, string a)
        {
            MC_Rewind.Want();
            // back is how far into the past the snapshot is read: c.duration with a 0.5 s floor.
            float back = Mathf.Max(0.5f, c.duration);
            MC_StandPreset p = Stand(c, a, 6);
            MC_Banner.Show("BITES THE DUST", p.Colour);
            MC_WorldText.Show(c.Pos + Vector3.up * 1.8f, "*click*", p.Colour, 1f, 0.8f);
            MC_Stand s = MC_Stand.Summon(c.data, p, 1f, 1.6f);
            var look = MC_PostFx.Make("Rewind", -55f, new Color(0.85f, 0.88f, 1f), 10f, 0.35f, new Color(0.15f, 0.05f, 0.2f), 0.4f, 0.15f, null);
            if (B(c, a, "t4")) ClockFace(c.Feet, p.Colour, 1.4f, Mathf.Clamp(c.radius * 0.3f, 2f, 6f));
            yield return new WaitForSeconds(0.35f);          // the 'click' lands - the world is still happening
            var caught = new List<DataHandler>();
            // Units are gathered after the 0.35 s delay, within max(3, radius) of where the user
            // is then. Team-mates, the user included, are always caught; foes only with t3.
            foreach (DataHandler h in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(h)) continue;
                if ((h.mainRig.position - c.Pos).magnitude > Mathf.Max(3f, c.radius)) continue;
                if (h.team == c.Team || B(c, a, "t3")) caught.Add(h);
            }
            int n = 0;
            foreach (DataHandler u in caught)
            {
                // Units without a snapshot for that time are skipped and not counted.
                MC_Rewind.Snap snap = MC_Rewind.At(u, back);
                if (snap == null) continue;
                Rigidbody[] rigs = u.allRigs.AllRigs;
                Vector3 was = u.mainRig.position;
                // Poses are restored only when the snapshot has one entry per rigidbody, so a body
                // that gained or lost rigs stays where it is. Velocities are zeroed so the bodies
                // do not carry their current motion into the old pose.
                if (B(c, a, "t2") && snap.pos.Length == rigs.Length)
                {
                    for (int m = 0; m < rigs.Length; m++)
                    {
                        if (rigs[m] == null) continue;
                        rigs[m].position = snap.pos[m];
                        rigs[m].rotation = snap.rot[m];
                        rigs[m].velocity = Vector3.zero;
                        rigs[m].angularVelocity = Vector3.zero;
                    }
                    MC_FxPlus.Beam(new[] { was, u.mainRig.position }, new Color(p.Colour.r, p.Colour.g, p.Colour.b, 0.6f), 0.18f, 0.6f, 0.7f);
                }
                if (B(c, a, "t1"))
                {
                    bool ally = u.team == c.Team;
                    // && binds tighter than ||, so allies only gain health and foes only lose it,
                    // capped at maximum. An ally at 40 with 70 recorded goes back to 70, and a foe
                    // at 50 with 30 recorded drops to 30. A foe hurt since the snapshot keeps its
                    // lower health.
                    if (ally && snap.health > u.health || !ally && snap.health < u.health)
                        u.health = Mathf.Min(u.maxHealth, snap.health);
                }
                MC_FxPlus.Glow(u.mainRig.position, p.Colour, 2f, 0.4f);
                // n counts every unit with a snapshot, whether or not t1 or t2 changed it.
                n++;
            }
            MC_FloatText.Show(c.data.mainRig.transform, n + " rewound", p.Colour);
            yield return new WaitForSeconds(0.6f);
            look.End(0.4f);
            if (s != null) s.Dismiss();
        }

        /// <summary>A clock face on the ground, its hands unwinding.</summary>
        static void ClockFace(Vector3 ground, Color colour, float seconds, float radius)
        {
            // Start and end radius are equal, so the ring holds its size for the whole effect.
            var face = MC_FxPlus.ShockwavePiece(ground, radius, radius, colour, seconds);
            face.spin = 0f;                                  // a clock face, not a turbine
            face.inFrac = 0.1f; face.outFrac = 0.3f;
            // Draws twelve hour ticks, one every 30°, from 78% to 90% of the radius just above the
            // ground.
            for (int i = 0; i < 12; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 30f, Vector3.up) * Vector3.forward;
                MC_FxPlus.Beam(new[] { ground + d * radius * 0.78f + Vector3.up * 0.08f, ground + d * radius * 0.9f + Vector3.up * 0.08f },
                    colour, 0.12f, seconds, 0.3f);
            }
            // The hands run in their own coroutine so ClockFace returns at once.
            MC_AbilityKit.Runner.StartCoroutine(ClockHands(ground, colour, seconds, radius));
        }
        static IEnumerator ClockHands(Vector3 g, Color colour, float seconds, float radius)
        {
            var big = MC_FxPlus.MakeLoop("MC_ClockHand", colour, 0.16f, 2);
            var small = MC_FxPlus.MakeLoop("MC_ClockHand", Color.white, 0.12f, 2);
            big.loop = small.loop = false;
            // Elapsed time uses scaled Time.time, so both the hand speed and the lifetime follow
            // any time-scale change.
            float t0 = Time.time;
            while (Time.time < t0 + seconds)
            {
                // Anticlockwise, and fast enough to be seen unwinding.
                float e = Time.time - t0;
                // The long hand turns 1080° a second, three full turns, and the short hand 90°.
                // Over the 1.4 s face used by Bites the Dust they sweep 4.2 turns and 126°.
                Vector3 db = Quaternion.AngleAxis(-e * 1080f, Vector3.up) * Vector3.forward;
                Vector3 ds = Quaternion.AngleAxis(-e * 90f, Vector3.up) * Vector3.forward;
                big.SetPosition(0, g + Vector3.up * 0.1f); big.SetPosition(1, g + Vector3.up * 0.1f + db * radius * 0.75f);
                small.SetPosition(0, g + Vector3.up * 0.12f); small.SetPosition(1, g + Vector3.up * 0.12f + ds * radius * 0.5f);
                yield return null;
            }
            UnityEngine.Object.Destroy(big.gameObject);
            UnityEngine.Object.Destroy(small.gameObject);
        }

        static IEnumerator EmeraldSplash(MC_AbilityCtx c, string a)
        {
            MC_StandPreset p = Stand(c, a, 8);
            MC_Stand s = MC_Stand.Summon(c.data, p, 1f, 1.8f);
            MC_Banner.Show(p.Finisher, p.Colour);
            // A 0.25 s wind-up after the banner; the aim and the homing pool are taken after it.
            yield return new WaitForSeconds(0.25f);
            Vector3 aim = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f));
            int n = Mathf.Clamp(c.count, 1, 60);
            float spread = F(c, a, "o1");
            // The homing pool is read once. Each gem picks a random member, which may have died
            // since.
            var targets = MC_AnimeKit.Foes(c, c.Pos, c.radius + 5f);
            for (int i = 0; i < n; i++)
            {
                // If the user dies mid-volley, the remaining gems and the tendril net are skipped.
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 from = s != null ? (s.FistPos(0) + s.FistPos(1)) * 0.5f : c.Pos + Vector3.up * 0.5f;  // from between both fists
                // Horizontal jitter is uniform within ±spread/2 degrees, so spread 40 scatters
                // gems up to 20° either side of the aim. A small random lift between -0.08 and
                // 0.15 is added before normalising.
                Vector3 d = Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread) * 0.5f, Vector3.up) * aim;
                d = (d + Vector3.up * UnityEngine.Random.Range(-0.08f, 0.15f)).normalized;
                var homing = targets.Count > 0 ? targets[UnityEngine.Random.Range(0, targets.Count)] : null;
                // Every gem carries a full c.amount. Up to 60 gems at 0.025 s apart make the
                // volley last up to 1.5 s.
                MC_Gem.Make(c, from, d, Mathf.Max(5f, F(c, a, "o2")), c.amount, homing, B(c, a, "t1"), p.Colour);
                // A punch every few gems, alternating hands.
                if (i % 3 == 0 && s != null) s.Punch(from + d * 1.2f, i % 2, 0.08f);
                yield return new WaitForSeconds(0.025f);
            }
            if (B(c, a, "t2")) R.StartCoroutine(TendrilNet(c, p.Colour));
        }
        /// <summary>A net of emerald tendrils on the ground ahead that slows foes standing in it.</summary>
        static IEnumerator TendrilNet(MC_AbilityCtx c, Color col)
        {
            // The net is centred half a radius ahead of the user, with its radius at least 3 and
            // its life at least 1 s.
            Vector3 centre = MC_PFx.Ground(c.Pos + c.Forward * c.radius * 0.5f);
            float r = Mathf.Max(3f, c.radius * 0.6f), life = Mathf.Max(1f, c.duration);
            for (int i = 0; i < 10; i++)
            {
                // Ten rim points sit every 36°, and each beam joins one to the point 144° further
                // on, four steps ahead, with its middle raised 0.3.
                Vector3 a = centre + Quaternion.AngleAxis(i * 36f, Vector3.up) * Vector3.forward * r + Vector3.up * 0.4f;
                Vector3 b = centre + Quaternion.AngleAxis(i * 36f + 144f, Vector3.up) * Vector3.forward * r + Vector3.up * 0.4f;
                MC_FxPlus.Beam(new[] { a, (a + b) * 0.5f + Vector3.up * 0.3f, b }, new Color(col.r, col.g, col.b, 0.75f), 0.07f, life, 0.2f);
            }
            float end = Time.time + life;
            // The slow is reapplied every 0.3 s with a 0.4 s length, so it stays on while a foe
            // remains in the net and runs out shortly after it leaves or the net ends.
            while (Time.time < end)
            {
                foreach (var f in MC_AnimeKit.Foes(c, centre, r))
                    MC_TimedBuff.For(f)?.Set("mc_tendril", 0.45f, -0.3f, 0f, 0.4f);
                yield return new WaitForSeconds(0.3f);
            }
        }

        static IEnumerator Crossfire(MC_AbilityCtx c, string a)
        {
            MC_StandPreset p = Stand(c, a, 7);
            MC_Stand s = MC_Stand.Summon(c.data, p, 1.05f, 1.6f);
            MC_Banner.Show("CROSSFIRE HURRICANE!", p.Colour);
            yield return new WaitForSeconds(0.25f);
            Vector3 aim = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f));
            // Fires up to twelve ankhs, fanned evenly across spread degrees. With n = 5 and spread
            // 60 the angles are -30, -15, 0, 15 and 30. A single ankh goes straight along the aim.
            int n = Mathf.Clamp(c.count, 1, 12);
            float spread = F(c, a, "o1");
            for (int i = 0; i < n; i++)
            {
                Vector3 d = Quaternion.AngleAxis(n == 1 ? 0f : Mathf.Lerp(-spread * 0.5f, spread * 0.5f, i / (float)(n - 1)), Vector3.up) * aim;
                // Each ankh starts at the Stand's position raised 1.2 * size, re-read per shot, or
                // above the user when there is no Stand.
                Vector3 from = s != null ? s.transform.position + Vector3.up * 1.2f * s.size : c.Pos + Vector3.up * 0.6f;
                MC_Ankh.Make(c, from, d, Mathf.Max(4f, F(c, a, "o2")), c.amount, Mathf.Max(0.5f, c.duration), B(c, a, "t1"), B(c, a, "t2"), 1f);
                yield return new WaitForSeconds(0.08f);
            }
        }
        static bool Undead(DataHandler d)
        {
            // Matches lowercase substrings of the blueprint name, so "Skeleton Archer" and
            // "Necromancer" both count. A unit without a blueprint yields an empty string and
            // never matches.
            string u = d.unit != null && d.unit.unitBlueprint != null ? d.unit.unitBlueprint.name.ToLowerInvariant() : "";
            string[] k = { "skeleton", "zombie", "vampire", "ghost", "undead", "mummy", "lich", "reaper", "bone", "necro", "dio", "pillar" };
            foreach (string s in k) if (u.Contains(s)) return true; return false;
        }

        // =================================================================  HAMON OVERDRIVE
        static IEnumerator Hamon(MC_AbilityCtx c, string a)
        {
            // Target reach is c.radius + 4, at least 3. With no target the move does nothing.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 4f));
            if (t == null) yield break;
            Color sun = new Color(1f, 0.85f, 0.25f); MC_Banner.Show("SUNLIGHT YELLOW OVERDRIVE!", sun);
            Vector3 behind = t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1.1f;
            MC_FxPlus.Beam(new[] { c.Pos, behind }, sun, 0.3f, 0.3f, 0.7f);
            // The user is moved to the point 1.1 units from the target on the line through the
            // user, leaving a sun-coloured trail.
            MC_UnitOps.Teleport(c.data, behind - c.Pos);
            MC_StayUpright.For(c.data, 1.2f);
            // o2 gives the ripple count, 1..30, and c.amount is split across them.
            int hits = Mathf.Clamp(Mathf.RoundToInt(F(c, a, "o2")), 1, 30);
            // Undead targets take o1 percent extra, so o1 = 50 gives a bonus of 1.5.
            float bonus = Undead(t) ? 1f + F(c, a, "o1") / 100f : 1f;
            if (bonus > 1f) MC_WorldText.Show(t.mainRig.position + Vector3.up * 1.8f, "HAMON!", sun, 1.2f, 1f);
            for (int i = 0; i < hits && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                Vector3 tp = t.mainRig.position;
                for (int w = 0; w < 3; w++)
                {
                    var rp = MC_FxPlus.Piece("MC_HamonRipple", MC_FxPlus.Quad, MC_FxPlus.RingTex, sun, tp, Quaternion.LookRotation(MC_AnimeKit.Flat(tp - c.Pos)), 0.35f + w * 0.1f);
                    rp.from = Vector3.one * 0.2f; rp.to = Vector3.one * (1.2f + w * 0.6f);
                }
                MC_FxPlus.Streaks(tp, sun, 8, 6f, 0.3f, 0.07f, -0.2f);
                MC_Feel.Flicker(tp, sun, false, 0.3f, 6f);
                // Per-hit damage is c.amount / hits * bonus, so all hits together equal c.amount *
                // bonus. Amount 30 with ten hits and bonus 1.5 gives 4.5 each and 45 in all,
                // before the 0.5 * amount * bonus finisher of 22.5.
                MC_AnimeKit.Hurt(c, t, c.amount / hits * bonus, MC_AnimeKit.Flat(tp - c.Pos) * 0.8f, 0f);
                // t2 heals the user 2% of maximum health per ripple, up to 60% over 30 ripples.
                if (B(c, a, "t2")) MC_PFx.Heal(c.data, c.data.maxHealth * 0.02f);
                // t1 arcs to each other foe within 4 units with a 50% chance per ripple. Each arc
                // deals 30% of the per-hit damage, with that foe's own undead bonus.
                if (B(c, a, "t1"))
                    foreach (var f in MC_AnimeKit.Foes(c, tp, 4f)) if (f != t && UnityEngine.Random.value < 0.5f)
                    { MC_Vfx.Lightning(tp, f.mainRig.position, sun, 0.05f, 0.15f, 6, 0.3f); MC_AnimeKit.Hurt(c, f, c.amount / hits * 0.3f * (Undead(f) ? 1f + F(c, a, "o1") / 100f : 1f), Vector3.zero, 0f); }
                yield return new WaitForSeconds(0.08f);
            }
            if (MC_PFx.Alive(t))
            {
                MC_FxPlus.Glow(t.mainRig.position, sun, 4f, 0.35f, true);
                MC_AnimeKit.Hurt(c, t, c.amount * 0.5f * bonus, MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 10f, 3f);
            }
        }

        // =============================================================  SILVER CHARIOT RUSH
        static IEnumerator Chariot(MC_AbilityCtx c, string a)
        {
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 4f));
            if (t == null) yield break;
            MC_StandPreset p = Stand(c, a, 9);
            MC_Stand main = MC_Stand.Summon(c.data, p, 1f, 2.5f);
            var copies = new List<MC_Stand>();
            // o1 adds 0..8 afterimage Stands, each with a 2.2 s life. Copies that fail to summon
            // are left out.
            int dup = Mathf.Clamp(Mathf.RoundToInt(F(c, a, "o1")), 0, 8);
            for (int i = 0; i < dup; i++)
            {
                var copy = MC_Stand.Summon(c.data, p, 0.95f, 2.2f);
                if (copy != null) copies.Add(copy);
            }
            MC_Banner.Show(p.Finisher, p.Colour);
            float speed = Mathf.Max(0.2f, F(c, a, "o2"));
            // Deals c.count stabs, 1..120, each a full c.amount, spaced 0.035 s / speed apart. At
            // speed 1, 60 stabs take 2.1 s.
            int stabs = Mathf.Clamp(c.count, 1, 120);
            Color blade = new Color(0.9f, 0.95f, 1f);
            for (int i = 0; i < stabs && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                Vector3 tp = t.mainRig.position;
                // The Stand and its afterimages circle the target.
                var ring = new List<MC_Stand>(copies);
                if (main != null) ring.Add(main);
                for (int j = 0; j < ring.Count; j++)
                {
                    if (ring[j] == null) continue;
                    // Members are spaced evenly around the target, and the whole ring turns 40° a
                    // second. With three members the angles are 0, 120 and 240 plus Time.time *
                    // 40, placed 1.6 units out and 0.5 down.
                    float ang = (float)j / ring.Count * 360f + Time.time * 40f;
                    Vector3 at = tp + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * 1.6f + Vector3.down * 0.5f;
                    ring[j].Anchor(at, tp);
                }
                // Each stab is drawn as a short beam from a random point 1.4 units out, ending 0.4
                // past the target's centre.
                Vector3 from = tp + UnityEngine.Random.onUnitSphere * 1.4f;
                MC_FxPlus.Beam(new[] { from, tp + (tp - from).normalized * 0.4f }, blade, 0.06f, 0.12f, 0.8f);
                MC_FxPlus.Streaks(tp, blade, 3, 5f, 0.15f, 0.05f, 0.5f);
                if (i % 4 == 0) MC_Stands.Cry(tp + Vector3.up * UnityEngine.Random.Range(0.8f, 1.8f) + UnityEngine.Random.insideUnitSphere, p.Cry, p.Colour, 0.8f);
                MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
                yield return new WaitForSeconds(0.035f / speed);
            }
            foreach (var k in copies) if (k != null) k.Dismiss();
            if (main != null) main.Dismiss();
            // t1 gives the user a 6 s chariot buff afterwards, provided the user survived.
            if (B(c, a, "t1") && MC_PFx.Alive(c.data))
            {
                MC_WorldText.Show(c.Pos + Vector3.up * 1.8f, "ARMOUR OFF", p.Colour, 1f, 1f);
                MC_Vfx.Burst(c.Pos, new Color(0.6f, 0.62f, 0.66f), 20, 5f, 0.3f, 0.8f, 1.2f, 0.4f);
                MC_TimedBuff.For(c.data)?.Set("mc_chariot", 1.6f, 0.6f, 0f, 6f);
            }
        }

        // =============================================================  STICKY FINGERS
        static IEnumerator StickyFingers(MC_AbilityCtx c, string a)
        {
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 6f));
            if (t == null) yield break;
            MC_StandPreset p = Stand(c, a, 10);
            Vector3 from = c.Feet;
            Vector3 to = MC_PFx.Ground(t.mainRig.position);
            MC_Banner.Show("STICKY FINGERS", p.Colour);
            float len = (to - from).magnitude;
            // Uses four teeth per unit of length, kept within 4..160, so a 10 unit zipper gets 40.
            int teeth = Mathf.Clamp(Mathf.RoundToInt(len * 4f), 4, 160);
            Vector3 dir = MC_AnimeKit.Flat(to - from);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // With t2 the user is hidden and buffed for the trip, then reappears near the target
            // once the zipper is drawn.
            bool travel = B(c, a, "t2");
            if (travel)
            {
                // The user rides the zipper hidden.
                MC_PQ2.SetVisible(c.unit.gameObject, false);
                MC_TimedBuff.For(c.data)?.Set("mc_zip", 1f, 0f, 1f, 1f);
            }
            // A zipper drawn along the ground to the target.
            for (int i = 0; i < teeth; i++)
            {
                // Teeth are spread along the straight line from the user's feet to the ground
                // under the target. Each is snapped to the ground and sticks out 0.18 to alternate
                // sides.
                Vector3 tooth = MC_PFx.Ground(Vector3.Lerp(from, to, (float)i / teeth)) + Vector3.up * 0.05f;
                float w = i % 2 == 0 ? 0.18f : -0.18f;
                MC_FxPlus.Beam(new[] { tooth, tooth + side * w }, new Color(0.85f, 0.88f, 0.95f), 0.07f, 2.5f, 0.3f);
                if (i % 4 == 0) MC_FxPlus.Streaks(tooth, p.Colour, 2, 2f, 0.2f, 0.05f, 0.4f);
                // Yields on every sixth tooth, so the zipper is drawn over several frames: 40
                // teeth take 7 frames.
                if (i % 6 == 0) yield return null;
            }
            MC_FxPlus.Beam(new[] { from + Vector3.up * 0.05f, to + Vector3.up * 0.05f }, new Color(0.15f, 0.15f, 0.2f, 0.8f), 0.12f, 2.5f, 0.3f);
            if (travel && MC_PFx.Alive(c.data))
            {
                // The exit is 0.8 short of the target along the zipper. The user is placed 1 unit
                // above it and bounced upward.
                Vector3 exit = to - dir * 0.8f;
                MC_UnitOps.Teleport(c.data, exit + Vector3.up * 1f - c.data.mainRig.position);
                MC_PQ2.SetVisible(c.unit.gameObject, true);
                MC_Vfx.Burst(exit, new Color(0.45f, 0.4f, 0.35f), 20, 5f, 0.25f, 0.6f, 1f, 0.4f);
                MC_UnitOps.Impulse(c.data, Vector3.up * 5f);
            }
            // If the target died while the zipper was drawn, the move ends here without summoning
            // a Stand.
            if (!MC_PFx.Alive(t)) yield break;
            if (B(c, a, "t1"))
            {
                MC_TimedBuff.For(t)?.Set("mc_zipped", 0.02f, -0.6f, 0f, 2f);
                MC_FxPlus.ShockwavePiece(MC_PFx.Ground(t.mainRig.position), 1.2f, 1.2f, new Color(0.85f, 0.88f, 0.95f), 2f).spin = 220f;
            }
            MC_Stand s = MC_Stand.Summon(c.data, p, 1f, 2f);
            // o1 hits, 1..60, share c.amount between them. A 0.6 * c.amount finisher then knocks
            // the target away and up.
            int hits = Mathf.Clamp(Mathf.RoundToInt(F(c, a, "o1")), 1, 60);
            for (int i = 0; i < hits && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                Vector3 tp = t.mainRig.position;
                if (s != null)
                {
                    s.Anchor(tp - MC_AnimeKit.Flat(tp - c.Pos) * 1.1f + Vector3.down * 0.5f, tp);
                    s.Punch(tp + UnityEngine.Random.insideUnitSphere * 0.3f, i % 2, 0.05f);
                }
                MC_Stands.Cry(tp + Vector3.up * UnityEngine.Random.Range(0.7f, 1.7f) + UnityEngine.Random.insideUnitSphere, p.Cry, p.Colour, 0.8f);
                MC_AnimeKit.Hurt(c, t, c.amount / hits, Vector3.zero, 0f);
                yield return new WaitForSeconds(0.05f);
            }
            if (MC_PFx.Alive(t))
            {
                MC_AnimeKit.Hurt(c, t, c.amount * 0.6f, MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 8f + Vector3.up * 2f, 3f);
                MC_Banner.Show(p.Finisher, p.Colour);
                MC_FxPlus.Glow(t.mainRig.position, p.Colour, 3.5f, 0.3f, true);
            }
            if (s != null) s.Dismiss();
        }

        // =============================================================  MADE IN HEAVEN
        /// <summary>Speeds the whole world up for a while; the user is hastened on top of it.
        /// The game's time scale is put back afterwards unless something else changed it meanwhile.</summary>
        static IEnumerator MadeInHeaven(MC_AbilityCtx c, string a)
        {
            float dur = Mathf.Max(1f, c.duration);
            // World speed is o1 clamped to 1..3 and is written straight into Time.timeScale.
            // haste, at least 1, goes to the user's buff.
            float world = Mathf.Clamp(F(c, a, "o1"), 1f, 3f);
            float haste = Mathf.Max(1f, F(c, a, "o2"));
            Color col = new Color(0.75f, 0.9f, 1f);
            MC_Banner.Show("MADE IN HEAVEN", col);
            MC_FxPlus.Eruption(c.Feet, col, 1f, false);
            var look = MC_PostFx.Make("Heaven", 15f, new Color(0.88f, 0.95f, 1f), 10f, 0.25f, new Color(0.1f, 0.15f, 0.3f), 0.25f, 0.4f, null);
            // The scale before the cast is kept so it can be put back at the end.
            float before = Time.timeScale;
            Time.timeScale = world;
            MC_TimeGuard.Note(world);
            // The buff lasts dur * world, so 4 s at world speed 2 gives 8.
            MC_TimedBuff.For(c.data)?.Set("mc_heaven", haste, 0.5f, 0f, dur * world);
            // Toggle: the sun races across the sky.
            var suns = new List<KeyValuePair<Light, Quaternion>>();
            if (B(c, a, "t1"))
                foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                    if (l != null && l.type == LightType.Directional) suns.Add(new KeyValuePair<Light, Quaternion>(l, l.transform.rotation));
            // The end is measured in unscaled time, so the effect lasts dur real seconds whatever
            // world speed is set.
            float end = Time.unscaledTime + dur;
            float nextGhost = 0f;
            while (Time.unscaledTime < end && MC_PFx.Alive(c.data))
            {
                foreach (var sun in suns) if (sun.Key != null) sun.Key.transform.Rotate(Vector3.right, 220f * Time.unscaledDeltaTime, Space.World);
                // Ghosts are paced on scaled Time.time, so at world speed 2 one appears every 0.04
                // real seconds.
                if (B(c, a, "t2") && Time.time >= nextGhost && c.unit != null)
                {
                    nextGhost = Time.time + 0.08f;
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(col.r, col.g, col.b, 0.35f), 0.35f);
                }
                yield return null;
            }
            // Each collected directional light gets back the rotation it had before the cast.
            foreach (var sun in suns) if (sun.Key != null) sun.Key.transform.rotation = sun.Value;
            // Restores only while the scale is still the one this cast set. A prior scale of 1
            // with world 2 gives back 1. A prior scale at or above world, or near zero, resets to
            // 1 instead.
            if (Mathf.Approximately(Time.timeScale, world))
            {
                Time.timeScale = before > 0.01f && before < world ? before : 1f;
                MC_TimeGuard.Restored(Time.timeScale);
            }
            look.End(0.4f);
        }

        static IEnumerator Requiem(MC_AbilityCtx c, string a)
        {
            // dur, at least 1 s, sets both the Stand's life and the protection length. The
            // coroutine waits exactly that long before Dismiss.
            float dur = Mathf.Max(1f, c.duration);
            MC_StandPreset p = Stand(c, a, 11);                   // Stand: Gold Experience Requiem
            MC_Banner.Show("GOLD EXPERIENCE REQUIEM", p.Colour);
            MC_Stand s = MC_Stand.Summon(c.data, p, 1.15f, dur);
            MC_FxPlus.Eruption(c.Feet, p.Colour, 0.9f, false);
            MC_FxPlus.Orbit(c.data.mainRig.transform, p.Accent, dur, 7, 1.3f, 1.4f, false);
            MC_FxPlus.Flames(c.data.mainRig.transform, p.Colour, dur, 45f, 2.4f, 0.35f, 0.35f);
            // o1 is rounded to an integer stack count, and t1 is passed to Protect alongside it.
            int stacks = Mathf.RoundToInt(F(c, a, "o1"));
            bool death = B(c, a, "t1");
            MC_TimeStop.Protect(c.data, c.data, dur, stacks, death);
            if (B(c, a, "t2"))        // the same protection for team-mates near the user
                foreach (DataHandler t in MC_PFx.Units())
                {
                    // Skips the dead, the user (already protected above) and other teams. The
                    // range is c.radius with a floor of 2.
                    if (!MC_PFx.Alive(t) || t == c.data || t.team != c.Team) continue;
                    if ((t.mainRig.position - c.Pos).magnitude <= Mathf.Max(2f, c.radius))
                    { MC_TimeStop.Protect(t, c.data, dur, stacks, death); MC_FxPlus.Glow(t.mainRig.position, p.Colour, 2f, 0.4f); }
                }
            yield return new WaitForSeconds(dur);
            if (s != null) s.Dismiss();
        }
    }
}
