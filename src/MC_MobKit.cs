// The pack's own Mob Psycho kit pieces (written here because they work on MC_AbilityCtx, a type of
// the pack): the psychic colour and holo texture, the kit's effects (rainbow bolts, watercolour
// clouds, rocks, backdrops, holo panels and aura, silhouette), and the moves it handles — Psychic
// Slam, ???% and Psychic Barrier — with their options and the classic-meter check of Mob 100%.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static class MC_MobKit
    {
        /// <summary>Mob's psychic colour.</summary>
        public static readonly Color Psychic = new Color(0.72f, 0.88f, 1f);

        static Texture2D holo;
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>Soft scan lines, the look of psychic panels and domes.</summary>
        public static Texture2D Holo
        {
            get
            {
                return holo ?? (holo = MC_FxPlus.Make(64, 64,
                    (u, v) => (0.55f + 0.45f * Mathf.Sin(v * Mathf.PI * 24f)) * Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 1.6f),
                    TextureWrapMode.Repeat));
            }
        }

        // ---------- effects ----------

        /// <summary>A short bolt that runs through the colours of the rainbow.</summary>
        public static void RainbowBolt(Vector3 from, Vector3 to, float width = 0.06f)
        {
            Color col = Color.HSVToRGB(Random.value, 0.6f, 1f);
            MC_Vfx.Lightning(from, to, col, width, 0.15f, 6, Vector3.Distance(from, to) * 0.1f);
        }

        /// <summary>A soft cloud of drifting colour blobs.</summary>
        public static void Watercolour(Vector3 at, float radius, float secs)
        {
            for (int i = 0; i < 6; i++)
            {
                Color col = Color.HSVToRGB((i / 6f + Random.value * 0.1f) % 1f, 0.45f, 1f);
                col.a = 0.35f;
                var blob = MC_FxPlus.Piece("MC_Watercolour", MC_Stands.Sphere, MC_FxPlus.GlowTex, col,
                    at + Random.insideUnitSphere * radius * 0.5f, Quaternion.identity, secs);
                blob.from = Vector3.one * radius * 0.3f;
                blob.to = Vector3.one * radius * 0.8f;
            }
        }

        /// <summary>A rock torn loose by psychic power, rimmed in its colour; the caller owns it.</summary>
        public static GameObject Rock(Vector3 at, float size, Color col)
        {
            var rock = MC_Rocks.Make(at, size);
            MC_Rocks.Rim(rock, col);
            return rock;
        }

        /// <summary>A wide dim backdrop behind a psychic storm.</summary>
        public static void Backdrop(Vector3 at, float radius, float secs)
        {
            var dome = MC_FxPlus.Piece("MC_MobBackdrop", MC_FxPlus.SkyDome, Holo, new Color(0.1f, 0.05f, 0.15f, 0.5f), at, Quaternion.identity, secs);
            dome.from = dome.to = Vector3.one * radius * 2f;
            dome.inFrac = 0.15f;
            dome.outFrac = 0.25f;
        }

        /// <summary>Psychic panels circling a unit; they follow it and are gone after life.</summary>
        public static List<MC_FxAnim> HoloPanels(DataHandler d, float size, float life)
        {
            var list = new List<MC_FxAnim>();
            if (!MC_PFx.Alive(d)) return list;
            for (int i = 0; i < 4; i++)
            {
                Vector3 off = Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * size * 1.2f + Vector3.up * 0.5f;
                var p = MC_FxPlus.Piece("MC_HoloPanel", MC_FxPlus.Quad, Holo, new Color(Psychic.r, Psychic.g, Psychic.b, 0.4f),
                    d.mainRig.position + off, Quaternion.LookRotation(off), life);
                p.follow = d.mainRig.transform;
                p.offset = off;
                p.from = p.to = new Vector3(size, size * 1.4f, 1f);
                list.Add(p);
            }
            return list;
        }

        public static void HoloAura(DataHandler d, float secs, float size)
        {
            if (!MC_PFx.Alive(d)) return;
            var a = MC_FxPlus.Piece("MC_HoloAura", MC_Stands.Capsule, Holo, new Color(Psychic.r, Psychic.g, Psychic.b, 0.25f),
                d.mainRig.position, Quaternion.identity, secs);
            a.follow = d.mainRig.transform;
            a.from = a.to = new Vector3(size, size * 1.3f, size);
            a.uvScroll = new Vector2(0f, 0.5f);
        }

        /// <summary>A dark outline copy of the unit that follows it for some seconds.</summary>
        public static void Silhouette(DataHandler d, float secs)
        {
            if (!MC_PFx.Alive(d)) return;
            MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(0f, 0f, 0f, 0.6f), secs);
            MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, Color.black, secs, 0.7f));
        }

        // ---------- moves ----------

        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            reg["Mob 100%"] = new[] { MC_AbilityOptions.O("t1", "Classic meter", false, "The old 100% meter instead of the revamped rage stages.") };
            reg["Psychic Slam"] = new[] { MC_AbilityOptions.O("o1", "Lift height (m)", 4f), MC_AbilityOptions.O("o2", "Held up for (s)", 0.8f) };
            reg["???%"] = new[] { MC_AbilityOptions.O("o1", "Damage x when badly hurt", 2f, "Below a third of its health the blast hits this much harder.") };
        }

        /// <summary>True when Mob 100% runs its classic meter: the old entry, or the option set.</summary>
        public static bool IsClassic(MC_AbilityCtx c, string action)
        {
            if (action == "Mob 100% (Classic)") return true;
            return c != null && MC_AbilityOptions.B(c, "Mob 100%", "t1");
        }

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (c == null || a == null || !MC_PFx.Alive(c.data)) return false;
            switch (a.Name)
            {
                case "Psychic Slam": R.StartCoroutine(Slam(c)); return true;
                case "???%": R.StartCoroutine(Unknown(c, false)); return true;
                case "Psychic Barrier": R.StartCoroutine(Barrier(c)); return true;
                default: return false;
            }
        }

        /// <summary>Lifts every foe in the radius, holds them, then slams them down for the damage.</summary>
        public static IEnumerator Slam(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Psychic);
            float r = Mathf.Max(1f, c.radius);
            float lift = Mathf.Max(1f, MC_AbilityOptions.F(c, "Psychic Slam", "o1"));
            float hold = Mathf.Max(0.2f, MC_AbilityOptions.F(c, "Psychic Slam", "o2"));
            Vector3 centre = c.Feet;
            MC_Waves.Ring(centre, r, 0.5f, 0.1f);
            MC_FxPlus.Shockwave(centre, 0.3f, r, new Color(col.r, col.g, col.b, 0.5f), 0.5f);
            List<DataHandler> foes = MC_AnimeKit.Foes(c, centre, r);
            foreach (DataHandler d in foes) MC_UnitOps.Impulse(d, Vector3.up * Mathf.Sqrt(2f * 9.81f * lift));
            float end = Time.time + hold;
            while (Time.time < end)
            {
                foreach (DataHandler d in foes)
                    if (MC_PFx.Alive(d)) MC_PFx.Push(d, Vector3.up * 9.81f);
                yield return null;
            }
            foreach (DataHandler d in foes)
            {
                if (!MC_PFx.Alive(d)) continue;
                MC_UnitOps.Impulse(d, Vector3.down * 20f);
                MC_AnimeKit.Hurt(c, d, c.amount, Vector3.zero);
                MC_Vfx.Crater(MC_PFx.Ground(d.mainRig.position), 0.8f);
            }
            MC_CamShake.Shake(0.3f, 0.4f);
        }

        /// <summary>A psychic bubble: damage taken cut by amount %, no knock-over, shots stopped, foes shoved out.</summary>
        public static IEnumerator Barrier(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Psychic);
            float secs = Mathf.Max(0.5f, c.duration);
            float block = Mathf.Clamp01(c.amount / 100f);
            float r = 1.6f;
            MC_TimedBuff.For(c.data)?.Set("mob_barrier", 1f, 0f, block, secs);
            MC_FxRework.Go(MC_FxPlus.Shield(c.Pos, r, secs, new Color(col.r, col.g, col.b, 0.35f), () => !MC_PFx.Alive(c.data), c.data.mainRig.transform));
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 p = c.Pos;
                foreach (ProjectileHit shot in MC_PQ2.EnemyShots(p, r, c.data.unit.gameObject))
                {
                    MC_FxPlus.Glow(shot.transform.position, col, 0.6f, 0.15f, false);
                    Object.Destroy(shot.gameObject);
                }
                foreach (DataHandler d in MC_AnimeKit.Foes(c, p, r + 0.3f))
                    MC_PFx.Push(d, MC_AnimeKit.Flat(d.mainRig.position - p).normalized * 30f);
                yield return null;
            }
        }

        /// <summary>
        /// ???%: a huge blast around the caster (harder when badly hurt or when boosted), then a
        /// power-up for the duration.
        /// </summary>
        public static IEnumerator Unknown(MC_AbilityCtx c, bool boosted)
        {
            Color col = Color.white;
            float r = Mathf.Max(2f, c.radius);
            float dmg = c.amount;
            if (c.data != null && c.data.health < c.data.maxHealth / 3f) dmg *= Mathf.Max(1f, MC_AbilityOptions.F(c, "???%", "o1"));
            MC_Banner.Show("???%", col);
            MC_InvertSphere.Make(c.Pos, r * 2f, 0.08f, 0.3f);
            yield return new WaitForSeconds(boosted ? 0.6f : 0.3f);
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 p = c.Pos;
            MC_FxRework.BigBang(p, r, Psychic);
            MC_CamShake.Shake(0.5f, 0.6f);
            foreach (DataHandler d in MC_AnimeKit.Foes(c, p, r))
                MC_AnimeKit.Hurt(c, d, dmg, MC_AnimeKit.Flat(d.mainRig.position - p).normalized * 12f, 6f);
            float secs = Mathf.Max(1f, c.duration);
            MC_TimedBuff.For(c.data)?.Set("mob_unknown", 1.3f, boosted ? 1f : 0.5f, 0.3f, secs);
            HoloAura(c.data, secs, 1.2f);
        }
    }
}
