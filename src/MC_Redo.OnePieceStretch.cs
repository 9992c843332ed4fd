/*
 * Builds Luffy's stretching-limb abilities and two mob pieces: a spirit that hands its host back
 * and clears its own objects when destroyed, and a thrown chunk that carries a unit and hurts
 * everyone where it lands. Each Luffy ability is registered by name through Luffy, which checks
 * the caster and the bought gear before starting the ability's coroutine on MC_Redo.R. The
 * coroutines move Limb objects every frame with Set, fire hits and effects when a fist or foot
 * reaches full reach, and call Kill in finally blocks so the limbs are removed once the loop ends,
 * even if the caster died. Shared helpers pick hands, feet, arm colour and size, and Mat keeps one
 * cached material per colour in mats, which Part and Hat reuse.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        #region Dimple Spirit — a ghost that carries a host

        private static partial class Mob
        {
            /// <summary>
            /// A ghost that carries a host. Destroyed, it hands the host back,
            /// and removes its own body and tail.
            /// </summary>
            internal sealed partial class DimpleSpirit : MonoBehaviour
            {
                internal float range = 12f;
                internal float possess = 4f;
                internal float gap = 10f;

                /// <summary>
                /// Up to three tail objects that belong to the spirit; empty slots are allowed and
                /// skipped on destroy.
                /// </summary>
                private readonly Transform[] tail = new Transform[3];
                private readonly Vector3[] trail = new Vector3[12];

                /// <summary>Hand the host back to its own team.</summary>
                private void Release()
                {
                    // The team switch and poof happen only while the host is alive and still has a
                    // unit; otherwise the reference is just dropped.
                    if (MC_PFx.Alive(host) && host.unit != null)
                    {
                        MC_TeamSwitch.Switch(host.unit, hostTeam);
                        MC_FxRework.Poof(host.mainRig.position + Vector3.up, 0.6f);
                    }
                    // Cleared whether or not the switch ran, so the null check in OnDestroy cannot
                    // release the same host a second time.
                    host = null;
                    if (body != null) body.SetActive(true);
                }

                private void OnDestroy()
                {
                    // Release runs before the body is destroyed, so its SetActive on the body
                    // still finds a live object.
                    if (host != null) Release();
                    if (body != null)
                    {
                        MC_FxRework.Poof(body.transform.position, 0.5f);
                        Destroy(body);
                    }
                    // Tail segments are separate GameObjects, so each one that is set is destroyed
                    // here on its own.
                    foreach (Transform t in tail)
                        if (t != null) Destroy(t.gameObject);
                }
            }

            /// <summary>
            /// The chunk flies with the unit toward the aim, rising then falling,
            /// and hurts the unit and anyone caught at the landing. If a guard
            /// holds the shot, it hangs there a moment and then lands.
            /// </summary>
            private static IEnumerator Fling(MC_AbilityCtx c, DataHandler d, GameObject chunk, Vector3 aim, float dmg, Color col)
            {
                // The start point is kept for the whole flight, because the final push direction
                // is measured from it to the aim.
                Vector3 from = d.mainRig.position;
                MC_Redo.Streak(from, aim, col, 0.8f);

                // The flight lasts 0.3 s. With k as the fraction done, Lerp uses k*k so the unit
                // starts slow. At k = 0.5 it is 25% of the way along and at the arc's top, 1.5
                // units up (sin of half pi times 1.5).
                float t0 = Time.time;
                while (Time.time < t0 + 0.3f && MC_PFx.Alive(d))
                {
                    float k = (Time.time - t0) / 0.3f;
                    Vector3 p = Vector3.Lerp(from, aim, k * k)
                              + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.5f;    // rises, then falls
                    // A guard holds the shot: hover there a moment.
                    if (MC_InfinityGuard.HoldsShot(d.mainRig.position, ref p, c.Team, c.unit, 2.2f, false))
                    {
                        // HoldsShot may have moved p by ref, so the unit hovers at that adjusted
                        // point for 0.8 s. The break then ends the flight early, and the landing
                        // happens there instead of at the aim.
                        float e2 = Time.time + 0.8f;                            // brief pause in mid-air
                        while (Time.time < e2 && MC_PFx.Alive(d))
                        {
                            // Hover is renewed every frame for 0.1 s to keep the unit aloft, and
                            // Teleport takes an offset, so the unit is moved by the gap between p
                            // and where it stands now.
                            MC_Hover.For(d, 0.1f);
                            MC_UnitOps.Teleport(d, p - d.mainRig.position);
                            // The chunk is drawn 0.9 units below the unit's point, so it seems to
                            // carry the unit.
                            if (chunk != null) chunk.transform.position = p + Vector3.down * 0.9f;
                            yield return null;
                        }
                        break;
                    }
                    MC_Hover.For(d, 0.1f);
                    MC_UnitOps.Teleport(d, p - d.mainRig.position);
                    if (chunk != null) chunk.transform.position = p + Vector3.down * 0.9f;
                    yield return null;
                }

                // The landing point is where the unit really ended up, or the aim if the unit died
                // in flight.
                Vector3 at = MC_PFx.Alive(d) ? d.mainRig.position : aim;
                if (chunk != null)
                {
                    MC_Rocks.Burst(chunk.transform.position, 8, 6f, 0.2f);
                    Object.Destroy(chunk);
                }
                MC_Redo.Impact(at, col, 1.3f, MC_Redo.ImpactStyle.Ground);
                MC_Redo.Debris(MC_PFx.Ground(at), col, 1f);
                // The carried unit is pushed along the flat line from start to aim, scaled by 8.
                Vector3 push = MC_Redo.Flat(aim - from);
                MC_AnimeKit.Hurt(c, d, dmg, push * 8f, 2f);
                // Collateral crush: anyone caught in the landing suffers as well.
                foreach (DataHandler v in MC_AnimeKit.Foes(c, at, 2.2f))
                {
                    // The carried unit was already hurt above, so it is skipped here and not hit
                    // twice.
                    if (v == d) continue;
                    // Bystanders are pushed flat away from the landing point, with more force (9)
                    // and lift (3) than the carried unit.
                    MC_AnimeKit.Hurt(c, v, dmg, MC_Redo.Flat(v.mainRig.position - at) * 9f, 3f);
                }
            }
        }
        #endregion

        #region One Piece — Luffy's moveset

        private static partial class OnePiece
        {
            // ---------------- Luffy's moveset ----------------

            internal static void Luffy(string name, System.Func<MC_AbilityCtx, IEnumerator> run)
            {
                // The registered callback ignores its second argument. It starts the ability only
                // for a present, living caster with enough gear, and runs it on MC_Redo.R so the
                // coroutine has a host.
                MC_Redo.Add(name, (c, a) =>
                {
                    if (c != null && MC_PFx.Alive(c.data) && GearOk(c, name))
                        MC_Redo.R.StartCoroutine(run(c));
                });
            }

            /// <summary>
            /// The first seven entries are the base kit; each later group of six
            /// needs the next gear. Without the bought gear the button says so
            /// instead of doing something unpaid for.
            /// </summary>
            private static bool GearOk(MC_AbilityCtx c, string name)
            {
                // An unknown name gives -1 from FindIndex, which falls in the base-kit branch and
                // needs no gear.
                int i = System.Array.FindIndex(MC_Luffy.Entries, (AbAction x) => x.Name == name);
                // Index 0 to 6 needs gear 0. Index 7 to 12 gives 1 + 0 = 1, and 13 to 18 gives 1 +
                // 6/6 = 2; integer division groups each six entries.
                int need = i <= 6 ? 0 : 1 + (i - 7) / 6;
                if (need > 0 && MC_Luffy.GearOf(c.data) < need)
                {
                    // The text names the required gear by using need as an index into GearNames,
                    // and the ability is refused.
                    MC_FloatText.Show(c.data.mainRig.transform,
                        "NEEDS " + MC_Luffy.GearNames[need], new Color(1f, 0.8f, 0.6f));
                    return false;
                }
                return true;
            }

            // ---------------- helpers ----------------

            internal static bool Alive(DataHandler d)
            {
                return MC_PFx.Alive(d);
            }

            internal static DataHandler Tgt(MC_AbilityCtx c, float range)
            {
                // Any range under 2 is raised to 2, so a zero radius still finds targets close by.
                return MC_AnimeKit.Target(c, Mathf.Max(2f, range));
            }

            internal static Vector3 Fl(Vector3 v)
            {
                return MC_AnimeKit.Flat(v);
            }

            internal static void Hit(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
            {
                MC_AnimeKit.Hurt(c, d, dmg, push, up);
            }

            internal static List<DataHandler> Near(MC_AbilityCtx c, Vector3 at, float r)
            {
                return MC_AnimeKit.Foes(c, at, r);
            }

            internal static float Wait(MC_AbilityCtx c, float s)
            {
                return MC_AnimeKit.Charge(c, s);
            }

            /// <summary>Hero speech above Luffy's head — built on the shared MC_HeroFx bubble.</summary>
            internal static void Say(MC_AbilityCtx c, string text, Color col, float size = 0.9f)
            {
                MC_HeroFx.Say(c.data, text, col, size, 1.6f);
            }

            internal static Transform HandT(MC_AbilityCtx c, bool left)
            {
                // Falls back to the main rig when the rig has no hand transform, so callers always
                // get a position.
                Transform h = left ? c.data.leftHand : c.data.rightHand;
                return h != null ? h : c.data.mainRig.transform;
            }

            internal static Transform FootT(MC_AbilityCtx c)
            {
                // The lowest rigidbody by world height is taken as the foot. If the rig list is
                // missing or every entry is null, the main rig is used.
                Transform best = c.data.mainRig.transform;
                var rigs = c.data.allRigs;
                if (rigs != null && rigs.AllRigs != null)
                {
                    float low = float.MaxValue;
                    foreach (var r in rigs.AllRigs)
                    {
                        if (r == null) continue;
                        if (r.position.y < low) { low = r.position.y; best = r.transform; }
                    }
                }
                return best;
            }

            /// <summary>How big this Luffy is, clamped to a sane range.</summary>
            internal static float Sz(MC_AbilityCtx c)
            {
                // Scale is read from the world height of the main rig and kept between 0.6 and 3.
                return Mathf.Clamp(c.data.mainRig.transform.lossyScale.y, 0.6f, 3f);
            }

            internal static int GearNow(MC_AbilityCtx c)
            {
                return MC_Luffy.GearOf(c.data);
            }

            internal static Color ArmOf(MC_AbilityCtx c)
            {
                // Gear 2 and any gear not listed use the plain skin colour.
                switch (GearNow(c))
                {
                    case 1: return Pink;
                    case 3: return HakiBlack;
                    case 4: return Nika;
                    default: return Skin;
                }
            }

            internal static void Steam(MC_AbilityCtx c, int n = 12)
            {
                // Steam shows only in gear 1; other gears return at once.
                if (GearNow(c) != 1) return;
                MC_Vfx.Burst(c.Pos, SteamCol, n, 2.5f, 0.4f, 0.6f, -0.6f, 0.4f);
            }

            internal static void Pow(Vector3 at, Vector3 dir, Color col, float power, MC_Redo.ImpactStyle style)
            {
                // All parts scale with power. At power 1.2 the impact is 0.96, the ring reaches
                // 1.44 and the camera shake is 0.072.
                MC_Redo.Impact(at, col, 0.8f * power, style);
                MC_Fx3.Punch(at, dir, Color.white, power);
                MC_FxRework.Ring(at, dir, Color.white, 0.3f, 1.2f * power, 0.25f);
                MC_CamShake.PunchToward(at, 0.06f * power, 0.14f);
            }

            /// <summary>Red and black sparks for Haki hits.</summary>
            internal static void Crackle(Vector3 at, float scale, int n = 5)
            {
                for (int i = 0; i < n; i++)
                {
                    // Each spark gets a random direction 0.8 to 2 units long, times scale. A thin
                    // red bolt is drawn along it, plus a thicker near-black bolt 95% as long.
                    Vector3 dir = Random.onUnitSphere * Random.Range(0.8f, 2f) * scale;
                    MC_Vfx.Lightning(at, at + dir, HakiRed, 0.03f * scale, 0.25f, 7, 0.45f * scale);
                    MC_Vfx.Lightning(at, at + dir * 0.95f, new Color(0.02f, 0f, 0.03f), 0.07f * scale, 0.3f, 7, 0.4f * scale);
                }
            }

            internal static Material Mat(Color col)
            {
                Material m;
                // Materials are cached by colour. An entry whose material has been destroyed
                // compares equal to null and is built again.
                if (mats.TryGetValue(col, out m) && m != null) return m;
                m = new Material(Shader.Find("Standard"));
                m.color = col;
                // Dark colours (channel sum under 0.5) get a glossy, slightly metallic finish.
                // Near-white colours also glow at 35% of their colour.
                bool dark = col.r + col.g + col.b < 0.5f;
                m.SetFloat("_Glossiness", dark ? 0.9f : 0.3f);
                m.SetFloat("_Metallic", dark ? 0.35f : 0f);
                if (col.r > 0.9f && col.g > 0.9f && col.b > 0.9f)
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", col * 0.35f);
                }
                // HideAndDontSave keeps the material out of the hierarchy and out of scene saves,
                // so only the cache holds it.
                m.hideFlags = HideFlags.HideAndDontSave;
                mats[col] = m;
                return m;
            }

            internal static Transform Part(Transform parent, PrimitiveType type, Material m,
                Vector3 pos, Vector3 scale, Vector3 euler = default(Vector3))
            {
                GameObject g = GameObject.CreatePrimitive(type);
                // The primitive's collider is removed, so these decorative pieces never collide
                // with units.
                Object.Destroy(g.GetComponent<Collider>());
                g.transform.SetParent(parent, false);
                g.transform.localPosition = pos;
                g.transform.localScale = scale;
                g.transform.localEulerAngles = euler;
                MeshRenderer r = g.GetComponent<MeshRenderer>();
                // sharedMaterial is assigned so every piece shares the cached material instead of
                // getting its own copy.
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return g.transform;
            }

            // ---------------- pieces ----------------

            internal static GameObject Hat(float size, float life)
            {
                GameObject h = new GameObject("MC_OP_StrawHat");
                // The hat destroys itself after life seconds, and its parts go with it because
                // they are parented to it.
                Object.Destroy(h, life);
                Material straw = Mat(new Color(0.95f, 0.8f, 0.35f));
                Part(h.transform, PrimitiveType.Cylinder, straw, Vector3.zero, new Vector3(1.6f, 0.03f, 1.6f));               // brim
                Part(h.transform, PrimitiveType.Cylinder, straw, new Vector3(0f, 0.22f, 0f), new Vector3(0.85f, 0.22f, 0.85f));// crown
                Part(h.transform, PrimitiveType.Cylinder, Mat(new Color(0.8f, 0.1f, 0.1f)), new Vector3(0f, 0.1f, 0f), new Vector3(0.88f, 0.07f, 0.88f)); // band
                // Parts are placed in unit size first, then the whole hat is scaled at the root.
                h.transform.localScale = Vector3.one * size;
                return h;
            }

            /// <summary>Eases a normalised 0-1 value so a punch snaps out.</summary>
            internal static float EaseOut(float u)
            {
                u = Mathf.Clamp01(u);
                // Cubic ease-out: u = 0.5 gives 1 - 0.125 = 0.875, so most of the reach is covered
                // early.
                return 1f - (1f - u) * (1f - u) * (1f - u);
            }

            /// <summary>
            /// Runs one extending limb: optional wind-up, then eased out / held /
            /// eased back, then gone.
            /// </summary>
            internal static IEnumerator Stretch(MC_AbilityCtx c, Limb l, System.Func<Vector3> from,
                System.Func<Vector3> to, float outT, float holdT, float backT,
                System.Action<Vector3> onReach, float arc = 0f,
                float bend = 0f, System.Action<Vector3> onTravel = null,
                float windT = 0f, float windDist = 0f, float spin = 0f)
            {
                float roll = 0f;                    // rotation around its own axis
                // startOff pulls the limb's base back during the wind-up. The out phase then
                // blends from that offset base to the goal.
                Vector3 startOff = Vector3.zero;    // wind-up dip
                bool reached = false;
                try
                {
                    // Anticipation: the limb coils back before it fires.
                    float w0 = Time.time;
                    // The wind-up runs only when windT is above zero. With windDist 1.8 at full
                    // wind, the base sits 1.8 units back, opposite the flat aim direction, and 0.4
                    // units up.
                    while (windT > 0f && Time.time < w0 + windT && Alive(c.data))
                    {
                        float w = EaseOut((Time.time - w0) / windT);
                        Vector3 s = from();
                        Vector3 d = Fl(to() - s);
                        startOff = -d * windDist * w + Vector3.up * 0.4f * w;
                        l.Set(s, s + startOff, 0f, windDist * 0.15f * w, 0f);
                        yield return null;
                    }
                    float t0 = Time.time;
                    // The loop covers out, hold and back in turn, and stops early if the caster
                    // dies. In that case onReach may never fire.
                    while (Time.time < t0 + outT + holdT + backT && Alive(c.data))
                    {
                        float t = Time.time - t0;
                        float ext;
                        if (t < outT)
                        {
                            ext = EaseOut(t / outT);
                        }
                        else if (t < outT + holdT)
                        {
                            float h = (t - outT) / Mathf.Max(0.01f, holdT);
                            // During the hold, reach wobbles by up to 4% and fades to nothing by
                            // the end of the hold. The Max guards keep a zero hold or back time
                            // from dividing by zero.
                            ext = 1f + Mathf.Sin((t - outT) * 45f) * 0.04f * (1f - h);   // steady, barely twitching
                        }
                        else
                        {
                            float b = (t - outT - holdT) / Mathf.Max(0.01f, backT);
                            // Pulling back follows 1 - b*b, so the limb leaves slowly and snaps
                            // home; b = 0.5 still leaves 0.75 of the reach.
                            ext = 1f - b * b;
                        }
                        Vector3 s = from();
                        Vector3 g = to();
                        // LerpUnclamped is used because the hold wobble can push ext slightly
                        // above 1.
                        Vector3 end = Vector3.LerpUnclamped(s + startOff, g, ext);
                        roll += spin * Time.deltaTime;
                        // Arc and bend grow with reach but never go past their full values during
                        // the wobble.
                        l.Set(s, end, arc * Mathf.Min(1f, ext), bend * Mathf.Min(1f, ext), roll);
                        if (t < outT) onTravel?.Invoke(l.End);
                        // onReach fires once, on the first frame past outT, with the goal
                        // position. Clearing startOff at the same moment returns the base to its
                        // source for the hold and pull-back.
                        if (!reached && t >= outT)
                        {
                            reached = true;
                            startOff = Vector3.zero;
                            onReach?.Invoke(g);
                        }
                        yield return null;
                    }
                }
                finally { l.Kill(); }
            }

            /// <summary>Last known position of the target — held if it dies mid-flight.</summary>
            internal static System.Func<Vector3> Track(MC_AbilityCtx c, DataHandler t, float fallback)
            {
                // Before any live reading, the point fallback units in front of the caster is
                // used. The closure then keeps the target's last live position after it dies.
                Vector3 last = Alive(t) ? t.mainRig.position : c.Pos + c.Forward * fallback;
                return () =>
                {
                    if (Alive(t)) last = t.mainRig.position;
                    return last;
                };
            }

            internal static IEnumerator Pistol(MC_AbilityCtx c)
            {
                DataHandler t = Tgt(c, c.radius);
                // Without a target in range, the ability does nothing.
                if (t == null) yield break;
                Say(c, "GUM-GUM... PISTOL!", Color.white, 0.9f);
                Steam(c, 12);
                Color col = ArmOf(c);
                Limb l = new Limb(c, col, col, 0.17f, 0.42f, Tip.Fist, 6f);
                MC_Vfx.Trail(l.tip, Color.white, 0.35f, 0.12f, 2f);
                Transform hand = HandT(c, false);
                float dmg = c.amount;
                // The fist leaves from the right hand: 0.09 s out, 0.06 s held, 0.16 s back, after
                // a wind-up whose length comes from Wait.
                yield return Stretch(c, l, () => hand.position, Track(c, t, c.radius),
                    0.09f, 0.06f, 0.16f,
                    at =>
                    {
                        // The target may have died during the flight, so the blow is skipped then.
                        if (!Alive(t)) return;
                        Vector3 push = Fl(at - c.Pos);
                        Hit(c, t, dmg, push * 14f, 3f);
                        Pow(at, push, Color.white, 1.2f, MC_Redo.ImpactStyle.Blunt);
                    },
                    windT: Wait(c, 0.14f), windDist: 1.8f);
            }

            internal static IEnumerator Gatling(MC_AbilityCtx c)
            {
                // The plain Gatling: no fire and no Haki, with a gap of 0.045 s between blows.
                yield return GatlingCore(c, "GUM-GUM... GATLING!", ArmOf(c), 0.15f, 0.36f, 0.045f, Color.white, false, false);
            }


            /// <summary>
            /// Six arms take turns punching the target until as many blows as the
            /// Summoner asked for (3 to 60) have landed, then a heavier final blow.
            /// If the target dies, the next one nearby is taken.
            /// </summary>
            internal static IEnumerator GatlingCore(MC_AbilityCtx c, string shout, Color arm,
                float thick, float fist, float gap, Color flash, bool fire, bool haki)
            {
                DataHandler t = Tgt(c, c.radius);
                if (t == null) yield break;
                // The requested blow count is kept between 3 and 60.
                int n = Mathf.Clamp(c.count, 3, 60);
                Say(c, shout, haki ? HakiRed : Color.white, 0.9f);
                Steam(c, 20);
                // The caster is rooted for the whole barrage plus 0.4 s; for example, 20 blows
                // with a 0.045 s gap give 1.3 s.
                MC_AnimeKit.Root(c, n * gap + 0.4f);

                // Six arms work as a pool. Each lives on a phase that winds 0 -> 1;
                // a negative phase is "this one is waiting its turn". Keyed off
                // frame time, the rate is the same at 30 fps and at 90.
                Limb[] arms = new Limb[6];
                float[] phase = new float[6];
                Vector3[] aim = new Vector3[6];
                for (int i = 0; i < 6; i++)
                {
                    arms[i] = new Limb(c, arm, haki ? HakiBlack : arm, thick, fist, Tip.Fist, n * gap + 2f);
                    // Phases start at 0, -1/6, ..., -5/6. Since a full cycle is 6 gaps, each arm
                    // starts one gap after the one before it.
                    phase[i] = -i / 6f;                 // staggered so they overlap, not line up
                    if (fire) MC_FxPlus.Flames(arms[i].tip, FireCol, n * gap + 1f, 30f, 0.6f, 0.15f, 0.25f);
                    MC_Vfx.Trail(arms[i].tip, fire ? FireCol : new Color(1f, 1f, 1f, 0.6f), fist * 0.9f, 0.08f, n * gap + 1f);
                }

                float dmg = c.amount;
                float cycle = gap * 6f;                 // seconds before any one arm is used again
                int thrown = 0;
                try
                {
                    while (thrown < n && Alive(c.data))
                    {
                        // A dead target is replaced by the nearest one in range. With none left,
                        // the barrage ends and the final blow is skipped.
                        if (!Alive(t)) { t = Tgt(c, c.radius); if (t == null) break; }
                        Vector3 tp = t.mainRig.position;

                        for (int i = 0; i < 6; i++)
                        {
                            float prev = phase[i];
                            // Phase advances by elapsed time over cycle length. With gap 0.045,
                            // one cycle is 0.27 s whatever the frame rate.
                            phase[i] += Time.deltaTime / cycle;
                            if (phase[i] < 0f) { arms[i].Hide(); continue; }

                            arms[i].Show();
                            // A fresh aim each wind-up, so the six do not all land
                            // in the same place and the barrage stays visibly varied.
                            if (prev < 0f || Mathf.Floor(phase[i]) != Mathf.Floor(prev))
                                aim[i] = Random.insideUnitSphere * 0.6f;

                            // Within a cycle, the first 45% eases the fist out and the remaining
                            // 55% pulls it back in a straight line; u = 0.7 gives 1 - 0.25/0.55,
                            // about 0.55.
                            float u = phase[i] - Mathf.Floor(phase[i]);
                            float ext = u < 0.45f ? EaseOut(u / 0.45f) : 1f - (u - 0.45f) / 0.55f;
                            // Even arms come from the left hand and odd arms from the right. i % 3
                            // - 1 bends them -0.5, 0 or 0.5 so they spread apart.
                            Vector3 knuckle = HandT(c, i % 2 == 0).position;
                            arms[i].Set(knuckle, Vector3.Lerp(knuckle, tp + aim[i], ext), 0f,
                                (i % 3 - 1) * 0.5f * ext, 0f);

                            // The blow lands as the fist reaches full reach.
                            float prevU = prev - Mathf.Floor(Mathf.Max(0f, prev));
                            // A blow counts only on the frame an active arm crosses the 45% point.
                            // The thrown check stops the count from going past n even when several
                            // arms cross in one frame.
                            if (prev >= 0f && prevU < 0.45f && u >= 0.45f && thrown < n)
                            {
                                int k = thrown++;
                                Vector3 at = tp + aim[i];
                                Hit(c, t, dmg, Fl(tp - c.Pos) * 2f, 0.4f);
                                MC_FxPlus.Glow(at, flash, 0.9f, 0.12f, true);
                                // Every third blow adds a spark burst, and with Haki every fourth
                                // adds a small crackle.
                                if (thrown % 3 == 0)
                                    MC_Vfx.Burst(at, fire ? FireCol : Color.white, 5, 4f, 0.12f, 0.18f, 0, 0.2f);
                                if (haki && thrown % 4 == 0) Crackle(at, 0.5f, 2);
                            }
                        }

                        // A gentle shimmer over whichever arm is mid-flight, so the
                        // arms look like they are in motion rather than posed.
                        if (UnityEngine.Time.frameCount % 3 == 0)
                        {
                            // Every third frame one random arm leaves an afterimage. If Afterimage
                            // returns false, a faint glow is placed along the line to the target
                            // instead.
                            int j = Random.Range(0, 6);
                            if (!arms[j].Afterimage(haki ? HakiBlack : arm, 0.16f))
                            {
                                Vector3 a = Vector3.Lerp(c.Pos, tp, Random.Range(0.4f, 0.95f));
                                MC_FxPlus.Glow(a + Random.insideUnitSphere * 0.7f, new Color(arm.r, arm.g, arm.b, 0.5f), fist * 2.2f, 0.1f, false);
                            }
                        }
                        yield return null;
                    }
                    // Unless it ran away. A farewell blow on a unit that is not
                    // there would send the spark flying off in a straight line.
                    if (Alive(t) && Alive(c.data))
                    {
                        Vector3 push = Fl(t.mainRig.position - c.Pos);
                        // The closing blow does double damage and pushes harder, 12 with lift 4.
                        Hit(c, t, dmg * 2f, push * 12f, 4f);
                        Pow(t.mainRig.position, push, flash, 1.3f, haki ? MC_Redo.ImpactStyle.Dark : MC_Redo.ImpactStyle.Blunt);
                    }
                }
                finally
                {
                    // All six arms are killed, including any that were still waiting and hidden.
                    foreach (Limb b in arms) b.Kill();
                }
            }

            internal static IEnumerator Whip(MC_AbilityCtx c)
            {
                yield return WhipCore(c, 140f, 0.32f, "GUM-GUM WHIP!");
            }

            /// <summary>
            /// The foot sweeps a great arc around the Summoner. Everything along the
            /// arc is hit once, by whichever part of the sweep reaches it.
            /// </summary>
            internal static IEnumerator WhipCore(MC_AbilityCtx c, float degrees, float seconds, string shout)
            {
                // The sweep radius is at least 2.5, and the target search reaches 4 units past it.
                float r = Mathf.Max(2.5f, c.radius);
                DataHandler t = Tgt(c, r + 4f);
                // Without a target, the sweep is centred on the caster's facing.
                Vector3 fwd = t != null ? Fl(t.mainRig.position - c.Pos) : c.Forward;
                Transform foot = FootT(c);
                Say(c, shout, Color.white, 0.9f);
                Steam(c, 16);

                Color col = ArmOf(c);
                float thick = 0.2f;
                Limb leg = new Limb(c, col, col, thick, 0.45f, Tip.Toes, seconds + 1.5f);
                MC_Vfx.Trail(leg.tip, new Color(1f, 1f, 1f, 0.8f), 0.6f, 0.18f, seconds + 0.5f);

                // Each unit goes into the set on its first hit, so the sweep cannot hit it again
                // on later frames.
                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                float dmg = c.amount;

                try
                {
                    // Reeling it in, and then the sweep itself.
                    float wind = Mathf.Max(0.05f, Wait(c, 0.10f));
                    float t0 = Time.time;
                    while (Time.time < t0 + wind && Alive(c.data))
                    {
                        float u = (Time.time - t0) / wind;
                        // While winding, the foot reaches out toward the sweep's starting angle,
                        // -degrees/2, and hits full radius as the wind ends.
                        Vector3 reel = c.Feet + Vector3.up * 0.6f +
                            Quaternion.AngleAxis(-degrees * 0.5f, Vector3.up) * fwd * r * u;
                        leg.Set(foot.position, reel, 0f, 0f, 0f);
                        yield return null;
                    }
                    t0 = Time.time;
                    while (Time.time < t0 + seconds && Alive(c.data))
                    {
                        float u = (Time.time - t0) / seconds;
                        // Smoothstep over the arc. For 140 degrees the foot moves from -70 to 70,
                        // and at u = 0.5 it points straight along fwd.
                        float a = Mathf.Lerp(-degrees * 0.5f, degrees * 0.5f, u * u * (3f - 2f * u));
                        Vector3 tip = c.Feet + Vector3.up * 0.6f + Quaternion.AngleAxis(a, Vector3.up) * fwd * r;
                        leg.Set(foot.position, tip, 0f, -0.6f, 0f);

                        foreach (DataHandler v in Near(c, tip, 1.8f))
                        {
                            if (!hit.Add(v)) continue;
                            // The push is mostly sideways, along the sweep's tangent at 9, with an
                            // outward part away from the caster at 4.
                            Vector3 side = Vector3.Cross(Vector3.up, Fl(tip - c.Pos));
                            Hit(c, v, dmg, side * 9f + Fl(v.mainRig.position - c.Pos) * 4f, 4f);
                            Pow(v.mainRig.position, side, Color.white, 0.9f, MC_Redo.ImpactStyle.Blunt);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    leg.Kill();
                }
                // Runs even when the caster died mid-sweep. Only sweeps wider than 200 degrees get
                // the Spin slash.
                MC_Redo.Slash(c.Feet + Vector3.up * 0.6f, fwd, new Color(1f, 1f, 1f, 0.9f), r,
                    degrees > 200f ? MC_Redo.SlashStyle.Spin : MC_Redo.SlashStyle.Crescent);
                // A ground shockwave of the same radius follows the slash at the caster's feet.
                MC_Redo.Shockwave(c.Feet, new Color(1f, 1f, 1f, 0.5f), r, 0.45f);
            }

        }
        #endregion
    }
}
