// Stand-in for the core plug-in (garneno.unitcreator): the core's smaller unit helpers: lasting zones,
// revival from a body snapshot, breakable armour pieces, scale sync of attached things, the last hitter, adaptation, parry skill, time-scale guard, domain shields and the
// editor's padded buttons.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // A lasting area: damage per second to foes (or everyone), healing per second to allies, and
    // the game's status effects on those inside.
    public class MC_ZoneRunner : MonoBehaviour
    {
        public Vector3 centre;
        public float radius, until, dps, healPerSecond;
        public UnitEffectBase foeEffect, allyEffect;
        public Team team;
        public bool foesOnly;
        public Unit by;
        public Color colour;
        private LineRenderer ring;
        private readonly Dictionary<DataHandler, float> touched = new Dictionary<DataHandler, float>();

        public static MC_ZoneRunner Create(Vector3 at, float radius, float seconds, float dps, float healPerSecond,
            UnitEffectBase foeEffect, UnitEffectBase allyEffect, Team team, bool foesOnly, Unit by, Color colour)
        {
            var go = new GameObject("MC_Zone");
            go.transform.position = at;
            MC_ZoneRunner z = go.AddComponent<MC_ZoneRunner>();
            z.centre = at; z.radius = radius; z.until = Time.time + seconds; z.dps = dps; z.healPerSecond = healPerSecond;
            z.foeEffect = foeEffect; z.allyEffect = allyEffect; z.team = team; z.foesOnly = foesOnly; z.by = by; z.colour = colour;
            z.ring = MC_PFx.NewLine("MC_ZoneRing", colour, 0.08f, 48, true);
            z.ring.transform.SetParent(go.transform, true);
            MC_PFx.SetRing(z.ring, MC_PFx.Ground(at) + Vector3.up * 0.05f, radius, 0f);
            return z;
        }

        private void Update()
        {
            if (Time.time >= until) { Destroy(gameObject); return; }
            MC_PFx.SetRing(ring, MC_PFx.Ground(centre) + Vector3.up * 0.05f, radius, Time.time * 20f);
            float dt = Time.deltaTime;
            foreach (DataHandler d in MC_PFx.Units())
            {
                if ((d.mainRig.position - centre).magnitude > radius) continue;
                bool foe = d.team != team;
                if (dps > 0f && (foe || !foesOnly)) MC_PFx.Damage(d, dps * dt, Vector3.up, by);
                if (!foe && healPerSecond > 0f) MC_PFx.Heal(d, healPerSecond * dt);
                UnitEffectBase e = foe ? foeEffect : allyEffect;
                if (e != null && (!touched.TryGetValue(d, out float last) || Time.time - last >= 1f))
                {
                    touched[d] = Time.time;
                    MC_PFx.ApplyEffect(e, d, by);
                }
            }
        }
    }

    // Remembers what each living unit is (blueprint, team, size) so that a fallen one can be raised
    // where it lies.
    public static class MC_BodySnapshot
    {
        private class Snap { public UnitBlueprint bp; public Team team; public float size; public float maxHealth; }
        private static readonly Dictionary<Unit, Snap> snaps = new Dictionary<Unit, Snap>();

        public static void Scan()
        {
            foreach (DataHandler d in MC_PFx.Units())
                if (d.unit.unitBlueprint != null)
                    snaps[d.unit] = new Snap { bp = d.unit.unitBlueprint, team = d.team, size = d.unit.transform.localScale.x, maxHealth = d.maxHealth };
        }

        // Raises a dead unit where its body lies, for team, at the given share of its health. The
        // body is removed. False when it cannot be raised.
        public static bool ReviveInPlace(Unit dead, Team team, float healthShare)
        {
            if (dead == null || dead.data == null || MC_PFx.Alive(dead.data)) return false;
            snaps.TryGetValue(dead, out Snap s);
            UnitBlueprint bp = dead.unitBlueprint ?? (s != null ? s.bp : null);
            if (bp == null) return false;
            Vector3 at = dead.data.mainRig != null ? dead.data.mainRig.position : dead.transform.position;
            Vector3 fwd = dead.data.mainRig != null ? MC_UnitOps.Flat(dead.data.mainRig.transform.forward) : Vector3.forward;
            GameObject[] made = bp.Spawn(MC_PFx.Ground(at) + Vector3.up * 0.1f,
                Quaternion.LookRotation(fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward), team, s != null ? s.size : 1f, null);
            if (made == null || made.Length == 0 || made[0] == null) return false;
            Unit u = made[0].GetComponent<Unit>();
            if (u != null && u.data != null) u.data.health = Mathf.Max(1f, u.data.maxHealth * Mathf.Clamp01(healthShare));
            snaps.Remove(dead);
            UnityEngine.Object.Destroy(dead.gameObject);
            return true;
        }
    }

    // Armour pieces on a unit that a hard hit knocks off.
    public class MC_BodyDamage : MonoBehaviour
    {
        public Unit unit;
        private List<GameObject> pieces;

        // The pieces still on: the unit's parts with a look of their own and no body of their own.
        public List<GameObject> Pieces()
        {
            if (unit == null) unit = GetComponent<Unit>();
            if (pieces == null)
            {
                pieces = new List<GameObject>();
                if (unit != null)
                    foreach (Renderer r in unit.GetComponentsInChildren<Renderer>())
                        if (r != null && r.GetComponent<Rigidbody>() == null && r.gameObject != unit.gameObject) pieces.Add(r.gameObject);
            }
            pieces.RemoveAll(p => p == null || !p.activeSelf);
            return pieces;
        }

        // Knocks one piece off, flying away from the damager.
        public void BreakPiece(DataHandler d, Unit damager)
        {
            List<GameObject> list = Pieces();
            if (list.Count == 0) return;
            GameObject piece = list[UnityEngine.Random.Range(0, list.Count)];
            list.Remove(piece);
            Vector3 p = piece.transform.position;
            Vector3 away = damager != null && damager.data != null && damager.data.mainRig != null
                ? MC_UnitOps.Flat(p - damager.data.mainRig.position).normalized : UnityEngine.Random.onUnitSphere;
            GameObject flying = UnityEngine.Object.Instantiate(piece, p, piece.transform.rotation);
            Rigidbody rb = flying.AddComponent<Rigidbody>();
            rb.velocity = away * 4f + Vector3.up * 4f;
            UnityEngine.Object.Destroy(flying, 3f);
            piece.SetActive(false);
        }
    }

    // Keeps the things a unit holds (its weapons, which are not under its body) at the unit's size.
    public class MC_ScaleSync : MonoBehaviour
    {
        private Unit unit;
        private float baseScale = 1f;
        private readonly Dictionary<GameObject, Vector3> baseSizes = new Dictionary<GameObject, Vector3>();

        public static MC_ScaleSync Ensure(Unit unit)
        {
            if (unit == null) return null;
            MC_ScaleSync s = unit.GetComponent<MC_ScaleSync>();
            if (s != null) return s;
            s = unit.gameObject.AddComponent<MC_ScaleSync>();
            s.unit = unit;
            s.baseScale = Mathf.Max(0.01f, unit.transform.localScale.x);
            return s;
        }

        public static List<GameObject> Attached(Unit unit)
        {
            var list = new List<GameObject>();
            if (unit == null) return list;
            WeaponHandler w = unit.GetComponentInChildren<WeaponHandler>();
            if (w != null)
            {
                if (w.rightWeapon != null) list.Add(w.rightWeapon.gameObject);
                if (w.leftWeapon != null) list.Add(w.leftWeapon.gameObject);
            }
            return list;
        }

        private void LateUpdate()
        {
            if (unit == null) return;
            float k = unit.transform.localScale.x / baseScale;
            foreach (GameObject g in Attached(unit))
            {
                if (g == null || g.transform.IsChildOf(unit.transform)) continue;
                if (!baseSizes.TryGetValue(g, out Vector3 size)) baseSizes[g] = size = g.transform.localScale;
                g.transform.localScale = size * k;
            }
        }
    }

    // Who last hurt each unit.
    public static class MC_UnitMovement
    {
        private static readonly Dictionary<DataHandler, Unit> lastHitter = new Dictionary<DataHandler, Unit>();

        internal static void NoteHit(DataHandler victim, Unit by)
        {
            if (victim != null && by != null && by.data != victim) lastHitter[victim] = by;
        }

        public static Unit LastHitter(DataHandler d)
        {
            return d != null && lastHitter.TryGetValue(d, out Unit u) && u != null ? u : null;
        }
    }

    // Adaptation: each hit from a source turns the wheel for it; every turn takes a further share off
    // that source's damage. A temporary window turns it faster.
    public class MC_Adaptation : MonoBehaviour
    {
        public float tempUntil;
        public float tempSpeed = 1f;
        private readonly Dictionary<Unit, float> turns = new Dictionary<Unit, float>();

        public static MC_Adaptation Add(Unit u)
        {
            if (u == null) return null;
            return u.GetComponent<MC_Adaptation>() ?? u.gameObject.AddComponent<MC_Adaptation>();
        }

        // Turns the wheel n times for every source met so far.
        public void TurnAll(float n)
        {
            foreach (Unit k in new List<Unit>(turns.Keys)) turns[k] += n;
        }

        // The damage left after adaptation; the hit then turns the wheel.
        internal float Adapt(Unit by, float damage)
        {
            if (by == null) return damage;
            turns.TryGetValue(by, out float t);
            float left = damage * Mathf.Max(0.1f, 1f - 0.1f * t);
            turns[by] = t + (Time.time < tempUntil ? Mathf.Max(1f, tempSpeed) : 1f);
            return left;
        }
    }

    // Parry skill: from the unit's "guard" settings or its power tier, plus battle bonuses.
    public class MC_Guard : MonoBehaviour
    {
        public static readonly string[] StyleNames = { "Auto", "Parry", "Block", "Dodge" };
        public float bonus;

        public static float Skill(UnitBlueprint bp)
        {
            if (bp == null) return 0f;
            if (MC_UnitPowerStore.I(bp, "guard.custom") == 1) return Mathf.Clamp(MC_UnitPowerStore.F(bp, "guard.skill"), 0f, 100f);
            return Mathf.Clamp(MC_Tiers.Level(bp) * 100f / Mathf.Max(1, MC_Tiers.Names.Length - 1), 0f, 100f);
        }

        public static void Bonus(DataHandler d, float amount)
        {
            if (d == null || d.unit == null) return;
            MC_Guard g = d.unit.GetComponent<MC_Guard>() ?? d.unit.gameObject.AddComponent<MC_Guard>();
            g.bonus += amount;
        }
    }

    // Keeps track of a move that raised the world's time scale, so that a battle that ends before the
    // move puts it back still leaves the world at normal speed.
    public static class MC_TimeGuard
    {
        public static float Raised = 1f;
        public static bool Active;
        private static bool hooked;

        public static void Note(float scale)
        {
            Raised = scale;
            Active = true;
            if (hooked) return;
            hooked = true;
            MC_Hooks.BattleEnded += BattleEnded;
        }

        private static void BattleEnded()
        {
            if (!Active) return;
            Active = false;
            if (Mathf.Abs(Time.timeScale - Raised) < 0.001f) Time.timeScale = 1f;
            Raised = 1f;
        }

        public static void Restored(float scale)
        {
            Active = false;
            Raised = scale;
        }
    }

    // A domain's shell: a sphere that cracks as it is broken and shatters.
    public static class MC_DomainShield
    {
        private class Shell { public Transform root; public float radius; public Color colour; public GameObject sphere; public float broken; }
        private static readonly List<Shell> shells = new List<Shell>();

        public static void Add(Transform root, float radius, Color colour)
        {
            if (root == null) return;
            GameObject s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            s.name = "MC_DomainShield";
            Collider col = s.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            s.transform.SetParent(root, false);
            s.transform.localScale = Vector3.one * radius * 2f;
            s.GetComponent<MeshRenderer>().material.color = new Color(colour.r, colour.g, colour.b, 0.15f);
            shells.Add(new Shell { root = root, radius = radius, colour = colour, sphere = s });
        }

        private static Shell Near(Vector3 at)
        {
            shells.RemoveAll(s => s.root == null || s.sphere == null);
            Shell best = null;
            float near = float.MaxValue;
            foreach (Shell s in shells)
            {
                float d = (MC_UnitOps.Flat(s.root.position - at)).magnitude;
                if (d < near) { near = d; best = s; }
            }
            return best;
        }

        // Shows the shell near 'at' as broken by the given share (0 whole, 1 gone).
        public static void Crack(Vector3 at, float broken)
        {
            Shell s = Near(at);
            if (s == null) return;
            s.broken = Mathf.Clamp01(broken);
            Color c = Color.Lerp(s.colour, Color.white, s.broken * 0.5f);
            s.sphere.GetComponent<MeshRenderer>().material.color = new Color(c.r, c.g, c.b, 0.15f * (1f - s.broken * 0.7f));
            MC_PFx.Bolt(s.root.position + UnityEngine.Random.onUnitSphere * s.radius, s.root.position + UnityEngine.Random.onUnitSphere * s.radius, Color.white, 0.03f, 0.5f);
        }

        public static void Shatter(Vector3 at)
        {
            Shell s = Near(at);
            if (s == null) return;
            shells.Remove(s);
            MC_PFx.Pulse(MC_PFx.Ground(s.root.position), s.radius * 0.5f, s.radius * 1.2f, s.colour, 0.2f, 0.6f);
            UnityEngine.Object.Destroy(s.sphere);
        }
    }

    // The editor's buttons and toggles, drawn inside a small padding.
    public static class MC_Pad
    {
        private const float Inset = 2f;

        private static Rect In(Rect r)
        {
            return new Rect(r.x + Inset, r.y + Inset, Mathf.Max(0f, r.width - Inset * 2f), Mathf.Max(0f, r.height - Inset * 2f));
        }

        public static bool Button(Rect r, string text, GUIStyle style)
        {
            return GUI.Button(In(r), text, style);
        }

        public static bool Toggle(Rect r, bool value, string text, GUIStyle style)
        {
            return GUI.Toggle(In(r), value, text, style);
        }
    }
}
