/*
 * Builds the crow ability and the black flame status, plus a sprite helper. The shared assets are
 * created on first use and cached in static fields, so every crow and glyph reuses one instance of
 * each: a painted 128x128 pinwheel texture, two flat-shaded crow meshes and one dark material.
 * Crows finds foes within reach and spawns a capped number of MC_K2Crow objects. It hands out
 * targets round-robin, and each crow then steers itself, pecks once and flies off. MC_BlackFlame
 * keeps one component per unit in a static dictionary and extends its end time on reapply.
 * MC_K2Glyph draws a camera-facing spinning quad that fades in and out.
 */
using System.Collections.Generic;
using UnityEngine;

// -----------------------------------------------------------------------------
//  KITS 2 EFFECTS: the shared pinwheel texture, the crow meshes and material,
//  and the crow swarm, plus the black flame status, the glyph sprite and the
//  crow itself.
// -----------------------------------------------------------------------------
namespace GarneNo
{
    public static class MC_Kits2Fx
    {
        /// <summary>
        /// Defaults to the BraveFencer family, which is the family that Crows and MC_BlackFlame ask
        /// about.
        /// </summary>
        internal static bool Cel(MC_FxStyle.Family f = MC_FxStyle.Family.BraveFencer) { return MC_FxStyle.IsCel(f); }

        static Texture2D pinwheel;
        public static Texture2D Pinwheel
        {
            get
            {
                // Built once and then cached; HideAndDontSave keeps the generated texture out of
                // scene saving and unloading.
                if (pinwheel != null) return pinwheel;
                Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp; t.hideFlags = HideFlags.HideAndDontSave;
                pinwheel = t;
                Color32[] cells = new Color32[128 * 128];
                Color32 red = new Color32(214, 16, 24, 255), dark = new Color32(10, 4, 6, 255);
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        // Maps each pixel centre into -1..1, so r is the distance from the texture
                        // centre in units of the radius; x=0 gives about -0.992 and x=127 about
                        // 0.992.
                        float fx = (x + 0.5f) / 128f * 2f - 1f, fy = (y + 0.5f) / 128f * 2f - 1f;
                        float r = Mathf.Sqrt(fx * fx + fy * fy);
                        Color32 c = red; byte a = 255;
                        // Radial zones: outside the unit circle the pixel is transparent. From 0.9
                        // to 1 there is a dark rim whose alpha is opaque up to r=0.97 and falls to
                        // 0 at r=1 (r=0.985 gives 0.5, alpha 127). Inside 0.14 is a dark hub, and
                        // the rest is red with blades cut into it.
                        if (r > 1f) a = 0;
                        else if (r > 0.9f) { c = dark; a = (byte)(Mathf.Clamp01((1f - r) / 0.03f) * 255f); }
                        else if (r < 0.14f) c = dark;
                        else
                        {
                            float th = Mathf.Atan2(fy, fx);
                            for (int b = 0; b < 3; b++)
                            {
                                // Three blades sit 120 degrees apart, and each one rotates 2.2
                                // radians per unit of radius, so they curl into a spiral; at r=0.5
                                // a blade is turned by 1.1 rad, about 63 degrees.
                                float blade = b * Mathf.PI * 2f / 3f + r * 2.2f;
                                float off = Mathf.DeltaAngle(th * Mathf.Rad2Deg, blade * Mathf.Rad2Deg);
                                // The blade half-width narrows from 34 degrees at the hub edge
                                // (r=0.14) to 6 degrees at r=0.88; pixels inside that width and
                                // inside r=0.88 turn dark.
                                float halfW = Mathf.Lerp(34f, 6f, Mathf.Clamp01((r - 0.14f) / 0.74f));
                                if (Mathf.Abs(off) < halfW && r < 0.88f) c = dark;
                            }
                            // c.r above 100 means the pixel is still red, because dark has r=10.
                            // The thin deeper-red ring between 0.58 and 0.62 therefore shows only
                            // between the blades.
                            if (c.r > 100 && Mathf.Abs(r - 0.6f) < 0.02f) c = new Color32(150, 8, 14, 255);
                        }
                        c.a = a;
                        cells[y * 128 + x] = c;
                    }
                pinwheel.SetPixels32(cells);
                // Uploads without mipmaps and marks the texture non-readable, so the CPU copy is
                // released and its pixels can no longer be read or rewritten from script.
                pinwheel.Apply(false, true);
                return pinwheel;
            }
        }

