namespace GarneNo
{
    using Landfall.TABS;
    using UnityEngine;

    /// <summary>
    /// The context an ability runs in: the caster, its blueprint and slot, and the action's numbers.
    /// </summary>
    public class MC_AbilityCtx
    {
        public MC_UnitPowers host;
        public Unit unit;
        public DataHandler data;
        public UnitBlueprint bp;
        public string slot;
        public float amount, radius, duration;
        public int count;
        public int target;
        public Color colour;
        public bool dry, homing;

        /// <summary>A copy of this context bound to one action's numbers.</summary>
        public MC_AbilityCtx With(AbAction a)
        {
            // A shallow copy: host, unit, data and bp stay shared, and slot, target, colour, dry
            // and homing carry over unchanged.
            MC_AbilityCtx c = (MC_AbilityCtx)MemberwiseClone();
            c.amount = a.Amount; c.radius = a.Radius; c.duration = a.Duration; c.count = a.Count;
            return c;
        }

        /// <summary>
        /// Falls back to the host's transform when the data or its rig is missing or destroyed.
        /// </summary>
        public Vector3 Pos { get { return data != null && data.mainRig ? data.mainRig.position : host.transform.position; } }
        /// <summary>Ground under the caster.</summary>
        public Vector3 Feet { get { return MC_PFx.Ground(Pos); } }
        /// <summary>
        /// Unlike Pos, this needs data set.
        /// </summary>
        public Team Team { get { return data.team; } }
        public Vector3 Forward
        {
            get
            {
                Vector3 f = data != null && data.mainRig != null ? data.mainRig.transform.forward : host.transform.forward;
                f.y = 0f;
                // Flattened to the ground plane; when the rig faces almost straight up or down
                // (flat length under 0.1), world forward stands in.
                return f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            }
        }
        /// <summary>
        /// Keys are the slot and field joined by a dot: slot "A", field "b" reads "A.b".
        /// </summary>
        public string S(string field) { return MC_UnitPowerStore.S(bp, slot + "." + field); }
    }
}
