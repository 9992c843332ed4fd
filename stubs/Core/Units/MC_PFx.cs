// Stand-in for the core plug-in (garneno.unitcreator): MC_PFx, the core's unit helpers (living units,
// damage, heal, push, ground) and its plain line/disc effects.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_PFx
    {
        // Units casting their on-death abilities, with the time until which their own casts still run.
        public static Dictionary<DataHandler, float> DyingCast = new Dictionary<DataHandler, float>();

        // The living units on the field.
        public static List<DataHandler> Units()
        {
            var list = new List<DataHandler>();
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
                if (u != null && Alive(u.data)) list.Add(u.data);
            return list;
        }

        // A dead unit in DyingCast still counts as alive for the ability it is casting itself.
        public static bool Alive(DataHandler d)
        {
            if (d == null || d.unit == null || d.mainRig == null) return false;
            if (!d.Dead && d.health > 0f) return true;
            float until;
            return d == MC_KitRunner.Owner && DyingCast.TryGetValue(d, out until) && Time.time < until;
        }

        // Damage from an ability, through the core's hit chain.
        public static void Damage(DataHandler d, float amount, Vector3 dir, Unit by = null)
        {
            Hurt(d, amount, dir, by, 2);
        }

        // A hit of the given kind (0 melee, 1 shot, 2 ability): parry, buffs and vulnerability, then
        // the hit chain, which lowers the health.
        internal static void Hurt(DataHandler d, float amount, Vector3 dir, Unit by, int kind)
        {
            if (!Alive(d) || amount <= 0f) return;
            // A parry window turns the hit back on the attacker.
            MC_Parry parry = d.unit.GetComponent<MC_Parry>();
            if (parry != null && Time.time < parry.until && by != null && by.data != d && Alive(by.data) && !parrying)
            {
                parrying = true;
                try { Damage(by.data, parry.damage, -dir, d.unit); }
                finally { parrying = false; }
                return;
            }
            amount *= MC_TimedBuff.DamageFactor(by != null ? by.data : null, d);
            MC_Vulnerable vul = d.unit.GetComponent<MC_Vulnerable>();
            if (vul != null && Time.time < vul.until) amount *= 1f + Mathf.Max(0f, vul.extra);
            if (amount <= 0f) return;
            MC_Adaptation ad = d.unit.GetComponent<MC_Adaptation>();
            if (ad != null) amount = ad.Adapt(by, amount);
            MC_UnitMovement.NoteHit(d, by);
            float lost = MC_CombatHooks.Hit(d, amount, dir, by, kind);
            MC_BodyDamage armour = d.unit.GetComponent<MC_BodyDamage>();
            if (armour != null && lost >= d.maxHealth * 0.1f && Alive(d)) armour.BreakPiece(d, by);
        }

        private static bool parrying;

        public static void Heal(DataHandler d, float amount)
        {
            if (!Alive(d) || amount <= 0f) return;
            d.health = Mathf.Min(d.maxHealth, d.health + amount);
        }

        // Removes a shot (or any loose object) from the world.
        public static void Kill(GameObject go)
        {
            if (go == null) return;
            MC_UnitOps.world.Remove(go);
            UnityEngine.Object.Destroy(go);
        }

        // Accelerates every rigidbody of the unit's body; callers push once per frame.
        public static void Push(DataHandler d, Vector3 acceleration)
        {
            if (!Alive(d)) return;
            foreach (Rigidbody rb in Rigs(d))
                if (rb != null) rb.AddForce(acceleration, ForceMode.Acceleration);
        }

        internal static IEnumerable<Rigidbody> Rigs(DataHandler d)
        {
            if (d.allRigs != null && d.allRigs.AllRigs != null && d.allRigs.AllRigs.Length > 0) return d.allRigs.AllRigs;
            return d.unit.GetComponentsInChildren<Rigidbody>();
        }

        // The ground point under p.
        public static Vector3 Ground(Vector3 p)
        {
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * 50f, Vector3.down, out hit, 200f)) return hit.point;
            return new Vector3(p.x, 0f, p.z);
        }

        public static bool TryTeam(GameObject go, ref Team team)
        {
            if (go == null) return false;
            TeamHolder th = go.GetComponent<TeamHolder>();
            if (th != null) { team = th.team; return true; }
            Unit u = go.transform.root.GetComponent<Unit>();
            if (u != null && u.data != null) { team = u.data.team; return true; }
            return false;
        }

        public static Unit Shooter(GameObject shot)
        {
            if (shot == null) return null;
            TeamHolder th = shot.GetComponent<TeamHolder>();
            if (th == null || th.spawner == null) return null;
            return th.spawner.transform.root.GetComponent<Unit>();
        }

        // Lets a shot hit the units it already hit once more (a plain game shot keeps no record).
        public static void ClearUnitsHit(ProjectileHit shot)
        {
            MC_Shot s = shot != null ? shot.GetComponent<MC_Shot>() : null;
            if (s != null) s.ClearHits();
        }

        public static void ApplyEffect(UnitEffectBase effect, DataHandler target, Unit by)
        {
            if (effect == null || !Alive(target)) return;
            // A copy of the effect rides on the target; the effect's own behaviour does the rest.
            GameObject e = UnityEngine.Object.Instantiate(effect.gameObject, target.mainRig.position, Quaternion.identity);
            e.transform.SetParent(target.mainRig.transform, true);
            TeamHolder th = e.GetComponent<TeamHolder>() ?? e.AddComponent<TeamHolder>();
            th.team = by != null ? by.Team : target.team;
            th.spawner = by != null ? by.gameObject : null;
        }

        public static void Note(string text)
        {
            Debug.Log("[MC] " + text);
        }

        public static GameObject SpawnFx(GameObject prefab, Vector3 at, Quaternion rot, Transform parent, float scale)
        {
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, rot);
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.localScale *= scale;
            return go;
        }

        public static Color ToColor(Vector3 v, float alpha)
        {
            return new Color(v.x, v.y, v.z, alpha);
        }

        // ---- plain line and disc effects ----

        public static LineRenderer NewLine(string name, Color colour, float width, int points = 2, bool loop = false)
        {
            var go = new GameObject(name);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.positionCount = Mathf.Max(2, points);
            line.startWidth = width;
            line.endWidth = width;
            SetColour(line, colour);
            return line;
        }

        public static void SetColour(LineRenderer line, Color colour)
        {
            if (line == null) return;
            line.startColor = colour;
            line.endColor = colour;
        }

        // Lays the line out as a flat circle around centre, turned by spin degrees.
        public static void SetRing(LineRenderer line, Vector3 centre, float radius, float spin)
        {
            if (line == null) return;
            int n = line.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = (spin + 360f * i / n) * Mathf.Deg2Rad;
                line.SetPosition(i, centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
        }

        public static MeshRenderer NewDisc(string name, Color colour)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            r.material.color = colour;
            return r;
        }

        public static void SetDisc(MeshRenderer disc, Vector3 centre, float radius, Color colour)
        {
            if (disc == null) return;
            disc.transform.position = centre;
            disc.transform.localScale = new Vector3(radius * 2f, 0.01f, radius * 2f);
            disc.material.color = colour;
        }

        // A ring that grows (or shrinks) from r0 to r1 over its life, fading out.
        public static void Pulse(Vector3 at, float r0, float r1, Color colour, float width, float life)
        {
            LineRenderer ring = NewLine("MC_Pulse", colour, width, 40, true);
            SetRing(ring, at, r0, 0f);
            ring.gameObject.AddComponent<MC_PFxAnim>().Init(life, k =>
            {
                SetRing(ring, at, Mathf.Lerp(r0, r1, k), 0f);
                SetColour(ring, new Color(colour.r, colour.g, colour.b, colour.a * (1f - k)));
            });
        }

        // A jagged bolt from one point to another that flickers and fades over its life.
        public static void Bolt(Vector3 from, Vector3 to, Color colour, float width, float life)
        {
            LineRenderer line = NewLine("MC_Bolt", colour, width, 8, false);
            Action<float> lay = k =>
            {
                int n = line.positionCount;
                float jag = (to - from).magnitude * 0.06f;
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = Vector3.Lerp(from, to, i / (float)(n - 1));
                    if (i > 0 && i < n - 1) p += UnityEngine.Random.insideUnitSphere * jag;
                    line.SetPosition(i, p);
                }
                SetColour(line, new Color(colour.r, colour.g, colour.b, colour.a * (1f - k)));
            };
            lay(0f);
            line.gameObject.AddComponent<MC_PFxAnim>().Init(life, lay);
        }
    }

    // Runs a step with the life fraction 0..1 each frame, then destroys its object.
    public class MC_PFxAnim : MonoBehaviour
    {
        private float life;
        private float born;
        private Action<float> step;

        public void Init(float life, Action<float> step)
        {
            this.life = Mathf.Max(0.01f, life);
            this.step = step;
            born = Time.time;
        }

        private void Update()
        {
            float k = (Time.time - born) / life;
            if (k >= 1f) { Destroy(gameObject); return; }
            step?.Invoke(k);
        }
    }
}
