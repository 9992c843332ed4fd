using UnityEngine;

namespace GarneNo
{
    // Shared effects for the Weapons Pack 4 pylons. The cel look (chain links, outlined seal,
    // flat gates, smoke puffs, streak sparks, comic blast) is used when the family is set to
    // Cel, and the realistic look is the fallback.
    public static class MC_Weapons4Fx
    {
        private const MC_FxStyle.Family Fam = MC_FxStyle.Family.Weapons4;

        /// <summary>
        /// Read on every call, so a style change applies to the next effect spawned.
        /// </summary>
        public static bool Cel
        {
            get { return MC_FxStyle.IsCel(Fam); }
        }

        public static readonly Color Gold = new Color(1f, 0.8f, 0.28f);

        private static Texture2D chainTex;
        private static MaterialPropertyBlock chainBlock;

        // Chain-link texture: a ring link and a rung, tiled along the line. Pixels outside the
        // links stay transparent so the background shows through every link gap.
        private static Texture2D ChainTexture
        {
            get
            {
                if (chainTex == null)
                {
                    // Mipmaps are on, so Apply(true) below rebuilds them from the drawn pixels.
                    // HideAndDontSave keeps the texture out of the hierarchy and out of saved
                    // scenes. Unity's null check also catches a destroyed texture, which is then
                    // rebuilt here.
                    chainTex = new Texture2D(64, 16, TextureFormat.RGBA32, true);
                    chainTex.wrapMode = TextureWrapMode.Repeat;
                    chainTex.hideFlags = HideFlags.HideAndDontSave;
                    Color32[] px = new Color32[64 * 16];
                    for (int y = 0; y < 16; y++)
                    {
                        for (int x = 0; x < 64; x++)
                        {
                            // Samples at pixel centres, so row 0 gives v = 0.03125 and row 15
                            // gives v = 0.96875.
                            float v = (y + 0.5f) / 16f;
                            Color32 p = new Color32(0, 0, 0, 0);
                            if (x < 32)
                            {
                                // Ring link: a band along the texture's x, tiled along the run.
                                float dx = ((x + 0.5f) / 32f - 0.5f) / 0.47f;
                                float dy = (v - 0.5f) / 0.44f;
                                float d = Mathf.Sqrt(dx * dx + dy * dy);
                                if (d >= 0.58f && d <= 1f)
                                {
                                    // The band from 0.58 to 1 is the link. Its inner and outer
                                    // edges are near-black outline, and its middle is white so the
                                    // line's vertex colour tints it while the outline stays dark.
                                    p = (d < 0.68f || d > 0.9f)
                                        ? new Color32(14, 12, 10, 255) : new Color32(255, 255, 255, 255);
                                }
                            }
                            else
                            {
                                // Rung: a bar across the run, forming a chain-link middle.
                                float across = Mathf.Abs((x - 32 + 0.5f) / 32f - 0.5f) / 0.3f;
                                float along = Mathf.Abs(v - 0.5f) / 0.2f;
                                if (across <= 1f && along <= 1f)
                                {
                                    p = (across > 0.82f || along > 0.72f)
                                        ? new Color32(14, 12, 10, 255) : new Color32(255, 255, 255, 255);
                                }
                            }
                            // Row-major from the bottom row, the order SetPixels32 expects for a
                            // 64x16 texture (1024 entries).
                            px[y * 64 + x] = p;
                        }
                    }
                    chainTex.SetPixels32(px);
                    chainTex.Apply(true);
                }
                return chainTex;
            }
        }

        // Give a line renderer the chain skin: the link texture tiled along the run and the
        // chain's own colour through.
        public static void ChainSkin(LineRenderer lr, Color colour, float width)
        {
            // A null renderer is ignored silently.
            if (lr == null)
            {
                return;
            }
            lr.sharedMaterial = MC_FxPlus.Mat(ChainTexture, !Cel);
            lr.textureMode = LineTextureMode.Tile;
            lr.widthMultiplier = width;
            // No extra vertices at ends and bends, so the line keeps square ends and corners.
            lr.numCapVertices = 0;
            lr.numCornerVertices = 0;
            lr.startColor = colour;
            lr.endColor = colour;
            // One block is shared by every chain; each call overwrites its tiling before applying
            // it.
            if (chainBlock == null)
            {
                chainBlock = new MaterialPropertyBlock();
            }
            // Tiling scales inversely with the width so the links keep their proportions.
            chainBlock.SetVector("_MainTex_ST", new Vector4(1f / (width * 4f), 1f, 0f, 0f));
            lr.SetPropertyBlock(chainBlock);
        }

