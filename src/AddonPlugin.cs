/*
 * Sets up the addon layer as a BepInEx plugin that depends on the core plugin. On Awake it binds
 * two effect-style settings and the hero settings, registers the addon catalogs, and applies three
 * Harmony patch sets under its own id. Any failure inside that block is logged rather than thrown.
 * MC_AddonInit.Register connects the addon's handlers to the shared static delegates, events and
 * lists on MC_Hooks and MC_AbilityEd. The core then calls back through them for editor UI, premade
 * units, battle state, and each stage of a hit: intercepts, defences, attack modifiers, landing,
 * damage taken and death.
 */
using BepInEx;
using HarmonyLib;
using Landfall.TABS;

namespace GarneNo
{
    [BepInPlugin("garneno.unitcreator.addons", "UC++ Addons", "2.3.0")]
    [BepInDependency("garneno.unitcreator", BepInDependency.DependencyFlags.HardDependency)]
    public class AddonPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            // This runs before the try block, so an exception here escapes Awake instead of
            // reaching the error log below.
            MC_SaveGuardAddonRunner.Start();
            try
            {
                // Start mark, later passed to MC_LoadTiming.Ms so the log line reports how long
                // this start-up block took.
                double tb = MC_LoadTiming.Now;
                // BepInEx Bind takes a section, key, default value and description, and the
                // returned entry is kept for the effects code to read. This one defaults to on.
                MC_SigFx.Cfg = MC_Cfg.File.Bind("Effects Style", "SignatureEffects", true,
                    "Layered 3D effects on top of Jujutsu Kaisen, My Hero Academia and Dragon Ball moves and on the playable heroes: energy gathering into the hands, ground reaction, projectile bodies. Off = the effects as they were before.");
                // Defaults to off, unlike SignatureEffects above.
                MC_SigFx.AuraCfg = MC_Cfg.File.Bind("Effects Style", "SignatureAuras", false,
                    "The 3D signature auras (the tall per-character aura and the ki blaze on Dragon Ball forms). Off (the default) = the older form aura and no extra aura layer.");
                MC_HeroSettings.Bind(MC_Cfg.File);
                MC_AddonInit.Register();
                MC_AddonRenames.Register();
                MC_AddonOptionMore.Register();
                var harmony = new Harmony("garneno.addons.patch");
                MC_Freeze.Install(harmony);
                MC_LocalList.Install(harmony);
                MC_LivePieceFix.Install(harmony);
                MC_LoadTiming.Log("UC++ Addons start-up (ability catalog, hooks) " + MC_LoadTiming.Ms(tb));
                Logger.LogInfo("UC++ Addons registered with the UC++ core");
            }
            catch (System.Exception e) { Logger.LogError("UC++ Addons failed to register: " + e); }
        }
    }

    public static class MC_AddonInit
    {
        /// <summary>
        /// Set on the first call so a second Register call adds nothing. Without it, every += and
        /// Add below would attach a duplicate handler.
        /// </summary>
        static bool done;

        public static void Register()
        {
            if (done) return;
            done = true;
            MC_AbilityCatalogData.Register();
            MC_UnitPowerSections.Register();
            MC_AddonPresets.Register();
            MC_Guns2.Register();
            MC_Costume.Start();
            // These lambdas read the catalog each time they are called, so the core sees the
            // current lists rather than a copy taken at registration.
            MC_Hooks.ActionNames = () => MC_AbilityCatalog.ActionNames;
            MC_Hooks.TriggerNames = () => MC_AbilityCatalog.TriggerNames;
            MC_Hooks.ConditionNames = () => MC_AbilityCatalog.Conditions;
            MC_Hooks.TargetNames = () => MC_AbilityCatalog.Targets;
            MC_Hooks.FieldVisible = MC_AbilityPanel.Visible;
            MC_Hooks.GroupHeader = MC_AbilityPanel.ApplyHeader;
            MC_Hooks.FieldLabel = MC_AbilityPanel.ApplyLabel;
            // Builds the slot key from the number. For example, n = 3 gives "ab3", and the name of
            // that slot's main action is returned.
            MC_Hooks.SlotName = (bp, n) => MC_AbilityPanel.MainAction(bp, "ab" + n).Name;
            MC_AbilityEd.DescribeHook = MC_AbilityPanel.Describe;
            MC_AbilityEd.LabelHook = MC_AbilityPanel.Label;
            MC_AbilityEd.HeaderHook = MC_AbilityPanel.Header;
            MC_AbilityEd.OptionInfoHook = MC_AbilityPanel.OptionInfo;
            MC_AbilityEd.WithAbilitiesHook = MC_AbilityLibrary.WithAbilities;
            MC_AbilityEd.LibraryNamesHook = () => MC_AbilityLibrary.Names;
            // Each time the core asks for ability buttons, this adds one "FX" button wired to the
            // preview's toggle and open callbacks.
            MC_Hooks.AbilityButtons += (unit, add) =>
                add("FX", MC_FxPreview.Instance.Toggle, MC_FxPreview.Instance.Open,
                    "FX preview: play a slot's wind-up, release, impact and aftermath on the preview model, without a battle.");
            MC_Hooks.EditorWindows = MC_FxPreview.Instance.Window;
            MC_Hooks.EditorTick += MC_FxPreview.Instance.Tick;
            MC_Hooks.EditorHost += host => host.AddComponent<MC_BossBar>();
            // Hands out the kept premade message once. The field is cleared, so later calls return
            // null until a new message is stored.
            MC_Hooks.TakeMessage = () =>
            {
                string m = MC_Premades.KeptMessage;
                MC_Premades.KeptMessage = null;
                return m;
            };
            MC_Hooks.IsPremade = MC_Premades.IsPremade;
            MC_Hooks.EnsurePremades += MC_Premades.Ensure;
            MC_Hooks.EnsurePremades += MC_Guns2.Ensure;
            MC_Hooks.Installed += MC_PossessHud.Ensure;
            MC_Hooks.Patch += MC_Freeze.Install;
            MC_Hooks.Patch += MC_MightPlay.Install;
            MC_Hooks.Patch += MC_AizenPlay.Install;
            MC_Hooks.Patch += MC_DavidPlay.Install;
            MC_Hooks.Patch += MC_DabiPlay.Install;
            MC_Hooks.Patch += MC_LocalList.Install;
            MC_Hooks.BattleHud += MC_TeamHud.Draw;
            MC_Hooks.Guarded += MC_UnitPowers.NoteGuard;
            MC_Hooks.BlockCut += MC_UnitPowers.NoteBlockCut;
            MC_Hooks.TestCleanup += MC_MobRage.RestoreVolume;
            // A routine is held only while at least one time stop is active, the owner is frozen,
            // and the owner is not breaking free. With no active stop, the freeze check is
            // skipped.
            MC_Hooks.RoutineHeld = owner => MC_TimeStop.Active.Count > 0
                && MC_Freeze.IsFrozen(owner) && !MC_Speedster.Breaking(owner);
            MC_Hooks.ImpulseHeld = MC_Freeze.AddImpulse;
            MC_Hooks.FxFrozen = (owner, pos, follow) =>
                MC_TimeStop.Active.Count > 0
                && MC_FxFreeze.ShouldFreeze(owner, pos, follow);
            MC_Hooks.TagFx += MC_FxFreeze.Tag;
            MC_Hooks.TimeStopped = () => MC_TimeStop.Active.Count > 0;
            MC_Hooks.DomainOpen = MC_DomainScene.AnyOpen;
            // Reports busy while any domain is open, any time stop is active or any beam struggle
            // is live.
            MC_Hooks.Busy = () => MC_DomainScene.AnyOpen() || MC_TimeStop.Active.Count > 0
                || MC_ClashMatch.live.Count > 0;
            MC_Hooks.BattleEnded += EndBattle;
            MC_Hooks.DebugLines += sb =>
            {
                var lead = MC_DomainClash.LeadClash();
                // The lead clash share is shown as a rounded percentage. For example, a share of
                // 0.424 prints as "42%".
                sb.AppendLine("Domains open: " + (MC_DomainScene.AnyOpen() ? "yes" : "no")
                    + ", domain clash: " + (lead != null ? lead.name + " " + UnityEngine.Mathf.RoundToInt(lead.share * 100f) + "%" : "none")
                    + ", beam struggles: " + MC_ClashMatch.live.Count);
            };
            // Registered in the order SureHit, MC_Naoya, then TimeStopHit.
            MC_Hooks.Intercepts.Add(SureHit);
            MC_Hooks.Intercepts.Add(MC_Naoya.Intercept);
            MC_Hooks.Intercepts.Add(TimeStopHit);
            MC_Hooks.HitLanding += Landing;
            MC_Hooks.AttackMods.Add(MC_Passives.Attack);
            MC_Hooks.Defences.Add(Defend);
            MC_Hooks.Defences.Add(MC_HeroCore.Defend);
            MC_Hooks.AttackMods.Add(MC_HeroCore.Attack);
            MC_Hooks.HitTaken += MC_HeroCore.Taken;
            MC_Hooks.Died += MC_HeroCore.Died;
            MC_Hooks.AttackMods.Add(MC_SeriesMeter.Attack);
            MC_Hooks.Died += MC_SeriesMeter.Died;
            MC_Hooks.HitTaken += MC_MobRevamp.Hit;
            MC_Hooks.Died += MC_MobRevamp.Died;
            MC_Hooks.HitTaken += MC_Rework.Hit;
            MC_Hooks.Died += MC_Rework.Died;
            MC_Hooks.HitTaken += MC_SandeMoves.Hit;
            MC_Hooks.Died += MC_SandeMoves.Died;
            MC_Hooks.HitTaken += MC_Luffy.Hit;
            MC_Hooks.HitTaken += MC_Passives.AfterHit;
            MC_Hooks.Died += MC_Passives.Died;
        }

        /// <summary>
        /// Always returns false. Its only effect is marking the victim while the domain sure-hit
        /// rule is on.
        /// </summary>
        static bool SureHit(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            if (MC_DomainRules.SureHit) MC_DomainRules.MarkSureHit(victim);
            return false;
        }

        /// <summary>
        /// Adapts the intercept signature for MC_TimeStop and drops the kind argument.
        /// </summary>
        static bool TimeStopHit(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            return MC_TimeStop.Intercept(victim, ref damage, damager);
        }

        /// <summary>
        /// Every landed hit is reported to unit powers, MC_Naoya and domain rules. Only kind 2 hits
        /// also go to MC_SlotTools, together with the ability name.
        /// </summary>
        static void Landing(DataHandler victim, Unit damager, int kind, float damage, string ability)
        {
            MC_UnitPowers.NoteHit(victim, damager, kind, damage, ability);
            MC_Naoya.OnHitDealt(victim, damager, kind);
            MC_DomainRules.OnHit(victim, damager, kind);
            if (kind == 2) MC_SlotTools.OnAbilityHit(victim, damager, damage, ability);
        }

        /// <summary>
        /// Reorders the arguments to fit MC_Passives.Defend, which takes damage by ref last.
        /// </summary>
        static bool Defend(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            return MC_Passives.Defend(victim, damager, kind, ref damage);
        }

        /// <summary>
        /// Clears battle-only state. It destroys every domain scene object and any line renderer
        /// whose object name starts with "MC_Domain", resets clash and hero state, and resumes
        /// every active time stop.
        /// </summary>
        static void EndBattle()
        {
            foreach (var scene in UnityEngine.Object.FindObjectsOfType<MC_DomainScene>())
                if (scene != null) UnityEngine.Object.Destroy(scene.gameObject);
            foreach (var extra in UnityEngine.Object.FindObjectsOfType<UnityEngine.LineRenderer>())
                if (extra != null && extra.gameObject.name.StartsWith("MC_Domain"))
                    UnityEngine.Object.Destroy(extra.gameObject);
            MC_DomainClash.ClearAll();
            MC_HeroCore.Clear();
            MC_HeroKits.ClearBattle();
            // Iterates over a copy, so the loop is unaffected if Resume changes
            // MC_TimeStop.Active.
            foreach (var s in new System.Collections.Generic.List<MC_TimeStop.Stop>(MC_TimeStop.Active))
                MC_TimeStop.Resume(s);
        }
    }
}
