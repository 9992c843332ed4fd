/*
 * Runs a timed power-up on one unit. Begin reads the ability options, applies the buff and the
 * visual form, and can grow the unit. Update then refreshes the unit's own buff every 0.5 s and an
 * ally buff every 2 s. It calls End once, when time runs out or health falls below the set share,
 * and the deflated flag stops all further updates. End either restores the size or, with deflate
 * on, shrinks the unit to 88%, leaves a long penalty and deals 10% of max health.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

// -----------------------------------------------------------------------------
//  MUSCLE FORM: he swells up with an aura and a shout, hits harder and lends
//  nearby allies a little of it. When the time runs out, or his health drops
//  below the set share, it ends; with deflate on he caves in, coughing, and
//  stays weakened.
// -----------------------------------------------------------------------------
namespace GarneNo
{
    public class MC_MuscleForm : MonoBehaviour
    {
        internal DataHandler data;
        internal float until;
        internal bool deflated;
        MC_AbilityCtx owner;
        Color gold;
        float nextTick, nextAlly, attack, allyReach, endBelow;
        bool deflate, grow;
        Vector3 baseScale;
        bool hasBase;
        Coroutine scaling;

        internal void Begin(MC_AbilityCtx c, Color colour, float secs)
        {
            owner = c; data = c.data; gold = colour;
            until = Time.time + secs;
            deflated = false;

            // The amount is a percentage clamped to 0..200 and becomes 0..2; 50 gives 0.5 for the
            // buff.
            attack = Mathf.Clamp(c.amount, 0f, 200f) / 100f;
            allyReach = Mathf.Max(0f, c.radius);
            // A percentage of max health from 0 to 90; 0 turns the health check off.
            endBelow = Mathf.Clamp(MC_AbilityOptions.F(c, "Muscle Form", "o1"), 0f, 90f);
            deflate = MC_AbilityOptions.B(c, "Muscle Form", "t1");
            grow = MC_AbilityOptions.B(c, "Muscle Form", "t2");

            // The base scale is captured only on the first Begin, so later growing and shrinking
            // stay relative to the original size.
            if (!hasBase) { hasBase = true; baseScale = transform.localScale; }
            MC_TimedBuff.For(data)?.Set("mc_trueform", 1f, 0f, 0f, 0.01f);
            MC_HeroFx.Say(data, "I AM HERE!", gold, 1.2f, 1.8f);
            MC_FormLook.Look lk = new MC_FormLook.Look
            {
                rim = gold, rimBoost = 1.8f, rimFlicker = 0.2f,
                inflate = 0.06f, aura = gold, auraAlpha = 0.28f, auraSize = 1.1f,
                limbs = new Color(1f, 0.78f, 0.5f), limbStrength = 0.3f,
                steam = new Color(0.95f, 0.94f, 0.96f, 0.55f), steamRate = 24f,
            };
            MC_FormLook.Begin(data, c.bp, lk, secs);
            MC_Redo.AuraBurst(data.mainRig.transform, gold, 0.5f);
            MC_FxStyle.Shockwave(MC_PFx.Ground(data.mainRig.position), gold, 4.5f, 0.5f, MC_FxStyle.Family.Undertale);
            MC_FxRework.Steam(MC_PFx.Ground(data.mainRig.position), 1.6f, 1f);
            MC_CamShake.Shake(0.3f, 0.3f);
            if (grow) Rescale(baseScale * 1.12f, 0.35f);
        }

        void Rescale(Vector3 to, float seconds)
        {
            // Stops any running scale coroutine so two of them never fight over localScale.
            if (scaling != null) StopCoroutine(scaling);
            scaling = StartCoroutine(ScaleTo(to, seconds));
        }

        IEnumerator ScaleTo(Vector3 to, float seconds)
        {
            Vector3 from = transform.localScale; float t0 = Time.time;
            while (Time.time < t0 + seconds)
            {
                // Smoothstep easing; ends exactly on the target because the last assignment after
                // the loop sets it.
                float a = (Time.time - t0) / seconds; a = a * a * (3f - 2f * a);
                transform.localScale = Vector3.Lerp(from, to, a);
                yield return null;
            }
            transform.localScale = to; scaling = null;
        }

        void Update()
        {
            if (data == null || data.Dead || data.mainRig == null || deflated) return;
            // With endBelow 30, health 250 of 1000 is 25%, which is below 30, so the form ends.
            bool low = endBelow > 0f && data.maxHealth > 0f && (data.health / data.maxHealth) * 100f < endBelow;
            if (Time.time >= until || low) { End(); return; }
            if (Time.time >= nextTick)
            {
                nextTick = Time.time + 0.5f;
                // The buff lasts 0.7 s and is refreshed every 0.5 s, so there is no gap while the
                // form holds.
                MC_TimedBuff.For(data)?.Set("mc_muscle", 1.15f, attack, 0.35f, 0.7f);
            }
            if (allyReach > 0f && owner != null && Time.time >= nextAlly)
            {
                nextAlly = Time.time + 2f;
                foreach (DataHandler dh in MC_AbilityKit.Near(owner, data.mainRig.position, allyReach, true))
                {
                    // The caster has his own buff and is left out of the ally one.
                    if (dh == data) continue;
                    MC_TimedBuff.For(dh)?.Set("mc_symbolofpeace", 1.1f, 0.15f, 0.1f, 2.5f);
                }
            }
        }

        void End()
        {
            // Set first so Update ignores this component from now on.
            deflated = true;
            MC_FormLook.End(data);
            if (!deflate)
            {
                if (grow) Rescale(baseScale, 0.3f);
                return;
            }
            Vector3 at = data.mainRig.position;
            MC_FxRework.Steam(MC_PFx.Ground(at), 2f, 1.6f);
            MC_FxRework.Smoke(at + Vector3.up * 0.4f, new Color(0.96f, 0.96f, 0.98f, 0.7f), 1f, 1.6f, 70f);
            if (data.mainRig != null) MC_FxPlus.Puffs(data.mainRig.transform, new Color(0.96f, 0.96f, 0.98f, 0.6f), 1.2f, 40f, 1.1f, 2f);
            MC_FxPlus.Streaks(data.head != null ? data.head.position + data.head.forward * 0.15f : at + Vector3.up * 0.7f, new Color(0.65f, 0.02f, 0.04f), 12, 3.5f, 0.45f, 0.06f, 2f);
            MC_HeroFx.Say(data, "*cough*", new Color(0.85f, 0.15f, 0.15f), 0.7f, 1.2f);
            Rescale(baseScale * 0.88f, 0.5f);
            MC_TimedBuff.For(data)?.Set("mc_trueform", 0.9f, -0.15f, 0f, 9999f);
            // Costs 10% of max health when the form caves in.
            MC_PFx.Damage(data, data.maxHealth * 0.1f, Vector3.up, (Unit)null);
        }
    }
}
