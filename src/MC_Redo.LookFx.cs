using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Look effects drawn for the unit creator's abilities and shots: dash streaks, aura bursts,
    // styled projectiles, fissures, rays, rings and dust. Effects that cannot be drawn are caught
    // and reported, so the game carries on as before.
    public static partial class MC_Redo
    {
        // The unit's dash as a streak: layered lines from the old point to the new one, ghosts
        // along the way, dust on the ground behind and a flash, ring and sparks where it lands.
        public static void Streak(Vector3 from, Vector3 to, Color col, float scale = 1f)
        {
            try
            {
                // Scale is held between 0.2 and 10, so every size below stays bounded.
                scale = Mathf.Clamp(scale, 0.2f, 10f);
                Vector3 path = to - from;
                float length = path.magnitude;
                Color bright = Hot(col, 0.85f);
                // A dash this short gets only a glow where it lands. This also keeps the division
                // below away from a near-zero length.
                if (length < 0.2f)
                {
                    MC_FxPlus.Glow(to, bright, 1.5f * scale, 0.2f, true);
                    return;
                }
                Vector3 dir = path / length;
                MC_LookLine.Make(from, to, A(col, 0.6f), A(col, 0f), 1.5f * scale, 0.45f, 0.06f, 0.12f, 0.3f, StreakCurve, 0f);
                MC_LookLine.Make(from, to, bright, A(bright, 0f), 0.35f * scale, 0.36f, 0.06f, 0.1f, 0.24f, StreakCurve, 0f);
                // A thin accent line is added only for colours that are not already bright.
                if (!MC_FxPlus.Bright(col))
                    MC_LookLine.Make(from, to, Accent(col), A(Accent(col), 0f), 0.12f * scale, 0.3f, 0.06f, 0.08f, 0.2f, StreakCurve, 0f);
                // Ghosts and speed lines need both the rich setting and room in the effect budget.
                if (Rich && MC_FxBudget.Allow())
                {
                    // afterimages between the two points, fainter towards the start
                    int ghosts = Mathf.Clamp((int)(length / 2f), 2, 5);
                    // One ghost per 2 m, held between 2 and 5: 7 m gives 3, and 10 m or more gives
                    // 5.
                    for (int i = 0; i < ghosts; i++)
                    {
                        // Spaces the ghosts strictly between the ends, never on them: 3 ghosts sit
                        // at 0.25, 0.5 and 0.75.
                        float t = (i + 1f) / (ghosts + 1f);
                        var ghost = MC_FxPlus.Piece("MC_LookGhost", MC_FxPlus.Quad, MC_FxPlus.GlowTex, A(col, 0.15f + 0.3f * t),
                            Vector3.Lerp(from, to, t), Quaternion.identity, 0.2f + 0.2f * t);
                        ghost.billboard = true;
                        ghost.from = new Vector3(1.2f, 2.4f, 1f) * scale;
                        ghost.to = new Vector3(1.4f, CrossMax, 1f) * scale;
                        ghost.inFrac = 0.05f;
                        ghost.outFrac = 0.9f;
                    }
                    SpeedLines(from, to, col, scale);
                }
                // Ring and dust appear only when the start point is less than 2.5 above the ground
                // under it.
                if (NearGround(from, out var floor))
                {
                    MC_FxPlus.Shockwave(floor, 0.2f, 1.6f * scale, new Color(0.55f, 0.5f, 0.42f, 0.5f), 0.4f);
                    Dust(floor, 1.4f * scale, 0.6f);
                }
                MC_FxPlus.Glow(to, bright, 2.2f * scale, 0.2f, true);
                MC_FxPlus.Glow(to, col, 3.4f * scale, 0.3f, false);
                AirRing(to, dir, col, 1.1f * scale, 0.25f);
                MC_FxPlus.Streaks(to, col, 10, 6f * scale, 0.3f, 0.08f, 0.4f);
                // The haze spans at most 6 across, whatever the length of the dash.
                MC_Waves.Haze(Vector3.Lerp(from, to, 0.5f), Mathf.Min(length, 6f), 0.35f);
                MC_Vfx.Flash(to, col, 6f * scale, 3f, 0.25f);
            }
            catch (System.Exception e) { MC_Debug.Caught("look streak", e); }
        }

        // The aura burst around the body: flames, glows, a shockwave on the ground, a pillar, an
        // energy stream, and the whole unit lit up for the time it is on.
        public static void AuraBurst(Transform body, Color col, float seconds)
        {
            // A missing body draws nothing, on either path.
            if (body == null) return;
            // The cel path runs before the try, so a failure inside it is not caught here.
            if (MC_FxStyle.IsCel(MC_FxStyle.Family.Look))
            {
                MC_CelKit.Aura(body, col, Mathf.Clamp(seconds, 0.1f, 30f), MC_FxStyle.RampFor(col));
                return;
            }
            try
            {
                seconds = Mathf.Clamp(seconds, 0.1f, 30f);
                // Effects grow with the unit's height scale, held between 0.5 and 4: a unit at
                // scale 2 gets glows twice as wide.
                float k = Mathf.Clamp(body.lossyScale.y, 0.5f, 4f);
                Vector3 ground = MC_PFx.Ground(body.position);
                Color bright = Hot(col, 0.7f);
                MC_FxPlus.Flames(body, col, seconds, 90f, 2.8f, 0.55f, 0.6f);
                MC_FxPlus.Glow(body.position, bright, 3f * k, 0.25f, true);
                MC_FxPlus.Glow(body.position, col, 4.5f * k, 0.4f, false);
                Shockwave(ground, col, 3f * k, 0.45f);
                if (Rich)
                {
                    MC_FxPlus.Pillar(ground, col, 0.9f * k, 6f * k, 0.5f);
                    MC_Vfx.Stream(body, col, 30f * MC_CombatHooks.Particles, seconds, 0.08f, 3f, -0.6f, 0.6f * k);
                    // The whole unit glows at once, held for the time it is on
                    var glow = MC_FxPlus.GlowPiece(body.position, A(col, 0.35f), 3f * k, seconds, false);
                    glow.follow = body;
                    // Start size equals end size, so the glow holds steady instead of growing.
                    glow.from = glow.to;
                    // Fade fractions are divided by the lifetime, so the fade-in stays near 0.15
                    // s: 3 s gives 0.05 of the life, while a 0.5 s burst is capped at 0.2, giving
                    // 0.1 s.
                    glow.inFrac = Mathf.Min(0.2f, 0.15f / seconds);
                    glow.outFrac = Mathf.Min(0.4f, 0.3f / seconds);
                    glow.pulse = 0.35f;
                    glow.pulseSpeed = 12f;
                    var baseUnit = body.GetComponentInParent<Unit>();
                    // The tint runs only when the body belongs to a Unit, and never for longer
                    // than 1.5 s.
                    if (baseUnit != null) R.StartCoroutine(MC_FxPlus.TintBody(baseUnit, col, Mathf.Min(seconds, 1.5f), 0.35f, 0.5f, 0.4f));
                }
                // The haze lasts at most 1.5 s, however long the aura is on.
                MC_Waves.Haze(body.position + Vector3.up * 0.5f, 2.5f * k, Mathf.Min(seconds, 1.5f));
                MC_Vfx.Flash(body.position + Vector3.up, col, 7f * k, 4f, 0.35f);
            }
            catch (System.Exception e) { MC_Debug.Caught("look aura", e); }
        }

        // Each shot style's own body: the bolt is a dart with a colour trail; the blade is a
        // spinning disc of arcs; the rock is a rock with dust in its wake; the flame is a ball of
        // fire with smoke behind it.
        private static GameObject ShotBody(ShotStyle style, Color col, float sz, Vector3 at, Vector3 d, out Transform spin)
        {
            // Only the blade hands back a pivot; every other style leaves this null.
            spin = null;
            Color bright = Hot(col, 0.85f);
            bool white = MC_FxPlus.Bright(col);
            GameObject g;
            switch (style)
            {
                case ShotStyle.Bolt:
                {
                    g = new GameObject("MC_LookShotBolt");
                    // The dart is never shorter than 1.2, however small the shot.
                    float length = Mathf.Max(1.2f, sz * 5f);
                    // The dart points down local forward and tapers back from the head. Two
                    // lines over each other, the wide one the colour and the narrow one bright.
                    foreach (bool core in new[] { false, true })
                    {
                        var beam = new GameObject("MC_LookDart").AddComponent<LineRenderer>();
                        beam.transform.SetParent(g.transform, false);
                        beam.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.SoftLine, core || white);
                        beam.textureMode = LineTextureMode.Stretch;
                        // Local-space points, so the dart moves and turns with the shot body.
                        beam.useWorldSpace = false;
                        beam.positionCount = 2;
                        beam.SetPosition(0, Vector3.zero);
                        // The tail runs down local back; once the body faces along the shot, the
                        // head leads.
                        beam.SetPosition(1, Vector3.back * length);
                        beam.widthCurve = Taper;
                        beam.widthMultiplier = core ? sz * 0.5f : sz * 1.6f;
                        // The core uses the bright colour on light shots and the accent on others;
                        // the outer line is the colour at 0.6 alpha.
                        var edge = core ? (white ? bright : Accent(col)) : A(col, 0.6f);
                        beam.startColor = edge;
                        beam.endColor = A(edge, 0f);
                        beam.numCapVertices = 2;
                        beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        beam.receiveShadows = false;
                    }
                    MC_Billboard.Make(g.transform, "core",
                        new Color(bright.r * 0.6f, bright.g * 0.6f, bright.b * 0.6f, 0.9f),
                        sz * 1.6f, 0f, 0.1f);
                    AddTrail(g.transform, A(col, 0.7f), sz * 0.7f, 0.14f);
                    AddLight(g, col, sz);
                    break;
                }
                case ShotStyle.Blade:
                {
                    g = new GameObject("MC_LookShotBlade");
                    var pivot = new GameObject("MC_LookSpin").transform;
                    pivot.SetParent(g.transform, false);
                    spin = pivot;
                    float radius = sz * 1.1f;
                    if (Ink(col))
                    {
                        // a dark blade reads as nothing laid down as a disc: thin edge lines only
                        HeldArc(spin, radius, radius * 0.34f, A(Color.Lerp(col, Accent(col), 0.35f), 0.9f), A(col, 0.8f), 0);
                        // A hair larger than the body arc, so the edge line sits on the outer rim.
                        HeldArc(spin, radius * 1.005f, radius * 0.1f, Accent(col), Accent(col), 2);
                    }
                    else
                    {
                        var hot = Lift(col);
                        Color face = Hot(hot, 0.8f);
                        // Full alpha, so the disc face stays solid whatever the input alpha.
                        face.a = 1f;
                        HeldArc(spin, radius, radius * 0.7f, A(hot, 0.3f), A(hot, 0.3f), 1);
                        HeldArc(spin, radius, radius * 0.36f, face, A(hot, 0.85f), 0);
                        Color edge = Hot(hot, 0.95f);
                        edge.a = 1f;
                        HeldArc(spin, radius * 1.005f, radius * 0.08f, edge, edge, 2);
                    }
                    MC_Billboard.Make(g.transform, "glow", new Color(col.r * 0.5f, col.g * 0.5f, col.b * 0.5f, 0.45f), radius * 2.4f, 0f, 0.08f);
                    AddTrail(g.transform, A(col, 0.45f), radius * 1.6f, 0.2f);
                    if (Rich) Wake(g.transform, bright, col, "glow", true, 4f, 0f, 0.3f, 0.12f * Mathf.Sqrt(sz), radius * 0.8f, 0f, Shrink);
                    AddLight(g, col, sz);
                    break;
                }
                case ShotStyle.Rock:
                    g = MC_Rocks.Make(at, sz * 1.6f, col);
                    if (Rich)
                    {
                        var dust = new Color(0.55f, 0.49f, 0.41f, 0.5f);
                        Wake(g.transform, dust, A(dust, 0.35f), "smoke", false, 3f, 0f, 0.8f, sz * 1.4f, sz * 0.5f, -0.05f, Grow);
                    }
                    break;
                case ShotStyle.Flame:
                {
                    g = new GameObject("MC_LookShotFlame");
                    MC_Billboard.Make(g.transform, "core", new Color(bright.r * 0.6f, bright.g * 0.6f, bright.b * 0.6f, 0.95f), sz * 1.4f, 0f, 0.12f);
                    MC_Billboard.Make(g.transform, "glow", new Color(col.r * 0.5f, col.g * 0.5f, col.b * 0.5f, 0.7f), sz * 3f, 0f, 0.1f);
                    // The main module is a view onto the system, so setting its rotation here
                    // changes the particles.
                    var fire = Wake(g.transform, bright, col, "flame", white, 8f, 45f, 0.35f, sz * 1.8f, sz * 0.4f, -0.3f, Shrink).main;
                    fire.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                    if (Rich)
                    {
                        var smoke = new Color(0.14f, 0.12f, 0.11f, 0.55f);
                        Wake(g.transform, smoke, A(smoke, 0.35f), "smoke", false, 3f, 0f, 1.1f, sz * 1.8f, sz * 0.4f, -0.12f, Grow);
                    }
                    AddLight(g, col, sz);
                    break;
                }
                default:
                    g = MC_Vfx.Orb(col, sz, false);
                    AddTrail(g.transform, A(col, 0.75f), 0.9f, 0.3f);
                    if (Rich) Wake(g.transform, bright, col, "glow", true, 5f, 0f, 0.4f, 0.12f, 0.4f, -0.1f, Shrink);
                    break;
            }
            // Children were parented without keeping world position, so they follow the body to
            // this point.
            g.transform.position = at;
            // Every style but the rock faces along the shot's direction
            if (style != ShotStyle.Rock) g.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
            // With no handler registered this does nothing.
            MC_Hooks.TagFx?.Invoke(g);
            return g;
        }
        // One arc held on the spinning pivot, at the pivot's position and rotation.
        // The profile picks how the arc is drawn.
        private static void HeldArc(Transform parent, float radius, float thick, Color edge, Color body, int profile)
        {
            var arc = MC_LookArc.Make(parent.position, parent.forward, parent.up,
                radius, 220f, thick, edge, body, 60f, 0f, 0f, profile, false, 0f);
            arc.hold = true;
            // Parented without keeping world position and reset to zero, so the arc sits exactly
            // on the pivot and turns with it.
            arc.transform.SetParent(parent, false);
            arc.transform.localPosition = Vector3.zero;
            arc.transform.localRotation = Quaternion.identity;
        }

        // A small lift-off where the shot is born, in the weapon's own way
        private static void ShotMuzzle(Vector3 from, Vector3 d, Color col, float sz, ShotStyle style)
        {
            // A rock gets only a grey burst: no glow or ring.
            if (style == ShotStyle.Rock)
            {
                MC_Vfx.Burst(from, new Color(0.4f, 0.35f, 0.3f, 0.9f), 8, 3f, 0.1f, 0.6f, 1.5f, 0.2f);
                return;
            }
            MC_FxPlus.Glow(from, Hot(col, 0.8f), sz * CrossMax, 0.14f, style != ShotStyle.Flame);
            // an expanding ring facing along the shot
            var ring = MC_FxPlus.Piece("MC_LookRing", MC_FxPlus.Quad, MC_FxMat.Tex("shock"), col, from + d * sz * 0.5f, Quaternion.LookRotation(d), 0.2f);
            ring.from = Vector3.one * sz * 0.8f;
            ring.to = Vector3.one * sz * CleaveMax;
            ring.inFrac = 0.05f;
            ring.outFrac = 0.8f;
        }

        // The shot ends: its particles and trails detach and fade out on their own, the body is
        // destroyed, and the impact is drawn in the weapon's own way.
        private static void ShotEnd(GameObject g, Vector3 at, Color col, float sz, ShotStyle style)
        {
            if (g != null)
            {
                // Particles and trails are unparented, keeping their world position, before the
                // body is destroyed. Otherwise they would die with it and cut off mid-air instead
                // of fading.
                foreach (var ps in g.GetComponentsInChildren<ParticleSystem>())
                {
                    ps.transform.SetParent(null, true);
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    // Emission stops, but particles already out live on; the object goes 2.5 s
                    // later.
                    Object.Destroy(ps.gameObject, 2.5f);
                }
                foreach (var tr in g.GetComponentsInChildren<TrailRenderer>())
                {
                    tr.transform.SetParent(null, true);
                    tr.emitting = false;
                    // A trail is kept for its own time plus 0.3 s, so its last segment has faded
                    // before it is removed.
                    Object.Destroy(tr.gameObject, tr.time + 0.3f);
                }
                Object.Destroy(g);
            }
            switch (style)
            {
                case ShotStyle.Rock:
                    // Chip count grows with size: size 1 gives 7 chips.
                    MC_Rocks.Burst(at, 4 + (int)(sz * 3f), 3f + sz * 2f, sz * 0.4f);
                    break;
                case ShotStyle.Flame:
                    MC_FxPlus.Glow(at, col, sz * 3f, 0.25f, false);
                    MC_FxRework.Smoke(at, new Color(0.15f, 0.13f, 0.12f, 0.5f), 0.4f, sz * 1.6f, 25f);
                    break;
                default:
                    MC_FxPlus.Glow(at, Hot(col, 0.6f), sz * 2.2f, 0.18f, false);
                    break;
            }
        }

        // The world-space trail a shot drags behind it
        private static TrailRenderer AddTrail(Transform parent, Color col, float width, float time)
        {
            var o = new GameObject("MC_LookTrail");
            o.transform.SetParent(parent, false);
            var tr = o.AddComponent<TrailRenderer>();
            tr.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.SoftLine, MC_FxPlus.Bright(col));
            tr.textureMode = LineTextureMode.Stretch;
            tr.time = time;
            tr.minVertexDistance = 0.08f;
            tr.widthMultiplier = width;
            tr.widthCurve = Taper;
            tr.startColor = col;
            tr.endColor = A(col, 0f);
            tr.numCapVertices = 2;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            return tr;
        }

        /// <summary>
        /// Shot light without shadows; its range grows with size: size 1 gives 8, size 2 gives 13.
        /// </summary>
        private static void AddLight(GameObject g, Color col, float sz)
        {
            var l = g.AddComponent<Light>();
            l.color = col;
            l.range = sz * 5f + 3f;
            l.intensity = 2.5f;
            l.shadows = LightShadows.None;
        }

        // A looping particle stream the shot carries with it, emitting by distance and by time,
        // both scaled by the particle setting.
        private static ParticleSystem Wake(Transform parent, Color a, Color b, string tex, bool additive,
            float perMetre, float rate, float life, float size, float spread, float gravity, AnimationCurve sizeCurve)
        {
            var ps = Ps("MC_LookWake", parent.position, a, b,
                life * 0.6f, life, 0f, 0.4f, size * 0.6f, size,
                gravity, tex, additive, sizeCurve);
            // Keeps its world position, which is the parent's own, so it starts at the parent's
            // origin.
            ps.transform.SetParent(parent, true);
            var main = ps.main;
            main.loop = true;
            // Looping with a 1 s cycle, so it emits until ShotEnd stops it.
            main.duration = 1f;
            main.maxParticles = 150;
            // Particles take the size of the parent chain, so a larger rock makes larger dust.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission;
            // Both rates follow the particle setting; at zero the wake emits nothing.
            em.rateOverTime = rate * MC_CombatHooks.Particles;
            em.rateOverDistance = perMetre * MC_CombatHooks.Particles;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // A floor of 0.02 so the emitter sphere never collapses to a point.
            shape.radius = Mathf.Max(0.02f, spread);
            ps.Play();
            return ps;
        }

        // A crack on the ground between two points: LookLine polylines waved side to side, a
        // white-hot core over a wider glow, with sparks and chips along the way, dust in the
        // middle and a crack decal at the far end.
        public static void Fissure(Vector3 from, Vector3 to, Color col, float width = 0.4f, float seconds = 1.8f)
        {
            try
            {
                width = Mathf.Clamp(width, 0.05f, 4f);
                seconds = Mathf.Clamp(seconds, 0.3f, 8f);
                Vector3 along = to - from;
                // Length and direction are measured flat; each point's height comes from the
                // ground lookup below.
                along.y = 0f;
                float length = along.magnitude;
                if (length < 0.3f) return;
                Vector3 dir = along / length;
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
                // About one point every 0.6 m, held between 6 and 24: a 6 m crack gets 10 points.
                // n is never below 6, so n - 1 below cannot be zero.
                int n = Mathf.Clamp((int)(length / 0.6f), 6, 24);
                var line = new Vector3[n];
                // a slow wave across the crack, nothing at the ends so they stay where they were put
                float phase = Random.value * Mathf.PI * 2f;
                float turns = Random.Range(1.2f, 2.2f);
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    // Sin(t·π) fades the wave to nothing at both ends; the ends are also forced to
                    // zero so the crack starts and ends exactly at from and to.
                    float wave = (i == 0 || i == n - 1) ? 0f :
                        (Mathf.Sin(t * turns * Mathf.PI * 2f + phase) * 0.4f + Random.Range(-0.15f, 0.15f)) * width * Mathf.Sin(t * Mathf.PI);
                    // Each point sits 0.08 above the ground under it.
                    line[i] = MC_PFx.Ground(from + along * t + side * wave) + Vector3.up * 0.08f;
                }
                // Shared by all three lines and the spark delays: 5 m gives 0.1, and anything past
                // 10 m caps at 0.2.
                float stay = Mathf.Clamp(length * 0.02f, 0.06f, 0.2f);
                var hot = Glowing(col);
                var whiteHot = Hot(hot, 0.6f);
                MC_LookLine.Poly(line, A(hot, 0.4f), width * 2.4f, seconds * 0.8f, stay, FissureCurve, 0.7f);
                MC_LookLine.Poly(line, A(whiteHot, 0.95f), width * 0.7f, seconds, stay, FissureCurve, 0.6f);
                MC_LookLine.Poly(line, A(Hot(hot, 0.92f), 1f), width * 0.22f, seconds * 0.7f, stay, FissureCurve, 0.6f);
                if (Rich)
                {
                    int step = Mathf.Clamp((int)(length / 1.5f), 2, 6);
                    for (int i = 0; i < step; i++)
                    {
                        // Samples the middle of each equal stretch of the line: step 3 over n 10
                        // picks points 1, 5 and 8.
                        var p = line[Mathf.Clamp((int)(((i + 0.5f) / step) * n), 0, n - 1)];
                        // Delays are spread over the same stay time, so sparks run along the crack
                        // in order. p is declared inside the loop, so each delayed call keeps its
                        // own point.
                        MC_PQ.Later(stay * (i + 0.5f) / step, () =>
                        {
                            MC_FxPlus.Streaks(p, hot, 5, 3f, 0.6f, 0.06f + width * 0.1f, -0.8f);
                            MC_Vfx.Burst(p + Vector3.up * 0.1f, new Color(0.35f, 0.3f, 0.25f, 0.95f), 5, 3f + width * 3f, 0.08f + width * 0.1f, 0.9f, 1.8f, 0.2f);
                        });
                    }
                    Dust(line[n / 2], length * 0.4f, 0.9f);
                }
                // a crack decal at the far end, where the fissure ends
                MC_Decals.Place(line[n - 1], "crack", new Color(0.12f, 0.1f, 0.09f, 0.55f), width * 5f, 5f, false, -1f);
            }
            catch (System.Exception e) { MC_Debug.Caught("look fissure", e); }
        }

        // A burst of thin rays around one point, spread in the camera's view plane
        public static void Rays(Vector3 at, Color col, float size, int count = 8)
        {
            var cam = MC_CombatHud.Cam();
            // With no camera the rays lie in the world's X–Y plane.
            var right = cam != null ? cam.transform.right : Vector3.right;
            var up = cam != null ? cam.transform.up : Vector3.up;
            count = Mathf.Clamp(count, 3, 16);
            size = Mathf.Clamp(size, 0.2f, 30f);
            float start = Random.value * 360f;
            for (int i = 0; i < count; i++)
            {
                // Rays are evenly spaced with up to 0.3 of a step of jitter: 8 rays sit 45° apart,
                // give or take 13.5°.
                float a = (start + (i + Random.Range(-0.3f, 0.3f)) * 360f / count) * Mathf.Deg2Rad;
                var dir = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                float reach = size * Random.Range(1.3f, 2.4f);
                // Each ray starts 0.3 size out from the centre and brightens from faint to full
                // towards its tip.
                MC_LookLine.Make(at + dir * size * 0.3f, at + dir * reach, A(col, 0.2f), col,
                    size * Random.Range(0.07f, 0.13f), 0.2f, 0.04f, 0.06f, 0.14f, Spike, 0f);
            }
        }

        // An expanding ring in the air, facing along the normal (or the camera when there is none)
        public static void AirRing(Vector3 at, Vector3 normal, Color col, float radius, float seconds = 0.3f)
            => AirRing(at, normal, col, radius, seconds, "shock");

        private static void AirRing(Vector3 at, Vector3 normal, Color col, float radius, float seconds, string tex)
        {
            // A zero normal makes the ring face the camera instead.
            bool flatFace = normal.sqrMagnitude < 0.0001f;
            var ringCol = Glowing(col);
            // Alpha is 0.55 of the given alpha, with the given alpha capped at 1.
            ringCol.a = Mathf.Min(col.a, 1f) * 0.55f;
            var ring = MC_FxPlus.Piece("MC_LookAirRing", MC_FxPlus.Quad, MC_FxMat.Tex(tex), ringCol, at,
                flatFace ? Quaternion.identity : Quaternion.LookRotation(normal),
                Mathf.Clamp(seconds, 0.08f, 3f));
            ring.billboard = flatFace;
            ring.from = Vector3.one * radius * 0.3f;
            // Grows from 0.3 to 2.3 times the radius.
            ring.to = Vector3.one * radius * 2.3f;
            ring.inFrac = 0.04f;
            ring.outFrac = 0.8f;
            ring.easePow = 4f;
        }

        // Short bright strokes along the way the unit is headed
        public static void SpeedLines(Vector3 from, Vector3 to, Color col, float scale = 1f)
        {
            var path = to - from;
            float length = path.magnitude;
            // Too short to draw; this also guards the division below.
            if (length < 0.3f) return;
            var dir = path / length;
            var tint = Hot(col, 0.7f);
            // About 1.2 strokes per metre, held between 6 and 12: 5 m gives 6.
            int n = Mathf.Clamp((int)(length * 1.2f), 6, 12);
            for (int i = 0; i < n; i++)
            {
                var off = Perp(dir) * Random.Range(0.3f, 1.2f) * scale;
                // Strokes start in the first 60% of the path and run 30–60% of its length, so some
                // reach past the end point.
                float t = Random.Range(0f, 0.6f);
                var a = from + path * t + off;
                var b = a + dir * length * Random.Range(0.3f, 0.6f);
                MC_LookLine.Make(a, b, A(tint, 0.85f), A(tint, 0f),
                    Random.Range(0.035f, 0.08f) * scale, 0.24f, 0.05f, 0.07f, 0.15f, Taper, Random.Range(0f, 0.08f));
            }
        }

        // A brief cloud of dust kicked up from the ground, sized to the radius given
        public static void Dust(Vector3 ground, float radius, float seconds = 0.9f)
        {
            // When the effect budget refuses, no dust is made at all.
            if (!MC_FxBudget.Allow()) return;
            radius = Mathf.Clamp(radius, 0.4f, 30f);
            seconds = Mathf.Clamp(seconds, 0.3f, 4f);
            var col = new Color(0.58f, 0.52f, 0.44f, 0.5f);
            // Upward speed scales with radius over time: radius 2 over 0.9 s gives about 3.56.
            float rise = radius / seconds * 1.6f;
            var ps = Ps("MC_LookDust", ground + Vector3.up * 0.25f, col, A(col * 1.15f, 0.4f),
                seconds * 0.8f, seconds * 1.4f, rise * 0.6f, rise,
                Mathf.Clamp(radius * 0.35f, 0.5f, 5f), Mathf.Clamp(radius * 0.6f, 0.8f, 7f),
                -0.04f, "smoke", false, Grow);
            // Turned 90° about X so the circle emitter lies flat on the ground.
            ps.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = Mathf.Max(0.1f, radius * 0.2f);
            // A thickness of zero emits from the rim only.
            shape.radiusThickness = 0f;
            Dampen(ps, rise * 0.2f, 0.18f);
            // Particle count is 12 plus 1.5 per unit of radius, held between 12 and 30: radius 4
            // gives 18.
            Fire(ps, Mathf.Clamp((int)(12f + radius * 1.5f), 12, 30), seconds * 1.4f);
        }

        // ---------- local helpers ----------

        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        // The expensive extras hold off when the chosen quality settings give particles less
        private static bool Rich { get { return MC_SeriesLook.Quality >= 1 && MC_CombatHooks.Quality >= 0.5f; } }
        private static Vector3 Flat(Vector3 v)
            => (v.y = 0f, v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward).Item2;
        // the shared white-hot ramp
        private static Color Hot(Color c, float amount) => MC_FxMat.WhiteHot(c, amount);
        private static Color A(Color c, float a) { c.a = a; return c; }
        // The colour scaled up so its brightest channel is full; a near-black gets a fixed pale
        // lavender instead.
        private static Color Accent(Color c)
        {
            // Scales the brightest channel to 1: (0.2, 0.1, 0.05) becomes (1, 0.5, 0.25). Below
            // 0.06 the lavender stands in, so a near-zero channel is never divided by.
            float hot = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return hot < 0.06f ? new Color(0.7f, 0.68f, 0.78f, 1f)
                : new Color(c.r / hot, c.g / hot, c.b / hot, 1f);
        }

        internal static bool Ink(Color c) => MC_LookArc.Ink(c);
        internal static Color Lift(Color c) => MC_LookArc.Lift(c);

        // The colour as a glow draws it: a light colour is lifted, a dark one takes its accent
        // and keeps its alpha.
        internal static Color Glowing(Color c)
        {
            if (!Ink(c)) return Lift(c);
            var g = Accent(c);
            g.a = c.a;
            return g;
        }


        // Where the ground is under a point and whether the point is near enough for a ring and
        // dust to sit on it rather than float
        private static bool NearGround(Vector3 p, out Vector3 g)
        {
            g = MC_PFx.Ground(p);
            // A point below the ground gives a negative gap and still counts as near.
            return p.y - g.y < 2.5f;
        }
        private static Vector3 Perp(Vector3 d)
        {
            // A random direction flattened against d; if it lands along d, the cross with up is
            // used instead.
            var p = Vector3.ProjectOnPlane(Random.onUnitSphere, d);
            return p.sqrMagnitude > 0.0001f ? p.normalized : Vector3.Cross(d, Vector3.up).normalized;
        }
    }
}
