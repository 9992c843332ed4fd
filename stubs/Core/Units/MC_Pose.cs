// Stand-in for the core plug-in (garneno.unitcreator): MC_Pose and MC_PoseLib, the core's physical poses.
// A pose is a list of keys over its time; each key asks limbs to reach a spot in the body's frame, and a
// runner on the unit pulls each limb's rigidbody there with a spring while the pose plays.
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Pose
    {
        public enum Limb { ArmR, ArmL, RightArm, LeftArm, RightHand, LeftHand, HandR, HandL, ShoulderR, BeltR, RightLeg, LeftLeg, Torso, Chest }

        // Where limbs should be at time t (0..1 of the pose), as offsets in the body's frame
        // (x right, y up, z forward) from the limb's anchor, each with a weight.
        public class Key
        {
            public float t;
            public readonly Dictionary<Limb, Vector3> at = new Dictionary<Limb, Vector3>();
            public readonly Dictionary<Limb, float> weight = new Dictionary<Limb, float>();

            public Key At(Limb limb, Vector3 offset, float w = 1f)
            {
                at[limb] = offset;
                weight[limb] = w;
                return this;
            }
        }

        public class Def
        {
            public string Name;
            public Key[] Keys;
            public float BlendIn = 0.08f;
            public float BlendOut = 0.15f;
            public float Stiffness = 250f;
            public float Damping = 20f;
            public float MaxAccel = 200f;
        }

        private static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>();

        public static void Define(Def def)
        {
            if (def != null && def.Name != null) defs[def.Name] = def;
        }

        internal static bool Defined(string name)
        {
            return name != null && defs.ContainsKey(name);
        }

        public static bool Play(DataHandler d, string name, float seconds, float strength)
        {
            return name != null && defs.TryGetValue(name, out Def def) && Play(d, def, seconds, strength);
        }

        public static bool Play(DataHandler d, Def def, float seconds, float strength)
        {
            if (!MC_PFx.Alive(d) || def == null || def.Keys == null || def.Keys.Length == 0) return false;
            MC_PoseRunner r = d.unit.GetComponent<MC_PoseRunner>() ?? d.unit.gameObject.AddComponent<MC_PoseRunner>();
            r.Begin(d, def, Mathf.Max(0.05f, seconds), strength);
            return true;
        }

        // Lets go of the current pose; smooth blends out, otherwise at once.
        public static void Release(DataHandler d, bool smooth)
        {
            MC_PoseRunner r = Runner(d);
            if (r != null) r.Stop(smooth);
        }

        public static bool IsPlaying(DataHandler d)
        {
            MC_PoseRunner r = Runner(d);
            return r != null && r.Playing;
        }

        public static string CurrentName(DataHandler d)
        {
            MC_PoseRunner r = Runner(d);
            return r != null && r.Playing ? r.def.Name : null;
        }

        // Whether the ability in this slot moves the body: its .anim setting (0 default, 1 on,
        // 2 off); by default only abilities that define a pose do.
        public static bool AbilityAnimates(UnitBlueprint bp, string slot, bool definesPose)
        {
            if (bp == null || string.IsNullOrEmpty(slot)) return definesPose;
            int anim = MC_UnitPowerStore.I(bp, slot + ".anim");
            return anim != 2 && (definesPose || anim == 1);
        }

        private static MC_PoseRunner Runner(DataHandler d)
        {
            return d != null && d.unit != null ? d.unit.GetComponent<MC_PoseRunner>() : null;
        }
    }

    // Plays one pose on its unit.
    public class MC_PoseRunner : MonoBehaviour
    {
        internal MC_Pose.Def def;
        private DataHandler data;
        private float start, length, strength;

        internal bool Playing { get { return def != null && Time.time < start + length; } }

        // Limbs that ride on the body (no simulated rigidbody) are placed directly; their rest
        // spots are kept so that they go back when the pose ends.
        private readonly Dictionary<Transform, Vector3> rest = new Dictionary<Transform, Vector3>();

        internal void Begin(DataHandler d, MC_Pose.Def pose, float seconds, float str)
        {
            data = d; def = pose; start = Time.time; length = seconds; strength = str;
        }

        internal void Stop(bool smooth)
        {
            if (def == null) return;
            if (!smooth) { End(); return; }
            length = Mathf.Min(length, Time.time - start + def.BlendOut);
        }

        private void End()
        {
            def = null;
            foreach (var kv in rest) if (kv.Key != null) kv.Key.localPosition = kv.Value;
            rest.Clear();
        }

        private void Update()
        {
            if (def == null) return;
            float age = Time.time - start;
            if (age >= length || !MC_PFx.Alive(data)) { End(); return; }
            float blend = Mathf.Clamp01(age / Mathf.Max(0.01f, def.BlendIn)) * Mathf.Clamp01((length - age) / Mathf.Max(0.01f, def.BlendOut));
            float u = age / length;
            foreach (MC_Pose.Limb limb in System.Enum.GetValues(typeof(MC_Pose.Limb)))
            {
                if (!Sample(limb, u, out Vector3 offset, out float w) || w <= 0f) continue;
                Pull(limb, offset, w * blend * strength);
            }
        }

        // The limb's offset and weight at u, between the keys around it.
        private bool Sample(MC_Pose.Limb limb, float u, out Vector3 offset, out float w)
        {
            offset = Vector3.zero; w = 0f;
            MC_Pose.Key before = null, after = null;
            foreach (MC_Pose.Key k in def.Keys)
            {
                if (k == null || !k.at.ContainsKey(limb)) continue;
                if (k.t <= u && (before == null || k.t >= before.t)) before = k;
                if (k.t >= u && (after == null || k.t < after.t)) after = k;
            }
            if (before == null) before = after;
            if (after == null) after = before;
            if (before == null) return false;
            float span = after.t - before.t;
            float f = span > 0.0001f ? (u - before.t) / span : 0f;
            offset = Vector3.Lerp(before.at[limb], after.at[limb], f);
            w = Mathf.Lerp(before.weight[limb], after.weight[limb], f);
            return true;
        }

        private void Pull(MC_Pose.Limb limb, Vector3 offset, float w)
        {
            Transform part = Part(limb);
            if (part == null) return;
            Rigidbody rb = part.GetComponent<Rigidbody>();
            Rigidbody root = data.mainRig;
            Vector3 fwd = MC_UnitOps.Flat(root.transform.forward);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            Quaternion frame = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            float size = data.unit.transform.localScale.x;
            Vector3 target = root.position + frame * ((Anchor(limb) + offset) * size);
            if (rb == null || rb.isKinematic)
            {
                if (!rest.ContainsKey(part)) rest[part] = part.localPosition;
                Vector3 restWorld = part.parent != null ? part.parent.TransformPoint(rest[part]) : rest[part];
                part.position = Vector3.Lerp(restWorld, target, Mathf.Clamp01(w));
                return;
            }
            Vector3 accel = def.Stiffness * (target - rb.position) - def.Damping * rb.velocity;
            accel = Vector3.ClampMagnitude(accel, def.MaxAccel) * w;
            rb.AddForce(accel, ForceMode.Acceleration);
        }

        private Transform Part(MC_Pose.Limb limb)
        {
            switch (limb)
            {
                case MC_Pose.Limb.ArmR: case MC_Pose.Limb.RightArm: case MC_Pose.Limb.RightHand: case MC_Pose.Limb.HandR:
                case MC_Pose.Limb.ShoulderR: case MC_Pose.Limb.BeltR:
                    return data.rightHand;
                case MC_Pose.Limb.ArmL: case MC_Pose.Limb.LeftArm: case MC_Pose.Limb.LeftHand: case MC_Pose.Limb.HandL:
                    return data.leftHand;
                case MC_Pose.Limb.RightLeg: return data.footRight;
                case MC_Pose.Limb.LeftLeg: return data.footLeft;
                default: return data.torso;
            }
        }

        // Each limb's anchor in the body's frame, from the pelvis, at scale 1.
        private static Vector3 Anchor(MC_Pose.Limb limb)
        {
            switch (limb)
            {
                case MC_Pose.Limb.ArmR: case MC_Pose.Limb.RightArm: case MC_Pose.Limb.RightHand: case MC_Pose.Limb.HandR: case MC_Pose.Limb.ShoulderR:
                    return new Vector3(0.2f, 0.55f, 0f);
                case MC_Pose.Limb.ArmL: case MC_Pose.Limb.LeftArm: case MC_Pose.Limb.LeftHand: case MC_Pose.Limb.HandL:
                    return new Vector3(-0.2f, 0.55f, 0f);
                case MC_Pose.Limb.BeltR: return new Vector3(0.2f, 0f, 0f);
                case MC_Pose.Limb.RightLeg: return new Vector3(0.12f, -0.9f, 0f);
                case MC_Pose.Limb.LeftLeg: return new Vector3(-0.12f, -0.9f, 0f);
                default: return new Vector3(0f, 0.5f, 0f);
            }
        }
    }

    // The core's stock ability poses, one per archetype.
    public static class MC_PoseLib
    {
        public enum Arch { AerialAssault, AreaSummonCast, BackDash, BarrierZoneAuras, Beam, BicepSwell, Bind, Blade, Blast, BlinkStep, Brace, Burst, Cancel, Cast, Casting, CastingMagic, Cataclysm, Channel, Charge, ChronoStep, Clap, ClashPush, ComboFinisher, Cradle, Crouch, CrucifiedHand, Cut, Dash, DashStab, Donder, DownStrike, Drop, EvasiveInvis, Fall, FansleyneLieGround, FingerPoint, FingerRaise, Firepal, FistSide, Flash, FlexThrowOpen, Flick, Flight, Flurry, Fly, Forward, Grab, Greatsword, Grip, GroundSlam, GroundStomp, Guard, Gun, Handstand, HeroWalk, Hold, HookGrab, HugOpen, Iai, Idle, Incantation, Invoke, Jab, Judgement, Jump, JumpImpact, Kamehame, Kick, King, Lance, Land, Launch, Leap, Lift, LongCasting, Lunge, Lust, MobilityStrikeFunction, MultiAttackSpam, NBodyAuraAoE, Neutral, Nine, None, Notice, OStance, Overhead, OverheadSlam, Palm, PhysicalStrike, PlantingTool, Point, PointBlade, ProjectileLauncher, Punch, Quake, Rage, RainbowLift, RayPointBeam, Reach, Redirect, RisingSpinCombo, Run, Rush, ShieldSlam, SideCast, Slam, Slash, SlowLiftingTruck, SlowStartup, Solo, SoulGrabUnder, Spear, SpecialMoveSlot, Spin, Stab, StanceWide, Stomp, StretchedArmUp, Strike, Summon, Sweep, Sweetener, Swing, SwordThrust, SyryniaNeedProp, TelekinesisCharge, Throw, ThrowUp, Thrust, TimeConjure, TouchHead, Transform, TricepLift, TuckDown, UpperMelee, Uppercut, Wall, Wave, WideSpell }

        // A pose of the ability's own name, defined through MC_Pose.Define.
        public static bool HasSignature(string abilityName)
        {
            return MC_Pose.Defined(abilityName);
        }

        // Plays the ability's own pose if it has one, else the archetype's: a wind-up, the move,
        // then the hold. gait scales the speed of the whole pose.
        public static bool Play(DataHandler d, Arch arch, float windUp, float gait = 1f, float hold = 0.3f, string name = null)
        {
            float seconds = (Mathf.Max(0f, windUp) + 0.15f + Mathf.Max(0f, hold)) / Mathf.Max(0.1f, gait);
            if (HasSignature(name)) return MC_Pose.Play(d, name, seconds, 1f);
            if (arch == Arch.None) return false;
            return MC_Pose.Play(d, DefOf(arch, windUp / Mathf.Max(0.01f, windUp + 0.15f + hold)), seconds, 1f);
        }

        // The archetype's keys: the arms (and legs) go from a wind-up spot to a strike spot.
        private static MC_Pose.Def DefOf(Arch arch, float wind)
        {
            string n = arch.ToString();
            Vector3 rFrom = new Vector3(0.15f, -0.1f, 0.2f), rTo = new Vector3(0.1f, 0f, 0.45f);
            Vector3 lFrom = new Vector3(-0.15f, -0.1f, 0.2f), lTo = new Vector3(-0.1f, 0f, 0.45f);
            Vector3? rLeg = null, lLeg = null;
            if (Has(n, "Punch", "Jab", "Strike", "Thrust", "Stab", "Lunge", "Point", "Finger", "Gun", "Reach", "Dash", "Rush", "Lance", "Spear"))
            { rFrom = new Vector3(0.15f, -0.05f, -0.15f); rTo = new Vector3(0.05f, 0f, 0.6f); lTo = new Vector3(-0.15f, -0.1f, 0.15f); }
            else if (Has(n, "Overhead", "Slam", "Drop", "Down", "Judgement", "Cataclysm"))
            { rFrom = new Vector3(0.1f, 0.5f, -0.1f); lFrom = new Vector3(-0.1f, 0.5f, -0.1f); rTo = new Vector3(0.1f, -0.2f, 0.5f); lTo = new Vector3(-0.1f, -0.2f, 0.5f); }
            else if (Has(n, "Uppercut", "Lift", "Raise", "Up", "Rising", "Launch", "Summon", "Call", "Invoke", "Rage", "Transform", "King", "Conjure"))
            { rFrom = new Vector3(0.15f, -0.3f, 0.1f); lFrom = new Vector3(-0.15f, -0.3f, 0.1f); rTo = new Vector3(0.2f, 0.6f, 0.1f); lTo = new Vector3(-0.2f, 0.6f, 0.1f); }
            else if (Has(n, "Slash", "Cut", "Swing", "Sweep", "Blade", "Iai", "Sword", "Spin", "Flurry"))
            { rFrom = new Vector3(-0.3f, 0.2f, 0.2f); rTo = new Vector3(0.45f, -0.05f, 0.35f); lTo = new Vector3(-0.2f, -0.1f, 0.1f); }
            else if (Has(n, "Guard", "Brace", "Block", "Shield", "Cradle", "Hold", "Grip", "Grab", "Bind"))
            { rFrom = rTo = new Vector3(0.08f, 0.05f, 0.3f); lFrom = lTo = new Vector3(-0.08f, 0.05f, 0.3f); }
            else if (Has(n, "Kick", "Stomp", "Quake"))
            { rLeg = n.Contains("Kick") ? new Vector3(0.05f, 0.5f, 0.5f) : new Vector3(0.05f, 0.3f, 0.1f); }
            else if (Has(n, "Crouch", "Land", "Fall", "Tuck", "Lie", "Jump", "Leap"))
            { rLeg = new Vector3(0f, 0.25f, 0.1f); lLeg = new Vector3(0f, 0.25f, 0.1f); }
            var from = new MC_Pose.Key { t = 0f }.At(MC_Pose.Limb.RightArm, rFrom, 0.8f).At(MC_Pose.Limb.LeftArm, lFrom, 0.6f);
            var to = new MC_Pose.Key { t = Mathf.Clamp01(wind) }.At(MC_Pose.Limb.RightArm, rTo, 1f).At(MC_Pose.Limb.LeftArm, lTo, 0.7f);
            var end = new MC_Pose.Key { t = 1f }.At(MC_Pose.Limb.RightArm, rTo, 0.8f).At(MC_Pose.Limb.LeftArm, lTo, 0.6f);
            if (rLeg.HasValue) { to.At(MC_Pose.Limb.RightLeg, rLeg.Value, 0.8f); end.At(MC_Pose.Limb.RightLeg, rLeg.Value, 0.6f); }
            if (lLeg.HasValue) { to.At(MC_Pose.Limb.LeftLeg, lLeg.Value, 0.8f); end.At(MC_Pose.Limb.LeftLeg, lLeg.Value, 0.6f); }
            return new MC_Pose.Def { Name = "Arch" + n, Keys = new[] { from, to, end } };
        }

        private static bool Has(string n, params string[] words)
        {
            foreach (string w in words) if (n.Contains(w)) return true;
            return false;
        }
    }
}
