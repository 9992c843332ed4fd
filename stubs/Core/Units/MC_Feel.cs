// Stand-in for the core plug-in (garneno.unitcreator): MC_Feel, the core's "feel" layer: element themes,
// hit and charge sounds picked from the core's Sounds folder, and the small world touches around a move
// (scars, debris, embers, haze, flicker, portals).
using System;
using System.Collections.Generic;
using System.IO;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Feel
    {
        public enum WindStyle { Free, Gather, Aura, Breath, Breath2, BrandRaise, Burst, Call, Crouch, Edge, Forward, Ground, Guard, Projectile, Speed, Strike, Sudden }

        // The three colours of an element's look.
        public class Theme
        {
            public Color glow;
            public Color core;
            public Color spark;
        }

        // What a unit's last cast handed to the hits and sounds that follow it.
        public class Cast : MonoBehaviour
        {
            public float intensity = 1f;
            public MC_Element element;
            public Color colour = Color.white;
            public MC_FxStyle fx;
            public bool sounds = true;
            public string hitSound;
            public float ultUntil;
            public bool ultPaused;
        }

        public static readonly string[] SoundSetNames = { "Element", "Off", "Own only" };
        public static readonly string[] IntensityNames = { "Normal", "Low", "High" };

        // Set while the editor's Try runs a move outside battle.
        public static bool TryActive;
        public static bool SoundsOn = true;

        // Sound names picked for each key ("w/" + key for word lists), from the clips that are loaded.
        public static Dictionary<string, List<string>> picks = new Dictionary<string, List<string>>();

        private static MC_FeelRunner runner;
        public static MonoBehaviour R
        {
            get
            {
                if (runner == null) runner = new GameObject("MC_FeelRunner").AddComponent<MC_FeelRunner>();
                return runner;
            }
        }

        public static Cast Get(Unit u)
        {
            if (u == null) return null;
            return u.GetComponent<Cast>() ?? u.gameObject.AddComponent<Cast>();
        }

        public static bool Has(string text, params string[] words)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.ToLowerInvariant();
            foreach (string w in words)
                if (t.Contains(w)) return true;
            return false;
        }

        public static Theme ThemeOf(MC_Element e, Color colour)
        {
            Color glow = colour;
            Color core = Color.Lerp(colour, Color.white, 0.6f);
            Color spark = Color.Lerp(colour, Color.white, 0.3f);
            switch (e)
            {
                case MC_Element.Fire: spark = new Color(1f, 0.75f, 0.3f); break;
                case MC_Element.Lightning: case MC_Element.Electric: core = Color.white; spark = new Color(0.85f, 0.95f, 1f); break;
                case MC_Element.Ice: spark = new Color(0.85f, 0.95f, 1f); break;
                case MC_Element.Dark: case MC_Element.Darkness: case MC_Element.Shadow: case MC_Element.Void: case MC_Element.Black:
                    core = Color.Lerp(colour, Color.black, 0.6f); break;
            }
            return new Theme { glow = glow, core = core, spark = spark };
        }

        // ---- sounds ----

        // Plays one of the sound files (in the core's Sounds folder) whose name holds one of the
        // words, and remembers the picks per key.
        public static void PlayWords(string key, string[] words, Vector3 at, float volume = 1f, float pitch = 1f)
        {
            if (!SoundsOn) return;
            if (!picks.TryGetValue("w/" + key, out List<string> list))
            {
                list = new List<string>();
                foreach (string file in SoundFiles())
                    if (Has(Path.GetFileNameWithoutExtension(file), words)) list.Add(file);
                picks["w/" + key] = list;
            }
            if (list.Count == 0) return;
            MC_Sound.Play(list[UnityEngine.Random.Range(0, list.Count)], at, volume, pitch);
        }

        public static void PlayKind(MC_Element e, string kind, Vector3 at, float volume, float pitch)
        {
            string el = e.ToString().ToLowerInvariant();
            PlayWords(el + "/" + kind, new[] { el + "_" + kind, el + " " + kind, el + "-" + kind }, at, volume, pitch);
        }

        public static void PlayHit(MC_Element e, Vector3 at, float volume)
        {
            PlayKind(e, "hit", at, volume, 1f);
        }

        public static void PlayBass(Vector3 at)
        {
            PlayWords("bass", new[] { "bass", "boom", "rumble" }, at, 1f, 0.8f);
        }

        public static void Thunder(Vector3 at)
        {
            PlayWords("thunder", new[] { "thunder", "lightning" }, at, 1f, 1f);
            Flicker(at + Vector3.up * 4f, new Color(0.85f, 0.9f, 1f), true, 0.3f, 12f);
        }

        private static string[] SoundFiles()
        {
            try
            {
                string dir = Path.Combine(MCInit.Ensure().Path_ContentRoot, "Sounds");
                return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
            }
            catch (Exception) { return new string[0]; }
        }

        // How close a point is to the camera: 1 near, falling to 0.2 at 60 m.
        public static float Near(Vector3 at)
        {
            Camera cam = Camera.main;
            if (cam == null) return 1f;
            float d = (cam.transform.position - at).magnitude;
            return Mathf.Lerp(1f, 0.2f, Mathf.InverseLerp(10f, 60f, d));
        }

        // Where a caster gathers power: in front of the chest.
        public static Vector3 FocusPoint(DataHandler d)
        {
            if (d == null || d.mainRig == null) return Vector3.zero;
            Vector3 chest = d.torso != null ? d.torso.position : d.mainRig.position + Vector3.up * 0.5f;
            return chest + MC_UnitOps.Flat(d.mainRig.transform.forward).normalized * 0.5f;
        }

        // ---- world touches ----

        // A burnt mark on the ground that fades over a few seconds.
        public static void Scar(Vector3 at, float radius, MC_Element e = MC_Element.None)
        {
            Color c = e == MC_Element.Fire ? new Color(0.1f, 0.05f, 0.02f, 0.8f) : new Color(0.08f, 0.07f, 0.07f, 0.7f);
            MeshRenderer disc = MC_PFx.NewDisc("MC_Scar", c);
            Vector3 g = MC_PFx.Ground(at) + Vector3.up * 0.02f;
            MC_PFx.SetDisc(disc, g, radius, c);
            disc.gameObject.AddComponent<MC_PFxAnim>().Init(6f, k => MC_PFx.SetDisc(disc, g, radius, new Color(c.r, c.g, c.b, c.a * (1f - k))));
        }

        // count rocks of the given size pushed up out of the ground, sinking back after seconds
        // (with no count, more for a bigger size).
        public static void RaiseDebris(Vector3 at, float size, float seconds, int count = -1)
        {
            if (count < 0) count = Mathf.Max(3, Mathf.RoundToInt(size * 8f));
            Vector3 g = MC_PFx.Ground(at);
            for (int i = 0; i < count; i++)
            {
                GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rock.name = "MC_Debris";
                Collider col = rock.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                Vector3 p = g + MC_UnitOps.Flat(UnityEngine.Random.insideUnitSphere) * size * 2f;
                float s = size * UnityEngine.Random.Range(0.2f, 0.5f);
                rock.transform.localScale = Vector3.one * s;
                rock.transform.rotation = UnityEngine.Random.rotation;
                float h = UnityEngine.Random.Range(0.3f, 1f) * size;
                rock.AddComponent<MC_PFxAnim>().Init(seconds, k => rock.transform.position = p + Vector3.up * (Mathf.Sin(k * Mathf.PI) * h - s * 0.5f));
            }
        }

        // Glowing sparks drifting up over a round area.
        public static void Embers(Vector3 at, float radius, float seconds)
        {
            int n = Mathf.Clamp(Mathf.RoundToInt(radius * 6f), 4, 40);
            for (int i = 0; i < n; i++)
            {
                GameObject e = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                e.name = "MC_Ember";
                Collider col = e.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                e.transform.localScale = Vector3.one * 0.06f;
                e.GetComponent<MeshRenderer>().material.color = new Color(1f, 0.55f, 0.15f);
                Vector3 p = at + MC_UnitOps.Flat(UnityEngine.Random.insideUnitSphere) * radius;
                float rise = UnityEngine.Random.Range(0.5f, 2f);
                float life = seconds * UnityEngine.Random.Range(0.5f, 1f);
                e.AddComponent<MC_PFxAnim>().Init(life, k => e.transform.position = p + Vector3.up * rise * k);
            }
        }

        // A shimmering glow that rides on the body for the given time.
        public static void Haze(Transform body, Color colour, float seconds, float size)
        {
            if (body == null) return;
            GameObject h = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            h.name = "MC_Haze";
            Collider col = h.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            h.transform.SetParent(body, false);
            h.transform.localScale = Vector3.one * size;
            MeshRenderer r = h.GetComponent<MeshRenderer>();
            h.AddComponent<MC_PFxAnim>().Init(seconds, k =>
                r.material.color = new Color(colour.r, colour.g, colour.b, 0.25f * (1f - k) * (0.7f + 0.3f * Mathf.Sin(k * 40f))));
        }

        // A flickering light; lightning flickers hard, fire gently.
        public static void Flicker(Vector3 at, Color colour, bool hard, float seconds, float range)
        {
            var go = new GameObject("MC_Flicker");
            go.transform.position = at;
            Light light = go.AddComponent<Light>();
            light.color = colour;
            light.range = range;
            go.AddComponent<MC_PFxAnim>().Init(seconds, k =>
                light.intensity = (1f - k) * (hard ? (UnityEngine.Random.value < 0.5f ? 3f : 0.2f) : 1.5f + 0.5f * Mathf.Sin(k * 30f)));
        }

        // A dark round opening on the ground that opens and closes over two seconds.
        public static void Portal(Vector3 at, Color colour, float radius)
        {
            MeshRenderer disc = MC_PFx.NewDisc("MC_Portal", colour);
            LineRenderer rim = MC_PFx.NewLine("MC_PortalRim", Color.Lerp(colour, Color.white, 0.4f), 0.08f, 40, true);
            Vector3 g = at + Vector3.up * 0.03f;
            disc.gameObject.AddComponent<MC_PFxAnim>().Init(2f, k =>
            {
                float r = radius * Mathf.Sin(Mathf.Clamp01(k) * Mathf.PI);
                MC_PFx.SetDisc(disc, g, r, colour);
                if (rim != null) MC_PFx.SetRing(rim, g, r, k * 180f);
            });
            UnityEngine.Object.Destroy(rim.gameObject, 2f);
        }

        // What a big blast leaves behind: a scar, embers and a last ring.
        public static void Aftermath(Vector3 at, float radius, Color colour)
        {
            Vector3 g = MC_PFx.Ground(at);
            Scar(g, radius * 0.6f, MC_Element.Fire);
            Embers(g, radius * 0.8f, 3f);
            MC_PFx.Pulse(g, radius * 0.5f, radius, colour, 0.2f, 0.8f);
        }

        // The element's answer on the caster's body during a wind-up.
        public static void WindAccent(MonoBehaviour host, MC_Element e, Theme th, Transform body, Vector3 home, float seconds, float size)
        {
            switch (e)
            {
                case MC_Element.Fire:
                    Haze(body, th.glow, seconds, 1.2f + size);
                    Embers(home, 1f + size, seconds);
                    break;
                case MC_Element.Lightning: case MC_Element.Electric:
                    Flicker(body != null ? body.position : home, th.glow, true, seconds, 4f + 4f * size);
                    break;
                case MC_Element.Earth: case MC_Element.Quake: case MC_Element.Crush:
                    RaiseDebris(home, 0.4f + size * 0.4f, seconds, 3 + Mathf.RoundToInt(size * 5f));
                    break;
                default:
                    MC_PFx.Pulse(home, 0.2f, 1f + size * 1.5f, th.glow, 0.06f, Mathf.Max(0.2f, seconds));
                    break;
            }
        }
    }

    // Runs the feel layer's coroutines.
    public class MC_FeelRunner : MonoBehaviour
    {
    }
}
