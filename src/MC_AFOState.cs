/*
 * Three unit behaviours: MC_AFOState counts granted blueprint/slot pairs, summoned objects and
 * extra traits, and heals once per second while regen is positive. MC_GivenQuirk fires its
 * blueprint's ability through MC_AbilityKit on a seven-second timer, but only when it has a host
 * and blueprint and its unit is alive with a target. MC_AFOArm is fetched or added through On,
 * which binds it to the unit's data. Pulse raises swell and schedules Settle to reset it, while
 * LateUpdate eases the displayed size toward swell and places spikes and lumps between shoulder
 * and hand, removing them once the unit dies.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Tracks a unit's granted abilities, the objects they summoned and its extra
    // innate traits, and regenerates health once per second.
    public class MC_AFOState : MonoBehaviour
    {
        public struct Quirk { public UnitBlueprint bp; public int slot; }   // granted ability
        public readonly List<Quirk> quirks = new List<Quirk>();
        public readonly List<GameObject> held = new List<GameObject>();       // summoned objects

        public int traits;        // extra innate traits
        public float regen;       // HP healed per second
        private DataHandler data;
        private float next;

        // Destroys every summoned object still held.
        public void DropVanilla()
        {
            // The null test skips objects already destroyed elsewhere, and clearing afterwards
            // drops them from Count.
            foreach (GameObject g in held) if (g != null) Destroy(g);
            held.Clear();
        }

        /// <summary>
        /// Sums all three sources, so 2 quirks, 1 held object and 3 traits give 6.
        /// </summary>
        public int Count => quirks.Count + held.Count + traits;

        public void Add(UnitBlueprint bp, int slot) { quirks.Add(new Quirk { bp = bp, slot = slot }); }

        private void Update()
        {
            // next starts at 0, so the first heal comes on the first frame with positive regen,
            // then one per second.
            if (regen <= 0f || Time.time < next) return;
            next = Time.time + 1f;
            // The data is looked up lazily and cached; if there is no Unit it stays null and is
            // looked up again each second.
            if (data == null) { Unit u = GetComponent<Unit>(); data = u != null ? u.data : null; }
            if (MC_PFx.Alive(data)) MC_PFx.Heal(data, regen);
        }
    }

    // A granted ability: fires every 7 seconds while the unit has a target.
    public class MC_GivenQuirk : MonoBehaviour
    {
        public MC_UnitPowers host;
        public UnitBlueprint bp;
        public int slot;
        private float next;

        private void Start() { next = Time.time + 1f; }

        private void Update()
        {
            if (host == null || bp == null || Time.time < next) return;
            // The timer is reset before the alive and target checks, so a tick without a target
            // still waits a full seven seconds.
            next = Time.time + 7f;
            Unit u = GetComponent<Unit>();
            if (u == null || !MC_PFx.Alive(u.data) || u.data.targetData == null) return;
            MC_FxPlus.Glow(u.data.mainRig.position + Vector3.up * 0.3f, MC_AFO8.Red, 1f, 0.25f, false);
            MC_AbilityKit.Fire(host, slot, false, 1f, bp);
        }
    }

    // Swelling arm effect: spikes and lumps grow along the arm while pulsed,
    // then settle back to normal size.

    public class MC_AFOArm : MonoBehaviour
    {
        public float swell = 1f;          // 1 = normal arm

        public static MC_AFOArm On(DataHandler d)
        {
            if (d == null || d.unit == null) return null;
            MC_AFOArm a = d.unit.GetComponent<MC_AFOArm>();
            // data is only bound when the component is added here; without data, LateUpdate tears
            // down and disables it.
            if (a == null) { a = d.unit.gameObject.AddComponent<MC_AFOArm>(); a.data = d; }
            return a;
        }

        /// <summary>
        /// Cancelling first means a new pulse restarts the hold, so an earlier Settle can't shrink
        /// the arm early.
        /// </summary>
        public void Pulse(float size, float seconds) { swell = size; CancelInvoke("Settle"); Invoke("Settle", seconds); }
        private void Settle() { swell = 1f; }

        private readonly List<LineRenderer> spikes = new List<LineRenderer>();
        private readonly List<Vector3> dirs = new List<Vector3>();   // local
        private readonly List<float> along = new List<float>();      // fraction arm → hand
        private float shown = 1f;
        private readonly List<GameObject> lumps = new List<GameObject>();
        private DataHandler data;
        private float nextSmoke;

        private void Start()
        {
            for (int i = 0; i < 7; i++)              // the knot of spikes
            {
                LineRenderer l = MC_AFO8.Line(new Color(0.35f, 0.02f, 0.05f), new Color(1f, 0.15f, 0.2f), 0.05f, 0.005f, 2);
                spikes.Add(l);
                // Forcing y to at least 0.3 before normalizing tilts every spike above the arm.
                Vector3 d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.8f + 0.3f;   // mostly upward
                dirs.Add(d.normalized);
                // Spikes sit evenly from 0.25 to 1.0 along the arm: i=0 gives 0.25, i=3 gives
                // 0.625, i=6 gives 1.0.
                along.Add(0.25f + 0.75f * i / 6f);
            }
            for (int i = 0; i < 6; i++)              // the lumps
            {
                GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.Destroy(o.GetComponent<Collider>());
                Renderer r = o.GetComponent<Renderer>();
                r.material = new Material(Shader.Find("Standard"));
                r.material.color = i % 2 == 0 ? new Color(0.42f, 0.3f, 0.24f) : new Color(0.24f, 0.24f, 0.28f);
                o.transform.rotation = Random.rotation;
                o.SetActive(false);
                MC_UnitOps.world.Add(o); lumps.Add(o);
            }
        }

        private void LateUpdate()
        {
            // With no live unit or rig, every spike and lump is destroyed and the component stops
            // updating.
            if (data == null || !MC_PFx.Alive(data) || data.mainRig == null)
            {
                foreach (LineRenderer l in spikes) if (l != null) Destroy(l.gameObject);
                spikes.Clear();
                foreach (GameObject o in lumps) if (o != null) Destroy(o);
                lumps.Clear();
                enabled = false; return;
            }
            // shown chases swell smoothly, so the arm grows and shrinks over a fraction of a
            // second instead of snapping.
            shown = Mathf.Lerp(shown, swell, Time.deltaTime * 6f);
            Transform t = data.mainRig.transform;
            Vector3 left = data.mainRig.position + Vector3.up * 0.35f + t.right * 0.28f;   // arm's shoulder
            Vector3 hand = data.rightHand != null ? data.rightHand.position : left + t.forward * 0.6f;

            // spikes: grow with the swell, but jut *straight out* (not along the arm)
            for (int i = 0; i < spikes.Count; i++)
            {
                LineRenderer l = spikes[i];
                if (l == null) continue;
                Vector3 s = Vector3.Lerp(left, hand, along[i]);
                Vector3 d = t.TransformDirection(dirs[i]);
                // bulge is 0 at normal size and reaches 1 at shown 1.5, so spikes show only once
                // shown passes about 1.01.
                float bulge = Mathf.Clamp01((shown - 1f) * 2f);
                l.enabled = bulge > 0.02f;
                // At i=0 with shown 1.5 and full bulge the spike is 0.35*1.5 = 0.525 long,
                // wobbling by up to 6%.
                float outL = (0.35f + 0.25f * i / 6f) * shown * bulge * (1f + 0.06f * Mathf.Sin(Time.time * 8f + i));
                l.startWidth = 0.05f * shown;
                l.SetPosition(0, s); l.SetPosition(1, s + d * outL);
            }
            // lumps: grow as it pulses
            float lumpIn = Mathf.Clamp01((shown - 1f) * 2f);
            for (int i = 0; i < lumps.Count; i++)
            {
                GameObject o = lumps[i];
                if (o == null) continue;
                o.SetActive(lumpIn > 0.02f);
                if (lumpIn > 0.02f)
                {
                    // With 6 lumps, s runs from 0.35 at i=0 to 1.0 at i=5.
                    float s = 0.35f + 0.65f * i / (lumps.Count - 1);
                    // A fixed sideways offset of up to 0.06 per lump keeps the lumps from lining
                    // up exactly.
                    o.transform.position = Vector3.Lerp(left, hand, s) + t.TransformDirection(new Vector3(Mathf.Sin(i * 2.1f), Mathf.Cos(i * 1.7f), 0f)) * 0.06f;
                    // Lumps further toward the hand are larger: at s=1 the size is 0.24 times
                    // shown and lumpIn.
                    o.transform.localScale = Vector3.one * (0.12f + 0.12f * s) * shown * lumpIn;
                }
            }
            if (Time.time > nextSmoke)
            {
                // Smoke bursts come at most every 0.35 seconds, whatever the frame rate.
                nextSmoke = Time.time + 0.35f;
                MC_Vfx.Burst(data.mainRig.position + Random.insideUnitSphere * 0.3f, MC_AFO8.Purple, 2,
                    0.4f, 0.4f, 1.2f, -0.15f, 0.3f);
            }
        }
    }
}
