/*
 * Ability routines for the shared partial class: summoned blades, a sword barrage, area heals,
 * shields and rallies, and self-buffs such as rage, invisibility, charging, staged ascension and a
 * timed transformation. Each routine reads its numbers from the ability context and floors or
 * clamps them. It usually waits out a wind-up and quits if the caster died during it, then applies
 * damage, healing, impulses or string-keyed MC_TimedBuff entries to units returned by Foes or
 * Friends, and stacks visual effects on top. Every routine except Ascend is an IEnumerator and has
 * to be run as a coroutine. Side effects that must outlive the caller are started on MC_Redo.R.
 * State carried between calls lives on c.host (stage, formUntil, giant, energy) and in the
 * timed-buff keys.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Basic
        {
            private static readonly Color Dust = new Color(0.62f, 0.55f, 0.45f, 0.75f);

            /// <summary>
            /// Orbits up to ten blades around the caster for the duration. Every 0.3 s it damages
            /// each foe within reach and sends a blade darting at it.
            /// </summary>
            internal static IEnumerator SpectralBlades(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.6f, 0.85f, 1f));
                // The count is clamped to 1..10. Reach has a floor of 1 and lifetime a floor of
                // 0.5 s, so an empty context still yields one visible blade.
                int count = Mathf.Clamp(c.count, 1, 10);
                float reach = Mathf.Max(1f, c.radius);
                float life = Mathf.Max(0.5f, c.duration);
                GameObject[] blades = new GameObject[count];
                DataHandler[] prey = new DataHandler[count];
                // dartAt holds the time each slot last struck. prey holds that slot's target.
                float[] dartAt = new float[count];
                for (int i = 0; i < count; i++)
                {
                    blades[i] = LightBlade(col, 1.1f, true);
                    // Timed destroy 3 s after the lifetime, so blades still disappear if the
                    // coroutine stops early.
                    Object.Destroy(blades[i], life + 3f);
                    // Seeding with -9 makes (Time.time + 9) / 0.22 far above 1, so no blade darts
                    // until a tick assigns it a target.
                    dartAt[i] = -9f;
                }

                MC_FxPlus.Glow(c.Pos, col, 2f, 0.25f, true);
                MC_FxRework.Ring(c.Pos, Vector3.up, col, 0.3f, reach, 0.35f);

                float end = Time.time + life;
                // Zero makes the first damage tick happen on the first frame.
                float nextTick = 0f;
                int next = 0;
                bool first = true;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    // The centre is re-read every frame, so the ring follows a moving caster.
                    Vector3 centre = c.Pos;
                    float spin = Time.time * 200f;
                    for (int i = 0; i < count; i++)
                    {
                        if (blades[i] == null)
                        {
                            continue;
                        }

                        // Spin is 200 degrees per second, plus an even phase per blade. With count
                        // 4 the blades sit at spin+0, 90, 180 and 270 degrees.
                        float angle = (spin + 360f * i / count) * Mathf.Deg2Rad;
                        Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach * 0.75f;
                        // Orbit radius is 0.75 × reach. Each blade bobs 0.3 ± 0.2 above the
                        // centre, with phase offset by its index.
                        Vector3 orbit = centre + offset + Vector3.up * (0.3f + Mathf.Sin(Time.time * 3f + i) * 0.2f);
                        // Perpendicular to the radial offset in the horizontal plane, so blades
                        // point along their direction of travel, tilted slightly downward.
                        Vector3 tangent = new Vector3(-offset.z, 0f, offset.x).normalized;
                        Vector3 pos = orbit;
                        Vector3 facing = tangent + Vector3.down * 0.25f;
                        // dart goes from 0 to 1 over 0.22 s after a strike. sin(dart·π) peaks at 1
                        // when dart is 0.5, so the blade reaches the target after 0.11 s and is
                        // back on its orbit at 0.22 s.
                        float dart = (Time.time - dartAt[i]) / 0.22f;
                        if (dart < 1f && MC_PFx.Alive(prey[i]))
                        {
                            Vector3 target = prey[i].mainRig.position;
                            pos = Vector3.Lerp(orbit, target, Mathf.Sin(dart * Mathf.PI));
                            facing = target - orbit;
                        }

                        blades[i].transform.position = pos;
                        // Falls back to Vector3.forward when the facing is nearly zero, because
                        // LookRotation needs a non-degenerate direction.
                        blades[i].transform.rotation = Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing : Vector3.forward);
                        // The white flash at every orbit point plays on the first frame only.
                        if (first)
                        {
                            MC_FxPlus.Glow(orbit, Color.white, 0.8f, 0.2f, true);
                        }
                    }

                    first = false;
                    if (Time.time >= nextTick)
                    {
                        nextTick = Time.time + 0.3f;
                        foreach (DataHandler foe in Foes(c, centre, reach))
                        {
                            // Slots are handed out round-robin through a counter that keeps
                            // running. With 3 blades and 5 foes in one tick, slots 0,1,2,0,1 are
                            // used, so later foes take over slots. Every foe is still damaged.
                            int slot = next++ % count;
                            prey[slot] = foe;
                            dartAt[slot] = Time.time;
                            // Each tick deals 30% of amount. The knockback is the flattened
                            // direction from the centre, times 1.5.
                            Hurt(c, foe, c.amount * 0.3f, Fl(foe.mainRig.position - centre) * 1.5f, 0f);
                            MC_Redo.Slash(foe.mainRig.position, Fl(foe.mainRig.position - centre), col, 1f, MC_Redo.SlashStyle.Crescent);
                        }
                    }

                    yield return null;
                }

                // Blades still present after the loop get a fading glow before they are destroyed.
                // Blades already removed are skipped.
                for (int i = 0; i < count; i++)
                {
                    if (blades[i] != null)
                    {
                        MC_FxPlus.Glow(blades[i].transform.position, col, 0.8f, 0.2f, false);
                        Object.Destroy(blades[i]);
                    }
                }
            }

            /// <summary>
            /// Hovers a cluster of blades 12 units above an aim point, then drops them one by one.
            /// Each blade lands on a foe or a random spot in the area.
            /// </summary>
            internal static IEnumerator SwordRain(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.7f, 0.85f, 1f));
                // Up to 40 blades.
                int count = Mathf.Clamp(c.count, 1, 40);
                float radius = Mathf.Max(1f, c.radius);
                DataHandler target = MC_AnimeKit.Target(c, 40f);
                // With a target found within 40, the aim leads it by 0.6 s. Without one, the aim
                // is 6 units ahead of the caster.
                Vector3 aim = target != null ? Lead(target, 0.6f) : c.Pos + c.Forward * 6f;
                Vector3 ground = MC_PFx.Ground(aim);
                Vector3 sky = ground + Vector3.up * 12f;
                float windUp = Ch(c, 0.3f);
                // The telegraph lasts long enough to cover every drop. For example, windUp 0.3 and
                // 20 blades give 0.3 + 0.6 + 1.0 = 1.9 s.
                float span = windUp + 0.6f + count * 0.05f;

                MC_FxRework.Ring(sky, Vector3.down, col, 0.5f, radius * 1.2f, span);
                MC_FxPlus.Glow(sky, col, radius * 1.2f, span, false);
                MC_FxForms.Circle(ground, col, radius * 2f, span + 0.5f);

                GameObject[] blades = new GameObject[count];
                for (int i = 0; i < count; i++)
                {
                    Vector2 spread = Random.insideUnitCircle * radius;
                    blades[i] = LightBlade(col, 1.4f, true);
                    // Random scatter within the radius, plus up to half a unit of height jitter,
                    // so the cluster does not look flat.
                    blades[i].transform.position = sky + new Vector3(spread.x, Random.Range(-0.5f, 0.5f), spread.y);
                    blades[i].transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                    // Backstop lifetime. Plunge also schedules its own destroy after impact.
                    Object.Destroy(blades[i], span + 4f);
                }

                // Blades hang for the wind-up plus 0.2 s before the first drop.
                yield return new WaitForSeconds(windUp + 0.2f);

                for (int i = 0; i < count; i++)
                {
                    // A blade can already be gone if its timed destroy fired first.
                    if (blades[i] == null)
                    {
                        continue;
                    }

                    // Foes are queried again for each blade, so units that enter, leave or die
                    // between drops are taken into account.
                    List<DataHandler> foes = Foes(c, ground, radius);
                    Vector3 landing;
                    // With foes present there is a 70% chance to aim at one of them, leading by
                    // 0.15 s of rig velocity. Otherwise the blade lands at a random point in the
                    // circle.
                    if (foes.Count > 0 && Random.value < 0.7f)
                    {
                        DataHandler foe = foes[Random.Range(0, foes.Count)];
                        landing = MC_PFx.Ground(foe.mainRig.position + foe.mainRig.velocity * 0.15f);
                    }
                    else
                    {
                        Vector2 spot = Random.insideUnitCircle * radius;
                        landing = MC_PFx.Ground(ground + new Vector3(spot.x, 0f, spot.y));
                    }

                    // Each fall runs as its own coroutine on R. Drops overlap, and a fall finishes
                    // even after this loop has moved on.
                    MC_Redo.R.StartCoroutine(Plunge(c, blades[i], landing, col));
                    yield return new WaitForSeconds(0.05f);
                }
            }

            /// <summary>
            /// Drops one blade to the ground over about 0.3 s, then damages foes within 1.3 of the
            /// landing point and leaves the blade stuck in the ground for 1.2 s.
            /// </summary>
            private static IEnumerator Plunge(MC_AbilityCtx c, GameObject blade, Vector3 ground, Color col)
            {
                Vector3 top = blade.transform.position;
                // Resting point 0.84 units (1.4 × 0.6) above the ground, so part of the blade
                // stays visible above the surface.
                Vector3 stuck = ground + Vector3.up * 1.4f * 0.6f;
                // t grows by deltaTime / 0.3 each frame, and the position uses t², so the blade
                // speeds up as it falls. The loop also ends if the blade is destroyed.
                for (float t = 0f; t < 1f && blade != null; t += Time.deltaTime / 0.3f)
                {
                    blade.transform.position = Vector3.Lerp(top, stuck, t * t);
                    yield return null;
                }

                if (blade == null)
                {
                    yield break;
                }

                // Snaps to the exact end point, since the last t rarely lands on exactly 1.
                blade.transform.position = stuck;
                // Slight random tilt, so the stuck blades don't all stand perfectly vertical.
                blade.transform.rotation = Quaternion.LookRotation((Vector3.down + Random.insideUnitSphere * 0.15f).normalized, Vector3.forward);
                foreach (DataHandler foe in Foes(c, ground, 1.3f))
                {
                    // Full amount per blade, with no knockback. Several blades landing on the same
                    // foe each deal this.
                    Hurt(c, foe, c.amount, Vector3.zero, 1f);
                }

                MC_FxPlus.Glow(ground + Vector3.up * 0.3f, Color.white, 0.9f, 0.12f, true);
                MC_FxPlus.Shockwave(ground, 0.1f, 1.2f, col, 0.3f);
                MC_FxPlus.Streaks(ground + Vector3.up * 0.2f, col, 6, 6f, 0.25f, 0.06f, 0.5f);
                Object.Destroy(blade, 1.2f);
            }

            /// <summary>
            /// After an optional wind-up, heals every ally within the radius (minimum 2) by amount
            /// at a centre chosen by Centre(c, a).
            /// </summary>
            internal static IEnumerator HealBurst(MC_AbilityCtx c, AbAction a)
            {
                Color col = Col(c, new Color(0.45f, 1f, 0.55f));
                float radius = Mathf.Max(2f, c.radius);
                float windUp = Ch(c, 0.3f);
                if (windUp > 0f)
                {
                    MC_FxPlus.Glow(c.Pos + Vector3.up * 1.4f, col, 1.2f, windUp, false);
                    MC_Redo.R.StartCoroutine(MC_FxRework.Rising(c.data.mainRig.transform, col, windUp, true));
                    yield return new WaitForSeconds(windUp);
                }

                // The caster can die during the wind-up. In that case nothing is healed.
                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }

                Vector3 centre = Centre(c, a);
                Vector3 ground = MC_PFx.Ground(centre);
                MC_FxForms.Circle(ground, col, radius * 2f, 1.5f);
                MC_FxPlus.Pillar(ground, col, 0.8f, 6f, 0.7f);
                MC_FxPlus.Glow(centre, Color.white, 2.5f, 0.3f, true);
                MC_FxPlus.Shockwave(ground, 0.3f, radius, col, 0.6f);
                MC_FxPlus.Shockwave(ground, 0.3f, radius * 0.7f, new Color(1f, 1f, 0.9f, 0.7f), 0.4f);
                MC_Feel.PlayHit(MC_Element.Light, centre, 0.6f);

                // Every ally is healed, but only the first 12 get their own pillar, glow and
                // rising effect. shown++ compares before incrementing, so indices 0..11 pass.
                int shown = 0;
                foreach (DataHandler friend in Friends(c, centre, radius))
                {
                    MC_PFx.Heal(friend, c.amount);
                    if (shown++ < 12)
                    {
                        MC_FxPlus.Pillar(MC_PFx.Ground(friend.mainRig.position), col, 0.4f, 3f, 0.5f);
                        MC_FxPlus.Glow(friend.mainRig.position, col, 1.4f, 0.4f, false);
                        MC_Redo.R.StartCoroutine(MC_FxRework.Rising(friend.mainRig.transform, col, 0.8f, true));
                    }
                }
            }

            /// <summary>
            /// Buffs the caster for the duration with a rage entry and burning visuals, and pulses
            /// a small shockwave every 0.6 s while alive.
            /// </summary>
            internal static IEnumerator Rage(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.2f, 0.1f));
                float dur = Mathf.Max(0.5f, c.duration);
                float windUp = Ch(c, 0.25f);
                Transform body = c.data.mainRig.transform;
                if (windUp > 0f)
                {
                    MC_FxPlus.Glow(c.Pos, col, 1.5f, windUp, false);
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(body, col, windUp, 0.06f, 0.8f));
                    yield return new WaitForSeconds(windUp);
                }

                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }

                // The key includes the slot, so the same ability in different slots keeps separate
                // entries. For amount 50 the values are 1.25 and 0.5.
                MC_TimedBuff.For(c.data)?.Set("rage" + c.slot, 1f + c.amount / 200f, c.amount / 100f, 0f, dur);
                Vector3 feet = c.Feet;
                MC_HeroFx.Say(c.data, "RAAAGH!", col, 1f, 1f);
                MC_FxPlus.Shockwave(feet, 0.3f, 4f, col, 0.5f);
                MC_FxPlus.Glow(c.Pos, MC_FxPlus.Hot(col, 0.5f), 2.5f, 0.2f, true);
                MC_Waves.Ring(c.Pos, 4f, 0.45f, 0.15f);
                MC_Feel.Scar(feet, 1.2f, MC_Element.Fire);
                MC_CamShake.Shake(0.2f, 0.3f);
                MC_Vfx.HitStop(0.04f);
                // These effects are given the whole duration up front. The loop below only adds
                // pulses and stops early if the caster dies.
                MC_FxPlus.Flames(body, col, dur, 70f, 2.4f, 0.5f, 0.5f);
                MC_Vfx.GlowEyes(c.unit, col, dur);
                MC_Redo.R.StartCoroutine(MC_FxPlus.TintBody(c.unit, col, dur, 0.3f, 3f, 0.4f));
                MC_Feel.Haze(body, col, dur, 2f);

                float end = Time.time + dur;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    MC_FxPlus.Shockwave(c.Feet, 0.3f, 1.8f, new Color(col.r, col.g, col.b, 0.6f), 0.35f);
                    yield return new WaitForSeconds(0.6f);
                }
            }

            /// <summary>
            /// Casts a brief area dome, then gives each ally in the radius a timed "mc_shield" buff
            /// whose third value is amount / 100 clamped to 0..1.
            /// </summary>
            internal static IEnumerator ShieldAllies(MC_AbilityCtx c, AbAction a)
            {
                Color col = Col(c, new Color(0.45f, 0.75f, 1f));
                float radius = Mathf.Max(2f, c.radius);
                float dur = Mathf.Max(0.5f, c.duration);
                float windUp = Ch(c, 0.3f);
                if (windUp > 0f)
                {
                    MC_FxPlus.Glow(c.Pos, col, 1.5f, windUp, false);
                    MC_FxSwirl.Make(c.data.mainRig.transform, col, 0.6f, 1.4f, windUp, 3, 400f, default(Vector3));
                    yield return new WaitForSeconds(windUp);
                }

                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }

                Vector3 centre = Centre(c, a);
                Vector3 ground = MC_PFx.Ground(centre);
                // The area dome lasts 0.5 s and gets no end condition or anchor.
                MC_Redo.R.StartCoroutine(MC_FxPlus.Shield(ground, radius, 0.5f, col, null, null));
                MC_FxPlus.Glow(centre, Color.white, 2f, 0.25f, true);
                MC_FxPlus.Shockwave(ground, 0.3f, radius, col, 0.4f);
                MC_Feel.PlayHit(MC_Element.Light, centre, 0.5f);

                int shown = 0;
                foreach (DataHandler friend in Friends(c, centre, radius))
                {
                    // The shared key "mc_shield" means shields from different casters use the same
                    // entry on an ally. Amount 150 clamps to 1.
                    MC_TimedBuff.For(friend)?.Set("mc_shield", 1f, 0f, Mathf.Clamp01(c.amount / 100f), dur);
                    if (shown++ < 12)
                    {
                        // A per-iteration copy for the lambda, so each shield's end check looks at
                        // its own ally.
                        DataHandler ally = friend;
                        Transform rig = friend.mainRig.transform;
                        // The personal shield scales with the ally's height, clamped to 0.6..3. A
                        // scale of 2 gives size 2.2.
                        float size = 1.1f * Mathf.Clamp(rig.lossyScale.y, 0.6f, 3f);
                        MC_Redo.R.StartCoroutine(MC_FxPlus.Shield(MC_PFx.Ground(friend.mainRig.position), size, dur, col,
                            () => !MC_PFx.Alive(ally), rig));
                        MC_FxRework.Ring(friend.mainRig.position, Vector3.up, col, 0.2f, 1.4f, 0.3f);
                    }
                }
            }

            /// <summary>
            /// Rallies allies in the radius with a timed "mc_warcry" buff and status mark. Foes
            /// close to the caster get a short stun and a shove.
            /// </summary>
            internal static IEnumerator WarCry(MC_AbilityCtx c, AbAction a)
            {
                Color col = Col(c, new Color(1f, 0.6f, 0.15f));
                float radius = Mathf.Max(2f, c.radius);
                float dur = Mathf.Max(0.5f, c.duration);
                float windUp = Ch(c, 0.3f);
                if (windUp > 0f)
                {
                    MC_FxSwirl.Make(c.data.mainRig.transform, col, 1.6f, 0.4f, windUp, 3, 500f, default(Vector3));
                    MC_FxPlus.Glow(HeadPos(c.data), col, 1f, windUp, false);
                    yield return new WaitForSeconds(windUp);
                }

                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }

                Vector3 centre = Centre(c, a);
                Vector3 head = HeadPos(c.data);
                MC_HeroFx.Say(c.data, "HAAAAA!", col, 1.1f, 1f);
                // Three rings step forward from the head at 0.5, 1.2 and 1.9 units, each larger
                // and longer. The matching ground shockwaves reach 0.6, 0.85 and 1.1 × radius, and
                // the middle one is white.
                for (int i = 0; i < 3; i++)
                {
                    MC_FxRework.Ring(head + c.Forward * (0.5f + i * 0.7f), c.Forward, col, 0.3f + i * 0.3f, 2f + i * 0.8f, 0.35f + i * 0.08f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(centre), 0.3f, radius * (0.6f + i * 0.25f), i == 1 ? Color.white : col, 0.4f + i * 0.1f);
                }

                MC_Waves.Ring(head, radius, 0.5f, 0.2f);
                MC_CamShake.Shake(0.2f, 0.35f);

                int shown = 0;
                foreach (DataHandler friend in Friends(c, centre, radius))
                {
                    // Same formula as rage, under a shared key, so repeated war cries use one
                    // entry per ally.
                    MC_TimedBuff.For(friend)?.Set("mc_warcry", 1f + c.amount / 200f, c.amount / 100f, 0f, dur);
                    MC_StatusRunner.Mark(friend, dur, col);
                    if (shown++ < 12)
                    {
                        MC_FxPlus.Flames(friend.mainRig.transform, col, 0.8f, 60f, 2.2f, 0.45f, 0.45f);
                        MC_Vfx.GlowEyes(friend.unit, col, dur);
                    }
                }

                // The shove is centred on the caster's position, not on the chosen centre, and
                // only reaches 0.6 × radius.
                foreach (DataHandler foe in Foes(c, c.Pos, radius * 0.6f))
                {
                    // Stun lasts 0.5 s, with values 0.3 and -0.5.
                    MC_TimedBuff.For(foe)?.Set("mc_stun", 0.3f, -0.5f, 0f, 0.5f);
                    // Horizontal push, twice the flattened direction away from the caster.
                    MC_UnitOps.Impulse(foe, Fl(foe.mainRig.position - c.Pos) * 2f);
                }
            }

            /// <summary>
            /// Hides the caster's renderers for the duration and shows them again afterwards. If
            /// the caster is still alive, it reappears with a slash at the nearest enemy within
            /// 3.5.
            /// </summary>
            internal static IEnumerator Invisible(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.7f, 0.8f, 1f));
                float dur = Mathf.Max(0.5f, c.duration);
                // Without a unit there are no renderers to hide, so the ability does nothing.
                if (c.unit == null)
                {
                    yield break;
                }

                MC_FxRework.BlinkOut(c.data, col);
                MC_FxRework.Poof(c.Pos, 1f);
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, col, 0.8f);
                // The renderer list is gathered just before hiding, so ShowRenderers works on the
                // unit's current renderers.
                c.unit.GetAllRenderers();
                c.unit.ShowRenderers(false);
                MC_TimedBuff.For(c.data)?.Set("invisible", 1.3f, 0f, 0.5f, dur);
                MC_Feel.Haze(c.data.mainRig.transform, col, dur, 1.6f);

                float end = Time.time + dur;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    // Polling every 0.1 s is enough, since the loop only watches for the timer or
                    // death.
                    yield return new WaitForSeconds(0.1f);
                }

                if (c.unit == null)
                {
                    yield break;
                }

                // Renderers come back before the alive check, so a unit that dies while invisible
                // is not left hidden.
                c.unit.ShowRenderers(true);
                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }

                MC_FxRework.BlinkIn(c.data, col);
                DataHandler victim = MC_PQ.Nearest(c.Pos, 3.5f, true, c.Team, false, null);
                if (victim != null)
                {
                    MC_GameSwing.Toward(c.data, victim, 0.25f);
                    MC_Redo.Slash(victim.mainRig.position, Fl(victim.mainRig.position - c.Pos), col, 1.4f, MC_Redo.SlashStyle.Crescent);
                }
            }

            /// <summary>
            /// Channels a charge while rooted and upright. It feeds energy and hero charge each
            /// frame and raises effect intensity in three surges. Large damage ends it early.
            /// </summary>
            internal static IEnumerator PowerUp(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.85f, 0.4f));
                // Fixed at 0.5 s when WindOff holds; otherwise the duration clamped to 0.5..6 s.
                float secs = MC_AnimeKit.WindOff(c) ? 0.5f : Mathf.Clamp(c.duration, 0.5f, 6f);
                Transform body = c.data.mainRig.transform;
                // Root and upright last slightly longer than the channel, so they don't end a
                // frame before it.
                MC_AnimeKit.Root(c, secs + 0.05f);
                MC_StayUpright.For(c.data, secs + 0.3f);
                MC_TimedBuff.For(c.data)?.Set("mc_powerup" + c.slot, 1f, 0f, 0.5f, secs);
                MC_HeroFx.Say(c.data, "HAAAAAAAA!!", col, 1.1f, secs);
                MC_Redo.R.StartCoroutine(MC_HeroFx.Gather(body, col, secs, 1.1f));

                // Each frame adds deltaTime × perSec, so a full channel adds about clamp(secs /
                // 2.5, 0.3, 1) in total. secs 5 gives 1.0, while secs 0.5 gives 0.3 because 0.2 is
                // raised to the floor.
                float perSec = Mathf.Clamp(secs / 2.5f, 0.3f, 1f) / secs;
                float start = Time.time;
                float lastHp = c.data.health;
                int surge = 0;
                bool broken = false;
                while (Time.time < start + secs && MC_PFx.Alive(c.data))
                {
                    float elapsed = Time.time - start;
                    // Surges fire at 0, secs/3 and 2·secs/3 elapsed. Each adds flames, debris and
                    // a shockwave lasting the remaining time, stronger with the surge index. Only
                    // the third adds crackle and haze.
                    if (surge < 3 && elapsed >= secs * surge / 3f)
                    {
                        float left = secs - elapsed;
                        MC_FxPlus.Flames(body, surge == 2 ? MC_FxPlus.Hot(col, 0.4f) : col, left, 50f + 40f * surge,
                            2.2f + 0.6f * surge, 0.45f + 0.1f * surge, 0.5f + 0.08f * surge);
                        MC_Feel.RaiseDebris(c.Feet, 0.5f + 0.3f * surge, left, 6);
                        MC_FxPlus.Shockwave(c.Feet, 0.3f, 2f + surge, col, 0.4f);
                        if (surge == 2)
                        {
                            MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(body, MC_FxPlus.Hot(col, 0.5f), left, 0.1f, 1f));
                            MC_Feel.Haze(body, col, left, CrossMax);
                        }

                        MC_CamShake.Shake(0.05f + 0.05f * surge, 0.2f);
                        surge++;
                    }

                    // Compared against last frame's health, so the check is per frame and not
                    // cumulative. With maxHealth 500, losing more than 60 in one frame breaks the
                    // channel. Smaller hits spread over frames never do.
                    if (lastHp - c.data.health > c.data.maxHealth * 0.12f)
                    {
                        broken = true;
                        break;
                    }

                    lastHp = c.data.health;
                    if (c.host != null)
                    {
                        // Energy rises at amount / secs per second, about amount over a full
                        // channel, and is capped at 100.
                        c.host.energy = Mathf.Min(100f, c.host.energy + c.amount * Time.deltaTime / secs);
                    }

                    MC_HeroCore.AddCharge(c.data, Time.deltaTime * perSec);
                    yield return null;
                }

                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }

                Vector3 feet = c.Feet;
                // An interrupted channel gets only smoke and a label. The charge gained before the
                // break stays.
                if (broken)
                {
                    MC_FxRework.Smoke(feet + Vector3.up * 0.5f, new Color(0.5f, 0.5f, 0.5f, 0.6f), 0.4f, 1f, 30f);
                    MC_FloatText.Show(body, "INTERRUPTED", Color.grey);
                    yield break;
                }

                MC_FxPlus.Eruption(feet, col, 1.2f, true);
                MC_FxPlus.Shockwave(feet, 0.3f, 5f, col, 0.5f);
                MC_Waves.Ring(c.Pos, 5f, 0.5f, 0.2f);
                MC_CamShake.Shake(0.25f, 0.35f);
                // A completed channel pushes foes within 4 outward and up.
                foreach (DataHandler foe in Foes(c, c.Pos, 4f))
                {
                    MC_UnitOps.Impulse(foe, Fl(foe.mainRig.position - c.Pos) * 8f + Vector3.up * 3f);
                }

                // Shows the total charge reported by ChargeOf, not only what this channel added.
                int percent = Mathf.RoundToInt(MC_HeroCore.ChargeOf(c.data) * 100f);
                MC_FloatText.Show(body, "CHARGED " + percent + "%", col);
            }

            /// <summary>
            /// Runs synchronously. It raises the host's stage by one, up to 3, and applies that
            /// stage's permanent buff, a 20% max-health heal, effects and a knockback that scale
            /// with the stage.
            /// </summary>
            internal static void Ascend(MC_AbilityCtx c)
            {
                MC_UnitPowers host = c.host;
                // With no host, or a host already at stage 3, it returns before changing anything.
                if (host == null || host.stage >= 3)
                {
                    return;
                }

                // The increment comes first, so every value below uses the new stage, 1 to 3.
                host.stage++;
                int stage = host.stage;
                Color fallback;
                switch (stage)
                {
                    case 1:
                        fallback = new Color(1f, 0.85f, 0.2f);
                        break;
                    case 2:
                        fallback = new Color(1f, 0.95f, 0.5f);
                        break;
                    default:
                        fallback = new Color(1f, 0.6f, 0.1f);
                        break;
                }

                Color col = Col(c, fallback);
                float dur = Mathf.Max(1f, c.duration);
                // 99999 s works as a permanent entry under one key, so each stage replaces the
                // previous one. Stage 2 gives 1.3, 0.5 and 0.24. The cap of 0.6 is never reached
                // for stages up to 3.
                MC_TimedBuff.For(c.data)?.Set("mc_stage", 1f + 0.15f * stage, 0.25f * stage, Mathf.Min(0.6f, 0.12f * stage), 99999f);
                MC_PFx.Heal(c.data, c.data.maxHealth * 0.2f);

                Vector3 feet = c.Feet;
                Transform body = c.data.mainRig.transform;
                float size = 0.8f + 0.2f * stage;
                // One strike per stage: the first at the feet, the rest jittered within 1.2 units.
                for (int i = 0; i < stage; i++)
                {
                    Vector2 jitter = i == 0 ? Vector2.zero : Random.insideUnitCircle * 1.2f;
                    MC_FxRework.Strike(MC_PFx.Ground(feet + new Vector3(jitter.x, 0f, jitter.y)), col, size);
                }

                MC_FxPlus.Eruption(feet, col, 0.8f + 0.3f * stage, true);
                MC_FxForms.FormBurst(feet, body, col, size);
                MC_Feel.RaiseDebris(feet, 0.6f + 0.3f * stage, 1.5f, 8 + 4 * stage);
                if (stage == 3)
                {
                    MC_HeroFx.ImpactFrame(c.Pos, col, 1.3f);
                }

                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Simple(col, true, 0.7f + 0.25f * stage), dur);
                MC_Vfx.GlowEyes(c.unit, col, dur);
                MC_Banner.Show("STAGE " + stage, col);
                MC_CamShake.Shake(0.2f + 0.1f * stage, 0.4f);
                // The knockback radius is 3 + stage and the force is 6 + 2·stage. Stage 3 reaches
                // 6 units with force 12.
                foreach (DataHandler foe in Foes(c, c.Pos, 3f + stage))
                {
                    MC_UnitOps.Impulse(foe, Fl(foe.mainRig.position - c.Pos) * (6f + 2f * stage) + Vector3.up * 3f);
                }
            }

            /// <summary>
            /// After an optional rooted wind-up, puts the caster in a timed form. It sets
            /// host.formUntil, applies a stat buff, optionally grows the host, and can leave an
            /// exhaustion debuff when the form ends.
            /// </summary>
            internal static IEnumerator TimedForm(MC_AbilityCtx c)
            {
                float secs = Mathf.Max(1f, c.duration);
                // amount and radius are read as percentages, so radius here sets growth rather
                // than an area. Amount 50 gives power 0.5, and the buff values 1.2, 0.3 and 0.15.
                float power = Mathf.Max(0f, c.amount) / 100f;
                float grow = Mathf.Max(0f, c.radius) / 100f;
                Color col = Col(c, new Color(1f, 0.85f, 0.2f));
                Transform body = c.data.mainRig.transform;
                float windUp = Ch(c, 0.6f);
                if (windUp > 0f)
                {
                    MC_AnimeKit.Root(c, windUp);
                    MC_FxRework.Vortex(c.Pos, col, 3f, windUp, true);
                    MC_Redo.R.StartCoroutine(MC_HeroFx.Gather(body, col, windUp, 1.2f));
                    MC_FxPlus.Glow(c.Pos, col, 2.5f, windUp, false);
                    yield return new WaitForSeconds(windUp);
                }

                if (!MC_PFx.Alive(c.data))
                {
                    yield break;
                }

                Vector3 feet = c.Feet;
                // The form end time lives on the host, so other code reading formUntil sees the
                // form as active.
                c.host.formUntil = Time.time + secs;
                MC_Vfx.HitStop(0.06f);
                MC_FxPlus.Glow(c.Pos, Color.white, 5f, 0.3f, true);
                MC_FxForms.FormBurst(feet, body, col, 1.3f);
                MC_FxRework.Strike(feet, col, 1.2f);
                MC_FxPlus.Eruption(feet, col, 1.2f, true);
                MC_CamShake.Shake(0.3f, 0.4f);
                MC_Banner.Show("TRANSFORM", col);
                foreach (DataHandler foe in Foes(c, c.Pos, 4f))
                {
                    MC_UnitOps.Impulse(foe, Fl(foe.mainRig.position - c.Pos) * 8f + Vector3.up * 3f);
                }

                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Simple(col, true, 1.2f), secs);
                MC_Vfx.GlowEyes(c.unit, col, secs);
                MC_FxPlus.Flames(body, col, secs, 45f, CrossMax, 0.5f, 0.5f);
                // Growth is skipped when it is under 1% or when the host is already giant. Radius
                // 30 scales the host to 1.3 for the form.
                if (grow > 0.01f && !c.host.giant)
                {
                    c.host.StartCoroutine(c.host.Giant(1f + grow, secs));
                }

                MC_TimedBuff.For(c.data)?.Set("mc_anime_" + c.slot, 1f + power * 0.4f, power * 0.6f, Mathf.Min(0.5f, power * 0.3f), secs);

                float end = Time.time + secs;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    yield return new WaitForSeconds(0.25f);
                }

                // Cleared only if no later cast has pushed formUntil beyond now + 0.1 s, so an
                // overlapping form is not cut short by the earlier one ending.
                if (c.host != null && c.host.formUntil <= Time.time + 0.1f)
                {
                    c.host.formUntil = 0f;
                }

                // count is used as the exhaustion length in seconds. Zero or a negative count
                // skips the debuff.
                if (MC_PFx.Alive(c.data) && c.count > 0)
                {
                    MC_TimedBuff.For(c.data)?.Set("mc_tired", 0.6f, -0.4f, 0f, c.count);
                    MC_FxRework.Steam(c.Feet, 1f, 1.5f);
                    MC_FloatText.Show(c.data.mainRig.transform, "EXHAUSTED", new Color(0.7f, 0.7f, 0.7f));
                }
            }
        }
    }
}
