using UnityEngine;
using System.Collections.Generic;

namespace GarneNo
{
    /// <summary>
    /// Effects for the Flowing weapon family: crescent slashes, ribbons, spirals,
    /// seals and silhouettes, each with a cel-style alternative.
    /// </summary>
    public static class MC_Weapons3Fx
    {
        private const MC_FxStyle.Family Fam = MC_FxStyle.Family.Flowing;
        public static bool Cel { get { return MC_FxStyle.IsCel(Fam); } }

        // -------- calligraphy blade -------------------------------------
        private static Mesh crescent;
        private static Texture2D petalSoft;
        private static Texture2D petalHard;
        private static Texture2D hardDot;

        private static Vector3 Rot(Vector3 axis, float degrees, Vector3 v) { return Quaternion.AngleAxis(degrees, axis) * v; }

        /// <summary>
        /// A crescent spanning 150 degrees, tapering to a point at each end.
        /// Flat in the X-Z plane, shifted back along -Z.
        /// </summary>
        public static Mesh Crescent
        {
            get
            {
                // Unity's null check also catches a destroyed mesh, so a destroyed one is rebuilt
                // rather than returned.
                if (crescent != null) return crescent;
                var v = new List<Vector3>();
                var t = new List<int>();
                const int segs = 18;
                for (int i = 0; i <= segs; i++)
                {
                    float deg = Mathf.Lerp(-75f, 75f, i / (float)segs);
                    // Width: widest near the middle, tapering to a point at each end.
                    float taper = 1f - (deg / 75f) * (deg / 75f);
                    // At the middle (deg 0) the band is 0.46 wide, so the inner edge sits at 0.54.
                    // At ±37.5 degrees the taper is 0.75 and the width about 0.38. At ±75 the
                    // width is 0, so the outer and inner vertices meet in a point. Max guards
                    // against a rounding dip below zero at the ends.
                    float w = 0.46f * Mathf.Pow(Mathf.Max(0f, taper), 0.7f);
                    var dir = new Vector3(Mathf.Sin(deg * Mathf.Deg2Rad), 0f, Mathf.Cos(deg * Mathf.Deg2Rad));
                    // The shift puts the arc's apex at z 0.4 instead of 1.
                    var off = new Vector3(0f, 0f, -0.6f);
                    // Even indices are the outer edge at radius 1 and odd ones the inner edge. The
                    // triangle loop depends on this pairing.
                    v.Add(dir + off);
                    v.Add(dir * (1f - w) + off);
                }
                for (int i = 0; i < segs; i++)
                {
                    int a = i * 2;
                    // Each segment adds four triangles: the two halves of the quad, then the same
                    // two with reversed winding. This makes the crescent visible from above and
                    // below without a two-sided shader.
                    t.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2, a, a + 3, a + 1, a, a + 2, a + 3 });
                }
                crescent = new Mesh { name = "MC_W3Crescent" };
                crescent.SetVertices(v);
                crescent.SetTriangles(t, 0);
                crescent.RecalculateNormals();
                crescent.RecalculateBounds();
                // HideAndDontSave includes DontUnloadUnusedAsset, so unloading unused assets does
                // not free the cached mesh.
                crescent.hideFlags = HideFlags.HideAndDontSave;
                return crescent;
            }
        }

        /// <summary>
        /// The slash body: a crescent in the body colour plus a slightly smaller core
        /// crescent drawn with the second material. Returns null in cel style.
        /// The body lies flat (face up), so its axis is +Y and the caller aims it.
        /// Returns the root whose localScale the caller may tween.
        /// </summary>
        public static Transform SlashBody(Color body, Color core, float scale)
        {
            // Callers must handle null here; PlaceSlash already ignores a null transform.
            if (Cel) return null;
            var root = new GameObject("MC_W3Slash");
            var outer = new GameObject("body");
            outer.transform.SetParent(root.transform, false);
            outer.AddComponent<MeshFilter>().sharedMesh = Crescent;
            var mr = outer.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, false);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var inner = new GameObject("core");
            inner.transform.SetParent(root.transform, false);
            // The core is narrower across and shorter along Z than the body, so the body colour
            // shows as a rim around it.
            inner.transform.localScale = new Vector3(0.82f, 1f, 0.9f);
            inner.AddComponent<MeshFilter>().sharedMesh = Crescent;
            var mr2 = inner.AddComponent<MeshRenderer>();
            mr2.sharedMaterial = MC_FxPlus.Mat(Texture2D.whiteTexture, true);
            mr2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Property blocks give the two renderers their own colours while they share one mesh.
            // The tint gets halved RGB with a fixed alpha.
            var pb = new MaterialPropertyBlock();
            pb.SetColor("_TintColor", new Color(body.r * 0.5f, body.g * 0.5f, body.b * 0.5f, 0.95f));
            pb.SetColor("_Color", body);
            mr.SetPropertyBlock(pb);
            var cb = new MaterialPropertyBlock();
            cb.SetColor("_TintColor", new Color(core.r * 0.5f, core.g * 0.5f, core.b * 0.5f, 0.9f));
            cb.SetColor("_Color", core);
            mr2.SetPropertyBlock(cb);
            root.transform.localScale = new Vector3(scale, scale * 0.35f, scale);
            return root.transform;
        }

        /// <summary>Point the slash at a direction and roll it so its edge tracks the flight.</summary>
        public static void PlaceSlash(Transform t, Vector3 pos, Vector3 dir, float roll)
        {
            if (t == null) return;
            t.position = pos;
            // The crescent's +Z bulge follows dir, and roll turns it about that axis. A zero dir
            // gives no usable look rotation.
            t.rotation = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, roll);
        }

        /// <summary>Slash pulse: a couple of sparks, or in cel style an optional arc.</summary>
        public static void SlashPulse(Vector3 pos, Vector3 dir, Color ember, float radius, bool arc)
        {
            var side = Vector3.Cross(Vector3.up, dir).normalized;
            if (Cel)
            {
                if (arc) MC_FxStyle.Slash(pos, dir, side, radius, 125f, ember, 0.17f, 0.55f, Fam);
                return;
            }
            MC_FxPlus.Streaks(pos + Random.insideUnitSphere * radius * 0.5f, ember, 2, 3f, 0.35f, 0.07f, -0.4f);
        }

        /// <summary>A glowing crack left on the ground.</summary>
        public static void Scar(Vector3 pos, Color glow, float radius)
        {
            Vector3 g = MC_PFx.Ground(pos);
            MC_FxStyle.Crack(g, radius, glow, 2.6f, Fam);
            MC_FxPlus.Glow(g + Vector3.up * 0.1f, glow, radius * 0.9f, 0.3f, false);
        }

        // -------- ribbon ------------------------------------------------
        /// <summary>
        /// A tapered line that fades out over its life and can wave its points
        /// along the given offsets.
        /// </summary>
        public static MC_W3Line Ribbon(Vector3[] pts, Vector3[] offsets, Color c, float width,
                                       float seconds, float wave, float freq)
        {
            var lr = MC_Vfx.Line("MC_W3Ribbon", c, width, pts.Length);
            for (int i = 0; i < pts.Length; i++) lr.SetPosition(i, pts[i]);
            // Taper so the ribbon reads as written, thick in the middle, not a tube.
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.15f), new Keyframe(0.45f, 1f), new Keyframe(1f, 0.1f));
            var o = lr.gameObject.AddComponent<MC_W3Line>();
            o.Setup(lr, pts, offsets, seconds, wave, freq);
            return o;
        }

        /// <summary>An arc of water swept around a normal.</summary>
        public static void WaterRibbon(Vector3 centre, Vector3 forward, Vector3 normal,
                                       float radius, float degrees, Color water, float seconds, float width)
        {
            var core = new Color(0.9f, 1f, 1f);
            if (Cel)
            {
                // Two arcs along the same sweep: the water body and a pale core.
                MC_FxStyle.Slash(centre, forward, normal, radius, degrees, water, seconds, width, Fam);
                MC_FxStyle.Slash(centre, forward, normal, radius * 0.8f, degrees * 0.85f, core, seconds * 0.9f, width * 0.5f, Fam);
                return;
            }
            // Three nested ribbons: the water body, a bluer one, and a pale core.
            for (int layer = 0; layer < 3; layer++)
            {
                var pts = new Vector3[30]; var offs = new Vector3[30];
                // Per layer: radius 100, 90 and 80 percent; sweep 100, 92 and 84 percent; offsets
                // of -0.12, 0 and +0.12 along the normal.
                float rr = radius * (1f - layer * 0.1f);
                float d = degrees * (1f - layer * 0.08f);
                for (int i = 0; i < 30; i++)
                {
                    // Dividing by 29 lands the first and last points exactly on the ends of the
                    // sweep.
                    float a = Mathf.Lerp(-d * 0.5f, d * 0.5f, i / 29f);
                    var dir = Rot(normal, a, forward);
                    pts[i] = centre + dir * rr + normal * (layer - 1) * 0.12f;
                    // A jitter that drifts the way the wave travels.
                    offs[i] = (dir + normal * 0.5f).normalized;
                }
                // Layer 1 moves 40 percent toward deep blue; layer 0 keeps the water colour.
                var c = layer == 2 ? core : Color.Lerp(water, new Color(0.1f, 0.35f, 0.9f), layer * 0.4f);
                // Widths come to 1, 0.8 and 0.21 of width. Wave amplitude scales with the layer
                // radius, and frequency steps through 9, 12 and 15.
                Ribbon(pts, offs, c, width * (layer == 2 ? 0.35f : 1f) * (1f - layer * 0.2f),
                       seconds, 0.25f * rr, 9f + layer * 3f);
            }
            MC_FxPlus.Streaks(centre + forward * radius, core, 8, 5f, 0.4f, 0.06f, 1.5f);
        }

        // -------- spiral ------------------------------------------------
        /// <summary>
        /// A rise of water around the feet: two intertwined helices.
        /// </summary>
        public static void WaterSpiral(Vector3 foot, float radius, float height, Color water, float seconds)
        {
            if (Cel)
            {
                // Three arcs at rising heights, turned 120 degrees apart, reading as a coil.
                for (int i = 0; i < 3; i++)
                    MC_FxStyle.Slash(foot + Vector3.up * (height * (0.2f + 0.3f * i)),
                                     Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward, Vector3.up,
                                     radius, 300f, water, seconds * 0.7f, 0.5f, Fam);
                MC_FxStyle.Shockwave(MC_PFx.Ground(foot), water, radius * 1.6f, 0.5f, Fam);
                return;
            }
            for (int strand = 0; strand < 2; strand++)
            {
                var pts = new Vector3[36];
                var offs = new Vector3[36];
                for (int i = 0; i < 36; i++)
                {
                    float t = i / 35f;
                    // Two full turns over the height. The second strand starts half a turn on, so
                    // the two strands sit opposite each other.
                    float a = t * Mathf.PI * 4f + strand * Mathf.PI;
                    // The radius pulses so the coil looks like hand-drawn rolling water.
                    float r = radius * (0.7f + 0.3f * Mathf.Sin(t * 6f));
                    var off = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    pts[i] = foot + off * r + Vector3.up * (t * height);
                    offs[i] = off;  // Radial so the strand breathes in and out
                }
                // The second strand is pale.
                Ribbon(pts, offs, strand == 0 ? water : new Color(0.9f, 1f, 1f), 0.22f, seconds, 0.25f, 8f);
            }
        }

        // -------- bolt --------------------------------------------------
        /// <summary>
        /// A dash line: three jagged bolts along one path, a ribbon and a flash
        /// at the midpoint.
        /// </summary>
        public static void Streak(Vector3 a, Vector3 b, Color c)
        {
            if (Cel)
            {
                // A coloured bolt with a white one just above it.
                MC_FxStyle.Lightning(a, b, c, 0.28f, Fam);
                MC_FxStyle.Lightning(a + Vector3.up * 0.15f, b + Vector3.up * 0.15f, Color.white, 0.1f, Fam);
                return;
            }
            MC_Vfx.Lightning(a, b, c, 0.3f, 0.45f, 14, 0.9f);
            MC_Vfx.Lightning(a, b, Color.white, 0.09f, 0.35f, 14, 0.6f);
            MC_Vfx.Lightning(a + Vector3.up * 0.2f, b + Vector3.up * 0.2f, c, 0.1f, 0.3f, 10, 1.2f);
            // The flowing part: a ribbon along the line.
            Ribbon(new[] { a, Vector3.Lerp(a, b, .5f), b }, null,
                   new Color(c.r, c.g, c.b, 0.8f), 0.45f, 0.35f, 0f, 0f);
            MC_Vfx.Flash(Vector3.Lerp(a, b, .5f), c, 10f, 5f, 0.18f);
        }

        /// <summary>Several slashes fanned around the line of travel.</summary>
        public static void Cross(Vector3 at, Vector3 dir, Color c, int count, float radius)
        {
            // If dir is vertical this cross product is zero, and so is every rotated side.
            var side = Vector3.Cross(Vector3.up, dir).normalized;
            for (int i = 0; i < count; i++)
            {
                // A single slash sits on the line of travel, and this branch avoids dividing by
                // zero. Three slashes land at -55, 0 and 55 degrees. A count of zero or less draws
                // no slashes.
                float off = count == 1 ? 0f : Mathf.Lerp(-55f, 55f, i / (float)(count - 1));
                var d = Rot(dir, off, side);
                MC_FxStyle.Slash(at, dir, d, radius, 140f, c, 0.3f, 0.5f, Fam);
            }
            if (!Cel)
                MC_FxPlus.Streaks(at, c, 10, 7f, 0.3f, 0.06f, 0f);
        }
        // -------- seal --------------------------------------------------
        private static Texture2D glyph;
        /// <summary>Nested rings with spokes and points, built once and cached.</summary>
        private static Texture2D GlyphTex
        {
            get
            {
                if (glyph != null) return glyph;
                glyph = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                var px = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Samples pixel centres mapped into -1..1, so the pattern is centred on the
                    // texture.
                    float nx = (x + 0.5f) / 128f * 2f - 1f, ny = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx);
                    float ink = 0f;
                    // Three rings, one heavier than the others.
                    ink = Mathf.Max(ink, Ring(r, 0.93f, 0.035f));
                    ink = Mathf.Max(ink, Ring(r, 0.74f, 0.02f));
                    ink = Mathf.Max(ink, Ring(r, 0.22f, 0.025f));
                    // Eight spokes between the inner rings and sixteen ticks between
                    // the outer two, plus eight short points offset from the spokes.
                    float cross = Mathf.Abs(Mathf.Sin(ang * 4f));
                    if (r > 0.22f && r < 0.74f && cross < 0.06f) ink = Mathf.Max(ink, 1f);
                    if (r > 0.74f && r < 0.93f && Mathf.Abs(Mathf.Sin(ang * 8f)) < 0.07f) ink = Mathf.Max(ink, 0.9f);
                    // Shifted by a quarter turn, this is zero halfway between the spokes, 22.5
                    // degrees off each.
                    float star = Mathf.Abs(Mathf.Sin(ang * 4f + Mathf.PI * 0.5f));
                    // The allowed width shrinks toward r 0.62, so each point tapers outward. At r
                    // 0.34 the limit is 0.14; at 0.62 it is zero.
                    if (r > 0.34f && r < 0.62f && star < (0.62f - r) * 0.5f) ink = Mathf.Max(ink, 0.9f);
                    byte a = (byte)(Mathf.Clamp01(ink) * 255f);
                    // Only alpha carries the pattern; white RGB lets the piece colour tint it.
                    px[y * 128 + x] = new Color32(255, 255, 255, a);
                }
                // makeNoLongerReadable frees the CPU copy, so the pixels cannot be read or
                // rewritten afterwards.
                glyph.SetPixels32(px); glyph.Apply(false, true);
                return glyph;
            }
        }
        private static float Ring(float r, float at, float halfWidth)
        {
            // Full ink within halfWidth of the ring radius, then a linear fall to none over a
            // further 0.02. Example: at 0.93 with 0.035, the ring is solid from 0.895 to 0.965 and
            // gone past 0.875 and 0.985.
            return Mathf.Clamp01(1f - (Mathf.Abs(r - at) - halfWidth) / 0.02f);
        }

        /// <summary>
        /// A ground seal that grows, spins slowly and fades; in cel style a portal
        /// is added.
        /// </summary>
        public static void Seal(Vector3 ground, Color c, float radius, float life)
        {
            // The 90 degree X turn lays the quad flat, and the 0.06 lift keeps it just above the
            // ground.
            var o = MC_FxPlus.Piece("MC_W3Seal", MC_FxPlus.Quad, GlyphTex, c,
                                    MC_PFx.Ground(ground) + Vector3.up * 0.06f, Quaternion.Euler(90f, 0f, 0f), life);
            // Grows from 1.6 to 2 times radius.
            o.from = Vector3.one * radius * 1.6f; o.to = Vector3.one * radius * 2f;
            o.inFrac = 0.08f; o.outFrac = 0.35f; o.spin = 35f;
            if (Cel) MC_FxStyle.Portal(ground, c, radius*0.9f, Fam);
        }

        /// <summary>A helix travelling forward from the origin, or in cel style a row of growing slashes.</summary>
        public static void WindSpiral(Vector3 origin, Vector3 dir, float range, Color c, float seconds)
        {
            if (Cel)
            {
                var side = Vector3.Cross(Vector3.up, dir).normalized;
                // Slashes sit at 12, 27, … 87 percent of range. Each is 0.35 larger than the last
                // and rolled a further 55 degrees.
                for (int i = 0; i < 6; i++)
                    MC_FxStyle.Slash(origin + dir * (range * (0.12f + i * 0.15f)), dir, Rot(dir, i * 55f, side),
                                     1.1f + i * 0.35f, 150f, c, 0.35f, 0.4f, Fam);
                MC_FxStyle.Shockwave(MC_PFx.Ground(origin + dir * (range * 0.4f)), c, range * 0.5f, 0.45f, Fam);
                return;
            }
            var go = new GameObject("MC_W3Helix");
            go.AddComponent<MC_W3Helix>().Setup(origin, dir, range, c, seconds);
        }
        // -------- dragon head silhouette --------------------------------
        private static Mesh dragon;
        private static void Poly(List<Vector3> v, List<int> t, params float[] xy)
        {
            // Double-sided polygon fan, shifted 1.5 to the left.
            int o = v.Count;
            // Shifting x by -1.5 puts the snout tip (x 1.5) on the origin. That is the point
            // DragonSilhouette places at the mouth.
            for (int i = 0; i + 1 < xy.Length; i += 2) v.Add(new Vector3(xy[i] - 1.5f, xy[i + 1], 0f));
            int n = xy.Length / 2;
            // A fan from the first point, added in both windings, so n points give n-2 triangles
            // per side. Each outline must be fillable as a fan from its first point. A trailing
            // odd value is ignored.
            for (int i = 1; i + 1 < n; i++) t.AddRange(new[] { o, o + i, o + i + 1, o, o + i + 1, o + i });
        }

        /// <summary>
        /// A flat side-view silhouette: skull and snout, lower jaw, two horns,
        /// a back spike and two fangs.
        /// </summary>
        public static Mesh DragonHead
        {
            get
            {
                if (dragon != null) return dragon;
                var v = new List<Vector3>(); var t = new List<int>();
                // Skull and snout in one outline.
                Poly(v, t, -0.25f, 0.20f,  0.10f, 0.56f,  0.50f, 0.64f,  0.95f, 0.52f,  1.30f, 0.36f,  1.50f, 0.26f,  0.80f, 0.12f,  0.00f, 0.08f);
                // Lower jaw, which hangs a little lower than the snout line.
                Poly(v, t, -0.15f, 0.00f,  0.70f, -0.05f,  1.30f, -0.34f,  1.40f, -0.50f,  0.80f, -0.40f,  0.10f, -0.32f, -0.20f, -0.12f);
                // Two horns rising from the brow.
                Poly(v, t, 0.10f, 0.58f, -0.60f, 1.05f, 0.30f, 0.70f);
                Poly(v, t, 0.40f, 0.64f, -0.10f, 1.15f, 0.62f, 0.64f);
                // A spike swept back from the skull.
                Poly(v, t, -0.25f, 0.20f, -0.75f, 0.35f, -0.50f, 0.05f, -0.20f, -0.12f);
                // Two fangs.
                Poly(v, t, 1.10f, 0.27f, 1.18f, 0.00f, 1.26f, 0.30f);
                Poly(v, t, 1.20f, -0.20f, 1.30f, 0.10f, 1.36f, -0.22f);
                // Add every triangle again with reversed winding.
                var tri = new List<int>(t);
                for (int i = 0; i + 2 < t.Count; i += 3) { tri.Add(t[i]); tri.Add(t[i + 2]); tri.Add(t[i + 1]); }
                dragon = new Mesh { name = "MC_W3Dragon" };
                dragon.SetVertices(v); dragon.SetTriangles(tri, 0);
                dragon.RecalculateNormals(); dragon.RecalculateBounds();
                dragon.hideFlags = HideFlags.HideAndDontSave;
                return dragon;
            }
        }

        /// <summary>A flat dragon silhouette in the flame colour, gone in a beat.</summary>
        public static void DragonSilhouette(Vector3 mouth, Vector3 dir, Color c, float size, float life)
        {
            Vector3 fwd = new Vector3(dir.x, 0f, dir.z);
            // Falls back when the horizontal part is shorter than 0.1, which includes aiming
            // straight up or down.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Turn the head so its local +X (the snout) follows the thrust and its
            // flat face points sideways.
            Quaternion rot = Quaternion.LookRotation(Vector3.Cross(fwd, Vector3.up), Vector3.up);
            if (Cel)
            {
                // A dark, slightly larger copy as the outline.
                var ink = MC_FxPlus.Piece("MC_W3DragonInk", DragonHead, Texture2D.whiteTexture,
                    new Color(0.08f, 0.02f, 0.02f, 0.9f), mouth, rot, life);
                // Same timings as the main piece but 8 percent larger at every moment, so the dark
                // rim shows evenly around it.
                ink.from = Vector3.one * size * 0.6f * 1.08f; ink.to = Vector3.one * size * 1.08f;
                ink.inFrac = 0.15f; ink.outFrac = 0.40f;
            }
            var o = MC_FxPlus.Piece("MC_W3Dragon", DragonHead, Texture2D.whiteTexture, c,
                                    mouth, rot, life);
            o.from = Vector3.one * size * 0.6f; o.to = Vector3.one * size;
            o.inFrac = 0.15f; o.outFrac = 0.40f;
            o.pulse = 0.12f;
        }

        // -------- cloudy dash -------------------------------------------
        /// <summary>
        /// A dash streak drawn as five thin offset ribbons rather than a solid bar.
        /// </summary>
        public static void Blur(Vector3 a, Vector3 b, Color c, float life)
        {
            var perp = Vector3.Cross(Vector3.up, (b - a).normalized).normalized;
            // Equal endpoints or vertical travel leave perp at zero, which this catches.
            if (perp.sqrMagnitude < 0.01f) perp = Vector3.right;
            if (Cel)
            {
                // One broken dark-outlined streak along the line of travel.
                MC_FxStyle.Slash(Vector3.Lerp(a, b, 0.5f), (b - a).normalized, perp,
                    (b - a).magnitude * 0.5f, 40f, c, life, 0.3f, Fam);
                return;
            }
            for (int i = -2; i <= 2; i++)
            {
                // Five offset copies for the broken look; the middle one is brightest.
                var off = perp * (i * 0.07f) + Vector3.up * (Mathf.Abs(i) * 0.03f);
                // The middle point is offset 1.4 times as far, so the outer strands bow away from
                // the centre one. Null offsets and zero wave leave the strands still; they only
                // fade and thin.
                Ribbon(new[] { a + off, Vector3.Lerp(a, b, 0.5f) + off * 1.4f, b + off }, null,
                       new Color(c.r, c.g, c.b, i == 0 ? 0.9f : 0.5f), i == 0 ? 0.1f : 0.04f, life, 0f, 0f);
            }
        }

        // -------- impact ring -------------------------------------------
        /// <summary>A flat strike ring plus shockwave.</summary>
        public static void ImpactRing(Vector3 at, Vector3 dir, Color c, float size)
        {
            MC_FxStyle.Impact(at, c, size, dir, Fam);
            MC_FxStyle.Shockwave(MC_PFx.Ground(at), c, size * 1.8f, 0.4f, Fam);
            MC_FxRework.Ring(at, dir, c, size * 0.3f, size * 2.2f, 0.35f);
            MC_FxRework.Ring(at, dir, Color.white, size * 0.2f, size * 1.6f, 0.25f);
        }

        // -------- steam -------------------------------------------------
        /// <summary>Dark red mist with a burst of particles.</summary>
        public static void Mist(Vector3 at, float size)
        {
            var c = new Color(0.75f, 0.04f, 0.08f);
            MC_FxStyle.Smoke(at, c, 1.1f, size, Fam);
            MC_Vfx.Burst(at, c, 12, 4f, 0.2f, 0.7f, 0.6f, size*0.3f);
        }

        /// <summary>A short cloud of thin pale steam.</summary>
        public static void Steam(Vector3 at, float size)
        {
            MC_FxStyle.Smoke(at, new Color(1f, 0.9f, 0.92f), 0.9f, size, Fam);
        }
        public static Texture2D PetalTex(bool hard)
        {
            var tex = hard ? petalHard : petalSoft;
            if (tex != null) return tex;
            tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Each style caches its own texture.
            if (hard) petalHard = tex; else petalSoft = tex;
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float u = (x + 0.5f) / 32f * 2f - 1f;  // across the petal
                float v = (y + 0.5f) / 32f * 2f - 1f;  // down its length
                // A petal outline: half-width profile along v, pinched at both ends.
                float halfW = 0.62f * Mathf.Pow(Mathf.Sin(Mathf.PI * (v + 1f) * 0.5f), 0.8f);
                // The guard stops a divide by zero at the tips. Inside is 1 on the midline and 0
                // at the edge.
                float inside = halfW > 0.001f ? Mathf.Clamp01((halfW - Mathf.Abs(u)) / halfW) : 0f;
                byte a;
                byte lum = 255;
                // Hard style cuts alpha at 5 percent inside and darkens the outer 30 percent to
                // 150 as an ink rim. Soft style reaches full alpha at 40 percent inside, and
                // 1-|v|^4 fades the tips.
                if (hard)
                {
                    // Two flat values, no falloff.
                    a = (byte)(inside > 0.05f ? 255 : 0);
                    lum = (byte)(inside < 0.3f ? 150 : 255);
                }
                else
                    a = (byte)(Mathf.Clamp01(inside * 2.5f) * (1f - Mathf.Pow(Mathf.Abs(v), 4f)) * 255f);
                px[y * 32 + x] = new Color32(lum, lum, lum, a);
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// A hard-edged dot with a darker rim, used for the cel-style chakra swarm.
        /// </summary>
        public static Texture2D HardDot
        {
            get
            {
                if (hardDot != null) return hardDot;
                hardDot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                var px = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float nx = (x + 0.5f) / 32f * 2f - 1f, ny = (y + 0.5f) / 32f * 2f - 1f;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    // Opaque inside 0.95 of the half-size, with a 160 rim beyond 0.7. The corners
                    // stay transparent.
                    byte lum = (byte)(d > 0.7f ? 160 : 255);
                    px[y * 32 + x] = new Color32(lum, lum, lum, d < 0.95f ? (byte)255 : (byte)0);
                }
                hardDot.SetPixels32(px); hardDot.Apply(false, true);
                return hardDot;
            }
        }

        public static MC_Swarm Chakra(UnityEngine.Object owner, Vector3 from, Color c)
        {
            bool cel = Cel;
            int n = MC_FxBudget.Particles(26, from);
            return MC_Swarm.Create(owner, n, cel ? HardDot : MC_FxPlus.GlowTex, !cel, c,
                                   cel ? 0.2f : 0.3f, from + Vector3.down * 0.3f, from + Vector3.up * 0.4f, 6f);
        }

        // -------- iaijutsu silhouette -----------------------------------
        /// <summary>A ghostly arm drawn as a tapered line, with a sword at the hand.</summary>
        public static LineRenderer GhostArm(Color c)
        {
            var lr = MC_Vfx.Line("MC_W3GhostArm", c, .2f, 8);
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, .35f), new Keyframe(.5f, 1f), new Keyframe(1f, .6f));
            // PoseArm finds this child by index 0, so it must stay the first child.
            var s = new GameObject("sword"); s.transform.SetParent(lr.transform, false);
            s.AddComponent<MeshFilter>().sharedMesh = SwordMesh;
            var smr = s.AddComponent<MeshRenderer>();
            smr.sharedMaterial = MC_ModelKit.Mat(Color.Lerp(c, Color.white, .5f), true);
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }
        private static Mesh SwordMesh => sword ?? (sword = MC_Weapons2Model.Shifted(
            MC_ModelKit.Blade(0f, 1.1f, .05f, .012f, .05f, true, false), new Vector3(0f, 0f, 0f)));
        static Mesh sword;

        /// <summary>Pose the arm between a shoulder and a hand, with the sword at the hand.</summary>
        public static void PoseArm(LineRenderer lr, Vector3 shoulder, Vector3 hand, Vector3 bendDir)
        {
            int n = lr.positionCount;
            // A slight elbow bend so the arm is not a straight bar.
            var elbow = (shoulder + hand) * .5f + bendDir * .35f;
            for (int i = 0; i < n; i++)
            {
                // Needs at least two positions; with one, this is 0/0.
                float t = i / (float)(n - 1);
                // A quadratic Bezier with the elbow as control point. The curve does not pass
                // through the elbow, so at its midpoint the bend is only half of 0.35.
                var p = Vector3.Lerp(Vector3.Lerp(shoulder, elbow, t), Vector3.Lerp(elbow, hand, t), t);
                lr.SetPosition(i, p);
            }
            // Relies on the sword being the line's first child, as GhostArm creates it. Parenting
            // anything else first would pose the wrong object.
            var sw = lr.transform.GetChild(0);
            // Hand minus elbow is the curve's tangent at the hand, so the blade continues the line
            // of the arm.
            Vector3 aim = (hand - elbow).normalized;
            sw.position = hand;
            sw.rotation = Quaternion.FromToRotation(Vector3.up, aim);
        }
    }
}
