/*
 * Builds the visual response to hits: BluntHit, BlastHit, EnergyHit, PierceHit, GroundHit and
 * DarkHit each stack glow pieces, rings, particle bursts, a screen flash and a camera shake, all
 * scaled from one size value, and a rich flag adds extra layers. The public helpers are reused by
 * those hits: BlastHit calls Shockwave, and GroundHit calls Debris and Shockwave. Gather and Bolt
 * start coroutines that run over later frames, GatherRun following a live transform and BoltRun
 * redrawing a jagged line built by Jag. Shockwave, GatherRun, BoltRun and Debris read the shared
 * Rich value themselves instead of taking a flag, and Shockwave and Debris catch their own
 * exceptions and pass them to MC_Debug.Caught.
 */
using System.Collections;
using UnityEngine;
namespace GarneNo;
public static partial class MC_Redo
{
    static void BluntHit(Vector3 at, Color col, float size, bool rich)
    {
        Color hot = Hot(col, 0.85f);
        MC_FxPlus.Glow(at, hot, size * CrossMax, 0.14f);
        MC_FxPlus.Glow(at, col, size * 3f, 0.24f, false);
        AirRing(at, Vector3.zero, Hot(col, 0.4f), size * 1.3f, 0.22f);
        if (rich)
        {
            Rays(at, hot, size, 8);
            // The ground dust is added only when NearGround reports a ground point through g, so a
            // rich hit in open air still gets rays but no dust.
            if (NearGround(at, out var g)) Dust(g, size * 1.6f, 0.8f);
        }
        // The streak count is clamped to 6..30: size 2 gives 20, size 0.4 gives 4 and is raised to
        // 6, and size 5 gives 50 and is cut to 30.
        MC_FxPlus.Streaks(at, col, Mathf.Clamp((int)(10f * size), 6, 30), 6f + size * 4f, 0.3f, 0.07f + 0.02f * size, 0.6f);
        MC_Waves.Ring(at, size * 1.6f, 0.3f, 0.05f);
        MC_Vfx.Flash(at, col, 4f + size * 3f, 3f, 0.18f);
        // Shake strength is clamped so that tiny and huge hits stay bounded: size 2 gives 0.1, and
        // size 0.4 gives 0.02, which is raised to 0.03.
        MC_CamShake.Shake(Mathf.Clamp(0.05f * size, 0.03f, 0.3f), 0.18f);
    }

    static void BlastHit(Vector3 at, Color col, float size, bool rich)
    {
        Color hot = Hot(col, 0.85f);
        MC_FxPlus.Glow(at, hot, size * 3f, 0.12f, false);
        MC_FxPlus.Glow(at, col, size * 3.6f, 0.4f, false);
        var ball = Ps("MC_LookFireball", at, hot, col, 0.35f, 0.6f,
            size * 1.2f, size * CleaveMax, size * 0.9f, size * 1.7f,
            -0.25f, "flame", MC_FxPlus.Bright(col), Grow);
        var bs = ball.shape;
        bs.shapeType = ParticleSystemShapeType.Sphere;
        bs.radius = size * 0.35f;
        // The shape is set before Fire so that the burst spawns from a sphere of radius 0.35 ×
        // size instead of the default shape.
        Dampen(ball, size * 0.6f, 0.15f);
        // Size 2 fires 24 particles, and size 6 would fire 44 but is capped at 40.
        Fire(ball, Mathf.Clamp((int)(14f + size * 5f), 14, 40), 0.6f);
        if (rich)
        {   // gently rising ash
            // The ash is mostly dark grey with a fifth of the dimmed hit colour mixed in, and its
            // alpha is set to 0.65 after the lerp, so the alpha of col never reaches the smoke.
            var ashC = Color.Lerp(new Color(0.16f, 0.14f, 0.13f), col * 0.3f, 0.2f); ashC.a = 0.65f;
            var smoke = Ps("MC_LookSmoke", at, ashC, A(ashC * 1.5f, 0.5f), 1.2f, 2f,
                size * 0.6f, size * 1.8f, size * 1.2f, size * 2.2f,
                -0.08f, "smoke", false, Grow);
            var ss = smoke.shape;
            ss.shapeType = ParticleSystemShapeType.Sphere;
            ss.radius = size * 0.5f;
            Dampen(smoke, size * 0.4f, 0.12f);
            Fire(smoke, Mathf.Clamp((int)(8f + size * 2f), 8, 22), 2f);
            // ember streaks flung outward
            var spd = size * 4f;
            var emb = Ps("MC_LookEmbers", at, hot, col, 0.6f, 1.2f,
                spd, size * 9f, 0.07f * Mathf.Sqrt(size), 0.15f * Mathf.Sqrt(size),
                0.9f, "glow", true, Shrink);
            var es = emb.shape;
            es.shapeType = ParticleSystemShapeType.Sphere;
            es.radius = size * 0.3f;
            StretchRender(emb, 0.04f, 1.5f);
            Fire(emb, Mathf.Clamp((int)(14f + size * 4f), 14, 40), 1.2f);
            // quick warm flash-sparks: a flat star opening as the core blooms
            Rays(at, hot, size * 1.2f, 7);
        }
        // Everything in this block needs a ground point under the hit. The rock burst is added
        // only for rich hits, while the shockwave and the scorch decal are added for any grounded
        // blast.
        if (NearGround(at, out var ge))
        {
            Shockwave(ge, col, size * 2.3f, 0.5f);
            // The rock count is 4 + (int)(size × 2), so size 1.5 throws 7 chunks.
            if (rich) MC_Rocks.Burst(ge + Vector3.up * 0.2f, 4 + (int)(size * 2f),
                4f + size * 2f, 0.15f + 0.08f * size);
            MC_Decals.Place(ge, "scorch", new Color(0.08f, 0.06f, 0.05f, 0.85f),
                size * 2.6f, 8f, false);
        }
        MC_Waves.Ring(at, size * 2.4f, 0.45f, 0.09f);
        MC_Vfx.Flash(at, col, 6f + size * 5f, 6f, 0.4f);
        MC_CamShake.Shake(Mathf.Clamp(0.09f * size, 0.05f, 0.45f), 0.35f);
    }

