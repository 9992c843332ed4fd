using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Aim at where a moving target will be instead of where it is. A still
    // target, leads switched off, or a lead blocked by the map gives the
    // target's current position back, so nothing changes in a still fight.
    public static class MC_AimLead
    {
        // Below this the target counts as planted: standing players keep
        // exact aim and the feature changes nothing in a still fight.
        public const float StillSpeed = 1.2f;
        // Velocities above this are capped before leading.
        public const float MaxSpeed = 8f;
        // Project at most this long.
        public const float MaxTime = 1.2f;
        // Never lead further than this.
        public const float MaxShift = 6f;
        // Turn toward the lead only while already facing the target this way.
        public const float AimedWithin = 7f;

        public static bool On
        {
            get { MC_Mech3Cfg.Init(); return MC_Mech3Cfg.On(MC_Mech3Cfg.AimLeads); }
        }

        // Horizontal velocity of the target's main rigidbody; zero while
        // nearly still, capped at MaxSpeed.
        public static Vector3 Velocity(DataHandler t)
        {
            if (t == null || t.mainRig == null) return Vector3.zero;
            Vector3 v = t.mainRig.velocity;
            // Vertical motion is dropped so only ground movement is led, and the still test below
            // ignores it too.
            v.y = 0f;
            if (v.magnitude < StillSpeed) return Vector3.zero;
            return Vector3.ClampMagnitude(v, MaxSpeed);
        }

        // Where to aim at a target that the shot reaches `seconds` from now.
        // The current position with leads off, a still target, or when leading
        // would walk the aim into a wall. With `melee`, no lead while another
        // unit stands between the shot and the lead point.
        public static Vector3 Point(DataHandler t, Vector3 from, float seconds,
                                    bool melee = false, DataHandler self = null)
        {
            // Without a target body, the origin itself comes back.
            if (t == null || t.mainRig == null) return from;
            Vector3 now = t.mainRig.position;
            if (!On || seconds <= 0f) return now;
            Vector3 v = Velocity(t);
            if (v == Vector3.zero) return now;

            // Example: at speed 8 and 1.2 s the shift is 9.6, which is cut to MaxShift 6.
            Vector3 shift = Vector3.ClampMagnitude(v * Mathf.Min(seconds, MaxTime), MaxShift);
            // Never lead further than a share of the distance to the target.
            Vector3 off = now - from;
            off.y = 0f;
            float dist = off.magnitude;
            // The 0.5 floor keeps a lead at point-blank range: a target 5 away allows 3, and one
            // 0.5 away still allows 0.5.
            shift = Vector3.ClampMagnitude(shift, Mathf.Max(0.5f, dist * 0.6f));
            Vector3 lead = now + shift;

            // One linecast for the whole lead.
            int mask = MC_UnitOps.MapMask;
            // Both ends sit 0.3 above the positions. A mask of 0 skips the wall test entirely.
            if (mask != 0 && Physics.Linecast(now + Vector3.up * 0.3f,
                    lead + Vector3.up * 0.3f, mask, QueryTriggerInteraction.Ignore))
                return now;

            if (melee && Crowded(from, lead, t, self)) return now;
            return lead;
        }

        // Seconds a projectile released at `from` at `speed` needs to reach
        // the target's predicted position: one refinement pass against the
        // distance to where the unit will stand, capped at MaxTime.
        public static float FlightTime(DataHandler t, Vector3 from, float speed)
        {
            // A result of 0 makes Point return the current position.
            if (t == null || t.mainRig == null || speed <= 0.1f) return 0f;
            Vector3 v = Velocity(t);
            float secs = (t.mainRig.position - from).magnitude / speed;
            // Example: a target 10 away at speed 20 takes 0.5 s. Moving 4 sideways puts the lead 2
            // off and about 10.2 away, so the result is 0.51 s.
            Vector3 lead = t.mainRig.position + v * Mathf.Min(secs, MaxTime);
            secs = (lead - from).magnitude / speed;
            return Mathf.Min(secs, MaxTime);
        }

        public static Vector3 Intercept(DataHandler t, Vector3 from, float speed,
                                        bool melee = false, DataHandler self = null)
        {
            return Point(t, from, FlightTime(t, from, speed), melee, self);
        }

        // Turns `dir`, the direction a caster computed toward its target,
        // toward the lead point. The turn is applied only while `dir` is
        // within AimedWithin of the target.
        public static Vector3 Turn(MC_AbilityCtx c, Vector3 from, Vector3 dir,
                                   float range, float speed, float seconds = 0f, bool melee = false)
        {
            if (!On || c == null || c.data == null || dir.sqrMagnitude < 0.0001f) return dir;
            return Turn(MC_AnimeKit.Target(c, range + 10f), from, dir,
                        speed, seconds, melee, c.data);
        }

        public static Vector3 Turn(DataHandler t, Vector3 from, Vector3 dir,
                                   float speed, float seconds = 0f,
                                   bool melee = false, DataHandler self = null)
        {
            if (!On || t == null || t.mainRig == null || !MC_PFx.Alive(t)
                || dir.sqrMagnitude < 0.0001f) return dir;
            Vector3 d = dir; d.y = 0f;
            if (d.sqrMagnitude < 0.0001f) return dir;
            Vector3 to = t.mainRig.position - from; to.y = 0f;
            // 0.25 is 0.5 squared. A target that close, or outside AimedWithin of dir, leaves dir
            // unchanged.
            if (to.sqrMagnitude < 0.25f || Vector3.Angle(d, to) > AimedWithin) return dir;
            // A speed of zero or less uses the caller's seconds instead of a flight time.
            float secs = speed > 0f ? FlightTime(t, from, speed) : seconds;
            Vector3 lead = Point(t, from, secs, melee, self) - from; lead.y = 0f;
            // When dir already lies nearer the lead than the target, it is kept as is.
            if (lead.sqrMagnitude < 0.25f || Vector3.Angle(d, lead) < Vector3.Angle(d, to)) return dir;
            // Same plane and the same length: a maker's down-angle survives.
            return Quaternion.AngleAxis(Vector3.SignedAngle(to, lead, Vector3.up), Vector3.up) * dir;
        }

        // True while another living unit sits close to the aim line between
        // the shot's origin and the lead point.
        private static bool Crowded(Vector3 from, Vector3 to, DataHandler t, DataHandler self)
        {
            List<DataHandler> units = MC_PFx.Units();
            Vector3 d = to - from; d.y = 0f;
            float len = d.magnitude;
            // A lead under 0.5 from the origin leaves no line to block.
            if (len < 0.5f) return false;
            d /= len;
            foreach (DataHandler u in units)
            {
                // The target and the caster never count as blockers.
                if (u == null || u == t || u == self || u.mainRig == null || !MC_PFx.Alive(u)) continue;
                Vector3 p = u.mainRig.position - from; p.y = 0f;
                float along = Vector3.Dot(p, d);
                if (along < 0.8f || along > len - 0.3f) continue; // behind us or past the lead
                // A unit within 0.9 sideways of the line blocks.
                if ((p - d * along).magnitude < 0.9f) return true;
            }
            return false;
        }
    }
}
