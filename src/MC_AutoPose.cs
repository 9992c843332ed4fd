using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// Pulls a unit's hands into a pose that fits the ability it is using:
    /// straight out in front for beams, overhead for summons, one hand out for
    /// casts, a guard in front of the face, or arms spread wide.
    public class MC_AutoPose : MonoBehaviour
    {
        public enum Pose { None, Beam, Raise, Cast, Guard, Wide, Cup }

        private global::DataHandler data;
        private Pose pose;
        private float until;
        private Vector3 forward;
        private Rigidbody right, left;

        public static void For(MC_AbilityCtx c, AbAction a)
        {
            if (c == null || c.data == null || c.data.unit == null) return;
            if (!MC_CombatHooks.AutoPoses) return;   // toggle off: leave arms alone
            Pose p = PoseOf(a);
            if (p == Pose.None) return;
            // Beams and summons hold the pose for the ability's duration plus 0.8 s, other poses
            // for 0.6 s, always within 0.4 to 6 s. A duration of 2 gives 2.8 s and a duration of
            // 10 gives 6 s.
            float life = Mathf.Clamp(p == Pose.Beam || p == Pose.Raise ? c.duration + 0.8f : 0.6f, 0.4f, 6f);
            Apply(c.data, p, life, c.Forward);
        }

        public static void Apply(global::DataHandler d, Pose p, float seconds, Vector3 forward)
        {
            if (d == null || d.unit == null) return;
            // An existing component is reused, so a new cast replaces the current pose and timer
            // instead of adding a second puller.
            var pa = d.unit.GetComponent<MC_AutoPose>() ?? d.unit.gameObject.AddComponent<MC_AutoPose>();
            pa.data = d; pa.pose = p; pa.until = Time.time + seconds;
            forward.y = 0f;
            // Forward is flattened to the horizontal. If its horizontal length is under 0.1, the
            // rig's own facing is used instead.
            pa.forward = forward.sqrMagnitude < 0.01f ? d.mainRig.transform.forward : forward.normalized;
            pa.right = d.rightHand != null ? d.rightHand.GetComponentInParent<Rigidbody>() : null;
            pa.left = d.leftHand != null ? d.leftHand.GetComponentInParent<Rigidbody>() : null;
            pa.enabled = true;
        }

        /// Pose for a named ability; anything not listed gets no pose.
        public static Pose PoseOf(AbAction a)
        {
            switch (a.Name)
            {
                case "Kamehameha": case "Galick Gun": case "Force Push": case "Final Flash":
                case "Cero": case "Almighty Push": return Pose.Beam;
                case "Heal burst": case "Sword Rain": case "Spirit Bomb": case "Revive":
                case "Meteor": case "Raise fallen enemies": case "Kirin": case "Arise":
                case "Chibaku Tensei": case "Summon units": return Pose.Raise;
                case "Force Choke": case "Blue": case "Hollow Purple": case "Rasenshuriken":
                case "Freeze": case "Kamui": case "Universal Pull": case "Destructo Disc":
                case "Mind control": case "Poison cloud": case "Special Beam Cannon":
                case "Byakurai": case "Rasengan": case "Lightning strike": case "Chain lightning":
                case "Force Lightning": case "Room - Shambles": case "Big Bang Attack":
                case "Red": case "Fire nova": case "Chidori":
                    return Pose.Cast;
                case "Shield allies": case "Reflect Barrier": return Pose.Guard;
                case "Rage": case "Bankai": case "Avatar State": case "Super Saiyan":
                case "Conqueror's Haki": case "War cry": case "Kaioken": return Pose.Wide;
                default: return Pose.None;
            }
        }
        void FixedUpdate()
        {
            // The component switches itself off when the pose expires, the unit dies or it is
            // frozen. Apply switches it back on.
            if (data == null || data.Dead || data.mainRig == null || Time.time >= until || MC_Freeze.IsFrozen(data))
            { enabled = false; return; }
            Vector3 torso = data.torso != null ? data.torso.position : data.mainRig.position + Vector3.up * 0.4f;
            Vector3 head = data.head != null ? data.head.position : torso + Vector3.up * 0.5f;
            // With a horizontal unit forward this is a horizontal unit vector to the side, and the
            // right hand uses the plus side.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // Hand offsets grow with the unit's height scale, limited to 0.3 to 6.
            float sc = Mathf.Clamp(data.unit.transform.lossyScale.y, 0.3f, 6f);
            Vector3 r, l;
            switch (pose)
            {
                case Pose.Beam:
                    r = torso + forward * 0.75f * sc + side * 0.1f * sc;
                    l = torso + forward * 0.75f * sc - side * 0.1f * sc; break;
                case Pose.Raise:
                    r = head + Vector3.up * 0.7f * sc + side * 0.25f * sc;
                    l = head + Vector3.up * 0.7f * sc - side * 0.25f * sc; break;
                case Pose.Cast:
                    r = torso + forward * 0.8f * sc + Vector3.up * 0.2f * sc;
                    l = torso - side * 0.35f * sc - Vector3.up * 0.2f * sc; break;
                case Pose.Guard:
                    r = head + forward * 0.4f * sc - side * 0.12f * sc;
                    l = head + forward * 0.4f * sc + side * 0.12f * sc; break;
                case Pose.Wide:
                    r = torso + side * 0.8f * sc + Vector3.up * 0.15f * sc;
                    l = torso - side * 0.8f * sc + Vector3.up * 0.15f * sc; break;
                // Cup and None land here.
                default:
                    r = torso - side * 0.5f * sc;
                    l = torso - side * 0.5f * sc + Vector3.down * 0.1f; break;
            }
            Pull(right, r);
            Pull(left, l);
        }

        static void Pull(Rigidbody rb, Vector3 target)
        {
            // Forces do nothing on kinematic bodies.
            if (rb == null || rb.isKinematic) return;
            Vector3 to = target - rb.position;
            // A spring with damping, independent of mass. A hand at rest 1 m from its target gets
            // 90 m/s², and at 2 m it gets 180, capped to 160.
            rb.AddForce(Vector3.ClampMagnitude(to * 90f - rb.velocity * 9f, 160f), ForceMode.Acceleration);
        }
    }

    /// A beam that can clash with enemy beams. Two clashing beams stop where they
    /// meet, sharing a match that moves the meeting point between them.
    public class MC_BeamClash
    {
        struct Slash { public int id; public Team team; public Vector3 pos; public float half, time; }
        static readonly List<Slash> slashes = new List<Slash>();
        readonly HashSet<int> slashesSeen = new HashSet<int>();

        /// A fresh enemy slash across the beam may cut it in half.
        bool CutBySlash()
        {
            foreach (var s in slashes)
            {
                // Only an enemy slash under 0.1 s old, not yet judged by this beam, is considered.
                if (s.team == team || Time.time - s.time > 0.1f || slashesSeen.Contains(s.id)) continue;
                // The slash centre must lie within its half width plus 0.6 of the beam line.
                if (MC_AnimeKit.SegDist(s.pos, a, b) > s.half + 0.6f) continue;
                // The slash is marked before the roll, so a glance is not rolled again on a later
                // frame.
                slashesSeen.Add(s.id);
                // Only some of the time. The rest glance off.
                if (UnityEngine.Random.value >= 0.4f) { MC_Vfx.Burst(s.pos, colour, 15, 6f, 0.25f, 0.3f, 0f, 0.2f); continue; }
                var p = s.pos;
                MC_FxPlus.Glow(p, Color.white, 3f, 0.25f, true);
                MC_ProjFx.Shards(p, new Vector3(1.2f, 1.2f, 1.2f), colour, 18, 7f);
                MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, null, p, (b - a).normalized, Vector3.up,
                    2.5f, 160f, Color.white, 0.35f, 0.35f);
                MC_CamShake.Shake(0.15f, 0.25f);
                return true;
            }
            return false;
        }

        public static void NoteSlash(int id, Team team, Vector3 pos, float halfWidth)
        {
            // The list is shared by all beams. It keeps one entry per id and nothing older than
            // 0.1 s.
            slashes.RemoveAll(s => Time.time - s.time > 0.1f || s.id == id);
            slashes.Add(new Slash { id = id, team = team, pos = pos, half = halfWidth, time = Time.time });
        }

        internal Team team;
        internal MC_AbilityCtx c;
        internal Color colour;
        internal float dps;
        internal string name = "BEAM";
        internal MC_Element element;
        internal Vector3 a, b;      // gun → target
        internal bool passive, frozen;  // neither kind starts a clash
        internal MC_ClashMatch match;   // shared while two beams are interlocked
        public bool lost;
        public string LossText = "OVERPOWERED";
        public float backlash;
        public float WidthMul = 1f;   // the beam's own visible thickness
        public float ExtendUntil;
        public bool Holding => match != null && !match.ended;

        internal static readonly List<MC_BeamClash> all = new List<MC_BeamClash>();

        /// True when an enemy beam runs or starts within range of the point.
        public static bool EnemyBeamNear(Team mine, Vector3 pos, float range)
        {
            foreach (var e in all)
                if (e != null && !e.lost && e.team != mine && (MC_AnimeKit.SegDist(pos, e.a, e.b) <= range || (e.a - pos).magnitude <= range))
                    return true;
            return false;
        }

        public static MC_BeamClash Register(MC_AbilityCtx c, Color colour, float dps)
            => Register(c, colour, dps, null);

        /// The beam's name looks up its ability to find the element.
        public static MC_BeamClash Register(MC_AbilityCtx c, Color colour, float dps, string beamName)
        {
            var e = new MC_BeamClash { team = c.Team, c = c, dps = Mathf.Max(1f, dps), colour = colour, name = string.IsNullOrEmpty(beamName) ? "BEAM" : beamName };
            try
            {
                AbAction act = null;
                foreach (var a in MC_AbilityCatalog.Actions) if (a.Name == beamName) { act = a; break; }
                e.element = MC_FeelAb.ElementOf(c, act);
                // Per-slot settings scale clash power and can opt out of clashing.
                if (c.bp != null && !string.IsNullOrEmpty(c.slot))
                {
                    // clashPower is a percentage. A value of 50 gives 1.5 times the power, and
                    // -100 or lower bottoms out at 0.05 times.
                    e.dps *= Mathf.Max(0.05f, 1f + MC_UnitPowerStore.F(c.bp, c.slot + ".clashPower") / 100f);
                    e.passive = MC_UnitPowerStore.B(c.bp, c.slot + ".noClash");
                }
            }
            catch { }
            // With the global toggle off, every new beam is passive.
            if (!MC_CombatHooks.On(MC_CombatHooks.BeamClashes, true)) e.passive = true;
            all.Add(e);
            return e;
        }

        public static void Unregister(MC_BeamClash e)
        {
            if (e == null) return;
            all.Remove(e);
            // The match is left so the other beam is not held against a missing partner.
            e.match?.Leave(e);
            e.match = null;
        }

        /// State of the unit's own beam if it has one. 0 none, 1 pushing, 2 outmatched, 3 stalemate.
        public static int StateOf(Unit u)
        {
            if (u == null) return 0;
            foreach (var e in all)
            {
                if (e == null || e.match == null || e.match.ended || e.c == null || e.c.unit != u) continue;
                float lead = e.match.Lead(e);
                // With a lead of 0.2 the unit is pushing, and with -0.2 it is outmatched. Anything
                // within ±0.15 is a stalemate.
                return lead > 0.15f ? 1 : lead < -0.15f ? 2 : 3;
            }
            return 0;
        }

        /// Lead of the unit's clashing beam, or 2 when it has none.
        public static float LeadOf(Unit u)
        {
            // 2 stands for having no clashing beam.
            if (u == null) return 2f;
            foreach (var e in all)
            {
                if (e == null || e.match == null || e.match.ended || e.c == null || e.c.unit != u) continue;
                return e.match.Lead(e);
            }
            return 2f;
        }

        public Vector3 Update(Vector3 from, Vector3 to)
        {
            a = from; b = to;
            all.RemoveAll(x => x == null);

            if (lost) return b;
            // A glide moves the end point toward driveTo, never past the target.
            if (driveTo.HasValue)
            {
                // k goes from 0 to 1 over 0.35 s. The glide is dropped after 0.9 s.
                float k = Mathf.Clamp01((Time.time - driveStart) / 0.35f);
                var p = driveTo.Value;
                var pt = Vector3.Lerp(b, p, k);
                if (Time.time - driveStart > 0.9f) driveTo = null;
                // A glide point further away than the target is replaced by the target.
                return (pt - a).magnitude > (b - a).magnitude ? b : pt;
            }

            // Only a beam not yet clashing can be cut by a slash.
            if (match == null && CutBySlash()) { lost = true; backlash = 0f; LossText = "CUT IN HALF"; return b; }

            if (match == null && !passive && !frozen)
            {
                foreach (var o in all)
                {
                    if (o == this || o.team == team || o.lost || o.passive || o.frozen) continue;
                    MC_ClashMatch.ClosestPoints(a, b, o.a, o.b, out var pa, out var pb);
                    // Beams clash when their closest points are within 1.5.
                    if ((pa - pb).magnitude > 1.5f) continue;
                    if (o.match != null)
                    {
                        // Only a match still running may be joined.
                        if (o.match.ended) break;
                        o.match.Join(this, (pa + pb) * 0.5f);
                    }
                    else MC_ClashMatch.Start(this, o, (pa + pb) * 0.5f);
                    // At most one clash is started or joined per frame.
                    break;
                }
            }

            if (match != null && !match.ended)
            {
                match.Step();
                // Step can mark this beam as lost, or end the match and let go of it.
                if (lost || match == null) return b;
                Vector3 p = match.point;            // where this unit's beam reaches
                // A meeting point more than 2 beyond the target is drawn at the target instead.
                return (p - a).magnitude >= (b - a).magnitude + 2f ? b : p;
            }

            // No contact. The visible flame puts itself back together.
            WidthMul = Mathf.MoveTowards(WidthMul, 1f, Time.deltaTime * 2f);
            return b;
        }

        /// End point to glide to, and when the glide began.
        internal Vector3? driveTo;
        internal float driveStart;
    }
}