        // RUNE SEAL: cel gets the portal disc, realistic keeps a double spinning rune ring.
        public static void Seal(Vector3 ground, Color col, float radius, float life)
        {
            if (Cel)
            {
                // The cel seal ignores life and uses the portal at 1.1x the radius.
                MC_FxStyle.Portal(ground, col, radius * 1.1f, Fam);
                return;
            }

            // Lifted off the ground so the disc doesn't flicker against it. The ring sits a
            // further 0.01 up for the same reason.
            Vector3 gy = ground + Vector3.up * 0.06f;
            MC_FxAnim disc = MC_FxPlus.Piece("MC_W4Seal", MC_FxPlus.Quad,
                MC_FxPlus.HexTex, col, gy, Quaternion.Euler(90f, 0f, 0f), life);
            // With radius 1 the disc grows from 1.2 to 2. The ring grows from 1.4 to 1.7 and spins
            // the other way.
            disc.from = Vector3.one * radius * 1.2f;
            disc.to = Vector3.one * radius * 2f;
            disc.inFrac = 0.12f; disc.outFrac = 0.35f; disc.spin = 35f;

            MC_FxAnim seal = MC_FxPlus.Piece("MC_W4SealRing", MC_FxPlus.Quad,
                MC_FxPlus.RingTex, MC_FxPlus.Hot(col, 0.4f), gy + Vector3.up * 0.01f,
                Quaternion.Euler(90f, 0f, 0f), life);
            seal.from = Vector3.one * radius * 1.4f;
            seal.to = Vector3.one * radius * 1.7f;
            seal.inFrac = 0.12f; seal.outFrac = 0.35f; seal.spin = -55f;
            // The glow runs in both looks' realistic path only, at 2.4x the radius.
            MC_FxPlus.GroundGlow(null, ground, col, radius * 2.4f, life);
        }

        // THE GATE: a flat rune vortex torn into the world - the glow disc + growing ring +
        // rune hex, with a cel impact on top when Cel is on.
        public static void Gate(Vector3 pos, Vector3 normal, Color col, float size, float life)
        {
            // The quads face along the normal, so the gate lies flat against the surface that was
            // hit.
            Quaternion rot = Quaternion.LookRotation(normal);
            Color hot = MC_FxPlus.Hot(col, 0.5f);

            MC_FxAnim glow = MC_FxPlus.Piece("MC_W4Gate", MC_FxPlus.Quad,
                MC_FxPlus.GlowTex, col, pos, rot, life);
            // With size 1 the glow grows 0.4 to 2.4, the ring 0.5 to 2.6 and the runes 0.6 to 3.
            glow.from = Vector3.one * size * 0.4f; glow.to = Vector3.one * size * 2.4f;
            glow.inFrac = 0.12f; glow.outFrac = 0.3f;
            glow.pulse = 0.3f; glow.pulseSpeed = 9f;

            MC_FxAnim ring = MC_FxPlus.Piece("MC_W4GateRing", MC_FxPlus.Quad,
                MC_FxPlus.RingTex, hot, pos, rot, life);
            ring.from = Vector3.one * size * 0.5f; ring.to = Vector3.one * size * 2.6f;
            ring.inFrac = 0.1f; ring.outFrac = 0.3f;

            // The rune hex rides a hair above the disc so its strokes read against it.
            MC_FxAnim runes = MC_FxPlus.Piece("MC_W4GateRunes", MC_FxPlus.Quad,
                MC_FxPlus.HexTex, col, pos + normal * 0.02f, rot, life);
            runes.from = Vector3.one * size * 0.6f; runes.to = Vector3.one * size * 3f;
            runes.inFrac = 0.1f; runes.outFrac = 0.3f;
            runes.uvScroll = new Vector2(0.15f, 0f);

            // This ring has its own fixed 0.7 duration, whatever life is.
            MC_FxRework.Ring(pos, normal, hot, size * 0.5f, size * 2f, 0.7f);
            if (Cel)
            {
                MC_FxStyle.Impact(pos, col, size * 0.7f, normal, Fam);
            }
        }

        // A ripple that outruns the growing disc.
        public static void GateRipple(Vector3 pos, Vector3 normal, Color col, float size)
        {
            MC_FxRework.Ring(pos, normal, MC_FxPlus.Hot(col, 0.4f),
                size * 0.5f, size * 2.2f, 0.55f);
        }

