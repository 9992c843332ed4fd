using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JujutsuB
        {
            /// <summary>
            /// One frame at 24 per second, about 0.0417 s.
            /// </summary>
            internal const float Frame = 1f / 24f;

            // Shared small ops ---------------------------------------

            internal static IEnumerator Wait(float s) => MC_HeroKits.Wait(s);
            internal static Vector3 Hand(MC_AbilityCtx c, float forward = 0.7f) =>
                MC_HeroKits.Hands(c, forward) + Vector3.up * 0.25f;

            /// <summary>
            /// Ok only means the caster is still alive.
            /// </summary>
            internal static bool Ok(MC_AbilityCtx c) => MC_PFx.Alive(c.data);

            // Let a held effect fade out over `fade` seconds from now.
            internal static void End(MC_FxAnim a, float fade = 0.2f)
            {
                // Life is measured from the current age, so the fade starts now. A null effect is
                // ignored.
                if (a != null) a.life = a.age + fade;
            }

            internal static void Kill(GameObject g)
            {
                if (g != null) UnityEngine.Object.Destroy(g);
            }

            // A glow piece held at a fixed size and pinned to an anchor.
            internal static MC_FxAnim Held(Transform follow, Vector3 at, Color col,
                float size, float life, bool star = false)
            {
                var p = MC_FxPlus.GlowPiece(at, col, size, life, star);
                p.from = p.to = Vector3.one * size;
                p.inFrac = 0.04f; p.outFrac = 0.10f;
                p.follow = follow;
                return p;
            }

            // A primitive without a collider, placed under a parent, on the series model
            // material and casting no shadows.
            internal static GameObject Part(Transform parent, PrimitiveType type, Color col,
                Vector3 pos, Vector3 scale, Vector3 euler = default(Vector3))
            {
                var p = GameObject.CreatePrimitive(type);
                // The collider is removed so the parts never collide. Unity completes the destroy
                // at the end of the frame.
                UnityEngine.Object.Destroy(p.GetComponent<Collider>());
                p.name = "MC_JJBPart";
                // worldPositionStays is false, so pos, scale and euler are local to the parent.
                p.transform.SetParent(parent, false);
                p.transform.localPosition = pos;
                p.transform.localScale = scale;
                p.transform.localEulerAngles = euler;
                var mr = p.GetComponent<MeshRenderer>();
                mr.sharedMaterial = MC_SeriesLook.Model.Mat(col);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return p;
            }

            // A parent every part hangs from, so the whole thing dies as one.
            internal static GameObject Root(string name, Vector3 at, Quaternion rot, float life)
            {
                var g = new GameObject(name);
                g.transform.SetPositionAndRotation(at, rot);
                // The delayed destroy takes every child part with it.
                UnityEngine.Object.Destroy(g, life);
                return g;
            }

            // Three rings over the three axes, with staggered lives, outline a sphere.
            internal static void SphereRings(Vector3 at, Color col, float from, float to, float life)
            {
                MC_FxRework.Ring(at, Vector3.up, col, from, to, life);
                // Staggered lives of 100%, 90% and 80% keep the three rings from fading together.
                MC_FxRework.Ring(at, Vector3.right, col, from, to, life * 0.9f);
                MC_FxRework.Ring(at, Vector3.forward, col, from, to, life * 0.8f);
            }

            // A curved line from a random spot on the sphere into its centre: a control point
            // set off to the side so the curve leans, rebuilt each call.
            internal static void Inflow(Vector3 centre, float reach, Color col, float width, float life, Vector3[] buf)
            {
                Vector3 start = centre + UnityEngine.Random.onUnitSphere * reach;
                // A start straight above or below the centre makes the cross product zero, and the
                // curve then runs straight in.
                Vector3 side = Vector3.Cross((centre - start).normalized, Vector3.up).normalized
                               * reach * 0.35f;
                // Control points sit at 40% and 75% of the way in, pushed aside by 0.35 and 0.14
                // of reach.
                buf[0] = start; buf[1] = Vector3.Lerp(start, centre, 0.4f) + side;
                buf[2] = Vector3.Lerp(start, centre, 0.75f) + side * 0.4f; buf[3] = centre;
                MC_FxPlus.Beam(buf, col, width, life, 0.9f);
            }

            // The compression-field sphere: an orb with a dark shell, a spinning rim and a
            // pulsing glow, all following it. The pieces are added to `parts`; the orb is
            // destroyed at the latest one second after `life`.
            internal static GameObject BlueOrb(Vector3 at, Color col, float size, float life,
                List<MC_FxAnim> parts)
            {
                var orb = MC_Vfx.Orb(col, size, false);
                orb.transform.position = at;
                // The extra second lets the pieces finish fading before the orb goes.
                UnityEngine.Object.Destroy(orb, life + 1f);

                // The envelope: a dark shell over the light source, pinned at its centre.
                var shell = Held(orb.transform, at, new Color(0.01f, 0.02f, 0.08f, 0.95f),
                                 size * 1.2f, life);
                // The plasma rim arcs around the orb, billboarded into a ring around it.
                var rim = MC_FxPlus.Piece("MC_JJBRing", MC_FxPlus.Quad, MC_FxPlus.RingTex,
                                          col, at, Quaternion.identity, life);
                rim.follow = orb.transform; rim.billboard = true;
                rim.from = rim.to = Vector3.one * size * 3f;
                rim.spin = -320f;
                rim.inFrac = 0.04f; rim.outFrac = 0.08f;
                // The disc the light source makes against its envelope.
                var glow = Held(orb.transform, at, new Color(col.r, col.g, col.b, 0.45f),
                                size * 5f, life);
                glow.pulse = 0.35f; glow.pulseSpeed = 18f;
                // parts may be null when the caller does not need the pieces.
                parts?.Add(shell); parts?.Add(rim); parts?.Add(glow);
                return orb;
            }

            // Cursed Technique Lapse: Blue -----------------------------
            // A point at the target pulls foes into a swirl, then a chain of blinking
            // strikes runs through the knot it gathered.
            internal static IEnumerator BlueRush(MC_AbilityCtx c)
            {
                global::DataHandler t = MC_AnimeKit.Target(c, 40f);
                // With no target in 40 units, nothing plays and no charge is spent.
                if (t == null) yield break;
                Color col = MC_AnimeKit.Col(c, Blue);
                // The pull radius is at least 3.
                float r = Mathf.Max(3f, c.radius);
                MC_HeroFx.Say(c.data, "Cursed Technique Lapse: Blue.", col, 0.75f, 1.3f);
                MC_FxPlus.Glow(Hand(c), col, 1.2f, 0.3f, true);
                yield return Wait(MC_AnimeKit.Charge(c, 0.2f));
                // The caster or the target can die during the charge.
                if (!Ok(c) || !MC_PFx.Alive(t)) yield break;

                // The centre is fixed where the target stood after the charge and does not follow
                // it.
                Vector3 centre = t.mainRig.position + Vector3.up * 1.4f;
                var parts = new List<MC_FxAnim>();
                // The orb's 1.2 s life outlasts the 0.85 s pull. It is killed explicitly after the
                // pull.
                GameObject orb = BlueOrb(centre, col, 0.7f, 1.2f, parts);
                MC_Waves.Ring(centre, r, 0.5f, 0.1f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(centre), r, 0.3f, col, 0.6f);
                var buf = new Vector3[4];
                float end = Time.time + 0.85f;
                float nextLine = 0f;
                while (Time.time < end && Ok(c))
                {
                    foreach (global::DataHandler foe in MC_AnimeKit.Foes(c, centre, r))
                    {
                        Vector3 toCentre = centre - foe.mainRig.position;
                        Vector3 swirl = Vector3.Cross(Vector3.up, toCentre.normalized) * 4f;
                        // Pull distance is capped at 4. A foe 2 units out gets 12 inward plus 4
                        // sideways, times 6 per second. A foe exactly at the centre gets no push.
                        MC_UnitOps.Impulse(foe, (toCentre.normalized * Mathf.Min(toCentre.magnitude, 4f) * 6f + swirl)
                                                * Time.deltaTime * 6f);
                    }
                    if (Time.time >= nextLine)
                    {
                        // A new inflow line every 0.04 s, about 21 over the pull.
                        nextLine = Time.time + 0.04f;
                        Inflow(centre, r, col, 0.07f, 0.3f, buf);
                        if (UnityEngine.Random.value < 0.35f)
                            MC_Feel.RaiseDebris(MC_PFx.Ground(centre)
                                + MC_AnimeKit.Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(1f, r),
                                0.6f, 0.6f, 4);
                    }
                    yield return null;
                }
                foreach (MC_FxAnim p in parts) End(p, 0.1f);
                Kill(orb);
                if (!Ok(c)) yield break;

                MC_FxPlus.Glow(centre, Color.white, 3.5f, 0.2f, true);
                // The knot is gathered after the pull within max(3, 0.6 r), so the 3 floor applies
                // until r reaches 5.
                List<global::DataHandler> knot = MC_AnimeKit.Foes(c, centre, Mathf.Max(3f, r * 0.6f));
                // Strikes run from 1 to 12 and cycle through the knot. With 3 foes and 7 strikes
                // the order is 0,1,2,0,1,2,0.
                int strikes = Mathf.Clamp(c.count, 1, 12);
                Vector3 last = c.Pos;
                for (int i = 0; i < strikes && knot.Count > 0; i++)
                {
                    global::DataHandler foe = knot[i % knot.Count];
                    // A dead foe or caster still uses up that strike slot, with no wait.
                    if (!MC_PFx.Alive(foe) || !Ok(c)) continue;
                    // Strikes alternate sides of the foe.
                    Vector3 at = MC_HeroKits.Beside(c, foe, 1f, i % 2 == 1);
                    MC_Redo.Streak(last, at, col, 0.8f);
                    MC_HeroKits.Blink(c, at, col);
                    last = at;
                    // Only the last slot is the finisher. It knocks the foe 16 along the flat line
                    // away from the caster, while the other strikes push 6 in a random direction.
                    bool finisher = i == strikes - 1;
                    Vector3 dir = MC_AnimeKit.Flat(foe.mainRig.position - c.Pos);
                    MC_HeroKits.Strike(c, foe, c.amount,
                        (finisher ? dir * 16f : UnityEngine.Random.onUnitSphere * 6f) + Vector3.up * 2f,
                        finisher ? 5f : 2f, col, MC_Element.Gravity, finisher);
                    MC_Redo.Slash(foe.mainRig.position, dir, col, 1.4f,
                        i % 2 == 0 ? MC_Redo.SlashStyle.Crescent : MC_Redo.SlashStyle.Cross);
                    yield return Wait(0.1f);
                }
                SphereRings(centre, col, r * 0.6f, 0.2f, 0.35f);
                MC_Redo.Impact(centre, col, 1.6f, MC_Redo.ImpactStyle.Energy);
                MC_CamShake.Shake(0.2f, 0.25f);
            }
        }
    }
}
