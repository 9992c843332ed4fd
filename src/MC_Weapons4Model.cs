using System;
using UnityEngine;
using Unity.Entities;
using GarneNo;

namespace GarneNo
{
    //  Model builders for weapons 13-20. Build(kind,...) is the single entry
    //  point; every part is placed relative to the weapon root it is given.
    public static class MC_Weapons4Model
    {
        static readonly Color steel = new Color(0.78f, 0.80f, 0.84f);
        static readonly Color dark = new Color(0.10f, 0.10f, 0.12f);
        static readonly Color iron = new Color(0.30f, 0.30f, 0.34f);
        static readonly Color gold = new Color(0.95f, 0.75f, 0.25f);
        static readonly Color leather = new Color(0.25f, 0.14f, 0.08f);

        static Mesh linkFlat, linkEdge;      // built once and shared by every chain

        public static void Build(string kind, Transform root, Color c1, Color c2)
        {
            // Matching is exact and case-sensitive. An unknown kind builds nothing and leaves root
            // unchanged.
            if (kind == "Judgment Chain") JudgmentChain(root, c1, c2);
            else if (kind == "Killua Yo-yo") YoYo(root, c1);
            else if (kind == "ODM Blade") OdmBlade(root, c1, c2);
            else if (kind == "Thunder Spear") ThunderSpear(root, c1);
            else if (kind == "Dragon Slayer") DragonSlayer(root, c2);
            else if (kind == "Excalibur") Excalibur(root, c1, c2);
            else if (kind == "Murasame") Murasame(root, c1, c2);
            else if (kind == "Chainsaw Arm") ChainsawArm(root, c1, c2);
        }
        static Transform At(Transform parent, Mesh mesh, Color colour, bool glow,
                            Vector3 pos, Quaternion rot)
        {
            GameObject go = new GameObject("MC_ModelPart");
            // worldPositionStays is false, so pos and rot are taken as local to parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = MC_ModelKit.Mat(colour, glow);
            // Glowing parts cast no shadow.
            r.shadowCastingMode = glow ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            return go.transform;
        }

        static Mesh LinkFlat
        {
            // The cast compares the raw reference, skipping Unity's overloaded null test. The box
            // is built on first read and reused after that.
            get { return (object)linkFlat != null ? linkFlat : linkFlat = MC_ModelKit.Box(Vector3.zero, new Vector3(0.014f, 0.062f, 0.034f)); }
        }
        /// <summary>
        /// Same size as LinkFlat with x and z swapped, so alternating links stand at right angles.
        /// </summary>
        static Mesh LinkEdge
        {
            get { return (object)linkEdge != null ? linkEdge : linkEdge = MC_ModelKit.Box(Vector3.zero, new Vector3(0.034f, 0.062f, 0.014f)); }
        }
        // A chain hanging DOWN from a pivot - the pivot is expected to already
        // face wherever the chain should travel.
        static void ChainDown(Transform pivot, float length, Color link, bool glow)
        {
            // One link per 0.05 of length, with at least two even for zero or tiny lengths. For
            // 1.30 that gives 26 links, the last centred at -1.275.
            int n = Mathf.Max(2, Mathf.RoundToInt(length / 0.05f));
            // Links are 0.062 tall on a 0.05 pitch, so neighbours overlap by 0.012. Only the flat
            // links glow.
            for (int i = 0; i < n; i++)
                At(pivot, i % 2 == 0 ? LinkFlat : LinkEdge, link, glow && i % 2 == 0, new Vector3(0f, -(i + 0.5f) * 0.05f, 0f), Quaternion.identity);
        }

