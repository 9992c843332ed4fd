/*
 * Builds creature models out of Unity primitive shapes and runs four summoning-ability coroutines
 * that use them. Each ability takes an MC_AbilityCtx, picks a target, spawns a model, and moves it
 * frame by frame with Time.time interpolation. When Ok(c) returns false after the wind-up, it
 * melts the model and stops. Emerge slides a model into place, and Melt adds smoke and ink and
 * then destroys it. Every model an ability creates here is passed to Melt before its coroutine
 * finishes. DivineDogs turns its effect into real units through SummonHere, which works out the
 * new units by comparing the host's summoned set before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JujutsuB
        {
            /// <summary>
            /// Assembles the model at unit scale and applies size to the root only at the end, so
            /// every offset below is in unscaled local space. trunkTip is an empty child that marks
            /// where the trunk ends, and MaxElephant aims its water beams from it.
            /// </summary>
            internal static GameObject Elephant(float size, float life, out Transform trunkTip)
            {
                GameObject g = Root("MC_JJBElephant", Vector3.zero, Quaternion.identity, life);
                Transform t = g.transform;
                Color body = new Color(0.05f, 0.05f, 0.07f);
                // The first three spheres form the body, the head and the two ears. The ears are
                // flattened on x and turned 20 degrees outward on opposite sides.
                Part(t, PrimitiveType.Sphere, body, new Vector3(0, 2.8f, 0), new Vector3(CleaveMax, CrossMax, 4.2f), default);
                Part(t, PrimitiveType.Sphere, body, new Vector3(0, 3.6f, 2.3f), new Vector3(2.1f, 2.1f, 2f), default);
                Part(t, PrimitiveType.Sphere, body, new Vector3(-1.3f, 3.6f, 1.9f), new Vector3(0.25f, 2f, 1.6f), new Vector3(0, -20, 0));
                Part(t, PrimitiveType.Sphere, body, new Vector3(1.3f, 3.6f, 1.9f), new Vector3(0.25f, 2f, 1.6f), new Vector3(0, 20, 0));
                // i % 2 chooses the left or right side and i < 2 chooses front or back. So i=0 is
                // front-left, 1 is front-right, 2 is back-left and 3 is back-right.
                for (int i = 0; i < 4; i++)
                    Part(t, PrimitiveType.Cylinder, body, new Vector3(i % 2 == 0 ? -0.9f : 0.9f, 0.9f, i < 2 ? 1.2f : -1.2f), new Vector3(0.85f, 0.9f, 0.85f), default);
                Vector3 trunk = new Vector3(0, 3.1f, CleaveMax);
                // Each of the five segments shrinks and bends further up. The scales f are 0.55,
                // 0.48, 0.41, 0.34 and 0.27. The upward steps are 0.15, 0.27, 0.39, 0.51 and 0.63,
                // and the forward steps go from 0.4 down to 0.24.
                for (int i = 0; i < 5; i++)
                {
                    float f = 0.55f - i * 0.07f;
                    Part(t, PrimitiveType.Sphere, body, trunk, new Vector3(f, f, f * 1.4f), default);
                    trunk += new Vector3(0f, 0.15f + i * 0.12f, 0.4f - i * 0.04f);
                }
                // trunk has already been stepped once more after the last segment, so the tip sits
                // 1.95 up and 1.6 forward of the trunk's starting point. That places it just past
                // the last sphere.
                trunkTip = new GameObject("MC_TrunkTip").transform;
                trunkTip.SetParent(t, false);
                trunkTip.localPosition = trunk;
                // The tusks are thin cylinders tipped 60 degrees about x so they point forward and
                // down.
                Part(t, PrimitiveType.Cylinder, new Color(0.9f, 0.88f, 0.8f), new Vector3(-0.55f, 2.7f, 3.1f), new Vector3(0.18f, 0.6f, 0.18f), new Vector3(60, 0, 0));
                Part(t, PrimitiveType.Cylinder, new Color(0.9f, 0.88f, 0.8f), new Vector3(0.55f, 2.7f, 3.1f), new Vector3(0.18f, 0.6f, 0.18f), new Vector3(60, 0, 0));
                Eye(t, new Vector3(-0.7f, 4f, 3.1f), 0.18f, new Color(0.7f, 0.85f, 1f), life);
                Eye(t, new Vector3(0.7f, 4f, 3.1f), 0.18f, new Color(0.7f, 0.85f, 1f), life);
                t.localScale = Vector3.one * size;
                return g;
            }

            /// <summary>
            /// Builds a small white rabbit from two spheres and two thin cubes for ears, tilted
            /// away from each other. It has no size parameter and no callers in this code.
            /// </summary>
            internal static GameObject Rabbit(float life)
            {
                GameObject g = Root("MC_JJBRabbit", Vector3.zero, Quaternion.identity, life);
                Transform t = g.transform;
                Color c = new Color(0.95f, 0.95f, 0.95f);
                Part(t, PrimitiveType.Sphere, c, new Vector3(0, 0.2f, 0), new Vector3(0.34f, 0.3f, 0.42f), default);
                Part(t, PrimitiveType.Sphere, c, new Vector3(0, 0.36f, 0.2f), Vector3.one * 0.24f, default);
                Part(t, PrimitiveType.Cube, c, new Vector3(-0.05f, 0.58f, 0.16f), new Vector3(0.05f, 0.24f, 0.03f), new Vector3(-10, 0, 8));
                Part(t, PrimitiveType.Cube, c, new Vector3(0.05f, 0.58f, 0.16f), new Vector3(0.05f, 0.24f, 0.03f), new Vector3(-10, 0, -8));
                return g;
            }

            /// <summary>
            /// Builds a gold wheel at unit scale, then scales the root by radius. Sixteen short
            /// cubes, one every 22.5 degrees at distance 0.62, form the rim. Eight long spokes
            /// centred at 0.45 reach the rim, and each has a knob sphere at 0.95.
            /// </summary>
            internal static GameObject WheelModel(float radius, float life)
            {
                GameObject g = Root("MC_JJBWheel", Vector3.zero, Quaternion.identity, life);
                Transform t = g.transform;
                Color gold = new Color(0.95f, 0.75f, 0.3f);
                Part(t, PrimitiveType.Cylinder, gold, Vector3.zero, new Vector3(0.28f, 0.06f, 0.28f), default);
                for (int i = 0; i < 16; i++)
                {
                    float a = i * 22.5f;
                    Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * 0.62f;
                    Part(t, PrimitiveType.Cube, gold, d, new Vector3(0.26f, 0.06f, 0.06f), new Vector3(0, a, 0));
                }
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 45f;
                    Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward;
                    Part(t, PrimitiveType.Cube, gold, d * 0.45f, new Vector3(0.05f, 0.05f, 0.9f), new Vector3(0, a, 0));
                    Part(t, PrimitiveType.Sphere, gold, d * 0.95f, Vector3.one * 0.12f, default);
                }
                t.localScale = Vector3.one * radius;
                return g;
            }

            /// <summary>
            /// Moves t from depth units below to up to `to`, easing out: the height at progress u
            /// is 1-(1-u)^2, so at u=0.5 it has covered 0.75 of the way. A negative depth starts
            /// the model above `to` and lowers it. The loop stops if the object is destroyed, and a
            /// secs of zero or less skips straight to the final snap.
            /// </summary>
            internal static IEnumerator Emerge(Transform t, Vector3 to, float depth, float secs)
            {
                Vector3 from = to - Vector3.up * depth;
                float t0 = Time.time;
                while (t != null && Time.time < t0 + secs)
                {
                    float u = (Time.time - t0) / secs;
                    t.position = Vector3.Lerp(from, to, 1f - (1f - u) * (1f - u));
                    yield return null;
                }
                // Snaps to the exact end point, because the last frame usually lands short of u=1.
                if (t != null) t.position = to;
            }

            /// <summary>
            /// Plays the dissolve effects half a size above the object's pivot, then destroys it. A
            /// null or already destroyed object is ignored, so callers can melt models that may
            /// already be gone.
            /// </summary>
            internal static void Melt(GameObject g, float size)
            {
                if (g == null) return;
                Vector3 at = g.transform.position + Vector3.up * size * 0.5f;
                MC_FxRework.Smoke(at, new Color(0.03f, 0.03f, 0.05f, 0.8f), 0.4f, size, 40f);
                MC_Vfx.Burst(at, Ink, 20, 3f, 0.3f, 0.6f, -0.3f, size * 0.4f);
                UnityEngine.Object.Destroy(g);
            }

            /// <summary>
            /// Summons count units at `at` and returns only the DataHandlers that were not already
            /// in host.summoned. When the context returns a non-empty "unit" id it summons by that
            /// id; otherwise it copies fallback, or c.bp when fallback is null, using hp. With no
            /// host it returns an empty list and summons nothing.
            /// </summary>
            internal static List<DataHandler> SummonHere(MC_AbilityCtx c, int count, Vector3 at, float hp, Color col, UnitBlueprint fallback = null)
            {
                var made = new List<DataHandler>();
                if (c.host == null) return made;
                // The snapshot must be taken before summoning so the loop below can tell the new
                // units from those that already existed.
                var before = new HashSet<DataHandler>(c.host.summoned);
                string id = c.S("unit");
                if (!string.IsNullOrEmpty(id)) c.host.Summon(id, count, at, col);
                else c.host.SummonCopies(fallback ?? c.bp, count, at, hp, col, 0f);
                foreach (DataHandler h in c.host.summoned)
                    if (h != null && !before.Contains(h)) made.Add(h);
                return made;
            }

            internal static IEnumerator DivineDogs(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.15f, 0.15f, 0.2f));
                DataHandler mark = MC_AnimeKit.Target(c, 30f);
                Vector3 dir = MC_AnimeKit.AimDir(c, mark);
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                MC_HeroFx.Say(c.data, "Divine Dogs.", new Color(0.85f, 0.85f, 0.9f), 0.8f, 1.2f);
                var omen = MC_SeriesLook.Model.FoxHead(Ink, 0.35f, 0.8f);
                omen.transform.SetPositionAndRotation(Hand(c, 0.6f) + Vector3.up * 0.2f, Quaternion.LookRotation(dir));

                // Up to six units are summoned at the end, but at most four dog models are shown,
                // so n=6 still shows four leaping dogs.
                int n = Mathf.Clamp(c.count, 1, 6);
                var dogs = new List<GameObject>();
                var starts = new List<Vector3>();
                for (int i = 0; i < Mathf.Min(n, 4); i++)
                {
                    // Dogs alternate sides, and i / 2 is integer division, so each pair sits
                    // further out. i=0 and 1 sit at ±1.2, and i=2 and 3 at ±2.0.
                    float s = i % 2 == 0 ? -1f : 1f;
                    Vector3 at = MC_PFx.Ground(c.Pos + dir * 1.2f + side * s * (1.2f + i / 2 * 0.8f));
                    MC_SeriesLook.InkPuddle(at, 2f, 1.2f);
                    // Even dogs get a light coat and warm eyes; odd dogs get the Ink coat and cool
                    // eyes.
                    Color coat = i % 2 == 0 ? new Color(0.92f, 0.92f, 0.95f) : Ink;
                    Color eyes = i % 2 == 0 ? new Color(1f, 0.5f, 0.3f) : new Color(0.6f, 0.8f, 1f);
                    GameObject dog = Dog(coat, eyes, 1f, 3f);
                    dog.transform.rotation = Quaternion.LookRotation(dir);
                    // Emerge is started as a separate coroutine rather than yielded, so all the
                    // dogs rise together while this coroutine waits below.
                    MC_Redo.R.StartCoroutine(Emerge(dog.transform, at, 1.8f, MC_AnimeKit.Charge(c, 0.35f) + 0.05f));
                    dogs.Add(dog);
                    // starts and dogs are filled in the same order, so starts[i] is always the
                    // emerge point of dogs[i] in the leap loop.
                    starts.Add(at);
                }
                yield return Wait(MC_AnimeKit.Charge(c, 0.4f));
                if (!Ok(c))
                {
                    foreach (GameObject d in dogs) Melt(d, 1.2f);
                    yield break;
                }
                MC_Waves.Ring(c.Pos, 4f, 0.4f, 0.06f);
                // Against a living target the goal is 1.8 short of it along dir, so the dogs land
                // in front of it. Without one, the goal is 6 ahead of the caster.
                Vector3 goal = mark != null && MC_PFx.Alive(mark) ? mark.mainRig.position - dir * 1.8f : c.Pos + dir * 6f;
                // Caps the leap at 8 units by rebuilding the goal from MC_AnimeKit.Flat of the
                // offset, scaled by 8.
                if ((goal - c.Pos).magnitude > 8f) goal = c.Pos + MC_AnimeKit.Flat(goal - c.Pos) * 8f;

                // The dogs leap forward, flanking the goal on both sides.
                float t0 = Time.time;
                while (Time.time < t0 + 0.4f)
                {
                    // The leap lasts a fixed 0.4 seconds. Even-indexed dogs land 1.2 to one side
                    // of the goal and odd ones 1.2 to the other.
                    float u = (Time.time - t0) / 0.4f;
                    for (int i = 0; i < dogs.Count; i++)
                    {
                        if (dogs[i] == null) continue;
                        Vector3 want = MC_PFx.Ground(goal + side * (i % 2 == 0 ? -1.2f : 1.2f));
                        // The sine adds a jump arc that is zero at both ends and peaks at 2.2
                        // above the straight line at u=0.5.
                        Vector3 p = Vector3.Lerp(starts[i], want, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 2.2f;
                        dogs[i].transform.position = p;
                        // The pitch sweeps from -25 to 25 degrees, so the dogs tip nose-up on
                        // take-off and nose-down on landing.
                        dogs[i].transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(Mathf.Lerp(-25f, 25f, u), 0f, 0f);
                    }
                    yield return null;
                }
                // They dissolve where they land and are summoned there as units.
                Vector3 bite = MC_PFx.Ground(goal);
                MC_SeriesLook.InkPuddle(bite, 3f, 1.5f);
                MC_FxPlus.Shockwave(bite, 0.3f, 3f, col, 0.5f);
                foreach (GameObject d in dogs) Melt(d, 1.4f);
                // Ok(c) is checked again because the caster's state can change during the leap.
                // The models are melted either way, but units are only summoned when the check
                // passes.
                if (Ok(c)) SummonHere(c, n, bite, 35f, col);
            }

            internal static IEnumerator Nue(MC_AbilityCtx c)
            {
                DataHandler mark = MC_AnimeKit.Target(c, 40f);
                Color col = MC_AnimeKit.Col(c, new Color(0.65f, 0.8f, 1f));
                Vector3 dir = MC_AnimeKit.AimDir(c, mark);
                // The strike radius has a floor of 1.5, so a zero radius from the context still
                // hits nearby foes.
                float r = Mathf.Max(1.5f, c.radius);
                MC_HeroFx.Say(c.data, "Nue.", new Color(0.85f, 0.85f, 0.9f), 0.8f, 1f);
                MC_SeriesLook.InkPuddle(MC_PFx.Ground(c.Pos + Vector3.up), 1.6f, 0.8f);

                Transform wl, wr;
                GameObject bird = Bird(1f, 3f, out wl, out wr);
                Vector3 from = c.Pos + Vector3.up * 2f;
                Vector3 high = c.Pos + Vector3.up * 9f + dir * 3f;

                // It rises above the caster, flapping.
                float rise = Mathf.Max(0.25f, MC_AnimeKit.Charge(c, 0.45f));
                float t0 = Time.time;
                // The rise takes at least 0.25 seconds, whatever MC_AnimeKit.Charge returns.
                while (Time.time < t0 + rise && bird != null)
                {
                    float u = (Time.time - t0) / rise;
                    bird.transform.position = Vector3.Lerp(from, high, u);
                    bird.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(-40f, 0f, 0f);
                    // The wings flap mirrored, up to ±40 degrees, at a rate of 22 radians per
                    // second of Time.time.
                    float f = Mathf.Sin(Time.time * 22f) * 40f;
                    wl.localRotation = Quaternion.Euler(0f, 0f, f);
                    wr.localRotation = Quaternion.Euler(0f, 0f, -f);
                    yield return null;
                }
                if (!Ok(c)) { Melt(bird, 1.5f); yield break; }
                // Without a living target the bird dives at a point 8 ahead. With one, the point
                // is refreshed each frame in the loop below, so the dive follows a moving target.
                Vector3 at = mark != null && MC_PFx.Alive(mark) ? mark.mainRig.position : c.Pos + dir * 8f;
                t0 = Time.time;
                // If the bird was destroyed during the rise, high is used as the start, and the
                // loop below does not run.
                Vector3 start = bird != null ? bird.transform.position : high;
                while (Time.time < t0 + 0.3f && bird != null)
                {
                    if (mark != null && MC_PFx.Alive(mark)) at = mark.mainRig.position;
                    float u = (Time.time - t0) / 0.3f;
                    // u*u makes the dive speed up toward the end of its 0.3 seconds.
                    Vector3 p = Vector3.Lerp(start, at, u * u);
                    bird.transform.position = p;
                    bird.transform.rotation = Quaternion.LookRotation((at - start).normalized);
                    wl.localRotation = Quaternion.Euler(0f, 50f, 20f);
                    wr.localRotation = Quaternion.Euler(0f, -50f, -20f);
                    // Sparks appear on about 60% of frames, so the trail flickers instead of
                    // drawing a solid line.
                    if (Random.value < 0.6f)
                        MC_Vfx.Lightning(p, p + Random.onUnitSphere * 1.8f, col, 0.06f, 0.12f, 6, 0.4f);
                    yield return null;
                }
                Melt(bird, 1.5f);
                Vector3 spot = MC_PFx.Ground(at);
                // Three bolts fall from 14 units above the spot. Each is thinner (0.35, 0.27,
                // 0.19) and closer to white (0, 0.4, 0.8 of the way).
                for (int i = 0; i < 3; i++)
                    MC_Vfx.Lightning(spot + Vector3.up * 14f + Random.insideUnitSphere * 2f, spot,
                        Color.Lerp(col, Color.white, i * 0.4f), 0.35f - i * 0.08f, 0.45f, 14, 1.2f);
                MC_Redo.Impact(at, col, r, MC_Redo.ImpactStyle.Energy);
                MC_Redo.Shockwave(spot, col, r * 1.4f, 0.45f);
                MC_Vfx.Flash(at, col, r * 5f, 7f, 0.3f);
                MC_Feel.Thunder(at);
                MC_CamShake.Shake(0.3f, 0.3f);

                // Foes inside r at the impact point are hurt, stunned and crackle for the same
                // hold, which is c.duration with a floor of 0.3 seconds.
                float hold = Mathf.Max(0.3f, c.duration);
                foreach (DataHandler h in MC_AnimeKit.Foes(c, at, r))
                {
                    MC_AnimeKit.Hurt(c, h, c.amount, Vector3.zero, 2f);
                    MC_HeroKits.Stun(h, hold);
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(h.mainRig.transform, col, hold, 0.1f, 0.9f));
                    MC_Vfx.Lightning(at, h.mainRig.position, col, 0.08f, 0.25f, 8, 0.5f);
                }
            }

            internal static IEnumerator Toad(MC_AbilityCtx c)
            {
                // The toad only works at short range: the search radius is c.radius with a floor
                // of 3, and the coroutine does nothing without a target.
                DataHandler mark = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (mark == null) yield break;
                Vector3 dir = MC_AnimeKit.Flat(mark.mainRig.position - c.Pos);
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                Vector3 spot = MC_PFx.Ground(c.Pos + side * 1.3f + dir * 0.8f);
                MC_SeriesLook.InkPuddle(spot, 2.2f, 1.5f);
                GameObject toad = ToadModel(0.9f, 4f);
                toad.transform.rotation = Quaternion.LookRotation(dir);
                float emerge = MC_AnimeKit.Charge(c, 0.3f);
                // Yielding the IEnumerator makes Unity run Emerge as a nested coroutine and wait
                // for it, unlike the separate StartCoroutine calls used for the dogs.
                yield return Emerge(toad.transform, spot, 1.4f, Mathf.Max(0.08f, emerge));
                if (!Ok(c) || !MC_PFx.Alive(mark)) { Melt(toad, 1f); yield break; }

                Color pink = new Color(0.85f, 0.35f, 0.45f);
                LineRenderer tongue = MC_PFx.NewLine("MC_JJBTongue", pink, 0.22f, 8, false);
                Vector3 mouth = spot + Vector3.up * 0.6f + dir * 0.9f;
                float t0 = Time.time;
                // The tongue reaches out over 0.12 seconds and follows the target as it moves. The
                // loop stops early if the target dies.
                while (Time.time < t0 + 0.12f && MC_PFx.Alive(mark))
                {
                    float u = (Time.time - t0) / 0.12f;
                    SetTongue(tongue, mouth, Vector3.Lerp(mouth, mark.mainRig.position, u), Time.time);
                    yield return null;
                }
                // A target that dies while the tongue is reaching gets neither damage nor stun;
                // the tongue and toad are cleaned up.
                if (!MC_PFx.Alive(mark))
                {
                    Object.Destroy(tongue.gameObject);
                    Melt(toad, 1f);
                    yield break;
                }
                // It catches and holds. The target stops fighting.
                MC_AnimeKit.Hurt(c, mark, c.amount, Vector3.zero, 0f);
                float hold = Mathf.Max(0.3f, c.duration);
                // The stun lasts 0.4 seconds longer than the hold, so the target stays stunned a
                // little past the end of the grab.
                MC_HeroKits.Stun(mark, hold + 0.4f);
                MC_FxRework.Ring(mark.mainRig.position, Vector3.up, pink, 0.9f, 0.5f, 0.4f);
                MC_FxPlus.Glow(mark.mainRig.position, Color.white, 1.2f, 0.15f, true);
                // A toad draws its catch toward it.
                t0 = Time.time;
                while (Time.time < t0 + 0.6f && MC_PFx.Alive(mark) && Ok(c))
                {
                    // The pull aims 0.8 past the mouth. The force is 25 per unit of distance,
                    // capped at 70: a target 2 away is pushed with 50, and one 4 away with 70.
                    Vector3 pull = (mouth + dir * 0.8f) - mark.mainRig.position;
                    MC_PFx.Push(mark, pull.normalized * Mathf.Min(70f, pull.magnitude * 25f));
                    SetTongue(tongue, mouth, mark.mainRig.position, Time.time);
                    yield return null;
                }
                // Held in the mouth for the rest of the hold.
                t0 = Time.time;
                // The pull already used 0.6 seconds, so only the rest of the hold is spent here. A
                // hold of 0.6 or less skips this loop.
                while (Time.time < t0 + Mathf.Max(0f, hold - 0.6f) && MC_PFx.Alive(mark) && Ok(c))
                {
                    SetTongue(tongue, mouth, mark.mainRig.position, Time.time);
                    yield return null;
                }
                Object.Destroy(tongue.gameObject);
                Melt(toad, 1f);
            }

            // A wobbly rod between two points, wagging with the time.
            private static void SetTongue(LineRenderer lr, Vector3 a, Vector3 b, float time)
            {
                // Spreads the line's existing points from a to b. The sideways wag shrinks by
                // (1-u), so it is widest at the mouth and zero at the tip. An upward bow peaks at
                // 0.3 in the middle. When a equals b, normalized gives zero and the wag vanishes.
                int n = lr.positionCount;
                Vector3 across = Vector3.Cross(Vector3.up, (b - a).normalized) * 0.12f;
                for (int i = 0; i < n; i++)
                {
                    float u = (float)i / (n - 1);
                    lr.SetPosition(i, Vector3.Lerp(a, b, u)
                        + across * Mathf.Sin(u * 9f + time * 30f) * (1f - u)
                        + Vector3.up * Mathf.Sin(u * Mathf.PI) * 0.3f);
                }
            }

            internal static IEnumerator MaxElephant(MC_AbilityCtx c)
            {
                Color water = MC_AnimeKit.Col(c, new Color(0.35f, 0.65f, 1f));
                DataHandler mark = MC_AnimeKit.Target(c, c.radius + 6f);
                Vector3 dir = MC_AnimeKit.AimDir(c, mark);
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                // The water travels at least 5 units.
                float len = Mathf.Max(5f, c.radius);
                Vector3 spot = MC_PFx.Ground(c.Pos + dir * 2.5f);
                MC_HeroFx.Say(c.data, "Max Elephant.", new Color(0.85f, 0.85f, 0.9f), 0.9f, 1.3f);

                // It drops down from above through a portal.
                MC_Feel.Portal(spot, new Color(0.05f, 0.03f, 0.08f), 4f);
                Transform tip;
                GameObject ele = Elephant(0.9f, 5f, out tip);
                ele.transform.rotation = Quaternion.LookRotation(dir);
                Vector3 top = spot + Vector3.up * 3f;
                MC_FxRework.Smoke(top + Vector3.up * 2.5f, new Color(0.04f, 0.04f, 0.06f, 0.8f), 0.6f, 3f, 60f);
                // A depth of -4 makes the elephant start 4 above top and drop into place at 3
                // above the spot, where it hovers during the wave.
                yield return Emerge(ele.transform, top, -4f, Mathf.Max(0.15f, MC_AnimeKit.Charge(c, 0.5f)));
                if (!Ok(c)) { Melt(ele, 4f); yield break; }
                MC_CamShake.Shake(0.3f, 0.6f);

                // Water sweeps forward, hitting and soaking each foe once.
                Vector3 origin = MC_PFx.Ground(c.Pos + dir * 3f);
                float width = 6f;
                var hit = new HashSet<DataHandler>();
                // travelled grows by 13 units per second, so a len of 6.5 takes about half a
                // second. next limits the beams, bursts and decals to one set every 0.05 seconds,
                // while damage is checked every frame.
                float travelled = 0f;
                float next = 0f;
                while (travelled < len)
                {
                    travelled += 13f * Time.deltaTime;
                    Vector3 at = MC_PFx.Ground(origin + dir * travelled);
                    if (tip != null && Time.time >= next)
                    {
                        next = Time.time + 0.05f;
                        MC_FxPlus.Beam(new[] { tip.position, Vector3.Lerp(tip.position, at, 0.5f) + Vector3.up * 1.5f, at + Vector3.up * 0.5f },
                            new Color(water.r, water.g, water.b, 0.7f), 0.7f, 0.25f, 0.7f);
                        // Five bursts are spread across the wave front at offsets of -2 to 2 times
                        // 0.22 of the width. That reaches about 2.6 either side for a width of 6.
                        for (int i = -2; i <= 2; i++)
                            MC_Vfx.Burst(at + side * i * width * 0.22f + Vector3.up * 0.3f, Color.Lerp(water, Color.white, 0.35f),
                                6, 7f, 0.4f, 0.6f, 2.5f, 0.4f);
                        MC_FxPlus.Beam(new[] { at - side * width * 0.5f + Vector3.up * 1.2f, at + side * width * 0.5f + Vector3.up * 1.2f },
                            Color.Lerp(water, Color.white, 0.5f), 1.6f, 0.3f, 0.7f);
                        MC_Decals.Place(at, "circle", new Color(water.r * 0.5f, water.g * 0.6f, water.b * 0.8f, 0.55f), width * 0.7f, 4f, false, -1f);
                    }
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, at, width * 0.6f))
                    {
                        // HashSet.Add returns false for a foe already in the set, so each foe is
                        // hurt and soaked at most once per cast, even though the wave overlaps it
                        // for several frames.
                        if (!hit.Add(h)) continue;
                        MC_AnimeKit.Hurt(c, h, c.amount, dir * 16f, 4f);
                        // The null-conditional call skips foes for which MC_TimedBuff.For returns
                        // null.
                        MC_TimedBuff.For(h)?.Set("mc_soaked", 0.6f, -0.2f, 0f, 3f);
                        MC_Vfx.Burst(h.mainRig.position, Color.white, 20, 6f, 0.3f, 0.5f, 2f, 0.2f);
                    }
                    yield return null;
                }
                MC_FxRework.Smoke(MC_PFx.Ground(origin + dir * len) + Vector3.up, new Color(0.8f, 0.9f, 1f, 0.5f), 0.8f, 3f, 60f);

                // It slams down onto the ground with all its weight.
                if (ele != null)
                {
                    Vector3 from = ele.transform.position;
                    float t0 = Time.time;
                    while (Time.time < t0 + 0.2f && ele != null)
                    {
                        // The elephant drops from its hover height to the ground spot over 0.2
                        // seconds.
                        ele.transform.position = Vector3.Lerp(from, spot, (Time.time - t0) / 0.2f);
                        yield return null;
                    }
                    // The slam hits foes within 3.5 of the spot for half the wave's damage and
                    // knocks them outward, away from it.
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, spot, 3.5f))
                        MC_AnimeKit.Hurt(c, h, c.amount * 0.5f, MC_AnimeKit.Flat(h.mainRig.position - spot) * 10f, 3f);
                    Debris(spot, water, 2.5f);
                    MC_FxPlus.Shockwave(spot, 0.5f, 6f, water, 0.6f);
                    MC_CamShake.Shake(0.4f, 0.4f);
                    // The short wait lets the slam be seen before the model melts.
                    yield return Wait(0.3f);
                    Melt(ele, 4f);
                }
            }
        }
    }
}
