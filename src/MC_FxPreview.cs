/*
 * Draws an IMGUI window that plays one ability slot's effects on the preview model, and can replay
 * them on a timer. Window draws it only while it is open, and Tick runs FxTick, which replays the
 * remembered loop phase every 3 unscaled seconds unless a test is running. PlayFxPhase builds a
 * dry context from the first preview unit with a main rig and from the slot's stored values, then
 * runs one phase. The ALL phase starts FxSequence, which calls PlayFxPhase for phases 0 to 3 in
 * turn. The status line reports the ability, element and size, or the reason nothing played.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace GarneNo
{
    // The FX preview, in a window of its own that can sit aside the creator to watch the kits.
    public class MC_FxPreview
    {
        public static readonly MC_FxPreview Instance = new MC_FxPreview();
        private static MC_EditorTools T { get { return MC_EditorTools.Instance; } }

        /// <summary>
        /// One-based slot number, turned into store keys such as "ab1".
        /// </summary>
        private int fxSlot = 1;
        private bool fxOpen;
        private bool fxLoop;
        /// <summary>
        /// Starts on ALL; only ALL and LOOK are remembered as the loop phase.
        /// </summary>
        private int fxLoopPhase = 4;
        private float fxNextLoop;
        private string fxStatus = "";

        public bool Open { get { return fxOpen; } }
        public void Toggle() { fxOpen = !fxOpen; if (!fxOpen) fxLoop = false; }

        /// <summary>
        /// Tells the caller whether the window was drawn.
        /// </summary>
        public bool Window(UnitBlueprint bp, float width) { if (!fxOpen) return false; DrawFxPreview(bp, width); return true; }
        /// <summary>
        /// A non-blueprint active asset reaches FxTick as null, and FxTick then does nothing.
        /// </summary>
        public void Tick() { if (fxOpen && T != null) FxTick(MCCreatorController._instance.ActiveAsset as UnitBlueprint); }

        // context for the FX preview: the slot's values on the preview model, run dry
        private MC_AbilityCtx FxCtx(UnitBlueprint bp, out AbAction a)
        {
            a = null;
            var spawned = MCModelViewer._instance.DisplayModel_SpawnedList;
            Unit u = null;
            // Takes the first spawned object whose unit has data and a main rig; u is cleared
            // after each miss, so a failing last candidate is never returned.
            if (spawned != null)
                foreach (var go in spawned)
                {
                    u = go != null ? go.GetComponentInChildren<Unit>() : null;
                    if (u != null && u.data != null && u.data.mainRig != null) break;
                    u = null;
                }
            if (u == null)
            {
                fxStatus = "No preview model to play it on.";
                return null;
            }
            string slot = "ab" + fxSlot;
            // May be null when the slot has no main action, and PlayFxPhase then stops quietly.
            a = MC_AbilityPanel.MainAction(bp, slot);
            return new MC_AbilityCtx
            {
                unit = u,
                data = u.data,
                bp = bp,
                slot = slot,
                host = u.GetComponent<MC_UnitPowers>(),
                colour = MC_PFx.ToColor(MC_UnitPowerStore.V(bp, slot + ".colour"), 1f),
                amount = MC_UnitPowerStore.F(bp, slot + ".amount"),
                radius = MC_UnitPowerStore.F(bp, slot + ".radius"),
                duration = MC_UnitPowerStore.F(bp, slot + ".duration"),
                count = MC_UnitPowerStore.I(bp, slot + ".count"),
                dry = true
            };
        }

        private void PlayFxPhase(UnitBlueprint bp, int phase)
        {
            // Single-phase buttons, and FxSequence's own calls with 0 to 3, leave the loop phase
            // unchanged.
            if (phase >= 4) fxLoopPhase = phase;
            AbAction a;
            MC_AbilityCtx c = FxCtx(bp, out a);
            if (c == null || a == null) return;
            try
            {
                MC_Element el = MC_FeelAb.ElementOf(c, a);
                float size = MC_FeelAb.Size(c, a);
                Vector3 fwd = MC_AnimeKit.Flat(c.data.mainRig.transform.forward);
                // The aim point is 3 ahead along the flattened facing and 0.3 up.
                Vector3 aim = c.Pos + fwd * 3f + Vector3.up * 0.3f;
                Color glow = MC_Feel.ThemeOf(el, c.colour).glow;
                // A size of 0.85 shows as "size 85%".
                fxStatus = a.Name + " - " + el + ", size " + Mathf.RoundToInt(size * 100f) + "%";
                switch (phase)
                {
                    // Lerp clamps its weight, so the windup time runs from 0.3 to 0.7; size 0.5
                    // gives 0.5 and size 2 gives 0.7.
                    case 0: MC_AbilityKit.Runner.StartCoroutine(MC_FeelAb.Windup(c, a, Mathf.Lerp(0.3f, 0.7f, size), delegate { }));
                        break;
                    case 1: MC_FeelAb.Release(c, a);
                        break;
                    case 2: MC_ImpactKit.Hit(null, aim, fwd, Mathf.Max(0.3f, size), el, glow, MC_FxStyleAb.Of(c));
                        break;
                    case 3: MC_ImpactKit.Aftermath(MC_PFx.Ground(aim), Mathf.Max(0.6f, size), el, glow);
                        // The scar grows with size: size 1 gives 3.5.
                        MC_Feel.Scar(MC_PFx.Ground(aim), 1.5f + size * 2f, el);
                        break;
                    case 5: MC_AbilityKit.Runner.StartCoroutine(LookSequence(c, aim, fwd, glow, el));
                        break;
                    // Phase 4, and any number not listed above, runs the full sequence.
                    default: MC_AbilityKit.Runner.StartCoroutine(FxSequence(bp));
                        break;
                }
            }
            catch (Exception ex) { fxStatus = "Could not play it: " + ex.Message; MC_Debug.Caught("FX preview", ex); }
        }

        // Charge, loose and land - through the look: charge, impact, the ultimate when strong enough, and the aftermath.
        private IEnumerator LookSequence(MC_AbilityCtx c, Vector3 hitAt, Vector3 fwd, Color glow, MC_Element e)
        {
            MC_SeriesLook.Charge(c, c.Pos + fwd * 0.8f + Vector3.up * 0.4f, glow, 0.7f, e);
            yield return new WaitForSecondsRealtime(0.75f);
            MC_SeriesLook.Impact(c, hitAt, fwd, glow, e, 1f);
            // The ultimate plays only at power 1.5 or more, and the aftermath scales as 1.2 times
            // power.
            if (MC_SeriesLook.Power(c) >= 1.5f) MC_SeriesLook.Ultimate(hitAt, glow, false);
            yield return new WaitForSecondsRealtime(0.3f);
            MC_SeriesLook.Aftermath(hitAt, 1.2f * MC_SeriesLook.Power(c), e, glow);
        }

        private IEnumerator FxSequence(UnitBlueprint bp)
        {
            // Each phase rebuilds its context, so a change of model or slot during the 1.35-second
            // run is picked up.
            PlayFxPhase(bp, 0);
            yield return new WaitForSecondsRealtime(0.75f);
            PlayFxPhase(bp, 1);
            yield return new WaitForSecondsRealtime(0.25f);
            PlayFxPhase(bp, 2);
            yield return new WaitForSecondsRealtime(0.35f);
            PlayFxPhase(bp, 3);
        }

        private void FxTick(UnitBlueprint bp)
        {
            // Uses unscaled time, so the loop keeps going while game time is slowed or stopped.
            if (!fxOpen || !fxLoop || bp == null || T.testRunning || Time.unscaledTime < fxNextLoop) return;
            // Three seconds apart, which leaves room for the 1.35-second full sequence to finish.
            fxNextLoop = Time.unscaledTime + 3f;
            PlayFxPhase(bp, fxLoopPhase);
        }

        /// <summary>
        /// The index of each name is the phase number passed to PlayFxPhase.
        /// </summary>
        private static readonly string[] FxPhases = { "WIND-UP", "RELEASE", "IMPACT", "AFTERMATH", "ALL", "LOOK" };

        private void DrawFxPreview(UnitBlueprint bp, float width)
        {
            float w = 560f, h = 210f;
            // Pinned 24 pixels in from the right edge and 110 down.
            Rect r = new Rect(width - w - 24f, 110f, w, h);
            MC_EditorTools.Block(r);
            GUI.Box(r, GUIContent.none, T.uiBox);
            GUI.Label(new Rect(r.x + 16f, r.y + 10f, w - 120f, 32f), "FX PREVIEW", T.uiHeader);
            if (MC_Pad.Button(new Rect(r.xMax - 90f, r.y + 12f, 74f, 30f), "CLOSE", T.uiButton)) { fxOpen = false; fxLoop = false; }
            float x = r.x + 16f, y = r.y + 52f;
            GUI.Label(new Rect(x, y, 60f, 30f), "Slot", T.uiLabel);
            for (int i = 1; i <= MC_AbilityCatalog.ShownSlots(bp); i++)
            {
                // Turned-off slots are greyed out, but the selected slot may still be off; the
                // hint below covers that case.
                GUI.enabled = MC_UnitPowerStore.B(bp, "ab" + i + ".enabled");
                if (MC_Pad.Button(new Rect(x + 60f + (i - 1) * 40f, y, 36f, 30f), fxSlot == i ? "[" + i + "]" : "" + i, T.uiButton)) fxSlot = i;
            }
            GUI.enabled = true;
            y += 40f;
            for (int i = 0; i < FxPhases.Length; i++)
                if (MC_Pad.Button(new Rect(x + i * 104f, y, 98f, 34f), FxPhases[i], T.uiButton)) PlayFxPhase(bp, i);
            y += 42f;
            bool l = MC_Pad.Toggle(new Rect(x, y, 200f, 30f), fxLoop, " Loop all phases", GUI.skin.toggle);
            // Clearing the next-loop time lets the first replay start on the next tick.
            if (l != fxLoop) { fxLoop = l; fxNextLoop = 0f; }
            GUI.Label(new Rect(x + 210f, y, w - 240f, 30f), fxStatus, T.uiSmallLabel());
            if (!MC_UnitPowerStore.B(bp, "ab" + fxSlot + ".enabled"))
                GUI.Label(new Rect(x, y + 30f, w - 32f, 26f), "Turn on an ability slot to preview its effects.", T.uiSmallLabel());
        }
    }
}
