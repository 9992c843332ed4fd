/*
 * Tracks a unit's acceleration stacks and turns them into speed, effects and an overhead readout.
 * Add, Spend and Clear change the count and call Apply, which writes it into a timed buff. Update
 * then decays the stacks over time, drops them all while the unit is frozen, and draws afterimages
 * and a trail from the same count. The component also holds plan state (planning, cancelled, the
 * queue of pending moves and the frame counter fed by Tick), plus Double Exposure fields that
 * MC_NaoyaMore reads and writes. It destroys itself once its unit is dead or has no rig.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Naoya's acceleration: each ability use adds a stack, up to the max.
    /// Stacks speed the unit up, decay when it stops using them, leave
    /// afterimages while it moves and a trail from three stacks on.
    /// Reaching the max sets off a burst.
    /// </summary>
    public class MC_NaoyaState : MonoBehaviour
    {
        public DataHandler data;
        public int stacks;
        public int max = 6;
        /// <summary>
        /// Until this time no stack decays; Director's Cut sets it for the length of its span.
        /// </summary>
        public float holdUntil;
        public float perStack = 0.12f;
        public bool trails = true;
        public Color colour = MC_ProjFx.Blue;
        public bool planning;
        public bool cancelled;
        public float nextAutoCancel;
        /// <summary>
        /// Pending moves, stored as factories that create coroutines. Frame Cancel empties this
        /// queue.
        /// </summary>
        public readonly Queue<Func<System.Collections.IEnumerator>> queue =
            new Queue<Func<System.Collections.IEnumerator>>();
        private float lastUse;
        /// <summary>
        /// A value of -1 means the unit is not standing still; otherwise this holds the time
        /// stillness began.
        /// </summary>
        private float stillSince = -1f;
        private float nextGhost;
        private float nextDecay;
        private TrailRenderer trail;
        // Double Exposure state, set and read by MC_NaoyaMore.
        public float exposureUntil;
        public float exposureDamage;
        public float nextEcho;
        public MC_AbilityCtx exposureCtx;
        public Color exposureColour = MC_ProjFx.Blue;

        /// <summary>
        /// Reuses the unit's component if one exists. Every call overwrites data and colour, so the
        /// colour from the most recent call is the one drawn. The call also ensures MC_NaoyaTrail
        /// exists so that positions are recorded.
        /// </summary>
        public static MC_NaoyaState For(DataHandler d, Color colour)
        {
            var s = d.unit.GetComponent<MC_NaoyaState>()
                ?? d.unit.gameObject.AddComponent<MC_NaoyaState>();
            s.data = d;
            s.colour = colour;
            MC_NaoyaTrail.For(d);
            return s;
        }

        public void Add(int n)
        {
            int before = stacks;
            // The count is clamped to 0..max, so a negative n removes stacks and a large one fills
            // the bar. lastUse refreshes even when the count does not change.
            stacks = Mathf.Clamp(stacks + n, 0, max);
            lastUse = Time.time;
            Apply();
            // Hitting max earns the burst.
            if (stacks == max && before < max && data != null
                && data.mainRig != null)
            {
                // The burst fires only on the step into max (before < max), so adding while
                // already at max never repeats it.
                Vector3 at = data.mainRig.position;
                MC_FloatText.Show(data.mainRig.transform, "MAX ACCELERATION",
                    colour);
                MC_FxRework.Ring(at, Vector3.up, Color.white, 0.4f, 5f, 0.4f);
                MC_FxRework.Ring(at, MC_AnimeKit.Flat(
                    data.mainRig.transform.forward), colour, 0.3f, 3.5f, 0.35f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 5f, colour, 0.45f);
                MC_Feel.PlayWords("sonicboom", new[] { "boom", "explosion",
                    "whoosh" }, at, 0.8f, 1.2f);
                MC_CamShake.Shake(0.12f, 0.2f);
            }
            if (stacks > 0 && data != null)
                MC_StopMotionBody.For(data.unit, 600f);
        }

        /// <summary>Spends every stack, returning how many there were.</summary>
        public int Spend()
        {
            // Returns the count held before zeroing: 4 stacks return 4 and leave 0.
            int s = stacks;
            stacks = 0;
            Apply();
            return s;
        }

        public void Clear()
        {
            stacks = 0;
            Apply();
        }

        public void Tick(int frame, int total)
        {
            // Does nothing while the NaoyaCounter hook is off. Otherwise each call keeps the
            // counter visible for another 0.3 s, so it vanishes 0.3 s after the last tick.
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaCounter, true)) return;
            planFrame = frame;
            planFrames = total;
            planUntil = Time.time + 0.3f;
            // Clicks on frames 1, 5, 9 and so on.
            if (frame % 4 == 1 && data != null && data.mainRig != null)
                MC_ProjFx.Click(data.mainRig.position);
        }

        /// <summary>The plan's own counter, drawn over its head as it runs:
        /// FRAME n/N.</summary>
        private static GUIStyle pipStyle;
        private int planFrame, planFrames;
        private float planUntil;

        private void DrawCounter()
        {
            if (Time.time > planUntil || planFrames <= 0 || data == null ||
                data.mainRig == null ||
                !MC_CombatHooks.On(MC_CombatHooks.UnitBars, true) ||
                !MC_CombatHooks.OverheadShown) return;
            var cam = MC_CombatHud.Cam();
            if (cam == null) return;
            Vector3 sp = cam.WorldToScreenPoint(data.mainRig.position
                + Vector3.up * 2.9f);
            // A point behind the camera has z ≤ 0 and is not drawn.
            if (sp.z <= 0f) return;
            // Sizes are set for a 1080-pixel-tall screen; at 720 pixels, u is about 0.667.
            float u = Screen.height / 1080f;
            if (pipStyle == null) pipStyle = new GUIStyle
            {
                fontStyle = FontStyle.BoldAndItalic,
                alignment = TextAnchor.MiddleCenter
            };
            // The font size is set on every draw because the static style is shared with the pip
            // row, which uses 18 instead of 16.
            pipStyle.fontSize = Mathf.RoundToInt(16f * u);
            // Screen y runs up from the bottom and GUI y runs down from the top, hence the flip.
            float gy = Screen.height - sp.y;
            string text = "FRAME " + planFrame + "/" + planFrames;
            // A dark shadow label is drawn first, 1 pixel down and to the right, and the white
            // label is drawn over it.
            pipStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(sp.x - 70f * u + 1f, gy + 1f, 140f * u, 20f * u),
                text, pipStyle);
            pipStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(sp.x - 70f * u, gy, 140f * u, 20f * u), text,
                pipStyle);
        }

        /// <summary>The stacks, drawn over the head as a row of pips with
        /// the count above them.</summary>
        private void OnGUI()
        {
            DrawCounter();
            if (stacks <= 0 || data == null || data.mainRig == null ||
                !MC_CombatHooks.On(MC_CombatHooks.UnitBars, true) ||
                !MC_CombatHooks.OverheadShown) return;
            var cam = MC_CombatHud.Cam();
            if (cam == null) return;
            Vector3 sp = cam.WorldToScreenPoint(data.mainRig.position
                + Vector3.up * 2.4f);
            if (sp.z <= 0f) return;
            float u = Screen.height / 1080f;
            float gy = Screen.height - sp.y;
            if (pipStyle == null) pipStyle = new GUIStyle
            {
                fontStyle = FontStyle.BoldAndItalic,
                alignment = TextAnchor.MiddleCenter
            };
            pipStyle.fontSize = Mathf.RoundToInt(18f * u);
            Color saved = GUI.color;
            float pip = 9f * u, gap = 3f * u;
            // The total row width is used for centring. With max 6 at 1080 pixels it is 6 × 9 + 5
            // × 3 = 69 pixels.
            float w = max * pip + (max - 1) * gap;
            float x = sp.x - w * 0.5f;
            for (int i = 0; i < max; i++)
            {
                // Pips for held stacks are filled in the stack colour; the rest are dark and
                // translucent.
                GUI.color = i < stacks
                    ? new Color(colour.r, colour.g, colour.b, 0.95f)
                    : new Color(0f, 0f, 0f, 0.4f);
                GUI.DrawTexture(new Rect(x + i * (pip + gap), gy, pip,
                    pip * 0.6f), Texture2D.whiteTexture);
            }
            // GUI.color is restored so later GUI drawing is not tinted.
            GUI.color = saved;
            pipStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(sp.x - 60f * u + 1f, gy - 22f * u + 1f,
                120f * u, 20f * u), "x" + stacks, pipStyle);
            // The count label turns white at max.
            pipStyle.normal.textColor = stacks >= max
                ? Color.white : colour;
            GUI.Label(new Rect(sp.x - 60f * u, gy - 22f * u, 120f * u, 20f * u),
                "x" + stacks, pipStyle);
        }

        // ---------- the speed, through the acceleration buff ----------

        private void Apply()
        {
            if (data == null) return;
            var buff = MC_TimedBuff.For(data);
            // The first value is 1 + perStack × stacks, so 3 stacks at 0.12 give 1.36, and the
            // second grows by 0.04 per stack. The duration is 600 s while stacks remain and 0.01 s
            // at zero.
            buff?.Set("mc_projection", 1f + perStack * stacks,
                0.04f * stacks, 0f, stacks > 0 ? 600f : 0.01f);
        }

        private void Update()
        {
            if (data == null || data.Dead || data.mainRig == null)
            {
                // The component removes itself once its unit is gone, dead or has no rig.
                Destroy(this);
                return;
            }
            // With no stacks, only the trail is torn down; decay, freezing and ghosts are skipped.
            if (stacks <= 0)
            {
                if (trail != null)
                {
                    Destroy(trail);
                    trail = null;
                }
                return;
            }
            // Being frozen clears every stack.
            if (MC_Freeze.IsFrozen(data))
            {
                stacks = 0;
                Apply();
                return;
            }
            // Standing still for a while makes the stacks fall off faster.
            bool still = data.mainRig.velocity.magnitude < 0.6f;
            if (!still) stillSince = -1f;
            else if (stillSince < 0f) stillSince = Time.time;
            // The unit counts as cold after more than 1.5 s with rig speed below 0.6.
            bool cold = still && stillSince > 0f &&
                        Time.time - stillSince > 1.5f;
            // Stacks fall off five seconds after the last use. Using one
            // refreshes it.
            if (Time.time > holdUntil && Time.time >= nextDecay)
            {
                // Outside a hold, a cold unit loses a stack every 0.75 s regardless of recent use.
                // Otherwise one stack goes each second once 5 s have passed since the last use, so
                // 6 stacks on a moving unit start dropping at about 5 s and are gone by about 10
                // s.
                if (cold || Time.time - lastUse > 5f)
                {
                    nextDecay = Time.time + (cold ? 0.75f : 1f);
                    stacks--;
                    Apply();
                }
            }
            // Moving fast with stacks on leaves afterimages.
            if (trails && data.mainRig.velocity.magnitude > 2.5f
                && Time.time >= nextGhost)
            {
                // The interval shrinks by 0.035 s per stack, with a floor of one frame (1/24 s): 3
                // stacks give 0.155 s and 6 stacks give 0.05 s. Opacity is 0.3 + 0.08 per stack,
                // so 6 stacks give 0.78.
                nextGhost = Time.time + Mathf.Max(1f / 24f, 0.26f
                    - stacks * 0.035f);
                MC_ProjFx.GhostHere(data, new Color(colour.r, colour.g,
                    colour.b, Mathf.Clamp01(0.3f + stacks * 0.08f)),
                    0.3f, 0f, stacks >= 3);
            }
            // From three stacks on it leaves a trail.
            if (trails && stacks >= 3 && trail == null)
                trail = MC_Vfx.Trail(data.mainRig.transform, colour, 0.35f,
                    0.25f, 9999f);
            else if ((stacks < 3 || !trails) && trail != null)
            {
                Destroy(trail);
                trail = null;
            }
        }

        private void OnDestroy()
        {
            // The trail goes when the component does.
            if (trail != null) Destroy(trail);
        }
    }
}
