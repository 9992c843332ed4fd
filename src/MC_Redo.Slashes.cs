/*
 * Registers named techniques that each run a JujutsuB routine, and builds slash and impact visuals
 * from a handful of styles. Slash clamps the size, lifts the centre to a band above any nearby
 * floor, and picks one of six cut builders. Each builder derives radius, lifetime and angles from
 * the size and tilt, then layers arcs, glows, flashes and delayed bursts through MC_LookArc,
 * MC_FxPlus, MC_Vfx and MC_PQ.Later. Impact clamps the size, falls back to a direction when none
 * is given, may hand off to MC_CelKit when a cel style is active, and otherwise dispatches by
 * style. Both public entry points catch any exception and report it to MC_Debug.Caught, so a
 * failed effect does not reach the caller.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using GarneNo;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarneNo
{
public static partial class MC_Redo
{
    /// <summary>
    /// Each entry pairs a display name with a handler taking (c, a). No handler here uses a. Most
    /// hand a JujutsuB coroutine to R.StartCoroutine, while SixEyes and SoulBody are called
    /// directly.
    /// </summary>
    static void RegisterJujutsuB()
    {
        Add("Lapse Blue Rush", (c, a) => R.StartCoroutine(JujutsuB.BlueRush(c)));
        Add("Maximum Output Blue", (c, a) => R.StartCoroutine(JujutsuB.MaxBlue(c)));
        Add("Red", (c, a) => R.StartCoroutine(JujutsuB.Red(c)));
        Add("Reversal Red - Point Blank", (c, a) => R.StartCoroutine(JujutsuB.PointBlank(c)));
        Add("Six Eyes and Infinity", (c, a) => JujutsuB.SixEyes(c));
        Add("World-Cutting Slash", (c, a) => R.StartCoroutine(JujutsuB.WorldSlash(c)));
        Add("Ten Shadows - Divine Dogs", (c, a) => R.StartCoroutine(JujutsuB.DivineDogs(c)));
        Add("Nue", (c, a) => R.StartCoroutine(JujutsuB.Nue(c)));
        Add("Toad", (c, a) => R.StartCoroutine(JujutsuB.Toad(c)));
        Add("Max Elephant", (c, a) => R.StartCoroutine(JujutsuB.MaxElephant(c)));
        Add("Rabbit Escape", (c, a) => R.StartCoroutine(JujutsuB.Rabbits(c)));
        // "Mahoraga" and "Summon Mahoraga" run the same routine and differ only in the bool passed
        // to it.
        Add("Mahoraga", (c, a) => R.StartCoroutine(JujutsuB.Mahoraga(c, true)));
        Add("Summon Mahoraga", (c, a) => R.StartCoroutine(JujutsuB.Mahoraga(c, false)));
        Add("Mahoraga's Wheel", (c, a) => R.StartCoroutine(JujutsuB.Wheel(c)));
        Add("Resonance", (c, a) => R.StartCoroutine(JujutsuB.Resonance(c)));
        Add("Straw Doll - Hairpin", (c, a) => R.StartCoroutine(JujutsuB.Hairpin(c)));
        Add("Ratio Technique", (c, a) => R.StartCoroutine(JujutsuB.Ratio(c)));
        Add("Overtime", (c, a) => R.StartCoroutine(JujutsuB.Overtime(c)));
        Add("Piercing Blood", (c, a) => R.StartCoroutine(JujutsuB.PiercingBlood(c)));
        Add("Supernova", (c, a) => R.StartCoroutine(JujutsuB.Supernova(c)));
        Add("Rika", (c, a) => R.StartCoroutine(JujutsuB.Rika(c)));
        Add("Pure Love Cannon", (c, a) => R.StartCoroutine(JujutsuB.PureLove(c)));
        Add("Uzumaki", (c, a) => R.StartCoroutine(JujutsuB.Uzumaki(c)));
        Add("Maximum Meteor", (c, a) => R.StartCoroutine(JujutsuB.Meteor(c)));
        Add("Soul Body", (c, a) => JujutsuB.SoulBody(c));
        Add("Transfigured Humans", (c, a) => R.StartCoroutine(JujutsuB.Transfigured(c)));
        Add("Polymorphic Soul Isomer", (c, a) => R.StartCoroutine(JujutsuB.Isomer(c)));
        Add("Many-Soul Shield", (c, a) => R.StartCoroutine(JujutsuB.SoulShield(c)));
        Add("Manji Kick", (c, a) => R.StartCoroutine(JujutsuB.Manji(c)));
        Add("Reverse Cursed Technique", (c, a) => R.StartCoroutine(JujutsuB.Rct(c)));
        Add("Simple Domain", (c, a) => R.StartCoroutine(JujutsuB.SimpleDomain(c)));
        Add("Supersonic Punch", (c, a) => R.StartCoroutine(JujutsuB.Supersonic(c)));
        Add("Projection Acceleration", (c, a) => R.StartCoroutine(JujutsuB.Acceleration(c)));
        Add("Planned Dodge", (c, a) => R.StartCoroutine(JujutsuB.PlannedDodge(c)));
        Add("Rule Enforcement", (c, a) => R.StartCoroutine(JujutsuB.Enforce(c)));
        Add("Projection Mode", (c, a) => R.StartCoroutine(JujutsuB.Mode(c)));
    }

    /// <summary>
    /// Crescent is also the fallback for any value the Slash switch does not list.
    /// </summary>
    public enum SlashStyle { Crescent, Cross, Thrust, Flurry, Cleave, Spin }

    /// <summary>
    /// Passing NaN as the tilt makes each cut builder choose its own random tilt.
    /// </summary>
    public static void Slash(Vector3 centre, Vector3 dir, Color col, float size, SlashStyle style) => Slash(centre, dir, col, size, style, float.NaN);

    // tilt is in degrees, clamped to each style's range. NaN picks a random tilt.
    public static void Slash(Vector3 centre, Vector3 dir, Color col, float size, SlashStyle style, float tilt)
    {
        try
        {
            // Size is clamped to 0.3–40 before any builder sees it, so a size of 50 is drawn as
            // 40. Each builder then applies its own tighter cap.
            var f = Flat(dir); size = Mathf.Clamp(size, 0.3f, 40f);
            // Hub runs before the switch, so every style starts from a centre already placed in
            // its band above the floor.
            centre = Hub(centre);
            switch (style)
            {
                case SlashStyle.Cross: CrossCut(centre, f, col, size, tilt); break;
                case SlashStyle.Thrust: ThrustCut(centre, f, col, size); break;
                case SlashStyle.Flurry: FlurryCut(centre, f, col, size); break;
                case SlashStyle.Cleave: CleaveCut(centre, f, col, size, tilt); break;
                case SlashStyle.Spin: SpinCut(centre, f, col, size, tilt); break;
                default: CrescentCut(centre, f, col, size, tilt); break;
            }
        }
        catch (Exception e) { MC_Debug.Caught("look slash", e); }
    }

    /// <summary>
    /// Uses a default life of 0.34 s, thickness -1, a maximum radius of 4.5 and sparks requested.
    /// Errors are caught here as well as in Slash.
    /// </summary>
    public static void Arc(Vector3 centre, Vector3 forward, Vector3 normal, float radius,
        float degrees, Color col, float life = 0.34f, float thickness = -1f)
    {
        try { Blade(centre, forward, normal, radius, degrees, col, life, thickness, 4.5f, true); }
        catch (Exception e) { MC_Debug.Caught("look arc", e); }
    }

    /// <summary>
    /// Sparks are drawn only when the caller asks for them and Rich is also set.
    /// </summary>
    internal static void Blade(Vector3 centre, Vector3 forward, Vector3 normal,
        float radius, float degrees, Color col, float life,
        float thickness, float maxRadius, bool sparks) =>
        MC_LookArc.Blade(centre, forward, normal, radius, degrees, col, life, thickness, maxRadius, sparks && Rich);

    /// <summary>
    /// Radius is capped at 3. A random tilt is 12–30 degrees to a random side. Life lerps 0.3→0.42
    /// over r 1→3, so size 5 gives r 3, life 0.42, thickness 1.02 and flash range 10.5.
    /// </summary>
    static void CrescentCut(Vector3 centre, Vector3 f, Color col, float size, float tilt)
    {
        float r = Mathf.Min(size, 3f);
        Vector3 normal = Quaternion.AngleAxis(float.IsNaN(tilt) ? UnityEngine.Random.Range(12f, 30f) * (UnityEngine.Random.value < .5f ? -1f : 1f) : tilt, f) * Vector3.up;
        float life = Mathf.Lerp(.3f, .42f, Mathf.InverseLerp(1f, 3f, r));
        // The arc starts 0.55 r behind the centre, and the flash point sits 0.45 r ahead of it.
        Arc(centre - f * r * .55f, f, normal, r, 150f, col, life, r * .34f);
        Vector3 tip = centre + f * r * .45f;
        var hot = Glowing(col);
        MC_Vfx.Flash(tip, hot, 3f + r * 2.5f, 2.5f, .18f);
        // Haze is added only for radii above 1.2.
        if (r > 1.2f) MC_Waves.Haze(tip, r * 1.2f, .35f);
        Reach(tip, f, col, size, r);
    }

    /// <summary>
    /// Draws two arcs mirrored about the forward axis, at +deg and -deg. A given tilt uses its
    /// absolute value clamped to 20–70 degrees, and NaN picks 38–50. The second arc starts 0.075 s
    /// later and sweeps flipped.
    /// </summary>
    static void CrossCut(Vector3 centre, Vector3 f, Color col, float size, float tilt)
    {
        float r = Mathf.Min(size, CrossMax);
        float deg = float.IsNaN(tilt) ? UnityEngine.Random.Range(38f, 50f) : Mathf.Clamp(Mathf.Abs(tilt), 20f, 70f);
        float life = Mathf.Lerp(.32f, .45f, Mathf.InverseLerp(1f, CrossMax, r));
        float gap = .075f;
        Vector3 nA = Quaternion.AngleAxis(deg, f) * Vector3.up;
        Vector3 nB = Quaternion.AngleAxis(-deg, f) * Vector3.up;
        Vector3 c = centre - f * r * .6f;
        // FitLow may move c and shrink r through ref. It gets the lower low point of the two
        // 130-degree arcs, scaled by 1.2. Thickness, hub and the rest below therefore use the
        // adjusted values.
        FitLow(ref c, Mathf.Min(LowPoint(f, nA, 130f), LowPoint(f, nB, 130f)) * 1.2f, ref r);
        float thick = r * .3f;
        BladeLayers(c, f, nA, r, 130f, thick, col, life, .05f, 0f, false, .1f, true);
        BladeLayers(c, f, nB, r, 130f, thick, col, life, .05f, gap, true, .1f, true);
        Vector3 hub = c + f * r;
        var gc = Glowing(col); var hot = Hot(gc, .85f);
        // The burst runs 0.115 s after the call. The hub, colours and r are captured before the
        // delay.
        MC_PQ.Later(gap + .04f, () =>
        {
            // The second cut lands at gap plus 40 ms.
            MC_FxPlus.Glow(hub, hot, r * 1.1f, .16f, true);
            MC_FxPlus.Glow(hub, A(gc, .5f), r * 1.6f, .22f, false);
            if (Rich)
            {
                AirRing(hub, default(Vector3), gc, r * .5f, .2f);
                MC_FxPlus.Streaks(hub, gc, 8 + (int)(r * 2f), 4f + r * 2.5f, .26f, .06f, .5f);
            }
            MC_Vfx.Flash(hub, gc, 4f + r * 3f, 3.5f, .2f);
        });
        Reach(hub, f, col, size, r);
    }

    /// <summary>
    /// Draws a straight spear instead of an arc. Width caps at 2.2 and length is size × 2.3 clamped
    /// to 1–14, so size 3 gives w 2.2 and len 6.9. A wide soft line and a thin hot core are always
    /// drawn; a third line is drawn only when Ink(col) holds.
    /// </summary>
    static void ThrustCut(Vector3 centre, Vector3 f, Color col, float size)
    {
        float w = Mathf.Min(size, 2.2f);
        float len = Mathf.Clamp(size * 2.3f, 1f, 14f);
        var gc = Glowing(col); var hot = Hot(gc, .85f);
        Vector3 from = centre - f * w * .25f, tip = centre + f * len;
        MC_LookLine.Make(from, tip, A(gc, .55f), A(gc, 0), w * .5f, .32f, .05f, .1f, .2f, SpearCurve);
        MC_LookLine.Make(from, tip, hot, A(hot, .1f), w * .16f, .28f, .05f, .09f, .18f, SpearCurve);
        if (Ink(col)) MC_LookLine.Make(from, tip, A(col, .8f), A(col, 0), w * .3f, .3f, .05f, .1f, .2f, SpearCurve);
        // After 45 ms a cone and a shock ring burst at the tip. Their scale grows from `from` to
        // `to`, and these fields are set after Piece returns them.
        MC_PQ.Later(.045f, () =>
        {
            var fx = MC_FxPlus.Piece("MC_LookCone", Cone, MC_LookArc.BladeTex, A(gc, .6f), tip, Quaternion.LookRotation(f), .3f);
            fx.from = new Vector3(w * .12f, w * .12f, w * .25f); fx.to = new Vector3(w * .7f, w * .7f, w * 1.5f);
            fx.inFrac = .04f; fx.outFrac = .8f; fx.easePow = 4f;
            MC_FxPlus.Glow(tip, hot, w * 1.1f, .16f, true);
            var ring = MC_FxPlus.Piece("MC_LookRing", MC_FxPlus.Quad, MC_FxMat.Tex("shock"), A(gc, .45f), tip - f * w * .2f, Quaternion.LookRotation(f), .26f);
            ring.from = Vector3.one * w * .3f; ring.to = Vector3.one * w * 1.8f;
            ring.inFrac = .04f; ring.outFrac = .8f; ring.easePow = 4f;
            if (Rich)
            {
                var spray = Ps("MC_LookSpray", tip, hot, gc, .12f, .3f, w * 5f, w * 11f,
                    .06f * Mathf.Sqrt(w), .14f * Mathf.Sqrt(w), .3f, "glow", true, Shrink);
                spray.transform.rotation = Quaternion.LookRotation(f);
                var sh = spray.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 16f; sh.radius = .05f;
                StretchRender(spray, .05f, 2.5f);
                Fire(spray, 16, .3f);
            }
            MC_Waves.Ring(tip, w * .9f, .25f, .05f);
        });
        // The four side streaks each start at a random 0–40 % along the shaft and span 55 % of it,
        // with the end capped at the tip. Each is pushed sideways by 0.25–0.55 w.
        if (Rich) for (int i = 0; i < 4; i++)
            {
                Vector3 off = Perp(f) * w * UnityEngine.Random.Range(.25f, .55f);
                float frac = UnityEngine.Random.Range(0f, .4f);
                MC_LookLine.Make(Vector3.Lerp(from, tip, frac) + off, Vector3.Lerp(from, tip, Mathf.Min(1f, frac + .55f)) + off,
                    A(hot, .8f), A(hot, 0), w * .035f, .2f, .05f, .06f, .12f, Taper, UnityEngine.Random.Range(0f, .05f));
            }
        MC_Vfx.Flash(tip, gc, 3f + w * 2.5f, 3f, .18f);
    }

    /// <summary>
    /// Scatters many small random arcs, staggered over about 0.3 s. With Rich the count is round(8
    /// + 2w) clamped to 8–13; since w caps at 2.2 this tops out at 12, and size 0.3 gives 9.
    /// Without Rich the count is 7.
    /// </summary>
    static void FlurryCut(Vector3 centre, Vector3 f, Color col, float size)
    {
        float w = Mathf.Min(size, 2.2f);
        int n = Rich ? Mathf.Clamp(Mathf.RoundToInt(8f + w * 2f), 8, 13) : 7;
        Vector3 right = Vector3.Cross(Vector3.up, f).normalized;
        Vector3 at = centre + f * w * .6f;
        Camera cam = MC_CombatHud.Cam();
        // Arc axes point at the camera so the cuts face the viewer. With no camera they point back
        // along f, tilted up.
        Vector3 up = cam != null ? cam.transform.position - at : -f + Vector3.up * .5f;
        // A near-zero vector falls back to -f so it can be normalised.
        up = up.sqrMagnitude > .0001f ? up.normalized : -f;
        // Keeps the cuts above the ground when it is near.
        Vector3 floor = MC_PFx.Ground(at);
        // If Ground returns the point itself, that is treated as no floor. A floor counts only
        // when at is less than 4.5 above it.
        bool gAtFoot = (floor - at).sqrMagnitude > 1e-6f && at.y - floor.y < 4.5f;
        var gc = Glowing(col);
        var hot = Hot(gc, .85f);
        for (int i = 0; i < n; i++)
        {
            // Delays run from 0 to just under 0.3 s in order, plus up to 20 ms of jitter, so later
            // cuts start later.
            float d = (float)i / n * .3f + UnityEngine.Random.Range(0f, .02f);
            float rb = w * UnityEngine.Random.Range(.3f, .48f);
            Vector3 cc = at + right * UnityEngine.Random.Range(-1f, 1f) * w * .55f
                + Vector3.up * UnityEngine.Random.Range(-.3f, .45f) * w + f * UnityEngine.Random.Range(-.25f, .25f) * w;
            // Raises a cut so its lowest point stays at least 0.2 above the floor, allowing 1.2 ×
            // its radius below the centre.
            if (gAtFoot) cc.y = Mathf.Max(cc.y, floor.y + .2f + rb * 1.2f);
            Vector3 axis = (up + UnityEngine.Random.insideUnitSphere * .25f).normalized;
            // World up is projected onto the arc plane to get a start direction. When the axis is
            // nearly vertical that projection is tiny, so right is used instead.
            Vector3 fwd = Vector3.ProjectOnPlane(Vector3.up, axis);
            if (fwd.sqrMagnitude < .01f) fwd = Vector3.ProjectOnPlane(right, axis);
            Vector3 rot = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), axis) * fwd.normalized;
            BladeLayers(cc - rot * rb * .8f, rot, axis, rb, UnityEngine.Random.Range(100f, 140f),
                rb * .32f, col, .17f, .035f, d, UnityEngine.Random.value < .5f, .15f, i % 3 == 0);
            // Cuts with i % 3 == 1 get a glow and streak burst 30 ms after their own delay.
            if (i % 3 == 1)
            {
                Vector3 vAt = cc;
                MC_PQ.Later(d + .03f, () =>
                {
                    MC_FxPlus.Glow(vAt, hot, w * .5f, .1f, true);
                    MC_FxPlus.Streaks(vAt, gc, 4, 4f + w * 2f, .18f, .05f, .4f);
                });
            }
        }
        // A faint, pulsing bloom spans the whole flurry, starting from 1.5 w.
        var bloom = MC_FxPlus.GlowPiece(at, A(gc, .22f), w * 2f, .45f, false);
        bloom.from = Vector3.one * w * 1.5f; bloom.inFrac = .2f;
        bloom.pulse = .4f; bloom.pulseSpeed = 40f;
        MC_Vfx.Flash(at, gc, 3f + w * 2.5f, 2.5f, .35f);
    }

    /// <summary>
    /// Cuts a vertical arc down toward the floor and opens a fissure ahead. Radius is size × 1.1
    /// clamped to 0.8–CleaveMax. A given tilt is offset by 90 degrees and clamped to ±30, so a tilt
    /// of 90 leaves the plane untilted, and NaN picks ±8.
    /// </summary>
    static void CleaveCut(Vector3 centre, Vector3 f, Color col, float size, float tilt)
    {
        float r = Mathf.Clamp(size * 1.1f, .8f, CleaveMax);
        Vector3 right = Vector3.Cross(Vector3.up, f).normalized;
        Vector3 normal = Quaternion.AngleAxis(float.IsNaN(tilt) ? UnityEngine.Random.Range(-8f, 8f) : Mathf.Clamp(tilt - 90f, -30f, 30f), f) * right;
        // Measure the gap to the floor and arc down to meet it; 1.5 m when no floor is near.
        Vector3 floor = MC_PFx.Ground(centre);
        bool gAtFoot = (floor - centre).sqrMagnitude > 1e-6f && centre.y - floor.y < 4.5f;
        Vector3 hub0 = centre;
        // The hub is held 1.2–1.9 above a detected floor.
        if (gAtFoot) hub0.y = floor.y + Mathf.Clamp(centre.y - floor.y, 1.2f, 1.9f);
        float gap = gAtFoot ? hub0.y - floor.y : 1.5f;
        float deg = 80f;
        // The arc is widened by the angle needed to reach the floor. With gap 1.5 and r 2, (1.25 /
        // 2.3) = 0.543 gives about 32.9 degrees, so the arc spans 112.9 degrees. The start is
        // rotated by half of (80 − extra) about right.
        float extra = Mathf.Asin(Mathf.Clamp((gap - .25f) / (r * 1.15f), .1f, .95f)) * Mathf.Rad2Deg;
        float total = deg + extra;
        Vector3 f0 = Quaternion.AngleAxis(-(deg - extra) * .5f, right) * f;
        float life = Mathf.Lerp(.42f, .56f, Mathf.InverseLerp(1f, CleaveMax, r));
        BladeLayers(hub0, f0, normal, r, total, r * .34f, col, life, .09f, 0f, false, .06f, true);
        Vector3 ground0 = MC_PFx.Ground(hub0 + f * r * .6f);
        // The fissure runs from 0.6 r ahead to size × 3 ahead, clamped between 1.5 r and 14, with
        // both ends snapped to the ground.
        Vector3 ground1 = MC_PFx.Ground(hub0 + f * Mathf.Clamp(size * 3f, r * 1.5f, 14f));
        var gc = Glowing(col); var hot = Hot(gc, .85f);
        MC_PQ.Later(.08f, () =>
        {
            Fissure(ground0, ground1, col, Mathf.Clamp(r * .18f, .15f, .6f), Mathf.Clamp(1.2f + r * .2f, 1.2f, 2.2f));
            MC_FxPlus.Glow(ground0 + Vector3.up * .3f, hot, r * 1.1f, .18f, true);
            Shockwave(ground0, col, r * 1.1f, .4f);
            // Shake strength is 0.05 × size clamped to 0.04–0.35, so size 4 shakes at 0.2.
            MC_CamShake.Shake(Mathf.Clamp(.05f * size, .04f, .35f), 0.3f);
        });
        MC_Vfx.Flash(hub0 + f * r * .6f, gc, 5f + r * 3f, 4f, .25f);
        if (r > 1.2f) MC_Waves.Haze(hub0 + f * r * .7f, r * 1.2f, .4f);
    }

    /// <summary>
    /// Draws a near-full 330-degree ring around the centre. Radius caps at 4.5, a given tilt is
    /// clamped to ±40, and NaN picks ±8. Fit may move the centre and shrink r before anything is
    /// drawn.
    /// </summary>
    static void SpinCut(Vector3 centre, Vector3 f, Color col, float size, float tilt)
    {
        float r = Mathf.Min(size, 4.5f);
        Vector3 normal = Quaternion.AngleAxis(float.IsNaN(tilt) ? UnityEngine.Random.Range(-8f, 8f) : Mathf.Clamp(tilt, -40f, 40f), f) * Vector3.up;
        float life = Mathf.Lerp(.4f, .52f, Mathf.InverseLerp(1f, 4.5f, r));
        bool flip = UnityEngine.Random.value < .5f;
        Fit(ref centre, f, normal, ref r, 330f);
        float thick = r * .26f;
        var gc = Glowing(col);
        BladeLayers(centre, f, normal, r, 330f, thick, col, life, .14f, 0f, flip, .1f, true);
        // The inner 250-degree arc and the streaks are skipped without Rich or when Ink(col)
        // holds.
        if (Rich && !Ink(col))
        {
            MC_LookArc.Make(centre, f, normal, r * .86f, 250f, thick * .6f,
                A(Hot(gc, .4f), .3f), A(gc, .22f), life * .85f, .14f, .03f, 0, flip, .1f);
            for (int i = 0; i < 4; i++)
            {
                // Streaks sit at 45, 135, 225 and 315 degrees around the ring, 30 ms apart.
                Vector3 p = ArcPoint(centre, f, normal, r, i * 90f + 45f);
                MC_PQ.Later(0.03f * i, () => MC_FxPlus.Streaks(p, gc, 4, 3f + r * 1.5f, .2f, .05f, .4f));
            }
        }
        Vector3 ground = MC_PFx.Ground(centre);
        // A ground shockwave is added only when the centre is within 2.5 above the ground, and it
        // spins the same way as the blade sweep.
        if (centre.y - ground.y < 2.5f)
        {
            var wave = MC_FxPlus.ShockwavePiece(ground, r * .4f, r * 1.2f, A(gc, .3f), .4f);
            wave.spin = flip ? 200f : -200f;
        }
        MC_Vfx.Flash(centre, gc, 4f + r * 2.5f, 3f, .3f);
    }

    /// <summary>
    /// Adds speed lines only when Rich is set and size is at least 1.4 r. For size 10 and r 3 the
    /// line runs 8.65 long (capped at 14) and is 1.5 wide, since width is 0.5 r clamped to 0.6–1.5.
    /// </summary>
    static void Reach(Vector3 from, Vector3 f, Color col, float size, float r)
    {
        if (size < r * 1.4f || !Rich) return;
        SpeedLines(from, from + f * Mathf.Min(size - r * .45f, 14f), Glowing(col), Mathf.Clamp(r * .5f, .6f, 1.5f));
    }

    /// <summary>
    /// Glow layers are drawn only when requested and Rich is also set.
    /// </summary>
    static void BladeLayers(Vector3 centre, Vector3 forward, Vector3 normal,
        float radius, float degrees, float thick, Color col, float life,
        float sweep, float delay, bool flip, float grow, bool glow) =>
        MC_LookArc.Layers(centre, forward, normal, radius, degrees, thick,
            col, life, sweep, delay, flip, grow, glow && Rich);

    static Vector3 ArcPoint(Vector3 centre, Vector3 forward, Vector3 normal, float radius, float deg) =>
        MC_LookArc.Point(centre, forward, normal, radius, deg);

    static float LowPoint(Vector3 forward, Vector3 normal, float degrees) =>
        MC_LookArc.LowPoint(forward, normal, degrees);

    static void Fit(ref Vector3 centre, Vector3 forward, Vector3 normal, ref float radius, float degrees) =>
        MC_LookArc.Fit(ref centre, forward, normal, ref radius, degrees);

    static void FitLow(ref Vector3 centre, float low, ref float radius) =>
        MC_LookArc.FitLow(ref centre, low, ref radius);

    /// <summary>
    /// A Ground result equal to p counts as no floor, and p is returned as is. Only points from 1
    /// below to 4.5 above the floor are moved, into a band 0.7–1.9 above it. A point 3 above drops
    /// to 1.9; a point 0.5 below rises to 0.7 above.
    /// </summary>
    static Vector3 Hub(Vector3 p)
    {
        Vector3 g = MC_PFx.Ground(p);
        if ((g - p).sqrMagnitude < 1e-6f) return p;
        float up = p.y - g.y;
        if (up > 4.5f || up < -1f) return p;
        p.y = g.y + Mathf.Clamp(up, .7f, 1.9f);
        return p;
    }

    public enum ImpactStyle { Blunt, Blast, Energy, Pierce, Ground, Dark }
    public static void Impact(Vector3 at, Color col, float size, ImpactStyle style) => Impact(at, col, size, style, Vector3.zero);
    /// <summary>
    /// Size is clamped to 0.2–30. Only the Pierce builder receives the direction.
    /// </summary>
    public static void Impact(Vector3 at, Color col, float size, ImpactStyle style, Vector3 dir)
    {
        try
        {
        size = Mathf.Clamp(size, .2f, 30f);
        // A near-zero direction is replaced by the camera's forward vector, or world forward when
        // there is no camera.
        if (dir.sqrMagnitude < 1e-4f)
        {
            // Out from the camera.
            Camera cam = MC_CombatHud.Cam();
            dir = cam != null ? cam.transform.forward : Vector3.forward;
        }
        dir.Normalize();
        // Because of short-circuit evaluation, MC_FxBudget.Allow is consulted only when Rich is
        // set.
        bool rich = Rich && MC_FxBudget.Allow();
        // In cel style, Blast and Energy hand off to MC_CelKit and return early; Blast passes 0.6
        // of the size.
        if (style == ImpactStyle.Blast && MC_FxStyle.IsCel(MC_FxStyle.Family.Blast))
        { MC_CelKit.Burst(at, col, size * 0.6f, MC_FxStyle.RampFor(col)); return; }
        if (style == ImpactStyle.Energy && MC_FxStyle.IsCel(MC_FxStyle.Family.Line))
        { MC_CelKit.Impact(at, col, size, dir, MC_FxStyle.RampFor(col)); return; }
        switch (style)
        {
            case ImpactStyle.Blast: BlastHit(at, col, size, rich); break;
            case ImpactStyle.Energy: EnergyHit(at, col, size, rich); break;
            case ImpactStyle.Pierce: PierceHit(at, col, size, dir, rich); break;
            case ImpactStyle.Ground: GroundHit(at, col, size, rich); break;
            case ImpactStyle.Dark: DarkHit(at, col, size, rich); break;
            default: BluntHit(at, col, size, rich); break;
        }
        }
        catch (Exception e) { MC_Debug.Caught("look impact", e); }
    }
}
}
