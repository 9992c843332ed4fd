/*
 * Builds one of fifteen named weapon models from primitive parts. It switches on the exact,
 * case-sensitive display name and makes a fixed sequence of Box, Barrel and Ball calls on one
 * MC_Guns7Model.BuildState, sometimes after a shared MC_Guns7Model.Bow, Pistol or Rifle frame. The
 * builder carries the root transform, tint and optional glow into every part call of the chosen
 * case, and its Parts dictionary is what the caller receives. Each case ends by handing three
 * numbers and the three outputs, by ref, to MC_Guns7Model.Set.
 */
using System.Collections.Generic;
using UnityEngine;
namespace GarneNo
{
    public static class MC_Guns8Model
    {
        /// <summary>
        /// Fixed palette shared by every case. These colors are passed per part, separately from
        /// the caller's tint and glow, which travel only inside the builder state.
        /// </summary>
        static readonly Color dark = new Color(0.1f, 0.1f, 0.12f);
        static readonly Color steel = new Color(0.58f, 0.60f, 0.66f);
        static readonly Color brass = new Color(0.80f, 0.60f, 0.20f);
        static readonly Color wood = new Color(0.40f, 0.26f, 0.13f);
        static readonly Color bone = new Color(0.90f, 0.88f, 0.80f);
        static readonly Color ice = new Color(0.60f, 0.90f, 1.00f);
        static readonly Color red = new Color(0.80f, 0.10f, 0.15f);
        static readonly Color orange = new Color(1.00f, 0.55f, 0.15f);
        static readonly Color gold = new Color(1.00f, 0.90f, 0.40f);
        static readonly Color green = new Color(0.35f, 0.60f, 0.30f);
        /// <summary>
        /// Passed as the second argument of every part call here, always alongside the "body" key.
        /// </summary>
        static readonly Vector3 O = Vector3.zero;