        static Mesh crowBody, crowWing;
        internal static Mesh CrowBody
        {
            get
            {
                if (crowBody == null)
                {
                    // Nose at z=0.32, a diamond of four points at z=0.05, a tail point at z=-0.2,
                    // and a tail fan (6, 7, 8) reaching back to z=-0.36.
                    Vector3[] v = { new Vector3(0f, 0f, 0.32f), new Vector3(0.07f, 0f, 0.05f),
                        new Vector3(0f, 0.07f, 0.05f), new Vector3(-0.07f, 0f, 0.05f), new Vector3(0f, -0.06f, 0.05f),
                        new Vector3(0f, 0.01f, -0.2f), new Vector3(0f, 0.01f, -0.18f),
                        new Vector3(0.09f, 0f, -0.36f), new Vector3(-0.09f, 0f, -0.36f) };
                    // The tail fan is listed in both windings, so the flat fan renders from above
                    // and below.
                    int[] t = { 0,1,2, 0,2,3, 0,3,4, 0,4,1, 5,2,1, 5,3,2, 5,4,3, 5,1,4, 6,7,8, 6,8,7 };
                    crowBody = Flat(v, t, "MC_K2CrowBody");
                }
                return crowBody;
            }
        }
        internal static Mesh CrowWing
        {
            get
            {
                if (crowWing == null)
                {
                    Vector3[] v = { new Vector3(0f, 0f, 0.08f), new Vector3(0.38f, 0f, -0.02f),
                        new Vector3(0f, 0f, -0.1f), new Vector3(0.22f, 0f, -0.14f) };
                    // Each wing triangle appears with both windings, so the single flat sheet
                    // shows from either side; the right wing reuses the mesh with x mirrored.
                    int[] t = { 0,1,2, 2,1,3, 0,2,1, 2,3,1 };
                    crowWing = Flat(v, t, "MC_K2CrowWing");
                }
                return crowWing;
            }
        }
        /// <summary>
        /// Gives every triangle corner its own vertex (the 30 body indices become 30 vertices), so
        /// RecalculateNormals produces one normal per face and the crow is shaded in hard facets.
        /// </summary>
        static Mesh Flat(Vector3[] v, int[] t, string name)
        {
            Vector3[] o = new Vector3[t.Length]; int[] td = new int[t.Length];
            for (int i = 0; i < t.Length; i++) { o[i] = v[t[i]]; td[i] = i; }
            Mesh m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave, vertices = o, triangles = td };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        static Material crowMat;
        internal static Material CrowMat
        {
            // Created once through MC_SeriesLook.Model.Mat and shared by every crow body and wing.
            get { return crowMat ?? (crowMat = MC_SeriesLook.Model.Mat(new Color(0.06f, 0.06f, 0.08f))); }
        }

        internal static readonly Color Black = new Color(0.02f, 0.01f, 0.03f, 0.95f), Crimson = new Color(0.75f, 0.06f, 0.2f);

