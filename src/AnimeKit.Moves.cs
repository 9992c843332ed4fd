/*
 * Channelled and area attacks the moves are built from: a beam with charge, firing, clash and fade
 * phases; dashes through chosen targets or along a line; a cone blast; a timed ground field; a
 * speed buff; and a nearest-foe picker. The coroutines are run by the caller and lean on shared
 * helpers from the other parts of this class (Root, Target, Foes, Hurt, SegDist, Orb). Beam and
 * DashThrough read MC_CombatHooks.CurrentAbility before their first yield, so the name they keep
 * is the one set when they start. Hits go through Hurt, which skips dead units and units an
 * infinity guard repels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameMode;

namespace GarneNo
{
    public static partial class MC_AnimeKit
    {
        // ---- Richer forms: a beam gathers in the palm and builds in size. ----
        internal static IEnumerator Beam(MC_AbilityCtx c, Vector3 dir, float length, float width,
                                         float damage, float charge, float seconds, Color colour, float push,
                                         Func<float, Vector3> steer = null)
        {
            // Taken before any yield. Hurt swaps CurrentAbility while it works, and other moves
            // run between frames, so a later read could return another move's name.
            string ability = MC_CombatHooks.CurrentAbility;
            // The charge time may be changed by Charge. The returned value, not the argument,
            // sizes the root, the upright hold and the gather phase below.
            charge = Charge(c, charge);
            // The root covers charge, firing and a 0.2 s margin. For example, charge 1 and seconds
            // 1.5 root the caster for 2.7 s. The upright hold lasts 0.2 s longer than the root.
            Root(c, charge + seconds + 0.2f);
            MC_StayUpright.For(c.data, charge + seconds + 0.4f);
            // The search range is beam length plus 10 m, so a foe just outside reach can still be
            // picked and tracked.
            DataHandler target = Target(c, length + 10f);
            // A moving target makes every beam a guess, so it aims at the intercept instead.
            if (steer == null) dir = MC_AimLead.Turn(target, c.Pos, dir, 0f, charge + 0.05f, false, c.data);

            // Where the beam leaves from follows the body and the aim.
            System.Func<Vector3> emitter = () => c.Pos + Vector3.up * 0.25f + dir * 0.7f;

            // Stays null when there is no charge time. The gather orb exists only inside the
            // charge branch.
            GameObject gather = null;
            if (charge > 0f)
            {
                gather = Orb(colour, 0.1f);
                // The stream is attached to the gather orb for the charge time, so it follows the
                // orb as the orb moves with the emitter.
                MC_Vfx.Stream(gather.transform, colour, 150f, charge, 0.25f, -4f, 0f, 2f);
                // Start of the charge. Both the interrupt check and the growth fraction measure
                // from here.
                float t0 = Time.time;
                while (Time.time < t0 + charge)
                {
                    // On an interrupt only the gather orb exists, so destroying it is the only
                    // cleanup needed before leaving. Core, bloom and clash are not created yet.
                    if (c.host != null && c.host.Interrupted(t0))
                    {
                        UnityEngine.Object.Destroy(gather);
                        MC_FloatText.Show(c.data.mainRig.transform, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
                        c.host?.NoteInterrupted(c.slot);
                        yield break;
                    }
                    // Charge progress runs from 0 to 1. With width 2, halfway through the orb
                    // scale is Lerp(0.1, 1.8, 0.5) = 0.95.
                    float p = (Time.time - t0) / charge;
                    // The orb follows the emitter every frame, so it tracks the caster's body and
                    // the current aim.
                    gather.transform.position = emitter();
                    gather.transform.localScale = Vector3.one * Mathf.Lerp(0.1f, width * 0.9f, p);
                    // About one frame in four throws a spark from the orb to a random point 1.5
                    // widths away.
                    if (UnityEngine.Random.value < 0.25f)
                        MC_Vfx.Lightning(gather.transform.position, gather.transform.position + UnityEngine.Random.onUnitSphere * width * 1.5f, colour, 0.03f, 0.1f, 5, 0.2f);
                    yield return null;
                }
                // The gather orb is removed as firing starts. The core orb created below takes its
                // place at the emitter.
                UnityEngine.Object.Destroy(gather); gather = null;
            }
            // A caster that dies during the charge never fires. Nothing beyond the gather orb has
            // been made yet, so leaving here leaks nothing.
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_Vfx.Flash(emitter(), colour, 10f, 6f, 0.3f);
            MC_CamShake.Shake(0.12f, 0.3f);

            // Either a cel-styled beam or the generic core-and-bloom beam, never both.
            MC_CelBeam cel = MC_FxStyle.Beam(colour, width);
            // The generic look is made only when no cel beam exists. Every null-conditional call
            // below depends on this either-or.
            MC_BeamLook look = cel != null ? null : new MC_BeamLook(colour, width);
            // The core sits at the emitter and the bloom at the beam's tip. Both are renewed and
            // destroyed by this routine alone.
            GameObject core = Orb(colour, width * 1.1f);
            GameObject bloom = Orb(colour, width * 1.7f);
            // The core's light reaches 60% of the beam length. For example, a 25 m beam gives a 15
            // m light range.
            Light hotLight = core.GetComponent<Light>();
            hotLight.range = length * 0.6f; hotLight.intensity = 4f;
            // A dressed beam carries its own bulb; three stacked on top read as the same flare.
            if (cel != null) { MC_FxStyle.HideGlow(core); MC_FxStyle.HideGlow(bloom); }
            // The trail, fx and dress all belong to the generic look and stay null under a cel
            // beam, so the cleanup calls use null-conditionals.
            ParticleSystem trail = cel != null ? null : MC_Vfx.Stream(bloom.transform, colour, 120f, seconds, 0.4f, 7f, 0.2f, 0.4f);
            MC_BeamFx fx = cel != null ? null : new MC_BeamFx(colour, width);
            // The dress is chosen by the ability name captured at the start, not by whatever
            // CurrentAbility holds now.
            MC_BeamDress dress = cel != null ? null : MC_FxRework.BeamDress(ability, colour, width, c.data);
            if (dress != null) dress.Fire(emitter(), dir);
            if (cel == null) MC_Polish.BeamFires(emitter(), dir, colour, width);

            // Firing lasts at least 0.1 s, even if seconds is zero or negative.
            float end = Time.time + Mathf.Max(0.1f, seconds);
            // Damage is split into equal shares per 0.1 s hit tick. For example, 220 damage over
            // 1.5 s is 15 ticks of about 14.7. Under 0.1 s one tick takes the whole amount. Ticks
            // in a held or extended clash each spend the same share again.
            float nextHit = 0f, spend = damage / Mathf.Max(1f, seconds / 0.1f);
            // Start of firing. The interrupt check and the steer progress both measure from here.
            float t1 = Time.time;
            // The clash is registered with damage per second. For example, 220 over 1.5 s gives
            // about 146.7. It stays registered until Unregister runs after the loop.
            MC_BeamClash clash = MC_BeamClash.Register(c, colour, damage / Mathf.Max(0.1f, seconds), ability);
            // Zero makes the first frame spawn particles at once. nextHit = 0 does the same for
            // the first hit tick.
            float nextParticles = 0f;
            // The beam runs past its end while the clash holds or is extended. The cap is 12 s
            // past end, and because end grows while frozen, the cap moves with it.
            // A lost clash keeps it for one more step, which takes the loss.
            while ((Time.time < end || clash.Holding || Time.time < clash.ExtendUntil || clash.lost)
                   && MC_PFx.Alive(c.data) && Time.time < end + 12f)
            {
                // An interrupt breaks instead of using yield break, so the clash unregister, the
                // fade and the destroys after the loop still run.
                if (c.host != null && c.host.Interrupted(t1))
                {
                    MC_FloatText.Show(c.data.mainRig.transform, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
                    c.host?.NoteInterrupted(c.slot);
                    break;
                }
                // A frozen beam stays where it was but still ticks and still costs.
                if (MC_Freeze.IsFrozen(c.data))
                {
                    // Each frozen frame pushes end out by one frame, so the frozen time does not
                    // count toward the firing time. The 12 s cap moves with it.
                    end += Time.deltaTime; // the held glow does not end while it is held
                    // Tells the clash this beam is frozen. The flag is cleared on the first
                    // unfrozen frame.
                    clash.frozen = true;
                    look?.Hold();
                    // The leases on core and bloom are renewed for 0.6 s in every phase, even
                    // frozen ones, so the orbs stay alive as long as this loop keeps going.
                    MC_FxLease.Renew(core, 0.6f); MC_FxLease.Renew(bloom, 0.6f);
                    yield return null;
                    continue;
                }
                // Unfrozen frames clear the flag set while frozen.
                clash.frozen = false;
                // A steer function takes priority over target tracking.
                if (steer != null)
                {
                    // Steer gets firing progress from 0 to 1 over the nominal seconds. The clamp
                    // holds it at 1 through any clash extension.
                    Vector3 want = steer(Mathf.Clamp01((Time.time - t1) / Mathf.Max(0.1f, seconds)));
                    // The beam turns toward the wanted direction at 160 degrees per second at
                    // most, so it sweeps instead of snapping.
                    dir = Vector3.RotateTowards(dir, want, 160f * Mathf.Deg2Rad * Time.deltaTime, 0f).normalized;
                }
                else if (target != null && MC_PFx.Alive(target))
                {
                    // The direction is measured from the emitter, not from the body centre, so the
                    // beam aims from where it leaves.
                    Vector3 want = target.mainRig.position - emitter();
                    Vector3 wanted = want.normalized;
                    // Homing casters turn at 160 degrees per second and others at 40. At 60 fps
                    // that is about 0.67 degrees per frame for a normal caster.
                    dir = Vector3.RotateTowards(dir, wanted, (c.homing ? 160f : 40f) * Mathf.Deg2Rad * Time.deltaTime, 0f).normalized;
                }
                Vector3 from = emitter();
                // The beam's full reach, before any cut.
                Vector3 end2 = from + dir * length;
                RaycastHit h;
                // Map geometry cuts the beam at the first wall it hits. Units are not on this
                // mask.
                if (Physics.Raycast(from, dir, out h, length, LayerMask.GetMask("Map"))) end2 = h.point;
                // The clash may move the tip to where opposing beams meet, so later cuts start
                // from that point.
                end2 = clash.Update(from, end2);
                // A lost clash shows its text, hurts the caster with any backlash, pushed back
                // against the aim, then leaves the loop into the normal cleanup.
                if (clash.lost)
                {
                    MC_FloatText.Show(c.data.mainRig.transform, clash.LossText, new Color(1f, 0.4f, 0.3f));
                    // The backlash is guarded, so a failure there still reaches the break and the
                    // cleanup.
                    if (clash.backlash > 0f) try { Hurt(c, c.data, clash.backlash, -dir * 10f, 3f); } catch (Exception e) { Debug.LogWarning("UC++ : beam backlash failed: " + e.Message); }
                    break;
                }
                // A held beam ignores blocks: the fight holds there instead.
                if (!clash.Holding) end2 = BlockedByGiant(c, from, end2, width, colour);
                // An infinity guard stops the beam short as well.
                end2 = MC_InfinityGuard.BeamEnd(from, end2, c.Team, c.unit, width * 0.5f + 0.6f);
                // The signature overlay uses the same tip and the clash's width factor as the main
                // visuals.
                if (MC_SigCast.Active(c)) MC_SigFx.BeamTick(from, end2, width * clash.WidthMul, colour, MC_SigCast.Fam(c));
                // Struggle is 0.7 while the clash holds and 0 otherwise.
                if (look != null) { look.Struggle = clash.Holding ? 0.7f : 0f; look.Tick(from, end2, clash.WidthMul); }
                // A cel beam widens by 15% on top of the clash factor while the clash holds.
                if (cel != null) cel.Tick(from, end2, clash.WidthMul * (clash.Holding ? 1.15f : 1f));
                MC_FxLease.Renew(core, 0.6f); MC_FxLease.Renew(bloom, 0.6f);
                // The core marks the source and the bloom marks the impact point, so the bloom
                // follows every cut to the tip.
                core.transform.position = from;
                bloom.transform.position = end2;
                bloom.transform.localScale = Vector3.one * width * 1.7f * clash.WidthMul;
                if (fx != null) fx.Tick(from, end2);
                if (dress != null) dress.Tick(from, end2);
                // Hits land every 0.1 s at most and no more than once per frame, so low frame
                // rates give fewer ticks.
                if (Time.time >= nextHit)
                {
                    nextHit = Time.time + 0.1f;
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        // Dead units and the caster's own team are skipped.
                        if (!MC_PFx.Alive(d) || d.team == c.Team) continue;
                        // A unit is hit within half the width plus 0.6 m of the beam segment. For
                        // example, width 2 gives 1.6 m. Push is only a tenth of the push value.
                        if (SegDist(d.mainRig.position, from, end2) <= width * 0.5f + 0.6f) MC_AnimeKit.Hurt(c, d, spend, dir * push * 0.1f, 0.2f);
                    }
                    // Only the generic look gets these sparks: half of the hit ticks add one
                    // between two random points along the beam.
                    if (UnityEngine.Random.value < 0.5f && cel == null)
                        MC_Vfx.Lightning(Vector3.Lerp(from, end2, UnityEngine.Random.value), Vector3.Lerp(from, end2, UnityEngine.Random.value) + UnityEngine.Random.insideUnitSphere * width, colour, 0.03f, 0.1f, 5, 0.3f);
                }
                // Shot burning, dust and the late re-root run every 0.15 s, not every frame.
                if (Time.time >= nextParticles)
                {
                    nextParticles = Time.time + 0.15f;
                    BurnShots(c, from, end2, width, colour);
                    MC_Polish.BeamDust(from, end2, width);
                    // In the last 0.3 s, while a clash still holds or is extended, the root and
                    // upright hold are renewed in short steps so the caster stays planted past the
                    // nominal end.
                    if (Time.time > end - 0.3f && (clash.Holding || Time.time < clash.ExtendUntil))
                    {
                        Root(c, 0.4f);
                        MC_StayUpright.For(c.data, 0.5f);
                    }
                }
                yield return null;
            }
            // Stops new trail particles. Nothing is destroyed here.
            if (trail != null) trail.Stop();
            // Unregistered before the fade, so the thinning beam can no longer clash.
            MC_BeamClash.Unregister(clash);
            // The beam thins away instead of snapping off.
            float fadeFor = 0.3f, fadeAt = Time.time;
            // The fade lasts 0.3 s. left goes from 1 to 0 and is passed to whichever look exists.
            while (Time.time < fadeAt + fadeFor)
            {
                float left = 1f - (Time.time - fadeAt) / fadeFor;
                look?.Fade(left);
                cel?.Fade(left);
                MC_FxLease.Renew(core, 0.6f); MC_FxLease.Renew(bloom, 0.6f);
                yield return null;
            }
            // fx and dress finish inside guards, so a failure there still lets core and bloom be
            // destroyed.
            try { fx?.Done(); } catch (Exception) { }
            try { dress?.Done(); } catch (Exception) { }
            look?.Done();
            cel?.Done();
            // Core and bloom are destroyed last, after every look is done.
            UnityEngine.Object.Destroy(core);
            UnityEngine.Object.Destroy(bloom);
        }

        /// <summary>
        /// Destroys enemy projectiles touching the beam, at most 8 per call. The whole sweep sits
        /// in a try, so any exception ends it silently.
        /// </summary>
        static void BurnShots(MC_AbilityCtx c, Vector3 a, Vector3 b, float width, Color colour)
        {
            try
            {
                // The capsule runs from the beam's start to its tip, with a radius of half the
                // width plus 0.3 m.
                Collider[] near = Physics.OverlapCapsule(a, b, width * 0.5f + 0.3f);
                int n = 0;
                foreach (Collider col in near)
                {
                    // Once 8 shots are destroyed the remaining colliders are skipped.
                    if (col == null || n >= 8) continue;
                    // The search goes up the parents, so a collider on a child object still finds
                    // its projectile.
                    ProjectileHit shot = col.GetComponentInParent<ProjectileHit>();
                    if (shot == null) continue;
                    TeamHolder t = shot.GetComponent<TeamHolder>();
                    // A shot with no TeamHolder counts as hostile and is destroyed.
                    if (t != null && t.team == c.Team) continue;
                    Vector3 at = shot.transform.position;
                    MC_Vfx.Burst(at, colour, 10, 4f, 0.2f, 0.25f, 0f, 0.2f);
                    MC_FxPlus.Glow(at, Color.Lerp(colour, Color.white, 0.5f), 0.8f, 0.12f, true);
                    UnityEngine.Object.Destroy(shot.gameObject);
                    n++;
                }
            }
            catch (Exception) { }
        }

        // Cuts the beam short at the first giant enemy standing in it.
        static Vector3 BlockedByGiant(MC_AbilityCtx c, Vector3 from, Vector3 to, float width, Color colour)
        {
            // Only units at least three times the caster's size block it.
            float bigLimit = Mathf.Max(0.1f, c.data.mainRig.transform.lossyScale.y) * 3f;
            // Direction and length of the current beam, already cut by the map and the clash.
            Vector3 dir = (to - from).normalized;
            float len = (to - from).magnitude;
            // hit stays null unless some giant qualifies. In that case the tip comes back
            // unchanged.
            DataHandler hit = null;
            Vector3 point = to;
            // Each qualifying unit shortens len, so later units must be closer to block. The loop
            // ends with the nearest blocker.
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.team == c.Team) continue;
                // Only units at least three times the caster's height scale count. For example, a
                // caster of scale 1 needs a unit of scale 3 or more.
                if (d.mainRig.transform.lossyScale.y < bigLimit) continue;
                Vector3 rel = d.mainRig.position - from;
                float along = Vector3.Dot(rel, dir);
                // Units behind the emitter or past the current length are ignored.
                if (along <= 0f || along >= len) continue;
                // The side distance to the beam must be less than half the width plus 0.6 times
                // the unit's scale. For example, width 2 and scale 3 give 2.8 m.
                if ((rel - dir * along).magnitude >= width * 0.5f + d.mainRig.transform.lossyScale.y * 0.6f) continue;
                len = along;
                hit = d;
            }
            if (hit == null) return to;
            // The tip stops 0.4 times the giant's scale before its centre, but never closer than
            // 0.5 m to the emitter. For example, a giant 10 m out with scale 4 stops the beam at
            // 8.4 m.
            point = from + dir * Mathf.Max(0.5f, len - hit.mainRig.transform.lossyScale.y * 0.4f);
            // Streaks show at the blocked tip on about three calls in ten.
            if (UnityEngine.Random.value < 0.3f) MC_FxPlus.Streaks(point, colour, 8, 9f, 0.25f, 0.08f, 0.3f);
            return point;
        }

        // Dashes through each target in turn, hitting it on the far side.
        internal static IEnumerator DashThrough(MC_AbilityCtx c, List<DataHandler> targets, float damage,
                                                Color colour, float gap, Action<DataHandler> extra = null)
        {
            // Read before any yield so the dash dress uses this move's name on every leg.
            string dashName = MC_CombatHooks.CurrentAbility;
            // The trail lasts for all legs plus 0.4 s. For example, 4 targets with a 0.1 s gap
            // give 0.8 s. Gap is floored at 0.05 s here but not in the wait between legs.
            var trail = MC_Vfx.Trail(c.data.mainRig.transform, colour, 0.6f, 0.35f, targets.Count * Mathf.Max(0.05f, gap) + 0.4f);
            // The upright hold lasts 0.2 s longer than the trail.
            MC_StayUpright.For(c.data, targets.Count * Mathf.Max(0.05f, gap) + 0.6f);
            foreach (DataHandler t in targets)
            {
                // If the caster dies the whole chain stops. A dead target is only skipped.
                if (!MC_PFx.Alive(c.data)) break;
                if (!MC_PFx.Alive(t)) continue;
                Vector3 from = c.Pos;
                // The direction is flattened, so the dash runs level even if the target is higher
                // or lower.
                Vector3 dir = Flat(t.mainRig.position - from);
                // The landing point is 1.3 m past the target, on the far side.
                Vector3 to = t.mainRig.position + dir * 1.3f;
                // It goes through the target and then stops at whatever is behind them, rather
                // than coming out the other side into the map.
                RaycastHit wall;
                // If map geometry lies between the caster and the landing point, the caster stops
                // 0.8 m short of the wall. Triggers are ignored.
                if (Physics.Raycast(from, to - from, out wall, (to - from).magnitude, MC_UnitOps.MapMask,
                                    QueryTriggerInteraction.Ignore)) to = wall.point - (to - from).normalized * 0.8f;
                // Carried toward the landing point over four frames rather than teleported.
                Vector3 step = MC_UnitOps.SafeOffset(from, to - from) / 4f;
                // The blink runs from the start to where the full offset would land.
                MC_FxForms.Blink(c.data, from, from + step * 4f, colour); // what leaves in the body's place
                // Four equal steps, one per frame, stopping early if the caster dies.
                for (int i = 0; i < 4 && MC_PFx.Alive(c.data); i++) { MC_UnitOps.Move(c.data, step); yield return null; }
                // The end is reread from the body, since the moves may not have reached the
                // planned point.
                to = c.Pos;
                MC_Vfx.Lightning(from, to, colour, 0.12f, 0.3f, 12, 0.35f);
                MC_FxRework.DashDress(dashName, from, to, colour); // the path the move is known by
                // The path they came by, so the vanish ends somewhere.
                MC_PFx.Bolt(from + Vector3.up * 0.2f, to + Vector3.up * 0.2f,
                            new Color(colour.r, colour.g, colour.b, 0.6f), 0.5f, 0.25f);
                MC_Vfx.Burst(t.mainRig.position, colour, 35, 7f, 0.3f, 0.4f, 0.3f, 0.2f);
                MC_Vfx.Flash(t.mainRig.position, colour, 5f, 3f, 0.15f);
                // Turns the caster's swing toward this target before the hit lands.
                MC_GameSwing.Toward(c.data, t, 0f);
                // The push runs along the flat dash direction with 2 upward.
                Hurt(c, t, damage, dir * 4f, 2f);
                extra?.Invoke(t);
                // The raw gap is used here, so a zero gap moves on after one frame.
                yield return new WaitForSeconds(gap);
            }
        }

        // Through every unit in a line, ending short of any wall in the way.
        internal static void DashLine(MC_AbilityCtx c, Vector3 dir, float distance, float damage, Color colour,
                                      Action<DataHandler> extra = null)
        {
            // Unlike DashThrough, hits are dealt before the move, and the move is one teleport
            // rather than frame steps.
            Vector3 from = c.Pos;
            Vector3 to = from + dir * distance;
            RaycastHit wall;
            if (Physics.Raycast(from, dir, out wall, distance, LayerMask.GetMask("Map"))) to = wall.point - dir * 0.8f;

            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.team == c.Team) continue;
                // Enemies within 1.6 m of the path are hit, whatever the dash length.
                if (SegDist(d.mainRig.position, from, to) > 1.6f) continue;
                MC_GameSwing.Toward(c.data, d, 0.25f);
                // The push runs to the right of the dash direction, since Cross(up, forward)
                // points right, with 2 upward.
                Hurt(c, d, damage, Vector3.Cross(Vector3.up, dir) * 3f, 2f);
                MC_Vfx.Burst(d.mainRig.position, colour, 30, 6f, 0.3f, 0.4f, 0.3f, 0.2f);
                if (extra != null) extra(d);
            }

            MC_StayUpright.For(c.data, 0.8f);
            // Teleport takes an offset, not a position.
            MC_UnitOps.Teleport(c.data, to - from);
            MC_Vfx.Lightning(from, to, colour, 0.16f, 0.45f, 16, 0.5f);
            MC_Vfx.Lightning(from + Vector3.up * 0.4f, to + Vector3.up * 0.4f, Color.white, 0.06f, 0.3f, 12, 0.3f);
            MC_PFx.Bolt(from, to, new Color(colour.r, colour.g, colour.b, 0.5f), 0.6f, 0.35f);
            MC_Vfx.Burst(from, colour, 50, 6f, 0.3f, 0.5f, 0.3f, 0.2f);
            MC_Vfx.Burst(to, Color.white, 40, 5f, 0.25f, 0.4f, 0.3f, 0.2f);
            MC_Vfx.Flash(to, colour, 8f, 5f, 0.25f);
            MC_CamShake.Shake(0.1f, 0.2f);
            // CurrentAbility is read at call time. This method never yields, so it is still this
            // move's name.
            MC_FxRework.DashDress(MC_CombatHooks.CurrentAbility, from, to, colour);
        }

        // A run of small hits with no travel at all, which is how a barrage should read.
        internal static IEnumerator Barrage(MC_AbilityCtx c, DataHandler target, int hits, float damage,
                                            float interval, Color colour, float range, int style = 0)
        {
            // The work is handed to MC_AbilityFx.Barrage and this routine ends when that one does.
            yield return MC_AbilityFx.Barrage(c, target, hits, damage, interval, colour, range, style);
        }

        // A cone of wind ahead, blasting straight back from where it hits. Excludes teammates.
        internal static void Cone(MC_AbilityCtx c, Vector3 dir, float reach, float angle, float damage,
                                  float push, float up, Color colour, Action<DataHandler> extra = null, int style = 0)
        {
            // The origin is fixed at the call, so the cone does not follow the caster afterwards.
            Vector3 origin = c.Pos;
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.team == c.Team) continue;
                Vector3 rel = d.mainRig.position - origin;
                // The distance check is in 3D, but the angle check uses the flattened offset. An
                // angle of 60 allows 30 degrees to each side of dir.
                if (rel.magnitude > reach || Vector3.Angle(dir, Flat(rel)) > angle * 0.5f) continue;
                // Only short cones of 5 m or less with style 0 turn the caster's swing toward each
                // unit.
                if (reach <= 5f && style == 0) MC_GameSwing.Toward(c.data, d, 0.25f);
                // The push is along the flat line from the origin to the unit, scaled by push. up
                // is passed separately.
                MC_AnimeKit.Hurt(c, d, damage, Flat(rel) * push, up);
                if (extra != null) extra(d);
            }
            // The visual span grows with reach and push and is clamped to 0.5–2.5. For example,
            // reach 10 and push 40 give 2.
            float span = Mathf.Clamp(reach / 10f + push / 40f, 0.5f, 2.5f);
            // Fire fans as flame, wind fans as charged air: the reads differ on purpose.
            if (style == 1)
                MC_Fx3.FlameJet(origin + dir * 0.6f + Vector3.up * 0.3f, dir, reach, angle, colour, 0.7f,
                                Mathf.Clamp(span, 0.7f, 1.6f));
            else
                MC_Fx3.AirBlast(origin, dir, reach, angle, colour, span);
            // The shake grows with reach and is clamped to 0.05–0.4. For example, reach 10 gives
            // 0.2.
            MC_CamShake.Shake(Mathf.Clamp(reach * 0.02f, 0.05f, 0.4f), 0.3f);
        }

        // True while the battle is live and the match is not over.
        internal static bool FightOn()
        {
            // When MC_BattleEnd is not live the answer is false, before the game mode is asked.
            if (!MC_BattleEnd.Live) return false;
            try
            {
                // The service is looked up once and kept in modeService.
                if (modeService == null) modeService = ServiceLocator.GetService<GameModeService>();
                // A missing service or game mode counts as the fight still going.
                return modeService == null || modeService.CurrentGameMode == null || !modeService.CurrentGameMode.MatchOver;
            }
            catch (Exception) { return true; }
        }

        // A field on the ground that calls tick with the foes inside every `every` seconds.
        // It takes part in domain clashes and ends early when it is broken.
        internal static IEnumerator Domain(MC_AbilityCtx c, Vector3 centre, float radius, float seconds,
                                              Color colour, float every, Action<List<DataHandler>> tick)
        {
            // The field sits on the ground under centre, but foes are gathered around the raw
            // centre below.
            Vector3 ground = MC_PFx.Ground(centre);
            // A real domain is stretched by its level.
            if (MC_DomainRules.IsDomainName(AbilityName(c))) radius *= MC_DomainRules.LevelReach(c);
            // Registered with the radius after any level stretch, so clashes see the real size.
            MC_DomainClash clash = MC_DomainClash.Register(c, ground, radius, colour);
            string domainName = AbilityName(c);
            bool realDomain = MC_DomainRules.IsDomainName(domainName);
            // The rules run starts here and must be ended with rules.End after the loop.
            MC_DomainRules.Run rules = MC_DomainRules.Run.Start(c, clash, ground, radius, domainName);
            rules.real = realDomain;
            // Only real domains get the expansion effect.
            if (realDomain) MC_DomainRules.Expand(ground, radius, colour, domainName);
            // The HUD tint lasts the full time. Early ends clear it below.
            MC_CombatHud.Tint(colour, seconds);
            // Scenery when it is switched on; otherwise, or when none is built, a plain field edge.
            if (!(MC_CombatHooks.Quality >= 0.5f && MC_CombatHooks.On(MC_CombatHooks.DomainScenery, true)
                  && (c.bp == null || c.slot == null || MC_UnitPowerStore.B(c.bp, c.slot + ".domScenery")))
                || MC_DomainFx.Build(domainName, c, ground, radius, seconds, colour,
                    () => clash.broken || !FightOn(), clash) == null)
                R.StartCoroutine(MC_FxRework.FieldEdge(ground, radius, seconds, colour,
                    () => clash.broken || !FightOn()));
            // How long hits inside are sure to land; zero means the whole time.
            float sureFor = MC_DomainRules.SlotF(c, "domSureHit");
            // At level 1 the sure-hit window is at most 2.5 s, and an unlimited window becomes 2.5
            // s. For example, 4 or 0 becomes 2.5 and 1.5 stays.
            if (MC_DomainRules.Level(c) == 1 && (sureFor <= 0f || sureFor > 2.5f))
                sureFor = 2.5f;
            // Start of the sure-hit window.
            float opened = Time.time;
            // The ring line has 64 points. It is destroyed after the loop.
            var ring = MC_PFx.NewLine("MC_Domain", colour, 0.25f, 64, true);
            MC_Vfx.Ring(ground, colour, radius, 120);
            MC_Vfx.Flash(ground + Vector3.up * 2f, colour, radius * 2f, 5f, 0.5f);
            // The loop ends at this time or when FightOn turns false.
            float end = Time.time + seconds;
            float spin = 0f, next = 0f;
            while (Time.time < end && FightOn())
            {
                // The clash is checked every frame. A failed rules step also breaks the domain.
                clash.Check();
                if (!clash.broken && !rules.Step()) clash.broken = true;
                // A broken domain shows the banner, clears the HUD tint and leaves at once. Any
                // tick still due is dropped.
                if (clash.broken) { MC_Banner.Show("DOMAIN SHATTERED", colour); MC_CombatHud.Tint(colour, 0f); break; }
                // The ring's spin grows by 30 each second.
                spin += Time.deltaTime * 30f;
                // The ring grows with a cubic ease-out over the first 0.5 s. end - seconds is the
                // opening time. For example, 0.25 s in gives 1 - 0.5^3 = 0.875 of the radius.
                float k = 1f - Mathf.Pow(1f - Mathf.Clamp01((Time.time - (end - seconds)) / 0.5f), 3f);
                MC_PFx.SetRing(ring, ground, Mathf.Max(0.1f, radius * k), spin);
                if (Time.time >= next)
                {
                    // Ticks run every `every` seconds. If every is 0, one runs each frame.
                    next = Time.time + every;
                    try
                    {
                        // Once the sure-hit window has passed, the tick is not called at all. Only
                        // the burst effect keeps running.
                        bool sure = sureFor <= 0f || Time.time - opened <= sureFor;
                        if (sure)
                        {
                            var inside = Foes(c, centre, radius);
                            // An imitation does not reach foes standing in a domain of their own team.
                            if (realDomain) MC_DomainRules.FilterSureHit(inside);
                            else inside.RemoveAll(d => MC_DomainClash.InsideTeamDomain(d.mainRig.position, d.team));
                            // SureHit is true only while the tick runs, and finally resets it even
                            // if the tick throws.
                            MC_DomainRules.SureHit = realDomain;
                            try { tick(inside); }
                            finally { MC_DomainRules.SureHit = false; }
                        }
                    }
                    catch (Exception e) { Debug.LogWarning("UC++ : domain: " + e.Message); }
                    // Each tick puts a small burst at a random angle and distance within the
                    // radius.
                    MC_Vfx.Burst(ground + Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up) * Vector3.forward * radius * UnityEngine.Random.value + Vector3.up * 0.3f,
                                 colour, 10, 2f, 0.3f, 0.6f, -0.3f, 0.2f);
                }
                yield return null;
            }
            // Covers an early end because the fight ended. A broken domain has already cleared the
            // tint, and a full-length one runs out by itself.
            if (!clash.broken && Time.time < end) MC_CombatHud.Tint(colour, 0f);
            // The rules are told whether the domain broke. The clash is then unregistered and the
            // ring destroyed.
            rules.End(clash.broken);
            MC_DomainClash.Unregister(clash);
            UnityEngine.Object.Destroy(ring.gameObject);
        }

        internal static IEnumerator SpeedForce(MC_AbilityCtx c)
        {
            // Defaults to gold unless the context's colour is a custom one.
            Color col = Col(c, new Color(1f, 0.8f, 0.1f));
            // Lasts at least 0.5 s.
            float seconds = Mathf.Max(0.5f, c.duration);
            // Speed percent becomes a move factor. For example, 150 gives 2.5, and a negative
            // amount gives 1.
            float move = 1f + Mathf.Max(0f, c.amount) / 100f;
            Transform body = c.data.mainRig.transform;
            // Buffs on the caster's timed buff under one fixed key.
            MC_TimedBuff.For(c.data)?.Set("mc_speedforce", move, 0f, 0f, seconds);
            MC_StayUpright.For(c.data, seconds);
            // Lightning and red friction streaks run behind the body.
            MC_Vfx.Trail(body, col, 0.55f, 0.45f, seconds);
            // A second, thinner red-orange trail runs beside the main one.
            MC_Vfx.Trail(body, new Color(1f, 0.25f, 0.1f), 0.3f, 0.3f, seconds);
            MC_Vfx.Stream(body, col, 60f, seconds, 0.2f, 3f, 0f, 0.5f);
            float end = Time.time + seconds;
            float nextSlow = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                if (Time.time >= nextSlow)
                {
                    // Every 0.2 s, foes within 25 m get a 0.35 s slow (move 0.3, attack -0.6). It
                    // lapses soon after a foe leaves range or the buff ends.
                    nextSlow = Time.time + 0.2f;
                    foreach (DataHandler d in Foes(c, c.Pos, 25f))
                        MC_TimedBuff.For(d)?.Set("mc_slowtime", 0.3f, -0.6f, 0f, 0.35f);
                }
                // Most frames roll for a spark, and about 35% get one. It runs from the body back
                // against the flat velocity.
                if (UnityEngine.Random.value < 0.35f)
                {
                    Vector3 p = c.Pos;
                    MC_Vfx.Lightning(p + UnityEngine.Random.insideUnitSphere * 0.5f,
                                     p - Flat(c.data.mainRig.velocity) * 2.5f + UnityEngine.Random.insideUnitSphere * 0.8f,
                                     col, 0.05f, 0.15f, 7, 0.3f);
                }
                yield return null;
            }
        }

        internal static List<DataHandler> NearestFoes(MC_AbilityCtx c, int count, float range)
        {
            // Only foes within range are considered, then sorted by squared distance from the
            // caster.
            var foes = Foes(c, c.Pos, range);
            Vector3 p = c.Pos;
            foes.Sort((a, b) =>
            {
                Vector3 da = a.mainRig.position - p; float sa = da.sqrMagnitude;
                Vector3 db = b.mainRig.position - p; float sb = db.sqrMagnitude;
                return sa.CompareTo(sb);
            });
            // The list is cut to count. A count of 0 leaves it empty, and fewer foes than count
            // are all returned.
            if (foes.Count > count) foes.RemoveRange(count, foes.Count - count);
            return foes;
        }
    }
}
