using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarneNo
{
    // =====================================================================
    // Micro helices — the small Weapon 3 element: three thin corkscrew strands
    // that crawl down the beam from the muzzle and away.
    // =====================================================================
    public class MC_W3Helix : MonoBehaviour
    {
        const int Strands = 3, Points = 22;
        readonly LineRenderer[] lines = new LineRenderer[Strands];
        Vector3 origin, dir, right, up;
        float range, life, age;
        Color c0;

        public void Setup(Vector3 from, Vector3 along, float distance, Color c, float seconds)
        {
            origin = from; dir = along.normalized;
            right = Vector3.Cross(Vector3.up, dir).normalized;
            // With a vertical beam the cross product is zero, so fall back to world right to keep
            // a ring to circle.
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            up = Vector3.Cross(dir, right).normalized;
            // The 0.1 s floor keeps the divisions by life in Lay away from zero.
            range = distance; life = Mathf.Max(0.1f, seconds); c0 = c;
            for (int s = 0; s < Strands; s++)
            {
                var lr = MC_Vfx.Line("MC_W3Strand", c, s == 0 ? 0.20f : 0.12f, Points);
                lr.transform.SetParent(transform, false);
                // Multiplies the base width: thin at both ends, full at 40% of the length.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.10f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.15f));
                lines[s] = lr;
            }
            // Lay once now so the strands have positions before the first Update.
            Lay();
        }

        void Lay()
        {
            float t = age / life;
            // Full length is reached at 35% of life, e.g. 0.35 s of a 1 s life.
            float reach = Mathf.Clamp01(age / (life * 0.35f));    // the helix crawls out, then holds
            for (int s = 0; s < Strands; s++)
            {
                for (int i = 0; i < Points; i++)
                {
                    float f = i / (float)(Points - 1);
                    // 3.2π gives 1.6 turns along the length, spinning at 14 rad/s, with strands
                    // 120° apart.
                    float k = f * Mathf.PI * 3.2f + age * 14f + s * Mathf.PI * 2f / 3f;
                    // Radius widens from 0.2 at the muzzle to 1.7 at the far end once reach is 1,
                    // and starts at 60% of that.
                    float r = (0.2f + f * 1.5f) * (0.6f + 0.4f * reach);
                    Vector3 at = origin + dir * (f * range * reach) + (right * Mathf.Cos(k) + up * Mathf.Sin(k)) * r;
                    lines[s].SetPosition(i, at);
                }
                // Alpha falls as 1 - t², slowly at first: 0.75 at half life.
                Color col = new Color(c0.r, c0.g, c0.b, c0.a * (1f - t * t));
                lines[s].startColor = col; lines[s].endColor = col;
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            // Destroying before Lay means t stays below 1, so alpha never goes negative.
            if (age >= life) { Destroy(gameObject); return; }
            Lay();
        }
    }

    // =====================================================================
    // Sharp cone — a SHORT crisp burst concentrated INSIDE one fixed cone, then
    // gone. `Make` returns it live and aimed down +Z; `Aim` turns it and keeps it
    // glued to the aim line (it shines while the beam is thrown); `Stop` lets the
    // ejected core fall away on its own.
    // =====================================================================
    public class MC_W3Cone : MonoBehaviour
    {
        ParticleSystem ps;
        bool stopped;

        // `cel` gives hard flat-shaded sprites with banded hue shifts.
        public static MC_W3Cone Make(Color core, float size, bool cel)
        {
            var go = new GameObject("MC_W3Cone");
            var me = go.AddComponent<MC_W3Cone>();
            var p = go.AddComponent<ParticleSystem>();
            var main = p.main;
            main.loop = true; main.playOnAwake = false;
            main.startLifetime = 0.55f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(11f, 17f);   // long throw in a SHORT time
            main.startSize = new ParticleSystem.MinMaxCurve(0.45f * size, 0.9f * size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // World space lets sparks already thrown stay where they went while Aim moves the
            // emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = -0.12f;
            // 150 per second over 0.55 s keeps about 83 alive, well under the cap.
            main.maxParticles = 260;
            var em = p.emission;
            em.rateOverTime = 150f;
            var sh = p.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 14f;                // the cone angle — this is what makes the SHARP shape
            sh.radius = 0.10f;
            var col = p.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Fixed mode steps between keys instead of blending, giving the hard bands.
            if (cel) grad.mode = GradientMode.Fixed;
            grad.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.Lerp(core, new Color(1f, 0.95f, 0.5f), 0.5f), 0.22f),   // banded hue shift
                    new GradientColorKey(core, 0.50f),
                    new GradientColorKey(new Color(core.r * 0.35f, core.g * 0.1f, core.b * 0.05f), 1f),
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.1f),
                    new GradientAlphaKey(cel ? 1f : 0.7f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;
            var szl = p.sizeOverLifetime;
            szl.enabled = true;
            // Sprites grow from 0.4x to 1.7x their start size over their life.
            szl.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 1.7f)));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = MC_FxPlus.Mat(cel ? (Texture)MC_Weapons3Fx.HardDot : MC_FxPlus.GlowTex, !cel);
            r.shadowCastingMode = ShadowCastingMode.Off;
            me.ps = p;
            p.Play();
            return me;
        }

        // Point the cone down the aim line at the live muzzle position.
        public void Aim(Vector3 at, Vector3 dir)
        {
            transform.position = at;
            // LookRotation needs a non-zero direction; a near-zero one keeps the previous aim.
            if (dir.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(dir);
        }

        public void Stop()
        {
            // A second Stop must not schedule another Destroy.
            if (stopped) return;
            stopped = true;
            if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // 1.2 s outlasts the 0.55 s particle lifetime, so every ejected spark dies before the
            // object goes.
            Destroy(gameObject, 1.2f);                    // the cone only shines with the beam
        }
    }

    // =====================================================================
    // Swarm — a cloud of sparkle-nodes ORBITING a shared centre. Each node owns a
    // fixed orbit: a unit direction, a phase and a speed, rotated about the
    // vertical axis every LateUpdate by writes straight into the particle array.
    // The nodes carry no gravity and no velocity of their own, so they only move
    // towards their slots. `alpha`/`spin`/`pull` are driven externally.
    // =====================================================================
    public class MC_Swarm : MonoBehaviour
    {
        public Object owner;
        public Vector3 centre;
        public float radius = 1.0f;
        public float spin   = 3.0f;     // orbit rad/s about the vertical axis
        public float pull   = 6f;       // how firmly a node is drawn to its slot
        public float flat   = 0.7f;     // squash the sphere so the field reads disc-like
        public float flutter = 1f;
        public float alpha  = 1f;       // driven from outside
        public float turnSpeed = 240f;  // deg/s sprite spin

        ParticleSystem ps;
        ParticleSystem.Particle[] arr;
        Vector3[] unit;
        float[] phase, rate;
        Color32[] baseCol;
        int n;
        float lastAlpha = 1f;

        public int Count { get { return n; } }

        public static MC_Swarm Create(Object owner, int count, Texture2D tex, bool additive,
                                      Color tint, float size, Vector3 from, Vector3 to, float fan)
        {
            count = Mathf.Max(4, count);
            var go = new GameObject("MC_Swarm");
            var me = go.AddComponent<MC_Swarm>();
            me.owner = owner;

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true; main.playOnAwake = false;
            main.startLifetime = 999f;                    // they hold still — not a fizz that decays
            main.startSpeed = 0f;
            main.startSize = size;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;                    // no drift, no fall
            main.maxParticles = count;
            var em = ps.emission; em.enabled = false;     // we place them all by hand
            var sh = ps.shape;    sh.enabled = false;     // not a fan — an orbit
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = MC_FxPlus.Mat(tex, additive);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.maxParticleSize = 1f;
            ps.Play();
            ps.Emit(count);

            me.ps  = ps;
            me.arr = new ParticleSystem.Particle[count];
            // The system may hand back fewer than count particles; every per-node array is sized
            // to n, not count.
            me.n   = ps.GetParticles(me.arr);
            me.unit = new Vector3[me.n];
            me.phase = new float[me.n];
            me.rate  = new float[me.n];
            me.baseCol = new Color32[me.n];
            me.centre = Vector3.Lerp(from, to, 0.5f);

            for (int i = 0; i < me.n; i++)
            {
                Vector3 u = Random.onUnitSphere;
                // The squashed vector is no longer unit length, and flat is read only here, so
                // changing flat later leaves existing nodes alone.
                u.y *= me.flat;                           // squash towards a disc
                me.unit[i]  = u;
                me.phase[i] = Random.value * 6.2832f;
                me.rate[i]  = 0.6f + Random.value * 0.8f; // each node sweeps a little faster or slower
                Color b = Color.Lerp(tint, Color.white, Random.value * 0.35f);
                // Lightening towards white must not change the tint's alpha.
                b.a = tint.a;
                me.baseCol[i] = b;

                var pt = me.arr[i];
                // Nodes start along the from-to line and glide out to their orbit slots.
                pt.position      = Vector3.Lerp(from, to, Random.value) + Random.insideUnitSphere * 0.04f; // not exactly on the line
                pt.velocity      = Vector3.zero;
                pt.startLifetime = 999f;
                pt.remainingLifetime = 999f;
                pt.startColor    = me.baseCol[i];
                pt.startSize     = size * (0.7f + Random.value * 0.7f);
                pt.rotation      = Random.value * 360f;
                me.arr[i] = pt;
            }
            ps.SetParticles(me.arr, me.n);
            return me;
        }

        void LateUpdate()
        {
            // owner is a UnityEngine.Object, so this is also true once it has been destroyed; the
            // swarm removes itself with its owner.
            if (owner == null || ps == null) { Destroy(gameObject); return; }
            int cnt = ps.GetParticles(arr);
            // n only shrinks, so the loops never index past the particles actually returned.
            if (cnt < n) n = cnt;

            float dt = Time.deltaTime, t = Time.time;
            // Changes under 0.01 are held back because lastAlpha only moves when one is applied,
            // so a slow fade reaches the particles in steps of about 0.01 rather than being lost.
            bool fading = Mathf.Abs(alpha - lastAlpha) > 0.01f;
            if (fading) lastAlpha = alpha;

            for (int i = 0; i < n; i++)
            {
                var p = arr[i];
                // The node's slot, rotated about the vertical axis ...
                float a = spin * t * rate[i] + phase[i];
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                Vector3 u = unit[i];
                // rate runs 0.6 to 1.4, so r runs from about 0.74 to 0.99 of radius.
                float r = radius * (0.55f + 0.45f * rate[i] * 0.7f);
                Vector3 slot = centre + new Vector3(u.x * ca - u.z * sa,
                                                    u.y + Mathf.Sin(t * 2.3f + phase[i]) * 0.18f * flutter,
                                                    u.x * sa + u.z * ca) * r;
                // ... and the node only CLOSES THE GAP to it. Lerping rather than
                // assigning means moving `radius` or `spin` mid-beam never
                // TELEPORTS a node — it glides to its new answer.
                float k = 1f - Mathf.Exp(-pull * rate[i] * dt);
                p.position = Vector3.Lerp(p.position, slot, k);
                p.velocity = Vector3.zero;                       // gravity is off: no drift
                // Nodes with rate below 0.8 turn the opposite way; the factor spans -0.2 to 0.6.
                p.rotation += turnSpeed * dt * (rate[i] - 0.8f); // the pieces spin on their own axes
                // Reset every frame below the 999 start so a node never expires while this runs.
                p.remainingLifetime = 900f;                      // immortal while the beam is held
                // Alpha is rewritten only on a real change.
                if (fading)
                {
                    Color32 c = baseCol[i];
                    c.a = (byte)(c.a * Mathf.Clamp01(alpha));
                    p.startColor = c;
                }
                arr[i] = p;
            }
            ps.SetParticles(arr, n);
        }
    }
}
