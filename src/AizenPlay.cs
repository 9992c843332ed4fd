using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    // Possession seam for Aizen (and only Aizen). Step dash off Space,
    // idle pose and a pressure aura on a timer.
    public class MC_AizenPlayRunner : MonoBehaviour
    {
        private float next;
        private void Update()
        {
            // Unscaled time keeps this check ticking while the game is paused or slowed; it looks
            // for a newly possessed unit five times a second.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.2f;
            try
            {
                Unit u = MC_PossessKeys.Current;
                if (u == null || u.data == null || !MC_AizenPlay.Is(u.unitBlueprint)) return;
                // Only one body per unit is ever added.
                if (u.GetComponent<MC_AizenBody>() != null) return;
                MC_AizenBody b = u.gameObject.AddComponent<MC_AizenBody>();
                // This is set in the same call as AddComponent, so it is in place before the first
                // Update reads it through Ok.
                b.data = u.data;
            }
            catch (Exception) { } // tick only
        }
    }

    public class MC_AizenBody : MonoBehaviour
    {
        internal DataHandler data;
        private bool stepping;
        private float nextPress;
        private float flareUntil;
        private MC_AbilityCtx ctx;
        internal int Charges = 2;
        private float lastStep = -10f;
        private const float Refill = 1.5f;
        private readonly Dictionary<DataHandler, float> nextKneel = new Dictionary<DataHandler, float>();
        private const float Calm = 4.2f;
        private const float PressRadius = 6f;
        private bool idle;
        private float stillSince;
        private float nextIdle;

        internal float Fill
        {
            // Example: 0.75s after a step with one charge left, Fill is 0.5.
            get { return Charges >= 2 ? 1f : Mathf.Clamp01((Time.time - lastStep) / Refill); }
        }

        public static void Flare(DataHandler d, float seconds)
        {
            MC_AizenBody b = d != null && d.unit != null
                ? d.unit.GetComponent<MC_AizenBody>() : null;
            // Max keeps a shorter flare from cutting a longer one short. Nothing happens if the
            // unit has no body.
            if (b != null) b.flareUntil = Mathf.Max(b.flareUntil, Time.time + seconds);
        }

        private bool Ok
        {
            get { return MC_PFx.Alive(data) && data.unit != null && MC_PossessKeys.IsPossessed(data.unit); }
        }

        // Camera-relative wish, flattened. With no input the step goes
        // along the camera's forward.
        private Vector3 Wish()
        {
            Camera c = MC_CombatHud.Cam();
            if (c == null) return Vector3.zero;
            Vector3 f = c.transform.forward; f.y = 0f; f.Normalize();
            Vector3 r = c.transform.right; r.y = 0f; r.Normalize();
            float h = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float v = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            Vector3 wish = f * v + r * h;
            // Opposite keys cancel to zero. The 0.01 threshold keeps that from being normalized
            // and falls back to camera forward.
            return wish.sqrMagnitude > 0.01f ? wish.normalized : f;
        }

        private void Update()
        {
            // The body removes itself when the unit dies or leaves possession. The runner adds a
            // fresh one on the next possession.
            if (!Ok) { Destroy(this); return; }

            // charge refill
            if (Charges < 2 && Time.time >= lastStep + Refill) Charges = 2;

            // Step
            if (Time.timeScale > 0f && Input.GetKeyDown(KeyCode.Space)
                && Charges > 0 && !stepping)
            {
                // Both charges come back together 1.5s after the last step. Spending the second
                // charge restarts that wait.
                Charges--;
                lastStep = Time.time;
                StartCoroutine(Step());
            }

            // press and aura, on a fixed tick
            if (Time.time >= nextPress)
            {
                nextPress = Time.time + 0.5f;
                Press();
            }

            Idle();
        }

        // Idle pose, only while the body is at rest. Pulling any control
        // ends it. Visual only.
        private void Idle()
        {
            bool input = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A)
                || Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D);
            Vector3 v = data.mainRig.velocity; v.y = 0f;
            bool still = !input && !stepping && data.isGrounded && v.magnitude < 0.8f;
            string held = MC_Pose.CurrentName(data);
            if (!still)
            {
                stillSince = Time.time;
                // let go so an attack or the step reads first
                if (idle && held == "MpAizenIdle") MC_Pose.Release(data, false);
                idle = false;
                return;
            }
            // The unit must rest for 0.4s before the pose starts, and the pose is reissued at most
            // every 1.8s.
            if (Time.time < stillSince + 0.4f || Time.time < nextIdle) return;
            if (held != null && held != "MpAizenIdle") return; // an attack holds
            idle = true;
            nextIdle = Time.time + 1.8f;
            var arms = new Vector3(0.32f, -0.32f, 0.22f);
            var belt = new Vector3(-0.22f, -0.30f, 0f);
            MC_MightPlay.Pose(data, "AizenIdle", 2.2f, new[] {
                MC_MightPlay.K(0f).At(MC_Pose.Limb.ShoulderR, arms, 0.7f)
                                   .At(MC_Pose.Limb.BeltR, belt, 0.5f),
                MC_MightPlay.K(1f).At(MC_Pose.Limb.ShoulderR, arms, 0.7f)
                                   .At(MC_Pose.Limb.BeltR, belt, 0.5f) });
        }

        private IEnumerator Step()
        {
            // Drop any held pose, idle included, so the blink starts from a free body.
            MC_Pose.Release(data, true);
            idle = false;
            stepping = true;
            Vector3 wish = Wish();
            // wish has unit length, so the offset passed is 6 long.
            yield return StartCoroutine(MC_AizenPlay.Blink(data, wish * 6f, 3));
            // stepping stays true for the whole blink, so the brake and the idle pose stay off
            // during it.
            stepping = false;
        }

        // One colour, stronger while flaring: a ground glow plus a faint
        // ring around it. Reiatsu pops above the body.
        private void Press()
        {
            Vector3 g = MC_PFx.Ground(data.mainRig.position);
            bool flare = Time.time < flareUntil;

            MC_FxPlus.GroundGlow(null, g,
                new Color(0.62f, 0.32f, 0.92f, flare ? 0.5f : 0.3f), 9.6f, 0.6f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring,
                g + Vector3.up * 0.05f, Quaternion.identity,
                Vector3.one * PressRadius * 2f, Vector3.one * PressRadius * 1.2f,
                0.5f, new Color(0.62f, 0.32f, 0.92f, 0.35f));

            int pops = flare ? 4 : 2;
            for (int i = 0; i < pops; i++)
                MC_FxPlus.Streaks(
                    data.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.6f,
                    MC_AizenPlay.Reiatsu, 1, 2.0f, 0.6f, 0.04f, -0.6f);

            // Shared foe finder.
            MC_AbilityCtx c = ctx ?? (ctx = new MC_AbilityCtx
            {
                unit = data.unit, data = data, bp = data.unit.unitBlueprint });
            // The context is built once and reused on every tick.
            foreach (DataHandler fd in MC_AnimeKit.Foes(c, data.mainRig.position, PressRadius))
            {
                // every foe in range is pressed
                MC_TimedBuff.For(fd)?.Set("mc_aizp_press", 0.65f, 0f, 0f, 0.7f);

                // and the kneel: a stagger that drops one down, on a per-foe
                // cooldown so the aura reads as recurring and not a strobe
                float nk;
                // A newly seen foe first kneels 1.5 to 4s later, so foes that enter together don't
                // all drop at once. The check runs on the 0.5s tick, so a kneel can land up to
                // 0.5s late.
                if (!nextKneel.TryGetValue(fd, out nk)) nextKneel[fd] = Time.time + UnityEngine.Random.Range(1.5f, 4f);
                else if (Time.time >= nk)
                {
                    nextKneel[fd] = Time.time + UnityEngine.Random.Range(3.5f, 6f);
                    MC_UnitOps.Impulse(fd, Vector3.down * 4f);
                    MC_TimedBuff.For(fd)?.Set("mc_stun", 0f, 0f, 0f, 0.5f);  // brief fall, no overlap
                    MC_FxPlus.Shockwave(MC_PFx.Ground(fd.mainRig.position), 0.2f, 1.4f,
                        new Color(0.20f, 0.08f, 0.30f, 0.8f), 0.5f);
                }
            }
        }

        // Upright balance for pelvis and torso, and a speed brake while
        // grounded.
        private void FixedUpdate()
        {
            if (!Ok) return;
            Rigidbody pelvis = data.mainRig;
            Rigidbody body = (data.torso != null)
                ? data.torso.GetComponent<Rigidbody>() : null;

            // Spring toward upright with angular damping, skipped once a rig
            // has tipped past 80 degrees.
            foreach (Rigidbody r in new Rigidbody[] { pelvis, body })
            {
                // The cross product's length is sin(tilt), so the push fades near upright. Past 80
                // degrees the rig is left to fall.
                if (r == null || Vector3.Angle(r.transform.up, Vector3.up) >= 80f) continue;
                Vector3 axis = Vector3.Cross(r.transform.up, Vector3.up);
                r.AddTorque(axis * 300f - r.angularVelocity * 20f,
                            ForceMode.Acceleration);
            }

            // Steps, jumps and knockback keep their full speed.
            if (stepping || !data.isGrounded) return;
            if (data.allRigs == null || data.allRigs.AllRigs == null) return;

            // Brake horizontal speed above a calm pace, scaled by the
            // unit's size.
            Vector3 hv = pelvis.velocity; hv.y = 0f;
            // At scale 1 the calm pace is 4.2. The clamp bounds it to about 3.25 to 7.27.
            float excess = hv.magnitude
                - Calm * Mathf.Sqrt(Mathf.Clamp(data.unit.transform.localScale.y, 0.6f, 3f));
            if (excess <= 0f) return;

            // Example: an excess of 2 gives 16. The pull caps at 40 from an excess of 5 up. Every
            // rig gets the same acceleration, so the body slows without twisting.
            Vector3 pull = -hv.normalized * Mathf.Min(excess * 8f, 40f);
            foreach (Rigidbody r in data.allRigs.AllRigs)
                if (r != null) r.AddForce(pull, ForceMode.Acceleration);
        }
    }
}
