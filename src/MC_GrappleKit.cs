using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Shared plumbing for grappling: finding a surface or a unit to latch, reeling a body or an opponent along a wire,
    /// swinging, tethering, retracting and throwing the wire. Every coroutine stops when the units or the rope it works on
    /// are gone.
    /// </summary>
    public static class MC_GrappleKit
    {
        /// <summary>
        /// -1 means not yet looked up. GetMask returns 0 when no "Map" layer exists, and every map
        /// test below is then skipped.
        /// </summary>
        static int mapMask = -1;
        /// <summary>
        /// Ropes that Throw saw held by a shield. Pruned in MarkStopped.
        /// </summary>
        static readonly HashSet<MC_Rope> stopped = new HashSet<MC_Rope>();

        /// <summary>Level geometry only.</summary>
        public static int MapMask { get { if (mapMask == -1) mapMask = LayerMask.GetMask("Map"); return mapMask; } }

        public struct Anchor
        {
            public bool Found;
            public Vector3 Point;     // where the iron goes
            public Vector3 Normal;    // the surface's outward normal (back toward the shooter for a unit hit)
            public DataHandler Unit;  // only when the iron latched an enemy
            public bool OnUnit => Unit != null;
        }

        // ---- targeting & anchors -------------------------------------------------------------------------------

        /// <summary>The unit's right hand and chest, falling back to an offset from the main rig when the part is missing.</summary>
        public static Vector3 Hand(DataHandler d) => d == null || d.mainRig == null ? Vector3.zero : d.rightHand != null ? d.rightHand.position : d.mainRig.position + Vector3.up * 0.4f;
        /// <summary>
        /// Returns zero when the unit or its main rig is null.
        /// </summary>
        public static Vector3 Chest(DataHandler d) => d == null || d.mainRig == null ? Vector3.zero : d.torso != null ? d.torso.position : d.mainRig.position + Vector3.up * 0.3f;

        public static Anchor AtUnit(DataHandler d)
        {
            Anchor a = new Anchor();
            if (MC_PFx.Alive(d)) { a.Found = true; a.Unit = d; a.Point = Chest(d); a.Normal = Vector3.up; }
            return a;
        }

        /// <summary>
        /// What the grapple iron hits from <paramref name="from"/> along <paramref name="dir"/>. Enemies within a small
        /// cone are preferred over the wall behind them; the wall wins when it is clearly closer. Occlusion is
        /// checked against <see cref="MapMask"/> only, and the thrower and its team are never picked.
        /// </summary>
        public static Anchor Find(DataHandler owner, Vector3 from, Vector3 dir, float range, bool units = true, bool map = true, float coneDegrees = 10f)
        {
            Anchor a = new Anchor();
            // A zero direction finds nothing.
            if (dir.sqrMagnitude < 0.0001f) return a;
            dir.Normalize();

            // Stays at MaxValue when no unit is picked, so any wall hit then wins.
            float best = float.MaxValue;

            if (units && owner != null)
            {
                // Each accepted unit narrows the cone to its own angle, so the unit nearest the
                // aim line wins, not the nearest in distance.
                float bestAngle = coneDegrees;
                foreach (DataHandler d in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(d) || d == owner || d.team == owner.team) continue;
                    Vector3 to = Chest(d) - from;
                    float dist = to.magnitude;
                    if (dist > range || dist < 0.4f) continue;                 // out of range / too close to the muzzle
                    float ang = Vector3.Angle(dir, to);
                    if (ang > bestAngle) continue;
                    // Only map geometry blocks the view; other units standing in between do not.
                    if (MapMask != 0 && Physics.Linecast(from, Chest(d), MapMask, QueryTriggerInteraction.Ignore)) continue;
                    bestAngle = ang; best = dist;
                    a.Found = true; a.Unit = d; a.Point = Chest(d); a.Normal = -dir;
                }
            }

            if (map && MapMask != 0 && Physics.Raycast(from, dir, out RaycastHit hit, range, MapMask, QueryTriggerInteraction.Ignore))
            {
                // The wall wins over a picked unit only when it is more than 0.5 closer. Unit at
                // 10: wall at 9.4 wins, wall at 9.6 loses.
                if (!a.Found || hit.distance + 0.5f < best)
                {
                    a.Found = true; a.Unit = null; a.Point = hit.point; a.Normal = hit.normal;
                }
            }
            return a;
        }

        // ---- reeling -------------------------------------------------------------------------------------------

        /// <summary>
        /// Whether a line has been stopped by a shield during <see cref="Throw"/>; the reels refuse to start on it.
        /// </summary>
        public static bool Stopped(MC_Rope rope) => rope != null && stopped.Contains(rope);

        static void MarkStopped(MC_Rope rope)
        {
            // Past 32 entries, destroyed ropes are dropped; live ones stay marked.
            if (stopped.Count > 32) stopped.RemoveWhere(r => r == null || !r.Alive);
            stopped.Add(rope);
        }

        /// <summary>
        /// Steer <paramref name="d"/> toward a velocity by adding the velocity it's missing rather than overwriting
        /// <c>rigidbody.velocity</c>, so the motion reads as a swing rather than a slingshot.
        /// </summary>
        static void Steer(DataHandler d, Vector3 wanted, float gain)
        {
            Vector3 cur = (d.mainRig != null ? d.mainRig.velocity : Vector3.zero);
            // The fraction is capped at 1 so a step never overshoots. Gain 9 at a 0.02 s step adds
            // 18% of the missing velocity.
            MC_UnitOps.Impulse(d, (wanted - cur) * Mathf.Min(1f, gain * Time.deltaTime));
        }

        /// <summary>Pull the firer toward <paramref name="anchor"/> until within <paramref name="stopDistance"/> or out of time.</summary>
        public static IEnumerator ReelSelf(DataHandler owner, MC_Rope rope, Func<Vector3> origin, Func<Vector3> anchor, float speed, float stopDistance, float maxSeconds)
        {
            // A shield-stopped line neither pulls nor redraws.
            if (Stopped(rope)) yield break;
            float t0 = Time.time;
            while (MC_PFx.Alive(owner) && Time.time < t0 + maxSeconds)
            {
                Vector3 at = anchor();
                Vector3 to = at - owner.mainRig.position;
                if (to.magnitude <= stopDistance) break;

                Vector3 want = to.normalized * speed;
                // Only when the anchor is no more than 1 unit below the body.
                if (to.y > -1f) want.y += 2.5f;                          // hop up a ledge instead of scraping along it
                Steer(owner, want, 9f);
                // Renewed each frame for 0.25 s, so uprighting lapses soon after the reel ends.
                MC_StayUpright.For(owner, 0.25f);
                if (rope != null && rope.Alive) rope.Lay(origin(), at);
                yield return null;
            }
            // Bleed off the run-up so landing on the point doesn't throw the runner forward anyway.
            if (MC_PFx.Alive(owner)) Steer(owner, owner.mainRig.velocity * 0.4f, 6f);
        }

        /// <summary>
        /// Pull an enemy toward <paramref name="pullTo"/> until within <paramref name="stopDistance"/> or out of time,
        /// stunning it with <see cref="MC_Tools2.Stun"/> each tick.
        /// </summary>
        public static IEnumerator ReelUnit(DataHandler victim, DataHandler owner, MC_Rope rope, Func<Vector3> origin, Func<Vector3> pullTo, float speed, float stopDistance, float maxSeconds)
        {
            if (Stopped(rope)) yield break;
            float t0 = Time.time;
            while (MC_PFx.Alive(victim) && MC_PFx.Alive(owner) && Time.time < t0 + maxSeconds)
            {
                Vector3 to = pullTo() - victim.mainRig.position;
                if (to.magnitude <= stopDistance) break;
                // Renewed at 0.25 s each tick, so the stun wears off shortly after the pull stops.
                MC_Tools2.Stun(victim, 0.25f);

                Vector3 want = to.normalized * speed;
                want.y += 2.5f;                                          // drag them off the floor rather than along it
                Steer(victim, want, 10f);
                if (rope != null && rope.Alive) rope.Lay(origin(), Chest(victim));
                yield return null;
            }
        }

        /// <summary>
        /// Hold the firer within a fixed distance of an anchor while keeping its sideways pace — the pendulum. The cable
        /// length is taken from where the iron landed, so long throws swing long and short ones swing short.
        /// </summary>
        public static IEnumerator Swing(DataHandler owner, MC_Rope rope, Func<Vector3> origin, Vector3 anchor, float seconds, float boost = 6f)
        {
            // The cable is at least 3 and at most 40 long, even when the anchor is nearer or
            // farther.
            float length = Mathf.Clamp((anchor - owner.mainRig.position).magnitude, 3f, 40f);
            float t0 = Time.time;
            while (MC_PFx.Alive(owner) && Time.time < t0 + seconds)
            {
                Vector3 from = owner.mainRig.position;
                Vector3 radial = from - anchor;
                float d = radial.magnitude;
                // A body sitting on the anchor uses down as its direction to avoid dividing by
                // zero.
                Vector3 outward = d > 0.01f ? radial / d : Vector3.down;

                Vector3 v = owner.mainRig.velocity;
                // Inside the cable length the rope is slack and nothing pulls.
                if (d > length)
                {
                    // The pull grows with the overshoot, 6 per unit, capped at 14. One unit beyond
                    // gives 6*6*deltaTime.
                    MC_UnitOps.Impulse(owner, -outward * Mathf.Min(14f, (d - length) * 6f) * Time.deltaTime * 6f);
                    float away = Vector3.Dot(v, outward);
                    // Cancels any outward speed, which makes the cable act as a hard limit.
                    if (away > 0f) MC_UnitOps.Impulse(owner, -outward * away * Mathf.Min(1f, Time.deltaTime * 12f));
                }

                // Keep the pendulum going with a little tangential push in whatever sideways direction it's already moving.
                Vector3 tangent = v - outward * Vector3.Dot(v, outward);
                // Only when sideways speed exceeds 1, so a body hanging still is not set swinging.
                if (tangent.sqrMagnitude > 1f) MC_UnitOps.Impulse(owner, tangent.normalized * boost * Time.deltaTime);
                MC_StayUpright.For(owner, 0.25f);

                if (rope != null && rope.Alive) rope.Lay(origin(), anchor);
                yield return null;
            }
        }

        /// <summary>
        /// Hold the wire between two moving points until <paramref name="seconds"/> elapse or the tether is dropped
        /// (<paramref name="stop"/> turning true, or the rope object going away).
        /// </summary>
        public static IEnumerator Tether(MC_Rope rope, Func<Vector3> a, Func<Vector3> b, float seconds, float slack = 0.05f, Func<bool> stop = null)
        {
            float t0 = Time.time;
            float phase = 0f;
            while (rope != null && rope.Alive && Time.time < t0 + seconds && (stop == null || !stop()))
            {
                phase += Time.deltaTime * 14f;
                rope.Lay(a(), b(), slack, 0f, phase);
                yield return null;
            }
        }

        /// <summary>
        /// Draw the tip back to the holder over <paramref name="seconds"/> and then free the wire.
        /// </summary>
        public static IEnumerator Retract(MC_Rope rope, Func<Vector3> origin, Vector3 from, float seconds = 0.15f)
        {
            float t0 = Time.time;
            // The floor of 0.02 keeps the division in the Lerp fraction away from zero; Lerp
            // clamps the fraction to 0..1.
            seconds = Mathf.Max(0.02f, seconds);
            while (rope != null && rope.Alive && Time.time < t0 + seconds)
            {
                Vector3 o = origin();
                rope.Lay(o, Vector3.Lerp(from, o, (Time.time - t0) / seconds), 0.15f, 0f, 0f);
                yield return null;
            }
            // Destroyed however the loop ended, including when the time ran out.
            if (rope != null) rope.Destroy();
        }

        /// <summary>Straight line from <paramref name="origin"/> to <paramref name="target"/>, its wobble easing off as it travels.</summary>
        public static IEnumerator Throw(MC_Rope rope, Func<Vector3> origin, Func<Vector3> target, float speed, float wave = 0.3f)
        {
            // at is the flying tip. It moves on its own, independent of the holder after launch.
            Vector3 at = origin();
            float t0 = Time.time;
            float phase = 0f;

            // Resolved once from the launch point. With no guard active or no unit there, shield
            // checks are skipped.
            Landfall.TABS.Unit owner = MC_InfinityGuard.Active ? MC_InfinityGuard.UnitAt(at) : null;
            // The throw gives up after 3 s even if the tip never arrives.
            while (rope != null && rope.Alive && Time.time < t0 + 3f)
            {
                Vector3 head = origin();
                Vector3 dest = target();
                Vector3 to = dest - at;
                // At least 1 unit per second, so a zero speed still moves the tip.
                float step = Mathf.Max(1f, speed) * Time.deltaTime;
                // The wobble below fades linearly: wave 0.3 is 0.15 at 0.2 s and gone by 0.4 s.
                phase += Time.deltaTime * 30f;

                // The wobble fades out shortly after leaving the muzzle.
                float cascade = wave * Mathf.Clamp01(1f - (Time.time - t0) * 2.5f);

                if (to.magnitude <= step)
                {
                    // Close enough: land exactly on the requested point.
                    rope.Lay(head, dest, 0.04f, 0f, phase);
                    break;
                }

                Vector3 previous = at;
                at += to.normalized * step;

                // HoldsShot may move at by reference to the point where the shield holds the tip.
                if (owner != null && MC_InfinityGuard.HoldsShot(previous, ref at, owner.Team, owner, 0.8f, false))
                {
                    // The segment crossed a shield: mark the line stopped and hold it at that point for a moment.
                    MarkStopped(rope);
                    float until = Time.time + 0.8f;
                    while (rope != null && rope.Alive && Time.time < until)
                    {
                        rope.Lay(origin(), at, 0.06f, 0f, phase);
                        yield return null;
                    }
                    break;
                }

                // The holder end is redrawn each frame, so the wire follows the thrower while the
                // tip flies.
                rope.Lay(head, at, 0.08f, cascade, phase);
                yield return null;
            }
        }
    }
}
