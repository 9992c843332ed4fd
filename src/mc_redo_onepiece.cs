/*
 * Builds a stretching-limb helper and three abilities that run as Unity coroutines, each advancing
 * one frame or timed wait per yield. Limb chooses its mode once, at its first Set: it drives a
 * limb claimed from the character's rig, or it falls back to a chain of primitive cylinders and
 * spheres posed along a curve. Abilities create a Limb, call Set every frame with hand and target
 * points, and Kill it in a finally block. DawnRocket carries a victim along a curve into a crowd,
 * FireBlast sweeps a flame cone in widening steps, and WaterWhip animates two line renderers and
 * hits what the tip touches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // ============ ONE PIECE — LUFFY'S KIT =====================================================

        private static partial class OnePiece
        {
            internal static readonly Color Skin = MC_Luffy.Skin;
            internal static readonly Color HakiBlack = new Color(0.06f, 0.04f, 0.07f);
            internal static readonly Color Nika = MC_Luffy.Nika;
            internal static readonly Color SteamCol = MC_Luffy.Steam;
            internal static readonly Color HakiRed = new Color(0.9f, 0.1f, 0.12f);
            internal static readonly Color Pink = new Color(1f, 0.6f, 0.62f);
            internal static readonly Color FireCol = new Color(1f, 0.42f, 0.1f);
            internal static readonly Color Sandal = new Color(0.42f, 0.27f, 0.14f);

            /// <summary>
            /// One material per colour, held in a static dictionary and so shared across every limb
            /// and ability in this class.
            /// </summary>
            static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();

            // The stretching limb: the rig's real limb when one can be claimed, otherwise a chain of
            // tubes ending in a fist, palm or foot.
            internal sealed class Limb
            {
                /// <summary>
                /// Segment count: the tube arm has N cylinders, N+1 joint spheres and N+1 curve
                /// points, where point i sits at fraction i/N along the limb.
                /// </summary>
                const int N = 10;
                public GameObject root;
                public Transform tip;
                public float thick;
                public float tipSize;
                public float swell;
                // The real limb, once one has been claimed from the rig.
                public MC_LuffyRig.Stretch real;
                /// <summary>
                /// Null when the context-free constructor is used, which forces tube mode.
                /// </summary>
                readonly MC_AbilityCtx ctx;
                readonly Tip tipKind;
                readonly Color armCol;
                readonly Color endCol;
                /// <summary>
                /// decided turns true once the mode is chosen; tubes turns true only when
                /// BuildTubes has run, so decided with tubes false means real-limb mode.
                /// </summary>
                bool decided;
                bool tubes;
                readonly Transform[] seg = new Transform[N];
                readonly Transform[] knot = new Transform[N + 1];
                readonly Vector3[] pts = new Vector3[N + 1];
                /// <summary>
                /// Fallback direction, used when a Set call passes coincident endpoints.
                /// </summary>
                Vector3 lastDir = Vector3.forward;

                public Limb(Color arm, Color end, float thickness, float tipWidth, Tip kind, float life = 6f)
                    : this(null, arm, end, thickness, tipWidth, kind, life) { }

                /// <summary>
                /// The root is destroyed after life seconds whether or not Kill is called; after
                /// that the root == null check makes Set a no-op.
                /// </summary>
                public Limb(MC_AbilityCtx c, Color arm, Color end, float thickness, float tipWidth, Tip kind, float life = 6f)
                {
                    ctx = c;
                    tipKind = kind;
                    armCol = arm;
                    endCol = end;
                    root = new GameObject("MC_OP_Limb");
                    UnityEngine.Object.Destroy(root, life);
                    thick = thickness;
                    tipSize = tipWidth;
                    tip = new GameObject("Tip").transform;
                    tip.SetParent(root.transform, false);
                    // Without a rig there is nothing to claim — straight to the tube arm.
                    if (c == null || MC_LuffyRig.For(c.data) == null)
                    {
                        decided = true;
                        BuildTubes();
                    }
                }

                /// <summary>
                /// Creates 10 cylinders and 11 spheres at scale 0.01 so nothing shows until the
                /// first Set sizes them.
                /// </summary>
                void BuildTubes()
                {
                    tubes = true;
                    Material m = Mat(armCol);
                    for (int i = 0; i < N; i++)
                        seg[i] = Part(root.transform, PrimitiveType.Cylinder, m, Vector3.zero, Vector3.one * 0.01f);
                    for (int i = 0; i <= N; i++)
                        knot[i] = Part(root.transform, PrimitiveType.Sphere, m, Vector3.zero, Vector3.one * 0.01f);
                    BuildTip(tip, tipKind, Mat(endCol));
                    tip.localScale = Vector3.one * 0.01f;
                }

                // Decided once, at the first Set: the rig's real limb if one can be claimed, the
                // tubes otherwise.
                void Decide(Vector3 a)
                {
                    // Set before claiming so that a failed claim falls back to tubes once instead
                    // of retrying every frame.
                    decided = true;
                    MC_LuffyRig rig = ctx != null ? MC_LuffyRig.For(ctx.data) : null;
                    // Sole and Toes tips request a leg from the rig; every other tip requests an
                    // arm. The start point a goes to Claim.
                    real = rig?.Claim(tipKind == Tip.Sole || tipKind == Tip.Toes, a, true);
                    if (real == null) { BuildTubes(); return; }
                    // The kit passes its own colours on to the real limb.
                    real.armCol = armCol;
                    real.endCol = endCol;
                }

                /// <summary>
                /// Always false in tube mode, since real stays null there.
                /// </summary>
                public bool Afterimage(Color col, float life)
                {
                    return real != null && real.Afterimage(col, life);
                }

                /// <summary>
                /// Parts are laid out in unit space around the tip origin; Set scales the whole tip
                /// by tipSize.
                /// </summary>
                static void BuildTip(Transform t, Tip kind, Material m)
                {
                    switch (kind)
                    {
                        case Tip.Fist: // gauntlet: knuckle mass + four big knuckles across the front
                            Part(t, PrimitiveType.Sphere, m, Vector3.zero, new Vector3(1f, 0.85f, 1.05f));
                            for (int i = 0; i < 4; i++)
                                Part(t, PrimitiveType.Sphere, m, new Vector3(-0.36f + i * 0.24f, 0.12f, 0.42f), Vector3.one * 0.34f);
                            Part(t, PrimitiveType.Sphere, m, new Vector3(-0.5f, -0.18f, 0.2f), new Vector3(0.3f, 0.3f, 0.55f), new Vector3(0f, 30f, 0f)); // thumb
                            break;
                        case Tip.Palm: // open palm + four fingers and a thumb
                            Part(t, PrimitiveType.Cube, m, Vector3.zero, new Vector3(1f, 1.05f, 0.32f));
                            for (int i = 0; i < 4; i++)
                            {
                                // The two outer fingers are shorter, 0.62 against 0.78; centring
                                // each at 0.52 + len/2 puts every finger's base at y 0.52, the
                                // palm cube's top edge.
                                float len = (i == 0 || i == 3) ? 0.62f : 0.78f;
                                Part(t, PrimitiveType.Cube, m, new Vector3(-0.36f + i * 0.24f, 0.52f + len * 0.5f, 0f), new Vector3(0.2f, len, 0.26f));
                            }
                            Part(t, PrimitiveType.Cube, m, new Vector3(-0.62f, 0.05f, 0.05f), new Vector3(0.22f, 0.6f, 0.26f), new Vector3(0f, 0f, 40f)); // thumb
                            break;
                        case Tip.Sole: // his foot: a chunky slab + the sandal's sole and strap
                            Part(t, PrimitiveType.Sphere, m, new Vector3(0f, 0.2f, -0.15f), new Vector3(0.75f, 1.55f, 0.55f));
                            Part(t, PrimitiveType.Cube, Mat(Sandal), new Vector3(0f, 0.2f, 0.18f), new Vector3(0.85f, 1.75f, 0.14f));
                            Part(t, PrimitiveType.Cube, Mat(Sandal), new Vector3(0f, 0.55f, -0.05f), new Vector3(0.8f, 0.12f, 0.45f));
                            break;
                        case Tip.Toes: // the same foot, pointed forward
                            Part(t, PrimitiveType.Sphere, m, new Vector3(0f, 0f, 0.15f), new Vector3(0.7f, 0.55f, 1.6f));
                            Part(t, PrimitiveType.Cube, Mat(Sandal), new Vector3(0f, -0.3f, 0.15f), new Vector3(0.8f, 0.12f, 1.75f));
                            break;
                    }
                }

                // The interface the abilities below drive — the same whichever mode.
                public Vector3 End => tip != null ? tip.position : Vector3.zero;
                public Vector3 Dir => lastDir;

                /// <summary>
                /// In tube mode a is the shoulder and b the end; arc lifts the middle, bend pushes
                /// it sideways and roll spins the tip about its forward axis. In real-limb mode a
                /// only matters for the first call, where it goes to Claim.
                /// </summary>
                public void Set(Vector3 a, Vector3 b, float arc = 0f, float bend = 0f, float roll = 0f)
                {
                    if (root == null) return;
                    if (!decided) Decide(a);

                    if (!tubes)
                    {
                        // Once the claimed limb is no longer alive, Set returns without moving the
                        // tip.
                        if (real == null || !real.Alive) return;
                        // Same gauge the hook corrects by — the real rig isn't 0.17 u across.
                        float b0 = ctx != null && ctx.data != null
                            ? Mathf.Clamp(ctx.data.mainRig.transform.lossyScale.y, 0.6f, 3f) : 1f;
                        // World thickness is converted into the rig's scale by dividing by a base
                        // gauge (0.2 for a leg, 0.17 for an arm) times the rig height clamped to
                        // 0.6–3. Example: an arm with thick 0.17 gives 1.0 at rig scale 1 and 0.5
                        // at rig scale 2.
                        real.thick = thick / ((real.IsLeg ? 0.2f : 0.17f) * b0);
                        real.tipWorld = tipSize;
                        real.swell = swell;
                        real.Set(b, arc, bend, roll);
                        lastDir = real.Dir;
                        tip.position = real.End;
                        tip.rotation = Quaternion.LookRotation(real.Dir);
                        return;
                    }

                    Vector3 v = b - a;
                    float len = v.magnitude;
                    // When a and b coincide the previous direction is kept rather than normalising
                    // a zero vector.
                    Vector3 d = len > 0.001f ? v / len : lastDir;
                    Vector3 side = Vector3.Cross(d, Vector3.up);
                    // When the limb points straight up or down the cross product nearly vanishes,
                    // so world right stands in as the side axis.
                    side = side.sqrMagnitude < 0.01f ? Vector3.right : side.normalized;
                    float wob = Time.time * 30f;
                    // Flutter amplitude grows with length and caps at 0.06: 0.03 at length 1.5,
                    // 0.06 at length 3 or more.
                    float wobAmp = Mathf.Min(1f, len / 3f) * 0.06f; // slack flutters, the whip is stiff
                    // Each point is the straight line a→b plus a sin(πt) arch that is zero at both
                    // ends, so the limb always starts at a and ends at b; the ripple term moves
                    // with Time.time.
                    for (int i = 0; i <= N; i++)
                    {
                        float t = i / (float)N;
                        float arch = Mathf.Sin(t * Mathf.PI);
                        pts[i] = a + v * t + Vector3.up * (arc * arch) + side * (bend * arch
                                 + Mathf.Sin(t * Mathf.PI * 2f + wob) * wobAmp * arch);
                    }
                    // Longer limbs get thinner: up to length 2.5 the factor is 1, at length 5 it
                    // is about 0.71, and from length 6.9 on it clamps at 0.6. The Max(0.5, …)
                    // guard keeps the division finite at zero length.
                    float squeeze = Mathf.Clamp(Mathf.Sqrt(2.5f / Mathf.Max(0.5f, len)), 0.6f, 1f);
                    for (int i = 0; i < N; i++)
                    {
                        Vector3 p0 = pts[i], p1 = pts[i + 1];
                        float along = (i + 0.5f) / N;               // tapers and swells sampled here
                        // Radius grows toward the end by swell·along²; with swell 1 the last
                        // segment (along 0.95) is about 1.9 times as thick as the thick·squeeze
                        // base.
                        float r = thick * squeeze * (1f + swell * along * along);
                        Vector3 sv = p1 - p0;
                        float sl = sv.magnitude;
                        seg[i].position = (p0 + p1) * 0.5f;
                        seg[i].rotation = sl > 0.0001f ? Quaternion.FromToRotation(Vector3.up, sv / sl) : Quaternion.identity;
                        // Unity's cylinder is two units tall, so a y scale of half the segment
                        // length spans p0 to p1; the extra r·0.05 overlaps neighbours slightly.
                        seg[i].localScale = new Vector3(r, sl * 0.5f + r * 0.05f, r);
                    }
                    for (int i = 0; i <= N; i++)
                    {
                        float along = i / (float)N;
                        knot[i].position = pts[i];
                        // Joint spheres use the same radius formula at their exact fraction,
                        // covering the gaps between bent cylinders.
                        knot[i].localScale = Vector3.one * (thick * squeeze * (1f + swell * along * along));
                    }
                    // The tip faces along the last segment and falls back to the overall direction
                    // if that segment is degenerate.
                    Vector3 td = pts[N] - pts[N - 1];
                    td = td.sqrMagnitude > 0.0001f ? td.normalized : d;
                    lastDir = td;
                    // A near-vertical tip direction would make LookRotation with world up
                    // ill-defined, so the side axis serves as up there.
                    Vector3 up = Mathf.Abs(Vector3.Dot(td, Vector3.up)) > 0.95f ? side : Vector3.up;
                    // The tip is pushed 0.3·tipSize past the last point so the fist or foot sits
                    // beyond the final joint.
                    tip.position = pts[N] + td * (tipSize * 0.3f);
                    tip.rotation = Quaternion.LookRotation(td, up) * Quaternion.Euler(0, 0, roll);
                    tip.localScale = Vector3.one * tipSize;
                }

                // Hides the real limb and the tubes alike.
                public void Hide()
                {
                    // Deactivating the root hides the tubes and the tip together, since both are
                    // children of it.
                    real?.Hide();
                    if (root != null) root.SetActive(false);
                }

                public void Show()
                {
                    real?.Show();
                    if (root != null) root.SetActive(true);
                }

                // Ends the limb early: the real limb is released and the tubes destroyed.
                public void Kill()
                {
                    // real is nulled so a second Kill releases nothing again, and Set then returns
                    // at the root == null check.
                    real?.Release();
                    real = null;
                    if (root != null) UnityEngine.Object.Destroy(root);
                    root = null;
                }
            }

            // ---------------- Gum-Gum Rocket Launch ---------------------------------------------

            // Grabs the target, flings it along an arc into the densest crowd nearby and slams it
            // down there.
            internal static IEnumerator DawnRocket(MC_AbilityCtx c)
            {
                // Without a target within c.radius the ability ends before anything is spawned.
                global::DataHandler victim = Tgt(c, c.radius);
                if (victim == null) yield break;
                global::DataHandler other = null; // the densest crowd — where the victim lands
                {
                    int best = 0;
                    // Each unit within 30 is scored by how many units stand within 3 of it; the
                    // victim scores 0, and only a strictly higher count replaces the leader, so
                    // the first of tied units wins and other stays null when every score is 0.
                    foreach (global::DataHandler u in Near(c, c.Pos, 30f))
                    {
                        int n = u != victim ? Near(c, u.mainRig.position, 3f).Count : 0;
                        if (n > best) { best = n; other = u; }
                    }
                }
                Say(c, "DAWN ROCKET!", Nika, 1f);
                Transform hand = HandT(c, false);
                // The arm reaches out to the victim first.
                Limb arm = new Limb(c, Nika, Nika, 0.17f, 0.55f, Tip.Palm, 4f);
                try
                {
                    float st = Time.time;
                    // Reach phase: over 0.14 s the hand end eases from the hand to the victim.
                    while (Time.time < st + 0.14f && Alive(c.data) && Alive(victim))
                    {
                        arm.Set(hand.position, Vector3.Lerp(hand.position, victim.mainRig.position,
                            EaseOut((Time.time - st) / 0.14f)));
                        yield return null;
                    }
                    // If either party died during the reach, the coroutine ends here and the
                    // finally block still kills the arm.
                    if (!Alive(victim) || !Alive(c.data)) yield break;
                    // The flight: from the victim, up over the arc point, and down at the crowd.
                    Vector3 w = victim.mainRig.position;
                    // With no crowd found, the victim is sent 15 units ahead of the caster.
                    Vector3 dest = other != null ? other.mainRig.position : c.Pos + c.Forward * 15f;
                    // Control point of the curve: midway between start and landing, raised by 8.
                    Vector3 arc = (w + dest) * 0.5f + Vector3.up * 8f;
                    MC_Hover.For(victim, 0.7f);
                    MC_Vfx.Trail(arm.tip, Color.white, 1f, 0.3f, 1f);
                    float t0 = Time.time;
                    float flight = 0.45f;
                    while (Time.time < t0 + flight && Alive(c.data) && Alive(victim))
                    {
                        // Quadratic curve over the arc point, eased in: slow lift, fast landing.
                        float u = (Time.time - t0) / flight;
                        // The Bézier is evaluated at s = u², so progress starts slow and speeds
                        // up; at u 0.5, s is 0.25 and the weights on start, control and
                        // destination are 0.5625, 0.375 and 0.0625.
                        float s = u * u, o = 1 - s;
                        Vector3 pu = o * o * w + 2 * o * s * arc + s * s * dest;
                        // Teleport takes an offset, so the victim is moved by the difference
                        // between the curve point and its current position.
                        MC_UnitOps.Teleport(victim, pu - victim.mainRig.position);
                        // The arm bows sideways by up to 1.5 at mid-flight and straightens at both
                        // ends.
                        arm.Set(hand.position, pu, 0f, 1.5f * Mathf.Sin(u * Mathf.PI));
                        yield return null;
                    }
                    // The crash at the landing point.
                    Vector3 e2 = MC_PFx.Ground(dest);
                    MC_Vfx.HitStop(0.08f);
                    MC_Redo.Impact(dest, Color.white, 2.2f, ImpactStyle.Ground);
                    MC_Redo.Debris(e2, Color.white, 1.2f);
                    MC_CamShake.Shake(0.35f, 0.3f);
                    foreach (global::DataHandler d in Near(c, dest, 3.5f))
                    {
                        // Every unit within 3.5 of the landing is hit and knocked outward from it
                        // with force 12.
                        Hit(c, d, c.amount, Fl(d.mainRig.position - dest) * 12f, 6f);
                        MC_SeriesLook.Cartoon(d, 0.6f);
                    }
                }
                finally
                {
                    // Runs on the early yield break exits as well as the normal end, so the arm
                    // never outlives the ability through those paths.
                    arm.Kill();
                }
            }
            // ---------------- Firebending fist strike -------------------------------------------

            internal static IEnumerator FireBlast(MC_AbilityCtx c)
            {
                Color fire = MC_AnimeKit.Col(c, new Color(1f, 0.4f, 0.05f));
                // Reach is at least 2, and targets are searched 5 beyond it for aiming, though
                // hits only land within reach.
                float reach = Mathf.Max(2f, c.radius);
                global::DataHandler t = Tgt(c, reach + 5f);
                Transform hand = HandT(c, false);
                Say(c, "FIREBENDING!", fire, 0.9f);
                MC_AnimeKit.Root(c, 0.6f);

                MC_Glow ball = MC_FxPlus.GlowPiece(hand.position, fire, 1f, 0.3f, false);
                // The glow follows the hand through the 0.2 s wind-up.
                ball.follow = hand;
                yield return new WaitForSeconds(Wait(c, 0.2f));
                if (!Alive(c.data)) yield break;

                // The aim points at the target when one was found, otherwise forward; the
                // flattened copy is what the cone check and knockback use.
                Vector3 a = t != null ? (t.mainRig.position - hand.position).normalized : c.Forward;
                Vector3 flat = Fl(a);
                // One cone of flame; the hits sweep outward in four steps within 25° of the aim.
                MC_Fx3.FlameJet(hand.position, a, reach, 40f, fire, 0.45f, 1.3f);
                MC_FxPlus.Glow(hand.position, fire, 2f, 0.2f, true);
                MC_CamShake.ShakeDir(flat, 0.2f, 0.3f);

                // Collects units already hit so each one is hit and burned only once across the
                // four sweeps.
                var hit = new HashSet<global::DataHandler>();
                float burn = Mathf.Max(0.5f, c.duration);
                // k takes 0.25, 0.5, 0.75 and 1.0, and the 1.01 bound absorbs float drift.
                // Example: reach 8 hits radii 2, 4, 6 and 8, 0.06 s apart.
                for (float k = 0.25f; k <= 1.01f && Alive(c.data); k += 0.25f)
                {
                    foreach (global::DataHandler d in Near(c, c.Pos, reach * k))
                        if (Vector3.Angle(Fl(d.mainRig.position - c.Pos), flat) <= 25f && hit.Add(d))
                        {
                            Hit(c, d, c.amount, flat * 7f, 2f);
                            // Burn strength is at least 5 or 30% of the hit amount, lasting at
                            // least 0.5 s.
                            MC_AnimeKit.Burn(c, d, Mathf.Max(5f, c.amount * 0.3f), burn);
                        }
                    yield return new WaitForSeconds(0.06f);
                }
                // A fireball and a fire nova where the jet ends.
                Vector3 tip = c.Pos + flat * reach;
                MC_Fx3.Fireball(tip, 1.8f, fire);
                MC_FxRework.FireNova(MC_PFx.Ground(tip), 2.2f, fire);
            }

            // ---------------- Water whip --------------------------------------------------------

            // A water rope from his hand toward the target: it lashes out rippling, pops white at
            // full reach, then draws back, soaking whatever its tip touches on the way out.
            internal static IEnumerator WaterWhip(MC_AbilityCtx c)
            {
                Color water = MC_AnimeKit.Col(c, new Color(0.3f, 0.6f, 1f));
                // The rope's full reach is at least 3.
                float len = Mathf.Max(3f, c.radius);
                global::DataHandler t = Tgt(c, len + 5f);
                Transform hand = HandT(c, false);
                Say(c, "WATERBENDING!", water, 0.9f);

                MC_Vfx.Burst(c.Feet + c.Forward, water, 30, 4f, 0.25f, 0.6f, 0.8f, 0.6f);
                MC_FxRework.Ring(c.Feet + Vector3.up * 0.1f, Vector3.up, water, 0.3f, 1.5f, 0.4f);
                yield return new WaitForSeconds(Wait(c, 0.2f));
                if (!Alive(c.data)) yield break;

                // Wide translucent body + a bright core strand riding along it.
                LineRenderer body = MC_PFx.NewLine("MC_OP_WaterWhip", new Color(water.r, water.g, water.b, 0.85f), 0.35f, 24, false);
                LineRenderer core = MC_PFx.NewLine("MC_OP_WaterWhipCore", new Color(0.85f, 0.95f, 1f, 0.8f), 0.12f, 24, false);
                body.widthCurve = new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.7f, 1f), new Keyframe(1f, 0.3f));
                // Timed destruction after 2 s backs up the finally block if the coroutine is left
                // unfinished.
                UnityEngine.Object.Destroy(body.gameObject, 2f);
                UnityEngine.Object.Destroy(core.gameObject, 2f);

                var hit = new HashSet<global::DataHandler>();
                float dmg = c.amount;
                // The lash lasts 0.35 s and the pull-back 0.25 s, so the whip lives 0.6 s in
                // total.
                float t0 = Time.time, st = 0.35f, hold = 0.25f;
                bool cracked = false;
                try
                {
                    while (Time.time < t0 + st + hold && Alive(c.data))
                    {
                        float el = Time.time - t0;
                        // flick eases from 0 to 1 during the lash, then falls linearly back to 0;
                        // at 0.475 s it is 1 − 0.125/0.25 = 0.5.
                        float flick = el < st ? EaseOut(el / st) : 1f - (el - st) / hold;
                        Vector3 o = hand.position;
                        // The target is re-read every frame; once it dies the rope aims len units
                        // ahead of the caster.
                        Vector3 te = Alive(t) ? t.mainRig.position : c.Pos + c.Forward * len;
                        Vector3 d = Fl(te - o);
                        Vector3 side = Vector3.Cross(Vector3.up, d);
                        // Reach follows the flick; one ripple runs down the rope, calming as it extends.
                        float coil = Mathf.Min(len, Vector3.Distance(Fl(o), Fl(te)) + 1f) * flick;
                        Vector3 end = o;
                        for (int i = 0; i < 24; i++)
                        {
                            float f = i / 23f;
                            // A wave travelling down the rope, zero at the hand and growing toward
                            // the tip; at full flick it keeps 40% of its rest amplitude.
                            float wob = Mathf.Sin(f * Mathf.PI * 2f - el * 18f) * (1f - flick * 0.6f) * 0.9f * f;
                            Vector3 p = o + d * coil * f + side * wob
                                        + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 0.6f - f * 0.3f);
                            body.SetPosition(i, p);
                            core.SetPosition(i, p + Vector3.up * 0.03f);
                        }
                        end = body.GetPosition(23);
                        // The pop plays once, on the first frame at or after the lash time.
                        if (!cracked && el >= st) // THE POP: end of the lash snaps forward
                        {
                            cracked = true;
                            MC_FxRework.Ring(end, d, Color.white, 0.2f, 1.4f, 0.2f);
                            MC_FxPlus.Glow(end, Color.white, 1.2f, 0.12f, true);
                        }
                        // Spray spawns on every other frame to halve its particle count.
                        if (Time.frameCount % 2 == 0)
                            MC_Vfx.Burst(end, water, 3, 2f, 0.15f, 0.3f, 1f, 0.1f);
                        // Hits come off the tip, until just after the pop.
                        if (el < st + 0.05f)
                            foreach (global::DataHandler d2 in Near(c, end, 1.4f))
                                if (hit.Add(d2))
                                {
                                    Hit(c, d2, dmg, d * 11f, 3f);
                                    MC_TimedBuff.For(d2)?.Set("mc_soaked", 0.6f, -0.2f, 0f, 3f); // soaked for a few seconds
                                    MC_Vfx.Burst(d2.mainRig.position, water, 25, 5f, 0.25f, 0.5f, 1f, 0.3f);
                                    MC_Redo.Shockwave(MC_PFx.Ground(d2.mainRig.position), water, 2f, 0.3f);
                                }
                        yield return null;
                    }
                }
                finally
                {
                    // Removes both lines as soon as the loop ends or the coroutine leaves early,
                    // instead of waiting out the 2 s timer.
                    if (body != null) UnityEngine.Object.Destroy(body.gameObject);
                    if (core != null) UnityEngine.Object.Destroy(core.gameObject);
                }
            }
        }
    }
}