    static void EnergyHit(Vector3 at, Color col, float size, bool rich)
    {
        Color hot = Hot(col, 0.9f);
        MC_FxPlus.Glow(at, hot, size * 1.5f, 0.18f, false);
        MC_FxPlus.Glow(at, col, size * CleaveMax, 0.32f, false);
        MC_FxPlus.Glow(at, Hot(col, 0.5f), size * 2.2f, 0.18f);
        AirRing(at, Vector3.zero, hot, size * 1.3f, 0.24f);
        if (rich)
        {
            Rays(at, col, size * 1.15f, 10);
            // The second, wider ring is queued 0.05 s later through MC_PQ.Later. The lambda
            // captures at, col and size, so the delayed ring uses the same values as this hit.
            MC_PQ.Later(0.05f, () => AirRing(at, Vector3.zero, col, size * 2.2f, 0.4f));
            var sp = Ps("MC_LookSparkle", at, hot, col, 0.25f, 0.5f,
                size * 3f, size * 8f, 0.08f * Mathf.Sqrt(size), 0.18f * Mathf.Sqrt(size),
                0.1f, "glow", true, Shrink);
            var pshape = sp.shape;
            pshape.shapeType = ParticleSystemShapeType.Sphere;
            pshape.radius = size * 0.2f;
            StretchRender(sp, 0.05f, 2f);
            // Fire gets 14 + 5 × size particles, clamped to 14..40, so size 1 gives 19.
            Fire(sp, Mathf.Clamp((int)(14f + size * 5f), 14, 40), 0.5f);
        }
        else MC_FxPlus.Streaks(at, col, 12, 5f + size * 4f, 0.3f, 0.08f, 0.2f);
        // Only grounded energy hits get the floor shockwave, and its colour is col with alpha
        // forced to 0.7.
        if (NearGround(at, out var g)) MC_FxPlus.Shockwave(g, size * 0.2f, size * 2f, A(col, 0.7f), 0.45f);
        MC_Waves.Ring(at, size * 1.8f, 0.35f, 0.06f);   // psychic ripple across the ground
        MC_Vfx.Flash(at, col, 5f + size * 3f, 4.5f, 0.25f);
        MC_CamShake.Shake(Mathf.Clamp(0.05f * size, 0.03f, 0.3f), 0.2f);
    }

