using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Five times a second, gives the controlled unit David's body if it is him and has none yet.
    /// </summary>
    public class MC_DavidPlayRunner : MonoBehaviour
    {
        private float next;

        private void Update()
        {
            // Unscaled time keeps the five-per-second check running at the same real rate during
            // slow motion or pause.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.2f;
            try
            {
                Unit u = MC_PossessKeys.Current;
                // A unit that already carries an MC_DavidBody is skipped, so each unit gets at
                // most one.
                if (u == null || u.data == null || !MC_DavidPlay.Is(u.unitBlueprint) || u.GetComponent<MC_DavidBody>() != null) return;
                u.gameObject.AddComponent<MC_DavidBody>().data = u.data;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// David's cosmetic plus, while a unit is controlled as him, his movement set:
    /// tap Space double-jumps, Space hovers while he is in the air, a tap of Shift dashes.
    /// </summary>
    public class MC_DavidBody : MonoBehaviour
    {
        internal DataHandler data;
        private int airJumps;
        private float jumpCd;
        private float dashReady;
        private const float DashCd = 0.7f;  // the HUD strip fills over exactly this long
        private bool dashing;
        private float spineUntil;           //  rage burst
        private float nextSpine, nextSpark;
        private bool hovering;
        private float lift;

        /// <summary>
        /// With 0.35 s left of the 0.7 s cooldown this reads 0.5; before any dash dashReady is 0,
        /// so it clamps to 1.
        /// </summary>
        public float DashFill { get { return Mathf.Clamp01(1f - (dashReady - Time.time) / DashCd); } }

        public static void Spine(DataHandler d, float secs)
        {
            MC_DavidBody b = d != null && d.unit != null ? d.unit.GetComponent<MC_DavidBody>() : null;
            // Max means a shorter request never cuts a longer burst already running.
            if (b != null) b.spineUntil = Mathf.Max(b.spineUntil, Time.time + secs);
        }

        private bool Ok { get { return MC_PFx.Alive(data) && data.unit != null && MC_PossessKeys.IsPossessed(data.unit); } }
        /// <summary>
        /// A scale of 5 counts as 3 and 0.4 as 0.6, which bounds every size-scaled effect and
        /// force.
        /// </summary>
        private float Size { get { return Mathf.Clamp(data.unit.transform.localScale.y, 0.6f, 3f); } }

        private Vector3 Wish()
        {
            Camera c = MC_CombatHud.Cam(); if (c == null) return Vector3.zero;
            // Flattened so looking up or down does not shrink movement; looking straight down
            // leaves f zero and only strafing works.
            Vector3 f = c.transform.forward; f.y = 0f; f.Normalize();
            Vector3 s = c.transform.right;   s.y = 0f; s.Normalize();
            // Opposite keys held together cancel to 0.
            float a = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float w = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            Vector3 v = f * w + s * a;
            // Normalized so diagonals are no faster than straight lines.
            return v.sqrMagnitude > 0.01f ? v.normalized : Vector3.zero;
        }

        private void Update()
        {
            if (!Ok) { Destroy(this); return; }                                 // no longer controlled: hand David back to the game
            if (Time.timeScale <= 0f) return;                                   // pause menu etc.

            // Space does not jump while InSkeleton holds, because Hover reads Space then.
            if (Input.GetKeyDown(KeyCode.Space) && Time.time >= jumpCd && !MC_DavidPlay.InSkeleton(data)) Jump();
            // Unscaled time keeps the 0.2 s tap window from stretching under slow motion.
            if (Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift)) shiftDown = Time.unscaledTime;
            if (Input.GetKeyUp(KeyCode.LeftShift) || Input.GetKeyUp(KeyCode.RightShift))
            {
                if (shiftDown >= 0f)
                {
                    // Released 0.15 s after the press dashes; released after 0.25 s does nothing.
                    if (Time.unscaledTime - shiftDown < 0.2f && Time.time >= dashReady && !dashing) StartCoroutine(Dash());  // tap dashes...
                    shiftDown = -1f;                                            // ...past the hold threshold it is just Shift
                }
            }
            Implant();
        }

        private void Jump()
        {
            Vector3 w = Wish();
            float k = Size;
            if (data.isGrounded) { airJumps = 0; jumpCd = Time.time + 0.3f; MC_MightPlay.Push(data, Vector3.up * 8.5f + w * 3f); MC_Vfx.Burst(MC_PFx.Ground(data.mainRig.position) + Vector3.up * 0.15f, MC_Crush2.Dust, 8, 4f, 0.8f, 1f, 0.05f, 0.5f); return; }
            // One air jump per airborne stretch; landing or starting a hover resets it.
            if (airJumps >= 1) return;
            airJumps++; jumpCd = Time.time + 0.2f;
            float vy = data.mainRig.velocity.y;
            // Falling at -4 gives an upward push of 13.5 and rising at +3 gives 9.5, so a fall is
            // cancelled but a rise is not added to.
            MC_MightPlay.Push(data, Vector3.up * (9.5f - Mathf.Min(0f, vy)) + w * 5f);    // always the same height in, whatever he was just doing
            Vector3 feet = data.mainRig.position - Vector3.up * 0.9f * k;
            // the shockwave: a ring driven out along the ground
            MC_SigFx.Shape(MC_SigFx.Form.Ring, feet, Quaternion.identity, Vector3.one * 0.4f, Vector3.one * 2.6f * k, 0.35f, MC_MightPlay.A(MC_DavidPlay.Cyan, 0.85f));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, feet, Quaternion.identity, Vector3.one * 0.3f, Vector3.one * 1.5f * k, 0.3f, MC_MightPlay.A(MC_DavidPlay.Cyan, 0.6f), Vector3.down * 4f, 0f, 0.05f);
            // a cyan plume under each foot
            Transform[] fs = { data.footRight != null ? data.footRight.transform : null, data.footLeft != null ? data.footLeft.transform : null };
            // A missing foot puts its plume at the shared feet point instead.
            foreach (Transform foot in fs) { Vector3 at = foot != null ? foot.position : feet; MC_SigFx.Shape(MC_SigFx.Form.Cone, at, Quaternion.LookRotation(Vector3.down), new Vector3(0.15f, 0.15f, 0.2f) * k, new Vector3(0.35f, 0.35f, 1.4f) * k, 0.25f, MC_MightPlay.A(MC_DavidPlay.Cyan, 0.8f)); }
            MC_FxPlus.Streaks(feet, MC_DavidPlay.Cyan, 10, 7f, 0.25f, 0.05f, -0.2f);
        }

        // a quick push toward where you are steering (or straight ahead), immune mid-dash, enemy shots on the way are destroyed.
        private IEnumerator Dash()
        {
            // The cooldown starts at the dash start, so DashFill counts from here; dashing blocks
            // a second dash and FixedUpdate steering.
            dashing = true; dashReady = Time.time + DashCd;
            MC_Pose.Release(data, true);
            Vector3 w = Wish();
            // With no steering input, the hips' flattened forward is used.
            if (w == Vector3.zero) w = MC_MightPlay.Flat(data.mainRig.transform.forward, Vector3.forward);
            // At size 1 the dash covers 6 units, 1 per step; at size 3 about 10.4.
            float k = Size, speed = 6f * Mathf.Sqrt(k);
            MC_DavidPlay.Dodge(data, 0.35f); Spine(data, 0.5f);            // immune mid-dash + his spine burns
            GameObject self = data.unit.gameObject;
            int steps = 6;
            Vector3 stepV = w * (speed / steps);
            // One step per frame, six frames in all, stopping early if control is lost.
            for (int i = 0; i < steps && Ok; i++)
            {
                MC_DavidPlay.Ghost(data, 0.5f);                            // every position leaves a cut-out
                Vector3 p = data.mainRig.position;
                // one whole-body move per step
                MC_UnitOps.Move(data, MC_UnitOps.SafeOffset(p, stepV));
                // Shots are looked for around the position before this step's move.
                foreach (ProjectileHit ph in MC_PQ2.EnemyShots(p + Vector3.up * 0.3f, 1.6f, self))
                {
                    MC_SigFx.Pop(ph.transform.position, MC_DavidPlay.Neon(i * 0.2f), 0.4f, MC_FxStyle.Family.Neon);
                    UnityEngine.Object.Destroy(ph.gameObject);            // a dash is a guarantee: the bullet is gone, not just late
                }
                yield return null;
            }
            MC_DavidPlay.Ghost(data, 0.5f);
            if (Ok && data.allRigs != null && data.allRigs.AllRigs != null)
                foreach (Rigidbody r in data.allRigs.AllRigs)                 // and a speed burst out the far end
                    if (r != null) { Vector3 v = r.velocity; r.velocity = new Vector3(w.x * 6f, Mathf.Min(v.y, 2f), w.z * 6f); }
            dashing = false;
        }

        // the cosmetic: a glowing line held along his back and a spark from a hand every so often
        private void Implant()
        {
            bool spine = Time.time < spineUntil;                           //  rage
            float k = Size;
            if (Time.time >= nextSpine)
            {
                nextSpine = Time.time + (spine ? 0.05f : 0.14f);           // rage strobes the spine
                Transform torso = data.torso != null ? data.torso : data.mainRig.transform;
                Vector3 back = -data.mainRig.transform.forward;            // the spine rides just off his back so it shows over his armor
                Vector3 hi = torso.position + Vector3.up * 0.25f * k, lo = data.mainRig.position - Vector3.up * 0.05f * k;
                const int n = 5;                                            // a continuous line from shoulder to hips
                for (int i = 0; i < n; i++)
                {
                    // With n = 5, u runs 0, 0.25, 0.5, 0.75, 1 from shoulder to hips.
                    float u = i / (float)(n - 1);
                    Vector3 at = Vector3.Lerp(hi, lo, u) + back * 0.16f * k;
                    Color c = MC_DavidPlay.Neon(Time.time * (spine ? 1.6f : 0.4f) + u * 0.6f); c.a = spine ? 0.95f : 0.6f;
                    MC_FxPlus.Glow(at, c, (spine ? 0.24f : 0.13f) * k, spine ? 0.07f : 0.16f, false);
                }
            }
            // If the chosen hand is missing, no spark shows, but the timer still advances.
            if (Time.time >= nextSpark) { nextSpark = Time.time + (spine ? 0.12f : 0.6f); Transform h = UnityEngine.Random.value < 0.5f ? data.rightHand : data.leftHand; if (h != null) MC_DavidPlay.Emp(h.position, 0.3f * k, 1); }
        }

        // While airborne he stops going down: holding Space raises the hover height, letting go lowers it again.
        private void Hover()
        {
            float k = Size, dt = Time.fixedDeltaTime;
            // Entering a hover restores the air jump and starts the lift at 1 × size.
            if (!hovering) { hovering = true; lift = 1f * k; airJumps = 0; }
            // Holding Space raises the lift 4 per second up to 6 × size; at size 1, going from 1
            // to 6 takes 1.25 s. Releasing it lowers the lift 3 per second back to 1 × size.
            lift = Input.GetKey(KeyCode.Space) ? Mathf.Min(lift + 4f * dt, 6f * k) : Mathf.Max(lift - 3f * dt, 1f * k);
            Rigidbody ch = data.mainRig;
            // Being 2 units below the target height gives 8, clamped to 6.
            float vy = Mathf.Clamp((MC_PFx.Ground(ch.position).y + 1f * k + lift - ch.position.y) * 4f, -6f, 6f);
            Vector3 w = Wish(), push = w * 9f * Mathf.Sqrt(k);
            foreach (Rigidbody r in data.allRigs.AllRigs)
            {
                if (r == null) continue;
                // Gravity is cancelled before the dash check, so he does not sink even mid-dash.
                r.AddForce(-Physics.gravity, ForceMode.Acceleration);          // cancel gravity
                if (dashing) continue;                                         // the dash speed burst must survive
                Vector3 v = r.velocity; v.y = Mathf.Lerp(v.y, vy, 0.2f);
                Vector3 fl = new Vector3(v.x, 0f, v.z);
                fl = w != Vector3.zero ? Vector3.Lerp(fl, push, 0.12f) : Vector3.Lerp(fl, Vector3.zero, 0.06f);
                r.velocity = new Vector3(fl.x, v.y, fl.z);
            }
        }

        // Body control: steering the rigidbodies with forces rather than warping bones.
        private void FixedUpdate()
        {
            if (!Ok) return;
            if (data.isGrounded) airJumps = 0;
            Rigidbody hips = data.mainRig, torso = data.torso != null ? data.torso.GetComponent<Rigidbody>() : null;

            // 1) STAY A BODY: spring hips and torso back to upright, unless they already lean past 80 degrees.
            foreach (Rigidbody spine in new[] { hips, torso })
            {
                if (spine == null || Vector3.Angle(spine.transform.up, Vector3.up) >= 80f) continue;
                // The cross product's length is the sine of the lean, so the torque fades near
                // upright; the angular-velocity term damps wobble.
                Vector3 axis = Vector3.Cross(spine.transform.up, Vector3.up);
                spine.AddTorque(axis * 260f - spine.angularVelocity * 18f, ForceMode.Acceleration);
            }
            // Hover replaces ground and air steering entirely for this tick.
            if (MC_DavidPlay.InSkeleton(data) && data.allRigs != null && data.allRigs.AllRigs != null) { Hover(); return; }
            // Cleared so the next hover re-initialises the lift and air jump.
            hovering = false;

            // 2) MOVE per physics tick: toward-speed PD while grounded, a feather of air control otherwise.
            Vector3 wish = Wish();
            if (wish == Vector3.zero || dashing || data.allRigs == null || data.allRigs.AllRigs == null) return;
            Vector3 flatV = hips.velocity; flatV.y = 0f;
            float toward = Vector3.Dot(flatV, wish);
            float target = data.isGrounded ? 7.5f * Mathf.Sqrt(Size) : 9f, streams;   // Sqrt size-scaling
            // At size 1 on the ground the target is 7.5; moving 5.5 toward it gives 10, moving 2.7
            // or less caps at 24, and at or above target gives 0.
            if (data.isGrounded) streams = Mathf.Clamp((target - toward) * 5f, 0f, 24f);
            else streams = toward < target ? 12f : 0f;            // in the air: a feather until the target speed
            if (streams <= 0f) return;
            foreach (Rigidbody r in data.allRigs.AllRigs)
                if (r != null) r.AddForce(wish * streams, ForceMode.Acceleration);
        }

        private float shiftDown = -1f;      // unscaledTime of the press, or -1
    }
}
