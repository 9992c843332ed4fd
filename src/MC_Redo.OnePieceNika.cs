/*
 * Coroutine bodies for a set of rubber-fighter and haki abilities, each driving effects, damage
 * and buffs frame by frame from an MC_AbilityCtx. Go registers one of these factories under a name
 * through MC_Redo.Add, and each trigger starts a fresh coroutine on MC_Redo.R. Several routines
 * wind up for a time taken from Wait, check that the caster is still alive, and then run a timed
 * loop that stops early when the caster dies. DawnWhip, GiantNika and RubberWorld also destroy
 * their line, disc or hat objects in finally blocks, so stopping the coroutine still removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using System.Collections;
namespace GarneNo
{
public static partial class MC_Redo
{
    private static partial class OnePiece
    {
        internal static System.Collections.IEnumerator DawnWhip(MC_AbilityCtx c)
        {
            // The radius is floored at 5, so a context radius of 3 still gives a 5-unit wave.
            float r = Mathf.Max(5f, c.radius);
            Say(c, "GUM-GUM DAWN WHIP!", Nika, 1f);
            MC_WorldText.Show(c.Pos + Vector3.up * CrossMax, "HAHAHA!", Color.white, 0.8f, 1.2f);
            // Feet and facing are captured once, so the whip stays anchored where it was cast even
            // if the caster moves.
            Vector3 p = c.Feet, a = c.Forward;
            Limb l = new Limb(c, Nika, Nika, 0.18f, 0.5f, Tip.Palm, 3f);
            Limb rr = new Limb(c, Nika, Nika, 0.18f, 0.5f, Tip.Palm, 3f);
            LineRenderer crest = MC_PFx.NewLine("MC_OP_RubberWave", new Color(1f, 1f, 1f, 0.8f), 0.9f, 48, true);
            LineRenderer crest2 = MC_PFx.NewLine("MC_OP_RubberWave", new Color(0.9f, 0.85f, 0.75f, 0.6f), 0.4f, 48, true);
            // Timed destruction is a backstop; the finally block destroys both rings sooner when
            // the coroutine ends or is stopped.
            UnityEngine.Object.Destroy(crest.gameObject, 4f);
            UnityEngine.Object.Destroy(crest2.gameObject, 4f);
            // The ring passes over a unit on many frames, and this set ensures each unit is
            // damaged at most once per cast.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float dmg = c.amount;
            try
            {
                // The grab point is 2 units ahead, and side is a horizontal 0.8-unit offset
                // perpendicular to the facing; one hand aims at grab - side and the other at grab
                // + side.
                Vector3 grab = p + a * 2f, side = Vector3.Cross(Vector3.up, a) * 0.8f;
                // The wind-up lasts at least 0.08 s even when Wait returns less.
                float t0 = Time.time, wind = Mathf.Max(0.08f, Wait(c, 0.25f));
                while (Time.time < t0 + wind && Alive(c.data))
                {
                    // Each frame lerps from the hand's current position toward its target by an
                    // eased fraction, so the limb reaches the target once d reaches 1.
                    float d = EaseOut((Time.time - t0) / wind);
                    l.Set(HandT(c, true).position, Vector3.Lerp(HandT(c, true).position, grab - side, d), 0.6f);
                    rr.Set(HandT(c, false).position, Vector3.Lerp(HandT(c, false).position, grab + side, d), 0.6f);
                    yield return null;
                }
                MC_SeriesLook.BendingRipple(p, r, 1.2f);
                MC_CamShake.Shake(0.4f, 0.5f);
                t0 = Time.time;
                float secs = 0.6f;
                while (Time.time < t0 + secs && Alive(c.data))
                {
                    // Over 0.6 s, e runs from 0 to 1 and the crest radius grows from 1 to r. Lift
                    // is a half sine that is 0.3 at both ends and peaks at 1.5 when e is 0.5.
                    float e = (Time.time - t0) / secs, cR = Mathf.Lerp(1f, r, e), lift = Mathf.Sin(e * Mathf.PI) * 1.2f + 0.3f;
                    // The kick rises and falls in the first third: at e = 1/6 it is 2.5 units up,
                    // and from e = 1/3 onward the sine of pi keeps it at grab height.
                    Vector3 kick = grab + Vector3.up * 2.5f * Mathf.Sin(Mathf.Min(1f, e * 3f) * Mathf.PI);
                    l.Set(HandT(c, true).position, kick - side, 0f);
                    rr.Set(HandT(c, false).position, kick + side, 0f);
                    MC_PFx.SetRing(crest, p + Vector3.up * lift, cR, Time.time * 50f);
                    MC_PFx.SetRing(crest2, p + Vector3.up * 0.15f, Mathf.Max(0.5f, cR - 0.8f), -Time.time * 40f);
                    // Shockwaves spawn only on every fourth frame instead of on each frame of the
                    // expansion.
                    if (Time.frameCount % 4 == 0)
                    {
                        MC_Redo.Shockwave(p, new Color(1f, 1f, 1f, 0.4f), cR, 0.25f);
                    }
                    // Near uses the growing radius, and hit.Add returns false for units already
                    // struck, so each unit takes the hit when the wave first reaches it.
                    foreach (DataHandler v in Near(c, p, cR)) if (hit.Add(v))
                    {
                        Hit(c, v, dmg, Fl(v.mainRig.position - p) * 4f, 14f);
                        MC_SeriesLook.Cartoon(v, 0.8f);
                        MC_Redo.Shockwave(MC_PFx.Ground(v.mainRig.position), Color.white, 1.6f, 0.25f);
                    }
                    yield return null;
                }
            }
            finally
            {
                // The finally block runs on normal completion and when the coroutine is stopped or
                // disposed. Unity's overloaded null check also treats a ring already removed by
                // its timer as null.
                l.Kill();
                rr.Kill();
                if (crest != null)
                {
                    UnityEngine.Object.Destroy(crest.gameObject);
                }
                if (crest2 != null)
                {
                    UnityEngine.Object.Destroy(crest2.gameObject);
                }
            }
        }
        internal static System.Collections.IEnumerator Bajrang(MC_AbilityCtx c)
        {
            // When no target is within the context radius, the ability ends with no effects at
            // all.
            DataHandler victim = Tgt(c, c.radius);
            if (victim == null)
            {
                yield break;
            }
            // The count doubles as the blast size, floored at 3.
            float blast = Mathf.Max(3, c.count);
            MC_CombatHud.Flash(Color.white, 0.3f, 0.3f);
            MC_WorldText.Show(c.Pos + Vector3.up * 3f, "HAHAHA!", Color.white, 0.9f, 1.2f);
            // Waits on GiantCore with a callback that receives the impact point. The blast scales
            // the invert sphere by 2, the shockwave by 2.4 and the aftermath by 1.2, so a blast of
            // 3 gives 6, 7.2 and 3.6.
            yield return GiantCore(c, victim, "BAJRANG GUN!!", Nika, Tip.Fist, 8f, 3.5f, false, blast, c.amount, default(Vector3), true, delegate (Vector3 at)
            {
                Vector3 g = MC_PFx.Ground(at);
                MC_Vfx.HitStop(0.16f);
                MC_HeroFx.ImpactFrame(at, Color.white);
                MC_InvertSphere.Make(at, blast * 2f, 0.08f, 0.3f);
                MC_Redo.Shockwave(g, Color.white, blast * 2.4f, 0.8f);
                MC_Rocks.Burst(g, 30, 16f, 0.4f);
                MC_SeriesLook.Aftermath(g, blast * 1.2f, MC_Element.Fighting, Color.white);
                MC_CombatHud.Flash(Color.white, 0.6f, 0.35f);
                MC_CamShake.Shake(0.9f, 0.8f);
            });
        }
        internal static System.Collections.IEnumerator GiantNika(MC_AbilityCtx c)
        {
            // The form lasts at least 1 s.
            float hold = Mathf.Max(1f, c.duration);
            // The giant scaling starts only when a host exists and is not already giant, so
            // repeated casts do not stack it.
            if (c.host != null && !c.host.giant)
            {
                c.host.StartCoroutine(c.host.Giant(2.2f, hold));
            }
            MC_Banner.Show("GIANT NIKA", Nika);
            MC_WorldText.Show(c.Pos + Vector3.up * 4f, "HAHAHAHA!", Color.white, 1.2f, 1.6f);
            MC_FxPlus.Pillar(c.Feet, Color.white, 2f, 16f, 1f);
            MC_Redo.Shockwave(c.Feet, Color.white, 9f, 0.7f);
            MC_FxRework.Smoke(c.Pos, new Color(1f, 1f, 1f, 0.7f), 1f, 2.5f, 30f);
            // The hat gets a lifetime one second longer than the form as a backstop; the finally
            // block destroys it at the end.
            GameObject hat = Hat(1f, hold + 1f);
            // The first stomp comes 0.5 s in and then every 0.8 s; the first swat comes at 1 s and
            // then every 1.6 s.
            float end = Time.time + hold, nextStep = Time.time + 0.5f, nextSwat = Time.time + 1f;
            float dmg = c.amount;
            try
            {
                while (Time.time < end && Alive(c.data))
                {
                    // Falls back to the main rig when the unit has no head transform.
                    Transform head = (c.data.head != null) ? c.data.head : c.data.mainRig.transform;
                    // The size is re-read each frame, so the hat tracks the unit while it grows.
                    float s = Sz(c);
                    hat.transform.position = head.position + Vector3.up * 0.25f * s;
                    hat.transform.localScale = Vector3.one * 0.55f * s;
                    if (Time.time >= nextStep)
                    {
                        nextStep = Time.time + 0.8f;
                        Vector3 f = c.Feet;
                        MC_Redo.Shockwave(f, new Color(1f, 1f, 1f, 0.7f), 6f, 0.4f);
                        MC_Redo.Debris(f, Color.white, 0.8f);
                        MC_CamShake.Shake(0.2f, 0.2f);
                        // Stomps keep no hit set, so a unit that stays within 6 units is struck on
                        // every stomp.
                        foreach (DataHandler v in Near(c, f, 6f))
                        {
                            Hit(c, v, dmg, Fl(v.mainRig.position - f) * 10f, 6f);
                        }
                    }
                    if (Time.time >= nextSwat)
                    {
                        nextSwat = Time.time + 1.6f;
                        // Each swat picks a fresh target within 16 units; with none found, the
                        // swat is skipped until the next interval.
                        DataHandler swat = Tgt(c, 16f);
                        if (swat != null)
                        {
                            // Limb thickness and length scale with the current size.
                            Limb gum = new Limb(c, Nika, Nika, 0.22f * s, 0.7f * s, Tip.Palm, 2f);
                            Transform hand = HandT(c, UnityEngine.Random.value < 0.5f);
                            // Stretch runs on MC_Redo.R independently of this loop, and the hand
                            // position is read through a lambda for each call. The callback
                            // re-checks the target because it may have died during the stretch,
                            // then deals double damage.
                            MC_Redo.R.StartCoroutine(Stretch(c, gum, () => hand.position, Track(c, swat, 6f), 0.14f, 0.06f, 0.2f, delegate (Vector3 at)
                            {
                                if (Alive(swat))
                                {
                                    Hit(c, swat, dmg * 2f, Fl(at - c.Pos) * 18f, 8f);
                                    Pow(at, Fl(at - c.Pos), Color.white, 1.6f, MC_Redo.ImpactStyle.Blunt);
                                    MC_SeriesLook.Cartoon(swat, 0.8f);
                                }
                            }, 2f));
                        }
                    }
                    yield return null;
                }
            }
            finally
            {
                if (hat != null)
                {
                    UnityEngine.Object.Destroy(hat);
                }
            }
        }
        internal static System.Collections.IEnumerator RubberWorld(MC_AbilityCtx c)
        {
            // The radius is floored at 3 and the duration at 1 s. The centre is fixed at the cast
            // point.
            float r = Mathf.Max(3f, c.radius), hold = Mathf.Max(1f, c.duration);
            Vector3 centre = c.Feet;
            Say(c, "EVERYTHING'S RUBBER!", Nika, 1f);
            MC_SeriesLook.BendingRipple(centre, r, hold);
            MC_Redo.Shockwave(centre, Color.white, r, 0.6f);
            MeshRenderer disc = MC_PFx.NewDisc("MC_OP_RubberGround", new Color(1f, 1f, 1f, 0.25f));
            UnityEngine.Object.Destroy(disc.gameObject, hold + 1f);
            LineRenderer[] rings = new LineRenderer[3];
            for (int i = 0; i < rings.Length; i++)
            {
                rings[i] = MC_PFx.NewLine("MC_OP_RubberRing", new Color(1f, 1f, 1f, 0.55f), 0.18f, 48, true);
                UnityEngine.Object.Destroy(rings[i].gameObject, hold + 1f);
            }
            // A nextBounce of 0 makes the first bounce happen on the first frame.
            float end = Time.time + hold, nextBounce = 0f;
            float dmg = c.amount;
            try
            {
                while (Time.time < end && Alive(c.data))
                {
                    float pulse = Mathf.Sin(Time.time * 7f);
                    // The pulse of ±1 varies the disc radius by ±3% and its alpha between 0.17 and
                    // 0.27.
                    MC_PFx.SetDisc(disc, centre + Vector3.up * 0.05f, r * (1f + pulse * 0.03f), new Color(1f, 1f, 1f, 0.22f + pulse * 0.05f));
                    for (int i = 0; i < rings.Length; i++)
                    {
                        // Ring i sits at 0.35, 0.65 or 0.95 of r with a ±6% wobble; for r = 5 that
                        // is about 1.75, 3.25 and 4.75.
                        float f = r * (0.35f + 0.3f * i) * (1f + Mathf.Sin(Time.time * 6f + i * 2f) * 0.06f);
                        // Each ring bobs between 0.1 and 0.35 units high and spins at 20, 35 or 50
                        // degrees per second depending on its index.
                        MC_PFx.SetRing(rings[i], centre + Vector3.up * (0.1f + Mathf.Abs(Mathf.Sin(Time.time * 5f + i)) * 0.25f), f, Time.time * (20f + i * 15f));
                    }
                    if (Time.time >= nextBounce)
                    {
                        // Every 0.45 s, each unit in the radius is launched upward at 6 to 10 plus
                        // a random jitter of up to 2.
                        nextBounce = Time.time + 0.45f;
                        foreach (DataHandler v in Near(c, centre, r))
                        {
                            MC_UnitOps.Impulse(v, Vector3.up * UnityEngine.Random.Range(6f, 10f) + Fl(UnityEngine.Random.onUnitSphere) * 2f);
                            // Damage is dealt with zero force, because the lift comes from the
                            // impulse above.
                            Hit(c, v, dmg, Vector3.zero, 0f);
                            MC_SeriesLook.Cartoon(v, 0.4f);
                            MC_Redo.Shockwave(MC_PFx.Ground(v.mainRig.position), Color.white, 1.3f, 0.2f);
                        }
                    }
                    yield return null;
                }
            }
            finally
            {
                if (disc != null)
                {
                    UnityEngine.Object.Destroy(disc.gameObject);
                }
                foreach (LineRenderer i in rings) if (i != null)
                {
                    UnityEngine.Object.Destroy(i.gameObject);
                }
            }
        }
        internal static System.Collections.IEnumerator Gears(MC_AbilityCtx c)
        {
            // After Begin, four shockwaves in the listed colours spawn 0.06 s apart, with radii
            // 2.5, 3.7, 4.9 and 6.1.
            MC_LuffyGear.Begin(c, "Luffy's Gears");
            Color[] gears = new Color[] { Pink, Color.white, HakiRed, Nika };
            for (int i = 0; i < gears.Length && Alive(c.data); i++)
            {
                MC_Redo.Shockwave(c.Feet, gears[i], 2.5f + i * 1.2f, 0.4f);
                yield return new WaitForSeconds(0.06f);
            }
            // The steam puffs are spawned after the loop whether it ran all four steps or stopped
            // early.
            MC_FxPlus.Puffs(c.data.mainRig.transform, SteamCol, 0.6f, 50f, 0.9f, 1.8f);
        }
        internal static void Go(string name, Func<MC_AbilityCtx, IEnumerator> run)
        {
            // The AbAction argument is ignored. Nothing starts when the context is null or its
            // unit is not alive, and each valid trigger starts its own coroutine instance.
            MC_Redo.Add(name, delegate (MC_AbilityCtx c, AbAction a)
            {
                if (c != null && MC_PFx.Alive(c.data))
                {
                    MC_Redo.R.StartCoroutine(run(c));
                }
            });
        }
        internal static System.Collections.IEnumerator Armament(MC_AbilityCtx c)
        {
            // The colour comes from the context, with HakiBlack as the fallback.
            Color col = MC_AnimeKit.Col(c, HakiBlack);
            float secs = Mathf.Max(0.5f, c.duration);
            Transform body = c.data.mainRig.transform;
            Say(c, "BUSOSHOKU... KOKA!", HakiRed, 0.9f);
            // The two hands and the foot are the points that glow and crackle.
            Transform[] ends = new Transform[] { HandT(c, true), HandT(c, false), FootT(c) };
            // The coating phase lasts at least 0.1 s.
            float t0 = Time.time, coat = Mathf.Max(0.1f, Wait(c, 0.3f));
            while (Time.time < t0 + coat && Alive(c.data))
            {
                foreach (Transform e in ends){
                    // Glow and crackle spawn on every third frame at each endpoint.
                    if (Time.frameCount % 3 == 0){
                    MC_FxPlus.Glow(e.position, col, 0.9f, 0.15f);
                    Crackle(e.position, 0.35f, 1);
                    }
                }
                yield return null;
            }
            // When the caster dies during coating, no buff or look is applied.
            if (!Alive(c.data))
            {
                yield break;
            }
            // The buff strength is amount / 100 clamped to 0..1, so an amount of 150 gives 1. The
            // null-conditional skips the call when For returns null.
            MC_TimedBuff.For(c.data)?.Set("mc_haki", 1f, 0.2f, Mathf.Clamp01(c.amount / 100f), secs);
            MC_Passives.GiveHaki(c.data, secs);
            MC_FormLook.Begin(c.data, c.bp, new MC_FormLook.Look {
                rim = HakiRed,
                rimBoost = 1.2f,
                rimFlicker = 0.5f,
                limbs = col,
                limbStrength = 0.95f
            }, secs);
            MC_SeriesLook.HakiArcs(c.data, secs);
            MC_Redo.Impact(c.Pos, col, 1.6f, MC_Redo.ImpactStyle.Dark);
            MC_Redo.Shockwave(c.Feet, HakiRed, 4f, 0.45f);
            Crackle(c.Pos, 1.4f, 7);
            MC_Feel.PlayBass(c.Pos);
            MC_CamShake.Shake(0.15f, 0.25f);
            float end = Time.time + secs;
            // Until the buff time ends, a random endpoint crackles every 0.4 s.
            while (Time.time < end && Alive(c.data))
            {
                Crackle(ends[UnityEngine.Random.Range(0, ends.Length)].position, 0.45f, 1);
                yield return new WaitForSeconds(0.4f);
            }
        }
        internal static System.Collections.IEnumerator Conqueror(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, new Color(0.25f, 0f, 0.35f)), dark = new Color(0.03f, 0f, 0.04f);
            float r = Mathf.Max(3f, c.radius);
            MC_AnimeKit.Root(c, 0.9f);
            MC_FxPlus.Glow(c.Pos, dark, 2.5f, 0.4f);
            Crackle(c.Pos, 0.8f, 4);
            MC_CamShake.Shake(0.08f, 0.3f);
            // Any visible hit or status comes only after this wind-up; a caster who dies in it
            // does nothing more.
            yield return new WaitForSeconds(Wait(c, 0.3f));
            if (!Alive(c.data))
            {
                yield break;
            }
            Vector3 g = c.Feet;
            MC_CombatHud.Tint(new Color(0.08f, 0f, 0.1f, 0.45f), 1.4f);
            MC_CombatHud.Flash(Color.black, 0.35f, 0.2f);
            MC_FxPlus.Pillar(g, new Color(0.08f, 0f, 0.1f, 0.9f), 1.5f, 25f, 1.2f);
            MC_InvertSphere.Make(c.Pos, r, 0.25f, 0.35f);
            MC_Redo.Shockwave(g, col, r, 0.6f);
            MC_Redo.Shockwave(g, HakiRed, r * 0.7f, 0.5f);
            MC_Feel.PlayBass(c.Pos);
            MC_CamShake.Shake(0.4f, 0.6f);
            // Four bands of lightning move outward. Step k spans r*k/4 to r*(k+1)/4, with the
            // inner start floored at 0.6, so r = 8 gives bands 0.6–2, 2–4, 4–6 and 6–8.
            for (int step = 0; step < 4; step++)
            {
                float n = r * step / 4f, o = r * (step + 1) / 4f;
                for (int i = 0; i < 10; i++)
                {
                    // Ten bolts sit 36 degrees apart, and each step rotates them by 9 degrees;
                    // bolts 0, 3, 6 and 9 are red.
                    Vector3 dir = Quaternion.AngleAxis(i * 360f / 10f + step * 9f, Vector3.up) * Vector3.forward;
                    Vector3 from = g + dir * Mathf.Max(0.6f, n) + Vector3.up * 0.3f, to = g + dir * o + Vector3.up * UnityEngine.Random.Range(0.2f, 1.2f);
                    MC_Vfx.Lightning(from, to, (i % 3 == 0) ? HakiRed : dark, 0.1f, 0.45f, 8, 0.6f);
                }
                yield return new WaitForSeconds(0.04f);
            }
            foreach (DataHandler v in Near(c, c.Pos, r))
            {
                // A unit whose health percentage is at or below the amount is killed outright,
                // while others are stunned. With an amount of 20, a unit at 150 of 1000 health
                // (15%) dies. Max health is floored at 1 before dividing.
                if (v.health / Mathf.Max(1f, v.maxHealth) * 100f <= c.amount)
                {
                    MC_Vfx.Burst(((v.head != null) ? v.head : v.mainRig.transform).position, Color.white, 10, 1f, 0.12f, 0.8f, 1f, 0.2f);
                    MC_Vfx.Lightning(c.Pos, v.mainRig.position, HakiRed, 0.06f, 0.3f, 8, 0.6f);
                    MC_PFx.Damage(v, v.health + 99999f, Vector3.down, c.unit);
                }
                else
                {
                    // The stun lasts at least 0.3 s.
                    MC_StatusRunner.Apply(v, MC_StatusRunner.Kind.Stun, Mathf.Max(0.3f, c.duration), 0f, c.Pos, col, Team.Red);
                    MC_Vfx.Lightning(c.Pos, v.mainRig.position, dark, 0.05f, 0.25f, 8, 0.6f);
                }
            }
        }
        internal static System.Collections.IEnumerator DiableJambe(MC_AbilityCtx c)
        {
            DataHandler t = Tgt(c, c.radius);
            if (t == null)
            {
                yield break;
            }
            Color fire = MC_AnimeKit.Col(c, FireCol);
            Say(c, "DIABLE JAMBE!", fire, 0.9f);
            Transform a = FootT(c);
            ParticleSystem leg = MC_FxPlus.Flames(a, fire, 1.6f, 120f, 0.9f, 0.25f, 0.45f);
            MC_Vfx.Trail(a, fire, 0.5f, 0.25f, 1.6f);
            MC_AnimeKit.Root(c, 0.4f);
            // The slash, nova and wait happen only when the wind-up is positive; with zero, the
            // dash is immediate.
            float wind = Wait(c, 0.3f);
            if (wind > 0f)
            {
                MC_Redo.Slash(c.Feet + Vector3.up * 0.4f, c.Forward, fire, 1.4f, MC_Redo.SlashStyle.Spin);
                MC_FxRework.FireNova(c.Feet, 1.8f, fire);
                yield return new WaitForSeconds(wind);
            }
            // The dash is abandoned if either the caster or the target died during the wind-up.
            if (!Alive(c.data) || !Alive(t))
            {
                yield break;
            }
            Vector3 myPos = c.Pos;
            Vector3 dir = Fl(t.mainRig.position - myPos);
            // The destination is 1.2 units short of the target along the flat direction. The
            // offset passes through SafeOffset, and Teleport takes it as a displacement.
            Vector3 spot = myPos + MC_UnitOps.SafeOffset(myPos, t.mainRig.position - dir * 1.2f - myPos);
            MC_Redo.Streak(myPos, spot, fire, 1.1f);
            MC_UnitOps.Teleport(c.data, spot - myPos);
            // One frame passes between the teleport and the strike, so the target is checked again
            // first.
            yield return null;
            if (!Alive(t))
            {
                yield break;
            }
            Vector3 hi = t.mainRig.position;
            MC_Vfx.HitStop(0.06f);
            MC_SlashVary.Arc(MC_SlashVary.Look.Fire, c.data, hi, Vector3.up, Vector3.Cross(Vector3.up, dir), 1.8f, 160f, fire, 0.35f, 0.5f);
            MC_Fx3.Fireball(hi, 2.2f, fire);
            MC_Redo.Impact(hi, fire, 1.8f, MC_Redo.ImpactStyle.Blast);
            MC_CamShake.Shake(0.25f, 0.25f);
            // The target takes full damage and a burn of at least 5 or 20% of the amount (amount
            // 50 gives 10). Other units within 2 units take 35%.
            Hit(c, t, c.amount, dir * 4f, 14f);
            MC_AnimeKit.Burn(c, t, Mathf.Max(5f, c.amount * 0.2f), Mathf.Max(0.5f, c.duration));
            foreach (DataHandler v in Near(c, hi, 2f))
            {
                if (v != t)
                {
                    Hit(c, v, c.amount * 0.35f, Fl(v.mainRig.position - hi) * 8f, 4f);
                }
            }
            // The leg flames linger 0.6 s after the kick.
            if (leg != null)
            {
                UnityEngine.Object.Destroy(leg.gameObject, 0.6f);
            }
        }
        internal static System.Collections.IEnumerator GearSecond(MC_AbilityCtx c)
        {
            Color col0 = MC_AnimeKit.Col(c, Pink);
            // Power is amount / 100, so an amount of 50 gives a 1.5 multiplier and 0.5 in the
            // second buff value.
            float secs = Mathf.Max(1f, c.duration), power = c.amount / 100f;
            Transform body = c.data.mainRig.transform;
            Say(c, "GEAR... SECOND!", col0, 1f);
            MC_AnimeKit.Root(c, 0.5f);
            // Three steam beats play when there is a wind-up, otherwise one.
            int beats = (Wait(c, 0.45f) > 0f) ? 3 : 1;
            for (int i = 0; i < beats && Alive(c.data); i++)
            {
                MC_Vfx.Burst(c.Feet + Vector3.up * 0.3f, SteamCol, 22, 3.5f, 0.5f, 0.7f, -0.6f, 0.5f);
                MC_Redo.Shockwave(c.Feet, new Color(1f, 0.7f, 0.75f, 0.6f), 1.5f + i, 0.25f);
                MC_CamShake.Shake(0.06f, 0.1f);
                yield return new WaitForSeconds(0.15f);
            }
            if (!Alive(c.data))
            {
                yield break;
            }
            // The buff key includes the slot, so each slot keeps its own entry.
            MC_TimedBuff.For(c.data)?.Set("mc_anime_" + c.slot, 1f + power, power, 0f, secs);
            MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Gear Second", col0), secs);
            MC_FxPlus.Puffs(body, SteamCol, secs, 35f, 1f, 2.4f);
            MC_FxPlus.Puffs(body, SteamCol, 0.6f, 120f, 1.6f, 2.4f);
            MC_Redo.Shockwave(c.Feet, col0, 5f, 0.45f);
            // The first punch check comes at 0.5 s and the first health drain at 1 s.
            float end = Time.time + secs, next = Time.time + 0.5f, nextDrain = Time.time + 1f;
            float dmg = 30f + c.amount;
            while (Time.time < end && Alive(c.data))
            {
                if (Time.time >= nextDrain)
                {
                    nextDrain = Time.time + 1f;
                    // Each second drains 1% of max health, but only while health is above 15%;
                    // with 1000 max, it drains 10 while health is over 150.
                    if (c.data.health > c.data.maxHealth * 0.15f)
                    {
                        c.data.health -= c.data.maxHealth * 0.01f;
                    }
                }
                if (Time.time >= next)
                {
                    DataHandler v = Tgt(c, 12f);
                    // The distance is checked again here, so a target farther than 12 units counts
                    // as no target.
                    if (v != null && (v.mainRig.position - c.Pos).magnitude < 12f)
                    {
                        // After a punch the next one comes 1.1 s later; with no target it retries
                        // after 0.25 s.
                        next = Time.time + 1.1f;
                        Limb gum = new Limb(c, col0, col0, 0.16f, 0.42f, Tip.Fist, 2f);
                        MC_Vfx.Trail(gum.tip, col0, 0.4f, 0.1f);
                        Transform hand = HandT(c, UnityEngine.Random.value < 0.5f);
                        MC_Vfx.Burst(c.Pos, SteamCol, 8, 2.5f, 0.35f, 0.5f, -0.5f, 0.3f);
                        DataHandler hitT = v;
                        // The punch coroutine runs on MC_Redo.R, and its callback deals 30 plus
                        // the amount only if the target is still alive on contact.
                        MC_Redo.R.StartCoroutine(Stretch(c, gum, () => hand.position, Track(c, v, 6f), 0.05f, 0.06f, 0.12f, delegate (Vector3 at)
                        {
                            if (Alive(hitT))
                            {
                                Vector3 dir = Fl(at - c.Pos);
                                Hit(c, hitT, dmg, dir * 16f, 4f);
                                Pow(at, dir, col0, 1f, MC_Redo.ImpactStyle.Blunt);
                            }
                        }, 0f));
                    }
                    else
                    {
                        next = Time.time + 0.25f;
                    }
                }
                yield return null;
            }
            // A caster who survives the form gets a 1.5 s 'mc_gearstrain' entry with a negative
            // second value, plus more steam.
            if (Alive(c.data))
            {
                MC_TimedBuff.For(c.data)?.Set("mc_gearstrain", 0.65f, -0.2f, 0f, 1.5f);
                MC_FxPlus.Puffs(body, SteamCol, 1.5f, 30f, 1f, 2f);
            }
        }
    }
}
}
