// Stand-in for the core plug-in (garneno.unitcreator): MC_TimedBuff, named timed changes to a unit's
// speed, damage dealt and damage taken that count down and drop off by themselves.
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public class MC_TimedBuff : MonoBehaviour
    {
        public class Entry
        {
            public float speed = 1f;     // movement speed factor
            public float damage;         // damage dealt: +0.25 is a quarter more, -0.9 almost none
            public float defence;        // share of damage taken that is stopped (negative: extra)
            public float left;           // seconds left
        }

        // Set by moves that must not be slowed or rooted while they run.
        public bool ignoreSlow;
        public bool ignoreRoot;

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        // The unit's buff holder, made on first use.
        public static MC_TimedBuff For(DataHandler d)
        {
            if (d == null || d.unit == null) return null;
            MC_TimedBuff b = d.unit.GetComponent<MC_TimedBuff>();
            if (b == null) b = d.unit.gameObject.AddComponent<MC_TimedBuff>();
            return b;
        }

        // Adds or renews the entry named key for the given seconds (a count-down, not a deadline).
        // armor is the share of damage taken that is stopped (negative: taken extra).
        public void Set(string key, float speed, float damage, float armor = 0f, float seconds = 1f)
        {
            if (!entries.TryGetValue(key, out Entry e)) { e = new Entry(); entries[key] = e; }
            e.speed = speed;
            e.damage = damage;
            e.defence = Mathf.Clamp(armor, -1f, 1f);
            e.left = seconds;
            if (seconds <= 0f) entries.Remove(key);
        }

        public bool Has(string key)
        {
            return entries.ContainsKey(key);
        }

        public List<KeyValuePair<string, Entry>> ActiveList()
        {
            return new List<KeyValuePair<string, Entry>>(entries);
        }

        // Drops every entry that slows the unit or weakens its damage.
        public void ClearDebuffs()
        {
            var bad = new List<string>();
            foreach (var kv in entries)
                if (kv.Value.speed < 1f || kv.Value.damage < 0f) bad.Add(kv.Key);
            foreach (string k in bad) entries.Remove(k);
        }

        // Strips the entries that help the unit; returns how many went.
        public int Dispel()
        {
            var good = new List<string>();
            foreach (var kv in entries)
                if (kv.Value.speed > 1f || kv.Value.damage > 0f || kv.Value.defence > 0f) good.Add(kv.Key);
            foreach (string k in good) entries.Remove(k);
            return good.Count;
        }

        // Product of the active speed factors; slows and roots are left out when the unit ignores them.
        public float Speed
        {
            get
            {
                float s = 1f;
                foreach (Entry e in entries.Values)
                {
                    if (e.speed < 0.05f && ignoreRoot) continue;
                    if (e.speed < 1f && ignoreSlow) continue;
                    s *= Mathf.Max(0f, e.speed);
                }
                return s;
            }
        }

        public float DamageDealt
        {
            get { float m = 1f; foreach (Entry e in entries.Values) m += e.damage; return Mathf.Max(0f, m); }
        }

        public float DamageTaken
        {
            get { float m = 1f; foreach (Entry e in entries.Values) m *= 1f - e.defence; return m; }
        }

        // The factor that the buffs of attacker and victim put on a hit.
        public static float DamageFactor(DataHandler attacker, DataHandler victim)
        {
            float f = 1f;
            MC_TimedBuff a = attacker != null && attacker.unit != null ? attacker.unit.GetComponent<MC_TimedBuff>() : null;
            MC_TimedBuff v = victim != null && victim.unit != null ? victim.unit.GetComponent<MC_TimedBuff>() : null;
            if (a != null) f *= a.DamageDealt;
            if (v != null) f *= v.DamageTaken;
            return f;
        }

        // The fastest ground move (m/s, at a movement multiplier of 1) that still counts as walking.
        private const float WalkPace = 6f;

        // The body's place at the end of the last frame, to scale the unit's walk by Speed.
        private Vector3 last;
        private bool hasLast;

        // Ability moves (teleports, shifts) are not walking: the next frame leaves them alone.
        internal static void Shifted(DataHandler d, Vector3 offset)
        {
            MC_TimedBuff b = d != null && d.unit != null ? d.unit.GetComponent<MC_TimedBuff>() : null;
            if (b != null && b.hasLast) b.last += offset;
        }

        // The unit's own walk this frame (a ground move no faster than its walking pace) is scaled
        // to Speed times: a slow holds it back, a root stops it, a haste carries it further.
        private void LateUpdate()
        {
            Unit u = GetComponent<Unit>();
            if (u == null || u.data == null || u.data.mainRig == null || u.data.Dead) { hasLast = false; return; }
            Transform body = u.data.mainRig.transform;
            float s = Speed;
            if (hasLast && Mathf.Abs(s - 1f) > 0.001f && Time.deltaTime > 0f)
            {
                Vector3 moved = body.position - last;
                moved.y = 0f;
                float pace = WalkPace * (u.unitBlueprint != null ? u.unitBlueprint.movementSpeedMuiltiplier : 1f);
                if (moved.magnitude <= pace * Time.deltaTime) body.position += moved * (s - 1f);
            }
            last = body.position;
            hasLast = true;
        }

        private void Update()
        {
            if (entries.Count == 0) return;
            var gone = new List<string>();
            foreach (var kv in entries)
            {
                kv.Value.left -= Time.deltaTime;
                if (kv.Value.left <= 0f) gone.Add(kv.Key);
            }
            foreach (string k in gone) entries.Remove(k);
        }
    }
}
