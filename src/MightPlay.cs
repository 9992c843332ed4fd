/*
 * Attaches a movement and effects controller to whichever unit is currently possessed, if its
 * blueprint counts as Might, and builds and animates a jointed model from mesh data embedded in
 * the assembly. A runner checks five times a second and adds one MC_MightBody to that unit,
 * handing it the unit's DataHandler. The body reads keys and the camera each frame to jump, keeps
 * the unit upright, pushes it along the input, and draws lightning arcs, removing itself once the
 * unit dies or is no longer possessed. MC_MihRig loads the model once into a static cache, builds
 * a joint hierarchy per instance, and Pose must be called each frame to set the gait, sway and
 * two-bone arm IK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Polls on unscaled time, so the check keeps running while the game is paused or slowed. Any
    /// exception is swallowed and the next poll simply tries again.
    /// </summary>
    public class MC_MightPlayRunner : MonoBehaviour
    {
        float next;

        void Update()
        {
            if (Time.unscaledTime < next) return;
            // The next check is scheduled before the try, so even a throwing check waits 0.2 s
            // before retrying.
            next = Time.unscaledTime + 0.2f;
            try
            {
                Unit u = MC_PossessKeys.Current;
                if (u == null || u.data == null || !MC_MightPlay.Is(u.unitBlueprint)) return;
                // Prevents a second body on the same unit; since the body destroys itself when
                // possession ends, a later possession gets a fresh one.
                if (u.GetComponent<MC_MightBody>() != null) return;
                MC_MightBody m = u.gameObject.AddComponent<MC_MightBody>();
                // Every member of the body reaches the unit through data, so it is set straight
                // after adding and before the body's first Update runs.
                m.data = u.data;
            }
            catch (Exception) { }
        }
    }

    // Drives a possessed Might unit: camera relative movement, jumps, uprighting and the lightning look.
    public class MC_MightBody : MonoBehaviour
    {
        /// <summary>
        /// Set by the runner; the body has no other reference to its unit.
        /// </summary>
        internal DataHandler data;
        /// <summary>
        /// Time.time until which arcs are faster and thicker and the aura repeats.
        /// </summary>
        float flareUntil;
        float nextArc;
        float nextAura;
        /// <summary>
        /// Mid-air jumps spent since last touching ground; only one is allowed.
        /// </summary>
        int airJumps;
        /// <summary>
        /// Earliest Time.time for the next jump: 0.3 s after a ground jump, 0.2 s after an air
        /// jump.
        /// </summary>
        float jumpCd;

        /// <summary>
        /// Flare only ever extends the window: with flareUntil 12, now 10 and seconds 1, the max
        /// keeps 12, so a short flare never cuts a longer one short.
        /// </summary>
        public static void Flare(DataHandler d, float seconds)
        {
            MC_MightBody b = d != null && d.unit != null ? d.unit.GetComponent<MC_MightBody>() : null;
            if (b != null) { b.flareUntil = Mathf.Max(b.flareUntil, Time.time + seconds); return; }
            // No body on this unit: still show a short crackle where it was hit.
            if (d != null && d.mainRig != null) MC_MightPlay.Crackle(d.mainRig.position + Vector3.up * 0.4f, 0.8f, 2, 0.04f);
        }

        /// <summary>
        /// Update destroys the component the first time this fails; FixedUpdate just skips that
        /// step.
        /// </summary>
        bool Ok
        {
            get { return MC_PFx.Alive(data) && data.unit != null && MC_PossessKeys.IsPossessed(data.unit); }
        }

        // WASD relative to the camera, flattened onto the ground plane.
        Vector3 Wish()
        {
            Camera c = MC_CombatHud.Cam();
            if (c == null) return Vector3.zero;
            // Zeroing y and renormalising keeps a camera tilted down from shrinking forward input.
            Vector3 f = c.transform.forward; f.y = 0f; f.Normalize();
            Vector3 r = c.transform.right; r.y = 0f; r.Normalize();
            float right = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float fwd = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            // Opposite keys cancel to zero; W with D gives length about 1.41, which is normalised
            // to 1 so diagonals are not faster.
            Vector3 w = f * fwd + r * right;
            return w.sqrMagnitude > 0.01f ? w.normalized : Vector3.zero;
        }

        void Update()
        {
            if (!Ok) { Destroy(this); return; }

            // Key presses are read in Update because FixedUpdate can miss a GetKeyDown frame;
            // timeScale above zero blocks jumps while paused.
            if (Time.timeScale > 0f && Input.GetKeyDown(KeyCode.Space) && Time.time >= jumpCd) Jump();

            Arcs();
        }

        void Jump()
        {
            Vector3 w = Wish();
            Vector3 feet = MC_PFx.Ground(data.mainRig.position);
            // Clamping to 0.6 to 3 keeps effect sizes bounded for very small or very large units.
            float scale = Mathf.Clamp(data.unit.transform.localScale.y, 0.6f, 3f);

            if (data.isGrounded)
            {
                airJumps = 0;
                jumpCd = Time.time + 0.3f;
                MC_MightPlay.Push(data, Vector3.up * 9.5f + w * 4f);
                Wind(feet, 1f * scale, true);
                return;
            }

            if (airJumps < 1)
            {
                airJumps++;
                jumpCd = Time.time + 0.2f;
                // vy only counts when falling: rising at +3 gives an upward push of 9, falling at
                // -6 gives 15.
                float vy = data.mainRig.velocity.y;
                // Kill the fall before lifting, so the second jump is the same height from anywhere and never
                // a meaningless gesture mid rise.
                MC_MightPlay.Push(data, Vector3.up * (9f - Mathf.Min(0f, vy)) + w * 5f);
                // The air burst sits 0.9 scaled units below the rig, is larger than the ground
                // one, and lays nothing on the floor.
                Wind(data.mainRig.position - Vector3.up * 0.9f * scale, 1.4f * scale, false);
            }
        }

        // A burst of air underfoot: two rings and a spray of streaks.
        static void Wind(Vector3 at, float power, bool ground)
        {
            // Both rings grow from a small start to a size scaled by power; the second also
            // carries a downward vector.
            MC_SigFx.Shape(MC_SigFx.Form.Ring, at + Vector3.up * 0.1f, Quaternion.identity, Vector3.one * 0.4f,
                Vector3.one * 2.4f * power, 0.35f, MC_MightPlay.Air, default(Vector3), 0f, 0f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, at, Quaternion.identity, Vector3.one * 0.3f, Vector3.one * 1.6f * power,
                0.3f, MC_MightPlay.Air, Vector3.down * 3f, 0f, 0.05f);
            MC_FxPlus.Streaks(at, MC_MightPlay.Air, 10, 6f, 0.25f, 0.06f, 0.4f);
            // A jump off the ground also lays a shockwave and dust on the floor.
            if (ground)
            {
                // Snaps to the floor so the shockwave and dust lie on it even if at is slightly
                // above.
                Vector3 g = MC_PFx.Ground(at);
                MC_FxStyle.Shockwave(g, MC_MightPlay.Air, 1.5f * power, 0.3f, MC_FxStyle.Family.Might);
                MC_Vfx.Burst(g + Vector3.up * 0.15f, MC_Crush2.Dust, 10, 4f, 0.8f, 1f, 0.05f, 0.6f);
            }
        }

        void FixedUpdate()
        {
            if (!Ok) return;
            // Resetting here as well restores the air jump on landing even when Space is never
            // pressed.
            if (data.isGrounded) airJumps = 0;

            // Keep the main rig and the torso upright while they have not toppled past 80 degrees.
            Rigidbody[] both = { data.mainRig, data.torso != null ? data.torso.GetComponent<Rigidbody>() : null };
            foreach (Rigidbody rb in both)
            {
                // Past 80 degrees no torque is added, leaving a toppled unit to the physics.
                if (rb != null && Vector3.Angle(rb.transform.up, Vector3.up) < 80f)
                {
                    // The cross product points along the axis that turns the rig's up towards
                    // world up, and its length grows with the tilt; the angular velocity term
                    // damps the swing.
                    Vector3 fix = Vector3.Cross(rb.transform.up, Vector3.up);
                    rb.AddTorque(fix * 300f - rb.angularVelocity * 20f, ForceMode.Acceleration);
                }
            }

            Vector3 w = Wish();
            // Without input no drive force is added, though uprighting above has already run.
            if (w == Vector3.zero || data.allRigs == null || data.allRigs.AllRigs == null) return;

            Vector3 v = data.mainRig.velocity; v.y = 0f;
            float along = Vector3.Dot(v, w);
            float scale = Mathf.Clamp(data.unit.transform.localScale.y, 0.6f, 3f);

            // On the ground the target grows with the square root of scale, so scale 2.25 gives
            // 12.75; in the air it stays 11.
            float target = data.isGrounded ? 8.5f * Mathf.Sqrt(scale) : 11f;
            // On the ground the push eases off as the target speed is reached; in the air a flat push steers
            // until then.
            float strength = data.isGrounded
                ? Mathf.Clamp((target - along) * 6f, 0f, 30f)
                : along < target ? 14f : 0f;
            if (strength <= 0f) return;

            // Every rig gets the same acceleration, so the whole body moves together instead of
            // being dragged by one part.
            foreach (Rigidbody rb in data.allRigs.AllRigs)
                if (rb != null) rb.AddForce(w * strength, ForceMode.Acceleration);
        }

        // Presentation every few frames: a lightning arc from the chest to a random hand, and an aura while
        // flared.
        void Arcs()
        {
            bool flared = Time.time < flareUntil;

            if (Time.time >= nextArc)
            {
                // Flared arcs come every 0.05 s instead of every 0.25 s.
                nextArc = Time.time + (flared ? 0.05f : 0.25f);
                Transform chest = data.torso != null ? data.torso : data.mainRig.transform;
                Vector3 from = chest.position + Vector3.up * 0.2f + chest.right * (UnityEngine.Random.value < 0.5f ? 0.25f : -0.25f);
                Transform hand = UnityEngine.Random.value < 0.5f ? data.rightHand : data.leftHand;
                // Without that hand the arc ends at a random point half a unit from its start.
                Vector3 to = hand != null ? hand.position : from + UnityEngine.Random.onUnitSphere * 0.5f;
                // Almost all gold, with the odd arc in another hue.
                Color c = UnityEngine.Random.value < 0.25f
                    ? Color.HSVToRGB(UnityEngine.Random.value, 0.5f, 1f) : MC_MightPlay.Gold;
                // A lerp factor up to 1.1 lets an arc overshoot the hand slightly.
                MC_FxStyle.Lightning(from, Vector3.Lerp(from, to, UnityEngine.Random.Range(0.6f, 1.1f)) + UnityEngine.Random.insideUnitSphere * 0.15f,
                    c, flared ? 0.06f : 0.025f, MC_FxStyle.Family.Might);
            }

            if (flared && Time.time >= nextAura)
            {
                nextAura = Time.time + 0.5f;
                // Reissued every 0.5 s for as long as the flare lasts.
                MC_SigFx.Aura(data.mainRig.transform, MC_SigFx.Kind.Might, MC_MightPlay.Gold, Color.white, 0.6f, MC_FxStyle.Family.Might);
            }
        }
    }

    /// <summary>
    /// Each instance owns its Root hierarchy and joint transforms; the mesh data behind them lives
    /// in a static cache shared by every instance.
    /// </summary>
    public class MC_MihRig
    {
        const string Resource = "UCPP.Bundles.ucpp_mih.ugm";
        public const float ModelScale = 1.3f;

        // Which joint each part hangs from. null is the body root.
        static readonly Dictionary<string, string> Parent = new Dictionary<string, string>
        {
            { "body", null }, { "horseHead", "body" }, { "tail", "body" }, { "torso", "body" },
            { "head", "torso" }, { "armL1", "torso" }, { "armL2", "armL1" }, { "armR1", "torso" }, { "armR2", "armR1" },
            { "legFL1", "body" }, { "legFL2", "legFL1" }, { "legFR1", "body" }, { "legFR2", "legFR1" },
            { "legBL1", "body" }, { "legBL2", "legBL1" }, { "legBR1", "body" }, { "legBR2", "legBR1" },
        };

        class Piece { public Color Colour; public Mesh Mesh; }
        class Tag { public Vector3 Joint; public List<Piece> Pieces = new List<Piece>(); }

        /// <summary>
        /// Filled once by Load; an empty dictionary marks a missing or unreadable model.
        /// </summary>
        static Dictionary<string, Tag> tags;

        public Transform Root;
        public readonly List<Renderer> Renderers = new List<Renderer>();
        readonly Dictionary<string, Transform> parts = new Dictionary<string, Transform>();

        // Null, never a half built body, when the model is missing or incomplete.
        public static MC_MihRig Create(Transform parent, Material mat)
        {
            Load();
            // Fewer tags than Parent entries means an incomplete model; an empty cache from a
            // failed load also returns here.
            if (tags == null || tags.Count < Parent.Count) return null;

            MC_MihRig r = new MC_MihRig();
            r.Root = new GameObject("MC_MihBody").transform;
            r.Root.SetParent(parent, false);
            // The model scale is applied at the root, which is why Arm converts bone lengths with
            // lossyScale.
            r.Root.localScale = Vector3.one * ModelScale;

            // Each entry looks up its parent in parts, so every parent in Parent must come before
            // its children.
            foreach (KeyValuePair<string, string> kv in Parent)
            {
                Tag tag = tags[kv.Key];
                GameObject j = new GameObject("MC_Mih_" + kv.Key);
                Transform up = kv.Value == null ? r.Root : r.parts[kv.Value];
                Vector3 upPos = kv.Value == null ? Vector3.zero : tags[kv.Value].Joint;
                j.transform.SetParent(up, false);
                // Joints are stored in model space; with torso at (0,1,0) and head at (0,1.5,0),
                // head sits at (0,0.5,0) under torso.
                j.transform.localPosition = tag.Joint - upPos;   // joint relative to its parent joint
                r.parts[kv.Key] = j.transform;

                foreach (Piece pc in tag.Pieces)
                {
                    GameObject o = new GameObject("MC_MihPiece");
                    o.transform.SetParent(j.transform, false);
                    o.AddComponent<MeshFilter>().sharedMesh = pc.Mesh;
                    MeshRenderer mr = o.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Renderers collects every piece so callers can reach all of them without
                    // walking the hierarchy.
                    r.Renderers.Add(mr);
                }
            }

            return r;
        }

        // The gait is driven by how fast the root actually moved since the last pose.
        Vector3 lastPos;
        float walk;

        // hand holds an optional world position per arm (0 left, 1 right); a missing entry rests that arm.
        public void Pose(Nullable<Vector3>[] hand, float lean, float seed)
        {
            Quaternion rr = Root.rotation;
            Vector3 pos = Root.position;

            // Speed is capped at 14. Moving 0.1 in 0.02 s gives 5, so walk advances 0.02 times 8,
            // which is 0.16, and amp becomes 17.5 degrees.
            float sp = Time.deltaTime > 0f ? Mathf.Min(14f, (pos - lastPos).magnitude / Time.deltaTime) : 0f;
            lastPos = pos;
            walk += Time.deltaTime * (2f + sp * 1.2f);
            float amp = Mathf.Clamp(sp * 3.5f, 0f, 34f);

            // Diagonal trot. Contralateral pairs, so one front leg and the rear on the far side go together.
            string[] quad = { "FL", "FR", "BL", "BR" };
            for (int i = 0; i < 4; i++)
            {
                // Front-left and back-right share phase 0; front-right and back-left run half a
                // cycle behind.
                float ph = walk + ((i == 0 || i == 3 ? 0f : Mathf.PI));
                bool rear = i >= 2;
                float swing = Mathf.Sin(ph) * amp;
                // The knee only bends while the swing sine is negative, on top of a 4 degree base;
                // rear knees bend the opposite way.
                float knee = Mathf.Max(0f, -Mathf.Sin(ph)) * amp * 1.1f + 4f;
                parts["leg" + quad[i] + "1"].localRotation = Quaternion.Euler(swing, 0f, 0f);
                parts["leg" + quad[i] + "2"].localRotation = Quaternion.Euler(rear ? -knee : knee, 0f, 0f);
            }

            parts["horseHead"].localRotation = Quaternion.Euler(
                Mathf.Sin(Time.time * 1.6f + seed) * 3f + amp * 0.1f, 0f, 0f);
            parts["tail"].localRotation = Quaternion.Euler(
                Mathf.Sin(Time.time * 2.3f + seed) * 8f + amp * 0.3f,
                Mathf.Sin(Time.time * 1.4f + seed) * 14f, 0f);
            parts["torso"].localRotation = Quaternion.Euler(lean, 0f, 0f);
            parts["head"].localRotation = Quaternion.Euler(
                -lean * 0.5f + Mathf.Sin(Time.time * 1.7f + seed) * 2f, 0f, 0f);

            for (int i = 0; i < 2; i++)
            {
                Vector3 target;
                // A null array rests both arms.
                if (hand != null && hand[i] != null)
                    target = (Vector3)hand[i];
                else
                {
                    // No target: rest near the modelled wrist with a small breath.
                    Vector3 w = Wrist0(i);
                    w += new Vector3(0f, 0.05f + Mathf.Sin(Time.time * 2.1f + seed + i) * 0.02f, 0.1f);
                    target = Root.TransformPoint(w);
                }
                Arm(i, target, rr);
            }
        }

        // World position of the modelled wrist of an arm.
        public Vector3 Wrist(int arm)
        {
            return Root.TransformPoint(Wrist0(arm));
        }

        /// <summary>
        /// The wrists are tags outside Parent, so they get no joint object and are read straight
        /// from the cache in model space.
        /// </summary>
        static Vector3 Wrist0(int arm)
        {
            return tags[arm == 0 ? "wristL" : "wristR"].Joint;
        }

        void Arm(int i, Vector3 hand, Quaternion rr)
        {
            string s = i == 0 ? "L" : "R";
            Transform a1 = parts["arm" + s + "1"];
            Transform a2 = parts["arm" + s + "2"];

            Vector3 j0 = tags["arm" + s + "1"].Joint;     // shoulder
            Vector3 j1 = tags["arm" + s + "2"].Joint;     // elbow
            Vector3 wr = Wrist0(i);

            // Bone directions in the modelled rest pose, in model space.
            Vector3 rest1 = (j1 - j0).normalized;
            Vector3 rest2 = (wr - j1).normalized;

            // Bone lengths in world space.
            float s2 = Root.lossyScale.y;
            float l1 = (j1 - j0).magnitude * s2;
            float l2 = (wr - j1).magnitude * s2;

            // Two bone IK under a law of cosines, which degrades to a straight limb whenever the hand is out
            // of reach. The elbow bends towards a fixed direction relative to the body.
            Vector3 p0 = a1.position;
            Vector3 d = hand - p0;
            // Capped just short of full reach. With l1 = l2 = 1 and dist 1.2, c1 = 1.44 / 2.4 =
            // 0.6 along the line and h1 = sqrt(1 - 0.36) = 0.8 off it.
            float dist = Mathf.Clamp(d.magnitude, 0.05f * s2, (l1 + l2) * 0.998f);
            Vector3 toHand = d.sqrMagnitude > 1e-6f ? d.normalized : Root.forward;
            float c1 = (l1 * l1 - l2 * l2 + dist * dist) / (2f * dist);
            float h1 = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - c1 * c1));
            // Bend points outward on the arm's side, down and back; removing its part along toHand
            // keeps the elbow offset perpendicular to the reach.
            Vector3 bend = rr * new Vector3((i == 0 ? -1f : 1f) * 0.6f, -0.8f, -0.3f);
            bend -= toHand * Vector3.Dot(bend, toHand);
            bend = bend.sqrMagnitude > 1e-6f ? bend.normalized : -Root.up;
            Vector3 elbow = p0 + toHand * c1 + bend * h1;

            // Rotates the rest bone, already turned by the body, onto the solved direction, so the
            // bone's twist follows the body.
            a1.rotation = Quaternion.FromToRotation(rr * rest1, (elbow - p0).normalized) * rr;
            // The forearm aims at the clamped reach point, not the raw hand target.
            Vector3 fore = p0 + toHand * dist - elbow;
            a2.rotation = Quaternion.FromToRotation(rr * rest2, fore.normalized) * rr;
        }

        static void Load()
        {
            // Any outcome, including empty, is cached, so the resource is read at most once.
            if (tags != null) return;
            var d = new Dictionary<string, Tag>();
            try
            {
                using (Stream s = typeof(MC_FxStyle).Assembly.GetManifestResourceStream(Resource))
                {
                    if (s == null) { tags = d; return; }    // cached empty, so the resource is not looked up again
                    using (BinaryReader r = new BinaryReader(s))
                    {
                        if (new string(r.ReadChars(4)) != "UGB1") { tags = d; return; }
                        int rigs = r.ReadInt32();
                        for (int rig = 0; rig < rigs; rig++)
                        {
                            // Rig names are ignored and tags from every rig merge into one
                            // dictionary, where a later duplicate name overwrites an earlier one.
                            r.ReadString();
                            int n = r.ReadInt32();
                            for (int i = 0; i < n; i++)
                            {
                                string name = r.ReadString();
                                Tag t = new Tag();
                                t.Joint = V3(r);
                                // Four floats and a byte per tag are skipped.
                                r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
                                r.ReadByte();
                                int pieces = r.ReadInt32();
                                for (int pi = 0; pi < pieces; pi++)
                                {
                                    // A byte on each side of the piece colour is skipped.
                                    r.ReadByte();
                                    Color col = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f);
                                    r.ReadByte();
                                    int verts = r.ReadInt32();
                                    var v = new Vector3[verts]; var nor = new Vector3[verts]; var col2 = new Color[verts];
                                    for (int k = 0; k < verts; k++)
                                    {
                                        v[k] = V3(r); nor[k] = V3(r);
                                        // Bake a simple light direction into the vertex colours.
                                        col2[k] = Shade(col, nor[k]);
                                    }
                                    int idx = r.ReadInt32();
                                    int[] tris = new int[idx];
                                    for (int k = 0; k < idx; k++) tris[k] = r.ReadInt32();

                                    Mesh m = new Mesh();
                                    m.name = "MC_Mih_" + name;
                                    m.vertices = v;
                                    m.normals = nor;
                                    m.colors = col2;
                                    m.triangles = tris;
                                    m.RecalculateBounds();
                                    // The meshes belong to the static cache and are shared by
                                    // every rig built from it.
                                    m.hideFlags = HideFlags.HideAndDontSave;
                                    t.Pieces.Add(new Piece { Colour = col, Mesh = m });
                                }
                                d[name] = t;
                            }
                        }
                    }
                }
                tags = d;
            }
            catch (Exception e)
            {
                // Partly read data is thrown away and an empty cache stored, so Create returns
                // null from then on.
                tags = new Dictionary<string, Tag>();
                Debug.LogWarning("UC++ : Made in Heaven model: " + e.Message);
            }
        }

        // Fixed directional shading: faces towards the light stay brighter than those turned away.
        static Color Shade(Color c, Vector3 n)
        {
            Vector3 light = new Vector3(-0.35f, 0.75f, 0.55f).normalized;
            // k runs from 0.6 for normals facing away to 1 for normals facing the light.
            float k = 0.6f + 0.4f * Mathf.Max(0f, Vector3.Dot(n, light));
            return new Color(c.r * k, c.g * k, c.b * k, 1f);
        }

        static Vector3 V3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    }
}
