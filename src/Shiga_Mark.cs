/*
 * Applies lingering damage over time. MC_DecayMark sits on a unit and hurts it four times a
 * second. While spreading is enabled and its generation is below 3, it seeds weaker marks on
 * nearby units through MC_Shiga8.Mark, and a chain mark whose target dies jumps to the nearest
 * unit within 5. MC_GroundDecay is a lazily created singleton holding area patches that hurt foes
 * every half second.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public class MC_DecayMark : MonoBehaviour
    {
        private MC_AbilityCtx ctx;
        private DataHandler data;
        private float dps;
        private float until;
        private bool chain;
        private int gen;
        private float next;
        private float nextSpread;

        public void Set(MC_AbilityCtx c, DataHandler d, float dmg, float seconds, bool isChain, int generation)
        {
            ctx = c; data = d;
            // A live mark keeps the stronger rate, while an expired one takes the new rate. With
            // 10 active, Set(6) keeps 10; after expiry, Set(6) gives 6.
            dps = Mathf.Max(dps * (Time.time < until ? 1f : 0f), dmg);
            until = Mathf.Max(until, Time.time + seconds);
            // Once the chain flag is set it stays set, but the generation is replaced by the
            // latest caller's value.
            chain |= isChain; gen = generation;
            enabled = true;
        }

        private void Update()
        {
            if (data == null || ctx == null) { enabled = false; return; }
            if (!MC_PFx.Alive(data))
            {
                // A chain target that dies within half a second after its mark ends, and below
                // generation 8, still passes the mark on.
                if (chain && Time.time <= until + 0.5f && gen < 8) Pass();
                enabled = false;
                return;
            }
            if (Time.time > until) { enabled = false; return; }

            if (Time.time >= next)
            {
                next = Time.time + 0.25f;
                // A quarter of dps on each 0.25-second tick adds up to dps per second.
                MC_AnimeKit.Hurt(ctx, data, dps * 0.25f, Vector3.zero, 0f);
                Vector3 at = data.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.35f;
                MC_Vfx.Burst(at, MC_Shiga8.Ash, 3, 0.8f, 0.14f, 0.9f, -0.15f, 0.1f);
                if (UnityEngine.Random.value < 0.3f) MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 0.25f, MC_Shiga8.Crack, 0.03f, 0.3f, 3, 0.1f);
            }

            if (MC_FrameCfg.DecaySpreadsOn && Time.time >= nextSpread && gen < 3)
            {
                nextSpread = Time.time + 1f;
                foreach (DataHandler n in MC_PQ.Within(data.mainRig.position, 1.3f, true, data.team, true))
                {
                    if (n == data || !MC_PFx.Alive(n)) continue;
                    if (n.unit != null && n.unit.GetComponent<MC_DecayMark>() != null && n.unit.GetComponent<MC_DecayMark>().enabled) continue;
                    // Units already holding an enabled mark are skipped. New marks get 60% of the
                    // rate divided by the context's power (at least 1), and the remaining time,
                    // with a floor of one second.
                    MC_Shiga8.Mark(ctx, n, dps * 0.6f / Mathf.Max(1f, MC_Shiga8.Power(ctx)), Mathf.Max(1f, until - Time.time), false, gen + 1);
                }
            }
        }

        private void Pass()
        {
            DataHandler best = null;
            // Starting the best distance at 5 admits only units strictly closer than 5, and the
            // nearest one wins.
            float bd = 5f;
            foreach (DataHandler n in MC_PQ.Within(data.mainRig.position, 5f, true, data.team, true))
            {
                float d = (n.mainRig.position - data.mainRig.position).magnitude;
                if (n == data || !MC_PFx.Alive(n) || d >= bd) continue;
                bd = d; best = n;
            }
            if (best != null)
            {
                MC_Vfx.Lightning(data.mainRig.position, best.mainRig.position, MC_Shiga8.Crack, 0.06f, 0.4f, 8, 0.3f);
                MC_Shiga8.Mark(ctx, best, dps / Mathf.Max(1f, MC_Shiga8.Power(ctx)), 4f, true, gen + 1);
            }
        }
    }

    public class MC_GroundDecay : MonoBehaviour
    {
        private static MC_GroundDecay inst;
        private struct Patch { public MC_AbilityCtx c; public Vector3 at; public float r; public float dps; public float until; }
        private readonly List<Patch> patches = new List<Patch>();
        private float next;

        public static void Add(MC_AbilityCtx c, Vector3 at, float r, float dps, float seconds)
        {
            if (inst == null) { var go = new GameObject("UCPP_GroundDecay"); MC_UnitOps.world.Add(go); inst = go.AddComponent<MC_GroundDecay>(); }
            // Once the list passes 60 patches the oldest is dropped, so it holds at most 61.
            if (inst.patches.Count > 60) inst.patches.RemoveAt(0);
            inst.patches.Add(new Patch { c = c, at = at, r = r, dps = dps, until = Time.time + seconds });
        }

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            patches.RemoveAll(p => Time.time > p.until || p.c == null || p.c.data == null);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // The hit set makes a foe standing in overlapping patches take damage once per tick,
            // from the earliest matching patch.
            foreach (var p in patches)
                foreach (DataHandler f in MC_AnimeKit.Foes(p.c, p.at, p.r))
                    if (hit.Add(f))
                    {
                        MC_AnimeKit.Hurt(p.c, f, p.dps * 0.5f, Vector3.zero, 0f);
                        MC_Vfx.Burst(MC_PFx.Ground(f.mainRig.position) + Vector3.up * 0.1f, MC_Shiga8.Ash, 2, 0.6f, 0.25f, 0.7f, -0.2f, 0.2f);
                    }
        }
    }
}
