/*
 * Holds the preset reshapes. A victim table pairs each named Shape and its description with
 * per-part scale pairs and four Stats values, and a few fixed power shapes follow it. VictimShape
 * clamps an index into the table and returns that entry. The one exception is the entry named
 * "Twisted", where it builds a new random shape on every call. RandomVictim picks an index and
 * goes through the same lookup. VictimNames lists names in table order, so a name's position
 * matches the index VictimShape takes.
 */
using UnityEngine;

namespace GarneNo
{
    /// <summary>Reshape presets: deformations for victims and shapes for powers.</summary>
    public static class MC_ReshapePresets
    {
        /// <summary>
        /// These aliases shorten the table for the three parts used most, and every other part is
        /// written out in full.
        /// </summary>
        const MC_Reshape.Part Head = MC_Reshape.Part.Head,
            Torso = MC_Reshape.Part.Torso,
            Hips = MC_Reshape.Part.Hips;

        /// <summary>
        /// Scans the table by name on each call. If no entry is called "Twisted", the last index is
        /// used instead, and the last entry would then be replaced by random shapes. With the table
        /// as written the scan stops at index 9.
        /// </summary>
        static int TwistedAt()
        {
            for (int a = 0; a < Victim.Length; a++)
                if (Victim[a].Name == "Twisted") return a;
            return Victim.Length - 1;
        }

        /// <summary>
        /// Builds a new array on each call, so callers can change it without touching the table.
        /// Index i holds the name of VictimShape(i).
        /// </summary>
        public static string[] VictimNames()
        {
            string[] n = new string[Victim.Length];
            for (int i = 0; i < n.Length; i++) n[i] = Victim[i].Name;
            return n;
        }

        /// <summary>A fresh random mix: parts swollen, shrunk and stretched.</summary>
        public static MC_Reshape.Shape Twisted()
        {
            // Takes only the description from the table entry. The Stats values are repeated here
            // rather than read from it, so a change to the Twisted entry's Stats must be made here
            // too.
            MC_Reshape.Shape shape = new MC_Reshape.Shape("Twisted", Victim[TwistedAt()].Tip).Stats(0.65f, -0.3f, 0.6f, 0.07f);
            // Fills slots 0 to 14 of k directly, so k must hold at least 15 entries. Width and
            // height each flip an even coin between growing and shrinking. For example, w from 1.2
            // to 1.9 can pair with h from 0.4 to 0.8, giving a part that is wide but flattened.
            for (int i = 0; i < 15; i++)
            {
                float w = Random.value < 0.5f ? Random.Range(1.2f, 1.9f) : Random.Range(0.45f, 0.85f);
                float h = Random.value < 0.5f ? Random.Range(1.3f, 2.1f) : Random.Range(0.4f, 0.8f);
                shape.k[i] = new Vector2(w, h);
            }
            // Slots 0 and 2 are then overwritten with narrower ranges that stay closer to 1. This
            // keeps those two parts from the extreme results of the loop.
            shape.k[0] = new Vector2(Random.Range(0.5f, 1.5f), Random.Range(0.5f, 1.6f));
            shape.k[2] = new Vector2(Random.Range(0.8f, 1.2f), Random.Range(0.9f, 1.6f));
            return shape;
        }

        /// <summary>
        /// Out-of-range indices are pinned to the ends: -3 becomes 0 and 99 becomes the last index.
        /// Every other index returns the stored table entry itself, while the Twisted index returns
        /// a newly built shape.
        /// </summary>
        public static MC_Reshape.Shape VictimShape(int i)
        {
            i = Mathf.Clamp(i, 0, Victim.Length - 1);
            return i == TwistedAt() ? Twisted() : Victim[i];
        }

        /// <summary>
        /// The integer overload of Random.Range excludes its upper bound, so the pick runs from 0
        /// to Length-1 with each entry equally likely. A pick that lands on Twisted is randomized
        /// again by VictimShape.
        /// </summary>
        public static MC_Reshape.Shape RandomVictim() { return VictimShape(Random.Range(0, Victim.Length)); }

