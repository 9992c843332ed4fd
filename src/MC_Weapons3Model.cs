/*
 * Turns a weapon kind name into a set of mesh parts added under a given root transform, mixing
 * MC_ModelKit shapes with a few MC_Weapons2Model ones. Build only dispatches on the name; each
 * private builder then calls MC_ModelKit.Part (and sometimes Handle or Hanging) with positions
 * local to root, mostly with grip pieces near y 0 to 0.2 and blade or head pieces above. Colours
 * come from the caller's c1 and c2 or from fixed read-only shades, and no other state is kept, so
 * each call adds a fresh, independent set of parts. Some builders add named child transforms
 * (MC_Blade, MC_Fins, MC_Seg0 to MC_Seg3) so related parts share a parent.
 */
using UnityEngine;

namespace GarneNo
{
    public static class MC_Weapons3Model
    {
        // Kind-dispatched detail builder for anime-styled weapons: Getsuga cleaver,
        // Senbonzakura, Nichirin swords, Zoro's blades, Gear Glove, Samehada,
        // Kubikiribocho, Hiraishin Kunai, Gunbai, Dragon Gauntlets and the Ruyi Staff.
        public static void Build(string kind, Transform root, Color c1, Color c2)
        {
            // Matching is exact and case-sensitive; an unknown kind falls through every case and
            // adds nothing to root.
            switch (kind)
            {
                case "Getsuga Cleaver": Getsuga(root, c1, c2); break;
                case "Senbonzakura": Senbonzakura(root, c1); break;
                case "Water Nichirin": Nichirin(root, c1, c2, true); break;
                case "Thunder Nichirin": Nichirin(root, c1, c2, false); break;
                // These four names share one builder, which receives kind itself and branches on
                // it.
                case "Santoryu Katana":
                case "Wado Ichimonji":
                case "Sandai Kitetsu":
                case "Enma": Zoro(kind, root, c1, c2); break;
                case "Gear Glove": GearGlove(root, c1, c2); break;
                case "Samehada": Samehada(root, c1, c2); break;
                case "Kubikiribocho": Kubiki(root, c1, c2); break;
                case "Hiraishin Kunai": Kunai(root, c1); break;
                case "Gunbai": Gunbai(root, c1, c2); break;
                case "Dragon Gauntlets": Dragon(root, c1, c2); break;
                case "Ruyi Staff": Ruyi(root, c1, c2); break;
            }
        }

        // ---------- shared pieces ----------

        static readonly Color steel = new Color(0.78f, 0.8f, 0.84f);
        /// <summary>
        /// Fixed shades that do not change with c1 or c2; gold, dark, iron, cloth and leather are
        /// each reused by one or more builders below.
        /// </summary>
        static readonly Color dark = new Color(0.08f, 0.08f, 0.1f);
        static readonly Color iron = new Color(0.3f, 0.3f, 0.34f);
        static readonly Color gold = new Color(0.95f, 0.75f, 0.25f);
        static readonly Color cloth = new Color(0.96f, 0.95f, 0.92f);
        static readonly Color leather = new Color(0.25f, 0.14f, 0.08f);

        /// <summary>
        /// Creates an empty named transform under root. Passing false to SetParent keeps the new
        /// object's local transform, so 'at' ends up as a position relative to root.
        /// </summary>
        static Transform Child(Transform root, string name, Vector3 at)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(root, false); go.transform.localPosition = at; return go.transform;
        }

