/*
 * Gives player-controlled movement to units whose blueprint passes MC_DabiPlay.Is. A runner
 * rescans living units twice a second to cache the matching ones. It runs MC_DabiPlay.Core on each
 * of them every frame and Aura at most every half second. It also attaches an MC_DabiBody to the
 * currently possessed matching unit if that unit has none. The body reads keyboard input relative
 * to the camera: Space gives a ground jump, up to two air jets, or a held hover that slows
 * falling, and WASD pushes every rig toward a speed cap.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using DarkTonic.MasterAudio;

namespace GarneNo
{
    public class MC_DabiPlayRunner : MonoBehaviour {
        private readonly List<DataHandler> dabis = new List<DataHandler>();
        private float nextScan;
        private float nextAura;
        private void Update() {
            // A paused game skips all work, including the rescans.
            if (Time.timeScale <= 0f) return;
            try {
                // The scan runs on unscaled time, so it keeps a half-second pace under slow
                // motion, while the aura timer below runs on scaled time.
                if (Time.unscaledTime >= nextScan) {
                    nextScan = Time.unscaledTime + 0.5f;
                    // The list is rebuilt from scratch on each scan, so outside battle it stays
                    // empty and neither Core nor Aura runs.
                    dabis.Clear();
                    if (MC_Battle.InBattleNow()) {
                        foreach (DataHandler d in MC_PFx.Units()) {
                            if (MC_PFx.Alive(d) && d.unit != null && MC_DabiPlay.Is(d.unit.unitBlueprint)) dabis.Add(d);
                        }
                    }
                    Landfall.TABS.Unit c = MC_PossessKeys.Current;
                    // The GetComponent check keeps it to one body per unit, and data is set right
                    // after AddComponent, before the body's first Update reads Ok.
                    if (c != null && c.data != null && MC_DabiPlay.Is(c.unitBlueprint) && c.GetComponent<MC_DabiBody>() == null)
                        c.gameObject.AddComponent<MC_DabiBody>().data = c.data;
                }
                bool aura = Time.time >= nextAura;
                if (aura) nextAura = Time.time + 0.5f;
                foreach (DataHandler d in dabis) {
                    // Cached units can die between scans, so each one is checked again before
                    // every call.
                    if (MC_PFx.Alive(d)) {
                        MC_DabiPlay.Core(d);
                        if (aura) MC_DabiPlay.Aura(d);
                    }
                }
            }
            catch (Exception) { }
        }
    }
    public class MC_DabiBody : MonoBehaviour {
        internal DataHandler data;
        private int airJets;
        private float jumpCd;
        private float nextJetFx;
        private const int MaxJets = 2;
        /// <summary>
        /// This is the fraction of air jets still unused; with one of two jets used it is 1 - 1/2 =
        /// 0.5.
        /// </summary>
        public float JetFill { get { return 1f - airJets / (float)MaxJets; } }
        private bool Ok { get { return MC_PFx.Alive(data) && data.unit != null && MC_PossessKeys.IsPossessed(data.unit); } }
        private float Size { get { return Mathf.Clamp(data.unit.transform.localScale.y, 0.6f, 3f); } }
        /// <summary>
        /// Returns a unit-length horizontal direction from WASD relative to the camera. Opposite
        /// keys cancel, so W plus D gives a normalized diagonal, and the result is zero with no
        /// camera or no keys held.
        /// </summary>
        private Vector3 Wish() {
            Camera cam = MC_CombatHud.Cam();
            if (cam == null) return Vector3.zero;
            Vector3 fwd = cam.transform.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 right = cam.transform.right; right.y = 0f; right.Normalize();
            float s = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float f = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            Vector3 w = fwd * f + right * s;
            return w.sqrMagnitude > 0.01f ? w.normalized : Vector3.zero;
        }
        private Transform[] Feet() {
            return new Transform[] {
                data.footRight != null ? data.footRight.transform : null,
                data.footLeft != null ? data.footLeft.transform : null
            };
        }
        private void Update() {
            // The body removes itself once its unit dies or stops being possessed, and the runner
            // adds a new one if the unit is possessed again.
            if (!Ok) { Destroy(this); return; }
            if (Time.timeScale <= 0f) return;
            if (Input.GetKeyDown(KeyCode.Space) && Time.time >= jumpCd) Jump();
        }
        private void Jump() {
            Vector3 dir = Wish();
            float size = Size;
            // A grounded jump refills the air jets and sets a longer 0.3 second cooldown.
            if (data.isGrounded) {
                airJets = 0;
                jumpCd = Time.time + 0.3f;
                MC_MightPlay.Push(data, Vector3.up * 8.5f + dir * 3f);
                MC_Vfx.Burst(MC_PFx.Ground(data.mainRig.position) + Vector3.up * 0.15f, MC_Crush2.Dust, 8, 4f, 0.8f, 1f, 0.05f, 0.5f);
            }
            else if (airJets < MaxJets) {
                airJets++;
                jumpCd = Time.time + 0.2f;
                float vy = data.mainRig.velocity.y;
                // Subtracting Min(0, vy) cancels a fall first: at vy = -4 the upward push is 12.5,
                // while a rising unit gets 8.5.
                MC_MightPlay.Push(data, Vector3.up * (8.5f - Mathf.Min(0f, vy)) + dir * 6f);
                // This point below the hips, scaled by size, stands in for any missing foot and
                // centres the ring effects.
                Vector3 feetW = data.mainRig.position - Vector3.up * 0.9f * size;
                Color flame = MC_DabiPlay.Fire(data, 0.2f);
                foreach (Transform f in Feet()) {
                    MC_Fx3.FlameJet(f != null ? f.position : feetW, Vector3.down, 2.2f, 22f, flame, 0.3f, 0.9f);
                }
                MC_SigFx.Shape(MC_SigFx.Form.Ring, feetW, Quaternion.identity, Vector3.one * 0.4f, Vector3.one * 2.6f * size, 0.35f, MC_MightPlay.A(MC_DabiPlay.Azure, 0.85f));
                MC_SigFx.Shape(MC_SigFx.Form.Helix, feetW, Quaternion.identity, new Vector3(0.5f, 0.3f, 0.5f) * size, new Vector3(1f, 1.6f, 1f) * size, 0.5f, MC_MightPlay.A(MC_DabiPlay.Cobalt, 0.5f), Vector3.down * 2f, 540f);
                MC_FxPlus.Streaks(feetW, new Color(0.25f, 0.32f, 0.5f), 10, 4f, 0.8f, 0.12f, -0.3f);
            }
        }
        private void FixedUpdate() {
            if (!Ok) return;
            // Landing refills the jets here as well, even without a grounded jump.
            if (data.isGrounded) airJets = 0;
            Rigidbody back = data.mainRig;
            Rigidbody torsoR = data.torso != null ? data.torso.GetComponent<Rigidbody>() : null;
            foreach (Rigidbody r in new Rigidbody[] { back, torsoR }) {
                // Righting torque applies only below an 80 degree tilt. The cross product gives
                // the axis that turns local up toward world up, and the angular velocity term
                // damps the swing.
                if (r != null && Vector3.Angle(r.transform.up, Vector3.up) < 80f) {
                    Vector3 aligned = Vector3.Cross(r.transform.up, Vector3.up);
                    r.AddTorque(aligned * 260f - r.angularVelocity * 18f, ForceMode.Acceleration);
                }
            }
            if (data.allRigs == null || data.allRigs.AllRigs == null) return;
            // Hover needs Space held in the air after the jump cooldown, without rising faster
            // than 0.5.
            if (!data.isGrounded && Input.GetKey(KeyCode.Space) && Time.time > jumpCd && back.velocity.y < 0.5f) {
                foreach (Rigidbody r in data.allRigs.AllRigs) {
                    if (r != null) {
                        // This cancels 85% of gravity on every rig and caps the fall speed at 1.5.
                        r.AddForce(-Physics.gravity * 0.85f, ForceMode.Acceleration);
                        if (r.velocity.y < -1.5f)
                            r.velocity = new Vector3(r.velocity.x, -1.5f, r.velocity.z);
                    }
                }
                // Hover flames are throttled to one burst every 0.08 seconds.
                if (Time.time >= nextJetFx) {
                    nextJetFx = Time.time + 0.08f;
                    Color flame = MC_DabiPlay.Fire(data, 0.2f);
                    foreach (Transform f in Feet()) {
                        if (f != null) MC_Fx3.FlameJet(f.position, Vector3.down, 1.4f, 18f, flame, 0.12f, 0.6f);
                    }
                    MC_FxPlus.Streaks(data.mainRig.position - Vector3.up * 0.9f * Size, new Color(0.25f, 0.32f, 0.5f), 2, 2f, 0.8f, 0.1f, -0.2f);
                }
            }
            Vector3 dir = Wish();
            if (dir == Vector3.zero) return;
            Vector3 v = data.mainRig.velocity;
            v.y = 0f;
            float along = Vector3.Dot(v, dir);
            float bonus = MC_DabiPlay.InPhosphor(data) ? 1.3f : 1f;
            // On the ground at size 1 the cap is 8; at an along-speed of 5 the thrust is (8-5)*5 =
            // 15, and at 2 it would be 30, clamped to 26. In the air the thrust is a flat 12 until
            // the along-speed reaches 10, and phosphor raises either cap by 1.3.
            float cap = (data.isGrounded ? 8f * Mathf.Sqrt(Size) : 10f) * bonus;
            float thrust = data.isGrounded ? Mathf.Clamp((cap - along) * 5f, 0f, 26f) : (along < cap ? 12f : 0f);
            if (thrust <= 0f) return;
            foreach (Rigidbody r in data.allRigs.AllRigs) {
                if (r != null) r.AddForce(dir * thrust, ForceMode.Acceleration);
            }
        }
    }
}
