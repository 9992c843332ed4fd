/*
 * Declares shot styles and two ability coroutines. LightningGrab reaches a limb upward, calls down
 * a bolt, and swings a charged orb down behind the caster. It then strikes the chosen target's
 * position and damages foes around it. Shot flies a projectile step by step, handing each new foe
 * it touches to a callback until its pierce count is spent. It stops at range, when held too long
 * or below ground, then plays end visuals and reports the final position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        public enum ShotStyle
        {
            Orb,
            Bolt,
            Blade,
            Rock,
            Flame
        }

        private static partial class OnePiece
        {
            internal enum Tip
            {
                Fist,
                Palm,
                Sole,
                Toes,
                None
            }

            internal static IEnumerator LightningGrab(MC_AbilityCtx c)
            {
                // The ability ends with no effect when Tgt finds no target within c.radius.
                DataHandler tgt = Tgt(c, c.radius);
                if (tgt == null)
                {
                    yield break;
                }
                Color I = new Color(0.8f, 0.88f, 1f);
                Say(c, "LIGHTNING GRAB!", Nika, 1f);
                Transform hand = HandT(c, false);
                Limb lm = new Limb(c, Nika, Nika, 0.16f, 0.5f, Tip.Palm, 4f);
                GameObject shell = null;
                Vector3 top = c.Pos + Vector3.up * 14f;
                float t0 = Time.time;
                // The finally block removes the limb and any remaining orb on every exit from the
                // try block, including an exception.
                try
                {
                    // In the first phase, the limb reaches for 0.18 s toward a point 14 m above
                    // the caster. This phase, like the later one, ends early if the caster dies,
                    // and the steps after it still run.
                    while (Time.time < t0 + 0.18f && Alive(c.data))
                    {
                        lm.Set(hand.position, Vector3.Lerp(hand.position, top, EaseOut((Time.time - t0) / 0.18f)), 0f, 0f, 0f);
                        yield return null;
                    }
                    Bolt(top + Vector3.up * 18f, top, I, 0.3f);
                    MC_Feel.Thunder(top);
                    MC_CombatHud.Flash(Color.white, 0.25f, 0.15f);
                    shell = MC_Vfx.Orb(I, 0.9f, loop: true);
                    // The 4 s delayed destroy is a backstop in case the orb is not removed
                    // explicitly.
                    global::UnityEngine.Object.Destroy(shell, 4f);
                    t0 = Time.time;
                    // The swing lasts Wait(c, 0.35) but never less than 0.15 s.
                    float dur = Mathf.Max(0.15f, Wait(c, 0.35f));
                    while (Time.time < t0 + dur && Alive(c.data))
                    {
                        float k = EaseOut((Time.time - t0) / dur);
                        // The limb end eases from the raised point to 2.5 m up and 1.5 m behind
                        // the caster, and the orb follows it.
                        Vector3 aim = Vector3.Lerp(top, c.Pos + Vector3.up * 2.5f - c.Forward * 1.5f, k);
                        lm.Set(hand.position, aim, 0f, 0f, 0f);
                        shell.transform.position = lm.End;
                        // On even frames only, a short random spark is drawn from the orb.
                        if (Time.frameCount % 2 == 0)
                        {
                            Bolt(lm.End, lm.End + Random.onUnitSphere * 1.6f, I, 0.06f);
                        }

                        yield return null;
                    }

                    // A dead or missing target falls back to a point c.radius ahead of the caster.
                    Vector3 fromPt = Alive(tgt) ? tgt.mainRig.position : c.Pos + c.Forward * c.radius;
                    Vector3 held = lm.End;
                    lm.Kill();
                    global::UnityEngine.Object.Destroy(shell);
                    // Clearing shell stops the finally block from destroying it a second time.
                    shell = null;
                    Bolt(held, fromPt, I, 0.35f);
                    Bolt(held, fromPt, Color.white, 0.12f);
                    // After a 0.05 s pause, the ground strike follows the two bolts from the orb.
                    yield return new WaitForSeconds(0.05f);
                    Vector3 g2 = MC_PFx.Ground(fromPt);
                    Bolt(g2 + Vector3.up * 25f, g2, I, 0.4f);
                    MC_Feel.Thunder(fromPt);
                    Impact(fromPt, I, 3f, ImpactStyle.Energy);
                    MC_FxRework.Strike(g2, I, 1.2f);
                    MC_CamShake.Shake(0.4f, 0.35f);
                    var foes = Near(c, fromPt, 4.5f);
                    foreach (DataHandler h in foes)
                    {
                        // The chosen target takes full damage and other foes within 4.5 m take
                        // 60%, so an amount of 100 deals 60 to each of them. The knockback scales
                        // Fl of the offset from the strike point by 8.
                        float dmg = h == tgt ? c.amount : c.amount * 0.6f;
                        Hit(c, h, dmg, Fl(h.mainRig.position - fromPt) * 8f, 5f);
                        MC_FxRework.Go(MC_FxPlus.Crackle(h.mainRig.transform, I, 0.8f, 0.1f, 0.6f));
                    }
                }
                finally
                {
                    // The normal path has already killed the limb, so this call only matters when
                    // the try block is left early.
                    lm.Kill();
                    if (shell != null)
                    {
                        global::UnityEngine.Object.Destroy(shell);
                    }
                }
            }
        }

        /// <summary>
        /// A projectile that travels along <paramref name="dir"/>, hands each target it touches to <paramref name="onHit"/>
        /// until <paramref name="pierce"/> targets are spent, and reports where it stopped to <paramref name="onEnd"/>.
        /// <paramref name="size"/> is the radius in metres. A rock tumbles in flight and a bolt leaves a lightning trail.
        /// </summary>
        public static IEnumerator Shot(MC_AbilityCtx c, Vector3 from, Vector3 dir, float speed, float range, float size,
            Color col, ShotStyle style, System.Action<DataHandler> onHit, System.Action<Vector3> onEnd = null, int pierce = 1)
        {
            // A direction that is nearly zero falls back to the caster's forward.
            Vector3 fwd = dir.sqrMagnitude > 0.001f ? dir.normalized : c.Forward;
            float size2 = Mathf.Clamp(size, 0.08f, 20f);
            // The speed floor keeps range / speed finite for the shell lifetimes below.
            speed = Mathf.Max(0.5f, speed);

            fwd = MC_AimLead.Turn(c, from, fwd, range, speed, 0f, false);
            GameObject shell = null;
            Transform core = null;
            // Visual setup is guarded, so a failure is only logged and the projectile still flies,
            // possibly without a shell.
            try
            {
                shell = ShotBody(style, col, size2, from, fwd, out core);
                if (shell != null && MC_SigCast.Active(c))
                {
                    // The dressing is scaled by the ratio of size to the shell's world scale, with
                    // that scale floored at 0.05.
                    MC_SigFx.Dress(shell.transform, col, size2 / Mathf.Max(0.05f, shell.transform.lossyScale.x),
                        MC_FxPlus.Bright(col) ? MC_SigFx.Shot.Energy : MC_SigFx.Shot.Dark, range / speed + 1f, MC_SigCast.Fam(c));
                }

                ShotMuzzle(from, fwd, col, size2, style);
            }
            catch (System.Exception e)
            {
                MC_Debug.Caught("look shot", e);
            }
            if (shell != null)
            {
                // The backstop lifetime is the flight time plus 5 s. For example, range 30 at
                // speed 15 gives 7 s.
                global::UnityEngine.Object.Destroy(shell, range / speed + 5f);
            }

            Vector3 spin = Random.onUnitSphere * Random.Range(360f, 600f);
            Vector3 pos = from;
            float travelled = 0f;
            int carried = 0;
            float trail = 0f;
            HashSet<DataHandler> hitSet = new HashSet<DataHandler>();
            float blocked = 0f;
            while (travelled < range && carried < pierce)
            {
                float step = speed * Time.deltaTime;
                Vector3 next = pos;
                next += fwd * step;
                // HoldsShot may rewrite next through ref. While the shot is held, travelled does
                // not grow. Held time adds up without resetting, and past 0.8 s in total the shot
                // stops at the rewritten point.
                if (MC_InfinityGuard.HoldsShot(pos, ref next, c.Team, c.unit, size2 + 0.6f, false))
                {
                    if ((blocked += Time.deltaTime) > 0.8f)
                    {
                        pos = next;
                        break;
                    }
                }
                else
                {
                    travelled += step;
                }
                if (shell != null)
                {
                    shell.transform.position = next;
                    if (style == ShotStyle.Rock) shell.transform.Rotate(spin * Time.deltaTime, Space.World);
                    else if (core != null) core.Rotate(Vector3.up, 900f * Time.deltaTime, Space.Self);
                    // Bolt trails appear only when Rich is set, and at most once every 0.07 s.
                    if (style == ShotStyle.Bolt && Rich && Time.time >= trail)
                    {
                        trail = Time.time + 0.07f;
                        MC_Vfx.Lightning(next, next - fwd * size2 * 3f + Random.insideUnitSphere * size2 * 1.5f, col, Mathf.Max(0.02f, size2 * 0.08f), 0.08f, 5, size2 * 0.4f);
                    }
                }

                foreach (DataHandler h in MC_AnimeKit.Foes(c, next, size2 + 0.6f))
                {
                    // hitSet keeps each foe from being hit twice across frames. Checking carried
                    // inside the loop means a frame touching several foes never exceeds pierce, so
                    // with pierce 1 only the first is hit.
                    if (carried < pierce && hitSet.Add(h))
                    {
                        onHit?.Invoke(h);
                        carried++;
                    }
                }

                pos = next;
                // The ground check waits for the first metre, so a shot launched slightly below
                // ground is not ended at once.
                if (travelled > 1f && pos.y < MC_PFx.Ground(pos).y - 0.15f) break;
                yield return null;
            }

            try
            {
                ShotEnd(shell, pos, col, size2, style);
            }
            catch (System.Exception e)
            {
                MC_Debug.Caught("look shot end", e);
            }
            // onEnd is always given the final position, whether the shot reached its range, spent
            // its pierce, was held or went underground.
            onEnd?.Invoke(pos);
        }
    }
}
