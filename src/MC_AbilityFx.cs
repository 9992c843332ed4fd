/*
 * Builds ability effects out of beams, glows, bursts, camera shakes and damage calls. Most take an
 * MC_AbilityCtx and use its amount, radius and duration as damage, reach and hold time. Effects
 * returned as IEnumerator do nothing until a caller runs them as coroutines. Nested coroutines
 * started from inside an effect go through the shared runner R. Several effects recheck
 * MC_PFx.Alive after each wait, since the caster or target may die in between, and keep a HashSet
 * of foes already hit so a foe met again on a later step is hurt only once. PushRing, Pull,
 * ZeroGravityTouch, Erasure and Haki only draw and deal no damage.
 */
namespace GarneNo
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Landfall.TABS;
    using UnityEngine;

    /// <summary>
    /// Ability effects: finishers, blasts and fields built from the shared fx helpers. Effects that
    /// play out over time are coroutines.
    /// </summary>
    public static class MC_AbilityFx
    {
        /// <summary>
        /// Every effect starts nested coroutines through this runner, because a static class has no
        /// StartCoroutine of its own.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }

        // ------------------------------------------------------------ finishers

        /// <summary>Barrage — a point-blank spray across a flurry of hits. Style selects the look:
        /// 0 energy ghosts, 1 fists over the target, 2 sword slashes.</summary>
        public static IEnumerator Barrage(MC_AbilityCtx c, DataHandler target, int hits, float damage, float interval, Color colour, float range, int style)
        {
            // Both spans cover the whole spray plus a margin. For example, hits 10 and interval
            // 0.1 give Root 1.2 s and StayUpright 1.4 s, so the caster stays held a little past
            // the last wait.
            MC_AnimeKit.Root(c, hits * interval + 0.2f);
            MC_StayUpright.For(c.data, hits * interval + 0.4f);
            Color skin = new Color(1f, 0.78f, 0.62f);

            // Each pass deals one hit of damage and then waits interval seconds, so the spray
            // lasts about hits × interval.
            for (int i = 0; i < hits; i++)
            {
                // If the caster dies the spray stops at once, so a dead caster never keeps dealing
                // hits.
                if (!MC_PFx.Alive(c.data)) yield break;
                // re-acquire if the current target died mid-spray
                if (!MC_PFx.Alive(target))
                {
                    // Looks for the nearest candidate within range of the caster. The spray goes
                    // on against whoever is found.
                    target = MC_PQ.Nearest(c.Pos, range, true, c.Team, false);
                    // Nothing left in range ends the whole coroutine, and the finisher after the
                    // loop is skipped as well.
                    if (target == null) yield break;
                }

                // The impact point is jittered up to 0.35 around the target's rig, so repeated
                // hits don't stack on one spot.
                Vector3 p = target.mainRig.position + Random.insideUnitSphere * 0.35f;
                // Horizontal direction from caster to target. It orients the effects below and
                // also sets the knockback and shake direction.
                Vector3 dir = Flat(target.mainRig.position - c.Pos);

                switch (style)
                {
                    // Style 1: the fist animation runs as its own coroutine, and the punch effect
                    // follows 0.06 s later. The lambda captures p and dir for this hit.
                    case 1:
                        // fist frames first, then the blow lands
                        R.StartCoroutine(MC_Fx3.RubberPunch(c.data, p, skin, 0.15f));
                        MC_PQ.Later(0.06f, () => MC_Fx3.Punch(p, dir, Color.white, 0.3f));
                        break;
                    case 2:
                        // Even hits cut from one side and odd hits from the other, each with a
                        // random vertical tilt of up to ±0.6. This keeps the slashes alternating
                        // instead of repeating.
                        Vector3 perp = (Vector3.Cross(Vector3.up, dir) * (i % 2 == 0 ? 1f : -1f)
                            + Vector3.up * Random.Range(-0.6f, 0.6f)).normalized;
                        // The arc starts 0.6 back from the impact point along dir. Its second axis
                        // is perpendicular to both the slash plane and the approach direction.
                        MC_SlashVary.Arc(MC_SlashVary.Look.Flurry, c.data, p - dir * 0.6f, perp,
                            Vector3.Cross(perp, dir).normalized, 1.2f, 130f, colour, 0.25f, 0.22f);
                        MC_FxPlus.Streaks(p, colour, 5, 5f, 0.2f, 0.06f, 0.5f);
                        break;
                    default:
                        // Style 0 and any unknown style: a translucent ghost is placed 60% of the
                        // way from a jittered point near the caster's chest to the impact point.
                        Vector3 from = c.Pos + Vector3.up * 0.3f + Random.insideUnitSphere * 0.4f;
                        Color bright = colour; bright.a = 0.45f;
                        MC_Stands.Ghost(Vector3.Lerp(from, p, 0.6f), Quaternion.identity, bright, 0.2f, 0.1f);
                        MC_Fx3.Punch(p, dir, colour, 0.3f);
                        break;
                }
                // Only the fist and sword styles turn the caster's swing toward the target. Energy
                // ghosts leave the body still.
                if (style != 0) MC_GameSwing.Toward(c.data, target, 0.2f);

                // Knockback is small, at 0.8 along dir, so a long flurry doesn't push the target
                // out of range.
                MC_AnimeKit.Hurt(c, target, damage, dir * 0.8f);
                // Shakes on hits 0, 4, 8 and so on, which is one in four hits, to keep the camera
                // from jittering on every blow.
                if (i % 4 == 0) MC_CamShake.ShakeDir(dir, 0.04f, 0.08f);
                yield return new WaitForSeconds(interval);
            }

            // finisher — an upward swing off the last hit
            if (MC_PFx.Alive(target))
            {
                // The direction is recomputed here because the target may have been re-acquired or
                // moved during the last wait.
                Vector3 dir = Flat(target.mainRig.position - c.Pos);
                // Only the sword style adds a large crescent rising from one unit in front of the
                // target. Every style gets the large punch and the hit-stop.
                if (style == 2)
                    MC_SlashVary.Arc(MC_SlashVary.Look.BigCrescent, c.data, target.mainRig.position - dir, Vector3.up,
                        Vector3.Cross(Vector3.up, dir).normalized, 1.8f, 160f, colour, 0.4f, 0.4f);
                MC_Fx3.Punch(target.mainRig.position, dir, colour, 1.3f);
                MC_Vfx.HitStop(0.08f);
            }
        }

        /// <summary>Seismic drive — explosions step out along a line, with dust, rock spikes and
        /// a crack left behind at each step.</summary>
        public static IEnumerator QuakeLine(MC_AbilityCtx c, Vector3 dir)
        {
            // The line is anchored to the ground under the caster at the start, so later steps
            // don't follow the caster if it moves.
            Vector3 start = c.Feet;
            MC_AnimeKit.Col(c, new Color(0.9f, 0.95f, 1f));
            Vector3 hand = c.Pos + dir * 1.2f + Vector3.up * 0.5f;
            // Nine strobe beams fan around the reach direction at 40° apart, each jittered by
            // ±12°, which covers a full turn (9 × 40 = 360).
            for (int i = 0; i < 9; i++)                               // the reach strobes
            {
                Vector3 perp = Quaternion.AngleAxis(i * 40f + Random.Range(-12f, 12f), dir)
                    * Vector3.Cross(dir, Vector3.up);
                MC_FxPlus.Beam(new[] { hand, hand + perp * 0.7f + Random.insideUnitSphere * 0.2f,
                    hand + perp * Random.Range(1.3f, 2f) }, new Color(1f, 1f, 1f, 0.9f), 0.06f, 0.6f, 0.6f);
            }
            MC_FxPlus.Glow(hand, Color.white, 3f, 0.3f);
            MC_CamShake.ShakeDir(Vector3.up, 0.3f, 0.5f);

            // One explosion every 2 units out to the radius. For example, a radius of 9 fires at
            // 2, 4, 6 and 8, four in all. A radius under 2 fires none.
            for (float d = 2f; d <= c.radius; d += 2f)
            {
                // Each step is snapped to the ground along the line, so the blasts follow slopes.
                Vector3 at = MC_PFx.Ground(start + dir * d);
                // The blast uses the context's amount with a fixed 2.2 radius and 700 force, and
                // passes the caster's team and unit to the helper.
                MC_ExplosionHelper.Explode(at, c.amount, 2.2f, 700f, null, 0.6f, null, true,
                    hostTeam: c.Team, hostUnit: c.unit);
                MC_FxPlus.Shockwave(at, 0.3f, 2.8f, new Color(0.75f, 0.7f, 0.62f));
                MC_Vfx.Burst(at + Vector3.up * 0.2f, new Color(0.62f, 0.56f, 0.48f, 0.9f), 14, 4f, 0.45f, 0.8f, 0.3f, 0.8f);
                for (int i = 0; i < 3; i++)
                {
                    Vector2 o = Random.insideUnitCircle * 1.2f;
                    MC_Fx3.RockSpike(at + new Vector3(o.x, 0f, o.y), Random.Range(0.8f, 1.8f),
                        Random.Range(0.5f, 0.9f), 1.8f);
                }
                // The crack is a dark three-point beam lying across the line, ±1.8 to the sides
                // with a small bend forward. It sits 0.04 above the ground, and its 4 s hold makes
                // it outlast the blast.
                Vector3 perp = Vector3.Cross(Vector3.up, dir);
                MC_FxPlus.Beam(new[] { at - perp * 1.8f + Vector3.up * 0.04f,
                    at + dir * 0.4f + Vector3.up * 0.04f, at + perp * 1.8f + Vector3.up * 0.04f },
                    new Color(0.06f, 0.05f, 0.04f, 0.85f), 0.18f, 4f, 0.4f);
                // The 0.07 s wait between steps makes the explosions walk outward instead of
                // firing all at once.
                yield return new WaitForSeconds(0.07f);
            }
        }

        /// <summary>Black Flash / Divergent Fist / Highest Height — an optional rooted charge-up
        /// (for the rock kind), a teleport into reach, and the kind's own blow.</summary>
        public static IEnumerator BigPunch(MC_AbilityCtx c, string kind)
        {
            // Only this exact kind string gets the charge-up. Any other kind skips it and goes
            // straight to the target search.
            bool rock = kind == "Jajanken - Rock";
            Color gold = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.3f));
            if (rock)
            {
                // The root lasts the charge time plus 0.2 s, so the caster stays put through the
                // whole charge.
                MC_AnimeKit.Root(c, c.duration + 0.2f);
                float t0 = Time.time;
                Transform hand = c.data.rightHand ? c.data.rightHand : c.data.mainRig.transform;
                // The glow follows the hand and grows from 0.2 scale. Its life is at least 0.3 s
                // so it can't end before a very short charge.
                MC_FxAnim blur = MC_FxPlus.GlowPiece(hand.position, gold, 2f,
                    Mathf.Max(0.2f, c.duration) + 0.1f);
                blur.follow = hand; blur.from = Vector3.one * 0.2f; blur.easePow = 1.5f; blur.pulse = 0.3f;
                // The charge runs at least 0.1 s even when duration is zero or negative, with a
                // ground shockwave every 0.15 s.
                while (Time.time < t0 + Mathf.Max(0.1f, c.duration))
                {
                    MC_FxPlus.Shockwave(c.Feet, 2f, 0.2f, gold, 0.25f);
                    yield return new WaitForSeconds(0.15f);
                }
            }

            // Searches up to 4 beyond the radius, so a target just outside reach can still be
            // blinked to.
            DataHandler target = MC_AnimeKit.Target(c, c.radius + 4f);
            if (target == null || !MC_PFx.Alive(c.data)) yield break;
            // teleport: blink next to the target
            if ((target.mainRig.position - c.Pos).magnitude > c.radius)
            {
                Vector3 from = c.Pos;
                Vector3 to = target.mainRig.position - Flat(target.mainRig.position - from) * 1.2f;
                MC_FxPlus.Beam(new[] { from, to }, new Color(1f, 1f, 1f, 0.5f), 0.4f, 0.25f, 0.7f);
                MC_UnitOps.Teleport(c.data, to - from);
            }
            // Direction and hit point are taken after any teleport, so they reflect the caster's
            // new position.
            Vector3 dir = Flat(target.mainRig.position - c.Pos);
            Vector3 hit = target.mainRig.position;
            if (kind == "Black Flash")
            {
                Color black = MC_AnimeKit.Col(c, new Color(0.9f, 0.05f, 0.1f));
                // Nine bolts burst from the hit point, 1.2 to 2.4 long. Bolts 0, 3 and 6 use the
                // colour kept in black and the rest are near-black.
                for (int i = 0; i < 9; i++)
                {
                    Vector3 off = Random.onUnitSphere * Random.Range(1.2f, 2.4f);
                    MC_Vfx.Lightning(hit, hit + off, i % 3 == 0 ? black : new Color(0.03f, 0f, 0.02f, 1f), 0.09f, 0.4f, 8, 0.5f);
                }
                MC_Fx3.Punch(hit, dir, black, 2f);
                MC_CombatHud.Flash(new Color(0, 0, 0), 0.55f, 0.08f);
                MC_Vfx.HitStop(0.16f);
                MC_Banner.Show("BLACK FLASH", black);
                // The single hit uses the full amount with strong knockback, 16 along dir.
                MC_AnimeKit.Hurt(c, target, c.amount, dir * 16f, 4f);
            }
            else if (kind == "Divergent Fist")
            {
                Color blue = MC_AnimeKit.Col(c, new Color(0.3f, 0.5f, 1f));
                MC_Fx3.Punch(hit, dir, blue, 0.6f);
                // Divergent Fist hits twice, 0.35 s apart. The second hit deals 1.3 × amount, so
                // an amount of 100 deals 100 and then 130. The second hit is skipped if the first
                // killed the target.
                MC_AnimeKit.Hurt(c, target, c.amount, dir * 4f, 1f);
                yield return new WaitForSeconds(0.35f);
                if (MC_PFx.Alive(target))
                {
                    MC_Fx3.Punch(target.mainRig.position, dir, blue, 1.5f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(target.mainRig.position), 0.2f, 3f, blue, 0.4f);
                    MC_AnimeKit.Hurt(c, target, c.amount * 1.3f, dir * 10f, 3f);
                }
            }
            else // Highest Height — rising gold strike
            {
                MC_Fx3.Punch(hit, dir, gold, 2f);
                // The air blast starts half a unit behind the target so it sweeps through it along
                // dir.
                MC_Fx3.AirBlast(hit - dir * 0.5f, dir, 8f, 35f, gold, 1.4f);
                MC_Vfx.HitStop(0.1f);
                MC_AnimeKit.Hurt(c, target, c.amount, dir * 22f, 6f);
            }
        }

        /// <summary>A glowing ball that rides outward from the hand, knocking back whoever it
        /// passes through and leaving rings behind, then an air blast at its end.</summary>
        public static IEnumerator Delaware(MC_AbilityCtx c, Vector3 dir)
        {
            Color col = MC_AnimeKit.Col(c, new Color(0.85f, 1f, 0.9f));
            // Falls back to the main rig when the unit has no right hand. APShot and BigPunch use
            // the same fallback.
            Transform hand = c.data.rightHand ? c.data.rightHand : c.data.mainRig.transform;
            Vector3 pos = hand.position;
            MC_Fx3.Punch(pos + dir * 0.4f, dir, col, 0.8f);
            MC_FxAnim ball = MC_FxPlus.GlowPiece(pos, new Color(1f, 1f, 1f, 0.8f), 1.4f, 2f);
            // Start value is set equal to end value, so the ball appears at full size instead of
            // easing in. The short outFrac keeps its fade brief.
            ball.from = ball.to; ball.outFrac = 0.05f;
            // Each foe is hurt at most once, even though the 2.2 check below runs every frame the
            // ball overlaps it.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float travelled = 0f, speed = 32f, nextRing = 0f;
            // The ball moves at 32 units per second, scaled by frame time. A radius of 16 takes
            // about half a second. The loop also ends if the ball object is gone.
            while (travelled < c.radius && ball != null)
            {
                float step = speed * Time.deltaTime;
                travelled += step;
                pos += dir * step;
                ball.transform.position = pos;
                // A ring is dropped every 1.4 units of travel. The first one drops on the first
                // frame because nextRing starts at 0.
                if (travelled >= nextRing)
                {
                    nextRing = travelled + 1.4f;
                    MC_FxAnim ring = MC_FxPlus.Piece("MC_DelawareRing", MC_FxPlus.Quad,
                        MC_FxPlus.RingTex, col, pos, Quaternion.LookRotation(dir), 0.35f);
                    ring.from = Vector3.one * 0.6f; ring.to = Vector3.one * 2.6f; ring.easePow = 4f;
                }
                foreach (DataHandler f in MC_AnimeKit.Foes(c, pos, 2.2f))
                    if (hit.Add(f))
                    {
                        MC_AnimeKit.Hurt(c, f, c.amount, dir * 22f, 5f);
                        MC_Fx3.Punch(f.mainRig.position, dir, col, 0.7f);
                    }
                yield return null;
            }
            // The ball is removed here in case the loop ended on distance. The closing air blast
            // starts 2 units behind the ball's last position.
            if (ball != null) UnityEngine.Object.Destroy(ball.gameObject);
            MC_Fx3.AirBlast(pos - dir * 2f, dir, 6f, 50f, col, 0.7f);
        }

        /// <summary>A fire jet from the hand down to the aimed mark, an explosion there, and a
        /// kickback on the caster.</summary>
        public static void APShot(MC_AbilityCtx c)
        {
            // With no target within 30, the mark falls 6 units ahead along the caster's flat
            // facing.
            DataHandler t = MC_AnimeKit.Target(c, 30f);
            Vector3 from = c.Pos;
            Vector3 mark = t != null ? t.mainRig.position : from + c.Forward * 6f;
            Vector3 dir = (mark - from).normalized;
            Color orange = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.1f));
            Transform hand = c.data.rightHand ? c.data.rightHand : c.data.mainRig.transform;
            // The jet length is the distance to the mark, but never under 2, so a point-blank mark
            // still shows a visible jet.
            MC_Fx3.FlameJet(hand.position, dir, Mathf.Max(2f, (mark - from).magnitude), 10f, orange, 0.18f, 0.9f);
            MC_FxPlus.Glow(hand.position, Color.white, 2.5f, 0.15f);
            // The explosion lands at the mark whether or not the jet visually reaches it.
            MC_AnimeKit.Explode(c, mark, c.amount, c.radius, 600f);
            // Pushes the caster back opposite the flattened shot direction, 7 horizontally plus 3
            // up.
            MC_UnitOps.Impulse(c.data, -Flat(dir) * 7f + Vector3.up * 3f);  // kickback
        }

        /// <summary>The howitzer: a leap toward the target, a spinning charge in the air, then an
        /// explosion wherever he is ("HOWITZER IMPACT!").</summary>
        public static IEnumerator Howitzer(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 30f);
            // Without a target within 30 the ability does nothing at all.
            if (t == null) yield break;
            Vector3 to = t.mainRig.position - c.Pos;
            // Horizontal launch is the flattened offset scaled by distance × 1.5, capped at 18,
            // plus 9 upward. For example, 8 away gives 12, and 20 away gives 18.
            MC_UnitOps.Impulse(c.data, Flat(to) * Mathf.Min(18f, to.magnitude * 1.5f) + Vector3.up * 9f);
            Color orange = MC_AnimeKit.Col(c, new Color(1f, 0.55f, 0.1f));
            MC_Banner.Show("HOWITZER IMPACT!", orange);
            // The charge lasts 0.7 s, with a tick every 0.06 s, which is about twelve ticks. It
            // ends early if the caster dies.
            float t0 = Time.time; float spin = 0f;
            while (Time.time < t0 + 0.7f && MC_PFx.Alive(c.data))   // the spin charging under him
            {
                spin += 55f;
                for (int i = 0; i < 2; i++)
                {
                    // Two glows sit opposite each other at 1.3 from the caster and advance 55° per
                    // tick, so they circle him during the leap.
                    Vector3 off = Quaternion.AngleAxis(spin + i * 180f, Vector3.up) * Vector3.forward * 1.3f;
                    MC_FxPlus.Glow(c.Pos + off, new Color(1f, 0.7f, 0.25f), 1.6f, 0.2f);
                    MC_FxPlus.Streaks(c.Pos + off, orange, 6, 5f, 0.3f, 0.08f, 0.2f);
                }
                MC_Vfx.Burst(c.Pos, new Color(0.25f, 0.22f, 0.2f, 0.7f), 4, 2f, 0.5f, 0.7f, -0.2f, 0.6f);
                yield return new WaitForSeconds(0.06f);
            }
            // The explosion goes off wherever the caster is after the charge, not at the target. A
            // dead caster gets no explosion.
            if (MC_PFx.Alive(c.data))
            {
                MC_AnimeKit.Explode(c, c.Pos, c.amount, c.radius, 900f);
                MC_CamShake.FovPunch(7f, 0.35f);
            }
        }

        /// <summary>A wall of ice laid out along a line: a frosted strip, ice clusters rising step by
        /// step, foes caught near a step hurt and frozen, and cold mist lingering.</summary>
        public static IEnumerator IceWall(MC_AbilityCtx c, Vector3 dir)
        {
            Vector3 start = c.Feet;
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // Hold time is at least 1 s plus 0.5 s. A duration of 0 gives 1.5 s, and the clusters,
            // strip and mist all use it.
            float hold = Mathf.Max(1f, c.duration) + 0.5f;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Eight ground-snapped points at fractions i/7 of the radius give the frosted strip
            // its shape. The wider pale beam outlasts the core by 0.5 s.
            Vector3[] path = new Vector3[8];
            for (int i = 0; i < path.Length; i++)
                path[i] = MC_PFx.Ground(start + dir * c.radius * i / (path.Length - 1)) + Vector3.up * 0.05f;
            MC_FxPlus.BeamPiece(path, new Color(0.82f, 0.94f, 1f, 0.55f), 2.6f, hold + 0.5f, 0.3f).thinTo = 1f;
            MC_FxPlus.BeamPiece(path, new Color(0.6f, 0.85f, 1f, 0.8f), 0.6f, hold, 0.3f).thinTo = 1f;
            // Steps start at 1.2 and are 0.9 apart. A radius of 5 gives steps at 1.2, 2.1, 3.0,
            // 3.9 and 4.8.
            for (float d = 1.2f; d <= c.radius; d += 0.9f)
            {
                Vector3 at = MC_PFx.Ground(start + dir * d);
                // Clusters grow along the wall from 0.75 to 1.35. At d 2.1 on a radius of 5 the
                // size is about 1.0. The Max guard stops a radius under 1 from pushing the
                // fraction past the range.
                float size = Mathf.Lerp(0.75f, 1.35f, d / Mathf.Max(1f, c.radius));
                MC_Fx3.IceCluster(at + side * Random.Range(-0.4f, 0.4f), size, hold, 0f);
                MC_FxPlus.Streaks(at + Vector3.up * 0.5f, new Color(0.85f, 0.95f, 1f), 8, 4f, 0.4f, 0.08f, 0.6f);
                MC_Vfx.Burst(at + Vector3.up * 0.3f, new Color(0.9f, 0.97f, 1f, 0.6f), 6, 1.5f, 0.6f, 0.9f, -0.05f, 0.6f);
                // A foe within 2 of any step is hurt, frozen for the duration and encased once
                // only, thanks to the hit set.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, at, 2f))
                    if (hit.Add(f))
                    {
                        MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 2f);
                        MC_AnimeKit.Freeze(f, c.duration, at);
                        MC_Fx3.IceCluster(MC_PFx.Ground(f.mainRig.position), 0.7f, Mathf.Max(0.5f, c.duration), 0f);
                    }
                MC_CamShake.Shake(0.04f, 0.06f);
                yield return new WaitForSeconds(0.035f);
            }

            // cold mist lingering over the wall
            GameObject mist = new GameObject("MC_IceMist") { transform = { position = start + dir * c.radius * 0.5f + Vector3.up * 0.4f } };
            UnityEngine.Object.Destroy(mist, hold + 2f);
            MC_FxPlus.Puffs(mist.transform, new Color(0.9f, 0.96f, 1f, 0.35f), hold, 10f, 2f, 0.4f);
        }

        /// <summary>Erasure — red eyes, a red wash, and on every foe in range a bent thread drawn
        /// from the caster, a red glow and an "ERASED" label.</summary>
        public static void Erasure(MC_AbilityCtx c, Color col)
        {
            // The eye glow lasts at least 0.5 s, even for a zero duration.
            MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.1f, 0.1f), Mathf.Max(0.5f, c.duration));
            MC_FxPlus.Glow(c.data.head ? c.data.head.position : c.Pos, new Color(1f, 0.1f, 0.1f), 2.5f, 0.4f);
            MC_CombatHud.Tint(new Color(0.4f, 0f, 0f, 0.25f), 0.4f);
            // Every foe within the radius gets a thread. This method only draws and makes no
            // damage call.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, c.radius))
            {
                // The thread runs from slightly above the caster's centre to the foe's rig.
                Vector3 a = c.Pos + Vector3.up * 0.4f, b = f.mainRig.position;
                Vector3 perp = Vector3.Cross(Vector3.up, (b - a).normalized);
                // a jagged seam, bent a few times rather than straight
                Vector3[] pts = new Vector3[10];
                float phase = Random.value * 6f;
                for (int i = 0; i < pts.Length; i++)
                {
                    float t = i / (float)(pts.Length - 1);
                    // The side wobble is scaled by sin(πt) and the rise is sin(πt) × 0.5. Both are
                    // zero at t 0 and 1, so the seam meets both ends exactly and arches 0.5 high
                    // at its middle. A random phase makes each thread bend differently.
                    pts[i] = Vector3.Lerp(a, b, t) + perp * Mathf.Sin(t * Mathf.PI * 3f + phase) * 0.35f * Mathf.Sin(t * Mathf.PI)
                        + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.5f;
                }
                MC_FxPlus.Beam(pts, new Color(0.85f, 0.85f, 0.88f, 0.95f), 0.12f, 0.6f, 0.6f);
                MC_FxPlus.Glow(b, new Color(1f, 0.15f, 0.15f), 1.6f, 0.4f, false);
                MC_WorldText.Show(b + Vector3.up * 1.3f, "ERASED", new Color(1f, 0.25f, 0.25f), 0.7f, 1f, true);
            }
        }

        // --------------------- PALMS ONLY ---------------------

        /// <summary>Zero gravity touch — a glow, falling streaks and an orbit around the foe.</summary>
        public static void ZeroGravityTouch(DataHandler d, Color col, float seconds)
        {
            // Display only. No force or damage is applied here, and the orbit is bound to the
            // foe's rig for the given seconds.
            MC_FxPlus.Glow(d.mainRig.position, col, 2f, 0.4f);
            MC_FxPlus.Streaks(d.mainRig.position, col, 10, 2f, 0.8f, 0.08f, -0.4f);
            MC_FxPlus.Orbit(d.mainRig.transform, col, seconds, 5, 0.8f, 2f);
        }

        /// <summary>A fast pistol punch: the fist frames, then the blow.</summary>
        public static IEnumerator Pistol(MC_AbilityCtx c, DataHandler t)
        {
            // The aim point and direction are fixed now, but the blow re-reads the target's
            // position after the 0.07 s delay.
            Vector3 at = t.mainRig.position;
            Vector3 dir = Flat(at - c.Pos);
            R.StartCoroutine(MC_Fx3.RubberPunch(c.data, at, new Color(1f, 0.78f, 0.62f), 0.2f));
            yield return new WaitForSeconds(0.07f);
            // If the target died during the delay, the blow and damage are skipped.
            if (MC_PFx.Alive(t))
            {
                MC_Fx3.Punch(t.mainRig.position, dir, Color.white, 1.1f);
                MC_AnimeKit.Hurt(c, t, c.amount, dir * 14f, 3f);
            }
        }

        /// <summary>
        /// Blinks to 1.2 short of the target along the flat approach and strikes it for the full
        /// amount with heavy knockback. Every other foe within 3 of the impact takes 30% and is
        /// pushed outward from it, so an amount of 200 gives 60 to each bystander.
        /// </summary>
        public static void InfiniteMassPunch(MC_AbilityCtx c, DataHandler t)
        {
            Color gold = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.1f));
            Vector3 from = c.Pos;
            Vector3 dir = Flat(t.mainRig.position - from);
            Vector3 land = t.mainRig.position - dir * 1.2f;
            MC_UnitOps.Teleport(c.data, land - from);
            // The streak is drawn from the pre-teleport position, which is saved in from before
            // the move.
            MC_ThunderFx.Streak(from, land, gold, 1f);
            Vector3 at = t.mainRig.position;
            MC_Fx3.Punch(at, dir, gold, 3f);
            MC_Fx3.AirBlast(at, dir, 14f, 45f, gold, 2f);
            MC_Vfx.HitStop(0.18f);
            MC_CamShake.FovPunch(9f, 0.35f);
            MC_AnimeKit.Hurt(c, t, c.amount, dir * 40f, 10f);
            // The f != t check keeps the main target from also taking splash damage.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, at, 3f))
                if (f != t)
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.3f, Flat(f.mainRig.position - at) * 15f, 4f);
        }

        /// <summary>A shockwave repel, display only: glow, ground rings, an expanding sphere, dust
        /// and radial beams.</summary>
        public static void PushRing(Vector3 centre, float radius, Color col)
        {
            // The ground rings sit on the ground under the centre, while the glow and sphere stay
            // at the centre itself.
            Vector3 ground = MC_PFx.Ground(centre);
            MC_FxPlus.Glow(centre, Color.white, 4f, 0.2f);
            MC_FxPlus.Shockwave(ground, 0.3f, radius * 1.1f, col);
            MC_FxPlus.Shockwave(ground, 0.3f, radius * 0.8f, Color.white, 0.35f);
            // The sphere grows from 0.5 to the full diameter, radius × 2.
            MC_FxAnim ring = MC_FxPlus.Piece("MC_PushSphere", MC_Stands.Sphere, MC_FxPlus.GlowTex,
                new Color(col.r, col.g, col.b, 0.35f), centre, Quaternion.identity, 0.45f);
            ring.from = Vector3.one * 0.5f; ring.to = Vector3.one * radius * 2f; ring.easePow = 4f;
            // Sixteen directions at 22.5° apart cover a full circle. Each gets a dust burst at 80%
            // of the radius and a beam from 1 unit out to the edge.
            for (int i = 0; i < 16; i++)
            {
                Vector3 o = Quaternion.AngleAxis(i * 22.5f, Vector3.up) * Vector3.forward;
                MC_Vfx.Burst(MC_PFx.Ground(centre + o * radius * 0.8f) + Vector3.up * 0.2f,
                    new Color(0.68f, 0.62f, 0.54f, 0.8f), 4, 3f, 0.5f, 0.7f, -0.05f, 0.4f);
                MC_FxPlus.Beam(new[] { centre + o * 1f, centre + o * radius },
                    new Color(1f, 1f, 1f, 0.5f), 0.08f, 0.25f, 0.9f);
            }
            // Shake strength scales at 0.03 per unit of radius and is kept between 0.08 and 0.35.
            // A radius of 5 gives 0.15, and a radius of 20 is capped at 0.35.
            MC_CamShake.Shake(Mathf.Clamp(radius * 0.03f, 0.08f, 0.35f), 0.35f);
        }

        /// <summary>The drag made visible: a bundle of wobbling lines running from the foe back to
        /// the caster, a ring under the foe and a glow at the caster.</summary>
        public static void Pull(Vector3 from, Vector3 to, Color col)
        {
            for (int i = 0; i < 6; i++)
            {
                // Each line has its own random offset. The midpoint takes half of it and the
                // caster end none, so the bundle fans out at the foe and meets at the caster.
                Vector3 wobble = Random.insideUnitSphere * 0.6f;
                MC_FxPlus.Beam(new[] { to + wobble, Vector3.Lerp(to, from, 0.5f) + wobble * 0.5f, from },
                    new Color(col.r, col.g, col.b, 0.7f), 0.06f, 0.4f, 0.8f);
            }
            // This shockwave shrinks from 2.5 to 0.2, drawing inward under the foe.
            MC_FxPlus.Shockwave(MC_PFx.Ground(to), 2.5f, 0.2f, col, 0.4f);
            MC_FxPlus.Glow(from, col, 2f, 0.3f, false);
        }

        /// <summary>Black Flames — applied through the black flame effect.</summary>
        public static void BlackFlames(DataHandler d, float seconds)
        {
            // All behaviour lives in MC_BlackFlame.Apply. This wrapper only gives it a name among
            // the abilities.
            MC_BlackFlame.Apply(d, seconds);
        }

        /// <summary>Haki — a dark wash, low circular shockwaves, and the space torn with violet
        /// lightning.</summary>
        public static void Haki(MC_AbilityCtx c, Color col)
        {
            Vector3 at = c.Pos;
            Vector3 g = c.Feet;
            MC_CombatHud.Tint(new Color(0.15f, 0f, 0.2f, 0.35f), 0.6f);
            // Two ground shockwaves run out to the full radius and to 80% of it. Display only: no
            // damage or force is applied.
            MC_FxPlus.Shockwave(g, 0.3f, c.radius, new Color(0.08f, 0f, 0.12f, 0.85f), 0.7f);
            MC_FxPlus.Shockwave(g, 0.3f, c.radius * 0.8f, new Color(0.55f, 0.1f, 0.7f), 0.5f);
            for (int i = 0; i < 12; i++)
            {
                // Twelve bolts, 30° apart with ±12° jitter, each start 0.6 out and reach 60% to
                // 100% of the radius. Each also gets a random height from −0.8 to 1.5. Bolts 0, 3,
                // 6 and 9 are violet and the rest near-black.
                Vector3 o = Quaternion.AngleAxis(i * 30f + Random.Range(-12f, 12f), Vector3.up) * Vector3.forward;
                Vector3 p0 = at + o * 0.6f;
                Vector3 p1 = at + o * c.radius * Random.Range(0.6f, 1f) + Vector3.up * Random.Range(-0.8f, 1.5f);
                MC_Vfx.Lightning(p0, p1, i % 3 == 0 ? new Color(0.75f, 0.15f, 0.95f) : new Color(0.04f, 0f, 0.06f, 1f), 0.08f, 0.45f, 10, 0.6f);
            }
            MC_CamShake.Shake(0.25f, 0.5f);
        }
    }
}
