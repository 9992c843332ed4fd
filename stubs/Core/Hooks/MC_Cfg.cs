// Stand-in for the core plug-in (garneno.unitcreator): its config file and the setting groups it
// binds there (frame effects, mechanics 2 and mechanics 3).
using System;
using BepInEx.Configuration;

namespace GarneNo
{
    public static class MC_Cfg
    {
        /// <summary>The core's config file (packs bind their own settings into it too).</summary>
        public static ConfigFile File;

        /// <summary>While the returned scope is open, binds do not write the file; it is written once when the scope ends.</summary>
        public static IDisposable Quiet()
        {
            return new QuietScope(File);
        }

        sealed class QuietScope : IDisposable
        {
            readonly ConfigFile file;
            readonly bool was;
            bool done;

            public QuietScope(ConfigFile f)
            {
                file = f;
                if (file == null) return;
                was = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
            }

            public void Dispose()
            {
                if (done || file == null) return;
                done = true;
                file.SaveOnConfigSet = was;
                if (was) file.Save();
            }
        }
    }

    /// <summary>Frame-effect and look settings.</summary>
    public static class MC_FrameCfg
    {
        public static ConfigEntry<bool> SandeEdges, SandeWarnings, SandeGhosts, SandeBodyFx, SandeTint, SandeDesat, SandeGhostAnyMove;
        static ConfigEntry<bool> seriesStyles, standPowers, standLook, abilityPoses, timeStopLook, strongerUltimates, sande, mightSmashes, decaySpreads;
        static ConfigEntry<float> ghostInterval;
        static ConfigEntry<int> passiveLook;
        static ConfigEntry<string> standFree;
        static ConfigEntry<float> abilityPoseStrength;
        static bool bound;

        static void Bind()
        {
            if (bound || MC_Cfg.File == null) return;
            bound = true;
            ConfigFile f = MC_Cfg.File;
            using (MC_Cfg.Quiet())
            {
                const string s = "Frame Effects";
                seriesStyles = f.Bind(s, "SeriesStyles", true, "Series-styled effects on signature moves.");
                standPowers = f.Bind(s, "StandPowers", true, "Stands use their own powers.");
                standLook = f.Bind(s, "StandLook", true, "The newer Stand look.");
                standFree = f.Bind(s, "FreeStandUnits", "*", "Units whose Stand stays out until the battle ends (comma-separated names, * = every unit).");
                abilityPoses = f.Bind(s, "AbilityPoses", true, "Units pose while casting.");
                abilityPoseStrength = f.Bind(s, "AbilityPoseStrength", 100f, "How strong the casting poses are (%).");
                timeStopLook = f.Bind(s, "TimeStopLook", true, "The grey time-stop look.");
                strongerUltimates = f.Bind(s, "StrongerUltimates", false, "Ultimates hit 50% harder.");
                mightSmashes = f.Bind(s, "MightSmashes", true, "Smash moves crack the ground.");
                decaySpreads = f.Bind(s, "DecaySpreads", true, "Decay spreads from unit to unit.");
                passiveLook = f.Bind(s, "PassiveLookMode", 0, "Passive triggers: 0 glow, 1 glow and name, 2 nothing.");
                sande = f.Bind(s, "Sandevistan", true, "Sandevistan users act smarter.");
                SandeEdges = f.Bind(s, "SandeEdges", true, "Sandevistan screen edges.");
                SandeWarnings = f.Bind(s, "SandeWarnings", true, "Sandevistan danger warnings.");
                SandeGhosts = f.Bind(s, "SandeGhosts", true, "Sandevistan after-images.");
                SandeGhostAnyMove = f.Bind(s, "SandeGhostAnyMove", false, "After-images on every move.");
                SandeBodyFx = f.Bind(s, "SandeBodyFx", true, "Sandevistan body effects.");
                SandeTint = f.Bind(s, "SandeTint", true, "Sandevistan screen tint.");
                SandeDesat = f.Bind(s, "SandeDesaturate", false, "Sandevistan greys the screen.");
                ghostInterval = f.Bind(s, "GhostInterval", 0.05f, "Seconds between after-images.");
            }
        }

        public static bool On(ConfigEntry<bool> entry)
        {
            Bind();
            return entry != null && entry.Value;
        }

        static bool Get(ref ConfigEntry<bool> entry) { Bind(); return entry != null && entry.Value; }

        public static bool SeriesStylesOn { get { return Get(ref seriesStyles); } }
        public static bool StandPowersOn { get { return Get(ref standPowers); } }
        public static bool StandLookOn { get { return Get(ref standLook); } }
        public static bool AbilityPosesOn { get { return Get(ref abilityPoses); } }
        public static bool TimeStopLookOn { get { return Get(ref timeStopLook); } }
        public static bool StrongerUltimatesOn { get { return Get(ref strongerUltimates); } }
        public static bool SandeOn { get { return Get(ref sande); } }
        public static bool MightSmashesOn { get { return Get(ref mightSmashes); } }
        public static bool DecaySpreadsOn { get { return Get(ref decaySpreads); } }
        public static ConfigEntry<float> AbilityPoseStrength { get { Bind(); return abilityPoseStrength; } }
        public static int PassiveLookMode { get { Bind(); return passiveLook != null ? passiveLook.Value : 0; } }
        public static float GhostInterval { get { Bind(); return ghostInterval != null ? Math.Max(0.01f, ghostInterval.Value) : 0.05f; } }

