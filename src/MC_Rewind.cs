/*
 * Records a rolling per-unit history of rigidbody positions, rotations and health, and answers
 * "where was this unit some seconds ago". Want creates the single recorder object on its first
 * call. The recorder's Update samples every 0.2 seconds while a battle or MC_Feel.TryActive holds,
 * and wipes all history otherwise. At reads that shared dictionary, so it returns null until the
 * recorder exists and has sampled the unit.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Keeps the last ~16 seconds of battle state (every body's transform, health) so QoE
    /// can rewind. It samples five times a second and only while someone is actually
    /// fighting; it adds nothing the rest of the time.
    /// </summary>
    public class MC_Rewind : MonoBehaviour
    {
        /// <summary>
        /// One sample of a unit; pos and rot use the same indices as the unit's AllRigs array at
        /// capture time.
        /// </summary>
        public class Snap
        {
            public float time;
            public float health;
            public Vector3[] pos;
            public Quaternion[] rot;
        }

        private static MC_Rewind instance;
        private readonly Dictionary<DataHandler, List<Snap>> history =
            new Dictionary<DataHandler, List<Snap>>();
        /// <summary>
        /// Time.time at which the next sample is due, which keeps samples 0.2 s apart.
        /// </summary>
        private float next;

        public static float WantedUntil;

        /// <summary>Marks the recording as wanted for the next 30 seconds and creates the recorder if needed.</summary>
        public static void Want()
        {
            // Each call pushes the deadline to 30 seconds from now. The recorder itself is created
            // only once and is not removed here.
            WantedUntil = Time.time + 30f;
            if (instance == null)
            {
                instance = new GameObject("MC_Rewind").AddComponent<MC_Rewind>();
            }
        }

        /// <summary>The newest snapshot that is at least <paramref name="secondsAgo"/> old.</summary>
        public static Snap At(DataHandler d, float secondsAgo)
        {
            List<Snap> h;
            if (instance == null || d == null || !instance.history.TryGetValue(d, out h) ||
                h.Count == 0)
            {
                return null;
            }
            // Lists are kept in capture order, so the last snapshot no newer than want wins. For
            // example, with samples at 11.2, 11.4 and 11.6, Time.time 12 and secondsAgo 0.5, want
            // is 11.5 and the 11.4 sample is returned. If every sample is newer than want, the
            // oldest one (h[0]) is returned instead.
            float want = Time.time - secondsAgo;
            Snap best = h[0];
            foreach (Snap s in h)
            {
                if (s.time <= want)
                {
                    best = s;
                }
            }
            return best;
        }

        private void Update()
        {
            // Outside battle, and without a TryActive session, old history is dropped, so a rewind
            // never reaches into an earlier fight.
            if (!MC_Battle.InBattleNow() && !MC_Feel.TryActive)
            {
                if (this.history.Count > 0)
                {
                    this.history.Clear();
                }
                return;
            }
            if (Time.time < this.next)
            {
                return;
            }
            this.next = Time.time + 0.2f;

            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.allRigs == null || d.allRigs.AllRigs == null)
                {
                    continue;
                }
                List<Snap> h;
                if (!this.history.TryGetValue(d, out h))
                {
                    // Caps the number of tracked units: once more than 250 are held, new units are
                    // not recorded, while units already tracked keep sampling.
                    if (this.history.Count > 250)
                    {
                        continue;
                    }
                    h = new List<Snap>();
                    this.history[d] = h;
                }
                Rigidbody[] all = d.allRigs.AllRigs;
                Snap s = new Snap { time = Time.time, health = d.health, pos = new Vector3[all.Length], rot = new Quaternion[all.Length] };
                for (int i = 0; i < all.Length; i++)
                {
                    // Null rigidbodies leave their slots at default values, so indices stay
                    // aligned with AllRigs.
                    if (all[i] != null)
                    {
                        s.pos[i] = all[i].position;
                        s.rot[i] = all[i].rotation;
                    }
                }
                h.Add(s);
                // Drops samples older than 16 s from the front of the list; with 0.2 s spacing
                // that keeps about 80 per unit.
                while (h.Count > 0 && Time.time - h[0].time > 16f)
                {
                    h.RemoveAt(0);
                }
            }
        }
    }
}