    static void PierceHit(Vector3 at, Color col, float size, Vector3 dir, bool rich)
    {
        // The needle starts 0.8 × size behind the hit point and ends 2.8 × size ahead of it along
        // dir, so its length grows with size.
        Color hot = Hot(col, 0.9f);
        // a needle that strokes then tapers gone along its own aim
        MC_LookLine.Make(at - dir * size * 0.8f, at + dir * size * 2.8f,
            hot, A(col, 0f), size * 0.18f, 0.2f, 0.03f, 0.05f, 0.13f, SpearCurve);
        var burst = MC_FxPlus.Piece("MC_LookFlare", MC_FxPlus.Quad, MC_FxMat.Tex("star"),
            hot, at, Quaternion.identity, 0.18f);
        // The flare is a billboard with a random tilt of ±15°, so repeated pierces do not show the
        // same star.
        burst.billboard = true; burst.angle = Random.Range(-15f, 15f);
        burst.from = Vector3.one * size * 1.4f; burst.to = Vector3.one * size * 2.8f;
        burst.inFrac = 0.03f; burst.outFrac = 0.8f; burst.easePow = 5f;
        MC_FxPlus.Glow(at, col, size * 1.6f, 0.16f, false);   // a point of light, not a halo
        // The thrust ring is set 0.3 × size ahead of the hit along dir and faces dir. Unity's
        // LookRotation cannot orient to a zero vector, so dir needs to be non-zero here and at the
        // spray below.
        var thrust = MC_FxPlus.Piece("MC_LookRing", MC_FxPlus.Quad, MC_FxMat.Tex("shock"),
            col, at + dir * size * 0.3f, Quaternion.LookRotation(dir), 0.22f);
        thrust.from = Vector3.one * size * 0.3f;
        thrust.to = Vector3.one * size * 2.4f;
        thrust.inFrac = 0.04f; thrust.outFrac = 0.8f; thrust.easePow = 4f;
        // a single narrow spear, not a shower: particles stay close and fall away
        var smp = Ps("MC_LookSpray", at, hot, col, 0.15f, 0.35f,
            size * 6f, size * 14f, 0.06f * Mathf.Sqrt(size), 0.13f * Mathf.Sqrt(size), 0.6f, "glow", true, Shrink);
        // Rotating the spray to face dir points its 18° cone along the pierce, so the particles
        // form a narrow spear and do not scatter all around.
        smp.transform.rotation = Quaternion.LookRotation(dir);
        var sshape = smp.shape;
        sshape.shapeType = ParticleSystemShapeType.Cone;
        sshape.angle = 18f;
        sshape.radius = 0.05f;
        StretchRender(smp, 0.05f, 3f);
        // In this method rich changes only the particle count, 22 against 10. Every other layer
        // fires either way.
        Fire(smp, rich ? 22 : 10, 0.35f);
        MC_Vfx.Flash(at, col, 3f + size * 2f, 3f, 0.15f);
        MC_CamShake.Shake(Mathf.Clamp(0.03f * size, 0.02f, 0.2f), 0.12f);
    }

    static void GroundHit(Vector3 at, Color col, float size, bool rich)
    {
        // The hit point is snapped to ground first, and all later layers use g instead of at.
        var g = MC_PFx.Ground(at);
        Debris(g, col, size);
        Shockwave(g, col, size * 2.4f, 0.55f);
        // The glowing crack decal appears only for colours that MC_FxPlus.Bright accepts.
        if (MC_FxPlus.Bright(col)) MC_Decals.Place(g, "crack", A(Hot(col, 0.3f), 0.9f), size * 3f, 2.5f, true);
        var fl = MC_FxPlus.Piece("MC_LookGroundFlash", MC_FxPlus.Quad, MC_FxPlus.GlowTex,
            Hot(col, 0.5f), g + Vector3.up * 0.08f, Quaternion.Euler(90f, 0f, 0f), 0.3f);
        fl.from = Vector3.one * size * 2f; fl.to = Vector3.one * size * 3.5f;
        fl.inFrac = 0.03f; fl.outFrac = 0.8f;
        if (rich) Dust(g, size * CrossMax, 1.1f);
        MC_Waves.Ring(g + Vector3.up * 0.5f, size * 2.5f, 0.45f, 0.08f);
        MC_Vfx.Flash(g + Vector3.up, col, 5f + size * 3f, 3.5f, 0.3f);
        MC_CamShake.Shake(Mathf.Clamp(0.1f * size, 0.05f, 0.45f), 0.4f);
    }

