/*
 * Plays an ultimate ability's wind-up: Stage runs at the top of an ability method and, only for a
 * slot flagged as ultimate, first scales the context's amount and radius in place. If series
 * styles are on, it then chooses a palette and a category and starts the Play coroutine on the
 * shared runner. Play shows the uppercased ability name and a bass hit, then runs a timed loop of
 * effects picked by category. Because the scaling changes the shared context, Stage must run
 * before the method body reads amount or radius.
 */
using System.Collections;
using GarneNo;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Ultimate abilities: optionally stronger values plus a series-themed wind-up effect.</summary>
    public static class MC_Ult8
    {
        /// <summary>
        /// Shared runner that hosts the coroutines Stage starts.
        /// </summary>
        static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>True when the caller of an A-method is the slot's ULTIMATE (set by the swap/kit wrappers).</summary>
        internal static bool IsUltimate(MC_AbilityCtx c)
            => c != null && c.bp != null && !string.IsNullOrEmpty(c.slot)
               && MC_UnitPowerStore.B(c.bp, c.slot + ".ultimate");

        /// <summary>Call at the TOP of an A-method (has its ctx) when the action is the ultimate: boosts the
        /// values if enabled and starts the themed wind-up FX. The actual action plays via the A-method body.</summary>
        public static void Stage(MC_AbilityCtx c, AbAction a)
        {
            // Dry runs and non-ultimates return before any scaling, so their values stay
            // untouched.
            if (a == null || c == null || c.data == null || c.data.mainRig == null || c.dry || !IsUltimate(c)) return;
            // universal "stronger ultimates" setting: +50% amount, +20% radius
            if (MC_FrameCfg.StrongerUltimatesOn) { c.amount *= 1.5f; c.radius *= 1.2f; }
            // Returning here keeps the boost but skips every visual.
            if (!MC_FrameCfg.SeriesStylesOn) return;            // "stronger" applied above; the themed FX are below
            var pal = MC_Style8.PaletteOf(c);
            string cat = a.Category;
            // A missing entity gives an empty name, which no prefix check matches.
            var bp = c.bp; string nm = bp != null && bp.Entity != null ? bp.Entity.Name : "";
            // The name check wins over the action's own category.
            if (nm.StartsWith("Saitama")) cat = "One Punch";
            // "Bleach" has no case in Play, so these actions get only the name text and the bass
            // hit.
            if (cat == "Black Clover") cat = "Bleach";
            R.StartCoroutine(Play(c.data, cat, pal, a.Name));
        }

        static IEnumerator Play(DataHandler d, string cat, Color[] pal, string name)
        {
            var g = MC_PFx.Ground(d.mainRig.position);
            // The palette's first colour tints the text; each case below falls back to its own
            // constant colour when the palette is null.
            MC_FloatText.Show(d.mainRig.transform, name.ToUpperInvariant(), pal != null ? pal[0] : Color.white);
            MC_Feel.PlayBass(g);
            switch (cat)
            {
                case "Jujutsu Kaisen":
                {
                    Color main = pal != null ? pal[0] : new Color(0.3f, 0.45f, 1f), dark = new Color(0.03f,0.02f,0.04f,0.95f);
                    // One crack decal, then up to 10 rounds 0.12 s apart, about 1.2 s, each with 3
                    // random bolt pairs.
                    MC_Decals.Place(g, "crack", new Color(0.05f,0.03f,0.05f,0.9f), 9f, 6f, false, -1f);
                    MC_FxPlus.Pillar(g, main, 1.2f, 12f, 1.6f);
                    // Each loop below stops early once MC_PFx.Alive(d) is false.
                    for (int k = 0; k < 10 && MC_PFx.Alive(d); k++)        // void slam of lightning
                    {
                        // The bolt start is re-read every round so bolts follow the rig as it
                        // moves, while tips stay around the fixed ground point.
                        var p = d.mainRig.position;
                        for (int j = 0; j < 3; j++)
                        {
                            var tip = g + Quaternion.Euler(0, Random.value * 360f, 0) * Vector3.forward * Random.Range(1.5f, 4f);
                            // A wide dark bolt is drawn first, then a thin palette bolt along the
                            // same path.
                            MC_Vfx.Lightning(p, tip + Vector3.up * 0.2f, dark, 0.07f, 0.2f, 7, 0.4f);
                            MC_Vfx.Lightning(p, tip + Vector3.up * 0.2f, new Color(main.r,main.g,main.b,0.8f), 0.03f, 0.18f, 7, 0.35f);
                        }
                        yield return new WaitForSeconds(0.12f);
                    }
                    break;
                }
                case "Dragon Ball":
                {
                    Color ki = pal != null ? pal[0] : new Color(1f,0.9f,0.4f);
                    MC_FxPlus.Pillar(g, ki, 1.5f, 18f, 2f);
                    MC_Feel.RaiseDebris(g, 1.4f, 2f, 18);
                    MC_Decals.Place(g, "crack", new Color(0.2f,0.17f,0.14f,0.85f), 7f, 8f, false, -1f);
                    // Six shockwave and dust rounds, 0.25 s apart, about 1.5 s.
                    for (int k = 0; k < 6 && MC_PFx.Alive(d); k++)
                    { MC_FxPlus.Shockwave(g, 0.5f, 6f, new Color(ki.r,ki.g,ki.b,0.5f), 0.5f);
                      MC_Vfx.Burst(g + Vector3.up*0.1f, new Color(0.7f,0.65f,0.55f,0.6f), 16, 5f, 0.6f, 0.8f, -0.1f, 1.5f);
                      yield return new WaitForSeconds(0.25f); }
                    break;
                }
                case "Naruto":
                {
                    Color chakra = pal != null ? pal[0] : new Color(0.4f,0.75f,1f);
                    for (int k = 0; k < 18 && MC_PFx.Alive(d); k++)        // a spiraling vortex
                    {
                        // Angle and radius grow with k: at k = 17 the spot is at 680 degrees,
                        // almost two turns, and 1.5 + 17 × 0.15 = 4.05 units out; the 18 steps
                        // take about 0.9 s.
                        float ang = k * 40f; float rad = 1.5f + k*0.15f;
                        var spot = g + Quaternion.Euler(0, ang, 0) * Vector3.forward * rad + Vector3.up * 0.3f;
                        MC_Vfx.Burst(spot, new Color(0.9f,0.9f,0.92f,0.5f), 4, 1.5f, 0.7f, 0.9f, -0.1f, 0.3f);
                        MC_Vfx.Burst(spot, chakra, 2, 2f, 0.15f, 0.5f, -0.2f, 0.1f);
                        yield return new WaitForSeconds(0.05f);
                    }
                    // The pillar comes only after the spiral ends.
                    MC_FxPlus.Pillar(g, chakra, 1f, 10f, 1f);
                    break;
                }
                case "My Hero Academia":
                case "One Punch":
                {                          // the kame/smash wind-up: charging ring + streaks + a cratering slam
                    Color beam = pal != null ? pal[0] : Color.white;
                    // Four rounds grow outward: shockwave size 5, 7, 9, 11 and ring size 3, 5, 7,
                    // 9.
                    for (int k = 0; k < 4 && MC_PFx.Alive(d); k++)
                    { MC_FxPlus.Shockwave(g, 0.5f, 5f + k*2f, new Color(1f,1f,1f,0.7f), 0.35f);
                      MC_Waves.Ring(g, 3f + k*2f, 0.3f, 0.4f);
                      MC_Vfx.Burst(g + Vector3.up*0.1f, new Color(0.75f,0.7f,0.6f,0.6f), 24, 7f, 0.7f, 0.8f, -0.1f, 2f + k);
                      MC_FxPlus.Streaks(d.mainRig.position, beam, 14, 12f, 0.3f, 0.07f, 0f);   // a beam-blast burst around
                      yield return new WaitForSeconds(0.2f); }
                    // The crater decal lands after the last ring.
                    MC_Decals.Place(g, "crack", new Color(0.2f,0.17f,0.14f,0.85f), 6f, 8f, false, -1f);
                    break;
                }
                case "Mob Psycho":
                {
                    MC_Feel.RaiseDebris(g, 1.2f, 2.5f, 16);
                    for (int k = 0; k < 12 && MC_PFx.Alive(d); k++)        // psychic non-stop lightning (rainbow)
                    { var p = d.mainRig.position;
                      // Tips are scattered 1 to 4 units out and 0.5 to 3 units up, so bolts rise
                      // as well as spread.
                      var tip = g + Quaternion.Euler(0, Random.value*360f, 0) * Vector3.forward * Random.Range(1f,4f) + Vector3.up * Random.Range(0.5f,3f);
                      MC_MobKit.RainbowBolt(p, tip, 0.06f);
                      yield return new WaitForSeconds(0.1f); }
                    break;
                }
                case "JoJo":
                {
                    Color stand = pal != null ? pal[0] : new Color(0.55f,0.35f,0.85f);
                    MC_Vfx.Flash(d.mainRig.position, stand, 10f, 4f, 0.3f);
                    // Eight bursts at 45 degree steps close one full circle 2.5 units out and 0.8
                    // up, in about 0.64 s.
                    for (int k = 0; k < 8 && MC_PFx.Alive(d); k++)         // a Stand's spectral fists converge
                    { MC_Vfx.Burst(g + Quaternion.Euler(0,k*45f,0)*Vector3.forward*2.5f + Vector3.up*0.8f,
                                   new Color(stand.r,stand.g,stand.b,0.45f), 8, 1f, 0.8f, 1.2f, -0.3f, 0.4f);
                      yield return new WaitForSeconds(0.08f); }
                    break;
                }
            }
        }
    }
}
