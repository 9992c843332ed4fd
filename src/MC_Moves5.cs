/*
 * Defines the Grab ability: Options registers its ending choice, and Run handles only the Grab
 * action by reading that choice, sizing a search range from it, and passing the nearest target
 * from MC_PQ.Nearest to MC_Moves.Grab.
 */
using System.Collections.Generic; using UnityEngine;
namespace GarneNo  // grabs
{
    public static class MC_Moves5
    {
        public const string NGrab = "Grab";
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg) { reg[NGrab] = new[] { MC_AbilityOptions.Choice("o1", "Ending", 1, new[] { "Slam", "Throw into a group", "Stretch grab (pull in, slam)", "Force grab (lift, throw)" }, "Stretch and force grabs reach 4x the grab range.") }; }
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if ((object)a == null || c == null || a.Name != NGrab) return false;
            // Maps option index 0–3 to ending 1–4 in the order listed in Options, clamping
            // out-of-range stored values.
            int e = Mathf.Clamp(MC_AbilityOptions.I(c, NGrab, "o1"), 0, 3) + 1;
            // Endings 3 and 4 get four times the reach, so radius 3 gives 3*4+1 = 13 m, versus 4 m
            // for endings 1 and 2.
            float rng = Mathf.Max(1.5f, c.radius) * (e >= 3 ? 4f : 1f) + 1f;
            DataHandler t = MC_PQ.Nearest(c.data.mainRig.position, rng, true, c.data.team);
            if (t != null) MC_Moves.Grab(c.data, t, e, c.amount);
            // Returns true even when no target was found, so the action still counts as handled.
            return true;
        }
        public static readonly AbAction[] Entries = {
            MC_AnimeKit.A("Grab","Attack",AbAim.SelfTarget,"Reaches for an enemy, holds it, then slams it into the ground or throws it into the biggest group of enemies (pick the ending in the slot's options). Stretch and force grabs reach far.","Damage",60f,"Grab range (m)",3f)
        };
    }
}
