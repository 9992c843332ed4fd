// Stand-in for the core plug-in (garneno.unitcreator): the core's shots. MC_Shot sits on a flying shot:
// it reads and steers its flight and, for shots made from a projectile preset, flies it (homing, lob,
// return, bounces) and lands its hits on living foes through the core's hit chain with the preset's
// on-hit parts. MC_ProjectilePresets holds the presets, MC_ProjectileBehaviours puts one on a
// projectile, MC_ShotClock gives each object its own time rate while the world is slowed.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_ProjectilePresets
    {
        public class Preset
        {
            public string Name;
            public string Desc;
            public List<KeyValuePair<string, string[]>> Behaviours;

            public Preset(string name, string desc, params KeyValuePair<string, string[]>[] behaviours)
            {
                Name = name;
                Desc = desc;
                Behaviours = new List<KeyValuePair<string, string[]>>(behaviours ?? new KeyValuePair<string, string[]>[0]);
            }
        }

        public static readonly List<Preset> All = new List<Preset>();

        public static KeyValuePair<string, string[]> B(string key, params string[] values)
        {
            return new KeyValuePair<string, string[]>(key, values ?? new string[0]);
        }
    }

    public static class MC_ProjectileBehaviours
    {
        // The game's status effects that shots and abilities can carry, by name.
        public static List<UnitEffectBase> StatusEffects()
        {
            var list = new List<UnitEffectBase>(UnityEngine.Object.FindObjectsOfType<UnitEffectBase>());
            list.Sort((a, b) => string.CompareOrdinal(a.gameObject.name, b.gameObject.name));
            return list;
        }

        // Makes the projectile w fly and hit as the preset at index pi of MC_ProjectilePresets.All.
        public static void ApplyPreset(GameObject w, int pi)
        {
            if (w == null || pi < 0 || pi >= MC_ProjectilePresets.All.Count) return;
            MC_Shot shot = w.GetComponent<MC_Shot>() ?? w.AddComponent<MC_Shot>();
            shot.preset = pi;
            MoveTransform move = w.GetComponent<MoveTransform>() ?? w.AddComponent<MoveTransform>();
            foreach (KeyValuePair<string, string[]> b in MC_ProjectilePresets.All[pi].Behaviours)
            {
                string v = b.Value != null && b.Value.Length > 0 ? b.Value[0] : null;
                if (b.Key == "_speed" && v != null) move.selfImpulse = Vector3.forward * MC_MeleeKit.Num(v);
                if (b.Key == "_gravity" && v != null) move.gravity = 9.81f * MC_MeleeKit.Num(v);
            }
            // The shot lands its own hits (with the preset's parts), so the plain hit stands down.
            ProjectileHit ph = w.GetComponent<ProjectileHit>();
            if (ph != null) ph.enabled = false;
        }
    }

    public class MC_Shot : MonoBehaviour
    {
        // The projectile preset this shot flies by (-1 for none).
        public int preset = -1;
        // Damage of a preset shot without a ProjectileHit.
        public float damage = 50f;

        private Vector3 ownVelocity;
        private Vector3 start;
        private float born;
        private bool returning;
        private int pierced, bounces, wallBounces;
        private float charge = 1f;
        private readonly HashSet<DataHandler> hit = new HashSet<DataHandler>();
        private Dictionary<string, Dictionary<string, string>> parts;

        private MoveTransform Move { get { return GetComponent<MoveTransform>(); } }
        public MoveTransform move { get { return Move; } }
        private Rigidbody Body { get { return GetComponent<Rigidbody>(); } }
        private ProjectileHit Plain { get { return GetComponent<ProjectileHit>(); } }

        public TeamHolder Holder { get { return GetComponent<TeamHolder>(); } }
        public int Id { get { return gameObject.GetInstanceID(); } }

        public bool Alive
        {
            get
            {
                if (this == null || gameObject == null || !gameObject.activeInHierarchy) return false;
                ProjectileHit ph = Plain;
                return ph == null || !ph.done;
            }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Vector3 velocity
        {
            get
            {
                MoveTransform m = Move;
                if (m != null) return m.velocity;
                Rigidbody rb = Body;
                return rb != null && !rb.isKinematic ? rb.velocity : ownVelocity;
            }
            set
            {
                MoveTransform m = Move;
                if (m != null) { m.velocity = value; return; }
                Rigidbody rb = Body;
                if (rb != null && !rb.isKinematic) rb.velocity = value; else ownVelocity = value;
            }
        }

        public float speed { get { return velocity.magnitude; } }

        public float Size
        {
            get { return Mathf.Max(0.1f, transform.lossyScale.x * 0.5f); }
        }

        public Unit Shooter
        {
            get { TeamHolder th = Holder; return th != null && th.spawner != null ? th.spawner.transform.root.GetComponent<Unit>() : null; }
        }

        public bool IsFriendly(Team team)
        {
            TeamHolder th = Holder;
            return th != null && th.team == team;
        }

        // Hands the shot to another side; false for a shot with no owner record.
        public bool SetOwner(Team team, GameObject spawner)
        {
            TeamHolder th = Holder;
            if (th == null) return false;
            th.team = team;
            th.spawner = spawner;
            hit.Clear();
            return true;
        }

        internal void ClearHits()
        {
            hit.Clear();
        }

        // The speed to send it back with: its own times mult, at least min.
        public float ReturnSpeed(float mult = 1f, float min = 0f)
        {
            return Mathf.Max(min, speed * mult);
        }

        public void Aim(Vector3 target, float newSpeed)
        {
            Vector3 dir = target - position;
            if (dir.sqrMagnitude < 0.0001f) return;
            velocity = dir.normalized * newSpeed;
            transform.rotation = Quaternion.LookRotation(dir);
        }

        public void Reverse()
        {
            Vector3 v = -velocity;
            velocity = v;
            if (v.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(v);
        }

        private float holdUntil;
        private Vector3 heldAt, heldVelocity;

        // Holds the shot still where it is for the given seconds; then it flies on as it was.
        public void Hold(float seconds)
        {
            if (holdUntil <= Time.time) { heldAt = position; heldVelocity = velocity; }
            holdUntil = Mathf.Max(holdUntil, Time.time + seconds);
        }

        private void LateUpdate()
        {
            if (holdUntil <= 0f) return;
            if (Time.time >= holdUntil) { holdUntil = 0f; velocity = heldVelocity; return; }
            position = heldAt;
            velocity = Vector3.zero;
        }

        public void Kill()
        {
            ProjectileHit ph = Plain;
            if (ph != null) ph.done = true;
            Destroy(gameObject);
        }

        // ---- preset flight and hits ----

        private string P(string part, string field, string fallback = null)
        {
            if (parts == null || !parts.TryGetValue(part, out var f)) return fallback;
            return f.TryGetValue(field, out string v) ? v : fallback;
        }

        private float F(string part, string field, float fallback)
        {
            string v = P(part, field);
            return v != null ? MC_MeleeKit.Num(v) : fallback;
        }

        private bool Has(string part) { return parts != null && parts.ContainsKey(part); }

        private Color C(string part, Color fallback)
        {
            string v = P(part, "colour");
            if (v == null) return fallback;
            string[] p = v.Split(',');
            return p.Length >= 3 ? new Color(MC_MeleeKit.Num(p[0]), MC_MeleeKit.Num(p[1]), MC_MeleeKit.Num(p[2]), F(part, "opacity", 1f)) : fallback;
        }

        private void Start()
        {
            start = position;
            born = Time.time;
            if (preset < 0 || preset >= MC_ProjectilePresets.All.Count) return;
            parts = new Dictionary<string, Dictionary<string, string>>();
            foreach (KeyValuePair<string, string[]> b in MC_ProjectilePresets.All[preset].Behaviours)
            {
                var f = new Dictionary<string, string>();
                if (b.Value != null)
                    foreach (string s in b.Value)
                    {
                        int n = s.IndexOf('=');
                        if (n > 0) f[s.Substring(0, n)] = s.Substring(n + 1);
                    }
                parts[b.Key] = f;
            }
            if (Has("chargeshot")) { charge = 1f; transform.localScale *= F("chargeshot", "maxSize", 1f); }
            if (Has("trail") || Has("lighttrail"))
            {
                string key = Has("trail") ? "trail" : "lighttrail";
                TrailRenderer t = gameObject.GetComponent<TrailRenderer>() ?? gameObject.AddComponent<TrailRenderer>();
                Color col = C(key, Color.white);
                t.startWidth = F(key, "width", 0.05f);
                t.endWidth = 0f;
                t.time = F(key, "length", F(key, "lasts", 0.3f));
                t.startColor = col;
                t.endColor = new Color(col.r, col.g, col.b, 0f);
            }
            if (Has("glow"))
            {
                Light l = gameObject.AddComponent<Light>();
                l.color = C("glow", Color.white);
                l.intensity = F("glow", "intensity", 1f);
                l.range = F("glow", "range", 3f);
            }
            if (Has("lob")) Lob();
        }

        private List<DataHandler> Foes()
        {
            var list = new List<DataHandler>();
            TeamHolder th = Holder;
            foreach (DataHandler d in MC_PFx.Units())
                if (th == null || d.team != th.team) list.Add(d);
            return list;
        }

        private DataHandler Nearest(Vector3 from, float range, Vector3? ahead)
        {
            DataHandler best = null;
            float near = range;
            foreach (DataHandler d in Foes())
            {
                if (hit.Contains(d)) continue;
                Vector3 to = d.mainRig.position - from;
                if (ahead.HasValue && Vector3.Dot(to, ahead.Value) < 0f) continue;
                if (to.magnitude < near) { near = to.magnitude; best = d; }
            }
            return best;
        }

        // A lobbed shot: thrown on an arc of the given height onto the nearest foe ahead.
        private void Lob()
        {
            DataHandler t = Nearest(position, F("lob", "range", 40f), velocity);
            if (t == null) return;
            Vector3 to = t.mainRig.position;
            float g = Move != null ? Mathf.Max(0.1f, Move.gravity) : 9.81f;
            float h = Mathf.Max(0.5f, F("lob", "arcHeight", 5f) + Mathf.Max(0f, to.y - position.y));
            float up = Mathf.Sqrt(2f * g * h);
            float time = up / g + Mathf.Sqrt(2f * Mathf.Max(0.01f, h - (to.y - position.y)) / g);
            Vector3 flat = MC_UnitOps.Flat(to - position) / time;
            velocity = flat + Vector3.up * up;
        }

        private void Update()
        {
            if (!Alive) return;
            float dt = Time.deltaTime * MC_ShotClock.RateOf(this);
            if (Move == null && (Body == null || Body.isKinematic))
            {
                ownVelocity += Physics.gravity * dt;
                position += ownVelocity * dt;
            }
            if (parts == null) return;
            if (Time.time - born > 10f) { Kill(); return; }
            Steer(dt);
            if (Plain != null && Plain.enabled) return;
            CheckHits();
            if (Alive && position.y < MC_PFx.Ground(position).y) Landed();
        }

        private void Steer(float dt)
        {
            if (Has("homing") && Time.time - born >= F("homing", "startDelay", 0f))
            {
                DataHandler t = Nearest(position, F("homing", "range", 40f), null);
                if (t != null)
                {
                    Vector3 v = velocity;
                    Vector3 want = (t.mainRig.position - position).normalized * v.magnitude;
                    velocity = Vector3.RotateTowards(v, want, F("homing", "turnSpeed", 180f) * Mathf.Deg2Rad * dt, 0f);
                }
            }
            if (Has("return"))
            {
                Unit by = Shooter;
                if (!returning && (position - start).magnitude >= F("return", "maxDistance", 15f)) { returning = true; hit.Clear(); }
                if (returning)
                {
                    Vector3 home = by != null && by.data != null && by.data.mainRig != null ? by.data.mainRig.position : start;
                    if ((home - position).magnitude < 1f) { Kill(); return; }
                    Aim(home, F("return", "returnSpeed", 25f));
                }
            }
        }

        private float DamageNow()
        {
            ProjectileHit ph = Plain;
            float dmg = ph != null ? ph.damage : damage;
            if (Has("chargeshot")) dmg = Mathf.Max(dmg, F("chargeshot", "maxDamage", dmg) * charge);
            if (Has("pierce")) dmg *= Mathf.Pow(Mathf.Clamp01(1f - F("pierce", "damageFalloff", 0f) / (F("pierce", "damageFalloff", 0f) > 1f ? 100f : 1f)), pierced);
            if (Has("ricochet")) dmg *= Mathf.Pow(F("ricochet", "damageKept", 100f) / 100f, bounces);
            if (Has("pointblank"))
            {
                float dist = (position - start).magnitude;
                float full = F("pointblank", "fullWithin", 3f), none = F("pointblank", "noneBeyond", 15f);
                float k = 1f - Mathf.InverseLerp(full, none, dist);
                dmg *= k * (1f + F("pointblank", "bonus", 0f) / 100f * k);
            }
            return dmg;
        }

        private void CheckHits()
        {
            float reach = Size + 0.3f;
            foreach (DataHandler d in Foes())
            {
                if (hit.Contains(d) || !Near(d, reach)) continue;
                Land(d);
                if (!Alive) return;
            }
        }

        private bool Near(DataHandler d, float reach)
        {
            Vector3 p = position;
            if ((d.mainRig.position - p).magnitude <= reach) return true;
            if (d.torso != null && (d.torso.position - p).magnitude <= reach) return true;
            return d.head != null && (d.head.position - p).magnitude <= reach;
        }

        // One hit on a foe: the damage with the preset's parts, then on-hit effects, then pierce,
        // ricochet or the end of the shot.
        private void Land(DataHandler d)
        {
            hit.Add(d);
            Unit by = Shooter;
            Vector3 dir = velocity.sqrMagnitude > 0.0001f ? velocity.normalized : transform.forward;
            float dmg = DamageNow();
            if (Has("headshot") && d.head != null && (d.head.position - position).magnitude <= Size + 0.35f)
                dmg *= 1f + F("headshot", "bonus", 50f) / 100f;
            if (Has("armourbreak") && MC_PFx.Alive(d))
            {
                MC_Vulnerable v = d.unit.GetComponent<MC_Vulnerable>() ?? d.unit.gameObject.AddComponent<MC_Vulnerable>();
                v.extra = Mathf.Min(F("armourbreak", "max", 60f) / 100f, (Time.time < v.until ? v.extra : 0f) + F("armourbreak", "perHit", 10f) / 100f);
                v.until = Time.time + 5f;
                v.by = by;
            }
            if (dmg > 0f) MC_PFx.Hurt(d, dmg, dir, by, 1);
            OnHitParts(d, dir, by);
            if (Has("pierce") && pierced < (int)F("pierce", "pierceCount", 1f)) { pierced++; return; }
            if (Has("ricochet") && bounces < (int)F("ricochet", "bounces", 1f))
            {
                DataHandler next = Nearest(position, F("ricochet", "range", 10f), null);
                if (next != null) { bounces++; Aim(next.mainRig.position, Mathf.Max(10f, speed)); return; }
            }
            Explode(by);
            Kill();
        }

        private void OnHitParts(DataHandler d, Vector3 dir, Unit by)
        {
            if (!MC_PFx.Alive(d)) return;
            if (Has("knock")) MC_UnitOps.Impulse(d, MC_UnitOps.Flat(dir).normalized * F("knock", "force", 5f) + Vector3.up * F("knock", "force", 5f) * F("knock", "upward", 0f));
            if (Has("knockdown")) { MC_UnitOps.Impulse(d, MC_UnitOps.Flat(dir).normalized * F("knockdown", "force", 10f)); MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Stun, 0.8f, 0f, position, Color.white, Holder != null ? Holder.team : default(Team)); }
            if (Has("stun")) MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Stun, F("stun", "duration", 0.5f), 0f, position, Color.white, Holder != null ? Holder.team : default(Team));
            if (Has("silence"))
                MC_UnitState.Hold<MC_Silenced>(d, F("silence", "duration", 2f));
            if (Has("bleed"))
            {
                MC_Bleeding b = d.unit.GetComponent<MC_Bleeding>() ?? d.unit.gameObject.AddComponent<MC_Bleeding>();
                b.Add(F("bleed", "damagePerSecond", 5f), F("bleed", "duration", 3f), true, by);
            }
            if (Has("shake")) MC_CamShake.Shake(F("shake", "amount", 0.2f), F("shake", "duration", 0.2f));
            if (Has("flash")) MC_PFx.Pulse(position, 0.1f, 1.5f, Color.white, 0.1f, 0.2f);
        }

        private void Explode(Unit by)
        {
            Team team = Holder != null ? Holder.team : default(Team);
            if (Has("explode"))
                MC_ExplosionHelper.Explode(position, F("explode", "damage", 30f), F("explode", "radius", 2f), F("explode", "force", 200f), null, F("explode", "fxScale", 1f), null, true, team, by);
            if (Has("xbuild"))
            {
                MC_ExplosionHelper.Explode(position, F("xbuild", "damage", 50f), F("xbuild", "radius", 3f), F("xbuild", "knockback", 5f) * 30f, null, F("xbuild", "size", 1f), null, true, team, by);
                if (Has("xbuild") && F("xbuild", "shake", 0f) > 0f) MC_CamShake.Shake(F("xbuild", "shake", 0f), 0.3f);
            }
        }

        // Reaching the ground: a bounce while bounces last, else the end (with its blast).
        private void Landed()
        {
            Vector3 v = velocity;
            if (Has("wallbounce") && wallBounces < (int)F("wallbounce", "bounces", 1f) && v.y < 0f)
            {
                wallBounces++;
                position = new Vector3(position.x, MC_PFx.Ground(position).y + 0.05f, position.z);
                velocity = new Vector3(v.x, -v.y, v.z) * F("wallbounce", "keep", 0.8f);
                return;
            }
            Explode(Shooter);
            Kill();
        }
    }

    // Each object's own time rate while the world is slowed (time stops and holds).
    public static class MC_ShotClock
    {
        // True while something slows the world; rates are asked only then.
        public static bool WorldSlow;
        // Gives the rate (0..1) of an object; set by the pack's time stop.
        public static Func<Component, float> RateProvider;

        private static readonly HashSet<GameObject> pinned = new HashSet<GameObject>();
        // The rate each object got this frame.
        private static readonly Dictionary<int, float> slices = new Dictionary<int, float>();
        private static int sliceFrame = -1;

        public static float RateOf(Component c)
        {
            if (c == null) return 1f;
            if (pinned.Contains(c.gameObject) || pinned.Contains(c.transform.root.gameObject)) return 0f;
            if (!WorldSlow || RateProvider == null) return 1f;
            if (sliceFrame != Time.frameCount) { slices.Clear(); sliceFrame = Time.frameCount; }
            int id = c.GetInstanceID();
            if (!slices.TryGetValue(id, out float rate))
            {
                rate = Mathf.Clamp01(RateProvider(c));
                slices[id] = rate;
            }
            return rate;
        }

        // Holds an object still in time until it is let go.
        public static void Pin(GameObject go)
        {
            if (go != null) pinned.Add(go);
        }

        public static void Unpin(GameObject go)
        {
            if (go != null) pinned.Remove(go);
        }

        public static void ClearSlices()
        {
            slices.Clear();
            pinned.RemoveWhere(g => g == null);
        }
    }
}