    static void DarkHit(Vector3 at, Color col, float size, bool rich)
    {
        Color ink = Accent(col);
        // core keeps a fifth of each channel of col and is almost opaque, so the collapse reads as
        // dark.
        Color core = new Color(col.r * 0.2f, col.g * 0.2f, col.b * 0.2f, 0.95f);
        MC_FxPlus.Glow(at, new Color(0f, 0f, 0f, 0.95f), size * CleaveMax, 0.18f);
        // crush is set to shrink, from 2.4 × size down to 0.3 × size, so the piece draws inward
        // instead of blooming outward like the other glows.
        var crush = MC_FxPlus.GlowPiece(at, core, size * 0.3f, 0.5f, false);
        crush.from = Vector3.one * size * 2.4f; crush.to = Vector3.one * size * 0.3f;
        crush.easePow = 2f; crush.inFrac = 0.04f; crush.outFrac = 0.3f;
        AirRing(at, Vector3.zero, ink, size * 1.5f, 0.3f);
        MC_FxPlus.Glow(at, A(ink, 0.6f), size * 1.2f, 0.14f, false);
        if (rich)
        {
            var wisp = Ps("MC_LookWisps", at, core, A(Color.Lerp(core, ink, 0.25f), 0.7f), 0.8f, 1.4f,
                size * 0.5f, size * 2f, size * 0.7f, size * 1.4f, -0.15f, "smoke", false, Grow);
            var ws = wisp.shape;
            ws.shapeType = ParticleSystemShapeType.Sphere;
            ws.radius = size * 0.4f;
            var wn = wisp.noise;
            wn.enabled = true;
            // The noise strength scales with size, so larger dark hits churn their wisps harder.
            wn.strength = 0.6f * size;
            wn.frequency = 0.8f;
            Dampen(wisp, size * 0.5f, 0.1f);
            // The wisp count is 8 + 3 × size, clamped to 8..22, so size 2 gives 14.
            Fire(wisp, Mathf.Clamp((int)(8f + size * 3f), 8, 22), 1.4f);
            // dark forks leaping out of the collapse
            for (int i = 0; i < 4; i++)
                MC_Vfx.Lightning(at, at + Random.onUnitSphere * size * 1.7f,
                    A(ink, 0.85f), 0.04f * size, 0.25f, 6, 0.3f * size);
        }
        // Size 1 gives 8 streaks, and size 0.5 gives 4, which is raised to the minimum of 5.
        MC_FxPlus.Streaks(at, ink, Mathf.Clamp((int)(8f * size), 5, 20), 4f + size * 3f, 0.3f, 0.06f, 0.2f);
        MC_Waves.Ring(at, size * 1.5f, 0.4f, 0.07f);
        MC_Vfx.Flash(at, ink, 4f + size * 2f, 2f, 0.3f);
        MC_CamShake.Shake(Mathf.Clamp(0.05f * size, 0.03f, 0.3f), 0.22f);
    }

    // a wave of force rolling over the ground, with a bright leading ring
    public static void Shockwave(Vector3 ground, Color col, float radius, float seconds = 0.45f)
    {
        // The cel-style branch hands the whole effect to MC_CelKit and returns, so the clamps and
        // the try block below do not apply to it.
        if (MC_FxStyle.IsCel(MC_FxStyle.Family.Blast))
        {
            MC_CelKit.Shockwave(ground, col, radius, seconds, MC_FxStyle.RampFor(col));
            return;
        }
        // Any exception below is logged through MC_Debug.Caught and is not passed on, so a failing
        // wave cannot break the hit that called it.
        try
        {
        // A radius of 100 becomes 60 and seconds of 0.05 becomes 0.1. Every later size and time is
        // derived from these clamped values.
        radius = Mathf.Clamp(radius, 0.3f, 60f);
        seconds = Mathf.Clamp(seconds, 0.1f, 5f);
        Vector3 at = ground + Vector3.up * 0.06f;   // above the ground plane's z-fight line
        Color tint = Ink(col) ? col : Lift(col);
        // The band sits at 0.08, the leading ring at 0.07 and the flash at 0.06 above the ground,
        // which fixes the order in which the flat quads layer. The band's alpha is col.a × 0.7, so
        // a translucent col gives a fainter wave.
        var band = MC_FxPlus.Piece("MC_LookWave", MC_FxPlus.Quad, MC_FxMat.Tex("ring"),
            A(Hot(tint, 0.5f), col.a * 0.7f), at + Vector3.up * 0.02f,
            Quaternion.Euler(90f, 0f, 0f), seconds);
        band.from = Vector3.one * radius * 0.25f; band.to = Vector3.one * radius * 2.4f;
        band.inFrac = 0.03f; band.outFrac = 0.7f; band.easePow = 3.5f;
        // This ground wave lasts 1.25 × seconds, so it outlives the band and flash drawn here.
        MC_FxPlus.Shockwave(ground, radius * 0.1f, radius * 1.05f, A(tint, col.a * 0.45f), seconds * 1.25f);
        var flash = MC_FxPlus.Piece("MC_LookWaveFlash", MC_FxPlus.Quad, MC_FxPlus.GlowTex,
            A(Hot(tint, 0.6f), col.a * 0.8f), at,
            Quaternion.Euler(90f, 0f, 0f), seconds * 0.5f);
        flash.from = Vector3.one * radius * 0.6f; flash.to = Vector3.one * radius * 1.1f;
        flash.inFrac = 0.04f; flash.outFrac = 0.8f;
        if (Rich)
        {
            var lead = MC_FxPlus.Piece("MC_LookWave", MC_FxPlus.Quad, MC_FxMat.Tex("shock"),
                A(tint, 0.3f), at + Vector3.up * 0.01f,
                Quaternion.Euler(90f, 0f, 0f), seconds * 1.1f);
            lead.from = Vector3.one * radius * 0.2f; lead.to = Vector3.one * radius * 1.5f;
            lead.inFrac = 0.05f; lead.outFrac = 0.8f; lead.easePow = 2.5f;
            // Only rich waves wider than 1.2 raise dust, which lasts 1.6 × seconds.
            if (radius > 1.2f) Dust(ground, radius * 0.9f, seconds * 1.6f);
        }
        // The ring width is clamped to 0.03..0.1: radius 2 gives 0.04, radius 10 gives 0.2 and is
        // cut to 0.1, and radius 1 gives 0.02 and is raised to 0.03.
        MC_Waves.Ring(ground + Vector3.up * 0.4f, radius, seconds,
            Mathf.Clamp(0.02f * radius, 0.03f, 0.1f));
        }
        catch (System.Exception e) { MC_Debug.Caught("look shockwave", e); }
    }

