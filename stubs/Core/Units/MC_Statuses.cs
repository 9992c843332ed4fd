// Stand-in for the core plug-in (garneno.unitcreator): the core's timed unit states (status runner,
// upright hold, hover, levitation, silence, vulnerability, parry, bleeding and burning). Each is a
// component on the unit that does its work each frame and removes itself when its time is up.
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Common part: the unit it sits on and the frame-by-frame end check.
    public abstract class MC_UnitState : MonoBehaviour
    {
        public float until;

        protected DataHandler Data
        {
            get { Unit u = GetComponent<Unit>(); return u != null ? u.data : null; }
        }

        protected virtual void Update()
        {
            DataHandler d = Data;
            if (Time.time >= until || !MC_PFx.Alive(d)) { Destroy(this); return; }
            Tick(d);
        }

        protected virtual void Tick(DataHandler d) { }

        // The unit's state of this kind (added if it has none), kept at least seconds from now.
        internal static T Hold<T>(DataHandler d, float seconds) where T : MC_UnitState
        {
            T s = d.unit.GetComponent<T>() ?? d.unit.gameObject.AddComponent<T>();
            s.until = Mathf.Max(s.until, Time.time + seconds);
            return s;
        }

        // Holds the unit's horizontal motion still.
        internal static void Pin(DataHandler d)
        {
            foreach (Rigidbody rb in MC_PFx.Rigs(d))
                if (rb != null) rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
        }

        // Pulls the pelvis and torso toward upright.
        internal static void Upright(DataHandler d)
        {
            Rigidbody body = d.torso != null ? d.torso.GetComponent<Rigidbody>() : null;
            foreach (Rigidbody r in new[] { d.mainRig, body })
            {
                if (r == null) continue;
                Vector3 axis = Vector3.Cross(r.transform.up, Vector3.up);
                r.AddTorque(axis * 300f - r.angularVelocity * 20f, ForceMode.Acceleration);
            }
        }

        // Carries the whole body up against gravity with the given upward acceleration.
        internal static void Lift(DataHandler d, float up)
        {
            foreach (Rigidbody rb in MC_PFx.Rigs(d))
                if (rb != null) rb.AddForce(-Physics.gravity + Vector3.up * up, ForceMode.Acceleration);
        }
    }

    public class MC_StatusRunner : MC_UnitState
    {
        public enum Kind
        {
            Stun, Freeze, FROZEN, Ice, Tar, Hex, Mark, Link, Burn, Poison, Fear, Flee, Frighten, Run,
            Gravity, Shake, Shock, Shrink, Deform, Confuse, Control, Berserk, Frenzy, Enraged, Sealed,
            Cure, Purify, Unbreakable
        }

        public Kind kind;
        public float power;
        public Vector3 from;
        public Color colour;
        public Team team;

        private Vector3 startScale;

        // Puts the state on the unit for the given seconds; power is the kind's strength
        // (damage per second for burn and poison, the share taken for hex, the scale for shrink).
        public static MC_StatusRunner Apply(DataHandler d, Kind kind, float seconds, float power, Vector3 from, Color colour, Team team = default(Team))
        {
            if (!MC_PFx.Alive(d)) return null;
            MC_StatusRunner r = null;
            foreach (MC_StatusRunner s in d.unit.GetComponents<MC_StatusRunner>())
                if (s != null && s.kind == kind) r = s;
            if (r == null)
            {
                r = d.unit.gameObject.AddComponent<MC_StatusRunner>();
                r.kind = kind;
                r.startScale = d.unit.transform.localScale;
            }
            r.until = Mathf.Max(r.until, Time.time + seconds);
            r.power = power;
            r.from = from;
            r.colour = colour;
            r.team = team;
            r.Begin(d, seconds);
            return r;
        }

        public static MC_StatusRunner Mark(DataHandler d, float seconds, Color colour)
        {
            if (!MC_PFx.Alive(d)) return null;
            return Apply(d, Kind.Mark, seconds, 0f, d.mainRig.position, colour, d.team);
        }

        private void Begin(DataHandler d, float seconds)
        {
            MC_TimedBuff b = MC_TimedBuff.For(d);
            switch (kind)
            {
                case Kind.Stun: case Kind.Shock: b.Set("mc_stun", 0.02f, -0.9f, 0f, seconds); break;
                case Kind.Freeze: case Kind.FROZEN: case Kind.Ice: b.Set("mc_freeze", 0f, -1f, 0f, seconds); break;
                case Kind.Tar: b.Set("mc_tar", 0.4f, 0f, 0f, seconds); break;
                case Kind.Hex: b.Set("mc_hex", 1f, -Mathf.Clamp01(power), 0f, seconds); break;
                case Kind.Fear: case Kind.Frighten: b.Set("mc_fear", 1f, -0.5f, 0f, seconds); break;
                case Kind.Sealed: case Kind.Control: b.Set("mc_stun", 0.02f, -1f, 0f, seconds); break;
            }
        }

        protected override void Tick(DataHandler d)
        {
            switch (kind)
            {
                case Kind.Stun: case Kind.Freeze: case Kind.FROZEN: case Kind.Ice: case Kind.Sealed: case Kind.Control:
                    Pin(d);
                    break;
                case Kind.Burn: case Kind.Poison:
                    if (power > 0f) MC_PFx.Damage(d, power * Time.deltaTime, Vector3.up, null);
                    break;
                case Kind.Fear: case Kind.Flee: case Kind.Frighten: case Kind.Run:
                {
                    Vector3 away = MC_UnitOps.Flat(d.mainRig.position - from);
                    if (away.sqrMagnitude > 0.0001f) MC_PFx.Push(d, away.normalized * 20f);
                    break;
                }
                case Kind.Gravity:
                    MC_PFx.Push(d, Vector3.down * 30f);
                    break;
                case Kind.Shake:
                    MC_PFx.Push(d, MC_UnitOps.Flat(Random.insideUnitSphere) * 40f);
                    break;
                case Kind.Shock:
                    Pin(d);
                    MC_PFx.Push(d, Random.insideUnitSphere * 30f);
                    if (power > 0f) MC_PFx.Damage(d, power * Time.deltaTime, Vector3.up, null);
                    break;
                case Kind.Shrink:
                    d.unit.transform.localScale = startScale * Mathf.Clamp(power, 0.1f, 1f);
                    break;
                case Kind.Deform:
                    d.unit.transform.localScale = new Vector3(startScale.x * (1f + power * 0.5f), startScale.y * (1f - Mathf.Clamp(power, 0f, 0.9f)), startScale.z * (1f + power * 0.5f));
                    break;
            }
        }

        // Ends the state now and undoes what it changed.
        public void End()
        {
            until = 0f;
            Destroy(this);
        }

        private void OnDestroy()
        {
            Unit u = GetComponent<Unit>();
            if (u == null) return;
            if (kind == Kind.Shrink || kind == Kind.Deform) u.transform.localScale = startScale;
            MC_TimedBuff b = u.GetComponent<MC_TimedBuff>();
            if (b == null) return;
            bool other = false;
            foreach (MC_StatusRunner s in u.GetComponents<MC_StatusRunner>())
                if (s != this && s != null && s.kind == kind && Time.time < s.until) other = true;
            if (other) return;
            switch (kind)
            {
                case Kind.Stun: case Kind.Shock: case Kind.Sealed: case Kind.Control: if (b.Has("mc_stun")) b.Set("mc_stun", 1f, 0f, 0f, 0f); break;
                case Kind.Freeze: case Kind.FROZEN: case Kind.Ice: if (b.Has("mc_freeze")) b.Set("mc_freeze", 1f, 0f, 0f, 0f); break;
                case Kind.Tar: b.Set("mc_tar", 1f, 0f, 0f, 0f); break;
                case Kind.Hex: b.Set("mc_hex", 1f, 0f, 0f, 0f); break;
                case Kind.Fear: case Kind.Frighten: b.Set("mc_fear", 1f, 0f, 0f, 0f); break;
            }
        }
    }

    // Keeps the unit upright for a while.
    public class MC_StayUpright : MC_UnitState
    {
        public static MC_StayUpright For(DataHandler d, float seconds)
        {
            return MC_PFx.Alive(d) ? Hold<MC_StayUpright>(d, seconds) : null;
        }

        protected override void Tick(DataHandler d)
        {
            Upright(d);
        }
    }

    // Holds the unit where it is in the air, against gravity.
    public class MC_Hover : MC_UnitState
    {
        public static MC_Hover For(DataHandler d, float seconds)
        {
            return MC_PFx.Alive(d) ? Hold<MC_Hover>(d, seconds) : null;
        }

        protected override void Tick(DataHandler d)
        {
            Lift(d, 0f);
            foreach (Rigidbody rb in MC_PFx.Rigs(d))
                if (rb != null) rb.velocity = new Vector3(rb.velocity.x, rb.velocity.y * 0.8f, rb.velocity.z);
            Upright(d);
        }
    }

    // Floats the unit up with the given lift until the time is up.
    public class MC_Levitating : MC_UnitState
    {
        public float lift = 12.5f;

        protected override void Tick(DataHandler d)
        {
            // Rises at lift while low, and floats once 3 m above the ground.
            float height = d.mainRig.position.y - MC_PFx.Ground(d.mainRig.position).y;
            Lift(d, height < 3f ? lift - 9.81f : -d.mainRig.velocity.y * 3f);
            Upright(d);
        }
    }

    // The unit cannot use its abilities until the time is up.
    public class MC_Silenced : MC_UnitState
    {
    }

    // The unit takes extra damage (0.5 is half again) until the time is up.
    public class MC_Vulnerable : MC_UnitState
    {
        public float extra;
        public Unit by;
    }

    // A parry window: a hit landing on the unit before 'until' is turned back on the attacker for
    // 'damage'.
    public class MC_Parry : MC_UnitState
    {
        public float damage;
        public Color colour = Color.white;
    }

    // Bleeding (and the pack's burns): damage each second for a time, from several sources added up.
    public class MC_Bleeding : MonoBehaviour
    {
        private class Wound { public float dps; public float until; public Unit by; }
        private readonly List<Wound> wounds = new List<Wound>();

        // dps is damage per second when alreadyScaled, otherwise a percent of the unit's max health.
        public void Add(float dps, float seconds, bool alreadyScaled = false, Unit by = null)
        {
            Unit u = GetComponent<Unit>();
            if (!alreadyScaled && u != null && u.data != null) dps = u.data.maxHealth * dps / 100f;
            wounds.Add(new Wound { dps = dps, until = Time.time + seconds, by = by });
        }

        public float SecondsLeft()
        {
            float left = 0f;
            foreach (Wound w in wounds) left = Mathf.Max(left, w.until - Time.time);
            return left;
        }

        private float next = -1f;

        // One tick a second: each wound deals its damage per second as one hit.
        private void Update()
        {
            Unit u = GetComponent<Unit>();
            wounds.RemoveAll(w => Time.time >= w.until);
            if (wounds.Count == 0 || u == null || !MC_PFx.Alive(u.data)) { Destroy(this); return; }
            if (next < 0f) next = Time.time;
            if (Time.time < next) return;
            next += 1f;
            foreach (Wound w in wounds.ToArray())
                MC_PFx.Damage(u.data, w.dps, Vector3.up, w.by);
        }
    }

    // Sets a unit on fire: damage each second for a time.
    public class MC_Burning : MonoBehaviour
    {
        public float dps;
        public float until;
        public Unit by;

        // mode is passed on as the callers give it (0 or 2) and not used here; delay holds the first
        // damage back.
        public static MC_Burning Ignite(Unit u, float dps, float seconds, int mode, float delay, Unit by)
        {
            if (u == null || u.data == null || !MC_PFx.Alive(u.data)) return null;
            MC_Burning b = u.GetComponent<MC_Burning>() ?? u.gameObject.AddComponent<MC_Burning>();
            b.dps = Mathf.Max(b.until > UnityEngine.Time.time ? b.dps : 0f, dps);
            b.until = Mathf.Max(b.until, UnityEngine.Time.time + delay + seconds);
            b.start = UnityEngine.Time.time + delay;
            b.by = by;
            return b;
        }

        private float start;

        private void Update()
        {
            Unit u = GetComponent<Unit>();
            if (UnityEngine.Time.time >= until || u == null || !MC_PFx.Alive(u.data)) { Destroy(this); return; }
            // One tick a second from the start: dps as one hit.
            if (UnityEngine.Time.time < start) return;
            start += 1f;
            MC_PFx.Damage(u.data, dps, Vector3.up, by);
        }
    }
}
