using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Naoya's guard state: skip, rule and dodge windows kept per unit,
    /// set by the abilities that grant them.
    /// </summary>
    public class MC_NaoyaGuard : MonoBehaviour
    {
        public float skipUntil;
        public float skipChance = 0.5f;
        public int skipMax = 8;
        public float nextSkipText;
        public readonly List<GameObject> panes = new List<GameObject>();
        public float ruleUntil;
        public float ruleTaken = 0.5f;
        public float ruleFrame = 1.2f;
        public float dodgeUntil;
        public int dodgesLeft;
        public bool dodgeFrames = true;
        public float dodgeFrame = 1f;
        public Color colour = MC_ProjFx.Blue;

        private DataHandler data;
        private float nextFx;

        /// <summary>
        /// Gets or adds the component and rebinds it to d. Windows already open are kept.
        /// </summary>
        public static MC_NaoyaGuard For(DataHandler d)
        {
            var g = d.unit.GetComponent<MC_NaoyaGuard>()
                ?? d.unit.gameObject.AddComponent<MC_NaoyaGuard>();
            g.data = d;
            return g;
        }

        /// <summary>While a rule or dodge window is up, a faint ring under
        /// Naoya shows it, brighter for the rule.</summary>
        private void Update()
        {
            // Redraws at most every 0.5 s, and only while a rule window, or a dodge window with
            // dodges left, is open. Alpha is 0.6 for the rule and 0.35 for a dodge.
            if (data == null || data.mainRig == null || Time.time < nextFx)
                return;
            bool rule = Time.time < ruleUntil;
            bool dodge = Time.time < dodgeUntil && dodgesLeft > 0;
            if (!rule && !dodge) return;
            nextFx = Time.time + 0.5f;
            MC_FxRework.Ring(MC_PFx.Ground(data.mainRig.position)
                + Vector3.up * 0.05f, Vector3.up, new Color(colour.r,
                colour.g, colour.b, rule ? 0.6f : 0.35f), 1.2f, 1.4f, 0.5f);
            if (dodge) MC_ProjFx.GhostHere(data, new Color(colour.r,
                colour.g, colour.b, 0.25f), 0.3f, 0f, false);
        }
    }
}
