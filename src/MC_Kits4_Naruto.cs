/*
 * Plays the three cable moves, the Ackerman buff and the two chakra abilities. The cable moves
 * create ropes, throw them with TwinThrow or MC_GrappleKit.Throw, then drive the caster with
 * per-frame moves or Carry paths while re-laying the ropes every frame. Each of them wraps its
 * body in try/finally, so the ropes are retracted on an early yield break as well as on normal
 * completion. Ackerman refreshes short buffs in a loop instead, the barrage spawns clone ghosts
 * round the target before a teleport heel drop, and Kurama mode keeps a cloak running while
 * launching ChakraArm grabs from time to time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Kits4
    {
        // ---- Attack on Titan ----
        private static IEnumerator Ackerman(MC_AbilityCtx c)
        {
            // Duration is at least 3 s; amount is a speed percent capped at 200 and radius a dodge
            // chance capped at 75.
            float secs = Mathf.Max(3f, c.duration), speed = Mathf.Clamp(c.amount, 0f, 200f) / 100f, dodge = Mathf.Clamp(c.radius, 0f, 75f);
            Vector3 head = Head(c.data);
            for (int i = 0; i < 4; i++) MC_FxStyle.Lightning(head + UnityEngine.Random.onUnitSphere * 0.15f, head + UnityEngine.Random.onUnitSphere * 0.7f, Color.white, 0.05f, MC_FxStyle.Family.Storm);
            MC_FxPlus.Glow(head, Color.white, 1.4f, 0.25f, true);
            MC_FxStyle.Shockwave(c.Feet, Steel, 2.5f, 0.35f, MC_FxStyle.Family.Tech);
            MC_Vfx.GlowEyes(c.unit, new Color(0.75f, 0.82f, 0.95f), 2.5f);   // cold blue eyes
            float end = Time.time + secs;
            while (Time.time < end && Alive(c.data))
            {
                // Buffs are refreshed every 0.5 s with a 0.7 s lifetime, so they overlap while the
                // loop runs and lapse about 0.2 s after it stops. With amount 25 the buff's first
                // value is 1.125 and its second 0.25.
                MC_TimedBuff.For(c.data)?.Set("mc_ackerman", 1f + speed * 0.5f, speed, 0f, 0.7f);
                // Max keeps a larger dodge bonus from another source and never shortens an expiry
                // that is already later.
                if (c.host != null) { c.host.dodgeBonus = Mathf.Max(c.host.dodgeBonus, dodge); c.host.dodgeBonusUntil = Mathf.Max(c.host.dodgeBonusUntil, Time.time + 0.7f); }
                yield return Wait(0.5f);
            }
        }

        // ---- Levi's Spin: both cables in, reel in spinning like a drill, cut the way, kick off ----
        private static IEnumerator LeviSpin(MC_AbilityCtx c)
        {
            // Range is clamped to 5-60 m; with no target, no ropes are created.
            DataHandler me = c.data, t = T(c, Mathf.Clamp(c.radius, 5f, 60f));
            if (t == null) yield break;
            int cuts = Mathf.Clamp(c.count, 1, 20);
            float dmg = c.amount;
            bool onWay = MC_AbilityOptions.B(c, NSpin, "t1");
            MC_GameSwing.Toward(me, t, 0.25f);
            MC_Rope rR = MC_Rope.Create(Cable, 0.035f, 14, MC_Rope.HeadStyle.Hook, "MC_K4OdmR"), rL = MC_Rope.Create(Cable, 0.035f, 14, MC_Rope.HeadStyle.Hook, "MC_K4OdmL");
            Vector3 last = MC_GrappleKit.Chest(t);
            // The goal tracks the chest while the target lives and otherwise stays at the last
            // point seen, so a kill mid-move does not snap the path.
            Func<Vector3> goal = () => { if (Alive(t)) last = MC_GrappleKit.Chest(t); return last; };
            Vector3 high = HighAnchor(me, t, Mathf.Clamp(c.radius, 5f, 60f));
            // The ropes exist from here on, and the finally below retracts them however the move
            // ends.
            try
            {
                // The right cable goes to the target and the left to the overhead anchor, at 70
                // m/s for up to 1.2 s.
                yield return Step(TwinThrow(me, rR, rL, goal, () => high, 70f, 1.2f));
                if (!Alive(me) || MC_GrappleKit.Stopped(rR)) yield break;
                // the spin: body whirls in, blades whirl round it, cutting whatever it passes
                var passed = new HashSet<DataHandler>();
                MC_StayUpright.For(me, 2f);
                TrailRenderer trail = MC_Vfx.Trail(me.mainRig.transform, new Color(1f, 1f, 1f, 0.5f), 0.4f, 0.25f, 1.6f);
                float t0 = Time.time, phase = 0f, nextFx = 0f;
                // The reel-in lasts at most 1.4 s and ends early within 1.8 m of the goal. It
                // moves at up to 32 m/s, and each step is capped by the remaining distance, so it
                // never overshoots.
                while (Time.time < t0 + 1.4f && Alive(me))
                {
                    Vector3 off = goal() - me.mainRig.position;
                    if (off.magnitude < 1.8f) break;
                    Vector3 step = off.normalized * Mathf.Min(off.magnitude, 32f * Time.deltaTime);
                    MC_UnitOps.Move(me, MC_UnitOps.SafeOffset(me.mainRig.position, step));
                    rR.Lay(MC_GrappleKit.Hand(me), goal(), 0.01f, 0f, 0f); rL.Lay(LeftHand(me), high, 0.01f, 0f, 0f);
                    // The ring turns 1500 degrees per second; effects and passing cuts run on a
                    // 0.06 s clock rather than every frame.
                    phase += 1500f * Time.deltaTime;
                    if (Time.time >= nextFx)
                    {
                        nextFx = Time.time + 0.06f;
                        SpinRing(me.mainRig.position + Vector3.up * 0.2f, off, 1.5f, phase);
                        Gas(me, 0.35f);
                        // passed limits each bystander to one cut per reel-in; the target itself
                        // is left for the drill.
                        if (onWay) foreach (DataHandler f in Foes(c, me.mainRig.position, 2.2f))
                                if (f != t && passed.Add(f)) { Hurt(c, f, dmg, Fl(f.mainRig.position - me.mainRig.position) * 6f, 2f); MC_FxStyle.Impact(MC_GrappleKit.Chest(f), Steel, 0.9f, off.normalized, MC_FxStyle.Family.Tech); MC_SeriesLook.Blood(f.mainRig.position, 0.6f); }
                    }
                    yield return null;
                }
                if (trail != null) UnityEngine.Object.Destroy(trail.gameObject, 0.3f);
                // at the target: the drill bites
                Vector3 axis = Fl(goal() - me.mainRig.position);
                // The drill makes count cuts 0.07 s apart, each rotated a further 47 degrees
                // around up; six cuts of 45 deal 270 before the kick adds 22.5.
                for (int i = 0; i < cuts && Alive(me) && Alive(t); i++)
                {
                    Vector3 b = MC_GrappleKit.Chest(t);
                    SpinRing(b, Quaternion.AngleAxis(i * 47f, Vector3.up) * axis + Vector3.up * 0.3f, 1.3f * Scale(t), i * 70f);
                    MC_Weapons4Fx.Sparks(b, 4, 6f);
                    Hurt(c, t, dmg, Vector3.zero, 0.5f);
                    MC_SeriesLook.Blood(b, 0.5f);
                    if (i == cuts - 1) MC_CamShake.PunchToward(b, 0.2f, 0.2f);
                    yield return Wait(0.07f);
                }
                // the kick: off the target and away, gas punched
                if (Alive(me))
                {
                    // The kick pushes the caster away and up, and the target the other way for
                    // half damage.
                    Vector3 away = -Fl(goal() - me.mainRig.position);
                    MC_UnitOps.Impulse(me, away * 7f + Vector3.up * 6f);
                    Gas(me, 0.6f);
                    if (Alive(t)) Hurt(c, t, dmg * 0.5f, -away * 8f, 3f);
                }
            }
            finally { DropRopes(me, rR, rL); }
        }

        // ---- Nape Strike: hook up, spin high over the target, drop on the nape with one cut ----
        private static IEnumerator NapeStrike(MC_AbilityCtx c)
        {
            DataHandler me = c.data, t = T(c, Mathf.Clamp(c.radius, 5f, 60f));
            if (t == null) yield break;
            MC_Rope rR = MC_Rope.Create(Cable, 0.035f, 14, MC_Rope.HeadStyle.Hook, "MC_K4NapeR"), rL = MC_Rope.Create(Cable, 0.035f, 14, MC_Rope.HeadStyle.Hook, "MC_K4NapeL");
            // s is the target's scale; it sizes the arc, the nape point, the cuts and the bonus.
            float s = Scale(t);
            Vector3 high = HighAnchor(me, t, Mathf.Clamp(c.radius, 5f, 60f));
            Vector3 headT = Head(t);
            try
            {
                // Here the cables are reversed: the right goes to the overhead anchor and the left
                // to just above the target's head.
                yield return Step(TwinThrow(me, rR, rL, () => high, () => Alive(t) ? Head(t) + Vector3.up * 0.3f : headT, 70f, 1.2f));
                if (!Alive(me) || !Alive(t) || MC_GrappleKit.Stopped(rR)) yield break;
                Vector3 from = me.mainRig.position, fwd = Fl(t.mainRig.position - from);
                // The arc height grows with the target: scale 2 gives 5.5, and the apex start sits
                // 60% of the way in and 2 m higher still.
                float arcH = 2.5f + 1.5f * s;
                Func<Vector3> behind = () => (Alive(t) ? Head(t) : headT) + fwd * (0.6f * s) + Vector3.up * (0.7f * s);   // the nape, kept current
                Vector3 apexStart = Vector3.Lerp(from, t.mainRig.position, 0.6f) + Vector3.up * (arcH + 2f);
                TrailRenderer trail = MC_Vfx.Trail(me.mainRig.transform, new Color(1f, 1f, 1f, 0.55f), 0.35f, 0.3f, 1.6f);
                // Flight time is distance/26 clamped to 0.35-0.9 s.
                float dur = Mathf.Clamp(Vector3.Distance(from, t.mainRig.position) / 26f, 0.35f, 0.9f);
                float nextGas = 0f;
                yield return Step(Carry(me, k =>
                {
                    Vector3 bh = behind();
                    // Both lines use the same k: one rises from the start to the apex, the other
                    // falls from the apex to 1.2 m above the moving nape, and blending them gives
                    // a curved hop that ends above the nape.
                    Vector3 up = Vector3.Lerp(from, apexStart, k), down = Vector3.Lerp(apexStart, bh + Vector3.up * 1.2f, k);
                    if (Time.time >= nextGas) { nextGas = Time.time + 0.06f; Gas(me, 0.35f); }
                    rR.Lay(MC_GrappleKit.Hand(me), high, 0.01f, 0f, 0f);
                    rL.Lay(LeftHand(me), Alive(t) ? Head(t) : headT, 0.01f, 0f, 0f);   // the right cable stays on the scenery, the left on the target
                    return Vector3.Lerp(up, down, k);
                }, dur));
                if (trail != null) UnityEngine.Object.Destroy(trail.gameObject, 0.3f);
                if (!Alive(me) || !Alive(t)) yield break;
                // the cut: one spinning slash down the nape
                MC_Vfx.HitStop(0.06f);
                Vector3 cut = Head(t) + fwd * (0.25f * s) - Vector3.up * (0.1f * s);
                MC_FxStyle.Slash(cut + Vector3.up * 0.2f, fwd, Side(fwd), 1.3f * s, 230f, Steel, 0.3f, -1f, MC_FxStyle.Family.Tech);
                MC_FxStyle.Slash(cut, -fwd, Side(fwd), 1.1f * s, 200f, Color.white, 0.26f, -1f, MC_FxStyle.Family.Tech);
                // The bonus grows with how much bigger the target is than the caster, up to a
                // twofold size excess, with the caster's scale floored at 0.5. Example: count 100,
                // target scale 2 and caster scale 1 give a ratio of 1, so 170 becomes 340; a
                // target of equal size gets no bonus.
                float ratio = Mathf.Max(0f, c.count) / 100f * Mathf.Clamp(s / Mathf.Max(0.5f, Scale(me)) - 1f, 0f, 2f);
                float dmg = c.amount * (1f + ratio);
                Smash(c, t, dmg, fwd * 3f, -2f, Steel, MC_Redo.ImpactStyle.Pierce, 1.2f + s * 0.3f);
                MC_SeriesLook.Blood(cut, 1f + s * 0.4f);
                // The bleed adds roughly another 30% of the hit over 3 s.
                R.StartCoroutine(Bleed(c, t, dmg * 0.1f, 3f));
                // The NAPE! popup shows only when there is a real size advantage.
                if (ratio > 0.05f) MC_FloatText.Show(t.mainRig.transform, "NAPE!", new Color(1f, 0.3f, 0.25f));
                MC_UnitOps.Impulse(me, fwd * 4f + Vector3.down * 2f);
            }
            finally { DropRopes(me, rR, rL); }
        }

        // ---- ODM Evasion: a cable out to the side, gas, zip out of harm ----
        private static IEnumerator Evasion(MC_AbilityCtx c)
        {
            DataHandler me = c.data;
            // Distance is clamped to 2-20 m and the untouchable window to 0.1-3 s.
            float dist = Mathf.Clamp(c.radius, 2f, 20f), secs = Mathf.Clamp(c.duration, 0.1f, 3f);
            DataHandler foe = MC_PQ.Nearest(c.Pos, 12f, true, c.Team, false, null);
            // out to whichever side is away from the nearest foe
            Vector3 away = foe != null ? Fl(c.Pos - foe.mainRig.position) : -c.Forward;
            // The direction is mostly sideways from the nearest foe within 12 m, on a random side,
            // plus a 0.6 share straight away from it; with no foe, away is backwards.
            Vector3 dir = (Side(away) * (UnityEngine.Random.value < 0.5f ? 1f : -1f) + away * 0.6f).normalized;
            // The buff is applied before the zip starts, so the caster is already covered during
            // the throw.
            MC_TimedBuff.For(me)?.Set("mc_odmevade", 1f, 0f, 0.95f, secs);
            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(0.85f, 0.9f, 1f, 0.5f), 0.35f);
            Vector3 from = c.Pos;
            MC_Weapons4Fx.Gas(from, 1f); MC_Weapons4Fx.Gas(from + Vector3.up * 0.4f, 0.8f);
            MC_FxStyle.Smoke(from + Vector3.up * 0.3f, new Color(0.92f, 0.94f, 0.96f, 0.8f), 0.6f, 1.2f, MC_FxStyle.Family.Storm);
            MC_Rope rope = MC_Rope.Create(Cable, 0.035f, 12, MC_Rope.HeadStyle.Hook, "MC_K4Evade");
            // The default hook point is 2 m past the landing spot and 2.5 m up; a found anchor
            // replaces it.
            Vector3 hook = from + dir * (dist + 2f) + Vector3.up * 2.5f;
            MC_GrappleKit.Anchor a = MC_GrappleKit.Find(me, MC_GrappleKit.Hand(me), hook - MC_GrappleKit.Hand(me), dist + 6f, false, true, 10f);
            if (a.Found) hook = a.Point;
            try
            {
                yield return Step(MC_GrappleKit.Throw(rope, () => MC_GrappleKit.Hand(me), () => hook, 90f, 0.15f));
                if (!Alive(me)) yield break;
                // The landing spot is dist along the flat direction to the hook, so a found anchor
                // can bend the route.
                Vector3 end = from + Fl(hook - from) * dist;
                float nextGas = 0f;
                // A 0.28 s smoothstep glide with a sine hop that peaks at 1.2 m at the midpoint.
                yield return Step(Carry(me, k => { rope.Lay(MC_GrappleKit.Hand(me), hook, 0.01f, 0f, 0f); if (Time.time >= nextGas) { nextGas = Time.time + 0.05f; Gas(me, 0.3f); } return Vector3.Lerp(from, end, Mathf.SmoothStep(0f, 1f, k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f; }, 0.28f));
            }
            finally
            {
                // If the rope head is gone, the hook point stands in for its position during the
                // retraction.
                Vector3 head = rope.Head != null ? rope.Head.position : hook;
                R.StartCoroutine(MC_GrappleKit.Retract(rope, () => MC_PFx.Alive(me) ? MC_GrappleKit.Hand(me) : head, head, 0.15f));
            }
        }

        // ---- Naruto: Shadow Clone Barrage ("U! ZU! MA! KI!") ----
        private static void Clone(MC_AbilityCtx c, Vector3 at, float life)
        {
            // A tinted ghost of the caster, offset to the given spot, with one poof as it appears
            // and another after life seconds.
            MC_FxRework.Poof(at, 1.1f);
            MC_FxPlus.GhostUnit(c.unit, at - c.Pos, CloneTint, life);
            R.StartCoroutine(PoofLater(at, life));
        }

        private static IEnumerator PoofLater(Vector3 at, float life)
        { yield return Wait(life); MC_FxRework.Poof(at, 0.9f); }

        private static IEnumerator UzumakiBarrage(MC_AbilityCtx c)
        {
            Color o = Col(c, NarutoOrange);
            float reach = Mathf.Clamp(c.radius, 3f, 40f);
            DataHandler t = T(c, reach);
            if (t == null) yield break;
            // Clones are clamped to 2-6, matching the six call strings, so calls[i] always exists.
            int n = Mathf.Clamp(c.count, 2, 6);
            float dmg = c.amount;
            string[] calls = { "U!", "ZU!", "MA!", "KI!", "U!", "ZU!" };
            MC_HeroFx.Say(c.data, "SHADOW CLONE JUTSU!", o, 0.9f, 1f);
            float w = W(c, 0.25f);
            if (w > 0f) { MC_AnimeKit.Root(c, w); MC_FxPlus.Glow(c.Pos + Vector3.up * 0.3f + c.Forward * 0.4f, o, 1.4f, w, true); yield return Wait(w); }
            if (!Alive(c.data) || !Alive(t)) yield break;
            // The target is kept upright for the whole barrage and a little more: four clones give
            // 2.08 s.
            MC_StayUpright.For(t, n * 0.22f + 1.2f);
            MC_PFx.Ground(t.mainRig.position);
            for (int i = 0; i < n && Alive(t) && Alive(c.data); i++)
            {
                // Clones are spread evenly round the target, with up to 15 degrees of random
                // jitter each.
                Vector3 dir = Quaternion.AngleAxis(i * 360f / n + UnityEngine.Random.Range(-15f, 15f), Vector3.up) * Vector3.forward;
                Vector3 at = MC_PFx.Ground(t.mainRig.position) + dir * 1.2f;
                Clone(c, at, 0.6f);
                MC_HeroFx.Say(t, calls[i], o, 1f, 0.7f);
                Vector3 b = MC_GrappleKit.Chest(t);
                Hurt(c, t, dmg, -dir * 1f);
                // Each kick lifts harder than the last, 5, 6.2, 7.4 and 8.6 upward for four
                // clones, juggling the target higher.
                MC_UnitOps.Impulse(t, Vector3.up * (5f + i * 1.2f) - dir * 0.6f);
                MC_Redo.Impact(b, o, 0.9f, MC_Redo.ImpactStyle.Blunt);
                MC_FxStyle.Impact(b, Color.white, 0.8f, Vector3.up, MC_FxStyle.Family.Heroic);
                yield return Wait(0.2f);
            }
            if (!Alive(c.data) || !Alive(t)) yield break;
            Vector3 heel = MC_GrappleKit.Chest(t) + Vector3.up * 1.4f;
            MC_FxRework.Poof(c.Pos, 1f);
            // The caster blinks to 1.4 m above the target's chest.
            MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, heel - c.Pos));
            MC_StayUpright.For(c.data, 0.8f);
            yield return Wait(0.08f);
            if (!Alive(c.data) || !Alive(t)) yield break;
            MC_HeroFx.Say(c.data, "NARUTO UZUMAKI BARRAGE!", o, 1.2f, 1.6f);
            MC_Vfx.HitStop(0.06f);
            // The heel hits for 2.5 times the kick damage with a strong downward push; the splash
            // below gives others within 2.5 m one kick's damage.
            Smash(c, t, dmg * 2.5f, Vector3.zero, -14f, o, MC_Redo.ImpactStyle.Ground, 1.6f);
            Vector3 gr = MC_PFx.Ground(t.mainRig.position);
            MC_FxStyle.Shockwave(gr, o, 3.5f, 0.45f, MC_FxStyle.Family.Heroic);
            MC_FxStyle.Crack(gr, 1.8f, o, 1.8f, MC_FxStyle.Family.Heroic);
            MC_CamShake.PunchToward(gr, 0.35f, 0.3f);
            foreach (DataHandler f in Foes(c, gr, 2.5f)) if (f != t) Hurt(c, f, dmg, Fl(f.mainRig.position - gr) * 8f, 3f);
            // Bounces the caster up and back after the landing.
            MC_UnitOps.Impulse(c.data, Vector3.up * 3f - c.Forward * 2f);
        }

        // ---- Nine-Tails Chakra Mode: cloak + chakra arms grabbing for far foes ----
        private static IEnumerator KuramaMode(MC_AbilityCtx c)
        {
            Color g = Col(c, KuramaGold);
            // Power is capped at 300% and the arm reach is clamped to 4-40 m.
            float secs = Mathf.Max(1f, c.duration), p = Mathf.Clamp(c.amount, 0f, 300f) / 100f, reach = Mathf.Clamp(c.radius, 4f, 40f);
            MC_HeroFx.Say(c.data, "KURAMA, LET'S GO!", g, 1f, 1.4f);
            float w = W(c, 0.4f);
            if (w > 0f) { MC_AnimeKit.Root(c, w + 0.1f); MC_FxSwirl.Make(c.data.mainRig.transform, g, 2.5f, 0.6f, w, 4, 300f, Vector3.zero); yield return Wait(w); }
            if (!Alive(c.data)) yield break;
            MC_Banner.Show("NINE-TAILS CHAKRA MODE", g);
            MC_FxPlus.Pillar(c.Feet, g, 1.3f, 8f, 0.6f);
            MC_FxStyle.Shockwave(c.Feet, g, 5f, 0.45f, MC_FxStyle.Family.Heroic);
            MC_CamShake.Shake(0.2f, 0.3f);
            MC_AnimeKit.Aura(c, secs, g, 1f + p * 0.5f, p, 0.3f, 15f, 0f, null, 1f);
            R.StartCoroutine(MC_Kits4Fx.Cloak(c.data, secs));
            bool arms = MC_AbilityOptions.B(c, NKurama, "t1");
            // The first grab check comes 1 s after the release.
            float end = Time.time + secs, next = Time.time + 1f;
            while (Time.time < end && Alive(c.data))
            {
                if (arms && Time.time >= next)
                {
                    DataHandler t = T(c, reach);
                    if (t != null)
                    {
                        Vector3 v = MC_UnitOps.Flat(t.mainRig.position - c.Pos);
                        // A grab is awaited inline and pauses this loop; next is set 3 s from the
                        // grab's start, and continue skips the 0.1 s wait. A target within 4.5 m
                        // only triggers a retry after 0.5 s.
                        if (v.magnitude > 4.5f) { next = Time.time + 3f; yield return Step(ChakraArm(c, t, g)); continue; }
                    }
                    next = Time.time + 0.5f;
                }
                yield return Wait(0.1f);
            }
        }

        private static IEnumerator ChakraArm(MC_AbilityCtx c, DataHandler t, Color g)
        {
            // a chakra arm stretches out, grabs the target and reels it in
            DataHandler me = c.data;
            MC_Rope arm = MC_Rope.Create(g, 0.22f, 12, MC_Rope.HeadStyle.None, "MC_K4ChakraArm");
            Func<Vector3> origin = () => MC_GrappleKit.Chest(me);
            Vector3 lastAt = MC_GrappleKit.Chest(t);
            // The arm aims at the target's chest and holds the last point seen if the target dies.
            Func<Vector3> goal = () => { if (Alive(t)) lastAt = MC_GrappleKit.Chest(t); return lastAt; };
            try
            {
                yield return Step(MC_GrappleKit.Throw(arm, origin, goal, 45f, 0.5f));
                if (!Alive(me) || !Alive(t) || MC_GrappleKit.Stopped(arm)) yield break;
                MC_FxStyle.Impact(lastAt, g, 1.1f, Fl(lastAt - me.mainRig.position), MC_FxStyle.Family.Heroic);
                // Grab damage is 40 plus amount, added rather than used as a percent, so 60 gives
                // 100.
                Hurt(c, t, 40f + c.amount, Vector3.zero);
                // Reels the target to a point 1.8 m in front of the caster, toward the last
                // recorded grab point.
                yield return Step(MC_GrappleKit.ReelUnit(t, me, arm, origin, () => me.mainRig.position + Fl(lastAt - me.mainRig.position) * 1.8f, 22f, 2.2f, 1f));
            }
            finally { Vector3 head = lastAt; R.StartCoroutine(MC_GrappleKit.Retract(arm, () => MC_PFx.Alive(me) ? MC_GrappleKit.Chest(me) : head, head, 0.2f)); }
        }
    }
}