        /// <summary>
        /// Returns null for any name without a case. Otherwise it returns the builder's Parts
        /// dictionary after the chosen case has added its pieces.
        /// </summary>
        public static Dictionary<string, Transform> Build(string name, Transform root,
            Color tint, Color? glow, out Vector3 muzzle, out Vector3 foregrip, out float length)
        {
            var b = new MC_Guns7Model.BuildState { Root = root, Tint = tint, Glow = glow };
            // The outputs are zeroed before the switch, so the C# definite-assignment rule holds
            // on every path, including the default. An unknown name therefore reports a zero
            // muzzle, foregrip and length together with the null result.
            muzzle = Vector3.zero; foregrip = Vector3.zero; length = 0f;
            switch (name)
            {
                case "Chakram Thrower":
                    b.Box("body", O, new Vector3(0f, -0.03f, 0f), new Vector3(0.04f, 0.14f, 0.05f), dark, false, -10f, 0f);
                    // Twelve boxes at 30 degree steps form a ring of radius 0.17 centred at height
                    // 0.12 and depth 0.10. For example, i = 3 gives a = 90 degrees, a position of
                    // (0, 0.29, 0.10) and a final angle argument of 180, so each box's angle
                    // follows its place on the ring.
                    for (int i = 0; i < 12; i++) { float a = i * 30f * Mathf.Deg2Rad;
                        b.Box("body", O, new Vector3(Mathf.Cos(a) * 0.17f, 0.12f + Mathf.Sin(a) * 0.17f, 0.10f), new Vector3(0.05f, 0.05f, 0.012f), steel, false, 0f, i * 30f + 90f); }
                    b.Barrel("body", O, 0f, 0.12f, 0.09f, 0.11f, 0.12f, 0.12f, brass, false, 16);
                    MC_Guns7Model.Set(0.30f, 0.10f, 0.3f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Shuriken Gauntlet":
                    b.Box("body", O, new Vector3(0f, 0.02f, 0.05f), new Vector3(0.09f, 0.08f, 0.25f), dark, false, 0f, 0f);
                    b.Box("body", O, new Vector3(0f, 0.07f, 0.06f), new Vector3(0.10f, 0.02f, 0.26f), steel, false, 0f, 0f);
                    // Five blades fan out from i = -2 to 2. Their x offsets run -0.04 to 0.04 in
                    // 0.02 steps, and the final angle runs -16 to 16 in 8 degree steps.
                    for (int i = -2; i <= 2; i++) b.Box("body", O, new Vector3(i * 0.02f, 0.03f, 0.2f), new Vector3(0.012f, 0.012f, 0.14f), steel, false, 0f, i * 8f);
                    b.Box("body", O, new Vector3(0f, 0.09f, 0.04f), new Vector3(0.05f, 0.01f, 0.05f), brass, false, 0f, 45f);
                    MC_Guns7Model.Set(0.28f, 0.10f, 0.3f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Kunai Belt":
                    b.Box("body", O, new Vector3(0f, 0.04f, 0f), new Vector3(0.20f, 0.05f, 0.06f), dark, false, 0f, 0f);
                    // Five slots, 0.04 apart in x, each get a steel box and a red box at the same
                    // x and height but at different depths. The steel box also tilts by i * 5
                    // degrees, from -10 to 10.
                    for (int i = -2; i <= 2; i++)
                    {
                        b.Box("body", O, new Vector3(i * 0.04f, 0.04f, 0.09f), new Vector3(0.012f, 0.03f, 0.14f), steel, false, 0f, i * 5f);
                        b.Box("body", O, new Vector3(i * 0.04f, 0.04f, 0.01f), new Vector3(0.016f, 0.016f, 0.04f), red, false, 0f, 0f);
                    }
                    MC_Guns7Model.Set(0.20f, 0.05f, 0.25f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Blast Bow":
                    // The shared bow frame is built first, and the shaft and glowing tip are then
                    // added to the same builder. The new Color here is passed only to Bow and is
                    // not part of the palette.
                    MC_Guns7Model.Bow(b, 0.42f, 0.13f, wood, false, new Color(0.85f, 0.8f, 0.7f));
                    b.Box("body", O, new Vector3(0f, 0f, 0.30f), new Vector3(0.012f, 0.012f, 0.50f), wood, false, 0f, 0f);
                    b.Ball("body", O, new Vector3(0f, 0f, 0.58f), 0.035f, orange, true);
                    MC_Guns7Model.Set(0.60f, 0.20f, 0.1f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Rocket Launcher":
                    // The three tubes share the same first two numbers (0, 0.07) and differ in the
                    // next two, which cover -0.55 to 0.85 between them: a long green tube with
                    // dark pieces at each end.
                    b.Barrel("body", O, 0f, 0.07f, -0.5f, 0.75f, 0.075f, 0.075f, green, false, 12);
                    b.Barrel("body", O, 0f, 0.07f, 0.70f, 0.85f, 0.095f, 0.095f, dark, false, 12);
                    b.Barrel("body", O, 0f, 0.07f, -0.55f, -0.50f, 0.10f, 0.10f, dark, false, 12);
                    b.Box("body", O, new Vector3(0f, -0.05f, 0.05f), new Vector3(0.04f, 0.12f, 0.05f), dark, false, -10f, 0f);
                    b.Box("body", O, new Vector3(0f, -0.04f, 0.40f), new Vector3(0.04f, 0.10f, 0.05f), dark, false, 0f, 0f);
                    b.Box("body", O, new Vector3(0f, 0.17f, 0.2f), new Vector3(0.03f, 0.03f, 0.2f), steel, false, 0f, 0f);
                    // The orange ball sits at depth 0.76, between the green tube's 0.75 and the
                    // end piece's 0.85 figures.
                    b.Ball("body", O, new Vector3(0f, 0.07f, 0.76f), 0.05f, orange, true);
                    MC_Guns7Model.Set(0.88f, 0.40f, 1.0f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Ki Blaster":
                    b.Box("body", O, new Vector3(0f, 0.04f, 0.05f), new Vector3(0.07f, 0.09f, 0.2f), dark, false, 0f, 0f);
                    b.Ball("body", O, new Vector3(0f, 0.06f, 0.18f), 0.07f, gold, true);
                    b.Barrel("body", O, 0f, 0.06f, 0.15f, 0.34f, 0.045f, 0.03f, steel, false, 10);
                    b.Box("body", O, new Vector3(0f, -0.06f, -0.02f), new Vector3(0.04f, 0.12f, 0.05f), dark, false, -12f, 0f);
                    b.Box("body", O, new Vector3(0f, 0.11f, 0.05f), new Vector3(0.05f, 0.012f, 0.14f), gold, true, 0f, 0f);
                    MC_Guns7Model.Set(0.34f, 0.20f, 0.2f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Frost Crossbow":
                    b.Box("body", O, new Vector3(0f, 0.03f, 0.1f), new Vector3(0.06f, 0.07f, 0.6f), dark, false, 0f, 0f);
                    b.Box("body", O, new Vector3(0f, 0.065f, 0.15f), new Vector3(0.025f, 0.012f, 0.4f), ice, true, 0f, 0f);
                    b.Box("body", O, new Vector3(0f, 0.05f, 0.5f), new Vector3(0.4f, 0.02f, 0.03f), ice, true, 0f, 0f);
                    b.Box("body", O, new Vector3(0.19f, 0.05f, 0.4f), new Vector3(0.02f, 0.02f, 0.14f), ice, true, 0f, 25f);
                    b.Box("body", O, new Vector3(-0.19f, 0.05f, 0.4f), new Vector3(0.02f, 0.02f, 0.14f), ice, true, 0f, -25f);
                    b.Box("body", O, new Vector3(0f, -0.06f, -0.02f), new Vector3(0.04f, 0.12f, 0.05f), dark, false, -10f, 0f);
                    MC_Guns7Model.Set(0.55f, 0.3f, 0.7f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Blowgun":
                    b.Barrel("body", O, 0f, 0.05f, -0.1f, 0.70f, 0.022f, 0.022f, wood, false, 8);
                    b.Barrel("body", O, 0f, 0.05f, 0.18f, 0.2f, 0.028f, 0.028f, brass, false, 8);
                    b.Barrel("body", O, 0f, 0.05f, 0.5f, 0.52f, 0.028f, 0.028f, brass, false, 8);
                    b.Ball("body", O, new Vector3(0f, 0.05f, 0.7f), 0.02f, green, true);
                    MC_Guns7Model.Set(0.72f, 0.30f, 0.8f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Vampire Revolver":
                    // The pistol frame comes first, with 1.1 as its last argument. The cylinder,
                    // jewel and front blade are then added on top of it.
                    MC_Guns7Model.Pistol(b, 0.34f, dark, red, 1.1f);
                    b.Barrel("body", O, 0f, 0.06f, 0.05f, 0.18f, 0.05f, 0.05f, steel, false, 6);
                    b.Ball("body", O, new Vector3(0f, 0.1f, -0.02f), 0.025f, red, true);
                    b.Box("body", O, new Vector3(0f, 0.04f, 0.28f), new Vector3(0.01f, 0.05f, 0.02f), red, true, 0f, 0f);
                    MC_Guns7Model.Set(0.36f, 0.4f, 0.18f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Senbon Launcher":
                    b.Box("body", O, new Vector3(0f, 0.04f, 0.1f), new Vector3(0.06f, 0.07f, 0.24f), steel, false, 0f, 0f);
                    b.Box("body", O, new Vector3(0f, -0.06f, -0.01f), new Vector3(0.04f, 0.12f, 0.05f), dark, false, -10f, 0f);
                    // The loop runs i = -2 to 3, so it makes six thin tubes. Their x offsets are
                    // 0.012 apart and run from -0.024 to 0.036.
                    for (int i = -2; i <= 3; i++) b.Barrel("body", O, i * 0.012f, 0.05f, 0.2f, 0.34f, 0.006f, 0.006f, dark, false, 5);
                    b.Box("body", O, new Vector3(0f, 0.09f, 0.1f), new Vector3(0.05f, 0.01f, 0.2f), brass, false, 0f, 0f);
                    MC_Guns7Model.Set(0.34f, 0.20f, 0.2f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Storm Javelin Thrower":
                    // The rifle frame is built first. The gold rod, the two fins angled at +25 and
                    // -25 degrees and the tip ball at depth 0.95 are then added to it.
                    MC_Guns7Model.Rifle(b, 0.55f, dark, steel);
                    b.Barrel("body", O, 0f, 0.06f, 0.2f, 0.95f, 0.012f, 0.012f, gold, true, 6);
                    b.Box("body", O, new Vector3(0.05f, 0.06f, 0.6f), new Vector3(0.02f, 0.05f, 0.2f), steel, false, 0f, 25f);
                    b.Box("body", O, new Vector3(-0.05f, 0.06f, 0.6f), new Vector3(0.02f, 0.05f, 0.2f), steel, false, 0f, -25f);
                    b.Ball("body", O, new Vector3(0f, 0.06f, 0.95f), 0.03f, new Color(0.6f, 0.75f, 1f), true);
                    MC_Guns7Model.Set(0.98f, 0.35f, 1.05f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Meteor Mortar":
                    // The main tube's two radius-like numbers differ (0.10 and 0.075), unlike the
                    // brass band after it, which uses 0.10 for both.
                    b.Barrel("body", O, 0f, 0.08f, -0.15f, 0.60f, 0.10f, 0.075f, dark, false, 12);
                    b.Barrel("body", O, 0f, 0.08f, 0.55f, 0.66f, 0.10f, 0.10f, brass, false, 12);
                    b.Ball("body", O, new Vector3(0f, 0.08f, 0.68f), 0.075f, orange, true);
                    b.Box("body", O, new Vector3(0f, -0.04f, 0.05f), new Vector3(0.04f, 0.12f, 0.05f), dark, false, -10f, 0f);
                    b.Box("body", O, new Vector3(0f, -0.04f, 0.35f), new Vector3(0.04f, 0.10f, 0.05f), dark, false, 0f, 0f);
                    b.Box("body", O, new Vector3(0.1f, 0f, 0.10f), new Vector3(0.02f, 0.10f, 0.30f), steel, false, 0f, 0f);
                    MC_Guns7Model.Set(0.68f, 0.35f, 0.8f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Executioner Rifle":
                    // This is the same rifle frame as the javelin case, but with 0.9 in place of
                    // 0.55 and red as its second color.
                    MC_Guns7Model.Rifle(b, 0.9f, dark, red);
                    b.Barrel("body", O, 0f, 0.06f, 0.4f, 1.15f, 0.02f, 0.02f, steel, false, 8);
                    b.Barrel("body", O, 0f, 0.13f, 0.1f, 0.45f, 0.03f, 0.03f, dark, false, 8);
                    b.Box("body", O, new Vector3(0f, 0.08f, 0.5f), new Vector3(0.07f, 0.012f, 0.3f), red, true, 0f, 0f);
                    MC_Guns7Model.Set(1.17f, 0.50f, 1.25f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Bone Boomerang":
                    b.Box("body", O, new Vector3(0f, -0.03f, 0f), new Vector3(0.04f, 0.14f, 0.05f), dark, false, -10f, 0f);
                    // n maps i = 0 to 6 evenly onto -1 to 1. x is n * 0.2, depth is 0.12 - n² *
                    // 0.1 and angle is n * 25. For example, i = 0 gives (-0.2, 0.09, 0.02) at -25
                    // degrees, and i = 3 gives (0, 0.09, 0.12) at 0 degrees, so the seven pieces
                    // bend back along a parabola.
                    for (int i = 0; i < 7; i++) { float n = i / 6f * 2f - 1f;
                        b.Box("body", O, new Vector3(n * 0.2f, 0.09f, 0.12f - n * n * 0.1f), new Vector3(0.1f, 0.012f, 0.045f), bone, false, 0f, n * 25f); }
                    b.Ball("body", O, new Vector3(0f, 0.09f, 0.03f), 0.03f, red, true);
                    MC_Guns7Model.Set(0.22f, 0.06f, 0.25f, ref muzzle, ref foregrip, ref length);
                    break;
                case "Grenade Chucker":
                    // The pistol frame takes green and orange here, with 1.3 as its last argument
                    // in place of the revolver's 1.1.
                    MC_Guns7Model.Pistol(b, 0.4f, green, orange, 1.3f);
                    b.Barrel("body", O, 0f, 0.07f, 0.05f, 0.20f, 0.065f, 0.065f, dark, false, 10);
                    b.Barrel("body", O, 0f, 0.05f, 0.25f, 0.40f, 0.03f, 0.03f, steel, false, 8);
                    b.Ball("body", O, new Vector3(0f, 0.12f, 0.10f), 0.03f, orange, true);
                    MC_Guns7Model.Set(0.42f, 0.35f, 0.2f, ref muzzle, ref foregrip, ref length);
                    break;
                default:
                    // Returning early skips the Parts return below. Any parts already under root
                    // are left untouched, because no case has run.
                    return null;
            }
            // The shared tail for every matched case. Only cases that reach their break statement
            // return the builder's collected parts.
            return b.Parts;
        }
    }
}
