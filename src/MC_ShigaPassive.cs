/*
 * Builds a hand prop on the unit's head and checks health every frame to trigger two one-time
 * changes. WearHand makes the prop from collider-free primitives that share one material. Update
 * bobs the prop until health drops below 30%. At that point the hand is flung off as a physics
 * body, power rises to 1.4, and the hand can never be worn again. Separately, when hollow is set
 * and health first drops below half, the unit's timed buff is told to ignore roots and slows, and
 * red sparks then flicker around the unit every 0.4 seconds.
 */
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Shiga's passive: a hand worn on the face that tears away at low health,
    // and a hollow state below half health that shrugs off roots and slows.
    public class MC_ShigaPassive : MonoBehaviour
    {
        public DataHandler data;
        public float power = 1f;
        public bool danger;
        public float dangerReady;
        public bool hollow;

        private bool cracked;
        private GameObject hand;
        private bool torn;
        private float nextLook;

        public void WearHand()
        {
            // Returns early if a hand already exists, was torn off, or has no head to attach to,
            // so repeated calls build at most one hand.
            if (hand != null || torn || data == null || data.head == null) return;
            hand = new GameObject("UCPP_ShigaHand");
            hand.transform.SetParent(data.head, false);
            hand.transform.localPosition = new Vector3(0f, 0f, 0.12f);
            var mat = new Material(Shader.Find("Standard"));
            mat.color = new Color(0.82f, 0.78f, 0.74f);
            Part(PrimitiveType.Cube, new Vector3(0f, 0f, 0.06f), new Vector3(0.14f, 0.16f, 0.04f), Vector3.zero, mat);
            for (int i = 0; i < 4; i++)
            {
                float x = -0.06f + i * 0.04f;
                Part(PrimitiveType.Capsule, new Vector3(x, 0.12f, 0.04f), new Vector3(0.03f, 0.06f, 0.03f), new Vector3(-30f, 0f, 0f), mat);
            }
            Part(PrimitiveType.Capsule, new Vector3(-0.10f, -0.03f, 0.05f), new Vector3(0.03f, 0.05f, 0.03f), new Vector3(0f, 0f, 50f), mat);
            MC_UnitOps.world.Add(hand);
        }

        private void Part(PrimitiveType type, Vector3 pos, Vector3 scale, Vector3 rot, Material m)
        {
            var go = GameObject.CreatePrimitive(type);
            // Removing the collider leaves each part purely visual.
            Destroy(go.GetComponent<Collider>());
            go.GetComponent<Renderer>().material = m;
            go.transform.SetParent(hand.transform, false);
            go.transform.localPosition = pos; go.transform.localScale = scale; go.transform.localEulerAngles = rot;
        }

        private void Update()
        {
            if (data == null || !MC_PFx.Alive(data) || data.healthHandler == null) return;
            // Health fraction; the Max guards against a zero or tiny maxHealth. For example, 45 of
            // 150 gives 0.3.
            float hp01 = data.health / Mathf.Max(1f, data.maxHealth);

            if (hand != null && !torn)
            {
                hand.transform.localPosition = new Vector3(0f, Mathf.Sin(Time.time * 7f) * 0.006f, 0.12f);
                if (hp01 < 0.30f)
                {
                    torn = true; power = 1.4f;
                    // Unparenting with worldPositionStays set to true keeps the hand where it was
                    // before the Rigidbody takes over.
                    hand.transform.SetParent(null, true);
                    var rb = hand.AddComponent<Rigidbody>();
                    rb.velocity = data.mainRig.transform.forward * 3f + Vector3.up * 4f;
                    Destroy(hand, 6f);
                    MC_FloatText.Show(data.mainRig.transform, "...", new Color(0.85f, 0.2f, 0.2f));
                    MC_Vfx.Burst(data.mainRig.position + Vector3.up * 0.5f, MC_Shiga8.Ash, 30, 3f, 0.4f, 1f, -0.2f, 0.5f);
                }
            }

            if (hollow && !cracked && hp01 < 0.50f)
            {
                cracked = true;
                var b = MC_TimedBuff.For(data);
                if (b != null) { b.ignoreRoot = true; b.ignoreSlow = true; }
                MC_FloatText.Show(data.mainRig.transform, "HOLLOW", new Color(0.9f, 0.1f, 0.12f));
            }
            // cracked never resets, so once the unit turns hollow the sparks keep appearing for as
            // long as it stays alive.
            if (cracked && Time.time > nextLook)
            {
                nextLook = Time.time + 0.4f;
                Vector3 at = data.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.35f;
                MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 0.3f, new Color(0.9f, 0.08f, 0.1f), 0.03f, 0.35f, 3, 0.1f);
            }
        }
    }
}