        /// <summary>
        /// The order of entries is part of the contract, because VictimShape, VictimNames and
        /// RandomVictim all address the table by index. Inserting or removing an entry shifts every
        /// later index. The Twisted entry sets only Stats, since its parts are filled in by
        /// Twisted() each time it is looked up.
        /// </summary>
        public static readonly MC_Reshape.Shape[] Victim =
        {
            new MC_Reshape.Shape("Bloated Torso", "The chest swells into a heaving barrel: slow, heavy, short of breath.")
                .P(Torso, 1.15f, 2.2f).P(Hips, 1.05f, 1.7f).P(Head, 0.9f, 0.85f)
                .B(MC_Reshape.Part.UpperArmL, 0.9f, 1.2f).Stats(0.7f, -0.15f, 0.3f, 0.07f),
            new MC_Reshape.Shape("Noodle Arms", "Both arms stretch out long and thin as rope: its blows come slow and limp.")
                .Arms(1.9f, 0.33f).B(MC_Reshape.Part.HandL, 1f, 0.7f).Stats(0.95f, -0.45f, 0.15f, 0.06f),
            new MC_Reshape.Shape("Giant Hands", "The hands balloon to huge mitts that drag its arms down.")
                .B(MC_Reshape.Part.HandL, 2.5f, 2.6f).B(MC_Reshape.Part.UpperArmL, 0.9f, 0.8f).Stats(0.85f, -0.3f, 0.35f, 0.05f),
            new MC_Reshape.Shape("Tiny Head", "The head shrivels to a pea: it reels about, confused.")
                .P(Head, 0.32f, 0.32f).P(Torso, 1.05f, 1.15f).Stats(0.9f, -0.2f, 0.55f, 0.04f),
            new MC_Reshape.Shape("Lopsided", "One side of the body grows huge while the other withers: it lurches and topples.")
                .P(MC_Reshape.Part.UpperArmL, 1.45f, 2f).P(MC_Reshape.Part.LowerArmL, 1.45f, 2f).P(MC_Reshape.Part.HandL, 1.6f, 1.7f)
                .P(MC_Reshape.Part.ThighL, 1.25f, 1.8f).P(MC_Reshape.Part.ShinL, 1.25f, 1.6f)
                .P(MC_Reshape.Part.UpperArmR, 0.7f, 0.55f).P(MC_Reshape.Part.LowerArmR, 0.7f, 0.55f).P(MC_Reshape.Part.HandR, 0.6f, 0.6f)
                .P(MC_Reshape.Part.ThighR, 0.8f, 0.6f).P(MC_Reshape.Part.ShinR, 0.8f, 0.6f).Stats(0.7f, -0.2f, 0.65f, 0.05f),
            new MC_Reshape.Shape("Hunchback", "The back caves in and bulges: squat, bent and plodding.")
                .P(Torso, 0.65f, 1.6f).P(Hips, 0.8f, 1.25f).P(Head, 0.8f, 0.9f).B(MC_Reshape.Part.UpperArmL, 0.75f, 1.25f)
                .Stats(0.65f, -0.2f, 0.25f, 0.04f),
            new MC_Reshape.Shape("Spider Limbs", "Arms and legs stretch into long thin stilts on a shrunken body: it totters.")
                .Arms(1.75f, 0.35f).Legs(1.6f, 0.4f).P(Torso, 0.65f, 0.8f).P(Hips, 0.8f, 0.8f).Stats(0.85f, -0.25f, 0.7f, 0.05f),
            new MC_Reshape.Shape("Shrunk Legs", "The legs shrivel to stubs: it waddles along at a crawl.")
                .Legs(0.4f, 0.9f).B(MC_Reshape.Part.FootL, 0.6f, 1f).Stats(0.45f, -0.1f, 0.2f, 0.04f),
            new MC_Reshape.Shape("Melted", "The whole body sags and squashes down like warm wax.")
                .P(Head, 0.6f, 1.35f).P(Torso, 0.55f, 1.6f).P(Hips, 0.55f, 1.5f).Arms(0.55f, 1.45f).Legs(0.5f, 1.5f)
                .B(MC_Reshape.Part.HandL, 0.7f, 1.3f).B(MC_Reshape.Part.FootL, 0.6f, 1.4f).Stats(0.5f, -0.35f, 0.4f, 0.1f),
            new MC_Reshape.Shape("Twisted", "A different asymmetric mess every time: parts swollen, shrunk and stretched at random.")
                .Stats(0.65f, -0.3f, 0.6f, 0.07f),
            new MC_Reshape.Shape("Giant Head", "The head swells into a huge balloon on a shrunken body: top-heavy, it sways and tips over.")
                .P(Head, 2.3f, 2.3f).P(Torso, 0.9f, 0.95f).Stats(0.8f, -0.1f, 0.5f, 0.06f),
            new MC_Reshape.Shape("Stretched Tall", "The whole body is pulled out long and thin like taffy: it sways high above the ground.")
                .P(Torso, 1.7f, 0.75f).P(Hips, 1.1f, 0.85f).Legs(1.5f, 0.7f).Arms(1.25f, 0.7f).Stats(0.9f, -0.15f, 0.5f, 0.06f),
            new MC_Reshape.Shape("Club Fist", "One arm swells into a huge club with a giant fist while the other shrivels: it can barely lift it.")
                .P(MC_Reshape.Part.UpperArmR, 1.2f, 1.5f).P(MC_Reshape.Part.LowerArmR, 1.5f, 2f).P(MC_Reshape.Part.HandR, 3.2f, 3.2f)
                .P(MC_Reshape.Part.UpperArmL, 0.8f, 0.6f).P(MC_Reshape.Part.LowerArmL, 0.8f, 0.6f).P(MC_Reshape.Part.HandL, 0.7f, 0.6f)
                .Stats(0.8f, -0.25f, 0.4f, 0.05f),
            new MC_Reshape.Shape("Mantis Arms", "The forearms stretch into long thin blades of bone: it flails them about clumsily.")
                .B(MC_Reshape.Part.LowerArmL, 2.4f, 0.35f).B(MC_Reshape.Part.HandL, 1.3f, 0.45f).B(MC_Reshape.Part.UpperArmL, 1f, 0.9f)
                .Stats(0.95f, -0.3f, 0.2f, 0.05f),
            new MC_Reshape.Shape("Big Feet", "The feet balloon into huge flippers: it plods and stumbles over them.")
                .B(MC_Reshape.Part.FootL, 2.6f, 2.4f).B(MC_Reshape.Part.ShinL, 1f, 1.2f).Stats(0.6f, -0.1f, 0.6f, 0.05f),
            new MC_Reshape.Shape("Pot Belly", "The hips swell into a big sagging belly: slow and heavy, but the arms stay thin.")
                .P(Hips, 1f, 2.4f).P(Torso, 0.85f, 1.25f).P(Head, 0.9f, 0.9f).B(MC_Reshape.Part.ThighL, 1f, 1.2f)
                .Stats(0.65f, -0.15f, 0.25f, 0.08f),
            new MC_Reshape.Shape("Gorilla", "Long heavy arms and big fists on short stubby legs: it hunches forward and drags itself along.")
                .Arms(1.7f, 1.5f).B(MC_Reshape.Part.HandL, 1.8f, 1.8f).Legs(0.6f, 1.1f).P(Torso, 1f, 1.5f).P(Head, 0.8f, 0.85f)
                .Stats(0.7f, -0.1f, 0.3f, 0.05f),
            new MC_Reshape.Shape("Hollow Chest", "The torso wastes away to a thin stick under heavy shoulders: it hangs there limp.")
                .P(Torso, 1.1f, 0.45f).P(Hips, 1f, 0.55f).B(MC_Reshape.Part.UpperArmL, 1f, 1.4f).Stats(0.9f, -0.3f, 0.4f, 0.07f),
            new MC_Reshape.Shape("Elephant Leg", "One leg swells to a huge pillar while the other stays thin: it lurches around it.")
                .P(MC_Reshape.Part.ThighL, 1.1f, 2.2f).P(MC_Reshape.Part.ShinL, 1.2f, 2.2f).P(MC_Reshape.Part.FootL, 1.8f, 2f)
                .Stats(0.6f, -0.15f, 0.55f, 0.05f),
            new MC_Reshape.Shape("Pinhead", "The head stretches up into a thin, tall spike: it reels about, hardly aware of anything.")
                .P(Head, 1.7f, 0.45f).P(Torso, 1f, 1.15f).Stats(0.9f, -0.2f, 0.55f, 0.05f),
            new MC_Reshape.Shape("T-Rex", "Tiny useless arms on a big head and sturdy legs: it can barely reach anything.")
                .Arms(0.4f, 0.8f).B(MC_Reshape.Part.HandL, 0.6f, 0.7f).P(Head, 1.4f, 1.5f).Legs(1.2f, 1.2f)
                .Stats(1f, -0.4f, 0.2f, 0.04f),
            new MC_Reshape.Shape("Stilt Walker", "The legs stretch into long thin stilts under a normal body: it wobbles high above the ground.")
                .Legs(2f, 0.9f).B(MC_Reshape.Part.FootL, 1.2f, 1f).Stats(0.9f, -0.1f, 0.6f, 0.05f)
        };