        /// <summary>Whether the named unit's Stand stays out for free (listed in FreeStandUnits, or "*").</summary>
        public static bool StandFreeFor(string unitName)
        {
            Bind();
            string list = standFree != null ? standFree.Value : "*";
            foreach (string part in (list ?? "").Split(','))
            {
                string p = part.Trim();
                if (p == "*" || (unitName != null && p.Length > 0 && string.Equals(p, unitName.Trim(), StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }
    }

    /// <summary>Mechanics 2 settings (damage types, statuses, stamina, parries, mounts, limbs, combos).</summary>
    public static class MC_Mech2Cfg
    {
        public static ConfigEntry<bool> Statuses, Mounts, DamageTypes, TypeStatuses, StaminaBars, Stamina, Parry, MountSteer,
            MountPose, MountClimb, Limbs, DamageTypesAuto, Combos, ChainsStopOnStun, AutoFollowUps, AllBeamClashes;
        public static ConfigEntry<float> LimbToughness;

        public static void Init()
        {
            if (Statuses != null || MC_Cfg.File == null) return;
            ConfigFile f = MC_Cfg.File;
            using (MC_Cfg.Quiet())
            {
                const string s = "Mechanics 2";
                DamageTypes = f.Bind(s, "DamageTypes", true, "Hits have damage types that units resist or suffer.");
                DamageTypesAuto = f.Bind(s, "DamageTypesAuto", true, "Units without a set damage type get one from their weapon.");
                Statuses = f.Bind(s, "Statuses", true, "Status effects (bleeding, burning ...).");
                TypeStatuses = f.Bind(s, "TypeStatuses", true, "Damage types cause their statuses.");
                Stamina = f.Bind(s, "Stamina", true, "Units tire from attacking and dodging.");
                StaminaBars = f.Bind(s, "StaminaBars", true, "Stamina bars over units.");
                Parry = f.Bind(s, "Parry", true, "Units parry and guard.");
                Mounts = f.Bind(s, "Mounts", true, "Units ride their mounts.");
                MountSteer = f.Bind(s, "MountSteer", true, "Riders steer their mounts.");
                MountPose = f.Bind(s, "MountPose", true, "Riders sit on their mounts.");
                MountClimb = f.Bind(s, "MountClimb", true, "Riders climb back on.");
                Limbs = f.Bind(s, "Limbs", true, "Limbs can be crippled.");
                LimbToughness = f.Bind(s, "LimbToughness", 100f, "How much a limb takes before it is crippled (%).");
                Combos = f.Bind(s, "Combos", true, "Melee combos.");
                ChainsStopOnStun = f.Bind(s, "ChainsStopOnStun", true, "A stun breaks a combo chain.");
                AutoFollowUps = f.Bind(s, "AutoFollowUps", true, "Combos follow up by themselves.");
                AllBeamClashes = f.Bind(s, "AllBeamClashes", false, "Every two opposing beams clash.");
            }
        }

        public static bool On(ConfigEntry<bool> entry)
        {
            return entry != null && entry.Value;
        }
    }

    /// <summary>Mechanics 3 settings (behaviours, pickups, weather, morale, levels, cover).</summary>
    public static class MC_Mech3Cfg
    {
        public static ConfigEntry<bool> Pickups, Behaviours, Teamwork, TeamworkAll, Rain, Night, Morale, LevelUp, LevelAura, AimLeads;
        public static ConfigEntry<int> WindDir, Wind, PickupUse, Cover;
        public static ConfigEntry<float> RainFire, MaxLevel, Gravity, CoverToughness, Courage;

        public static void Init()
        {
            if (Behaviours != null || MC_Cfg.File == null) return;
            ConfigFile f = MC_Cfg.File;
            using (MC_Cfg.Quiet())
            {
                const string s = "Mechanics 3";
                Behaviours = f.Bind(s, "Behaviours", true, "Units keep formation, flank and fall back.");
                Pickups = f.Bind(s, "Pickups", false, "Weapons and items can be picked up.");
                PickupUse = f.Bind(s, "PickupUse", 0, "How pickups are used: 0 swap, 1 keep, 2 throw.");
                Teamwork = f.Bind(s, "Teamwork", true, "Units with teamwork moves team up.");
                TeamworkAll = f.Bind(s, "TeamworkAll", false, "Every unit can team up.");
                AimLeads = f.Bind(s, "AimLeads", true, "Ranged units lead moving targets.");
                Morale = f.Bind(s, "Morale", true, "Units can lose heart and run.");
                Courage = f.Bind(s, "Courage", 100f, "How brave units are (%).");
                LevelUp = f.Bind(s, "LevelUp", true, "Units level up from kills.");
                LevelAura = f.Bind(s, "LevelAura", true, "Levelled units glow.");
                MaxLevel = f.Bind(s, "MaxLevel", 5f, "Highest level.");
                Rain = f.Bind(s, "Rain", false, "Rain (puts out fire).");
                RainFire = f.Bind(s, "RainFire", 40f, "How much rain weakens fire (%).");
                Night = f.Bind(s, "Night", false, "Night battles.");
                Wind = f.Bind(s, "Wind", 0, "Wind: 0 none, 1 light, 2 strong, 3 storm.");
                WindDir = f.Bind(s, "WindDirection", 0, "Wind direction in degrees.");
                Gravity = f.Bind(s, "Gravity", 100f, "Gravity (%).");
                Cover = f.Bind(s, "Cover", 0, "Cover pieces on the field: 0 none to 3 many.");
                CoverToughness = f.Bind(s, "CoverToughness", 100f, "How much cover takes (%).");
            }
        }

        public static bool On(ConfigEntry<bool> entry) { return entry != null && entry.Value; }
        public static float Num(ConfigEntry<float> entry, float fallback) { return entry != null ? entry.Value : fallback; }
        public static int Int(ConfigEntry<int> entry) { return entry != null ? entry.Value : 0; }
    }
}
