/*
 * Runs the special moves of the second weapon pack, one group per weapon kind. Coroutines are
 * started through rt.Run from Tick, OnSwing or OnHit in the companion file, and per-frame tickers
 * handle bleeds, shot deflection and the spirit swords. Most moves find foes the same way: they
 * scan MC_PFx.Units(), keep the live units of another team, test distance or a cone, and then call
 * the shared Strike, Down or Nearest helpers. The routines share the busy flag, hitSet, rope and
 * clone fields. Damage scales with P, and distances with the holder's size S.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

// The second pack's routines, kind by kind.
namespace GarneNo
{
    public partial class MC_Weapon2Move : MC_MeleeBase
    {
        /// <summary>
        /// Sets the size of the orb, state and aim arrays; EnsureSwords, HideSwords and TickSwords
        /// all loop over this many slots.
        /// </summary>
        const int SwordCount = 4;

        /// <summary>
        /// Holds one entry per bleeding foe. AddBleed finds an entry by linear search, and
        /// TickBleed drops entries whose unit died or whose window ran out.
        /// </summary>
        readonly List<Bleed> bleeds = new List<Bleed>();
        /// <summary>
        /// Records the time of each foe's last bullwhip trip; OnHit refuses a new trip on the same
        /// foe within 3 seconds of it.
        /// </summary>
        readonly Dictionary<DataHandler, float> lastTrip = new Dictionary<DataHandler, float>();
        /// <summary>
        /// Holds ice katana stacks per foe; Chilled creates the entry on the first hit.
        /// </summary>
        readonly Dictionary<DataHandler, Chill> chills = new Dictionary<DataHandler, Chill>();

        // Shots the guard has already rolled for
        readonly HashSet<int> decided = new HashSet<int>();
        /// <summary>
        /// Marks the time at which DeflectTick next empties decided. A shot rolled for is therefore
        /// skipped for up to 2 seconds, then may be rolled again.
        /// </summary>
        float decidedClear;

        /// <summary>
        /// Holds the spirit sword transforms. orb[0] being non-null tells EnsureSwords that all of
        /// them were built.
        /// </summary>
        readonly Transform[] orb = new Transform[SwordCount];
        /// <summary>
        /// Holds each sword's phase (0 orbiting, 1 flying, 2 returning); aim holds its target while
        /// it is in phase 1.
        /// </summary>
        readonly int[] state = new int[SwordCount];
        readonly DataHandler[] aim = new DataHandler[SwordCount];
        /// <summary>
        /// Lets a flight leg or a flail whirl strike each foe only once. Fly and FlailRoutine clear
        /// it when they start, and Fly also clears it before a boomerang's return.
        /// </summary>
        readonly HashSet<DataHandler> hitSet = new HashSet<DataHandler>();

        /// <summary>
        /// Static, so every instance shares one sickle mesh; AddSickle builds it on first use.
        /// </summary>
        static Mesh sickleMesh;
        /// <summary>
        /// Keeps the kusarigama target's last known chest position, so the throw still has a goal
        /// if the target dies in flight.
        /// </summary>
        Vector3 lastGoal;

        /// <summary>
        /// Runs the inner routine to its end inside the calling routine by re-yielding each value
        /// it yields. The caller continues only once inner.MoveNext returns false.
        /// </summary>
        static IEnumerator Step(IEnumerator inner)
        {
            while (inner.MoveNext()) { yield return inner.Current; }
        }

        // === kusarigama ======================================================
        // A sickle on a chain: thrown at a foe a few metres out, it strikes,
        // stuns, reels the foe in and comes back to the hand.
        IEnumerator KusariRoutine(MC_MeleeRuntime rt, DataHandler target)
        {
            DataHandler self = rt.Holder;
            // Starts nothing without a target and a living holder, so busy is never set in that
            // case.
            if (target == null || !MC_PFx.Alive(self)) { yield break; }
            // Stays true until the end of the routine; while it is set, Tick starts no new throw.
            busy = true;
            // Hides the model's own chain while the rope stands in for it; the end of the routine
            // switches it back on.
            Transform chain = model.Built.Find("MC_Chain");
            if (chain != null) { chain.gameObject.SetActive(false); }
            // Stored in the rope field so OnDestroy can destroy the rope if the component goes
            // while the throw is still out.
            rope = MC_Rope.Create(new Color(0.7f, 0.72f, 0.78f), 0.05f, 14, MC_Rope.HeadStyle.Weight, "MC_Kusarigama");
            AddSickle(rope.Head);
            // The hand and goal delegates are read again on every frame by the grapple routines,
            // so the rope follows both units as they move.
            System.Func<Vector3> hand = () => MC_GrappleKit.Hand(self);
            lastGoal = MC_GrappleKit.Chest(target);
            // Tracks the target's chest while it lives. Once it dies, the goal freezes at the last
            // position it had.
            System.Func<Vector3> goal = () =>
            {
                if (MC_PFx.Alive(target)) { lastGoal = MC_GrappleKit.Chest(target); }
                return lastGoal;
            };
            // Waits here until the throw routine finishes.
            yield return Step(MC_GrappleKit.Throw(rope, hand, goal, 40f, 0.2f));

            // Strikes only if both units are still alive and the rope was not stopped during the
            // throw.
            if (MC_PFx.Alive(target) && MC_PFx.Alive(self) && !MC_GrappleKit.Stopped(rope))
            {
                Vector3 dir = MC_UnitOps.Flat(target.mainRig.position - self.mainRig.position).normalized;
                // The contact link is disposed right after the strike, so it covers only that one
                // Strike call.
                using (MC_ContactLink.From(MC_GrappleKit.Chest(target), 1.5f))
                {
                    // Deals 1.2 times the weapon damage times P. For example, WeaponDamage 50 with
                    // power 150 gives P 1.5, so 50 × 1.2 × 1.5 = 90.
                    Strike(rt, target, rt.WeaponDamage * 1.2f * P, dir, "Kusarigama", Steel, 0.5f);
                }
                MC_HeroKits.Stun(target, 0.7f);
                if (Fx)
                {
                    MC_Vfx.Flash(lastGoal, Steel, 6f, 3f, 0.15f);
                    MC_FxPlus.Streaks(lastGoal, Steel, 8, 6f, 0.25f, 0.05f, 0f);
                }
                // Recomputed every frame: a point 1.9 m out from the holder along the flat line
                // toward the target, where the reel stops the foe.
                System.Func<Vector3> pullTo = () =>
                    self.mainRig.position + MC_UnitOps.Flat(target.mainRig.position - self.mainRig.position).normalized * 1.9f;
                yield return Step(MC_GrappleKit.ReelUnit(target, self, rope, hand, pullTo, 18f, 1.5f, 1.2f));
            }

            // Retracts from wherever the rope head is, or from the hand if the rope or its head is
            // gone. This also runs when the strike was skipped.
            yield return Step(MC_GrappleKit.Retract(rope, hand, rope != null && rope.Head != null ? rope.Head.position : hand(), 0.15f));
            // Cleared so OnDestroy does not destroy a rope this routine has already retracted.
            rope = null;
            if (chain != null) { chain.gameObject.SetActive(true); }
            busy = false;
        }

        static void AddSickle(Transform head)
        {
            // Adds nothing when the rope has no head.
            if (head == null) { return; }
            if (sickleMesh == null)
            {
                // Built once and then reused for every sickle: a blade mesh turned by 90 degrees.
                sickleMesh = MC_Weapons2Model.Turned(MC_ModelKit.Blade(0f, 0.34f, 0.045f, 0.008f, 0.18f, true, false), 90f, Vector3.zero);
            }
            var g = new GameObject("MC_Sickle");
            // Parenting with worldPositionStays false makes the local offset that follows relative
            // to the rope head.
            g.transform.SetParent(head, false);
            g.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            g.AddComponent<MeshFilter>().sharedMesh = sickleMesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(new Color(0.85f, 0.87f, 0.92f), false);
        }

        // === the bullwhip ===================================================
        // Every third swing cracks a line ahead of the holder.
        IEnumerator WhipCrack(MC_MeleeRuntime rt)
        {
            // Waits 0.15 s so the crack lands after the swing begins, then checks that the holder
            // survived the wait.
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(me)) { yield break; }
            Vector3 fwd = rt.ToTarget;
            // A positive range setting replaces the 6 m default, and the result is multiplied by
            // the holder's size.
            float reach = Range(6f) * S;
            Vector3 tip = me.mainRig.position + Vector3.up * 1f + fwd * reach;
            // Gives a horizontal axis at right angles to the facing; the lane test uses it to
            // measure sideways offset.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == me.team) { continue; }
                Vector3 to = MC_UnitOps.Flat(t.mainRig.position - me.mainRig.position);
                float along = Vector3.Dot(to, fwd);
                float across = Mathf.Abs(Vector3.Dot(to, side));
                // Hits a lane ahead of the holder: more than 0.8 m forward, less than reach + 0.8
                // m, and under 1.3 m to the side. With reach 6, a foe 6.5 m ahead and 1 m off is
                // hit; a foe 0.5 m ahead is not.
                if (along > 0.8f && along < reach + 0.8f && across < 1.3f)
                {
                    // The contact runs from hip height at the holder to the whip tip.
                    using (MC_ContactLink.From(me.mainRig.position + Vector3.up * 0.5f, tip, 1.5f))
                    {
                        Strike(rt, t, rt.WeaponDamage * 0.6f * P, fwd, "Whip Crack", Steel, 0.4f);
                    }
                    MC_UnitOps.Impulse(t, fwd * 3f);
                }
            }
            if (Fx)
            {
                MC_Weapons2Fx.Ring(tip, new Color(1f, 0.95f, 0.8f), 2.6f, 0.3f);
                MC_Vfx.Flash(tip, Color.white, 6f, 4f, 0.1f);
                MC_CamShake.Shake(0.15f, 0.12f);
            }
        }

        // === the nunchaku ===================================================
        // Every fourth swing spins the stick and pulses three times around
        // the holder.
        IEnumerator Whirl(MC_MeleeRuntime rt)
        {
            // Without an MC_Spin child in the model, the whirl does nothing and busy is never set.
            Transform spin = model.Built.Find("MC_Spin");
            if (spin == null) { yield break; }
            busy = true;
            MC_Swing swing = spin.GetComponent<MC_Swing>();
            // Turned off so that only this routine sets the stick's rotation; it is turned back on
            // after the loop.
            if (swing != null) { swing.enabled = false; }
            float t0 = Time.time;
            int pulses = 0;
            // Lasts 0.7 s, and ends early if the spin transform disappears or the holder dies.
            while (Time.time - t0 < 0.7f && spin != null && MC_PFx.Alive(me))
            {
                float age = Time.time - t0;
                // Spins the stick about its local X axis at 1500 degrees per second.
                spin.localRotation = Quaternion.Euler(age * 1500f, 0f, 0f);
                // Pulses once the age passes 0.12, 0.32 and 0.52 s. The pulses < 3 test caps the
                // count at three, and each pulse hits every foe within 2.4 × S in any direction.
                if (age > 0.12f + pulses * 0.2f && pulses < 3)
                {
                    pulses++;
                    float reach = 2.4f * S;
                    foreach (DataHandler t in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(t) || t.team == me.team) { continue; }
                        // Uses the full 3D distance, so height difference counts toward the
                        // radius.
                        if ((t.mainRig.position - me.mainRig.position).magnitude >= reach) { continue; }
                        Vector3 away = MC_UnitOps.Flat(t.mainRig.position - me.mainRig.position).normalized;
                        Strike(rt, t, rt.WeaponDamage * 0.4f * P, away, "Nunchaku Whirl", new Color(1f, 0.9f, 0.5f), 0.3f);
                        MC_UnitOps.Impulse(t, away * 3f + Vector3.up * 0.5f);
                    }
                    if (Fx)
                    {
                        MC_SlashVary.Arc(MC_SlashVary.Look.Ring, me, me.mainRig.position + Vector3.up * 0.9f * S, Vector3.forward, Vector3.up,
                                         2.1f * S, 360f, new Color(1f, 0.9f, 0.5f), 0.25f, 0.15f);
                    }
                }
                yield return null;
            }
            // Resets the stick only if it still exists, but busy is released either way.
            if (spin != null)
            {
                spin.localRotation = Quaternion.identity;
                if (swing != null) { swing.enabled = true; }
            }
            busy = false;
        }

        // === the zweihander ==================================================
        IEnumerator Sweep(MC_MeleeRuntime rt)
        {
            // Waits 0.22 s into the swing before the sweep lands.
            yield return new WaitForSeconds(0.22f);
            if (!MC_PFx.Alive(me)) { yield break; }
            Vector3 fwd = rt.ToTarget;
            float reach = Range(3.6f) * S;
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == me.team) { continue; }
                Vector3 to = t.mainRig.position - me.mainRig.position;
                // An angle under 100 degrees from the facing covers a 200-degree arc, the same
                // width as the drawn slash. Distance is measured in 3D.
                if (to.magnitude < reach && Vector3.Angle(fwd, MC_UnitOps.Flat(to)) < 100f)
                {
                    Strike(rt, t, rt.WeaponDamage * 0.55f * P, fwd, "Zweihander Sweep", new Color(0.95f, 0.95f, 1f), 0.6f);
                    // Stuns for 1 s, then pushes 7 outward and 3 upward along the flat line from
                    // the holder.
                    Down(t, MC_UnitOps.Flat(to), 1f, 7f, 3f);
                }
            }
            if (Fx)
            {
                Color c = new Color(0.9f, 0.93f, 1f);
                MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, me, me.mainRig.position + Vector3.up * 0.9f * S, fwd, Vector3.up, reach, 200f, c, 0.35f, 0.5f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(me.mainRig.position + fwd * reach * 0.6f), 0.3f, reach, c, 0.4f);
                MC_CamShake.Shake(0.25f, 0.2f);
            }
        }

        // === the halberd ====================================================
        // Hooks the nearest foe in front and drags him toward the holder.
        IEnumerator Hook(MC_MeleeRuntime rt)
        {
            yield return new WaitForSeconds(0.2f);
            if (!MC_PFx.Alive(me)) { yield break; }
            Vector3 fwd = rt.ToTarget;
            // Picks the closest foe within 5.5 × S (or the range setting) and no more than 70
            // degrees off the facing. If there is none, the hook does nothing.
            DataHandler t = Nearest(rt, Range(5.5f) * S, 70f, fwd);
            if (t == null) { yield break; }
            // Points from the foe toward the holder. The strike uses the opposite direction, while
            // Down pushes the foe along this one, toward the holder, with force 11.
            Vector3 pull = MC_UnitOps.Flat(me.mainRig.position - t.mainRig.position).normalized;
            Strike(rt, t, rt.WeaponDamage * 0.4f * P, -pull, "Halberd Hook", Steel, 0.5f);
            Down(t, pull, 0.8f, 11f, 2f);
            if (Fx)
            {
                MC_Vfx.Lightning(model.Built.TransformPoint(new Vector3(0f, 0.7f, 0f)), t.mainRig.position + Vector3.up * 0.5f, Steel, 0.05f, 0.18f, 3, 0.05f);
                MC_FxPlus.Streaks(t.mainRig.position + Vector3.up * 0.4f, Steel, 6, 5f, 0.25f, 0.05f, 0f);
                MC_FloatText.Show(t.mainRig.transform, "HOOKED", Steel);
            }
        }

        // === the rapier =====================================================

        void TickBleed(MC_MeleeRuntime rt)
        {
            // Walks backwards so that RemoveAt does not skip the entry after the one removed.
            for (int i = bleeds.Count - 1; i >= 0; i--)
            {
                Bleed b = bleeds[i];
                // Drops a bleed when its unit dies or when 4 seconds pass without a new hit.
                if (!MC_PFx.Alive(b.d) || Time.time > b.until) { bleeds.RemoveAt(i); continue; }
                if (Time.time >= b.next)
                {
                    // Bleed is a class, so setting next here changes the stored entry; ticks come
                    // every 0.5 s.
                    b.next = Time.time + 0.5f;
                    using (MC_ContactLink.From(b.d.mainRig.position, 1f))
                    {
                        // Each tick deals 0.03 × stacks × P of the weapon damage. For example, 4
                        // stacks with WeaponDamage 100 and P 1 deal 12 per tick.
                        rt.Hurt(b.d, rt.WeaponDamage * 0.03f * b.n * P, Vector3.up, "Bleed");
                    }
                    if (Fx)
                    {
                        MC_FxPlus.Streaks(MC_GrappleKit.Chest(b.d), new Color(0.7f, 0.03f, 0.08f), 2, 1.5f, 0.45f, 0.05f, 2f);
                    }
                }
            }
        }

        // Each hit adds a stack; five stacks inside the window burst
        // into a hemorrhage.
        void AddBleed(MC_MeleeRuntime rt, DataHandler t, Vector3 point)
        {
            if (!MC_PFx.Alive(t)) { return; }
            Bleed b = null;
            for (int i = 0; i < bleeds.Count; i++) { if (bleeds[i].d == t) { b = bleeds[i]; break; } }
            if (b == null) { b = new Bleed { d = t }; bleeds.Add(b); }
            // Stacks start over if the previous window has ended. For example, hits at 0 s and 5 s
            // give 1 stack each time, because the window closed at 4 s.
            if (Time.time > b.until) { b.n = 0; }
            b.n++;
            // Each hit renews the 4-second window and pushes the next tick 0.5 s away.
            b.until = Time.time + 4f;
            b.next = Time.time + 0.5f;
            Color red = new Color(0.8f, 0.05f, 0.1f);
            // A fifth hit, each within 4 s of the one before, bursts. Hits at 0, 1, 2, 3 and 4 s
            // reach n = 5 on the last one, which zeroes the stacks and strikes for 0.7 × the
            // weapon damage.
            if (b.n >= 5)
            {
                b.n = 0;
                Strike(rt, t, rt.WeaponDamage * 0.7f * P, Vector3.up, "Hemorrhage", red, 0.6f);
                if (Fx)
                {
                    MC_FloatText.Show(t.mainRig.transform, "HEMORRHAGE", red);
                    MC_Vfx.Burst(point, red, FireKatana, 6f, 0.2f, 0.6f, 1f, 0.2f);
                }
            }
            else if (Fx)
            {
                MC_FloatText.Show(t.mainRig.transform, "BLEED x" + b.n, red);
                MC_Vfx.Burst(point, red, 5, 3f, 0.15f, 0.5f, 1f, 0.1f);
            }
        }

        // === the boomerang / chakram =========================================
        // A copy of the weapon leaves the hand while the held one is hidden.
        // The boomerang arcs to one foe and back, hitting on both legs; the
        // chakram flies straight and bounces on to up to two more foes
        // before it returns.
        IEnumerator Fly(MC_MeleeRuntime rt, DataHandler first, bool boomerang)
        {
            DataHandler self = rt.Holder;
            // Needs a first target, a living holder and a built model; otherwise busy is never
            // set.
            if (first == null || !MC_PFx.Alive(self) || model.Built == null) { yield break; }
            busy = true;
            Transform held = model.Built;
            // Copies the held model and removes its trail and light children. The copy is then
            // detached and given the held weapon's world scale.
            clone = Object.Instantiate(held.gameObject);
            clone.name = "MC_W2Thrown";
            foreach (string n in new[] { "MC_ModelTrail", "MC_W2Light" })
            {
                var t = clone.transform.Find(n);
                if (t != null) { Object.Destroy(t.gameObject); }
            }
            clone.transform.SetParent(null, true);
            clone.transform.localScale = held.lossyScale;
            Transform ct = clone.transform;
            Color trailCol = model.Colour1;
            // The flight trail is added only when effects are on.
            if (Fx)
            {
                var trail = clone.AddComponent<TrailRenderer>();
                trail.time = 0.22f;
                trail.widthMultiplier = 0.2f * S;
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                trail.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, true);
                trail.startColor = new Color(trailCol.r, trailCol.g, trailCol.b, 0.7f);
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Hides the held weapon while the copy flies. The end of the routine shows it again,
            // and OnDestroy does the same if the component goes mid-flight.
            SetShown(false);
            hitSet.Clear();

            Vector3 pos = ct.position;
            DataHandler cur = first;
            // A boomerang flies one outbound leg. A chakram flies up to three: the first foe and
            // two bounces.
            int legs = boomerang ? 1 : 3;
            float spinDeg = 0f;
            float dmg = rt.WeaponDamage * (boomerang ? 1f : 0.85f) * P;
            string what = boomerang ? "Boomerang" : "Chakram";
            for (int leg = 0; leg < legs && cur != null; leg++)
            {
                // Leg time is distance divided by speed, clamped to 0.2–0.9 s. For example, a
                // chakram 16 m away gives 16 / 32 = 0.5 s, and at 40 m the 1.25 s is clamped to
                // 0.9 s.
                float time = Mathf.Clamp(Vector3.Distance(pos, cur.mainRig.position) / (boomerang ? 22f : 32f), 0.2f, 0.9f);
                Vector3 from = pos;
                // The boomerang bows up to 2.6 m sideways. The sin(kπ) term is zero at both ends
                // of the leg and peaks halfway; the chakram flies straight.
                Vector3 side = Vector3.Cross(Vector3.up, MC_UnitOps.Flat(cur.mainRig.position - pos).normalized) * (boomerang ? 2.6f : 0f);
                float elapsed = 0f;
                while (elapsed < time && clone != null)
                {
                    elapsed += Time.deltaTime;
                    float k = Mathf.Clamp01(elapsed / time);
                    // Follows the target's chest while it lives. If it dies, the goal becomes the
                    // leg's start, so the copy curves back there.
                    Vector3 goal = MC_PFx.Alive(cur) ? MC_GrappleKit.Chest(cur) : from;
                    pos = Vector3.Lerp(from, goal, k) + side * Mathf.Sin(k * Mathf.PI);
                    ct.position = pos;
                    spinDeg += 1100f * Time.deltaTime;
                    ct.rotation = Quaternion.Euler(boomerang ? 90f : 0f, spinDeg, boomerang ? 0f : 90f);
                    // Tests for hits on every frame along the path, not only at the end.
                    HitAround(rt, pos, dmg, what);
                    yield return null;
                }
                // Stops flying if OnDestroy has removed the copy.
                if (clone == null) { break; }

                DataHandler nextTarget = null;
                // After each chakram leg but the last, picks the nearest live foe within 9 m of
                // the current position that this flight has not yet hit. With none, cur becomes
                // null and the loop ends.
                if (!boomerang && leg < legs - 1)
                {
                    float best = 9f;
                    foreach (DataHandler t in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(t) || t.team == self.team || hitSet.Contains(t)) { continue; }
                        float d = (t.mainRig.position - pos).magnitude;
                        if (d < best) { best = d; nextTarget = t; }
                    }
                }
                if (Fx) { MC_Weapons2Fx.Spark(pos, trailCol); }
                cur = nextTarget;
            }

            // Only the boomerang forgets its outbound hits, so the same foes can be hit again on
            // the return. The chakram does not hit on the way back.
            if (boomerang) { hitSet.Clear(); }
            float back = 0f;
            Vector3 start = pos;
            // The boomerang's return bows 2.2 m to the other side; the chakram comes straight
            // back.
            Vector3 backSide = Vector3.Cross(Vector3.up, MC_UnitOps.Flat(MC_GrappleKit.Hand(self) - start).normalized) * (boomerang ? -2.2f : 0f);
            float backTime = Mathf.Clamp(Vector3.Distance(start, MC_GrappleKit.Hand(self)) / (boomerang ? 22f : 34f), 0.2f, 0.9f);
            // The hand position is read again every frame so the copy homes on the moving holder.
            // The return also ends if the holder dies.
            while (back < backTime && clone != null && MC_PFx.Alive(self))
            {
                back += Time.deltaTime;
                float k = Mathf.Clamp01(back / backTime);
                pos = Vector3.Lerp(start, MC_GrappleKit.Hand(self), k) + backSide * Mathf.Sin(k * Mathf.PI);
                ct.position = pos;
                spinDeg += 1100f * Time.deltaTime;
                ct.rotation = Quaternion.Euler(boomerang ? 90f : 0f, spinDeg, boomerang ? 0f : 90f);
                // Return-leg hits deal 0.9 times the outbound damage.
                if (boomerang) { HitAround(rt, pos, dmg * 0.9f, "Boomerang"); }
                yield return null;
            }

            // Destroys the copy and clears the field before showing the held weapon again.
            if (clone != null)
            {
                Object.Destroy(clone);
                clone = null;
            }
            SetShown(true);
            busy = false;
        }

        // Each foe is hit once per flight leg.
        void HitAround(MC_MeleeRuntime rt, Vector3 at, float damage, string what)
        {
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == me.team || hitSet.Contains(t)) { continue; }
                // Grows the hit radius for units scaled up above 1. A unit of scale 2 is hit
                // within 3 m of its chest instead of 1.5 m.
                float size = Mathf.Max(1f, t.mainRig.transform.lossyScale.y);
                if ((MC_GrappleKit.Chest(t) - at).magnitude >= 1.5f * size) { continue; }
                // Added before the strike, so the same foe cannot be hit twice in one leg.
                hitSet.Add(t);
                Vector3 away = MC_UnitOps.Flat(t.mainRig.position - me.mainRig.position).normalized;
                using (MC_ContactLink.From(at, 2f * size))
                {
                    Strike(rt, t, damage, away, what, model.Colour1, 0.5f);
                }
                MC_UnitOps.Impulse(t, away * 2f + Vector3.up * 0.4f);
            }
        }

        // === the shield =====================================================
        // Every third swing bashes the foes in the facing cone and stuns them.
        IEnumerator Bash(MC_MeleeRuntime rt)
        {
            // Waits 0.2 s into the swing before the bash lands.
            yield return new WaitForSeconds(0.2f);
            if (!MC_PFx.Alive(me)) { yield break; }
            Vector3 fwd = rt.ToTarget;
            float reach = Range(2.8f) * S;
            bool landed = false;
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == me.team) { continue; }
                Vector3 to = t.mainRig.position - me.mainRig.position;
                // Hits foes within 2.8 × S (or the range setting) and under 55 degrees off the
                // facing, a 110-degree cone.
                if (to.magnitude < reach && Vector3.Angle(fwd, MC_UnitOps.Flat(to)) < 55f)
                {
                    landed = true;
                    Strike(rt, t, rt.WeaponDamage * 0.5f * P, fwd, "Shield Slam", new Color(0.5f, 0.75f, 1f), 0.6f);
                    // Stun time grows with power: 1.4 × P seconds. The push is 9 outward and 1.5
                    // upward.
                    Down(t, MC_UnitOps.Flat(to), 1.4f * P, 9f, 1.5f);
                    if (Fx)
                    {
                        MC_FloatText.Show(t.mainRig.transform, "STUNNED", new Color(0.6f, 0.8f, 1f));
                    }
                }
            }
            // The slam effect and camera shake play only when at least one foe was hit.
            if (landed && Fx)
            {
                Vector3 at = me.mainRig.position + fwd * reach * 0.7f + Vector3.up * 0.9f;
                MC_Weapons2Fx.Ring(at, new Color(0.5f, 0.75f, 1f), 2.8f, 0.3f);
                MC_Vfx.Flash(at, new Color(0.6f, 0.8f, 1f), 6f, 3f, 0.15f);
                MC_CamShake.Shake(0.2f, 0.15f);
            }
        }

        // === deflection (shield + energy) ====================================
        // Checks incoming shots about fourteen times a second and rolls once
        // per shot. The shield destroys what it stops; the energy blade sends
        // the shot back at its shooter under the holder's team.
        void DeflectTick(MC_MeleeRuntime rt, bool reflect)
        {
            // Runs at most every 0.07 s, about fourteen times a second, and only during a battle.
            if (Time.time < nextDeflect || !MC_Battle.InBattleNow()) { return; }
            nextDeflect = Time.time + 0.07f;
            // Empties the set of rolled shots every 2 s, so a shot still in range after that can
            // be rolled again.
            if (Time.time > decidedClear)
            {
                decidedClear = Time.time + 2f;
                decided.Clear();
            }
            float s = S;
            // The energy blade guards a point on the blade itself. The shield guards a point 0.8 m
            // ahead of the holder and 1 m up, both scaled by size.
            Vector3 centre = reflect
                ? model.Built.TransformPoint(new Vector3(0f, 0.5f, 0f))
                : me.mainRig.position + MC_UnitOps.Flat(rt.ToTarget) * 0.8f * s + Vector3.up * 1f * s;
            float radius = (reflect ? 1.9f : 1.7f) * s;
            // The base chance of 75 for the shield or 60 for the energy blade is scaled by P and
            // capped at 95. At power 150, the shield's 112.5 becomes 95 and the energy blade gets
            // 90.
            float chance = Mathf.Min(95f, (reflect ? 60f : 75f) * P);
            List<MC_Shot> shots = MC_ShotGuard.Coming(centre, radius, me.team, 0.12f);
            for (int i = 0; i < shots.Count; i++)
            {
                MC_Shot shot = shots[i];
                // decided.Add runs before the roll, so a shot that fails its roll is marked too
                // and gets no second roll until decided is cleared.
                if (!shot.Alive || !decided.Add(shot.Id) || !Roll(chance)) { continue; }
                Vector3 at = shot.position;
                Color c = reflect ? model.Colour1 : new Color(0.5f, 0.75f, 1f);
                if (reflect)
                {
                    Unit shooter = shot.Shooter;
                    // Sends the shot back at the shooter's body 0.8 m up. If the shooter is gone
                    // or dead, it goes to a point 10 m back along the shot's incoming path.
                    Vector3 returnTo = shooter != null && shooter.data != null && MC_PFx.Alive(shooter.data)
                        ? shooter.data.mainRig.position + Vector3.up * 0.8f
                        : at - shot.velocity.normalized * 10f;
                    // The owner is switched to the holder's team before the shot is re-aimed.
                    shot.SetOwner(me.team, me.unit.gameObject);
                    shot.Aim(returnTo, shot.ReturnSpeed(1.3f, 16f));
                }
                else
                {
                    shot.Kill();
                }
                if (Fx)
                {
                    MC_Weapons2Fx.Spark(at, c);
                    // Shows the text on only about 30 percent of stops, so rapid blocks do not
                    // pile up labels.
                    if (Random.value < 0.3f)
                    {
                        MC_FloatText.Show(me.mainRig.transform, reflect ? "DEFLECT" : "BLOCKED", c);
                    }
                }
            }
        }

        // === the gauntlet ===================================================
        // Every third hit fires an orb that bursts on the first foe or wall.
        IEnumerator Blast(MC_MeleeRuntime rt, DataHandler target)
        {
            DataHandler self = rt.Holder;
            if (!MC_PFx.Alive(self)) { yield break; }
            busy = true;
            Color c = model.Colour1;
            Vector3 muzzle = model.Built.TransformPoint(new Vector3(0f, 0.74f, 0f));
            // Aims at the target's chest if it lives, or else along the holder's flat forward
            // direction.
            Vector3 dir = MC_PFx.Alive(target)
                ? (MC_GrappleKit.Chest(target) - muzzle).normalized
                : MC_UnitOps.Flat(self.mainRig.transform.forward);
            GameObject orbObj = MC_Vfx.Orb(c, 0.5f, true);
            Vector3 pos = muzzle;
            orbObj.transform.position = pos;
            if (Fx)
            {
                MC_Vfx.Flash(muzzle, c, 6f, 4f, 0.15f);
                MC_FxPlus.Streaks(muzzle, c, 10, 8f, 0.25f, 0.05f, 0f);
            }

            float travelled = 0f;
            bool boom = false;
            // The orb moves at 30 m/s for at most 16 m, about 0.53 s, and bursts early on contact.
            while (travelled < 16f && orbObj != null && !boom)
            {
                float step = 30f * Time.deltaTime;
                pos += dir * step;
                travelled += step;
                orbObj.transform.position = pos;
                // Any live foe with its chest within 1.3 m of the orb sets it off.
                foreach (DataHandler t in MC_PFx.Units())
                {
                    if (MC_PFx.Alive(t) && t.team != self.team && (MC_GrappleKit.Chest(t) - pos).magnitude < 1.3f)
                    {
                        boom = true;
                        break;
                    }
                }
                // Casts over the stretch just travelled, so a fast orb cannot pass through map
                // geometry between frames.
                if (!boom && Physics.Raycast(pos - dir * step, dir, step, MC_GrappleKit.MapMask, QueryTriggerInteraction.Ignore))
                {
                    boom = true;
                }
                yield return null;
            }
            // The blast happens wherever the orb stopped, including at the 16 m limit with nothing
            // hit.
            if (orbObj != null) { Object.Destroy(orbObj); }

            // The radius grows with the square root of power. Power 100 gives 3 m; power 400 gives
            // 3 × 2 = 6 m.
            float radius = 3f * Mathf.Sqrt(P);
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == self.team) { continue; }
                if ((t.mainRig.position - pos).magnitude >= radius) { continue; }
                Vector3 away = MC_UnitOps.Flat(t.mainRig.position - pos).normalized;
                using (MC_ContactLink.From(pos, radius + 0.5f))
                {
                    Strike(rt, t, rt.WeaponDamage * 0.9f * P, away, "Gauntlet Blast", c, 0.8f);
                }
                MC_UnitOps.Impulse(t, away * 7f + Vector3.up * 3f);
            }
            if (Fx)
            {
                MC_Vfx.Flash(pos, c, 12f, 6f, 0.25f);
                MC_FxPlus.Glow(pos, Color.white, 3f, 0.25f, true);
                MC_FxPlus.Shockwave(MC_PFx.Ground(pos), 0.3f, radius, c, 0.4f);
                MC_Vfx.Burst(pos, c, 20, 8f, 0.3f, 0.6f, 0.5f, 0.3f);
                MC_CamShake.Shake(0.3f, 0.2f);
            }
            busy = false;
        }

        // === the claws ======================================================
        // Nothing of their own here: the double mark rides every hit.

        // === the flail ======================================================
        // Two turns of the ball around the holder, then a smash into the
        // nearest foe that breaks his armour for a while.
        IEnumerator FlailRoutine(MC_MeleeRuntime rt)
        {
            DataHandler self = rt.Holder;
            if (!MC_PFx.Alive(self)) { yield break; }
            busy = true;
            Transform chain = model.Built.Find("MC_Chain");
            if (chain != null) { chain.gameObject.SetActive(false); }
            rope = MC_Rope.Create(new Color(0.6f, 0.6f, 0.66f), 0.05f, 12, MC_Rope.HeadStyle.Weight, "MC_Flail");
            // Each foe can be hit at most once per whirl.
            hitSet.Clear();
            float s = S;
            float radius = 2.4f * s;
            float dur = 0.9f;
            float t0 = Time.time;
            Vector3 head = MC_GrappleKit.Hand(self);
            while (Time.time - t0 < dur && rope != null && rope.Alive && MC_PFx.Alive(self))
            {
                float age = Time.time - t0;
                // Two full turns (720 degrees) spread over 0.9 s.
                float angle = age / dur * 720f * Mathf.Deg2Rad;
                Vector3 centre = self.mainRig.position + Vector3.up * 1.1f * s;
                // The orbit radius grows from zero over the first 0.2 s. At age 0.1 s the ball
                // circles at half the radius.
                head = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * Mathf.Min(1f, age / 0.2f);
                rope.Lay(MC_GrappleKit.Hand(self), head, 0.04f, 0f, 0f);
                foreach (DataHandler t in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(t) || t.team == self.team || hitSet.Contains(t)) { continue; }
                    // Hits a foe whose chest comes within 1.1 × S of the ball.
                    if ((MC_GrappleKit.Chest(t) - head).magnitude >= 1.1f * s) { continue; }
                    hitSet.Add(t);
                    Vector3 away = MC_UnitOps.Flat(t.mainRig.position - self.mainRig.position).normalized;
                    Strike(rt, t, rt.WeaponDamage * 0.6f * P, away, "Flail Whirl", Steel, 0.5f);
                    MC_UnitOps.Impulse(t, away * 6f + Vector3.up * 1f);
                }
                if (Fx && Random.value < 0.4f)
                {
                    MC_FxPlus.Streaks(head, Steel, 1, 2f, 0.25f, 0.05f, 0f);
                }
                yield return null;
            }

            // A cone of 180 degrees makes Nearest skip its angle test, so this picks the closest
            // foe within 7 × S in any direction.
            DataHandler smashed = Nearest(rt, 7f * s, 180f, Vector3.forward);
            if (smashed != null && rope != null && rope.Alive)
            {
                Vector3 from = head;
                float k = 0f;
                // The ball travels in about 0.18 s to 0.3 m above the ground under the foe. It
                // stops early if the rope breaks or the foe dies.
                while (k < 1f && rope != null && rope.Alive && MC_PFx.Alive(smashed))
                {
                    k += Time.deltaTime / 0.18f;
                    head = Vector3.Lerp(from, MC_PFx.Ground(smashed.mainRig.position) + Vector3.up * 0.3f, Mathf.Clamp01(k));
                    rope.Lay(MC_GrappleKit.Hand(self), head, 0.02f, 0f, 0f);
                    yield return null;
                }
                // Only a foe still alive on arrival takes the 1.3 × damage smash and the armour
                // buff.
                if (MC_PFx.Alive(smashed))
                {
                    Vector3 away = MC_UnitOps.Flat(smashed.mainRig.position - self.mainRig.position).normalized;
                    Strike(rt, smashed, rt.WeaponDamage * 1.3f * P, away, "Flail Smash", Steel, 0.9f);
                    MC_TimedBuff tb = MC_TimedBuff.For(smashed);
                    // The timed buff component may be absent, in which case only the damage lands.
                    if (tb != null) { tb.Set("mc_w2armour", 1f, 0f, -0.25f, 4f); }
                    if (Fx)
                    {
                        MC_Weapons2Fx.Ring(head, Steel, 3f, 0.35f);
                        MC_HeroFx.ImpactFrame(head, Steel, 0.8f);
                        MC_FloatText.Show(smashed.mainRig.transform, "ARMOUR BROKEN", Steel);
                        MC_CamShake.Shake(0.25f, 0.2f);
                    }
                }
            }

            // Retracts from the ball's last position. This also runs when no foe was found for the
            // smash.
            if (rope != null)
            {
                yield return Step(MC_GrappleKit.Retract(rope, () => MC_GrappleKit.Hand(self), head, 0.15f));
                rope = null;
            }
            if (chain != null) { chain.gameObject.SetActive(true); }
            busy = false;
        }

        // === the scythe =====================================================
        // Heals the wielder on kill; see OnKill.

        // === the kanabo =====================================================
        // A heavy hit quakes the ground around the impact.
        void Slam(MC_MeleeRuntime rt, Vector3 ground)
        {
            // Radius is 3.2 m (or the range setting) times size times the square root of power.
            // Size 1 and power 400 give 6.4 m.
            float reach = Range(3.2f) * S * Mathf.Sqrt(P);
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == me.team) { continue; }
                if ((t.mainRig.position - ground).magnitude >= reach) { continue; }
                Vector3 away = MC_UnitOps.Flat(t.mainRig.position - ground);
                // A foe almost exactly on the impact point has no usable flat direction, so the
                // holder's facing is used instead.
                away = away.sqrMagnitude > 0.01f ? away.normalized : rt.ToTarget;
                using (MC_ContactLink.From(ground, reach + 0.5f))
                {
                    // Calls rt.Hurt directly, so quake victims get damage but no per-unit impact
                    // effect.
                    rt.Hurt(t, rt.WeaponDamage * 0.35f * P, away, "Kanabo Quake");
                }
                // Mostly upward: 6 up and 3 outward.
                MC_UnitOps.Impulse(t, away * 3f + Vector3.up * 6f);
            }
            if (Fx)
            {
                MC_Weapons2Fx.Crack(ground, reach, new Color(1f, 0.45f, 0.12f), 7);
                MC_CamShake.Shake(0.4f, 0.3f);
            }
        }

        // === the spirit =====================================================
        // Four blades orbit the holder; one at a time is sent at the nearest
        // foe, strikes, and flies back to its slot.
        void EnsureSwords()
        {
            // Builds the swords once; orb[0] serves as the built flag.
            if (orb[0] != null) { return; }
            var proto = new GameObject("MC_SpiritProto");
            // The prototype stays inactive, so the built model never shows before it is copied.
            proto.SetActive(false);
            MC_ModelKit.Build("Spirit Sword", proto.transform, model.Colour1, model.Colour2);
            float size = S * 0.8f;
            for (int i = 0; i < SwordCount; i++)
            {
                var sword = Object.Instantiate(proto);
                sword.name = "MC_SpiritSword";
                sword.transform.localScale = Vector3.one * size;
                // The trail sits on a child 0.95 units up the blade, so it traces the tip.
                var tip = new GameObject("tip");
                tip.transform.SetParent(sword.transform, false);
                tip.transform.localPosition = new Vector3(0f, 0.95f, 0f);
                var trail = tip.AddComponent<TrailRenderer>();
                trail.time = 0.2f;
                trail.widthMultiplier = 0.12f * size;
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                trail.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, true);
                Color c = model.Colour1;
                trail.startColor = new Color(c.r, c.g, c.b, 0.7f);
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The swords start hidden with no parent; TickSwords shows them, and HideSwords
                // and OnDestroy manage them from then on.
                sword.SetActive(false);
                orb[i] = sword.transform;
            }
            // The prototype is removed once all copies exist.
            Object.Destroy(proto);
        }

        void HideSwords()
        {
            for (int i = 0; i < SwordCount; i++)
            {
                // Only visible swords are reset to orbiting. Their aim entry is left as it was and
                // is overwritten at the next launch.
                if (orb[i] != null && orb[i].gameObject.activeSelf)
                {
                    orb[i].gameObject.SetActive(false);
                    state[i] = 0;
                }
            }
        }

        // state: 0 orbiting, 1 flying at its target, 2 returning
        void TickSwords(MC_MeleeRuntime rt)
        {
            // Outside a battle, the swords are put away.
            if (!MC_Battle.InBattleNow())
            {
                HideSwords();
                return;
            }
            EnsureSwords();
            float s = S;
            float dt = Time.deltaTime;
            Vector3 centre = me.mainRig.position + Vector3.up * 1.1f * s;

            // Launches at most one sword per cooldown (0.9 s by default), at the closest foe
            // within 13 × S in any direction. If all four swords are busy, next is left unchanged
            // and the launch is tried again next frame.
            if (Time.time >= next)
            {
                DataHandler target = Nearest(rt, Range(13f) * s, 180f, Vector3.forward);
                if (target != null)
                {
                    for (int i = 0; i < SwordCount; i++)
                    {
                        if (state[i] == 0)
                        {
                            state[i] = 1;
                            aim[i] = target;
                            next = Time.time + Cool(0.9f);
                            break;
                        }
                    }
                }
            }

            for (int i = 0; i < SwordCount; i++)
            {
                Transform sword = orb[i];
                if (sword == null) { continue; }
                // A sword that was hidden reappears at the orbit centre, not at its old position.
                if (!sword.gameObject.activeSelf)
                {
                    sword.position = centre;
                    sword.gameObject.SetActive(true);
                }
                // The four swords sit a quarter turn apart, circle at 1.6 radians per second on a
                // 1.5 × S radius, and bob up to 0.25 of that radius.
                float phase = Time.time * 1.6f + i * Mathf.PI * 0.5f;
                Vector3 slot = centre + new Vector3(Mathf.Cos(phase), 0.25f * Mathf.Sin(phase * 1.7f + i), Mathf.Sin(phase)) * 1.5f * s;
                Vector3 face;
                if (state[i] == 1)
                {
                    DataHandler target = aim[i];
                    // A sword whose target died turns back at once and skips its rotation update
                    // this frame.
                    if (!MC_PFx.Alive(target))
                    {
                        state[i] = 2;
                        continue;
                    }
                    Vector3 chest = MC_GrappleKit.Chest(target);
                    Vector3 to = chest - sword.position;
                    face = to.normalized;
                    // Moves at 28 m/s, but never further than the remaining distance, so it cannot
                    // overshoot.
                    sword.position += face * Mathf.Min(to.magnitude, 28f * dt);
                    // Uses the distance measured before this frame's move.
                    if (to.magnitude < 1f)
                    {
                        Vector3 away = MC_UnitOps.Flat(target.mainRig.position - me.mainRig.position).normalized;
                        using (MC_ContactLink.From(sword.position, 1.5f))
                        {
                            Strike(rt, target, rt.WeaponDamage * 0.7f * P, away, "Spirit Sword", model.Colour1, 0.5f);
                        }
                        if (Fx) { MC_Weapons2Fx.Spark(chest, model.Colour1); }
                        state[i] = 2;
                    }
                }
                else if (state[i] == 2)
                {
                    Vector3 to = slot - sword.position;
                    sword.position += to.normalized * Mathf.Min(to.magnitude, 30f * dt);
                    // Counts as back in its slot once within 0.4 m, and resumes orbiting.
                    if (to.magnitude < 0.4f) { state[i] = 0; }
                    face = to.normalized;
                }
                else
                {
                    // While orbiting, the sword eases toward its moving slot instead of snapping
                    // to it.
                    sword.position = Vector3.Lerp(sword.position, slot, Mathf.Clamp01(dt * 12f));
                    // Points along the orbit tangent, tipped upward.
                    face = (new Vector3(-Mathf.Sin(phase), 0f, Mathf.Cos(phase)) + Vector3.up * 0.9f).normalized;
                }
                // Skips the rotation when the facing is near zero, which would give no usable
                // direction.
                if (face.sqrMagnitude > 0.01f)
                {
                    // Turns the blade's local up axis toward the facing, smoothed over a few
                    // frames.
                    sword.rotation = Quaternion.Slerp(sword.rotation, Quaternion.FromToRotation(Vector3.up, face), Mathf.Clamp01(dt * 18f));
                }
            }
        }

        // === the two katana =================================================
        // Ice: each hit chills and slows; the third inside the window freezes.

        void Chilled(MC_MeleeRuntime rt, DataHandler t, Vector3 point)
        {
            if (!MC_PFx.Alive(t)) { return; }
            Chill c;
            // Stacks follow the same window rules as bleeds, with 3 hits inside 4 s.
            if (!chills.TryGetValue(t, out c)) { c = new Chill(); chills[t] = c; }
            if (Time.time > c.until) { c.n = 0; }
            c.n++;
            c.until = Time.time + 4f;
            MC_TimedBuff tb = MC_TimedBuff.For(t);
            // The chill buff is refreshed on every hit, when the unit has a timed buff component.
            if (tb != null) { tb.Set("mc_w2chill", 0.75f, 0f, 0f, 2.5f); }
            // A third hit, each within 4 s of the one before, freezes and resets the count. Hits
            // at 0, 2 and 5.5 s freeze on the last; hits at 0 and 5 s start over.
            if (c.n >= 3)
            {
                c.n = 0;
                MC_StatusRunner.Apply(t, MC_StatusRunner.Kind.Freeze, 1.6f * P, 0f, point,
                                      new Color(0.7f, 0.95f, 1f), Team.Red);
                if (Fx)
                {
                    MC_Weapons2Fx.Frost(point, true);
                    MC_FloatText.Show(t.mainRig.transform, "FROZEN", new Color(0.7f, 0.95f, 1f));
                }
            }
            else if (Fx)
            {
                MC_Weapons2Fx.Frost(point, false);
                MC_FloatText.Show(t.mainRig.transform, "CHILL x" + c.n, new Color(0.7f, 0.95f, 1f));
            }
        }

        // Fire: every third swing throws an arc of flame that sets foes burning.
        IEnumerator FireArc(MC_MeleeRuntime rt)
        {
            // Waits 0.12 s into the swing before the arc lands.
            yield return new WaitForSeconds(0.12f);
            if (!MC_PFx.Alive(me)) { yield break; }
            Vector3 fwd = rt.ToTarget;
            float reach = Range(4f) * S;
            Color fire = new Color(1f, 0.5f, 0.12f);
            foreach (DataHandler t in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(t) || t.team == me.team) { continue; }
                Vector3 to = t.mainRig.position - me.mainRig.position;
                // Hits foes within the reach and under 60 degrees off the facing, a 120-degree
                // cone.
                if (to.magnitude < reach && Vector3.Angle(fwd, MC_UnitOps.Flat(to)) < 60f)
                {
                    using (MC_ContactLink.From(me.mainRig.position, me.mainRig.position + fwd * reach, reach * 0.9f))
                    {
                        Strike(rt, t, rt.WeaponDamage * 0.5f * P, fwd, "Fire Arc", fire, 0.5f);
                    }
                    // Each foe hit by the arc is also set burning.
                    MC_FxRework.OnBurn(t, 3f);
                }
            }
            if (Fx)
            {
                MC_SlashVary.Arc(MC_SlashVary.Look.Fire, me, me.mainRig.position + Vector3.up * 0.9f * S, fwd, Vector3.up, reach, 140f, fire, 0.35f, 0.5f);
                MC_FxPlus.Streaks(me.mainRig.position + fwd * reach * 0.6f + Vector3.up, fire, 12, 5f, 0.5f, 0.07f, -1f);
            }
        }

        /// <summary>
        /// One bleeding foe: d is the unit, n the stack count, until the end of the stack window,
        /// and next the time of the next damage tick.
        /// </summary>
        class Bleed
        {
            public DataHandler d;
            public int n;
            public float until;
            public float next;
        }

        /// <summary>
        /// One chilled foe's stack count and the end of its window.
        /// </summary>
        class Chill
        {
            public int n;
            public float until;
        }
    }
}
