/*
 * Makes a unit's body appear to move at 24 poses a second by redrawing it in a saved pose between
 * samples. LateUpdate samples up to 160 child transforms every 1/24 s; on frames in between it
 * stores the real transform and Rigidbody poses, moves the bones to the held pose, and a coroutine
 * puts the real poses back after the frame renders. The component destroys itself once its time
 * runs out or the Naoya24fps hook is off.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Shows the body stepping at 24 frames a second instead of 60: the held pose changes only
    /// 24 times a second while the model keeps its real pose between updates. Applied after
    /// animation and physics each frame - the frame is drawn held and the real pose is restored
    /// once the frame has rendered, so the simulation and the blur trail never use held moves.
    /// </summary>
    public class MC_StopMotionBody : MonoBehaviour
    {
        private Transform[] bones;
        private Rigidbody[] rigs;
        private Vector3[] heldP, realP, rigP;
        private Quaternion[] heldR, realR, rigR;
        private float next;
        private bool applied, restoring;
        public float until;

        public static void For(Unit u, float seconds)
        {
            if (u == null || !MC_CombatHooks.On(MC_CombatHooks.Naoya24fps, false)) return;
            MC_StopMotionBody s = u.GetComponent<MC_StopMotionBody>()
                                  ?? u.gameObject.AddComponent<MC_StopMotionBody>();
            // Repeat calls can only extend the effect, never shorten it.
            s.until = Mathf.Max(s.until, Time.time + seconds);
        }

        private void Init()
        {
            var list = new List<Transform>();
            // Particle-system transforms are skipped, and the cap of 160 bounds the per-frame
            // work.
            foreach (Transform t in GetComponentsInChildren<Transform>())
                if (t != transform && list.Count < 160 && t.GetComponent<ParticleSystem>() == null)
                    list.Add(t);
            bones = list.ToArray();
            int n = bones.Length;
            rigs = new Rigidbody[n];
            for (int i = 0; i < n; i++) rigs[i] = bones[i].GetComponent<Rigidbody>();
            heldP = new Vector3[n]; heldR = new Quaternion[n];
            realP = new Vector3[n]; realR = new Quaternion[n];
            rigP = new Vector3[n]; rigR = new Quaternion[n];
        }

        private void LateUpdate()
        {
            if (Time.time > until || !MC_CombatHooks.On(MC_CombatHooks.Naoya24fps, false))
            {
                Destroy(this);
                return;
            }
            // The first frame only builds the arrays and takes the first held pose; nothing is
            // swapped.
            if (bones == null) { Init(); Snapshot(); return; }

            // A sample frame draws the real pose, which becomes the new held pose. At 60 fps, a
            // sample at 0 ms is shown held at 16.7 and 33.3 ms, and the frame at 50 ms samples
            // again, so the pose changes every two or three frames.
            if (Time.time >= next) { Snapshot(); return; }

            for (int i = 0; i < bones.Length; i++)
            {
                Transform t = bones[i];
                if (t == null) continue;
                realP[i] = t.position; realR[i] = t.rotation;
                // Rigidbody poses are saved separately because moving the transform can move the
                // attached body; restoring them keeps physics on the real pose.
                if (rigs[i] != null) { rigP[i] = rigs[i].position; rigR[i] = rigs[i].rotation; }
                t.SetPositionAndRotation(heldP[i], heldR[i]);
            }
            applied = true;
            // The flag keeps at most one restore pending at a time.
            if (!restoring) StartCoroutine(RestoreAfterDrawing());
        }

        private void Snapshot()
        {
            next = Time.time + 1f / 24f;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) { heldP[i] = bones[i].position; heldR[i] = bones[i].rotation; }
        }

        private IEnumerator RestoreAfterDrawing()
        {
            restoring = true;
            // WaitForEndOfFrame resumes after rendering, so the held pose is what gets drawn and
            // the next frame's update starts from the real one.
            yield return new WaitForEndOfFrame();
            Restore();
            restoring = false;
        }

        private void Restore()
        {
            if (!applied) return;
            applied = false;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                bones[i].SetPositionAndRotation(realP[i], realR[i]);
                if (rigs[i] != null) { rigs[i].position = rigP[i]; rigs[i].rotation = rigR[i]; }
            }
        }
        /// <summary>
        /// Coroutines stop when the component is disabled or destroyed, so these callbacks put the
        /// real pose back rather than leave bones in the held pose.
        /// </summary>
        private void OnDisable() => Restore();
        private void OnDestroy() => Restore();
    }
}
