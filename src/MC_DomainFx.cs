using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace GarneNo
{
    /// <summary>
    /// Themed domain environments, built from primitives, prop cards and bundled models inside a
    /// shell dome.
    /// </summary>
    public static class MC_DomainFx
    {
        /// <summary>
        /// The shrine model's scale per unit of domain radius, 1/27.
        /// </summary>
        const float ShrineScalePerRadius = 0.037037037f;
        /// <summary>
        /// The fraction of the radius the shrine model stands behind the cast.
        /// </summary>
        const float ShrineBack = 0.5f;

        static MC_KitRunner R => MC_AbilityKit.Runner;

        // A white disc with a feathered rim, for the floor and glow quads.
        static Texture2D discTex;
        public static Texture2D DiscTex
        {
            get
            {
                if (discTex != null) return discTex;
                // Mipmapped, so Apply below also builds the lower mip levels.
                var t = new Texture2D(128, 128, TextureFormat.RGBA32, true);
                t.hideFlags = HideFlags.HideAndDontSave;
                t.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        // d is the distance from the texture centre in units of the disc radius: 0
                        // at the centre, 1 at the inscribed edge, and above 1 in the corners.
                        float d = new Vector2(x - 63.5f, y - 63.5f).magnitude / 63.5f;
                        // Alpha is 1 up to d 0.96 and falls linearly to 0 at d 1, a feather about
                        // 2.5 pixels wide. The corners clamp to 0.
                        t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) / 0.04f)));
                    }
                t.Apply(); return discTex = t;
            }
        }

        // Sharing one material per colour keeps a themed domain down to a couple of draw calls.
        static Material solid, opaque;
        static Material Solid => solid ?? (solid = MC_FxPlus.Mat(Texture2D.whiteTexture, false));
        // An opaque material for solid themed blocks.
        static Material Opaque
        {
            get
            {
                if (opaque == null)
                {
                    opaque = new Material(Shader.Find("Hidden/Internal-Colored"));
                    // One/Zero blending, depth writes and queue 2000 (Unity's geometry queue) make
                    // this a plain opaque material. Colour comes per renderer through _Color, so
                    // every block shares this one material.
                    opaque.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    opaque.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    opaque.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                    opaque.SetInt("_ZWrite", 1);
                    opaque.renderQueue = 2000;
                    opaque.hideFlags = HideFlags.HideAndDontSave;
                }
                return opaque;
            }
        }
        // A filled ground disc rather than a ring outline, so its edge is the same feathered disc
        // as the shell and the whole thing reads as one closed space.
        static Mesh discMesh;
        static Mesh DiscMesh
        {
            get
            {
                if (discMesh != null) return discMesh;
                var verts = new List<Vector3> { Vector3.zero };
                var cols = new List<Color> { Color.white };
                // 769 vertices: the centre plus 12 rings of 64. Ring r, segment i sits at index 1
                // + (r - 1) * 64 + i.
                const int rings = 12, segs = 64;
                for (int r = 1; r <= rings; r++)
                {
                    float t = r / (float)rings;
                    for (int i = 0; i < segs; i++)
                    {
                        float a = i / (float)segs * Mathf.PI * 2f;
                        verts.Add(new Vector3(Mathf.Cos(a) * t, 0, Mathf.Sin(a) * t));
                        // Only the outermost ring is transparent, so the fade runs across the last
                        // twelfth of the radius.
                        cols.Add(new Color(1, 1, 1, r == rings ? 0 : 1));
                    }
                }
                var tris = new List<int>();
                for (int i = 0; i < segs; i++)
                { tris.Add(0); tris.Add(1 + (i + 1) % segs); tris.Add(1 + i); }
                for (int r = 1; r < rings; r++)
                {
                    int inner = 1 + (r - 1) * segs, outer = 1 + r * segs;
                    for (int i = 0; i < segs; i++)
                    {
                        int n = (i + 1) % segs;
                        tris.Add(inner + i); tris.Add(inner + n); tris.Add(outer + i);
                        tris.Add(inner + n); tris.Add(outer + n); tris.Add(outer + i);
                    }
                }
                discMesh = new Mesh { name = "MC_DomainDisc" };
                discMesh.SetVertices(verts);
                discMesh.SetColors(cols);
                // Maps the unit disc onto [0, 1] with its centre at (0.5, 0.5), so square floor
                // art covers the disc.
                discMesh.SetUVs(0, verts.ConvertAll(p => new Vector2(p.x * 0.5f + 0.5f, p.z * 0.5f + 0.5f)));
                discMesh.SetTriangles(tris, 0);
                discMesh.RecalculateBounds();
                discMesh.hideFlags = HideFlags.HideAndDontSave;
                return discMesh;
            }
        }

        /// <summary>True for domains that get a themed environment instead of the generic one.</summary>
        public static bool Themed(string name)
        {
            // These exact, case-sensitive names must match the cases in Build and PaintKey. A name
            // missing here makes Build return null.
            return name == "Infinite Void" || name == "Malevolent Shrine"
                || name == "Coffin of the Iron Mountain" || name == "Self-Embodiment of Perfection"
                || name == "Chimera Shadow Garden" || name == "Idle Death Gamble" || name == "Deadly Sentencing"
                || name == "Horizon of the Captivating Skandha" || name == "Custom Domain";
        }

        public static MC_DomainScene Build(string name, MC_AbilityCtx c, Vector3 ground, float radius,
                                           float seconds, Color colour, Func<bool> broken, MC_DomainClash clash)
        {
            // Unthemed names build nothing, and the caller gets null.
            if (!Themed(name)) return null;
            var go = new GameObject("MC_Domain_" + name);
            go.transform.position = ground;
            var s = go.AddComponent<MC_DomainScene>();
            // These are set before the builder runs because builders read scene.seconds at build
            // time for effect lifetimes.
            s.seconds = seconds; s.broken = broken; s.clash = clash; s.fullRadius = radius; s.colour = colour;
            // The flattened opposite of the caster's facing. Without a rig the scene builds as if
            // the caster faced +z.
            Vector3 back = c != null && c.data != null && c.data.mainRig != null
                ? -MC_AnimeKit.Flat(c.data.mainRig.transform.forward) : Vector3.back;
            switch (name)
            {
                case "Infinite Void": InfiniteVoid(s, go.transform, radius, c); break;
                case "Malevolent Shrine": Shrine(s, go.transform, radius, back); break;
                case "Coffin of the Iron Mountain": Volcano(s, go.transform, radius); break;
                case "Chimera Shadow Garden": Garden(s, go.transform, radius); break;
                case "Idle Death Gamble": Parlour(s, go.transform, radius); break;
                case "Deadly Sentencing": Court(s, go.transform, radius, back); break;
                case "Horizon of the Captivating Skandha": Beach(s, go.transform, radius, back); break;
                case "Custom Domain": Custom(s, go.transform, radius, c, colour); break;
                // Self-Embodiment of Perfection has no case of its own and lands here, as would
                // any other themed name without a case.
                default: Hands(s, go.transform, radius); break;
            }
            // Painting must run after the builder. It finds the shell and floor by their object
            // names among the renderers the builder just made, so run first it would find nothing.
            Paint(go.transform, name);
            return s;
        }

        // The art key of each themed domain.
        static string PaintKey(string name)
        {
            switch (name)
            {
                case "Infinite Void": return "void";
                case "Malevolent Shrine": return "shrine";
                case "Coffin of the Iron Mountain": return "volcano";
                case "Chimera Shadow Garden": return "garden";
                case "Idle Death Gamble": return "parlour";
                case "Deadly Sentencing": return "court";
                case "Horizon of the Captivating Skandha": return "beach";
                case "Self-Embodiment of Perfection": return "hands";
                default: return null;
            }
        }

        /// <summary>Paints a cast domain's shell and floor with its bundled sky and floor art.</summary>
        static void Paint(Transform root, string name)
        {
            string key = PaintKey(name);
            // Custom Domain has no art key and keeps its generated look.
            if (key == null) return;
            string skyTag = "dom_" + key + "_sky", floorTag = "dom_" + key + "_floor";
            // The kit's own sky art comes first, then the bundled one.
            Texture2D sky = MC_Kits3Domain.Sky(key)
                ?? (MC_FxMat.Has(skyTag) ? MC_FxMat.Tex(skyTag) : null);
            // Without bundled art the generated sky and floor stay as they are.
            Texture2D floor = MC_FxMat.Has(floorTag) ? MC_FxMat.Tex(floorTag) : null;
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // When a bundled set supplies its own floor, the floor art is skipped and only the
                // shell is painted.
                bool replaceFloor = (key == "void" && MC_DomainSets.Has("void_floor"))
                    || (key == "shrine" && MC_DomainSets.Has("shrine_water"))
                    || (key == "hands" && MC_DomainSets.Has("hands_floor"));
                Texture2D tex = r.name == "MC_DomainShell" ? sky
                    : (r.name == "MC_DomainFloor" && !replaceFloor ? floor : null);
                if (tex == null) continue;
                if (r.name == "MC_DomainShell")
                {
                    // The sky map wraps around the dome.
                    tex.wrapMode = TextureWrapMode.Repeat;
                    // Swap the shell's mesh for the sky dome the map is laid out for.
                    var mf = r.GetComponent<MeshFilter>(); var sphere = mf.sharedMesh;
                    // A copy, so a later Destroy or swap never touches the shared SkyDome.
                    mf.sharedMesh = UnityEngine.Object.Instantiate(MC_FxPlus.SkyDome);
                    // The replaced mesh is always a per-domain copy made by Shell or ShrineModels,
                    // so destroying it frees only this domain's mesh.
                    if (sphere != null) UnityEngine.Object.Destroy(sphere);
                    // Covered by its map now, so the whole sky can come back rather than faint.
                    var fade = r.GetComponent<MC_DomainFade>();
                    // Min only lowers the film. A shell already below 0.15 keeps its value.
                    if (fade != null) fade.film = Mathf.Min(fade.film, 0.15f);
                }
                var mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                // Tint stores the colour's alpha unhalved, so this reads back the alpha the
                // builder tinted with. A shell tinted at 0.88 is painted at 0.9, one at 0.96 keeps
                // 0.96, and a renderer never tinted (alpha near 0) is painted at 1.
                float strength = mpb.GetColor("_TintColor").a;
                // Its own material, so painting it does not change the shared one of other domains.
                var mat = MC_OwnedMaterial.On(r.gameObject, new Material(Solid));
                mat.mainTexture = tex;
                r.sharedMaterial = mat;
                // The art's own colour, at the strength the domain was tuned with.
                Tint(r, new Color(1f, 1f, 1f, strength > 0.01f ? Mathf.Max(strength, 0.9f) : 1f));
            }
        }

        /// <summary>The shell: a hemisphere of colour around the ground.</summary>
        static MeshRenderer Shell(MC_DomainScene scene, Transform root, float radius, Color colour)
        {
            var g = new GameObject("MC_DomainShell");
            g.transform.SetParent(root, false);
            // The dome is squashed to 0.8 of the radius in height. OnDome applies the same 0.8 so
            // its points stay under this shell.
            g.transform.localScale = new Vector3(radius, radius * 0.8f, radius);
            var mf = g.AddComponent<MeshFilter>();
            // Each domain gets its own copy of the dome because Paint and ShrineModels destroy the
            // shell's mesh when they swap it. Destroying the shared Dome would break every later
            // domain.
            mf.sharedMesh = UnityEngine.Object.Instantiate(MC_FxPlus.Dome);
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Solid;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Tint(mr, colour);
            var f = g.AddComponent<MC_DomainFade>();
            f.scene = scene; f.shell = true;
            // Dark shells keep more of their film than light ones.
            f.film = colour.grayscale < 0.15f ? 0.45f : 0.08f;
            // The shield is added here, so a domain built without a shell gets no shield either.
            MC_DomainShield.Add(root, radius, colour);
            return mr;
        }

        static MeshRenderer Floor(MC_DomainScene scene, Transform root, float radius, Color colour)
        {
            var g = new GameObject("MC_DomainFloor");
            g.transform.SetParent(root, false);
            // Flat layers are stacked at small heights to keep them apart: floor 0.04, floor glow
            // 0.06, mirror, lava and grid pieces 0.07, rim 0.08.
            g.transform.localPosition = Vector3.up * 0.04f;
            g.transform.localScale = new Vector3(radius, 1, radius);
            var mf = g.AddComponent<MeshFilter>();
            // A copy for the same reason as the shell's: the shared DiscMesh must outlive every
            // domain.
            mf.sharedMesh = UnityEngine.Object.Instantiate(DiscMesh);
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Solid;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Tint(mr, colour);
            var f = g.AddComponent<MC_DomainFade>();
            f.scene = scene; f.shell = false;
            return mr;
        }

        static Transform Block(Transform parent, PrimitiveType type, Vector3 localPos, Vector3 scale,
                               Color colour, Vector3 euler = default)
        {
            var g = GameObject.CreatePrimitive(type);
            // Scenery keeps no collider, so it cannot obstruct units. Destroy takes effect at the
            // end of the frame.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.name = "MC_DomainPart";
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            g.transform.localScale = scale;
            g.transform.localRotation = Quaternion.Euler(euler);
            var mr = g.GetComponent<MeshRenderer>();
            // All blocks share Opaque. Each block's colour lives in its own property block.
            mr.sharedMaterial = Opaque;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_Color", colour);
            mr.SetPropertyBlock(mpb);
            return g.transform;
        }

        static bool CardsReady => MC_FxMat.Bundled("UCPP/Cutout") != null;

        /// <summary>
        /// A game prop as a flat clipped-sprite card standing on the ground. Returns null until the
        /// Cutout shader and the prop texture have both arrived, so callers fall back to geometry.
        /// </summary>
        static GameObject Card(Transform parent, string tex, Vector3 localPos, float height, Color tint,
                               bool mirror = false, float sway = 0f)
        {
            var shader = MC_FxMat.Bundled("UCPP/Cutout");
            if (shader == null || !MC_FxMat.Has(tex)) return null;
            var t = MC_FxMat.Tex(tex);
            // Like Paint's sky, this changes the texture asset for every user of it.
            t.wrapMode = TextureWrapMode.Clamp;
            // Width keeps the texture's aspect, so a 512x256 prop at height 2 is 4 wide. Max(1, …)
            // guards a zero-height texture.
            float width = height * t.width / Mathf.Max(1f, t.height);
            var g = new GameObject("MC_DomainCard");
            g.transform.SetParent(parent, false);
            // Lifted by half its height so the card's base stands at localPos.
            g.transform.localPosition = localPos + Vector3.up * height * 0.5f;
            g.transform.localScale = new Vector3(width, height, 1f);
            g.AddComponent<MeshFilter>().sharedMesh = MC_FxPlus.Quad;
            var mr = g.AddComponent<MeshRenderer>();
            var mat = MC_OwnedMaterial.On(g, new Material(shader));
            mat.mainTexture = t;
            mat.SetColor("_Color", tint);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The card turns to meet the camera so it reads from any angle, and sways if asked.
            var up = g.AddComponent<MC_UprightBillboard>();
            up.mirror = mirror; up.sway = sway;
            return g;
        }

        public static void Tint(Renderer r, Color c)
        {
            var mpb = new MaterialPropertyBlock();
            // Only the rgb is halved. Alpha passes through unchanged, which is what Paint later
            // reads back as the tuned strength. The fresh block replaces every property the
            // renderer's previous block held.
            mpb.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a));
            r.SetPropertyBlock(mpb);
        }

        /// <summary>A flat glowing ring at the dome's base, the domain boundary read.</summary>
        static void Rim(Transform root, float radius, Color colour)
        {
            var l = MC_FxPlus.MakeLoop("MC_DomainRim", colour, 0.3f, 72);
            l.transform.SetParent(root, false);
            // Local space, so the ring follows root and its points are in root's units.
            l.useWorldSpace = false;
            for (int i = 0; i < 72; i++)
            {
                float a = i / 72f * Mathf.PI * 2f;
                l.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0.08f, Mathf.Sin(a) * radius));
            }
        }

        static Vector3 OnDome(float radius, float minHeight = 0.15f)
        {
            var d = UnityEngine.Random.onUnitSphere;
            // Folds the direction into the upper half and lifts its height into [minHeight, 1]
            // before renormalising, so no point lands at or below the floor. With the default
            // 0.15, a horizontal direction gets y 0.15.
            d.y = Mathf.Abs(d.y) * (1 - minHeight) + minHeight;
            d = d.normalized;
            // The 0.8 matches the shell's vertical scale, keeping points under the dome.
            return new Vector3(d.x * radius, d.y * radius * 0.8f, d.z * radius);
        }

        /// <summary>A fixed glow or sprite that turns to face the camera.</summary>
        static MC_FxAnim Fixed(Transform parent, Texture tex, Color c, Vector3 localPos, float size)
        {
            var p = MC_FxPlus.Piece("MC_DomainGlow", MC_FxPlus.Quad, tex, c, parent.position,
                Quaternion.identity, 1000);
            // SetParent keeps the values as local ones, so the position is set again in the
            // parent's space.
            p.transform.SetParent(parent, false);
            p.transform.localPosition = localPos;
            p.billboard = true;
            p.angle = UnityEngine.Random.value * 360f;
            // from equals to, so the size never animates.
            p.from = p.to = Vector3.one * size;
            p.inFrac = p.outFrac = 0.0005f;
            return p;
        }

        /// <summary>
        /// A glow lying flat on the ground rather than billboarding. Billboarding forward along the
        /// camera ray degenerates exactly when a caster is directly in front of you, which is where
        /// the domain builds, so anything at your feet is built flat instead.
        /// </summary>
        static MC_FxAnim FlatGlow(Transform root, Color c, float size)
        {
            var p = MC_FxPlus.Piece("MC_DomainFloorGlow", MC_FxPlus.Quad, MC_FxPlus.GlowTex, c, root.position,
                Quaternion.Euler(90f, 0f, 0f), 1000);
            // SetParent keeps the values as local ones, so position and rotation are set again in
            // root's space.
            p.transform.SetParent(root, false);
            p.transform.localPosition = Vector3.up * 0.06f;
            p.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            p.from = p.to = Vector3.one * size;
            p.inFrac = p.outFrac = 0.0005f;
            return p;
        }

        /// <summary>The Infinite Void: deep space, stars and a core that grows with the domain.</summary>
        static void InfiniteVoid(MC_DomainScene scene, Transform root, float radius, MC_AbilityCtx c)
        {
            scene.ambient = new Color(0.10f, 0.12f, 0.28f);
            scene.fog = new Color(0.01f, 0.01f, 0.04f);
            Shell(scene, root, radius, new Color(0.005f, 0.006f, 0.025f, 0.96f));
            var floor = Floor(scene, root, radius, new Color(0.01f, 0.012f, 0.03f, 0.97f));
            Rim(root, radius, new Color(0.85f, 0.9f, 1f));

            // The cast's own team matters here: the domain overloads everyone except them, so the
            // void has to know which team is "them".
            bool hasTeam = c != null && c.data != null;
            // When hasTeam is false the team is never compared, so the overload below hits every
            // living unit inside.
            var team = hasTeam ? c.data.team : Team.Team1;
            Vector3 back = c != null && c.data != null && c.data.mainRig != null
                ? -MC_AnimeKit.Flat(c.data.mainRig.transform.forward) : Vector3.back;
            // Local to the domain. With radius 20 the heart sits 8 behind the cast and 7 up.
            Vector3 heart = back * radius * 0.4f + Vector3.up * radius * 0.35f;

            // A bundled void set replaces the generated galaxy and moves the heart.
            bool honored = MC_DomainSets.Void(scene, root, radius, back, floor, out Vector3 honoredHeart);
            if (honored) heart = honoredHeart;

            // Faint nebula glows high on the dome, behind the heart.
            for (int i = 0; i < (honored ? 0 : 10); i++)
            {
                var col = i % 3 == 0 ? new Color(0.5f, 0.25f, 0.95f, 0.22f)
                        : i % 3 == 1 ? new Color(0.2f, 0.4f, 1f, 0.22f)
                                     : new Color(0.9f, 0.4f, 0.8f, 0.14f);
                var n = Fixed(root, MC_FxPlus.GlowTex, col, OnDome(radius * 0.62f), radius * UnityEngine.Random.Range(0.3f, 0.5f));
                n.pulse = 0.2f; n.pulseSpeed = UnityEngine.Random.Range(0.4f, 1.1f);
            }
            // A broad band of faint starlight across the dome.
            for (int i = 0; i < 9; i++)
            {
                var star = Fixed(root, MC_HeroFx.Starfield, new Color(0.85f, 0.9f, 1f, 0.6f),
                    OnDome(radius * 0.7f), radius * 0.45f);
                star.pulse = 0.08f; star.pulseSpeed = 1.2f;
            }
            // The stars: many small points on the dome.
            for (int i = 0; i < 200; i++)
            {
                var col = Color.Lerp(Color.white, new Color(0.6f, 0.75f, 1f), UnityEngine.Random.value);
                var s = Fixed(root, MC_FxPlus.GlowTex, col, OnDome(radius * 0.9f, 0.04f),
                    UnityEngine.Random.Range(0.06f, 0.24f));
                s.pulse = UnityEngine.Random.Range(0.2f, 0.9f);
                s.pulseSpeed = UnityEngine.Random.Range(2f, 7f);
            }

            // The void's core: a galaxy behind the cast, unless the kit supplies its own.
            float diskRadius = radius * 0.55f;
            if (!honored && !MC_Kits3Domain.Void(root, radius, heart, radius * 0.24f))
                Fixed(root, MC_HeroFx.Galaxy, new Color(0.75f, 0.85f, 1f, 0.9f),
                    heart, diskRadius).spin = 6f;

            // The watching eye at the core.
            float eyeSize = radius * 0.24f;
            // The eye object is made even when a set is honored, because onGrown still orbits
            // around it. Only the MC_VoidEye visual is skipped.
            var eye = new GameObject("MC_VoidEye");
            eye.transform.SetParent(root, false);
            eye.transform.localPosition = heart;
            if (!honored)
            {
                // A larger violet galaxy turning the other way behind the core.
                var low = Fixed(root, MC_HeroFx.Galaxy, new Color(0.6f, 0.35f, 1f, 0.55f),
                    heart, diskRadius * 1.25f);
                low.spin = -4f; low.angle = 90f;
                // A soft glow over the core.
                var lowGlow = Fixed(root, MC_FxPlus.GlowTex, new Color(0.7f, 0.8f, 1f, 0.5f),
                    heart, diskRadius * 0.8f);
                lowGlow.pulse = 0.15f; lowGlow.pulseSpeed = 1.2f;
                eye.AddComponent<MC_VoidEye>().size = eyeSize;
                // A mirrored galaxy lying flat on the floor below the core.
                var mirror = MC_FxPlus.Piece("MC_VoidMirror", MC_FxPlus.Quad, MC_HeroFx.Galaxy,
                    new Color(0.6f, 0.7f, 1f, 0.35f), root.position, Quaternion.Euler(90f, 0, 0), 1000);
                mirror.transform.SetParent(root, false);
                mirror.transform.localPosition = new Vector3(heart.x, 0.07f, heart.z);
                mirror.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                mirror.from = mirror.to = Vector3.one * diskRadius * 1.1f;
                mirror.inFrac = mirror.outFrac = 0.0005f;
                mirror.spin = 6f;
            }
            var floorGlow = FlatGlow(root, new Color(0.75f, 0.85f, 1f, honored ? 0.12f : 0.3f), radius * 0.9f);
            floorGlow.pulse = 0.2f; floorGlow.pulseSpeed = 2f;

            scene.onGrown = () =>
            {
                if (!honored) MC_FxPlus.Orbit(eye.transform, new Color(0.85f, 0.92f, 1f), scene.seconds, 2, eyeSize * 0.75f, 0.8f, true);
                // With a honored set the orbit follows the domain radius (0.36 r) instead of the
                // eye's size.
                MC_FxPlus.Orbit(eye.transform, Color.white, scene.seconds, 26, honored ? radius * 0.36f : eyeSize * 0.62f, 1.6f, false);
                MC_CombatHud.Tint(new Color(0.15f, 0.2f, 0.5f), scene.seconds);
            };
            // Rays and streaming stars, ripples over the floor and a periodic overload of enemies.
            float nextRipple = 0f, nextFlood = 0f;
            scene.tick = (g, r) =>
            {
                // Rays of energy from sky toward the heart, so there is light "above".
                Vector3 heartWorld = g + heart * (r / Mathf.Max(0.01f, radius));
                for (int i = 0; i < 3; i++)
                {
                    var aim = (UnityEngine.Random.onUnitSphere + Vector3.up * 0.2f).normalized;
                    Vector3 a = heartWorld + aim * r * UnityEngine.Random.Range(0.1f, 0.3f);
                    Vector3 b = heartWorld + aim * r * UnityEngine.Random.Range(0.45f, 0.75f);
                    // A ray is dropped when its end is within 0.3 of the floor, outside the space
                    // the scene owns, or more than 0.85 r from the centre.
                    if (b.y < g.y + 0.3f || !scene.Owns(b) || (b - g).magnitude > r * 0.85f) continue;
                    MC_FxPlus.Beam(new[] { a, b }, new Color(0.85f, 0.92f, 1f, 0.7f), 0.05f, 0.35f, 0.9f);
                }
                // Stars streaming in toward the heart.
                Vector3 from = g + OnDome(r * 0.92f, 0.05f);
                if (scene.Owns(from))
                    MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, heartWorld, 0.85f) },
                        new Color(0.85f, 0.92f, 1f, 0.6f), 0.1f, 0.45f, 0.85f);

                // Sweeping wave of energy over the floor.
                if (Time.time >= nextRipple)
                {
                    nextRipple = Time.time + 0.7f;
                    var off = UnityEngine.Random.insideUnitCircle * r * 0.8f;
                    Vector3 wc = g + new Vector3(off.x, 0.08f, off.y);
                    if (scene.Owns(wc))
                        MC_FxPlus.Shockwave(wc, 0.2f, 2.4f, new Color(0.7f, 0.8f, 1f, 0.2f), 1.6f);
                }
                // Overload anyone caught in the void for a moment.
                if (Time.time >= nextFlood)
                {
                    nextFlood = Time.time + 1f;
                    foreach (var oth in MC_PFx.Units())
                        if (MC_PFx.Alive(oth) && (!hasTeam || oth.team != team)
                            && Vector3.ProjectOnPlane(oth.mainRig.position - g, Vector3.up).magnitude < r
                            && scene.Owns(oth.mainRig.position))
                            MC_HeroKits.Overload(oth, 1.1f);
                }
            };
            // The tick runs every 0.05 s for the rays and streams. The ripple (0.7 s) and overload
            // (1 s) gate themselves on Time.time.
            scene.tickEvery = 0.05f;
        }

        /// <summary>The Malevolent Shrine: red and black, skulls, the World Cutting Slash raining.</summary>
        static void Shrine(MC_DomainScene scene, Transform root, float radius, Vector3 back)
        {
            scene.ambient = new Color(0.45f, 0.08f, 0.08f);
            scene.fog = new Color(0.25f, 0.02f, 0.03f);
            var shell = Shell(scene, root, radius, new Color(0.20f, 0.02f, 0.03f, 0.88f));
            var floor = Floor(scene, root, radius, new Color(0.02f, 0.05f, 0.09f, 0.95f));
            Rim(root, radius, new Color(0.95f, 0.12f, 0.1f));

            for (int i = 0; i < 12; i++)
            {
                float a = i / 12f * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius * 0.9f + Vector3.up * radius * 0.08f;
                var g = Fixed(root, MC_FxPlus.GlowTex, new Color(0.9f, 0.08f, 0.05f, 0.4f), p, radius * 0.55f);
                g.pulse = 0.3f; g.pulseSpeed = 1.2f + i * 0.1f;
            }

            // The shrine is the bundled model where it exists, scaled to the domain and set
            // further back; the primitives remain as the fallback when it is absent.
            bool hasModel = MC_Models.Has("shrine");
            // The model scales at 1/27 per unit of radius, so a radius of 27 gives scale 1. The
            // clamp holds it at 0.3 below radius 8.1 and at 1.6 above radius 43.2. The primitive
            // shrine scales at 1/16, so there radius 16 gives 1.
            float shrineScale = hasModel ? Mathf.Clamp(radius * ShrineScalePerRadius, 0.3f, 1.6f)
                                         : Mathf.Clamp(radius / 16f, 0.35f, 1.6f);
            var shrine = new GameObject("MC_Shrine");
            shrine.transform.SetParent(root, false);
            // The model stands half the radius behind the cast, the primitives 0.38 of it. If the
            // model is reported present but fails to spawn, the fallback below is still built at
            // the model's scale and distance.
            shrine.transform.localPosition = back * radius * (hasModel ? ShrineBack : 0.38f);
            // Turned to face -back, so its front looks toward the centre and the cast.
            shrine.transform.localRotation = Quaternion.LookRotation(-back);
            shrine.transform.localScale = Vector3.one * shrineScale;
            var t = shrine.transform;
            var red = new Color(0.5f, 0.07f, 0.06f, 1f);
            var redDark = new Color(0.32f, 0.04f, 0.04f, 1f);
            var black = new Color(0.08f, 0.05f, 0.06f, 1f);
            var white = new Color(0.92f, 0.88f, 0.8f, 1f);
            // Where the glow sits over the shrine.
            Vector3 glowAt = new Vector3(0, 2.6f, -1.6f);
            float glowSize = 4.5f;
            var rippleColour = new Color(0.45f, 0.6f, 0.8f, 0.25f);
            if (hasModel && ShrineModels(root, radius, back, t, shrineScale, shell, floor))
            {
                // Over the model the glow sits higher and the ripples turn red.
                glowAt = new Vector3(0, 8.2f, 1.2f);
                glowSize = 5.5f;
                rippleColour = new Color(0.9f, 0.3f, 0.25f, 0.2f);
            }
            else if (CardsReady && MC_FxMat.Has("prop_shrine"))
            {
                // The game's own shrine art, with its skulls, standing where the fallback builds
                // the primitive shrine.
                var art = new Color(1f, 0.92f, 0.92f, 1f);
                Card(t, "prop_shrine", Vector3.zero, 10f, art);
                Card(t, "prop_skulls", new Vector3(-3.4f, 0, -2.6f), 1.6f, art);
                Card(t, "prop_skulls", new Vector3(3.4f, 0, -2.6f), 1.5f, art, mirror: true);
                Card(t, "prop_skulls", new Vector3(0, 0, -3.6f), 1.1f, art);
            }
            else
            {
                // A raised platform of steps.
                Block(t, PrimitiveType.Cube, new Vector3(0, 0.3f, 0), new Vector3(7f, 0.6f, 5f), black);
                Block(t, PrimitiveType.Cube, new Vector3(0, 0.75f, -0.3f), new Vector3(6f, 0.3f, 4f), redDark);
                // Pillars.
                for (int i = 0; i < 6; i++)
                {
                    float px = Mathf.Lerp(-2.4f, 2.4f, (i % 3) / 2f);
                    float pz = i < 3 ? -1.5f : 1.5f;
                    Block(t, PrimitiveType.Cube, new Vector3(px, 2.5f, pz), new Vector3(0.42f, 3.6f, 0.42f), red);
                }
                // The shrine body with its eaves.
                Block(t, PrimitiveType.Cube, new Vector3(0, 4.45f, 0), new Vector3(8f, 0.45f, 5.6f), black);
                Block(t, PrimitiveType.Cube, new Vector3(0, 4.3f, -2.85f), new Vector3(8.2f, 0.25f, 0.5f), black, new Vector3(-25, 0, 0));
                Block(t, PrimitiveType.Cube, new Vector3(0, 5.2f, 0), new Vector3(5.4f, 1.1f, 3.8f), red);
                Block(t, PrimitiveType.Cube, new Vector3(0, 6f, 0), new Vector3(6.6f, 0.4f, 4.6f), black);
                Block(t, PrimitiveType.Cube, new Vector3(0, 6.7f, 0), new Vector3(3.2f, 0.9f, 2.2f), red);
                Block(t, PrimitiveType.Cube, new Vector3(0, 7.3f, 0), new Vector3(4.2f, 0.32f, 3f), black);
                // A row of teeth along the eaves and the steps, and two horns.
                for (int i = 0; i < 9; i++)
                {
                    float sx = Mathf.Lerp(-2.2f, 2.2f, i / 8f);
                    Block(t, PrimitiveType.Cube, new Vector3(sx, 4f, -2.2f), new Vector3(0.22f, 0.5f, 0.14f), white, new Vector3(0, 0, 45));
                    Block(t, PrimitiveType.Cube, new Vector3(sx, 1.15f, -2.2f), new Vector3(0.22f, 0.5f, 0.14f), white, new Vector3(0, 0, 45));
                }
                Block(t, PrimitiveType.Capsule, new Vector3(-1.4f, 8.1f, 0), new Vector3(0.28f, 0.8f, 0.28f), white, new Vector3(0, 0, 28));
                Block(t, PrimitiveType.Capsule, new Vector3(1.4f, 8.1f, 0), new Vector3(0.28f, 0.8f, 0.28f), white, new Vector3(0, 0, -28));
                // A crowd of skulls around the base.
                for (int i = 0; i < 18; i++)
                {
                    float sx = UnityEngine.Random.Range(-3.4f, 3.4f), sz = UnityEngine.Random.Range(-3.2f, -2.6f);
                    float ss = UnityEngine.Random.Range(0.25f, 0.42f);
                    Block(t, PrimitiveType.Sphere, new Vector3(sx, ss * 0.5f + UnityEngine.Random.Range(0, 0.3f), sz),
                        new Vector3(ss, ss * 0.9f, ss), white);
                }
            }
            // A red glow and a pulsing star over the shrine.
            var glow = Fixed(t, MC_FxPlus.GlowTex, new Color(1f, 0.1f, 0.05f, 1f), glowAt, glowSize);
            // The star is pushed 0.2 further along z on the same side as the glow's offset.
            var d = Fixed(t, MC_FxPlus.StarTex, new Color(1f, 0.3f, 0.2f, 0.8f), glowAt + new Vector3(0, 0, glowAt.z > 0 ? 0.2f : -0.2f), glowSize * 0.66f);
            d.pulse = 0.5f; d.pulseSpeed = 5f;

            // Red flames high on the dome.
            for (int i = 0; i < 6; i++)
            {
                var f = Fixed(root, MC_FxPlus.GlowTex, new Color(0.6f, 0.02f, 0.04f, 0.3f), OnDome(radius * 0.9f, 0.5f), radius * 0.8f);
                f.pulse = 0.25f; f.pulseSpeed = 0.8f + i * 0.2f;
            }

            scene.onGrown = () => MC_CombatHud.Tint(new Color(0.5f, 0.05f, 0.05f), scene.seconds);
            glow.pulse = 0.4f; glow.pulseSpeed = 3f;
            // The World Cutting Slash rains down in waves.
            bool ripple = false;
            scene.tick = (g, r) =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var off = UnityEngine.Random.insideUnitCircle * r * 0.85f;
                    Vector3 at = g + new Vector3(off.x, 0.15f + UnityEngine.Random.Range(0f, 1.6f), off.y);
                    if (!scene.Owns(at)) continue;
                    var dir = Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up) * Vector3.forward;
                    var up = UnityEngine.Random.value < 0.6f ? Vector3.up : Vector3.Cross(dir, Vector3.up).normalized;
                    float len = UnityEngine.Random.Range(1.2f, 2.6f);
                    MC_SlashVary.Arc(MC_SlashVary.Look.Thin, null, at - dir * len * 0.6f, dir, up, len, 110f,
                        new Color(1f, 0.15f, 0.12f), 0.3f, 0.22f);
                    MC_HeroKits.InkSlash(at, len * 1.4f, UnityEngine.Random.value * 360f,
                        new Color(0.06f, 0.01f, 0.02f, 0.85f), 0.30f);
                    // A streak of dark ink lands with it.
                    var flat = new Vector3(at.x, g.y + 0.06f, at.z);
                    var perp = Vector3.Cross(dir, Vector3.up);
                    MC_FxPlus.Beam(new[] { flat - perp * len * 0.5f, flat + perp * len * 0.5f },
                        new Color(0.35f, 0.02f, 0.02f, 0.8f), 0.08f, 2.5f, 0.5f);
                }
                // An occasional straight blood slash across the ground.
                if (UnityEngine.Random.value < 0.12f)
                {
                    var off = UnityEngine.Random.insideUnitCircle * r * 0.8f;
                    Vector3 at = g + new Vector3(off.x, 0, off.y);
                    if (scene.Owns(at))
                    {
                        var dir = Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up) * Vector3.forward * UnityEngine.Random.Range(0.8f, 1.8f);
                        MC_HeroFx.Cut(at - dir, at + dir, new Color(0.3f, 0.02f, 0.03f, 0.9f), 0.15f);
                    }
                }
                ripple = !ripple;
                if (ripple)
                {
                    var off = UnityEngine.Random.insideUnitCircle * r * 0.85f;
                    Vector3 at = g + new Vector3(off.x, 0.05f, off.y);
                    if (scene.Owns(at))
                        MC_FxPlus.Shockwave(at, 0.2f, 1.6f, rippleColour, 1.2f);
                }
            };
            scene.tickEvery = 0.12f;
        }

        /// <summary>Where the shrine's own models are present, the shrine is the model layout
        /// instead of the primitives: the shrine, the pool or bundled set around it, two torii
        /// framing its reach, a ring of skull clusters, and its own sky mesh.
        /// Returns false when the shrine model itself is missing so the primitives stand in.</summary>
        static bool ShrineModels(Transform root, float radius, Vector3 back, Transform shrine,
                                 float s, MeshRenderer shell, MeshRenderer floor)
        {
            // This is the only failure return. Once the shrine model is spawned, the rest is
            // optional and the method returns true.
            if (MC_Models.Spawn("shrine", shrine) == null) return false;
            var dim = new Color(0.6f, 0.22f, 0.22f, 0.6f);
            bool honored = MC_DomainSets.Shrine(root, radius, back, s, floor, dim);
            // A honored set takes the pool's place, so the pool is spawned only without a set.
            var pool = honored ? null : MC_Models.Spawn("shrine_pool", root);
            if (pool != null)
            {
                // The pool lies flat on the ground across the domain.
                pool.transform.localPosition = Vector3.up * 0.03f;
                // 0.985 of the radius keeps the pool's edge just inside the rim.
                pool.transform.localScale = new Vector3(radius * 0.985f, 1f, radius * 0.985f);
                Tint(floor, new Color(0.25f, 0.01f, 0.02f, 0.25f));
            }
            bool hasSet = honored || pool != null;
            // The shrine reflected in the ground below it.
            if (hasSet) Mirror("shrine", root, shrine.localPosition, shrine.localRotation, s, dim, 15f);

            // Two torii at the fringe, on the cast's side, turned in toward the centre.
            var side = Vector3.Cross(Vector3.up, back).normalized;
            for (int i = -1; i <= 1; i += 2)
            {
                // Behind the cast at 0.3 r and 0.42 r to each side, so with radius 20 each torii
                // stands 6 back and 8.4 out.
                Vector3 at = back * radius * 0.3f + side * i * radius * 0.42f;
                Quaternion rot = Quaternion.LookRotation(-at.normalized);
                var torii = MC_Models.Spawn("torii", root);
                // A missing torii skips only that one.
                if (torii == null) continue;
                torii.transform.localPosition = at;
                torii.transform.localRotation = rot;
                torii.transform.localScale = Vector3.one * s * 1.05f;
                if (hasSet) Mirror("torii", root, at, rot, s * 1.05f, dim, 8.5f);
            }

            // A ring of skull clusters around the approach, standing on the ground.
            for (int i = 0; i < 12; i++)
            {
                float a = (i / 12f + UnityEngine.Random.Range(-0.03f, 0.03f)) * Mathf.PI * 2f;
                var skulls = MC_Models.Spawn(i % 2 == 0 ? "skulls_a" : "skulls_b", root);
                // Here one missing skull model ends the whole ring, even if the other variant
                // exists.
                if (skulls == null) break;
                skulls.transform.localPosition = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius
                    * UnityEngine.Random.Range(0.78f, 0.92f);
                skulls.transform.localRotation = Quaternion.Euler(0, UnityEngine.Random.value * 360f, 0);
                skulls.transform.localScale = Vector3.one * s * UnityEngine.Random.Range(0.9f, 1.4f);
            }

            // The domain's own sky mesh, where it can be read.
            var sky = MC_Models.SharedMesh("shrine_sky");
            // Only a readable mesh is used; otherwise the dome shell stays.
            if (sky != null && sky.isReadable && shell != null)
            {
                var mf = shell.GetComponent<MeshFilter>();
                var previous = mf.sharedMesh;
                mf.sharedMesh = UnityEngine.Object.Instantiate(sky);
                if (previous != null) UnityEngine.Object.Destroy(previous);
                Tint(shell, new Color(1f, 1f, 1f, 0.97f));
            }
            return true;
        }

        /// <summary>A dimmed copy of a spawned shrine model reflected through the ground, fading
        /// out over the given height. The copy is dropped when it cannot be reflected.</summary>
        static void Mirror(string model, Transform root, Vector3 at, Quaternion rot, float scale,
                           Color tint, float fadeHeight)
        {
            var copy = MC_Models.Spawn(model, root);
            if (copy == null) return;
            copy.name = "MC_Reflection_" + model;
            copy.transform.localPosition = at;
            copy.transform.localRotation = rot;
            copy.transform.localScale = Vector3.one * scale;
            // A copy that cannot be reflected would stand as a second model, so it is destroyed.
            if (!MC_Models.Reflect(copy, tint, fadeHeight)) UnityEngine.Object.Destroy(copy);
        }

        /// <summary>Iron Mountain: a crater around an erupting caldera, lava and ash raining down.</summary>
        static void Volcano(MC_DomainScene scene, Transform root, float radius)
        {
            scene.ambient = new Color(0.6f, 0.25f, 0.1f);
            scene.fog = new Color(0.3f, 0.1f, 0.04f);
            Shell(scene, root, radius, new Color(0.12f, 0.05f, 0.03f, 0.93f));
            Floor(scene, root, radius, new Color(0.13f, 0.065f, 0.04f, 0.96f));
            Rim(root, radius, new Color(1f, 0.45f, 0.1f));

            // The crater walls: jagged angular blocks forming a caldera ring around the vent.
            var wall = new Color(0.17f, 0.1f, 0.07f, 1f);
            var wallHi = new Color(0.10f, 0.06f, 0.05f, 1f);
            // Radius 10 gives scale 1. The clamp to 0.6–2 means only radii from 6 to 20 change it.
            float scale = Mathf.Clamp(radius / 10f, 0.6f, 2f);
            for (int i = 0; i < 16; i++)
            {
                float a = i / 16f * 360f + UnityEngine.Random.Range(-8f, 8f);
                var d = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward;
                float r = radius * UnityEngine.Random.Range(0.8f, 0.93f);
                float h = UnityEngine.Random.Range(1.8f, 4.5f) * scale;
                // Centred at 0.4 of its height, so a tenth of each block sits below the ground and
                // the tilt leaves no gap at the base.
                Block(root, PrimitiveType.Cube, d * r + Vector3.up * h * 0.4f,
                    new Vector3(UnityEngine.Random.Range(1f, 2.2f), h, UnityEngine.Random.Range(1f, 2.2f)),
                    i % 2 == 0 ? wall : wallHi,
                    new Vector3(UnityEngine.Random.Range(-15f, 15f), a, UnityEngine.Random.Range(-15f, 15f)));
            }
            // The glowing lava at the centre of the crater.
            var heart = FlatGlow(root, new Color(1f, 0.35f, 0.05f, 0.45f), radius * 1.8f);
            heart.pulse = 0.35f; heart.pulseSpeed = 2f;

            // Long lava streaks radiating from the vent, lasting the whole domain.
            for (int i = 0; i < 12; i++)
            {
                var at = Quaternion.AngleAxis(i * 30f + UnityEngine.Random.Range(-12f, 12f), Vector3.up) * Vector3.forward;
                var pts = new List<Vector3>();
                for (int k = 0; k <= 6; k++)
                    pts.Add(root.position + at * radius * (0.1f + k * 0.13f) +
                        Vector3.Cross(Vector3.up, at) * UnityEngine.Random.Range(-0.6f, 0.6f) + Vector3.up * 0.07f);
                // Lives 0.5 s past the domain.
                var flame = MC_FxPlus.BeamPiece(pts.ToArray(), new Color(1f, 0.5f, 0.1f), 0.4f, scene.seconds + 0.5f, 0.15f);
                flame.thinTo = 1f;
                var core = MC_FxPlus.BeamPiece(pts.ToArray(), new Color(1f, 0.9f, 0.6f), 0.12f, scene.seconds + 0.5f, 0.15f);
                core.thinTo = 1f;
            }
            // A few columns of smoke climbing from the rim over the domain's life.
            scene.onGrown = () =>
            {
                for (int i = 0; i < 5; i++)
                {
                    var g = new GameObject("MC_VolcanoSmoke");
                    g.transform.SetParent(root, false);
                    // Five columns 72° apart, a full turn, at 0.8 r and 2 up.
                    g.transform.localPosition = Quaternion.AngleAxis(i * 72f, Vector3.up) * Vector3.forward * radius * 0.8f + Vector3.up * 2f;
                    MC_FxPlus.Puffs(g.transform, new Color(0.18f, 0.14f, 0.12f, 0.6f), scene.seconds, 10f, 3f, 3f);
                }
            };
            // Lava bursts erupting at random places in the domain.
            scene.tick = (g, r) =>
            {
                var off = UnityEngine.Random.insideUnitCircle * r * 0.85f;
                Vector3 at = g + new Vector3(off.x, 0, off.y);
                // A spot the scene does not own skips this tick entirely.
                if (!scene.Owns(at)) return;
                // A short shot of lava jetting straight up from the ground.
                MC_FxPlus.Pillar(at, new Color(1f, 0.42f, 0.05f), 0.7f, UnityEngine.Random.Range(4f, 9f), 0.9f);
                MC_FxPlus.Streaks(at + Vector3.up * 0.5f, new Color(1f, 0.6f, 0.15f), 22, 11f, 0.8f, 0.14f, 1.4f);
                // Debris bursting outward from the same spot.
                MC_Vfx.Burst(at + Vector3.up * 0.3f, new Color(0.25f, 0.12f, 0.08f, 1f),
                             8, 8f, 0.25f, 1.2f, 1.6f, 0.4f);
                MC_FxPlus.Shockwave(at, 0.2f, 2.5f, new Color(1f, 0.45f, 0.1f, 0.7f), 0.5f);
                MC_Feel.Flicker(at + Vector3.up, new Color(1f, 0.45f, 0.1f), false, 0.9f, 10f);
            };
            scene.tickEvery = 0.3f;
            // A steady rain of embers over the whole domain.
            var rain = new GameObject("MC_VolcanoEmbers");
            rain.transform.SetParent(root, false);
            MC_Vfx.Stream(rain.transform, new Color(1f, 0.5f, 0.1f), 80f, scene.seconds, 0.1f, 1.5f, -0.1f, radius * 0.8f);
        }

        /// <summary>The Chimera Shadow Garden: a dark shadow pool ringed by shadow beasts, with
        /// ripples and reaching shadows rising from the floor.</summary>
        static void Garden(MC_DomainScene scene, Transform root, float radius)
        {
            scene.ambient = new Color(0.14f, 0.16f, 0.26f);
            scene.fog = new Color(0.02f, 0.03f, 0.06f);
            Shell(scene, root, radius, new Color(0.03f, 0.04f, 0.08f, 0.95f));
            Floor(scene, root, radius, new Color(0.01f, 0.015f, 0.03f, 0.97f));
            Rim(root, radius, new Color(0.3f, 0.42f, 0.95f));

            // Shadow beasts around the rim: the game's art where present, else dark shapes with glowing eyes.
            var shadow = new Color(0.02f, 0.02f, 0.035f, 1f);
            for (int i = 0; i < 9; i++)
            {
                float a = i / 9f * 360f + UnityEngine.Random.Range(-10f, 10f);
                var at = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * radius * UnityEngine.Random.Range(0.7f, 0.88f);
                float size = UnityEngine.Random.Range(1.2f, 2.6f);
                string prop = i % 3 == 0 ? "prop_toad" : i % 3 == 1 ? "prop_beast_a" : "prop_beast_b";
                // The Card call runs only when cards are ready. A missing shader or prop texture
                // still returns null, which falls back to the primitive beast.
                if (!CardsReady || Card(root, prop, at - Vector3.up * 0.3f, size * 1.7f, Color.white,
                        mirror: UnityEngine.Random.value < 0.5f) == null)
                {
                    var body = Block(root, PrimitiveType.Capsule, at + Vector3.up * size * 0.25f,
                        new Vector3(0.9f, size * 0.6f, 1.4f), shadow, new Vector3(UnityEngine.Random.Range(-20f, 20f), a + 90f, 0f));
                    Block(body, PrimitiveType.Sphere, new Vector3(0f, 0.9f, 0.35f), new Vector3(0.8f, 0.5f, 0.9f), shadow);
                    Fixed(root, MC_FxPlus.GlowTex, new Color(0.45f, 0.6f, 1f, 0.9f), at + Vector3.up * (size * 0.55f + 0.2f), 0.25f);
                }
            }
            var pool = FlatGlow(root, new Color(0.2f, 0.3f, 0.7f, 0.25f), radius * 1.9f);
            pool.pulse = 0.25f; pool.pulseSpeed = 1.2f;

            // Ripples across the shadow, and now and then a shadow reaching up out of it.
            scene.tick = (g, r) =>
            {
                var off = UnityEngine.Random.insideUnitCircle * r * 0.9f;
                Vector3 at = g + new Vector3(off.x, 0.07f, off.y);
                if (!scene.Owns(at)) return;
                MC_FxRework.Ring(at, Vector3.up, new Color(0.45f, 0.6f, 1f, 0.45f), 0.2f, 2.2f, 1f);
                if (UnityEngine.Random.value < 0.35f)
                {
                    Vector3 top = at + Vector3.up * UnityEngine.Random.Range(1.5f, 3f) + UnityEngine.Random.insideUnitSphere * 0.4f;
                    MC_FxPlus.Beam(new[] { at, Vector3.Lerp(at, top, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.4f, top },
                        new Color(0.02f, 0.02f, 0.05f, 0.95f), 0.22f, 0.8f, 0.2f);
                }
            };
            scene.tickEvery = 0.2f;
        }

        /// <summary>The Idle Death Gamble parlour. Neon lights on a dark dome, with rings of chips
        /// around the walls.</summary>
        static void Parlour(MC_DomainScene scene, Transform root, float radius)
        {
            scene.ambient = new Color(0.35f, 0.25f, 0.42f);
            scene.fog = new Color(0.08f, 0.03f, 0.1f);
            Shell(scene, root, radius, new Color(0.06f, 0.02f, 0.1f, 0.93f));
            Floor(scene, root, radius, new Color(0.08f, 0.05f, 0.12f, 0.97f));
            Rim(root, radius, new Color(1f, 0.85f, 0.2f));

            var neon = new[] { new Color(1f, 0.2f, 0.5f), new Color(0.2f, 0.9f, 1f), new Color(1f, 0.85f, 0.2f),
                               new Color(0.5f, 1f, 0.3f), new Color(0.8f, 0.3f, 1f), new Color(1f, 0.5f, 0.1f) };
            // 46 lights cycle through the 6 neon colours.
            for (int i = 0; i < 46; i++)
            {
                var g = Fixed(root, MC_FxPlus.GlowTex, neon[i % neon.Length], OnDome(radius * 0.97f, 0.1f),
                              UnityEngine.Random.Range(0.6f, 1.4f));
                g.pulse = 0.5f; g.pulseSpeed = UnityEngine.Random.Range(3f, 8f);
            }
            // Rings of chips around the walls.
            for (int band = 0; band < 3; band++)
                for (int i = 0; i < 24; i++)
                {
                    // Each band is turned 7° further than the one below it.
                    float a = i / 24f * 360f + band * 7f;
                    var at = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * radius * 0.93f
                        + Vector3.up * (1.2f + band * 1.1f);
                    Block(root, PrimitiveType.Sphere, at, Vector3.one * 0.18f, new Color(0.9f, 0.9f, 0.95f, 1f));
                }
            scene.tick = (g, r) =>
            {
                // Bursts high up at 0.7 r, within 0.6 r of the centre.
                Vector3 at = g + new Vector3(UnityEngine.Random.Range(-r, r) * 0.6f, r * 0.7f, UnityEngine.Random.Range(-r, r) * 0.6f);
                if (!scene.Owns(at)) return;
                MC_Vfx.Burst(at, neon[UnityEngine.Random.Range(0, neon.Length)], 10, 2.5f, 0.18f, 1.6f, 1.6f, 0.4f);
            };
            scene.tickEvery = 0.2f;
        }

        /// <summary>Deadly Sentencing: a wooden law court in gold.</summary>
        static void Court(MC_DomainScene scene, Transform root, float radius, Vector3 back)
        {
            scene.ambient = new Color(0.5f, 0.4f, 0.3f);
            scene.fog = new Color(0.12f, 0.08f, 0.05f);
            Shell(scene, root, radius, new Color(0.15f, 0.09f, 0.05f, 0.95f));
            Floor(scene, root, radius, new Color(0.32f, 0.2f, 0.1f, 0.98f));
            Rim(root, radius, new Color(0.95f, 0.8f, 0.4f));

            var wood = new Color(0.36f, 0.22f, 0.11f, 1f);
            var woodDark = new Color(0.2f, 0.12f, 0.06f, 1f);
            // The bench stands behind the cast, with a lectern on either side.
            var facing = back.normalized;
            var side = Vector3.Cross(Vector3.up, facing);
            var fwd = Quaternion.LookRotation(-facing);
            // 0.72 of the radius behind the cast.
            Vector3 benchAt = facing * radius * 0.72f;
            if (CardsReady && MC_FxMat.Has("prop_bench"))
            {
                // The game's own bench flanked by its lecterns.
                Card(root, "prop_bench", benchAt, Mathf.Clamp(radius * 0.45f, 2.4f, 7f), Color.white);
                Card(root, "prop_lectern", side * radius * 0.3f, 2.0f, Color.white);
                Card(root, "prop_lectern", -side * radius * 0.3f, 2.0f, Color.white, mirror: true);
            }
            else
            {
                Block(root, PrimitiveType.Cube, benchAt + Vector3.up * 0.9f, new Vector3(radius * 0.6f, 1.8f, 1.4f), wood, fwd.eulerAngles);
                Block(root, PrimitiveType.Cube, benchAt + Vector3.up * 1.85f - facing * 0.6f, new Vector3(radius * 0.62f, 0.15f, 0.3f), woodDark, fwd.eulerAngles);
                Block(root, PrimitiveType.Cube, side * radius * 0.3f + Vector3.up * 0.6f, new Vector3(1f, 1.2f, 0.6f), wood, fwd.eulerAngles);
                Block(root, PrimitiveType.Cube, -side * radius * 0.3f + Vector3.up * 0.6f, new Vector3(1f, 1.2f, 0.6f), wood, fwd.eulerAngles);
            }

            // A golden balance of light hanging over the bench.
            Vector3 sunPoint = root.position + benchAt + Vector3.up * 4.5f;
            var sun = new Color(1f, 0.85f, 0.4f);
            // Radius 8 gives 1, clamped to 0.8–1.6.
            float rayScale = Mathf.Clamp(radius / 8f, 0.8f, 1.6f);
            // The balance beams last 0.5 s past the domain.
            float until = scene.seconds + 0.5f;
            MC_FxPlus.Beam(new[] { sunPoint + Vector3.down * 1.8f * rayScale, sunPoint + Vector3.up * 0.4f * rayScale }, sun, 0.08f, until, 0.1f);
            MC_FxPlus.Beam(new[] { sunPoint - side * 1.6f * rayScale, sunPoint + side * 1.6f * rayScale }, sun, 0.08f, until, 0.1f);
            foreach (float sign in new[] { -1f, 1f })
            {
                Vector3 tip = sunPoint + side * 1.6f * rayScale * sign;
                MC_FxPlus.Beam(new[] { tip + Vector3.down * 1.1f * rayScale - side * 0.45f * rayScale, tip, tip + Vector3.down * 1.1f * rayScale + side * 0.45f * rayScale },
                    sun, 0.05f, until, 0.1f);
                MC_FxPlus.Beam(new[] { tip + Vector3.down * 1.1f * rayScale - side * 0.5f * rayScale, tip + Vector3.down * 1.1f * rayScale + side * 0.5f * rayScale },
                    sun, 0.07f, until, 0.1f);
            }
            // A glow behind the balance.
            Fixed(root, MC_FxPlus.GlowTex, new Color(1f, 0.85f, 0.4f, 0.7f), sunPoint - root.position, 4f * rayScale);

            // Motes of golden light drifting over the court.
            scene.tick = (g, r) =>
            {
                Vector3 at = g + new Vector3(UnityEngine.Random.Range(-r, r) * 0.7f, UnityEngine.Random.Range(1f, 3f), UnityEngine.Random.Range(-r, r) * 0.7f);
                if (scene.Owns(at))
                    MC_FxPlus.Glow(at, new Color(1f, 0.85f, 0.45f, 0.5f), 0.4f, 1.2f, false);
            };
            scene.tickEvery = 0.25f;
        }

        /// <summary>Horizon of the Captivating Skandha: a beach with a sun over the sea and surf.</summary>
        static void Beach(MC_DomainScene scene, Transform root, float radius, Vector3 back)
        {
            scene.ambient = new Color(0.9f, 0.88f, 0.8f);
            scene.fog = new Color(0.65f, 0.82f, 0.95f);
            Shell(scene, root, radius, new Color(0.45f, 0.7f, 0.95f, 0.9f));
            Floor(scene, root, radius, new Color(0.86f, 0.77f, 0.52f, 0.98f));
            Rim(root, radius, new Color(0.25f, 0.55f, 0.95f));
            // Surf rings offshore.
            Rim(root, radius * 0.86f, new Color(0.85f, 0.95f, 1f));

            // A band of sea lying flat along the seaward side.
            var seaQuad = MC_FxPlus.Piece("MC_DomainSea", MC_FxPlus.Quad,
                (Texture)MC_FxPlus.GlowTex, new Color(0.15f, 0.45f, 0.9f, 0.55f), root.position,
                Quaternion.Euler(90f, 0f, 0f), 1000);
            seaQuad.transform.SetParent(root, false);
            seaQuad.transform.localPosition = back.normalized * radius * 0.7f + Vector3.up * 0.07f;
            seaQuad.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            seaQuad.from = seaQuad.to = new Vector3(radius * 1.4f, radius * 0.9f, 1f);
            seaQuad.inFrac = seaQuad.outFrac = 0.0005f;
            // The sun over the water, with a broader soft glow behind it.
            Fixed(root, MC_FxPlus.GlowTex, new Color(1f, 0.95f, 0.6f, 1f),
                back.normalized * radius * 0.85f + Vector3.up * radius * 0.45f, radius * 0.45f);
            Fixed(root, MC_FxPlus.GlowTex, new Color(1f, 0.85f, 0.4f, 0.5f),
                back.normalized * radius * 0.85f + Vector3.up * radius * 0.45f, radius * 0.9f);

            scene.tick = (g, r) =>
            {
                // Soft white wash breaking on the seaward side, as a round ring.
                Vector3 at = g + back.normalized * r * UnityEngine.Random.Range(0.45f, 0.85f)
                           + Vector3.Cross(Vector3.up, back.normalized) * UnityEngine.Random.Range(-0.6f, 0.6f) * r
                           + Vector3.up * 0.08f;
                if (!scene.Owns(at)) return;
                MC_FxRework.Ring(at, Vector3.up, new Color(1f, 1f, 1f, 0.6f), 0.2f, 1.8f, 0.9f);
            };
            scene.tickEvery = 0.18f;
        }

        /// <summary>The cast's own domain built in their colour, shaped by its options.</summary>
        static void Custom(MC_DomainScene scene, Transform root, float radius, MC_AbilityCtx c, Color colour)
        {
            // Without a context, darkness is 0.7 and every feature below is on.
            float darkness = Mathf.Clamp01(c != null ? MC_AbilityOptions.F(c, "Custom Domain", "o3") : 0.7f);
            bool structure = c == null || MC_AbilityOptions.B(c, "Custom Domain", "t1");
            bool shards = c == null || MC_AbilityOptions.B(c, "Custom Domain", "t3");
            bool lines = c == null || MC_AbilityOptions.B(c, "Custom Domain", "t4");
            var floor = Color.Lerp(colour, Color.black, darkness);
            scene.ambient = Color.Lerp(Color.Lerp(colour, Color.white, 0.4f), new Color(0.12f, 0.12f, 0.15f), darkness);
            scene.fog = Color.Lerp(colour * 0.4f, Color.black, darkness);
            // With structure off there is no shell, and so no shield.
            if (structure) Shell(scene, root, radius, new Color(floor.r, floor.g, floor.b, 0.94f));
            Floor(scene, root, radius, new Color(floor.r * 0.8f, floor.g * 0.8f, floor.b * 0.8f, 0.97f));
            Rim(root, radius, colour);
            // A flat grid of the cast's colour marking out the ground they dominate.
            if (lines)
            {
                float until = scene.seconds + 0.5f;
                // Lines every 2 units across the diameter, so radius 10 gives 11 lines each way.
                // The beams are in world space from root.position.
                for (float x = -radius; x <= radius; x += 2f)
                {
                    // The half-chord at x makes each line end on the rim: radius 10 and x 6 give
                    // ±8. Max keeps a rounding error at x = ±radius from going negative.
                    float half = Mathf.Sqrt(Mathf.Max(0, radius * radius - x * x));
                    MC_FxPlus.Beam(new[] { root.position + new Vector3(x, 0.07f, -half), root.position + new Vector3(x, 0.07f, half) },
                        new Color(colour.r, colour.g, colour.b, 0.45f), 0.04f, until, 0.1f);
                    MC_FxPlus.Beam(new[] { root.position + new Vector3(-half, 0.07f, x), root.position + new Vector3(half, 0.07f, x) },
                        new Color(colour.r, colour.g, colour.b, 0.45f), 0.04f, until, 0.1f);
                }
            }
            if (shards)
            {
                var kinds = new[] { PrimitiveType.Cube, PrimitiveType.Sphere, PrimitiveType.Cylinder };
                for (int i = 0; i < 14; i++)
                {
                    // Shards float inside the dome at 0.75 r and at least 0.25 up.
                    var at = OnDome(radius * 0.75f, 0.25f);
                    float size = UnityEngine.Random.Range(0.4f, 1.3f);
                    Block(root, kinds[i % 3], at, Vector3.one * size, Color.Lerp(colour, Color.white, UnityEngine.Random.Range(0f, 0.4f)),
                        UnityEngine.Random.rotation.eulerAngles);
                    Fixed(root, MC_FxPlus.GlowTex, new Color(colour.r, colour.g, colour.b, 0.5f), at, size * 2.2f);
                }
            }
            var floorGlow = FlatGlow(root, new Color(colour.r, colour.g, colour.b, 0.3f), radius * 1.9f);
            floorGlow.pulse = 0.3f; floorGlow.pulseSpeed = 1.5f;
        }

        /// <summary>The Self-Embodiment of Perfection: a dim periwinkle hall ringed by great hands,
        /// with dashes of light across the floor and sparks rising from it.</summary>
        static void Hands(MC_DomainScene scene, Transform root, float radius)
        {
            scene.ambient = new Color(0.35f, 0.30f, 0.55f);      // dim cool periwinkle, not blazing white
            scene.fog = new Color(0.15f, 0.10f, 0.25f);
            Shell(scene, root, radius, new Color(0.17f, 0.12f, 0.3f, 0.9f));

            var floor = Floor(scene, root, radius, new Color(0.26f, 0.21f, 0.4f, 0.94f));
            Rim(root, radius, new Color(0.75f, 0.65f, 1f));

            // The bundled hands set, where present, with soft periwinkle glows hanging low over the floor.
            bool mapHands = MC_DomainSets.Hands(scene, root, radius, floor);
            if (mapHands)
            {
                for (int i = 0; i < 9; i++)
                {
                    var off = UnityEngine.Random.insideUnitCircle * radius * 0.7f;
                    var glow = Fixed(root, MC_FxPlus.GlowTex, new Color(0.55f, 0.4f, 0.8f, 0.1f),
                        new Vector3(off.x, UnityEngine.Random.Range(0.4f, 1.4f), off.y), radius * UnityEngine.Random.Range(0.35f, 0.55f));
                    glow.pulse = 0.3f; glow.pulseSpeed = UnityEngine.Random.Range(0.3f, 0.7f);
                }
            }
            var flesh = new Color(0.84f, 0.79f, 0.97f, 1f);
            var flesh2 = new Color(0.7f, 0.64f, 0.88f, 1f);
            // Radius 12 gives 1, clamped to 0.4–2.
            float scale = Mathf.Clamp(radius / 12f, 0.4f, 2f);
            // Where neither the bundled set nor the kit's own hands are present, the game's hand
            // art or primitive hands stand in.
            bool kitHand = mapHands || MC_Kits3Domain.Hands(root, radius);
            for (int i = 0; i < (kitHand ? 0 : 10); i++)
            {
                // An arm against the rim, four long fingers out toward the centre,
                // thumb folded across forward.
                float a = i / 10f * 360f;
                var arm = new GameObject("MC_DomainArm");
                arm.transform.SetParent(root, false);
                // Stands at 0.88 r and is turned 180° to face the centre.
                arm.transform.localPosition = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * radius * 0.88f;
                arm.transform.localRotation = Quaternion.AngleAxis(a + 180f, Vector3.up);
                arm.transform.localScale = Vector3.one * scale * UnityEngine.Random.Range(0.85f, 1.15f);
                var t = arm.transform;
                if (!CardsReady || Card(t, i % 2 == 0 ? "prop_hand_a" : "prop_hand_b", Vector3.zero, 6.5f,
                        new Color(0.92f, 0.88f, 1f, 1f), mirror: (i % 4 >= 2), sway: UnityEngine.Random.Range(4f, 8f)) == null)
                {
                    Block(t, PrimitiveType.Capsule, new Vector3(0f, 2f, 0.6f), new Vector3(0.9f, 2.2f, 0.9f), flesh2, new Vector3(20f, 0, 0));
                    Block(t, PrimitiveType.Cube, new Vector3(0.46f, 2f, 0.6f), new Vector3(0.05f, 2.4f, 0.12f), new Color(0.25f, 0.18f, 0.35f, 1f), new Vector3(20f, 0, 0));
                    Block(t, PrimitiveType.Capsule, new Vector3(0f, 4.5f, 2.2f), new Vector3(0.8f, 1.8f, 0.8f), flesh, new Vector3(55f, 0, 0));
                    Block(t, PrimitiveType.Sphere, new Vector3(0f, 5.6f, 3.8f), new Vector3(1.6f, 0.6f, 1.8f), flesh, new Vector3(20f, 0, 0));
                    for (int f = 0; f < 4; f++)
                    {
                        float fx = Mathf.Lerp(-0.6f, 0.6f, f / 3f);
                        Block(t, PrimitiveType.Capsule, new Vector3(fx, 5.5f, 4.9f), new Vector3(0.22f, 0.7f, 0.22f), flesh,
                            new Vector3(110f, 0, fx * -10f));
                    }
                    Block(t, PrimitiveType.Capsule, new Vector3(-0.95f, 5.4f, 3.9f), new Vector3(0.25f, 0.55f, 0.25f), flesh, new Vector3(70f, 0, 50f));
                    // The primitive hands sway where they stand.
                    var rolls = arm.AddComponent<MC_DomainWiggle>();
                    rolls.speed = UnityEngine.Random.Range(0.6f, 1.2f);
                    rolls.amount = UnityEngine.Random.Range(4f, 9f);
                }
            }

            // Short dashes of light radiating across the floor.
            for (int g = 0; g < 6; g++)
            {
                // Six spokes 60° apart, offset by 15°, with dashes at 0.12 r to 0.72 r along each.
                var dir = Quaternion.AngleAxis(g * 60f + 15f, Vector3.up) * Vector3.forward;
                var perp = Vector3.Cross(Vector3.up, dir);
                for (int k = 1; k <= 6; k++)
                {
                    var at = root.position + dir * radius * (k * 0.12f) + Vector3.up * 0.07f;
                    var piece = MC_FxPlus.BeamPiece(new[] { at - perp * 0.3f - dir * 0.15f, at + perp * 0.3f + dir * 0.15f },
                        new Color(0.25f, 0.18f, 0.35f, 0.9f), 0.06f, scene.seconds + 0.5f, 0.15f);
                    piece.thinTo = 1f;
                }
            }
            // Sparks rising from the floor with a soft ripple.
            scene.tick = (g, r) =>
            {
                var off = UnityEngine.Random.insideUnitCircle * r * 0.8f;
                Vector3 at = g + new Vector3(off.x, 0.1f, off.y);
                if (!scene.Owns(at)) return;
                MC_FxPlus.Streaks(at, new Color(0.75f, 0.65f, 1f), 5, 1.5f, 1.2f, 0.12f, -0.6f);
                MC_FxPlus.Shockwave(at, 0.2f, 1.2f, new Color(0.7f, 0.6f, 1f, 0.4f), 0.8f);
            };
            scene.tickEvery = 0.2f;
        }
    }
}
