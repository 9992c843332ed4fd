/*
 * Draws mesh effects with Graphics.DrawMesh, using two materials built from a bundled shader and a
 * set of meshes unpacked from a resource embedded in the assembly. Public calls either put pieces
 * into a fixed pool, which a hidden runner moves and draws every LateUpdate, or start coroutines
 * that draw directly each frame and add pool pieces on timers. Every draw goes through DrawNow,
 * which fills one shared MaterialPropertyBlock from a Look and a tint. Each entry point checks On
 * first, and that check runs the one-time Load. The pool, the run counters, the dressed set, the
 * aura table and the aura fade pair are shared by all runs, and a scene load clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarneNo
{
    /// <summary>
    /// Mesh effects drawn without particle systems: pops, crowns, cuts, gathers, ground shocks,
    /// dressed shots, auras, blasts, jets, wind, frost, ash and beams. Short-lived pieces live in
    /// one fixed list that a runner draws once each LateUpdate; longer effects run as coroutines
    /// that draw every frame. Everything waits for the cel effect bundle and the option.
    /// </summary>
    public static class MC_SigFx
    {
        /// <summary>
        /// Master switch for the signature effects.
        /// </summary>
        public static ConfigEntry<bool> Cfg;

        /// <summary>Switch for the auras, on top of <see cref="Cfg"/>.</summary>
        public static ConfigEntry<bool> AuraCfg;

        /// <summary>
        /// Set on the first read of Ready and never cleared, so Load runs at most once per session;
        /// a load that failed or was skipped is not tried again.
        /// </summary>
        private static bool tried;
        /// <summary>
        /// alphaMat is the loaded flag that Ready reports. It is assigned last in Load, after
        /// addMat, so a load that stops early or throws leaves it null and every effect stays off.
        /// </summary>
        private static Material alphaMat, addMat;

        /// <summary>
        /// The meshes read from the bundled ucpp_sigfx.ugm file. One that is missing stays null
        /// and is skipped when drawn.
        /// </summary>
        private static Mesh flame, helix, needle, shard, cone, urchin, torus, vortex, crown,
                            tendril, fang, disc, column;

        /// <summary>
        /// Runs Load on its first read. From then on it only reports whether alphaMat exists.
        /// </summary>
        public static bool Ready
        {
            get
            {
                if (!tried)
                {
                    tried = true;
                    try { Load(); }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("UC++ : signature effects: " + ex.Message);
                        // Clearing the material here means any exception, even one thrown after
                        // the materials were made, leaves the kit reported as not ready.
                        alphaMat = null;
                    }
                }
                return alphaMat != null;
            }
        }

        /// <summary>
        /// A missing Cfg counts as switched on. Because &amp;&amp; short-circuits, a switched-off
        /// Cfg never reaches Ready, so a disabled kit never loads its meshes.
        /// </summary>
        public static bool On => (Cfg == null || Cfg.Value) && Ready;
        /// <summary>
        /// Unlike Cfg, a missing AuraCfg counts as off, so auras need their own option to be bound.
        /// </summary>
        public static bool AuraOn => On && AuraCfg != null && AuraCfg.Value;

        /// <summary>
        /// Reads the embedded pack: an 8-byte header (a four-byte tag, then the unpacked size as an
        /// Int32 through BitConverter), then a Deflate stream of that many bytes holding the mesh
        /// table. Every early return leaves alphaMat null, so Ready stays false and no effect
        /// draws.
        /// </summary>
        private static void Load()
        {
            // Make needs the ramp and noise textures from MC_CelKit, so this kit loads nothing
            // until that bundle is ready.
            if (!MC_CelKit.Ready)
            {
                MC_Log.Info("UC++ : signature effects need the cel effect bundle; skipped");
                return;
            }
            // The shader comes from MC_FxMat.Bundled. Without it nothing is built, and the return
            // is silent.
            Shader sh = MC_FxMat.Bundled("UCPP/CelFx");
            if (sh == null) return;

            Dictionary<string, Mesh> m = new Dictionary<string, Mesh>();
            using (Stream src = typeof(MC_SigFx).Assembly.GetManifestResourceStream("UCPP.Bundles.ucpp_sigfx.ugm"))
            {
                if (src == null)
                {
                    MC_Log.Info("UC++ : signature effects: ucpp_sigfx.ugm is not in the DLL; skipped");
                    return;
                }
                // Stream.Read may return fewer bytes than asked for, so the header is read in a
                // loop until all 8 bytes arrive or the stream ends.
                byte[] head = new byte[8];
                int got = 0;
                while (got < 8)
                {
                    int n = src.Read(head, got, 8 - got);
                    if (n <= 0) break;
                    got += n;
                }
                // A short header or a wrong tag ends the load without a log line.
                if (got != 8 || head[0] != 'U' || head[1] != 'G' || head[2] != 'F' || head[3] != '1') return;
                // The buffer size comes straight from bytes 4 to 7 of the header. It is the length
                // of the unpacked table, not of the compressed data that follows.
                byte[] raw = new byte[BitConverter.ToInt32(head, 4)];
                using (DeflateStream df = new DeflateStream(src, CompressionMode.Decompress))
                {
                    int at = 0;
                    // The same partial-read loop as the header. If the Deflate stream ends early,
                    // the rest of raw stays zero, and the reader below reads those zeros as data.
                    while (at < raw.Length)
                    {
                        int r = df.Read(raw, at, raw.Length - at);
                        if (r <= 0) break;
                        at += r;
                    }
                }
                using (BinaryReader br = new BinaryReader(new MemoryStream(raw)))
                {
                    // Each record holds a one-byte name length, the name's chars, an Int32 vertex
                    // count, eight floats per vertex (position, normal, uv), an Int32 index count
                    // and then 16-bit indices. For example, a record with 3 vertices carries 96
                    // bytes of vertex data.
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        // The name's length is one byte, so a name is at most 255 characters.
                        // BinaryReader decodes the chars as UTF-8 by default.
                        string name = new string(br.ReadChars(br.ReadByte()));
                        int nv = br.ReadInt32();
                        Vector3[] v = new Vector3[nv], nn = new Vector3[nv];
                        Vector2[] uv = new Vector2[nv];
                        for (int k = 0; k < nv; k++)
                        {
                            v[k] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            nn[k] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            uv[k] = new Vector2(br.ReadSingle(), br.ReadSingle());
                        }
                        int[] t = new int[br.ReadInt32()];
                        // Indices are read as UInt16, so each one is in 0 to 65535.
                        for (int k = 0; k < t.Length; k++) t[k] = br.ReadUInt16();
                        // HideAndDontSave keeps the mesh out of the hierarchy and out of saved
                        // scenes, and scene unloads do not destroy it, so these meshes last across
                        // scenes.
                        Mesh me = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
                        me.vertices = v;
                        me.normals = nn;
                        me.uv = uv;
                        me.triangles = t;
                        // Only the bounds are recalculated; the normals are kept as stored in the
                        // file.
                        me.RecalculateBounds();
                        // A repeated name replaces the earlier mesh, so duplicates lower the count
                        // checked below.
                        m[name] = me;
                    }
                }
            }
            // Each field takes its mesh by name. The check below counts every name read, not only
            // these thirteen, so a field can still be null. Add and DrawNow skip null meshes.
            m.TryGetValue("sig_flame", out flame);
            m.TryGetValue("sig_helix", out helix);
            m.TryGetValue("sig_needle", out needle);
            m.TryGetValue("sig_shard", out shard);
            m.TryGetValue("sig_cone", out cone);
            m.TryGetValue("sig_urchin", out urchin);
            m.TryGetValue("sig_torus", out torus);
            m.TryGetValue("sig_vortex", out vortex);
            m.TryGetValue("sig_crown", out crown);
            m.TryGetValue("sig_tendril", out tendril);
            m.TryGetValue("sig_fang", out fang);
            m.TryGetValue("sig_disc", out disc);
            m.TryGetValue("sig_column", out column);
            // Fewer than 13 distinct names means the materials are never made, so Ready stays
            // false even though meshes were built.
            if (m.Count < 13)
            {
                Debug.LogWarning("UC++ : signature effects: only " + m.Count + " of 13 meshes read; skipped");
                return;
            }
            // addMat is made before alphaMat, so by the time Ready can report true, both materials
            // exist.
            addMat = Make(sh, true);
            alphaMat = Make(sh, false);
            MC_Log.Info("UC++ : signature effects kit loaded (" + m.Count + " meshes)");
        }

        /// <summary>
        /// Builds one of the two shared materials. It sets the textures that never change per draw,
        /// SrcAlpha with One for additive or with OneMinusSrcAlpha for alpha blending, culling off
        /// so both faces of open meshes show, and depth writes off so overlapping pieces do not
        /// hide each other.
        /// </summary>
        private static Material Make(Shader sh, bool additive)
        {
            Material mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            mat.name = additive ? "UCPP_SigAdd" : "UCPP_SigAlpha";
            mat.SetTexture("_Ramp", MC_CelKit.ramps);
            mat.SetTexture("_Noise1", MC_CelKit.perlin);
            // Falls back to the perlin texture when there is no voronoi texture.
            mat.SetTexture("_Noise2", MC_CelKit.voronoi ?? MC_CelKit.perlin);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)(additive ? UnityEngine.Rendering.BlendMode.One
                                                       : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            mat.SetFloat("_Cull", 0f);
            mat.SetFloat("_ZWrite", 0f);
            // Both queues are past 3000, in the transparent range. Additive pieces (3012) render
            // after alpha-blended ones (3006), so glows land on top of the darker layers.
            mat.renderQueue = additive ? 3012 : 3006;
            return mat;
        }

        /// <summary>
        /// Whether an effect colour is an ink shade. Such a colour is not used as a tint; it draws
        /// with a white output colour, no tint mix and no outline, and never additively.
        /// </summary>
        private static bool Ink(Color c)
        {
            // Tests only the brightest RGB channel; alpha is ignored. For example, (0.05, 0.02,
            // 0.03) is ink, while AshCol (0.42, 0.4, 0.39) is not.
            return Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.2f;
        }

        /// <summary>
        /// Queues one mesh for this frame through the shared property block. Every property is set
        /// on every call, so nothing from the previous draw carries over. A null mesh draws
        /// nothing, which is how missing meshes are skipped.
        /// </summary>
        private static void DrawNow(Mesh mesh, Look look, bool cel, Color tint, Matrix4x4 m,
                                    float erode, Vector4 reveal, float seed)
        {
            if (mesh == null) return;
            // A tint that is an ink shade takes constant output colour, and the
            // strength comes from the light part of its own pattern.
            bool ink = Ink(tint);
            // auraSee is below 1 only while AuraRun is drawing. For example, at 0.42 a normal
            // tint's alpha becomes 42 percent, while an ink tint keeps 63 percent (0.42 × 1.5), so
            // dark layers stay readable.
            if (auraSee < 1f) tint.a *= ink ? Mathf.Min(1f, auraSee * 1.5f) : auraSee;
            // When the family is not cel, the Classic copy of the look is used: the stepped
            // pattern is smoothed and non-solid forms go additive.
            Look L = cel ? look : look.Classic();
            // An ink tint always uses the alpha material, whatever the look's kind.
            bool add = L.additive && !ink;
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.SetTexture(P_MainTex, Texture2D.whiteTexture);
            mpb.SetTexture(P_Noise1, MC_CelKit.perlin);
            // Look.voronoi picks the voronoi texture for the second noise slot, otherwise the
            // streak texture. Either falls back to perlin when it is missing.
            mpb.SetTexture(P_Noise2, L.voronoi ? (MC_CelKit.voronoi ?? MC_CelKit.perlin)
                                               : (MC_CelKit.streak ?? MC_CelKit.perlin));
            mpb.SetVector(P_N1, L.n1);
            mpb.SetVector(P_N2, L.n2);
            mpb.SetFloat(P_NoiseMix, L.noiseMix);
            mpb.SetFloat(P_Seed, seed);
            // The ramp row comes from the tint, through MC_FxStyle.RampFor and then MC_CelKit.Row.
            mpb.SetFloat(P_RampRow, MC_CelKit.Row(MC_FxStyle.RampFor(tint)));
            // An ink tint draws white at its own alpha with a tint mix of zero, so only the
            // pattern shows. Any other colour is mixed in at 0.88.
            mpb.SetColor(P_Color, ink ? new Color(1f, 1f, 1f, tint.a) : tint);
            mpb.SetFloat(P_TintMix, ink ? 0f : 0.88f);
            mpb.SetFloat(P_Boost, L.boost);
            mpb.SetFloat(P_Steps, L.steps);
            mpb.SetFloat(P_Bias, L.bias);
            mpb.SetFloat(P_UFall, L.uFall);
            mpb.SetFloat(P_VFall, L.vFall);
            mpb.SetFloat(P_Profile, L.profile);
            // Higher values erode more of the mesh. Callers pass 0 for a fully shown mesh and
            // raise it as a piece or run fades in or out. Values outside 0 to 1 are clamped.
            mpb.SetFloat(P_Erode, Mathf.Clamp01(erode));
            mpb.SetFloat(P_AgeErode, 0f);
            mpb.SetFloat(P_AlphaErode, 1f);
            // The look's cut plus the aura holes, capped at 0.85. For example, ColumnL inside an
            // aura gives 0.5 + 0.13 = 0.63.
            mpb.SetFloat(P_Cut, Mathf.Min(0.85f, L.cut + auraCut));
            // NoReveal sends 2 as the edge, beyond the 1.2 that a sweep in DrawAll ever reaches.
            mpb.SetVector(P_Reveal, reveal);
            mpb.SetFloat(P_Outline, ink ? 0f : L.outline);
            mpb.SetFloat(P_Rim, L.rim);
            mpb.SetFloat(P_RimPow, L.rimPow);
            mpb.SetFloat(P_VertOffset, L.vertOffset);
            mpb.SetFloat(P_Polar, 0f);
            mpb.SetFloat(P_Twist, 0f);
            // Submesh 0, layer 0, and a null camera, so every camera draws it. Shadows are neither
            // cast nor received.
            Graphics.DrawMesh(mesh, m, add ? addMat : alphaMat, 0, null, 0, mpb,
                              UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        /// <summary>
        /// Builds the matrix from position, rotation and scale, and draws without a reveal sweep.
        /// </summary>
        private static void DrawNow(Mesh mesh, Look look, bool cel, Color tint, Vector3 pos,
                                    Quaternion rot, Vector3 scale, float erode, float seed)
        {
            DrawNow(mesh, look, cel, tint,
                    Matrix4x4.TRS(pos, rot, scale), erode, NoReveal, seed);
        }
        #region Pieces

        /// <summary>
        /// One pooled piece. Its place, scale and spin are worked out afresh each frame from its
        /// age, so nothing is stepped or stored between frames apart from the alive flag.
        /// </summary>
        private struct Piece
        {
            public bool alive;
            public Mesh mesh;
            public Look look;
            public bool cel;
            public Color tint;
            public Vector3 pos, vel;
            public float gravity;
            public Quaternion rot;
            public Vector3 spinAxis;
            public float spin;
            /// <summary>
            /// s0 is the scale at birth and s1 the scale at the end of life, blended through the
            /// ease curve.
            /// </summary>
            public Vector3 s0, s1;
            /// <summary>
            /// The exponent in 1 − (1 − f)^ease. Larger values do more of the growth early in the
            /// life.
            /// </summary>
            public float ease;
            /// <summary>
            /// When set, pos is an offset from this transform's position; the transform's rotation
            /// is not applied.
            /// </summary>
            public Transform follow;
            /// <summary>
            /// Records that a follow was given. A destroyed follow compares equal to null, and this
            /// flag lets DrawAll retire such a piece instead of drawing it at its raw offset.
            /// </summary>
            public bool hasFollow;
            /// <summary>
            /// A billboarded piece puts the camera's rotation in front of its own, so it keeps
            /// facing the view.
            /// </summary>
            public bool billboard;
            /// <summary>
            /// start can be pushed into the future to delay a piece. inFrac is the share of life
            /// spent eroding in, and outFrom is the share after which it erodes out.
            /// </summary>
            public float start, life, inFrac, outFrom;
            // The reveal: the share of the life over which the leading edge sweeps
            // across the mesh. Zero draws the whole mesh at once.
            public float sweep;
            /// <summary>
            /// An offset for the shader's noise, so pieces spawned together do not show the same
            /// pattern.
            /// </summary>
            public float seed;
        }

        /// <summary>
        /// While AuraRun draws, alpha is scaled by AuraSee and AuraHoles is added to the cut.
        /// </summary>
        private const float AuraSee = 0.42f, AuraHoles = 0.13f;
        /// <summary>
        /// The fixed size of the pool. Cap lowers the number of live pieces allowed, but the array
        /// is always this size.
        /// </summary>
        private const int Capacity = 640;
        private static readonly Piece[] pieces = new Piece[Capacity];
        /// <summary>
        /// Where Add writes when a piece is refused. It is never marked alive, so nothing written
        /// to it is drawn.
        /// </summary>
        private static Piece scratch;
        /// <summary>
        /// live counts alive pieces, and cursor is where the next free-slot search starts. dresses
        /// and auras count the running shot and aura coroutines.
        /// </summary>
        private static int live, cursor, dresses, auras;
        /// <summary>Set while an aura is being drawn: how solid it is, and the holes in it.</summary>
        private static float auraSee = 1f, auraCut;
        /// <summary>
        /// The reveal value that means no sweep: its edge sits past the far end of the mesh.
        /// </summary>
        private static readonly Vector4 NoReveal = new Vector4(2f, -1f, 0f, 0f);
        /// <summary>
        /// One block shared by every draw, created on first use.
        /// </summary>
        private static MaterialPropertyBlock mpb;
        /// <summary>
        /// Property IDs are looked up once, so DrawNow does no string lookups per draw.
        /// </summary>
        private static readonly int P_MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int P_Noise1 = Shader.PropertyToID("_Noise1");
        private static readonly int P_Noise2 = Shader.PropertyToID("_Noise2");
        private static readonly int P_N1 = Shader.PropertyToID("_N1");
        private static readonly int P_N2 = Shader.PropertyToID("_N2");
        private static readonly int P_NoiseMix = Shader.PropertyToID("_NoiseMix");
        private static readonly int P_Seed = Shader.PropertyToID("_Seed");
        private static readonly int P_RampRow = Shader.PropertyToID("_RampRow");
        private static readonly int P_Color = Shader.PropertyToID("_Color");
        private static readonly int P_TintMix = Shader.PropertyToID("_TintMix");
        private static readonly int P_Boost = Shader.PropertyToID("_Boost");
        private static readonly int P_Steps = Shader.PropertyToID("_Steps");
        private static readonly int P_Bias = Shader.PropertyToID("_ValueBias");
        private static readonly int P_UFall = Shader.PropertyToID("_UFall");
        private static readonly int P_VFall = Shader.PropertyToID("_VFall");
        private static readonly int P_Profile = Shader.PropertyToID("_Profile");
        private static readonly int P_Erode = Shader.PropertyToID("_Erode");
        private static readonly int P_AgeErode = Shader.PropertyToID("_AgeErode");
        private static readonly int P_AlphaErode = Shader.PropertyToID("_AlphaErode");
        private static readonly int P_Cut = Shader.PropertyToID("_Cut");
        private static readonly int P_Reveal = Shader.PropertyToID("_Reveal");
        private static readonly int P_Outline = Shader.PropertyToID("_Outline");
        private static readonly int P_Rim = Shader.PropertyToID("_Rim");
        private static readonly int P_RimPow = Shader.PropertyToID("_RimPow");
        private static readonly int P_VertOffset = Shader.PropertyToID("_VertOffset");
        private static readonly int P_Polar = Shader.PropertyToID("_Polar");
        private static readonly int P_Twist = Shader.PropertyToID("_PolarTwist");
        /// <summary>
        /// Instance IDs of shots being dressed. Dress refuses any shot already in the set, and
        /// DressRun removes the ID when its run ends.
        /// </summary>
        private static readonly HashSet<int> dressed = new HashSet<int>();

        /// <summary>One form's settings: the mesh's own pattern and shape plus the kind.</summary>
        private class Look
        {
            /// <summary>
            /// n1 and n2 go to the shader unchanged as _N1 and _N2.
            /// </summary>
            public Vector4 n1 = new Vector4(1f, 1f, 0f, -1f);
            public Vector4 n2 = new Vector4(2f, 2f, 0.3f, -1.7f);
            public float noiseMix = 0.6f;
            public float steps = 4f;
            public float cut = 0.12f;
            public float rimPow = 2f;
            public bool voronoi;
            public float bias;
            public float uFall;
            public float vFall;
            public float profile;
            public float boost = 1f;
            public float outline;
            public float rim;
            public float vertOffset;
            // Additive blending; an ink tint still draws with the alpha material.
            public bool additive;
            // Solid forms keep their kind, boost and cut in the smooth style; see Classic.
            public bool solid;
            /// <summary>The same settings with the pattern switched off, built once.</summary>
            public Look classic;
            /// <summary>
            /// Builds the smooth variant on first request and caches it in classic. Every variant
            /// gets 14 steps and no outline. Non-solid ones also go additive, with boost raised
            /// (×1.1 if already additive, else ×1.25) and cut capped at 0.14. FlameL, for example,
            /// becomes additive with boost 1.25 and cut 0.14. RockL keeps everything except steps
            /// and outline.
            /// </summary>
            public Look Classic()
            {
                if (classic == null)
                {
                    // A shallow copy. Its classic field is copied while still null, so the copy
                    // never gets a variant of its own.
                    classic = (Look)MemberwiseClone();
                    classic.steps = 14f;
                    classic.outline = 0f;
                    // Solid forms stay as they were built; the rest go additive,
                    // a little brighter, with the cut capped.
                    if (!solid)
                    {
                        classic.additive = true;
                        classic.boost = boost * (additive ? 1.1f : 1.25f);
                        classic.cut = Mathf.Min(cut, 0.14f);
                    }
                }
                return classic;
            }
        }

        /// <summary>The fireball and the flame form.</summary>
        private static readonly Look FlameL = new Look
        { n1 = new Vector4(2f, 1f, 0.25f, -1.6f), n2 = new Vector4(4f, 2f, -0.2f, -2.6f),
          voronoi = true, vFall = 0.75f, bias = 0.1f, rim = 0.4f, outline = 0.06f,
          vertOffset = 0.05f, cut = 0.2f };

        /// <summary>
        /// The inner flame: additive, two steps, a high cut of 0.42 and boost 1.3. It is drawn
        /// inside FlameL, crowns and columns as their hot core.
        /// </summary>
        private static readonly Look FlameCoreL = new Look
        { n1 = new Vector4(3f, 1f, -0.3f, -2.4f), vFall = 0.9f, bias = 0.15f, cut = 0.42f,
          steps = 2f, additive = true, boost = 1.3f, vertOffset = 0.03f };

        /// <summary>Helix, vortex and tendrils: windings along the arm.</summary>
        private static readonly Look RibbonL = new Look
        { n1 = new Vector4(3f, 1f, -3f, 0f), n2 = new Vector4(6f, 1f, -5f, 0.2f),
          noiseMix = 0.4f, profile = 1.6f, bias = 0.25f, outline = 0.06f, cut = 0.1f, steps = 3f };

        /// <summary>Bright additive ribbons: the glowing helix, vortex and crack.</summary>
        private static readonly Look RibbonAddL = new Look
        { n1 = new Vector4(3f, 1f, -4f, 0f), noiseMix = 0.35f, profile = 1.4f, bias = 0.4f,
          cut = 0.12f, steps = 2f, additive = true, boost = 1.4f };

        /// <summary>Needles and darts: tip hot, base cool, along the arm.</summary>
        private static readonly Look NeedleL = new Look
        { n1 = new Vector4(2f, 1f, -4f, 0f), noiseMix = 0.2f, profile = 1.5f, bias = 0.5f,
          cut = 0.05f, steps = 2f, additive = true, boost = 1.6f };

        /// <summary>Flying rocks and chips: heavy cel patches, solid.</summary>
        private static readonly Look RockL = new Look
        { n1 = new Vector4(2f, 2f, 0f, 0f), noiseMix = 0.35f, bias = 0.1f, cut = 0, steps = 3, solid = true };

        /// <summary>Cones: bright edges, hot at the widest, fading along the arm.</summary>
        private static readonly Look ConeL = new Look
        { n1 = new Vector4(2f, 3f, -5f, 0f), n2 = new Vector4(4f, 2f, -8f, 0.3f), uFall = 0.8f,
          bias = 0.15f, rim = 0.5f, cut = 0.25f, steps = 3f, additive = true, boost = 1.3f };

        /// <summary>Spikes: hottest at the base, fading to the needle tips.</summary>
        private static readonly Look SpikeL = new Look
        { n1 = new Vector4(2f, 1f, -3f, 0f), noiseMix = 0.25f, uFall = 0.7f, bias = 0.4f,
          cut = 0.05f, steps = 3f, additive = true, boost = 1.5f };

        /// <summary>Upright crowns fading out up the arm.</summary>
        private static readonly Look CrownL = new Look
        { n1 = new Vector4(4f, 1f, 0f, -2f), n2 = new Vector4(7f, 2f, 0.3f, -3f),
          vFall = 0.6f, bias = 0.3f, outline = 0.07f, cut = 0.15f };

        /// <summary>Torus rings: edge hot, the ribbed middle.</summary>
        private static readonly Look TorusL = new Look
        { n1 = new Vector4(6f, 1f, 1.5f, 0f), noiseMix = 0.35f, bias = 0.45f,
          cut = 0.1f, steps = 2f, additive = true, boost = 1.4f };

        /// <summary>Discs fading to the rim.</summary>
        private static readonly Look DiscL = new Look
        { n1 = new Vector4(3f, 1f, 0.3f, -0.5f), n2 = new Vector4(6f, 2f, -0.4f, -0.9f),
          voronoi = true, vFall = 0.7f, bias = 0.15f, outline = 0.05f, cut = 0.18f };

        /// <summary>Pools: dark solid discs on the ground.</summary>
        private static readonly Look PoolL = new Look
        { n1 = new Vector4(3f, 1f, 0.2f, -0.3f), n2 = new Vector4(5f, 2f, -0.3f, -0.5f),
          voronoi = true, vFall = 0.55f, bias = 0.2f, outline = 0.04f, cut = 0.2f, steps = 3f, solid = true };

        /// <summary>Columns: fading out up the arm, noisier at the base.</summary>
        private static readonly Look ColumnL = new Look
        { n1 = new Vector4(8f, 0.6f, 0f, -2.5f), n2 = new Vector4(14f, 1f, 0.1f, -4f),
          noiseMix = 1f, vFall = 0.85f, bias = -0.15f, cut = 0.5f, steps = 2f, additive = true };

        /// <summary>The cut blade: hot at the edges, carried down the arm.</summary>
        private static readonly Look BladeL = new Look
        { n1 = new Vector4(3f, 1f, -2.5f, 0f), n2 = new Vector4(6f, 2f, -4f, 0.5f),
          vFall = -0.9f, bias = -0.5f, outline = 0.07f, cut = 0.1f };

        /// <summary>The burst ball: hot edge, darker middle.</summary>
        private static readonly Look BallL = new Look
        { n1 = new Vector4(3f, 2f, 0.4f, -1.2f), n2 = new Vector4(5f, 4f, -0.3f, -2f),
          voronoi = true, rim = -0.6f, rimPow = 1.5f, bias = 0.25f, outline = 0.05f,
          vertOffset = 0.07f, cut = 0.1f };

        /// <summary>Bolts: along the arm, so the hairline work runs with them.</summary>
        private static readonly Look BoltL = new Look
        { n1 = new Vector4(2f, 1f, -6f, 0f), noiseMix = 0.3f, profile = 2f, bias = 0.35f,
          cut = 0.05f, steps = 3f, additive = true, boost = 1.6f };

        /// <summary>Ash: dark and solid.</summary>
        private static readonly Look AshL = new Look
        { n1 = new Vector4(3f, 1f, 0.1f, -0.2f), n2 = new Vector4(6f, 2f, -0.2f, -0.4f),
          voronoi = true, vFall = 0.4f, bias = 0.25f, outline = 0.05f, cut = 0.22f, steps = 3f, solid = true };

        /// <summary>
        /// Ice colours Frost. AshCol colours Ash and the Decay aura, and Rock colours the ground
        /// chips. Their brightest channels are 1, 0.42 and 0.42, so none of them counts as ink.
        /// </summary>
        private static readonly Color Ice = new Color(0.7f, 0.92f, 1f);
        private static readonly Color AshCol = new Color(0.42f, 0.4f, 0.39f);
        private static readonly Color Rock = new Color(0.42f, 0.38f, 0.34f);

        /// <summary>
        /// Quality is clamped to 0.4 to 1 before scaling, so at least 256 pieces are allowed. For
        /// example, a quality of 0.5 allows 320, and anything at or below 0.4 allows 256.
        /// </summary>
        private static int Cap =>
            Mathf.RoundToInt(Capacity * Mathf.Clamp(MC_CombatHooks.Quality, 0.4f, 1f));

        /// <summary>How many are live, for the probe.</summary>
        public static int Live => live;

        /// <summary>A slot to write into; a scratch when the list is full, so callers need not check.</summary>
        private static ref Piece Add(Mesh mesh, Look look, bool cel, Color tint, Vector3 pos,
                                     Quaternion rot, Vector3 s0, Vector3 s1, float life)
        {
            // Refuses a null mesh, a full pool or a NaN position by handing back the scratch
            // piece. Callers can then set fields on the result without checking, and nothing they
            // write there is drawn.
            if (mesh == null || live >= Cap || float.IsNaN(pos.x)) return ref scratch;
            // The runner must exist before the first piece is stored, or nothing would ever draw
            // or retire it.
            Runner.Ensure();
            // Searches in a ring starting at cursor, then moves cursor past the slot it took.
            // Successive adds therefore fill slots in order instead of rescanning from zero.
            for (int k = 0; k < Capacity; k++)
            {
                int i = (cursor + k) % Capacity;
                if (!pieces[i].alive)
                {
                    cursor = (i + 1) % Capacity;
                    // Defaults for every piece: ease 3, fade-out from 55 percent of life, life at
                    // least 0.02 s, a random seed in 0 to 7, and no velocity, gravity, spin,
                    // follow or delay. Callers change these through the returned reference.
                    pieces[i] = new Piece { alive = true, mesh = mesh, look = look, cel = cel, tint = tint,
                                            pos = pos, rot = rot, s0 = s0, s1 = s1, ease = 3f,
                                            start = Time.time, life = Mathf.Max(0.02f, life),
                                            outFrom = 0.55f, seed = UnityEngine.Random.value * 7f };
                    live++;
                    return ref pieces[i];
                }
            }
            // Reached only if no slot is free across the whole array; the write then goes to
            // scratch as well.
            return ref scratch;
        }

        /// <summary>
        /// Called from Runner.LateUpdate. This is the only place pieces are retired and the only
        /// place pooled pieces are drawn. It returns at once when nothing is live or the kit never
        /// loaded.
        /// </summary>
        private static void DrawAll()
        {
            if (live == 0 || alphaMat == null) return;
            float now = Time.time;
            Camera cam = Camera.main;
            for (int i = 0; i < Capacity; i++)
            {
                if (!pieces[i].alive) continue;
                ref Piece p = ref pieces[i];
                float age = now - p.start;
                float f = age / p.life;
                // A piece ends when its life is over or the transform it follows has been
                // destroyed. Clearing follow drops the reference so the slot holds nothing stale.
                if (f >= 1f || (p.hasFollow && p.follow == null))
                {
                    p.alive = false; p.follow = null; live--;
                    continue;
                }
                // A delayed piece has a start in the future, so f is negative; it waits without
                // drawing and without using up its life.
                if (f < 0f) continue;
                // The eased growth. With ease 3 at half life, 1 − 0.5³ = 0.875, so most of the
                // change from s0 to s1 has already happened.
                float gr = 1f - Mathf.Pow(1f - f, p.ease);
                // Motion in closed form: p.pos + vel·age + ½·gravity·age² upward. With gravity −9
                // at age 0.5 s the drop is 1.125 units; negative gravity pulls down.
                Vector3 pos = p.pos + p.vel * age + Vector3.up * (0.5f * p.gravity * age * age);
                if (p.hasFollow) pos += p.follow.position;
                Quaternion rot = p.rot;
                // Uses Camera.main; without one the piece keeps its own rotation.
                if (p.billboard && cam != null)
                    rot = Quaternion.LookRotation(cam.transform.forward, cam.transform.up) * p.rot;
                // spin is in degrees per second about spinAxis, applied in the piece's own frame
                // after its rotation.
                if (p.spin != 0f) rot = rot * Quaternion.AngleAxis(p.spin * age, p.spinAxis);
                Vector3 sc = Vector3.LerpUnclamped(p.s0, p.s1, gr);
                // A scale of almost nothing is skipped rather than drawn.
                if (sc.sqrMagnitude < 1e-8f) continue;
                float erode = 0f;
                // Fade-in runs from 1 down to 0 over the first inFrac of life. Fade-out rises from
                // 0 at outFrom to 1 at the end. For example, with outFrom 0.55 at f = 0.775 it is
                // (0.775 − 0.55) / 0.45 = 0.5. Where the two overlap, the larger wins.
                if (p.inFrac > 0f && f < p.inFrac) erode = 1f - f / p.inFrac;
                if (f > p.outFrom) erode = Mathf.Max(erode, (f - p.outFrom) / Mathf.Max(0.001f, 1f - p.outFrom));
                // The reveal edge is f / sweep × 1.1, capped at 1.2. With sweep 0.25 the edge is
                // at 0.55 at f = 0.125 and reaches 1.1 at f = 0.25.
                Vector4 reveal = p.sweep > 0f
                    ? new Vector4(Mathf.Min(1.2f, f / p.sweep * 1.1f), -1f, 0f, 0f) : NoReveal;
                DrawNow(p.mesh, p.look, p.cel, p.tint, Matrix4x4.TRS(pos, rot, sc), erode, reveal, p.seed);
            }
        }

        /// <summary>A colour with its alpha replaced.</summary>
        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
        /// <summary>
        /// Moves each channel toward white by k and forces alpha to 1. For example, (1, 0.2, 0)
        /// with k 0.6 gives (1, 0.68, 0.6).
        /// </summary>
        private static Color Hot(Color c, float k)
        { return new Color(Mathf.Lerp(c.r, 1f, k), Mathf.Lerp(c.g, 1f, k), Mathf.Lerp(c.b, 1f, k), 1f); }

        /// <summary>
        /// Turns the mesh's forward axis onto dir. Near vertical, world forward is used as the up
        /// hint because LookRotation cannot use an up parallel to the direction. A zero direction
        /// gives identity.
        /// </summary>
        private static Quaternion Along(Vector3 dir)
        {
            if (dir.sqrMagnitude < 1e-6f) return Quaternion.identity;
            return Quaternion.LookRotation(dir,
                Mathf.Abs(dir.normalized.y) > 0.97f ? Vector3.forward : Vector3.up);
        }

        /// <summary>A rotation that turns the mesh's up axis onto a direction.</summary>
        private static Quaternion YAlong(Vector3 dir)
        {
            // A zero direction keeps the mesh upright.
            return Quaternion.FromToRotation(Vector3.up,
                dir.sqrMagnitude < 1e-6f ? Vector3.up : dir.normalized);
        }

        /// <summary>Whether this family takes the cel pattern; <see cref="MC_FxStyle.IsCel"/>.</summary>
        private static bool Cel(MC_FxStyle.Family f) { return MC_FxStyle.IsCel(f); }

        /// <summary>How much of its usual looping work this makes, for the particle slider.</summary>
        private static float Rate { get { return Mathf.Clamp(MC_CombatHooks.Particles, 0.3f, 1.5f); } }

        /// <summary>A burst where a hit lands: quick growing spikes, needles and a ring.</summary>
        public static void Pop(Vector3 at, Color col, float size, MC_FxStyle.Family fam = MC_FxStyle.Family.Pack)
        { if (On) Pop(at, col, size, Cel(fam)); }

        /// <summary>
        /// Spawns all pieces in one call: an urchin that grows from 0.6 to 3.2 × size in 0.22 s, a
        /// camera-facing ring, and needles thrown out from the centre. The needle count comes from
        /// MC_FxBudget.Particles, given 6 + 4 × size clamped to 6 to 18; a size of 1 asks for 10.
        /// </summary>
        private static void Pop(Vector3 at, Color col, float size, bool cel)
        {
            size = Mathf.Clamp(size, 0.1f, 12f);
            Color hot = Hot(col, 0.6f);
            // all anchored by their centre, so the pop grows out of the point
            ref Piece p = ref Add(urchin, SpikeL, cel, hot, at, UnityEngine.Random.rotation,
                       Vector3.one * size * 0.6f, Vector3.one * size * 3.2f, 0.22f);
            // A quick pop: fade-out starts at 30 percent of life, and ease 4 puts most of the
            // growth in the first frames.
            p.outFrom = 0.3f; p.ease = 4f;
            ref Piece r = ref Add(torus, TorusL, cel, col, at, Quaternion.Euler(90f, 0f, 0f),
                       Vector3.one * size * 0.3f, Vector3.one * size * 1.6f, 0.3f);
            // Billboarded, so the 90° turn about X is applied in the camera's frame and the ring
            // keeps facing the view.
            r.billboard = true;
            r.outFrom = 0.35f; r.ease = 4f;
            int n = MC_FxBudget.Particles(Mathf.Clamp((int)(6f + size * 4f), 6, 18), at);
            for (int i = 0; i < n; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                float L = size * UnityEngine.Random.Range(0.5f, 1.1f);
                // Each needle starts 0.2 × size out along its direction, points outward, and
                // shrinks to zero width and 0.4 of its length as it flies at 5 to 9 × size per
                // second.
                ref Piece g = ref Add(needle, NeedleL, cel, hot, at + d * (size * 0.2f), Along(d),
                           new Vector3(size * 0.1f, size * 0.1f, L), new Vector3(0, 0, L * 0.4f),
                           UnityEngine.Random.Range(0.18f, 0.32f));
                g.vel = d * (size * UnityEngine.Random.Range(5f, 9f));
                g.ease = 1.5f;
            }
        }

        /// <summary>A crown of spikes growing up out of a spot on the ground.</summary>
        public static void Crown(Vector3 ground, Color col, float radius, MC_FxStyle.Family fam = MC_FxStyle.Family.Pack)
        { if (On) Crown(ground, col, radius, Cel(fam)); }

        /// <summary>
        /// Three layers share the same spot, 0.05 above the ground, and the same random yaw. The
        /// spiked crown grows to the full radius, the hot core is turned 13° so its spikes fall
        /// between, and a disc spreads under them to 1.25 × radius.
        /// </summary>
        private static void Crown(Vector3 ground, Color col, float radius, bool cel)
        {
            radius = Mathf.Clamp(radius, 0.3f, 30f);
            Vector3 clear = ground + Vector3.up * 0.05f;
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            ref Piece c = ref Add(crown, CrownL, cel, col, clear, rot,
                new Vector3(radius * 0.45f, radius * 0.15f, radius * 0.45f),
                new Vector3(radius, radius * 1.15f, radius), 0.5f);
            c.outFrom = 0.4f; c.ease = 4f;
            ref Piece f = ref Add(crown, FlameCoreL, cel, Hot(col, 0.7f), clear, rot * Quaternion.Euler(0f, 13f, 0f),
                new Vector3(radius * 0.35f, radius * 0.1f, radius * 0.35f),
                new Vector3(radius * 0.8f, radius * 0.8f, radius * 0.8f), 0.36f);
            f.outFrom = 0.3f; f.ease = 4f;
            ref Piece d = ref Add(disc, DiscL, cel, Hot(col, 0.4f), clear, rot,
                new Vector3(radius * 0.4f, 1f, radius * 0.4f),
                new Vector3(radius * 1.25f, 1f, radius * 1.25f), 0.45f);
            d.outFrom = 0.25f; d.ease = 4f;
        }

        /// <summary>A cut arc: the fang faces along <c>forward</c> with <c>normal</c> as its up,
        /// sweeps in along its reveal and fades.</summary>
        public static void Cut(Vector3 centre, Vector3 forward, Vector3 normal, float radius,
                               Color col, float life, MC_FxStyle.Family fam = MC_FxStyle.Family.Pack)
        {
            if (!On) return;
            // With a zero forward or normal, world forward or world up is used instead, so
            // LookRotation always gets a usable pair.
            bool cel = Cel(fam);
            Quaternion rot = Quaternion.LookRotation(
                forward.sqrMagnitude < 1e-6f ? Vector3.forward : forward,
                normal.sqrMagnitude < 1e-6f ? Vector3.up : normal);
            Vector3 size = new Vector3(radius, radius * 0.5f, radius);
            // the reveal runs the edge across the whole fang over the first quarter
            ref Piece p = ref Add(fang, BladeL, cel, col, centre, rot,
                size * 0.9f, size, life);
            // The sweep runs the edge across the whole fang in the first quarter of its life, and
            // the fade starts at half life.
            p.sweep = 0.25f; p.outFrom = 0.5f;
        }

        /// <summary>Gathering: needles run in from every side and rings close on the hand while
        /// a ball and spikes grow there; when it ends, it pops.</summary>
        public static void Gather(Transform at, Color col, float size, float seconds,
                                  MC_FxStyle.Family fam = MC_FxStyle.Family.Pack)
        {
            // Nothing at all runs for a missing transform or a gather shorter than 0.08 s, not
            // even the closing pop.
            if (!On || at == null || seconds < 0.08f) return;
            Go(GatherRun(at, col, Mathf.Clamp(size, 0.15f, 10f), Mathf.Clamp(seconds, 0.08f, 12f),
                         Cel(fam), fam));
        }

        /// <summary>
        /// Each frame it spawns inward needles and closing rings on their own timers, and draws a
        /// ball and an urchin at the hand directly. The needles and rings follow the hand, so their
        /// positions are offsets from it. When time runs out it pops at 0.8 × size if the hand
        /// still exists; if the hand is destroyed, the run ends without a pop.
        /// </summary>
        private static IEnumerator GatherRun(Transform at, Color col, float size, float seconds, bool cel,
                                             MC_FxStyle.Family fam)
        {
            float start = Time.time, end = start + seconds;
            float nextStreak = 0f;
            float nextRing = start + 0.05f;
            float seed = UnityEngine.Random.value * 7f;
            Color hot = Hot(col, 0.65f);
            Quaternion spin0 = UnityEngine.Random.rotation;
            // The detail level is read once up front rather than every frame.
            float detail = MC_FxBudget.Detail(at.position);
            while (Time.time < end)
            {
                // Unity's null check: a destroyed hand ends the run at once.
                if (at == null) yield break;
                float now = Time.time;
                float f = Mathf.Clamp01((now - start) / seconds);
                // Track the hand, so the ball stays with the caster.
                Vector3 pos = at.position;
                if (now >= nextStreak)
                {
                    // With Rate and detail both 1, a needle spawns every 0.09 s, about 11 a
                    // second.
                    nextStreak = now + 0.09f / (Rate * detail);
                    Vector3 d = UnityEngine.Random.onUnitSphere;
                    float dist = size * UnityEngine.Random.Range(2.4f, 3.6f);
                    float life = UnityEngine.Random.Range(0.2f, 0.3f);
                    float len = size * UnityEngine.Random.Range(0.8f, 1.5f);
                    // Because the needle follows the hand, d × dist is an offset from it: the
                    // needle starts 2.4 to 3.6 × size away, pointing at the hand.
                    ref Piece ln = ref Add(needle, NeedleL, cel,
                               UnityEngine.Random.value < 0.3f ? hot : col, d * dist, Along(-d),
                               new Vector3(size * 0.12f, size * 0.12f, len),
                               new Vector3(size * 0.04f, size * 0.04f, len * 0.3f), life);
                    ln.follow = at; ln.hasFollow = true;
                    // The speed is the start distance divided by the life, so the needle reaches
                    // the hand as its life ends. For example, dist 3 with life 0.25 gives a speed
                    // of 12.
                    ln.vel = -d * (dist / life);
                    ln.ease = 1f; ln.outFrom = 0.8f;
                }
                if (now >= nextRing)
                {
                    // Rings come every 0.5 s at first and every 0.3 s near the end, speeding up as
                    // the gather fills.
                    nextRing = now + Mathf.Lerp(0.5f, 0.3f, f);
                    // Rings shrink from 2.6 to 0.25 × size, closing on the hand, with a fade-in
                    // over their first quarter.
                    ref Piece r = ref Add(torus, TorusL, cel, col, Vector3.zero,
                                      UnityEngine.Random.rotation, Vector3.one * size * 2.6f,
                                      Vector3.one * size * 0.25f, 0.32f);
                    r.follow = at; r.hasFollow = true;
                    r.ease = 1.6f; r.inFrac = 0.25f; r.outFrom = 0.85f;
                }
                // ball: the core grows and the spikes swell with it
                float pull = Mathf.Pow(f, 1.4f);
                float breathe = 1f + Mathf.Sin(now * 38f) * 0.07f;
                Quaternion tumble = spin0 * Quaternion.Euler(now * 170f, now * 260f, 0f);
                DrawNow(MC_CelKit.ball, BallL, cel, col, pos, tumble,
                        Vector3.one * size * (0.15f + 0.5f * pull) * breathe, 0f, seed);
                DrawNow(urchin, SpikeL, cel, hot, pos, tumble,
                        Vector3.one * size * (0.5f + 1.5f * pull) * breathe, 0f, seed);

                yield return null;
            }
            // Goes through the public Pop, so the closing burst is skipped if the option was
            // switched off during the gather.
            if (at != null) Pop(at.position, col, size * 0.8f, fam);
        }

        /// <summary>An aftershock round a body: rock chips, rising streaks and rings on the
        /// ground, and at higher power a crack and a column.</summary>
        public static void Ground(Transform body, Color col, float radius, float seconds, int power,
                                  MC_FxStyle.Family fam = MC_FxStyle.Family.Pack)
        {
            if (!On || body == null || seconds < 0.08f) return;
            Go(GroundRun(body, col, Mathf.Clamp(radius, 0.6f, 14f), Mathf.Clamp(seconds, 0.08f, 12f),
                         Mathf.Clamp(power, 1, 3), Cel(fam)));
        }

        /// <summary>
        /// Finds the ground under the body once and gives up if the body is more than 4 units above
        /// it. At power 2 or more it lays a crack before the loop. The loop then spawns chips,
        /// rising streaks and rings on their own timers, and at power 2 or more draws a column
        /// every frame.
        /// </summary>
        private static IEnumerator GroundRun(Transform body, Color col, float radius, float seconds,
                                             int power, bool cel)
        {
            float start = Time.time, end = start + seconds;
            Vector3 ground = MC_PFx.Ground(body.position);
            // Nothing when the body is well above the ground.
            if (body.position.y - ground.y > 4f) yield break;
            float detail = MC_FxBudget.Detail(ground);
            float seed = UnityEngine.Random.value * 7f;
            Color pale = A(Hot(col, 0.35f), 0.8f);
            // The crack is drawn in a near-black colour unless the effect colour is already ink,
            // in which case that colour is used.
            if (power >= 2 && MC_CelKit.crack != null)
            {
                // The crack spreads along its reveal.
                ref Piece c = ref Add(MC_CelKit.crack, RibbonL, cel,
                           Ink(col) ? col : new Color(0.06f, 0.05f, 0.07f, 1f),
                           ground + Vector3.up * 0.04f,
                           Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f),
                           Vector3.one * radius * 0.9f, Vector3.one * radius * 0.95f,
                           seconds + 0.8f);
                // The sweep is the share of life over which the crack spreads: 0.7 s over a life
                // of seconds + 0.8, capped at 0.5. For 1 s this is 0.35 / 1.8 × 2 ≈ 0.39; for 0.3
                // s it would be 0.64, so the cap applies.
                c.sweep = Mathf.Min(0.5f, 0.35f / (seconds + 0.8f) * 2f);
                c.outFrom = 0.75f;
                // An additive copy on top for the glow.
                ref Piece cr = ref Add(MC_CelKit.crack, RibbonAddL, cel, col,
                    ground + Vector3.up * 0.05f, c.rot,
                    Vector3.one * radius * 0.9f, Vector3.one * radius * 0.95f, seconds + 0.3f);
                cr.sweep = c.sweep; cr.outFrom = 0.6f;
            }
            float nextChip = 0f, nextWind = 0f, nextRing = start;
            while (Time.time < end)
            {
                if (body == null) yield break;
                float now = Time.time, f = Mathf.Clamp01((now - start) / seconds);
                // Keeps track of the body, so the shockwave stays under it.
                ground = MC_PFx.Ground(body.position);
                if (now >= nextChip)
                {
                    // Power divides the interval, so power 3 spawns a chip every 0.025 s when Rate
                    // and detail are 1, three times as often as power 1.
                    nextChip = now + 0.075f / (power * Rate * detail);
                    Vector2 c = UnityEngine.Random.insideUnitCircle * radius;
                    float s = UnityEngine.Random.Range(0.07f, 0.2f) * (0.8f + 0.25f * power);
                    float life = UnityEngine.Random.Range(0.7f, 1.2f);
                    ref Piece pp = ref Add(shard, RockL, cel,
                              Rock * UnityEngine.Random.Range(0.75f, 1.15f),
                              ground + new Vector3(c.x, 0.05f, c.y),
                              UnityEngine.Random.rotation,
                              Vector3.one * s, Vector3.one * s * 0.85f, life);
                    // Multiplying Rock by a float also scales its alpha, for example to 0.75, so
                    // alpha is set back to 1.
                    pp.tint.a = 1f; // solid keeps the colour as authored
                    pp.vel = Vector3.up * UnityEngine.Random.Range(1.1f, 2.6f) * (0.7f + 0.3f * power);
                    pp.spinAxis = UnityEngine.Random.onUnitSphere;
                    pp.spin = UnityEngine.Random.Range(90f, 320f);
                    pp.ease = 1f; pp.inFrac = 0.08f; pp.outFrom = 0.7f;
                }
                if (now >= nextWind)
                {
                    nextWind = now + 0.09f / (Rate * detail);
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    float rr = radius * UnityEngine.Random.Range(0.35f, 1f);
                    float len = UnityEngine.Random.Range(0.7f, 1.5f) * (0.8f + 0.2f * power);
                    ref Piece w = ref Add(needle, NeedleL, cel, pale,
                               ground + new Vector3(Mathf.Cos(a) * rr, 0.1f, Mathf.Sin(a) * rr),
                               Along(Vector3.up),
                               new Vector3(0.05f, 0.05f, len), new Vector3(0.02f, 0.02f, len * 1.4f),
                               0.4f);
                    w.vel = Vector3.up * UnityEngine.Random.Range(4f, 7f);
                    w.ease = 1f; w.outFrom = 0.5f;
                }
                if (now >= nextRing && MC_CelKit.ring != null)
                {
                    // Rings come every 0.5 s at first and every 0.24 s by the end.
                    nextRing = now + Mathf.Lerp(0.5f, 0.24f, f);
                    ref Piece rg = ref Add(MC_CelKit.ring, DiscL, cel,
                                       A(new Color(0.75f, 0.7f, 0.63f), 0.85f),
                                       ground + Vector3.up * 0.06f, Quaternion.identity,
                                       new Vector3(radius * 0.25f, 1f, radius * 0.25f),
                                       new Vector3(radius * 1.35f, 1f, radius * 1.35f), 0.45f);
                    rg.outFrom = 0.3f; rg.ease = 3f;
                }
                if (power >= 2)
                {
                    // k rises over the first fifth of the run (f × 5) and falls over the last
                    // quarter ((1 − f) × 4); the column is eroded by 1 − k. Its height is 2.6 ×
                    // √power × (0.7 + 0.3f). At power 2 and f = 0, that is about 2.57.
                    float k = Mathf.Clamp01(Mathf.Min(f * 5f, (1f - f) * 4f));
                    float h = 2.6f * Mathf.Sqrt(power) * (0.7f + 0.3f * f);
                    DrawNow(column, ColumnL, cel, A(col, 0.75f), ground,
                            Quaternion.Euler(0f, now * 30f, 0f),
                            new Vector3(radius * 1.5f, h, radius * 1.5f), 1f - k, seed);
                }
                yield return null;
            }
        }
        #endregion

        #region Shots

        /// <summary>How a dress shot reads: a plain ball, fire, dark energy, or clotted blood.</summary>
        public enum Shot { Energy, Fire, Dark, Blood }

        /// <summary>Dresses an arriving ball while it runs, fading and ending when the shot dies.</summary>
        public static void Dress(Transform shot, Color col, float sizeMul, Shot kind,
                                 float seconds = 20f, MC_FxStyle.Family fam = MC_FxStyle.Family.Pack)
        {
            // At most 40 dress runs at once. HashSet.Add returns false for a shot already being
            // dressed, so a second call does nothing. The ID is added before the run starts and
            // removed when it ends.
            if (!On || shot == null || dresses >= 40 || !dressed.Add(shot.GetInstanceID())) return;
            Go(DressRun(shot, col, sizeMul, kind, seconds, Cel(fam), fam));
        }

        /// <summary>
        /// Speed and direction are estimated from how far the shot moved since the last frame, then
        /// smoothed. back is the opposite of motion, or world up when the shot is slow. The look is
        /// chosen by kind. A wake cone is added at high speed, and needles are shed on a timer.
        /// </summary>
        private static IEnumerator DressRun(Transform shot, Color col, float mul, Shot kind,
                                            float seconds, bool cel, MC_FxStyle.Family fam)
        {
            dresses++;
            int id = shot.GetInstanceID();
            float end = Time.time + seconds;
            float seed = UnityEngine.Random.value * 7f;
            Vector3 last = shot.position;
            Vector3 dir = Vector3.zero;
            float speed = 0f, nextShed = 0f;
            Color hot = Hot(col, 0.6f);
            Color deep = Ink(col) ? col : A(Color.Lerp(col, Color.black, 0.45f), 1f);
            Quaternion tumble = UnityEngine.Random.rotation;
            try
            {
                // The run ends when time is up, when the shot is destroyed, or when it is
                // deactivated.
                while (Time.time < end && shot != null && shot.gameObject.activeInHierarchy)
                {
                    float now = Time.time;
                    // A floor on the delta, so a frame with zero delta time does not divide by
                    // zero.
                    float dt = Mathf.Max(Time.deltaTime, 1e-4f);
                    Vector3 pos = shot.position;
                    Vector3 move = pos - last;
                    last = pos;
                    // Units per second. For example, a move of 0.2 in a 0.02 s frame is 10.
                    float step = move.magnitude / dt;
                    // A teleport reads as a huge step; it is not velocity.
                    if (step < 400f)
                    {
                        // Each frame moves the estimate 30 percent of the way to the new step,
                        // which damps frame jitter.
                        speed = Mathf.Lerp(speed, step, 0.3f);
                        // Direction updates only above 0.5 units per second. The first time, it
                        // takes the move's direction outright instead of blending from zero.
                        if (step > 0.5f)
                            dir = Vector3.Slerp(dir.sqrMagnitude < 0.01f ? move.normalized : dir,
                                                move.normalized, 0.35f);
                    }
                    // The radius follows the shot's world scale on x times the multiplier, clamped
                    // to 0.08 to 14.
                    float r = Mathf.Clamp(shot.lossyScale.x * mul, 0.08f, 14f);
                    // k measures speed: 3 units per second gives 0.5, and 6 or more gives 1.
                    float k = Mathf.Clamp01(speed / 6f);
                    Vector3 back = dir.sqrMagnitude > 0.01f && k > 0.05f ? -dir : Vector3.up;
                    Quaternion aim = Along(back);
                    // Always spinning, so the shape reads while the shot is idle too.
                    Quaternion spin = Quaternion.AngleAxis(now * 620f, Vector3.forward);
                    // A slight breathe in size.
                    float breathe = 1f + Mathf.Sin(now * 30f + seed) * 0.08f;
                    switch (kind)
                    {
                        case Shot.Fire:
                        {
                            // Fire climbs, it does not stream back: flame meshes stand up
                            // against the motion, with a hot core inside.
                            Quaternion up = YAlong(back) *
                                            Quaternion.Euler(0, now * 200f, 0);
                            float H = r * Mathf.Lerp(2.2f, 5f, k);
                            DrawNow(flame, FlameL, cel, col,
                                    pos - back * r * 0.5f, up,
                                    new Vector3(r * 1.9f, H, r * 1.9f), 0f, seed);
                            DrawNow(flame, FlameCoreL, cel, hot,
                                    pos - back * r * 0.4f, up * Quaternion.Euler(0, 40f, 0),
                                    new Vector3(r * 1.3f, H * 0.75f, r * 1.3f), 0f, seed + 2f);
                            break;
                        }
                        case Shot.Dark:
                        {
                            // The helices stretch with speed from 1.8r to 4.2r. hatP moves from
                            // half that length behind the shot at rest to 0.2r behind at full
                            // speed. At k = 0, for example, hs.z is 1.8r and the offset is 0.9r.
                            Vector3 hs = new Vector3(r * 1.5f, r * 1.5f,
                                                     r * Mathf.Lerp(1.8f, 4.2f, k));
                            Vector3 hatP = pos - back * Mathf.Lerp(hs.z * 0.5f, r * 0.2f, k);
                            // Two helices, the second turned 180° about the arm: one in the colour
                            // darkened 45 percent toward black (or the colour itself if it is
                            // ink), one in the colour.
                            DrawNow(helix, RibbonL, cel, deep, hatP, aim * spin, hs, 0f, seed);
                            DrawNow(helix, RibbonL, cel, col, hatP,
                                    aim * spin * Quaternion.Euler(0, 0, 180f), hs, 0f, seed + 3f);
                            DrawNow(urchin, SpikeL, cel, hot, pos,
                                    tumble * Quaternion.Euler(now * 300f, now * 190f, 0),
                                    Vector3.one * r * 1.3f * breathe, 0f, seed);
                            break;
                        }
                        default:
                        {
                            // Blood narrows the helices and the urchin to 60 percent.
                            float slim = kind == Shot.Blood ? 0.6f : 1f;
                            Vector3 hs = new Vector3(r * 1.25f * slim, r * 1.25f * slim,
                                                     r * Mathf.Lerp(1.6f, 4.4f, k));
                            Vector3 hatP = pos - back * Mathf.Lerp(hs.z * 0.5f, r * 0.2f, k);
                            DrawNow(helix, RibbonAddL, cel, col, hatP, aim * spin, hs, 0f, seed);
                            DrawNow(helix, RibbonAddL, cel, hot,
                                    hatP, aim * spin * Quaternion.Euler(0, 0, 180f), hs, 0f,
                                    seed + 3f);
                            DrawNow(urchin, SpikeL, cel, hot, pos,
                                    tumble * Quaternion.Euler(now * 300f, now * 190f, 0),
                                    Vector3.one * r * 1.7f * slim * breathe, 0f, seed);
                            break;
                        }
                    }
                    // A wake cone only while it moves fast.
                    if (k > 0.6f)
                        DrawNow(cone, ConeL, cel, A(hot, 0.75f * k), pos - back * r * 1.1f, aim,
                                new Vector3(r * 2.1f, r * 2.1f, r * 3f), 0f, seed);
                    if (now >= nextShed)
                    {
                        // A needle every 0.05 s at Rate 1.
                        nextShed = now + 0.05f / Rate;
                        // Needles peel away behind the shot.
                        Vector3 o = UnityEngine.Random.insideUnitSphere * r * 0.6f;
                        // back × 1.5 plus a random point in the unit sphere, so needles leave
                        // mostly backward but spread out.
                        Vector3 dd = (back * 1.5f + UnityEngine.Random.insideUnitSphere).normalized;
                        float len = r * UnityEngine.Random.Range(0.5f, 1.1f);
                        ref Piece ln = ref Add(needle, NeedleL, cel,
                                   UnityEngine.Random.value < 0.4f ? hot : col, pos + o, Along(dd),
                                   new Vector3(r * 0.1f, r * 0.1f, len), new Vector3(0, 0, len * 0.3f),
                                   UnityEngine.Random.Range(0.2f, 0.36f));
                        ln.vel = dd * (r * UnityEngine.Random.Range(1.5f, 4f));
                        ln.ease = 1.4f;
                    }
                    yield return null;
                }
            }
            finally
            {
                // The counter and the ID are released when the loop ends, so the same shot can be
                // dressed again later.
                dresses = Mathf.Max(0, dresses - 1);
                dressed.Remove(id);
            }
        }
        #endregion
        #region Auras

        /// <summary>The look of an aura.</summary>
        public enum Kind
        {
            /// <summary>
            /// The values are explicit. Aura ignores None. Cursed, and any value without a case,
            /// falls to the default branch in AuraRun.
            /// </summary>
            None = 0,
            Cursed = 1,
            Gojo = 2,
            Sukuna = 3,
            Shadow = 4,
            Soul = 5,
            Magma = 6,
            Jackpot = 7,
            Judge = 8,
            Blood = 9,
            Dark = 10,
            Love = 11,
            Frames = 12,
            Ki = 13,
            KiSpark = 14,
            Volt = 15,
            Blast = 16,
            HalfHalf = 17,
            Might = 18,
            Decay = 19
        }

        /// <summary>
        /// A field round a body, drawn every frame for as long as the claim is renewed. Only one
        /// runs per body; a second call while it runs extends the first.
        /// </summary>
        public static void Aura(Transform body, Kind kind, Color a, Color b, float seconds,
                                MC_FxStyle.Family fam = MC_FxStyle.Family.Pack)
        {
            // Aura needs both options. Seconds are clamped to 0.3 to 60.
            if (!AuraOn || body == null || kind == Kind.None) return;
            seconds = Mathf.Clamp(seconds, 0.3f, 60f);
            float until;
            // While a claim still has an entry its run is still going, so a call only extends it.
            if (auraUntil.TryGetValue(body, out until))
            {
                // A renewal while it still runs: the end is pushed out, the look stays.
                auraUntil[body] = Mathf.Max(until, Time.time + seconds);
                return;
            }
            // At most 14 auras at once, scaled by quality clamped to 0.4 to 1; quality 0.5 allows
            // 7.
            if (auras >= Mathf.RoundToInt(14f * Mathf.Clamp(MC_CombatHooks.Quality, 0.4f, 1f))) return;
            // With more than 64 entries, the whole table is emptied before the new one goes in.
            // Any run whose body then has no entry stops on its next frame.
            if (auraUntil.Count > 64) auraUntil.Clear();
            auraUntil[body] = Time.time + seconds;
            // Kind, colours and family are fixed when the run starts.
            Go(AuraRun(body, kind, a, b, Cel(fam), fam));
        }

        /// <summary>
        /// Each frame it reads the body's end time from auraUntil and stops when the entry is gone
        /// or the time has passed. Size comes from the body's height above the ground. The fade
        /// pair is set around this frame's direct draws, and timed spawners add pool pieces.
        /// </summary>
        private static IEnumerator AuraRun(Transform body, Kind kind, Color a, Color b, bool cel,
                                           MC_FxStyle.Family fam)
        {
            auras++;
            float start = Time.time;
            float seed = UnityEngine.Random.value * 7f, turn0 = UnityEngine.Random.value * 360f;
            float nextA = 0f, nextB = 0f;
            bool first = true;
            try
            {
                while (body != null)
                {
                    float now = Time.time;
                    float until;
                    // Renewals in Aura change the table entry, and this lookup is how the running
                    // aura sees them.
                    if (!auraUntil.TryGetValue(body, out until) || now >= until) break;
                    float age = now - start;
                    // Erosion is high in the first 0.2 s and the last 0.4 s and zero in between,
                    // scaled by 0.9, so it never reaches 1. For example, at age 0.05 it is 0.75 ×
                    // 0.9 = 0.675, and with 0.1 s left it is again 0.675.
                    float f = Mathf.Clamp01(Mathf.Max(1f - age / 0.2f, 1f - (until - now) / 0.4f)) * 0.9f;
                    Vector3 at = body.position;
                    Vector3 ground = MC_PFx.Ground(at);
                    // Above 3.5 units the ground reading is set aside and the aura is drawn from 1
                    // unit below the body.
                    if (at.y - ground.y > 3.5f) ground = at - Vector3.up * 1f;
                    // H is 1.9 × the body's height above the ground, clamped to 1.5 to 9, and R is
                    // 0.8H. A body 1 unit up gives H 1.9 and R 1.52.
                    float H = Mathf.Clamp((at.y - ground.y) * 1.9f, 1.5f, 9f), R = H * 0.8f;
                    Vector3 footClear = ground + Vector3.up * 0.05f;
                    // Two yaws from the same random start, turning opposite ways at 45 and 70
                    // degrees per second, so stacked layers counter-rotate.
                    Quaternion spinY = Quaternion.Euler(0f, turn0 + now * 45f, 0f);
                    Quaternion spinR = Quaternion.Euler(0f, turn0 - now * 70f, 0f);
                    float det = MC_FxBudget.Detail(at), rate = Rate * det;
                    // Only the direct DrawNow calls made before the reset below are faint and
                    // holed. Pieces added to the pool, including those from Crown, Cut, Pop and
                    // Bolt, are drawn later in LateUpdate after the reset, at full strength.
                    auraSee = AuraSee; auraCut = AuraHoles; // auras draw fainter and with holes
                    switch (kind)
                    {
                        case Kind.Gojo:
                        {
                            // Three tori at hip height, each tumbling at its own rates, sized 1,
                            // 0.88 and 0.76 of r = 0.52H. A vortex turns at the feet and a column
                            // rises through them.
                            float r = H * 0.52f;
                            Vector3 hip = ground + Vector3.up * H * 0.5f;
                            DrawNow(torus, TorusL, cel, a, hip,
                                    Quaternion.Euler(now * 70f, now * 40f, 0f), Vector3.one * r, f, seed);
                            DrawNow(torus, TorusL, cel, b, hip,
                                    Quaternion.Euler(60f + now * 55f, 0f, now * 80f),
                                    Vector3.one * r * 0.88f, f, seed + 1f);
                            DrawNow(torus, TorusL, cel, a, hip,
                                    Quaternion.Euler(0f, now * 90f, 120f + now * 35f),
                                    Vector3.one * r * 0.76f, f, seed + 2f);
                            DrawNow(vortex, RibbonAddL, cel, a, footClear, Quaternion.Euler(0, -now * 140f, 0),
                                    new Vector3(R * 1.2f, R * 0.6f, R * 1.2f), f, seed);
                            DrawNow(column, ColumnL, cel, A(a, 0.5f), footClear, spinY,
                                    new Vector3(R * 1.1f, H * 1.3f, R * 1.1f), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + 0.06f / rate;
                                Vector3 d = UnityEngine.Random.onUnitSphere;
                                float dist = r * UnityEngine.Random.Range(1.9f, 2.6f);
                                ref Piece q = ref Add(needle, NeedleL, cel, b, hip + d * dist,
                                           Along(-d), new Vector3(0.06f, 0.06f, 0.7f),
                                           new Vector3(0.02f, 0.02f, 0.1f), 0.4f);
                                // Needles start 1.9 to 2.6 r from the hip and head inward at twice
                                // the gap to the ring per 0.4 s life, so they pass the ring and
                                // reach the middle. s1 is replaced to shrink them almost to
                                // nothing.
                                q.vel = -d * ((dist - r) / 0.4f * 2f); q.ease = 1f;
                                q.s1 = new Vector3(0.02f, 0.02f, 0.05f);
                            }
                            break;
                        }
                        case Kind.Sukuna:
                            // The outer flame's colour is ink, so it draws as a dark untinted
                            // shape with the coloured core inside.
                            DrawNow(flame, FlameL, cel, new Color(0.05f, 0.02f, 0.03f, 1), footClear, spinY,
                                    new Vector3(R * 1.25f, H * 1.55f, R * 1.25f), f, seed);
                            DrawNow(flame, FlameCoreL, cel, a, footClear, spinR,
                                    new Vector3(R * 0.95f, H * 1.3f, R * 0.95f), f, seed + 2f);
                            DrawNow(disc, DiscL, cel, a, footClear, spinR,
                                    new Vector3(R * 1.3f, 1f, R * 1.3f), f, seed);
                            // The crown is spawned only on the first frame, through the public
                            // Crown with the family.
                            if (first) Crown(ground, a, R * 1.1f, fam);
                            if (now >= nextA)
                            {
                                nextA = now + UnityEngine.Random.Range(0.07f, 0.16f) / rate;
                                Vector3 v0 = UnityEngine.Random.onUnitSphere; v0.y *= 0.5f;
                                // Cuts appear at random heights and angles around the body with
                                // 0.16 s lives; 35 percent of them are white.
                                Cut(ground + Vector3.up * H * UnityEngine.Random.Range(0.25f, 0.85f)
                                        + v0.normalized * R * UnityEngine.Random.Range(0.7f, 1.5f),
                                    UnityEngine.Random.onUnitSphere, UnityEngine.Random.onUnitSphere,
                                    UnityEngine.Random.Range(0.5f, 1.2f),
                                    UnityEngine.Random.value < 0.35f ? Color.white : a, 0.16f, fam);
                            }
                            break;
                        case Kind.Shadow:
                        {
                            // The pool and vortex open over 0.35 s. The seven tendrils are 51.4°
                            // apart, about a seventh of a turn, each length varied by a sine of
                            // its index and the seed.
                            float open = Mathf.Clamp01(age / 0.35f);
                            DrawNow(disc, PoolL, cel, new Color(0.02f, 0.02f, 0.04f, 1), footClear, spinY,
                                    new Vector3(R * 1.6f * open, 1f, R * 1.6f * open), f, seed);
                            DrawNow(vortex, RibbonL, cel, b, footClear + Vector3.up * 0.02f, spinR,
                                    new Vector3(R * 1.4f * open, R * 0.2f, R * 1.4f * open), f, seed);
                            for (int i = 0; i < 7; i++)
                            {
                                float ang = i * 51.4f + turn0,
                                      len = R * (0.55f + 0.35f * Mathf.Sin(i * 2.4f + seed));
                                Vector3 tip = footClear
                                    + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * len;
                                // Each tendril's growth is delayed 0.08 per index, so they rise
                                // one after another. i % 3 == 0 gives b to tendrils 0, 3 and 6 and
                                // near-black to the rest.
                                float en = Mathf.Clamp01(age / 0.5f - i * 0.08f)
                                    * (0.7f + 0.5f * Mathf.Abs(Mathf.Sin(i * 1.7f + seed)));
                                float sway = Mathf.Sin(now * 2.6f + i * 1.3f) * 14f;
                                DrawNow(tendril, RibbonL, cel, (i % 3 == 0 ? b : new Color(0.03f, 0.03f, 0.05f, 1)),
                                        tip, Quaternion.Euler(sway, ang + now * 25f, sway * 0.6f),
                                        new Vector3(H * 0.9f, H * en, H * 0.9f), f, seed + i);
                            }
                            break;
                        }
                        case Kind.Soul:
                        {
                            // Two helices stood upright, turning against each other.
                            Quaternion helixUp = Quaternion.Euler(-90f, 0f, 0f);
                            DrawNow(helix, RibbonL, cel, a, footClear,
                                    spinY * helixUp * Quaternion.Euler(0, 0, now * 160f),
                                    new Vector3(R * 1.25f, R * 1.25f, H * 1.25f), f, seed);
                            DrawNow(helix, RibbonL, cel, b, footClear,
                                    spinY * helixUp * Quaternion.Euler(0, 0, 180f - now * 120f),
                                    new Vector3(R, R, H * 1.1f), f, seed + 2f);
                            DrawNow(vortex, RibbonL, cel, b, footClear, Quaternion.Euler(0, now * 110f, 0),
                                    new Vector3(R * 1.4f, R * 0.7f, R * 1.4f), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + 0.1f / rate;
                                float ay = UnityEngine.Random.value * 360f;
                                Vector3 pt = ground + Vector3.up
                                           * (H * UnityEngine.Random.Range(0.1f, 0.6f))
                                           + Quaternion.Euler(0, ay, 0) * Vector3.forward * (R * 0.6f);
                                ref Piece q = ref Add(tendril, RibbonL, cel,
                                           (UnityEngine.Random.value < 0.5f ? a : b), pt,
                                           Quaternion.Euler(UnityEngine.Random.Range(-25f, 25f), ay,
                                                            UnityEngine.Random.Range(-25f, 25f)),
                                           new Vector3(0.9f, 0.2f, 0.9f),
                                           new Vector3(1.2f, 1.4f, 1.2f), 0.55f);
                                // The tendrils drift upward at 1.2 units per second and fade from
                                // 45 percent of their life.
                                q.vel = Vector3.up * 1.2f; q.outFrom = 0.45f;
                            }
                            break;
                        }
                        case Kind.Magma:
                            DrawNow(disc, DiscL, cel, a, footClear, spinY,
                                    new Vector3(R * 1.7f, 1f, R * 1.7f), f, seed);
                            // The crowns swell ±8 percent at 9 radians per second.
                            float boil = 1f + Mathf.Sin(now * 9f) * 0.08f;
                            DrawNow(crown, CrownL, cel, a, footClear, spinR,
                                    new Vector3(R * 1.1f, H * 0.55f * boil, R * 1.1f), f, seed);
                            DrawNow(crown, FlameCoreL, cel, b, footClear, spinY,
                                    new Vector3(R * 0.8f, H * 0.4f * boil, R * 0.8f), f, seed + 2f);
                            DrawNow(flame, FlameL, cel, a, footClear, spinY,
                                    new Vector3(R * 1.05f, H * 1.35f, R * 1.05f), f, seed);
                            DrawNow(flame, FlameCoreL, cel, b, footClear, spinR,
                                    new Vector3(R * 0.8f, H * 1.1f, R * 0.8f), f, seed + 4f);
                            if (now >= nextA)
                            {
                                // A needle rises from inside the disc every 0.04 s at rate 1,
                                // tilted a little off vertical.
                                nextA = now + 0.04f / rate;
                                Vector2 c0 = UnityEngine.Random.insideUnitCircle * R * 0.9f;
                                ref Piece q = ref Add(needle, NeedleL, cel,
                                           (UnityEngine.Random.value < 0.4f ? b : a),
                                           footClear + new Vector3(c0.x, 0.1f, c0.y),
                                           Along(Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f),
                                           new Vector3(0.07f, 0.07f, 0.3f), new Vector3(0.02f, 0.02f, 0.12f),
                                           UnityEngine.Random.Range(0.5f, 0.9f));
                                q.vel = Vector3.up * UnityEngine.Random.Range(2.5f, 5f)
                                        + UnityEngine.Random.insideUnitSphere;
                                q.ease = 1f;
                            }
                            break;
                        case Kind.Jackpot:
                            DrawNow(column, ColumnL, cel, a, footClear, spinY,
                                    new Vector3(R * 1.5f, H * 2.2f, R * 1.5f), f, seed);
                            DrawNow(column, ColumnL, cel, b, footClear, spinR,
                                    new Vector3(R, H * 1.8f, R), f, seed + 3f);
                            DrawNow(flame, FlameCoreL, cel, a, footClear, spinY,
                                    new Vector3(R, H * 1.3f, R), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + 0.22f / rate;
                                ref Piece q = ref Add(torus, TorusL, cel,
                                           (UnityEngine.Random.value < 0.5f ? a : b), footClear,
                                           Quaternion.identity, Vector3.one * R * 0.75f,
                                           Vector3.one * R * 0.55f, 0.7f);
                                // Rings rise at 2.4H per second for 0.7 s, about 1.68H, while
                                // shrinking from 0.75R to 0.55R.
                                q.follow = null; q.vel = Vector3.up * H * 2.4f; q.ease = 1f;
                                q.outFrom = 0.6f;
                            }
                            if (now >= nextB)
                            {
                                nextB = now + 0.09f / rate;
                                Vector3 pt = ground + Vector3.up * H * UnityEngine.Random.Range(0.1f, 1.3f)
                                           + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)
                                           * Vector3.forward * R * UnityEngine.Random.Range(0.6f, 1.2f);
                                // Bright urchin sparks pop at random points on a shell 0.6 to 1.2
                                // R out, up to 1.3H high.
                                ref Piece q = ref Add(urchin, SpikeL, cel, Hot(b, 0.5f), pt,
                                           UnityEngine.Random.rotation, Vector3.one * 0.05f,
                                           Vector3.one * UnityEngine.Random.Range(0.4f, 0.8f), 0.25f);
                                q.outFrom = 0.4f;
                            }
                            break;
                        case Kind.Judge:
                        {
                            Vector3 hip = ground + Vector3.up * H * 0.55f;
                            DrawNow(torus, TorusL, cel, a, hip, spinY,
                                    Vector3.one * R * 0.8f, f, seed);
                            DrawNow(torus, TorusL, cel, b, hip + Vector3.up * H * 0.12f, spinR,
                                    Vector3.one * R * 0.62f, f, seed + 1f);
                            DrawNow(disc, DiscL, cel, A(a, 0.8f), footClear, spinR,
                                    new Vector3(R * 1.3f, 1f, R * 1.3f), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + 0.07f / rate;
                                // Normalizing the random point puts each needle on a circle 0.6 to
                                // 1.1 R from the body.
                                Vector2 c0 = UnityEngine.Random.insideUnitCircle.normalized
                                           * R * UnityEngine.Random.Range(0.6f, 1.1f);
                                ref Piece q = ref Add(needle, NeedleL, cel, a,
                                           ground + new Vector3(c0.x, H * 1.6f, c0.y),
                                           Along(Vector3.down), new Vector3(0.05f, 0.05f, 1.2f),
                                           new Vector3(0.02f, 0.02f, 0.6f), 0.35f);
                                // Needles fall from 1.6H at 4H per second for 0.35 s, 1.4H in all,
                                // so they end about 0.2H above the ground.
                                q.vel = Vector3.down * H * 4f; q.ease = 1f;
                            }
                            break;
                        }
                        case Kind.Blood:
                            // The torus uses the ribbon look and is stretched to 2R tall, tilted
                            // 18° and turning.
                            DrawNow(torus, RibbonL, cel, a, ground + Vector3.up * H * 0.5f,
                                    Quaternion.Euler(18f, now * 120f, 0f),
                                    new Vector3(R * 0.75f, R * 2f, R * 0.75f), f, seed);
                            DrawNow(disc, PoolL, cel, Color.Lerp(a, Color.black, 0.6f),
                                    footClear, spinY, new Vector3(R * 1.2f, 1f, R * 1.2f), f, seed);
                            // Five tendrils 72° apart circle at 30° per second; each starts
                            // growing 0.1 later than the one before.
                            for (int i = 0; i < 5; i++)
                            {
                                float ang = i * 72f + turn0 + now * 30f;
                                Vector3 tip = footClear + Quaternion.Euler(0f, ang, 0f)
                                            * Vector3.forward * R * 0.75f;
                                float en = Mathf.Clamp01(age / 0.4f - i * 0.1f);
                                DrawNow(tendril, RibbonL, cel, i % 2 == 0 ? a : b, tip,
                                        Quaternion.Euler(Mathf.Sin(now * 3f + i) * 10f, ang, 0f),
                                        new Vector3(H * 0.6f, H * 1.1f * en, H * 0.6f), f, seed + i);
                            }
                            break;
                        case Kind.Dark:
                            // Two vortices at different speeds: a near-black one below and an
                            // additive one in the colour just above it, under a dark flame with a
                            // coloured core.
                            DrawNow(vortex, RibbonL, cel, new Color(0.03f, 0.02f, 0.05f, 1), footClear,
                                    Quaternion.Euler(0f, -now * 200f, 0f),
                                    new Vector3(R * 1.9f, R, R * 1.9f), f, seed);
                            DrawNow(vortex, RibbonAddL, cel, a, footClear + Vector3.up * 0.04f,
                                    Quaternion.Euler(0f, 45f - now * 260f, 0), new Vector3(R * 1.4f, R * 0.8f, R * 1.4f),
                                    f, seed + 2f);
                            DrawNow(flame, FlameL, cel, new Color(0.04f, 0.02f, 0.06f, 1), footClear, spinY,
                                    new Vector3(R * 1.1f, H * 1.3f, R * 1.1f), f, seed);
                            DrawNow(flame, FlameCoreL, cel, a, footClear, spinR,
                                    new Vector3(R * 0.8f, H * 1.05f, R * 0.8f), f, seed + 4f);
                            break;
                        case Kind.Love:
                            DrawNow(flame, FlameL, cel, a, footClear, spinY,
                                    new Vector3(R * 1.6f, H * 1.9f, R * 1.6f), f, seed);
                            DrawNow(flame, FlameCoreL, cel, b, footClear, spinR,
                                    new Vector3(R * 1.2f, H * 1.55f, R * 1.2f), f, seed + 2f);
                            DrawNow(column, ColumnL, cel, A(a, 0.6f), footClear, spinY,
                                    new Vector3(R * 1.6f, H * 2.4f, R * 1.6f), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + 0.3f / rate;
                                // A ring grows from 0.4R to 1.8R at mid height every 0.3 s at rate
                                // 1.
                                ref Piece q = ref Add(torus, TorusL, cel, b,
                                           ground + Vector3.up * H * 0.5f, Quaternion.identity,
                                           Vector3.one * R * 0.4f, Vector3.one * R * 1.8f, 0.5f);
                                q.outFrom = 0.4f;
                            }
                            break;
                        case Kind.Frames:
                            for (int i = 0; i < 4; i++)
                            {
                                // The angle jumps 15° twenty-four times a second, so the four
                                // frames step around instead of turning smoothly.
                                float ang = i * 90f + Mathf.Floor(now * 24f) * 15f;
                                // Each frame is a torus squashed to 1 unit thick, standing at
                                // 0.75R from the body at mid height.
                                Vector3 k = ground + Vector3.up * H * 0.5f
                                          + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * (R * 0.75f);
                                DrawNow(torus, TorusL, cel, i % 2 == 0 ? a : b, k,
                                        Quaternion.Euler(90f, ang, 0f),
                                        new Vector3(R * 0.3f, 1f, H * 0.5f), f, seed + i);
                            }
                            DrawNow(column, ColumnL, cel, A(a, 0.5f), footClear, spinY,
                                    new Vector3(R * 1.2f, H * 1.4f, R * 1.2f), f, seed);
                            break;
                        case Kind.Ki:
                        case Kind.KiSpark:
                        {
                            // Ki and KiSpark share this branch; they differ only in what the
                            // second timer spawns.
                            float hum = 1f + Mathf.Sin(now * 22f) * 0.05f;
                            DrawNow(flame, FlameL, cel, a, footClear, spinY,
                                    new Vector3(R * 1.25f * hum, H * 1.8f, R * 1.25f * hum), f, seed);
                            DrawNow(flame, FlameCoreL, cel, b, footClear, spinR,
                                    new Vector3(R * 0.85f, H * 1.5f, R * 0.85f), f, seed + 2f);
                            DrawNow(column, ColumnL, cel, A(a, 0.45f), footClear, spinY,
                                    new Vector3(R * 1.5f, H * 2.6f, R * 1.5f), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + 0.05f / rate;
                                Vector2 c0 = UnityEngine.Random.insideUnitCircle.normalized
                                           * R * UnityEngine.Random.Range(0.45f, 0.8f);
                                float kl = UnityEngine.Random.Range(0.6f, 1.4f);
                                ref Piece q = ref Add(needle, NeedleL, cel,
                                           UnityEngine.Random.value < 0.4f ? b : a,
                                           footClear
                                               + new Vector3(c0.x, UnityEngine.Random.Range(0f, H * 0.6f), c0.y),
                                           Along(Vector3.up), new Vector3(0.06f, 0.06f, kl),
                                           new Vector3(0.02f, 0.02f, kl * 1.5f),
                                           0.3f);
                                // Needles shoot up at 6 to 10 units per second from a ring 0.45 to
                                // 0.8 R out.
                                q.vel = Vector3.up * UnityEngine.Random.Range(6f, 10f); q.ease = 1f;
                            }
                            if (now >= nextB)
                            {
                                if (kind == Kind.KiSpark)
                                {
                                    nextB = now + UnityEngine.Random.Range(0.06f, 0.16f) / rate;
                                    Vector3 aim = ground
                                        + Vector3.up * H * UnityEngine.Random.Range(0.1f, 1f)
                                        + UnityEngine.Random.onUnitSphere * R * 0.45f;
                                    // KiSpark throws short pale blue bolts from points around the
                                    // body in random directions.
                                    Bolt(aim, aim + UnityEngine.Random.onUnitSphere * H
                                        * UnityEngine.Random.Range(0.4f, 0.9f),
                                        new Color(0.6f, 0.85f, 1f), cel, 0.1f);
                                }
                                else
                                {
                                    nextB = now + 0.45f / rate;
                                    ref Piece w = ref Add(torus, TorusL, cel, a, footClear,
                                               Quaternion.identity, Vector3.one * R * 0.4f,
                                               Vector3.one * R * 1.9f, 0.4f);
                                    w.outFrom = 0.35f;
                                }
                            }
                            break;
                        }
                        case Kind.Volt:
                            DrawNow(flame, FlameCoreL, cel, A(a, 0.55f), footClear, spinY,
                                    new Vector3(R * 0.9f, H * 1.15f, R * 0.9f), f, seed);
                            if (now >= nextA)
                            {
                                // Volt's bolts come every 0.03 to 0.08 s at rate 1, some in b; the
                                // second timer grounds a bolt from waist height to the floor.
                                nextA = now + UnityEngine.Random.Range(0.03f, 0.08f) / rate;
                                Vector3 f0 = ground + Vector3.up * H * UnityEngine.Random.Range(0.05f, 1f)
                                           + UnityEngine.Random.onUnitSphere * R * 0.4f;
                                Bolt(f0, f0 + UnityEngine.Random.onUnitSphere * H
                                    * UnityEngine.Random.Range(0.3f, 0.75f),
                                    UnityEngine.Random.value < 0.3f ? b : a, cel, 0.09f);
                            }
                            if (now >= nextB)
                            {
                                nextB = now + 0.18f / rate;
                                Vector2 c0 = UnityEngine.Random.insideUnitCircle.normalized * R
                                           * UnityEngine.Random.Range(0.5f, 1.2f);
                                Bolt(ground + Vector3.up * H * 0.4f,
                                     footClear + new Vector3(c0.x, 0f, c0.y), a, cel, 0.07f);
                            }
                            break;
                        case Kind.Blast:
                            DrawNow(flame, FlameCoreL, cel, A(a, 0.6f), footClear, spinY,
                                    new Vector3(R * 0.95f, H * 1.2f, R * 0.95f), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + UnityEngine.Random.Range(0.08f, 0.18f) / rate;
                                // Small private pops, 0.22 to 0.5 in size, on a shell around the
                                // body, with the cel flag passed straight through.
                                Pop(ground + Vector3.up * H * UnityEngine.Random.Range(0.35f, 0.9f)
                                        + UnityEngine.Random.onUnitSphere * R
                                        * UnityEngine.Random.Range(0.5f, 0.95f),
                                    UnityEngine.Random.value < 0.4f ? b : a,
                                    UnityEngine.Random.Range(0.22f, 0.5f), cel);
                            }
                            break;
                        case Kind.HalfHalf:
                        {
                            // The body's right axis flattened onto the ground, or world right when
                            // it points almost straight up or down. The flame side sits 0.32R to
                            // the left and the crown side 0.32R to the right.
                            Vector3 right = body.right; right.y = 0f;
                            right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
                            Vector3 hh = footClear - right * R * 0.32f, hr = footClear + right * R * 0.32f;
                            DrawNow(flame, FlameL, cel, a, hh, spinY,
                                    new Vector3(R * 0.8f, H * 1.45f, R * 0.8f), f, seed);
                            DrawNow(flame, FlameCoreL, cel, Hot(a, 0.6f), hh, spinR,
                                    new Vector3(R * 0.6f, H * 1.15f, R * 0.6f), f, seed + 2f);
                            // The crown on the right side grows in over a quarter second.
                            float ready = Mathf.Clamp01(age / 0.25f);
                            DrawNow(crown, CrownL, cel, b, hr, Quaternion.Euler(0f, turn0, 0f),
                                    new Vector3(R * 0.75f, H * 0.75f * ready, R * 0.75f), f, seed);
                            DrawNow(column, ColumnL, cel, A(b, 0.6f), hr, spinY,
                                    new Vector3(R * 0.8f, H * 1.3f, R * 0.8f), f, seed);
                            if (now >= nextA)
                            {
                                nextA = now + 0.07f / rate;
                                Vector2 c0 = UnityEngine.Random.insideUnitCircle * R * 0.45f;
                                // A random size between 0.05 and 0.13 for the rising chips on the
                                // crown side.
                                float cut = UnityEngine.Random.Range(0.05f, AuraHoles);
                                // The chip and the needle share one random offset, so they rise as
                                // a matched pair on either side.
                                ref Piece s1 = ref Add(shard, RockL, cel, b, hr
                                                   + new Vector3(c0.x, UnityEngine.Random.Range(0f, H * 0.5f), c0.y),
                                           UnityEngine.Random.rotation, Vector3.one * cut,
                                           Vector3.one * cut * 0.6f, 0.8f);
                                s1.vel = Vector3.up * UnityEngine.Random.Range(0.6f, 1.6f);
                                s1.spinAxis = UnityEngine.Random.onUnitSphere; s1.spin = 200f;
                                s1.ease = 1f;
                                ref Piece s2 = ref Add(needle, NeedleL, cel, a,
                                           hh + new Vector3(c0.x, 0.1f, c0.y),
                                           Along(Vector3.up), new Vector3(0.06f, 0.06f, 0.35f),
                                           new Vector3(0.02f, 0.02f, 0.15f), 0.6f);
                                s2.vel = Vector3.up * UnityEngine.Random.Range(3f, 5f); s2.ease = 1f;
                            }
                            break;
                        }
                        case Kind.Might:
                            DrawNow(column, ColumnL, cel, b, footClear, spinY,
                                    new Vector3(R * 1.7f, H * 2.4f, R * 1.7f), f, seed);
                            DrawNow(flame, FlameCoreL, cel, a, footClear, spinR,
                                    new Vector3(R, H * 1.4f, R), f, seed + 2f);
                            if (now >= nextA)
                            {
                                nextA = now + 0.22f / rate;
                                // A torus that starts tall and narrow and flattens out to 2.6R
                                // wide, every 0.22 s at rate 1.
                                ref Piece q = ref Add(torus, TorusL, cel, b, footClear + Vector3.up * 0.1f,
                                           Quaternion.identity, new Vector3(R * 0.4f, R * 1.5f, R * 0.4f),
                                           new Vector3(R * 2.6f, R * 0.6f, R * 2.6f), 0.4f);
                                q.outFrom = 0.4f; q.ease = 2.5f;
                            }
                            if (now >= nextB)
                            {
                                nextB = now + 0.035f / rate;
                                // Needles leave near-horizontally, at most 0.25 of a unit upward
                                // before normalizing, at 8 to 13 units per second.
                                float fa = UnityEngine.Random.value * Mathf.PI * 2f;
                                Vector3 ch = new Vector3(Mathf.Cos(fa), UnityEngine.Random.Range(0f, 0.25f),
                                                         Mathf.Sin(fa)).normalized;
                                float flen = UnityEngine.Random.Range(0.7f, 1.6f);
                                ref Piece c2 = ref Add(needle, NeedleL, cel,
                                           UnityEngine.Random.value < 0.3f ? a : b,
                                           footClear + Vector3.up * UnityEngine.Random.Range(0.1f, H * 0.5f)
                                               + ch * (R * 0.5f),
                                           Along(ch), new Vector3(0.07f, 0.07f, flen),
                                           new Vector3(0.02f, 0.02f, flen * 1.6f), 0.28f);
                                c2.vel = ch * UnityEngine.Random.Range(8f, 13f); c2.ease = 1f;
                            }
                            break;
                        case Kind.Decay:
                        {
                            // The ash patch and mound open over 0.6 s, and the mound heaves
                            // between 0.35 and 0.75 of 0.45H.
                            float open = Mathf.Clamp01(age / 0.6f);
                            DrawNow(disc, AshL, cel, AshCol, footClear, spinY,
                                    new Vector3(R * 1.9f * open, 1f, R * 1.9f * open), f, seed);
                            float heave = 0.55f + 0.2f * Mathf.Sin(now * 3f);
                            DrawNow(crown, AshL, cel, new Color(0.34f, 0.32f, 0.31f, 1f),
                                    footClear, Quaternion.Euler(0f, turn0, 0f),
                                    new Vector3(R * 1.2f * open, H * 0.45f * heave, R * 1.2f * open),
                                    f, seed + 1f);
                            DrawNow(flame, FlameCoreL, cel, A(b, 0.5f), footClear, spinR,
                                    new Vector3(R * 0.8f, H * 1.1f, R * 0.8f), f, seed + 2f);
                            if (now >= nextA)
                            {
                                nextA = now + 0.045f / rate;
                                Vector2 c2 = UnityEngine.Random.insideUnitCircle * R * 1.2f;
                                float c3 = UnityEngine.Random.Range(0.04f, 0.12f);
                                ref Piece buf = ref Add(shard, RockL, cel,
                                           AshCol * UnityEngine.Random.Range(0.6f, 1.1f), footClear + new Vector3(c2.x, 0.05f, c2.y),
                                           UnityEngine.Random.rotation, Vector3.one * c3,
                                           Vector3.one * c3 * 0.3f, UnityEngine.Random.Range(0.8f, 1.4f));
                                // Ash chips are scaled by a random factor, which scales alpha too,
                                // so alpha is reset to 1 as in the ground chips.
                                buf.tint.a = 1f;
                                buf.vel = Vector3.up * UnityEngine.Random.Range(0.5f, 1.4f)
                                        + UnityEngine.Random.insideUnitSphere * 0.4f;
                                buf.spinAxis = UnityEngine.Random.onUnitSphere; buf.spin = 120f;
                                buf.ease = 1f; buf.outFrom = 0.5f;
                            }
                            break;
                        }
                        default:
                            // Cursed, and any kind without its own case, gets a plain flame with a
                            // core and rising needles.
                            DrawNow(flame, FlameL, cel, a, footClear, spinY,
                                    new Vector3(R * 1.15f, H * 1.35f, R * 1.15f), f, seed);
                            DrawNow(flame, FlameCoreL, cel, b, footClear, spinR,
                                    new Vector3(R * 0.85f, H * 1.1f, R * 0.85f), f, seed + 2f);
                            if (now >= nextA)
                            {
                                nextA = now + 0.07f / rate;
                                Vector2 c2 = UnityEngine.Random.insideUnitCircle.normalized * R * 0.55f;
                                Vector3 dd = new Vector3(c2.x, 0f, c2.y);
                                ref Piece vln = ref Add(needle, NeedleL, cel, b,
                                           ground + dd
                                               + Vector3.up * H * UnityEngine.Random.Range(0.1f, 0.9f),
                                           Along(Vector3.up + dd), new Vector3(0.06f, 0.06f, 0.5f),
                                           new Vector3(0.02f, 0.02f, 0.2f), 0.35f);
                                vln.vel = Vector3.up * 3f + dd * 2f; vln.ease = 1f;
                            }
                            break;
                    }
                    // Resets the fade pair before yielding, so effects drawn by other code in
                    // between are not faded.
                    auraSee = 1f; auraCut = 0f; first = false;
                    yield return null;
                }
            }
            finally
            {
                // Resets the fade pair again, frees the aura slot and drops the entry. If the body
                // is gone, its entry stays in the table until the table is cleared.
                auraSee = 1f; auraCut = 0f;
                auras = Mathf.Max(0, auras - 1);
                if (body != null) auraUntil.Remove(body);
            }
        }

        /// <summary>
        /// Maps each body to the time its aura ends. An entry exists only while a run is going, and
        /// that is what makes a second Aura call a renewal.
        /// </summary>
        private static readonly Dictionary<Transform, float> auraUntil = new Dictionary<Transform, float>();

        /// <summary>A lightning leg between two points.</summary>
        private static void Bolt(Vector3 from, Vector3 to, Color col, bool cel, float width)
        {
            // Needs the bolt mesh and a length of at least 0.05. Thickness is width / 0.12,
            // clamped to 0.4 to 4. For example, width 0.1 gives 0.83, so the cross-section is L ×
            // 0.42. s0 equals s1, so the bolt never grows, and a random roll about its arm varies
            // the shape.
            Vector3 d = to - from;
            float L = d.magnitude;
            if (L < 0.05f || MC_CelKit.bolt == null) return;
            float fat = Mathf.Clamp(width / 0.12f, 0.4f, 4f);
            Vector3 s = new Vector3(L * 0.5f * fat, L * 0.5f * fat, L);
            Add(MC_CelKit.bolt, BoltL, cel, col, from,
                Along(d) * Quaternion.Euler(0, 0, UnityEngine.Random.value * 360f),
                s, s, UnityEngine.Random.Range(0.08f, 0.15f)).outFrom = 0.5f;
        }

        /// <summary>An explosion: a spike burst, a ball and a ring, flames thrown upward, flying
        /// needles, and a crown when it is near the ground.</summary>
        public static void Blast(Vector3 at, float radius, Color col)
        {
            // The cel choice comes from MC_FxStyle.CelHere rather than from a family.
            if (!On || float.IsNaN(at.x)) return;
            bool cel = MC_FxStyle.CelHere;
            radius = Mathf.Clamp(radius, 0.4f, 15f);
            float det = MC_FxBudget.Detail(at);
            Color hot = Hot(col, 0.65f);
            ref Piece burst = ref Add(urchin, SpikeL, cel, hot, at, UnityEngine.Random.rotation,
                       Vector3.one * radius * 0.8f, Vector3.one * radius * 3.4f, 0.26f);
            burst.outFrom = 0.3f; burst.ease = 4f;
            ref Piece b = ref Add(MC_CelKit.ball, BallL, cel, col, at, UnityEngine.Random.rotation,
                       Vector3.one * radius * 0.5f, Vector3.one * radius * 1.7f, 0.34f);
            b.outFrom = 0.25f; b.ease = 4f;
            ref Piece r = ref Add(torus, TorusL, cel, hot, at, Quaternion.Euler(90f, 0f, 0f),
                       Vector3.one * radius * 0.4f, Vector3.one * radius * 1.9f, 0.34f);
            r.billboard = true;
            r.outFrom = 0.3f; r.ease = 4f;
            // Flames thrown outward and upward:
            int devils = Mathf.RoundToInt(Mathf.Clamp(5f + radius, 5f, 10f) * det);
            for (int i = 0; i < devils; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // Forces every flame direction upward: the vertical part becomes |y| × 0.8 + 0.15
                // before normalizing, so flames are thrown outward and up.
                d.y = Mathf.Abs(d.y) * 0.8f + 0.15f;
                d.Normalize();
                float h = radius * UnityEngine.Random.Range(1.2f, 2.1f);
                float w = radius * UnityEngine.Random.Range(0.45f, 0.8f);
                Quaternion up = YAlong(d) * Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
                ref Piece bf = ref Add(flame, FlameL, cel, col, at, up,
                           new Vector3(w * 0.5f, h * 0.25f, w * 0.5f), new Vector3(w, h, w),
                           UnityEngine.Random.Range(0.4f, 0.6f));
                bf.vel = d * (radius * 0.6f); bf.outFrom = 0.3f; bf.ease = 4f;
                // Every other flame gets a hot core, which lives 0.36 s and moves with it.
                if (i % 2 == 0)
                {
                    ref Piece bc = ref Add(flame, FlameCoreL, cel, hot, at, up,
                               new Vector3(w * 0.3f, h * 0.2f, w * 0.3f),
                               new Vector3(w * 0.65f, h * 0.8f, w * 0.65f), 0.36f);
                    bc.vel = d * (radius * 0.6f); bc.outFrom = 0.25f; bc.ease = 4f;
                }
            }
            int sparks = MC_FxBudget.Particles(
                Mathf.Clamp((int)(8f + radius * 3f), 8, 22), at);
            for (int i = 0; i < sparks; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                float L = radius * UnityEngine.Random.Range(0.4f, 0.9f);
                ref Piece nd = ref Add(needle, NeedleL, cel, hot, at + d * (radius * 0.3f), Along(d),
                           new Vector3(radius * 0.08f, radius * 0.08f, L), new Vector3(0, 0, L * 0.4f),
                           UnityEngine.Random.Range(0.25f, 0.45f));
                // Needles fly out at 4 to 8 × radius per second with gravity −6, so they arc down.
                nd.vel = d * (radius * UnityEngine.Random.Range(4f, 8f)); nd.gravity = -6f;
                nd.ease = 1.5f;
            }
            Vector3 ground = MC_PFx.Ground(at);
            // A crown only when the blast is less than 0.8 × radius above the ground.
            if (at.y - ground.y < radius * 0.8f) Crown(ground, col, radius * 1.15f, cel);
        }

        /// <summary>A jet: a flame fan along the direction, with a hot core.</summary>
        public static void Jet(Vector3 origin, Vector3 dir, float reach, float angleDeg,
                               Color col, float seconds)
        {
            // A zero direction or NaN origin starts nothing. Reach, angle and seconds are clamped
            // before the run.
            if (!On || dir.sqrMagnitude < 1e-6f || float.IsNaN(origin.x)) return;
            Go(JetRun(origin, dir.normalized, Mathf.Clamp(reach, 0.5f, 40f),
                      Mathf.Clamp(angleDeg, 8f, 80f), col, Mathf.Clamp(seconds, 0.15f, 6f),
                      MC_FxStyle.CelHere));
        }

        private static IEnumerator JetRun(Vector3 origin, Vector3 dir, float reach,
                                          float angle, Color col, float seconds, bool cel)
        {
            float start = Time.time, seed = UnityEngine.Random.value * 7f;
            // The fan's width is 2 × reach × tan(half angle), clamped to 0.3 to reach. Reach 10 at
            // 30° gives about 5.36.
            float wide = Mathf.Clamp(2f * reach * Mathf.Tan(angle * 0.5f * Mathf.Deg2Rad), 0.3f, reach);
            Color hot = Hot(col, 0.65f);
            Quaternion aim = YAlong(dir);
            while (Time.time < start + seconds)
            {
                float age = Time.time - start;
                // The same fade as auras: eroded over the first 0.12 s and the last 0.2 s, never
                // past 0.9.
                float f = Mathf.Clamp01(Mathf.Max(1f - age / 0.12f, 1f - (start + seconds - Time.time) / 0.2f)) * 0.9f;
                // The flame's length grows in over the first 0.15 s.
                float grow = Mathf.Clamp01(age / 0.15f);
                float flicker = 1f + Mathf.Sin(Time.time * 26f) * 0.06f;
                Quaternion spin = Quaternion.Euler(0f, Time.time * 260f, 0f);
                DrawNow(flame, FlameL, cel, col, origin, aim * spin,
                        new Vector3(wide * flicker, reach * 1.15f * grow, wide * flicker),
                        f, seed);
                // The core turns the opposite way through the inverted spin, so the two layers
                // shear against each other.
                DrawNow(flame, FlameCoreL, cel, hot, origin,
                        aim * Quaternion.Inverse(spin),
                        new Vector3(wide * 0.65f, reach * 0.95f * grow * flicker, wide * 0.65f),
                        f, seed + 2f);
                yield return null;
            }
        }

        /// <summary>A wind gust: a forward cone, rings and streaks, fading on its own.</summary>
        public static void Wind(Vector3 origin, Vector3 dir, float reach, float angleDeg,
                                Color col, float power)
        {
            // Everything is spawned at once into the pool, so the gust plays out and fades without
            // a coroutine.
            if (!On || dir.sqrMagnitude < 1e-6f || float.IsNaN(origin.x)) return;
            bool cel = MC_FxStyle.CelHere;
            dir.Normalize();
            reach = Mathf.Clamp(reach, 1f, 60f);
            float ang = Mathf.Clamp(angleDeg, 8f, 80f) * 0.5f * Mathf.Deg2Rad;
            // The spread is 2 × reach × tan(half angle), clamped to 0.5 to 1.2 × reach.
            float spread = Mathf.Clamp(2f * reach * Mathf.Tan(ang), 0.5f, reach * 1.2f);
            Color pale = A(Hot(col, 0.7f), 0.7f);
            Quaternion aim = Along(dir);
            ref Piece w = ref Add(cone, ConeL, cel, pale, origin, aim,
                       new Vector3(spread * 0.3f, spread * 0.3f, reach * 0.25f),
                       new Vector3(spread, spread, reach), 0.38f);
            w.outFrom = 0.3f; w.ease = 3.5f;
            Quaternion yal = YAlong(dir);
            // Bands are 2 + 1.5 × power, rounded and clamped to 2 to 5. Power 1 gives 3.5, which
            // RoundToInt takes to 4.
            int bands = Mathf.Clamp(Mathf.RoundToInt(2f + power * 1.5f), 2, 5);
            for (int i = 0; i < bands; i++)
            {
                float f = (i + 1f) / bands;
                float rr = spread * 0.5f * f;
                ref Piece b = ref Add(torus, TorusL, cel, pale,
                         origin + dir * (reach * 0.1f * i),
                         yal,
                         Vector3.one * rr * 0.35f, Vector3.one * rr * 1.1f, 0.42f);
                // Later bands start 0.04 s apart, begin further out and travel faster, so the
                // rings fan out along the gust.
                b.vel = dir * (reach * 1.8f * f); b.start += i * 0.04f;
                b.outFrom = 0.4f;
            }
            int streaks = MC_FxBudget.Particles(Mathf.Clamp((int)(6f + power * 5f), 6, 18), origin);
            for (int i = 0; i < streaks; i++)
            {
                // Each streak's direction is jittered by the tangent of the half angle, so streaks
                // stay roughly inside the cone.
                Vector3 d = (dir + UnityEngine.Random.insideUnitSphere * Mathf.Tan(ang)).normalized;
                float L = reach * UnityEngine.Random.Range(0.12f, 0.3f);
                ref Piece ag = ref Add(needle, NeedleL, cel, pale,
                           origin + d * reach * UnityEngine.Random.Range(0f, 0.2f), Along(d),
                           new Vector3(0.08f, 0.08f, L), new Vector3(0.02f, 0.02f, L * 1.5f),
                           UnityEngine.Random.Range(0.25f, 0.4f));
                ag.vel = d * reach * UnityEngine.Random.Range(2f, 3.2f); ag.ease = 1f;
            }
        }

        /// <summary>A spike: a crown of ice climbing out of the ground, with splinters flung
        /// out from its base.</summary>
        public static void Frost(Vector3 ground, float scale, float life, float delay)
        {
            if (!On || float.IsNaN(ground.x)) return;
            bool cel = MC_FxStyle.CelHere;
            scale = Mathf.Clamp(scale, 0.3f, 8f);
            life = Mathf.Clamp(life, 0.4f, 12f);
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            // Grows from the ground up, so the base stays on it.
            ref Piece sp = ref Add(crown, CrownL, cel, Ice, ground, rot,
                     new Vector3(scale * 0.5f, scale * 0.05f, scale * 0.5f),
                     new Vector3(scale * 1.1f, scale * 1.3f, scale * 1.1f), life);
            // Ease 14 makes the crown shoot up almost at once: by 10 percent of its life it is
            // about 77 percent grown. It holds until 85 percent of its life. The delay moves its
            // start later.
            sp.start += delay; sp.ease = 14f; sp.outFrom = 0.85f;
            // splinters out from the base, falling back down
            for (int i = 0; i < 6; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // The vertical part is made positive and lifted by 0.3, so splinters fly up and
                // out before gravity −9 brings them down.
                d.y = Mathf.Abs(d.y) + 0.3f;
                float sz = scale * UnityEngine.Random.Range(0.06f, 0.14f);
                ref Piece sh = ref Add(shard, RockL, cel, Ice,
                         ground + Vector3.up * 0.2f,
                         UnityEngine.Random.rotation,
                         Vector3.one * sz, Vector3.one * sz * 0.5f, 0.7f);
                // Splinters share the crown's delay, so they burst out as it appears.
                sh.start += delay;
                sh.vel = d.normalized * scale * UnityEngine.Random.Range(2f, 4f);
                sh.gravity = -9f;
                sh.spinAxis = UnityEngine.Random.onUnitSphere;
                sh.spin = 400f;
                sh.ease = 1f;
            }
        }

        /// <summary>Ash on the ground: a patch, a mound that settles flat, and drifting chips.</summary>
        public static void Ash(Vector3 at, float radius)
        {
            if (!On || float.IsNaN(at.x)) return;
            bool cel = MC_FxStyle.CelHere;
            radius = Mathf.Clamp(radius, 0.4f, 12f);
            Vector3 ground = MC_PFx.Ground(at) + Vector3.up * 0.05f;
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            // The patch spreads from 0.3 to 1.3 × radius over 1.3 s; outFrom is set through the
            // reference Add returns.
            Add(disc, AshL, cel, AshCol, ground, rot,
                new Vector3(radius * 0.3f, 1f, radius * 0.3f),
                new Vector3(radius * 1.3f, 1f, radius * 1.3f), 1.3f).outFrom = 0.6f;
            // a mound over it that spreads and settles flat
            ref Piece mound = ref Add(crown, AshL, cel, AshCol, ground, rot,
                new Vector3(radius * 0.9f, radius * 0.7f, radius * 0.9f),
                new Vector3(radius * 1.15f, radius * 0.05f, radius * 1.15f), 0.9f);
            // The mound flattens from 0.7 to 0.05 × radius tall while widening, with a short
            // fade-in.
            mound.inFrac = 0.12f; mound.ease = 1.3f; mound.outFrom = 0.6f;
            int dust = MC_FxBudget.Particles(10, at);
            for (int i = 0; i < dust; i++)
            {
                Vector2 c = UnityEngine.Random.insideUnitCircle * radius;
                float s = UnityEngine.Random.Range(0.05f, 0.14f);
                ref Piece p = ref Add(shard, RockL, cel,
                         AshCol * UnityEngine.Random.Range(0.6f, 1.1f),
                         ground + new Vector3(c.x, UnityEngine.Random.Range(0f, radius * 0.5f), c.y),
                         UnityEngine.Random.rotation,
                         Vector3.one * s, Vector3.one * s * 0.3f, UnityEngine.Random.Range(0.8f, 1.4f));
                // As with the other chips, the random factor scaled alpha, so it is reset.
                p.tint.a = 1f; // solid keeps the colour as authored
                p.vel = Vector3.up * UnityEngine.Random.Range(0.4f, 1.3f)
                      + UnityEngine.Random.insideUnitSphere * 0.5f;
                p.spinAxis = UnityEngine.Random.onUnitSphere; p.spin = 140f;
                p.ease = 1f; p.outFrom = 0.45f;
            }
        }

        /// <summary>One frame of a beam between two points: twisted ribbons along it, bands
        /// running down it, spikes at both ends, a cone at the head and a few needles.</summary>
        public static void BeamTick(Vector3 a, Vector3 b, float width, Color col,
                                    MC_FxStyle.Family fam = MC_FxStyle.Family.Solid)
        {
            // Draws one frame only, so the caller must call it every frame for as long as the beam
            // lasts. Only the needles thrown from the head outlive the frame.
            if (!On || float.IsNaN(a.x) || float.IsNaN(b.x)) return;
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.3f) return;
            bool cel = Cel(fam);
            d /= len;
            width = Mathf.Clamp(width, 0.1f, 12f);
            float time = Time.time;
            Color hot = Hot(col, 0.65f);
            Quaternion beam = Along(d);
            // The helices roll 900° per second about the beam's arm.
            Quaternion helixUp = Quaternion.AngleAxis(-time * 900f, Vector3.forward);
            // the second helix is turned half round against the first
            Quaternion tailUp = helixUp * Quaternion.Euler(0f, 0f, 180f);
            // the beam is split into up to 14 equal ticks, each a pair of helices
            float pitch = width * 5f;
            // Pitch starts at 5 × width; the tick count is ceil(length / pitch) clamped to 1 to
            // 14, and the pitch is then stretched to fit exactly. Length 12 at width 0.5 gives 5
            // ticks of 2.4; a length of 100 hits the cap of 14 ticks of about 7.14.
            int ticks = Mathf.Clamp(Mathf.CeilToInt(len / pitch), 1, 14);
            pitch = len / ticks;
            Vector3 ticksz = new Vector3(width * 1.7f, width * 1.7f, pitch);
            Vector3 tipsz = new Vector3(width * 1.35f, width * 1.35f, pitch);
            for (int i = 0; i < ticks; i++)
            {
                Vector3 p = a + d * (pitch * i);
                // The seed steps 0.37 per tick, so the pattern differs along the beam.
                DrawNow(helix, RibbonAddL, cel, col, p, beam * helixUp, ticksz, 0f, i * 0.37f);
                DrawNow(helix, RibbonAddL, cel, hot, p, beam * tailUp, tipsz, 0f, i * 0.37f + 3f);
            }
            // Bands running along the beam, widest in the middle of their run.
            Quaternion beamYaw = YAlong(d);
            for (int i = 0; i < 3; i++)
            {
                // Three bands, a third of a cycle apart, run from a to b 1.6 times a second. Each
                // is widest, at 1.8 × width, mid-run, and erodes by |f − 0.5| × 1.2: none in the
                // middle, 0.6 at the ends.
                float f = Mathf.Repeat(time * 1.6f + i / 3f, 1f);
                float r = width * (0.9f + 0.9f * Mathf.Sin(f * Mathf.PI));
                DrawNow(torus, TorusL, cel, hot, a + d * (len * f), beamYaw,
                        new Vector3(r, r * 2f, r),
                        Mathf.Abs(f - 0.5f) * 1.2f, i);
            }
            // spinning spikes at both ends, and a cone at the head
            Quaternion spin = Quaternion.Euler(
                time * 420f,
                time * 310f,
                0f);
            float glow = 1f + Mathf.Sin(time * 34f) * 0.1f;
            // Spiked balls at both ends turn opposite ways: 3.2 × width at the source, 4.6 × width
            // at the head, both pulsing ±10 percent.
            DrawNow(urchin, SpikeL, cel, hot, a, spin, Vector3.one * width * 3.2f * glow, 0f, 1);
            DrawNow(urchin, SpikeL, cel, hot, b,
                    Quaternion.Inverse(spin), Vector3.one * width * 4.6f * glow, 0f, 2);
            DrawNow(cone, ConeL, cel, A(hot, 0.8f), b + d * (width * 0.5f), Along(-d),
                    new Vector3(width * 4f, width * 4f, width * 3f) * glow, 0f, 3);
            // and a needle thrown back from the head every other frame
            if (UnityEngine.Time.frameCount % 2 == 0)
            {
                // The frameCount test above throws a needle every other frame. Its direction
                // points back toward the source with a wide random spread.
                Vector3 di = (-d + UnityEngine.Random.insideUnitSphere * 1.2f).normalized;
                float L = width * UnityEngine.Random.Range(0.8f, 1.8f);
                ref Piece ag = ref Add(needle, NeedleL, cel,
                           UnityEngine.Random.value < 0.4f ? hot : col, b,
                           Along(di), new Vector3(width * 0.15f, width * 0.15f, L),
                           new Vector3(0, 0, L * 0.4f),
                           UnityEngine.Random.Range(0.2f, 0.35f));
                ag.vel = di * (width * UnityEngine.Random.Range(6f, 12f)); ag.ease = 1.4f;
            }
        }
        #endregion

        #region Direct calls

        /// <summary>
        /// Maps each Form to a mesh and a look. Ring, and any value not listed, gives the torus.
        /// Ball takes MC_CelKit.ball, which can be null, in which case nothing is drawn.
        /// </summary>
        private static void FormOf(Form f, out Mesh mesh, out Look look)
        {
            switch (f)
            {
                case Form.Cone: mesh = cone; look = ConeL; break;
                case Form.Vortex: mesh = vortex; look = RibbonAddL; break;
                case Form.Column: mesh = column; look = ColumnL; break;
                case Form.Disc: mesh = disc; look = DiscL; break;
                case Form.Ball: mesh = MC_CelKit.ball; look = BallL; break;
                case Form.Needle: mesh = needle; look = NeedleL; break;
                case Form.Helix: mesh = helix; look = RibbonAddL; break;
                case Form.Flame: mesh = flame; look = FlameL; break;
                default: mesh = torus; look = TorusL; break;
            }
        }

        /// <summary>
        /// Ring is the default value 0 and has no case of its own in FormOf.
        /// </summary>
        public enum Form
        {
            Ring, Cone, Vortex, Column, Disc, Ball, Needle, Helix, Flame
        }

        /// <summary>
        /// One effect mesh through the shared pool: linear move, scale and spin over its life, eased.
        /// </summary>
        public static void Shape(Form f, Vector3 pos, Quaternion rot, Vector3 s0, Vector3 s1,
                                 float life, Color col, Vector3 vel = default(Vector3),
                                 float spin = 0f, float delay = 0f)
        {
            // Life is clamped to 0.05 to 8 s. Defaults are fade from 35 percent of life and ease
            // 3. A negative delay counts as zero. Spin below 0.01 degrees per second is ignored;
            // otherwise the piece turns about its own up axis.
            if (!On || float.IsNaN(pos.x)) return;
            FormOf(f, out Mesh mesh, out Look look);
            ref Piece p = ref Add(mesh, look, MC_FxStyle.CelHere, col, pos, rot, s0, s1,
                                  Mathf.Clamp(life, 0.05f, 8f));
            p.vel = vel;
            p.outFrom = 0.35f;
            p.ease = 3f;
            p.start += Mathf.Max(0f, delay);
            if (Mathf.Abs(spin) > 0.01f)
            {
                p.spinAxis = Vector3.up;
                p.spin = spin;
            }
        }

        /// <summary>
        /// One mesh drawn this frame at a fade level, with no life of its own.
        /// </summary>
        public static void ShapeNow(Form f, Vector3 pos, Quaternion rot, Vector3 scale,
                                    Color col, float fade, float seed = 0f)
        {
            // Draws only this frame, with fade used as erosion. Nothing enters the pool, so the
            // caller must repeat the call each frame.
            if (!On || float.IsNaN(pos.x)) return;
            FormOf(f, out Mesh mesh, out Look look);
            if (mesh != null)
                DrawNow(mesh, look, MC_FxStyle.CelHere, col, pos, rot, scale,
                        fade, seed);
        }

        /// <summary>
        /// A punch for anything that hits: a ring growing out fast. Cheap enough for a jab.
        /// </summary>
        public static void Boom(Vector3 at, Vector3 dir, float radius, Color col, float life = 0.35f)
        {
            // A zero direction leaves the ring unturned. On is checked inside Shape, so nothing is
            // drawn when the effects are off.
            Quaternion rot = dir.sqrMagnitude > 1e-6f ? YAlong(dir.normalized) : Quaternion.identity;
            Shape(Form.Ring, at, rot, Vector3.one * radius * 0.25f, Vector3.one * radius,
                  life, A(Hot(col, 0.6f), 0.85f));
        }

        #endregion
        #region Plumbing

        /// <summary>Draws every live piece late in the frame, after the game's own update has
        /// settled, so a drawn piece sits where the body ended up.</summary>
        private class Runner : MonoBehaviour
        {
            /// <summary>
            /// Created once and kept across scenes by DontDestroyOnLoad. It runs every coroutine
            /// and draws the pool in LateUpdate.
            /// </summary>
            private static Runner instance;
            public static Runner Ensure()
            {
                if (instance == null)
                {
                    var go = new GameObject("UCPP_SigFx");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<Runner>();
                    // On any scene load, additive ones included, the pool is emptied and every
                    // running effect is stopped, so nothing keeps pointing at objects from the old
                    // scene.
                    SceneManager.sceneLoaded += delegate
                    { ClearAll(); instance.StopAllCoroutines(); };
                }
                return instance;
            }

            private void LateUpdate()
            {
                // An exception in DrawAll is passed to MC_Debug.Caught, and the next frame tries
                // again.
                try { DrawAll(); }
                catch (Exception ex) { MC_Debug.Caught("signature effects", ex); }
            }
        }

        /// <summary>
        /// Retires every piece and zeroes the counters, the dressed set and the aura table
        /// directly, rather than waiting for each stopped run's finally block.
        /// </summary>
        private static void ClearAll()
        {
            for (int i = 0; i < Capacity; i++)
            {
                pieces[i].alive = false;
                pieces[i].follow = null;
            }
            live = 0;
            auras = 0;
            dresses = 0;
            dressed.Clear();
            auraUntil.Clear();
        }

        private static void Go(IEnumerator run)
        {
            // Every run goes through the wrapper below, so an exception ends only that effect.
            Runner.Ensure().StartCoroutine(Safe(run));
        }

        /// <summary>
        /// Steps the inner iterator by hand. C# forbids a yield return inside a try block that has
        /// a catch, so only MoveNext and Current are inside the try, and the yield sits outside it.
        /// An exception is logged and ends the run; otherwise each value the inner run yields is
        /// passed on to Unity.
        /// </summary>
        private static IEnumerator Safe(IEnumerator run)
        {
            while (true)
            {
                object current;
                try { if (!run.MoveNext()) break; current = run.Current; }
                catch (Exception ex) { MC_Debug.Caught("signature effect", ex); yield break; }
                yield return current;
            }
        }
        #endregion
    }
}
