/*
 * Runs a set of combat techniques as coroutines. Each one takes an MC_AbilityCtx and steps across
 * frames through wind-up, visuals, movement and damage. Each reads its colour, count, radius,
 * duration and amount from the context and clamps them into working ranges. Most re-check Alive on
 * the caster and target after their waits, so a death part-way through ends the sequence early.
 * Projectile techniques hand an orb to KiShot with a hit callback that applies the damage, while
 * movement techniques route through SafeOffset and Teleport under MC_StayUpright. The two private
 * helpers at the end start and cancel the MC_Hover that DragonFist uses to hold its target in the
 * air.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class DragonBall
        {
            // ---------------- KI BARRAGE ----------------
            // Primary: a ripple of quick ki bullets hunting up to `count` foes.
            internal static IEnumerator KiBarrage(MC_AbilityCtx c)
            {
                Color ki = Col(c, new Color(1f, 0.9f, 0.4f));
                // The shot count is clamped to 3..40, so a count of 0 still fires 3 shots and a
                // count of 100 fires 40.
                int n = Mathf.Clamp(c.count, 3, 40);
                float gap = 0.07f;
                float range = Mathf.Max(8f, c.radius);
                float windup = Charge(c, 0.2f);
                // The hold covers the wind-up, the whole firing run and a 0.2 s tail. For example,
                // a wind-up of 0.2 with 10 shots gives 0.2 + 10 × 0.07 + 0.2 = 1.1 s.
                Hold(c, windup + n * gap + 0.2f);
                // A zero wind-up skips both the hand glow and the wait, so the first shot leaves
                // on the same frame.
                if (windup > 0f)
                {
                    MC_FxPlus.Glow(Hands(c, 0.6f), ki, 1.4f, windup + 0.1f, true);
                    yield return Wait(windup);
                }
                // The list starts empty. It is filled on shot 0 because 0 % 6 == 0, so no shot
                // reads a stale list before the first hunt.
                List<DataHandler> foes = new List<DataHandler>();
                // The default point is 8 ahead, used for the closing smoke if no shot has landed
                // yet. The hit callbacks overwrite it, so it ends up at whichever impact resolved
                // last before the smoke spawns.
                Vector3 lastHit = c.Pos + c.Forward * 8f;
                // The damage is read once into a local, so every shot's callback uses the amount
                // present when the barrage started.
                float dmg = c.amount;
                // A dead caster stops further shots, but shots already launched keep running as
                // their own coroutines.
                for (int i = 0; i < n && Alive(c.data); i++)
                {
                    // re-hunt the crowd every few shots
                    if (i % 6 == 0) foes = Foes(c, c.Pos + c.Forward * range * 0.5f, range * 0.6f);
                    DataHandler t = null;
                    // Starting at index i and wrapping rotates targets between shots. With 3 foes,
                    // shot 0 tries foe 0 first and shot 1 tries foe 1, and dead foes are skipped.
                    // On an empty list the loop never runs, so there is no modulo by zero and t
                    // stays null.
                    for (int k = 0; k < foes.Count && t == null; k++)
                    {
                        DataHandler fd = foes[(i + k) % foes.Count];
                        if (Alive(fd)) t = fd;
                    }
                    // ripple off the hands side to side
                    Vector3 side = Vector3.Cross(Vector3.up, c.Forward) * (i % 2 == 0 ? 0.4f : -0.4f);
                    Vector3 from = c.Pos + Vector3.up * 0.3f + c.Forward * 0.7f + side;
                    // With a target the shot aims at Lead's predicted point; without one it aims
                    // straight ahead at full range. Either way a random offset of up to 0.7
                    // scatters the aim before normalising.
                    Vector3 dir = ((t != null ? Lead(t, from, 40f) : from + c.Forward * range)
                        + UnityEngine.Random.insideUnitSphere * 0.7f - from).normalized;
                    MC_FxPlus.Glow(from, ki, 0.9f, 0.1f, true);
                    GameObject orb = MC_Vfx.Orb(ki, 0.4f, true);
                    // The shot is started as a separate coroutine rather than yielded, so the
                    // barrage keeps its 0.07 s rhythm without waiting for hits. It passes the same
                    // 40 given to Lead.
                    R.StartCoroutine(KiShot(c, orb, from, dir, null, 40f, range + 6f, 0f, 0.6f,
                        (at, hit) =>
                        {
                            Impact(at, ki, 0.8f, ImpactStyle.Energy);
                            // each shot carries a little splash around its impact point
                            foreach (DataHandler q in Foes(c, at, 1.5f))
                                Hurt(c, q, dmg, Flat(q.mainRig.position - c.Pos) * 2f, 0.8f);
                            lastHit = at;
                        }));
                    // The light shake fires on shots 3, 7, 11 and so on, once per four shots.
                    if (i % 4 == 3) MC_CamShake.Shake(0.05f, 0.08f);
                    yield return Wait(gap);
                }
                // the last puffs trail after them
                yield return Wait(0.3f);
                // The smoke is placed on the ground under the last recorded impact point.
                MC_FxRework.Smoke(MC_PFx.Ground(lastHit), new Color(0.75f, 0.7f, 0.6f, 0.7f), 1.6f, 3.5f, 30f);
            }

            // ---------------- LIGHT GRENADE ----------------
            // Summon the blast over your hand, hurl it at the foe; detonates on
            // arrival or at end of range, leaving the leaky dome burn behind.
            internal static IEnumerator LightGrenade(MC_AbilityCtx c)
            {
                Color nade = Col(c, new Color(0.55f, 1f, 0.5f));
                // The target is picked before charging and re-checked with Keep once the charge
                // ends.
                DataHandler t = Target(c, 40f);
                float charge = Charge(c, 0.45f);
                Hold(c, charge + 0.2f);
                MC_HeroFx.Say(c.data, "LIGHT GRENADE!", nade, 1f, 1.2f);
                GameObject orb = MC_Vfx.Orb(nade, 0.2f, true);          // starts small in your hand
                float t0 = Time.time;
                // The loop ends when the charge time passes, the caster dies or the orb is
                // destroyed. With a zero charge it never runs, so the division below never sees
                // zero.
                while (Time.time < t0 + charge && Alive(c.data) && orb != null)
                {
                    float p = (Time.time - t0) / charge;
                    orb.transform.position = Hands(c, 0.9f);
                    // The orb grows from 0.2 to full scale over the charge; halfway through it is
                    // 0.6.
                    orb.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, p);
                    // On about 35% of frames, a short arc is drawn from a random point 1.4 away
                    // into the orb.
                    if (UnityEngine.Random.value < 0.35f)
                    {
                        Vector3 o = orb.transform.position;
                        MC_Vfx.Lightning(o + UnityEngine.Random.onUnitSphere * 1.4f, o, nade, 0.04f, 0.12f, 5, 0.25f);
                    }
                    yield return null;
                }
                // If the caster died or the orb vanished, any leftover orb is destroyed and
                // nothing is thrown.
                if (!Alive(c.data) || orb == null) { if (orb != null) UnityEngine.Object.Destroy(orb); yield break; }
                // Full scale is forced here because the loop can exit on a frame where p was still
                // under 1.
                orb.transform.localScale = Vector3.one;
                t = Keep(c, t, 40f);
                Vector3 from = Hands(c, 0.9f);
                // Without a target the grenade flies along the caster's forward direction.
                Vector3 dir = t != null ? (Lead(t, from, 26f) - from) : c.Forward;
                MC_Vfx.Flash(from, nade, 9f, 5f, 0.25f);
                MC_FxRework.Ring(from, Flat(dir), nade, 0.4f, CrossMax, 0.3f);
                float dmg = c.amount;
                float rad = Mathf.Max(2f, c.radius);
                // This KiShot is yielded, unlike the barrage's, so the coroutine lasts until the
                // shot resolves. The target and the same speed of 26 used by Lead are passed in.
                yield return KiShot(c, orb, from, dir, t, 26f, 45f, 45f, 1f, (at, hit) =>
                {
                    MC_FxPlus.Glow(at, Color.white, rad * 1.5f, 0.3f, true);
                    var dome = Dome(at, nade, rad, 1.3f, 0.5f);
                    // The dome is tuned after creation: it starts at 1.2 × rad, with a short
                    // in-fraction, a long eased out-fraction and a pulse.
                    dome.from = Vector3.one * rad * 1.2f; dome.inFrac = 0.04f; dome.outFrac = 0.4f; dome.easePow = 8f; dome.pulse = 0.3f;
                    Impact(at, nade, rad * 0.5f, ImpactStyle.Energy);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, rad * 1.5f, nade, 0.6f);
                    MC_FxPlus.Pillar(MC_PFx.Ground(at), nade, rad * 0.4f, rad * 2.5f, 0.7f);
                    MC_HeroFx.Crater(at, rad * 0.5f, new Color(0.5f, 1f, 0.5f, 0.6f), -1f);
                    // Area damage uses the same rad that sizes the visuals, with a floor of 2.
                    Blast(c, at, rad, dmg, 16f, 6f);
                    MC_CamShake.Shake(0.3f, 0.3f);
                });
            }

            // ---------------- HELLZONE GRENADE ----------------
            // A cloud of small grenades in a sphere around the target, held briefly
            // before they all fall at once.
            internal static IEnumerator Hellzone(MC_AbilityCtx c)
            {
                Color warm = Col(c, new Color(1f, 0.85f, 0.35f));
                DataHandler t = Target(c, 40f);
                // Without a target, the cloud forms 8 ahead of the caster.
                Vector3 centre = t != null ? t.mainRig.position : c.Pos + c.Forward * 8f;
                int n = Mathf.Clamp(c.count, 4, 40);
                // The radius is clamped to 2..10, and the count above to 4..40.
                float rad = Mathf.Clamp(c.radius, 2f, 10f);
                MC_HeroFx.Say(c.data, "HELLZONE GRENADE!", warm, 1f, 1.4f);
                GameObject[] orbs = new GameObject[n];
                Vector3[] slot = new Vector3[n];
                Vector3[] from = new Vector3[n];
                float[] born = new float[n];
                for (int i = 0; i < n; i++)
                {
                    // Angles are spread evenly and then jittered by up to 8 degrees. With n = 8
                    // the base angles are 0, 45, 90 and so on.
                    float ang = i * 360f / n + UnityEngine.Random.Range(-8f, 8f);
                    // Each slot sits 0.75–1 × rad out horizontally and −0.2 to 3 up. Slots are
                    // offsets from centre, so the whole cloud follows a moving target.
                    slot[i] = Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward
                        * rad * UnityEngine.Random.Range(0.75f, 1f) + Vector3.up * UnityEngine.Random.Range(-0.2f, 3f);
                }
                float fireGap = 0.035f;
                float flight = 0.3f;
                Hold(c, n * fireGap + 0.2f);
                float start = Time.time;
                int fired = 0;
                // hangEnd stays infinite until the last orb is launched, which keeps the loop
                // alive through the firing phase.
                float hangEnd = float.MaxValue;
                float hang = Mathf.Max(0.15f, Charge(c, 0.5f));
                // Only the caster's life is checked here. If the target dies, centre simply stops
                // moving.
                while (Time.time < hangEnd && Alive(c.data))
                {
                    // Each frame the centre closes 20% of the gap to the target.
                    if (Alive(t)) centre = Vector3.Lerp(centre, t.mainRig.position, 0.2f);
                    // An inner while lets one long frame launch several orbs. A 0.1 s frame
                    // catches up about three launches at 0.035 s spacing.
                    while (fired < n && Time.time >= start + fired * fireGap)
                    {
                        Vector3 side = Vector3.Cross(Vector3.up, c.Forward) * (fired % 2 == 0 ? 0.4f : -0.4f);
                        from[fired] = c.Pos + Vector3.up * 0.3f + c.Forward * 0.6f + side;
                        orbs[fired] = MC_Vfx.Orb(warm, 0.35f, true);
                        born[fired] = Time.time;
                        MC_FxPlus.Glow(from[fired], warm, 0.8f, 0.1f, true);
                        // When the last orb is launched, the hold ends one flight time plus the
                        // hang later, so that orb arrives and still hangs.
                        if (++fired == n) hangEnd = Time.time + flight + hang;
                    }
                    for (int i = 0; i < fired; i++)
                    {
                        if (orbs[i] == null) continue;
                        float p = Mathf.Clamp01((Time.time - born[i]) / flight);
                        Vector3 to = centre + slot[i];
                        // The path eases out with 1 − (1 − p)² and arcs up by sin(πp) × 2. At p =
                        // 0.5 that is 75% of the way and 2 units high.
                        Vector3 pos = Vector3.Lerp(from[i], to, 1f - (1f - p) * (1f - p))
                            + Vector3.up * Mathf.Sin(p * Mathf.PI) * 2f;
                        // After arrival each orb bobs by 0.12, phase-shifted by its index so they
                        // don't move in step.
                        if (p >= 1f) pos += Vector3.up * Mathf.Sin(Time.time * 6f + i) * 0.12f; // bob while held
                        orbs[i].transform.position = pos;
                    }
                    yield return null;
                }
                if (!Alive(c.data))
                {
                    // If the caster died, every orb is cleaned up and no blast happens.
                    foreach (GameObject og in orbs) if (og != null) UnityEngine.Object.Destroy(og);
                    yield break;
                }
                // they all fall at once, faster the closer to the target they get
                Vector3[] starts = new Vector3[n];
                // A destroyed orb's fall starts from centre.
                for (int i = 0; i < n; i++) starts[i] = orbs[i] != null ? orbs[i].transform.position : centre;
                float t0 = Time.time;
                while (Time.time < t0 + 0.25f)
                {
                    if (Alive(t)) centre = t.mainRig.position; // they are chasing the target down
                    // The fall lasts 0.25 s and uses f², so it accelerates. Halfway through the
                    // time, an orb has covered a quarter of the distance.
                    float f = (Time.time - t0) / 0.25f;
                    for (int i = 0; i < n; i++)
                        if (orbs[i] != null)
                            orbs[i].transform.position = Vector3.Lerp(starts[i], centre, f * f);
                    yield return null;
                }
                // The orbs are destroyed after the fall, before the blast effects spawn.
                foreach (GameObject og in orbs) if (og != null) UnityEngine.Object.Destroy(og);
                MC_HeroFx.ImpactFrame(centre, warm, 1.1f);
                MC_FxPlus.Glow(centre, Color.white, 7f, 0.3f, true);
                Dome(centre, warm, Mathf.Max(2.5f, rad * 0.6f), 0.8f, 0.55f);
                Impact(centre, warm, 2.5f, ImpactStyle.Blast);
                for (int i = 0; i < 6; i++)
                    MC_FxPlus.Glow(centre + UnityEngine.Random.insideUnitSphere * 1.8f, warm, 2.5f, 0.35f, true);
                MC_FxPlus.Shockwave(MC_PFx.Ground(centre), 0.5f, rad * 1.4f, warm, 0.6f);
                MC_HeroFx.Crater(centre, 2.2f, new Color(1f, 0.8f, 0.3f, 0.5f), -1f);
                // The inner halo is at least 2.5, otherwise 0.45 × rad.
                float halo = Mathf.Max(2.5f, rad * 0.45f);
                foreach (DataHandler f2 in Foes(c, centre, rad))
                {
                    Vector3 off = f2.mainRig.position - centre;
                    // Foes inside the halo take the full share and others in rad take 0.3.
                    float share = off.magnitude <= halo ? 1f : 0.3f;
                    // Damage is amount × n × share, counting every launched grenade even if its
                    // orb is gone. With amount 10 and n 20, that is 200 inside the halo and 60
                    // outside.
                    Hurt(c, f2, c.amount * n * share, Flat(off) * 14f, 8f); // every grenade counts
                }
                MC_CamShake.Shake(0.4f, 0.4f);
            }

            // ---------------- INSTANT TRANSMISSION ----------------
            // Teleport past the target in a flash of light and strike them on arrival.
            internal static IEnumerator InstantTransmission(MC_AbilityCtx c)
            {
                Color flash = Col(c, new Color(1f, 0.9f, 0.45f));
                // The search radius has a floor of 5. With no target the technique does nothing at
                // all.
                DataHandler t = Target(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                float windup = Charge(c, 0.15f);
                // The glow follows the head, keeping a small forward offset.
                var glow = MC_FxPlus.GlowPiece(Head(c.data) + c.Forward * 0.2f, Color.white, 0.9f, windup + 0.15f, true);
                glow.follow = c.data.head;
                glow.offset = c.Forward * 0.2f;
                if (windup > 0f) yield return Wait(windup);
                // Both caster and target must survive the wind-up.
                if (!Alive(c.data) || !Alive(t)) yield break;
                Vector3 from = c.Pos;
                // a little flash image of you lingers where you were
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, flash, 0.3f);
                MC_FxPlus.Glow(from, Color.white, 2.5f, 0.2f, true);
                MC_Vfx.Burst(from, flash, 25, 5f, 0.2f, 0.3f, 0f, 0.2f);
                Vector3 side = Flat(t.mainRig.position - from);
                // The destination lies past the target, 1.2 times the flattened caster-to-target
                // offset beyond it.
                Vector3 dest = t.mainRig.position + side * 1.2f;
                // The desired move is handed to SafeOffset, and its result is what Teleport
                // applies.
                Vector3 offset = MC_UnitOps.SafeOffset(from, dest - from);
                MC_StayUpright.For(c.data, 0.6f);
                MC_UnitOps.Teleport(c.data, offset);
                // c.Pos is re-read after the teleport, so arrival effects appear where the caster
                // actually landed.
                Vector3 at = c.Pos;
                MC_FxRework.Ring(at, Vector3.up, Color.white, 0.2f, 2f, 0.25f);
                MC_FxPlus.Glow(at, flash, 2f, 0.2f, true);
                yield return Wait(0.08f); // the body is in place before the blow lands
                if (!Alive(c.data) || !Alive(t)) yield break;
                // strike on arrival, straight off the caller's numbers
                Vector3 toward = Flat(from - t.mainRig.position);
                // The final flag is true only when amount is 150 or more.
                MC_HeroKits.Strike(c, t, c.amount, toward * 14f, 4f, flash, MC_Element.Soul, c.amount >= 150f);
                Impact(t.mainRig.position, flash, 1.2f, ImpactStyle.Blunt);
                MC_CamShake.ShakeDir(toward, 0.15f, 0.2f);
            }

            // ---------------- AFTERIMAGE ----------------
            // Leave a decoy where you were and blink aside to the foe's flank, with a
            // timed buff running while the image lasts.
            internal static IEnumerator Afterimage(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.9f, 0.95f, 1f));
                // The image and buff last at least 0.3 s.
                float keep = Mathf.Max(0.3f, c.duration);
                // The null-conditional call skips the buff silently when For returns null.
                MC_TimedBuff.For(c.data)?.Set("mc_afterimage", 1.25f, 0f, 1f, keep);
                DataHandler t = Target(c, 30f);
                // The step is sideways to the line toward the target, or to forward when there is
                // no target.
                Vector3 side = t != null ? Flat(t.mainRig.position - c.Pos) : c.Forward;
                // Left or right flank is chosen at random with even odds.
                Vector3 flank = Vector3.Cross(Vector3.up, side) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Vector3 was = c.Pos;
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, col, keep + 0.3f); // the afterimage, standing in your place
                MC_FxAnim b = MC_FxPlus.GlowPiece(was, new Color(col.r, col.g, col.b, 0.5f), 2.4f, keep + 0.2f, false);
                var pulse = b; pulse.from = pulse.to = new Vector3(1.2f, 2.4f, 1f); b.pulse = 0.9f; b.pulseSpeed = 40f; // it flickers, like an echo
                // The blink goes 3.5 along the flank plus 0.8 toward the target, passed through
                // SafeOffset.
                Vector3 dest = MC_UnitOps.SafeOffset(was, flank * 3.5f + side * 0.8f);
                MC_StayUpright.For(c.data, 0.5f);
                MC_UnitOps.Teleport(c.data, dest);
                // c.Pos here is already the new position, so the streak runs from the old spot to
                // the new one.
                MC_Redo.Streak(was, c.Pos, col, 0.7f);
                MC_FxRework.Smoke(c.Feet, new Color(0.85f, 0.85f, 0.8f, 0.5f), 0.5f, 0.8f, 18f);
                float end = Time.time + keep;
                // A fresh 0.2 s ghost every 0.12 s overlaps the last one, so the echo never gaps.
                // The loop ends at keep or on the caster's death; the buff runs on its own timer.
                while (Time.time < end && Alive(c.data))
                {
                    // keep the echo flickering
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(col.r, col.g, col.b, 0.35f), 0.2f);
                    yield return Wait(0.12f);
                }
            }

            // ---------------- SOLAR FLARE ----------------
            // An instant brilliant flash centred on you: a huge blinding glow that
            // stuns every foe in range.
            internal static IEnumerator SolarFlare(MC_AbilityCtx c)
            {
                Color gold = Col(c, new Color(1f, 1f, 0.85f));
                // The radius and stun time have floors of 2 and 0.3.
                float rad = Mathf.Max(2f, c.radius);
                float dur = Mathf.Max(0.3f, c.duration);
                float windup = Charge(c, 0.25f);
                Hold(c, windup + 0.2f);
                MC_HeroFx.Say(c.data, "SOLAR FLARE!", gold, 1.1f, 1f);
                MC_FxPlus.GlowPiece(Head(c.data), gold, 1.4f, windup + 0.1f, true).follow = c.data.head;
                if (windup > 0f) yield return Wait(windup);
                if (!Alive(c.data)) yield break;
                Vector3 o = Head(c.data);
                // the flare: a brief white blowout, then radiant bursts out every way
                MC_CombatHud.Flash(Color.white, 0.6f, 0.35f);
                MC_FxPlus.Glow(o, Color.white, rad * 1.6f, 0.5f, true);
                MC_FxPlus.Glow(o, gold, rad * 2.5f, 0.8f, false);
                MC_Vfx.Flash(o, Color.white, rad * 2f, 8f, 0.5f);
                // 14 rays about 25.7 degrees apart, each tilted randomly up or down before
                // normalising. Each reaches exactly rad.
                for (int i = 0; i < 14; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 360f / 14f, Vector3.up) * Vector3.forward
                        + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.5f);
                    MC_FxPlus.Beam(new[] { o, o + dir.normalized * rad }, Color.white, 0.14f, 0.35f, 0.7f);
                }
                MC_FxPlus.Shockwave(c.Feet, 0.5f, rad, Color.white, 0.4f);
                // Every foe within rad of the caster is stunned for dur, given a flat outward push
                // and marked with a glare that follows its head.
                foreach (DataHandler t in Foes(c, c.Pos, rad))
                {
                    MC_HeroKits.Stun(t, dur);
                    MC_UnitOps.Impulse(t, Flat(t.mainRig.position - c.Pos) * 2f);
                    // each dazed foe keeps a small glare on them while it lasts
                    MC_FxAnim am = MC_FxPlus.GlowPiece(Head(t), Color.white, 0.8f, dur, true);
                    am.follow = t.head; am.pulse = 0.6f;
                }
            }

            // ---------------- NIMBUS ----------------
            // Call the cloud: it streaks in and settles under you, you ride it to the
            // foe, it streaks off dropping you into the hit.
            internal static IEnumerator Nimbus(MC_AbilityCtx c)
            {
                // The search radius has a floor of 5; with no target nothing happens.
                DataHandler t = Target(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                Color cloud = Col(c, new Color(1f, 0.9f, 0.45f));
                Transform body = c.data.mainRig.transform;
                float windup = Charge(c, 0.25f);
                // The ride time scales with distance, divided by 30 and clamped to 0.3..0.8. At 15
                // away it is 0.5 s; at 6 away, 0.2 rises to 0.3.
                float ride = Mathf.Clamp((t.mainRig.position - c.Pos).magnitude / 30f, 0.3f, 0.8f);
                MC_HeroFx.Say(c.data, "NIMBUS!", cloud, 1f, 1f);
                // the cloud gathers at your feet and streaks down from above the instant you call it
                for (int i = 0; i < 5; i++)
                {
                    // Puff 0 is the larger centre one and ignores its angle. Puffs 1–4 sit at 72,
                    // 144, 216 and 288 degrees.
                    float a = i * 72f * Mathf.Deg2Rad; // one puff in the middle, the rest ringed around it
                    MC_FxAnim piece = MC_FxPlus.GlowPiece(c.Feet,
                        new Color(cloud.r, cloud.g, cloud.b, 0.8f), i == 0 ? 2.2f : 1.4f, windup + ride + 0.3f, false);
                    piece.follow = body;
                    piece.offset = Vector3.down * 0.9f
                        + (i == 0 ? Vector3.zero : new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.7f);
                    piece.inFrac = 0.15f; piece.outFrac = 0.15f;
                }
                // The cloud streaks in from 12 up and 6 behind to the caster's feet.
                MC_Redo.Streak(c.Pos + Vector3.up * 12f + c.Forward * (-6f), c.Feet, cloud, 1f);
                if (windup > 0f)
                {
                    Hold(c, windup);
                    yield return Wait(windup);
                }
                MC_FxPlus.Puffs(body, new Color(cloud.r, cloud.g, cloud.b, 0.6f), ride + 0.2f, 50f, 0.9f, -0.3f);
                MC_StayUpright.For(c.data, ride + 0.6f);
                // ride in an arc to beside the foe
                Vector3 start = c.Pos;
                float t0 = Time.time;
                // The ride stops early if either unit dies.
                while (Time.time < t0 + ride && Alive(t) && Alive(c.data))
                {
                    float p = (Time.time - t0) / ride;
                    // The destination is re-read each frame, so the ride tracks a moving target.
                    // An arc of sin(πp) × 2 lifts the caster mid-ride.
                    Vector3 dest = MC_HeroKits.Beside(c, t, 1.1f, false) + Vector3.up * Mathf.Sin(p * Mathf.PI) * 2f;
                    // Smoothstep easing, p²(3 − 2p), starts and ends the ride slowly.
                    Vector3 to = Vector3.Lerp(start, dest, p * p * (3f - 2f * p));
                    // The move is taken as a SafeOffset delta from the current position each
                    // frame, not from the start point.
                    MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, to - c.Pos));
                    yield return null;
                }
                if (!Alive(c.data)) yield break;
                // If the target died during the ride, the landing is one unit ahead of the caster.
                Vector3 land = Alive(t) ? t.mainRig.position : c.Pos + c.Forward;
                Vector3 dir = Flat(land - start);
                // The strike lands only on a live target, but the landing effects play either way.
                if (Alive(t)) MC_HeroKits.Strike(c, t, c.amount, dir * 18f, 5f, cloud, MC_Element.Fire, false);
                Impact(land, cloud, 1.4f, ImpactStyle.Blunt);
                MC_FxRework.Smoke(MC_PFx.Ground(land), new Color(cloud.r, cloud.g, cloud.b, 0.6f), 0.8f, 2f, 30f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(land), 0.3f, 3f, cloud, 0.4f);
                MC_Redo.Streak(c.Feet, c.Feet + dir * 6f + Vector3.up * 14f, cloud, 1f); // and off it goes
                MC_CamShake.ShakeDir(dir, 0.15f, 0.2f);
            }

            // ---------------- DRAGON FIST ----------------
            // Dash in and strike, hold the foe up while a ki serpent coils around
            // them, then land the finishing blow.
            internal static IEnumerator DragonFist(MC_AbilityCtx c)
            {
                DataHandler t = Target(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                // The default colour is MC_HeroKits.SsjGold.
                Color gold = Col(c, MC_HeroKits.SsjGold);
                float windup = Charge(c, 0.4f);
                Hold(c, windup);
                MC_HeroFx.Say(c.data, "DRAGON FIST!!", gold, 1.2f, 1.4f);
                MC_FxPlus.Flames(c.data.mainRig.transform, gold, windup + 1f, 80f, CrossMax, 0.45f, 0.5f);
                MC_FxPlus.GlowPiece(Hands(c, 0.6f), gold, 1.8f, windup + 0.2f, true)
                    .follow = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
                if (windup > 0f) yield return Wait(windup);
                if (!Alive(t) || !Alive(c.data)) yield break;
                // dash straight in to the foe
                Vector3 start = c.Pos;
                // out3 is the flattened offset from the start point to the target.
                Vector3 out3 = Flat(t.mainRig.position - start);
                MC_StayUpright.For(c.data, 1.0f);
                // The dash ends at the target's position pulled back by out3, through SafeOffset.
                MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(start,
                    t.mainRig.position - out3 * 1f - start));
                MC_Redo.Streak(start, c.Pos, gold, 1.4f);
                Vector3 at = t.mainRig.position;
                // The opening strike deals 40% of amount and launches upward. The finisher's 60%
                // brings the total to the full amount.
                MC_HeroKits.Strike(c, t, c.amount * 0.4f, out3 * 4f + Vector3.up * 8f, 6f, gold, MC_Element.Blast, true);
                Impact(at, gold, 1.6f, ImpactStyle.Blunt);
                MC_Vfx.HitStop(0.06f);
                // The target is held in a hover for 1 s while the serpent forms.
                MC_HoverStart(t, 1.0f);
                Vector3 ground = MC_PFx.Ground(at);
                // The helix has 48 points, 2.5 turns (5π radians), and narrows from radius 2.4 to
                // 0.8 while rising from 0.5 to 10.5 above the ground point.
                Vector3[] coil = new Vector3[48];
                for (int i = 0; i < coil.Length; i++)
                {
                    float p = (float)i / (coil.Length - 1);
                    float a = p * Mathf.PI * 5f;
                    float r = Mathf.Lerp(2.4f, 0.8f, p);
                    coil[i] = ground + new Vector3(Mathf.Cos(a) * r, 0.5f + p * 10f, Mathf.Sin(a) * r);
                }
                float t0 = Time.time;
                int shown = 2;
                while (shown < coil.Length)
                {
                    // The reveal takes about 0.5 s. At 0.25 s, 2 + 0.5 × 48 gives 26 points; Min
                    // caps the count at 48, which ends the loop.
                    shown = Mathf.Min(coil.Length, 2 + (int)((Time.time - t0) / 0.5f * coil.Length));
                    // Only the revealed prefix is copied out for this frame's beam, and the glow
                    // rides its tip.
                    Vector3[] seen = new Vector3[shown];
                    Array.Copy(coil, seen, shown);
                    MC_FxPlus.Beam(seen, gold, 0.7f, 0.1f, 0.5f);
                    MC_FxPlus.Glow(seen[shown - 1], Color.Lerp(gold, Color.white, 0.4f), CrossMax, 0.12f, true);
                    yield return Wait(0.06f);
                }
                // The finished coil is drawn twice: a wide gold beam and a thinner white core.
                MC_FxPlus.Beam(coil, gold, 0.7f, 1.1f, 0.6f);
                MC_FxPlus.Beam(coil, Color.white, 0.22f, 0.9f, 0.6f);
                // The last point is the top of the coil, where the serpent's head sits.
                Vector3 head = coil[coil.Length - 1];
                MC_FxPlus.GlowPiece(head, gold, 4.5f, 1.1f, true).pulse = 0.3f;
                // the serpent's eyes
                MC_FxPlus.Glow(head + new Vector3(0.35f, 0.2f, 0f), new Color(1f, 0.3f, 0.2f), 0.6f, 1.0f, true);
                MC_FxPlus.Glow(head + new Vector3(-0.35f, 0.2f, 0f), new Color(1f, 0.3f, 0.2f), 0.6f, 1.0f, true);
                MC_FxPlus.Pillar(ground, gold, CrossMax, 12f, 1.0f);
                MC_FxPlus.Shockwave(ground, 0.5f, 5f, gold, 0.6f);
                MC_CamShake.Shake(0.3f, 0.4f);
                yield return Wait(0.25f);
                if (Alive(t))
                {
                    // the finishing blow
                    MC_HoverStop(t);
                    Hurt(c, t, c.amount * 0.6f, Vector3.up * 4f, 12f);
                    MC_HeroFx.ImpactFrame(t.mainRig.position, gold, 1.2f);
                }
                MC_FxPlus.Glow(head, Color.white, 9f, 0.35f, true);
                Dome(head, gold, 2.5f, 0.6f, 0.55f);
            }

            /// <summary>
            /// A thin wrapper over MC_Hover.For that gives the target a hover for the given
            /// seconds.
            /// </summary>
            private static void MC_HoverStart(DataHandler d, float seconds)
            {
                MC_Hover.For(d, seconds);
            }
            private static void MC_HoverStop(DataHandler d)
            {
                // The lookup is null-safe on both the handler and its unit. Only an existing
                // MC_Hover component is touched; none is added.
                MC_Hover h = d != null && d.unit != null ? d.unit.GetComponent<MC_Hover>() : null;
                // until is set to 0 on the found hover; when there is none, nothing changes.
                if (h != null) h.until = 0f;
            }
        }
    }
}
