/*
 * Runs a set of hero abilities as Unity coroutines, plus one plain helper, Blast, which Cluster
 * and APShot reuse for their explosions. Each ability reads fields of MC_AbilityCtx such as
 * radius, duration, count and amount, spawns effects and applies damage through helpers of the
 * enclosing MC_Redo class. Several abilities call T for a DataHandler, play a windup, then call T
 * again before the hit so the attack lands on the foe's current state. Timed phases are Time.time
 * loops that yield once per frame and mostly stop early when Alive(c.data) fails. Follow-on work
 * such as falling rocks or the fire beam is started with R.StartCoroutine and is not awaited.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {

        private static partial class Heroes
        {
            // A room with gravity off — everything floats.
            internal static IEnumerator ZeroGravity(MC_AbilityCtx c)
            {
                Color pink = MC_AnimeKit.Col(c, new Color(1, .55f, .75f));
                // Floors keep the field usable when the context is zero or small: radius is at
                // least 1.5 and the hold at least .3 s, so a duration of 0 still floats foes
                // briefly.
                float r = Mathf.Max(1.5f, c.radius), secs = Mathf.Max(.3f, c.duration);
                DataHandler focus = T(c, 40f);
                // With no focus the field is centred 5 units ahead of the caster, so the ability
                // still fires without a target.
                Vector3 p = focus != null ? focus.mainRig.position : c.Pos + c.Forward * 5f;
                Vector3 g = MC_PFx.Ground(p);
                // The affected set is fixed here. Units that enter the field later are never
                // lifted, released or damaged, and the damage below goes to this list, not to
                // whoever stands in the radius at the end.
                List<DataHandler> caught = Foes(c, p, r);
                MC_FxPlus.Glow(HandPos(c, true), pink, 1f, .3f, true);
                MC_FxRework.Ring(g + Vector3.up * .05f, Vector3.up, A(pink, .7f), .2f, r, .5f);
                MC_FxPlus.Pillar(g, A(pink, .4f), r * .6f, 6f, secs);
                foreach (DataHandler d in caught)
                {
                    // An existing MC_Levitating is reused rather than stacked, so a second cast
                    // overwrites its end time and lift.
                    MC_Levitating lv = d.unit.GetComponent<MC_Levitating>() ?? d.unit.gameObject.AddComponent<MC_Levitating>();
                    lv.until = Time.time + secs;
                    lv.lift = 12.5f;
                    // A small upward kick with a random jitter of up to one unit in any direction,
                    // so lifted foes spread instead of rising in lockstep.
                    MC_UnitOps.Impulse(d, Vector3.up * 3f + Random.insideUnitSphere);
                    MC_StatusRunner.Mark(d, secs, pink);
                    MC_FxPlus.Glow(d.mainRig.position, pink, 1f, .4f, true);
                    MC_FxPlus.Puffs(d.mainRig.transform, A(pink, .35f), secs, 10f, .4f, .5f);
                }
                // Loose boulders drift upward while the field holds.
                List<GameObject> rocks = new List<GameObject>();
                for (int i = 0; i < 6; i++)
                {
                    GameObject boulder = MC_Rocks.Make(g + Fl(Random.onUnitSphere) * Random.value * r,
                        Random.Range(.25f, .6f), pink);
                    // The timed destroy at secs + 2 is a backstop, since DropRock destroys the
                    // rock itself on landing. Every later access checks for null because either
                    // destroy may have happened.
                    Object.Destroy(boulder, secs + 2f);
                    rocks.Add(boulder);
                }
                float t0 = Time.time;
                // The hold ends early if the caster dies, but the release, drop and damage below
                // still run, because nothing after the loop checks the caster.
                while (Time.time < t0 + secs && Alive(c.data))
                {
                    foreach (GameObject boulder in rocks)
                    {
                        if (boulder != null)
                        {
                            // Rocks climb 1.2 units per second, e.g. 2.4 units over a 2 s hold,
                            // which sets how far DropRock lets them fall.
                            boulder.transform.position += Vector3.up * Time.deltaTime * 1.2f;
                            boulder.transform.Rotate(30f * Time.deltaTime, 50f * Time.deltaTime, 0f);
                        }
                    }
                    yield return null;
                }
                // Then they fall back down, and that drop is the damage.
                MC_HeroFx.Say(c.data, "RELEASE!", pink, .8f, 1f);
                foreach (DataHandler d in caught)
                {
                    if (!Alive(d)) continue;
                    MC_Levitating lv = d.unit.GetComponent<MC_Levitating>();
                    // The component is destroyed directly rather than left to expire on its until
                    // time, and a downward impulse of 20 follows at once.
                    if (lv != null) Object.Destroy(lv);
                    MC_UnitOps.Impulse(d, Vector3.down * 20f);
                }
                foreach (GameObject boulder in rocks)
                {
                    // Each rock falls on its own coroutine started with R.StartCoroutine, so this
                    // method does not wait for the rocks to land.
                    if (boulder != null) R.StartCoroutine(DropRock(boulder));
                }
                // The .35 s pause lets the slammed units come down before damage, impact and
                // debris are placed at their ground point.
                yield return Wait(.35f);
                foreach (DataHandler d in caught)
                {
                    if (!Alive(d)) continue;
                    Vector3 q = MC_PFx.Ground(d.mainRig.position);
                    // Damage is c.amount with a zero force vector, since the push has already come
                    // from the release impulse.
                    Hurt(c, d, c.amount, Vector3.zero, 0f);
                    Impact(q + Vector3.up * .3f, pink, 1.1f, ImpactStyle.Ground);
                    Debris(q, pink, .6f);
                }
                MC_CamShake.Shake(.3f, .3f);
            }

            /// <summary>
            /// Drops one rock from rest with an acceleration of 30 units/s² until it is within .1
            /// of the ground, then bursts it. From 2.4 units up this takes about .4 s, since
            /// distance is roughly 15·t².
            /// </summary>
            private static IEnumerator DropRock(GameObject rock)
            {
                // Ground is sampled once, below the rock's starting point, and the fall is
                // measured against that height.
                Vector3 ground = MC_PFx.Ground(rock.transform.position);
                float vy = 0f;
                // The null test covers the backstop destroy from ZeroGravity firing mid-fall; the
                // loop then stops and no burst is played.
                while (rock != null && rock.transform.position.y > ground.y + .1f)
                {
                    vy += 30f * Time.deltaTime;
                    rock.transform.position += Vector3.down * vy * Time.deltaTime;
                    yield return null;
                }
                if (rock != null) { MC_Rocks.Burst(ground, 3, 3f, .15f); Object.Destroy(rock); }
            }
            /// <summary>
            /// NAME:   Red Riot
            /// EFFECT: Flesh turned to iron for a few seconds — the hero takes far less damage and shows the metal.
            /// </summary>
            internal static IEnumerator RedRiot(MC_AbilityCtx c)
            {
                Color red = MC_AnimeKit.Col(c, new Color(.85f, .2f, .15f));
                // Duration floor .5 s, so a zero duration still gives a short hardening.
                float secs = Mathf.Max(.5f, c.duration);
                DataHandler me = c.data;
                // The buff key is per slot, "mc_anime_" plus c.slot. c.amount becomes a 0–1
                // fraction, e.g. amount 60 gives .6 and anything above 100 gives 1. The
                // null-conditional skips the buff when MC_TimedBuff.For returns null, while the
                // visuals still play.
                MC_TimedBuff.For(me)?.Set("mc_anime_" + c.slot, .85f, .2f,
                    Mathf.Clamp01(c.amount / 100f), secs);
                MC_FxRework.Hardening(me, secs);
                // A palette shift in the skin makes the transformation unmissable without touching mesh geometry.
                MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(.55f, .15f, .1f), secs, .6f, 0f, .4f));
                MC_HeroFx.Say(me, "UNBREAKABLE!", red, 1f, 1.2f);
                Impact(c.Pos, red, 1.6f, ImpactStyle.Ground);
                Shockwave(c.Feet, red, 3.5f, .45f);
                // Six hardened spikes thrust up around the hero.
                for (int i = 0; i < 6; i++)
                {
                    // Angles 30, 90, …, 330 degrees place the six spikes between the axes, one
                    // unit out from the feet.
                    Vector3 outward = Quaternion.AngleAxis(i * 60f + 30f, Vector3.up) * Vector3.forward;
                    // Spike lifetime is capped at 3 s even when the buff lasts longer.
                    MC_Fx3.RockSpike(c.Feet + outward * 1f, Random.Range(.8f, 1.4f), .35f, Mathf.Min(secs, 3f));
                }
                MC_FxPlus.Streaks(c.Pos, new Color(.6f, .15f, .1f), 16, 6f, .4f, .12f, 1f);
                MC_CamShake.Shake(.2f, .25f);
                float end = Time.time + secs;
                // lastHp holds the previous frame's health, so the check below reacts to a
                // single-frame drop of more than .5, not to total damage taken.
                float lastHp = me.health; float nextSpark = 0f;
                while (Time.time < end && Alive(me))
                {
                    // Sparks are rate-limited to one burst per .15 s, however many hits arrive in
                    // between.
                    if (me.health < lastHp - .5f && Time.time >= nextSpark)
                    {
                        nextSpark = Time.time + .15f;
                        Vector3 s = me.mainRig.position + Random.insideUnitSphere * .4f;
                        MC_FxPlus.Streaks(s, new Color(1f, .85f, .4f), 10, 7f, .25f, .06f, 1f);
                        MC_FxPlus.Glow(s, Color.white, .8f, .12f, true);
                    }
                    lastHp = me.health;
                    yield return null;
                }
                // The closing streak plays only if the hero outlived the buff loop.
                if (Alive(me)) MC_FxPlus.Streaks(me.mainRig.position, new Color(.5f, .2f, .15f), 10, 3f, .5f, .1f, 1f);
            }
            /// <summary>
            /// NAME:     Dark Shadow
            /// EFFECT:   A giant shadow creature grows behind the hero and delivers a crossing slash in a wide forward cone.
            /// </summary>
            internal static IEnumerator DarkShadow(MC_AbilityCtx c)
            {
                Color shadow = new Color(.1f, .05f, .16f);
                Color glow = MC_AnimeKit.Col(c, new Color(.55f, .2f, .9f));
                // Reach has a floor of 3. The T query uses reach + 4, so a foe just beyond the
                // cone can still set the aim.
                float reach = Mathf.Max(3f, c.radius);
                DataHandler seed = T(c, reach + 4f);
                Vector3 dir = MC_AnimeKit.AimDir(c, seed);
                float secs = 1.4f;
                GameObject anchor = new GameObject("MC_DarkShadow");
                // Every part is parented under anchor, so this single timed destroy at 1.4 s
                // removes the whole creature if the coroutine is stopped. Later loops test anchor
                // for null for the same reason.
                Object.Destroy(anchor, secs);
                Transform root = anchor.transform;
                // Static body parts are placed in anchor-local space, so root's position, rotation
                // and scale carry them together.
                Prim(PrimitiveType.Sphere, shadow, new Vector3(0f, 1.2f, 0f),
                    new Vector3(1.6f, 2.2f, 1.3f), Quaternion.identity, secs, root);
                Prim(PrimitiveType.Sphere, shadow, new Vector3(0f, CrossMax, .35f),
                    new Vector3(1.1f, 1f, 1.1f), Quaternion.identity, secs, root);
                Prim(PrimitiveType.Cube, shadow, new Vector3(0f, 2.45f, 1.05f),
                    new Vector3(.35f, .3f, .9f), Quaternion.Euler(20f, 0f, 0f), secs, root);
                Prim(PrimitiveType.Cube, shadow, new Vector3(-.35f, CleaveMax, .1f),
                    new Vector3(.15f, .7f, .3f), Quaternion.Euler(-25f, 0f, 20f), secs, root);
                Prim(PrimitiveType.Cube, shadow, new Vector3(.35f, CleaveMax, .1f),
                    new Vector3(.15f, .7f, .3f), Quaternion.Euler(-25f, 0f, -20f), secs, root);
                Prim(PrimitiveType.Sphere, new Color(1f, .9f, .2f), new Vector3(-.25f, 2.75f, .8f),
                    Vector3.one * .2f, Quaternion.identity, secs, root);
                Prim(PrimitiveType.Sphere, new Color(1f, .9f, .2f), new Vector3(.25f, 2.75f, .8f),
                    Vector3.one * .2f, Quaternion.identity, secs, root);
                Transform[] arms = new Transform[2];
                // Each arm hangs off its own pivot so it can rotate about that point. mirror is -1
                // for one side and 1 for the other, and flips the x offsets and yaw.
                for (int side = 0; side < 2; side++)
                {
                    float mirror = side == 0 ? -1f : 1f;
                    GameObject pivot = new GameObject("MC_DarkShadowArm");
                    pivot.transform.SetParent(root, false);
                    pivot.transform.localPosition = new Vector3(mirror * .8f, 2f, .2f);
                    Prim(PrimitiveType.Cube, shadow, new Vector3(mirror * .9f, 0f, .4f),
                        new Vector3(1.8f, .35f, .35f), Quaternion.Euler(0f, mirror * -25f, 0f),
                        secs, pivot.transform);
                    // Three thin blades sit at the end of each arm, at heights -.12, 0 and .12,
                    // with the outer two set back by .1.
                    for (int y = -1; y <= 1; y++)
                    {
                        Prim(PrimitiveType.Cube, shadow, new Vector3(mirror * 1.85f, y * .12f,
                            .95f + Mathf.Abs(y) * -.1f), new Vector3(.08f, .08f, .9f),
                            Quaternion.Euler(y * 8f, mirror * -10f, 0f), secs, pivot.transform);
                    }
                    arms[side] = pivot.transform;
                }
                MC_FxPlus.Flames(root, A(glow, .6f), secs, 60f, 3f, .9f, .6f);
                // grow is W's result plus .05 s, and MC_AnimeKit.Root is given .4 s more than
                // that.
                float grow = W(c, .3f) + .05f; float t0 = Time.time;
                MC_AnimeKit.Root(c, grow + .4f);
                while (Time.time < t0 + grow && Alive(c.data))
                {
                    // k runs from 0 to 1 over the growth, and k*(2-k) eases out. For example, k =
                    // .5 gives .75 and a scale of .2 + 1.05·.75 ≈ .99, so most of the growth
                    // happens early.
                    float k = (Time.time - t0) / grow;
                    // Position and facing are set again each frame so the creature stays .8 units
                    // behind the hero as the hero moves.
                    root.position = c.Feet - dir * .8f;
                    root.rotation = Quaternion.LookRotation(dir);
                    root.localScale = Vector3.one * Mathf.Lerp(.2f, 1.25f, k * (2f - k));
                    foreach (Transform arm in arms) arm.localRotation = Quaternion.Euler(-40f * k, 0f, 0f);
                    yield return null;
                }
                // If the hero dies during growth, the creature is removed at once and no slash
                // happens.
                if (!Alive(c.data)) { Object.Destroy(anchor); yield break; }
                MC_Vfx.Flash(c.Pos + Vector3.up * 2f, glow, 6f, 3f, .3f);
                // Re-read the aim at the instant of the attack.
                seed = T(c, reach + 4f); dir = MC_AnimeKit.AimDir(c, seed);
                root.rotation = Quaternion.LookRotation(dir);
                // The slash effect is centred halfway along the reach and half a unit up.
                MC_Redo.Slash(c.Pos + dir * reach * .5f + Vector3.up * .5f, dir, glow, reach * .55f, SlashStyle.Cross);
                MC_CamShake.ShakeDir(dir, .3f, .3f);
                // The hit area is a 110° cone of length reach, measured from the hero. The
                // knockback vector is Fl of the hero-to-foe offset times 14, with 5 as the last
                // force value.
                foreach (DataHandler d in InCone(c, c.Pos, dir, reach, 110f))
                {
                    Hurt(c, d, c.amount, Fl(d.mainRig.position - c.Pos) * 14f, 5f);
                    Impact(d.mainRig.position, glow, 1f, ImpactStyle.Dark);
                }
                float slash = Time.time;
                // The arms swing over .25 s: pitch goes from -40 to 20 and yaw opens to ±70 in
                // opposite directions, while the body lunges up to one unit along dir.
                while (Time.time < slash + .25f && anchor != null)
                {
                    float k = (Time.time - slash) / .25f;
                    arms[0].localRotation = Quaternion.Euler(-40f + 60f * k, 70f * k, 0f);
                    arms[1].localRotation = Quaternion.Euler(-40f + 60f * k, -70f * k, 0f);
                    root.position = c.Feet - dir * .8f + dir * k;
                    yield return null;
                }
                float t1 = Time.time;
                // The creature then shrinks from 1.25 to .1 over .3 s before the final destroy. If
                // all phases together run past 1.4 s, the backstop ends them first, which is why
                // both loops test anchor.
                while (Time.time < t1 + .3f && anchor != null)
                {
                    root.localScale = Vector3.one * Mathf.Lerp(1.25f, .1f, (Time.time - t1) / .3f);
                    yield return null;
                }
                if (anchor != null) Object.Destroy(anchor);
            }
            /// <summary>A single fiery area burst that scars the ground and pushes nearby foes away.</summary>
            internal static void Blast(MC_AbilityCtx c, Vector3 at, float size, float dmg, Color col, float push)
            {
                MC_Fx3.Fireball(at, size, col);
                MC_FxPlus.Glow(at, new Color(1, .95f, .75f), size * 1.4f, .15f, true);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), .2f, size * 1.6f, A(col, .7f), .35f);
                MC_Feel.Scar(MC_PFx.Ground(at), size * .5f, MC_Element.Fire);
                // The hit radius is size + .6, a little wider than the fireball. The knockback
                // vector is Fl of the offset from the blast times push, and push * .4 is the last
                // force value, e.g. push 14 gives 5.6.
                foreach (DataHandler d in Foes(c, at, size + .6f))
                    Hurt(c, d, dmg, Fl(d.mainRig.position - at) * push, push * .4f);
            }
            /// <summary>
            /// A run of blasts marching along the ground toward the target until the last one erupts.
            /// </summary>
            internal static IEnumerator Cluster(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, Boom);
                // The path length has a floor of 4. The count is clamped to 2–20, so a zero or
                // huge c.count still gives a run with a distinct last blast.
                float len = Mathf.Max(4f, c.radius);
                int n = Mathf.Clamp(c.count, 2, 20);
                DataHandler seed = T(c, len + 4f);
                Vector3 origin = HandPos(c, true);
                MC_FxPlus.Glow(origin, col, .8f, .2f, true);
                MC_Fx3.Fireball(origin, .4f, col);
                // After the windup, the caster check cancels the whole run if the hero died.
                yield return Wait(W(c, .15f));
                if (!Alive(c.data)) yield break;
                // T is called again after the windup, so the path is laid toward the foe's current
                // state.
                seed = T(c, len + 4f);
                Vector3 start = c.Feet;
                // With a target, the path ends at the ground below Lead(seed, .3f). Without one,
                // it runs len units straight ahead.
                Vector3 end = seed != null ? MC_PFx.Ground(Lead(seed, .3f)) : start + c.Forward * len;
                // dist is capped at len: a near target ends the run at the target, and a far one
                // still stops the run at len.
                float dist = Mathf.Min(len, (end - start).magnitude);
                Vector3 fwd = Fl(end - start);
                Vector3 side = Side(fwd);
                for (int i = 0; i < n && Alive(c.data); i++)
                {
                    // f is the fraction along the path for blast i, e.g. n = 4 gives .25, .5, .75
                    // and 1, so the last blast lands at the end.
                    float f = (i + 1f) / n;
                    // Each blast is shifted sideways by up to .6 using sin(i·1.7), so the run
                    // zigzags, and is lifted .4 above its ground point.
                    Vector3 at = MC_PFx.Ground(start + fwd * dist * f + side * Mathf.Sin(i * 1.7f) * .6f) + Vector3.up * .4f;
                    bool last = i == n - 1;
                    // Size grows from 1 to 1.9 along the run, and the last blast is 1.5× larger
                    // (2.85). Push is 6, or 14 for the last. Every blast deals the full c.amount,
                    // so a foe inside overlapping radii is hit more than once.
                    Blast(c, at, Mathf.Lerp(1f, 1.9f, f) * (last ? 1.5f : 1f), c.amount, col, last ? 14f : 6f);
                    if (last) { Impact(at, col, 2.2f, ImpactStyle.Blast); MC_CamShake.Shake(.35f, .3f); }
                    else MC_CamShake.Shake(.06f, .1f);
                    // Blasts are spaced .07 s apart, and the loop condition also ends the run when
                    // the caster dies.
                    yield return Wait(.07f);
                }
            }
            /// <summary>
            /// NAME:   AP Shot
            /// EFFECT: A charged beam fired in a straight line that blasts where it stops and kicks the hero back.
            /// </summary>
            internal static IEnumerator APShot(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, Boom);
                float r = Mathf.Max(1.5f, c.radius);
                DataHandler charge = T(c, 30f);
                Vector3 d = MC_AnimeKit.AimDir(c, charge);
                float delay = W(c, .3f);
                // The charge ring outlives the charge by .1 s, and lasts .2 s when the delay is
                // zero or less. Its spin is set on the object RingPiece returns.
                MC_FxRework.RingPiece(c.Pos + Vector3.up * .3f + d * .7f, d, col, .25f, .3f, Mathf.Max(.1f, delay) + .1f).spin = 360f;
                // A delay of zero or less skips the charge, and the beam fires at once.
                if (delay > 0f)
                {
                    MC_AnimeKit.Root(c, delay + .1f);
                    float t0 = Time.time;
                    while (Time.time < t0 + delay && Alive(c.data))
                    {
                        // The glow size grows with charge time as .3 + 1.5·elapsed, e.g. .75 at .3
                        // s. A new glow is spawned every .06 s, not every frame.
                        MC_FxPlus.Glow(c.Pos + Vector3.up * .3f + c.Forward * .7f, new Color(1, .9f, .6f), .3f + (Time.time - t0) * 1.5f, .08f, true);
                        yield return Wait(.06f);
                    }
                }
                if (!Alive(c.data)) yield break;
                // Re-read the aim at the moment of firing.
                charge = T(c, 30f);
                // The muzzle point is recomputed from the fresh aim, .7 ahead of and .3 above the
                // hero.
                Vector3 from = c.Pos + Vector3.up * .3f + MC_AnimeKit.AimDir(c, charge) * .7f;
                // Without a target, the beam points 20 units along c.Forward, which can differ
                // from the AimDir used for the muzzle.
                Vector3 to = charge != null ? charge.mainRig.position : from + c.Forward * 20f;
                // The end point passes through MC_InfinityGuard.BeamEnd, with the team, the caster
                // and width .8, before anything is drawn or damaged. Every effect below uses the
                // adjusted end.
                to = MC_InfinityGuard.BeamEnd(from, to, c.Team, c.unit, .8f);
                MC_FxPlus.Beam(new[] { from, to }, col, .45f, .35f, .7f);
                MC_FxPlus.Beam(new[] { from, to }, new Color(1f, .95f, .8f), .14f, .3f, .7f);
                MC_FxRework.Ring(from, (to - from).normalized, Color.white, .2f, 1.2f, .25f);
                // Units on the line take 40% of c.amount with no knockback. A foe that is also
                // inside the end blast takes both hits, e.g. amount 100 gives 40 and then 100.
                foreach (DataHandler v in OnLine(c, from, to, .8f))
                    Hurt(c, v, c.amount * .4f, Vector3.zero, 1f);
                Blast(c, to, r, c.amount, col, 14f);
                Impact(to, col, r, ImpactStyle.Blast);
                MC_CamShake.Shake(.3f, .3f);
                // Recoil pushes the hero back and up, away from the shot.
                Vector3 back = -Fl(to - from);
                MC_Fx3.Fireball(from, .8f, col);
                MC_UnitOps.Impulse(c.data, back * 14f + Vector3.up * 4f);
                MC_Fx3.FlameJet(from, -back, 2f, 30f, col, .25f, .8f);
            }
            /// <summary>
            /// HOWITZER IMPACT: the hero launches up over the target, dives down onto it and blasts a crater.
            /// OPTIONAL: <c>amount=strike damage, radius=blast radius</c>.
            /// </summary>
            internal static IEnumerator Howitzer(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, Boom);
                float r = Mathf.Max(2f, c.radius);
                DataHandler first = T(c, 30f);
                // Without a target within 30, the ability does nothing, not even its launch
                // effects.
                if (first == null) yield break;
                Vector3 launchPoint = c.Pos;
                MC_Fx3.Fireball(c.Feet + Vector3.up * .3f, 1.2f, col);
                MC_Redo.Shockwave(c.Feet, col, 3f, .45f);
                MC_FxPlus.Flames(c.data.mainRig.transform, col, 1.2f, 90f, 1.5f, .6f, .6f);
                MC_StayUpright.For(c.data, 1.5f);
                // The apex sits 7 units above the midpoint between the launch point and the
                // target's position at this moment.
                Vector3 apex = Vector3.Lerp(launchPoint, first.mainRig.position, .5f) + Vector3.up * 7f;
                float rise = .35f, t0 = Time.time;
                while (Time.time < t0 + rise && Alive(c.data))
                {
                    float k = (Time.time - t0) / rise;
                    // The offset is rebuilt each frame from the hero's current position to the
                    // curve point, so the hero is pulled back onto the curve if pushed. The curve
                    // 1-(1-k)² eases out, e.g. k = .5 is 75% of the way to the apex.
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos,
                        Vector3.Lerp(launchPoint, apex, 1f - (1f - k) * (1f - k)) - c.Pos));
                    // Exhaust fireballs spawn on about half the frames.
                    if (Random.value < .5f) MC_Fx3.Fireball(c.Pos + Vector3.down * .6f, .5f, col);
                    yield return null;
                }
                if (!Alive(c.data)) yield break;
                // The landing point is fixed when the dive starts: the ground below Lead(first,
                // .3f) if the target is alive, otherwise 6 units ahead.
                Vector3 target = MC_PFx.Ground(Alive(first) ? Lead(first, .3f) : c.Pos + c.Forward * 6f);
                Vector3 from = c.Pos;
                // Ease-in so the hero falls faster and faster toward the crater.
                float dive = Mathf.Max(.3f, W(c, .45f));
                float t1 = Time.time;
                float nextRibbon = 0f;
                while (Time.time < t1 + dive && Alive(c.data))
                {
                    float k = (Time.time - t1) / dive;
                    // k² eases in, e.g. k = .5 covers only 25% of the drop. The hero heads for a
                    // point 1.2 units above the landing spot.
                    Vector3 pos = Vector3.Lerp(from, target + Vector3.up * 1.2f, k * k);
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, pos - c.Pos));
                    // A spiralling fire ribbon trails the fall.
                    if (Time.time >= nextRibbon)
                    {
                        // A new ribbon is built every .05 s rather than every frame.
                        nextRibbon = Time.time + .05f;
                        Vector3[] p = new Vector3[10];
                        for (int i = 0; i < 10; i++)
                        {
                            // Ten points spiral outward and upward. The radius is .6 + .12·i (.6
                            // to 1.68) and the height is .25·i (up to 2.25), while the phase
                            // advances 20 radians per second so the spiral turns.
                            float a = Time.time * 20f + i * .7f;
                            p[i] = pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (.6f + i * .12f) + Vector3.up * (i * .25f);
                        }
                        MC_FxRework.Ribbon(p, col, .5f, .25f);
                        MC_Fx3.Fireball(p[Random.Range(0, 10)], .5f, col);
                    }
                    yield return null;
                }
                if (!Alive(c.data)) yield break;
                // The blast centre is .6 above the ground point, and the damage radius r is
                // measured from it.
                Vector3 at = target + Vector3.up * .6f;
                MC_CombatHud.Flash(new Color(1f, .85f, .6f), .3f, .2f);
                MC_HeroFx.ImpactFrame(at, col, 1.3f);
                MC_Fx3.Fireball(at, r, col);
                Impact(at, col, r, ImpactStyle.Blast);
                MC_Redo.Shockwave(target, col, r * 2f, .55f);
                MC_HeroFx.Crater(target, r * .5f, A(col, .6f), -1f);
                MC_Feel.Scar(target, r * .8f, MC_Element.Fire);
                MC_Feel.Embers(at, r, 2f);
                MC_CamShake.Shake(.6f, .5f);
                MC_UnitOps.Impulse(c.data, Vector3.up * 6f);
                foreach (DataHandler d in Foes(c, at, r))
                {
                    // For example, amount 100 deals 100 to first and 70 to the rest. first is
                    // damaged only if it is still within r of the impact.
                    float dmg = d == first ? c.amount : c.amount * .7f;          // hardest on the chosen target
                    Hurt(c, d, dmg, Fl(d.mainRig.position - at) * 20f, 9f);
                }
                yield return Wait(.25f);                                         // linger one beat in the crater
                MC_Redo.Debris(target, col, 1.6f);
            }
            /// <summary>
            /// Jet Burn: the hero flares up, rockets through the target, smashes it with a fiery blow and sets it alight.
            /// </summary>
            internal static IEnumerator JetBurn(MC_AbilityCtx c)
            {
                Color fire = MC_AnimeKit.Col(c, new Color(1f, .45f, .1f));
                // Range is c.radius with a floor of 3. No target in range means no effect.
                DataHandler first = T(c, Mathf.Max(3f, c.radius));
                if (first == null) yield break;

                Vector3 dir = Fl(first.mainRig.position - c.Pos);
                // Windup: flames roar around the hero and a jet fires out behind.
                MC_FxPlus.Flames(c.data.mainRig.transform, fire, .8f, 100f, 2.4f, .6f, .6f);
                // The jet's lifetime is the windup value, floored at .15, plus .25 s, so it
                // outlasts the windup.
                MC_Fx3.FlameJet(c.Pos, -dir, 4f, 30f, fire, Mathf.Max(.15f, W(c, .2f)) + .25f, 1.3f);
                yield return Wait(W(c, .2f));
                // Either party can die during the windup, so both are checked before the dash.
                if (!Alive(first) || !Alive(c.data)) yield break;

                // Carry the hero just past the target.
                Vector3 from = c.Pos;
                // The end point is 1.5 units past the target, on the line from the hero, so the
                // dash carries the hero through the target.
                Vector3 to = first.mainRig.position + Fl(first.mainRig.position - from) * 1.5f;
                // Carry is awaited through R.StartCoroutine, so the strike below waits until the
                // .15 s move finishes.
                yield return R.StartCoroutine(Carry(c.data, k => Vector3.Lerp(from, to, k), .15f));

                MC_FxRework.FireRibbon(from, to, Side(dir), fire);
                Streak(from, to, fire, 1.4f);
                if (!Alive(c.data) || !Alive(first)) yield break;

                // The direction is recomputed from the dash start to the target's current
                // position, so the blow follows the dash line even if the target moved.
                dir = Fl(first.mainRig.position - from);
                Smash(c, first, c.amount, dir * 16f, 5f, fire, ImpactStyle.Blast, 1.6f);
                MC_Fx3.Punch(first.mainRig.position, dir, fire, 1.5f);
                MC_Fx3.Fireball(first.mainRig.position + dir * 1.2f, 1.6f, fire);

                // The burn applies 25 for c.duration, with a floor of .5 s.
                MC_AnimeKit.Burn(c, first, 25f, Mathf.Max(.5f, c.duration));
                MC_Fx3.FlameJet(first.mainRig.position, dir, 5f, 25f, fire, .3f, 1.2f);
            }
            /// <summary>
            /// NAME:   Prominence
            /// EFFECT: After a blazing charge, the hero unleashes a long beam of fire and white flame that scorches a trench ahead
            ///         and follows the nearest target while it lasts.
            /// </summary>
            internal static IEnumerator Prominence(MC_AbilityCtx c)
            {
                Color fire = new Color(1f, .45f, .1f);
                Color white = MC_AnimeKit.Col(c, new Color(1f, .88f, .6f));
                float len = Mathf.Max(5f, c.radius);
                float secs = Mathf.Max(.3f, c.duration);
                // charge is the windup taken from W. Flames, pillar and haze last charge + secs +
                // .6, covering the windup, the beam and a short tail.
                float charge = W(c, .6f);
                MC_FxPlus.Flames(c.data.mainRig.transform, fire, charge + secs + .6f, 140f, CleaveMax, .8f, .8f);
                MC_FxPlus.Pillar(c.Feet, fire, 1.6f, 9f, charge + secs + .6f);
                MC_Feel.Haze(c.data.mainRig.transform, fire, charge + secs + .6f, 3f);
                // A charge of zero or less skips the windup, and the beam fires at once.
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge + .1f);
                    MC_Redo.Shockwave(c.Feet, fire, 4f, charge);
                    yield return Wait(charge);
                }
                if (!Alive(c.data)) yield break;
                // The aim is read only after the charge, with a query range of len + 10, beyond
                // the beam's length.
                DataHandler seed = T(c, len + 10f);
                Vector3 dir = MC_AnimeKit.AimDir(c, seed);
                MC_CombatHud.Flash(new Color(1f, .9f, .7f), .3f, .2f);
                MC_HeroFx.ImpactFrame(c.Pos + dir * 3f, fire, 1.2f);
                MC_CamShake.Shake(.5f, secs + .3f);
                Vector3 from = c.Pos + Vector3.up * .3f;
                // from and to are fixed ends for the ribbons, trench and jet; only the beam
                // started below can change direction.
                Vector3 to = from + dir * len;
                MC_FxRework.FireRibbon(from, to, Side(dir) * 1.6f, fire);
                MC_FxRework.FireRibbon(from, to, -Side(dir) * 1.2f, white);
                // The trench runs from 2 units ahead of the feet out to the full length.
                MC_HeroFx.Trench(c.Feet + dir * 2f, c.Feet + dir * len, 2f, A(fire, .8f));
                MC_Fx3.FlameJet(from, dir, len * .8f, 20f, fire, secs, 2f);
                // The beam runs on its own coroutine and is not awaited, so this method returns
                // right after starting it. Its steering lambda calls T twice per evaluation and
                // falls back to the aim taken at firing when no target is found.
                R.StartCoroutine(MC_AnimeKit.Beam(c, dir, len, CrossMax, c.amount, 0f, secs, white, 20f,
                    k => T(c, len + 10f) != null ? MC_AnimeKit.AimDir(c, T(c, len + 10f)) : dir));
                // Embers cover the beam's middle, with a radius of half its length, and outlast it
                // by 2 s.
                MC_Feel.Embers(c.Pos + dir * len * .5f, len * .5f, secs + 2f);
            }
        }
    }
}