        // WHITE SMOKE: cel gets pale flat puffs that grow; realistic keeps a wide pale cloud.
        public static void Gas(Vector3 at, float size)
        {
            if (Cel)
            {
                MC_FxStyle.Smoke(at, new Color(0.92f, 0.94f, 0.96f), 0.5f, size, Fam);
            }
            else
            {
                MC_Vfx.Burst(at, new Color(0.88f, 0.9f, 0.93f, 0.7f), 3, 2.2f, size, 0.55f, -0.15f, 0.05f);
            }
        }

        // RENDING SPARKS: jagged streaks.
        public static void Sparks(Vector3 at, int count, float speed)
        {
            MC_FxPlus.Streaks(at, new Color(1f, 0.85f, 0.45f), count, speed, 0.35f, 0.06f, 1f);
        }

        // Red blood each layer of the rending.
        public static void Blood(Vector3 at, Vector3 dir)
        {
            Color blood = new Color(0.75f, 0.04f, 0.05f);
            MC_Vfx.Burst(at, blood, 9, 6f, 0.2f, 0.55f, 1.2f, 0.12f);
            MC_FxPlus.Streaks(at + dir * 0.15f, blood, 5, 8f, 0.4f, 0.06f, 1.5f);
        }

        // Burst with smoke at the boss, through the MC_FxStyle family.
        public static void Blast(Vector3 at, float radius, Color col)
        {
            // Core plus a ground shockwave.
            MC_FxStyle.Burst(at, col, radius * 0.45f, Fam);
            MC_FxStyle.Shockwave(MC_PFx.Ground(at), col, radius, 0.5f, Fam);
            if (!Cel)
            {
                MC_FxRework.Smoke(at + Vector3.up * 0.4f,
                    new Color(0.12f, 0.1f, 0.1f, 0.9f), 1.8f, radius * 0.3f, 40f);
                MC_Vfx.Flash(at, col, radius * 2f, 6f, 0.3f);
            }
            else
            {
                // Only the quieter dark cloud rides along with the cel burst.
                MC_FxStyle.Smoke(at + Vector3.up * 0.5f, new Color(0.2f, 0.18f, 0.18f),
                    1.2f, radius * 0.4f, Fam);
            }
        }

        // GOLD IMPACT: a bright burst + a sharp ground ripple where the Pillar planted -
        // the cel build gets a chunky impact, the realistic build the glow + ring.
        public static void GoldImpact(Vector3 at, Color col)
        {
            if (Cel)
            {
                MC_FxStyle.Impact(at, col, 0.9f, Vector3.up, Fam);
                MC_FxStyle.Shockwave(MC_PFx.Ground(at), col, 1.8f, 0.3f, Fam);
            }
            else
            {
                // Glow, fleck burst and a ground ripple.
                MC_FxPlus.Glow(at + Vector3.up * 0.2f, col, 1.8f, 0.3f, true);
                MC_Vfx.Burst(at + Vector3.up * 0.1f, col, 7, 5f, 0.18f, 0.5f, 0.5f, 0.1f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, 1.6f, col, 0.3f);
            }
        }

        // A beam in the pylon's chosen style: the cel beam when Weapons4 is on Cel, the
        // realistic laser otherwise. Drop-in for MC_BeamLook; either way Fade ends it cleanly.
        public sealed class Beam
        {
            private readonly MC_BeamLook look;
            private readonly MC_CelBeam cel;

            /// <summary>
            /// The look is chosen once here. Exactly one of cel and look is set, so a style change
            /// doesn't switch a live beam.
            /// </summary>
            public Beam(Color col, float width)
            {
                cel = MC_FxStyle.Beam(col, width, Fam);
                if (cel == null)
                {
                    look = new MC_BeamLook(col, width);
                }
            }

            public void Tick(Vector3 a, Vector3 b, float widthMul)
            {
                if (cel != null)
                {
                    cel.Tick(a, b, widthMul);
                }
                else
                {
                    look.Tick(a, b, widthMul);
                }
            }

            public void Fade(float k)
            {
                if (cel != null)
                {
                    cel.Fade(k);
                }
                else
                {
                    look.Fade(k);
                }
            }

            public void Done()
            {
                if (cel != null)
                {
                    cel.Done();
                }
                else
                {
                    look.Done();
                }
            }
        }
    }
}
