// Stand-in for the core plug-in (garneno.unitcreator): MC_FxStyle, the core's effect style — the
// style families, the cel ramps, the current-family scope that casts run in, the per-ability style
// values, and the styled effects (shockwave, impact, slash ...) that draw classic or cel by family.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public class MC_FxStyle
    {
        /// <summary>Style families. The first ten follow the wind-up families in order (see FromWindup).</summary>
        public enum Family
        {
            Generic, Ki, Jujutsu, Force, Haki, Breathing, Chakra, Psychic, Tech, Heavy,
            Beam, Blast, BraveFencer, Chakra2, Cleave, ComboFinish, Crystal, Cyber, Divine, Energy, Eye, Fire,
            Flame, Flowing, GoldenWillAllMight, Gun, Heroic, HeroAcademia, KiBeam, Knight, Lightning, Line, Look,
            M3, Mage, Magic, Mahito, Melee, Might, Mind, MyPain, Neon, Pack, Plain, SharinganItachi, Sky, Slash,
            Smite, Solid, Spirit, Storm, Summoning, ThreeSwordZoro, Undertale, Utility, Vfx, Void, Weapon, Weapons4
        }

        /// <summary>Colour ramps of the cel look.</summary>
        public enum Ramp { Neutral, Fire, Flame, Ice, DryIceBlue, ChromeFocus, Dark, Nature, Electric, Holy, Poison }

        /// <summary>Restores the previous current family (and classic flag) when disposed.</summary>
        public struct Scope : IDisposable
        {
            readonly bool set;
            readonly Family? previous;
            readonly int previousClassic;

            internal Scope(Family? previous, int previousClassic)
            {
                set = true;
                this.previous = previous;
                this.previousClassic = previousClassic;
            }

            public void Dispose()
            {
                if (!set) return;
                Current = previous;
                classic = previousClassic;
            }
        }

        // ---------- per-ability style values (MC_FxStyleAb.Of) ----------
        public float size = 1f;
        public int impact;          // 0 auto, 1 none, 2 small, 3 big, 4 huge
        public bool hasColour2;
        public Color colour2 = Color.white;
        public string sparkTex;

        public static readonly string[] ParticleNames = { "Auto", "Sparks", "Stars", "Embers", "Glow", "Flames", "Custom texture" };
        public static readonly string[] ImpactNames = { "Auto", "None", "Small", "Big", "Huge" };

        // ---------- the current family ----------

        static BepInEx.Configuration.ConfigEntry<bool> celShaded;

        /// <summary>The core's cel-shaded effects option (off by default).</summary>
        public static bool CelOn
        {
            get
            {
                if (celShaded == null && MC_Cfg.File != null)
                    celShaded = MC_Cfg.File.Bind("Effects", "Cel shaded", false, "Draw effects in the flat cel look where a style family has one.");
                return celShaded != null && celShaded.Value;
            }
        }

        /// <summary>The family of the cast running now, if any.</summary>
        public static Family? Current;

        static int classic;

        public static bool AnyCel { get { return CelOn && classic == 0; } }

        public static bool CelHere { get { return Current.HasValue ? IsCel(Current.Value) : AnyCel; } }

        public static bool IsCel(Family f)
        {
            return AnyCel && f != Family.Plain && f != Family.Utility;
        }

        public static Family FromWindup(int windupFamily)
        {
            return windupFamily >= 0 && windupFamily <= (int)Family.Heavy ? (Family)windupFamily : Family.Generic;
        }

        /// <summary>Makes f the current family until the scope is disposed.</summary>
        public static Scope As(Family f)
        {
            var s = new Scope(Current, classic);
            Current = f;
            return s;
        }

        /// <summary>Classic (non-cel) effects until the scope is disposed.</summary>
        public static Scope ClassicOnly()
        {
            var s = new Scope(Current, classic);
            classic++;
            return s;
        }

        /// <summary>Wraps a coroutine so each of its steps runs in the family current when it was started.</summary>
        public static IEnumerator Carry(IEnumerator routine)
        {
            Family? fam = Current;
            while (true)
            {
                Family? outer = Current;
                Current = fam;
                bool more;
                try { more = routine.MoveNext(); }
                finally { Current = outer; }
                if (!more) yield break;
                yield return routine.Current;
            }
        }

        /// <summary>The cel ramp nearest a colour's hue.</summary>
        public static Ramp RampFor(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            if (v < 0.25f) return Ramp.Dark;
            if (s < 0.2f) return v > 0.85f ? Ramp.Holy : Ramp.Neutral;
            if (h < 0.05f || h > 0.95f) return Ramp.Fire;
            if (h < 0.12f) return Ramp.Flame;
            if (h < 0.2f) return Ramp.Electric;
            if (h < 0.45f) return Ramp.Nature;
            if (h < 0.6f) return Ramp.Ice;
            if (h < 0.7f) return Ramp.DryIceBlue;
            return Ramp.Poison;
        }

        /// <summary>Hides the glow (renderer and light) of an orb that a cel look replaces.</summary>
        public static void HideGlow(GameObject go)
        {
            if (go == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (Light l in go.GetComponentsInChildren<Light>()) l.enabled = false;
        }

        // ---------- styled effects ----------

        public static void Shockwave(Vector3 at, Color col, float radius, float life, Family fam)
        {
            if (IsCel(fam)) { MC_CelKit.Shockwave(at, col, radius, life, RampFor(col)); return; }
            MC_FxPlus.Shockwave(at, radius * 0.1f, radius, col, life);
        }

        public static void Impact(Vector3 at, Color col, float size, Vector3 dir, Family fam)
        {
            if (IsCel(fam)) { MC_CelKit.Impact(at, col, size, dir, RampFor(col)); return; }
            MC_FxPlus.Glow(at, col, size, 0.2f, false);
            MC_FxPlus.Streaks(at, col, Mathf.Clamp(Mathf.RoundToInt(6 * size), 3, 16), 6f * size, 0.25f, 0.04f);
        }

        public static void Burst(Vector3 at, Color col, float size, Family fam)
        {
            if (IsCel(fam)) { MC_CelKit.Burst(at, col, size, RampFor(col)); return; }
            MC_Vfx.Burst(at, col, Mathf.Clamp(Mathf.RoundToInt(12 * size), 4, 40), 4f * size, 0.15f * size, 0.5f);
        }

        /// <summary>A slash arc of some degrees around at, in the plane of dir and side.</summary>
        public static void Slash(Vector3 at, Vector3 dir, Vector3 side, float radius, float degrees, Color col, float life, float curl, Family fam)
        {
            int n = 16;
            var pts = new Vector3[n + 1];
            Vector3 f = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
            Vector3 s = side.sqrMagnitude > 0f ? side.normalized : FxKit.Side(f);
            for (int i = 0; i <= n; i++)
            {
                float a = Mathf.Lerp(-degrees * 0.5f, degrees * 0.5f, (float)i / n) * Mathf.Deg2Rad * (curl < 0f ? -1f : 1f);
                pts[i] = at + (f * Mathf.Cos(a) + s * Mathf.Sin(a)) * radius - f * radius;
            }
            MC_FxPlus.Beam(pts, col, IsCel(fam) ? 0.12f : 0.08f, life, 0.3f);
        }

        public static void Lightning(Vector3 from, Vector3 to, Color col, float width, Family fam)
        {
            MC_Vfx.Lightning(from, to, col, width, 0.15f, 8, Vector3.Distance(from, to) * 0.08f);
        }

        public static void Smoke(Vector3 at, Color col, float size, float life, Family fam)
        {
            FxKit.Puff("MC_StyleSmoke", at, col, Mathf.Clamp(Mathf.RoundToInt(8 * size), 3, 24), 1f, size, life, -0.1f);
        }

        public static void Fire(Vector3 at, Color col, float size, float life, Family fam)
        {
            FxKit.Puff("MC_StyleFire", at, col, Mathf.Clamp(Mathf.RoundToInt(10 * size), 3, 30), 2f, size, life, -0.3f);
        }

        public static void Crack(Vector3 at, float radius, Color col, float life, Family fam)
        {
            MC_Decals.Place(at, "crack", col, radius, life);
        }

        public static void Aura(Transform on, Color col, float secs, Family fam)
        {
            if (IsCel(fam)) { MC_CelKit.Aura(on, col, secs, RampFor(col)); return; }
            MC_FxPlus.Flames(on, col, secs, 30f, 1.5f, 0.4f, 0.4f);
        }

        public static void Dome(Vector3 at, float radius, Color col, float life, Family fam)
        {
            MC_FxHost.Run(MC_FxPlus.Shield(at, radius, life, col));
        }

        public static void Portal(Vector3 at, Color col, float radius, Family fam)
        {
            MC_FxPlus.GroundGlow(null, at, col, radius * 2f, 1.2f);
            MC_FxPlus.Shockwave(at, radius, radius * 0.2f, col, 0.8f);
        }

        /// <summary>The cel beam for a family, or null when the family draws classic beams.</summary>
        public static MC_CelBeam Beam(Color col, float width, Family fam = Family.Beam)
        {
            if (!IsCel(Current ?? fam)) return null;
            return new MC_CelBeam(col, width);
        }
    }
}
