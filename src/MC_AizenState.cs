using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace GarneNo
{
    // Aizen - Kyoka Suigetsu and the Hogyoku. The Shikai tricks and the Hogyoku
    // revive live in one defence interceptor, asked on every hit, and the Hogyoku
    // heals him as the fight goes on.
    public class MC_AizenState : MonoBehaviour
    {
        public DataHandler data;
        private float shikaiUntil, hiddenUntil;
        private int hiddenHits;
        private Vector3 imageAt;
        private float shellUntil;
        /// <summary>
        /// The key is the attacker's DataHandler, and an entry counts only until its stored time,
        /// which Defence compares against.
        /// </summary>
        private static readonly Dictionary<DataHandler, float> hypnotised =
            MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        private int regenMode;
        private float regenRate, nextRevive;
        private bool revived;

        // the first time anyone wears the suit the defence hook goes in; each
        // wearer gets his own state.
        public static void Wear(MC_AbilityCtx c)
        {
            // This adds Defence only once, however many units wear the suit.
            if (!installed)
            {
                installed = true;
                MC_Hooks.Defences.Add(Defence);
            }
            if (c.data.unit != null && c.data.unit.GetComponent<MC_AizenState>() == null)
                c.data.unit.gameObject.AddComponent<MC_AizenState>().data = c.data;
        }

        /// <summary>
        /// All the static setters do nothing for a unit without this component.
        /// </summary>
        private static MC_AizenState Of(DataHandler d)
        {
            return d != null && d.unit != null ? d.unit.GetComponent<MC_AizenState>() : null;
        }

        public static float Mult(DataHandler d)
        {
            MC_AizenState a = Of(d);
            return a != null && Time.time < a.shikaiUntil ? 1.3f : 1f;
        }

        public static bool Shikai(DataHandler d)
        {
            MC_AizenState a = Of(d);
            return a != null && Time.time < a.shikaiUntil;
        }

        public static void Shatter(DataHandler d, float seconds)
        {
            MC_AizenState a = Of(d);
            if (a != null) a.shikaiUntil = Time.time + seconds;
        }

        public static void Hide(DataHandler d, float seconds, int hits, Vector3 at)
        {
            MC_AizenState a = Of(d);
            if (a == null) return;
            a.hiddenUntil = Time.time + seconds;
            a.hiddenHits = hits;
            a.imageAt = at;
        }

        public static bool Hidden(DataHandler d)
        {
            MC_AizenState a = Of(d);
            return a != null && Time.time < a.hiddenUntil && a.hiddenHits > 0;
        }

        public static void Reveal(DataHandler d)
        {
            MC_AizenState a = Of(d);
            if (a != null) { a.hiddenUntil = 0f; a.hiddenHits = 0; }
        }

        public static void Shell(DataHandler d, float seconds)
        {
            MC_AizenState a = Of(d);
            // A non-positive duration drops the shell at once.
            if (a != null) a.shellUntil = seconds > 0f ? Time.time + seconds : 0f;
        }

        public static void Hypnotise(DataHandler d, float seconds)
        {
            // d must not be null, because a Dictionary rejects a null key.
            hypnotised[d] = Time.time + seconds;
        }

        public static void Regen(DataHandler d, int mode, float rate)
        {
            MC_AizenState a = Of(d);
            if (a == null) return;
            a.regenMode = mode; a.regenRate = rate;
        }

        // Hogyoku: while regen is on, a glow every fifth of a second and a heal
        // each second.
        private float nextHeal;
        private float nextLook;
        void Update()
        {
            // Both timers start at zero, so the glow and the first heal fire on the first frame
            // regen is on.
            if (regenMode > 0 && data != null && !data.Dead && Time.time > nextLook)
            {
                nextLook = Time.time + 0.2f;
                Look();
            }
            if (regenMode > 0 && data != null && !data.Dead && Time.time > nextHeal)
            {
                nextHeal = Time.time + 1f;
                // This heals a fraction of max health per second. For example, a rate of 0.02 on
                // 500 max health gives 10 per second.
                MC_PFx.Heal(data, data.maxHealth * regenRate);
            }
        }

        // the Hogyoku's glow around him; in mode 2 a ring overhead and wings of
        // light as well.
        void Look()
        {
            Vector3 c = data.mainRig.position;
            Color col = regenMode == 2 ? MC_AizenKit.Gold : MC_AizenKit.Reiatsu;
            // The size pulses between 0.45 and 0.65.
            MC_FxPlus.Glow(c + Vector3.up * 0.3f, col,
                0.55f + 0.1f * Mathf.Sin(Time.time * 6f), 0.3f, true);
            if (regenMode != 2) return;
            Vector3 f = data.mainRig.transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, f);
            for (int i = 0; i < 6; i++)
            {
                // Six orbs are 60 degrees apart and turn 90 degrees per second.
                float a = (Time.time * 90f + i * 60f) * Mathf.Deg2Rad;
                MC_FxPlus.Glow(c + Vector3.up * 2f + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.45f,
                    col, 0.25f, 0.3f, false);
            }
            // Three pairs of orbs climb and spread outward. The top pair sits 1.95 up and 2.15 to
            // the side, 0.4 behind him.
            for (int i = 1; i <= 3; i++)
                foreach (float s in new float[] { -1f, 1f })
                    MC_FxPlus.Glow(c + Vector3.up * (0.9f + i * 0.35f) + side * s * (0.5f + i * 0.55f) - f * 0.4f,
                        col, 0.35f, 0.3f, false);
        }

        // the healing is spread over a second so it reads as him being put back
        // together, not a number tick.
        IEnumerator Rise()
        {
            float goal = data.maxHealth * 0.6f;
            MC_Vfx.Flash(data.mainRig.position, MC_AizenKit.Gold, 10f, 6f, 0.4f);
            MC_Vfx.Burst(data.mainRig.position + Vector3.up, MC_AizenKit.Gold, 40, 9f, 0.3f, 0.8f, -0.1f, 1f);
            for (int i = 0; i < 10 && data != null && !data.Dead; i++)
            {
                // Each step closes 30% of the remaining gap to 60% of max health. With max 100 and
                // health 10, the steps heal 15, then 10.5, and so on. If each heal lands in full,
                // the goal is still about 1.4 short after ten steps.
                if (data.health < goal) MC_PFx.Heal(data, (goal - data.health) * 0.3f);
                yield return new WaitForSeconds(0.1f);
            }
        }

        private static bool installed;
        /// <summary>
        /// The order of the checks below sets precedence. A revive beats everything, a false image
        /// takes the whole hit before the shell is asked, and while the shell is up a hypnotised
        /// attacker gets nothing reflected.
        /// </summary>
        private static bool Defence(DataHandler victim, ref float damage, Landfall.TABS.Unit damager, int kind)
        {
            if (victim == null || damage <= 0f) return false;
            MC_AizenState a = Of(victim);
            if (a == null || victim.Dead) return false;

            // the Hogyoku: enough damage to kill him and it holds - he comes back.
            // In mode 2 it can do so every 25 seconds; otherwise only once.
            if (a.regenMode > 0 && Time.time >= a.nextRevive
                && (a.regenMode == 2 || !a.revived)
                && MC_Survive.Cheat(victim, ref damage))
            {
                // The 25-second gate is set in both modes, but only mode 2 ever uses it again,
                // since mode 1 stops after the first revive.
                a.revived = true;
                a.nextRevive = Time.time + 25f;
                MC_FloatText.Show(victim.mainRig.transform, "the Hogyoku mends him", MC_AizenKit.Gold);
                a.StartCoroutine(a.Rise());
                return false;
            }
            Color col = MC_AizenKit.Mist;

            // Mist of Sight: the shot finds a false image and nothing else. The
            // flash shows where the image stood.
            if (Time.time < a.hiddenUntil && a.hiddenHits > 0)
            {
                // Hits and time must both remain. For example, Hide(d, 3, 2, at) absorbs at most
                // two hits within three seconds.
                damage = 0f; a.hiddenHits--;
                MC_Vfx.Flash(a.imageAt + Vector3.up, col, 5f, 3f, 0.12f);
                MC_Vfx.Burst(a.imageAt + Vector3.up, col, 10, 4f, 0.2f, 0.4f, 0.1f, 0.2f);
                MC_FloatText.Show(victim.mainRig.transform, "false image", col);
                // Clearing the timer makes Hidden false as soon as the last charge is spent.
                if (a.hiddenHits <= 0) a.hiddenUntil = 0f;
                return false;
            }

            // the shell shrugs off most of the hit
            if (Time.time < a.shellUntil)
            {
                damage *= 0.15f;
                return false;
            }

            // a hypnotised attacker strikes himself: part of the hit goes back to him
            if (damager != null && damager.data != null
                && hypnotised.TryGetValue(damager.data, out float until) && Time.time < until)
            {
                // The reflected part is taken from the damage before it is reduced. For example, a
                // 100 hit leaves him 15 and sends 40 back to the attacker.
                float back = damage * 0.4f;
                damage *= 0.15f;
                MC_FxPlus.Beam(new[] { victim.mainRig.position + Vector3.up,
                    damager.data.mainRig.position + Vector3.up }, col, 0.08f, 0.2f, 0.7f);
                MC_FloatText.Show(damager.data.mainRig.transform, "it was an illusion", col);
                MC_PFx.Damage(damager.data, back, Vector3.up, victim.unit);
                return false;
            }

            // Shikai: a third of the hits that do land pass through as mist
            if (Time.time < a.shikaiUntil && Random.value < 0.33f)
            {
                damage = 0f;
                MC_FloatText.Show(victim.mainRig.transform, "mist", col);
                MC_Vfx.Burst(victim.mainRig.position + Vector3.up, col, 10, 3f, 0.3f, 0.6f, -0.1f, 0.2f);
            }
            return false;
        }
    }
}
