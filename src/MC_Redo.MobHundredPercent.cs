/*
 * Runs psychic ability coroutines for the mob family; each reads its settings from an
 * MC_AbilityCtx, drives effects frame by frame and ends by hurting, buffing or redirecting things.
 * SpoonBend and Catch act on one target or on incoming shots. Unknown charges through percentage
 * steps and then explodes around the caster. Classic fills a counter from elapsed time and damage
 * taken, and at 100 it applies one of four emotion states. From that state it can hand control to
 * an MC_MobRage object or start Unknown with a copied context. Side effects that outlive a step,
 * such as outlines and field edges, are started with R.StartCoroutine, so they keep running beside
 * the calling coroutine.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
namespace GarneNo
{
    public static partial class MC_Redo
    {
        // ---------------------------------------------------------- mob family
        static partial class Mob
        {
            internal static IEnumerator SpoonBend(MC_AbilityCtx c)
            {
                // The target is sought within the context radius, or 15 when it is unset; with no
                // target or no unit there is nothing to bend.
                var t = MC_AnimeKit.Target(c, Def(c.radius, 15f));
                if (t == null || t.unit == null) yield break;
                var col = Psy(c);
                var dmg = Def(c.amount, 30f) * Boost(c);
                // The bend always lasts at least 0.25 seconds, even when the charge value is
                // smaller.
                var bendTime = Mathf.Max(0.25f, MC_AnimeKit.Charge(c, 0.5f));
                R.StartCoroutine(Outline(c.data.mainRig.transform, col, bendTime + 0.5f, 0.9f, Prism(c), c.data));
                MC_Vfx.Lightning(c.Pos + Vector3.up * 0.5f, t.mainRig.position, col, 0.03f, 0.25f, 8, 0.3f);
                // The spoon outlives the bend by 2.5 seconds; the out transform is the part that
                // rotates, while the spoon root is only moved.
                var spoon = Spoon(4f, bendTime + 2.5f, out var bend);
                // the enemy's held weapon glows to show what is being warped
                Holdable weapon = null;
                // Only the first held Holdable is taken, so a unit holding two items loses just
                // one of them.
                foreach (var h in t.unit.GetComponentsInChildren<Holdable>())
                    if (h != null && h.held) { weapon = h; break; }
                if (weapon != null) MC_FxPlus.GlowPiece(weapon.transform.position, new Color(col.r, col.g, col.b, 0.6f),
                    1.2f, bendTime).follow = weapon.transform;
                MC_FxRework.Ring(t.mainRig.position, Vector3.up, col, 0.2f, 1f, 0.4f);
                var t0 = Time.time;
                // The loop stops early if the target dies or the spoon object is destroyed; the
                // code after it checks both again.
                while (Time.time < t0 + bendTime && MC_PFx.Alive(t) && spoon != null)
                {
                    // u runs from 0 to 1 over the bend and drives the jitter and the angle.
                    var u = (Time.time - t0) / bendTime;
                    // Units without a head use a point 0.7 above the main rig.
                    var h = t.head != null ? t.head.position : t.mainRig.position + Vector3.up * 0.7f;
                    // the spoon tilts toward the camera so the whole metamorphosis is visible
                    var cam = MC_CombatHud.Cam();
                    var side = cam != null ? cam.transform.right : Vector3.right;
                    // The shake grows with u, up to a 0.02 radius at the end.
                    spoon.transform.position = h + Vector3.up * 1.1f + Random.insideUnitSphere * 0.02f * u;
                    spoon.transform.rotation = Quaternion.LookRotation(side, Vector3.up);
                    // The angle is quadratic in u, so the bend speeds up: at u 0.5 it is about
                    // -23.75 degrees, at u 1 it is -95.
                    bend.localEulerAngles = new Vector3(-95f * u * u, 0, 0);
                    // About 15% of frames add a brief white sparkle at the bend point.
                    if (Random.value < 0.15f) MC_FxPlus.Glow(bend.position, Color.white, 0.4f, 0.12f);
                    yield return null;
                }
                if (spoon != null)
                {
                    MC_FxPlus.Glow(bend.position, Color.white, 1.4f, 0.2f);
                    MC_Vfx.Burst(bend.position, col, 14, 4f, 0.1f, 0.3f);
                    Drop(spoon, 1.4f);
                }
                // If the target died during the bend, the disarm, damage and stun are skipped, but
                // the spoon has already been dropped.
                if (!MC_PFx.Alive(t)) yield break;
                if (weapon != null)
                {
                    MC_FxPlus.Glow(weapon.transform.position, Color.white, 1.5f, 0.25f);
                    MC_FxRework.Ring(weapon.transform.position, Vector3.up, col, 0.1f, 1.2f, 0.3f);
                    // The weapon is released only after the bend, so it stays in hand for the
                    // whole effect.
                    weapon.LetGoOfall();
                }
                Impact(t.mainRig.position, col, 0.6f, ImpactStyle.Pierce);
                // Knockback is the flattened direction from the caster to the target, scaled by 3,
                // with no upward part.
                MC_AnimeKit.Hurt(c, t, dmg, Flat(t.mainRig.position - c.Pos) * 3f, 0f);
                Stun(t, 0.6f);
            }

            /// <summary>
            /// Gives health as a 0..1 fraction, for example 40 of 100 gives 0.4; a null handler or
            /// a max of zero or less counts as full health, so the hurt checks that use it do not
            /// fire.
            /// </summary>
            static float Hp(DataHandler d) =>
            d != null && d.maxHealth > 0 ? Mathf.Clamp01(d.health / d.maxHealth) : 1f;

            // a piece of terrain flung outward from a point
            static void Thrown(Vector3 ground, Vector3 from, float size, Color rim, float speed)
            {
                var rock = Chunk(ground, size, rim, 4f).AddComponent<MC_RockBit>();
                // Speed 9 gives a horizontal push of 9 away from the point plus an upward push
                // between 5.4 and 9.9.
                rock.vel = Flat(ground - from) * speed + Vector3.up * speed * Random.Range(0.6f, 1.1f);
                rock.spin = Random.insideUnitSphere * 300f;
                // The ground level is set 0.2 below the spawn point's height.
                rock.ground = ground.y - 0.2f;
                rock.life = 3f;
            }

            // ???% : a charged psychic blast, stronger when badly hurt
            internal static IEnumerator Unknown(MC_AbilityCtx c)
            {
                var me = c.data;
                // Below half health the caster is "hurt", which doubles damage and scales the
                // radius by 1.5.
                var hurt = Hp(me) < 0.5f;
                var col = Psy(c);
                // With the default amount of 150, a hurt caster deals 300 before Boost is applied.
                var dmg = Def(c.amount, 150f) * (hurt ? 2f : 1f) * Boost(c);
                var rad = Def(c.radius, 8f) * (hurt ? 1.5f : 1f);
                var secs = Def(c.duration, 8f);
                // A zero charge gap skips the whole count-up and the rock lifting, and the blast
                // goes off at once.
                var gap = MC_AnimeKit.Charge(c, 0.26f);
                if (gap > 0)
                {
                    // Four steps are shown; the last reads ??? only when hurt and otherwise
                    // repeats 100%.
                    var steps = new[] { "50%", "80%", "100%", hurt ? "???%" : "100%" };
                    // The charge buff lasts for all four steps plus 0.2, for example gap 0.26
                    // gives 1.24 seconds.
                    MC_TimedBuff.For(me)?.Set("mc_mobcharge", 0.1f, 0f, 0.5f, gap * steps.Length + 0.2f);
                    var lifted = new List<GameObject>();
                    for (var i = 0; i < steps.Length; i++)
                    {
                        // If the caster dies during the charge, the coroutine ends; rocks lifted
                        // so far are not flung.
                        if (!MC_PFx.Alive(me)) yield break;
                        var last = i == steps.Length - 1;
                        MC_WorldText.Show(me.mainRig.position + Vector3.up * 2.5f, steps[i],
                            last && hurt ? Color.white : col, 0.9f + i * 0.25f, gap + 0.15f);
                        // The later steps (i 2 and 3) pass true for the outline's prism flag, and
                        // the width grows 0.25 per step.
                        R.StartCoroutine(Outline(me.mainRig.transform, col, gap + 0.1f, 1f + i * 0.25f, i >= 2, me));
                        MC_FxPlus.Shockwave(c.Feet, 0.3f, 1.5f + i, col, 0.35f);
                        MC_CamShake.Shake(0.05f + i * 0.05f, 0.2f);
                        // Two chunks are raised per step, eight in total, each between 1.6 and 3
                        // units from the caster.
                        for (var j = 0; j < 2; j++)
                        {
                            var from = MC_PFx.Ground(c.Pos + Quaternion.AngleAxis(Random.value * 360f, Vector3.up)
                                * Vector3.forward * Random.Range(1.6f, 3f));
                            lifted.Add(Chunk(from, Random.Range(0.25f, 0.45f), col, 5f));
                        }
                        var until = Time.time + gap;
                        while (Time.time < until)
                        {
                            // Every surviving chunk, including those from earlier steps, rises 1.4
                            // units per second while it spins.
                            foreach (var l in lifted.ToArray())
                                if (l != null)
                                {
                                    l.transform.position += Vector3.up * 1.4f * Time.deltaTime;
                                    l.transform.Rotate(30f * Time.deltaTime, 50f * Time.deltaTime, 0);
                                }
                            yield return null;
                        }
                    }
                    // After the last step, each lifted chunk still alive gets an MC_RockBit that
                    // throws it outward at 14 and upward at 6.
                    foreach (var l in lifted) if (l != null)
                        {
                            // the lifted rocks are flung outward
                            var rock = l.AddComponent<MC_RockBit>();
                            rock.vel = Flat(l.transform.position - c.Pos) * 14f + Vector3.up * 6f;
                            rock.spin = Random.insideUnitSphere * 300f;
                            rock.ground = c.Feet.y - 0.2f;
                            rock.life = 2.5f;
                        }
                }
                if (!MC_PFx.Alive(me)) yield break;
                var me_pos = me.mainRig.position;
                var g = MC_PFx.Ground(me_pos);
                // hurt stage: a silhouette and a backdrop
                if (hurt)
                {
                    MC_MobKit.Silhouette(me, secs);
                    // The backdrop is never smaller than 8 across; a hurt default radius of 12
                    // gives 14.4.
                    MC_MobKit.Backdrop(me_pos, Mathf.Max(8f, rad * 1.2f), 1.8f);
                    MC_Banner.Show("???%", Color.white);
                    MC_CombatHud.Flash(Color.white, 0.6f, 0.3f);
                }
                else MC_Banner.Show("100%", col);
                if (MC_CombatHooks.On(MC_CombatHooks.SlowMotion))
                    MC_Vfx.SlowMo(0.35f, 0.5f);
                MC_HeroFx.ImpactFrame(me_pos, hurt ? Color.white : col, 1.2f);
                MC_MobKit.Watercolour(me_pos + Vector3.up, rad, hurt ? CrossMax : 1.8f);
                MC_FxPlus.Glow(me_pos, Color.white, rad * 1.6f, 0.35f);
                // Three rings spread to rad, 1.35 rad and 1.7 rad, with hues 0, 0.33 and 0.66 and
                // rising lifetimes.
                for (var i = 0; i < 3; i++)
                    MC_FxPlus.Shockwave(g, 0.4f, rad * (1f + i * 0.35f), Color.HSVToRGB(Mathf.Repeat(i * 0.33f, 1f), 0.5f, 1f), 0.5f + i * 0.15f);
                for (var i = 0; i < 10; i++)
                    MC_MobKit.RainbowBolt(me_pos, me_pos + Random.onUnitSphere * rad, 0.12f);
                // The count of thrown chunks follows the radius, clamped to 6..16: radius 8 gives
                // 10 and radius 12 gives 14.
                var bits = Mathf.Clamp(Mathf.RoundToInt(rad * 1.2f), 6, 16);
                for (var i = 0; i < bits; i++)
                {
                    var dir = Quaternion.AngleAxis(i * 360f / bits, Vector3.up) * Vector3.forward;
                    // The chunks are spaced evenly around the circle and start between 0.35 and
                    // 0.6 of the radius out.
                    Thrown(MC_PFx.Ground(g + dir * rad * Random.Range(0.35f, 0.6f)), g, Random.Range(0.35f, 0.7f), col, 9f);
                }
                MC_Vfx.Crater(g, rad * 0.35f);
                MC_Feel.RaiseDebris(g, rad * 0.3f, 2f, 22);
                MC_Feel.PlayBass(me_pos);
                MC_CamShake.Shake(0.5f, 0.6f);
                MC_CamShake.FovPunch(14f, 0.8f);
                // The blast deals its damage in rad with force 1400; the aura and buff that follow
                // last the full duration.
                MC_AnimeKit.Explode(c, me_pos, dmg, rad, 1400f);
                R.StartCoroutine(Outline(me.mainRig.transform, col, secs, hurt ? 1.6f : 1.3f, true, me));
                MC_MobKit.HoloAura(me, secs, hurt ? 1.2f : 0.9f);
                MC_TimedBuff.For(me)?.Set("mc_mobunknown", hurt ? 1.5f : 1.2f, hurt ? 0.8f : 0.3f, hurt ? 0.5f : 0.2f, secs);
            }
            // the four-emotion climb; shared by the Mob 100% variants
            internal static IEnumerator Classic(MC_AbilityCtx c, string n = "Mob 100% (Classic)")
            {
                var merged = n == "Mob 100%";
                var me = c.data;
                // Nothing starts while a rage stage above 0 is already running on this unit.
                if (MC_MobRage.StageOf(me) > 0) yield break;
                var calm = MC_AnimeKit.Col(c, MC_MobKit.Psychic);
                var secs = Def(c.duration, 15f);
                var wave = Def(c.amount, 40f);
                // The time to fill the counter is clamped to 0.5..0.75 of the duration, so with 15
                // seconds it lies between 0.5 and 11.25.
                var climb = Mathf.Clamp(MC_AbilityOptions.F(c, n, "o1"), 0.5f, secs * 0.75f);
                var canBreak = MC_AbilityOptions.B(c, n, "t1");
                // The emotion index is kept in 0..3; in the merged variant option 5 becomes 1.
                var emotion = Mathf.Clamp(MC_AbilityOptions.I(c, n, "o2") - (merged ? 4 : 0), 0, 3);
                // Raging is possible only for emotion 0 with option t2 on.
                var raging = emotion == 0 && MC_AbilityOptions.B(c, n, "t2");
                var col = MC_AnimeKit.Col(c, EmotionCols[emotion]);
                MC_MobRage rage = null;
                // The counter is reset to 0 on every run, so a new cast climbs from empty.
                var counter = MC_MobCounter.For(me, calm);
                counter.value = 0f;
                var end = Time.time + secs;
                var lastHp = me.health;
                var full = false;
                var unknown = false;
                var nextWave = 0f;
                var nextEmotion = 0f;
                var rocks = new List<GameObject>();
                // The outline brightens with the counter, from 0.55 at 0 to 1.15 at 100, and fades
                // after the climb time.
                R.StartCoroutine(Outline(me.mainRig.transform, calm, climb + 0.3f, 1f, false,
                    me, () => 0.55f + 0.6f * Mathf.Clamp01(counter.value / 100f)));
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    // Once rage has begun, this loop only mirrors rage.value into the counter
                    // until rage reports it is no longer active.
                    if (rage != null)
                    {
                        if (!rage.Active) break;
                        counter.value = rage.value;
                        yield return null;
                        continue;
                    }
                    // Only health lost since the last frame counts; Max drops healing, so heals
                    // never lower the counter.
                    var taken = Mathf.Max(0f, lastHp - me.health);
                    lastHp = me.health;
                    // Time alone fills the counter in climb seconds; damage adds 150 per full max
                    // health, so losing 10% adds 15. For example, climb 4 at 0.02 s per frame adds
                    // 0.5 per frame.
                    counter.value = Mathf.Min(100f, counter.value
                        + Time.deltaTime * 100f / climb + taken / Mathf.Max(1f, me.maxHealth) * 150f);
                    // The ring of ten orbiting rocks appears once, when the counter first reaches
                    // 50.
                    if (counter.value >= 50f && rocks.Count == 0)
                    {
                        var b = c.Feet;
                        for (var i = 0; i < 10; i++)
                            rocks.Add(Chunk(MC_PFx.Ground(b + Quaternion.AngleAxis(i * 36f, Vector3.up) * Vector3.forward * 1.9f),
                                Random.Range(0.2f, 0.5f), calm, secs + 5f));
                        MC_Feel.RaiseDebris(b, 1f, 1.2f, 10);
                        MC_CamShake.Shake(0.1f, 0.3f);
                    }
                    // The full state fires only once; from then on the branch below runs every
                    // frame.
                    if (!full && counter.value >= 100f)
                    {
                        full = true;
                        var remain = end - Time.time;
                        var feet = c.Feet;
                        MC_Banner.Show(EmotionNames[emotion], col);
                        MC_HeroFx.ImpactFrame(c.Pos, col, 1f);
                        MC_FxPlus.Pillar(feet, col, 1.8f, 18f, 1.1f);
                        MC_FxPlus.Shockwave(feet, 0.5f, 9f, col, 0.6f);
                        MC_MobKit.Watercolour(c.Pos + Vector3.up, 3f, 1.6f);
                        MC_CombatHud.Flash(Color.Lerp(col, Color.white, 0.6f), 0.4f, 0.2f);
                        MC_CamShake.Shake(0.35f, 0.4f);
                        MC_Feel.PlayBass(c.Pos);
                        MC_Vfx.Crater(feet, 2.2f);
                        for (var i = 0; i < 8; i++)
                        {
                            var dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                            Thrown(MC_PFx.Ground(feet + dir * CrossMax), feet, Random.Range(0.3f, 0.55f), col, 7f);
                        }
                        // When raging, the flames, glow and outline last at most 1.5 seconds,
                        // because the rage object takes over.
                        var dur = raging ? Mathf.Min(remain, 1.5f) : remain;
                        R.StartCoroutine(Outline(me.mainRig.transform, col, dur, 1.45f, false, me));
                        MC_FxPlus.GroundGlow(me.mainRig.transform, feet,
                            new Color(col.r, col.g, col.b, 0.45f), 4f, dur);
                        MC_FxPlus.Flames(me.mainRig.transform, col, dur, 18f * MC_CombatHooks.Quality, CrossMax, 0.5f, 0.5f);
                        MC_StayUpright.For(me, dur);
                        // The host form is held at least until the ability ends.
                        if (c.host != null) c.host.formUntil = Mathf.Max(c.host.formUntil, end);
                        if (raging)
                        {
                            foreach (var o in rocks) Drop(o, 1.5f);
                            rocks.Clear();
                            rage = MC_MobRage.Begin(c, counter, 0);
                            // The merged variant turns o3 into a rate of 5000 / max(10, o3), so o3
                            // 50 gives 100; either way the rate is at least 5.
                            rage.climbRate = Mathf.Max(5f, merged
                                ? 5000f / Mathf.Max(10f, MC_AbilityOptions.F(c, n, "o3"))
                                : MC_AbilityOptions.F(c, n, "o3"));
                            rage.unknownHitsAllies = MC_AbilityOptions.B(c, n, "t3");
                            rage.reigenCalm = MC_AbilityOptions.B(c, n, "t4");
                            rage.exhaustAtEnd = MC_AbilityOptions.B(c, n, "t5");
                            // end is pushed to the maximum float so only rage ending or death
                            // stops the loop; the host form is extended by 600 seconds to match.
                            end = float.MaxValue;
                            if (c.host != null) c.host.formUntil = Mathf.Max(c.host.formUntil, Time.time + 600f);
                            // continue skips the emotion buff, which the raging path does not get.
                            continue;
                        }
                        // Emotion 1 gets a weaker buff than the others, and emotion 1 also heals
                        // each frame below.
                        if (emotion == 1) MC_TimedBuff.For(me)?.Set("mc_mob100", 1f, 0.3f, 0.5f, remain);
                        else MC_TimedBuff.For(me)?.Set("mc_mob100", 1.35f, 0.4f, 0.25f, remain);
                    }
                    if (full)
                    {
                        if (emotion == 1 && me.maxHealth > 0)
                            MC_PFx.Heal(me, me.maxHealth * 0.03f * Time.deltaTime);
                        // The emotion effect pulses every 0.5 seconds.
                        if (Time.time >= nextEmotion)
                        {
                            nextEmotion = Time.time + 0.5f;
                            Feel(c, emotion, col);
                        }
                        // Emotions 0 and 1 also send a 5-unit damage ring every 2 seconds at 0.4
                        // of the wave value, for example 16 for the default of 40.
                        if (emotion <= 1 && Time.time >= nextWave)
                        {
                            nextWave = Time.time + 2f;
                            MC_FxPlus.Shockwave(c.Feet, 0.3f, 5f, col, 0.5f);
                            MC_Waves.Ring(c.Pos, 5f, 0.4f, 0.05f);
                            foreach (var e in MC_AnimeKit.Foes(c, c.Pos, 5f))
                                MC_AnimeKit.Hurt(c, e, wave * 0.4f, Flat(e.mainRig.position - c.Pos) * 10f, 3f);
                        }
                        // Below 20% health with option t1 on, the ???% stage is tried once;
                        // unknown is set even if the lookup fails, so it is never retried.
                        if (canBreak && !unknown && Hp(me) < 0.2f)
                        {
                            unknown = true;
                            var i = Array.FindIndex(MC_AbilityCatalog.Actions, x => x.Name == "???%");
                            if (i >= 0)
                            {
                                var x = c.With(MC_AbilityCatalog.Actions[i]);
                                // Damage is at least 150: wave 40 gives 150, wave 60 gives 180.
                                // Since health is under 20%, Unknown takes its hurt branch and
                                // doubles this amount.
                                x.amount = Mathf.Max(wave * 3f, 150f);
                                x.radius = 8f;
                                // The blast's aura covers the rest of this ability plus 4 seconds,
                                // and this loop is extended by the same 4.
                                x.duration = end - Time.time + 4f;
                                R.StartCoroutine(Unknown(x));
                                end += 4f;
                            }
                        }
                    }
                    for (var i = 0; i < rocks.Count; i++)
                        if (rocks[i] != null)
                        {
                            // The rocks orbit at 30, 42 or 54 degrees per second, chosen by i % 3,
                            // and start 36 degrees apart.
                            var ang = Time.time * (30f + i % 3 * 12f) + i * 36f;
                            // The height rises with the counter; at 100, rock 0 sits about 1.9
                            // plus the sine sway, then 0.8 lower after the offset below.
                            var hgt = 0.3f + counter.value / 100f * (1.6f + i % 4 * 0.45f)
                                + Mathf.Sin(Time.time * 2f + i) * 0.25f;
                            var rad = 1.8f + i % 3 * 0.55f;
                            // Lerping 20% of the way each frame makes the rocks trail the caster
                            // smoothly instead of snapping.
                            rocks[i].transform.position = Vector3.Lerp(rocks[i].transform.position,
                                c.Pos + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * rad + Vector3.up * (hgt - 0.8f),
                                0.2f);
                            rocks[i].transform.Rotate(30f * Time.deltaTime, 50f * Time.deltaTime, 0);
                        }
                    yield return null;
                }
                // The cleanup runs when time runs out, the caster dies or rage ends; after rage,
                // the host form is cut short to now.
                counter.Hide();
                if (rage != null && c.host != null && c.host.formUntil > Time.time)
                    c.host.formUntil = Time.time;
                foreach (var o in rocks) Drop(o, 1.5f);
            }

            /// <summary>
            /// Applies one pulse of the chosen emotion; emotion 0 has no case and does nothing
            /// here.
            /// </summary>
            static void Feel(MC_AbilityCtx c, int emotion, Color col)
            {
                var feet = c.Pos;
                switch (emotion)
                {
                    case 1:
                        // Foes within 12 get a short sadness buff that lasts 0.7 seconds, longer
                        // than the 0.5-second pulse, so it stays on while the pulses continue.
                        foreach (var e in MC_AnimeKit.Foes(c, feet, 12f)) MC_TimedBuff.For(e)?.Set("mc_sadness", 0.55f, -0.45f, 0f, 0.7f);
                        for (var i = 0; i < 12; i++)
                        {
                            // Twelve rain streaks fall from 9 units up at random points within 12
                            // units.
                            var at = feet + Flat(Random.insideUnitSphere) * 12f + Vector3.up * 9f;
                            MC_PFx.Bolt(at, at + Vector3.down * 3f + Vector3.right * 0.4f, new Color(0.6f, 0.7f, 1f, 0.5f), 0.02f, 0.25f);
                        }
                        MC_FxPlus.Shockwave(c.Feet, 11f, 12f, col, 0.5f);
                        break;
                    case 2:
                        foreach (var a in MC_AbilityKit.Near(c, feet, 12f, true))
                        {
                            MC_TimedBuff.For(a)?.Set("mc_resolve", 1.3f, 0.5f, 0.25f, 0.8f);
                            // The caster may be in the nearby list; it gets the buff but is
                            // skipped for the lightning, which links to about 20% of allies.
                            if (a != c.data && Random.value < 0.2f)
                                MC_Vfx.Lightning(feet, a.mainRig.position, col, 0.04f, 0.25f, 8, 0.3f);
                        }
                        MC_FxPlus.Shockwave(c.Feet, 0.3f, 12f, col, 0.6f);
                        break;
                    case 3:
                        // Each pulse heals 3% of max health, so at one pulse every 0.5 seconds,
                        // nearby allies regain 6% per second.
                        foreach (var a in MC_AbilityKit.Near(c, feet, 12f, true)) MC_PFx.Heal(a, a.maxHealth * 0.03f);
                        MC_FxPlus.Shockwave(c.Feet, 0.3f, 12f, col, 0.8f);
                        if (Random.value < 0.3f) MC_MobKit.Watercolour(feet + Vector3.up, 2f, 1.5f);
                        break;
                }
            }

            // ------------------------------------------------ Lightning Caught
            internal static IEnumerator Catch(MC_AbilityCtx c)
            {
                var col = Psy(c);
                var prism = Prism(c);
                // The radius defaults to 10; the catch window is the duration but never less than
                // 1.2 seconds.
                var r = Def(c.radius, 10f);
                var t = Def(c.duration, 1.5f);
                var window = Mathf.Max(1.2f, t);
                // The key object tags this cast's freezes, so ReleaseAll frees only these shots.
                var key = new object();
                var held = new List<MC_Shot>();
                // Shot ids already caught are recorded so a shot is never grabbed twice.
                var seen = new HashSet<int>();
                var feet = c.Feet;
                MC_FxRework.Ring(feet + Vector3.up * 0.05f, Vector3.up, col, 0.3f, r, 0.5f);
                MC_Waves.Ring(c.Pos, r, 0.5f, 0.05f);
                var stopped = false;
                // The field edge runs until stopped turns true after the window.
                R.StartCoroutine(MC_FxRework.FieldEdge(feet, r, window + 0.3f, col, () => stopped));
                R.StartCoroutine(Outline(c.data.mainRig.transform, col, window + 0.6f, 1f, prism, c.data));
                var end = Time.time + window;
                var nextAllies = 0f;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    // The list is copied before it is walked; these are shots coming within r from
                    // other teams.
                    foreach (var s in MC_ShotGuard.Coming(c.Pos, r, c.Team, 0.15f).ToArray())
                    {
                        if (s == null || !s.Alive || !seen.Add(s.Id)) continue;
                        MC_Freeze.HoldShot(s.gameObject, key);
                        // The shot's own hold lasts one second past the window, so it is still
                        // held when the freeze is released and it is re-aimed.
                        s.Hold(window + 1f);
                        held.Add(s);
                        MC_FxPlus.GlowPiece(s.position, new Color(col.r, col.g, col.b, 0.7f),
                            0.9f, end - Time.time + 0.3f).follow = s.transform;
                        MC_FxRework.Ring(s.position, Vector3.up, col, 0.1f, 0.8f, 0.3f);
                        Bolts(c.Pos + Vector3.up * 0.5f, s.position, col, prism, 0.03f);
                    }
                    // allies in range that have toppled over are stood up and given a hover
                    if (Time.time >= nextAllies)
                    {
                        nextAllies = Time.time + 0.5f;
                        foreach (var a in MC_AbilityKit.Near(c, c.Pos, r, true))
                            if (a != c.data && a.mainRig.transform.up.y < 0.6f)
                            {
                                MC_StayUpright.For(a, 1.5f);
                                MC_Hover.For(a, 0.4f);
                                MC_FxPlus.Glow(a.mainRig.position, new Color(col.r, col.g, col.b, 0.5f), 1.4f, 0.4f, false);
                            }
                    }
                    yield return null;
                }
                // The field edge is stopped and the freezes are released before any shot is
                // re-aimed.
                stopped = true;
                MC_Freeze.ReleaseAll(key);
                foreach (var s in held)
                {
                    if (s == null || !s.Alive) continue;
                    // A target within 40 is looked up for each shot, so the result can change
                    // between shots.
                    var foe = MC_PFx.Alive(c.data) ? MC_AnimeKit.Target(c, 40f) : null;
                    var owner = s.Shooter;
                    // send it back to its shooter if that is a living foe, else to the current target
                    var back = owner != null && owner.data != null && MC_PFx.Alive(owner.data)
                            && owner.data.team != c.Team ? owner.data.mainRig.position
                        : foe != null ? foe.mainRig.position : Vector3.zero;
                    // fizzle guard: the caster may have died while the projectile was held, or no foe is left
                    if (back == Vector3.zero || !MC_PFx.Alive(c.data))
                    {
                        MC_Vfx.Burst(s.position, col, 6, 2f, 0.12f, 0.3f, 1f);
                        s.Kill();
                        continue;
                    }
                    // The shot is handed to the caster's team and unit before it flies back.
                    s.SetOwner(c.Team, c.unit.gameObject);
                    // The aim point is 0.4 above the chosen rig position.
                    s.Aim(back + Vector3.up * 0.4f, s.ReturnSpeed(1.2f, 30f));
                    MC_FxPlus.Glow(s.position, Color.white, 0.8f, 0.15f);
                }
            }
        }
    }
}
