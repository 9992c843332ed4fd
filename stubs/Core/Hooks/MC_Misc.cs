// Stand-in for the core plug-in (garneno.unitcreator): logging, error guards, timing, sounds,
// tiers, move names and grabs, models, looks, retries and the small interfaces packs implement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GarneNo
{
    public static class MC_Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Info(string message)
        {
            Lines.Add(message);
            Debug.Log(message);
        }
    }

    public static class MC_Debug
    {
        /// <summary>Extra diagnostics in the log.</summary>
        public static bool On;
        /// <summary>The step running now (named in error reports).</summary>
        public static string Doing;
        public static int Errors;

        public static void Caught(string what, Exception e)
        {
            Errors++;
            Debug.LogWarning("UC : " + what + (string.IsNullOrEmpty(Doing) ? "" : " (while " + Doing + ")") + " failed: " + (e != null ? e.GetType().Name + ": " + e.Message : "?"));
        }
    }

    /// <summary>Failures inside patched game methods: logged once per place, counted always.</summary>
    public static class MC_PatchGuard
    {
        public static readonly Dictionary<string, int> Failures = new Dictionary<string, int>();

        public static void Fail(string where, Exception e)
        {
            int n;
            Failures.TryGetValue(where, out n);
            Failures[where] = n + 1;
            if (n == 0) Debug.LogError("UC : patch " + where + " failed (later failures there are counted, not logged): " + e);
        }
    }

    public static class MC_LoadTiming
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Milliseconds since the core loaded.</summary>
        public static double Now { get { return clock.Elapsed.TotalMilliseconds; } }

        /// <summary>The time since a Now reading, as "123 ms".</summary>
        public static string Ms(double since)
        {
            return Math.Round(Now - since).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms";
        }

        public static void Log(string message)
        {
            MC_Log.Info("UC : " + message);
        }
    }

    /// <summary>Screen flashes are allowed unless the photosensitive setting is on.</summary>
    public static class MC_Photo
    {
        static BepInEx.Configuration.ConfigEntry<bool> photosensitive;

        public static bool Safe
        {
            get
            {
                if (photosensitive == null && MC_Cfg.File != null)
                    photosensitive = MC_Cfg.File.Bind("Effects", "Photosensitive", false, "No screen flashes or flickering frames.");
                return photosensitive == null || !photosensitive.Value;
            }
        }
    }

    public static class MC_Sound
    {
        public struct Played { public string file; public Vector3 at; public float volume, pitch; }
        public static readonly List<Played> Log = new List<Played>();

        /// <summary>Plays a sound file at a place (a path, absolute or under the core's Sounds folder).</summary>
        public static void Play(string raw, Vector3 pos, float volume, float pitch)
        {
            if (string.IsNullOrEmpty(raw) || !MC_CombatHooks.On(MC_CombatHooks.AbilitySounds, true)) return;
            string file = raw.Trim().Trim('"');
            if (!Path.IsPathRooted(file)) file = Path.Combine(Path.Combine(MCInit.Ensure().Path_ContentRoot, "Sounds"), file);
            float master = MC_CombatHooks.AbilitySoundVolume != null ? MC_CombatHooks.AbilitySoundVolume.Value / 100f : 1f;
            var go = new GameObject("MC_Sound " + Path.GetFileName(file));
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.volume = Mathf.Clamp01(volume * master);
            src.pitch = pitch;
            src.Play();
            UnityEngine.Object.Destroy(go, 4f);
            Log.Add(new Played { file = file, at = pos, volume = src.volume, pitch = pitch });
        }
    }

    /// <summary>Power tiers: set per unit ("tier.level"), or for a premade left on Auto, from its health.</summary>
    public static class MC_Tiers
    {
        public static readonly string[] Names = { "Auto", "1 Street", "2 Building", "3 City", "4 Country", "5 Planet", "6 Universe" };
        static readonly float[] HealthUpTo = { 200f, 800f, 2000f, 5000f, 15000f };

        public static int Level(UnitBlueprint bp)
        {
            if (bp == null) return 0;
            int set = MC_UnitPowerStore.I(bp, "tier.level");
            if (set > 0) return Mathf.Min(set, Names.Length - 1);
            string name = bp.Entity != null ? bp.Entity.Name : bp.name;
            if (MC_Hooks.IsPremade == null || !MC_Hooks.IsPremade(name)) return 0;
            int lvl = 1;
            foreach (float h in HealthUpTo) if (bp.health > h) lvl++;
            return lvl;
        }

        static string[] sigOrder;

        /// <summary>The characters of the signature passives, in kind order (read once from the pack's passive kinds).</summary>
        public static string[] SigOrder
        {
            get
            {
                if (sigOrder != null && sigOrder.Length > 0) return sigOrder;
                var names = new List<string>();
                string[] cats, descs;
                if (!MC_AbilityEd.OptionInfo("MCU:psv1:kind", out cats, out descs) || cats == null || descs == null) return names.ToArray();
                for (int i = 0; i < cats.Length && i < descs.Length; i++)
                {
                    if (cats[i] != "Signature") continue;
                    string s = System.Text.RegularExpressions.Regex.Replace(descs[i] ?? "", "<[^>]*>", "").Trim();
                    if (s.StartsWith("Signature.")) s = s.Substring("Signature.".Length);
                    int cut = s.IndexOfAny(new[] { ';', ':' });
                    names.Add((cut < 0 ? s : s.Substring(0, cut)).Trim());
                }
                return sigOrder = names.ToArray();
            }
        }
    }

    /// <summary>Melee move choices and the grab move.</summary>
    public static class MC_Moves
    {
        public static readonly string[] WindNames = { "Auto", "Quick", "Overhead", "Spin", "Lunge" };
        public static readonly string[] GrabNames = { "None", "Throw", "Slam", "Stretch grab", "Force grab" };
        public static readonly string[] AirNames = { "Off", "Jump after", "Fly after" };

        /// <summary>
        /// Grabs the target and ends the grab (1 throw, 2 slam, 3 stretch, 4 force): the target is
        /// pulled in front of the grabber, hit for damage (a slam 1.5x) and flung.
        /// </summary>
        public static void Grab(DataHandler by, DataHandler target, int ending, float damage)
        {
            if (by == null || target == null || by.mainRig == null || target.mainRig == null || target.Dead) return;
            Vector3 fwd = target.mainRig.position - by.mainRig.position;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            target.mainRig.position = by.mainRig.position + fwd * 1.2f + Vector3.up * 0.5f;
            Vector3 fling;
            float dmg = damage;
            switch (ending)
            {
                case 2: fling = Vector3.down * 8f; dmg *= 1.5f; break;
                case 3: fling = (fwd + Vector3.up * 0.5f) * 10f; break;
                case 4: fling = (fwd + Vector3.up * 0.3f) * 25f; break;
                default: fling = (fwd + Vector3.up) * 12f; break;
            }
            MC_CombatHooks.Hit(target, dmg, fling.normalized, by.unit, 0, "Grab");
            if (!target.Dead) target.mainRig.AddForce(fling, ForceMode.VelocityChange);
        }
    }

    /// <summary>Models from the core's model bundles, by name (no bundle loaded = no models).</summary>
    public static class MC_Models
    {
        static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

        /// <summary>Adds a loaded model under a name.</summary>
        public static void Register(string name, GameObject prefab)
        {
            if (!string.IsNullOrEmpty(name) && prefab != null) models[name] = prefab;
        }

        public static bool Has(string name)
        {
            GameObject g;
            return name != null && models.TryGetValue(name, out g) && g != null;
        }

        public static GameObject Spawn(string name, Transform parent)
        {
            if (!Has(name)) return null;
            GameObject copy = UnityEngine.Object.Instantiate(models[name]);
            copy.name = name;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.SetActive(true);
            return copy;
        }

        public static Mesh SharedMesh(string name)
        {
            if (!Has(name)) return null;
            var f = models[name].GetComponentInChildren<MeshFilter>(true);
            return f != null ? f.sharedMesh : null;
        }

        /// <summary>Turns a copy into a tinted reflection (mirrored below its parent). False when it has nothing to draw.</summary>
        public static bool Reflect(GameObject copy, Color tint, float fadeHeight)
        {
            if (copy == null) return false;
            Renderer[] rs = copy.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return false;
            Vector3 s = copy.transform.localScale;
            copy.transform.localScale = new Vector3(s.x, -Mathf.Abs(s.y), s.z);
            copy.transform.localPosition = new Vector3(copy.transform.localPosition.x, -Mathf.Abs(fadeHeight) * 0.01f, copy.transform.localPosition.z);
            foreach (Renderer r in rs)
                if (r.material != null) r.material.color = Color.Lerp(r.material.color, tint, 0.5f) * new Color(1f, 1f, 1f, 0.5f);
            return true;
        }
    }

    /// <summary>Outfits made in the workshop, by character name (read from WorkshopLooks.txt: "Name=spec|spec").</summary>
    public static class MC_WorkshopLooks
    {
        static Dictionary<string, string[]> outfits;

        public static Dictionary<string, string[]> Outfits
        {
            get
            {
                if (outfits != null) return outfits;
                outfits = new Dictionary<string, string[]>();
                string file = Path.Combine(MCInit.Ensure().Path_ContentRoot, "WorkshopLooks.txt");
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) outfits[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Split('|');
                    }
                return outfits;
            }
        }
    }

    /// <summary>The "looks" section applied to a unit in battle: body tint.</summary>
    public class MC_UnitLooks : MonoBehaviour
    {
        public static MC_UnitLooks Ensure(Unit unit)
        {
            if (unit == null) return null;
            var l = unit.GetComponent<MC_UnitLooks>();
            if (l != null) return l;
            l = unit.gameObject.AddComponent<MC_UnitLooks>();
            l.Apply(unit);
            return l;
        }

        void Apply(Unit unit)
        {
            UnitBlueprint bp = unit.unitBlueprint;
            if (bp == null || !MC_UnitPowerStore.B(bp, "looks.enabled") || !MC_UnitPowerStore.B(bp, "looks.bodyTint")) return;
            Vector3 c = MC_UnitPowerStore.V(bp, "looks.bodyColour");
            float k = Mathf.Clamp01(MC_UnitPowerStore.F(bp, "looks.bodyStrength"));
            var colour = new Color(c.x, c.y, c.z);
            foreach (Renderer r in unit.GetComponentsInChildren<Renderer>(true))
                if (r.material != null) r.material.color = Color.Lerp(r.material.color, colour, k);
        }
    }

    /// <summary>Asks the packs for their premades again a little later (when something they need was not loaded yet).</summary>
    public class MC_PremadeRetry : MonoBehaviour
    {
        public const int MaxTries = 10;
        static MC_PremadeRetry runner;
        static int tries;
        bool waiting;

        public static void Schedule()
        {
            if (tries >= MaxTries) return;
            if (runner == null)
            {
                var go = new GameObject("MC_PremadeRetry");
                DontDestroyOnLoad(go);
                runner = go.AddComponent<MC_PremadeRetry>();
            }
            if (runner.waiting) return;
            runner.waiting = true;
            runner.StartCoroutine(runner.Later());
        }

        IEnumerator Later()
        {
            yield return new WaitForSecondsRealtime(1f);
            waiting = false;
            tries++;
            MC_Hooks.Each(MC_Hooks.EnsurePremades, "EnsurePremades (retry " + tries + ")");
        }
    }

    /// <summary>Targeting that keeps whatever target was set by hand (possession, riders) and picks none by itself.</summary>
    public class MC_ManualTargeting : TargetingType
    {
        public override DataHandler FindTarget(DataHandler self, List<DataHandler> units)
        {
            DataHandler t = self != null ? self.targetData : null;
            return t != null && !t.Dead && t.mainRig != null ? t : null;
        }
    }

    /// <summary>What the core asks of a unit's ability runner.</summary>
    public interface IAbilityUnit
    {
        int TryOnly { get; set; }
        int SlotHits(int slot);
        void Revived();
        void ReduceCooldowns(float seconds);
    }

    /// <summary>Helpers for series kits (imported with "using static").</summary>
    public static class MC_Series
    {
    }

    /// <summary>Helpers for mod kits (imported with "using static").</summary>
    public static class MC_ModKit
    {
    }

    /// <summary>The core's generic abilities.</summary>
    public static class MC_GenericAbilities
    {
    }
}
