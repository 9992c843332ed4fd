/*
 * Dresses spawned units in extra costume pieces built from Unity primitives. Start creates one
 * persistent object running MC_CostumeScan. Once a second, that scan walks MC_SceneCache.Units,
 * marks each new unit with MC_CostumeSeen and, when the unit's blueprint name has an entry in
 * Looks, calls Apply. Apply adds an MC_CostumeParts component and runs the entry's builder. Every
 * piece made through Part is recorded in that component, which animates the swing and sway lists
 * each frame and destroys all recorded pieces when it is destroyed. Materials are shared per
 * colour through one static cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    public static class MC_Costume
    {
        /// <summary>
        /// The single scan object; Start checks it so repeated calls do not create a second
        /// scanner.
        /// </summary>
        static GameObject scanner;
        /// <summary>
        /// Internal palette, so builders outside this class share these colours and therefore the
        /// same cached materials.
        /// </summary>
        internal static readonly Color White = new Color(0.95f, 0.95f, 0.97f);
        internal static readonly Color Pink = new Color(0.93f, 0.58f, 0.66f);
        internal static readonly Color Navy = new Color(0.1f, 0.1f, 0.18f);
        /// <summary>
        /// Near-black used for marks, blindfolds, scarves, rings and spots.
        /// </summary>
        static readonly Color Ink = new Color(0.05f, 0.04f, 0.05f);
        /// <summary>
        /// Keyed by exact Color value, so colours differing in any channel get separate materials.
        /// </summary>
        static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();

        /// <summary>
        /// Dictionary.ContainsKey throws on a null key, hence the null test first.
        /// </summary>
        public static bool Has(string name)
        {
            return name != null && Looks.ContainsKey(name);
        }

        /// <summary>
        /// Dresses a unit at most once; units without unit or head, names without a look, and units
        /// already carrying MC_CostumeParts are left untouched.
        /// </summary>
        public static void Apply(DataHandler d, string name)
        {
            if (d == null || d.unit == null || d.head == null) return;
            System.Action<DataHandler, MC_CostumeParts> build;
            if (!Looks.TryGetValue(name, out build)) return;
            if (d.unit.GetComponent<MC_CostumeParts>() != null) return;
            // The component exists before the builder runs so every Part call can record into it;
            // if the builder throws, pieces already made stay recorded and still go when the
            // component is destroyed.
            var p = d.unit.gameObject.AddComponent<MC_CostumeParts>();
            p.data = d;
            // Only the message is logged and nothing is rethrown, so one failing look does not
            // stop the scan loop.
            try { build(d, p); }
            catch (Exception e) { MC_Log.Info("UC++ : costume " + name + ": " + e.Message); }
        }

        public static void Start()
        {
            // Unity's null comparison also treats a destroyed scanner as missing, so a new one is
            // built in that case.
            if (scanner != null) return;
            scanner = new GameObject("UCPP_CostumeScan");
            // Keeps the scanner alive across scene loads so units in later scenes are still
            // dressed.
            UnityEngine.Object.DontDestroyOnLoad(scanner);
            scanner.AddComponent<MC_CostumeScan>();
        }

        /// <summary>
        /// Maps a blueprint name, exactly as UnitName returns it, to the builder that dresses that
        /// unit; the table holds one entry, Mahoraga.
        /// </summary>
        static readonly Dictionary<string, Action<DataHandler, MC_CostumeParts>>
            Looks = new Dictionary<string, Action<DataHandler, MC_CostumeParts>>
        {
            { "Mahoraga", (DataHandler d, MC_CostumeParts p) => {
                // The wheel is added only when the unit lacks one, so it is never doubled.
                if (d.unit.GetComponent<MC_MahoragaWheel>() == null) MC_MahoragaWheel.Add(d, 0f, false);
            } },
        };

        /// <summary>
        /// Returns the shared material for a colour, creating it on first use with the Standard
        /// shader and a low gloss of 0.15.
        /// </summary>
        internal static Material Mat(Color c)
        {
            Material m;
            // m == null also catches a cached material that has since been destroyed, and replaces
            // it.
            if (!mats.TryGetValue(c, out m) || m == null)
            {
                m = new Material(Shader.Find("Standard"));
                m.color = c;
                m.SetFloat("_Glossiness", 0.15f);
                mats[c] = m;
            }
            return m;
        }

        /// <summary>
        /// Creates one primitive under parent with pos, rot and scale all in the parent's local
        /// space, and records it in p.parts so it goes with the costume.
        /// </summary>
        internal static GameObject Part(MC_CostumeParts p, Transform parent, PrimitiveType type,
            Color c, Vector3 pos, Vector3 scale, Vector3 rot)
        {
            var o = GameObject.CreatePrimitive(type);
            // The collider is removed so the piece takes no part in physics; Destroy takes effect
            // at the end of the frame.
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            // sharedMaterial keeps one material per colour instead of a copy per renderer.
            o.GetComponent<Renderer>().sharedMaterial = Mat(c);
            // With worldPositionStays false, the local values set below are taken relative to the
            // parent.
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localEulerAngles = rot;
            o.transform.localScale = scale;
            o.name = "UCPP_Costume";
            p.parts.Add(o);
            return o;
        }

        // A part laid along a direction, so a spike under a jacket or a line down a
        // spine follows the limb instead of staying vertical.
        static GameObject Along(MC_CostumeParts p, Transform parent, PrimitiveType type,
            Color c, Vector3 pos, Vector3 dir, Vector3 scale, float twist = 45f)
        {
            // rot is zero here and replaced next; the new rotation points the primitive's local up
            // axis along dir, so scale.y measures length along dir.
            var o = Part(p, parent, type, c, pos, scale, Vector3.zero);
            // The twist turns the piece about its own axis before alignment, giving a cube a
            // diamond section by default; Band passes 0.
            o.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir.normalized)
                * Quaternion.Euler(0f, twist, 0f);
            return o;
        }

        // Spikes over a whole surface, placed by the golden angle.
        internal static void Spikes(MC_CostumeParts p, Transform head, Color c,
            int n, float len, float spread)
        {
            // Each spike is a thick base cube plus a thinner tip cube; n of zero or less makes
            // none.
            for (int i = 0; i < n; i++)
            {
                // t runs through the centres of n equal slices of 0..1; n=4 gives 0.125, 0.375,
                // 0.625, 0.875.
                float t = (i + 0.5f) / n;
                // The cosine of the polar angle falls linearly with t, spacing spikes evenly by
                // area: spread 1 reaches the horizon, spread 2 the whole sphere. With n=4 and
                // spread 1, the first spike has cos 0.875, about 29 degrees from straight up.
                float th = Mathf.Acos(1f - t * spread);
                // Each spike turns 137.5 degrees about the vertical from the last, so neighbours
                // do not line up in rows.
                float ph = i * 137.5f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th),
                    Mathf.Sin(th) * Mathf.Sin(ph));
                // Nothing points forward off the top of the head.
                if (dir.z > 0.3f) dir = new Vector3(dir.x, Mathf.Max(dir.y, 0.6f), dir.z * 0.6f);
                // A slight backward lean; normalising restores unit length for the offsets below.
                dir += Vector3.back * 0.15f;
                dir.Normalize();
                // Length varies from 75 to 120 percent of len, so spikes differ from one another
                // and between units.
                float l = len * UnityEngine.Random.Range(0.75f, 1.2f);
                Vector3 root = dir * 0.1f + Vector3.up * 0.02f;
                // The base is centred at 0.30 l with height 0.6 l, covering 0 to 0.6 l. The tip,
                // at 0.75 l with height 0.5 l, covers 0.5 to 1.0 l and overlaps the base.
                Along(p, head, PrimitiveType.Cube, c, root + dir * l * 0.30f,
                    dir, new Vector3(0.045f, l * 0.6f, 0.045f));
                Along(p, head, PrimitiveType.Cube, c, root + dir * l * 0.75f,
                    dir, new Vector3(0.022f, l * 0.5f, 0.022f));
            }
        }


        /// <summary>
        /// A strip across the face side of the head (+z) with two side strips reaching back past
        /// the ears.
        /// </summary>
        static void Blindfold(MC_CostumeParts p, Transform head)
        {
            Part(p, head, PrimitiveType.Cube, Ink,
                new Vector3(0f, 0.02f, 0.118f), new Vector3(0.24f, 0.06f, 0.02f), Vector3.zero);
            // Around the sides.
            Part(p, head, PrimitiveType.Cube, Ink,
                new Vector3(0.118f, 0.02f, 0.02f), new Vector3(0.02f, 0.06f, 0.2f), Vector3.zero);
            Part(p, head, PrimitiveType.Cube, Ink,
                new Vector3(-0.118f, 0.02f, 0.02f), new Vector3(0.02f, 0.06f, 0.2f), Vector3.zero);
        }

        /// <summary>
        /// A flat ring below the head and a small gold bead at the front.
        /// </summary>
        static void Collar(MC_CostumeParts p, DataHandler d, Color c)
        {
            Part(p, d.head, PrimitiveType.Cylinder, c,
                new Vector3(0, -0.14f, -0.01f), new Vector3(0.2f, 0.05f, 0.2f), Vector3.zero);
            Part(p, d.head, PrimitiveType.Sphere, new Color(0.75f, 0.6f, 0.25f), new Vector3(0.06f, -0.12f, 0.09f), Vector3.one * 0.018f, Vector3.zero);
        }

        /// <summary>
        /// A flattened ring round the torso's waist and two short hanging ends tilted 20 and -15
        /// degrees.
        /// </summary>
        static void Sash(MC_CostumeParts p, DataHandler d, Color c)
        {
            Transform body = Torso(d);
            Part(p, body, PrimitiveType.Cylinder, c,
                new Vector3(0, -0.2f, 0), new Vector3(0.36f, 0.04f, 0.26f), Vector3.zero);
            Part(p, body, PrimitiveType.Cube, c,
                new Vector3(-0.08f, -0.25f, 0.13f), new Vector3(0.05f, 0.14f, 0.02f),
                new Vector3(0, 0, 20));
            Part(p, body, PrimitiveType.Cube, c,
                new Vector3(-0.02f, -0.26f, 0.13f), new Vector3(0.05f, 0.12f, 0.02f),
                new Vector3(0, 0, -15));
        }

        // Dark ink marks on the face, with red ones and a pale mask added for heian.
        static void FaceMarks(MC_CostumeParts p, Transform head, bool heian)
        {
            // s takes -1 then 1, mirroring each mark across the face; s * -10 slants the two
            // strokes symmetrically.
            for (int s = -1; s <= 1; s += 2)
            {
                Part(p, head, PrimitiveType.Cube, Ink,
                    new Vector3(s * 0.05f, -0.015f, 0.117f),
                    new Vector3(0.06f, 0.012f, 0.006f), new Vector3(0, 0, s * -10f));
                if (heian)
                    Part(p, head, PrimitiveType.Cube, new Color(0.6f, 0.1f, 0.1f),
                        new Vector3(s * 0.045f, -0.04f, 0.117f),
                        new Vector3(0.03f, 0.008f, 0.006f), Vector3.zero);
            }
            // A square turned 45 degrees makes a diamond mark high on the forehead.
            Part(p, head, PrimitiveType.Cube, Ink,
                new Vector3(0f, 0.07f, 0.115f), new Vector3(0.03f, 0.03f, 0.006f),
                new Vector3(0f, 0f, 45f));
            if (heian)
                Part(p, head, PrimitiveType.Cube, new Color(0.9f, 0.86f, 0.78f),
                    new Vector3(0.06f, 0f, 0.12f), new Vector3(0.07f, 0.15f, 0.025f),
                    new Vector3(0, -15, 0));
        }

        /// <summary>
        /// Falls back to the main rig when the unit has no torso, so torso builders still get a
        /// parent.
        /// </summary>
        static Transform Torso(DataHandler d)
        {
            return d.torso != null ? d.torso : d.mainRig.transform;
        }

        /// <summary>
        /// Two mirrored pairs of strokes on the chest, one slanted high and one long and
        /// near-vertical lower, then the arm bands.
        /// </summary>
        static void BodyMarks(MC_CostumeParts p, DataHandler d)
        {
            Transform t = Torso(d);
            for (int s = -1; s <= 1; s += 2)
            {
                Part(p, t, PrimitiveType.Cube, Ink,
                    new Vector3(s * 0.09f, 0.12f, 0.15f),
                    new Vector3(0.12f, 0.018f, 0.01f), new Vector3(0, 0, s * 25f));
                Part(p, t, PrimitiveType.Cube, Ink,
                    new Vector3(s * 0.05f, -0.06f, 0.15f),
                    new Vector3(0.016f, 0.2f, 0.01f), new Vector3(0, 0, s * -8f));
            }
            ArmBands(p, d);
        }

        /// <summary>
        /// Two bands per arm, at 45 and 90 percent of the way from the arm bone toward the hand.
        /// </summary>
        static void ArmBands(MC_CostumeParts p, DataHandler d)
        {
            Band(p, d.rightArm, d.rightHand, 0.45f, Ink);
            Band(p, d.leftArm, d.leftHand, 0.45f, Ink);
            Band(p, d.rightArm, d.rightHand, 0.9f, Ink);
            Band(p, d.leftArm, d.leftHand, 0.9f, Ink);
        }

        /// <summary>
        /// dir is next's position in bone-local coordinates, so dir * k lies on the line between
        /// the joints in the space the ring is parented in; k=0.5 puts it halfway. width is the
        /// ring's height along the bone, thick its diameter.
        /// </summary>
        internal static void Band(MC_CostumeParts p, Transform bone, Transform next,
            float k, Color c, float width = 0.02f, float thick = 0.12f)
        {
            // A missing end means no ring, so callers can pass optional limbs without their own
            // checks.
            if (bone == null || next == null) return;
            Vector3 dir = bone.InverseTransformPoint(next.position);
            Along(p, bone, PrimitiveType.Cylinder, c, dir * k, dir,
                new Vector3(thick, width, thick), 0f);
        }

        /// <summary>
        /// Six red discs at random on the torso front; the 90 degree x turn makes each face
        /// forward, and the random roll varies their ovals.
        /// </summary>
        static void Blood(MC_CostumeParts p, DataHandler d)
        {
            Transform t = Torso(d);
            Color r = new Color(0.55f, 0.04f, 0.05f);
            for (int i = 0; i < 6; i++)
                Part(p, t, PrimitiveType.Cylinder, r,
                    new Vector3(UnityEngine.Random.Range(-0.08f, 0.04f),
                        UnityEngine.Random.Range(0.02f, 0.14f), 0.155f),
                    new Vector3(UnityEngine.Random.Range(0.04f, 0.09f), 0.004f,
                        UnityEngine.Random.Range(0.03f, 0.07f)),
                    new Vector3(90, 0, UnityEngine.Random.value * 180f));
        }

        /// <summary>
        /// One extra arm per side of the torso, each hung from its own empty pivot.
        /// </summary>
        static void ExtraArms(MC_CostumeParts p, DataHandler d, Color skin)
        {
            Transform t = Torso(d);
            for (int s = -1; s <= 1; s += 2)
            {
                var b = new GameObject("UCPP_CostumeArm").transform;
                b.SetParent(t, false);
                b.localPosition = new Vector3(s * 0.2f, 0f, 0.02f);
                // The pivot goes into parts so destroying the costume removes it together with its
                // children.
                p.parts.Add(b.gameObject);
                Part(p, b, PrimitiveType.Capsule, skin,
                    new Vector3(s * 0.05f, -0.14f, 0), new Vector3(0.09f, 0.15f, 0.09f), new Vector3(0, 0, s * 15f));
                Part(p, b, PrimitiveType.Capsule, skin,
                    new Vector3(s * 0.10f, -0.38f, 0.06f),
                    new Vector3(0.08f, 0.13f, 0.08f), new Vector3(-20, 0, s * 5f));
                Part(p, b, PrimitiveType.Cylinder, Ink,
                    new Vector3(s * 0.11f, -0.48f, 0.08f),
                    new Vector3(0.085f, 0.012f, 0.085f), new Vector3(-20, 0, 0));
                // Update rewrites the pivot's x angle every frame, so the capsules under it swing
                // as one rigid limb; any pose must live in the child pieces.
                p.swing.Add(b);
            }
        }
        // Shark fins over the ears, a grin along the jaw.
        static void Fins(MC_CostumeParts p, Transform head)
        {
            // Two fins per side, angled -35 and -60 degrees by s so they mirror, then one dark bar
            // for the grin.
            Color fin = new Color(0.9f, 0.9f, 0.88f);
            for (int s = -1; s <= 1; s += 2)
            {
                Part(p, head, PrimitiveType.Cube, fin,
                    new Vector3(s * 0.12f, 0.12f, -0.02f), new Vector3(0.02f, 0.28f, 0.1f), new Vector3(0, 0, s * -35f));
                Part(p, head, PrimitiveType.Cube, fin,
                    new Vector3(s * 0.15f, 0.04f, -0.04f), new Vector3(0.02f, 0.2f, 0.08f), new Vector3(0, 0, s * -60f));
            }
            Part(p, head, PrimitiveType.Cube, Ink,
                new Vector3(0f, -0.07f, 0.115f), new Vector3(0.1f, 0.025f, 0.01f), Vector3.zero);
        }

        // Wrapping up the right arm.
        static void Bandage(MC_CostumeParts p, DataHandler d)
        {
            // Five pale bands from 55 to 91 percent of the way to the hand, 0.09 apart.
            for (int i = 0; i < 5; i++)
                Band(p, d.rightArm, d.rightHand, 0.55f + i * 0.09f,
                    new Color(0.92f, 0.92f, 0.88f), 0.035f, 0.14f);
        }

        // Dark rings at the left wrist and both ankles.
        static void Rings(MC_CostumeParts p, DataHandler d)
        {
            // The legs and feet are read through .transform, so each is null-checked first; Band
            // then skips any pair with a missing end.
            Color gl = new Color(0.15f,0.15f,0.18f);
            Band(p, d.leftArm, d.leftHand, 0.92f, gl, 0.03f, 0.13f);
            Band(p, d.legLeft == null ? null : d.legLeft.transform,
                d.footLeft == null ? null : d.footLeft.transform, 0.85f, gl, 0.03f, 0.15f);
            Band(p, d.legRight == null ? null : d.legRight.transform,
                d.footRight == null ? null : d.footRight.transform, 0.85f, gl, 0.03f, 0.15f);
        }

        // A stitched scar across the face, and seams at the neck and arms.
        static void Stitches(MC_CostumeParts p, DataHandler d)
        {
            Color dk = new Color(0.25f,0.2f,0.22f);
            // The scar line is tilted -12 degrees about z.
            Part(p, d.head, PrimitiveType.Cube, dk,
                new Vector3(0f, 0.01f, 0.118f), new Vector3(0.18f, 0.006f, 0.005f), new Vector3(0,0,-12));
            // Five stitches from x -0.07 to 0.07 in steps of 0.035, with y dropping 0.007 per step
            // from +0.014 to -0.014: 0.028 over 0.14, close to the scar's 12 degree slope.
            for (int k = 0; k < 5; k++)
                Part(p, d.head, PrimitiveType.Cube, dk,
                    new Vector3(-0.07f + k * 0.035f, 0.01f + (2-k) * 0.007f, 0.119f),
                    new Vector3(0.005f, 0.025f, 0.005f), Vector3.zero);
            Part(p, d.head, PrimitiveType.Cylinder, dk,
                new Vector3(0f, -0.13f, 0f), new Vector3(0.17f, 0.006f, 0.17f), Vector3.zero);
            // Very thin seams at 35 percent of the right arm and 70 percent of the left.
            Band(p, d.rightArm, d.rightHand, 0.35f, dk, 0.006f, 0.115f);
            Band(p, d.leftArm, d.leftHand, 0.7f, dk, 0.006f, 0.115f);
        }

        // Flat blades parented to the hands, so they hang with them.
        static void Blades(MC_CostumeParts p, DataHandler d)
        {
            Color steel = new Color(0.35f,0.4f,0.5f);
            // Each hand gets a long thin slab centred 0.15 along its up axis; a missing hand is
            // skipped.
            foreach (Transform h in new[] { d.rightHand, d.leftHand })
                if (h != null)
                    Part(p, h, PrimitiveType.Cube, steel,
                        new Vector3(0f, 0.15f, 0f), new Vector3(0.02f, 0.45f, 0.06f), new Vector3(0,0,0));
        }

        // A tail off the back of the hips. Seven joints, each swaying, so it curls
        // rather than stiffens; it falls back to the mainRig when there is no hip.
        static void Tail(MC_CostumeParts p, DataHandler d)
        {
            // hip is read through .transform, so it is null-checked; mainRig is used as is.
            Transform hip = d.hip != null ? d.hip.transform : d.mainRig.transform;
            Color tail = new Color(0.55f,0.6f,0.72f);
            Transform parent = hip;
            Vector3 pos = new Vector3(0f, -0.05f, -0.12f);
            // Each joint is parented to the previous one, so rotations add up along the tail.
            for (int k = 0; k < 7; k++)
            {
                var j = new GameObject("UCPP_CostumeTail").transform;
                j.SetParent(parent, false);
                j.localPosition = pos;
                // Pitch runs from -25 degrees at the root to +11 at the tip in 6 degree steps;
                // Update keeps this x angle and changes only y.
                j.localEulerAngles = new Vector3(-25f + k * 6f, 0, 0);
                p.parts.Add(j.gameObject);
                // Thickness narrows from 0.12 at the root to 0.04 at the tip; k=3 gives 0.08.
                float taper = Mathf.Lerp(0.12f, 0.04f, k / 6f);
                // Turned 90 degrees on x, the capsule lies along z, centred halfway to the next
                // joint 0.18 back.
                Part(p, j, PrimitiveType.Capsule, tail,
                    new Vector3(0, 0, -0.09f), new Vector3(taper, 0.1f, taper), new Vector3(90,0,0));
                // Consecutive sway entries lag 0.6 radian behind each other, so the motion travels
                // down the tail as a wave.
                p.sway.Add(j);
                parent = j;
                // After the root, each joint sits 0.18 behind its parent along the parent's z.
                pos = new Vector3(0f, 0f, -0.18f);
            }
        }

        // A loop around the neck, a tail down the back and a cover over the mouth.
        static void Scarf(MC_CostumeParts p, DataHandler d)
        {
            Part(p, d.head, PrimitiveType.Cylinder, Ink,
                new Vector3(0f, -0.1f, 0f), new Vector3(0.2f, 0.05f, 0.2f), Vector3.zero);
            Part(p, d.head, PrimitiveType.Cube, Ink,
                new Vector3(0.05f, -0.2f, -0.14f), new Vector3(0.05f, 0.35f, 0.01f), new Vector3(30, 0, 10));
            Part(p, d.head, PrimitiveType.Cube, Ink,
                new Vector3(0f, -0.06f, 0.11f), new Vector3(0.14f, 0.05f, 0.02f), Vector3.zero);
        }

        // A rock shell the shape of a volcano with a small crater on top.
        static void Volcano(MC_CostumeParts p, Transform head)
        {
            // Four discs narrowing from 0.24 to 0.15 and rising 0.04 each from 0.1 make a stepped
            // cone; a dark disc at 0.245 is the crater.
            Color rock = new Color(0.45f,0.28f,0.16f);
            Color lava = new Color(0.25f,0.13f,0.07f);
            for (int k = 0; k < 4; k++)
            {
                float w = 0.24f - k * 0.03f;
                Part(p, head, PrimitiveType.Cylinder, rock,
                    new Vector3(0f, 0.1f + k * 0.04f, -0.01f), new Vector3(w, 0.022f, w), Vector3.zero);
            }
            Part(p, head, PrimitiveType.Cylinder, lava,
                new Vector3(0f, 0.245f, -0.01f), new Vector3(0.11f, 0.005f, 0.11f), Vector3.zero);
            // Ten drips, one every 36 degrees on a circle of radius 0.115, each of random length.
            for (int k = 0; k < 10; k++)
            {
                float a = k * 36f * Mathf.Deg2Rad;
                Part(p, head, PrimitiveType.Capsule, lava,
                    new Vector3(Mathf.Sin(a) * 0.115f, 0.08f, Mathf.Cos(a) * 0.115f - 0.01f),
                    new Vector3(0.025f, UnityEngine.Random.Range(0.025f, 0.05f), 0.025f),
                    new Vector3(0, 0, 0));
            }
        }

        // A giant white bloodshot eye on the face.
        static void Cyclops(MC_CostumeParts p, Transform head)
        {
            // White, red iris and dark pupil sit at z 0.105, 0.124 and 0.128, so each shows in
            // front of the last.
            Part(p, head, PrimitiveType.Sphere, White,
                new Vector3(0f, 0.02f, 0.105f), new Vector3(0.11f, 0.08f, 0.04f), Vector3.zero);
            Part(p, head, PrimitiveType.Sphere, new Color(0.75f,0.12f,0.1f),
                new Vector3(0f, 0.02f, 0.124f), new Vector3(0.035f, 0.035f, 0.01f), Vector3.zero);
            Part(p, head, PrimitiveType.Sphere, Ink,
                new Vector3(0f, 0.02f, 0.128f), new Vector3(0.012f, 0.012f, 0.005f), Vector3.zero);
            // A grimace under the single eye
            Part(p, head, PrimitiveType.Cube, new Color(0.35f,0.15f,0.25f),
                new Vector3(0f, -0.07f, 0.112f), new Vector3(0.1f, 0.035f, 0.01f), Vector3.zero);
        }

        // A ruff of pale fur around the neck.
        static void FurCollar(MC_CostumeParts p, DataHandler d)
        {
            // Twelve spheres, one every 30 degrees, on an ellipse 0.14 wide and 0.12 deep below
            // the head.
            Color fur = new Color(0.93f,0.9f,0.82f);
            for (int k = 0; k < 12; k++)
            {
                float a = k * 30f * Mathf.Deg2Rad;
                Part(p, d.head, PrimitiveType.Sphere, fur,
                    new Vector3(Mathf.Sin(a) * 0.14f, -0.15f, Mathf.Cos(a) * 0.12f),
                    Vector3.one * 0.1f, Vector3.zero);
            }
        }

        // Dark spots over the back of the torso.
        static void Spots(MC_CostumeParts p, DataHandler d)
        {
            // Nine discs at random at z -0.19, the back of the torso.
            Transform t = Torso(d);
            for (int k = 0; k < 9; k++)
                Part(p, t, PrimitiveType.Cylinder, Ink,
                    new Vector3(UnityEngine.Random.Range(-0.18f, 0.18f),
                        UnityEngine.Random.Range(-0.05f, 0.18f), -0.19f),
                    new Vector3(UnityEngine.Random.Range(0.04f, 0.08f), 0.004f,
                        UnityEngine.Random.Range(0.04f, 0.07f)),
                    new Vector3(90, 0, UnityEngine.Random.value * 180f));
        }

        // A gold badge on the chest.
        static void Badge(MC_CostumeParts p, DataHandler d)
        {
            // A small flat disc on the chest, facing forward after the 90 degree x turn.
            Part(p, Torso(d), PrimitiveType.Cylinder,
                new Color(0.8f, 0.65f, 0.25f),
                new Vector3(-0.1f, 0.12f, 0.155f), new Vector3(0.025f, 0.004f, 0.025f),
                new Vector3(90, 0, 0));
        }
        // ------------------------------ the game's own clothes

        // Everything wearable in the game is a renderer named after it, and turning
        // a renderer off is how a suit comes off without destroying anything that
        // needs the bone.
        internal static void ShowClothes(DataHandler d, string key, bool show)
        {
            // Any renderer whose GameObject name contains key, ignoring case, is switched.
            // Inactive children are included.
            if (d == null || d.unit == null) return;
            foreach (Renderer r in d.unit.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.gameObject.name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    r.enabled = show;
        }

        // Hoodie and jacket off, tank top on.
        internal static void Jackpot(DataHandler d)
        {
            // Keys are matched against renderer names as they stand; a key matching nothing
            // changes nothing.
            ShowClothes(d, "Hoodie", false);
            ShowClothes(d, "Flakt", false);
            ShowClothes(d, "TankTop", true);
        }
    }

    // A unit's own costume.
    public class MC_CostumeParts : MonoBehaviour
    {
        /// <summary>
        /// Set by Apply right after the component is added.
        /// </summary>
        public DataHandler data;
        /// <summary>
        /// Every object made for this costume, empty pivots included; OnDestroy destroys them all.
        /// </summary>
        public readonly List<GameObject> parts = new List<GameObject>();
        // Pieces that swing back and forth.
        public readonly List<Transform> swing = new List<Transform>();

        // Pieces that sway side to side.
        public readonly List<Transform> sway = new List<Transform>();

        void Update()
        {
            // Time.time is scaled, so both animations freeze while the time scale is zero.
            float t = Time.time;
            for (int i = 0; i < swing.Count; i++)
            {
                if (swing[i] == null) continue;
                // Set absolutely: 25 degrees either way on x at 3 rad/s, entries offset by 3.1
                // radians so two arms move nearly opposite.
                swing[i].localEulerAngles = new Vector3(Mathf.Sin(t * 3f + i * 3.1f) * 25f, 0, 0);
            }
            for (int i = 0; i < sway.Count; i++)
            {
                if (sway[i] == null) continue;
                Vector3 e = sway[i].localEulerAngles;
                // The existing x is kept so a pitch set at build time survives; y swings 14
                // degrees either way and z is forced to 0.
                sway[i].localEulerAngles = new Vector3(e.x, Mathf.Sin(t * 2.5f - i * 0.6f) * 14f, 0);
            }
        }

        void OnDestroy()
        {
            // Entries already destroyed are skipped; a pivot's children go with it.
            foreach (GameObject o in parts) if (o != null) UnityEngine.Object.Destroy(o);
        }
    }

    // Finds usable units as they spawn and dresses the ones we know a look for.
    public class MC_CostumeScan : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time before which the next scan waits.
        /// </summary>
        float next;

        void Update()
        {
            // Unscaled time keeps the once-a-second scan running while the game is paused or
            // slowed.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            foreach (Unit u in MC_SceneCache.Units())
            {
                if (u == null || u.data == null) continue;
                // Dressed or already-seen units are skipped, so each unit is examined once.
                if (u.GetComponent<MC_CostumeParts>() != null) continue;
                if (u.GetComponent<MC_CostumeSeen>() != null) continue;
                // The marker goes on before the name is read, so units with no name or no look are
                // not retried.
                u.gameObject.AddComponent<MC_CostumeSeen>();
                string name = UnitName(u);
                if (name == null) continue;
                // Any blueprint name beginning with this text has its tank top hidden on spawn,
                // with or without a look.
                if (name.StartsWith("Hakari Kinji"))
                    MC_Costume.ShowClothes(u.data, "TankTop", false);
                if (MC_Costume.Has(name)) MC_Costume.Apply(u.data, name);
            }
        }

        /// <summary>
        /// Any exception while reading the blueprint yields null, and the scan then leaves the unit
        /// alone.
        /// </summary>
        internal static string UnitName(Unit u)
        {
            try
            {
                UnitBlueprint bp = u.unitBlueprint;
                return bp != null && bp.Entity != null ? bp.Entity.Name : null;
            }
            catch { return null; }
        }
    }

    // Marks a unit the scan has already looked at.
    public class MC_CostumeSeen : MonoBehaviour { }
}