        // -------------------------------------------------------------------
        //  CROWS: the swarm and the mark
        // -------------------------------------------------------------------
        public static void Crows(MC_AbilityCtx c, Vector3 at, int n, float reach, float damage, float blind)
        {
            // The foes around the cast point within reach are the pool that crows get assigned to.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, at, reach);
            // The requested count is clamped to 1..24, and the value returned by
            // MC_FxBudget.Particles becomes the number actually spawned.
            n = MC_FxBudget.Particles(Mathf.Clamp(n, 1, 24), at);
            for (int i = 0; i < n; i++)
            {
                // Round-robin assignment: 5 crows and 2 foes send crows 0, 2 and 4 to the first
                // foe and 1 and 3 to the second. With no foes each crow gets null, hatches and
                // then flies off.
                DataHandler target = foes.Count > 0 ? foes[i % foes.Count] : null;
                // Adding 0.8 up before normalizing biases the launch direction upward; the speed
                // is 5 to 9.
                Vector3 rv = (Random.onUnitSphere + Vector3.up * 0.8f).normalized * Random.Range(5f, 9f);
                // Start times are staggered by 0.015 s, so 24 crows take off over 0.345 s.
                MC_K2Crow.Spawn(c, at + Random.insideUnitSphere * 0.5f, rv, target, damage, blind, i * 0.015f);
            }
            // A puff of wings at origin, the streak otherwise.
            MC_FxStyle.Smoke(at, new Color(0.05f, 0.04f, 0.06f, 0.85f), 0.6f, 1.4f, MC_FxStyle.Family.BraveFencer);
            // The streak burst is added only when the BraveFencer family is not drawn in the cel
            // look.
            if (!Cel(MC_FxStyle.Family.BraveFencer))
                MC_FxPlus.Streaks(at, new Color(0.08f, 0.06f, 0.1f), 16, 6f, 0.5f, 0.07f, 1.5f);
        }
    }

    /// <summary>
    /// BLACK FLAME: a status. Hangs on the agent and leaks flame from his
    /// points for as long as it lasts.
    /// </summary>
    public class MC_BlackFlame : MonoBehaviour
    {
        DataHandler data;
        /// <summary>
        /// Time.time at which the status ends; Update removes the component once it is reached.
        /// </summary>
        float until;
        readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        // Chest, head, hands and feet.
        readonly Transform[] points = new Transform[6];
        /// <summary>
        /// Set in Build; when true no particle systems are made and Update emits flame particles by
        /// hand instead.
        /// </summary>
        bool cel;
        /// <summary>
        /// These start at zero, so the first Update emits, flickers and scorches right away.
        /// </summary>
        float nextEmit, nextFlicker, nextScar;
        int scars;

        /// <summary>
        /// Holds at most one component per DataHandler, which is how Apply finds an existing flame
        /// to extend.
        /// </summary>
        static readonly Dictionary<DataHandler, MC_BlackFlame> all = MC_BattleReset.Track<DataHandler, MC_BlackFlame>(new Dictionary<DataHandler, MC_BlackFlame>());

        public static void Apply(DataHandler d, float seconds)
        {
            // Needs a unit to attach to and a main rig to emit from; zero or negative durations
            // are ignored.
            if (d == null || d.unit == null || d.mainRig == null || seconds <= 0f) return;
            MC_BlackFlame r;
            // r == null also catches a component that was destroyed but is still in the
            // dictionary; a new one is added in its place.
            if (!all.TryGetValue(d, out r) || r == null)
            {
                r = d.unit.gameObject.AddComponent<MC_BlackFlame>();
                r.data = d; all[d] = r; r.Build();
            }
            // Reapplying never shortens the burn: with 3 s left, applying 1 s keeps 3 s, while
            // applying 5 s extends it to now plus 5.
            r.until = Mathf.Max(r.until, Time.time + seconds);
            MC_FxPlus.Glow(d.mainRig.position, MC_Kits2Fx.Crimson, 1.6f, 0.35f, true);
        }

        public static bool Burning(DataHandler d)
        {
            MC_BlackFlame r;
            // True only while a registered component exists and its end time has not passed.
            return d != null && all.TryGetValue(d, out r) && r != null && Time.time < r.until;
        }

        // Black is invisible against a dark sandbox, so the flame is dark flame
        // worn in front: a fat blaze, a crimson curl through it, and smaller
        // flames on head, hands and feet. The flat look emits in Update instead.
        void Build()
        {
            cel = MC_Kits2Fx.Cel();
            // Hands and feet fall back to arms and legs when missing; any slot may still be null
            // and is skipped later.
            points[0] = data.mainRig.transform; points[1] = data.head;
            points[2] = data.leftHand ?? data.leftArm; points[3] = data.rightHand ?? data.rightArm;
            points[4] = data.footLeft ?? data.legLeft; points[5] = data.footRight ?? data.legRight;
            if (cel) return;
            // The huge lifetimes make the systems run until OnDestroy stops them.
            Add(MC_FxPlus.Flames(data.mainRig.transform, MC_Kits2Fx.Black, 99999f, 90f, 2.3f, 0.45f, 0.65f));
            Add(MC_FxPlus.Flames(data.mainRig.transform, MC_Kits2Fx.Crimson, 99999f, 14f, 1.8f, 0.3f, 0.28f));
            Add(MC_FxPlus.Puffs(data.mainRig.transform, new Color(0.06f, 0.03f, 0.07f, 0.55f), 99999f, 9f, 0.8f, 2.4f));
            // Starts at 1 to skip the chest, which already carries the big blaze.
            for (int i = 1; i < points.Length; i++) if (points[i] != null) Add(MC_FxPlus.Flames(points[i], MC_Kits2Fx.Black, 99999f, 26f, 1.2f, 0.1f, 0.38f));
        }

        void Add(ParticleSystem ps) { if (ps != null) systems.Add(ps); }

        void Update()
        {
            // Removes itself when the unit dies, loses its rig or the time runs out; OnDestroy
            // does the cleanup.
            if (data == null || data.Dead || data.mainRig == null || Time.time >= until) { Destroy(this); return; }
            // Flat look: one rising flame particle from a random point every 0.035 s.
            if (cel && Time.time >= nextEmit)
            {
                nextEmit = Time.time + 0.035f;
                // An empty slot falls back to the chest.
                Transform p = points[Random.Range(0, points.Length)] ?? points[0];
                if (p != null)
                {
                    Vector3 from = p.position + Random.insideUnitSphere * 0.2f;
                    MC_CelKit.Particles.Emit(1, MC_FxStyle.Ramp.Flame, from, Vector3.up * Random.Range(1.8f, 3f) + Random.insideUnitSphere * 0.4f, Random.Range(0.35f, 0.65f), Random.Range(0.35f, 0.6f), Color.white);
                }
            }
            // Low flicker light every 0.4-0.8 s, floating over a random point
            // so the glow races around him instead of pulsing in one spot.
            if (Time.time >= nextFlicker)
            {
                nextFlicker = Time.time + Random.Range(0.4f, 0.8f);
                Transform t = points[Random.Range(0, points.Length)] ?? points[0];
                if (t != null) MC_FxPlus.Glow(t.position, MC_Kits2Fx.Crimson, 0.7f, 0.25f, true);
            }
            // Ground scorch every 1.2 s, four in total; the rest is bare fire.
            if (scars < 4 && Time.time >= nextScar)
            {
                // Four scorches at 1.2 s intervals cover the first 3.6 s or so of the burn.
                nextScar = Time.time + 1.2f; scars++;
                MC_Feel.Scar(MC_PFx.Ground(data.mainRig.position), 0.9f, MC_Element.Black);
            }
        }

        void OnDestroy()
        {
            MC_BlackFlame r;
            // Removes the entry only if it still points to this instance, so a newer component
            // registered for the same unit is left in place.
            if (data != null && all.TryGetValue(data, out r) && r == this) all.Remove(data);
            foreach (ParticleSystem ps in systems)
                if (ps != null) { ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); ps.transform.SetParent(null, true); Destroy(ps.gameObject, 1.6f); }
            systems.Clear();
        }
    }

    // -----------------------------------------------------------------------
    //  GLYPH: a screen-facing rotating sprite. Built from the shared quad and
    //  a Sprites/Default material per texture.
    // -----------------------------------------------------------------------
    public class MC_K2Glyph : MonoBehaviour
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// One Sprites/Default material per texture, shared by every glyph that uses it; per-glyph
        /// alpha goes through the shared property block, so no extra materials are created.
        /// </summary>
        static readonly Dictionary<Texture, Material> mats = new Dictionary<Texture, Material>();
        static MaterialPropertyBlock block;
        MeshRenderer mr;
        float born, life, size, spin, angle;
        Transform follow;
        Vector3 offset;

        public static MC_K2Glyph Make(Texture tex, Vector3 at, float size, float life, float spin, Transform follow = null)
        {
            Material mat;
            if (!mats.TryGetValue(tex, out mat) || mat == null)
            {
                mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = tex, hideFlags = HideFlags.HideAndDontSave };
                mats[tex] = mat;
            }
            GameObject go = new GameObject("MC_K2Glyph");
            go.transform.position = at;
            go.AddComponent<MeshFilter>().sharedMesh = MC_FxPlus.Quad;
            MC_K2Glyph g = go.AddComponent<MC_K2Glyph>();
            g.mr = go.AddComponent<MeshRenderer>();
            g.mr.sharedMaterial = mat; g.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; g.mr.receiveShadows = false;
            // Life is kept at 0.1 or more, so Tick never divides by zero.
            g.born = Time.time; g.life = Mathf.Max(0.1f, life); g.size = size; g.spin = spin;
            // The offset is captured at spawn, so a followed glyph keeps its starting position
            // relative to the transform.
            g.follow = follow; g.offset = follow != null ? at - follow.position : Vector3.zero;
            // Ticked once right away, so the first rendered frame already has its rotation, scale
            // and alpha.
            g.Tick();
            return g;
        }

        void LateUpdate()
        {
            if (Time.time - born >= life) { Destroy(gameObject); return; }
            Tick();
        }

        void Tick()
        {
            float a = (Time.time - born) / life;
            // Fades in over the first 12% of life and out over the last 25%. With a 2 s life,
            // t=0.1 gives a=0.05 and fade 0.42, and t=1.8 gives a=0.9 and fade 0.4.
            float fade = Mathf.Clamp01(a / 0.12f) * Mathf.Clamp01((1f - a) / 0.25f);
            angle += spin * Time.deltaTime;
            if (follow != null) transform.position = follow.position + offset;
            Camera cam = MC_CombatHud.Cam();
            // Points the quad's forward from the camera to the glyph, using the camera's up, then
            // rolls it by the accumulated spin angle in degrees.
            if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up) * Quaternion.Euler(0f, 0f, angle);
            // Grows from 70% to 100% of size during the fade-in, then stays at full size.
            transform.localScale = Vector3.one * size * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(a / 0.12f));
            if (block == null) block = new MaterialPropertyBlock();
            block.SetColor(ColorId, new Color(1f, 1f, 1f, fade));
            mr.SetPropertyBlock(block);
        }
    }

    // -----------------------------------------------------------------------
    //  CROW: a little paper bird that flies from its caster to his mark,
    //  pecks once, and flies on. Capped by the caller against the effect
    //  budget.
    // -----------------------------------------------------------------------
    public class MC_K2Crow : MonoBehaviour
    {
        MC_AbilityCtx owner; DataHandler target;
        /// <summary>
        /// start is the spawn time plus the delay; leaveAt of -1 means the crow has not begun
        /// leaving.
        /// </summary>
        Vector3 vel; float born, start, leaveAt = -1f;
        float damage, blind; bool pecked;
        Transform wingL, wingR; float flap;

        public static void Spawn(MC_AbilityCtx c, Vector3 at, Vector3 vel, DataHandler target, float damage, float blind, float delay)
        {
            GameObject go = new GameObject("MC_K2Crow");
            go.transform.position = at;
            // A near-zero velocity falls back to world forward so that LookRotation gets a usable
            // direction.
            go.transform.rotation = Quaternion.LookRotation(vel.sqrMagnitude > 0.01f ? vel : Vector3.forward);
            go.AddComponent<MeshFilter>().sharedMesh = MC_Kits2Fx.CrowBody;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MC_Kits2Fx.CrowMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            MC_K2Crow k = go.AddComponent<MC_K2Crow>();
            k.wingL = k.Wing(go.transform, -1f); k.wingR = k.Wing(go.transform, 1f);
            k.owner = c; k.target = target; k.vel = vel; k.damage = damage; k.blind = blind;
            // A random flap phase keeps the wings of a swarm out of sync.
            k.born = Time.time; k.start = Time.time + delay; k.flap = Random.value * 10f;
            float s = Random.Range(0.85f, 1.25f); go.transform.localScale = Vector3.one * s;
            MC_UnitOps.world.Add(go);
            // Hard cap: the object is destroyed 6 s after take-off whatever state it is in.
            Destroy(go, 6f + delay);
        }

        Transform Wing(Transform body, float side)
        {
            GameObject w = new GameObject("wing");
            w.transform.SetParent(body, false);
            // Setting the x scale to side mirrors the single wing mesh for the left wing.
            w.transform.localPosition = new Vector3(0.04f * side, 0.03f, 0.05f); w.transform.localScale = new Vector3(side, 1f, 1f);
            w.AddComponent<MeshFilter>().sharedMesh = MC_Kits2Fx.CrowWing;
            MeshRenderer mr = w.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MC_Kits2Fx.CrowMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return w.transform;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Waits out the stagger delay without moving.
            if (Time.time < start) return;
            float age = Time.time - start;
            // Hatch phase: speed decays by e^(-3 dt) each frame, so after 0.3 s about 41% of the
            // launch speed is left.
            if (age < 0.3f) vel *= Mathf.Exp(-3f * dt); // hatch
            else if (leaveAt < 0f && target != null && MC_PFx.Alive(target) && age < 3.5f)
            {
                Vector3 tp = target.mainRig.position + Vector3.up * 0.5f;
                Vector3 dir = (tp - transform.position).normalized;
                // The blend factor 1 - e^(-5 dt) turns toward a speed of 15 at the same rate
                // whatever the frame rate.
                vel = Vector3.Lerp(vel, dir * 15f, 1f - Mathf.Exp(-5f * dt));
                // Pecks once the crow is within about 0.71 m (the square root of 0.5) of a point
                // 0.5 m above the target's rig.
                if (!pecked && (tp - transform.position).sqrMagnitude < 0.5f) Peck();
            }
            else if (leaveAt < 0f) leaveAt = Time.time;

            if (leaveAt >= 0f)
            {
                // Leaving: the crow climbs at a speed of 12 and shrinks over 0.8 s with k squared
                // easing; at 0.4 s, k=0.5 and the scale is 0.775.
                vel = Vector3.Lerp(vel, (vel.normalized + Vector3.up * 1.5f).normalized * 12f, 1f - Mathf.Exp(-3f * dt));
                float k = (Time.time - leaveAt) / 0.8f;
                if (k >= 1f) { MC_FxPlus.Streaks(transform.position, new Color(0.08f, 0.06f, 0.1f), 3, 2f, 0.4f, 0.05f, 1f); Destroy(gameObject); return; }
                transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.1f, k * k);
            }
            transform.position += vel * dt;
            if (vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(vel), 1f - Mathf.Exp(-10f * dt));
            // 22 rad/s is about 3.5 wingbeats a second.
            flap += dt * 22f;
            float ang = Mathf.Sin(flap) * 55f;
            // Since the left wing is mirrored before it is rotated, it takes the opposite angle for a symmetric flap.
            wingL.localRotation = Quaternion.Euler(0f, 0f, -ang); wingR.localRotation = Quaternion.Euler(0f, 0f, ang); // -55..55
        }

        void Peck()
        {
            // leaveAt is set 0.05 s ahead, which ends homing and starts the exit at once; the
            // pecked flag blocks a second hit.
            pecked = true; leaveAt = Time.time + 0.05f;
            // Damage is dealt only when the caster's context exists; the push follows the crow's
            // flight direction.
            if (owner != null) MC_AnimeKit.Hurt(owner, target, damage, vel.normalized * 0.5f, 0f);
            // The blind applier: a short visibility cut, nothing worse.
            MC_TimedBuff.For(target)?.Set("mc_crowblind", 1f, -0.35f, 0f, Mathf.Max(0.2f, blind));
            MC_FxPlus.Streaks(transform.position, new Color(0.08f, 0.06f, 0.1f), 4, 3f, 0.3f, 0.05f, 1f);
        }
    }
}