        // hand-crafted power shapes

        public static readonly MC_Reshape.Shape ScytheArm =
            new MC_Reshape.Shape("Scythe Arm", "").P(MC_Reshape.Part.UpperArmR, 1.25f, 1.3f).P(MC_Reshape.Part.LowerArmR, 1.6f, 1.15f)
                .P(MC_Reshape.Part.HandR, 1.1f, 0.55f).Stats(1f, 0f, 0f, 0.03f);

        /// <summary>
        /// Like ScytheArm, each power shape has an empty description and Stats starting 1, 0, 0,
        /// with only the fourth value changing from shape to shape. The victim entries differ in
        /// all four values.
        /// </summary>
        public static readonly MC_Reshape.Shape GiantFist =
            new MC_Reshape.Shape("Giant Fist", "").P(MC_Reshape.Part.HandR, 2.9f, 2.9f).P(MC_Reshape.Part.LowerArmR, 1.3f, 1.9f)
                .P(MC_Reshape.Part.UpperArmR, 1.1f, 1.45f).P(MC_Reshape.Part.Torso, 1f, 1.1f).Stats(1f, 0f, 0f, 0.05f);

        /// <summary>
        /// Both right-arm segments are lengthened to more than twice their size while their height
        /// is cut to 0.6.
        /// </summary>
        public static readonly MC_Reshape.Shape ReachArm =
            new MC_Reshape.Shape("Reach Arm", "").P(MC_Reshape.Part.UpperArmR, 2.2f, 0.6f).P(MC_Reshape.Part.LowerArmR, 2.4f, 0.6f)
                .Stats(1f, 0f, 0f, 0.04f);

