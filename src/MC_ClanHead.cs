/*
 * Dispatches the Head Clan abilities by name and runs each one as a coroutine on the shared kit
 * runner, except Contempt, which takes effect at once. Most moves pick a target within a minimum
 * radius and teleport the user beside it through Step. They then wait a few frames, recheck that
 * both units are alive, and land hits through Hit. Hit caps damage with Safe, then feeds the
 * target's Brink meter and the user's Pressure. Brink Strike, Break and Last Frame read or spend
 * the stagger that earlier hits build.
 */
using System.Collections;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Head Clan (Jujutsu Kaisen). Brink is the style: every clean hit feeds a target's
    /// meter and filling it staggers them (they take more and can be finished). Pressure
    /// is the style on the user: landing hits builds it, which quickens you.</summary>
    public static class MC_ClanHead
    {
        /// <summary>
        /// Run matches these against a.Name, and Entries reuses them, so renaming one changes both
        /// the dispatch and the listing.
        /// </summary>
        public const string NRush = "Frame Rush", NSnap = "Snap Step", NBrink = "Brink Strike", NBreak = "Break the Frame", NCheck = "Frame Check", NContempt = "Contempt", NLast = "Last Frame";
        /// <summary>
        /// One twenty-fourth of a second, about 0.0417 s; every wait below is a multiple of it.
        /// </summary>
        const float Frame = 1f / 24f;

        /// <summary>
        /// Every coroutine here is started on this runner, because a static class has no object of
        /// its own to host one.
        /// </summary>
        static MC_KitRunner R => MC_AbilityKit.Runner;

        public static bool Run(MC_AbilityCtx c, AbAction a) {
            // Returns false for a missing action, context, unit or rig, and for any name not in
            // the switch. True only means a move was started, not that it found a target.
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            switch (a.Name) {
                case NRush: R.StartCoroutine(Rush(c)); return true;
                case NSnap: R.StartCoroutine(Snap(c)); return true;
                case NBrink: R.StartCoroutine(BrinkStrike(c)); return true;
                case NBreak: R.StartCoroutine(Break(c)); return true;
                case NCheck: R.StartCoroutine(Check(c)); return true;
                case NContempt: Contempt(c); return true;
                case NLast: R.StartCoroutine(Last(c)); return true;
            }
            return false;
        }

        /// <summary>Levels a direction onto the ground plane.</summary>
        static Vector3 Flat(Vector3 v) {
            return MC_AnimeKit.Flat(v);
        }

        /// <summary>The damage after the Brink hold is taken into account: a unit not on the
        /// Brink keeps its head, so a hit may not carry it below a tenth of its life. A finisher,
        /// a staggered target or the config switch turns the hold off.</summary>
        public static float Safe(global::DataHandler d, float damage, bool finisher) {
            // A finisher, the hold switch turned off, or a staggered target lets the damage
            // through untouched.
            if (finisher || !MC_CombatHooks.On(MC_CombatHooks.ClanBrinkHold, true) || MC_Brink.Staggered(d)) return damage;
            float floor = d.maxHealth * .1f;
            // Example: max health 1000 and health 250 give a floor of 100, so a 400 hit is cut to
            // 150. At health 90 the cap is 0 and the hit deals nothing. Negative damage is clamped
            // to 0.
            return Mathf.Clamp(damage, 0f, Mathf.Max(0f, d.health - floor));
        }

        /// <summary>
        /// Damage is capped before Brink is added. So the hit that fills the meter and starts the
        /// stagger is still held by Safe, and only later hits land unheld. Each hit also adds 5
        /// Pressure to the user, whatever its damage.
        /// </summary>
        static void Hit(MC_AbilityCtx c, global::DataHandler t, float damage, Vector3 dir, float force, float brink, Color col, bool finisher = false) {
            MC_Fx3.Punch(t.mainRig.position, dir, Color.white, 1.4f + force * .1f);
            MC_AnimeKit.Hurt(c, t, Safe(t, damage, finisher), dir * force, .6f);
            MC_Brink.For(t).Add(brink, c.data, col);
            MC_ClanState.For(c.data, col).Add(5f);
        }

        /// <summary>
        /// The position is read before the teleport so that the half-transparent beam starts where
        /// the user stood. The teleport moves by the offset to 'to', not to an absolute point.
        /// </summary>
        static void Step(MC_AbilityCtx c, Vector3 to, Color col) {
            MC_ProjFx.GhostHere(c.data, col, .35f, .12f, true);
            Vector3 from = c.Pos;
            MC_UnitOps.Teleport(c.data, to - from);
            MC_FxPlus.Beam(new[] { from, to }, new Color(col.r, col.g, col.b, .5f), .05f, .15f, .7f);
        }

        static Color Col(MC_AbilityCtx c) => MC_AnimeKit.Col(c, MC_ProjFx.Blue);

        // ---- moves ------------------------------------------------------------
        static IEnumerator Rush(MC_AbilityCtx c) {
            Color col = Col(c);
            // The targeting range is never below 3 m, even when the context radius is smaller.
            global::DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            // At least three punches, even when count is zero or negative.
            yield return Flurry(c, t, col, Mathf.Max(3, c.count), c.amount, true);
        }

        static IEnumerator Flurry(MC_AbilityCtx c, global::DataHandler t, Color col, int punches, float damage, bool stepIn) {
            if (stepIn) {
                Vector3 rel = Flat(t.mainRig.position - c.Pos).normalized;
                // Lands 1.4 m short of the target, on the flat line from the user.
                Step(c, t.mainRig.position - rel * 1.4f, col);
                MC_ProjFx.Click(c.Pos);
                yield return new WaitForSeconds(Frame * 2f);
            }
            for (int i = 0; i < punches; i++) {
                // Both units are rechecked before each punch, so a kill ends the flurry early and
                // also skips the closing glow.
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                Vector3 dir = Flat(t.mainRig.position - c.Pos);
                // When the user stands on the target, the flat difference is near zero, so the
                // user's facing supplies a direction that can be normalized.
                if (dir.sqrMagnitude < .01f) dir = Flat(c.data.mainRig.transform.forward);
                dir.Normalize();
                // The side offset alternates 0.9 m to either side of the line, so the user weaves
                // round the target. Step only fires when the new spot is more than 0.5 m away.
                Vector3 shift = Vector3.Cross(Vector3.up, dir) * (i % 2 == 0 ? .9f : -.9f);
                Vector3 spot = t.mainRig.position - dir * 1.25f + shift;
                if ((spot - c.Pos).magnitude > .5f) Step(c, spot, col);
                // Knockback grows by one per punch (3, 4, 5...). Each punch adds 12 Brink, so nine
                // punches take an empty meter to 108 and stagger it, while eight reach only 96.
                Hit(c, t, damage, dir, 3f + i, 12f, col);
                if (i % 2 == 0) MC_ProjFx.Click(t.mainRig.position);
                MC_Vfx.HitStop(.02f);
                yield return new WaitForSeconds(Frame * 2f);
            }
            if (MC_PFx.Alive(t)) MC_FxPlus.Glow(t.mainRig.position, col, 2f, .2f, true);
        }

        static IEnumerator Snap(MC_AbilityCtx c) {
            Color col = Col(c);
            global::DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            Vector3 face = Flat(t.mainRig.position - c.Pos).normalized;
            MC_ProjFx.FilmStrip(MC_PFx.Ground(c.Pos), MC_PFx.Ground(t.mainRig.position + face * 1.3f), col, .5f);
            MC_CombatHud.Flash(Color.white, .3f, .05f);
            // Lands 1.3 m past the target on its far side. The hit below is sent along -face,
            // pushing the target back toward the side the user came from.
            Step(c, t.mainRig.position + face * 1.3f, col);
            yield return new WaitForSeconds(Frame * 2f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            Hit(c, t, c.amount, -face, 9f, 30f, col);
            MC_FloatText.Show(t.mainRig.transform, "SNAP", col);
            MC_Vfx.HitStop(.05f);
        }

        static IEnumerator BrinkStrike(MC_AbilityCtx c) {
            Color col = Col(c);
            global::DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            Vector3 face = Flat(t.mainRig.position - c.Pos).normalized;
            Step(c, t.mainRig.position - face * 1.5f, col);
            yield return new WaitForSeconds(Frame * 3f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            bool broken = MC_Brink.Staggered(t);
            // On a staggered target, count is a percent bonus: amount 150 with count 80 gives 150
            // × 1.8 = 270, and a negative count adds nothing. The same flag marks the hit as a
            // finisher. Its 55 Brink is ignored while staggered, because Add returns early.
            float damage = c.amount * (broken ? 1f + Mathf.Max(0, c.count) / 100f : 1f);
            Hit(c, t, damage, face, 12f, 55f, col, broken);
            MC_FloatText.Show(t.mainRig.transform, broken ? "CRUSHED" : "BRINK", col);
            MC_Vfx.HitStop(.1f);
            MC_CamShake.ShakeDir(face, .4f, .3f);
        }

        static IEnumerator Break(MC_AbilityCtx c) {
            Color col = Col(c);
            global::DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            Vector3 face = Flat(t.mainRig.position - c.Pos).normalized;
            if ((t.mainRig.position - c.Pos).magnitude > 2f) Step(c, t.mainRig.position - face * 1.3f, col);
            yield return new WaitForSeconds(Frame * 3f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            MC_Brink meter = MC_Brink.For(t);
            // A target also counts as broken while a live frame from MC_ProjFrame is aimed at it,
            // even with no stagger.
            bool broken = meter.Staggered() || MC_ProjFrameOn(t);
            // Unbroken, the uppercut deals only 40% of amount, so 170 becomes 68.
            float damage = c.amount * (broken ? 1f + Mathf.Max(0, c.count) / 100f : .4f);
            Vector3 p = t.mainRig.position;
            if (broken)
                for (int i = 0; i < 4; i++) {
                    GameObject ring = MC_ProjFx.Panel(p + Vector3.up * .9f + Random.insideUnitSphere * .25f, .4f, 1.8f, Frame * 5f);
                    ring.transform.rotation = Quaternion.LookRotation(face) * Quaternion.Euler(0f, 0f, i * 45f);
                }
            // The meter is spent before Hit, which ends the stagger. The finisher flag is what
            // lets this hit skip the hold, and it adds 0 Brink.
            if (broken) meter.Clear();
            Hit(c, t, damage, Vector3.up * .8f + face, broken ? 14f : 5f, broken ? 0f : 20f, col, broken);
            MC_FloatText.Show(t.mainRig.transform, broken ? "FRAME BROKEN" : "UPPERCUT", col);
            MC_Vfx.HitStop(broken ? .14f : .05f);
            MC_CamShake.ShakeDir(Vector3.up, broken ? .5f : .2f, .3f);
        }

        /// <summary>
        /// True while any frame aimed at t has not reached its end time; null entries are skipped.
        /// </summary>
        static bool MC_ProjFrameOn(global::DataHandler t) {
            foreach (MC_ProjFrame f in MC_ProjFrame.All)
                if (f != null && f.target == t && Time.time < f.until) return true;
            return false;
        }

        /// Frame Check: a stance that grants one planned dodge; once it triggers, a counter
        /// flurry hits the nearest enemy.
        static IEnumerator Check(MC_AbilityCtx c) {
            Color col = MC_Naoya.Counter(c);
            // The stance lasts at least 0.6 s.
            float hold = Mathf.Max(.6f, c.duration);
            // The guard gets one dodge for the stance window. The loop below only watches
            // dodgesLeft drop to zero to learn that the dodge was spent.
            MC_NaoyaGuard g = MC_NaoyaGuard.For(c.data);
            g.colour = col;
            g.dodgeUntil = Time.time + hold;
            g.dodgesLeft = 1;
            g.dodgeFrames = false;
            MC_FloatText.Show(c.data.mainRig.transform, "FRAME CHECK", col);
            MC_ProjFx.Click(c.Pos);
            float end = Time.time + hold;
            while (Time.time < end && MC_PFx.Alive(c.data)) {
                // Polled once a frame. A counter can only begin inside the window, and the
                // coroutine ends after that check whether or not a target was found.
                if (g.dodgesLeft <= 0) {
                    global::DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                    if (t != null) {
                        MC_FloatText.Show(c.data.mainRig.transform, "NOTED", col);
                        // Waits for the whole counter flurry before ending.
                        yield return Flurry(c, t, col, Mathf.Max(3, c.count), c.amount, true);
                    }
                    yield break;
                }
                yield return null;
            }
        }

        /// Last Frame: a barrage of one cut a frame on the target, stepping round it every
        /// fourth cut. The last cut is a finisher and ignores the Brink hold.
        static IEnumerator Last(MC_AbilityCtx c) {
            Color col = Col(c);
            global::DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(4f, c.radius));
            if (t == null) yield break;
            // A count of zero or less means 24; any other count is held to 6..48, so 3 becomes 6
            // and 100 becomes 48.
            int cuts = Mathf.Clamp(c.count > 0 ? c.count : 24, 6, 48);
            MC_Banner.Show("LAST FRAME", col);
            MC_CombatHud.Flash(Color.white, .5f, .1f);
            Vector3 face = Flat(t.mainRig.position - c.Pos).normalized;
            Step(c, t.mainRig.position - face * 1.5f, col);
            for (int i = 0; i < cuts; i++) {
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                Vector3 p = t.mainRig.position;
                // Each cut comes from a direction turned a further 47 degrees round the vertical.
                Vector3 dir = Quaternion.Euler(0f, i * 47f, 0f) * Vector3.forward;
                GameObject ring = MC_ProjFx.Panel(p + Vector3.up * .9f + Random.insideUnitSphere * .2f, .3f, 1.4f, Frame * 3f);
                ring.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, i * 37f);
                // Only the last cut is a finisher. Earlier cuts pass through Safe, which lets them
                // land in full once the target is staggered.
                Hit(c, t, c.amount, dir, 2f, 6f, col, i == cuts - 1);
                // On cuts 0, 4, 8 and so on, the user steps to 1.4 m from the target on the side
                // opposite the cut direction.
                if (i % 4 == 0) { MC_ProjFx.Click(p); Step(c, p - dir * 1.4f, col); }
                // One cut per frame, so the default 24 cuts take about one second.
                yield return new WaitForSeconds(Frame);
            }
            if (MC_PFx.Alive(t)) {
                MC_Vfx.HitStop(.15f);
                MC_CamShake.ShakeDir(Vector3.up, .5f, .4f);
                MC_FloatText.Show(t.mainRig.transform, "LAST FRAME", col);
            }
        }

        static void Contempt(MC_AbilityCtx c) {
            Color col = Col(c);
            float hold = Mathf.Max(1f, c.duration);
            // The amount is turned into a fraction capped at 0.8 (35 becomes 0.35), and the buff
            // lasts at least one second.
            MC_TimedBuff.For(c.data)?.Set("mc_clan_contempt", 1f, 0f, Mathf.Clamp(c.amount, 0f, 80f) / 100f, hold);
            foreach (global::DataHandler e in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(3f, c.radius))) {
                // Every foe in range gets the same fixed values for the same hold as the user's
                // buff.
                MC_TimedBuff.For(e)?.Set("mc_clan_hesitate", .45f, -.35f, 0f, hold);
                MC_FloatText.Show(e.mainRig.transform, "...", col);
            }
            MC_FloatText.Show(c.data.mainRig.transform, "CONTEMPT", col);
            MC_FxRework.Ring(c.Pos, Vector3.up, col, .4f, Mathf.Max(3f, c.radius) * .6f, .6f);
        }

        /// <summary>
        /// Each entry's name must match a case in Run; otherwise Run returns false when that action
        /// is used.
        /// </summary>
        public static readonly AbAction[] Entries = new[] {
            MC_AnimeKit.A(NRush, "Jujutsu Kaisen", AbAim.World, "Steps in and throws a flurry of fast punches, one every other frame, shifting round the target between them. Every punch builds Brink and Pressure.", "Damage per punch", 38f, "Range (m)", 14f, null, 0f, "Punches", 7),
            MC_AnimeKit.A(NSnap, "Jujutsu Kaisen", AbAim.World, "Two frames and it is behind the target, kicking it forward. A lot of Brink.", "Damage", 70f, "Reach (m)", 16f, null, 0f, null, 0),
            MC_AnimeKit.A(NBrink, "Jujutsu Kaisen", AbAim.World, "A heavy dive punch that drives the target to the brink: it fills most of its Brink meter. On a target already staggered it hits much harder.", "Damage", 150f, "Range (m)", 12f, null, 0f, "Bonus on staggered (%)", 80),
            MC_AnimeKit.A(NBreak, "Jujutsu Kaisen", AbAim.World, "An uppercut that shatters the frame. On a staggered or framed target it is the finisher and ignores Brink hold; on anything else it only builds Brink.", "Damage", 170f, "Range (m)", 8f, null, 0f, "Finisher bonus (%)", 120),
            MC_AnimeKit.A(NCheck, "Jujutsu Kaisen", AbAim.Self, "Two fingers raised: a calm stance that slips the next hit (planned dodge) and answers it with a counter flurry on the nearest enemy.", "Counter damage per punch", 35f, "Counter range (m)", 10f, "Stance lasts (s)", 2.5f, "Counter punches", 5),
            MC_AnimeKit.A(NContempt, "Jujutsu Kaisen", AbAim.Self, "A beckoning hand. Nearby enemies hesitate and slow, and it takes less damage while it holds still and does not attack.", "Damage taken less (%)", 35f, "Radius (m)", 9f, "Lasts (s)", 4f, null, 0),
            MC_AnimeKit.A(NLast, "Jujutsu Kaisen", AbAim.World, "The finale: a 24-cut sequence, one cut a frame, on the target. Cuts build Brink; once it is staggered every cut ignores Brink hold and the last frame breaks it.", "Damage per cut", 22f, "Range (m)", 14f, null, 0f, "Cuts", 24)
        };
    }
}
