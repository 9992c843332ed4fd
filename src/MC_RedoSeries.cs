/*
 * Six ability coroutines, each driven by an MC_AbilityCtx. Each one picks a foe through
 * MC_AnimeKit.Target, plays its visuals over several frames or timed waits, and deals damage
 * through MC_AnimeKit.Hurt, Beam or Burn. After each yield the code checks again with MC_PFx.Alive
 * whether the caster or the mark still lives, and stops early if not. Nothing is shared between
 * the coroutines except the context each receives. Where a coroutine creates its own long-lived
 * objects (line renderers, the mask), a finally block destroys them when the loop ends, whether it
 * ends on time, on an early condition, on an exception or on disposal of the enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JoJo
        {
            /// <summary>
            /// CERO - a red beam built up in the hand before it fires: an orb gathers at the palm and
            /// crackles, then lances to the marked foe.
            /// </summary>
            internal static IEnumerator Cero(MC_AbilityCtx c)
            {
                Color violet = MC_AnimeKit.Col(c, new Color(1f, .15f, .2f));
                // The search reaches 10 units past c.radius, which is the beam length passed at
                // the Beam call, so a foe just out of reach can still set the aim.
                DataHandler t = MC_AnimeKit.Target(c, c.radius + 10f);
                // When the returned charge time is zero or less, the whole gather block is skipped
                // and the beam fires at once.
                float charge = MC_AnimeKit.Charge(c, .5f);
                if (charge > 0f)
                {
                    // Gather: a swelling orb at the hand, sparking clear of the body.
                    MC_AnimeKit.Root(c, charge + .2f);
                    GameObject ball = MC_Vfx.Orb(violet, .1f, true);
                    float t0 = Time.time;
                    // The gather stops early if the caster dies or the orb object is destroyed by
                    // other code.
                    while (Time.time < t0 + charge && MC_PFx.Alive(c.data) && ball != null)
                    {
                        // u goes from 0 to 1 over the charge. With a charge of 0.5 s, after 0.25 s
                        // u is 0.5 and the orb scale is Lerp(0.1, 1.1, 0.5) = 0.6.
                        float u = (Time.time - t0) / charge;
                        // The position is recomputed every frame from the caster's current
                        // position and aim, so the orb stays 0.8 ahead and 0.3 above as the caster
                        // moves or turns.
                        Vector3 at = c.Pos + Vector3.up * .3f + MC_AnimeKit.AimDir(c, t) * .8f;
                        ball.transform.position = at;
                        ball.transform.localScale = Vector3.one * Mathf.Lerp(.1f, 1.1f, u);
                        MC_FxPlus.Streaks(at, violet, 3, -6f, .25f, .06f, 0f);
                        // Roughly three frames in ten throw a short arc 1.2 units long in a random
                        // direction.
                        if (Random.value < .3f)
                        {
                            MC_Vfx.Lightning(at, at + Random.onUnitSphere * 1.2f, violet, .04f, .1f, 5, .3f);
                        }
                        yield return null;
                    }
                    // The null check is needed because the loop may have ended because the orb was
                    // already destroyed.
                    if (ball != null)
                    {
                        UnityEngine.Object.Destroy(ball);
                    }
                }
                // If the caster dies during the gather, no beam is fired.
                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                // The first mark may have died during the gather, so a fresh search is made before
                // aiming.
                if (t == null || !MC_PFx.Alive(t))
                {
                    t = MC_AnimeKit.Target(c, c.radius + 10f);
                }
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                MC_HeroFx.Say(c.data, "CERO!", violet, .9f, 1.6f);
                // Yielding the nested enumerator makes this coroutine wait until the beam
                // finishes. The beam deals 0.8 of c.amount and lasts at least 0.2 s even when
                // c.duration is smaller.
                yield return MC_AnimeKit.Beam(c, dir, c.radius, 1.4f,
                    c.amount * .8f, 0f, Mathf.Max(.2f, c.duration), violet, 18f, null);
                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                // A final bright bloom where the beam ends, or where it meets the map.
                Vector3 end = c.Pos + Vector3.up * .25f
                    + dir * Mathf.Max(2f, c.radius);
                RaycastHit rh;
                if (Physics.Raycast(c.Pos + Vector3.up * .25f, dir, out rh, c.radius,
                    LayerMask.GetMask("Map")))
                {
                    end = rh.point;
                }
                MC_Redo.Impact(end, violet, 2.5f, MC_Redo.ImpactStyle.Blast);
                MC_CamShake.Shake(.2f, .25f);
                // Foes within 3 units of the bloom take 0.3 of c.amount, plus a push of ten times
                // the flattened offset from the bloom.
                foreach (DataHandler h in MC_AnimeKit.Foes(c, end, 3f))
                {
                    MC_AnimeKit.Hurt(c, h, c.amount * .3f,
                        Flat(h.mainRig.position - end) * 10f, 4f);
                }
            }

            /// <summary>
            /// FLASH STEP - an after-image holds where the caster stood, then the body blinks through
            /// to land just past the target and cuts back at it.
            /// </summary>
            internal static IEnumerator FlashStep(MC_AbilityCtx c)
            {
                // The search range is at least 3 units. With no target the ability does nothing,
                // not even the after-image.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (t == null)
                {
                    yield break;
                }
                Color col = MC_AnimeKit.Col(c, new Color(.9f, .9f, 1f));
                Vector3 start = c.Pos;
                // The ghost copies the chosen colour at 45% alpha, with no offset from the unit.
                if (c.unit != null)
                {
                    // The after-image stays behind where the cast began.
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero,
                        new Color(col.r, col.g, col.b, .45f), .5f);
                }
                MC_FxRework.BlinkOut(c.data, col);
                // This 0.05 s gap is the time spent unseen. Both bodies are checked again
                // afterwards, since either may have died in it.
                yield return new WaitForSeconds(.05f);
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                Vector3 a = t.mainRig.position;
                // Land just past the target, on the far side from where the cast began.
                Vector3 dir = Flat(a - start);
                Vector3 b = a + dir * 1.3f;
                MC_Redo.Streak(start, b, col, .7f);
                // Teleport is given an offset, the landing point minus the current position, not
                // an absolute point.
                MC_UnitOps.Teleport(c.data, b - c.Pos);
                MC_StayUpright.For(c.data, .8f);
                MC_FxRework.BlinkIn(c.data, col);
                MC_GameSwing.Toward(c.data, t, .25f);
                // After this pause the target's position is read again because it may have moved.
                // Only the target's life is checked here, not the caster's.
                yield return new WaitForSeconds(.06f);
                if (!MC_PFx.Alive(t))
                {
                    yield break;
                }
                a = t.mainRig.position;
                // The cut faces back along -dir, toward the side the caster came from.
                MC_Redo.Slash(a, -dir, col, 1.8f, MC_Redo.SlashStyle.Crescent);
                MC_Vfx.HitStop(.08f);
                MC_Redo.Impact(a, col, 1.2f, MC_Redo.ImpactStyle.Pierce);
                MC_SeriesLook.Blood(a, .8f);
                // Full c.amount, with knockback pointing back toward the start side.
                MC_AnimeKit.Hurt(c, t, c.amount, -dir * 4f, 1f);
            }

            /// <summary>
            /// GETSUGA TENSHO - a cleaving wall of black power: a crimson aura bursts, then a standing
            /// crescent - dark body, crimson edge - rises from the ground and sweeps forward down its
            /// lane, cutting everything in its path and scarring the earth.
            /// </summary>
            internal static IEnumerator Getsuga(MC_AbilityCtx c)
            {
                Color red = MC_AnimeKit.Col(c, new Color(.9f, .08f, .12f));
                Color black = new Color(.04f, .01f, .03f, .95f);
                // One wall, at least five units long.
                float len = Mathf.Max(5f, c.radius);
                MC_Redo.AuraBurst(c.data.mainRig.transform, red, .5f);
                MC_HeroFx.Say(c.data, "GETSUGA... TENSHO!", red, .9f, 1.6f);
                // Caster death during this 0.3 s wind-up cancels the wave before anything is
                // created.
                yield return Wait(c, .3f);
                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                // The target is searched 5 units beyond the wall's length; it only decides the
                // direction of the lane.
                DataHandler t = MC_AnimeKit.Target(c, len + 5f);
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                // side is the horizontal axis across the lane, used both to lay out the arc and
                // for the width test.
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
                // The wall starts 0.8 ahead of the caster and 0.2 below its position, then travels
                // from there.
                Vector3 origin = c.Pos + Vector3.down * .2f + dir * .8f;
                MC_Redo.Slash(c.Pos + dir * 1f + Vector3.up * .5f, dir, red, 2f,
                    MC_Redo.SlashStyle.Cleave);
                MC_Vfx.Flash(c.Pos, red, 10f, 5f, .25f);
                MC_CamShake.ShakeDir(dir, .25f, .25f);
                // All three lines have 17 points, matching the 17-step loop that fills them.
                LineRenderer body = MC_Vfx.Line("MC_Getsuga", black, 1.3f, 17);
                LineRenderer edge = MC_Vfx.Line("MC_GetsugaEdge", red, .35f, 17);
                LineRenderer core = MC_Vfx.Line("MC_GetsugaCore",
                    new Color(1f, .6f, .6f), .1f, 17);
                // Each unit is damaged at most once per wave, however many frames it stays inside
                // the wall.
                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                float travelled = 0f;
                float nextFx = 0f;
                // The crescent is a standing sickle in the lane: a dark body taller in the middle,
                // a crimson cutting edge, and a hot core - all drawn into the plane of the sweep.
                try
                {
                    while (travelled < len)
                    {
                        // The front moves 26 units per second whatever the length, so a 5-unit
                        // wall finishes in about 0.19 s.
                        travelled += 26f * Time.deltaTime;
                        float u = travelled / len;
                        // The arc widens from 3.5 to 8 and rises from 2 to CleaveMax as the front
                        // moves from start to end.
                        float half = Mathf.Lerp(3.5f, 8f, u);
                        float rise = Mathf.Lerp(2f, CleaveMax, u);
                        Vector3 front = origin + dir * travelled;
                        for (int i = 0; i < 17; i++)
                        {
                            // i = 0 gives f = -1, i = 8 gives f = 0 (the middle), and i = 16 gives
                            // f = 1.
                            float f = (i - 8f) / 8f; // -1..1 across the arc
                            // At the start (half 3.5, rise 2), each tip sits 1.75 to the side, 1.4
                            // behind the middle and 0.5 up, while the middle sits at the full
                            // height of 2.
                            Vector3 at = front + side * f * half * .5f
                                - dir * (f * f) * half * .4f // the tips trail behind the middle
                                + Vector3.up * (rise - f * f * rise * .75f);
                            // The three lines share one shape, shifted along dir so the edge and
                            // core lie ahead of the dark body.
                            body.SetPosition(i, at - dir * .2f);
                            edge.SetPosition(i, at + dir * .4f);
                            core.SetPosition(i, at + dir * .5f);
                        }
                        // Scars and bursts are throttled to one each 0.05 s, however high the
                        // frame rate.
                        if (Time.time >= nextFx)
                        {
                            nextFx = Time.time + .05f;
                            MC_Feel.Scar(MC_PFx.Ground(front), half * .2f, MC_Element.Wind);
                            MC_Vfx.Burst(front + side * UnityEngine.Random.Range(-.5f, .5f) * half
                                + Vector3.up, UnityEngine.Random.value < .5f ? red : black, 5,
                                3f, .25f, .4f, -.2f, .2f);
                        }
                        // Every unit is tested against the front on every frame. The caster's
                        // team, dead units and units already hit are skipped.
                        foreach (DataHandler d in MC_PFx.Units())
                        {
                            if (!MC_PFx.Alive(d) || d.team == c.Team || hit.Contains(d))
                            {
                                continue;
                            }
                            Vector3 rel = d.mainRig.position - front;
                            // Bisect, not just touch: across the lane width, along the sweep, below the
                            // arc's height at that station.
                            if (Mathf.Abs(Vector3.Dot(rel, side)) <= half * .5f + .4f
                                && Mathf.Abs(Vector3.Dot(rel, dir)) <= 1.6f
                                && Mathf.Abs(rel.y) < rise + 1f)
                            {
                                hit.Add(d);
                                MC_AnimeKit.Hurt(c, d, c.amount, dir * 8f, 3f);
                                MC_Redo.Impact(d.mainRig.position, red, 1.3f,
                                    MC_Redo.ImpactStyle.Dark);
                                MC_SeriesLook.Blood(d.mainRig.position, .9f);
                            }
                        }
                        yield return null;
                    }
                }
                finally
                {
                    if (body != null) { UnityEngine.Object.Destroy(body.gameObject); }
                    if (edge != null) { UnityEngine.Object.Destroy(edge.gameObject); }
                    if (core != null) { UnityEngine.Object.Destroy(core.gameObject); }
                }
                // Where it dissipates, dark and red still bleeding off the wall.
                Vector3 dieAt = origin + dir * len + Vector3.up * 1.5f;
                MC_Redo.Impact(dieAt, red, 2f, MC_Redo.ImpactStyle.Dark);
            }

            /// <summary>
            /// HOLLOW MASK - a dark pillar erupts and a bone-white mask forms over the face. Once it is
            /// whole the caster gains an aura, fires a beam at the nearest foe every few seconds and
            /// heals once when badly hurt. When it shatters the body is left strained for a while.
            /// </summary>
            internal static IEnumerator HollowMask(MC_AbilityCtx c)
            {
                Color red = MC_AnimeKit.Col(c, new Color(1f, .1f, .12f));
                // The empowered phase lasts at least 1 s, even for a zero duration.
                float secs = Mathf.Max(1f, c.duration);
                MC_FxPlus.Pillar(c.Feet, new Color(.05f, .02f, .03f, .9f), 1.2f, 6f, .6f);
                MC_FxPlus.Pillar(c.Feet, red, .6f, 6f, .5f);
                MC_Redo.Shockwave(c.Feet, red, 6f, .45f);
                MC_CamShake.Shake(.15f, .3f);
                // The mask: a bone-white shell, two red stripes and two dark eye slits.
                GameObject mask = new GameObject("MC_HollowMask");
                Material mat = MC_Stands.Solid;
                Color bone = new Color(.95f, .94f, .9f, 1f);
                Color stripe = new Color(.75f, .05f, .08f, 1f);
                Color slit = new Color(.05f, .03f, .03f, 1f);
                MC_Stands.Part(mask.transform, MC_Stands.Sphere, mat, bone, Vector3.zero,
                    new Vector3(.3f, .34f, .12f), default(Vector3), true);
                MC_Stands.Part(mask.transform, MC_Stands.Cube, mat, stripe,
                    new Vector3(-.07f, .02f, .06f), new Vector3(.025f, .28f, .02f), default(Vector3), true);
                MC_Stands.Part(mask.transform, MC_Stands.Cube, mat, stripe,
                    new Vector3(.07f, .02f, .06f), new Vector3(.025f, .28f, .02f), default(Vector3), true);
                MC_Stands.Part(mask.transform, MC_Stands.Cube, mat, slit,
                    new Vector3(-.07f, .04f, .065f), new Vector3(.05f, .03f, .02f), default(Vector3), true);
                MC_Stands.Part(mask.transform, MC_Stands.Cube, mat, slit,
                    new Vector3(.07f, .04f, .065f), new Vector3(.05f, .03f, .02f), default(Vector3), true);
                // The mask scales with the unit's height, never below 0.5. With no unit it uses 1.
                float scale = Mathf.Max(.5f, c.unit != null ? c.unit.transform.localScale.y : 1f);
                float t0 = Time.time;
                float form = MC_AnimeKit.Charge(c, .4f);
                // The end time adds the forming time, so the empowered part still lasts secs after
                // the mask is whole. The first auto-beam comes 1 s after that point.
                float end = Time.time + secs + form;
                float nextCero = Time.time + form + 1f;
                bool buffed = false;
                bool healed = false;
                try
                {
                    // The loop ends when time runs out, when the caster dies, or when the mask is
                    // destroyed by other code.
                    while (Time.time < end && MC_PFx.Alive(c.data) && mask != null)
                    {
                        // Without a head bone, the mask follows a point 0.8 above the body
                        // position.
                        Vector3 head = c.data.head != null
                            ? c.data.head.position : c.Pos + Vector3.up * .8f;
                        mask.transform.position = head + c.Forward * .12f * scale;
                        mask.transform.rotation = Quaternion.LookRotation(c.Forward);
                        // grown goes from 0 to 1 over the forming time. A zero forming time makes
                        // the mask whole on the first frame, and the divide is avoided.
                        float grown = form > 0f ? Mathf.Clamp01((Time.time - t0) / form) : 1f;
                        mask.transform.localScale = Vector3.one * scale * Mathf.Lerp(.05f, 1f, grown);
                        // The buff is applied once, on the first frame the mask is whole.
                        if (!buffed && grown >= 1f)
                        {
                            // The mask is whole: the power comes on.
                            buffed = true;
                            MC_Vfx.HitStop(.06f);
                            MC_FxPlus.Glow(head, red, 2.5f, .3f, true);
                            MC_HeroFx.Say(c.data, "...", Color.white, .9f, 1.6f);
                            // The strength parameters grow with c.amount. For 150 they are 2 and
                            // 1.5.
                            MC_AnimeKit.Aura(c, secs, red, 1f + c.amount / 150f, c.amount / 100f,
                                .1f, 0f, 0f, null, 1f);
                        }
                        if (buffed && Time.time >= nextCero)
                        {
                            // The 2.5 s cooldown restarts even when no foe is found, so the next
                            // try waits the full interval.
                            nextCero = Time.time + 2.5f;
                            DataHandler foe = MC_AnimeKit.Target(c, 20f);
                            if (foe != null)
                            {
                                // The beam runs as its own coroutine on MC_Redo.R, so this loop
                                // keeps moving the mask while it fires. It deals 60 + c.amount
                                // over an 18-unit reach.
                                MC_Redo.R.StartCoroutine(MC_AnimeKit.Beam(c, MC_AnimeKit.AimDir(c, foe),
                                    18f, .9f, 60f + c.amount, .2f, .35f, red, 10f, null));
                            }
                        }
                        // The heal only works while buffed, and at most once. With max health 100,
                        // dropping below 25 restores 20.
                        if (buffed && !healed && c.data.health < c.data.maxHealth * .25f)
                        {
                            // One burst of recovery when the body is close to falling.
                            healed = true;
                            MC_PFx.Heal(c.data, c.data.maxHealth * .2f);
                            MC_FxPlus.Glow(c.Pos, red, 3f, .4f, true);
                            MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(.05f, .03f, .03f, .7f),
                                1f, 30f, 1f, 1.5f);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    // If other code has already destroyed the mask, no shards are thrown.
                    if (mask != null)
                    {
                        Vector3 at = mask.transform.position;
                        MC_ProjFx.Shards(at, Vector3.one * .3f, new Color(.95f, .94f, .9f), 12, 3f);
                        MC_Vfx.Burst(at, Color.white, 14, 3f, .08f, .4f, 1f, .2f);
                        UnityEngine.Object.Destroy(mask);
                    }
                }
                // The strain is set only on a surviving caster. The ?. skips it when
                // MC_TimedBuff.For returns null.
                if (MC_PFx.Alive(c.data))
                {
                    MC_TimedBuff.For(c.data)?.Set("mc_maskstrain", .7f, -.2f, 0f, 1.5f);
                }
            }

            /// <summary>
            /// SCATTER, SENBONZAKURA - a swarm of petals leaves the hand and orbits a point that glides
            /// after the foe, cutting everything inside it several times a second; then the petals
            /// close in on the mark for one last slash.
            /// </summary>
            internal static IEnumerator Senbonzakura(MC_AbilityCtx c)
            {
                Color pink = MC_AnimeKit.Col(c, new Color(1f, .55f, .75f));
                Color bright = Color.Lerp(pink, Color.white, .5f);
                // The storm's radius is at least 2 and its duration at least 0.5 s.
                float r = Mathf.Max(2f, c.radius);
                float secs = Mathf.Max(.5f, c.duration);
                MC_HeroFx.Say(c.data, "SCATTER, SENBONZAKURA", pink, .9f, 1.6f);
                yield return Wait(c, .25f);
                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                // A missing target does not stop the ability; the storm then drifts toward a point
                // 5 units ahead of the caster.
                DataHandler t = MC_AnimeKit.Target(c, 40f);
                Vector3 centre = HandPos(c);
                // seed[i] gives each petal its own phase for orbit, spread and height.
                MC_FxAnim[] petals = new MC_FxAnim[36];
                float[] seed = new float[36];
                for (int i = 0; i < 36; i++)
                {
                    // One petal in three uses the brighter colour. Each petal lives for the storm
                    // plus 1.2 s, which outlasts the 0.25 s release.
                    petals[i] = MC_FxPlus.Piece("MC_Petal", MC_FxPlus.Quad,
                        MC_FxPlus.StarTex, i % 3 == 0 ? bright : pink, centre,
                        Quaternion.identity, secs + 1.2f);
                    petals[i].billboard = true;
                    // from and to are the same random size, so a petal keeps that size apart from
                    // its fade in and out.
                    petals[i].from = petals[i].to =
                        Vector3.one * UnityEngine.Random.Range(.25f, .45f);
                    petals[i].inFrac = .05f;
                    petals[i].outFrac = .1f;
                    petals[i].spin = UnityEngine.Random.Range(-400f, 400f);
                    seed[i] = UnityEngine.Random.value * 100f;
                }
                float start = Time.time;
                float end = start + secs;
                // With tick starting at 0, the first damage pass happens on the first frame of the
                // storm.
                float tick = 0f;
                // Each pass deals 0.2 of c.amount. At one pass per 0.2 s, that is c.amount per
                // second, about 10 passes over a 2 s storm.
                float per = c.amount * .2f;
                // The petal storm glides after the guide, its radius swelling in over the first beat,
                // its height surging up and down.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    if (t == null || !MC_PFx.Alive(t))
                    {
                        t = MC_AnimeKit.Target(c, 40f);
                    }
                    // The mark is searched again whenever it is gone, so the storm moves on to a
                    // new foe.
                    Vector3 guide = t != null ? t.mainRig.position : c.Pos + c.Forward * 5f;
                    // The centre glides toward the guide at 9 units per second instead of snapping
                    // to it.
                    centre = Vector3.MoveTowards(centre, guide, 9f * Time.deltaTime);
                    float age = Time.time - start;
                    // The orbit radius swells from 0 to full over the first 0.4 s.
                    float grow = Mathf.Clamp01(age / .4f); // the storm swells in fast
                    for (int i = 0; i < 36; i++)
                    {
                        // Petals destroyed elsewhere compare equal to null and are skipped.
                        if (petals[i] == null)
                        {
                            continue;
                        }
                        // Angular speed falls into five groups by i % 5, from 3 to 4.6 radians per
                        // second.
                        float rot = seed[i] * 10f + age * (3f + (i % 5) * .4f);
                        // PerlinNoise varies each petal's orbit radius between about 0.35r and r
                        // once fully grown.
                        float sr = r * grow * (.35f + .65f
                            * Mathf.PerlinNoise(seed[i], age * .7f));
                        // Height swings between -0.15r and 0.55r around the centre.
                        float h = Mathf.Sin(seed[i] + age * 2.3f) * r * .35f + r * .2f;
                        petals[i].transform.position = centre
                            + new Vector3(Mathf.Cos(rot), 0f, Mathf.Sin(rot)) * sr
                            + Vector3.up * h;
                    }
                    if (Time.time >= tick)
                    {
                        tick = Time.time + .2f;
                        MC_FxPlus.Beam(new[] { HandPos(c), centre },
                            new Color(pink.r, pink.g, pink.b, .25f), .25f, .22f, .7f);
                        // Every foe within r of the centre takes a tick of damage with no
                        // knockback.
                        foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, r))
                        {
                            MC_AnimeKit.Hurt(c, f, per, Vector3.zero, 0f);
                            MC_FxPlus.Glow(f.mainRig.position + Rnd(.4f), bright, .5f, .12f, true);
                        }
                    }
                    yield return null;
                }
                // Release: the petals close in on the mark, then gather into one slash on him.
                Vector3 goal = t != null && MC_PFx.Alive(t) ? t.mainRig.position : centre;
                float t1 = Time.time;
                while (Time.time < t1 + .25f)
                {
                    // Each frame lerps from the current position by a growing fraction, so petals
                    // close in fast, and by the last frames cv is near 1.
                    float cv = (Time.time - t1) / .25f;
                    for (int i = 0; i < 36; i++)
                    {
                        if (petals[i] != null)
                        {
                            petals[i].transform.position = Vector3.Lerp(
                                petals[i].transform.position, goal, cv);
                        }
                    }
                    yield return null;
                }
                for (int i = 0; i < 36; i++)
                {
                    if (petals[i] != null)
                    {
                        UnityEngine.Object.Destroy(petals[i].gameObject);
                    }
                }
                MC_Redo.Slash(goal, c.Forward, bright, 1.6f, MC_Redo.SlashStyle.Flurry);
                MC_Redo.Impact(goal, pink, 1.6f, MC_Redo.ImpactStyle.Pierce);
                // The finishing hit of full c.amount lands only if the mark is still alive;
                // otherwise the slash is only visual.
                if (t != null && MC_PFx.Alive(t))
                {
                    MC_SeriesLook.Blood(goal, .8f);
                    MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 1f);
                }
            }

            /// <summary>
            /// AMATERASU - the eyes glow red, then black flame bursts on the marked foe and burns on.
            /// While it lasts the flame leaps from every burning body to foes standing close by.
            /// </summary>
            internal static IEnumerator Amaterasu(MC_AbilityCtx c)
            {
                Color eye = new Color(.85f, .05f, .1f);
                Color black = new Color(.03f, .01f, .03f, .9f);
                // Without a target within 40 units, nothing happens at all.
                DataHandler t = MC_AnimeKit.Target(c, 40f);
                if (t == null)
                {
                    yield break;
                }
                float secs = Mathf.Max(.5f, c.duration);
                MC_Vfx.GlowEyes(c.unit, eye, 1.5f);
                MC_FxPlus.Glow(c.data.head != null ? c.data.head.position : c.Pos + Vector3.up * .8f,
                    eye, 1.2f, .4f, true);
                // After the 0.3 s eye glow, both the caster and the mark must still be alive for
                // the flame to appear.
                yield return Wait(c, .3f);
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data))
                {
                    yield break;
                }
                MC_HeroFx.Say(c.data, "AMATERASU", eye, .9f, 1.6f);
                Vector3 at = t.mainRig.position;
                MC_Vfx.HitStop(.05f);
                MC_Redo.Impact(at, black, 1.6f, MC_Redo.ImpactStyle.Dark);
                MC_FxPlus.Pillar(MC_PFx.Ground(at), black, .8f, 3.5f, .6f);
                MC_Feel.Scar(MC_PFx.Ground(at), 1.4f, MC_Element.Wind);
                MC_AnimeKit.Burn(c, t, c.amount, secs);
                MC_AbilityFx.BlackFlames(t, secs);
                // lit holds every body ever caught, alive or not, so a body is never set alight
                // twice. burning holds only the ones still able to spread.
                HashSet<DataHandler> lit = new HashSet<DataHandler> { t };
                List<DataHandler> burning = new List<DataHandler> { t };
                float end = Time.time + secs;
                // Every half second the flame spreads from each burning body to foes beside it,
                // until eight have caught.
                while (Time.time < end && burning.Count > 0)
                {
                    // The count is taken before the pass, so bodies caught in this pass only
                    // spread on the next one.
                    int count = burning.Count;
                    // The cap counts the first mark, so at most seven more bodies catch fire.
                    for (int i = 0; i < count && lit.Count < 8; i++)
                    {
                        DataHandler from = burning[i];
                        if (!MC_PFx.Alive(from))
                        {
                            continue;
                        }
                        foreach (DataHandler near in MC_AnimeKit.Foes(c, from.mainRig.position, 1.4f))
                        {
                            // Add returns false for bodies already lit, which keeps one body from
                            // being burned twice.
                            if (lit.Add(near))
                            {
                                // A body that catches late burns only for the time that remains,
                                // so every flame ends together.
                                float left = end - Time.time;
                                MC_AnimeKit.Burn(c, near, c.amount * .5f, left);
                                MC_AbilityFx.BlackFlames(near, left);
                                MC_FxPlus.Beam(new[] { from.mainRig.position, near.mainRig.position },
                                    black, .25f, .4f, .7f);
                                burning.Add(near);
                            }
                        }
                    }
                    // Dead bodies are dropped here, so they stop spreading and can empty the list.
                    burning.RemoveAll(d => !MC_PFx.Alive(d));
                    yield return new WaitForSeconds(.5f);
                }
            }
        }
    }
}