    // weapon-loading: force converges from the body into the held weapon
    public static void Gather(Transform at, Color col, float size, float seconds)
    {
        if (at == null) return;
        // A null transform makes the call do nothing. Otherwise size and seconds are clamped
        // before GatherRun is started as a coroutine.
        R.StartCoroutine(GatherRun(at, col, Mathf.Clamp(size, 0.2f, 20f), Mathf.Clamp(seconds, 0.05f, 20f)));
    }

    static IEnumerator GatherRun(Transform at, Color col, float size, float seconds)
    {
        Color hot = Hot(col, 0.85f);
        // Rich is read once, so the particle rate and the ring spawning stay consistent for the
        // whole run even if the value changes meanwhile.
        bool rich = Rich;
        // a surge and a breath: the weapon swells then stays lit, not strobing
        var pulse = MC_FxPlus.GlowPiece(at.position, hot, size * 0.9f, seconds + 0.1f, false);
        // Both glows follow the transform and last 0.1 s longer than the gather, so they do not
        // drop out before the loop below ends.
        pulse.follow = at; pulse.from = Vector3.one * size * 0.12f; pulse.to = Vector3.one * size * 0.9f;
        pulse.easePow = 1.4f; pulse.inFrac = 0.1f; pulse.outFrac = 0.06f;
        pulse.pulse = 0.25f; pulse.pulseSpeed = 24f;
        var breath = MC_FxPlus.GlowPiece(at.position, A(col, 0.55f), size * 2.2f, seconds + 0.1f, false);
        breath.follow = at; breath.from = Vector3.one * size * 0.3f; breath.to = Vector3.one * size * 2.2f;
        breath.easePow = 1.6f; breath.inFrac = 0.15f; breath.outFrac = 0.08f;
        breath.pulse = 0.2f; breath.pulseSpeed = 13f;
        // drawing in: particles converge on the weapon, the moment of energy gathering into you
        ParticleSystem ps = null;
        // The particle system is created only when MC_FxBudget.Allow() returns true. Otherwise the
        // gather shows only the glows and the rings.
        if (MC_FxBudget.Allow())
        {
            // start is also used as the emission sphere radius. With size 1, start is 2.4 and
            // -start / life is about -6.86, and at that rate a particle covers 2.4 units in its
            // 0.35 s life.
            float start = size * 2.4f, life = 0.35f;
            ps = Ps("MC_LookGather", at.position, hot, col, life, life,
                -start / life, -start / life * 0.8f, 0.05f + 0.04f * size, 0.1f + 0.06f * size,
                0f, "glow", MC_FxPlus.Bright(col), null);
            // The system is parented with its world position kept. Local simulation space and
            // hierarchy scaling then make the particles travel and scale with the weapon.
            ps.transform.SetParent(at, true);
            var main = ps.main;
            // The system loops with a duration of 1 so that it keeps emitting for a gather of any
            // length until it is stopped at the end.
            main.loop = true;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = start;
            shape.radiusThickness = 0.1f;
            var ccol = ps.colorOverLifetime;
            ccol.color = new ParticleSystem.MinMaxGradient(FadeInGradient());
            StretchRender(ps, 0.06f, 2.5f);
            var em = ps.emission;
            // For a rich gather with MC_CombatHooks.Particles at 1 and size 3, the size factor is
            // clamped to 2, giving 120 particles a second. A non-rich gather at size 0.4 gets 25 ×
            // 0.6 = 15.
            em.rateOverTime = (rich ? 60f : 25f) * MC_CombatHooks.Particles * Mathf.Clamp(size, 0.6f, 2f);
            ps.Play();
            MC_FxBudget.Track(ps.gameObject);
            // This timed destroy, at seconds + 1, removes the object even if this coroutine never
            // reaches its own cleanup.
            Object.Destroy(ps.gameObject, seconds + 1f);
        }
        // nextRing starts at 0 so that a rich gather spawns its first ring on the first frame.
        float end = Time.time + seconds, nextRing = 0f;
        // The loop ends when the time runs out or when the transform is destroyed, because Unity's
        // null test reports destroyed objects as null.
        while (Time.time < end && at != null)
        {
            if (rich && Time.time >= nextRing)
            {
                // A new ring every 0.24 s gives about five rings over a one-second gather,
                // depending on frame timing.
                nextRing = Time.time + 0.24f;
                var ring = MC_FxPlus.Piece("MC_LookGatherRing", MC_FxPlus.Quad, MC_FxMat.Tex("ring"),
                    A(col, 0.7f), at.position, Quaternion.identity, 0.32f);
                ring.billboard = true; ring.follow = at;
                // Each ring shrinks from CleaveMax × size to 0.3 × size, so the rings close in on
                // the weapon.
                ring.from = Vector3.one * size * CleaveMax; ring.to = Vector3.one * size * 0.3f;
                ring.easePow = 2f; ring.inFrac = 0.35f; ring.outFrac = 0.25f;
            }
            yield return null;
        }
        if (ps != null)
        {
            // StopEmitting lets the particles already alive finish their flight. Unparenting keeps
            // the system from going with the weapon during its last 0.5 s.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            ps.transform.SetParent(null, true);
            Object.Destroy(ps.gameObject, 0.5f);
        }
    }

