/*
 * Ability coroutines and helpers. Each takes an MC_AbilityCtx and reads its count, radius, amount
 * and duration, always clamped to a floor or range first. Each spawns effect objects, drives them
 * frame by frame by yielding, and applies damage, healing, summons, buffs or guard components
 * through the shared kits. Most loops re-check Ok(c) every frame and stop early when it fails. The
 * Projection abilities share per-unit stack state through MC_NaoyaState: Acceleration adds stacks
 * and sets their rules, and Supersonic can spend them. Supersonic's stepping and final hit go
 * through the synchronous helpers NStep and SonicBoom.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Unity.Entities;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // Jujutsu redos.
        // Projection (Supersonic Punch, Projection Acceleration, Planned Dodge) lives here too.
        private static partial class JujutsuB
        {
            // Flesh lumps grow around the caster and become copies of nearby foes.
            internal static IEnumerator Transfigured(MC_AbilityCtx c)
            {
                // Copies are summoned through the host, so without one the ability ends before any
                // effect is shown.
                if (c.host == null) yield break;
                // Asks for at least one foe within at least 5 units. If none are found, it stops
                // before the voice line and the bolts.
                var near = MC_AnimeKit.NearestFoes(c, Mathf.Max(1, c.count), Mathf.Max(5f, c.radius));
                if (near.Count == 0) yield break;
                MC_HeroFx.Say(c.data, "Let me show you something.", Soul, 0.8f, 1.5f);
                var hand = Hand(c, 0.6f);
                MC_FxPlus.Glow(hand, Soul, 1.4f, 0.4f, true);
                foreach (var e in near) MC_Redo.Bolt(hand, e.mainRig.position, new Color(Soul.r, Soul.g, Soul.b, 0.7f));
                // Lump count is clamped to 1..6. A count of 10 can still return up to 10 foes, but
                // only six lumps spawn.
                int n = Mathf.Clamp(c.count, 1, 6);
                var lumps = new List<GameObject>(); var spots = new List<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    // Lumps sit on a 2-unit ring around the caster, evenly spaced and offset 30
                    // degrees from forward. With n = 3 they land at 30, 150 and 270 degrees.
                    var p = MC_PFx.Ground(c.Pos + Quaternion.AngleAxis(i * 360f / n + 30f, Vector3.up) * c.Forward * 2f);
                    // Spots are stored apart from the lumps so summon positions survive the lumps
                    // being killed.
                    var g = FleshLump(0.2f, 3f); g.transform.position = p; lumps.Add(g); spots.Add(p);
                    MC_Decals.Place(p, "blood", new Color(0.35f, 0.05f, 0.08f, 0.8f), 1.4f, 20f);
                }
                // Growth lasts at least 0.25 seconds, even when Charge returns less.
                float grow = Mathf.Max(0.25f, MC_AnimeKit.Charge(c, 0.6f)), t0 = Time.time;
                while (Time.time < t0 + grow)
                {
                    float f = (Time.time - t0) / grow;
                    foreach (var l in lumps) if (l != null)
                    {
                        // The wobble w stays within 0.92..1.08. Height uses 2 - w, so the lump
                        // squashes as it widens. The whole scale lerps from 0.2 to 1.1 over the
                        // growth time.
                        float w = 1f + Mathf.Sin(Time.time * 25f) * 0.08f;
                        l.transform.localScale = new Vector3(w, 2f - w, w) * Mathf.Lerp(0.2f, 1.1f, f);
                    }
                    yield return null;
                }
                for (int i = 0; i < n; i++)
                {
                    // Kill runs before the Ok check, so every lump is removed even when the caster
                    // can no longer act.
                    Kill(lumps[i]);
                    if (!Ok(c)) continue;
                    MC_SeriesLook.Blood(spots[i] + Vector3.up * 0.5f, 1f);
                    MC_FxPlus.Streaks(spots[i] + Vector3.up * 0.5f, Soul, 12, 3f, 0.4f, 0.07f, 0.5f);
                    // Foes are reused in a cycle. With two foes and five lumps, the copies come
                    // from foes 0, 1, 0, 1, 0. A foe that died meanwhile yields a null blueprint
                    // and is skipped.
                    var src = near[i % near.Count]; var bp = src != null && src.unit != null ? src.unit.unitBlueprint : null;
                    if (bp == null) continue;
                    // Snapshot of the host's summoned list, so Deform is applied only to entries
                    // that were not there before this summon.
                    var before = new HashSet<DataHandler>(c.host.summoned);
                    // Amount is clamped to 5..100 before it is passed to SummonCopies.
                    c.host.SummonCopies(bp, 1, spots[i], Mathf.Clamp(c.amount, 5f, 100f), Soul);
                    foreach (var nu in c.host.summoned)
                        if (nu != null && !before.Contains(nu)) MC_HeroKits.Deform(nu);
                }
            }

            // Flesh mass lobbed at a target's predicted spot, bursts into a spike pattern on impact.
            internal static IEnumerator Isomer(MC_AbilityCtx c)
            {
                // Needs a target within 30 units, otherwise nothing happens.
                var t = MC_AnimeKit.Target(c, 30f);
                if (t == null) yield break;
                // Radius is at least 1.5 and bodies is 1..8. Bodies sets the mass size 0.5 +
                // bodies * 0.12, so 4 bodies gives 0.98.
                float r = Mathf.Max(1.5f, c.radius); int bodies = Mathf.Clamp(c.count, 1, 8);
                MC_HeroFx.Say(c.data, "Polymorphic Soul Isomer.", Soul, 0.8f, 1.4f);
                var mass = FleshLump(0.5f + bodies * 0.12f, 4f);
                var start = Hand(c, 0.8f) + Vector3.up * 0.3f;
                mass.transform.position = start;
                float ch = MC_AnimeKit.Charge(c, 0.3f);
                // Roots the caster only when there is a positive charge time.
                if (ch > 0f) { MC_AnimeKit.Root(c, ch); yield return Wait(ch); }
                // The mass is killed on abort so it does not stay hanging at the hand.
                if (!Ok(c) || !MC_PFx.Alive(t)) { Kill(mass); yield break; }
                float flight = 0.6f;
                // Lead uses horizontal velocity clamped to 6 units per second, times 0.6 seconds
                // of flight. A target at (10, 0, 0) per second is led by 3.6 units.
                var lead = t.mainRig.velocity; lead.y = 0f;
                var land = MC_PFx.Ground(t.mainRig.position + Vector3.ClampMagnitude(lead, 6f) * flight);
                float t0 = Time.time;
                while (Time.time < t0 + flight && mass != null)
                {
                    float f = (Time.time - t0) / flight;
                    // Straight lerp plus a sine arc that peaks 3 units up at f = 0.5. It ends 0.5
                    // above the landing spot.
                    mass.transform.position = Vector3.Lerp(start, land + Vector3.up * 0.5f, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 3f;
                    mass.transform.Rotate(new Vector3(300f, 200f, 0f) * Time.deltaTime);
                    float w = 1f + Mathf.Sin(Time.time * 30f) * 0.1f;
                    mass.transform.localScale = new Vector3(w, 2f - w, w) * (0.5f + bodies * 0.12f);
                    yield return null;
                }
                // If the mass was destroyed mid-flight, the burst falls back to the predicted
                // landing spot.
                var at = mass != null ? mass.transform.position : land;
                Kill(mass);
                for (int i = 0; i < 10; i++)
                {
                    // 3D pattern: upward starburst.
                    var d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.6f + 0.1f;
                    // Each spike runs as its own coroutine on MC_Redo.R, so all ten grow together.
                    // Y is forced into 0.1..0.7 before normalising, so every spike leans upward.
                    // Length is 60..100 percent of r.
                    MC_Redo.R.StartCoroutine(Spike(at, d.normalized, r * UnityEngine.Random.Range(0.6f, 1f), UnityEngine.Random.Range(0.15f, 0.3f), 0.3f));
                }
                MC_FxPlus.Glow(at, Flesh, r * 1.5f, 0.4f, false);
                MC_FxPlus.Streaks(at, Blood, 40, 10f, 0.6f, 0.12f, 1.5f);
                MC_Redo.Shockwave(MC_PFx.Ground(at), Soul, r * 1.2f, 0.45f);
                MC_Decals.Place(MC_PFx.Ground(at), "blood", new Color(0.35f, 0.05f, 0.08f, 0.9f), r * 1.5f, MC_HeroFx.ScarLife, false);
                MC_CamShake.Shake(0.3f, 0.3f);
                // Foes within r of the burst point take the amount, pushed along their flattened
                // offset from it times 14.
                foreach (var e in MC_AnimeKit.Foes(c, at, r)) MC_AnimeKit.Hurt(c, e, c.amount, MC_AnimeKit.Flat(e.mainRig.position - at) * 14f, 4f);
            }

            // One spike of the pattern.
            internal static IEnumerator Spike(Vector3 from, Vector3 dir, float length, float thick, float hold)
            {
                // The root is rotated so its local up matches dir, and the spike grows along that
                // axis.
                var root = Root("MC_JJBSpike", from, Quaternion.FromToRotation(Vector3.up, dir), 2f);
                var s = Part(root.transform, PrimitiveType.Capsule, Flesh, Vector3.zero, Vector3.one);
                float t0 = Time.time;
                // A Unity capsule is 2 units tall at scale 1. Y scale is half the length and the
                // centre sits at half the length, so the base stays on the root while it extends
                // over 0.1 seconds.
                while (s != null && Time.time < t0 + 0.1f)
                {
                    float f = length * ((Time.time - t0) / 0.1f);
                    s.transform.localPosition = Vector3.up * f * 0.5f;
                    s.transform.localScale = new Vector3(thick, f * 0.5f, thick);
                    yield return null;
                }
                // Holds at full length (0.3 seconds as called from Isomer) before retracting over
                // 0.15 seconds.
                yield return Wait(hold);
                t0 = Time.time;
                while (s != null && Time.time < t0 + 0.15f)
                {
                    float f = length * (1f - (Time.time - t0) / 0.15f);
                    s.transform.localPosition = Vector3.up * f * 0.5f;
                    // Height is floored at 0.01 so the scale never reaches zero on the last frame.
                    s.transform.localScale = new Vector3(thick, Mathf.Max(0.01f, f * 0.5f), thick);
                    yield return null;
                }
                // The s null checks let the loops end if the capsule is destroyed elsewhere. The
                // root is killed either way.
                Kill(root);
            }

            // Flesh wall orbits the caster.
            internal static IEnumerator SoulShield(MC_AbilityCtx c)
            {
                float life = Mathf.Max(0.5f, c.duration);
                var buff = MC_TimedBuff.For(c.data);
                // Buff strength is amount / 100 clamped to 0..1, so an amount of 40 sets 0.4 for
                // the shield's life.
                if (buff != null) buff.Set("mc_soulshield", 0.8f, 0f, Mathf.Clamp01(c.amount / 100f), life);
                MC_HeroFx.Say(c.data, "Many-Soul Shield.", Soul, 0.8f, 1.2f);
                MC_Decals.Place(c.Feet, "blood", new Color(0.35f, 0.05f, 0.08f, 0.8f), 3f, life + 3f);
                // Nine lumps whose lifetime is life + 2, which outlasts the 0.35-second sink
                // phase.
                int n = 9; var wall = new List<GameObject>();
                for (int i = 0; i < n; i++) wall.Add(FleshLump(1.1f, life + 2f));
                // last holds the previous frame's health so damage taken can be detected each
                // frame.
                float t0 = Time.time, end = t0 + life, last = c.data.health;
                while (Time.time < end && Ok(c))
                {
                    // s rises from 0 to 1 over the first 0.3 seconds, raising the lumps from 1.2
                    // units below to level.
                    float s = Mathf.Clamp01((Time.time - t0) / 0.3f);
                    var at = c.Feet;
                    for (int i = 0; i < n; i++) if (wall[i] != null)
                    {
                        // Lumps sit 40 degrees apart on a 1.3-unit ring around the feet. They turn
                        // 15 degrees per second and face outward.
                        var dir = Quaternion.AngleAxis(i * 360f / n + (Time.time - t0) * 15f, Vector3.up) * Vector3.forward;
                        wall[i].transform.position = at + dir * 1.3f + Vector3.up * Mathf.Lerp(-1.2f, 0f, s);
                        wall[i].transform.rotation = Quaternion.LookRotation(dir);
                        float w = 1f + Mathf.Sin(Time.time * 6f + i) * 0.06f;
                        wall[i].transform.localScale = new Vector3(w, 1.6f - w * 0.5f, w);
                    }
                    // A blood burst fires only when health fell by more than 1 since the previous
                    // frame.
                    if (c.data.health < last - 1f) MC_Vfx.Burst(c.Pos + UnityEngine.Random.insideUnitSphere * 1.2f, Blood, 8, 4f, 0.15f, 0.5f, 1.5f, 0.2f);
                    last = c.data.health;
                    yield return null;
                }
                // After the shield ends or Ok fails, the lumps sink at 4 units per second for 0.35
                // seconds (1.4 units) and are then killed.
                t0 = Time.time;
                while (Time.time < t0 + 0.35f)
                {
                    foreach (var w in wall) if (w != null) w.transform.position += Vector3.down * Time.deltaTime * 4f;
                    yield return null;
                }
                foreach (var w in wall) Kill(w);
            }

            // Counter stance on the parry machinery; strikes the nearest foe once it triggers.
            internal static IEnumerator Manji(MC_AbilityCtx c)
            {
                // The guard is a component added to the unit's object, so a unit is required.
                if (c.unit == null) yield break;
                var col = MC_AnimeKit.Col(c, new Color(1f, 0.4f, 0.3f));
                float secs = Mathf.Max(0.5f, c.duration);
                // MC_Parry is given its expiry, damage and colour. The loop below reads
                // guard.until <= 0 as the counter having fired.
                var guard = c.unit.gameObject.AddComponent<MC_Parry>();
                guard.until = Time.time + secs; guard.damage = c.amount; guard.colour = col;
                MC_FxRework.Ring(c.Feet + Vector3.up * 0.05f, Vector3.up, col, 2f, 0.8f, 0.3f);
                MC_FxPlus.Glow(c.Pos, col, 1.5f, 0.25f, true);
                float end = Time.time + secs, nextRing = 0f;
                while (Time.time < end && Ok(c) && guard != null)
                {
                    if (Time.time >= nextRing)
                    {
                        nextRing = Time.time + 0.4f;
                        MC_FxRework.Ring(c.Feet + Vector3.up * 0.08f, Vector3.up, new Color(col.r, col.g, col.b, 0.5f), 1f, 1.15f, 0.45f);
                    }
                    // Leaves the stance loop as soon as the guard reports a trigger.
                    if (guard.until <= 0f) break;
                    yield return null;
                }
                // Since && binds tighter than ||, this stops when Ok fails, when the guard still
                // exists with a positive until, or when the stance time ran out. A guard that was
                // destroyed before the end falls through to the strike.
                if (!Ok(c) || guard != null && guard.until > 0f || Time.time >= end) yield break;
                // Waits one frame before finding the strike target.
                yield return null;
                // Strikes only the nearest foe within 3 units, if there is one.
                var near = MC_AnimeKit.NearestFoes(c, 1, 3f);
                if (near.Count == 0) yield break;
                var t = near[0];
                var d = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                MC_Redo.Slash(c.Pos, d, col, 1.6f, SlashStyle.Spin);
                MC_Redo.Impact(t.mainRig.position, col, 1.4f, ImpactStyle.Blunt);
                MC_Fx3.Punch(t.mainRig.position, d, col, 2f);
                // The strike pushes along the flat direction times 14, plus 5 upward.
                MC_UnitOps.Impulse(t, d * 14f + Vector3.up * 5f);
                MC_HeroFx.ImpactFrame(t.mainRig.position, col, 0.7f);
            }

            // Cures debuffs, heals over time.
            internal static IEnumerator Rct(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, new Color(0.85f, 1f, 0.92f));
                float secs = Mathf.Max(0.3f, c.duration);
                var body = c.data.mainRig.transform;
                MC_FxPlus.Glow(c.Pos, Color.white, 3f, 0.2f, true);
                MC_FxRework.Ring(c.Pos, Vector3.up, col, 0.3f, 2.2f, 0.4f);
                MC_SeriesLook.HealSmoke(c.data, secs + 0.5f);
                // The held core follows the body for secs and pulses at 0.5 strength and speed 10.
                var core = Held(body, c.Pos, new Color(col.r, col.g, col.b, 0.55f), 2f, secs, false);
                core.pulse = 0.5f; core.pulseSpeed = 10f;
                // Cure: strip stun and gravity runners, clear stun, soaked, rabbits and slow.
                if (c.unit != null)
                    foreach (var run in c.unit.GetComponents<MC_StatusRunner>())
                        if (run.kind == MC_StatusRunner.Kind.Stun || run.kind == MC_StatusRunner.Kind.Gravity)
                            UnityEngine.Object.Destroy(run);
                // Each listed timed buff that is present is set again with a last argument of
                // 0.01, the slot SoulShield fills with its life, so it runs out almost at once.
                var buff = MC_TimedBuff.For(c.data);
                if (buff != null) foreach (var k in new[] { "mc_stun", "mc_soaked", "mc_rabbits", "mc_slow" })
                        if (buff.Has(k)) buff.Set(k, 1f, 0f, 0f, 0.01f);
                // One tick per 0.25 seconds with at least one. Secs 1 gives 4 ticks of amount / 4,
                // and secs 0.3 rounds to 1 tick.
                int ticks = Mathf.Max(1, Mathf.RoundToInt(secs / 0.25f));
                for (int i = 0; i < ticks && Ok(c); i++)
                {
                    // If Ok fails mid-heal, the remaining ticks are skipped and less than the full
                    // amount is healed.
                    MC_PFx.Heal(c.data, c.amount / ticks);
                    MC_FxPlus.Streaks(c.Pos + Vector3.down * 0.5f, col, 6, 1.5f, 0.6f, 0.06f, -1f);
                    yield return Wait(secs / ticks);
                }
                // The core is ended whether the heal finished or stopped early.
                End(core, 0.2f);
            }

            // Barrier that cuts foes inside it.
            internal static IEnumerator SimpleDomain(MC_AbilityCtx c)
            {
                var steel = MC_AnimeKit.Col(c, new Color(0.75f, 0.88f, 1f));
                // Life is at least 0.5 and radius at least 1.
                float life = Mathf.Max(0.5f, c.duration), r = Mathf.Max(1f, c.radius);
                MC_DomainRules.Protect(c.data, life, "SIMPLE DOMAIN");
                MC_HeroFx.Say(c.data, "Simple Domain.", steel, 0.8f, 1f);
                var ring = MC_PFx.NewLine("MC_JJBSimpleDomain", steel, 0.08f, 48, true);
                var inner = MC_PFx.NewLine("MC_JJBSimpleDomainIn", new Color(steel.r, steel.g, steel.b, 0.4f), 0.04f, 48, true);
                MC_FxPlus.Shockwave(c.Feet, 0.2f, r, Color.white, 0.3f);
                // Maps each foe to the time it was last cut. This gives a 0.6-second cooldown per
                // foe, while the scan itself runs every 0.05 seconds.
                var seen = new Dictionary<DataHandler, float>();
                float end = Time.time + life, nextCheck = 0f, draw = 0f;
                // The finally block destroys both line objects when the loop exits.
                try
                {
                    while (Time.time < end && Ok(c))
                    {
                        // draw grows from 0 to 1 over 0.2 seconds, so both rings expand out from
                        // the feet.
                        draw = Mathf.Min(1f, draw + Time.deltaTime * 5f);
                        MC_PFx.SetRing(ring, c.Feet + Vector3.up * 0.05f, r * draw, 0f);
                        MC_PFx.SetRing(inner, c.Feet + Vector3.up * 0.05f, r * 0.85f * draw, Time.time * 10f);
                        if (Time.time >= nextCheck)
                        {
                            nextCheck = Time.time + 0.05f;
                            // A foe cut at 1.0 seconds is next eligible at 1.6 seconds, however
                            // many scans pass in between.
                            foreach (var t in MC_AnimeKit.Foes(c, c.Pos, r))
                                if (!seen.TryGetValue(t, out float at) || Time.time - at >= 0.6f)
                                {
                                    seen[t] = Time.time;
                                    var p = t.mainRig.position; var d = MC_AnimeKit.Flat(p - c.Pos);
                                    MC_GameSwing.Toward(c.data, t, 0.25f);
                                    MC_Redo.Slash(p, d, Color.white, 1.5f, SlashStyle.Crescent);
                                    // The cut line runs across the target, 1 unit to each side of
                                    // the strike direction, sloping down slightly.
                                    MC_HeroFx.Cut(p - Vector3.Cross(Vector3.up, d) * 1f + Vector3.up * 0.3f, p + Vector3.Cross(Vector3.up, d) * 1f - Vector3.up * 0.2f, steel, 0.12f);
                                    MC_FxPlus.Glow(p, Color.white, 1.4f, 0.12f, true);
                                    MC_AnimeKit.Hurt(c, t, c.amount, d * 6f, 1f);
                                    // Each cut also fires a thin shockwave at the barrier edge.
                                    MC_FxPlus.Shockwave(c.Feet, r * 0.9f, r, steel, 0.2f);
                                }
                        }
                        yield return null;
                    }
                }
                finally { UnityEngine.Object.Destroy(ring.gameObject); UnityEngine.Object.Destroy(inner.gameObject); }
            }

            internal static Color NCol(MC_AbilityCtx c) { return MC_AnimeKit.Col(c, MC_ProjFx.Blue); }

            // Leaves a ghost, snaps to the new spot, film strip linking them.
            internal static void NStep(MC_AbilityCtx c, Vector3 to, Color col, float ghostLife)
            {
                // The old position is captured before the move, so the film strip joins it to the
                // new c.Pos.
                var old = c.Pos;
                MC_ProjFx.GhostHere(c.data, col, ghostLife, 0.12f);
                // The move goes through SafeOffset applied to the wanted offset, so the unit may
                // end short of to.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(old, to - old));
                MC_ProjFx.FilmStrip(old, c.Pos, col, 0.3f);
            }

            // The boom: stacked rings, wind blast, hit on the target and optionally on those behind it.
            internal static void SonicBoom(MC_AbilityCtx c, DataHandler t, float dmg, Color col, bool behind)
            {
                // Flattened direction from caster to target, used for the rings, blast, knockback
                // and shake.
                var dir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                var p = t.mainRig.position; var mid = c.Pos + dir * 0.7f + Vector3.up * 0.2f;
                // Three rings step back from mid by 0.35 each, growing larger and slightly
                // longer-lived. The first is white.
                for (int i = 0; i < 3; i++)
                    MC_FxRework.Ring(mid - dir * (i * 0.35f), dir, i == 0 ? Color.white : col, 0.3f, 1.2f + i * 1.2f, 0.25f + i * 0.08f);
                MC_FxRework.Ring(p, dir, Color.white, 0.4f, 5f, 0.35f);
                MC_FxPlus.Glow(p, Color.white, 4.5f, 0.18f, true);
                MC_Fx3.Punch(p, dir, col, 3f);
                MC_Fx3.AirBlast(c.Pos, dir, 10f, 25f, Color.white, 2.2f);
                MC_FxPlus.Streaks(p, Color.white, 45, 18f, 0.35f, 0.07f, 0);
                MC_Waves.Ring(p, 5f, 0.4f, 0.12f);
                MC_Feel.PlayBass(p);
                // The main hit uses knockback 30 along dir.
                MC_AnimeKit.Hurt(c, t, dmg, dir * 30f, 6f);
                // When behind is set, foes within 3.5 of a point 3 units past the target take 40
                // percent damage, excluding the target itself.
                if (behind)
                    foreach (var x in MC_AnimeKit.Foes(c, p + dir * 3f, 3.5f))
                        if (x != t) MC_AnimeKit.Hurt(c, x, dmg * 0.4f, dir * 18f, 4f);
                MC_HeroFx.ImpactFrame(p, col, 1f);
                MC_CamShake.ShakeDir(dir, 0.45f, 0.35f);
                MC_Vfx.HitStop(0.12f);
            }

            // Hops toward the target in ever shorter waits, then punches. Spent stacks add power.
            internal static IEnumerator Supersonic(MC_AbilityCtx c)
            {
                var col = NCol(c);
                var t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (t == null) yield break;
                var st = MC_NaoyaState.For(c.data, col);
                // Stacks are spent only when the t2 option is on. Each spent stack adds 25
                // percent, so 4 stacks give power 2.0.
                int spent = MC_AbilityOptions.B(c, "Supersonic Punch", "t2") ? st.Spend() : 0;
                float power = 1f + 0.25f * spent;
                // A stack is added after spending, so this cast's stack counts only for later
                // casts.
                st.Add(1);
                // The o1 option is rounded and clamped to 1..8, then 2 is added, giving 3..10
                // hops.
                int steps = Mathf.Clamp(Mathf.RoundToInt(MC_AbilityOptions.F(c, "Supersonic Punch", "o1")), 1, 8) + 2;
                MC_StayUpright.For(c.data, 1.2f);
                MC_ProjFx.Click(c.Pos);
                MC_ProjFx.FilmStrip(c.Pos, t.mainRig.position, new Color(col.r, col.g, col.b, .5f), 0.5f);
                yield return Wait(MC_AnimeKit.Charge(c, 0.1f));
                for (int i = 0; i < steps; i++)
                {
                    if (!MC_PFx.Alive(t) || !Ok(c)) yield break;
                    var dir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                    var gap = t.mainRig.position - c.Pos;
                    float d = gap.magnitude;
                    // Each hop covers an equal share of the remaining distance, stopping 1 unit
                    // short. With d = 9 and 4 hops left it moves 2. The distance is measured again
                    // each hop, so a moving target is followed.
                    var to = c.Pos + dir * Mathf.Max(0f, d - 1f) / (steps - i);
                    NStep(c, to, col, 0.45f);
                    MC_FxRework.Ring(c.Pos + dir * 0.8f, dir, new Color(1, 1, 1, .5f), 0.3f + i * 0.15f, 0.8f + i * 0.35f, 0.18f);
                    // Waits shrink as 0.12, 0.06, 0.04 and so on, but never below Frame.
                    yield return Wait(Mathf.Max(Frame, 0.12f / (i + 1)));
                }
                if (!MC_PFx.Alive(t) || !Ok(c)) yield break;
                var last = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                // The final step lands 1 unit short of the target along the flat direction.
                NStep(c, t.mainRig.position - last * 1f, col, 0.6f);
                MC_GameSwing.Toward(c.data, t, 0.25f);
                if (spent > 0) MC_WorldText.Show(t.mainRig.position + Vector3.up * 1.6f, "x" + spent, Color.white, 1f, 0.8f);
                // The t1 option decides whether foes behind the target are also hit.
                SonicBoom(c, t, c.amount * power, col, MC_AbilityOptions.B(c, "Supersonic Punch", "t1"));
            }

            // Stacked dashes: rings and wind grow with stacks.
            internal static IEnumerator Acceleration(MC_AbilityCtx c)
            {
                var col = NCol(c);
                var st = MC_NaoyaState.For(c.data, col);
                // The o1 option sets the stack cap, clamped to 1..20. Per-stack strength is amount
                // / 100, floored at 0. Stacks are held for at least 0.5 seconds.
                st.max = Mathf.Clamp(Mathf.RoundToInt(MC_AbilityOptions.F(c, "Projection Acceleration", "o1")), 1, 20);
                st.perStack = Mathf.Max(0f, c.amount) / 100f;
                st.trails = MC_AbilityOptions.B(c, "Projection Acceleration", "t1");
                st.holdUntil = Time.time + Mathf.Max(0.5f, c.duration);
                // Adds 1..10 stacks, one every 1/12 of a second. Ring size grows with the running
                // stack count and the last ring is white.
                int gain = Mathf.Clamp(c.count, 1, 10);
                MC_ProjFx.Click(c.Pos);
                MC_FxPlus.Glow(c.Pos, Color.white, 2.5f, 0.12f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.2f, 3f, col, 0.4f);
                var dir = c.Forward;
                for (int i = 0; i < 4; i++)
                    MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity, dir * (0.6f + i * 0.6f), new Color(col.r, col.g, col.b, .7f - i * .12f), 0.3f + i * 0.05f, 0f, false, 16);
                for (int i = 0; i < gain && Ok(c); i++)
                {
                    st.Add(1);
                    MC_FxRework.Ring(c.Pos, Vector3.up, i == gain - 1 ? Color.white : col, 0.4f, 1.6f + st.stacks * 0.25f, 0.25f);
                    MC_ProjFx.Click(c.Pos);
                    yield return Wait(1f / 12f);
                }
                // Six wind streaks, one per Frame, trail behind the caster. They grow longer with
                // more stacks.
                for (int i = 0; i < 6 && Ok(c); i++)
                {
                    var a = c.Pos + UnityEngine.Random.insideUnitSphere * .5f;
                    MC_FxPlus.Beam(new[] { a, a - c.Forward * (1.5f + st.stacks * .2f) }, new Color(1, 1, 1, .6f), 0.03f, 0.15f, 0.7f);
                    yield return Wait(Frame);
                }
            }

            // Arms a dodge guard for a number of dodges; flashes each time one is used.
            internal static IEnumerator PlannedDodge(MC_AbilityCtx c)
            {
                var col = NCol(c);
                // The o1 option gives the dodge frame, floored at 0.2.
                float frame = Mathf.Max(0.2f, MC_AbilityOptions.F(c, "Planned Dodge", "o1"));
                float secs = Mathf.Max(0.5f, c.duration);
                var g = MC_NaoyaGuard.For(c.data);
                g.dodgeUntil = Time.time + secs;
                // At least one dodge is armed even when count is 0 or negative.
                g.dodgesLeft = Mathf.Max(1, c.count);
                g.dodgeFrames = MC_AbilityOptions.B(c, "Planned Dodge", "t1");
                g.dodgeFrame = frame; g.colour = col;
                MC_ProjFx.Click(c.Pos);
                MC_FxRework.Ring(c.Feet + Vector3.up * 0.05f, Vector3.up, col, 0.4f, 2f, 0.35f);
                // left mirrors the guard's count so the loop can see a dodge being used when the
                // count drops.
                int left = g.dodgesLeft;
                float end = Time.time + secs, nextPlan = 0f;
                // Ends on timeout, failed Ok, a destroyed guard, or no dodges left.
                while (Time.time < end && Ok(c) && g != null && g.dodgesLeft > 0)
                {
                    if (Time.time >= nextPlan)
                    {
                        // The ghost cue repeats every 0.6 seconds, one ghost 1.4 units to each
                        // side.
                        nextPlan = Time.time + 0.6f;
                        // Plan cue: two ghosts stepping out to either side.
                        var right = Vector3.Cross(Vector3.up, c.Forward);
                        MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity, right * 1.4f, new Color(1, 1, 1, .35f), 0.35f, 0f, false, 14);
                        MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity, -right * 1.4f, new Color(1, 1, 1, .35f), 0.35f, 0f, false, 14);
                    }
                    // A single flash fires per frame in which the count fell, even if it dropped
                    // by more than one.
                    if (g.dodgesLeft < left)
                    {
                        left = g.dodgesLeft;
                        MC_FxPlus.Glow(c.Pos, Color.white, 2f, 0.1f, true);
                        MC_FxRework.Ring(c.Pos, Vector3.up, Color.white, 0.4f, 2.2f, 0.25f);
                        MC_ProjFx.Shards(c.Pos + Vector3.up * 0.5f, new Vector3(0.8f, 1.2f, 0.1f), col, 6, 2f);
                    }
                    yield return null;
                }
            }
        }
    }
}
