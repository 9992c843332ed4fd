/*
 * Runs the possession kit for any unit whose blueprint carries the "play.aizen" flag set to "1".
 * Run matches an ability name to a coroutine and starts it on the shared kit runner. The chanted
 * spells wait on Chant, which writes a charge fraction from 0 to 1 into a one-element array that
 * the spell then reads to scale its size and damage. Per-unit state lives in static dictionaries
 * handed to MC_BattleReset.Track: combo step, last swing time, hypnosis expiry, dodge cooldown and
 * False Image hits. The Defence hook that Install registers reads these tables to cut, soak or
 * fully dodge incoming damage, and Shatter and FalseImage fill them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using GarneNo;
using UnityEngine;

namespace GarneNo
{
    // ============================================================
    // Aizen played through possession. The kit:
    //
    //   combo         a flat cut, a rising cut, then a thrust that
    //                 runs through everything in a line
    //   Sokatsui      chanted Hado 33, a blue flame jet
    //   Raikoho       chanted Hado 63, a lightning beam
    //   Rikujokoro    chanted Bakudo 61, six bars pin the mark
    //   Shunpo Cut    a stepped blink to the foe and a cut
    //   Shatter       complete hypnosis on everyone close
    //   False Image   a decoy that soaks the next hits
    //   Kurohitsugi   Hado 90, a black box closing on the mark
    //
    // A chanted spell grows with how long its key is held; a full
    // hold adds a bonus. On top of that an ILLUSION DODGE is
    // automatic: at most every 7s a heavy blow misses and Aizen
    // reappears behind whoever struck.
    // ============================================================
    public static class MC_AizenPlay
    {
        /// <summary>
        /// Key read from MC_UnitPowerStore; Is treats a unit as this kit only when the raw value is
        /// exactly the string "1".
        /// </summary>
        public const string Flag = "play.aizen";
        public const string NCombo = "Kyoka Suigetsu Combo";
        /// <summary>
        /// Seconds between illusion dodges. It sets the cooldown in Defence and scales the HUD fill
        /// in DodgeFill.
        /// </summary>
        internal const float DodgeEvery = 7f;

        /// <summary>
        /// Every coroutine in this class runs on this shared runner, not on the unit's own
        /// behaviour.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Mist and Reiatsu are internal and can be reached from outside this class; the other
        /// colours are private to it.
        /// </summary>
        internal static readonly Color Mist = new Color(0.82f, 0.76f, 1f);
        internal static readonly Color Reiatsu = new Color(0.62f, 0.32f, 0.92f);
        static readonly Color Blue = new Color(0.35f, 0.65f, 1f);
        static readonly Color Bolt = new Color(1f, 0.92f, 0.4f);
        static readonly Color Light = new Color(1f, 0.95f, 0.6f);

        const MC_FxStyle.Family Fam = MC_FxStyle.Family.Eye;

        /// <summary>
        /// Returns false for a null blueprint, so callers can pass a unit's blueprint without
        /// checking it first.
        /// </summary>
        public static bool Is(Landfall.TABS.UnitBlueprint bp)
        {
            return bp != null && MC_UnitPowerStore.Raw(bp, Flag) == "1";
        }

        /// <summary>
        /// Holds a single entry, the combo, aimed at the nearest foe with defaults of 55 damage and
        /// 3.5 m reach. Run also answers seven more names that are not in this array, so their
        /// strings must match exactly.
        /// </summary>
        public static readonly AbAction[] Entries = new[]
        {
            // The combo. Made for possession, which means left click.
            MC_AnimeKit.A(NCombo, "Bleach",
                AbAim.Nearest,
                "Made for possession (left click): a flat cut, a rising cut, then a calm " +
                "one-handed thrust that runs through everything in a line.",
                "Damage", 55f, "Reach (m)", 3.5f),
        };

        /// <summary>
        /// Returns false to mean "not handled here": null inputs, a dry run, no main rig, or a unit
        /// without the flag. True means only that a coroutine was started, not that anything was
        /// hit.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.dry || c.data == null || c.data.mainRig == null || !Is(c.bp))
                return false;
            // Matches exact strings, including the comma in "Shatter, Kyoka Suigetsu"; any other
            // name falls through to false.
            switch (a.Name)
            {
                case NCombo: R.StartCoroutine(Combo(c)); return true;
                case "Sokatsui": R.StartCoroutine(Sokatsui(c)); return true;
                case "Raikoho": R.StartCoroutine(Raikoho(c)); return true;
                case "Rikujokoro": R.StartCoroutine(Rikujokoro(c)); return true;
                case "Shunpo Cut": R.StartCoroutine(ShunpoCut(c)); return true;
                case "Shatter, Kyoka Suigetsu": R.StartCoroutine(Shatter(c)); return true;
                case "False Image": R.StartCoroutine(FalseImage(c)); return true;
                case "Kurohitsugi": R.StartCoroutine(Kurohitsugi(c)); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Each unit's running swing count. Combo increments it and uses it modulo 3 to pick the
        /// cut.
        /// </summary>
        static readonly Dictionary<DataHandler, int> step =
            MC_BattleReset.Track(new Dictionary<DataHandler, int>());
        /// <summary>
        /// Time of each unit's last accepted swing. Combo uses it for the AI 0.7 s throttle and for
        /// the 1.1 s chain window.
        /// </summary>
        static readonly Dictionary<DataHandler, float> lastSwing =
            MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        static Vector3 Chest(DataHandler d) => MC_MightPlay.Chest(d);
        static Color A(Color c, float a) => MC_MightPlay.A(c, a);
        static Vector3 Flat(Vector3 v, Vector3 fallback) => MC_MightPlay.Flat(v, fallback);
        /// <summary>
        /// The hand point from MC_MightPlay.Hand with true as the second argument. Every spell here
        /// uses it as its muzzle or blade tip.
        /// </summary>
        static Vector3 Blade(DataHandler d, Vector3 dir) => MC_MightPlay.Hand(d, true, dir);
        /// <summary>
        /// Applies the "mc_stun" timed buff with zero values for the given seconds. If the unit has
        /// no timed-buff holder, nothing happens.
        /// </summary>
        static void Stun(DataHandler d, float seconds) { var b = MC_TimedBuff.For(d); if (b != null) b.Set("mc_stun", 0f, 0f, 0f, seconds); }

        static void Say(DataHandler d, string text, Color col)
        { MC_FloatText.Show(d.mainRig.transform, text, col); }

        // A little hard stop on every swing that lands.
        static void Smack(Vector3 at, Color col, float big, bool player)
        {
            // Hit-stop grows with big. For example, big 0.9 gives 0.02 + 0.045 = 0.065 s and
            // round(5 + 8.1) = 13 streaks. The camera shakes only for a possessed caster or when
            // big is above 0.7.
            MC_Vfx.HitStop(0.02f + 0.05f * big);
            if (player || big > 0.7f) MC_CamShake.Shake(0.08f * big, 0.1f + 0.12f * big);
            MC_FxPlus.Glow(at, Color.white, 0.6f + big, 0.12f, true);
            MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(5 + 9 * big), 7f, 0.25f, 0.05f, 0.3f);
        }

        // ---------- the bodies ----------

        // A blink is stepped: Aizen is moved along in short hops and a
        // ghost of him is left at each one, which reads as the same body
        // going somewhere very fast. A faint trail joins start and end.
        internal static IEnumerator Blink(DataHandler d, Vector3 offset, int steps)
        {
            // The start point is kept so the closing trail can join it to the end point.
            var start = d.mainRig.position;
            MC_Vfx.Burst(start + Vector3.up * 0.3f, Mist, 8, 4f, 0.2f, 0.35f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, MC_PFx.Ground(start) + Vector3.up * 0.08f, Quaternion.identity,
                Vector3.one * 0.3f, Vector3.one * 1.8f, 0.25f, A(Color.white, 0.6f));

            // The offset is split into equal hops; Max(1, steps) avoids division by zero. For
            // example, 12 m over 3 steps is 4 m per frame. With steps 0 the loop never runs, yet
            // the trail and burst are still drawn.
            var step = offset / Mathf.Max(1, steps);
            // One hop per frame. The loop stops early if the unit dies partway.
            for (int i = 0; i < steps && MC_PFx.Alive(d); i++)
            {
                // The ghost is dropped before the move, so it marks where he just was.
                if (d.unit != null) MC_FxPlus.GhostUnit(d.unit, Vector3.zero, A(Mist, 0.4f), 0.3f);
                // Each hop goes through SafeOffset from where the unit actually stands now, and
                // the next hop starts from there. The hops do not re-aim at the original end
                // point.
                MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, step));
                yield return null;
            }
            // A unit that died mid-blink gets no trail or arrival burst.
            if (!MC_PFx.Alive(d)) yield break;
            MC_FxPlus.Beam(new[] { start + Vector3.up * 0.3f, d.mainRig.position + Vector3.up * 0.3f },
                new Color(1f, 1f, 1f, 0.35f), 0.1f, 0.2f, 0.7f);
            MC_Vfx.Burst(d.mainRig.position, Mist, 5, 2f, 0.15f, 0.3f);
        }

        // ---------- the familiar shape of a charged cast ----------

        // The words come out one by one while the key is held and the ring
        // at the blade builds. The charge is the share of the hold past a
        // short minimum; the caller treats got[0] >= 0.98 as full.
        static IEnumerator Chant(MC_AbilityCtx c, string[] words, Color col, float full, float[] got)
        {
            var d = c.data;
            bool player = MC_MightPlay.Player(c);
            // Only a possessed caster has a key; 0 marks the AI, which the holding test treats
            // separately.
            int key = player ? MC_PossessKeys.KeyFor(c.bp, c.slot) : 0;
            // An AI caster holds to full about a third of the time.
            float aiHold = UnityEngine.Random.value < 0.3f ? full + 0.1f : 0f;
            float t0 = Time.time;
            int said = 0;
            // The first word is due at 0.3 s, the same moment the caster is rooted.
            float nextWord = t0 + 0.3f;
            bool rooted = false;
            MC_AizenBody.Flare(d, full);
            // Dying ends the chant. The charge is still written to got, so each caller checks
            // Alive before casting.
            while (MC_PFx.Alive(d))
            {
                float t = Time.time - t0;
                // A player counts as holding only with a valid key that is down. The AI counts as
                // holding while the elapsed time is under aiHold.
                bool holding = player ? key > 0 && MC_PossessKeys.Held(key) : t < aiHold;
                // Every chant lasts at least 0.22 s. After that it stops on release or once full
                // is reached. For example, with full 1.2 and a release at 0.5 s, it stops on that
                // tick.
                if (t >= 0.22f && (!holding || t >= full)) break;
                // f is the visual build over all of full. It differs from the final charge, which
                // discounts the first 0.22 s.
                float f = Mathf.Clamp01(t / full);
                // Rooting happens once, after 0.3 s, for full + 0.3 s. A tap released earlier
                // never roots the caster.
                if (t > 0.3f && !rooted) { rooted = true; MC_AnimeKit.Root(c, full + 0.3f); }

                var hand = Blade(d, d.mainRig.transform.forward);
                // Three orbs circling the blade, tightening as it gathers.
                var r = d.mainRig.transform.right;
                // Three orbs sit 120° apart and spin at 360°/s. Their radius shrinks from 0.5 to
                // 0.3 as f goes from 0 to 1, and only the first one gets the true flag.
                for (int i = 0; i < 3; i++)
                {
                    float a = (Time.time * 360f + i * 120f) * Mathf.Deg2Rad;
                    MC_FxPlus.Glow(hand + (r * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * (0.5f - 0.2f * f),
                        col, 0.22f + 0.25f * f, 0.1f, i == 0);
                }
                MC_FxPlus.Glow(hand, col, 0.35f + 1.0f * f, 0.08f);
                // Ticks come every 0.04 s, so the rings fire on whichever ticks fall in the first
                // 0.05 s of each 0.25 s period. That gives a pulse about four times a second.
                if (t > 0.3f && Mathf.Repeat(t, 0.25f) < 0.05f)
                {
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, hand, Quaternion.FromToRotation(Vector3.up,
                        d.mainRig.transform.forward), Vector3.one * (0.6f + 1.4f * f), Vector3.one * (0.9f + 1.8f * f),
                        0.25f, A(col, 0.6f));
                    // And a slow ring at the feet, widening as it gathers,
                    // so the incantation is felt on the ground and not only
                    // held above the arm.
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, MC_PFx.Ground(d.mainRig.position) + Vector3.up * 0.06f,
                        Quaternion.identity, Vector3.one * (1f + 2f * f), Vector3.one * (1.4f + 2.5f * f),
                        0.3f, A(Reiatsu, 0.5f));
                }
                // Words are spaced (full − 0.3) / count apart, and never less than 0.2 s. For
                // example, with full 1.2 and three words they come at about 0.3, 0.6 and 0.9 s. On
                // an early release the remaining words are never said.
                if (t > 0.3f && Time.time >= nextWord && said < words.Length)
                {
                    Say(d, words[said], col);
                    said++;
                    nextWord = Time.time + Mathf.Max(0.2f, (full - 0.3f) / Mathf.Max(1, words.Length));
                }
                yield return new WaitForSeconds(0.04f);
            }
            // Charge is (held − 0.22) / (full − 0.22), clamped to 0..1. For example, with full 1.2
            // and a release at 0.71 s, that is 0.49 / 0.98 = 0.5. A hold that runs to full reaches
            // 1.
            got[0] = Mathf.Clamp01((Time.time - t0 - 0.22f) / (full - 0.22f));
            // The same 0.98 cut-off that every spell uses to mean a full incantation.
            if (got[0] >= 0.98f)
            {
                Say(d, "full incantation", Light);
                MC_Vfx.Flash(Chest(d), col, 8f, 4f, 0.2f);
            }
        }

        // ---------- combo swings ----------

        // Three swings chained off each other; the third is a one-handed
        // thrust run through everything in a line. An AI is held back to
        // one swing per 0.7s, and a gap of over 1.1s starts the chain again.
        static IEnumerator Combo(MC_AbilityCtx c)
        {
            var d = c.data;
            bool player = MC_MightPlay.Player(c);
            float now = Time.time;
            float last;
            // chained only says a previous swing exists; the time window is checked separately
            // below.
            bool chained = lastSwing.TryGetValue(d, out last);
            // An AI swinging again within 0.7 s of its last swing is dropped before step or
            // lastSwing change. A possessed player is never throttled here.
            if (!player && chained && now < last + 0.7f) yield break;
            int prev;
            // The count goes on only inside the 1.1 s window; otherwise it resets to 0. For
            // example, swings at 0, 0.5 and 1.0 s give n = 0, 1, 2, so the third is the thrust,
            // while a 1.2 s gap restarts at the flat cut.
            int n = chained && now < last + 1.1f && step.TryGetValue(d, out prev) ? prev + 1 : 0;
            // Both tables are written before the windup, so a press during this swing's windup
            // already chains from it.
            step[d] = n;
            lastSwing[d] = now;
            int k = n % 3;
            bool thrust = k == 2;
            // The thrust has a 0.16 s windup in a 0.5 s pose, so split = 0.32. The cuts have 0.07
            // s in 0.29 s, so split ≈ 0.24.
            float windup = thrust ? 0.16f : 0.07f;
            float total = windup + (thrust ? 0.34f : 0.22f);
            float split = windup / total;
            Vector3 cock, swing;
            // k picks the right-arm cock and strike offsets: 0 is the flat cut, 1 the rising cut,
            // 2 the thrust.
            if (k == 0)
            {
                cock = new Vector3(0.45f, 0.3f, 0.15f);
                swing = new Vector3(-0.4f, 0.22f, 0.55f);
            }
            else if (k == 1)
            {
                cock = new Vector3(-0.3f, -0.15f, 0.4f);
                swing = new Vector3(0.4f, 0.6f, 0.45f);
            }
            else
            {
                cock = new Vector3(0.22f, 0.22f, -0.25f);
                swing = new Vector3(0.05f, 0.25f, 1f);
            }
            // The left arm is held at this offset in every key, so only the sword arm moves.
            var off = new Vector3(-0.22f, -0.2f, 0f);
            // The arm holds the cock pose until split and reaches the strike 30% of the way
            // through the remaining time, then eases toward rest. For the thrust the keys fall at
            // 0, 0.32, 0.524 and 1.
            MC_MightPlay.Pose(d, "AizenCut" + k, total, new[] {
                MC_MightPlay.K(0f).At(MC_Pose.Limb.ArmR, cock, 1f).At(MC_Pose.Limb.ArmL, off, 0.5f),
                MC_MightPlay.K(split).At(MC_Pose.Limb.ArmR, cock, 1f).At(MC_Pose.Limb.ArmL, off, 0.5f)
                    .At(MC_Pose.Limb.Chest, new Vector3(0f, 0f, thrust ? -0.05f : 0f), 0.4f),
                MC_MightPlay.K(split + (1f - split) * 0.3f).At(MC_Pose.Limb.ArmR, swing, 1f).At(MC_Pose.Limb.ArmL, off, 0.5f)
                    .At(MC_Pose.Limb.Chest, new Vector3(0f, 0f, thrust ? 0.15f : 0.05f), 0.5f),
                MC_MightPlay.K(1f).At(MC_Pose.Limb.ArmR, Vector3.Lerp(swing, new Vector3(0.25f, 0.05f, 0.35f), 0.4f), 0.7f)
                    .At(MC_Pose.Limb.ArmL, off, 0.4f)});
            if (thrust)
            {
                MC_AizenBody.Flare(d, 0.4f);
                MC_FxPlus.Glow(Blade(d, c.Forward), Mist, 0.9f, windup, true);
            }
            // Hits are resolved only after the windup. A caster that dies during it deals nothing.
            yield return new WaitForSeconds(windup);
            if (!MC_PFx.Alive(d)) yield break;

            DataHandler pick;
            // The aim reaches up to 8 m. The picked unit is not used by the combo; only the
            // direction is.
            Vector3 dir = MC_MightPlay.Aim(c, 8f, out pick, true);
            float size = MC_MightPlay.Size(d);
            // Reach is the context radius clamped to 2–8 m and scaled by the square root of body
            // size. For example, radius 3.5 and size 4 give 7 m.
            float reach = Mathf.Clamp(c.radius, 2f, 8f) * Mathf.Sqrt(size);
            var root = Chest(d);
            // The set stops a foe being hurt twice in one swing. at starts in front of the caster
            // and ends on the last foe struck, which is where Smack plays.
            var hit = new HashSet<DataHandler>();
            var at = root + dir * reach * 0.6f;
            if (thrust)
            {
                // The thrust line is 2.6 × reach, so a 3.5 m reach runs 9.1 m.
                float len = reach * 2.6f;
                MC_MightPlay.Push(d, dir * 2.5f);
                // A sphere over the middle of the line gathers candidates. Only those whose chest
                // is within 1.1 × √size of the segment take 1.8× damage.
                foreach (var f in MC_AnimeKit.Foes(c, root + dir * len * 0.5f, len * 0.5f + 1.5f))
                {
                    if (MC_AnimeKit.SegDist(Chest(f), root, root + dir * len) < 1.1f * Mathf.Sqrt(size) && hit.Add(f))
                    {
                        at = Chest(f);
                        MC_AnimeKit.Hurt(c, f, c.amount * 1.8f, dir * 7f, 1.5f);
                    }
                }
                var tip = Blade(d, dir);
                MC_SigFx.Shape(MC_SigFx.Form.Cone, tip, Quaternion.LookRotation(dir),
                    new Vector3(0.15f, 0.15f, len * 0.3f), new Vector3(0.45f, 0.45f, len), 0.3f, A(Mist, 0.7f));
                MC_FxPlus.Beam(new[] { tip, tip + dir * len }, Color.white, 0.06f, 0.18f, 0.7f);
                MC_FxPlus.Beam(new[] { tip, tip + dir * len }, A(Mist, 0.6f), 0.2f, 0.25f, 0.7f);
                MC_MightPlay.Boom(tip + dir * len, dir, 1.4f * size, 0.3f);
                MC_MightPlay.Boom(tip + dir * 0.5f, dir, 0.8f * size, 0.2f);
            }
            else
            {
                // Cuts take foes inside a 55° wedge measured on the ground plane and within reach
                // + 0.8 m. Flat falls back to the aim direction when the offset is close to
                // vertical.
                foreach (var f in MC_AnimeKit.Foes(c, root + dir * reach * 0.5f, reach))
                {
                    var to = f.mainRig.position - d.mainRig.position;
                    if (Vector3.Angle(Flat(to, dir), dir) < 55f && to.magnitude < reach + 0.8f && hit.Add(f))
                    {
                        at = Chest(f);
                        MC_AnimeKit.Hurt(c, f, c.amount, dir * 4f, 0.5f);
                    }
                }
                // The flat cut slashes in the world-up plane. The rising cut tilts that plane 55°
                // about the aim.
                var up = k == 0 ? Vector3.up : Quaternion.AngleAxis(-55f, dir) * Vector3.up;
                MC_FxStyle.Slash(root + dir * reach * 0.35f, dir, up, reach * 0.8f, 140f, Mist, 0.28f, -1f, Fam);
                // Only a possessed caster steps forward on a cut. The thrust pushes every caster.
                if (player) MC_MightPlay.Push(d, dir * 1f);
            }
            // With nothing hit there is no hit-stop or shake; the slash visuals still play.
            if (hit.Count > 0)
            {
                Smack(at, Mist, thrust ? 0.9f : 0.35f, player);
                if (thrust) MC_HeroFx.ImpactFrame(at, Mist, 0.6f);
            }
        }

        // ---------- Sokatsui: a blue flame jet along the aim ----------

        static IEnumerator Sokatsui(MC_AbilityCtx c)
        {
            var d = c.data;
            MC_PoseLib.Play(d, MC_PoseLib.Arch.Cast, 0.25f, 1f, 0.5f, "Aizen Sokatsui");
            var got = new float[1];
            // The chant is awaited, so got holds the final charge only after this line returns.
            yield return R.StartCoroutine(Chant(c, new[] { "Hado", "thirty", "three" }, Blue, 1.2f, got));
            if (!MC_PFx.Alive(d)) yield break;
            float k = got[0];
            bool player = MC_MightPlay.Player(c);
            Say(d, k >= 0.98f ? "Hado 33: Sokatsui!" : "Sokatsui", Blue);
            // Length is the radius clamped to 6–30 m, grown by up to half at full. For example,
            // radius 20 at full charge gives 30 m.
            float len = Mathf.Clamp(c.radius, 6f, 30f) * (1f + 0.5f * k);
            DataHandler pick;
            Vector3 dir = MC_MightPlay.Aim(c, len + 4f, out pick, false);
            var from = Blade(d, dir);
            // Width runs from 1.6 m empty to 3.2 m full; it is the hit distance from the jet's
            // line.
            float width = 1.6f * (1f + k);
            float jet = 14f + 16f * k;
            MC_Fx3.FlameJet(from, dir, len, jet, Blue, 0.45f + 0.35f * k, 1f + k);
            MC_SigFx.Shape(MC_SigFx.Form.Cone, from, Quaternion.LookRotation(dir),
                new Vector3(width * 0.3f, width * 0.3f, len * 0.2f), new Vector3(width, width, len),
                0.4f + 0.2f * k, A(Blue, 0.6f));
            MC_MightPlay.Boom(from + dir * 0.4f, dir, 1.2f + 1.6f * k, 0.3f);
            MC_FxPlus.Glow(from, Color.white, 1.4f + 1.5f * k, 0.15f, true);
            MC_CamShake.Shake(0.12f + 0.3f * k, 0.25f + 0.2f * k);
            if (k >= 0.98f)
            {
                MC_CamShake.FovPunch(-5f, 0.3f);
                MC_Vfx.Flash(from, Blue, 12f, 5f, 0.25f);
            }
            // Recoil pushes against the flattened aim, 1.5 m/s empty to 3.5 full. The fallback
            // covers an aim that is nearly vertical.
            MC_MightPlay.Push(d, -Flat(dir, -d.mainRig.transform.forward) * (1.5f + 2f * k));

            // The flame reaches each foe in order along the jet.
            var hits = new List<KeyValuePair<float, DataHandler>>();
            // Each foe near the line is stored with its distance along the jet, so hits can be
            // timed by that distance.
            foreach (var f in MC_AnimeKit.Foes(c, from + dir * len * 0.5f, len * 0.5f + width + 1f))
            {
                if (MC_AnimeKit.SegDist(Chest(f), from, from + dir * len) < width)
                    hits.Add(new KeyValuePair<float, DataHandler>(Vector3.Dot(Chest(f) - from, dir), f));
            }
            // Sorting by distance lets the loop below hit the nearer foes first.
            hits.Sort((x, y) => x.Key.CompareTo(y.Key));
            // The flame front crosses the full length in 0.3 s. For example, at 30 m it moves at
            // 100 m/s and reaches a foe 15 m out after 0.15 s. Foes with a negative key, beside or
            // behind the muzzle, are hit on the first frame.
            float speed = len / 0.3f;
            float t0 = Time.time;
            int next = 0;
            // The burn lasts the context duration, at least 1 s, doubled at full charge.
            float burn = Mathf.Max(1f, c.duration) * (1f + k);
            while (next < hits.Count)
            {
                float reached = (Time.time - t0) * speed;
                while (next < hits.Count && hits[next].Key <= reached)
                {
                    var h = hits[next].Value;
                    // A foe that died before the front arrived is skipped, but it still counts as
                    // passed.
                    if (MC_PFx.Alive(h))
                    {
                        MC_AnimeKit.Hurt(c, h, c.amount * (1f + 1.2f * k), dir * (6f + 6f * k), 2f + 2f * k);
                        MC_AnimeKit.Burn(c, h, 12f * (1f + k), burn);
                        Smack(Chest(h), Blue, 0.4f + 0.4f * k, player);
                        R.StartCoroutine(MC_FxPlus.TintBody(h.unit, Blue, burn, 0.4f, 6f, 0.6f));
                    }
                    next++;
                }
                yield return null;
            }
            // The end burst waits for the last hit. With no hits it plays at once.
            MC_Vfx.Burst(from + dir * len, Blue, 20, 6f, 0.3f, 0.6f, -0.2f, 1f + k);
        }

        // ---------- Raikoho: a lightning beam, a blast where it lands on full ----------

        static IEnumerator Raikoho(MC_AbilityCtx c)
        {
            var d = c.data;
            MC_PoseLib.Play(d, MC_PoseLib.Arch.Cast, 0.3f, 1f, 0.6f, "Aizen Raikoho");
            var got = new float[1];
            // Crawl is started, not awaited. It sparks for a fixed 1.6 s whenever the chant ends.
            R.StartCoroutine(Crawl(d, 1.6f));
            yield return R.StartCoroutine(Chant(c, new[] { "Hado", "sixty", "three" }, Bolt, 1.5f, got));
            if (!MC_PFx.Alive(d)) yield break;
            float k = got[0];
            bool player = MC_MightPlay.Player(c);
            Say(d, k >= 0.98f ? "Hado 63: Raikoho!" : "Raikoho", Bolt);
            DataHandler pick;
            // Length is the radius clamped to 6–34 m, plus up to 40% at full charge.
            float len = Mathf.Clamp(c.radius, 6f, 34f) * (1f + 0.4f * k);
            Vector3 dir = MC_MightPlay.Aim(c, len + 4f, out pick, false);
            var from = Blade(d, dir);
            var end = from + dir * len;
            // Width runs from 1.7 m to 3.06 m at full charge.
            float width = 1.7f * (1f + 0.8f * k);
            MC_FxPlus.Beam(new[] { from, end }, Bolt, 1.1f * (1f + k), 0.5f, 0.7f);
            MC_FxPlus.Beam(new[] { from, end }, Color.white, 0.35f * (1f + k), 0.55f, 0.7f);
            // The beam has 4 bolts empty and 8 full, each a little longer lived than the last.
            for (int i = 0; i < 4 + Mathf.RoundToInt(4f * k); i++)
                MC_Vfx.Lightning(from, end, Bolt, 0.12f, 0.35f + i * 0.08f, 14, 0.9f + 0.6f * k);
            MC_SigFx.Shape(MC_SigFx.Form.Helix, from, Quaternion.LookRotation(dir),
                new Vector3(width * 0.6f, width * 0.6f, len * 0.3f), new Vector3(width, width, len), 0.6f, A(Bolt, 0.6f));
            // Four rings launch down the beam, each started 0.05 s after the last.
            for (int i = 0; i < 4; i++)
            {
                MC_SigFx.Shape(MC_SigFx.Form.Ring, from + dir * 0.4f * i, Quaternion.FromToRotation(Vector3.up, dir),
                    Vector3.one * width * 0.4f, Vector3.one * width * 1.4f, 0.4f, A(Bolt, 0.8f),
                    dir * len * 1.6f, 0f, i * 0.05f);
            }
            MC_Fx3.AirBlast(from, dir, len, 8f, Bolt, 1f + k);
            MC_Vfx.Flash(from, Bolt, 10f, 5f, 0.25f);
            MC_CamShake.Shake(0.35f + 0.25f * k, 0.4f);
            MC_CamShake.FovPunch(-5f - 4f * k, 0.3f);
            MC_MightPlay.Push(d, -Flat(dir, -d.mainRig.transform.forward) * (3f + 3f * k));
            // Unlike Sokatsui's travelling front, every foe on the beam is hit on the same frame.
            foreach (var f in MC_AnimeKit.Foes(c, from + dir * len * 0.5f, len * 0.5f + width + 1f))
            {
                if (MC_AnimeKit.SegDist(Chest(f), from, end) < width)
                {
                    MC_AnimeKit.Hurt(c, f, c.amount * (1f + 1.2f * k), dir * (10f + 6f * k), 3f);
                    Smack(Chest(f), Bolt, 0.7f, player);
                    R.StartCoroutine(MC_FxPlus.Crackle(f.mainRig.transform, Bolt, 0.6f + 0.8f * k, 0.08f, 0.9f));
                    // Only a full incantation stuns the foes on the beam, for 1 s.
                    if (k >= 0.98f) Stun(f, 1f);
                }
            }
            // On full charge a blast lands where the beam meets the "Map" layer, or at its end.
            // Units do not stop the landing point because only that layer is tested.
            if (k >= 0.98f)
            {
                var land = end;
                RaycastHit hit;
                if (Physics.Raycast(from, dir, out hit, len, LayerMask.GetMask("Map"))) land = hit.point;
                MC_FxStyle.Burst(land, Bolt, 2.5f, MC_FxStyle.Family.Void);
                MC_FxStyle.Shockwave(MC_PFx.Ground(land), Bolt, 5f, 0.4f, MC_FxStyle.Family.Void);
                MC_SigFx.Shape(MC_SigFx.Form.Ball, land, UnityEngine.Random.rotation, Vector3.one * 0.6f,
                    Vector3.one * 4f, 0.3f, new Color(1f, 1f, 0.85f, 0.8f));
                // The blast hurts foes within 4 m for half damage and throws them outward on the
                // ground plane. A foe on the beam and near the landing point takes both hits.
                foreach (var f in MC_AnimeKit.Foes(c, land, 4f))
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.5f, Flat(f.mainRig.position - land, dir) * 8f, 4f);
            }
        }

        // Sparks crawling over the blade and the off hand while Raikoho gathers.
        static IEnumerator Crawl(DataHandler d, float max)
        {
            // Arcs come every 0.07 s until max seconds pass or the caster dies.
            float t0 = Time.time;
            while (Time.time < t0 + max && MC_PFx.Alive(d))
            {
                var hand = Blade(d, d.mainRig.transform.forward);
                // Without a left hand, the off-hand arc collapses onto the blade point.
                var other = d.leftHand != null ? d.leftHand.position : hand;
                MC_Vfx.Lightning(hand, hand + UnityEngine.Random.onUnitSphere * 0.8f, Bolt, 0.04f, 0.12f, 5, 0.25f);
                MC_Vfx.Lightning(other, hand, Bolt, 0.035f, 0.1f, 4, 0.2f);
                yield return new WaitForSeconds(0.07f);
            }
        }

        // A flat coloured quad, used for the bars and the coffin walls.
        static MC_FxAnim Bar(Vector3 pos, Vector3 facing, Vector3 up, float w, float h, Color col, float life)
        {
            // LookRotation needs up to differ from facing. When they are nearly parallel, up is
            // replaced by a vector at right angles to facing.
            if (Vector3.Cross(facing, up).sqrMagnitude < 0.001f) up = Vector3.Cross(facing, Vector3.right);
            var bar = MC_FxPlus.Piece("MC_AizenBar", MC_FxPlus.Quad, Texture2D.whiteTexture, col, pos,
                Quaternion.LookRotation(facing, up), life);
            // from and to are equal, so the quad keeps one size, w by h, for its whole life.
            bar.from = bar.to = new Vector3(w, h, 1f);
            bar.inFrac = 0.04f;
            bar.outFrac = 0.15f;
            bar.easePow = 1f;
            return bar;
        }

        // ---------- Rikujokoro: six bars into the mark, held in place ----------

        static IEnumerator Rikujokoro(MC_AbilityCtx c)
        {
            var d = c.data;
            MC_PoseLib.Play(d, MC_PoseLib.Arch.Bind, 0.25f, 1f, 0.5f, "Aizen Rikujokoro");
            var got = new float[1];
            yield return R.StartCoroutine(Chant(c, new[] { "Bakudo", "sixty", "one" }, Light, 1.2f, got));
            if (!MC_PFx.Alive(d)) yield break;
            float k = got[0];
            bool player = MC_MightPlay.Player(c);
            // Reach is the radius clamped to 6–30 m.
            float reach = Mathf.Clamp(c.radius, 6f, 30f);
            DataHandler mark;
            // The aimed unit is preferred; otherwise the nearest within reach is used. If neither
            // is alive the spell ends after the chant, which is then spent.
            MC_MightPlay.Aim(c, reach, out mark, true);
            if (mark == null) mark = MC_AbilityKit.PickTarget(c, AbAim.Nearest, reach);
            if (!MC_PFx.Alive(mark))
            {
                Say(d, "no target", Light);
                yield break;
            }
            Say(d, k >= 0.98f ? "Bakudo 61: Rikujokoro!" : "Rikujokoro", Light);

            // A full incantation pins up to three more around the mark.
            var pinned = new List<DataHandler> { mark };
            // A full incantation also pins up to three more foes within 4.5 m of the mark, four in
            // all.
            if (k >= 0.98f)
            {
                foreach (var f in MC_AnimeKit.Foes(c, mark.mainRig.position, 4.5f))
                    if (f != mark && pinned.Count < 4) pinned.Add(f);
            }
            // The hold lasts the duration, at least 1 s, stretched by up to 60%. For example, a 3
            // s duration at full charge gives 4.8 s.
            float secs = Mathf.Max(1f, c.duration) * (1f + 0.6f * k);
            var hand = Blade(d, d.mainRig.transform.forward);
            var spots = new List<Vector3>();
            foreach (var h in pinned)
            {
                // The stun outlasts the hold by 0.4 s, so a pinned foe never acts while still
                // being dragged back.
                Stun(h, secs + 0.4f);
                // spots is filled in the same order as pinned. The hold loop pairs them by index.
                spots.Add(h.mainRig.position);
                MC_FxPlus.Beam(new[] { hand, Chest(h) }, A(Light, 0.7f), 0.12f, 0.2f, 0.7f);
            }
            // Six waves of bars come 60° apart with ±10° jitter, 0.06 s per wave, about 0.36 s in
            // all.
            for (int i = 0; i < 6; i++)
            {
                foreach (var h in pinned)
                {
                    if (!MC_PFx.Alive(h)) continue;
                    var side = (Quaternion.Euler(0f, i * 60f + UnityEngine.Random.Range(-10f, 10f), 0f) * Vector3.forward
                        + Vector3.up * UnityEngine.Random.Range(-0.15f, 0.25f)).normalized;
                    var at = Chest(h);
                    MC_FxPlus.Beam(new[] { at + side * 5f, at + side * 0.6f }, A(Light, 0.8f), 0.18f, 0.12f, 0.7f);
                    var bar = Bar(at + side * 0.75f, Vector3.up, side, 0.35f, 1.5f, Light, secs + 0.3f);
                    // The bar follows the pinned rig at its offset, so it stays on the foe while
                    // the foe is nudged.
                    bar.follow = h.mainRig.transform;
                    bar.offset = side * 0.75f + Vector3.up * 0.25f;
                    MC_FxPlus.Glow(at + side * 0.3f, Color.white, 0.8f, 0.15f, true);
                }
                MC_CamShake.Shake(0.06f, 0.1f);
                yield return new WaitForSeconds(0.06f);
            }
            foreach (var h in pinned)
            {
                if (!MC_PFx.Alive(h)) continue;
                // The damage lands after the last bar, with no knockback, so the foe stays at its
                // spot.
                MC_AnimeKit.Hurt(c, h, c.amount * (1f + 0.8f * k), Vector3.zero, 0f);
                Smack(Chest(h), Light, 0.6f, player);
                MC_SigFx.Shape(MC_SigFx.Form.Ring, Chest(h), Quaternion.identity, Vector3.one * 0.4f,
                    Vector3.one * 2.2f, 0.35f, A(Light, 0.8f));
            }

            // Held where they were struck while Aizen lives.
            float until = Time.time + secs;
            // The hold ends early if Aizen dies. The stun still runs its own time.
            while (Time.time < until && MC_PFx.Alive(d))
            {
                for (int i = 0; i < pinned.Count; i++)
                {
                    var h = pinned[i];
                    if (!MC_PFx.Alive(h)) continue;
                    // Only horizontal drift is corrected, and only past 0.3 m (0.09 is 0.3
                    // squared). Velocity is cleared every 0.1 s.
                    var back = spots[i] - h.mainRig.position;
                    back.y = 0f;
                    if (back.sqrMagnitude > 0.09f) MC_UnitOps.Move(h, back);
                    h.mainRig.velocity = Vector3.zero;
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        // ---------- Shunpo Cut ----------

        static IEnumerator ShunpoCut(MC_AbilityCtx c)
        {
            var d = c.data;
            bool player = MC_MightPlay.Player(c);
            float reach = Mathf.Clamp(c.radius, 6f, 30f);
            // A possessed Aizen blinks where he is aimed even with nobody
            // there; the AI only blinks behind a foe.
            DataHandler pick;
            Vector3 dir = MC_MightPlay.Aim(c, reach, out pick, true);
            // The AI needs a picked foe. A possessed caster goes on without one.
            if (pick == null && !player) yield break;
            // With a foe, the spot is 1.4 m behind it along its flattened facing. Without one, it
            // is 8 m along the aim.
            Vector3 spot = pick != null
                ? pick.mainRig.position - Flat(pick.mainRig.transform.forward, dir) * 1.4f
                : d.mainRig.position + dir * 8f;
            Vector3 off = spot - d.mainRig.position;
            // The blink moves on the ground plane only; height comes from the moves themselves.
            off.y = 0;
            MC_PoseLib.Play(d, MC_PoseLib.Arch.SwordThrust, 0.08f, 1f, 0.3f, "Aizen Shunpo");
            yield return R.StartCoroutine(Blink(d, off, 3));
            if (!MC_PFx.Alive(d)) yield break;
            // He faces the foe only if it survived the blink; otherwise he faces the original aim.
            var face = pick != null && MC_PFx.Alive(pick)
                ? Flat(pick.mainRig.position - d.mainRig.position, dir) : dir;
            MC_MightPlay.Pose(d, "AizenShunpoCut", 0.35f, new[] {
                MC_MightPlay.K(0f).At(MC_Pose.Limb.ArmR, new Vector3(-0.35f, 0.5f, 0.3f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.22f, -0.2f, 0f), 0.5f),
                MC_MightPlay.K(0.35f).At(MC_Pose.Limb.ArmR, new Vector3(0.45f, -0.1f, 0.5f), 1f).At(MC_Pose.Limb.Chest, new Vector3(0, 0, 0.1f), 0.5f),
                MC_MightPlay.K(1f).At(MC_Pose.Limb.ArmR, new Vector3(0.3f, 0f, 0.3f), 0.6f)});
            yield return new WaitForSeconds(0.08f);
            if (!MC_PFx.Alive(d)) yield break;
            var root = Chest(d);
            MC_FxStyle.Slash(root + face * 1f, face, Quaternion.AngleAxis(50, face) * Vector3.up,
                1.6f, 150f, Mist, 0.3f, -1f, Fam);
            int struck = 0;
            // The cut hits foes within 2 m of a point 1.2 m ahead. The picked foe takes full
            // damage, others 60%. A picked foe that has moved out of that sphere is not hit.
            foreach (var f in MC_AnimeKit.Foes(c, root + face * 1.2f, 2f))
            {
                MC_AnimeKit.Hurt(c, f, c.amount * (f == pick ? 1f : 0.6f), face * 5f, 2f);
                struck++;
                if (f == pick) { Smack(Chest(f), Mist, 0.8f, player); MC_HeroFx.ImpactFrame(Chest(f), Mist, 0.6f); }
            }
            // Without a picked foe, one hit effect plays for any strike at all.
            if (struck > 0 && pick == null) Smack(root + face, Mist, 0.5f, player);
        }

        /// <summary>
        /// hypno holds an expiry time. Expired entries stay in the table but return false here.
        /// </summary>
        internal static bool Hypnotised(DataHandler d)
        {
            return d != null && hypno.TryGetValue(d, out float until) && Time.time < until;
        }

        // The hypnotised stagger about: every other tick each one either
        // lunges at the nearest other foe and cuts it, or drifts off while
        // a ghost of Aizen shows where it thinks he is.
        static IEnumerator Daze(MC_AbilityCtx c, List<DataHandler> who, float secs)
        {
            float until = Time.time + secs;
            int tick = 0;
            while (Time.time < until)
            {
                // Dead or expired units are dropped each tick. The coroutine ends when none are
                // left or secs run out.
                who.RemoveAll(e => !MC_PFx.Alive(e) || !Hypnotised(e));
                if (who.Count == 0) yield break;
                foreach (var h in who) MC_AizenKit.Marker(h);
                // Units act on even ticks, so every 0.4 s at the 0.2 s tick.
                if (tick % 2 == 0)
                {
                    foreach (var h in who)
                    {
                        var mt = MC_TimedBuff.For(h); if (mt != null) mt.Set("mc_aizp_daze", 0.6f, 0f, 0f, 0.5f);
                        DataHandler stuck = null;
                        // Foes is asked with Aizen's context, so the hypnotised unit picks its
                        // nearest target within 5 m from that same set, never from Aizen's side.
                        float best = 5f;
                        foreach (var o in MC_AnimeKit.Foes(c, h.mainRig.position, 5f))
                        {
                            float d = (o.mainRig.position - h.mainRig.position).magnitude;
                            if (o != h && d < best) { best = d; stuck = o; }
                        }
                        // There is a 40% chance to lunge and deal a flat 30 damage credited to the
                        // hypnotised unit. Otherwise it drifts.
                        if (stuck != null && UnityEngine.Random.value < 0.4f)
                        {
                            var face = Flat(stuck.mainRig.position - h.mainRig.position, Vector3.forward);
                            MC_UnitOps.Impulse(h, face * 2.5f);
                            MC_PFx.Damage(stuck, 30f, face, h.unit);
                            MC_FxStyle.Slash(Chest(stuck), face, Vector3.up, 0.9f, 110f, A(Mist, 0.8f), 0.25f, -1f, Fam);
                            if (UnityEngine.Random.value < 0.3f) Say(h, "Aizen?!", Mist);
                        }
                        else
                        {
                            // A random point 2.5 m away. The ghost of Aizen is drawn there as an
                            // offset from his real position, so it shows where the unit thinks he
                            // is.
                            var dir = h.mainRig.position + Quaternion.Euler(0, UnityEngine.Random.value * 360f, 0)
                                * Vector3.forward * 2.5f;
                            MC_UnitOps.Impulse(h, Flat(dir - h.mainRig.position, Vector3.forward) * 2.5f);
                            if (c.data.unit != null && MC_PFx.Alive(c.data))
                                MC_FxPlus.GhostUnit(c.data.unit, dir - c.data.mainRig.position, A(Mist, 0.4f), 0.45f);
                        }
                    }
                }
                tick++;
                yield return new WaitForSeconds(0.2f);
            }
        }

        // ---------- False Image ----------

        // The image stays where he stood and soaks the next hits; he slips
        // away to the side. When it breaks he blinks behind the nearest foe.
        static IEnumerator FalseImage(MC_AbilityCtx c)
        {
            var d = c.data;
            bool player = MC_MightPlay.Player(c);
            int key = player ? MC_PossessKeys.KeyFor(c.bp, c.slot) : 0;
            // The key's press count is kept, so a fresh press of the same key ends the image
            // early.
            int pressed = key > 0 ? MC_PossessKeys.Presses[key] : 0;
            // The image lasts the duration clamped to 1–8 s.
            float secs = Mathf.Clamp(c.duration, 1f, 8f);
            var spot = d.mainRig.position;
            Say(d, "False Image", Mist);

            // Defence reads these. At least one hit is soaked even when count is 0.
            imageHits[d] = Mathf.Max(1, c.count);
            imageAt[d] = spot;
            var near = MC_AbilityKit.PickTarget(c, AbAim.Nearest, 20f);
            var toward = MC_PFx.Alive(near) ? near.mainRig.position : spot + d.mainRig.transform.forward;
            // He slips 4 m away from the nearest foe, turned 60° left or right at random. The
            // fallback direction is behind him.
            var lane = Quaternion.Euler(0, UnityEngine.Random.value < 0.5f ? 60f : -60f, 0)
                * Flat(spot - toward, -d.mainRig.transform.forward);
            yield return R.StartCoroutine(Blink(d, lane * 4f, 4));
            if (d.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(d.unit, Mist, secs, 0.45f, 0, 0.4f));
            float until = Time.time + secs;
            float nextGhost = 0f;
            // The image lasts until time runs out, the caster dies, its hits are used up, or the
            // key is pressed again.
            while (Time.time < until && MC_PFx.Alive(d)
                && imageHits.TryGetValue(d, out int left) && left > 0
                && (key <= 0 || MC_PossessKeys.Presses[key] == pressed))
            {
                if (Time.time >= nextGhost && d.unit != null)
                {
                    // A ghost is redrawn every 0.15 s at the image spot, offset from his current
                    // position.
                    nextGhost = Time.time + 0.15f;
                    MC_FxPlus.GhostUnit(d.unit, spot - d.mainRig.position, A(Mist, 0.55f), 0.35f);
                }
                yield return null;
            }
            // Removing the entry stops Defence soaking hits, whichever condition ended the loop.
            imageHits.Remove(d);
            if (!MC_PFx.Alive(d)) yield break;
            Glass(spot + Vector3.up * 0.4f, 16);
            MC_FxPlus.Shockwave(MC_PFx.Ground(spot), 0.3f, 3f, Mist, 0.4f);
            MC_CamShake.Shake(0.15f, 0.2f);
            Say(d, "it was an image", Mist);

            // The nearest foe within 20 m, measured from where he now stands.
            DataHandler best = null;
            float bestDist = 20f;
            foreach (var f in MC_AnimeKit.Foes(c, d.mainRig.position, 20f))
            {
                float dist = (f.mainRig.position - d.mainRig.position).magnitude;
                if (dist < bestDist) { bestDist = dist; best = f; }
            }
            if (best == null) yield break;
            // The offset to 1.4 m behind that foe, flattened to the ground plane.
            var dest = best.mainRig.position - Flat(best.mainRig.transform.forward, Vector3.forward) * 1.4f - d.mainRig.position;
            dest.y = 0;
            yield return R.StartCoroutine(Blink(d, dest, 3));
            // A short beat after arriving before the cut. It lands only if both are still alive.
            yield return new WaitForSeconds(0.05f);
            if (MC_PFx.Alive(best) && MC_PFx.Alive(d))
            {
                var face = Flat(best.mainRig.position - d.mainRig.position, Vector3.forward);
                MC_AnimeKit.Hurt(c, best, c.amount, face * 6f, 2f);
                MC_FxStyle.Slash(Chest(best), face, Quaternion.AngleAxis(45, face) * Vector3.up, 1.4f, 150f, Mist, 0.3f, -1f, Fam);
                Smack(Chest(best), Mist, 0.8f, player);
                MC_HeroFx.ImpactFrame(Chest(best), Mist, 0.6f);
            }
        }

        // Shards of glass flung out from a point.
        static void Glass(Vector3 at, int n)
        {
            for (int i = 0; i < n; i++)
            {
                var fling = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 6f) + Vector3.up * 1.5f;
                float size = UnityEngine.Random.Range(0.15f, 0.35f);
                MC_SigFx.Shape(MC_SigFx.Form.Disc, at + UnityEngine.Random.insideUnitSphere * 0.5f, UnityEngine.Random.rotation,
                    new Vector3(size, 0.02f, size * 1.6f), new Vector3(size * 0.6f, 0.02f, size), 0.5f,
                    new Color(0.9f, 0.88f, 1f, 0.8f), fling, UnityEngine.Random.Range(-500f, 500f), 0f);
            }
            MC_Vfx.Flash(at, Mist, 5f, 3f, 0.12f);
            MC_Vfx.Burst(at, Mist, 14, 4f, 0.2f, 0.5f);
        }

        // ---------- Kurohitsugi: a black box closing on the mark ----------

        static MC_FxAnim[] Walls(Vector3 centre, float half, Color col, float life)
        {
            // Four side walls and a lid, with no floor. They start at three times half from the
            // centre. The lid faces up, so it takes forward as its up.
            var sides = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up };
            var walls = new MC_FxAnim[5];
            for (int i = 0; i < 5; i++)
            {
                walls[i] = Bar(centre + sides[i] * half * 3f, sides[i], i == 4 ? Vector3.forward : Vector3.up,
                    half * 2f, half * 2f, col, life);
            }
            return walls;
        }

        static void Box(MC_FxAnim[] walls, Vector3 centre, float dist)
        {
            // This order must match Walls, because walls[i] is moved along sides[i].
            var sides = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up };
            for (int i = 0; i < walls.Length; i++)
            {
                if (walls[i] != null) walls[i].transform.position = centre + sides[i] * dist;
            }
        }

        static IEnumerator Kurohitsugi(MC_AbilityCtx c)
        {
            var d = c.data;
            bool player = MC_MightPlay.Player(c);
            DataHandler mark;
            MC_MightPlay.Aim(c, 30f, out mark, true);
            // A possessed caster can place the box at an aim point even with no unit under it.
            Vector3? point = player ? MC_NaoyaAim.AimPoint() : null;
            Vector3 centre;
            // The centre comes from the aimed foe's chest, else the aim point raised 1 m, else the
            // nearest foe within 30 m, else 8 m ahead.
            if (mark != null) centre = Chest(mark);
            else if (point.HasValue) centre = point.Value + Vector3.up;
            else
            {
                mark = MC_AbilityKit.PickTarget(c, AbAim.Nearest, 30f);
                centre = MC_PFx.Alive(mark) ? Chest(mark) : d.mainRig.position + d.mainRig.transform.forward * 8f;
            }
            // r is the radius clamped to 3–10 and scaled by 1.5, so 4.5–15 m. half is 0.4r clamped
            // to 2–4.5. For example, radius 6 gives r 9 and half 3.6.
            float r = Mathf.Clamp(c.radius, 3f, 10f) * 1.5f;
            float half = Mathf.Clamp(r * 0.4f, 2f, 4.5f);
            MC_AnimeKit.Root(c, 2f);
            MC_MightPlay.Pose(d, "AizenCoffin", 1.6f, new[] {
                MC_MightPlay.K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.3f, -0.3f, 0.15f), 0.6f).At(MC_Pose.Limb.ArmL, new Vector3(-0.1f, 0.4f, 0.7f), 1f),
                MC_MightPlay.K(1f).At(MC_Pose.Limb.ArmR, new Vector3(0.3f, -0.3f, 0.15f), 0.6f).At(MC_Pose.Limb.ArmL, new Vector3(-0.1f, 0.45f, 0.75f), 1f)});
            MC_AizenBody.Flare(d, 2f);
            MC_CamShake.FovPunch(-10f, 1.6f);

            // The incantation: the words, reiatsu circling the off hand and
            // a dark ring gathering under the mark.
            var words = new[] { "Hado", "ninety", "Kurohitsugi" };
            float t0 = Time.time;
            int said = 0;
            // The incantation is a fixed 1.5 s, not held. The centre tracks a living mark
            // throughout.
            while (Time.time < t0 + 1.5f && MC_PFx.Alive(d))
            {
                float f = (Time.time - t0) / 1.5f;
                if (mark != null && MC_PFx.Alive(mark)) centre = Chest(mark);
                // Words come at 0.1, 0.55 and 1.0 s.
                if (said < words.Length && Time.time >= t0 + 0.1f + said * 0.45f)
                {
                    Say(d, words[said], Reiatsu);
                    said++;
                }
                var hand = d.leftHand != null ? d.leftHand.position : Chest(d);
                for (int i = 0; i < 3; i++)
                {
                    float a = (Time.time * 300f + i * 120f) * Mathf.Deg2Rad;
                    MC_FxPlus.Glow(hand + (d.mainRig.transform.right * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * 0.5f,
                        Reiatsu, 0.3f + 0.3f * f, 0.1f, i == 0);
                }
                // The ground glow and ring refresh in the first 0.05 s of each 0.3 s period.
                if (Mathf.Repeat(Time.time - t0, 0.3f) < 0.05f)
                {
                    MC_FxPlus.GroundGlow((Transform)null, MC_PFx.Ground(centre), new Color(0.08f, 0.02f, 0.14f, 0.5f + 0.3f * f),
                        r * 2f * (0.5f + 0.5f * f), 0.35f);
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, MC_PFx.Ground(centre) + Vector3.up * 0.1f, Quaternion.identity,
                        Vector3.one * r * 2f, Vector3.one * r * 0.8f, 0.35f, A(Reiatsu, 0.6f));
                }
                yield return new WaitForSeconds(0.04f);
            }
            if (!MC_PFx.Alive(d)) yield break;

            MC_Banner.Show("HADO 90: KUROHITSUGI", Reiatsu);
            // Who is inside is fixed here, at the end of the chant. Units entering later are not
            // caught.
            var inside = MC_AnimeKit.Foes(c, centre, r);
            foreach (var h in inside) Stun(h, 3f);
            // The walls live 3 s, which covers the close, the spears and the break.
            var walls = Walls(centre, half, new Color(0.05f, 0.02f, 0.09f, 0.95f), 3f);
            t0 = Time.time;
            while (Time.time < t0 + 0.5f)
            {
                float f = (Time.time - t0) / 0.5f;
                // The distance eases from 3 × half to half along f², slow then fast. At f = 0.5 it
                // is 2.5 × half.
                Box(walls, centre, Mathf.Lerp(half * 3f, half, f * f));
                foreach (var h in inside)
                {
                    // Caught units are pulled toward the centre every frame while the walls close.
                    if (MC_PFx.Alive(h)) MC_UnitOps.Impulse(h, Flat(centre - h.mainRig.position, Vector3.zero) * 3f);
                }
                yield return null;
            }
            // Snaps to the final distance in case the last frame stopped short.
            Box(walls, centre, half);
            MC_Vfx.HitStop(0.18f);
            MC_CamShake.Shake(0.4f, 0.3f);
            MC_HeroFx.ImpactFrame(centre, new Color(0.1f, 0.05f, 0.16f), 1f);

            // Spears of reiatsu through the box, a tick of damage every fourth.
            for (int i = 0; i < 28; i++)
            {
                var n = UnityEngine.Random.onUnitSphere;
                // Strongly downward directions are flipped, so spears come mostly from the sides
                // and above.
                if (n.y < -0.2f) n.y = -n.y;
                MC_FxPlus.Beam(new[] { centre + n * half * 2.4f, centre - n * half * 0.4f }, new Color(0.75f, 0.5f, 1f), 0.1f, 0.18f, 0.7f);
                MC_FxPlus.Glow(centre + n * half, Reiatsu, 0.7f, 0.15f, true);
                if (i % 4 == 0)
                {
                    MC_CamShake.Shake(0.12f, 0.08f);
                    foreach (var h in inside)
                    {
                        if (MC_PFx.Alive(h)) MC_AnimeKit.Hurt(c, h, c.amount * 0.08f, Vector3.zero, 0f);
                    }
                }
                yield return new WaitForSeconds(0.035f);
            }

            // The box breaks.
            foreach (var w in walls)
            {
                // A wall already gone is skipped instead of dereferenced.
                if (w == null) continue;
                MC_FxPlus.Streaks(w.transform.position, new Color(0.15f, 0.05f, 0.25f), 12, 8f, 0.5f, 0.14f, 0.8f);
                UnityEngine.Object.Destroy(w.gameObject);
            }
            Glass(centre, 20);
            MC_HeroFx.ImpactFrame(centre, new Color(0.1f, 0.05f, 0.16f), 1.3f);
            MC_InvertSphere.Make(centre, half * 1.8f, 0.08f, 0.25f);
            MC_SigFx.Shape(MC_SigFx.Form.Ball, centre, UnityEngine.Random.rotation, Vector3.one * half,
                Vector3.one * half * 3.5f, 0.35f, A(Reiatsu, 0.7f));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, MC_PFx.Ground(centre) + Vector3.up * 0.2f, Quaternion.identity,
                Vector3.one * half, Vector3.one * r * 3f, 0.6f, A(Reiatsu, 0.8f));
            MC_FxStyle.Shockwave(MC_PFx.Ground(centre), Reiatsu, r * 1.5f, 0.5f, MC_FxStyle.Family.Void);
            MC_Vfx.Burst(centre, Reiatsu, 40, 10f, 0.3f, 0.8f, 0.2f, half);
            MC_CamShake.Shake(0.6f, 0.5f);
            foreach (var h in inside)
            {
                if (!MC_PFx.Alive(h)) continue;
                // The break deals 1.2× with an outward push, so the whole spell totals 1.76× for a
                // unit caught throughout.
                MC_AnimeKit.Hurt(c, h, c.amount * 1.2f, Flat(h.mainRig.position - centre, Vector3.forward) * 6f, 5f);
                R.StartCoroutine(MC_FxPlus.TintBody(h.unit, Reiatsu, 0.8f, 0.5f, 0f, 0.4f));
            }
        }

        // ============================================================
        // ILLUSION DODGE
        // ------------------------------------------------------------
        // At most once every DodgeEvery seconds a heavy blow on Aizen
        // misses: glass breaks where he stood and he reappears behind
        // whoever struck, or to one side.
        // ============================================================
        internal static float DodgeFill(DataHandler d)
        { return d != null && nextDodge.TryGetValue(d, out float r) ? Mathf.Clamp01(1f - (r - Time.time) / DodgeEvery) : 1f; }


        /// <summary>
        /// Hypnosis expiry per unit. Shatter writes it, and Hypnotised, Daze and Defence read it.
        /// </summary>
        static readonly Dictionary<DataHandler, float> hypno = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// When each Aizen may next dodge. Defence sets it, and DodgeFill reads it for the HUD.
        /// </summary>
        static readonly Dictionary<DataHandler, float> nextDodge = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>
        /// Hits left for each standing False Image. FalseImage sets and removes it; Defence counts
        /// it down.
        /// </summary>
        static readonly Dictionary<DataHandler, int> imageHits = MC_BattleReset.Track(new Dictionary<DataHandler, int>());
        /// <summary>
        /// Where each image stands, so a soaked hit flashes there and not on Aizen.
        /// </summary>
        static readonly Dictionary<DataHandler, Vector3> imageAt = MC_BattleReset.Track(new Dictionary<DataHandler, Vector3>());

        /// <summary>
        /// Registered in Install. Every path returns false; it works through the ref damage and
        /// side effects.
        /// </summary>
        static bool Defence(DataHandler victim, ref float damage, Landfall.TABS.Unit damager, int kind)
        {
            try
            {
                // Only living Aizen units with positive damage are handled.
                if (victim == null || victim.Dead || damage <= 0f || victim.unit == null) return false;
                if (!Is(victim.unit.unitBlueprint)) return false;
                // A hypnotised striker was hitting an illusion: most of the
                // blow is lost and part of it turns back on the striker.
                var des = damager != null ? damager.data : null;
                // This is checked before the image and the dodge, so a hypnotised striker never
                // uses up either. For example, a 100 hit becomes 15 taken and 40 sent back.
                if (des != null && Hypnotised(des))
                {
                    float back = damage * 0.4f;
                    damage *= 0.15f;
                    MC_FxPlus.Beam(new[] { victim.mainRig.position + Vector3.up,
                        des.mainRig.position + Vector3.up }, Mist, 0.08f, 0.2f, 0.7f);
                    MC_FloatText.Show(des.mainRig.transform, "it was an illusion", Mist);
                    MC_FxPlus.Glow(Chest(des), Mist, 1f, 0.2f, true);
                    MC_PFx.Damage(des, back, Vector3.up, victim.unit);
                    return false;
                }
                // While a False Image stands, it takes the hit instead.
                int left;
                // Each soaked hit zeroes the damage. When the count reaches 0, FalseImage's loop
                // ends on its next frame.
                if (imageHits.TryGetValue(victim, out left) && left > 0)
                {
                    damage = 0f;
                    imageHits[victim] = left - 1;
                    var at = imageAt.TryGetValue(victim, out var a) ? a : victim.mainRig.position;
                    MC_Vfx.Flash(at + Vector3.up, Mist, 5f, 3f, 0.12f);
                    MC_Vfx.Burst(at + Vector3.up, Mist, 10, 4f, 0.2f, 0.4f);
                    return false;
                }
                // Blows under 8 pass through and leave the cooldown untouched.
                if (damage < 8f) return false;
                if (nextDodge.TryGetValue(victim, out var cd) && Time.time < cd) return false;
                // The cooldown is set before the dodge plays, so a second heavy hit on the same
                // frame is not dodged.
                nextDodge[victim] = Time.time + DodgeEvery;
                damage = 0f;
                var from = damager != null ? damager.data : null;
                // This is the two-argument overload, the dodge move, not the Shatter ability.
                R.StartCoroutine(Shatter(victim, from));
            }
            catch (Exception e) { MC_PatchGuard.Fail("AizenPlay.Dodge", e); }
            return false;
        }

        // ---------- Kyoka Suigetsu ----------

        // "Shatter, Kyoka Suigetsu": the blade is raised and glows, then
        // the world cracks and everyone close is put under complete
        // hypnosis and left to stagger through Daze.
        static IEnumerator Shatter(MC_AbilityCtx c)
        {
            var d = c.data;
            // He is rooted for the full 0.9 s pose.
            MC_AnimeKit.Root(c, 0.9f);
            MC_MightPlay.Pose(d, "AizenShatter", 0.9f, new[] {
                MC_MightPlay.K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.05f, 0.55f, 0.35f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.22f, -0.2f, 0f), 0.5f),
                MC_MightPlay.K(1f).At(MC_Pose.Limb.ArmR, new Vector3(0.05f, 0.55f, 0.35f), 0.8f).At(MC_Pose.Limb.ArmL, new Vector3(-0.22f, -0.2f, 0f), 0.5f)});
            MC_AizenBody.Flare(d, 1f);
            float t0 = Time.time;
            // The blade glows for 0.45 s before the shatter. Dying in this time cancels it.
            while (Time.time < t0 + 0.45f && MC_PFx.Alive(d))
            {
                var edge = Blade(d, d.mainRig.transform.forward);
                MC_FxPlus.Beam(new[] { edge, edge + Vector3.up * 1.1f }, new Color(1f, 1f, 1f, 0.7f), 0.05f, 0.08f, 0.7f);
                MC_FxPlus.Glow(edge + Vector3.up * UnityEngine.Random.value * 1.1f, Mist, 0.35f, 0.3f, false);
                yield return new WaitForSeconds(0.05f);
            }
            if (!MC_PFx.Alive(d)) yield break;

            MC_Banner.Show("SHATTER, KYOKA SUIGETSU", Mist);
            MC_Vfx.HitStop(0.08f);
            var crack = MC_CrackOverlay.Make(Mist, 0.3f);
            // The crack overlay breaks 0.15 s later, but only if one was made.
            if (crack != null) MC_PQ.Later(0.15f, crack.Shatter);
            // Radius and length are fixed at 10 m and 8 s, not taken from the context.
            float radius = 10f;
            float secs = 8f;
            var ground = MC_PFx.Ground(d.mainRig.position);
            var blade = Blade(d, d.mainRig.transform.forward) + Vector3.up * 0.5f;
            MC_FxPlus.Streaks(blade, Color.white, 30, 12f, 0.5f, 0.08f, 0.6f);
            MC_Vfx.Burst(blade, Mist, 40, 9f, 0.25f, 0.8f, 0.4f, 0.6f);
            MC_FxPlus.Shockwave(ground, 0.5f, radius, Mist, 0.9f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, ground + Vector3.up * 0.1f, Quaternion.identity,
                Vector3.one * 1f, Vector3.one * radius * 2f, 0.9f, A(Mist, 0.7f));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, ground + Vector3.up * 0.6f, Quaternion.identity,
                Vector3.one * 0.6f, Vector3.one * radius * 1.6f, 0.8f, A(Mist, 0.5f), default(Vector3), 0f, 0.1f);
            MC_FxPlus.GroundGlow((Transform)null, ground, A(Mist, 0.4f), radius * 2f, secs);
            MC_CamShake.FovPunch(-6f, 0.4f);
            MC_FxPlus.Puffs(d.mainRig.transform, A(Mist, 0.4f), secs, 16f, 1.4f, 0.4f);

            // Every foe within 10 m gets an expiry time. Daze receives the same list and prunes it
            // as units wake or die.
            var caught = MC_AnimeKit.Foes(c, d.mainRig.position, radius);
            foreach (var h in caught)
            {
                hypno[h] = Time.time + secs;
                Say(h, "complete hypnosis", Mist);
                var hp = h.mainRig.position + Vector3.up * 0.9f;
                MC_FxPlus.Beam(new[] { blade,
                    Vector3.Lerp(blade, hp, 0.5f) + Vector3.up * 0.6f, hp }, Mist, 0.06f, 0.45f, 0.7f);
                R.StartCoroutine(MC_FxPlus.TintBody(h.unit, Mist, secs, 0.4f, 3f, 0.4f));
            }
            R.StartCoroutine(Daze(c, caught, secs));
        }

        // The dodge itself: a ghost and glass where he stood, then he
        // reappears behind the striker if close, or a step to one side.
        static IEnumerator Shatter(DataHandler d, DataHandler from)
        {
            // The move waits a frame, so it runs after the damage hook rather than inside it.
            yield return null;
            if (!MC_PFx.Alive(d)) yield break;
            var at = Chest(d);
            // Only a possessed Aizen shakes the camera.
            bool poss = MC_PossessKeys.IsPossessed(d.unit);
            if (d.unit != null) MC_FxPlus.GhostUnit(d.unit, Vector3.zero, A(Mist, 0.55f), 0.3f);
            Glass(at, 14);
            Say(d, "Kyoka Suigetsu", Mist);
            if (poss) MC_CamShake.Shake(0.1f, 0.15f);

            Vector3 back;
            // He lands 1.6 m behind a living striker within 20 m. Otherwise he lands 3 m to a
            // random side.
            if (MC_PFx.Alive(from) && (from.mainRig.position - d.mainRig.position).magnitude < 20f)
            {
                back = from.mainRig.position - Flat(from.mainRig.transform.forward, Vector3.forward) * 1.6f;
            }
            else
            {
                var side = d.mainRig.transform.right * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                back = d.mainRig.position + side * 3f;
            }
            var to = back - d.mainRig.position;
            // Only the horizontal part of the move is used.
            to.y = 0;
            MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, to));
            MC_Vfx.Burst(d.mainRig.position, Mist, 6, 2f, 0.15f, 0.3f);
        }

        public static void Install(Harmony h)
        {
            try
            {
                // Adds the damage hook; each step up to a failure stays registered if a later one
                // throws.
                MC_Hooks.Defences.Add(Defence);
                // The runner object is kept across scene loads.
                var runner = new GameObject("MC_AizenPlayRunner");
                UnityEngine.Object.DontDestroyOnLoad(runner);
                runner.AddComponent<MC_AizenPlayRunner>();
                // Adds the HUD tiles for possession.
                MC_PossessHud.Extras.Add(Tiles);
            }
            catch (Exception e)
            {
                Debug.LogWarning("UC++ : Aizen Playable hooks failed: " + e.Message);
            }
        }

        // The possession HUD: the dodge cooldown and the shunpo charges.
        static MC_PossessHud.Tile[] Tiles(Landfall.TABS.Unit u)
        {
            // Units that are not this kit get no tiles.
            if (u == null || u.data == null || !Is(u.unitBlueprint)) return null;
            // Without an MC_AizenBody component, the Shunpo tile shows 2 charges and a full bar.
            var body = u.GetComponent<MC_AizenBody>();
            return new[]
            {
                new MC_PossessHud.Tile { Name = "Illusion dodge", Key = "auto", Fill = DodgeFill(u.data), Colour = Mist },
                new MC_PossessHud.Tile { Name = "Shunpo x" + (body != null ? body.Charges : 2), Key = "Space",
                    Fill = body != null ? body.Fill : 1f, Colour = Color.white },
            };
        }
    }
}
