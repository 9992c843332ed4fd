/*
 * Drives the signature moves of six blades from one component, chosen by kind. Each frame Tick
 * stores the holder in me, then for Hyorinmaru, Ryujin Jakka, Kyoka Suigetsu and Starburst starts
 * a cast coroutine through rt.Run once the target is inside that kind's distance band and the
 * cooldown has passed. While a cast runs, the busy flag blocks new casts until the coroutine
 * clears it. Split Soul and Death Scythe never cast; they work through Modify, OnHit and OnKill on
 * ordinary melee hits. power scales every effect through P.
 */
using System.Collections;
using UnityEngine;

namespace GarneNo
{
    // The signature move of each of the six anime blades. One brain, six kinds.
    public class MC_Weapon5Move : MC_MeleeBase
    {
        /// <summary>
        /// Values for kind; every switch and check in this class compares against these, so a kind
        /// outside 0 to 5 does nothing.
        /// </summary>
        public const int Hyorinmaru = 0, RyujinJakka = 1, KyokaSuigetsu = 2, SplitSoul = 3, Starburst = 4, DeathScythe = 5;
        public int kind;
        public float power = 100f;
        /// <summary>
        /// A value of zero or below keeps each move's own default; see Range and Cool.
        /// </summary>
        public float range, cooldown;
        MC_MeleeModel model;
        DataHandler me;
        /// <summary>
        /// Time.time before which no new cast starts. It is set when a cast begins, so the cooldown
        /// counts from the start of the cast, not its end.
        /// </summary>
        float next;
        bool busy;
        /// <summary>
        /// hits counts Split Soul hits on living targets; souls counts Death Scythe kills and has
        /// no upper cap.
        /// </summary>
        int hits, souls;
        /// <summary>
        /// Set by Modify when a soul-empowered strike is spent, and cleared by OnHit, which plays
        /// that strike's effects.
        /// </summary>
        bool soulStrike;
        /// <summary>
        /// Strength as a factor with a floor of 0.1: power 100 gives 1, 250 gives 2.5, and 0 or any
        /// negative value gives 0.1.
        /// </summary>
        float P { get { return Mathf.Max(0.1f, power / 100f); } }
        bool Fx { get { return model != null && model.effects; } }
        /// <summary>
        /// Example: range 0 with a default of 14 yields 14, and range 20 yields 20. Only the upper
        /// distance bound can be overridden; the lower bounds in Tick stay fixed.
        /// </summary>
        float Range(float def) { return range > 0f ? range : def; }
        float Cool(float def) { return cooldown > 0f ? cooldown : def; }
        static bool Alive(DataHandler d) { return MC_PFx.Alive(d); }

        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            me = rt.Holder;
            if (me == null || me.mainRig == null || me.Dead || MC_Hooks.Stopped) return;
            // The model is looked up once and kept; Fx reads its effects flag to decide whether
            // visuals play.
            if (model == null) model = GetComponent<MC_MeleeModel>();
            if (busy || Time.time < next || !MC_Battle.InBattleNow()) return;
            DataHandler t = rt.Target;
            if (!Alive(t)) { return; }
            float d = Vector3.Distance(t.mainRig.position, me.mainRig.position);

            switch (kind)
            {
                case Hyorinmaru:
                    // Hyorinmaru fires only beyond 3 m, so it closes a gap. next is set before the
                    // coroutine starts, so later ticks stop at the cooldown check even before busy
                    // is set.
                    if (d > 3f && d < Range(14f)) { next = Time.time + Cool(10f); rt.Run(IceDragon(rt, t)); }
                    break;
                case RyujinJakka:
                    // Ryujin Jakka has no minimum distance, and its ring is centred on the holder,
                    // not on the target.
                    if (d < Range(5f)) { next = Time.time + Cool(8f); rt.Run(FlameRing(rt)); }
                    break;
                case KyokaSuigetsu:
                    if (d > 2f && d < Range(12f)) { next = Time.time + Cool(10f); rt.Run(Hypnosis(rt, t)); }
                    break;
                case Starburst:
                    // The 2.5 m lower bound leaves room for the dash that opens the stream.
                    if (d > 2.5f && d < Range(12f)) { next = Time.time + Cool(12f); rt.Run(StarburstStream(rt, t)); }
                    break;
            }
        }