        // Getsuga: dark cleaver with an ember edge, cloth grip and tasseled cord.
        static void Getsuga(Transform root, Color ember, Color black)
        {
            // Build passes c1 as ember and c2 as black, so the blade body uses its own fixed
            // near-black and only the edge strip, kanji bars and collar follow the caller's
            // colours.
            MC_ModelKit.Part(root, MC_ModelKit.Cleaver(0.2f, 1f, 0.12f, 0.016f), new Color(0.12f, 0.1f, 0.12f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.6f, 0.12f), new Vector3(0.014f, 0.8f, 0.012f), null), ember, true);
            // burning-moon kanji mark: a column of rotated ember bars
            for (int i = 0; i < 5; i++)
            {
                // Five bars stacked 0.14 apart: i = 0..4 gives h = 0.30, 0.44, 0.58, 0.72, 0.86,
                // each tilted 20 degrees about Z on the side opposite the edge strip.
                float h = 0.3f + i * 0.14f;
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, h, -0.034f), new Vector3(0.022f, 0.026f, 0.014f), Quaternion.Euler(0, 0, 20)), ember, true);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.195f, 0.03f), new Vector3(0.026f, 0.03f, 0.16f), null), black, false);
            MC_ModelKit.Handle(root, 0, 0.19f, 0.022f, cloth, new Color(0.85f, 0.83f, 0.8f));
            // tasseled cord
            Transform tassel = MC_ModelKit.Hanging(root, 0f);
            MC_ModelKit.Part(tassel, MC_ModelKit.Box(new Vector3(0, -0.13f, 0), new Vector3(0.004f, 0.26f, 0.03f), null), cloth, false);
            MC_ModelKit.Part(tassel, MC_ModelKit.Box(new Vector3(0, -0.3f, 0.01f), new Vector3(0.004f, 0.12f, 0.024f), null), cloth, false);
        }

        // Senbonzakura: the thousand cherry blossoms of total control.
        static void Senbonzakura(Transform root, Color pink)
        {
            // The two blade layers go under their own MC_Blade child, keeping them separate from
            // the guard and handle that stay on root. Only c1 is used by this builder.
            Transform edge = Child(root, "MC_Blade", Vector3.zero);
            MC_ModelKit.Part(edge, MC_ModelKit.Blade(0.17f, 1f, 0.03f, 0.008f, 0.04f, true, false), new Color(0.93f, 0.9f, 0.94f), false);
            MC_ModelKit.Part(edge, MC_ModelKit.Blade(0.17f, 0.995f, 0.034f, 0.003f, 0.04f, true, true), pink, true);
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.165f, 0.04f, 0.01f), gold, false);   // tsuba: petal ring
            for (int i = 0; i < 6; i++)
            {
                // Six nubs 60 degrees apart on a 0.05 circle at y 0.165, the same height as the
                // ring; for i = 1, a = 60 gives x = sin 60 * 0.05 ≈ 0.043 and z = cos 60 * 0.05 =
                // 0.025. Each box is also turned by a about Y so it faces outward.
                float a = i / 6f * 360f;
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * 0.05f, 0.165f, Mathf.Cos(a * Mathf.Deg2Rad) * 0.05f),
                    new Vector3(0.025f, 0.02f, 0.03f), Quaternion.Euler(0, a, 0)), pink, true);   // petal nubs
            }
            MC_ModelKit.Handle(root, 0, 0.16f, 0.018f, new Color(0.15f, 0.08f, 0.12f), new Color(0.95f, 0.6f, 0.78f));
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0, -0.005f, 0), 0.026f, 6), pink, true);   // pommel petal
        }

        // Nichirin: tinted breathing steel; water = indigo + water-wheel ring, thunder = amber seppa + thunder streaks.
        static void Nichirin(Transform root, Color tone, Color wrap, bool water)
        {
            // The blade body colour is fixed by the water flag; only the thin edge layer and the
            // accent pieces take the caller's tone.
            Color steelTone = water ? new Color(0.1f, 0.26f, 0.42f) : new Color(0.32f, 0.27f, 0.1f);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.17f, 1f, 0.03f, 0.008f, 0.04f, true, false), steelTone, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.17f, 0.995f, 0.034f, 0.004f, 0.04f, true, true), tone, true);
            if (water)
            {
                MC_ModelKit.Part(root, MC_ModelKit.Ring(0.165f, 0.05f, 0.008f), new Color(0.15f, 0.2f, 0.3f), false);
                for (int i = 0; i < 8; i++)   // water-wheel kanji points
                {
                    // Eight points at 45 degree steps on a 0.055 circle at guard height, one step
                    // denser and slightly wider than the Senbonzakura petals.
                    float a = i / 8f * 360f;
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * 0.055f, 0.165f, Mathf.Cos(a * Mathf.Deg2Rad) * 0.055f),
                        new Vector3(0.02f, 0.014f, 0.02f), Quaternion.Euler(0, a, 0)), tone, true);
                }
            }
            else
            {
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.165f, 0), new Vector3(0.12f, 0.016f, 0.12f), null), new Color(0.2f, 0.16f, 0.06f), false);   // seppa
                // Two zigzags mirrored at x = ±0.062, each running from y 0.15 to 0.19 with the
                // same count and width arguments, so they flank the seppa symmetrically.
                MC_ModelKit.Part(root, MC_ModelKit.Zig(new Vector3(0.062f, 0.15f, 0), new Vector3(0.062f, 0.19f, 0), 3, 0.014f), tone, true);   // thunder streak
                MC_ModelKit.Part(root, MC_ModelKit.Zig(new Vector3(-0.062f, 0.15f, 0), new Vector3(-0.062f, 0.19f, 0), 3, 0.014f), tone, true);
            }
            // When the wrap colour's strongest channel is below 0.2 it is swapped for tone; for
            // example wrap (0.1, 0.15, 0.05) has max 0.15, so the handle's second colour becomes
            // tone.
            MC_ModelKit.Handle(root, 0, 0.16f, 0.018f, water ? new Color(0.06f, 0.1f, 0.2f) : new Color(0.1f, 0.08f, 0.03f), wrap.maxColorComponent < 0.2f ? tone : wrap);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0, -0.005f, 0), 0.024f, 6), tone, true);
        }

        // Zoro's swords: Santoryu plain, Wado white-hilt pure white, Sandai cursed black + pin,
        // Enma black with glowing ki streaks.
        static void Zoro(string kind, Transform root, Color tone, Color accent)
        {
            // Build only sends the four Zoro kinds here, so when none of these three flags is set
            // the kind is Santoryu Katana.
            bool wado = kind == "Wado Ichimonji";
            bool sandai = kind == "Sandai Kitetsu";
            bool enma = kind == "Enma";
            // Nested conditional checks Wado, then Sandai, then Enma; Santoryu takes the last,
            // pale steel colour.
            Color bladeCol = wado ? new Color(0.92f, 0.93f, 0.96f) : sandai ? new Color(0.17f, 0.12f, 0.15f) : enma ? new Color(0.06f, 0.05f, 0.07f) : new Color(0.9f, 0.92f, 0.95f);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.17f, 1f, 0.03f, 0.008f, 0.04f, true, false), bladeCol, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.17f, 0.995f, 0.034f, 0.003f, 0.04f, true, true),
                tone, kind != "Wado Ichimonji");   // Wado's edge does not glow
            // Santoryu and Wado share the gold ring and cloth handle and differ only in the
            // handle's second colour.
            if (wado || kind == "Santoryu Katana")
            {
                MC_ModelKit.Part(root, MC_ModelKit.Ring(0.165f, 0.045f, 0.01f), gold, false);
                MC_ModelKit.Handle(root, 0, 0.16f, 0.018f, cloth, wado ? new Color(0.8f, 0.8f, 0.85f) : tone);
            }
            else if (sandai)
            {
                // Sandai replaces the ring with a flat dark guard and adds a tone-coloured ball
                // just above it at y 0.17.
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.165f, 0), new Vector3(0.13f, 0.014f, 0.07f), null), dark, false);
                MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0, 0.17f, 0), 0.022f, 5), tone, true);   // the dark pin
                MC_ModelKit.Handle(root, 0, 0.16f, 0.018f, dark, new Color(0.6f, 0.05f, 0.12f));
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.4f, -0.03f), new Vector3(0.014f, 0.3f, 0.01f), null), tone, true);   // curse kanji
            }
            else
            {
                // This branch is reached only by Enma. Its ki streaks sit at y = 0.30, 0.47, 0.64,
                // 0.81, each tilted 20 degrees about X.
                MC_ModelKit.Part(root, MC_ModelKit.Ring(0.165f, 0.05f, 0.012f), gold, false);
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.165f, 0), new Vector3(0.02f, 0.014f, 0.15f), null), dark, false);
                MC_ModelKit.Handle(root, 0, 0.16f, 0.018f, dark, new Color(0.35f, 0.05f, 0.06f));
                for (int i = 0; i < 4; i++)     // ki streaks up the blade
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.3f + i * 0.17f, -0.02f), new Vector3(0.012f, 0.1f, 0.008f), Quaternion.Euler(20, 0, 0)), tone, true);
            }
            // Every Zoro variant ends with the same gold pommel ball, added after the branch so
            // none of them can skip it.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0, -0.005f, 0), 0.024f, 6), gold, false);
        }

        // Gear Glove: inflated fist, knuckle bulge, cuff band and ridge plates.
        static void GearGlove(Transform root, Color skin, Color band)
        {
            // Build's c1 becomes skin and c2 the cuff band; the knuckle ball uses skin lerped 25%
            // toward white, and the ridge plates use skin lerped 20% toward black, so all shading
            // follows c1.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0, 0.2f, 0), 0.14f, 7), skin, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0, 0.2f, 0.07f), 0.06f, 5), Color.Lerp(skin, Color.white, 0.25f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.075f, 0.085f, 0.02f, 0.1f, 10), skin, false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.092f, 0.092f, 0.05f, 0.09f, 10), band, false);
            // Plates at z = (i - 1) * 0.045, that is -0.045, 0 and 0.045, centred front to back
            // across the top of the fist.
            for (int i = 0; i < 3; i++)   // ridge plates
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.27f, (i - 1) * 0.045f), new Vector3(0.15f, 0.006f, 0.008f), null), Color.Lerp(skin, Color.black, 0.2f), false);
        }

        // Samehada: flat shark-skin sword with scale fins and bandage wraps.
        static void Samehada(Transform root, Color chakra, Color bandage)
        {
            // The body uses this fixed blue-grey; c1 only tints the marked fins and c2 the
            // bandages and handle wrap.
            Color wrap = new Color(0.34f, 0.4f, 0.5f);
            MC_ModelKit.Part(root, MC_ModelKit.Cleaver(0.2f, 1f, 0.1f, 0.03f), wrap, false);   // XL flat body
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.6f, 0.095f), new Vector3(0.016f, 0.8f, 0.012f), null), new Color(0.75f, 0.8f, 0.9f), false);
            // bandage wraps along the body
            for (int i = 0; i < 4; i++)
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.28f + i * 0.2f, 0.03f), new Vector3(0.07f, 0.05f, 0.22f), Quaternion.Euler(0, 0, 0)), bandage, false);
            Transform fins = Child(root, "MC_Fins", Vector3.zero);
            // Nine fins 0.085 apart from y 0.26 up to 0.94. Each gets its own child under MC_Fins
            // so the ±18 degree Z tilt, alternating by parity, applies about the fin's own
            // position. Fins with i % 3 == 0 (i = 0, 3, 6) take the chakra colour and pass true to
            // Part; the others pass false.
            for (int i = 0; i < 9; i++)
            {
                Transform f = Child(fins, "MC_Fin", new Vector3(0, 0.26f + i * 0.085f, 0.09f));
                f.localRotation = Quaternion.Euler(0, 0, i % 2 == 0 ? 18 : -18);
                MC_ModelKit.Part(f, MC_ModelKit.Box(new Vector3(0, 0.03f, 0.03f), new Vector3(0.026f, 0.07f, 0.07f), Quaternion.Euler(35, 0, 0)), i % 3 == 0 ? chakra : new Color(0.55f, 0.62f, 0.75f), i % 3 == 0);   // chakra vein marks
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.195f, 0), new Vector3(0.03f, 0.03f, 0.2f), null), new Color(0.5f, 0.52f, 0.58f), false);
            MC_ModelKit.Handle(root, 0, 0.19f, 0.024f, bandage, new Color(0.7f, 0.7f, 0.68f));
        }

        // Kubikiribocho: broad cleaver built from four segments, the top one with a glowing blood gouge.
        static void Kubiki(Transform root, Color blood, Color steelTone)
        {
            MC_ModelKit.Handle(root, 0, 0.2f, 0.024f, leather, new Color(0.15f, 0.1f, 0.08f));   // big plain grip
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.205f, 0), new Vector3(0.05f, 0.03f, 0.1f), null), iron, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0, -0.005f, 0), 0.03f, 6), iron, false);
            // Four segments of height 0.195 start at y = 0.22, 0.415, 0.61, 0.805, so the top one
            // ends at 1.0. Each box is centred at seg * 0.5 inside its segment child so it spans
            // that child's local 0 to seg.
            float seg = 0.195f;
            for (int i = 0; i < 4; i++)
            {
                // The segment index goes into the child name, giving MC_Seg0 to MC_Seg3.
                Transform sg = Child(root, "MC_Seg" + i, new Vector3(0, 0.22f + i * seg, 0));
                MC_ModelKit.Part(sg, MC_ModelKit.Box(new Vector3(0, seg * 0.5f, 0.12f), new Vector3(0.036f, seg, 0.32f), null), steelTone, false);   // flat back
                MC_ModelKit.Part(sg, MC_ModelKit.Box(new Vector3(0, seg * 0.5f, 0.285f), new Vector3(0.02f, seg, 0.014f), null), new Color(0.92f, 0.94f, 1f), false);   // long edge
                MC_ModelKit.Part(sg, MC_ModelKit.Cyl(0.034f, 0.034f, seg * 0.2f, seg * 0.2f + 0.004f, 8), dark, false);   // pin
                // Every segment gets a gouge in the blood colour, but only the top one (i == 3)
                // passes true as Part's last argument.
                MC_ModelKit.Part(sg, MC_ModelKit.Box(new Vector3(0, seg * 0.5f, 0.12f), new Vector3(0.039f, 0.012f, 0.3f), null), blood, i == 3);   // blood gouge
            }
        }

        // Hiraishin Kunai: short blade, two angled prongs, a glowing seal on the grip.
        static void Kunai(Transform root, Color tone)
        {
            // Two blade layers, dark body and pale edge, both with fixed colours; c1 only tints
            // the seal strip on the grip.
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.3f, 1f, 0.05f, 0.012f, 0f, true, false), new Color(0.2f, 0.2f, 0.24f), false);   // chakra-blackened
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.32f, 0.99f, 0.052f, 0.004f, 0f, true, true), new Color(0.85f, 0.88f, 0.95f), false);
            // The two prongs mirror each other at z = ±0.09 with opposite 28 degree tilts about X.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.38f, 0.09f), new Vector3(0.012f, 0.16f, 0.025f), Quaternion.Euler(-28, 0, 0)), new Color(0.2f, 0.2f, 0.24f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.38f, -0.09f), new Vector3(0.012f, 0.16f, 0.025f), Quaternion.Euler(28, 0, 0)), new Color(0.2f, 0.2f, 0.24f), false);
            // The handle's first argument is 0.04 here, where most builders pass 0.
            MC_ModelKit.Handle(root, 0.04f, 0.3f, 0.02f, dark, new Color(0.45f, 0.45f, 0.5f));
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.02f, 0.04f, 0.008f), new Color(0.5f, 0.5f, 0.55f), false);   // thong ring
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.025f, 0.16f, 0), new Vector3(0.006f, 0.12f, 0.04f), null), tone, true);   // seal glow
        }

        // Gunbai: war fan with a red disc on a pole, iron rim and black centre.
        static void Gunbai(Transform root, Color red, Color blackCol)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.02f, 0.02f, 0f, 0.4f, 8), blackCol, false);   // staff
            MC_ModelKit.Handle(root, 0.04f, 0.28f, 0.022f, blackCol, new Color(0.2f, 0.2f, 0.25f));
            // All disc pieces share this centre at y 0.78. The red annulus passes 0 where the rim
            // and inner ring pass a nonzero third argument.
            Vector3 dc = new Vector3(0, 0.78f, 0);
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(dc, 0.4f, 0f, 0.012f, 28), red, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(dc, 0.42f, 0.37f, 0.02f, 28), iron, false);   // iron rim
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(dc, 0.16f, 0.14f, 0.016f, 20), blackCol, false);   // black inner ring
            for (int i = 0; i < 3; i++)   // three black beads around the centre
            {
                // Three beads 120 degrees apart on a 0.09 circle in the Y-Z plane, pushed 0.014
                // along X. For i = 1, a = 2π/3 gives y = 0.78 - 0.045 = 0.735 and z ≈ 0.078.
                float a = i / 3f * Mathf.PI * 2f;
                Vector3 p = dc + new Vector3(0.014f, Mathf.Cos(a) * 0.09f, Mathf.Sin(a) * 0.09f);
                MC_ModelKit.Part(root, MC_Weapons2Model.Ball(p, 0.03f, 4), blackCol, false);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.395f, 0), new Vector3(0.05f, 0.04f, 0.05f), null), gold, false);   // gold collar
        }

        // Dragon Gauntlets: scaled gauntlet, cream fang plates, flame crest.
        static void Dragon(Transform root, Color flame, Color scales)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.12f, 0), new Vector3(0.19f, 0.26f, 0.19f), null), scales, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.31f, 0.01f), new Vector3(0.22f, 0.15f, 0.22f), null), new Color(0.3f, 0.12f, 0.1f), false);
            // Scale bands sit at y = 0.04, 0.10, 0.16, 0.22 on the front face, each tipped -12
            // degrees about X.
            for (int i = 0; i < 4; i++)   // overlapping scale bands
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.04f + i * 0.06f, 0.1f), new Vector3(0.17f, 0.04f, 0.03f), Quaternion.Euler(-12, 0, 0)), scales, false);
            // i = -1, 0, 1 gives x = -0.07, 0, 0.07 and Z tilts of -15, 0, 15 degrees, so the
            // outer plates lean away from the centre one.
            for (int i = -1; i <= 1; i++)   // cream fang plates jutting up
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(i * 0.07f, 0.41f, 0.09f), new Vector3(0.03f, 0.1f, 0.03f), Quaternion.Euler(25, 0, i * 15)), new Color(0.92f, 0.88f, 0.8f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Zig(new Vector3(0, 0.38f, -0.1f), new Vector3(0, 0.6f, -0.08f), 4, 0.04f), flame, true);   // flame back
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.3f, 0.125f), new Vector3(0.14f, 0.05f, 0.012f), null), flame, true);   // sunk-in flame glyph
            // The side vents are mirrored at x = ±0.105 and, like the other flame pieces, pass
            // true to Part.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.105f, 0.2f, 0), new Vector3(0.012f, 0.18f, 0.1f), null), flame, true);   // lit side vents
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.105f, 0.2f, 0), new Vector3(0.012f, 0.18f, 0.1f), null), flame, true);
        }

        // Ruyi Staff: red core with gold end sleeves and glowing gold grip bands.
        static void Ruyi(Transform root, Color red, Color gold2)
        {
            // Build's c1 colours the core and c2 the sleeves and bands; the shared gold shade is
            // not used here.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.022f, 0.022f, 0.06f, 0.94f, 10), red, false);   // core
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.034f, 0.034f, 0f, 0.08f, 10), gold2, false);   // root sleeve
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.034f, 0.034f, 0.92f, 1f, 10), gold2, false);   // tip sleeve
            for (int i = 0; i < 3; i++)   // grip bands
            {
                // Bands get y = 0.22, 0.50, 0.78 with y + 0.02 as the next argument, and unlike
                // the sleeves they pass true to Part.
                float y = 0.22f + i * 0.28f;
                MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.028f, 0.028f, y, y + 0.02f, 10), gold2, true);
            }
        }
    }
}
