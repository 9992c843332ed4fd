using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Last stretch of the path the dasher actually flew, sampled 24 times a second.
    /// </summary>
    public class MC_NaoyaTrail : MonoBehaviour
    {
        /// <summary>
        /// 72 samples at 24 a second holds about the last three seconds of path.
        /// </summary>
        private const int Cap = 72;
        private readonly List<Vector3> pts = new List<Vector3>();
        private DataHandler data;
        private float next;

        public static MC_NaoyaTrail For(DataHandler d)
        {
            MC_NaoyaTrail t = d.unit.GetComponent<MC_NaoyaTrail>()
                              ?? d.unit.gameObject.AddComponent<MC_NaoyaTrail>();
            t.data = d;
            return t;
        }

        private void Update()
        {
            if (data == null || data.mainRig == null || Time.time < next) return;
            // The next sample is due 1/24 s from now, so a slow frame yields one sample, not a
            // catch-up burst.
            next = Time.time + 1f / 24f;
            pts.Add(data.mainRig.position);
            if (pts.Count > Cap) pts.RemoveAt(0);
        }

        /// <summary>The path of roughly the last 'seconds' seconds, oldest first.</summary>
        public List<Vector3> Last(float seconds)
        {
            // Asks for at least 2 and at most Cap points, e.g. 0.5 s gives 12. Fewer are returned
            // while the trail is young, down to none before the first sample.
            int want = Mathf.Clamp(Mathf.RoundToInt(seconds * 24f), 2, Cap);
            int skip = Mathf.Max(0, pts.Count - want);
            return pts.GetRange(skip, pts.Count - skip);
        }
    }
}