        /// <summary>
        /// Death Scythe only. Once three souls are banked, the next hit spends exactly three and
        /// becomes a heavy crit. The multiplier is 2.5 at power 100 and 4 at power 200.
        /// </summary>
        public override void Modify(MC_MeleeHit h)
        {
            if (kind != DeathScythe || souls < 3) return;
            souls -= 3;
            soulStrike = true;
            h.mult *= 1f + 1.5f * P;
            h.heavy = true;
            h.crit = true;
        }

        public override void OnHit(MC_MeleeHit h)
        {
            // Hits on targets that are no longer alive are skipped, so they do not count toward
            // Split Soul.
            if (!Alive(h.target)) return;
            switch (kind)
            {
                case SplitSoul:
                    hits++;
                    // Every fourth counted hit (the 4th, 8th, 12th and so on) adds 4% of the
                    // target's maximum health times P, so a 1000-health target at power 100 takes
                    // 40 extra.
                    if (hits % 4 == 0)
                    {
                        h.rt.Hurt(h.target, h.target.maxHealth * 0.04f * P, h.dir, "Soul Cut");
                        if (Fx)
                        {
                            // Draws a 2.4 m slash along the hit direction that drops from 0.8 m
                            // above the hit point to 0.8 m below it.
                            MC_FxPlus.Beam(new Vector3[] { h.point - h.dir * 1.2f + Vector3.up * 0.8f, h.point + h.dir * 1.2f - Vector3.up * 0.8f },
                                Color.white, 0.07f, 0.2f, 0.7f);
                            MC_Vfx.Flash(h.point, Color.white, 6f, 5f, 0.15f);
                            MC_FloatText.Show(h.target.mainRig.transform, "SOUL CUT", Color.white);
                        }
                    }
                    break;
                case DeathScythe:
                    if (soulStrike)
                    {
                        // The flag is cleared even when effects are off, so each spent strike
                        // plays its effects at most once.
                        soulStrike = false;
                        if (Fx)
                        {
                            Color wh = new Color(0.5f, 1f, 0.4f);
                            MC_FxPlus.Glow(h.point + Vector3.up * 0.6f, wh, 2.2f, 0.35f, true);
                            MC_FxPlus.Shockwave(MC_PFx.Ground(h.point), 0.3f, 3f, wh, 0.5f);
                            MC_FloatText.Show(h.target.mainRig.transform, "WITCH HUNTER", wh);
                            MC_CamShake.Shake(0.3f, 0.3f);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Banks one soul per Death Scythe kill. The text caps at 3/3 but the bank does not: after
        /// five kills it shows 3/3, and once Modify spends three, two remain.
        /// </summary>
        public override void OnKill(MC_MeleeHit h)
        {
            if (kind != DeathScythe) return;
            souls++;
            // me is only set by Tick, so it is checked here before use.
            if (Fx && me != null && me.mainRig != null)
            {
                Color sg = new Color(0.5f, 1f, 0.4f);
                MC_FxPlus.Glow(h.point + Vector3.up, sg, 0.7f, 0.5f, true);
                MC_FloatText.Show(me.mainRig.transform, "soul " + Mathf.Min(souls, 3) + "/3", sg);
            }
        }

        /// <summary>
        /// Sends an ice serpent from the holder's chest to the target over 0.7 s, then bursts on
        /// foes around the last aim point.
        /// </summary>
        IEnumerator IceDragon(MC_MeleeRuntime rt, DataHandler t)
        {
            busy = true;
            Color ice = new Color(0.6f, 0.9f, 1f);
            Vector3 from = me.mainRig.position + Vector3.up * 1.2f;
            Vector3 aim = t.mainRig.position;
            Vector3 side = Vector3.Cross(Vector3.up, (aim - from).normalized);
            float run = 0.7f, t0 = Time.time;
            // the serpent winds its way to the target
            while (Time.time < t0 + run && Alive(me))
            {
                float p = (Time.time - t0) / run;
                // The path keeps following a living target; if the target dies, the serpent
                // finishes at its last known position.
                if (Alive(t)) aim = t.mainRig.position;
                // The weave is a sine of p times 14, about 2.2 swings over the flight, and its 1.1
                // m sideways reach shrinks toward zero as p nears 1, so the head converges on the
                // aim point.
                Vector3 head = Vector3.Lerp(from, aim + Vector3.up * 0.8f, p)
                    + side * (Mathf.Sin(p * 14f) * 1.1f * (1f - p));
                if (Fx)
                {
                    MC_FxPlus.Glow(head, ice, 1.1f, 0.5f, false);
                    MC_Vfx.Burst(head, ice, 6, 2f, 0.15f, 0.5f, 1f, 0.2f);
                    MC_FxPlus.Glow(head - (aim - from).normalized * 0.8f, ice, 0.8f, 0.4f, false);
                }
                yield return null;
            }
            // Nothing after this line yields, so the burst completes in the same resume that
            // clears busy.
            busy = false;
            if (!Alive(me)) yield break;
            // The radius grows with the square root of P (3.2 m at power 100, 6.4 m at power 400),
            // while the 70 times P damage grows linearly.
            float r = 3.2f * Mathf.Sqrt(P);
            foreach (DataHandler foe in rt.Foes(aim, r))
            {
                rt.Hurt(foe, 70f * P, MC_PQ2.Flat(foe.mainRig.position - aim).normalized, "Hyorinmaru");
                MC_TimedBuff tb = MC_TimedBuff.For(foe);
                if (tb != null) tb.Set("mc_w5_ice", 0.3f, -0.4f, 0f, 3f);
                if (Fx) MC_FxPlus.Glow(foe.mainRig.position + Vector3.up * 0.7f, ice, 1.5f, 0.6f, true);
            }
            if (Fx)
            {
                MC_FxPlus.Shockwave(MC_PFx.Ground(aim), 0.4f, r * 1.2f, ice, 0.6f);
                MC_Vfx.Burst(aim + Vector3.up * 0.5f, Color.white, 30, 5f, 0.2f, 0.7f, 1f, 0.2f);
                MC_CamShake.Shake(0.25f, 0.3f);
            }
        }

        IEnumerator FlameRing(MC_MeleeRuntime rt)
        {
            busy = true;
            Color fire = new Color(1f, 0.42f, 0.08f);
            // The centre is fixed on the ground at cast time; the ring stays there if the holder
            // moves.
            Vector3 centre = MC_PFx.Ground(me.mainRig.position);
            float r = 4.5f * Mathf.Sqrt(P);
            if (Fx)
            {
                MC_FloatText.Show(me.mainRig.transform, "Jokaku Enjo", fire);
                for (int k = 0; k < 12; k++)
                {
                    float ang = k / 12f * Mathf.PI * 2f;
                    MC_FxPlus.Pillar(centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r, fire, 0.5f, 5f, 4f);
                }
                MC_FxPlus.Shockwave(centre, 0.4f, r, fire, 0.6f);
            }
            // Ticks land at 0, 0.6 and so on up to 3.0 s, 18 times P each, which is 108 at power
            // 100 for a foe that stays inside. busy clears after the last 0.6 s wait, even when
            // the loop ends early because the holder died.
            for (int tick = 0; tick < 6 && Alive(me); tick++)
            {
                foreach (DataHandler foe in rt.Foes(centre, r))
                {
                    rt.Hurt(foe, 18f * P, MC_PQ2.Flat(foe.mainRig.position - centre).normalized, "Jokaku Enjo");
                    if (Fx) MC_FxPlus.Glow(foe.mainRig.position + Vector3.up * 0.6f, fire, 0.9f, 0.3f, false);
                }
                yield return new WaitForSeconds(0.6f);
            }
            busy = false;
        }

        IEnumerator Hypnosis(MC_MeleeRuntime rt, DataHandler t)
        {
            busy = true;
            Color mist = new Color(0.8f, 0.75f, 1f);
            // Example: 4 s at power 100, and 0.4 s at the 0.1 floor; the silence, the daze and the
            // holder's mirage all use this span.
            float holdFor = 4f * P;
            if (t.unit != null)
            {
                // An existing MC_Silenced is reused, otherwise one is added. until is overwritten,
                // so a recast sets a fresh end time rather than adding to the old one.
                MC_Silenced s = t.unit.GetComponent<MC_Silenced>() ?? t.unit.gameObject.AddComponent<MC_Silenced>();
                s.until = Time.time + holdFor;
            }
            MC_TimedBuff tb = MC_TimedBuff.For(t);
            if (tb != null) tb.Set("mc_w5_daze", 0.5f, -0.3f, 0f, holdFor);
            MC_TimedBuff mine = MC_TimedBuff.For(me);
            if (mine != null) mine.Set("mc_w5_mirage", 1f, 0f, 0.35f, holdFor);
            if (Fx)
            {
                MC_FloatText.Show(t.mainRig.transform, "complete hypnosis", mist);
                MC_FloatText.Show(me.mainRig.transform, "Kyoka Suigetsu", mist);
            }
            float end = Time.time + holdFor;
            // The cast, and busy, ends early if either side dies, while the silence and the timed
            // effects keep their own end times.
            while (Time.time < end && Alive(t) && Alive(me))
            {
                if (Fx)
                    for (int k = 0; k < 3; k++)
                        MC_FxPlus.Glow(t.mainRig.position + Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward
                            * Random.Range(1.2f, 2.4f) + Vector3.up, mist, 1.2f, 0.4f, false);
                yield return new WaitForSeconds(0.35f);
            }
            busy = false;
        }

        /// <summary>
        /// Dashes at the target, then lands up to eight slashes 0.1 s apart at 22 times P each,
        /// which is 176 at power 100 when all of them land.
        /// </summary>
        IEnumerator StarburstStream(MC_MeleeRuntime rt, DataHandler t)
        {
            busy = true;
            Color teal = new Color(0.35f, 0.9f, 1f);
            // The direction is flattened and fixed once; later slashes do not re-aim it.
            Vector3 dir = MC_PQ2.Flat(t.mainRig.position - me.mainRig.position).normalized;
            MC_UnitOps.Impulse(me, dir * 9f);
            if (Fx) MC_FloatText.Show(me.mainRig.transform, "Starburst Stream", teal);
            // Gives the dash impulse 0.25 s to close the distance before the first slash.
            yield return new WaitForSeconds(0.25f);
            for (int k = 0; k < 8 && Alive(me) && Alive(t); k++)
            {
                Vector3 a = t.mainRig.position + Vector3.up * 0.8f;
                // Each slash turns 45 degrees from the last, jittered by up to 10 degrees, so
                // eight slashes go once round. off.x and off.y map onto the holder's right and up
                // vectors, giving a 2.4 m cut across the target in the plane that faces the dash.
                Vector3 off = Quaternion.Euler(0f, 0f, k * 45f + Random.Range(-10f, 10f)) * Vector3.right;
                Vector3 rgt = Vector3.Cross(Vector3.up, dir).normalized;
                Vector3 start = a - (rgt * off.x + Vector3.up * off.y) * 1.2f;
                Vector3 end = a + (rgt * off.x + Vector3.up * off.y) * 1.2f;
                rt.Hurt(t, 22f * P, dir, "Starburst Stream");
                if (Fx)
                {
                    MC_FxPlus.Beam(new Vector3[] { start, end }, teal, 0.06f, 0.15f, 0.7f);
                    MC_Vfx.Flash(a, teal, 4f, 4f, 0.08f);
                }
                yield return new WaitForSeconds(0.1f);
            }
            busy = false;
        }
    }
}
