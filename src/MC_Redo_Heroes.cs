/*
 * Hero-themed abilities, each written as a coroutine that takes an MC_AbilityCtx and reads its
 * amount, radius and duration, most of them raised to a floor with Mathf.Max. Each routine then
 * spawns effects, moves units through MC_UnitOps and deals damage with Hurt or Smash, yielding
 * Wait or null between frames. Loops end when their time window runs out or Alive reports the
 * caster gone, and several routines also stop early when the target fails Alive. Hammer and
 * SparkRing build pieces for Mjolnir and SlingRing, and WebSplat draws a web pattern on the
 * ground. Longer effects are started on MC_Redo.R so they run beside the caller.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // ================================= Heroes =================================
    public static partial class MC_Redo
    {
        private static partial class Heroes
        {
            internal static readonly Color Green = new Color(0.35f, 1f, 0.45f);
            internal static readonly Color Air = new Color(0.9f, 1f, 0.95f, 0.8f);
            private static readonly HashSet<DataHandler> sensing = MC_BattleReset.Track(new HashSet<DataHandler>());
            private static readonly float[] OfaSteps = { 5f, 20f, 45f, 100f };
            internal static readonly Color Boom = new Color(1f, 0.55f, 0.12f);
            internal static readonly Color Ice = new Color(0.65f, 0.9f, 1f);

            // ---------- heat vision: two red beams, live tracking and cutting ----------
            internal static IEnumerator HeatVision(MC_AbilityCtx c)
            {
                Color red = MC_AnimeKit.Col(c, new Color(1f, 0.1f, 0.05f));
                // A radius of 2 still gives beams 5 long, and the duration never drops below 0.3
                // s.
                float len = Mathf.Max(5f, c.radius), secs = Mathf.Max(0.3f, c.duration);
                DataHandler me = c.data;

                // The eye glow lasts for the charge, the firing window and 0.3 s more, so it
                // outlives the beams.
                MC_Vfx.GlowEyes(c.unit, red, secs + W(c, 0.25f) + 0.3f);
                float charge = W(c, 0.25f);
                // A value of zero or less from W skips the charge-up glow and its wait entirely.
                if (charge > 0f)
                {
                    MC_FxPlus.GlowPiece(Head(me) + c.Forward * 0.2f, red, 0.6f, charge, true).pulse = 0.6f;
                    yield return Wait(charge);
                }
                // The caster can die during the charge. The check comes before Root and
                // StayUpright are applied.
                if (!Alive(me)) yield break;
                MC_AnimeKit.Root(c, secs + 0.1f); MC_StayUpright.For(me, secs + 0.3f);

                // The search range is len + 5, wider than the beam reach. The clamp below still
                // keeps every hit within len of the head.
                DataHandler t = T(c, len + 5f);
                // With a target, the sweep starts 2 units back from the target's ground point
                // along the caster's forward. Without one, it starts 3 units ahead of the caster.
                Vector3 point = t != null ? MC_PFx.Ground(t.mainRig.position) + c.Forward * -2f
                                          : MC_PFx.Ground(c.Pos + c.Forward * 3f);

                var outer = new[] { MC_Vfx.Line("MC_HeatVision", red, 0.18f, 2), MC_Vfx.Line("MC_HeatVision", red, 0.18f, 2) };
                var core = new[] { MC_Vfx.Line("MC_HeatVisionCore", new Color(1f, 0.85f, 0.7f), 0.05f, 2),
                                   MC_Vfx.Line("MC_HeatVisionCore", new Color(1f, 0.85f, 0.7f), 0.05f, 2) };
                var glow = new GameObject("MC_HeatVisionLight").AddComponent<Light>();
                glow.color = red; glow.range = 4f; glow.intensity = 3f; glow.shadows = LightShadows.None;

                // Damage is split over 0.1 s ticks: amount 30 over 1.5 s gives 15 ticks of 2.
                // Because secs is at least 0.3, the divisor is at least 3.
                float t0 = Time.time, nextTick = 0f, per = c.amount / Mathf.Max(1f, secs / 0.1f);
                while (Time.time < t0 + secs && Alive(me))
                {
                    // T is called again when the target dies. If it returns null, the beam aims at
                    // the last swept point and stays there.
                    if (!Alive(t)) t = T(c, len + 5f);
                    Vector3 aim = t != null ? t.mainRig.position : point;
                    // The contact point moves at no more than 14 units per second, so the beam
                    // sweeps across the ground instead of jumping to a new target.
                    point = Vector3.MoveTowards(point, aim, 14f * Time.deltaTime);
                    Vector3 from = Head(me), dir = Fl(point - from), side = Side(dir) * 0.06f;
                    // The beam end stays within len of the head, and OnLine below only tests from
                    // there to this end. Foes past the reach are never struck.
                    Vector3 clamped = from + Vector3.ClampMagnitude(point - from, len);

                    for (int i = 0; i < 2; i++)
                    {
                        // The two beams start 0.15 ahead of the head and 0.05 up, one 0.06 to each
                        // side of the aim direction.
                        Vector3 s = from + dir * 0.15f + Vector3.up * 0.05f + (i == 0 ? side : -side);
                        outer[i].SetPosition(0, s); outer[i].SetPosition(1, clamped);
                        core[i].SetPosition(0, s); core[i].SetPosition(1, clamped);
                        // Only the outer beams flicker, between 0.13 and 0.19 wide, with phases
                        // offset by i.
                        outer[i].widthMultiplier = 0.16f + Mathf.Sin(Time.time * 40f + i) * 0.03f;    // flicker
                    }
                    glow.transform.position = clamped;

                    // nextTick starts at 0, so contact effects and damage fire on the first frame,
                    // then every 0.1 s.
                    if (Time.time >= nextTick)
                    {
                        // contact: scar the ground, burn whoever is struck
                        nextTick = Time.time + 0.1f;
                        MC_FxPlus.Glow(clamped, red, 1.2f, 0.12f, true);
                        MC_FxPlus.Streaks(clamped, new Color(1f, 0.6f, 0.2f), 4, 4f, 0.3f, 0.05f, 1f);
                        {
                            Vector3 gp = MC_PFx.Ground(clamped);
                            // A scar is left only when the ground is within 0.8 vertically of the
                            // beam end. A beam ending in the air leaves no mark.
                            if (Mathf.Abs(gp.y - clamped.y) < 0.8f) MC_Feel.Scar(gp, 0.4f, MC_Element.Fire);
                        }
                        // Each foe on the beam line takes the per-tick damage and a burn worth 30%
                        // of it.
                        foreach (DataHandler f in OnLine(c, from, clamped, 0.7f))
                        { Hurt(c, f, per, dir * 1.5f); MC_AnimeKit.Burn(c, f, per * 0.3f, 1f); }
                    }
                    yield return null;
                }
                // The beams and light are destroyed only when the loop ends normally, whether by
                // timeout or by the caster dying.
                for (int i = 0; i < 2; i++) { if (outer[i] != null) Object.Destroy(outer[i].gameObject); if (core[i] != null) Object.Destroy(core[i].gameObject); }
                if (glow != null) Object.Destroy(glow.gameObject);
            }

            // ---------- hulk smash: leap, land, knock everyone flying ----------
            internal static IEnumerator HulkSmash(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.4f, 0.85f, 0.25f));
                // The radius is at least 2. It scales the impact, shockwaves, crater, scar and
                // damage area below.
                float r = Mathf.Max(2f, c.radius);
                // Without a T result within 30 units, nothing happens at all: no shout and no
                // leap.
                DataHandler t = T(c, 30f);
                if (t == null) yield break;

                MC_HeroFx.Say(c.data, "HULK SMASH!", col, 1.1f, 1.2f);
                MC_Redo.Debris(c.Feet, col, 0.8f);
                MC_Redo.Shockwave(c.Feet, new Color(0.5f, 0.45f, 0.4f), 3f, 0.45f);
                yield return Wait(W(c, 0.15f));
                if (!Alive(c.data) || !Alive(t)) yield break;

                Vector3 start = c.Pos;
                float travel = 0.6f;
                // The landing point is the target's predicted position after the 0.6 s flight,
                // taken from MC_AimLead when its On flag is set and from Lead otherwise. It is
                // grounded, then raised 1.1.
                Vector3 land = MC_PFx.Ground(MC_AimLead.On ? MC_AimLead.Point(t, start, travel, true, c.data) : Lead(t, travel)) + Vector3.up * 1.1f;
                // The arc peaks higher for longer jumps. A 20-unit leap peaks at 4 + 5 = 9.
                float height = 4f + (land - start).magnitude * 0.25f;
                MC_Vfx.Trail(c.data.mainRig.transform, A(col, 0.5f), 0.6f, 0.3f, travel + 0.2f);
                // The path is a straight lerp plus a sine hump, which peaks at k = 0.5. Yielding
                // the started coroutine makes this routine wait until the flight ends.
                yield return MC_Redo.R.StartCoroutine(Carry(c.data, k => Vector3.Lerp(start, land, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * height, travel));
                if (!Alive(c.data)) yield break;

                // The impact happens at the caster's actual ground point after the flight, not at
                // the planned landing point.
                Vector3 gp = MC_PFx.Ground(c.Pos);
                MC_HeroFx.ImpactFrame(gp + Vector3.up, col, 1.2f);
                MC_Redo.Impact(gp + Vector3.up * 0.4f, col, r * 0.6f, MC_Redo.ImpactStyle.Ground);
                MC_Redo.Shockwave(gp, new Color(0.55f, 0.5f, 0.42f, 0.85f), r * 2f, 0.6f);
                MC_Redo.Shockwave(gp, col, r * 1.3f, 0.45f);
                MC_HeroFx.Crater(gp, r * 0.55f, A(col, 0.5f), -1f);
                MC_Feel.Scar(gp, r * 0.7f, MC_Element.Earth);
                MC_Feel.RaiseDebris(gp, 1.6f, 1.4f, 22);

                // There are 12 rock spikes, one every 30° with up to 8° of jitter, set between
                // 0.4r and 0.9r from the centre.
                for (int i = 0; i < 12; i++)
                {
                    var d = Quaternion.AngleAxis(i * 30f + Random.Range(-8f, 8f), Vector3.up) * Vector3.forward;
                    MC_Fx3.RockSpike(gp + d * r * Random.Range(0.4f, 0.9f), Random.Range(0.8f, 1.8f), 0.7f, 2.5f);
                }
                MC_Feel.PlayBass(gp);
                MC_CamShake.Shake(0.7f, 0.5f);

                // The leap's target takes full damage and everyone else in r takes 70%. Knockback
                // runs outward from the impact point, scaled by 16.
                foreach (DataHandler f in Foes(c, gp, r))
                {
                    float d = f == t ? c.amount : c.amount * 0.7f;
                    Hurt(c, f, d, Fl(f.mainRig.position - gp) * 16f, 12f);
                }
            }

            // ---------- mirror dimension: the battlefield folds ----------
            internal static IEnumerator MirrorDimension(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.2f));
                // Amount is read as a percentage capped at 95. For example, amount 40 gives slow
                // 0.4.
                float slow = Mathf.Clamp(c.amount, 0f, 95f) / 100f;
                float r = Mathf.Max(3f, c.radius), secs = Mathf.Max(0.3f, c.duration);
                Vector3 at = c.Feet; DataHandler me = c.data;
                MC_Banner.Show("MIRROR DIMENSION", col);
                MC_CombatHud.Tint(col, secs);

                var floor = MC_FxPlus.Piece("MC_MirrorFloor", MC_FxPlus.Quad, MC_FxPlus.HexTex,
                                            A(col, 0.35f), at + Vector3.up * 0.06f, Quaternion.Euler(90f, 0f, 0f), secs);
                floor.from = Vector3.one * 0.5f; floor.to = Vector3.one * r * 2f; floor.spin = 15f;
                floor.inFrac = 0.15f; floor.outFrac = 0.85f;
                MC_Redo.R.StartCoroutine(MC_FxRework.FieldEdge(at, r, secs, A(col, 0.7f), () => !Alive(me)));
                MC_Waves.Ring(at + Vector3.up, r, 0.6f, 0.12f);

                // Panes and the slow start on the first frame, and the first fold waits 0.8 s.
                float end = Time.time + secs, nextPane = 0f, nextFold = Time.time + 0.8f, nextSlow = 0f;
                int pane = 0;
                while (Time.time < end && Alive(me))
                {
                    if (Time.time >= nextPane)
                    {
                        nextPane = Time.time + 0.25f;
                        for (int i = 0; i < 3; i++)
                        {
                            // mirror panes tumbling around the field
                            float a = (++pane) * 47f;
                            // The pane counter keeps counting across bursts, so each pane sits 47°
                            // past the previous one. Since 47 is prime, the angles don't repeat
                            // until 360 panes have been placed.
                            Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward;
                            Vector3 p = at + d * r * Random.Range(0.6f, 1f) + Vector3.up * Random.Range(1f, 5f);
                            var pn = MC_FxPlus.Piece("MC_MirrorPane", MC_FxPlus.Quad, MC_FxPlus.HexTex, A(col, 0.5f),
                                                     p, Quaternion.LookRotation(-d) * Quaternion.Euler(0f, 0f, a), 1.4f);
                            pn.from = Vector3.one * 0.3f; pn.to = Vector3.one * Random.Range(2f, 3.5f);
                            pn.spin = i % 2 == 0 ? 60f : -60f;
                        }
                    }
                    if (Time.time >= nextSlow)                                       // squeeze everyone in
                    {
                        nextSlow = Time.time + 0.3f;
                        // The buff is refreshed every 0.3 s under the key "mc_mirror" for foes
                        // inside r. With slow 0.4 the values passed are 0.6 and -0.24. The ?.
                        // skips units for which MC_TimedBuff.For returns null.
                        foreach (DataHandler f in Foes(c, at, r))
                            MC_TimedBuff.For(f)?.Set("mc_mirror", 1f - slow, -slow * 0.6f, 0f, 0.5f);
                    }
                    if (Time.time >= nextFold)                                       // someone gets folded elsewhere
                    {
                        nextFold = Time.time + 1f;
                        // Once a second, one random foe inside the field is moved to a point 0.3r
                        // to 0.9r from the centre and 1 up, then given a random push of 3.
                        var fs = Foes(c, at, r);
                        if (fs.Count > 0)
                        {
                            DataHandler f = fs[Random.Range(0, fs.Count)];
                            Vector3 to = at + Fl(Random.onUnitSphere) * r * Random.Range(0.3f, 0.9f) + Vector3.up * 1f;
                            MC_FxRework.Ring(f.mainRig.position, Vector3.up, col, 1.2f, 0.1f, 0.3f);
                            // The move goes through SafeOffset from the foe's current position. A
                            // ring is drawn before and after the move, with its two size arguments
                            // swapped.
                            MC_UnitOps.Move(f, MC_UnitOps.SafeOffset(f.mainRig.position, to - f.mainRig.position));
                            MC_FxRework.Ring(f.mainRig.position, Vector3.up, col, 0.1f, 1.2f, 0.3f);
                            MC_UnitOps.Impulse(f, Random.onUnitSphere * 3f);
                        }
                    }
                    yield return null;
                }
                // A closing ring is drawn at the field radius whether the time ran out or the
                // caster died.
                MC_FxRework.Ring(at + Vector3.up, Vector3.up, A(col, 0.8f), r, 0.3f, 0.4f);
            }

            // ---------- mjolnir: call the hammer, then throw it ----------
            private static GameObject Hammer(Color strap)
            {
                // The root is destroyed after 6 s whatever happens. Both parts also get a 6 s
                // lifetime and are parented to it.
                var g = new GameObject("MC_Mjolnir"); Object.Destroy(g, 6f);
                Prim(PrimitiveType.Cylinder, strap, new Vector3(0f, -0.35f, 0f), new Vector3(0.09f, 0.35f, 0.09f), Quaternion.identity, 6f, g.transform);
                Prim(PrimitiveType.Cube, new Color(0.62f, 0.64f, 0.68f), new Vector3(0f, 0.12f, 0f), new Vector3(0.6f, 0.34f, 0.34f), Quaternion.identity, 6f, g.transform);
                return g;
            }
            internal static IEnumerator Mjolnir(MC_AbilityCtx c)
            {
                Color bolt = MC_AnimeKit.Col(c, new Color(0.6f, 0.8f, 1f));
                float range = Mathf.Max(5f, c.radius);
                DataHandler t = T(c, range + 5f);
                Vector3 dir = t != null ? (t.mainRig.position - c.Pos).normalized : c.Forward;
                GameObject ham = Hammer(new Color(0.35f, 0.22f, 0.12f)); Transform tr = ham.transform;
                float w = W(c, 0.25f), t0 = Time.time;
                // During the wind-up the hammer hovers 0.5 above the hand, with a 40% chance each
                // frame of a bolt striking it from a random nearby point.
                while (Time.time < t0 + w && Alive(c.data))
                {
                    tr.position = HandPos(c, true) + Vector3.up * 0.5f;
                    if (Random.value < 0.4f) MC_Redo.Bolt(tr.position + Random.onUnitSphere * 1.2f, tr.position, bolt, 0.04f);
                    yield return null;
                }
                // If the caster dies during the wind-up, the hammer is removed here because the
                // throw will never happen.
                if (!Alive(c.data)) { Object.Destroy(ham); yield break; }
                t = T(c, range + 5f);
                // Target and direction are taken again after the wind-up, so the throw follows a
                // target that moved or died in the meantime.
                dir = t != null ? (t.mainRig.position - c.Pos).normalized : c.Forward;
                // The vertical part is clamped before normalising. For example, (0, 0.8, 0.6)
                // becomes (0, 0.3, 0.6), which normalises to about (0, 0.45, 0.89).
                dir.y = Mathf.Clamp(dir.y, -0.3f, 0.3f); dir.Normalize();

                Vector3 at = HandPos(c, true);
                MC_Feel.Thunder(at);
                MC_Vfx.Trail(tr, A(bolt, 0.6f), 0.25f, 0.2f, 3f);
                var hit = new HashSet<DataHandler>();
                // At 30 units per second, a range of 12 takes 0.4 s to cover.
                float speed = 30f, gone = 0f, nextBolt = 0f;
                // The ham null check ends the flight if the hammer's 6 s lifetime from Hammer runs
                // out.
                while (gone < range && ham != null)
                {
                    float d = speed * Time.deltaTime;
                    at += dir * d; gone += d; tr.position = at;
                    // The spin axis is perpendicular to both up and the flight direction, so the
                    // hammer tumbles end over end.
                    tr.Rotate(Vector3.Cross(Vector3.up, dir), 900f * Time.deltaTime, Space.World);
                    if (Time.time >= nextBolt) { nextBolt = Time.time + 0.06f; MC_Redo.Bolt(at, at + Random.onUnitSphere * 1.5f, bolt, 0.05f); }
                    // The hit set lets each foe take full damage only once on the way out. The
                    // separate back set allows a second, half-damage hit on the return.
                    foreach (DataHandler f in Foes(c, at, 1.1f))
                        if (hit.Add(f))
                        {
                            Hurt(c, f, c.amount, dir * 14f, 4f);
                            MC_Redo.Impact(f.mainRig.position, bolt, 1.2f, MC_Redo.ImpactStyle.Energy);
                            MC_Redo.Bolt(f.mainRig.position + Vector3.up * 12f, f.mainRig.position, bolt, 0.12f);
                        }
                    yield return null;
                }
                // and back
                var back = new HashSet<DataHandler>();
                float t1 = Time.time;
                // The return flight is capped at 2 s and ends within 0.8 of the hand. Min keeps
                // the 34 units-per-second step from overshooting the hand.
                while (ham != null && Alive(c.data) && Time.time < t1 + 2f)
                {
                    Vector3 to = HandPos(c, true) - at;
                    if (to.magnitude < 0.8f) break;
                    float d = Mathf.Min(to.magnitude, 34f * Time.deltaTime);
                    at += to.normalized * d; tr.position = at;
                    tr.Rotate(Vector3.up, 900f * Time.deltaTime, Space.World);
                    foreach (DataHandler f in Foes(c, at, 1.1f))
                        if (back.Add(f)) { Hurt(c, f, c.amount * 0.5f, to.normalized * 10f, 3f); MC_Redo.Impact(f.mainRig.position, bolt, 0.9f, MC_Redo.ImpactStyle.Energy); }
                    yield return null;
                }
                if (ham != null) Object.Destroy(ham);
                // The catch flash plays only if the caster is alive, even when the return timed
                // out short of the hand.
                if (Alive(c.data)) { MC_FxPlus.Glow(HandPos(c, true), bolt, 1.6f, 0.2f, true); Sparks(HandPos(c, true), bolt, 1f, 4, 0.05f); }
            }

            // ---------- sling ring: spinning ring summoned above, then slammed down ----------
            private static IEnumerator SparkRing(Vector3 centre, Vector3 normal, float radius, Color col, float seconds)
            {
                // u and v span the ring's plane. Forward replaces up when the normal is nearly
                // vertical, since crossing with a near-parallel vector would give almost nothing
                // to normalise.
                Vector3 u = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                Vector3 v = Vector3.Cross(normal, u).normalized;
                var hoop = MC_FxRework.RingPiece(centre, normal, A(col, 0.8f), radius * 0.2f, radius, seconds);
                hoop.spin = 300f; hoop.inFrac = 0.2f;
                MC_FxPlus.Glow(centre, A(new Color(0.15f, 0.08f, 0.02f), 0.6f), radius * 1.6f, seconds, false);
                float end = Time.time + seconds;
                while (Time.time < end)
                {
                    // Six streak points sit 60° apart and rotate at 8 radians per second, with a
                    // new batch every 0.05 s.
                    float start = Time.time * 8f;                                    // strokes sweeping the ring
                    for (int i = 0; i < 6; i++)
                    {
                        float a = start + i * Mathf.PI / 3f;
                        MC_FxPlus.Streaks(centre + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * radius, col, 2, 4f, 0.25f, 0.06f, 0.6f);
                    }
                    yield return Wait(0.05f);
                }
            }
            internal static IEnumerator SlingRing(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.15f));
                float r = Mathf.Max(1.5f, c.radius);
                DataHandler t = T(c, 40f);
                // The ring goes at the ground under Lead(t, 0.4), or 8 units ahead of the caster
                // when there is no target, and is raised 0.08 to sit above the ground.
                Vector3 spot = MC_PFx.Ground(t != null ? Lead(t, 0.4f) : c.Pos + c.Forward * 8f) + Vector3.up * 0.08f;
                // the ring appears over the hand and under the target, then another opens in the sky
                MC_Redo.R.StartCoroutine(SparkRing(HandPos(c, true), c.Forward, 0.4f, col, 0.4f));
                MC_Redo.R.StartCoroutine(SparkRing(spot, Vector3.up, r, col, 0.9f));
                // The wait is at least 0.3 s, whatever W returns.
                yield return Wait(Mathf.Max(0.3f, W(c, 0.4f)));
                if (!Alive(c.data)) yield break;

                Vector3 skyspot = spot + Vector3.up * 12f;
                MC_Redo.R.StartCoroutine(SparkRing(skyspot, Vector3.down, r, col, 1f));
                // The caught list is taken once. Foes entering later are never lifted, and the
                // same list decides who takes damage afterwards.
                var caught = Foes(c, spot, r);
                foreach (DataHandler f in caught)                                    // everyone caught in it is hauled up
                {
                    // Each foe keeps its horizontal offset from the ring centre, so the group
                    // keeps its layout when moved 12 units up.
                    Vector3 fromTo = f.mainRig.position - spot; fromTo.y = 0f;
                    MC_FxPlus.Streaks(f.mainRig.position, col, 8, 3f, 0.3f, 0.07f, -0.5f);
                    MC_UnitOps.Move(f, MC_UnitOps.SafeOffset(f.mainRig.position, skyspot + fromTo - f.mainRig.position));
                    MC_UnitOps.Impulse(f, Vector3.down * 8f);
                }
                // Damage comes a fixed 0.85 s after the lift, wherever each foe is by then.
                yield return Wait(0.85f);

                // Foes that died in the meantime are skipped. The impact marks each survivor's
                // current ground point.
                foreach (DataHandler f in caught)
                    if (Alive(f))
                    {
                        Vector3 g = MC_PFx.Ground(f.mainRig.position);
                        Hurt(c, f, c.amount);
                        MC_Redo.Impact(g + Vector3.up * 0.3f, col, 1f, MC_Redo.ImpactStyle.Ground);
                    }
                MC_CamShake.Shake(0.2f, 0.25f);
            }

            // ---------- spider-man web-zip ----------
            private static void WebSplat(Vector3 g, float size, float life)
            {
                Color col = new Color(0.95f, 0.95f, 0.95f, 0.9f);
                // The arrays hold n + 1 points so the last can repeat the first and close each
                // loop.
                int n = 8; Vector3[] ring = new Vector3[n + 1], mid = new Vector3[n + 1];
                for (int i = 0; i < n; i++)
                {
                    // There are eight spokes with up to 8° of jitter. The loops cross them at 45%
                    // and 85% of each spoke's length.
                    Vector3 d = Quaternion.AngleAxis(i * 360f / n + Random.Range(-8f, 8f), Vector3.up) * Vector3.forward;
                    Vector3 p = MC_PFx.Ground(g + d * size) + Vector3.up * 0.05f;
                    MC_FxPlus.Beam(new[] { g + Vector3.up * 0.05f, p }, col, 0.04f, life, 0.9f);    // spokes
                    ring[i] = Vector3.Lerp(g, p, 0.45f) + Vector3.up * 0.05f;
                    mid[i] = Vector3.Lerp(g, p, 0.85f) + Vector3.up * 0.05f;
                }
                ring[n] = ring[0]; mid[n] = mid[0];
                MC_FxPlus.Beam(ring, col, 0.03f, life, 0.9f);
                MC_FxPlus.Beam(mid, col, 0.03f, life, 0.9f);
            }
            internal static IEnumerator WebZip(MC_AbilityCtx c)
            {
                // The search range is at least 5.
                DataHandler t = T(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                Color web = new Color(0.95f, 0.95f, 0.95f), hit = MC_AnimeKit.Col(c, new Color(1f, 0.25f, 0.2f));

                LineRenderer line = Rope("MC_WebZip", web, 0.035f, 2);       // shot at the target
                float t0 = Time.time;
                // The web grows from the hand to the target over 0.12 s, with k going from 0 to 1.
                while (Time.time < t0 + 0.12f && Alive(t) && Alive(c.data))
                {
                    float k = (Time.time - t0) / 0.12f;
                    line.SetPosition(0, HandPos(c, true));
                    line.SetPosition(1, Vector3.Lerp(HandPos(c, true), t.mainRig.position, k));
                    yield return null;
                }
                // If the target or caster died while the web was flying, the zip is skipped and
                // only the web is removed.
                if (Alive(t) && Alive(c.data))
                {
                    MC_FxPlus.Streaks(t.mainRig.position, web, 8, 3f, 0.25f, 0.05f, 1f);
                    Vector3 from = c.Pos;
                    float zip = 0.25f, t1 = Time.time;
                    MC_StayUpright.For(c.data, zip + 0.3f);        // a web strike leaves the feet
                    while (Time.time < t1 + zip && Alive(t) && Alive(c.data))     // pull to just short of them
                    {
                        float k = (Time.time - t1) / zip;
                        // The end point is the target's position minus 0.9 times Fl of the
                        // start-to-target vector, so the caster stops short of the target rather
                        // than inside it.
                        Vector3 near = t.mainRig.position - Fl(t.mainRig.position - from) * 0.9f;
                        // k squared makes the pull start slowly and speed up. The sine term adds a
                        // 1.2 hop at the midpoint.
                        Vector3 p = Vector3.Lerp(from, near, k * k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
                        // Each frame the caster is moved by an offset from their current position,
                        // passed through SafeOffset.
                        MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, p - c.Pos));
                        line.SetPosition(0, HandPos(c, true)); line.SetPosition(1, t.mainRig.position);
                        yield return null;
                    }
                    MC_Redo.Streak(from, c.Pos, A(web, 0.6f), 0.8f);
                }
                // The web line is removed whether or not the zip happened.
                if (line != null) Object.Destroy(line.gameObject);
                if (Alive(t) && Alive(c.data))
                {
                    Vector3 dir = Fl(t.mainRig.position - c.Pos);
                    MC_Redo.Slash(t.mainRig.position, dir, Color.white, 1.3f, MC_Redo.SlashStyle.Thrust);
                    // The strike lands only if both units are still alive. The caster then
                    // rebounds backward 4 and up 5.
                    Smash(c, t, c.amount, dir * 22f, 6f, hit, MC_Redo.ImpactStyle.Blunt, 1.2f);
                    MC_UnitOps.Impulse(c.data, -dir * 4f + Vector3.up * 5f);
                }
            }
        }
    }
}
