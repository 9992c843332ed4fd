using System;
using UnityEngine;

namespace GarneNo
{
    // Controller that temporarily owns a unit: it fights gravity, holds a glide height over the ground and a cruise
    // speed toward the target, then optionally dives. It removes itself when the unit is gone.
    public class MC_JetFlight : MonoBehaviour
    {
        public DataHandler data;            // the user
        public DataHandler target;          // who to glide toward / strike
        public float height    = 6f;        // glide height over ground
        public bool  dive      = true;      // swoop on the target after `flyUntil`
        public float cruise    = 9f;        // max lateral speed
        public float flyUntil;              // time.time after which the controller hands control back (or dives)
        public float diveSpeed = 26f;
        public Action<Vector3> onLand;      // called once when the dive ends

        bool  diving;
        float diveStart;

        public bool Diving => diving;

        void FixedUpdate()
        {
            // Leaves the unit alone as soon as the user dies or its rig list is gone, so every
            // later step may use mainRig and AllRigs freely.
            if (!MC_PFx.Alive(data) || data.allRigs == null || data.allRigs.AllRigs == null) { Destroy(this); return; }

            Rigidbody rb = data.mainRig;
            Vector3 here = rb.position;
            Vector3 ground = MC_PFx.Ground(here);

            // Runs once, when flyUntil passes: dive only if diving is enabled and the target still
            // lives; otherwise hand control back by removing this component.
            if (!diving && Time.time >= flyUntil)
            {
                if (dive && MC_PFx.Alive(target)) { diving = true; diveStart = Time.time; }
                else { Destroy(this); return; }
            }

            if (!diving)
            {
                // Cancel gravity on every limb so the unit doesn't get dragged down, then glide.
                Vector3 up = -Physics.gravity;
                // Counters gravity on every limb, not just the main rig, so loose limbs don't sag
                // the body down while it glides.
                foreach (Rigidbody r in data.allRigs.AllRigs) if (r != null) r.AddForce(up, ForceMode.Acceleration);

                // Spring toward glide height with velocity damping. Example: 2 below height and
                // sinking at 1 gives 2*8 + 1*3 = 19, inside the -18..28 clamp.
                float lift = Mathf.Clamp((ground.y + height - here.y) * 8f - rb.velocity.y * 3f, -18f, 28f);
                rb.AddForce(Vector3.up * lift, ForceMode.Acceleration);

                Vector3 want = Vector3.zero;
                if (MC_PFx.Alive(target))
                {
                    Vector3 to = target.mainRig.position - here; to.y = 0f;
                    // Speed falls to zero 3 units from the target. At 5 units it is (5-3)*2 = 4;
                    // with cruise 9, full speed starts at 7.5 units.
                    want = to.normalized * Mathf.Clamp((to.magnitude - 3f) * 2f, 0f, cruise);
                }
                Vector3 flat = rb.velocity; flat.y = 0f;
                rb.AddForce(Vector3.ClampMagnitude((want - flat) * 3f, 20f), ForceMode.Acceleration);
            }
            else
            {
                if (target == null || target.mainRig == null) { onLand?.Invoke(here); Destroy(this); return; }
                Vector3 to = target.mainRig.position - here;
                // Besides the target being gone, any of three ends the dive: within 2.4 of the target, under 1.4 above ground, or
                // 1.6 s in. Removing the component right after onLand makes it fire only once.
                if (to.magnitude < 2.4f || here.y - ground.y < 1.4f || Time.time > diveStart + 1.6f) { onLand?.Invoke(here); Destroy(this); return; }
                rb.AddForce(Vector3.ClampMagnitude((to.normalized * diveSpeed - rb.velocity) * 10f, 90f), ForceMode.Acceleration);
            }
        }
    }
}
