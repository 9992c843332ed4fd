using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Dash sights: hold the key of the 24 FPS straight-line dash and a path appears from the
    /// unit toward whatever the crosshair point is, so the flight and the point of impact can be
    /// seen before it is made. Drawn for the unit being possessed.
    /// </summary>
    public static class MC_NaoyaAim
    {
        /// <summary>
        /// Unscaled time, so the sights keep refreshing when game time is slowed or paused.
        /// </summary>
        private static float nextDraw;

        public static Vector3? AimPoint()
        {
            Camera cam = MC_CombatHud.Cam();
            if (cam == null) return null;
            RaycastHit hit;
            // Only the Map layer within 300 units counts. Anything else returns null and nothing
            // is drawn.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward,
                                out hit, 300f, LayerMask.GetMask("Map")))
                return hit.point;
            return null;
        }

        /// <summary>1-based ability slot whose dash key is being held, 0 if none.</summary>
        public static int HeldDashSlot(Unit u)
        {
            if (u == null || u.unitBlueprint == null) return 0;
            var bp = u.unitBlueprint;
            // Slots 1 to 32 are checked in order, so the lowest-numbered held dash wins.
            for (int k = 1; k <= 32; k++)
            {
                string p = "ab" + k;
                if (!MC_UnitPowerStore.B(bp, p + ".enabled")) continue;
                if (MC_UnitPowerStore.I(bp, p + ".trigger") != 62) continue;
                if (MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, p + ".action")).Name
                    != "24 FPS Dash") continue;
                if (MC_PossessKeys.Held(MC_PossessKeys.KeyFor(bp, p))) return k;
            }
            return 0;
        }

        public static bool IsDashSlot(UnitBlueprint bp, int i)
            => bp != null && MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, "ab" + i + ".action")).Name
               == "24 FPS Dash";

        public static void Tick()
        {
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaAim, true)) return;
            if (Time.unscaledTime < nextDraw) return;
            Unit u = MC_PossessKeys.Current;
            int slot = HeldDashSlot(u);
            // HeldDashSlot returns 0 for a null unit, so u is non-null past this check.
            if (slot == 0 || u.data == null || u.data.mainRig == null) return;
            // A redraw is set only once there is a held dash, so pressing the key draws at once.
            nextDraw = Time.unscaledTime + 0.08f;

            Vector3? aim = AimPoint();
            if (aim == null) return;

            Vector3 from = MC_PFx.Ground(u.data.mainRig.position);
            Vector3 to = aim.Value;
            // Range is the larger of max(2, radius) x 2.5 and 35. Radius 10 gives 35 and radius 20
            // gives 50.
            float range = Mathf.Max(Mathf.Max(2f, MC_UnitPowerStore.F(u.unitBlueprint, "ab" + slot + ".radius")) * 2.5f, 35f);
            Vector3 flat = to - from; flat.y = 0f;
            // Only horizontal distance is limited. The clamped point takes the start's height and
            // is put on the ground below.
            if (flat.magnitude > range) to = from + flat.normalized * range;
            const int N = 24;
            Color c = MC_ProjFx.Blue;
            // Odd steps 1 to 23 of 24 give 12 dots, a dashed line. The end point gets its own
            // larger mark.
            for (int i = 1; i <= N; i += 2)
                MC_FxPlus.Glow(MC_PFx.Ground(Vector3.Lerp(from, to, i / (float)N)) + Vector3.up * 0.15f,
                               new Color(c.r, c.g, c.b, 0.7f), 0.3f, 0.12f, false);
            MC_FxPlus.Glow(MC_PFx.Ground(to) + Vector3.up * 0.2f, Color.white, 0.9f, 0.12f, true);
        }
    }
}