    // lightning from one point to another, bright and then gone
    public static void Bolt(Vector3 from, Vector3 to, Color col, float width = 0.15f)
    {
        // The bolt is skipped only when the budget refuses and more than 200 effects are live. A
        // refusal while 200 or fewer are live still draws it.
        if (!MC_FxBudget.Allow() && MC_FxBudget.Live > 200) return;
        R.StartCoroutine(BoltRun(from, to, col, Mathf.Clamp(width, 0.02f, 3f)));
    }

    static IEnumerator BoltRun(Vector3 from, Vector3 to, Color col, float width)
    {
        float len = Vector3.Distance(from, to);
        // A bolt shorter than 0.05 draws nothing at all, not even the impact glows.
        if (len < 0.05f) yield break;
        bool outline = MC_FxPlus.Bright(col);
        Color hot = outline ? Hot(col, 0.85f) : Accent(col);
        Color glowCol = A(col, 0.5f);
        // The recursion depth grows with length: length 10 gives 6, length 5 gives 5 and length 2
        // gives 4.
        int depth = len > 8f ? 6 : len > 3f ? 5 : 4;
        // A bolt shorter than 1.5 has no forks. A rich bolt gets 2 forks, or 3 when longer than 6,
        // and a non-rich bolt gets 1.
        int branches = len < 1.5f ? 0 : Rich ? 2 + (len > 6f ? 1 : 0) : 1;
        // The point counts are 2^k + 1 so that Jag can halve each segment evenly. Depth 6 gives 65
        // main points and 17 fork points, and depth 4 gives 17 and 5.
        int n = (1 << depth) + 1, bn = (1 << Mathf.Max(2, depth - 2)) + 1;
        var main = new Vector3[n];
        var fork = new Vector3[bn];
        // Index 0 holds the main bolt and indices 1..branches hold the forks. Each has a wide glow
        // line and a thin core line.
        var glow = new LineRenderer[1 + branches];
        var core = new LineRenderer[1 + branches];
        for (int i = 0; i <= branches; i++)
        {
            int pts = i == 0 ? n : bn;
            float wd = i == 0 ? width : width * 0.55f;
            // crisp colour line + soft halo: brightens a bright backdrop, darkens a dark one
            glow[i] = MC_Vfx.Line("MC_LookBoltGlow", glowCol, wd * 7f, pts);
            core[i] = MC_Vfx.Line("MC_LookBoltCore", hot, wd * 1.2f, pts);
            // Only the forks are tapered, so the main channel keeps its full width to the target.
            if (i > 0) { glow[i].widthCurve = Taper; core[i].widthCurve = Taper; }
            MC_FxBudget.Track(glow[i].gameObject);
        }
        float t0 = Time.time;
        int strikes = 0;
        while (true)
        {
            float t = Time.time - t0;
            // The whole bolt lasts 0.34 s from its first frame.
            if (t >= 0.34f) break;
            // a re-strike every 75ms: new path, new fork angles
            if (strikes < 3 && t >= strikes * 0.075f)
            {
                strikes++;
                Jag(main, from, to, 0.32f);
                glow[0].SetPositions(main);
                core[0].SetPositions(main);
                for (int i = 1; i <= branches; i++)
                {
                    // Forks leave from the middle three fifths of the main path: with 65 points
                    // the node index falls in 13..51.
                    var node = main[Random.Range(n / 5, n * 4 / 5)];
                    // The fork direction leans 30–55% of the way from the bolt's axis toward a
                    // random direction, and the fork is 20–40% as long as the bolt.
                    var dir = Vector3.Slerp((to - from).normalized, Random.onUnitSphere, Random.Range(0.3f, 0.55f));
                    Jag(fork, node, node + dir * len * Random.Range(0.2f, 0.4f), 0.35f);
                    glow[i].SetPositions(fork);
                    core[i].SetPositions(fork);
                }
                // The end-point glows, the streaks and the midpoint flash fire once, on the first
                // strike only.
                if (strikes == 1)
                {
                    MC_FxPlus.Glow(to, hot, Mathf.Clamp(width * 16f, 1f, 6f), 0.22f);
                    MC_FxPlus.Glow(to, col, Mathf.Clamp(width * 28f, 1.5f, 9f), 0.32f, false);
                    MC_FxPlus.Glow(from, col, Mathf.Clamp(width * 12f, 0.8f, 4f), 0.22f, false);
                    MC_FxPlus.Streaks(to, col, 10, 6f + width * 10f, 0.25f, 0.07f, 0.6f);
                    MC_Vfx.Flash(Vector3.Lerp(from, to, 0.5f), col, 4f + len * 0.6f, 4f, 0.3f);
                }
            }
            // The fade falls linearly from 1 to 0 over 0.34 s. The flicker holds at full for the
            // first 0.04 s, then takes a random value from 0.45 to 1 each frame.
            float fade = 1f - t / 0.34f;
            float flicker = t < 0.04f ? 1f : Random.Range(0.45f, 1f);
            for (int i = 0; i <= branches; i++)
            {   // forks are dimmer still: brightness is variety
                float a = fade * flicker * (i == 0 ? 1f : 0.85f);
                Color gc = glowCol; gc.a *= a;
                // The core alpha uses the square root, so the core outlasts the halo: at a = 0.25
                // the glow has 0.25 and the core 0.5.
                Color cc = hot; cc.a *= Mathf.Sqrt(a);
                glow[i].startColor = glow[i].endColor = gc;
                core[i].startColor = core[i].endColor = cc;
            }
            yield return null;
        }
        for (int i = 0; i <= branches; i++)
        {
            Object.Destroy(glow[i].gameObject);
            Object.Destroy(core[i].gameObject);
        }
    }

