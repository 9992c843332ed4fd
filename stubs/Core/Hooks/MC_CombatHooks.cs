// Stand-in for the core plug-in (garneno.unitcreator): the combat settings and the hit chain
// (Intercepts -> Defences -> AttackMods -> HitLanding -> health lowered -> HitTaken -> Died).
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_CombatHooks
    {
        // ----- settings (bound from the core's config file by Install) ---------
        public static ConfigEntry<bool> DomainScenery, Shouts, DomainExpansionFx, DomainSlowMo, ScreenFx, SlowMotion,
            NaoyaAim, UnitBars, AbilitySounds, Banners, HitStop, CameraShake, NaoyaGhostColours, NaoyaPlan,
            NaoyaBreakouts, Naoya24fps, BeamClashes, ClashSlowMo, GameSwings, ClanRun, ClanBrinkHold, MobRageLocks,
            LuffyClassicArms, NaturalAbilities, ReworkedMoves, SeriesMeters, TeamHud, DomainClashes,
            DomainBarrierRules, NaoyaTouch, NaoyaRuleBreak, NaoyaQueue, NaoyaFrameHit, NaoyaCounter, NaoyaAutoCancel,
            ForcedPunches, KeepPremadeEdits, ShowPremadesLocal, Overheads, StatusLookCfg, AutoPoseCfg, UniqueWindupCfg;
        public static ConfigEntry<float> AbilitySoundVolume, LookQualityCfg, QualityCfg, ParticlesCfg,
            ClashLengthCfg, DomainClashLengthCfg, StalemateChanceCfg, DomainStalemateCfg;

        static bool installed;

        public static bool On(ConfigEntry<bool> entry, bool fallback = true)
        {
            return entry == null ? fallback : entry.Value;
        }

        static float Num(ConfigEntry<float> entry, float fallback) { return entry == null ? fallback : entry.Value; }

        /// <summary>Effects quality, 0..1.</summary>
        public static float Quality { get { return Mathf.Clamp01(Num(QualityCfg, 1f)); } }
        /// <summary>Particle amount multiplier.</summary>
        public static float Particles { get { return Mathf.Max(0f, Num(ParticlesCfg, 1f)); } }
        public static float ClashLength { get { return Num(ClashLengthCfg, 1f); } }
        public static float DomainClashLength { get { return Num(DomainClashLengthCfg, 8f); } }
        public static float StalemateChance { get { return Num(StalemateChanceCfg, 10f); } }
        public static float DomainStalemate { get { return Num(DomainStalemateCfg, 10f); } }
        public static bool OverheadShown { get { return On(Overheads, true); } }
        public static bool StatusLooks { get { return On(StatusLookCfg, true); } }
        public static bool AutoPoses { get { return On(AutoPoseCfg, true); } }
        public static bool UniqueWindups { get { return On(UniqueWindupCfg, true); } }

        /// <summary>Binds the combat settings once (the core calls it at start; packs may call it again).</summary>
        public static void Install()
        {
            if (installed || MC_Cfg.File == null) return;
            installed = true;
            ConfigFile f = MC_Cfg.File;
            using (MC_Cfg.Quiet())
            {
                const string fx = "Effects", cb = "Combat", hud = "HUD", ch = "Characters";
                QualityCfg = f.Bind(fx, "Quality", 1f, "Effects quality, 0 (lowest) to 1 (full).");
                ParticlesCfg = f.Bind(fx, "Particles", 1f, "Particle amount multiplier.");
                LookQualityCfg = f.Bind(fx, "LookQuality", 1f, "Series looks: 0 simple, 1 normal, 2 rich.");
                ScreenFx = f.Bind(fx, "ScreenEffects", true, "Screen flashes, tints and frames.");
                SlowMotion = f.Bind(fx, "SlowMotion", true, "Short slow motion on big moments.");
                CameraShake = f.Bind(fx, "CameraShake", true, "Camera shake on impacts.");
                HitStop = f.Bind(fx, "HitStop", true, "A short freeze on heavy hits.");
                StatusLookCfg = f.Bind(fx, "StatusLooks", true, "Burning, frozen and other statuses show on the body.");
                AutoPoseCfg = f.Bind(fx, "AutoPoses", true, "Units strike poses while casting.");
                UniqueWindupCfg = f.Bind(fx, "UniqueWindups", true, "Each ability gets its own wind-up look.");
                DomainScenery = f.Bind(fx, "DomainScenery", true, "Domains build their scenery.");
                DomainExpansionFx = f.Bind(fx, "DomainExpansionEffects", true, "Domain expansion effects.");
                DomainSlowMo = f.Bind(fx, "DomainSlowMotion", true, "Slow motion when a domain opens.");
                ClashSlowMo = f.Bind(fx, "ClashSlowMotion", true, "Slow motion in beam struggles.");
                Banners = f.Bind(hud, "Banners", true, "Big ability name banners.");
                Shouts = f.Bind(hud, "Shouts", false, "Units shout their ability names.");
                Overheads = f.Bind(hud, "OverheadInfo", true, "Bars and meters over units.");
                UnitBars = f.Bind(hud, "UnitBars", true, "Health bars over units.");
                TeamHud = f.Bind(hud, "TeamHud", true, "The team panel during battle.");
                AbilitySounds = f.Bind(cb, "AbilitySounds", true, "Abilities play sounds.");
                AbilitySoundVolume = f.Bind(cb, "AbilitySoundVolume", 100f, "Ability sound volume (%).");
                BeamClashes = f.Bind(cb, "BeamClashes", true, "Opposing beams clash.");
                ClashLengthCfg = f.Bind(cb, "ClashLength", 1f, "Beam struggle length multiplier.");
                StalemateChanceCfg = f.Bind(cb, "StalemateChance", 10f, "Chance (%) a beam struggle ends even.");
                DomainClashes = f.Bind(cb, "DomainClashes", true, "Domains opened together clash.");
                DomainClashLengthCfg = f.Bind(cb, "DomainClashLength", 8f, "Domain clash length (s).");
                DomainStalemateCfg = f.Bind(cb, "DomainStalemate", 10f, "Chance (%) a domain clash ends even.");
                DomainBarrierRules = f.Bind(cb, "DomainBarrierRules", true, "Domain barriers keep units in.");
                GameSwings = f.Bind(cb, "GameSwings", true, "Melee weapons keep the game's own swings.");
                NaturalAbilities = f.Bind(cb, "NaturalAbilities", false, "Abilities fire only when they make sense.");
                ReworkedMoves = f.Bind(cb, "ReworkedMoves", true, "The reworked versions of moves.");
                SeriesMeters = f.Bind(cb, "SeriesMeters", true, "Series meters (cursed energy, ki ...).");
                ForcedPunches = f.Bind(cb, "ForcedPunches", true, "Fist rushes always punch.");
                NaoyaAim = f.Bind(ch, "NaoyaAim", true, "Projection Sorcery: possessed aim.");
                NaoyaGhostColours = f.Bind(ch, "NaoyaGhostColours", true, "Projection Sorcery: coloured frames.");
                NaoyaPlan = f.Bind(ch, "NaoyaPlan", true, "Projection Sorcery: planned moves.");
                NaoyaBreakouts = f.Bind(ch, "NaoyaBreakouts", true, "Projection Sorcery: breakouts.");
                Naoya24fps = f.Bind(ch, "Naoya24fps", false, "Projection Sorcery: 24 frames per second look.");
                NaoyaTouch = f.Bind(ch, "NaoyaTouch", true, "Projection Sorcery: touch freezes.");
                NaoyaRuleBreak = f.Bind(ch, "NaoyaRuleBreak", true, "Projection Sorcery: rule breaks.");
                NaoyaQueue = f.Bind(ch, "NaoyaQueue", true, "Projection Sorcery: queued moves.");
                NaoyaFrameHit = f.Bind(ch, "NaoyaFrameHit", true, "Projection Sorcery: frame hits.");
                NaoyaCounter = f.Bind(ch, "NaoyaCounter", true, "Projection Sorcery: counters.");
                NaoyaAutoCancel = f.Bind(ch, "NaoyaAutoCancel", true, "Projection Sorcery: auto cancel.");
                ClanRun = f.Bind(ch, "ClanRun", true, "Clan head runs under pressure.");
                ClanBrinkHold = f.Bind(ch, "ClanBrinkHold", true, "Clan head holds at the brink.");
                MobRageLocks = f.Bind(ch, "MobRageLocks", false, "Mob's rage stages lock abilities.");
                LuffyClassicArms = f.Bind(ch, "LuffyClassicArms", false, "Classic stretching arms.");
                KeepPremadeEdits = f.Bind("Premades", "KeepPremadeEdits", true, "Keep your edits to premade units.");
                ShowPremadesLocal = f.Bind("Premades", "ShowPremadesLocal", false, "Show premades in the local unit list.");
            }
        }

        // ----- per-hit state ----------------------------------------------------
        /// <summary>The ability whose effects are running now (named in HitLanding).</summary>
        public static string CurrentAbility;
        /// <summary>While true, Defences are skipped (a hit that cuts through blocks).</summary>
        public static bool IgnoreDefences;

        /// <summary>Units whose damage is raised: until (Key) and extra share (Value).</summary>
        public static readonly Dictionary<Unit, KeyValuePair<float, float>> amplified = new Dictionary<Unit, KeyValuePair<float, float>>();
        static readonly Dictionary<Unit, Mark_> marks = new Dictionary<Unit, Mark_>();
        static readonly Dictionary<Unit, Link_> links = new Dictionary<Unit, Link_>();
        struct Mark_ { public Unit by; public float mult, until; }
        struct Link_ { public Unit ally; public float share, until; }

        public static int Hits, Deaths;
        static bool linking;

        /// <summary>For seconds, the unit's damage is raised by the share (0.5 = +50%).</summary>
        public static void Amplify(Unit unit, float share, float seconds)
        {
            if (unit == null) return;
            amplified[unit] = new KeyValuePair<float, float>(Time.time + seconds, share);
        }

        /// <summary>For seconds, hits on target from the marker are multiplied by mult.</summary>
        public static void Mark(Unit target, Unit by, float mult, float seconds)
        {
            if (target == null) return;
            marks[target] = new Mark_ { by = by, mult = mult, until = Time.time + seconds };
        }

        public static bool MarkedBy(Unit target, Unit by)
        {
            Mark_ m;
            return target != null && marks.TryGetValue(target, out m) && m.by == by && Time.time < m.until;
        }

        /// <summary>For seconds, the given share of the damage the unit takes goes to the ally instead.</summary>
        public static void Link(Unit unit, Unit ally, float share, float seconds)
        {
            if (unit == null || ally == null || unit == ally) return;
            links[unit] = new Link_ { ally = ally, share = Mathf.Clamp01(share), until = Time.time + seconds };
        }

        public static string UnitName(Unit unit)
        {
            if (unit == null) return "";
            string n = null;
            try { if (unit.unitBlueprint != null && unit.unitBlueprint.Entity != null) n = unit.unitBlueprint.Entity.Name; } catch (Exception) { }
            if (string.IsNullOrEmpty(n)) n = unit.name;
            return MC_Names.Pretty(n);
        }

        /// <summary>A unit is ranged when it holds a ranged weapon.</summary>
        public static bool IsRanged(Unit unit)
        {
            return unit != null && unit.GetComponentInChildren<RangeWeapon>() != null;
        }

        /// <summary>
        /// The first half of the chain: Intercepts, then Defences (unless IgnoreDefences), then the
        /// core's own modifiers and the AttackMods. False when the hit does not land.
        /// </summary>
        public static bool Before(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            foreach (MC_HitIntercept i in MC_Hooks.Intercepts.ToArray())
                if (Ask(i, victim, ref damage, damager, kind, "Intercept")) return false;
            if (!IgnoreDefences)
                foreach (MC_HitIntercept d in MC_Hooks.Defences.ToArray())
                    if (Ask(d, victim, ref damage, damager, kind, "Defence")) return false;

            KeyValuePair<float, float> amp;
            if (damager != null && amplified.TryGetValue(damager, out amp) && Time.time < amp.Key) damage *= 1f + amp.Value;
            Mark_ m;
            if (victim != null && victim.unit != null && marks.TryGetValue(victim.unit, out m) && Time.time < m.until
                && (m.by == null || m.by == damager)) damage *= m.mult;
            foreach (MC_AttackMod mod in MC_Hooks.AttackMods.ToArray())
            {
                try { mod(victim, damager, kind, ref damage); }
                catch (Exception e) { MC_Debug.Caught("AttackMod " + mod.Method.Name, e); }
            }
            return damage > 0f;
        }

        // A listener that throws counts as "did not stop the hit".
        static bool Ask(MC_HitIntercept h, DataHandler victim, ref float damage, Unit damager, int kind, string what)
        {
            try { return h(victim, ref damage, damager, kind); }
            catch (Exception e) { MC_Debug.Caught(what + " " + h.Method.Name, e); return false; }
        }

        /// <summary>HitLanding: the hit will land, raised while the victim still has its health from before it.</summary>
        public static void Landing(DataHandler victim, Unit damager, int kind, float damage, string ability)
        {
            MC_Hooks.Each(MC_Hooks.HitLanding, "HitLanding", victim, damager, kind, damage, ability ?? CurrentAbility);
        }

        /// <summary>The second half: HitTaken with the health lost, then Died when the hit killed.</summary>
        public static void After(DataHandler victim, Unit damager, int kind, float lost, bool wasAlive)
        {
            Hits++;
            MC_Hooks.Each(MC_Hooks.HitTaken, "HitTaken", victim, damager, kind, lost);
            if (wasAlive && (victim.Dead || victim.health <= 0f))
            {
                Deaths++;
                MC_Hooks.Each(MC_Hooks.Died, "Died", victim, damager);
            }
        }

        /// <summary>
        /// One hit through the whole chain: the core's order is Intercepts, Defences, AttackMods,
        /// HitLanding (a linked share goes to the ally first), the health lowered, HitTaken, Died.
        /// kind: 0 melee, 1 projectile, 2 ability, 3 other. Returns the health the victim lost.
        /// </summary>
        public static float Hit(DataHandler victim, float damage, Vector3 dir, Unit damager = null, int kind = 2, string ability = null)
        {
            if (victim == null || victim.Dead || damage <= 0f) return 0f;
            if (!Before(victim, ref damage, damager, kind)) return 0f;

            Link_ l;
            if (!linking && victim.unit != null && links.TryGetValue(victim.unit, out l) && Time.time < l.until
                && l.ally != null && l.ally.data != null && !l.ally.data.Dead)
            {
                float moved = damage * l.share;
                damage -= moved;
                linking = true;
                try { Hit(l.ally.data, moved, dir, damager, kind, ability); }
                finally { linking = false; }
            }

            Landing(victim, damager, kind, damage, ability);
            bool wasAlive = !victim.Dead && victim.health > 0f;
            float before = victim.health;
            Lower(victim, damage, dir, damager);
            float lost = Mathf.Max(0f, before - victim.health);
            After(victim, damager, kind, lost, wasAlive);
            return lost;
        }

        /// <summary>Lowers the health through the game's own health handler (the core's patch lets it pass), else directly.</summary>
        static void Lower(DataHandler victim, float damage, Vector3 dir, Unit damager)
        {
            if (victim.healthHandler == null)
            {
                victim.health = Mathf.Max(0f, victim.health - damage);
                return;
            }
            bool was = MC_GameDamage.InChain;
            MC_GameDamage.InChain = true;
            try { victim.healthHandler.TakeDamage(damage, dir, damager); }
            finally { MC_GameDamage.InChain = was; }
        }

        internal static void ClearBattle()
        {
            amplified.Clear();
            marks.Clear();
            links.Clear();
            IgnoreDefences = false;
            CurrentAbility = null;
        }
    }

    /// <summary>
    /// The core's patch on the game's HealthHandler.TakeDamage: the game's own hits (weapons, shots)
    /// run the same chain. Kind 1 when the damager holds a ranged weapon, else 0.
    /// </summary>
    public static class MC_GameDamage
    {
        /// <summary>True while the core itself is lowering health (its chain already ran).</summary>
        public static bool InChain;
        public static bool Installed { get; private set; }

        public class State { public bool run, wasAlive; public float before; public int kind; }

        /// <summary>Patches TakeDamage with the given Harmony instance (found by reflection: the core has no compile-time Harmony).</summary>
        public static void Install(object harmony)
        {
            if (Installed || harmony == null) return;
            try
            {
                System.Type ht = harmony.GetType();
                System.Type hm = ht.Assembly.GetType("HarmonyLib.HarmonyMethod");
                System.Reflection.MethodInfo original = typeof(HealthHandler).GetMethod("TakeDamage");
                object pre = System.Activator.CreateInstance(hm, typeof(MC_GameDamage).GetMethod("Prefix"));
                object post = System.Activator.CreateInstance(hm, typeof(MC_GameDamage).GetMethod("Postfix"));
                foreach (System.Reflection.MethodInfo m in ht.GetMethods())
                {
                    System.Reflection.ParameterInfo[] ps = m.GetParameters();
                    if (m.Name != "Patch" || ps.Length < 3 || ps[0].ParameterType != typeof(System.Reflection.MethodBase) || ps[1].ParameterType != hm) continue;
                    var args = new object[ps.Length];
                    args[0] = original; args[1] = pre; args[2] = post;
                    m.Invoke(harmony, args);
                    Installed = true;
                    return;
                }
            }
            catch (System.Exception e) { MC_PatchGuard.Fail("HealthHandler.TakeDamage", e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }

        public static bool Prefix(HealthHandler __instance, ref float damage, Unit damager, out State __state)
        {
            __state = new State();
            DataHandler victim = __instance.data;
            if (InChain || victim == null || victim.Dead || damage <= 0f) return true;
            int kind = MC_CombatHooks.IsRanged(damager) ? 1 : 0;
            if (!MC_CombatHooks.Before(victim, ref damage, damager, kind)) return false;
            MC_CombatHooks.Landing(victim, damager, kind, damage, null);
            __state.run = true;
            __state.kind = kind;
            __state.before = victim.health;
            __state.wasAlive = victim.health > 0f;
            return true;
        }

        public static void Postfix(HealthHandler __instance, float damage, Unit damager, State __state)
        {
            if (__state == null || !__state.run || __instance.data == null) return;
            DataHandler victim = __instance.data;
            MC_CombatHooks.After(victim, damager, __state.kind, Mathf.Max(0f, __state.before - victim.health), __state.wasAlive);
        }
    }
}