        /// <summary>
        /// The field name and the Shape's name string differ here: the field is SpikeBody but the
        /// shape is named "Spike Burst". Any lookup by name has to use the string.
        /// </summary>
        public static readonly MC_Reshape.Shape SpikeBody =
            new MC_Reshape.Shape("Spike Burst", "").P(MC_Reshape.Part.Torso, 1.1f, 1.4f).P(MC_Reshape.Part.Hips, 1f, 1.15f)
                .Arms(1f, 1.2f).Stats(1f, 0f, 0f, 0.12f);

        /// <summary>
        /// Applies one scale pair to both arms through Arms, plus a torso change.
        /// </summary>
        public static readonly MC_Reshape.Shape Wings =
            new MC_Reshape.Shape("Flesh Wings", "").P(MC_Reshape.Part.Torso, 1.1f, 1.25f).Arms(1.2f, 0.85f).Stats(1f, 0f, 0f, 0.04f);

        /// <summary>
        /// Scales the head, torso, hips, arms and legs all at once. Its fourth Stats value is the
        /// second largest among the power shapes, after Spike Burst.
        /// </summary>
        public static readonly MC_Reshape.Shape Balloon =
            new MC_Reshape.Shape("Balloon Body", "").P(MC_Reshape.Part.Torso, 1.3f, 2.4f).P(MC_Reshape.Part.Hips, 1.2f, 2f)
                .P(MC_Reshape.Part.Head, 0.85f, 0.95f).Arms(0.8f, 1.6f).Legs(0.85f, 1.5f).Stats(1f, 0f, 0f, 0.08f);
    }
}
