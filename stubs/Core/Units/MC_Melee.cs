// Stand-in for the core plug-in (garneno.unitcreator): the core's melee weapon kit. MC_MeleeKit holds the
// weapon parts (each an MC_MeleeBase component type with its editable fields) and puts them on weapons;
// MC_MeleePresets holds ready-made weapons; MC_MeleeRuntime runs a weapon in battle: it ticks its parts,
// tells them of each swing, lands the hit through the core's hit chain, and tells them of the hit
// and of a kill.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GarneNo.Fields;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // A weapon part: the pack's moves and the core's own parts derive from it.
    public abstract class MC_MeleeBase : MonoBehaviour
    {
        protected virtual void Start() { }
        public virtual void Tick(MC_MeleeRuntime rt, float dt) { }
        public virtual void OnSwing(MC_MeleeRuntime rt) { }
        public virtual void Modify(MC_MeleeHit h) { }
        public virtual void OnHit(MC_MeleeHit h) { }
        public virtual void OnKill(MC_MeleeHit h) { }
        // Extra attack speed while it lasts: 0.5 is half again as fast.
        public virtual float SpeedBonus(MC_MeleeRuntime rt) { return 0f; }
        public virtual void OnGuard(MC_MeleeRuntime rt, Unit attacker, Vector3 point, bool parry) { }
        public virtual void OnHolderHurt(MC_MeleeRuntime rt, ref float damage, Unit damager, int kindOfHit) { }

        // A colour from an "R,G,B" field and an alpha.
        protected static Color C(Vector3 rgb, float alpha)
        {
            return new Color(rgb.x, rgb.y, rgb.z, alpha);
        }

        // True with the given chance in percent.
        public static bool Roll(float chance)
        {
            return UnityEngine.Random.value * 100f < chance;
        }
    }

    // One landing melee hit, handed to every part: Modify before the damage, OnHit and OnKill after.
    public class MC_MeleeHit
    {
        public MC_MeleeRuntime rt;
        public DataHandler target;
        public Unit by;
        public Rigidbody rig;
        public Vector3 point;
        public Vector3 normal;
        public Vector3 dir;
        public float baseDamage;
        public float mult = 1f;
        public float knockMul;
        public bool crit;
        public bool heavy;
        public bool killed;
        // Set by a part to let the hit pass the victim's defences.
        public bool pierce;
        public float finalDamage;

        // The health the hit took.
        public float Dealt { get { return finalDamage; } }
    }

    public static class MC_MeleeKit
    {
        // A part: its key, label, component type, editor group and fields.
        public class BDef
        {
            public string Key;
            public string Label;
            public Type Type;
            public int Group;
            public FDef[] Fields;
            public string Desc;
        }

        // One editable field of a part.
        public class FDef
        {
            public string Name;
            public UI_FieldType Kind;
            public string Label;
        }

        public const UI_FieldType Fl = UI_FieldType.Number;
        public const UI_FieldType In = UI_FieldType.Int;
        public const UI_FieldType Bo = UI_FieldType.Toggle;
        public const UI_FieldType V3 = UI_FieldType.Vector3;

        public static readonly List<BDef> Parts = new List<BDef>();

        public static BDef B(string key, string label, Type type, int group, params FDef[] fields)
        {
            return new BDef { Key = key, Label = label, Type = type, Group = group, Fields = fields };
        }

        public static FDef F(string name, UI_FieldType kind, string label)
        {
            return new FDef { Name = name, Kind = kind, Label = label };
        }

        public static void Add(BDef def)
        {
            if (def == null) return;
            Parts.RemoveAll(p => p.Key == def.Key);
            Parts.Add(def);
        }

        internal static BDef Find(string key)
        {
            BDef def = Parts.Find(p => p.Key == key);
            if (def != null) return def;
            Type builtIn = MC_MeleeParts.TypeOf(key);
            return builtIn != null ? B(key, key, builtIn, 0) : null;
        }

        // Applies kit lines to a weapon: "on<TAB>key" adds the part, "set<TAB>key<TAB>field<TAB>value"
        // sets one of its fields.
        public static void Apply(GameObject w, string[] lines)
        {
            if (w == null || lines == null) return;
            foreach (string line in lines)
            {
                string[] p = line.Split('\t');
                if (p.Length >= 2 && p[0] == "on") Part(w, p[1]);
                else if (p.Length >= 4 && p[0] == "set")
                {
                    Component c = Part(w, p[1]);
                    if (c != null) SetField(c, p[2], p[3]);
                }
            }
        }

        // Makes the weapon the preset at index idx of MC_MeleePresets.All.
        public static void ApplyPreset(GameObject w, int idx)
        {
            if (w == null || idx < 0 || idx >= MC_MeleePresets.All.Count) return;
            MC_MeleePresets.Preset preset = MC_MeleePresets.All[idx];
            Weapon weapon = w.GetComponentInChildren<Weapon>(true);
            var lines = new List<string>();
            foreach (KeyValuePair<string, string[]> b in preset.Behaviours)
            {
                string v = b.Value != null && b.Value.Length > 0 ? b.Value[0] : null;
                switch (b.Key)
                {
                    case "_cooldown": if (weapon != null && v != null) weapon.internalCooldown = Num(v); continue;
                    case "_range": if (weapon != null && v != null) weapon.maxRange = Num(v); continue;
                    case "_knock": if (v != null) (w.GetComponent<MC_MeleeRuntime>() ?? w.AddComponent<MC_MeleeRuntime>()).knock = Num(v); continue;
                    case "_damage":
                    {
                        if (v == null) continue;
                        CollisionWeapon cw = w.GetComponentInChildren<CollisionWeapon>(true) ?? w.AddComponent<CollisionWeapon>();
                        cw.damage = Num(v);
                        continue;
                    }
                }
                if (Find(b.Key) == null) { MC_PFx.Note("melee preset " + preset.Name + ": no part " + b.Key); continue; }
                lines.Add("on\t" + b.Key);
                if (b.Value == null) continue;
                foreach (string f in b.Value)
                {
                    int n = f.IndexOf('=');
                    if (n > 0) lines.Add("set\t" + b.Key + "\t" + f.Substring(0, n) + "\t" + f.Substring(n + 1));
                }
            }
            Apply(w, lines.ToArray());
        }

        private static Component Part(GameObject w, string key)
        {
            BDef def = Find(key);
            if (def == null || def.Type == null || !typeof(Component).IsAssignableFrom(def.Type)) return null;
            Component c = w.GetComponent(def.Type) ?? w.AddComponent(def.Type);
            if (w.GetComponent<MC_MeleeRuntime>() == null) w.AddComponent<MC_MeleeRuntime>();
            return c;
        }

        internal static float Num(string s)
        {
            float f;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
        }

        // Sets a public field or property by name from its text form.
        internal static void SetField(object target, string name, string value)
        {
            Type t = target.GetType();
            FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            PropertyInfo pi = fi == null ? t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance) : null;
            Type ft = fi != null ? fi.FieldType : pi != null && pi.CanWrite ? pi.PropertyType : null;
            if (ft == null) return;
            object v = Parse(ft, value);
            if (v == null) return;
            if (fi != null) fi.SetValue(target, v); else pi.SetValue(target, v, null);
        }

        private static object Parse(Type t, string s)
        {
            if (t == typeof(float)) return Num(s);
            if (t == typeof(int)) return Mathf.RoundToInt(Num(s));
            if (t == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(string)) return s;
            if (t == typeof(Vector3) || t == typeof(Color))
            {
                string[] p = s.Split(',');
                float x = p.Length > 0 ? Num(p[0]) : 0f, y = p.Length > 1 ? Num(p[1]) : 0f, z = p.Length > 2 ? Num(p[2]) : 0f;
                if (t == typeof(Color)) return new Color(x, y, z, p.Length > 3 ? Num(p[3]) : 1f);
                return new Vector3(x, y, z);
            }
            if (t.IsEnum) return Enum.ToObject(t, Mathf.RoundToInt(Num(s)));
            return null;
        }
    }

    public static class MC_MeleePresets
    {
        public class Preset
        {
            public string Name;
            public List<KeyValuePair<string, string[]>> Behaviours;

            public Preset(string name, params KeyValuePair<string, string[]>[] behaviours)
            {
                Name = name;
                Behaviours = new List<KeyValuePair<string, string[]>>(behaviours ?? new KeyValuePair<string, string[]>[0]);
            }
        }

        public static readonly List<Preset> All = new List<Preset>();

        // One part of a preset: its key and its "field=value" settings.
        public static KeyValuePair<string, string[]> B(string key, params string[] values)
        {
            return new KeyValuePair<string, string[]>(key, values ?? new string[0]);
        }
    }

    // Runs a kitted weapon: its parts tick, swing, modify, hit and kill through it.
    public class MC_MeleeRuntime : MonoBehaviour
    {
        // Lets the pack say whether a unit is frozen in time (a frozen holder does not swing).
        public static Func<DataHandler, bool> FrozenCheck;

        public Weapon weapon;
        public MeleeWeapon mw;
        private CollisionWeapon cw;
        // The weapon's own damage, taken from its contact hit once (copies keep it).
        public float weaponDamage = -1f;
        // The weapon's own knock (a preset's _knock): the push of a landed hit, 100 to 1 m/s; 0 is the usual push.
        public float knock;
        private float baseSpeed = 1f;
        private bool wasSwinging;
        private static bool hooked;

        public DataHandler Holder
        {
            get
            {
                Unit u = weapon != null && weapon.unit != null ? weapon.unit : GetComponentInParent<Unit>();
                return u != null ? u.data : null;
            }
        }

        public Team Team { get { DataHandler d = Holder; return d != null ? d.team : default(Team); } }
        public Vector3 HolderPos { get { DataHandler d = Holder; return d != null && d.mainRig != null ? d.mainRig.position : transform.position; } }

        // The weapon's own damage per hit.
        public float WeaponDamage
        {
            get
            {
                if (weaponDamage < 0f) weaponDamage = cw != null ? cw.damage : 40f;
                return weaponDamage * (weapon != null ? weapon.damageMultiplier : 1f);
            }
        }

        public DataHandler Target
        {
            get { DataHandler d = Holder; return d != null && MC_PFx.Alive(d.targetData) ? d.targetData : null; }
        }

        // The flat direction from the holder to its target (or the holder's facing).
        public Vector3 ToTarget
        {
            get
            {
                DataHandler t = Target;
                Vector3 v = t != null ? MC_UnitOps.Flat(t.mainRig.position - HolderPos) : Vector3.zero;
                if (v.sqrMagnitude < 0.0001f)
                {
                    DataHandler d = Holder;
                    v = MC_UnitOps.Flat(d != null && d.mainRig != null ? d.mainRig.transform.forward : transform.forward);
                }
                return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
            }
        }

        public float TargetDistance
        {
            get { DataHandler t = Target; return t != null ? (t.mainRig.position - HolderPos).magnitude : float.MaxValue; }
        }

        public Coroutine Run(IEnumerator routine)
        {
            return routine != null ? StartCoroutine(routine) : null;
        }

        // Living foes of the holder within r of centre.
        public List<DataHandler> Foes(Vector3 centre, float r)
        {
            var list = new List<DataHandler>();
            Team team = Team;
            foreach (DataHandler d in MC_PFx.Units())
                if (d.team != team && (d.mainRig.position - centre).magnitude <= r) list.Add(d);
            return list;
        }

        // Extra damage from a part ("what" names it in the hit chain), as a melee hit of the holder.
        public void Hurt(DataHandler t, float damage, Vector3 dir, string what)
        {
            if (!MC_PFx.Alive(t)) return;
            DataHandler me = Holder;
            string before = MC_CombatHooks.CurrentAbility;
            MC_CombatHooks.CurrentAbility = what;
            try { MC_PFx.Hurt(t, damage, dir, me != null ? me.unit : null, 0); }
            finally { MC_CombatHooks.CurrentAbility = before; }
        }

        private void Awake()
        {
            weapon = GetComponentInChildren<Weapon>(true);
            mw = weapon as MeleeWeapon;
            cw = GetComponentInChildren<CollisionWeapon>(true);
            if (weapon != null) baseSpeed = weapon.attackSpeedMultiplier;
            Hook();
        }

        private void Start()
        {
            // The runtime lands this weapon's hits itself, so the game's contact hit is taken over.
            if (cw != null)
            {
                if (weaponDamage < 0f) weaponDamage = cw.damage;
                cw.damage = 0f;
            }
        }

        private MC_MeleeBase[] Parts()
        {
            return GetComponents<MC_MeleeBase>();
        }

        private void Update()
        {
            DataHandler me = Holder;
            if (!MC_PFx.Alive(me)) return;
            if (FrozenCheck != null && FrozenCheck(me)) return;
            MC_MeleeBase[] parts = Parts();
            float dt = Time.deltaTime;
            float bonus = 0f;
            foreach (MC_MeleeBase p in parts)
            {
                try { p.Tick(this, dt); bonus += p.SpeedBonus(this); }
                catch (Exception e) { MC_PFx.Note("melee tick: " + e.Message); }
            }
            if (weapon != null) weapon.attackSpeedMultiplier = baseSpeed * (1f + Mathf.Max(-0.9f, bonus));

            // A swing starts when the game's weapon begins one: it starts swinging, or starts a new
            // swing (its next-attack time moves on) while the last one is still on.
            bool swinging = mw != null && mw.isSwinging;
            float next = NextAttack();
            if (swinging && (!wasSwinging || next != lastNextAttack)) Swing(parts);
            wasSwinging = swinging;
            lastNextAttack = next;
        }

        private float lastNextAttack;
        private static readonly FieldInfo nextAttackField = typeof(Weapon).GetField("nextAttack", BindingFlags.NonPublic | BindingFlags.Instance);

        // The game weapon's own time of its next allowed attack.
        private float NextAttack()
        {
            return weapon != null && nextAttackField != null ? (float)nextAttackField.GetValue(weapon) : 0f;
        }

        private void Swing(MC_MeleeBase[] parts)
        {
            foreach (MC_MeleeBase p in parts)
            {
                try { p.OnSwing(this); }
                catch (Exception e) { MC_PFx.Note("melee swing: " + e.Message); }
            }
            DataHandler t = Target;
            if (t == null || weapon == null) return;
            if ((t.mainRig.position - transform.position).magnitude > weapon.maxRange + 0.5f
                && TargetDistance > weapon.maxRange + 0.5f) return;
            Land(t, ToTarget, parts);
        }

        // A landed weapon hit: Modify, damage through the hit chain, push, then OnHit and OnKill.
        internal void Land(DataHandler t, Vector3 dir, MC_MeleeBase[] parts)
        {
            DataHandler me = Holder;
            var h = new MC_MeleeHit
            {
                rt = this, target = t, by = me != null ? me.unit : null, rig = t.mainRig, point = t.mainRig.position,
                normal = -dir, dir = dir, baseDamage = WeaponDamage
            };
            foreach (MC_MeleeBase p in parts)
            {
                try { p.Modify(h); }
                catch (Exception e) { MC_PFx.Note("melee modify: " + e.Message); }
            }
            float before = t.health;
            bool ignored = MC_CombatHooks.IgnoreDefences;
            MC_CombatHooks.IgnoreDefences = ignored || h.pierce;
            try { MC_PFx.Hurt(t, h.baseDamage * h.mult, dir * (1f + h.knockMul), h.by, 0); }
            finally { MC_CombatHooks.IgnoreDefences = ignored; }
            float push = (knock > 0f ? knock / 100f : 2.5f) * (h.heavy ? 2.4f : 1f);
            MC_UnitOps.Impulse(t, dir * push * (1f + h.knockMul) + Vector3.up * (h.heavy ? 2f : 0.5f));
            h.finalDamage = Mathf.Max(0f, before - t.health);
            h.killed = !MC_PFx.Alive(t);
            foreach (MC_MeleeBase p in parts)
            {
                try
                {
                    p.OnHit(h);
                    if (h.killed) p.OnKill(h);
                }
                catch (Exception e) { MC_PFx.Note("melee hit: " + e.Message); }
            }
        }

        // The holder's parts hear of hits on the holder and of the holder's guards.
        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            MC_Hooks.AttackMods.Add(HolderHurt);
            MC_Hooks.GuardedBy += Guarded;
        }

        private static IEnumerable<MC_MeleeRuntime> Of(DataHandler d)
        {
            if (d == null || d.unit == null) yield break;
            foreach (MC_MeleeRuntime rt in d.unit.GetComponentsInChildren<MC_MeleeRuntime>())
                if (rt != null && rt.Holder == d) yield return rt;
        }

        private static void HolderHurt(DataHandler victim, Unit damager, int kind, ref float damage)
        {
            foreach (MC_MeleeRuntime rt in Of(victim))
                foreach (MC_MeleeBase p in rt.Parts())
                {
                    try { p.OnHolderHurt(rt, ref damage, damager, kind); }
                    catch (Exception e) { MC_PFx.Note("melee hurt: " + e.Message); }
                }
        }

        private static void Guarded(DataHandler victim, Unit damager, bool parry)
        {
            foreach (MC_MeleeRuntime rt in Of(victim))
                foreach (MC_MeleeBase p in rt.Parts())
                {
                    try { p.OnGuard(rt, damager, victim.mainRig != null ? victim.mainRig.position : rt.transform.position, parry); }
                    catch (Exception e) { MC_PFx.Note("melee guard: " + e.Message); }
                }
        }
    }

    // Set while a melee move's reach test runs outside battle (the editor's try-out).
    public static class MC_MeleeRange
    {
        public static bool Active;
    }
}
