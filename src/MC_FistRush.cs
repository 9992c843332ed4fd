using UnityEngine;

namespace GarneNo {
    /// <summary>Forces a few punches while a hit is committed, on top of the body's own swing.
    /// Always capped, so "assured" is a stronger impulse, not an unbounded one.</summary>
    public class MC_FistRush : MonoBehaviour {
        static public bool On {
            // With no setting registered, punches stay on.
            get { return MC_CombatHooks.ForcedPunches == null || MC_CombatHooks.ForcedPunches.Value; }
        }

        const float MaxAccel = 170f;

        DataHandler data;
        readonly Rigidbody[] hand = new Rigidbody[2];
        Rigidbody torso;
        float start, end, period = 0.22f;
        DataHandler target;

        static public void Begin(DataHandler d, float delay, float seconds, float perSecond, DataHandler aim) {
            if (!On || d == null || d.unit == null || d.mainRig == null
                || d.rightHand == null || d.leftHand == null) return;
            // An existing component is reused, so a new Begin restarts timing and target instead
            // of stacking two rushes.
            var s = d.unit.GetComponent<MC_FistRush>() ?? d.unit.gameObject.AddComponent<MC_FistRush>();
            s.data = d;
            s.hand[0] = d.rightHand.GetComponent<Rigidbody>();
            s.hand[1] = d.leftHand.GetComponent<Rigidbody>();
            s.torso = d.torso ? d.torso.GetComponent<Rigidbody>() : null;
            s.start = Time.time + Mathf.Max(0f, delay);
            s.end = s.start + Mathf.Clamp(seconds, 0.3f, 6f);
            // Rate is clamped to 2..9 per second, so the period runs 0.5 s down to about 0.11 s; 4
            // per second gives 0.25 s.
            s.period = 1f / Mathf.Clamp(perSecond, 2f, 9f);
            s.target = aim;
            s.enabled = true;
        }

        bool Unsafe() {
            // A body that is down, falling or out of control: a forced swing would fight it.
            if (!MC_PFx.Alive(data) || data.mainRig == null || data.mainRig.isKinematic) return true;
            if (data.fallTime > 0f || data.ragdollControl < 0.6f || data.muscleControl < 0.3f) return true;
            // Tilted more than 45 degrees from upright: forcing punches would fight the recovery.
            if (Vector3.Angle(data.mainRig.transform.up, Vector3.up) > 45f) return true;
            for (int i = 0; i < 2; i++)
                if (hand[i] != null && hand[i].velocity.sqrMagnitude > 900f) return true;
            return false;
        }

        void FixedUpdate() {
            if (data == null || Time.time < start) return;
            // Destroying the component ends the rush; the next Begin adds a fresh one.
            if (Time.time > end || Unsafe()) { Destroy(this); return; }

            Vector3 centre = (data.torso ? data.torso : data.mainRig.transform).position;
            // Reach scales with the unit's height scale, floored at 0.5.
            float size = Mathf.Max(0.5f, transform.localScale.y);
            // "Assured": aim at who the hit is aimed at, every frame, so the swing bends
            // mid-way instead of diving where the target used to stand.
            Vector3 fwd = MC_AnimeKit.Flat(data.mainRig.transform.forward);
            if (MC_PFx.Alive(target)) {
                Vector3 to = MC_AnimeKit.Flat(target.mainRig.position - centre);
                if (to.sqrMagnitude > 0.01f) fwd = to.normalized;
            }
            Vector3 across = Vector3.Cross(Vector3.up, fwd);

            // Phase 0..1 repeating: forward punch out, retract; alternate the hands.
            float p = (Time.time - start) / period;
            float yaw = 0f;
            Vector3 recoil = Vector3.zero;
            for (int i = 0; i < 2; i++) {
                Rigidbody r = hand[i];
                if (r == null) continue;
                float side = i == 0 ? 1f : -1f;
                // The half-phase offset keeps one hand punching while the other retracts.
                bool punching = Mathf.Repeat(p + i * 0.5f, 1f) < 0.5f;
                Vector3 want = punching
                    ? centre + (fwd * 0.82f + across * side * 0.06f + Vector3.up * (0.10f + 0.06f * Mathf.Sin(p * 3f + i))) * size
                    : centre + (fwd * -0.10f + across * side * 0.30f + Vector3.up * 0.02f) * size;
                // A spring (420) with damping (26). At 1 unit off, the 420 pull is capped to 170.
                Vector3 acc = (want - r.position) * 420f - r.velocity * 26f;
                if (acc.sqrMagnitude > MaxAccel * MaxAccel) acc = acc.normalized * MaxAccel;
                r.AddForce(acc, ForceMode.Acceleration);
                // Collects the hands' force, mass times acceleration, negated, to push back on the
                // body.
                recoil -= acc * r.mass;
                if (punching) yaw += side;
            }
            // Newton: the body absorbs the same push with the opposite sign (half, so the
            // motion still reads). Then a little counter-twist so the fists stay lined up.
            data.mainRig.AddForce(recoil * 0.5f, ForceMode.Force);
            if (torso != null)
                torso.AddTorque(Vector3.up * yaw * -22f * size, ForceMode.Acceleration);
        }
    }
}
