/*
 * Runs Mob Psycho's rage abilities. Run first checks that an action is in Entries, then offers it
 * to MC_MobRevamp and MC_MobMoves, and otherwise starts one of ten moves, each only if MC_MobRage
 * allows the stage that move needs. Variant is a separate entry point: it reads the caster's
 * current rage stage and scales the shared MC_AbilityCtx in place, then either replaces a base
 * move completely or lets the base move run with the boosted values. Timed moves are coroutines on
 * the shared kit runner, and most of them re-read the context on every tick, so the context has to
 * stay valid while they run. Entries holds this kit's ten actions followed by the revamp and move
 * lists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo {

// Rage-stage abilities for the Mob Psycho kit: ten moves gated by rage stages 1 to 4,
// plus stronger variants of the base moves while the rage is up.
public static class MC_MobRageKit {
    /// <summary>
    /// Series name that A passes with every action it builds.
    /// </summary>
    private const string MP = "Mob Psycho";
    /// <summary>
    /// The runner is fetched from MC_AbilityKit on each use rather than cached, so each coroutine
    /// starts on whatever runner MC_AbilityKit holds at that moment.
    /// </summary>
    private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

    /// <summary>
    /// Passes every argument unchanged to MC_AnimeKit.A and adds MP. An entry names only the
    /// labelled values it uses, and the rest stay null or zero.
    /// </summary>
    private static AbAction A(string name, AbAim aim, string desc, string amountLabel = null, float amount = 0f,
            string radiusLabel = null, float radius = 0f, string durationLabel = null, float duration = 0f,
            string countLabel = null, int count = 0) =>
        MC_AnimeKit.A(name, MP, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);

    /// <summary>
    /// Builds a new array with a's items first and b's after them. For example, 10 and 6 items give
    /// 16, and b starts at index 10.
    /// </summary>
    private static AbAction[] Concat(AbAction[] a, AbAction[] b) {
        AbAction[] c = new AbAction[a.Length + b.Length];
        a.CopyTo(c, 0);
        b.CopyTo(c, a.Length);
        return c;
    }

    /// <summary>
    /// Hands the rage red to MC_AnimeKit.Col as the colour argument.
    /// </summary>
    private static Color Col(MC_AbilityCtx c) { return MC_AnimeKit.Col(c, MC_MobRage.Red); }
    /// <summary>
    /// True when MC_MobRage allows this caster to use a move of the given stage.
    /// </summary>
    private static bool Need(MC_AbilityCtx c, int stage) { return MC_MobRage.Allows(c, stage); }

    /// <summary>
    /// Returns false only for actions outside Entries and for "Mob 100%". Every other action counts
    /// as handled.
    /// </summary>
    public static bool Run(MC_AbilityCtx c, AbAction a) {
        // The lookup runs against the combined list, so actions from the revamp and move kits also
        // pass this check.
        if (System.Array.IndexOf(Entries, a) < 0 || a.Name == "Mob 100%") return false;
        // The revamp kit, then the move kit, get the first try. The switch below is reached only
        // when both return false.
        if (MC_MobRevamp.Run(c, a) || MC_MobMoves.Run(c, a)) return true;
        switch (a.Name) {
            // When the stage check fails, the move silently does nothing, but Run still returns
            // true, so the action is treated as used.
            case "Rage Burst":              if (Need(c, 1)) Burst(c);              break;
            case "Psychic Crush Field":     if (Need(c, 1)) R.StartCoroutine(CrushField(c)); break;
            case "Ground Uplift":           if (Need(c, 2)) R.StartCoroutine(Uplift(c));     break;
            case "Tree of Anger":           if (Need(c, 2)) R.StartCoroutine(Tree(c));       break;
            case "Debris Hurricane":        if (Need(c, 2)) R.StartCoroutine(Hurricane(c));  break;
            case "Sky Shatter":             if (Need(c, 3)) R.StartCoroutine(SkyShatter(c)); break;
            case "Black Hole Grip":         if (Need(c, 3)) R.StartCoroutine(BlackHole(c));  break;
            case "Erase":                   if (Need(c, 3)) R.StartCoroutine(Erase(c));      break;
            case "Unaware Destruction":     if (Need(c, 4)) R.StartCoroutine(Unaware(c));    break;
            case "Mob Reboot":              if (Need(c, 1)) Reboot(c);                       break;
            // Any other name in Entries is also reported as handled.
            default: return true;
        }
        return true;
    }

    /// <summary>
    /// Thin wrappers over MC_AnimeKit so the moves below stay short.
    /// </summary>
    private static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r) { return MC_AnimeKit.Foes(c, at, r); }
    private static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f) { MC_AnimeKit.Hurt(c, d, dmg, push, up); }
    private static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }
    /// <summary>
    /// Aim point for point-targeted moves. It is the nearest target within range, or, when there is
    /// none, a spot 6 m straight ahead of the caster.
    /// </summary>
    private static Vector3 Spot(MC_AbilityCtx c, float range) {
        DataHandler t = MC_AnimeKit.Target(c, range);
        return t != null ? t.mainRig.position : c.Pos + c.Forward * 6f;
    }

    /// <summary>
    /// Scatters n rainbow bolts from one point to random points on a sphere of radius r, each 0.06
    /// to 0.12 wide.
    /// </summary>
    private static void Rainbow(Vector3 at, float r, int n) {
        for (int i = 0; i < n; i++)
            MC_MobKit.RainbowBolt(at, at + Random.onUnitSphere * r, 0.06f + Random.value * 0.06f);
    }

    // -------- stage 1: advanced telekinesis ----------------------------------

    private static void Burst(MC_AbilityCtx c) {
        // Instant stage-1 blast: the charge and visuals play, then every foe within c.radius is
        // hit once.
        Color col = Col(c);
        Vector3 p = c.Pos;
        MC_SeriesLook.Charge(c, p, col, 0.2f, MC_Element.Earth);
        MC_MobKit.Watercolour(p + Vector3.up, c.radius * 0.8f, 2f);
        // Three rings of growing size and hue. With radius 8, they reach 6.4, 8.8 and 11.2 m, at
        // hues 0.98, 0.08 and 0.18, lasting 0.45, 0.57 and 0.69 s.
        for (int i = 0; i < 3; i++)
            MC_FxPlus.Shockwave(c.Feet, 0.3f, c.radius * (0.8f + i * 0.3f), Color.HSVToRGB((0.98f + i * 0.1f) % 1f, 0.6f, 1f), 0.45f + i * 0.12f);
        Rainbow(p, c.radius * 0.7f, 10);
        // Each foe takes the full amount, is thrown outward along the flat direction from the
        // caster with a scale of 22, and is given 8 of lift.
        foreach (DataHandler d in Foes(c, p, c.radius))
            Hurt(c, d, c.amount, Flat(d.mainRig.position - p) * 22f, 8f);
        MC_SeriesLook.Impact(c, p, Vector3.up, col, MC_Element.Earth, 1.3f);
        MC_Vfx.Crater(c.Feet, c.radius * 0.3f);
        MC_Rocks.Burst(c.Feet, 14, 10f, 0.25f);
    }

    // -------- stage 2: everything orbits him ---------------------------------

    // Hold a sphere around him that crushes and slows whatever is inside it.
    private static IEnumerator CrushField(MC_AbilityCtx c) {
        Color col = Col(c);
        // Duration is floored at 0.5 s. The same secs is used both for the loop and for turning
        // elapsed time into progress.
        float secs = Mathf.Max(0.5f, c.duration);
        MC_FxPlus.GroundGlow(c.data.mainRig.transform, c.Feet, new Color(0.12f, 0.08f, 0.1f, 0.35f), c.radius * 2f, secs).pulse = 0.1f;
        // it is standing on a crack the whole time it is on
        MC_Decals.Place(c.Feet, "crack", new Color(0.1f, 0.06f, 0.06f, 0.9f), c.radius * 1.2f, secs + 6f);
        // Tracks which foes have already had a ground crack made under them, so each foe gets one
        // crack however many ticks it spends inside.
        HashSet<DataHandler> cracked = new HashSet<DataHandler>();
        float end = Time.time + secs;
        // The field ends early if the caster dies.
        while (Time.time < end && MC_PFx.Alive(c.data)) {
            // t runs from 0 to 1 over the field's life. The radius grows from 1 m to c.radius over
            // the first 60 % and then holds. With 4 s and radius 7, at 1.2 s t is 0.3 and r is 4.
            float t = 1f - (end - Time.time) / secs;
            float r = Mathf.Lerp(1f, c.radius, Mathf.Min(1f, t / 0.6f));
            foreach (DataHandler d in Foes(c, c.Pos, r)) {
                // Each 0.25 s tick slows the foe and deals a quarter of the amount. Four ticks a
                // second therefore add up to the "per second" figure, e.g. 40.
                MC_TimedBuff.For(d)?.Set("mc_ragefield", 0.25f, -0.6f, 0f, 0.4f);
                Hurt(c, d, c.amount * 0.25f, Vector3.down * 4f);
                MC_Crush2.Squash(d, 0.35f, 0.22f);
                if (cracked.Add(d)) MC_Crush2.Force(MC_PFx.Ground(d.mainRig.position), 1f, col);
                if (Random.value < 0.3f) MC_MobKit.RainbowBolt(d.mainRig.position, d.mainRig.position + Random.onUnitSphere, 0.04f);
            }
            MC_Waves.Ring(c.Pos, r, 0.3f, 0.04f);
            yield return new WaitForSeconds(0.25f);
        }
    }

    // Pull a whole patch of ground and lift it into the sky.
    private static IEnumerator Uplift(MC_AbilityCtx c) {
        Color col = Col(c);
        // The impact centre is snapped to the ground under the aim point.
        Vector3 centre = MC_PFx.Ground(Spot(c, 50f));
        float r = Mathf.Max(2f, c.radius);
        // Victims are captured once, at cast time. Foes who walk in later are neither lifted nor
        // slammed.
        List<DataHandler> caught = Foes(c, centre, r);
        MC_Decals.Place(centre, "crack", new Color(0.15f, 0.05f, 0.05f, 0.95f), r * 2.4f, 12f);

        MC_FxRework.Ring(centre + Vector3.up * 0.05f, Vector3.up, col, r, r * 1.1f, 0.6f);
        GameObject slab = new GameObject("MC_UpliftSlab");
        // The slab is destroyed after 4 s no matter what. That is why every loop below also stops
        // as soon as the slab is gone.
        Object.Destroy(slab, 4f);
        // Chunk thickness is half the radius, clamped to 1.5–4. For example, radius 5 gives 2.5.
        GameObject face = MC_Crush2.Chunk(Vector3.zero, r, Mathf.Clamp(r * 0.5f, 1.5f, 4f), col);
        face.transform.SetParent(slab.transform, false);
        face.transform.localPosition = Vector3.up * 0.6f;
        // The slab starts 0.4 m sunk into the ground.
        slab.transform.position = centre - Vector3.up * 0.4f;
        MC_Crush2.Rip(centre, Mathf.Min(r * 0.5f, 3f));
        MC_Feel.RaiseDebris(centre, r * 0.4f, 2f, 20);
        MC_CamShake.Shake(0.25f, 0.6f);

        float t0 = Time.time;
        // Rise phase, 0.9 s long, driven frame by frame.
        while (Time.time < t0 + 0.9f && slab != null) {
            float t = (Time.time - t0) / 0.9f;
            // The squared time eases the rise in slowly, then fast. Halfway through, t² is 0.25,
            // so the slab is at about 1.95 m, and it reaches 9 m at the end.
            slab.transform.position = centre + Vector3.up * Mathf.Lerp(-0.4f, 9f, t * t);   // snaps up
            foreach (DataHandler d in caught)
                if (MC_PFx.Alive(d)) {
                    MC_Hover.For(d, 0.2f);
                    // Each frame closes 30 % of the vertical gap between a caught foe and a point
                    // 1.2 m above the slab, while hovering keeps them from falling.
                    MC_UnitOps.Teleport(d, new Vector3(0f, slab.transform.position.y + 1.2f - d.mainRig.position.y, 0f) * 0.3f);
                }
            yield return null;
        }
        MC_MobKit.RainbowBolt(centre + Vector3.up * 9f, centre + Vector3.up * 14f, 0.15f);
        // Brief hang at the top before the drop.
        yield return new WaitForSeconds(0.3f);
        t0 = Time.time;
        // The drop back to 0.2 m takes only 0.2 s and is linear. That is much faster than the
        // rise.
        while (Time.time < t0 + 0.2f && slab != null) {
            slab.transform.position = centre + Vector3.up * Mathf.Lerp(9f, 0.2f, (Time.time - t0) / 0.2f);
            yield return null;
        }
        // The slam pushes down and deals the full amount, but only to caught foes still alive.
        foreach (DataHandler d in caught)
            if (MC_PFx.Alive(d)) {
                MC_UnitOps.Impulse(d, Vector3.down * 30f);
                Hurt(c, d, c.amount, Vector3.down * 10f);
            }
        MC_SeriesLook.Impact(c, centre, Vector3.down, col, MC_Element.Earth, 1.6f);
        MC_SeriesLook.Aftermath(centre, r, MC_Element.Earth, col);
        MC_Vfx.Crater(centre, r * 0.6f);
        MC_Rocks.Burst(centre, 22, 12f, 0.35f);
        // Shortens the slab's remaining lifetime to 0.4 s when it still exists.
        if (slab != null) Object.Destroy(slab, 0.4f);
    }

    // A spiralling column of psychic power that carries things up and away.
    private static IEnumerator Tree(MC_AbilityCtx c) {
        Color col = Col(c);
        Vector3 centre = MC_PFx.Ground(Spot(c, 50f));
        float r = Mathf.Max(2f, c.radius);
        // Duration is floored at 0.5 s so the height calculation below never divides by zero.
        float secs = Mathf.Max(0.5f, c.duration);
        MC_Banner.Show("TREE OF ANGER", col);
        MC_SeriesLook.Ultimate(centre, col, false);
        MC_FxPlus.Pillar(centre, Color.white, r * 0.4f, 40f, secs + 0.5f);
        MC_FxPlus.Pillar(centre, col, r * 0.8f, 35f, secs + 0.5f);
        MC_FxSwirl.Make(null, col, r, r * 0.3f, secs, 5, 9f, centre + Vector3.up * 2f);
        MC_FxSwirl.Make(null, Color.white, r * 0.7f, r * 0.2f, secs, 3, -12f, centre + Vector3.up * 6f);
        MC_MobKit.Backdrop(centre, 20f, secs + 1f);
        float end = Time.time + secs;
        HashSet<DataHandler> hit = new HashSet<DataHandler>();
        while (Time.time < end) {
            // Bolt height limit grows linearly from 0 to 30 m over the column's life.
            float h = (1f - (end - Time.time) / secs) * 30f;
            for (int i = 0; i < 3; i++) {
                // Three bolt sources, 120° apart, spin at 300° per second on a ring at 60 % of the
                // radius.
                float a = Time.time * 300f + i * 120f;
                Vector3 pt = centre + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * r * 0.6f + Vector3.up * Random.Range(0f, h);
                MC_MobKit.RainbowBolt(pt, pt + Vector3.up * 3f + Random.onUnitSphere, 0.07f);
            }
            foreach (DataHandler d in Foes(c, centre, r)) {
                // Every 0.1 s, foes in the column are pulled inward and thrown up. The hit set
                // limits the damage to once per foe.
                MC_PFx.Push(d, Flat(centre - d.mainRig.position) * 3f + Vector3.up * 25f);
                if (hit.Add(d)) Hurt(c, d, c.amount, Vector3.up * 5f);
            }
            MC_CamShake.Shake(0.12f, 0.15f);
            yield return new WaitForSeconds(0.1f);
        }
        MC_SeriesLook.Aftermath(centre, r, MC_Element.Psychic, col);
    }

    // Rocks he picked up, ripping round him. Each one is a real object
    // and every one of them can hurt.
    private static IEnumerator Hurricane(MC_AbilityCtx c) {
        Color col = Col(c);
        // Rock count is kept between 4 and 40, so a count of 0 still gives 4 rocks.
        int n = Mathf.Clamp(c.count, 4, 40);
        float r = Mathf.Max(2f, c.radius);
        float secs = Mathf.Max(0.5f, c.duration);
        List<GameObject> rocks = new List<GameObject>();
        for (int i = 0; i < n; i++)
            rocks.Add(MC_MobKit.Rock(c.Feet + Random.insideUnitSphere * r, Random.Range(0.3f, 0.9f), col));
        MC_Feel.RaiseDebris(c.Feet, r * 0.3f, 1.5f, 16);
        // it kicks the dust up as it goes, so the smoke is always there under the rocks
        MC_FxRework.Smoke(c.Feet + Vector3.up, new Color(0.55f, 0.45f, 0.38f, 0.5f), secs, r * 0.6f, 30f);

        float end = Time.time + secs;
        // Starting at 0 means the first frame deals a hit immediately.
        float nextHit = 0f;
        while (Time.time < end && MC_PFx.Alive(c.data)) {
            // The caster's position is read every frame, so the ring of rocks moves with them.
            Vector3 p = c.Pos;
            for (int i = 0; i < rocks.Count; i++) {
                if (rocks[i] == null) continue;
                // Spin speed depends on i % 4, giving 220, 260, 300 or 340 degrees per second. The
                // phase offset i * 360 / count spreads the rocks evenly; for example, 18 rocks sit
                // 20° apart.
                float a = Time.time * (220f + i % 4 * 40f) + i * (360f / rocks.Count);
                // Orbit radius comes from i % 3 (60, 80 or 100 % of r), and height from i % 6 (0.3
                // to 3.3 m). This layers the rocks into bands.
                float rr = r * (0.6f + i % 3 * 0.2f);
                rocks[i].transform.position = p + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * rr + Vector3.up * (0.3f + i % 6 * 0.6f);
                rocks[i].transform.Rotate(200f * Time.deltaTime, 300f * Time.deltaTime, 0f);
            }
            // Damage lands on a fixed 0.3 s beat, not per rock. The check uses 1.1 times the
            // radius so the outer rocks are covered.
            if (Time.time >= nextHit) {
                nextHit = Time.time + 0.3f;
                foreach (DataHandler d in Foes(c, p, r * 1.1f)) {
                    // The push combines an outward part with a sideways part from Cross(up,
                    // outward) of the same size, which swings foes along the spin.
                    Hurt(c, d, c.amount, Flat(d.mainRig.position - p) * 8f + Vector3.Cross(Vector3.up, Flat(d.mainRig.position - p)) * 8f, 2f);
                    MC_Rocks.Burst(d.mainRig.position, 2, 4f, 0.12f);
                }
                MC_Waves.Ring(p, r, 0.3f, 0.04f);
            }
            yield return null;
        }
        // When the storm ends, every surviving rock is thrown 12 m outward from the caster's
        // current position.
        foreach (GameObject g in rocks)
            if (g != null) MC_AbilityKit.Runner.StartCoroutine(Fling(g, g.transform.position + Flat(g.transform.position - c.Pos).normalized * 12f));
    }

    /// <summary>
    /// Moves a rock from its current position to `to` over 0.4 s, then breaks it apart. It stops
    /// early if the rock is destroyed elsewhere.
    /// </summary>
    private static IEnumerator Fling(GameObject g, Vector3 to) {
        Vector3 from = g.transform.position;
        float t0 = Time.time;
        while (g != null && Time.time < t0 + 0.4f) {
            float t = (Time.time - t0) / 0.4f;
            // The sine term adds an arc that peaks at 2 m at the midpoint and returns to 0 at the
            // end.
            g.transform.position = Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 2f;
            yield return null;
        }
        if (g != null) {
            MC_Rocks.Burst(g.transform.position, 3, 4f, 0.15f);
            Object.Destroy(g);
        }
    }

    // -------- stage 3: the ultimates -----------------------------------------

    // A rock lands on a spread of spots until the timer runs out. Spots
    // favour enemies when there are any in range.
    private static IEnumerator SkyShatter(MC_AbilityCtx c) {
        Color col = Col(c);
        // The centre is fixed where the caster stood at cast time, and all strikes are aimed
        // around that spot.
        Vector3 p = c.Pos;
        MC_Banner.Show("SKY SHATTER", col);
        MC_SeriesLook.Charge(c, p + Vector3.up * 1.5f, col, 0.6f, MC_Element.Psychic);
        // Total wind-up is 0.6 s of charge plus 0.5 s after the pillars before the first rock
        // falls.
        yield return new WaitForSeconds(0.6f);
        MC_FxPlus.Pillar(c.Feet, Color.white, 1.2f, 120f, 1.2f);
        MC_FxPlus.Pillar(c.Feet, col, 2.4f, 120f, 1.4f);
        MC_SeriesLook.Ultimate(p, Color.white, true);
        MC_MobKit.Backdrop(p, 25f, Mathf.Max(1f, c.duration) + 1f);
        yield return new WaitForSeconds(0.5f);

        // Strikes are kept between 5 and 120 and spread evenly over the duration. For example, 30
        // strikes over 4 s fall about 0.133 s apart.
        int n = Mathf.Clamp(c.count, 5, 120);
        float gap = Mathf.Max(0.5f, c.duration) / n;
        for (int i = 0; i < n; i++) {
            // Foes are re-queried for every strike, so targeting follows units as they move or
            // die.
            List<DataHandler> foes = Foes(c, p, c.radius);
            // When foes are in range, 60 % of strikes pick a random foe. Otherwise the strike
            // lands at a random flat point within the radius.
            Vector3 spot = MC_PFx.Ground(foes.Count > 0 && Random.value < 0.6f
                ? foes[Random.Range(0, foes.Count)].mainRig.position
                : p + Flat(Random.insideUnitSphere) * c.radius);
            GameObject rock = MC_MobKit.Rock(spot + Vector3.up * 25f, Random.Range(0.5f, 1.3f), col);
            // Each rock falls in its own coroutine, so the loop keeps releasing rocks on schedule.
            // About 40 % of them also draw an energy bolt.
            MC_AbilityKit.Runner.StartCoroutine(Meteor(c, rock, spot, c.amount, col, Random.value < 0.4f));
            yield return new WaitForSeconds(gap);
        }
    }

    /// <summary>
    /// Drops a rock from where it is to `ground` in 0.45 s, then deals damage within 2.2 m of the
    /// landing point.
    /// </summary>
    private static IEnumerator Meteor(MC_AbilityCtx c, GameObject rock, Vector3 ground, float dmg, Color col, bool energy) {
        Vector3 from = rock.transform.position;
        float t0 = Time.time;
        if (energy)
            MC_PFx.Bolt(from, ground, col, 0.25f, 0.35f);
        while (rock != null && Time.time < t0 + 0.45f) {
            float t = (Time.time - t0) / 0.45f;
            // The squared time makes the fall speed up. At 50 % of the time the rock has covered
            // only 25 % of the way.
            rock.transform.position = Vector3.Lerp(from, ground, t * t);   // accelerating
            yield return null;
        }
        // The impact still happens if the rock was destroyed early, because the damage is tied to
        // the landing spot, not to the rock.
        if (rock != null) Object.Destroy(rock);
        foreach (DataHandler d in Foes(c, ground, 2.2f))
            Hurt(c, d, dmg, Vector3.up * 4f, 3f);
        MC_FxPlus.Shockwave(ground, 0.2f, 2.5f, col, 0.4f);
        MC_Rocks.Burst(ground, 6, 7f, 0.2f);
        MC_Vfx.Crater(ground, 0.9f);
        MC_SeriesLook.Mark(ground, MC_Element.Earth, col, 1.6f);
        MC_CamShake.Shake(0.08f, 0.12f);
    }

    // A singularity in front of it: everything within reach is dragged in
    // and then hit all at once.
    private static IEnumerator BlackHole(MC_AbilityCtx c) {
        Color col = Col(c);
        // The pull point is fixed 4 m ahead of the caster and 2 m up, as measured at cast time.
        Vector3 point = c.Pos + c.Forward * 4f + Vector3.up * 2f;
        // Victims are captured once, around the caster at cast time. Only these foes are pulled
        // and crushed.
        List<DataHandler> foes = Foes(c, c.Pos, c.radius);
        GameObject core = MC_SeriesLook.Model.Box(Color.black, Vector3.one * 0.1f, Mathf.Max(0.5f, c.duration) + 1.5f);
        GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The collider is removed so the black sphere is purely visual and doesn't block or push
        // units.
        Object.Destroy(ball.GetComponent<Collider>());
        ball.GetComponent<MeshRenderer>().sharedMaterial = MC_SeriesLook.Model.Mat(new Color(0.02f, 0f, 0.03f));
        ball.transform.SetParent(core.transform, false);
        core.transform.position = point;
        MC_FxSwirl.Make(null, col, 5f, 0.6f, Mathf.Max(0.5f, c.duration), 4, -10f, point);
        MC_Waves.Ring(point, 8f, Mathf.Max(0.5f, c.duration), 0.15f);

        // Hold time is floored at 0.5 s. It sets both the pull length and the growth rate of the
        // ball.
        float secs = Mathf.Max(0.5f, c.duration);
        float t0 = Time.time;
        while (Time.time < t0 + secs) {
            float t = (Time.time - t0) / secs;
            // The ball's local scale grows linearly from 5 to 20 over the hold.
            ball.transform.localScale = Vector3.one * Mathf.Lerp(5f, 20f, t);
            foreach (DataHandler d in foes)
                if (MC_PFx.Alive(d)) {
                    MC_Hover.For(d, 0.2f);
                    // Each frame moves a foe 12 % of its remaining distance toward the point. The
                    // gap therefore shrinks geometrically, and hovering keeps the foe from falling
                    // out.
                    MC_UnitOps.Teleport(d, (point - d.mainRig.position) * 0.12f);
                    if (Random.value < 0.2f) MC_MobKit.RainbowBolt(d.mainRig.position, point, 0.05f);
                }
            yield return null;
        }
        // When the hold ends, each surviving foe takes the full amount and is thrown in a random
        // direction.
        foreach (DataHandler d in foes)
            if (MC_PFx.Alive(d)) Hurt(c, d, c.amount, Random.onUnitSphere * 15f, 6f);
        Object.Destroy(core);
        MC_FxPlus.Glow(point, Color.white, 6f, 0.3f, true);
        MC_SeriesLook.Impact(c, point, Vector3.up, col, MC_Element.Rage, 1.5f);
        Rainbow(point, 6f, 12);
    }

    // Anything whose max health is within the limit is erased; everything else takes a hit.
    private static IEnumerator Erase(MC_AbilityCtx c) {
        Vector3 p = c.Pos;
        MC_Banner.Show("ERASE", Color.white);
        MC_CombatHud.Flash(Color.white, 0.9f, 0.6f);
        MC_SeriesLook.Ultimate(p, Color.white, true);
        // The radius is at least 3 m, so a small setting still reaches beyond the caster.
        float r = Mathf.Max(3f, c.radius);
        HashSet<DataHandler> done = new HashSet<DataHandler>();
        // Steps of 0.08 s up to 0.8 s, about eleven in all, each one widening the wave from 1 m
        // toward r.
        for (float t = 0f; t <= 0.8f; t += 0.08f) {
            float rr = Mathf.Lerp(1f, r, t / 0.8f);
            MC_FxPlus.Shockwave(c.Feet, rr * 0.9f, rr, Color.white, 0.25f);
            MC_FxPlus.Glow(p, Color.white, rr * 1.5f, 0.15f, false);
            foreach (DataHandler d in Foes(c, p, rr))
                if (done.Add(d)) {
                    // The amount works as a max-health limit, not as damage. A foe with a max
                    // health of 400 or less is erased at the default setting.
                    if (d.maxHealth <= c.amount) {
                        MC_MobKit.Watercolour(d.mainRig.position, 1.2f, 1f);
                        MC_FxPlus.Glow(d.mainRig.position, Color.white, 2.5f, 0.4f, true);
                        // whites out the body as it goes
                        MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, Color.white, 0.5f, 1f, 0f, 0.4f));
                        // Damage of current health plus 99999 is enough to kill the foe whatever
                        // its health is right now.
                        Hurt(c, d, d.health + 99999f, Vector3.up);   // erased outright
                    } else Hurt(c, d, Mathf.Max(1, c.count), Flat(d.mainRig.position - p) * 10f, 3f);
                }
            yield return new WaitForSeconds(0.08f);
        }
    }

    // Stage 4: for the duration, everything around it breaks apart.
    private static IEnumerator Unaware(MC_AbilityCtx c) {
        // Lasts at least 1 s. The buff, the silhouette and the loop all use this same length.
        float secs = Mathf.Max(1f, c.duration);
        MC_TimedBuff.For(c.data)?.Set("mc_unaware", 0.5f, 0f, 0.8f, secs);
        MC_MobKit.Silhouette(c.data, secs);
        float end = Time.time + secs;
        while (Time.time < end && MC_PFx.Alive(c.data)) {
            Vector3 p = c.Pos;
            // Goes through every unit rather than the foe list, skipping only the caster and dead
            // units. The range check is a full 3D distance.
            foreach (DataHandler d in MC_PFx.Units())
                if (MC_PFx.Alive(d) && d != c.data && (d.mainRig.position - p).magnitude <= c.radius) {
                    // A quarter of the amount every 0.25 s adds up to the stated per-second
                    // damage. This uses MC_PFx.Damage directly, with the caster's unit as the
                    // source.
                    MC_PFx.Damage(d, c.amount * 0.25f, Flat(d.mainRig.position - p), c.unit);
                    MC_UnitOps.Impulse(d, Flat(d.mainRig.position - p).normalized * 3f + Vector3.up * 2f);
                }
            // Each tick, a crack, rocks and debris appear at one random ground spot within the
            // radius.
            Vector3 spot = MC_PFx.Ground(p + Flat(Random.insideUnitSphere) * c.radius);
            MC_Decals.Place(spot, "crack", new Color(0.1f, 0.1f, 0.12f, 0.9f), Random.Range(1f, 2.5f), 15f);
            MC_Rocks.Burst(spot, 3, 5f, 0.2f);
            MC_Feel.RaiseDebris(spot, 0.4f, 0.8f, 4);
            MC_MobKit.RainbowBolt(p, p + Random.onUnitSphere * c.radius, 0.06f);
            MC_Waves.Ring(p, c.radius, 0.3f, 0.05f);
            MC_CamShake.Shake(0.05f, 0.25f);
            yield return new WaitForSeconds(0.25f);
        }
    }

    // The rage ends: it calms down, allies around it are healed and it collapses.
    private static void Reboot(MC_AbilityCtx c) {
        Color col = new Color(0.8f, 0.9f, 1f);
        // The null-conditional call means a caster with no rage state still gets the heal and the
        // collapse.
        MC_MobRage.Of(c.data)?.Calm(true);
        MC_Banner.Show("THANK YOU", col);
        MC_MobKit.Watercolour(c.Pos + Vector3.up, c.radius * 0.4f, 3f);
        MC_FxPlus.Shockwave(c.Feet, 0.5f, c.radius, col, 1.2f);
        MC_FxPlus.Pillar(c.Feet, col, 1.5f, 10f, 1.5f);
        // Allies within the radius are healed by their own max health, which fully restores them.
        foreach (DataHandler d in MC_AbilityKit.Near(c, c.Pos, c.radius, true)) {
            MC_PFx.Heal(d, d.maxHealth);
            MC_FxReworkAb.HealFx(c, MC_PFx.Ground(d.mainRig.position), 1f);
        }
        // The caster's collapse is a buff that lasts at least 0.5 s.
        MC_TimedBuff.For(c.data)?.Set("mc_stun", 0.05f, -0.95f, 0f, Mathf.Max(0.5f, c.duration));
        MC_FloatText.Show(c.data.mainRig.transform, "zzz", col);
    }

    // -------- rage variants for the stage 1-3 moves --------------------------

    public static bool Variant(MC_AbilityCtx c, AbAction a) {
        int stage = MC_MobRage.StageOf(c.data);
        if (stage <= 0) return false;
        // The boost grows by half for each stage: stage 1 gives 1.5, stage 2 gives 2, and stage 4
        // gives 3.
        float boost = 1f + 0.5f * stage;
        Color col = MC_MobRage.StageColour(stage);
        switch (a.Name) {
            case "Psychic Slam":
                // At stage 2, damage is multiplied by 2.6 and the radius by 2.6. Both changes are
                // written into c before the slam starts.
                c.amount *= boost * 1.3f;
                c.radius *= 2f + stage * 0.3f;
                MC_Banner.Show("RAGE SLAM", col);
                R.StartCoroutine(MC_MobKit.Slam(c));
                // After 1.3 s, foes within 1.5 times the already enlarged radius are launched. The
                // closure reads c.Pos at that later moment.
                MC_PQ.Later(1.3f, () => {
                    foreach (DataHandler d in Foes(c, c.Pos, c.radius * 1.5f))
                        MC_UnitOps.Impulse(d, Vector3.up * (20f + stage * 8f) + Flat(d.mainRig.position - c.Pos).normalized * 10f);
                    MC_SeriesLook.Impact(c, c.Pos, Vector3.down, col, MC_Element.Earth, 1.5f);
                });
                return true;
            case "Telekinetic Crush":
                R.StartCoroutine(Implosion(c, boost, col));
                return true;
            case "Debris Storm":
                // Doubles the rock count with a floor of 8 first. For example, 5 becomes 16, and
                // MeteorStorm still caps it at 40.
                c.count = Mathf.Max(c.count, 8) * 2;
                // From stage 3 up, the meteors burn.
                R.StartCoroutine(MeteorStorm(c, boost, col, stage >= 3));
                return true;
            case "Psychic Lance":
                R.StartCoroutine(Annihilator(c, boost));
                return true;
            case "Psychic Barrier":
                // The barrier amount goes up by half but is capped at 90. For example, 50 becomes
                // 75 and 80 becomes 90.
                c.amount = Mathf.Min(90f, c.amount * 1.5f);
                R.StartCoroutine(MC_MobKit.Barrier(c));
                MC_Passives.GiveReflect(c.data, Mathf.Max(0.5f, c.duration), 3f, col);
                // Thorns starts after amount has already been raised, so its pulses use the raised
                // value.
                R.StartCoroutine(Thorns(c, Mathf.Max(0.5f, c.duration), col));
                return true;
            case "Telekinetic Throw":
                // Thirty rocks, a wider arc and more push.
                c.count = 30;
                // Changing c here, before returning false, is what makes the base throw use the
                // bigger values.
                c.radius *= 1.5f;
                c.amount *= boost;
                MC_Banner.Show("THROW THE ARMY", col);
                return false;   // the base move's own throw does the rest, now with the bigger volley
            case "Crushing Pressure":
                c.radius *= 1.6f;
                c.amount *= boost;
                MC_Banner.Show("GRAVITY COLLAPSE", col);
                // After the pressure's duration, a finishing crater and impact appear at the
                // caster's position at that later time.
                MC_PQ.Later(Mathf.Max(0.5f, c.duration), () => {
                    MC_Vfx.Crater(c.Feet, c.radius * 0.5f);
                    MC_SeriesLook.Impact(c, c.Pos, Vector3.down, col, MC_Element.Earth, 1.6f);
                    MC_Rocks.Burst(c.Feet, 20, 10f, 0.3f);
                });
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Gathers up to five nearest foes, pulls them together for 1.2 s, then hits each with amount
    /// times boost.
    /// </summary>
    private static IEnumerator Implosion(MC_AbilityCtx c, float boost, Color col) {
        List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, 5, Mathf.Max(4f, c.radius));
        // With no foe in reach the move ends without a banner or effects.
        if (foes.Count == 0) yield break;
        MC_Banner.Show("IMPLOSION", col);
        // The gathering point is 3 m above the first foe in the list.
        Vector3 point = foes[0].mainRig.position + Vector3.up * 3f;
        foreach (DataHandler d in foes) {
            MC_SeriesLook.Lifted(d, 1.6f);
            MC_Crush2.Squash(d, 1f, 0.3f, true);
        }
        float t0 = Time.time;
        // Each frame closes 15 % of every living foe's distance to the point.
        while (Time.time < t0 + 1.2f) {
            foreach (DataHandler d in foes)
                if (MC_PFx.Alive(d)) {
                    MC_Hover.For(d, 0.2f);
                    MC_UnitOps.Teleport(d, (point - d.mainRig.position) * 0.15f);
                }
            MC_Waves.Ring(point, 3f, 0.2f, 0.06f);
            yield return null;
        }
        foreach (DataHandler d in foes)
            if (MC_PFx.Alive(d)) Hurt(c, d, c.amount * boost, Random.onUnitSphere * 12f, 5f);
        MC_SeriesLook.Impact(c, point, Vector3.up, col, MC_Element.Psychic, 1.4f);
        Rainbow(point, 4f, 10);
        MC_MobKit.Watercolour(point, 3f, 1.5f);
    }

    private static IEnumerator MeteorStorm(MC_AbilityCtx c, float boost, Color col, bool burning) {
        MC_Banner.Show("METEOR STORM", col);
        // Rock count is kept between 4 and 40.
        int n = Mathf.Clamp(c.count, 4, 40);
        for (int i = 0; i < n; i++) {
            // A target is looked up again for every rock. With no target, the rock lands at a
            // random flat spot up to 10 m from the caster.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(10f, c.radius));
            Vector3 spot = MC_PFx.Ground(t != null ? t.mainRig.position : c.Pos + Flat(Random.insideUnitSphere) * 10f);
            // Rocks launch from 8 m above the caster, with up to 3 m of random spread, before
            // falling on their spots.
            GameObject rock = MC_MobKit.Rock(c.Pos + Vector3.up * 8f + Random.insideUnitSphere * 3f, Random.Range(1.2f, 2.2f),
                burning ? new Color(1f, 0.45f, 0.1f) : col);
            if (burning) MC_FxPlus.Flames(rock.transform, new Color(1f, 0.45f, 0.1f), 1.5f, 50f, 1.2f, 0.6f, 0.6f);
            MC_AbilityKit.Runner.StartCoroutine(Meteor(c, rock, spot, c.amount * boost, burning ? new Color(1f, 0.45f, 0.1f) : col, burning));
            yield return new WaitForSeconds(0.15f);
        }
    }

    private static IEnumerator Annihilator(MC_AbilityCtx c, float boost) {
        MC_Banner.Show("RAINBOW ANNIHILATOR", Color.white);
        // The direction is fixed once, toward the target found within 60 m, before the 0.7 s
        // charge. A target that moves during the charge is not tracked.
        Vector3 dir = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, 60f));
        MC_SeriesLook.Charge(c, c.Pos + dir + Vector3.up * 0.5f, Color.white, 0.7f, MC_Element.Psychic);
        yield return new WaitForSeconds(0.7f);
        MC_SeriesLook.Ultimate(c.Pos, Color.white, true);
        for (int i = 0; i < 5; i++) {
            Color col = Color.HSVToRGB(i / 5f, 0.6f, 1f);
            // Five beams of falling width (3.5 down to 1.9) and hues spread around the colour
            // wheel. Only the first deals damage, twice amount times boost, so the others are
            // visual.
            R.StartCoroutine(MC_AnimeKit.Beam(c, dir, 60f, 3.5f - i * 0.4f, i == 0 ? c.amount * boost * 2f : 0f, 0f, 1.2f, col, 25f));
        }
        // Twelve bolts spaced 5 m apart mark the beam's path out to 55 m.
        for (int i = 0; i < 12; i++) {
            Vector3 pt = c.Pos + dir * (i * 5f);
            MC_MobKit.RainbowBolt(pt, pt + Random.onUnitSphere * 3f, 0.1f);
        }
    }

    /// <summary>
    /// Every 0.4 s while the caster is alive, foes within 1.8 m take 30 % of the amount and are
    /// pushed away.
    /// </summary>
    private static IEnumerator Thorns(MC_AbilityCtx c, float secs, Color col) {
        float end = Time.time + secs;
        while (Time.time < end && MC_PFx.Alive(c.data)) {
            foreach (DataHandler d in Foes(c, c.Pos, 1.8f)) {
                Hurt(c, d, c.amount * 0.3f, Flat(d.mainRig.position - c.Pos) * 12f, 3f);
                MC_MobKit.RainbowBolt(c.Pos, d.mainRig.position, 0.05f);
            }
            yield return new WaitForSeconds(0.4f);
        }
    }

    /// <summary>
    /// The ten rage actions come first, followed by the revamp and move lists. Run checks
    /// membership against this whole combined array.
    /// </summary>
    public static readonly AbAction[] Entries = Concat(new[] {
        A("Rage Burst", AbAim.Self, "Rage stage 1+. A radial telekinetic blast of red ink and rainbow lightning throws everything around it away.", "Damage", 150f, "Radius (m)", 8f),
        A("Psychic Crush Field", AbAim.Self, "Rage stage 1+. A foil sphere grows around it, crushing and slowing every enemy inside.", "Damage per second", 40f, "Radius (m)", 7f, "Lasts (s)", 4f),
        A("Ground Uplift", AbAim.Point, "Rage stage 2+. Tears a slab of the arena out of the ground under the enemies, lifts it high and slams it back down.", "Damage", 220f, "Slab radius (m)", 5f),
        A("Tree of Anger", AbAim.Point, "Rage stage 2+. A giant spiralling column of psychic energy drags enemies up and out of the fight.", "Damage", 250f, "Radius (m)", 6f, "Lasts (s)", 3f),
        A("Debris Hurricane", AbAim.Self, "Rage stage 2+. A tornado of rocks circles it, shredding anything that comes close.", "Damage per hit", 30f, "Radius (m)", 6f, "Lasts (s)", 6f, "Rocks", 18),
        A("Sky Shatter", AbAim.Self, "Rage stage 3+. A beam straight up into the sky, then rubble and energy rain down all over the battlefield.", "Damage per strike", 90f, "Radius (m)", 30f, "Lasts (s)", 4f, "Strikes", 30),
        A("Black Hole Grip", AbAim.Point, "Rage stage 3+. Every enemy around is dragged into one point in front of it and compressed into a ball.", "Damage", 300f, "Pull radius (m)", 15f, "Held for (s)", 1.5f),
        A("Erase", AbAim.Self, "Rage stage 3+. A white-out wave: weaker enemies simply vanish and bigger ones take huge damage.", "Erases up to max health", 400f, "Radius (m)", 14f, null, 0f, "Damage to the rest", 500),
        A("Unaware Destruction", AbAim.Self, "Rage stage 4 (???). It walks forward unaware while everything around it breaks apart; abilities barely touch it.", "Damage per second", 120f, "Radius (m)", 7f, "Lasts (s)", 8f),
        A("Mob Reboot", AbAim.Self, "Rage stage 1+. The rage ends: it collapses, and a calm wave fully heals allies around it.", null, 0f, "Radius (m)", 15f, "Collapses for (s)", 3f),
    }, Concat(MC_MobRevamp.Entries, MC_MobMoves.Entries));
}
}
