/*
 * Preset routines for specific catalog moves. They read amount, radius, duration and count from
 * the ability context. Some drive orbs and units frame by frame. Others hand the whole move to
 * MC_AbilityFx. Targets come from Target and Foes in the core part of this class, and damage goes
 * through Hurt or Explode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace GarneNo
{
    public static partial class MC_AnimeKit
    {
        /// <summary>
        /// Charges an orb over the caster, then throws it. The blast happens when the orb arrives.
        /// </summary>
        internal static IEnumerator SpiritBomb(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.5f, 0.85f, 1f));
            // The charge lasts at least 0.3 s, and the caster is rooted 0.3 s longer.
            float charge = Mathf.Max(0.3f, c.duration);
            Root(c, charge + 0.3f);
            GameObject orb = Orb(col, 0.3f);
            float t0 = Time.time;
            // The orb grows to 60% of the blast radius, but at least 1.5. For example, radius 7
            // gives 4.2.
            float size = Mathf.Max(1.5f, c.radius * 0.6f);
            while (Time.time < t0 + charge)
            {
                // If the caster dies during the charge, the orb is destroyed and nothing is
                // thrown.
                if (!MC_PFx.Alive(c.data)) { UnityEngine.Object.Destroy(orb); yield break; }
                float p = (Time.time - t0) / charge;
                // The orb stays over the head at 3 m plus 0.6 times its full size.
                orb.transform.position = c.Pos + Vector3.up * (3f + size * 0.6f);
                orb.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, size, p);
                // Each frame draws one bolt from a random point three sizes out into the orb.
                MC_PFx.Bolt(orb.transform.position + UnityEngine.Random.onUnitSphere * size * 3f, orb.transform.position, new Color(col.r, col.g, col.b, 0.5f), 0.04f, 0.3f);
                yield return null;
            }
            // Copied into locals so the arrival callback uses these values.
            float dmg = c.amount, rad = c.radius;
            DataHandler target = Target(c, 60f);
            // Flies at 14 m/s up to 70 m, toward the target or 15 m ahead if there is none. The
            // blast lands on the ground under the point of arrival, with force 900.
            yield return Fly(c, orb, orb.transform.position, target,
                             c.Pos + c.Forward * 15f, 14f, (at) =>
                {
                    Explode(c, MC_PFx.Ground(at), dmg, rad, 900f);
                    MC_FxRework.BigBang(MC_PFx.Ground(at) + Vector3.up, rad, col);
                }, false, 0f, 70f);
        }

        internal static IEnumerator KiBarrage(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(1f, 0.9f, 0.4f));
            // The root covers all shots at 0.08 s each plus 0.2 s.
            Root(c, c.count * 0.08f + 0.2f);
            for (int i = 0; i < c.count; i++)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                // Each shot picks a random foe in range. With none, it flies straight at its
                // fallback point.
                List<DataHandler> foes = Foes(c, c.Pos, c.radius);
                DataHandler t = foes.Count > 0 ? foes[UnityEngine.Random.Range(0, foes.Count)] : null;
                float dmg = c.amount;
                Vector3 at = c.Pos + c.Forward * 0.8f + UnityEngine.Random.insideUnitSphere * 0.3f;
                // Each shot runs on its own coroutine on the runner, so shots overlap in flight
                // while this loop keeps firing.
                R.StartCoroutine(Fly(c, Orb(col, 0.3f), at, t,
                                      at + c.Forward * 20f + UnityEngine.Random.insideUnitSphere * 4f, 40f, (a) =>
                {
                    // Each arrival is a small 1.5 m blast with force 200.
                    Explode(c, a, dmg, 1.5f, 200f);
                }));
                yield return new WaitForSeconds(0.08f);
            }
        }

        internal static IEnumerator Chibaku(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.45f, 0.35f, 0.25f));
            DataHandler target = Target(c, 40f);
            // With no target, the centre is 6 m ahead of the caster.
            Vector3 centre = target != null ? target.mainRig.position : c.Pos + c.Forward * 6f;
            // The caught list is fixed here. Foes who enter later are not pulled.
            List<DataHandler> caught = Foes(c, centre, c.radius);
            // The pull point is 9 m above the ground under the centre.
            Vector3 sky = MC_PFx.Ground(centre) + Vector3.up * 9f;
            GameObject core = Orb(new Color(0.1f, 0.1f, 0.1f), 0.8f);
            core.transform.position = sky;
            // The pull lasts at least 0.5 s.
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            while (Time.time < end)
            {
                // Every 0.1 s, each rig's velocity moves 30% of the way toward twice its offset
                // from the pull point, so far units are pulled faster.
                foreach (DataHandler d in caught)
                    if (MC_PFx.Alive(d))
                    {
                        Vector3 towards = sky - d.mainRig.position;
                        foreach (Rigidbody r in d.allRigs.AllRigs)
                            if (r != null) r.velocity = Vector3.Lerp(r.velocity, towards * 2f, 0.3f);
                    }
                MC_PFx.Pulse(sky, 2.5f, 0.5f, col, 0.15f, 0.2f);
                yield return new WaitForSeconds(0.1f);
            }
            UnityEngine.Object.Destroy(core);
            foreach (DataHandler d in caught)
                if (MC_PFx.Alive(d)) MC_UnitOps.Impulse(d, Vector3.down * 20f);
            yield return new WaitForSeconds(0.6f);
            // Damage comes 0.6 s after the slam. Hurt skips anyone who has died.
            foreach (DataHandler d in caught) Hurt(c, d, c.amount, Vector3.zero);
        }

        internal static IEnumerator QuakeLine(MC_AbilityCtx c, Vector3 dir)
        {
            // The work is handed to MC_AbilityFx.QuakeLine.
            yield return MC_AbilityFx.QuakeLine(c, dir);
        }

        internal static IEnumerator BigPunch(MC_AbilityCtx c, string kind)
        {
            // The work is handed to MC_AbilityFx.BigPunch with the given kind.
            yield return MC_AbilityFx.BigPunch(c, kind);
        }

        internal static IEnumerator BlueRoutine(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.25f, 0.45f, 1f));
            DataHandler target = Target(c, 40f);
            // The point sits 0.5 m above the target, or above a spot 6 m ahead.
            Vector3 point = (target != null ? target.mainRig.position : c.Pos + c.Forward * 6f) + Vector3.up * 0.5f;
            GameObject orb = Orb(col, 0.8f);
            orb.transform.position = point;
            float seconds = Mathf.Max(0.3f, c.duration);
            // One tick per 0.1 s, at least one. For example, 1.5 s gives 15 ticks.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(seconds / 0.1f));
            for (int i = 0; i < ticks; i++)
            {
                // Foes are found again each tick, so units that walk in are caught too.
                foreach (DataHandler d in Foes(c, point, c.radius))
                {
                    Vector3 towards = point - d.mainRig.position;
                    // The pull toward the point is twice the distance, at most 6. For example, 2 m
                    // away gives 4.
                    MC_UnitOps.Impulse(d, towards.normalized * Mathf.Min(6f, towards.magnitude * 2f));
                    // The amount is split evenly over the ticks, so a foe who stays for every tick
                    // takes the whole amount.
                    Hurt(c, d, c.amount / ticks, Vector3.zero);
                }
                MC_PFx.Pulse(point, c.radius * 0.5f, 0.2f, col, 0.1f, 0.15f);
                yield return new WaitForSeconds(0.1f);
            }
            // The orb is destroyed after the last tick.
            UnityEngine.Object.Destroy(orb);
        }

        internal static IEnumerator Howitzer(MC_AbilityCtx c)
        {
            // The work is handed to MC_AbilityFx.Howitzer.
            yield return MC_AbilityFx.Howitzer(c);
        }

        internal static IEnumerator IceWall(MC_AbilityCtx c, Vector3 dir)
        {
            // The work is handed to MC_AbilityFx.IceWall.
            yield return MC_AbilityFx.IceWall(c, dir);
        }

        // Enemies float up off the ground and then drop, which is what reads as
        // "zero gravity" in game.
        internal static IEnumerator ZeroGravity(MC_AbilityCtx c)
        {
            // Targets within 40 m. With none, the centre is 5 m ahead.
            DataHandler target = Target(c, 40f);
            Vector3 centre = target != null ? target.mainRig.position : c.Pos + c.Forward * 5f;
            List<DataHandler> caught = Foes(c, centre, c.radius);
            Color col = Col(c, new Color(1f, 0.6f, 0.75f));
            MC_PFx.Pulse(MC_PFx.Ground(centre), 0.2f, c.radius, col, 0.2f, 0.5f);
            // Lift 12.5 is given to each levitation component. The float lasts at least 0.3 s.
            float lift = 12.5f, seconds = Mathf.Max(0.3f, c.duration);
            foreach (DataHandler d in caught)
            {
                // Units without a unit object cannot hold the component and are skipped.
                if (d.unit == null) continue;
                // The component holds the unit up for the float time.
                MC_Levitating lev = d.unit.GetComponent<MC_Levitating>()
                    ?? d.unit.gameObject.AddComponent<MC_Levitating>();
                // The end time is overwritten, so a repeat cast resets the float to run from now.
                lev.until = Time.time + seconds;
                lev.lift = lift;
                // A small upward push starts the float.
                MC_UnitOps.Impulse(d, Vector3.up * 3f);
                MC_StatusRunner.Mark(d, seconds, col);
                MC_AbilityFx.ZeroGravityTouch(d, col, seconds);
            }
            // The wait runs from the start, whoever survives.
            yield return new WaitForSeconds(seconds);
            foreach (DataHandler d in caught)
                if (MC_PFx.Alive(d))
                {
                    // Living caught units are driven down hard when the float ends.
                    MC_UnitOps.Impulse(d, Vector3.down * 18f);
                    // The impact lands when they do, not when they are released.
                    MC_PQ.Later(0.3f, delegate()
                    {
                        // The check is needed because the unit may be gone by the time the delayed
                        // impact runs.
                        if (d != null && d.mainRig != null)
                            MC_Fx3.Punch(MC_PFx.Ground(d.mainRig.position) + Vector3.up * 0.3f,
                                         Vector3.down, col, 1f);
                    });
                }
            // Damage comes 0.5 s after the drop and skips anyone who has died.
            yield return new WaitForSeconds(0.5f);
            foreach (DataHandler d in caught) Hurt(c, d, c.amount, Vector3.zero);
        }
    }
}
