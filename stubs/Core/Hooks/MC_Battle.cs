// Stand-in for the core plug-in (garneno.unitcreator): battle state, per-battle resets, the battle
// log and readout, guard/block events, team switches, the scene cache and the screen HUD.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Battle
    {
        static bool running;
        /// <summary>Game time when the battle started.</summary>
        public static float StartTime { get; private set; }

        public static bool InBattleNow() { return running; }

        /// <summary>Seconds since the battle started (0 when none runs).</summary>
        public static float Seconds { get { return running ? Time.time - StartTime : 0f; } }

        public static void Begin()
        {
            running = true;
            StartTime = Time.time;
            MC_BattleEnd.Live = true;
            MC_BattleLog.Clear();
            MC_FightReadout.Clear();
            MC_CombatHud.Ensure();
        }

        public static void End()
        {
            running = false;
            MC_BattleEnd.Live = false;
        }
    }

    public static class MC_BattleEnd
    {
        /// <summary>True from battle start until the battle ends.</summary>
        public static bool Live;
    }

    /// <summary>Per-battle collections registered here are emptied when a battle ends.</summary>
    public static class MC_BattleReset
    {
        static readonly List<Action> clears = new List<Action>();
        static readonly List<Func<int>> sizes = new List<Func<int>>();

        /// <summary>How many collections are tracked.</summary>
        public static int Tracked { get { return clears.Count; } }
        /// <summary>What the last ClearAll emptied: entries, and collections that held any.</summary>
        public static int LastClearedEntries { get; private set; }
        public static int LastClearedCollections { get; private set; }

        public static Dictionary<K, V> Track<K, V>(Dictionary<K, V> map)
        {
            if (map != null) { clears.Add(map.Clear); sizes.Add(() => map.Count); }
            return map;
        }

        public static HashSet<T> Track<T>(HashSet<T> set)
        {
            if (set != null) { clears.Add(set.Clear); sizes.Add(() => set.Count); }
            return set;
        }

        public static List<T> Track<T>(List<T> list)
        {
            if (list != null) { clears.Add(list.Clear); sizes.Add(() => list.Count); }
            return list;
        }

        public static void ClearAll()
        {
            int entries = 0, collections = 0;
            for (int i = 0; i < clears.Count; i++)
            {
                int n = sizes[i]();
                if (n > 0) { entries += n; collections++; }
                try { clears[i](); } catch (Exception e) { MC_Debug.Caught("battle reset", e); }
            }
            LastClearedEntries = entries;
            LastClearedCollections = collections;
        }
    }

    /// <summary>Which unit fired which ability when.</summary>
    public static class MC_BattleLog
    {
        public struct Entry { public float time; public string unit, ability; }
        public static readonly List<Entry> Entries = new List<Entry>();

        public static void Fired(Unit unit, string ability)
        {
            Entries.Add(new Entry { time = MC_Battle.Seconds, unit = MC_CombatHooks.UnitName(unit), ability = ability });
        }

        internal static void Clear() { Entries.Clear(); }
    }

    /// <summary>When each slot of each blueprint fired in the last battle, and the damage its hits did.</summary>
    public static class MC_FightReadout
    {
        static readonly Dictionary<UnitBlueprint, Dictionary<int, List<float>>> fired = new Dictionary<UnitBlueprint, Dictionary<int, List<float>>>();
        static readonly Dictionary<UnitBlueprint, Dictionary<int, float>> damage = new Dictionary<UnitBlueprint, Dictionary<int, float>>();

        public static void Fired(UnitBlueprint bp, Unit unit, int slot)
        {
            if (bp == null) return;
            Dictionary<int, List<float>> bySlot;
            if (!fired.TryGetValue(bp, out bySlot)) fired[bp] = bySlot = new Dictionary<int, List<float>>();
            List<float> times;
            if (!bySlot.TryGetValue(slot, out times)) bySlot[slot] = times = new List<float>();
            times.Add(MC_Battle.Seconds);
        }

        public static List<float> TimesOf(UnitBlueprint bp, int slot)
        {
            Dictionary<int, List<float>> bySlot;
            List<float> times;
            return bp != null && fired.TryGetValue(bp, out bySlot) && bySlot.TryGetValue(slot, out times) ? times : null;
        }

        public static void Hit(UnitBlueprint bp, Unit damager, int slot, float amount)
        {
            if (bp == null) return;
            Dictionary<int, float> bySlot;
            if (!damage.TryGetValue(bp, out bySlot)) damage[bp] = bySlot = new Dictionary<int, float>();
            float d;
            bySlot.TryGetValue(slot, out d);
            bySlot[slot] = d + amount;
        }

        public static float DamageOf(UnitBlueprint bp, int slot)
        {
            Dictionary<int, float> bySlot;
            float d;
            return bp != null && damage.TryGetValue(bp, out bySlot) && bySlot.TryGetValue(slot, out d) ? d : 0f;
        }

        internal static void Clear() { fired.Clear(); damage.Clear(); }
    }

    /// <summary>A broken guard: the unit's shot blocking (the game's BlockMove) is off until it recovers.</summary>
    public static class MC_CombatState
    {
        static readonly Dictionary<DataHandler, float> broken = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        static readonly List<KeyValuePair<BlockMove, DataHandler>> off = new List<KeyValuePair<BlockMove, DataHandler>>();

        public static void GuardBreak(DataHandler d, float seconds)
        {
            if (d == null) return;
            broken[d] = Time.time + seconds;
            Component root = d.unit != null ? (Component)d.unit : d;
            foreach (BlockMove b in root.GetComponentsInChildren<BlockMove>())
                if (b.enabled) { b.enabled = false; off.Add(new KeyValuePair<BlockMove, DataHandler>(b, d)); }
        }

        public static bool GuardBroken(DataHandler d)
        {
            float until;
            return d != null && broken.TryGetValue(d, out until) && Time.time < until;
        }

        /// <summary>Turns the guards back on whose break is over (the core calls it every frame).</summary>
        public static void Tick()
        {
            for (int i = off.Count - 1; i >= 0; i--)
            {
                BlockMove b = off[i].Key;
                DataHandler d = off[i].Value;
                if (b != null && d != null && GuardBroken(d)) continue;
                if (b != null) b.enabled = true;
                off.RemoveAt(i);
            }
        }
    }

    /// <summary>Blocks and parries the packs report: raised as Guarded and GuardedBy.</summary>
    public static class MC_BlockEvents
    {
        public static int Count;

        public static void Fire(DataHandler victim, Unit attacker, Vector3 at, bool parry)
        {
            if (victim == null) return;
            Count++;
            MC_Hooks.Each(MC_Hooks.Guarded, "Guarded", victim, parry);
            MC_Hooks.Each(MC_Hooks.GuardedBy, "GuardedBy", victim, attacker, parry);
            MC_Hooks.Each(MC_Hooks.BlockCut, "BlockCut", victim);
        }
    }

    public static class MC_TeamSwitch
    {
        /// <summary>Moves a unit to a team (its data and every team holder on it).</summary>
        public static void Switch(Unit unit, Team team)
        {
            if (unit == null || unit.data == null) return;
            unit.data.team = team;
            foreach (TeamHolder h in unit.GetComponentsInChildren<TeamHolder>()) h.team = team;
        }
    }

    /// <summary>What is in the scene this frame (found once per frame).</summary>
    public static class MC_SceneCache
    {
        static int unitsFrame = -1, shotsFrame = -1, allShotsFrame = -1, particlesFrame = -1, hitsFrame = -1;
        static Unit[] units;
        static MoveTransform[] shots;
        static MC_Shot[] allShots;
        static ParticleSystem[] particles;
        static ProjectileHit[] hits;

        public static Unit[] Units()
        {
            if (unitsFrame != Time.frameCount || units == null) { units = UnityEngine.Object.FindObjectsOfType<Unit>(); unitsFrame = Time.frameCount; }
            return units;
        }

        /// <summary>Projectiles in flight.</summary>
        public static MoveTransform[] Shots()
        {
            if (shotsFrame != Time.frameCount || shots == null) { shots = UnityEngine.Object.FindObjectsOfType<MoveTransform>(); shotsFrame = Time.frameCount; }
            return shots;
        }

        /// <summary>The packs' own shots.</summary>
        public static MC_Shot[] AllShots()
        {
            if (allShotsFrame != Time.frameCount || allShots == null) { allShots = UnityEngine.Object.FindObjectsOfType<MC_Shot>(); allShotsFrame = Time.frameCount; }
            return allShots;
        }

        public static ParticleSystem[] Particles()
        {
            if (particlesFrame != Time.frameCount || particles == null) { particles = UnityEngine.Object.FindObjectsOfType<ParticleSystem>(); particlesFrame = Time.frameCount; }
            return particles;
        }

        public static ProjectileHit[] ProjectileHits()
        {
            if (hitsFrame != Time.frameCount || hits == null) { hits = UnityEngine.Object.FindObjectsOfType<ProjectileHit>(); hitsFrame = Time.frameCount; }
            return hits;
        }
    }

    /// <summary>Screen-wide flashes and tints during battle, and the battle camera.</summary>
    public class MC_CombatHud : MonoBehaviour
    {
        static MC_CombatHud instance;
        Color flashColour, tintColour;
        float flashStart, flashEnd, flashAlpha, tintEnd;
        Texture2D white;

        public static MC_CombatHud Ensure()
        {
            if (instance != null) return instance;
            var go = new GameObject("MC_CombatHud");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<MC_CombatHud>();
            return instance;
        }

        /// <summary>A flash of colour over the screen that starts at alpha and fades out over seconds.</summary>
        public static void Flash(Color colour, float alpha, float seconds)
        {
            if (!MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true)) return;
            var h = Ensure();
            h.flashColour = colour;
            h.flashAlpha = Mathf.Clamp01(alpha);
            h.flashStart = Time.unscaledTime;
            h.flashEnd = Time.unscaledTime + Mathf.Max(0.01f, seconds);
        }

        /// <summary>Tints the screen for seconds (0 ends the tint); at most half the screen's colour is covered.</summary>
        public static void Tint(Color colour, float seconds)
        {
            var h = Ensure();
            h.tintColour = new Color(colour.r, colour.g, colour.b, Mathf.Min(0.5f, colour.a));
            h.tintEnd = Time.unscaledTime + Mathf.Max(0f, seconds);
        }

        /// <summary>The camera the battle is seen through.</summary>
        public static Camera Cam()
        {
            return Camera.main;
        }

        public float FlashAlphaNow
        {
            get
            {
                if (Time.unscaledTime >= flashEnd) return 0f;
                return flashAlpha * (1f - (Time.unscaledTime - flashStart) / (flashEnd - flashStart));
            }
        }

        public bool Tinted { get { return Time.unscaledTime < tintEnd; } }

        void OnGUI()
        {
            if (white == null) { white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply(); }
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            Color old = GUI.color;
            if (Tinted) { GUI.color = tintColour; GUI.DrawTexture(screen, white); }
            float a = FlashAlphaNow;
            if (a > 0f) { GUI.color = new Color(flashColour.r, flashColour.g, flashColour.b, a); GUI.DrawTexture(screen, white); }
            GUI.color = old;
        }
    }
}