    // midpoint displacement
    static void Jag(Vector3[] pts, Vector3 a, Vector3 b, float rough)
    {
        // The endpoints are fixed first. Each pass then fills the midpoints between points that
        // are step apart and halves step, which needs a length of 2^k + 1: with 5 points, step 4
        // fills index 2, then step 2 fills indices 1 and 3.
        int n = pts.Length; pts[0] = a; pts[n - 1] = b;
        var axis = (b - a).normalized;
        for (int step = n - 1; step > 1; step /= 2)
            for (int i = 0; i + step < n; i += step)
            {
                int m = i + step / 2;
                // The offset is scaled by the current segment's span, so finer passes add smaller
                // kinks and the overall line keeps its course.
                float span = Vector3.Distance(pts[i], pts[i + step]);
                pts[m] = (pts[i] + pts[i + step]) * 0.5f +
                    Perp(axis) * span * rough * Random.Range(-1f, 1f);
            }
    }

    // rock chunks that tumble, land and stay, a crack in the ground, dust billowing up
    public static void Debris(Vector3 ground, Color col, float size)
    {
        try
        {
        // size is clamped to 0.2..20 before it is used for any count or scale below.
        size = Mathf.Clamp(size, 0.2f, 20f);
        var at = MC_PFx.Ground(ground);
        // The burst count is 6 + (int)(size × 5), so size 1 throws 11 chunks.
        MC_Rocks.Burst(at + Vector3.up * 0.2f, 6 + (int)(size * 5f), 4f + size * 3f, 0.16f + 0.1f * size);
        // Rich debris adds 2 + (int)size tumbling rocks, clamped to 2..5: size 1 gives 3, and size
        // 4 gives 6, which is cut to 5.
        if (Rich)
            for (int i = Mathf.Clamp(2 + (int)size, 2, 5); i > 0; i--)
            {
                var rock = MC_Rocks.Make(at + Random.insideUnitSphere * size * 0.3f + Vector3.up * 0.2f,
                    Mathf.Clamp(size * Random.Range(0.35f, 0.6f), 0.25f, 4f));
                var bit = rock.AddComponent<MC_RockBit>();
                var dir = Random.insideUnitSphere * 0.5f;
                // The horizontal jitter is at most 0.5 and y is forced to 1 before normalizing, so
                // every rock is launched mostly upward.
                dir.y = 1f;
                // At size 1 the launch speed is 8.5 scaled by 0.8–1.1, which is 6.8 to about 9.35.
                bit.vel = dir.normalized * (5f + size * 3.5f) * Random.Range(0.8f, 1.1f);
                bit.spin = Random.insideUnitSphere * 250f;
                // The ground height is stored on each MC_RockBit together with its velocity, spin
                // and life.
                bit.ground = at.y;
                bit.life = Random.Range(2f, 2.8f);
                MC_FxBudget.Track(rock);
            }
        // The dark crack is placed on every debris call, whatever the hit colour.
        MC_Decals.Place(at, "crack", new Color(0.12f, 0.1f, 0.08f, 0.9f), size * 3f, 6f, false);   // scorched dirt: dark earth on any ground
        // The coloured glowing crack is added only for bright colours at size 0.8 or more.
        if (MC_FxPlus.Bright(col) && size >= 0.8f)
            MC_Decals.Place(at, "crack", A(col, 0.85f), size * CrossMax, 1.8f, true);
        // the dust: a billowing, tan column
        var dustCol = new Color(0.55f, 0.49f, 0.41f, 0.6f);
        var dust = Ps("MC_LookDustBillow", at + Vector3.up * 0.3f,
            dustCol, A(dustCol * 1.2f, 0.45f), 1f, 1.6f,
            size * 0.8f, size * 2.2f, size * 0.9f, size * 1.7f, -0.05f, "smoke", false, Grow);
        // The -90° turn about X points the cone, which emits along local +Z, straight up, so the
        // dust billows upward.
        dust.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        var dshape = dust.shape;
        dshape.shapeType = ParticleSystemShapeType.Cone;
        dshape.angle = 50f;
        dshape.radius = size * 0.4f;
        Dampen(dust, size * 0.5f, 0.12f);
        // The dust count is 6 + 4 × size, clamped to 6..20, so size 1 gives 10 and size 5 gives
        // 20.
        Fire(dust, Mathf.Clamp((int)(6f + size * 4f), 6, 20), 1.6f);
        // grit in the air
        MC_Vfx.Burst(at + Vector3.up * 0.2f, new Color(0.35f, 0.3f, 0.25f, 0.95f),
            Mathf.Clamp((int)(10f * size), 6, 30), 3f + size * 2.5f, 0.08f + 0.05f * size,
            1f, 1.8f, 0.3f * size);
        // This final ground wave uses a fixed dusty tan instead of col, so the debris ring looks
        // the same for every hit colour.
        MC_FxPlus.Shockwave(at, 0.2f, size * 1.6f, new Color(0.5f, 0.44f, 0.37f, 0.6f), 0.5f);
        }
        catch (System.Exception e) { MC_Debug.Caught("look debris", e); }
    }
}