        // 13 - A gold handle and straight spear head with a glowing core, a
        // long hanging chain ending in a head link, and a short glowing line
        // with a ring marker hung from the top of the grip.
        static void JudgmentChain(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Handle(root, 0.04f, 0.34f, 0.026f, dark, c2);          // gripped bit
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.04f, 0.04f, 0.34f, 0.39f, 12), gold, false); // cross-guard
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.034f, 0.034f, 0.010f, 0.05f, 12), gold, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.39f, 1.00f, 0.034f, 0.013f, 0f, true, false), gold, false); // straight spear head
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.41f, 0.99f, 0.036f, 0.004f, 0f, true, true), c1, true);    // glowing core
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.02f, 0.045f, 0.010f), c1, true);
            Transform hang = MC_ModelKit.Hanging(root, 0f);
            hang.name = "MC_Chain";
            ChainDown(hang, 1.30f, new Color(0.9f, 0.78f, 0.35f), true);
            // This sits just below the last link of the 1.30 chain, whose bottom is at -1.306.
            At(hang, MC_Weapons2Model.Ball(Vector3.zero, 0.04f, 5), gold, false, new Vector3(0f,-1.34f,0f), Quaternion.identity); // head link
            Transform measure = MC_ModelKit.Hanging(root, 0.34f);
            measure.name = "MC_Dowse";
            // Eight 0.04 segments reach y -0.32 below the measure pivot; the marker hangs lower,
            // at -0.40.
            for (int i = 0; i < 8; i++)
                At(measure, MC_ModelKit.Box(Vector3.zero, new Vector3(0.008f,0.040f,0.008f)), c1, true, new Vector3(0f,-(i+0.5f)*0.04f,0f), Quaternion.identity);
            At(measure, MC_Weapons2Model.Annulus(new Vector3(0f,-0.40f,0f), 0.04f, 0.026f, 0.008f, 14), c1, true, Vector3.zero, Quaternion.identity); // marker
        }

        // 14 - A two-disc yo-yo: discs with glowing faces and gold hubs on a
        // gold axle, a string above it and a ring at the string's end.
        static void YoYo(Transform root, Color c1)
        {
            // s = -1 and then 1 builds the two mirrored halves either side of x = 0.
            for (int s = -1; s <= 1; s += 2)
            {
                MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(s*0.07f,0.34f,0f), 0.27f, 0.030f, 0.030f, 22), iron, false);
                MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(s*0.098f,0.34f,0f), 0.265f, 0.20f, 0.004f, 22), c1, true);
                MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(s*0.104f,0.34f,0f), 0.09f, 0.05f, 0.004f, 14), gold, false); // hub
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.34f,0f), new Vector3(0.16f,0.05f,0.05f)), gold, false);  // axle
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.66f,0f), new Vector3(0.012f,0.62f,0.012f)), new Color(0.9f,0.9f,0.95f), false);
            // A ring at the end of the string.
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.98f, 0.055f, 0.012f), new Color(0.9f,0.9f,0.95f), false);
        }

        // 15 - A blade on a short grip with plates and a gas housing beside
        // the handle.
        static void OdmBlade(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Handle(root, 0.0f, 0.26f, 0.022f, dark, c2);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.28f,0f), new Vector3(0.034f,0.030f,0.16f)), iron, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.14f,-0.06f), new Vector3(0.022f,0.08f,0.04f)), iron, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.07f,-0.06f), new Vector3(0.022f,0.02f,0.05f)), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.30f, 1.00f, 0.034f, 0.007f, 0.030f, true, false), new Color(0.88f,0.92f,0.97f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.31f, 0.995f, 0.036f, 0.003f, 0.030f, true, true), Color.white, true);
            MC_ModelKit.Part(root, MC_Weapons2Model.Shifted(MC_ModelKit.Cyl(0.032f, 0.032f, 0.02f, 0.22f, 10), new Vector3(0f,0f,0.07f)), c2, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Shifted(MC_ModelKit.Cyl(0.034f, 0.034f, 0.10f, 0.13f, 10), new Vector3(0f,0f,0.07f)), iron, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.01f,0f), new Vector3(0.04f,0.020f,0.040f)), c1, false); // gas bung
        }

        // 16 - A shaft with a collar, an orange banded head with a glowing
        // band, a steel point, a red glowing ring and three fins at the base.
        static void ThunderSpear(Transform root, Color c1)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.016f, 0.016f, 0.0f, 0.62f, 8), iron, false);   // shaft
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.040f, 0.040f, 0.0f, 0.05f, 10), dark, false);  // shoulder collar
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.055f, 0.050f, 0.50f, 0.80f, 10), new Color(1f,0.5f,0.1f), false); // socket
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.059f, 0.059f, 0.54f, 0.565f, 10), dark, false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.053f, 0.053f, 0.74f, 0.765f, 10), dark, false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.061f, 0.061f, 0.64f, 0.67f, 10), c1, true);    // glowing band
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.05f, 0.004f, 0.80f, 1.00f, 10), steel, false); // point
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.018f, 0.018f, 0.50f, 0.52f, 8), new Color(1,0.1f,0.05f), true); // weight ring
            for (int i = 0; i < 3; i++)     // fins
            {
                // Rotating both the offset and the box by the same yaw puts the three fins 120°
                // apart round the shaft.
                Quaternion r = Quaternion.Euler(0f, i*120f, 0f);
                MC_ModelKit.Part(root, MC_ModelKit.Box(r*new Vector3(0f,0.12f,0.04f), new Vector3(0.008f,0.14f,0.06f), r), iron, false);
            }
        }

        // 17 - DRAGON SLAYER. An oversized slab blade with a polished flat,
        // spikes along one face, two dark grooves, a guard, a long grip and
        // a pommel.
        static void DragonSlayer(Transform root, Color c2)
        {
            Color blade = new Color(0.42f, 0.42f, 0.47f);
            MC_ModelKit.Part(root, MC_ModelKit.Cleaver(0.20f, 1.00f, 0.07f, 0.022f), blade, false);          // whole tapered slab
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.22f, 0.99f, 0.073f, 0.004f, 0f, false, true), new Color(0.78f,0.80f,0.85f), false); // polished flat
            float[] zy = new float[]{0.36f,0.50f,0.63f,0.80f};
            for (int i = 0; i < zy.Length; i++)   // spikes along the blade
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,zy[i],0.075f), new Vector3(0.05f,0.035f,0.022f)), dark, false);
            // grooves in the flats
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.012f,0.55f,0.010f), new Vector3(0.004f,0.32f,0.07f)), new Color(0.30f,0.10f,0.08f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.012f,0.40f,-0.020f), new Vector3(0.004f,0.20f,0.05f)), new Color(0.30f,0.10f,0.08f), false);
            // guard
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.195f,0f), new Vector3(0.030f,0.035f,0.17f)), dark, false);
            // grip
            MC_ModelKit.Handle(root, 0.02f, 0.18f, 0.020f, dark, c2);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f,0.005f,0f), 0.035f, 6), iron, false);    // pommel
        }

        // 18 - EXCALIBUR. A bright blade with a glowing core and a glowing
        // centre bar, a gold crossguard with two angled gold wings and two
        // glowing gems, a blue grip and a gold pommel.
        static void Excalibur(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.22f, 1.00f, 0.046f, 0.010f, 0f, true, false), new Color(0.88f,0.92f,1.00f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.23f, 0.995f, 0.048f, 0.004f, 0f, true, true), c1, true);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.6f,0f), new Vector3(0.016f,0.7f,0.012f)), c2, true);
            // crossguard
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.26f,0f), new Vector3(0.012f,0.03f,0.10f)), gold, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.42f,0f), new Vector3(0.012f,0.012f,0.07f)), gold, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.205f,0f), new Vector3(0.024f,0.032f,0.30f)), gold, false);
            // wings: each a small gold slab rotated up, with a glowing gem at the guard
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.24f,0.13f), new Vector3(0.020f,0.07f,0.03f), Quaternion.Euler(28f,0,0)), gold, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.24f,-0.13f), new Vector3(0.020f,0.07f,0.03f), Quaternion.Euler(-28f,0,0)), gold, false);
            // The two gems sit on opposite faces of the guard, at x ±0.012.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0.012f,0.205f,0f), 0.026f, 5), c2, true);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(-0.012f,0.205f,0f), 0.026f, 5), c2, true);
            // grip in blue leather, gold pommel
            MC_ModelKit.Handle(root, 0.020f, 0.19f, 0.020f, new Color(0.10f,0.20f,0.60f), gold);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f,0.005f,0f), 0.040f, 6), gold, false);
        }

        // 19 - MURASAME. A dark katana blade with a glowing edge and glowing
        // veins alternating along both faces, a ring guard with a glowing
        // inner ring, a red-wrapped grip and a glowing pommel.
        static void Murasame(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.17f, 1.00f, 0.030f, 0.008f, 0.05f, true, false), new Color(0.09f,0.07f,0.11f), false); // blade
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.18f, 0.995f, 0.032f, 0.003f, 0.05f, true, true), c1, true);   // glow
            float[] z1 = new float[]{0.26f,0.38f,0.50f,0.62f,0.74f,0.85f};
            for (int i = 0; i < z1.Length; i++)
            {
                // Veins alternate sides: s flips between +0.008 and -0.008 in z, and the tilt
                // between +28° and -28°. The far face (x -0.0085) takes -s and sits 0.04 higher,
                // so the two faces never line up.
                float s = (i%2==0 ? 1f : -1f) * 0.008f;
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.0085f,z1[i],s), new Vector3(0.004f,0.075f,0.006f), Quaternion.Euler((i%2==0?1f:-1f)*28f, 0f, 0f)), c1, true);
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.0085f,z1[i]+0.04f,-s), new Vector3(0.004f,0.06f,0.006f), Quaternion.Euler((i%2==0?1f:-1f)*28f, 0f, 0f)), c1, true);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.165f, 0.052f, 0.011f), new Color(0.2f,0.17f,0.1f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.165f, 0.036f, 0.013f), c1, true);
            MC_ModelKit.Handle(root, 0.0f, 0.16f, 0.018f, c2, new Color(0.45f,0.04f,0.08f));
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f,-0.004f,0f), 0.030f, 5), c1, true);
        }

        // 20 - CHAINSAW ARM. A forearm block, a wider motor housing with two
        // dark panels, a pipe along the back, a side strap with a red light,
        // and the running saw on top.
        static void ChainsawArm(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.12f,0f), new Vector3(0.17f,0.24f,0.17f)), iron, false);   // forearm
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.30f,0f), new Vector3(0.21f,0.16f,0.21f)), c1, false);     // motor housing
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f,0.30f,0.11f), new Vector3(0.12f,0.10f,0.012f)), dark, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.11f,0.30f,0f), new Vector3(0.012f,0.10f,0.12f)), dark, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Shifted(MC_ModelKit.Cyl(0.022f, 0.022f, 0.30f, 0.44f, 8), new Vector3(-0.075f,0f,-0.06f)), iron, false); // pipe
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.11f,0.22f,0f), new Vector3(0.02f,0.20f,0.012f)), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.11f,0.11f,0f), new Vector3(0.03f,0.04f,0.05f)), new Color(0.85f,0.1f,0.1f), false); // red light
            BuildSaw(root, 0.38f, 0.64f, c1);
        }

        // A saw bar with a rail and 24 teeth that MC_W4SawBelt runs round
        // the bar. Returns the saw's root.
        public static Transform BuildSaw(Transform parent, float y0, float length, Color c1)
        {
            GameObject sawGo = new GameObject("MC_Saw");
            sawGo.transform.SetParent(parent, false);
            sawGo.transform.localPosition = new Vector3(0f, y0, 0f);
            // This is the tooth loop's centre-line offset. The bar's z size is half*1.6, less than
            // the 2*half between the loop's two legs.
            float half = 0.036f;
            At(sawGo.transform, MC_ModelKit.Box(new Vector3(0f, length*0.5f, 0f), new Vector3(0.026f, length, half*1.6f)), new Color(0.2f,0.2f,0.23f), false, Vector3.zero, Quaternion.identity); // bar
            At(sawGo.transform, MC_ModelKit.Box(new Vector3(0.014f, length*0.5f, 0f), new Vector3(0.006f, length*0.9f, 0.03f)), steel, false, Vector3.zero, Quaternion.identity); // drive link rail
            // One mesh is shared by all 24 shoes.
            Mesh shoe = MC_ModelKit.Box(Vector3.zero, new Vector3(0.05f,0.032f,0.026f));
            // An even count keeps the alternating colours unbroken where the loop closes.
            const int shoes = 24;
            Transform[] links = new Transform[shoes];
            for (int i = 0; i < shoes; i++)
                links[i] = At(sawGo.transform, shoe, i%2==0 ? new Color(0.85f,0.87f,0.9f) : c1, false, Vector3.zero, Quaternion.identity);
            // Fields are assigned right after AddComponent. The belt reads them only in
            // LateUpdate, so they are in place before first use.
            MC_W4SawBelt belt = sawGo.AddComponent<MC_W4SawBelt>();
            belt.teeth = links; belt.length = length; belt.half = half;
            return sawGo.transform;
        }

        // Thrown weapon shapes. One hidden template per style is built on
        // first use and instantiated afterwards.
        public static GameObject GateWeapon(int type, Color glow)
        {
            // Out-of-range types fold to the nearest end: negatives give the sword (0), and
            // anything above 5 gives the mace.
            type = Mathf.Clamp(type, 0, gateTemplates.Length - 1);
            // glow is used only when a type's template is first built. Later calls for that type
            // keep the first colour.
            if (gateTemplates[type] == null)
            {
                GameObject t = new GameObject("MC_GateWeapon" + type);
                // This keeps the template out of the hierarchy and out of saved scenes. It stays
                // inactive so it never renders.
                t.hideFlags = HideFlags.HideAndDontSave;
                BuildGate(type, t.transform, glow);
                t.SetActive(false);
                gateTemplates[type] = t;
            }
            // Instantiate copies the inactive state and appends "(Clone)" to the name, hence the
            // three lines after.
            GameObject go = UnityEngine.Object.Instantiate(gateTemplates[type]);
            go.hideFlags = 0;
            go.name = "MC_GateWeapon";
            go.SetActive(true);
            return go;
        }
        /// <summary>
        /// There are six slots, one per style in BuildGate; the clamp in GateWeapon depends on this
        /// length.
        /// </summary>
        static readonly GameObject[] gateTemplates = new GameObject[6];
        static void BuildGate(int type, Transform r, Color glow)
        {
            // These locals shadow the class's steel and dark with gold tones, so every thrown
            // shape uses them instead of the shared colours.
            Color steel = new Color(0.95f,0.88f,0.60f), dark = new Color(0.98f,0.80f,0.30f);
            if (type == 0)          // long sword, point leads
            {
                MC_ModelKit.Part(r, MC_ModelKit.Blade(0.30f, 1.05f, 0.070f, 0.014f, 0f, true,  false), steel, false);
                MC_ModelKit.Part(r, MC_ModelKit.Blade(0.31f, 1.04f, 0.072f, 0.005f, 0f, true,  true ), glow, true);
                MC_ModelKit.Part(r, MC_ModelKit.Box(new Vector3(0f,0.28f,0f), new Vector3(0.030f,0.040f,0.30f)), dark, false);
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.025f,0.025f,0f,0.27f,8), dark, false);
                MC_ModelKit.Part(r, MC_Weapons2Model.Ball(new Vector3(0f,0f,0f),0.05f,5), dark, false);
            }
            else if (type == 1)     // glaive
            {
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.020f,0.020f,0f,1.10f,8), dark, false);
                MC_ModelKit.Part(r, MC_ModelKit.Blade(1.05f, 1.55f, 0.070f, 0.016f, 0f, true,  false), steel, false);
                MC_ModelKit.Part(r, MC_ModelKit.Blade(1.06f, 1.54f, 0.072f, 0.005f, 0f, true,  true ), glow, true);
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.035f,0.035f,1.02f,1.08f,8), dark, false);
            }
            else if (type == 2)     // axe-headed pole
            {
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.022f,0.022f,0f,1.15f,8), dark, false);
                MC_ModelKit.Part(r, MC_Weapons2Model.Turned(MC_ModelKit.Blade(0.02f,0.5f,0.16f,0.02f,0.18f,false,false),90f,new Vector3(0,0.85f,0)), steel, false);
                MC_ModelKit.Part(r, MC_Weapons2Model.Turned(MC_ModelKit.Blade(0.03f,0.49f,0.165f,0.006f,0.18f,false,true),90f,new Vector3(0,0.85f,0)), glow, true);
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.030f,0.001f,1.15f,1.3f,8), dark, false);
            }
            else if (type == 3)     // spear
            {
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.020f,0.020f,0f,1.20f,8), dark, false);
                MC_ModelKit.Part(r, MC_ModelKit.Blade(1.15f, 1.70f, 0.060f, 0.012f, 0.10f, true,  false), steel, false);
                MC_ModelKit.Part(r, MC_ModelKit.Blade(1.16f, 1.69f, 0.062f, 0.004f, 0.10f, true,  true ), glow, true);
                MC_ModelKit.Part(r, MC_ModelKit.Ring(1.14f, 0.04f, 0.015f), dark, false);
            }
            else if (type == 4)     // kunai
            {
                MC_ModelKit.Part(r, MC_ModelKit.Blade(0.15f, 0.60f, 0.040f, 0.010f, 0.05f, true,  false), steel, false);
                MC_ModelKit.Part(r, MC_ModelKit.Blade(0.16f, 0.59f, 0.042f, 0.004f, 0.05f, true,  true ), glow, true);
                MC_ModelKit.Part(r, MC_ModelKit.Box(new Vector3(0f,0.14f,0f), new Vector3(0.020f,0.020f,0.16f)), dark, false);
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.018f,0.018f,0f,0.14f,8), dark, false);
            }
            else                    // mace: stem under a flanged head
            {
                // This branch is reached for type 5; the clamp in GateWeapon keeps other values
                // out.
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.022f,0.022f,0f,1.0f,8), dark, false);
                MC_ModelKit.Part(r, MC_Weapons2Model.Ball(new Vector3(0,1.08f,0),0.11f,6), dark, false);
                for (int i = 0; i < 4; i++)
                {
                    Quaternion q = Quaternion.Euler(0f, i*90f, 0f);
                    MC_ModelKit.Part(r, MC_ModelKit.Box(q*new Vector3(0,1.08f,0.13f), new Vector3(0.04f,0.10f,0.06f), q), steel, false);
                }
                MC_ModelKit.Part(r, MC_ModelKit.Cyl(0.030f,0.001f,1.19f,1.3f,8), glow, true);
            }
        }
    }
    /// <summary>
    /// Moves each tooth round a stadium-shaped loop: two straight legs along local y at z = ±half,
    /// joined by half-circle caps of radius half. Lengths are in the saw root's local units, and
    /// speed is in those units per second.
    /// </summary>
    public class MC_W4SawBelt : UnityEngine.MonoBehaviour
    {
        public Transform[] teeth;
        public float length = 0.6f, half = 0.036f, speed = 1.2f;   // half: centre-line to tooth
        float phase;
        void LateUpdate()
        {
            // This also guards the division by teeth.Length below.
            if (teeth == null || teeth.Length == 0) return;
            phase += speed * Time.deltaTime;
            // The loop spans y 0..length, so each leg is length minus both cap radii. The 0.01
            // floor keeps the period positive when length is at most twice half; the caps then no
            // longer meet the legs exactly.
            float straight = Mathf.Max(0.01f, length - 2f*half);
            // Each cap is half a circle of radius half. With BuildSaw's arm values (length 0.64,
            // half 0.036), straight is 0.568, cap is about 0.113 and period about 1.362. The 24
            // teeth then sit about 0.057 apart, and one lap at speed 1.2 takes about 1.14 s.
            float cap = Mathf.PI * half;
            float period = 2f*straight + 2f*cap;
            // Wrapping phase every frame keeps it small, so float precision does not drift over a
            // long run.
            phase = Mathf.Repeat(phase, period);
            for (int i = 0; i < teeth.Length; i++)
            {
                Transform t = teeth[i];
                // Unity's overloaded == also treats destroyed teeth as null, so a removed tooth is
                // skipped rather than throwing.
                if (t == null) continue;
                // Each tooth is offset by an equal share of the period, so spacing stays even
                // whatever the count.
                float d = Mathf.Repeat(phase + i*period/teeth.Length, period);
                // tan and outward hold (y, z) pairs. Their x is the local y component and their y
                // the local z component, as the LookRotation below unpacks them.
                float y, off; Vector2 tan, outward;
                // On the caps, a is arc length over radius, so it runs from 0 to π. At both ends
                // the position, tangent and outward match the adjoining legs, so teeth pass from
                // leg to cap without a jump.
                if (d < straight)           // right leg, going up
                { y = half + d; off = half; tan = new Vector2(1,0); outward = new Vector2(0,1); }
                else if (d < straight+cap)  // tip cap
                { float a = (d-straight)/half; y = length-half + half*Mathf.Sin(a); off = half*Mathf.Cos(a); tan = new Vector2(Mathf.Cos(a),-Mathf.Sin(a)); outward = new Vector2(Mathf.Sin(a),Mathf.Cos(a)); }
                else if (d < 2*straight+cap) // left leg, coming down
                { y = length-half-(d-straight-cap); off = -half; tan = new Vector2(-1,0); outward = new Vector2(0,-1); }
                else                         // root cap
                { float a = (d-2*straight-cap)/half; y = half-half*Mathf.Sin(a); off = -half*Mathf.Cos(a); tan = new Vector2(-Mathf.Cos(a),Mathf.Sin(a)); outward = new Vector2(-Mathf.Sin(a),-Mathf.Cos(a)); }
                t.localPosition = new Vector3(0f, y, off);
                // Forward follows the direction of travel and up points away from the bar, so each
                // tooth's local z runs along the chain and its local y points outward.
                t.localRotation = Quaternion.LookRotation(new Vector3(0f,tan.x,tan.y), new Vector3(0f,outward.x,outward.y));
            }
        }
    }
}
