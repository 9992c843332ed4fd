using UnityEngine;
using Landfall.TABS.AI.Components;

namespace GarneNo
{
    // ===== Shared shape for the hero moves: ceremony poses and the release punch.

    public static class MC_Shape
    {
        // Sign beat: the whole-body pose for the archetype; some root motion; the banner.
        public static void Cast(MC_AbilityCtx c, MC_PoseLib.Arch arch, float root, string name, string banner = null, Color? colour = null)
        {
            MC_PoseLib.Play(c.data, arch, 0.15f, 1f, 0.5f, name);
            if (root > 0f) MC_AnimeKit.Root(c, root);
            if (banner != null) MC_Banner.Show(banner, colour ?? Color.white);
        }

        // Release beat: a shockwave on the ground, a ring, particles, and a screen-kick.
        // `impactFrame` adds an impact flash for the standout AoE beats; skip it for the big ones.
        public static void Release(Vector3 centre, float radius, Color colour, float strength = 1f, bool impactFrame = true)
        {
            // The shockwave snaps to the ground, while the ring sits 0.4 above the centre and the
            // burst 1 above.
            MC_FxPlus.Shockwave(MC_PFx.Ground(centre), 0.5f, radius, colour, 0.6f * strength);
            MC_Waves.Ring(centre + Vector3.up * 0.4f, radius, 0.7f, 0.1f * strength);
            // The particle count follows strength: 0.5 gives 15 and 2 gives 60.
            MC_Vfx.Burst(centre + Vector3.up, colour, Mathf.RoundToInt(30f * strength), 9f, 0.3f, 0.7f, 0.1f);
            if (impactFrame) MC_HeroFx.ImpactFrame(centre + Vector3.up, colour, strength);
            // Only the shake amplitude scales with strength, and its length stays at 0.35.
            MC_CamShake.Shake(0.3f * strength, 0.35f);
        }
    }
}
