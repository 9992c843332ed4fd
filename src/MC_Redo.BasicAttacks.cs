/*
 * Combat abilities for units, each run as a coroutine that reads its settings (position, team,
 * radius, amount, duration, count, slot) from an MC_AbilityCtx. Most entries follow the same
 * order: pick a target or centre, play a build-up, wait, check again that the caster and target
 * are still alive, then deal damage through Hurt with knockback and play the impact effects.
 * Longer effects that must overlap the caller, such as each slam wave, body tint and crackle, are
 * started as separate coroutines on MC_Redo.R. Volley's projectile choice and aimed shots come
 * from the two shared helpers at the top, and fallbackArrow caches the arrow found by a name
 * search of the projectile list.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameEngine;
using GarneNo.Database;
using GarneNo.Database.Data;
using ContentUpdate;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Basic
        {
            // --- shared pieces ----------------------------------------------------------------------------------

            // The chosen projectile, else the unit's own weapon's, failing that any arrow, so Volley never fires nothing.
            private static GameObject VolleyProjectile(MC_AbilityCtx c)
            {
                // The first choice is the projectile item stored under the context's "projectile"
                // setting, converted to a GameObject.
                GameObject go = MC_UnitOps.AsGameObject(MC_UnitPowerStore.ItemById(c.S("projectile"), AssetType.Projectile));
                if (go == null && c.unit != null)
                {
                    // GetComponentInChildren searches the whole unit hierarchy, so a bow held by a
                    // child object also counts.
                    var rw = c.unit.GetComponentInChildren<RangeWeapon>();
                    if (rw != null) go = rw.ObjectToSpawn;
                }
                if (go == null)
                {
                    // The name scan stops at the first match and keeps it in fallbackArrow, so
                    // later calls skip the scan; if no projectile name contains "arrow", the scan
                    // repeats on every call and the method returns null.
                    if (fallbackArrow == null && MC_DatabaseMaster._instance != null)
                        foreach (GameObject p in MC_DatabaseMaster._instance.GetGameObjList("Projectiles"))
                            if (p != null && p.name.ToLowerInvariant().Contains("arrow")) { fallbackArrow = p; break; }
                    go = fallbackArrow;
                }
                return go;
            }

            // One bolt, visibly arcing. Flight time is used to lead a moving target.
            private static void FireOne(MC_AbilityCtx c, GameObject proj, Vector3 from, Vector3 aimAt, DataHandler t, float yaw, Color col)
            {
                var mt = proj.GetComponent<MoveTransform>();
                // Speed comes from the projectile's own impulse when that is above 1, otherwise
                // 40; gravity is never negative and defaults to 15 when there is no MoveTransform.
                float spd = mt != null && mt.selfImpulse.magnitude > 1f ? mt.selfImpulse.magnitude : 40f, grav = mt != null ? Mathf.Max(0f, mt.gravity) : 15f;
                // Flight time is estimated as straight distance over speed: a target 20 away at
                // speed 40 is aimed at where it will be in 0.5 s.
                if (t != null) aimAt = Lead(t, (aimAt - from).magnitude / spd);
                Vector3 flat = aimAt - from; flat.y = 0f;
                // Uses the ballistic range relation sin(2θ) = g·d/v²: with g 15, d 40, v 40, x is
                // 0.375 and the low angle is about 11°. When x reaches 1 the target is out of
                // range at this speed, and a fixed 40° lob is used.
                float x = grav * flat.magnitude / (spd * spd), dip = x < 1f ? 0.5f * Mathf.Asin(x) * Mathf.Rad2Deg : 40f;
                // Height difference adjusts the angle: a shooter 2 above a target 10 away aims
                // about 11.3° lower. The Max(1) keeps the slope finite when the target is almost
                // straight below.
                dip -= Mathf.Atan2(from.y - aimAt.y, Mathf.Max(1f, flat.magnitude)) * Mathf.Rad2Deg;
                // Yaw spreads the shot around world up after facing the flat direction, and the
                // negative X rotation then tilts the nose up by dip.
                Quaternion rot = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.LookRotation(Fl(flat)) * Quaternion.Euler(-dip, 0f, 0f);
                GameObject shot = UnityEngine.Object.Instantiate<GameObject>(proj, from, rot);
                // The spawned copy is given the caster's team and spawner, reusing a TeamHolder if
                // the prefab already has one.
                var th = shot.GetComponent<TeamHolder>() ?? shot.AddComponent<TeamHolder>(); th.team = c.Team; th.spawner = c.unit != null ? c.unit.gameObject : null;
                MC_Vfx.Trail(shot.transform, col, 0.14f, 0.22f, 3f);
                // Every shot is removed after 12 s, hit or miss.
                UnityEngine.Object.Destroy(shot, 12f);
            }

            // =========================================================================================== BASIC ===

            // Spinning blades that keep hurting whatever comes close, with a set piece at the end.
            internal static IEnumerator Whirlwind(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.85f, 0.92f, 1f));
                // Duration and radius have floors of 0.3 s and 1.2 so a zero setting still spins
                // and reaches something.
                float time = Mathf.Max(0.3f, c.duration), r = Mathf.Max(1.2f, c.radius);
                // Keeps the unit upright 0.3 s past the spin so the finishing slash is covered
                // too.
                MC_StayUpright.For(c.data, time + 0.3f);
                MC_FxSwirl.Make(c.data.mainRig.transform, col, r * 0.6f, r, time, 5, 720f);
                // Timers run on the coroutine's own clock built from deltaTime; n counts hits over
                // the whole spin, so only the first 12 hits get impact effects.
                float t = 0f, nextSlash = 0f, nextHit = 0f; int n = 0;
                while (t < time && MC_PFx.Alive(c.data))
                {
                    Vector3 me = c.Pos;
                    // The spin is set again every frame, so physics cannot slow it down.
                    c.data.mainRig.angularVelocity = Vector3.up * 18f;
                    if (t >= nextSlash) { nextSlash = t + 0.11f; Slash(me + Vector3.up * UnityEngine.Random.Range(-0.4f, 0.6f), UnityEngine.Random.onUnitSphere, col, r, SlashStyle.Spin); }
                    if (t >= nextHit)
                    {
                        // Damage ticks every 0.3 s: a 1.5 s spin ticks at 0, 0.3, 0.6, 0.9 and
                        // 1.2.
                        nextHit = t + 0.3f;
                        foreach (DataHandler foe in Foes(c, me, r))
                        {
                            Vector3 from = Fl(foe.mainRig.position - me), side = Vector3.Cross(Vector3.up, from);
                            // Knockback is mostly sideways to the spin with a smaller outward
                            // part, so foes are flung round rather than straight away.
                            Hurt(c, foe, c.amount, side * 3f + from * 1.5f, 1.2f);
                            if (n++ < 12) Impact(foe.mainRig.position, col, 0.5f, ImpactStyle.Blunt);
                        }
                        // Foes in the ring between r and 2.2r are pulled inward toward the blades;
                        // those already inside r are skipped here.
                        foreach (DataHandler foe in Foes(c, me, r * 2.2f)) if (FlatDist(foe.mainRig.position, me) > r) MC_UnitOps.Impulse(foe, Fl(me - foe.mainRig.position) * 2.5f);
                        MC_FxPlus.Shockwave(MC_PFx.Ground(me), 0.3f, r * 1.1f, Dust, 0.3f);
                    }
                    DataHandler near = MC_PQ.Nearest(me, 12f, true, c.Team, false, null);
                    // While spinning, the caster drifts toward the nearest unit within 12 that
                    // MC_PQ.Nearest returns, until it is within 0.6 of the radius.
                    if (near != null && FlatDist(near.mainRig.position, me) > r * 0.6f) MC_PFx.Push(c.data, Fl(near.mainRig.position - me) * 30f);
                    t += Time.deltaTime; yield return null;
                }
                // The finisher only plays if the caster survived the whole spin.
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 end = c.Pos;
                Slash(end, c.Forward, MC_FxPlus.Hot(col, 0.5f), r * 1.4f, SlashStyle.Spin);
                MC_FxPlus.Shockwave(MC_PFx.Ground(end), 0.3f, r * 1.6f, col, 0.4f);
                MC_CamShake.Shake(0.15f, 0.25f);
                // The finishing burst hits at 1.3 times the radius for double damage.
                foreach (DataHandler foe in Foes(c, end, r * 1.3f)) Hurt(c, foe, c.amount * 2f, Fl(foe.mainRig.position - end) * 9f, 4f);
            }

            // One foe under the health threshold, the weakest if none is picked, finished off.
            internal static IEnumerator Execute(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.9f, 0.05f, 0.10f));
                DataHandler victim = null;
                DataHandler chosen = Pick(c, c.radius);
                // amount is a health percentage to compare with Pct. A picked foe under it is used
                // as is; otherwise the scan lowers the limit to each match so the lowest
                // percentage wins. With amount 30 and foes at 25% and 10%, the limit drops to 25,
                // then 10, and the 10% foe is chosen.
                if (chosen != null && Pct(chosen) <= c.amount) victim = chosen;
                else { float limit = c.amount; foreach (DataHandler foe in Foes(c, c.Pos, c.radius)) if (Pct(foe) <= limit) { limit = Pct(foe); victim = foe; } }
                // With no foe under the threshold the ability ends with no effects at all.
                if (victim == null) yield break;
                float build = Ch(c, 0.3f);
                Vector3 vp = victim.mainRig.position;
                MC_FxPlus.Glow(vp + Vector3.up * 0.4f, Color.white, 1.3f, 0.2f, true);
                MC_FxRework.Ring(MC_PFx.Ground(vp) + Vector3.up * 0.05f, Vector3.up, col, 1.8f, 0.3f, build + 0.15f);
                MC_Vfx.GlowEyes(c.unit, col, build + 0.8f);
                if (build > 0f) yield return new WaitForSeconds(build);
                // The wind-up may outlast either unit, so both are checked again before the
                // strike.
                if (!MC_PFx.Alive(victim) || !MC_PFx.Alive(c.data)) yield break;
                Vector3 tp = victim.mainRig.position, from = Fl(tp - c.Pos), me = c.Pos;
                // The landing spot is 1.3 short of the target along the flat approach, at the
                // caster's own height; the dash only happens if it is more than 1.5 away.
                Vector3 dest = tp - from * 1.3f; dest.y = me.y;
                if ((dest - me).magnitude > 1.5f) { Streak(me, dest, col, 1f); MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(me, dest - me)); }
                MC_Vfx.HitStop(0.10f); MC_HeroFx.ImpactFrame(tp, col, 1.2f);
                Slash(tp, from, col, CrossMax, SlashStyle.Cleave); Impact(tp, col, 1.4f, ImpactStyle.Dark); MC_SeriesLook.Blood(tp, 1.2f);
                MC_CamShake.Shake(0.20f, 0.30f);
                // Damage of current health plus 99999 is meant to exceed whatever health is left.
                Hurt(c, victim, victim.health + 99999f, from * 4f, 2f);
                MC_FloatText.Show(victim.mainRig.transform, "EXECUTED", col);
            }

            /// <summary>
            /// Current health as 0–100 of max health, with a max of 0 or less treated as 1: 45 of
            /// 150 gives 30.
            /// </summary>
            private static float Pct(DataHandler d) { return d.health / (d.maxHealth > 0f ? d.maxHealth : 1f) * 100f; }

            // A fuse that swells and blinks, then a blast that takes the unit down with the foes around it.
            internal static IEnumerator SelfDestruct(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.50f, 0.15f));
                // p is set before the fuse so the blast has a position even if the unit is gone by
                // then.
                float r = Mathf.Max(2f, c.radius); Vector3 p = c.Pos;
                // A unit that is already dead skips the fuse and blows up at once.
                float fuse = MC_PFx.Alive(c.data) ? Ch(c, 1.1f) : 0f;
                if (fuse > 0f)
                {
                    // The buff key includes the slot, so two self-destruct slots keep separate
                    // entries.
                    MC_TimedBuff.For(c.data)?.Set("mc_fuse" + c.slot, 1.35f, 0f, 0f, fuse + 0.2f);
                    MC_Redo.R.StartCoroutine(MC_FxPlus.TintBody(c.unit, col, fuse, 0.6f, 6f, 0.8f));
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(c.data.mainRig.transform, MC_FxPlus.Hot(col, 0.5f), fuse, 0.06f, 0.8f));
                    float t0 = Time.time, nextBlink = 0f;
                    while (Time.time < t0 + fuse && MC_PFx.Alive(c.data))
                    {
                        // f runs from 0 to 1 over the fuse; the blink gap shrinks from 0.3 to 0.05
                        // s, 0.175 s at halfway, and blinks turn white after 60%.
                        float f = (Time.time - t0) / fuse;
                        p = c.Pos;
                        if (Time.time >= nextBlink) { nextBlink = Time.time + Mathf.Lerp(0.3f, 0.05f, f); MC_FxPlus.Glow(p, f > 0.6f ? Color.white : col, 1.2f + f * 1.6f, 0.1f, true); }
                        yield return null;
                    }
                }
                // The latest position is used while the rig still exists, otherwise the last
                // position tracked during the fuse.
                if (c.data != null && c.data.mainRig != null) p = c.Pos;
                Vector3 g = MC_PFx.Ground(p);
                MC_Vfx.HitStop(0.08f); MC_HeroFx.ImpactFrame(p, col, 1.5f);
                MC_FxPlus.Glow(p, Color.white, r * 1.6f, 0.25f, true); MC_Fx3.Fireball(p, r, col);
                MC_FxPlus.Pillar(g, col, r * 0.35f, r * 2.5f, 0.8f); MC_FxRework.Smoke(g + Vector3.up * r * 2f, new Color(0.18f, 0.15f, 0.13f, 0.8f), 1.5f, r * 0.8f, 50f);
                MC_FxPlus.Shockwave(g, 0.5f, r * 1.6f, col, 0.6f); MC_FxPlus.Shockwave(g, 0.5f, r * 2.2f, new Color(1f, 0.95f, 0.85f, 0.6f), 0.4f); MC_Waves.Ring(p, r * 2f, 0.6f, 0.3f);
                MC_Vfx.Crater(g, r * 0.5f); MC_Feel.Scar(g, r * 0.7f, MC_Element.Fire); MC_Feel.RaiseDebris(g, 1f, 1.2f, 14); MC_Feel.PlayBass(p);
                MC_CamShake.Shake(0.6f, 0.6f);
                foreach (DataHandler foe in Foes(c, p, r))
                {
                    // Falloff is linear from the centre to the edge: with r 4, a foe 2 away gets
                    // fall 0.5, so 0.8 times amount, knockback 17 and 7.5 for the last argument.
                    float fall = 1f - Mathf.Clamp01(FlatDist(foe.mainRig.position, p) / r);
                    Hurt(c, foe, c.amount * (0.6f + 0.4f * fall), Fl(foe.mainRig.position - p) * (10f + fall * 14f), 5f + fall * 5f);
                }
                // The caster is killed only after the foes are damaged, and only if it is not
                // already dead.
                if (c.data != null && !c.data.Dead && c.data.healthHandler != null) c.data.healthHandler.TakeDamage(c.data.health + 99999f, Vector3.up);
            }

            // A glob lobbed in an arc at a foe, then a lingering poison patch where it lands.
            internal static IEnumerator PoisonCloud(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.45f, 0.9f, 0.2f));
                float r = Mathf.Max(1.5f, c.radius), dur = Mathf.Max(0.5f, c.duration);
                // Pick may return nothing; the glob is then thrown straight ahead.
                DataHandler target = Pick(c, 40f);
                float build = Ch(c, 0.25f);
                if (build > 0f) { MC_FxPlus.Glow(c.Pos + Vector3.up * 0.6f + c.Forward * 0.4f, col, 1f, build, false); yield return new WaitForSeconds(build); }
                if (!MC_PFx.Alive(c.data)) yield break;

                Vector3 from = c.Pos + Vector3.up * 0.8f;
                // Without a living target the glob lands 6 ahead of the caster.
                Vector3 to = MC_PFx.Alive(target) ? target.mainRig.position : (c.Pos + c.Forward * 6f);
                // Flight time is flat distance at 14 per second, kept to 0.35–0.9 s: 7 away gives
                // 0.5 s.
                float flat = FlatDist(to, from); float flight = Mathf.Clamp(flat / 14f, 0.35f, 0.9f);
                // The landing point moves to the predicted position, but flat, flight and arc
                // height keep the distance measured before leading.
                if (MC_PFx.Alive(target)) to = Lead(target, flight);
                Vector3 ground = MC_PFx.Ground(to);
                // Arc height grows with distance: 10 away gives a 3 high arc.
                float arcH = 1.5f + flat * 0.15f;
                GameObject glob = MC_Vfx.Orb(col, 0.45f, true);
                float nextDrip = 0f;
                for (float t = 0f; t < flight; t += Time.deltaTime)
                {
                    float a = t / flight;
                    // 4·arcH·a(1−a) adds a parabola to the straight line from hand to ground that
                    // peaks at arcH halfway, a = 0.5.
                    Vector3 at = Vector3.Lerp(from, ground, a) + Vector3.up * (4f * arcH * a * (1f - a));
                    if (glob != null) glob.transform.position = at;
                    if (t >= nextDrip) { nextDrip = t + 0.05f; MC_Vfx.Burst(at, col, 2, 0.5f, 0.15f, 0.5f, 1f, 0.05f); }
                    yield return null;
                }
                if (glob != null) UnityEngine.Object.Destroy(glob);

                MC_FxPlus.Glow(ground + Vector3.up * 0.4f, col, 2.5f, 0.3f, false); MC_FxPlus.Shockwave(ground, 0.2f, r * 1.1f, col, 0.45f);
                MC_Vfx.Burst(ground + Vector3.up * 0.3f, col, 40, 6f, 0.3f, 0.6f, 1f, 0.3f); MC_FxRework.PoisonFx(ground, r, dur, col);
                MC_FxRework.Smoke(ground + Vector3.up * 0.8f, new Color(col.r * 0.35f, col.g * 0.5f, col.b * 0.25f, 0.6f), dur, r * 0.6f, 20f);
                UnitEffectBase eff = Effect(c, "poison", "acid");
                // The patch sits on the landing ground point and applies amount with the effect
                // found by the "poison" or "acid" lookup.
                MC_ZoneRunner.Create(ground, r, dur, c.amount, 0f, eff, null, c.Team, true, c.unit, col);
            }

            // --- shared pieces for the basic row --------------------------------------------------------------

            private static Vector3 HeadPos(DataHandler d) { return d.head != null ? d.head.position : d.mainRig.transform.position; }

            // Ends a hover at once.
            private static void Drop(DataHandler d) { if (d != null && d.unit != null) { MC_Hover h = d.unit.GetComponent<MC_Hover>(); if (h != null) h.until = 0f; } }

            // Jump, slam down, then send out a run of expanding shockwaves.
            internal static IEnumerator SlamWaves(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.9f, 0.75f, 0.5f));
                // Waves are limited to 1–6, and reach has a floor of 2.
                float reach = Mathf.Max(2f, c.radius); int n = Mathf.Clamp(c.count, 1, 6);
                MC_StayUpright.For(c.data, 1.2f);
                MC_UnitOps.Impulse(c.data, Vector3.up * 9f);
                // The rise lasts at most 0.45 s but ends early after 0.2 s once the unit starts
                // falling.
                float t0 = Time.time; while (Time.time < t0 + 0.45f && MC_PFx.Alive(c.data)) { if (Time.time > t0 + 0.2f && c.data.mainRig.velocity.y < 0f) break; yield return null; }
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_UnitOps.Impulse(c.data, Vector3.down * 22f);
                // The dive ends when the unit is under 1.3 above the ground or after 0.35 s,
                // whichever comes first.
                t0 = Time.time; while (Time.time < t0 + 0.35f && MC_PFx.Alive(c.data) && Height(c) > 1.3f) yield return null;
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 g = c.Feet;
                Impact(g + Vector3.up * 0.3f, col, 1.5f, ImpactStyle.Ground);
                MC_HeroFx.Crater(g, 1.6f, col); MC_Feel.PlayBass(g); MC_CamShake.Shake(0.35f, 0.4f); MC_Vfx.HitStop(0.05f);
                Color hot = MC_FxPlus.Hot(col, 0.4f);
                // Waves start 0.28 s apart as separate coroutines, so each 0.8 s wave overlaps the
                // next; colours alternate.
                for (int i = 0; i < n; i++) { MC_Redo.R.StartCoroutine(SlamWave(c, g, i % 2 == 0 ? col : hot, reach)); yield return new WaitForSeconds(0.28f); }
            }

            private static IEnumerator SlamWave(MC_AbilityCtx c, Vector3 g, Color col, float reach)
            {
                MC_FxPlus.Shockwave(g, 0.5f, reach, col, 0.8f); MC_FxPlus.Shockwave(g, 0.5f, reach * 1.05f, Dust, 0.85f);
                // Each wave has its own hit set, so a foe is hurt at most once per wave but may be
                // hit by every wave.
                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                float nextRock = 0f;
                for (float t = 0f; t < 0.8f; t += Time.deltaTime)
                {
                    // The ring grows from 0.5 to reach over 0.8 s.
                    float r = Mathf.Lerp(0.5f, reach, t / 0.8f);
                    if (t >= nextRock) { nextRock = t + 0.08f; for (int j = 0; j < 2; j++) MC_Fx3.RockSpike(MC_PFx.Ground(g + Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up) * Vector3.forward * r), UnityEngine.Random.Range(0.5f, 1f), 0.35f, 0.6f); }
                    // Only foes in a band 0.8 either side of the ring edge are hit: at r 3 that is
                    // flat distances 2.2 to 3.8.
                    foreach (DataHandler foe in Foes(c, g, r + 0.8f)) if (FlatDist(foe.mainRig.position, g) >= r - 0.8f && hit.Add(foe)) Hurt(c, foe, c.amount, Fl(foe.mainRig.position - g) * 5f, 7f);
                    yield return null;
                }
            }

            // Launch them, chase after and hit them again and again mid air, bring them down hard.
            internal static IEnumerator Launcher(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.7f, 0.3f)), hot = MC_FxPlus.Hot(col, 0.5f);
                // The target search reaches 4 beyond the set radius.
                DataHandler t = MC_AnimeKit.Target(c, c.radius + 4f);
                if (t == null) yield break;
                Vector3 me = c.Pos, dir = Fl(t.mainRig.position - me);
                // If the target is more than 2 away, the caster dashes to 1.2 short of it at its
                // own height.
                if (FlatDist(t.mainRig.position, me) > 2f) { Vector3 near = t.mainRig.position - dir * 1.2f; near.y = me.y; Streak(me, near, col, 0.8f); MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(me, near - me)); }
                // The opening hit has no knockback, so the Launch impulse alone sets the rise.
                Hurt(c, t, c.amount, Vector3.zero, 0f);
                Launch(t, Vector3.up * 13f);
                Slash(t.mainRig.position, dir, col, 1.8f, SlashStyle.Cleave); Impact(t.mainRig.position, col, 0.8f, ImpactStyle.Blunt);
                MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.2f, 2.2f, Dust, 0.35f);
                MC_Vfx.Trail(t.mainRig.transform, col, 0.4f, 0.25f, 0.6f);
                yield return new WaitForSeconds(0.28f);
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;

                int hits = Mathf.Clamp(c.count, 1, 20);
                // Both hover for 0.2 + hits·0.1 + 0.4 s, so 5 hits give 1.1 s, longer than the 0.1
                // s gaps of the combo.
                MC_Hover.For(t, 0.2f + hits * 0.1f + 0.4f); MC_Hover.For(c.data, 0.2f + hits * 0.1f + 0.4f);
                MC_StayUpright.For(c.data, hits * 0.1f + 1f);
                for (int i = 0; i < hits && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
                {
                    Vector3 a = t.mainRig.position, side = Vector3.Cross(Vector3.up, dir) * (i % 2 == 0 ? 0.4f : -0.4f);
                    // The caster is moved beside the target before each hit, alternating 0.4 left
                    // and right.
                    MC_UnitOps.Move(c.data, a - dir * 1.1f + side - c.Pos);
                    Hurt(c, t, c.amount, dir * 0.5f, 0f);
                    // Every third hit from the first is a thrust and the others are cleaves; the
                    // angle varies up to 50° either way.
                    Slash(a, Quaternion.AngleAxis(UnityEngine.Random.Range(-50f, 50f), Vector3.up) * dir, i % 2 == 0 ? col : hot, 1.3f, i % 3 == 0 ? SlashStyle.Thrust : SlashStyle.Cleave);
                    if (i % 2 == 0) Impact(a, col, 0.5f, ImpactStyle.Blunt);
                    if (i % 3 == 2) MC_CamShake.Shake(0.08f, 0.1f);
                    MC_Vfx.HitStop(0.02f);
                    yield return new WaitForSeconds(0.10f);
                }
                // The caster's hover ends first; if either unit died, the target's hover is ended
                // too so it is not left floating.
                Drop(c.data);
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) { Drop(t); yield break; }
                Vector3 top = t.mainRig.position;
                // The caster is placed just above and behind the target for the downward spike.
                MC_UnitOps.Move(c.data, top + Vector3.up * 1.3f - dir * 0.3f - c.Pos);
                Drop(t);
                Slash(top, dir, hot, 2.2f, SlashStyle.Cleave); Impact(top, hot, 1f, ImpactStyle.Energy);
                Launch(t, Vector3.down * 30f);
                MC_Vfx.Trail(t.mainRig.transform, hot, 0.5f, 0.2f, 0.6f);
                float t0 = Time.time;
                while (Time.time < t0 + 0.6f && MC_PFx.Alive(t) && t.mainRig.position.y - MC_PFx.Ground(t.mainRig.position).y > 1.2f) yield return null;
                // Only a missing rig stops the landing, so the ground blow still happens if the
                // target died while falling.
                if (t == null || t.mainRig == null) yield break;
                Vector3 g = MC_PFx.Ground(t.mainRig.position);
                Hurt(c, t, c.amount * 2f, Vector3.zero, 0f);
                // Other foes within 2.5 of the landing get the base amount and knockback; the
                // target itself got double just above.
                foreach (DataHandler o in Foes(c, g, 2.5f)) if (o != t) Hurt(c, o, c.amount, Fl(o.mainRig.position - g) * 6f, 4f);
                Impact(g + Vector3.up * 0.3f, col, 1.4f, ImpactStyle.Ground);
                MC_HeroFx.Crater(g, 1.6f, col); Debris(g, col, 1.2f);
                MC_CamShake.Shake(0.30f, 0.30f); MC_Vfx.HitStop(0.06f);
            }

            // --- statuses -------------------------------------------------------------------------------------

            // A burst of dread: foes nearby are feared and knocked back.
            internal static IEnumerator Fear(MC_AbilityCtx c, AbAction a)
            {
                Color col = Col(c, new Color(0.55f, 0.2f, 0.8f)), dark = new Color(0.05f, 0.02f, 0.08f, 0.9f);
                float r = Mathf.Max(2f, c.radius), dur = Mathf.Max(0.3f, c.duration);
                float build = Ch(c, 0.35f);
                MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.15f, 0.2f), build + 1f);
                // The vortex, smoke and wait only happen when there is a wind-up.
                if (build > 0f) { MC_FxRework.Vortex(c.Pos, dark, 2.5f, build); MC_FxRework.Smoke(c.Feet + Vector3.up * 0.3f, new Color(0.05f, 0.02f, 0.08f, 0.6f), build, 1.2f, 40f); yield return new WaitForSeconds(build); }
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 at = Centre(c, a), g = MC_PFx.Ground(at);
                // The dark ring is drawn slightly wider than the coloured one, with both centred
                // on the ground below the chosen centre.
                MC_FxPlus.Glow(at, dark, r * 0.9f, 0.5f, false); MC_FxPlus.Shockwave(g, 0.3f, r * 1.1f, dark, 0.6f); MC_FxPlus.Shockwave(g, 0.3f, r, col, 0.45f); MC_Waves.Ring(at, r, 0.6f, 0.25f);
                MC_FxRework.Smoke(g + Vector3.up * 0.3f, new Color(0.08f, 0.03f, 0.12f, 0.6f), 0.6f, r * 0.7f, 60f);
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, col, 0.6f);
                MC_Feel.PlayHit(MC_Element.Death, at, 0.8f); MC_CamShake.Shake(0.15f, 0.3f);
                int n = 0;
                foreach (DataHandler f in Foes(c, at, r))
                {
                    // Fear lasts dur, with a 0.3 s floor, from the burst centre.
                    MC_StatusRunner.Apply(f, MC_StatusRunner.Kind.Fear, dur, 0f, at, col, Team.Red);
                    // Each foe is pushed away from the centre and slightly up.
                    MC_UnitOps.Impulse(f, Fl(f.mainRig.position - at) * 4f + Vector3.up * 1.5f);
                    // Only the first 10 foes get the head glow and puffs.
                    if (n++ < 10)
                    {
                        MC_FxPlus.Glow(HeadPos(f) + Vector3.up * 0.5f, col, 0.8f, 0.3f, true);
                        MC_FxPlus.Puffs(f.mainRig.transform, new Color(0.06f, 0.02f, 0.1f, 0.45f), dur, 8f, 0.5f, 1f);
                    }
                }
            }

            // Foes frozen in an ice cluster that shatters when it wears off.
            internal static IEnumerator Freeze(MC_AbilityCtx c, AbAction a)
            {
                Color ice = Col(c, new Color(0.6f, 0.9f, 1f));
                float r = Mathf.Max(2f, c.radius), dur = Mathf.Max(0.3f, c.duration);
                float build = Ch(c, 0.3f);
                if (build > 0f) { MC_FxRework.Smoke(c.Feet + Vector3.up * 0.2f, new Color(0.85f, 0.95f, 1f, 0.5f), build, 1.2f, 40f); MC_FxPlus.Glow(c.Pos, ice, 1.5f, build, false); yield return new WaitForSeconds(build); }
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 at = Centre(c, a), g = MC_PFx.Ground(at);
                MC_FxRework.FrostWave(g, r); MC_FxPlus.Glow(at, Color.white, 3f, 0.25f, true); MC_FxPlus.Shockwave(g, 0.3f, r * 1.1f, ice, 0.5f); MC_Waves.Ring(at, r, 0.45f, 0.12f);
                MC_Feel.PlayHit(MC_Element.Ice, at, 0.9f); MC_CamShake.Shake(0.12f, 0.25f);
                int n = 0;
                foreach (DataHandler f in Foes(c, at, r))
                {
                    MC_StatusRunner.Apply(f, MC_StatusRunner.Kind.Freeze, dur, 0f, at, ice, Team.Red);
                    // Only the first 12 frozen foes get an ice cluster and a shatter.
                    if (n++ < 12)
                    {
                        // Cluster size follows body height, kept between 0.6 and 2.5: a scale of 3
                        // is treated as 2.5 and gives a 2.25 cluster.
                        float k = Mathf.Clamp(f.mainRig.transform.lossyScale.y, 0.6f, 2.5f);
                        // n is already incremented, so clusters appear in a stagger of 0.03 s,
                        // 0.06 s and so on.
                        MC_Fx3.IceCluster(MC_PFx.Ground(f.mainRig.position), 0.9f * k, dur, n * 0.03f);
                        DataHandler o = f;
                        // When the freeze ends the shatter plays where the foe is at that moment,
                        // and only if its rig still exists.
                        MC_PQ.Later(dur, () => { if (o != null && o.mainRig != null) { Vector3 p = o.mainRig.position; MC_Vfx.Burst(p, ice, 25, 6f, 0.2f, 0.5f, 1f, 0.4f); MC_FxPlus.Glow(p, Color.white, 1.2f, 0.15f, true); } });
                    }
                }
            }
        }
    }
}
