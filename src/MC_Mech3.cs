/*
 * Adds per-unit battle mechanics on top of the unit power store: teamwork moves, morale and rout,
 * levelling from kills, picking up, throwing and wielding loose weapons, AI target scoring, cover
 * walls, and arena weather, gravity and night. Register adds the settings sections and subscribes
 * handlers to the shared attack, hit, death, scan and battle-end hooks. Each unit's settings are
 * read once into a cached Cfg, and its changing values live in a State; both are keyed by
 * DataHandler in dictionaries handed to MC_BattleReset.Track. The internal Tick methods advance
 * the mechanics each time they are called, and the longer actions run as coroutines on
 * MC_M3Runner.Instance. Anything ArenaBegin, CoverBegin or a wield changes in the scene is
 * recorded and undone by BattleOver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using GarneNo.Fields;
using UnityEngine;

namespace GarneNo
{
    // More unit mechanics, set per unit: Teamwork Moves, Morale and Rout, Level Up in Battle,
    // arena effects and cover, Pick Up and Throw, AI Behaviour and Target Priority.
    public static class MC_Mech3
    {
        /// <summary>
        /// Guards Register so the sections and hook handlers are added only once, however many
        /// times it is called.
        /// </summary>
        static bool registered;

        /// <summary>
        /// The Teamwork move dropdown saves a position in this array. 0 means a move is picked on
        /// each attempt, and 1 to 4 match the cases in Joint's switch (4 and any other value run
        /// TwinBlast), so the order must not change.
        /// </summary>
        public static readonly string[] TeamMoves = { "Auto (pick one each time)", "Cross slash", "Combo slam", "Launch and spike", "Twin blast" };
        /// <summary>
        /// The saved m3ai.profile value is a position here. 0 leaves the game's AI alone, and
        /// Cfg.BehaveOn is true only when this or the target priority is above 0.
        /// </summary>
        public static readonly string[] Profiles = { "Game default", "Aggressive", "Defensive (hold its ground)", "Kite (keep its distance)", "Protect an ally", "Skirmisher (hit and run)" };
        /// <summary>
        /// The saved m3ai.target value is a position here and is the priority passed to Score.
        /// Cases 2 to 9 there match entries 2 to 9, while 0 and 1 both fall to the plain
        /// nearest-first score.
        /// </summary>
        public static readonly string[] Priorities =
        {
            "Game default", "Nearest", "Weakest (least health)", "Strongest (most health)",
            "Most expensive", "Healers first", "Ranged first", "Most wounded (% health)",
            "Whoever hit it or its ward last", "Same target as its summoner (else the nearest ally's)",
        };
        /// <summary>
        /// Read clamps the saved ward choice to a valid position in this array.
        /// </summary>
        public static readonly string[] Wards = { "Weakest ally", "Most expensive ally", "Nearest ally", "Healers", "Ranged allies" };

        // ------------------------------------------------------------ settings keys + reading
        const string Mode = ":Follow the setting/Always/Never";

        /// <summary>
        /// Initialises the global mechanics config, adds the settings sections, and adds one
        /// handler for each combat event. The early return keeps handlers from being added twice,
        /// which would make every effect run twice per event.
        /// </summary>
        public static void Register()
        {
            if (registered) return;
            registered = true;
            MC_Mech3Cfg.Init();
            MC_UnitPowerStore.AddSections(AddSections);
            MC_Hooks.Summary += Summary;
            MC_Hooks.AttackMods.Add(Attack);
            MC_Hooks.HitTaken += Taken;
            MC_Hooks.Died += Died;
            MC_Hooks.UnitScanned += Scanned;
            MC_Hooks.BattleEnded += BattleOver;
        }

        /// <summary>
        /// Shorthand that forwards to MC_UnitPowerStore.D, so the section lists below stay short.
        /// </summary>
        static MC_UnitPowerStore.Def D(string key, GarneNo.Fields.UI_FieldType type, string label, object def)
        {
            return MC_UnitPowerStore.D(key, type, label, def);
        }

        /// <summary>
        /// Adds this class's setting sections to the shared list. Each key is "prefix|Title", and
        /// the prefix matches the first part of the keys Read and Summary look up, such as
        /// m3team.enabled. A dropdown label is "Label:option/option/...", and its stored int is the
        /// chosen option's position.
        /// </summary>
        static void AddSections(List<KeyValuePair<string, MC_UnitPowerStore.Def[]>> sections)
        {
            // Teamwork Moves — two team-mates strike together.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m3team|Teamwork Moves", new[]
            {
                D("enabled", UI_FieldType.Bool, "Enabled", false),
                D("move", UI_FieldType.Dropdown, "Joint attack:" + string.Join("/", TeamMoves), 0),
                D("partner", UI_FieldType.Dropdown, "Teams up with:Any ally/Same kind of unit only/Allies with Teamwork Moves only", 0),
                D("range", UI_FieldType.FloatField, "Partner within (m)", 5f),
                D("cooldown", UI_FieldType.FloatField, "Cooldown (s)", 10f),
                D("damage", UI_FieldType.FloatField, "Damage", 60f),
            }));

            // Morale and Rout.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m3morale|Morale and Rout", new[]
            {
                D("mode", UI_FieldType.Dropdown, "Morale:Follow the setting/Always/Never (fearless)", 0),
                D("courage", UI_FieldType.FloatField, "Courage % (more = breaks later)", 100f),
                D("leader", UI_FieldType.Bool, "Leader (steadies allies nearby; its death shakes them)", false),
            }));

            // Level Up in Battle.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m3level|Level Up in Battle", new[]
            {
                D("mode", UI_FieldType.Dropdown, "Levels up from kills:Follow the setting/Always/Never", 0),
                D("max", UI_FieldType.IntField, "Max level (0 = the setting)", 0),
                D("kills", UI_FieldType.IntField, "Kills per level", 1),
                D("damage", UI_FieldType.FloatField, "Damage % per level", 15f),
                D("health", UI_FieldType.FloatField, "Max health % per level", 10f),
                D("speed", UI_FieldType.FloatField, "Speed % per level", 5f),
                D("colour", UI_FieldType.Vector3Field, "Level aura R,G,B (0-1)", new Vector3(1, 0.85f, 0.3f)),
            }));

            // Pick Up and Throw.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m3pickup|Pick Up and Throw", new[]
            {
                D("mode", UI_FieldType.Dropdown, "Picks up weapons of the dead and rocks:Follow the setting/Always/Never", 0),
                D("power", UI_FieldType.FloatField, "Throw damage %", 100f),
                D("use", UI_FieldType.Dropdown, "Picked-up weapons:Follow the setting/Throw/Wield/Both", 0),
            }));

            // AI Behaviour and Target Priority; takes over the older "ai|" section when fields are crossed.
            var ai = new List<MC_UnitPowerStore.Def>
            {
                D("profile", UI_FieldType.Dropdown, "Behaviour:" + string.Join("/", Profiles), 0),
                D("target", UI_FieldType.Dropdown, "Targets:" + string.Join("/", Priorities), 0),
                D("guardRadius", UI_FieldType.FloatField, "Defensive: holds ground within (m)", 8f),
                D("kiteDistance", UI_FieldType.FloatField, "Kite: keeps enemies this far (m)", 8f),
                D("ward", UI_FieldType.Dropdown, "Protect:" + string.Join("/", Wards), 0),
                D("retarget", UI_FieldType.FloatField, "Re-checks its target every (s)", 1f),
                D("hitRun", UI_FieldType.FloatField, "Skirmisher: backs off after a hit for (s)", 1.2f),
            };
            // FindIndex returns -1 when no older "ai|" section is in the list, and the merge below
            // is skipped in that case.
            string title = "Behaviour and Target Priority";
            int mi = sections.FindIndex(kv => kv.Key != null && kv.Key.StartsWith("ai|"));
            // When crossing fields is on and an older ai section exists, its fields move into this
            // section under an "ai." prefix, and the old section is removed. Only the "preset"
            // field's label changes, so the two preset controls can be told apart.
            if (MC_Mech2.CrossFields && mi >= 0)
            {
                foreach (var d in sections[mi].Value)
                    ai.Add(D("ai." + d.Key, d.Type, d.Key == "preset" ? d.Label.Replace("Preset:", "Movement preset:") : d.Label, d.Default));
                sections.RemoveAt(mi);
                title = "AI Behaviour and Target Priority";
            }
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m3ai|" + title, ai.ToArray()));
        }

        /// <summary>
        /// Adds one short line per non-default setting to a unit's summary. Morale mode 2 is
        /// "Never", shown as Fearless, while level and pickup modes count only when set to Always
        /// (1). Profile and target indices of 0, or past the array end, add nothing.
        /// </summary>
        static void Summary(UnitBlueprint bp, List<string> list)
        {
            if (MC_UnitPowerStore.B(bp, "m3team.enabled")) list.Add("Teamwork: " + TeamMoves[Mathf.Clamp(I(bp, "m3team.move"), 0, TeamMoves.Length - 1)]);
            if (I(bp, "m3morale.mode") == 2) list.Add("Fearless");
            if (MC_UnitPowerStore.B(bp, "m3morale.leader")) list.Add("Leader");
            if (I(bp, "m3level.mode") == 1) list.Add("Levels up from kills");
            if (I(bp, "m3pickup.mode") == 1) list.Add("Picks up and throws things");
            int p = I(bp, "m3ai.profile");
            if (p > 0 && p < Profiles.Length) list.Add("Behaviour: " + Profiles[p]);
            int t = I(bp, "m3ai.target");
            if (t > 0 && t < Priorities.Length) list.Add("Targets: " + Priorities[t]);
        }

        // ------------------------------------------------------------ combat hooks-
        static void Attack(DataHandler victim, Unit damager, int kind, ref float damage)
        {
            // A missing damager or a damage of zero or less is left untouched, so none of the
            // modifiers below can turn a non-hit into a hit.
            if (damager == null || damage <= 0) return;
            try
            {
                // Each level adds dmgPerLevel to the multiplier. With the default 15%, a level-2
                // attacker deals 1 + 0.15 × 2 = 1.3 times the damage. This runs before the arena
                // and cover modifiers, so those scale the already boosted amount.
                if (damager.data != null && states.TryGetValue(damager.data, out State s) && s.level > 0)
                    damage *= 1f + For(damager).dmgPerLevel * s.level;
                ArenaAttack(victim, damager, kind, ref damage);
                CoverAttack(victim, damager, kind, ref damage);
            }
            catch (Exception x) { MC_PFx.Note("mech3 attack: " + x.Message); }
        }

        /// <summary>
        /// Maps each victim to the last enemy unit that hurt it. Score's priority 8 reads it for
        /// the chooser and for its ward.
        /// </summary>
        internal static readonly Dictionary<DataHandler, Unit> lastHitBy = MC_BattleReset.Track(new Dictionary<DataHandler, Unit>());

        /// <summary>
        /// Handles a hit only when health was actually lost and the victim is still alive. It feeds
        /// morale, the last-attacker map and weapon knock-loose checks, and an exception is logged
        /// rather than passed back into the hit event.
        /// </summary>
        static void Taken(DataHandler victim, Unit damager, int kind, float lost)
        {
            try
            {
                if (lost > 0f && MC_PFx.Alive(victim))
                {
                    MoraleHit(victim, damager, lost);
                    BehaveHit(victim, damager);
                    DisarmHit(victim, damager, kind, lost);
                }
            }
            catch (Exception x) { MC_PFx.Note("mech3 hit: " + x.Message); }
        }

        /// <summary>
        /// On a death, shakes or lifts nearby morale, credits the killer toward a level, and may
        /// leave the victim's weapon on the floor. These run in that order inside one try block, so
        /// an exception in one skips the ones after it.
        /// </summary>
        static void Died(DataHandler victim, Unit killer)
        {
            try
            {
                MoraleDied(victim, killer);
                LevelKill(victim, killer);
                PickupDied(victim);
            }
            catch (Exception x) { MC_PFx.Note("mech3 death: " + x.Message); }
        }

        /// <summary>
        /// Called for each scanned unit. It makes sure the coroutine runner exists before anything
        /// can start a coroutine on it, then lets the unit join the behaviour system.
        /// </summary>
        static void Scanned(Unit unit)
        {
            MC_M3Runner.Ensure();
            BehaveScan(unit);
        }

        /// <summary>
        /// Undoes scene changes at battle end: gravity, lighting and weather, then the cover walls
        /// and junk, then wielded weapons and floor items.
        /// </summary>
        static void BattleOver()
        {
            ArenaRestore();
            CoverClear();
            PickupClear();
        }

        // ------------------------------------------------------------ config readers-
        static float F(UnitBlueprint bp, string k) { return MC_UnitPowerStore.F(bp, k); }
        /// <summary>
        /// Both readers forward to the power store with a full key such as "m3team.range".
        /// </summary>
        static int I(UnitBlueprint bp, string k) { return MC_UnitPowerStore.I(bp, k); }

        /// <summary>
        /// Returns the unit's cached settings, reading the blueprint on first use. A null handler
        /// gets the shared Plain default. Once more than 800 entries are cached, the whole cache is
        /// emptied and refilled as units are next asked for.
        /// </summary>
        internal static Cfg For(DataHandler d)
        {
            if (d == null) return Plain;
            if (cfgs.TryGetValue(d, out Cfg c)) return c;
            c = Read(d.unit != null ? d.unit.unitBlueprint : null);
            if (cfgs.Count > 800) cfgs.Clear();
            cfgs[d] = c;
            return c;
        }

        /// <summary>
        /// A null unit also gets Plain, so callers can read fields without null checks.
        /// </summary>
        internal static Cfg For(Unit u) { return u != null ? For(u.data) : Plain; }
        /// <summary>
        /// Shared default returned for null handlers and for blueprints with no stored powers.
        /// Every such unit gets this same instance, so its fields must not be written.
        /// </summary>
        static readonly Cfg Plain = new Cfg();
        /// <summary>
        /// Settings cache per unit; its entries go stale only if a blueprint's settings change
        /// while the unit is cached.
        /// </summary>
        static readonly Dictionary<DataHandler, Cfg> cfgs = MC_BattleReset.Track(new Dictionary<DataHandler, Cfg>());
        /// <summary>
        /// Runtime state per unit, created on demand by St. Has only looks, which lets some code
        /// act only on units that already have state.
        /// </summary>
        static readonly Dictionary<DataHandler, State> states = MC_BattleReset.Track(new Dictionary<DataHandler, State>());

        /// <summary>
        /// Holds one unit's settings in working units. Percent fields are stored divided by 100, so
        /// a courage of 100% is 1 and 15% damage per level is 0.15. The field defaults match the
        /// section defaults.
        /// </summary>
        internal sealed class Cfg
        {
            public bool team; public int teamMove; public int teamPartner; public float teamCooldown = 10f; public float teamDamage = 60f; public float teamRange = 5f;
            public int moraleMode; public float courage = 1f; public bool leader;
            public int levelMode; public int maxLevel; public int killsPerLevel = 1; public float dmgPerLevel = 0.15f; public float hpPerLevel = 0.1f; public float speedPerLevel = 0.05f; public Color levelColour = new Color(1f, 0.85f, 0.3f);
            public int pickupMode; public float throwPower = 1f; public int pickupUse;
            public int profile; public int priority; public float guardRadius = 8f; public float kiteDistance = 8f; public int ward; public float retarget = 1f; public float hitRun = 1.2f;

            /// <summary>
            /// Modes follow the dropdown order: 0 follows the global setting, 1 forces on and 2
            /// forces off. The same rule holds for levelling and pickups below.
            /// </summary>
            public bool MoraleOn { get { return moraleMode == 1 || (moraleMode == 0 && MC_Mech3Cfg.On(MC_Mech3Cfg.Morale)); } }
            public bool LevelOn { get { return levelMode == 1 || (levelMode == 0 && MC_Mech3Cfg.On(MC_Mech3Cfg.LevelUp)); } }
            public bool PickupOn { get { return pickupMode == 1 || (pickupMode == 0 && MC_Mech3Cfg.On(MC_Mech3Cfg.Pickups)); } }
            /// <summary>
            /// Returns 0 for throw only, 1 for wield only and 2 for both. A per-unit choice of 1 to
            /// 3 maps to 0 to 2, and 0 falls back to the global value, clamped to the same range.
            /// </summary>
            public int PickupWay { get { return pickupUse > 0 ? pickupUse - 1 : Mathf.Clamp(MC_Mech3Cfg.Int(MC_Mech3Cfg.PickupUse), 0, 2); } }
            /// <summary>
            /// Unlike the other switches, behaviour needs the global setting on in every case. A
            /// unit takes part only if it also has a non-default profile or target priority.
            /// </summary>
            public bool BehaveOn { get { return (profile > 0 || priority > 0) && MC_Mech3Cfg.On(MC_Mech3Cfg.Behaviours); } }
        }

        /// <summary>
        /// Per-unit battle values. morale starts at 100 and Shake keeps it in −20..100. routUntil
        /// is 0 when the unit is not routing, and the next* fields are Time.time deadlines.
        /// </summary>
        internal sealed class State
        {
            /// <summary>
            /// nextRoutAllowed gives a rallied unit a short window in which it cannot rout again.
            /// </summary>
            public float morale = 100f; public float routUntil; public float nextRoutAllowed;
            public int kills; public int level;
            public float nextTeam; public float nextAura;
            /// <summary>
            /// holding is true while a pickup, throw or wield animation owns the unit. Teamwork and
            /// further pickups skip the unit while it is set.
            /// </summary>
            public float nextPickup; public bool holding;
            /// <summary>
            /// disarmed marks a unit whose weapon was knocked loose, so UnarmedTick looks for a
            /// weapon for it.
            /// </summary>
            public float nextDisarm; public bool disarmed;
        }

        /// <summary>
        /// A loose object on the floor. An Item with a prefab can be wielded, while rocks and
        /// copies without a known source can only be thrown.
        /// </summary>
        internal sealed class Item
        {
            public GameObject go;
            public Rigidbody body;
            public float damage;
            public bool rock;
            /// <summary>
            /// Set while a coroutine is using the item, and cleared 1.2 s after the item is dropped
            /// again. Taken items are skipped by every search and by eviction in Keep.
            /// </summary>
            public bool taken;
            public GameObject prefab;
            public PropItemData prefabData;
        }

        /// <summary>
        /// Everything needed to put a unit back the way it was before it wielded a picked-up
        /// weapon. RestoreWielder uses it at battle end or when a wield fails midway.
        /// </summary>
        internal sealed class Wielder
        {
            public Unit unit;
            public DataHandler data;
            public Weapon weapon;
            public Weapon origRight;
            public GameObject origPrefab;
            public PropItemData origData;
            public GameObject origProjectile;
            /// <summary>
            /// The unit's own held object after it let go of it. Equip does not destroy it;
            /// RestoreWielder does.
            /// </summary>
            public GameObject dropped;
            public float attackDistance;
            public float preferedDistance;
        }

        /// <summary>
        /// Builds a Cfg from the blueprint's stored values, clamping each to a usable range. For
        /// example, a courage of 50% becomes 0.5 (never below 0.05), and a partner range of 20 m
        /// becomes 15 m. If reading throws, the fields already set are kept and the rest keep their
        /// defaults.
        /// </summary>
        static Cfg Read(UnitBlueprint bp)
        {
            // Blueprints without stored powers share Plain rather than getting their own copy.
            if (bp == null || MC_UnitPowerStore.Get(bp, false) == null) return Plain;
            Cfg c = new Cfg();
            try
            {
                c.team = MC_UnitPowerStore.B(bp, "m3team.enabled");
                c.teamMove = Mathf.Clamp(I(bp, "m3team.move"), 0, TeamMoves.Length - 1);
                c.teamPartner = I(bp, "m3team.partner");
                c.teamCooldown = Mathf.Max(1f, F(bp, "m3team.cooldown"));
                c.teamDamage = Mathf.Max(0f, F(bp, "m3team.damage"));
                c.teamRange = Mathf.Clamp(F(bp, "m3team.range"), 1f, 15f);

                c.moraleMode = I(bp, "m3morale.mode");
                c.courage = Mathf.Max(0.05f, F(bp, "m3morale.courage") / 100f);
                c.leader = MC_UnitPowerStore.B(bp, "m3morale.leader");

                c.levelMode = I(bp, "m3level.mode");
                c.maxLevel = Mathf.Max(0, I(bp, "m3level.max"));
                c.killsPerLevel = Mathf.Max(1, I(bp, "m3level.kills"));
                c.dmgPerLevel = F(bp, "m3level.damage") / 100f;
                c.hpPerLevel = F(bp, "m3level.health") / 100f;
                c.speedPerLevel = F(bp, "m3level.speed") / 100f;
                c.levelColour = MC_PFx.ToColor(MC_UnitPowerStore.V(bp, "m3level.colour"), 1f);

                c.pickupMode = I(bp, "m3pickup.mode");
                c.throwPower = Mathf.Max(0f, F(bp, "m3pickup.power") / 100f);
                c.pickupUse = I(bp, "m3pickup.use");

                c.profile = Mathf.Clamp(I(bp, "m3ai.profile"), 0, Profiles.Length - 1);
                c.priority = Mathf.Clamp(I(bp, "m3ai.target"), 0, Priorities.Length - 1);
                c.guardRadius = Mathf.Max(2f, F(bp, "m3ai.guardRadius"));
                c.kiteDistance = Mathf.Max(2f, F(bp, "m3ai.kiteDistance"));
                c.ward = Mathf.Clamp(I(bp, "m3ai.ward"), 0, Wards.Length - 1);
                c.retarget = Mathf.Max(0.25f, F(bp, "m3ai.retarget"));
                c.hitRun = Mathf.Clamp(F(bp, "m3ai.hitRun"), 0.3f, 5f);
            }
            catch (Exception x) { Debug.LogWarning("UC++ : mechanics (M9-M15) settings of a unit: " + x.Message); }
            return c;
        }

        /// <summary>
        /// Gets or creates the unit's State. Every mechanic that writes state goes through here, so
        /// a unit's first write also adds it to the states map.
        /// </summary>
        internal static State St(DataHandler d)
        {
            if (!states.TryGetValue(d, out State s)) { s = new State(); states[d] = s; }
            return s;
        }

        /// <summary>
        /// Looks up state without creating it. For example, a unit with no state is always free for
        /// teamwork, and it gains no morale boost from a kill.
        /// </summary>
        internal static bool Has(DataHandler d, out State s) { return states.TryGetValue(d, out s); }

        /// <summary>
        /// True during a battle, or while the MC_Feel try mode is active.
        /// </summary>
        internal static bool Live { get { return MC_Battle.InBattleNow() || MC_Feel.TryActive; } }

        /// <summary>
        /// Drops the vertical part so distances and directions are measured on the ground plane.
        /// </summary>
        internal static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Bosses are excluded from morale, so they never rout.
        /// </summary>
        internal static bool IsBoss(DataHandler d)
        {
            UnitBlueprint bp = d != null && d.unit != null ? d.unit.unitBlueprint : null;
            return bp != null && MC_UnitPowerStore.Get(bp, false) != null && MC_UnitPowerStore.B(bp, "boss.enabled");
        }

        // ------------------------------------------------------------ Healers, for the AI-priority mechanics-
        static readonly HashSet<string> healerWords = new HashSet<string> { "heal", "healer", "healers", "healing", "priest", "priestess", "cleric", "medic", "shaman", "monk" };
        /// <summary>
        /// Caches the healer test by unit instance id. It is not reset between battles, and it is
        /// emptied once it holds more than 600 entries.
        /// </summary>
        static readonly Dictionary<int, bool> healerCache = new Dictionary<int, bool>();

        /// <summary>
        /// Splits the name into runs of letters and checks each run against healerWords. The loop
        /// runs to name.Length inclusive, so the last word is checked too: "Monk" alone matches at
        /// i = 4, and "Mechanic" is one word that is not in the set.
        /// </summary>
        static bool HealerName(string name)
        {
            // Whole words only, so "Healthy Bot" or "Mechanic" aren't marked as healers.
            int start = -1;
            for (int i = 0; i <= name.Length; i++)
            {
                bool letter = i < name.Length && char.IsLetter(name[i]);
                if (letter && start < 0) start = i;
                else if (!letter && start >= 0)
                {
                    if (healerWords.Contains(name.Substring(start, i - start).ToLowerInvariant())) return true;
                    start = -1;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a unit counts as a healer. Role 1 is a healer and role 2 is not;
        /// otherwise a kind-0 aura or a healer word in the name of an own or game unit counts. The
        /// answer is cached per unit, including a false one left after an exception.
        /// </summary>
        internal static bool IsHealer(DataHandler d)
        {
            if (d == null || d.unit == null) return false;
            int id = d.unit.GetInstanceID();
            if (healerCache.TryGetValue(id, out bool known)) return known;
            if (healerCache.Count > 600) healerCache.Clear();
            known = false;
            try
            {
                UnitBlueprint bp = d.unit.unitBlueprint;
                if (bp != null)
                {
                    int role = MC_UnitPowerStore.I(bp, "powerset.role");
                    if (role == 1) known = true;
                    else if (role != 2)
                    {
                        if (MC_UnitPowerStore.Get(bp, false) != null && MC_UnitPowerStore.B(bp, "aura.enabled") && MC_UnitPowerStore.I(bp, "aura.kind") == 0)
                            known = true;
                        else if (bp.Entity != null && bp.Entity.Name != null)
                        {
                            var dm = GarneNo.Database.MC_DatabaseMaster._instance;
                            if (dm != null && (dm.IsOwn(bp) || dm.IsGameItem(bp, AssetType.Unit)))
                                if (HealerName(bp.Entity.Name)) known = true;
                        }
                    }
                }
            }
            catch (Exception) { }
            healerCache[id] = known;
            return known;
        }

        /// <summary>
        /// Returns the blueprint's unit cost, or 0 when the unit or blueprint is missing or the
        /// call throws. Score's "Most expensive" priority ranks targets by this value.
        /// </summary>
        internal static float Cost(DataHandler d)
        {
            try { return d.unit != null && d.unit.unitBlueprint != null ? d.unit.unitBlueprint.GetUnitCost(true) : 0f; }
            catch (Exception) { return 0f; }
        }

        /// <summary>
        /// Point 0.3 m above the main rig, used as the aim point for beams, throws and cover
        /// checks. It returns the origin when there is no rig.
        /// </summary>
        internal static Vector3 Chest(DataHandler d)
        {
            return d != null && d.mainRig != null ? d.mainRig.position + Vector3.up * 0.3f : Vector3.zero;
        }

        /// <summary>
        /// The current unit list. Most loops below walk it whole, so their cost grows with the
        /// number of units.
        /// </summary>
        internal static List<DataHandler> All() { return MC_PFx.Units(); }

        // ------------------------------------------------------------ Morale and Rout-
        static readonly Color RoutColour = new Color(0.85f, 0.85f, 0.9f);
        static readonly Color RallyColour = new Color(1f, 0.85f, 0.35f);

        /// <summary>
        /// Morale applies only to living non-boss units whose settings enable it.
        /// </summary>
        static bool MoraleOn(DataHandler d)
        {
            return d != null && !d.Dead && For(d).MoraleOn && !IsBoss(d);
        }

        /// <summary>
        /// Lowers morale by amount divided by effective courage. Effective courage is the unit's
        /// courage times the global courage percent / 100 (at least 0.05), times 1.6 for leaders.
        /// With both at 100%, a shake of 16 drops morale by 16, or by 10 for a leader.
        /// </summary>
        static void Shake(DataHandler d, float amount)
        {
            if (!MoraleOn(d)) return;
            Cfg c = For(d);
            float courage = c.courage * Mathf.Max(0.05f, MC_Mech3Cfg.Num(MC_Mech3Cfg.Courage, 100f) / 100f);
            if (c.leader) courage *= 1.6f;
            State s = St(d);
            s.morale = Mathf.Clamp(s.morale - amount / courage, -20f, 100f);
        }

        /// <summary>
        /// Only single hits over 20% of max health shake morale. Losing 40 of 100 health gives 0.4
        /// × 30 = 12 points before courage is applied.
        /// </summary>
        static void MoraleHit(DataHandler victim, Unit damager, float lost)
        {
            if (victim.maxHealth > 0f && lost > victim.maxHealth * 0.2f)
                Shake(victim, lost / victim.maxHealth * 30f);
        }

        /// <summary>
        /// Spreads a death's effect over a radius of 22 m for a leader and 10 m otherwise. Falloff
        /// runs from 1 at the body to 0.4 at the edge. Allies are shaken and the killer's team
        /// regains morale. With no killer, killerTeam is the victim's team, which the first branch
        /// already takes, so no one gains.
        /// </summary>
        static void MoraleDied(DataHandler victim, Unit killer)
        {
            if (victim == null || victim.mainRig == null) return;
            bool leader = For(victim).leader;
            Vector3 at = victim.mainRig.position;
            float radius = leader ? 22f : 10f;
            Team killerTeam = killer != null && killer.data != null ? killer.data.team : victim.team;
            foreach (DataHandler d in All())
            {
                if (d == null || d == victim || d.Dead || d.mainRig == null) continue;
                float dist = Vector3.Distance(d.mainRig.position, at);
                if (dist > radius) continue;
                // Example: an ally 5 m from an ordinary victim gets fall = 1 − 0.5 × 0.6 = 0.7 and
                // a shake of 16 × 0.7 = 11.2. A leader within 10 m halves that to 5.6.
                float fall = 1f - dist / radius * 0.6f;
                if (d.team == victim.team)
                {
                    float shake = (leader ? 45f : 16f) * fall;
                    if (LeaderNear(d, 10f)) shake *= 0.5f;
                    Shake(d, shake);
                }
                else if (d.team == killerTeam && Has(d, out State s))
                    s.morale = Mathf.Min(100f, s.morale + 8f * fall);
            }
            if (leader && victim.mainRig != null)
                MC_FloatText.Show(victim.mainRig.transform, "LEADER DOWN!", RoutColour);
        }

        /// <summary>
        /// True when another living leader of the same team is within range. The unit itself is
        /// excluded, so a leader is never steadied by itself.
        /// </summary>
        static bool LeaderNear(DataHandler d, float range)
        {
            float r2 = range * range;
            foreach (DataHandler o in All())
                if (o != null && o != d && !o.Dead && o.team == d.team && o.mainRig != null && For(o).leader
                    && (o.mainRig.position - d.mainRig.position).sqrMagnitude < r2)
                    return true;
            return false;
        }

        /// <summary>
        /// Per-frame morale update. A routing unit waits until routUntil, then rallies at 55 morale
        /// with a 6 s block on routing again. Other units regain morale near allies or lose it when
        /// outnumbered, and rout once morale falls below a threshold that rises as they are
        /// wounded.
        /// </summary>
        internal static void MoraleTick(float dt)
        {
            List<DataHandler> all = All();
            for (int i = 0; i < all.Count; i++)
            {
                DataHandler d = all[i];
                if (!MoraleOn(d) || d.mainRig == null) continue;
                State s = St(d);
                Vector3 at = d.mainRig.position;
                if (s.routUntil > 0f)
                {
                    if (Time.time >= s.routUntil)
                    {
                        s.routUntil = 0f;
                        s.morale = 55f;
                        s.nextRoutAllowed = Time.time + 6f;
                        MC_FloatText.Show(d.mainRig.transform, "RALLIED", RallyColour);
                        MC_FxStyle.Shockwave(MC_PFx.Ground(at), RallyColour, 1.6f, 0.35f, MC_FxStyle.Family.Generic);
                    }
                    continue;
                }
                int allies = 0, foes = 0;
                bool leader = false;
                // Counts allies within 10 m (squared 100) and foes within 8 m (squared 64). Any
                // ally leader within 10 m raises the recovery rate.
                for (int j = 0; j < all.Count; j++)
                {
                    DataHandler o = all[j];
                    if (o == null || o == d || o.Dead || o.mainRig == null) continue;
                    float dist = (o.mainRig.position - at).sqrMagnitude;
                    if (dist > 100f) continue;
                    if (o.team == d.team) { allies++; leader |= For(o).leader; }
                    else if (dist < 64f) foes++;
                }
                // Friends back up keeps morale; being swarmed erodes it.
                float rate = leader ? 6f : 2.5f;
                // Swarmed means more than twice as many foes as the unit plus its allies. With no
                // allies, 3 foes are enough (3 > 2), and morale then falls 3 per second through
                // Shake, so courage slows the fall.
                if (foes > (allies + 1) * 2) rate = -3f;
                if (rate < 0f) Shake(d, -rate * dt);
                else s.morale = Mathf.Min(100f, s.morale + rate * dt);

                float pct = d.maxHealth > 0f ? Mathf.Clamp01(d.health / d.maxHealth) : 1f;
                // The rout threshold is 22 at full health and rises linearly to 40 at zero health,
                // so a unit at half health routs below 31.
                float break_ = 22f + (1f - pct) * 18f;
                if (s.morale < break_ && Time.time >= s.nextRoutAllowed)
                    Rout(d, s);
            }
        }

        /// <summary>
        /// Sends the unit fleeing for 3.5 to 5.5 s. It flees from the nearest foe within 30 m, or
        /// from a point 3 m behind it when there is none. Rout does not change morale itself;
        /// MoraleTick restores it on rally.
        /// </summary>
        static void Rout(DataHandler d, State s)
        {
            DataHandler foe = NearestFoe(d, 30f);
            Vector3 from = foe != null ? foe.mainRig.position : d.mainRig.position - d.mainRig.transform.forward * 3f;
            float dur = UnityEngine.Random.Range(3.5f, 5.5f);
            s.routUntil = Time.time + dur;
            MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Run, dur, 0f, from, RoutColour);
            MC_FloatText.Show(d.mainRig.transform, "ROUTED!", RoutColour);
            MC_FxStyle.Smoke(d.mainRig.position, new Color(0.8f, 0.8f, 0.85f, 0.5f), 0.6f, 0.7f, MC_FxStyle.Family.Generic);
            // Its fear spreads to the nearest friends.
            foreach (DataHandler o in All())
                if (o != null && o != d && !o.Dead && o.team == d.team && o.mainRig != null
                    && (o.mainRig.position - d.mainRig.position).sqrMagnitude < 36f)
                    Shake(o, 6f);
        }

        /// <summary>
        /// Returns the closest living enemy strictly within range, or null. The caller's main rig
        /// must be set, since its position is read for every candidate.
        /// </summary>
        internal static DataHandler NearestFoe(DataHandler d, float range)
        {
            DataHandler best = null;
            float b2 = range * range;
            foreach (DataHandler o in All())
            {
                if (o == null || o.Dead || o.team == d.team || o.mainRig == null) continue;
                float dist = (o.mainRig.position - d.mainRig.position).sqrMagnitude;
                if (dist < b2) { b2 = dist; best = o; }
            }
            return best;
        }

        // ------------------------------------------------------------ weapon keys + floor weapon drops-
        static readonly KeyCode[] DropKeyCodes = { KeyCode.None, KeyCode.G, KeyCode.H, KeyCode.J, KeyCode.K, KeyCode.Y, KeyCode.U };
        static ConfigEntry<int> dropKey;
        static ConfigEntry<bool> disarmHits;
        static ConfigEntry<bool> unarmedPickUp;
        /// <summary>
        /// Set before binding is tried, so the settings are bound at most once. If binding fails,
        /// the getters below fall back to key G and to both options being on.
        /// </summary>
        static bool dropBound;

        static void DropBind()
        {
            if (dropBound) return;
            dropBound = true;
            try
            {
                ConfigFile f = MC_Cfg.File;
                using (MC_Cfg.Quiet())
                {
                    dropKey = f.Bind("Mechanics", "WeaponDropKey", 1, "Key that drops the possessed unit's weapon, or picks up the nearest weapon on the ground when its hands are empty: 0 off, 1 G, 2 H, 3 J, 4 K, 5 Y, 6 U.");
                    disarmHits = f.Bind("Mechanics", "HitsKnockWeaponsLoose", true, "Heavy melee and ability hits can knock the weapon out of a unit's hand (bigger hits, bigger chance; at most once every 4 s per unit).");
                    unarmedPickUp = f.Bind("Mechanics", "UnarmedUnitsPickUpWeapons", true, "Units whose weapon was knocked loose pick up a weapon lying within 4 m.");
                }
            }
            catch (Exception x) { Debug.LogWarning("UC++ : weapon drop settings could not be loaded: " + x.Message); }
        }

        static int DropKeyIndex { get { DropBind(); return dropKey == null ? 1 : Mathf.Clamp(dropKey.Value, 0, DropKeyCodes.Length - 1); } }
        static bool DisarmOn { get { DropBind(); return disarmHits == null || disarmHits.Value; } }
        static bool UnarmedOn { get { DropBind(); return unarmedPickUp == null || unarmedPickUp.Value; } }

        /// <summary>
        /// While a drop key is set and a unit is possessed, deaths leave weapons on the floor even
        /// if pickups are off, so the player has something to pick up.
        /// </summary>
        internal static bool DeathDropsWanted
        {
            get { return DropKeyIndex > 0 && MC_PossessKeys.Current != null; }
        }

        /// <summary>
        /// On the drop key, the possessed unit first drops a loose-able right-hand object. With an
        /// empty right hand and no pickup in progress, it force-wields the nearest wieldable floor
        /// weapon within 2.5 m. Failing both, it drops its left-hand object.
        /// </summary>
        internal static void DropKeysTick()
        {
            int index = DropKeyIndex;
            if (index <= 0 || !Input.GetKeyDown(DropKeyCodes[index])) return;
            Unit u = MC_PossessKeys.Current;
            if (u == null || u.data == null || u.data.Dead || u.data.mainRig == null || u.holdingHandler == null) return;
            DataHandler d = u.data;
            HoldingHandler h = u.holdingHandler;
            Vector3 fwd = u.data.mainRig.transform.forward;
            // Falls back to world forward when the rig faces straight up or down, which avoids
            // normalising a zero vector.
            fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            Vector3 toss = fwd * 2.5f + Vector3.up * 2f;

            // Objects marked ignoreDissarm are treated as not held, so the key moves on to the
            // other options.
            Holdable held = h.rightObject != null && !h.rightObject.ignoreDissarm ? h.rightObject : null;
            if (held != null)
            {
                if (DropHeld(d, held, toss)) MC_FloatText.Show(d.mainRig.transform, "DROPPED", new Color(0.85f, 0.85f, 0.85f));
                return;
            }
            if (!St(d).holding)
            {
                Item it = NearestWeapon(d.mainRig.position, 2.5f);
                if (it != null && MC_M3Runner.Instance != null) { it.taken = true; St(d).holding = true; MC_M3Runner.Instance.StartCoroutine(Wield(d, it, true)); return; }
            }
            held = h.leftObject;
            if (held != null && !held.ignoreDissarm && DropHeld(d, held, toss)) MC_FloatText.Show(d.mainRig.transform, "DROPPED", new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>
        /// Turns a held object into a floor Item. It builds a mesh copy, takes damage from its
        /// CollisionWeapon (clamped to 10..600, else 40), and records its source prefab so it can
        /// be wielded again. If the hand still holds the object after LetGoOfWeapon, the copy is
        /// destroyed and false is returned. The original is hidden, not destroyed.
        /// </summary>
        static bool DropHeld(DataHandler d, Holdable held, Vector3 toss)
        {
            Unit u = d.unit;
            HoldingHandler h = u != null ? u.holdingHandler : null;
            if (held == null || held.ignoreDissarm || h == null || d.mainRig == null) return false;
            WeaponHandler wh = u.GetComponentInChildren<WeaponHandler>();
            Weapon wo = held.GetComponent<Weapon>();
            GameObject body = CopyLooks(held.transform);
            if (body == null) return false;

            Item it = new Item { go = body, damage = 40f };
            CollisionWeapon cw = held.GetComponent<CollisionWeapon>();
            if (cw != null) it.damage = Mathf.Clamp(cw.damage, 10f, 600f);
            if (wo != null && wh != null) WeaponSource(u, wo, wh, out it.prefab, out it.prefabData);

            h.LetGoOfWeapon(held.gameObject);
            if (h.rightObject == held || h.leftObject == held) { UnityEngine.Object.Destroy(body); return false; }
            held.gameObject.SetActive(false);

            Rigidbody rb = body.AddComponent<Rigidbody>();
            rb.mass = 4f;
            // The copy keeps half the unit's velocity plus the toss vector, and gets a random
            // spin.
            rb.velocity = d.mainRig.velocity * 0.5f + toss;
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 5f;
            it.body = rb;
            Keep(it);
            return true;
        }

        /// <summary>
        /// Finds the closest free item that can be wielded: not a rock, with a known prefab,
        /// strictly within range. Destroyed items are pruned on the way, and walking backwards
        /// keeps RemoveAt from skipping entries.
        /// </summary>
        static Item NearestWeapon(Vector3 at, float range)
        {
            Item best = null;
            float b = range * range;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                Item it = items[i];
                if (it.go == null) { items.RemoveAt(i); continue; }
                if (it.taken || it.rock || it.prefab == null) continue;
                float dist = (it.go.transform.position - at).sqrMagnitude;
                if (dist < b) { b = dist; best = it; }
            }
            return best;
        }

        /// <summary>
        /// Heavy hits of kind 0 or 1 can knock a weapon loose. The hit must remove at least 15% of
        /// max health, and the 4 s cooldown starts before the chance roll, so a failed roll still
        /// uses it. The chance is (fraction − 0.1) × 1.5 up to 0.75: a 30% hit gives 0.3, and 60%
        /// or more gives 0.75.
        /// </summary>
        static void DisarmHit(DataHandler victim, Unit damager, int kind, float lost)
        {
            if (!(kind == 0 || kind == 1) || victim == null || victim.unit == null || victim.mainRig == null || !DisarmOn) return;
            float frac = lost / Mathf.Max(1f, victim.maxHealth);
            if (frac < 0.15f) return;
            State s = St(victim);
            if (Time.time < s.nextDisarm) return;
            s.nextDisarm = Time.time + 4f;
            if (UnityEngine.Random.value > Mathf.Clamp((frac - 0.1f) * 1.5f, 0f, 0.75f)) return;
            HoldingHandler h = victim.unit.holdingHandler;
            if (h == null) return;
            Holdable held = h.rightObject;
            // Tries the right hand first and falls back to the left when the right is empty or
            // cannot be disarmed.
            if (held == null || held.ignoreDissarm) held = h.leftObject;
            if (held == null || held.ignoreDissarm) return;
            Vector3 away = UnityEngine.Random.insideUnitSphere;
            if (damager != null && damager.data != null && damager.data.mainRig != null) away = victim.mainRig.position - damager.data.mainRig.position;
            // Throws the weapon horizontally away from the damager, or in a random direction with
            // no damager, with a lift of 3.
            away.y = 0f; away = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
            if (DropHeld(victim, held, away * 4f + Vector3.up * 3f))
            {
                s.disarmed = true;
                MC_FloatText.Show(victim.mainRig.transform, "DISARMED", new Color(1f, 0.6f, 0.3f));
            }
        }

        /// <summary>
        /// Every 0.5 s per unit, a disarmed unit that is not possessed looks for a wieldable weapon
        /// within 4 m and force-wields it. The flag is cleared once the unit dies or holds
        /// something in its right hand again. Disarmed units are first copied into a list, and the
        /// loop works from that list.
        /// </summary>
        internal static void UnarmedTick()
        {
            if (!UnarmedOn || MC_M3Runner.Instance == null || MC_Hooks.Stopped) return;
            unarmedScratch.Clear();
            foreach (KeyValuePair<DataHandler, State> kv in states)
                if (kv.Value.disarmed) unarmedScratch.Add(kv.Key);
            foreach (DataHandler d in unarmedScratch)
            {
                State s = St(d);
                if (d == null || d.Dead || d.mainRig == null || d.unit == null || d.unit.holdingHandler == null) { s.disarmed = false; continue; }
                if (d.unit.holdingHandler.rightObject != null) { s.disarmed = false; continue; }
                if (s.holding || Time.time < s.nextPickup) continue;
                if (MC_PossessKeys.IsPossessed(d.unit)) continue;
                s.nextPickup = Time.time + 0.5f;
                Item it = NearestWeapon(d.mainRig.position, 4f);
                if (it != null) { it.taken = true; s.holding = true; MC_M3Runner.Instance.StartCoroutine(Wield(d, it, true)); }
            }
        }

        /// <summary>
        /// Reused buffer, so UnarmedTick allocates no new list on each call.
        /// </summary>
        static readonly List<DataHandler> unarmedScratch = new List<DataHandler>();

        /// <summary>
        /// For each empty hand, removes the fist MeleeWeapon from the hand object and from the
        /// WeaponHandler's private allWeapons list and weapon slots. It then destroys the fist's
        /// CollisionWeapon and CollisionSound. Equip calls this before arming an empty right hand.
        /// </summary>
        static void ClearFists(WeaponHandler wh, HoldingHandler hh)
        {
            List<Weapon> all = F_allWeapons != null ? F_allWeapons.GetValue(wh) as List<Weapon> : null;
            foreach (var held in new Component[] { hh.rightObject == null ? wh.GetComponentInChildren<HandRight>() : null, hh.leftObject == null ? wh.GetComponentInChildren<HandLeft>() : null })
            {
                if (held == null) continue;
                MeleeWeapon fist = held.GetComponent<MeleeWeapon>();
                if (fist == null) continue;
                all?.Remove(fist);
                if (wh.rightWeapon == fist) wh.rightWeapon = null;
                if (wh.leftWeapon == fist) wh.leftWeapon = null;
                UnityEngine.Object.Destroy(fist);
                CollisionWeapon cw = held.GetComponent<CollisionWeapon>();
                if (cw != null) UnityEngine.Object.Destroy(cw);
                CollisionSound cs = held.GetComponent<CollisionSound>();
                if (cs != null) UnityEngine.Object.Destroy(cs);
            }
        }

        // ------------------------------------------------------------ Level Up in Battle-
        static readonly Dictionary<DataHandler, float> baseMax = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>
        /// Counts only kills of living enemies by a living killer with levelling on. Levels rise on
        /// every killsPerLevel-th kill up to the cap: the unit's max level, or the global setting
        /// (default 5) when that is 0. Kills still count at the cap. With 3 kills per level, kills
        /// 3, 6 and 9 level up.
        /// </summary>
        static void LevelKill(DataHandler victim, Unit killer)
        {
            if (killer == null || killer.data == null || killer.data == victim || killer.data.Dead) return;
            if (victim == null || victim.team == killer.data.team) return;
            DataHandler d = killer.data;
            Cfg c = For(d);
            if (!c.LevelOn) return;
            State s = St(d);
            s.kills++;
            int cap = c.maxLevel > 0 ? c.maxLevel : Mathf.RoundToInt(MC_Mech3Cfg.Num(MC_Mech3Cfg.MaxLevel, 5f));
            if (s.level >= cap || s.kills % c.killsPerLevel != 0) return;
            s.level++;
            LevelUp(d, c, s);
        }

        /// <summary>
        /// Adds base max health × hpPerLevel (base 100 at 10% gives +10 each level). It then heals
        /// that gain plus 20% of the new max, and sets a long "m3level" buff whose first value is 1
        /// + speedPerLevel × level. The number shown is level + 1, so the first level-up reads
        /// "LEVEL 2!".
        /// </summary>
        static void LevelUp(DataHandler d, Cfg c, State s)
        {
            if (!baseMax.TryGetValue(d, out float basemax)) { basemax = Mathf.Max(1f, d.maxHealth); baseMax[d] = basemax; }
            float gained = basemax * c.hpPerLevel;
            if (gained > 0f) d.maxHealth += gained;
            MC_PFx.Heal(d, gained + d.maxHealth * 0.2f);
            MC_TimedBuff.For(d)?.Set("m3level", 1f + c.speedPerLevel * s.level, 0.05f * s.level, 0f, 9999f);
            if (d.mainRig == null) return;
            Color col = c.levelColour;
            Vector3 at = d.mainRig.position;
            MC_FxStyle.Aura(d.mainRig.transform, col, 1.6f, MC_FxStyle.Family.Magic);
            MC_FxStyle.Shockwave(MC_PFx.Ground(at), col, 2.2f + s.level * 0.3f, 0.45f, MC_FxStyle.Family.Magic);
            MC_FxStyle.Burst(at + Vector3.up * 0.4f, col, 0.6f + s.level * 0.08f, MC_FxStyle.Family.Magic);
            MC_FloatText.Show(d.mainRig.transform, "LEVEL " + (s.level + 1) + "!", col);
            // Holds off LevelTick's refresh for 1.5 s so it does not draw a second aura over the
            // level-up burst.
            s.nextAura = Time.time + 1.5f;
        }

        // Units that have reached level 2 or more keep their aura - a slow refresh so it shows through.
        internal static void LevelTick()
        {
            // Does nothing when the aura option is off or no unit has state yet. s.level counts
            // level-ups, so units with fewer than two are skipped. An aura is redrawn every 3 s
            // per unit.
            if (!MC_Mech3Cfg.On(MC_Mech3Cfg.LevelAura) || states.Count == 0) return;
            foreach (DataHandler d in All())
            {
                if (d == null || d.Dead || d.mainRig == null || !Has(d, out State s) || s.level < 2 || Time.time < s.nextAura) continue;
                s.nextAura = Time.time + 3f;
                MC_FxStyle.Aura(d.mainRig.transform, For(d).levelColour, 3.05f, MC_FxStyle.Family.Magic);
            }
        }

        // ------------------------------------------------------------ Teamwork Moves-
        static readonly HashSet<DataHandler> teamBusy = MC_BattleReset.Track(new HashSet<DataHandler>());

        /// <summary>
        /// True while the arena effects are on and the weather object exists, which it does for
        /// rain or wind.
        /// </summary>
        internal static bool Raining { get { return arenaOn && rainGo != null; } }
        internal static bool IsNight { get { return nightOn; } }

        /// <summary>
        /// A unit with no state is free. Otherwise it needs its team cooldown over, no active rout
        /// and no pickup in progress.
        /// </summary>
        static bool Free(DataHandler d)
        {
            if (d == null || d.Dead || d.mainRig == null || d.unit == null || teamBusy.Contains(d)) return false;
            return !Has(d, out State s) || (Time.time >= s.nextTeam && s.routUntil <= 0f && !s.holding);
        }

        /// <summary>
        /// Units with their own Teamwork setting can always join. Other units join only when the
        /// global "everyone" option is on and they are not ranged.
        /// </summary>
        static bool TeamCan(DataHandler d, bool forAll)
        {
            if (!Free(d)) return false;
            if (For(d).team) return true;
            return forAll && !MC_CombatHooks.IsRanged(d.unit);
        }

        /// <summary>
        /// Starts team moves. Units with the setting need the global Teamwork switch, and others
        /// need TeamworkAll plus a 6% roll per call. The unit's target must be within range + 3 m
        /// and a partner must be found. Units without the setting use a 4 m range, 45 damage and a
        /// 14 s cooldown. Both units' cooldowns are set before the coroutine starts.
        /// </summary>
        internal static void TeamTick()
        {
            bool own = MC_Mech3Cfg.On(MC_Mech3Cfg.Teamwork);
            bool everyone = MC_Mech3Cfg.On(MC_Mech3Cfg.TeamworkAll);
            if ((!own && !everyone) || MC_M3Runner.Instance == null || MC_Hooks.Stopped) return;
            List<DataHandler> all = All();
            for (int i = 0; i < all.Count; i++)
            {
                DataHandler d = all[i];
                if (!TeamCan(d, everyone)) continue;
                Cfg c = For(d);
                if (c.team ? !own : !everyone) continue;
                if (!c.team && UnityEngine.Random.value > 0.06f) continue;
                DataHandler t = d.targetData;
                if (t == null || t.Dead || t.mainRig == null || t.team == d.team) continue;
                float range = c.team ? c.teamRange : 4f;
                if ((t.mainRig.position - d.mainRig.position).sqrMagnitude > (range + 3f) * (range + 3f)) continue;
                DataHandler partner = Partner(d, c, t, range, everyone, all);
                if (partner == null) continue;
                int move = c.team ? c.teamMove : 0;
                // Auto picks Twin blast (4) when either unit is ranged. Otherwise Random.Range(1,
                // 4) picks 1, 2 or 3, since its int upper bound is exclusive.
                if (move == 0)
                    move = MC_CombatHooks.IsRanged(d.unit) || MC_CombatHooks.IsRanged(partner.unit) ? 4 : UnityEngine.Random.Range(1, 4);
                float dmg = c.team ? c.teamDamage : 45f;
                float cooldown = c.team ? c.teamCooldown : 14f;
                St(d).nextTeam = Time.time + cooldown;
                // The partner waits out the longer of this move's cooldown and its own configured
                // one.
                St(partner).nextTeam = Time.time + Mathf.Max(cooldown, For(partner).teamCooldown);
                MC_M3Runner.Instance.StartCoroutine(Joint(d, partner, t, move, dmg));
            }
        }

        /// <summary>
        /// Returns the first free living ally in list order within range of the chooser that
        /// targets t or stands within 5 m of it (squared 25). Partner rule 1 requires the same
        /// blueprint, and rule 2 requires the partner to have Teamwork Moves itself.
        /// </summary>
        static DataHandler Partner(DataHandler d, Cfg c, DataHandler t, float range, bool forAll, List<DataHandler> all)
        {
            float r2 = range * range;
            for (int i = 0; i < all.Count; i++)
            {
                DataHandler o = all[i];
                if (o == d || o == null || o.team != d.team || !Free(o)) continue;
                if (!c.team && !TeamCan(o, forAll)) continue;
                if ((o.mainRig.position - d.mainRig.position).sqrMagnitude > r2) continue;
                if (o.targetData != t && (t.mainRig.position - o.mainRig.position).sqrMagnitude > 25f) continue;
                if (c.team && c.teamPartner == 1 && o.unit.unitBlueprint != d.unit.unitBlueprint) continue;
                if (c.team && c.teamPartner == 2 && !For(o).team) continue;
                return o;
            }
            return null;
        }

        /// <summary>
        /// Blue team units get a light blue, and every other team orange.
        /// </summary>
        internal static Color TeamColour(DataHandler d)
        {
            return d != null && d.team == Team.Blue ? new Color(0.4f, 0.75f, 1f) : new Color(1f, 0.55f, 0.3f);
        }

        /// <summary>
        /// Checked after every wait in the move coroutines, since any of the units can die or lose
        /// its rig mid-move.
        /// </summary>
        static bool Ok(DataHandler d)
        {
            return d != null && !d.Dead && d.mainRig != null;
        }

        /// <summary>
        /// Hits every living enemy of by's team within radius, after first hitting cover for 60% of
        /// damage. Damage and knockback fall from 1 at the centre to 0.5 at the edge: at 1 m in a 2
        /// m blast, fall = 1 − 0.5 × 0.5 = 0.75. Knockback points horizontally away, plus an upward
        /// part.
        /// </summary>
        static void Blast(DataHandler by, Vector3 at, float radius, float damage, float knock, float up)
        {
            float r2 = radius * radius;
            HurtCover(at, radius, damage * 0.6f);
            foreach (DataHandler o in All())
            {
                if (!Ok(o) || o.team == by.team) continue;
                Vector3 d = o.mainRig.position - at;
                if (d.sqrMagnitude > r2) continue;
                float fall = 1f - 0.5f * Mathf.Sqrt(d.sqrMagnitude / r2);
                Vector3 away = Flat(d).normalized;
                MC_PFx.Damage(o, damage * fall, away, by.unit);
                MC_UnitOps.Impulse(o, away * knock * fall + Vector3.up * up * fall);
            }
        }

        // Both link up, then strike with the chosen move.
        static IEnumerator Joint(DataHandler a, DataHandler b, DataHandler t, int move, float dmg)
        {
            // Both units stay in teamBusy for the whole move, including the 0.35 s link-up, and
            // are removed after the chosen move's nested coroutine ends.
            teamBusy.Add(a);
            teamBusy.Add(b);
            Color col = TeamColour(a);
            MC_FxStyle.Family fam = MC_FxStyle.Family.Weapon;
            MC_TimedBuff.For(a)?.Set("m3team", 0.15f, 0f, 0.3f, 0.5f);
            MC_TimedBuff.For(b)?.Set("m3team", 0.15f, 0f, 0.3f, 0.5f);
            MC_FxStyle.Lightning(Chest(a), Chest(b), col, 0.08f, MC_FxStyle.Family.Generic);
            MC_FxStyle.Aura(a.mainRig.transform, col, 0.6f, MC_FxStyle.Family.Magic);
            MC_FxStyle.Aura(b.mainRig.transform, col, 0.6f, MC_FxStyle.Family.Magic);
            MC_FloatText.Show(a.mainRig.transform, "TEAM UP!", col);
            yield return new WaitForSeconds(0.35f);
            // The move starts only if all three units are still usable after the link-up;
            // otherwise both units are released with no strike.
            if (Ok(a) && Ok(b) && Ok(t))
            {
                switch (move)
                {
                    case 1: yield return CrossSlash(a, b, t, dmg, col, fam); break;
                    case 2: yield return ComboSlam(a, b, t, dmg, col); break;
                    case 3: yield return LaunchSpike(a, b, t, dmg, col, fam); break;
                    default: yield return TwinBlast(a, b, t, dmg, col); break;
                }
            }
            teamBusy.Remove(a);
            teamBusy.Remove(b);
        }

        // A clean X-shaped cross so two slashes read as one move.
        static IEnumerator CrossSlash(DataHandler a, DataHandler b, DataHandler t, float dmg, Color col, MC_FxStyle.Family fam)
        {
            Vector3 target = t.mainRig.position;
            Vector3 da = Flat(target - a.mainRig.position).normalized;
            Vector3 db = Flat(target - b.mainRig.position).normalized;
            if (Vector3.Dot(da, db) > 0.6f) db = Quaternion.Euler(0f, 80f, 0f) * da;
            MC_UnitOps.Impulse(a, da * 17f + Vector3.up * 1.5f);
            MC_UnitOps.Impulse(b, db * 17f + Vector3.up * 1.5f);
            yield return new WaitForSeconds(0.18f);
            if (!Ok(t)) yield break;
            target = t.mainRig.position + Vector3.up * 0.3f;
            MC_FxStyle.Slash(target, da, Vector3.Cross(da, Vector3.up) + Vector3.up * 0.6f, 1.7f, 200f, col, 0.36f, -1f, fam);
            MC_FxStyle.Slash(target, db, Vector3.Cross(db, Vector3.up) - Vector3.up * 0.6f, 1.7f, 200f, Color.Lerp(col, Color.white, 0.4f), 0.36f, -1f, fam);
            MC_FxStyle.Impact(target, col, 0.7f, (da + db).normalized, fam);
            Blast(a, target, 1.8f, dmg, 6f, 2f);
        }

        // Both jump in, meet at the top, and come down together.
        static IEnumerator ComboSlam(DataHandler a, DataHandler b, DataHandler t, float dmg, Color col)
        {
            Vector3 target = t.mainRig.position;
            MC_UnitOps.Impulse(a, Vector3.up * 10f + Flat(target - a.mainRig.position).normalized * 3f);
            MC_UnitOps.Impulse(b, Vector3.up * 10f + Flat(target - b.mainRig.position).normalized * 3f);
            MC_FxStyle.Shockwave(MC_PFx.Ground(a.mainRig.position), col, 1.2f, 0.3f, MC_FxStyle.Family.Generic);
            MC_FxStyle.Shockwave(MC_PFx.Ground(b.mainRig.position), col, 1.2f, 0.3f, MC_FxStyle.Family.Generic);
            yield return new WaitForSeconds(0.5f);
            if (!Ok(a) || !Ok(b)) yield break;
            if (Ok(t)) target = t.mainRig.position;
            MC_UnitOps.Impulse(a, Vector3.down * 22f + Flat(target - a.mainRig.position) * 2f);
            MC_UnitOps.Impulse(b, Vector3.down * 22f + Flat(target - b.mainRig.position) * 2f);
            yield return new WaitForSeconds(0.2f);
            Vector3 g = MC_PFx.Ground(target);
            MC_FxStyle.Shockwave(g, col, 4.5f, 0.5f, MC_FxStyle.Family.Generic);
            MC_FxStyle.Crack(g, 2.4f, col, 1.8f, MC_FxStyle.Family.Generic);
            MC_Crush2.Crack(g, 1.4f, 8f);
            Blast(a, g + Vector3.up * 0.5f, 3.2f, dmg, 9f, 5f);
        }

        // ------------------------------------------------------------ Pick Up and Throw-
        static readonly List<Item> items = new List<Item>();
        /// <summary>
        /// Units holding a picked-up weapon, each with what RestoreWielder needs to undo the swap.
        /// </summary>
        static readonly List<Wielder> wielders = new List<Wielder>();
        /// <summary>
        /// Reflection handle on WeaponHandler's private weapon list. It is null if the field is not
        /// found, and both users check for that.
        /// </summary>
        static readonly FieldInfo F_allWeapons = AccessTools.Field(typeof(WeaponHandler), "allWeapons");

        // One launches the target, the other spikes it back down.
        static IEnumerator LaunchSpike(DataHandler a, DataHandler b, DataHandler t, float dmg, Color col, MC_FxStyle.Family fam)
        {
            MC_UnitOps.Impulse(a, Flat(t.mainRig.position - a.mainRig.position).normalized * 8f);
            yield return new WaitForSeconds(0.12f);
            if (!Ok(t)) yield break;
            MC_FxStyle.Impact(t.mainRig.position, col, 0.6f, Vector3.up, fam);
            MC_PFx.Damage(t, dmg * 0.35f, Vector3.up, a.unit);
            MC_UnitOps.Impulse(t, Vector3.up * 15f);
            yield return new WaitForSeconds(0.15f);
            if (!Ok(b) || !Ok(t)) yield break;
            MC_UnitOps.Impulse(b, Vector3.up * 14f + Flat(t.mainRig.position - b.mainRig.position) * 1.6f);
            yield return new WaitForSeconds(0.4f);
            if (!Ok(t)) yield break;
            Vector3 over = t.mainRig.position;
            // The small Vector3.right term keeps the slash's second direction from being a zero
            // vector when b stands right under the target.
            MC_FxStyle.Slash(over, Vector3.down, Flat(over - (Ok(b) ? b.mainRig.position : over)).normalized + Vector3.right * 0.01f, 1.4f, 160f, col, 0.3f, -1f, fam);
            MC_FxStyle.Impact(over, Color.Lerp(col, Color.white, 0.3f), 0.8f, Vector3.down, fam);
            MC_UnitOps.Impulse(t, Vector3.down * 28f);
            MC_PFx.Damage(t, dmg * 0.65f, Vector3.down, (Ok(b) ? b : a).unit);
            yield return new WaitForSeconds(0.2f);
            if (Ok(t)) { Vector3 g = MC_PFx.Ground(t.mainRig.position); MC_FxStyle.Shockwave(g, col, 3f, 0.4f, MC_FxStyle.Family.Generic); MC_Crush2.Crack(g, 1f, 8f); }
        }

        // Both charge their hands, then hit the target with three bolts and a burst.
        static IEnumerator TwinBlast(DataHandler a, DataHandler b, DataHandler t, float dmg, Color col)
        {
            MC_FxStyle.Burst(MC_GrappleKit.Hand(a), col, 0.35f, MC_FxStyle.Family.Magic);
            MC_FxStyle.Burst(MC_GrappleKit.Hand(b), col, 0.35f, MC_FxStyle.Family.Magic);
            yield return new WaitForSeconds(0.4f);
            for (int i = 0; i < 3; i++)
            {
                if (!Ok(t)) yield break;
                Vector3 at = Chest(t);
                if (Ok(a)) MC_FxStyle.Lightning(MC_GrappleKit.Hand(a), at, col, 0.14f, MC_FxStyle.Family.Magic);
                if (Ok(b)) MC_FxStyle.Lightning(MC_GrappleKit.Hand(b), at, Color.Lerp(col, Color.white, 0.4f), 0.14f, MC_FxStyle.Family.Magic);
                yield return new WaitForSeconds(0.08f);
            }
            if (Ok(t))
            {
                Vector3 hit = Chest(t);
                MC_FxStyle.Burst(hit, col, 1.1f, MC_FxStyle.Family.Magic);
                Blast(Ok(a) ? a : b, hit, 2.2f, dmg, 7f, 3f);
            }
        }

        // ------------------------------------------------------------ Arena effects-
        static bool arenaOn, savedGravityOk;
        static Vector3 savedGravity;

        // ------------------------------------------------------------ Hazards, twilight-
        static bool nightOn;
        static Color savedAmbient;
        static UnityEngine.Rendering.AmbientMode savedAmbientMode;
        static float savedAmbientIntensity;
        static bool savedFog;
        static Color savedFogColour;
        static float savedFogDensity;
        static FogMode savedFogMode;
        static readonly List<Light> nightLights = new List<Light>();
        static readonly List<float> lightIntensity = new List<float>();
        static readonly List<Color> lightColour = new List<Color>();

        // Rain changes some damage types; at night, ranged hits from over 15 m lose a fifth.
        static void ArenaAttack(DataHandler victim, Unit damager, int kind, ref float damage)
        {
            if (!arenaOn) return;
            if (rainPs != null)
            {
                int t = MC_Mech2.TypeOf(damager, kind);
                if (t == 4) damage *= Mathf.Clamp01(1f - MC_Mech3Cfg.Num(MC_Mech3Cfg.RainFire, 40f) / 100f);
                else if (t == 6) damage *= 1.15f;
            }
            if (nightOn && kind == 1 && victim != null && victim.mainRig != null && damager.data != null && damager.data.mainRig != null
                && (victim.mainRig.position - damager.data.mainRig.position).sqrMagnitude > 15f * 15f)
                damage *= 0.8f;
        }

        /// <summary>
        /// Records only enemy hits, so Score's "whoever hit it last" never picks a team-mate.
        /// </summary>
        static void BehaveHit(DataHandler victim, Unit damager)
        {
            if (damager != null && damager.data != null && damager.data.team != victim.team)
                lastHitBy[victim] = damager;
        }

        // ------------------------------------------------------------ Behaviours-
        static readonly HashSet<Unit> behaveChecked = MC_BattleReset.Track(new HashSet<Unit>());
        /// <summary>
        /// Set when any scanned unit has pickup mode Always, which turns on PickupTick and death
        /// drops even with the global option off. PickupClear resets it.
        /// </summary>
        internal static bool pickupWanted;

        /// <summary>
        /// Looks at each unit once. Outside a battle the unit is removed again so a later scan can
        /// retry. Units with a behaviour profile or priority get one MC_M3Behave component, started
        /// with their settings.
        /// </summary>
        static void BehaveScan(Unit unit)
        {
            if (unit == null || !behaveChecked.Add(unit)) return;
            if (behaveChecked.Count > 2000) behaveChecked.Clear();
            if (unit.data == null || unit.data.Dead) return;
            // Removing the unit lets a scan made before the battle starts be retried once it is
            // live.
            if (!Live) { behaveChecked.Remove(unit); return; }
            Cfg c = For(unit);
            if (c.pickupMode == 1) pickupWanted = true;
            if (!c.BehaveOn || unit.GetComponent<MC_M3Behave>() != null) return;
            unit.gameObject.AddComponent<MC_M3Behave>().Begin(unit, c);
        }

        /// <summary>
        /// Higher is better. Each priority adds its own score and subtracts the distance passed in,
        /// so ties go to the nearer enemy. For "weakest", health 50 at 10 scores −510, and health
        /// 30 at 40 scores −340 and wins. The 10000 bonuses outweigh any distance.
        /// </summary>
        internal static float Score(int priority, DataHandler e, float dist, DataHandler chooser, DataHandler ward, DataHandler focus = null)
        {
            switch (priority)
            {
                case 2: return -e.health * 10f - dist;
                case 3: return e.maxHealth * 10f - dist;
                case 4: return Cost(e) * 10f - dist;
                case 5: return (IsHealer(e) ? 10000f : 0f) - dist;
                case 6: return (e.unit != null && MC_CombatHooks.IsRanged(e.unit) ? 10000f : 0f) - dist;
                case 7: return (e.maxHealth > 0f ? (1f - e.health / e.maxHealth) * 10000f : 0f) - dist;
                // Being the chooser's own last attacker adds 10000 and being its ward's adds
                // 20000, so a threat to the ward is preferred.
                case 8:
                    {
                        float score = -dist;
                        if (lastHitBy.TryGetValue(chooser, out Unit mine) && mine != null && mine.data == e) score += 10000f;
                        if (ward != null && lastHitBy.TryGetValue(ward, out Unit wards) && wards != null && wards.data == e) score += 20000f;
                        return score;
                    }
                case 9: return (focus != null && e == focus ? 10000f : 0f) - dist;
                default: return -dist;
            }
        }

        // The summoner's target, up the summon chain; a unit with no summoner takes the nearest ally's target.
        internal static DataHandler FocusOf(DataHandler d)
        {
            if (d == null) return null;
            DataHandler top = d;
            for (int i = 0; i < 8; i++)
            {
                // Stops at a unit with no recorded summoner, or one that names itself, so a
                // self-loop cannot repeat.
                if (!MC_UnitPowers.SummonerOf.TryGetValue(top, out DataHandler summoner) || summoner == null || summoner == top) break;
                top = summoner;
                DataHandler goal = Goal(summoner, d.team);
                if (goal != null) return goal;
            }
            if (top != d) return null;
            DataHandler best = null;
            float b2 = float.MaxValue;
            Vector3 at = d.mainRig.position;
            foreach (DataHandler o in All())
            {
                if (o == null || o == d || o.Dead || o.mainRig == null || o.team != d.team) continue;
                DataHandler goal = Goal(o, d.team);
                if (goal == null) continue;
                float dist = (o.mainRig.position - at).sqrMagnitude;
                if (dist < b2) { b2 = dist; best = goal; }
            }
            return best;
        }

        /// <summary>
        /// The unit's current target, if it is alive, has a rig and is not on the given team;
        /// otherwise null.
        /// </summary>
        static DataHandler Goal(DataHandler d, Team team)
        {
            DataHandler t = d != null && !d.Dead ? d.targetData : null;
            return t != null && !t.Dead && t.team != team && t.mainRig != null ? t : null;
        }

        // ------------------------------------------------------------ Cover walls-
        static readonly List<MC_M3Wall> walls = new List<MC_M3Wall>();
        /// <summary>
        /// Extra objects such as ripped rocks, destroyed with the walls at battle end.
        /// </summary>
        static readonly List<GameObject> coverJunk = new List<GameObject>();
        internal static readonly Color Stone = new Color(0.55f, 0.5f, 0.45f);

        // Walls go up across the middle, between the two armies.
        internal static void CoverBegin()
        {
            CoverClear();
            int cover = Mathf.Clamp(MC_Mech3Cfg.Int(MC_Mech3Cfg.Cover), 0, 3);
            if (cover == 0) return;
            int count = cover == 2 ? 6 : cover == 1 ? 3 : 10;
            Vector3 red = Vector3.zero, blue = Vector3.zero;
            int reds = 0, blues = 0;
            foreach (DataHandler d in All())
            {
                if (d == null || d.Dead || d.mainRig == null) continue;
                // Every team other than Red is counted on the blue side.
                if (d.team == Team.Red) { red += d.mainRig.position; reds++; }
                else { blue += d.mainRig.position; blues++; }
            }
            if (reds == 0 || blues == 0) return;
            red /= reds;
            blue /= blues;
            Vector3 across = Flat(blue - red);
            float gap = across.magnitude;
            // Armies less than 4 m apart get no walls, since there is no middle to place them in.
            if (gap < 4f) return;
            across /= gap;
            Vector3 side = Vector3.Cross(Vector3.up, across);
            float half = 6f;
            foreach (DataHandler d in All())
                if (d != null && !d.Dead && d.mainRig != null)
                    half = Mathf.Max(half, Mathf.Abs(Vector3.Dot(d.mainRig.position - (red + blue) * 0.5f, side)));
            half = Mathf.Min(half, 40f);
            Vector3 mid = (red + blue) * 0.5f;
            for (int i = 0; i < count; i++)
            {
                for (int tries = 0; tries < 6; tries++)
                {
                    // Wall i sits in slot i of count along the line, at 0.2 to 0.8 of the slot.
                    // With 3 walls and a half width of 12, a middle jitter puts wall 0 at −12 + 24
                    // × (0.5 / 3) = −8.
                    float along = count == 1 ? 0f : Mathf.Lerp(-half, half, (i + UnityEngine.Random.Range(0.2f, 0.8f)) / count);
                    float depth = UnityEngine.Random.Range(-0.22f, 0.22f) * gap;
                    Vector3 at = MC_PFx.Ground(mid + side * along + across * depth);
                    if (Clear(at))
                    {
                        float yaw = UnityEngine.Random.Range(-18f, 18f);
                        walls.Add(MC_M3Wall.Build(at, Quaternion.LookRotation(Quaternion.Euler(0f, yaw, 0f) * across, Vector3.up)));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A spot is clear when it is at least 2 m from every living unit and 3 m from every wall,
        /// measured on the ground plane.
        /// </summary>
        static bool Clear(Vector3 at)
        {
            foreach (DataHandler d in All())
                if (d != null && !d.Dead && d.mainRig != null && Flat(d.mainRig.position - at).sqrMagnitude < 4f)
                    return false;
            foreach (MC_M3Wall w in walls)
                if (w != null && Flat(w.transform.position - at).sqrMagnitude < 9f)
                    return false;
            return true;
        }

        /// <summary>
        /// Destroys all walls and junk and empties both lists.
        /// </summary>
        internal static void CoverClear()
        {
            foreach (MC_M3Wall w in walls)
                if (w != null) UnityEngine.Object.Destroy(w.gameObject);
            walls.Clear();
            foreach (GameObject g in coverJunk)
                if (g != null) UnityEngine.Object.Destroy(g);
            coverJunk.Clear();
        }

        /// <summary>
        /// When the list holds more than 80 objects, the oldest is destroyed first, so about 81
        /// stay alive.
        /// </summary>
        internal static void Junk(GameObject g)
        {
            if (coverJunk.Count > 80)
            {
                if (coverJunk[0] != null) UnityEngine.Object.Destroy(coverJunk[0]);
                coverJunk.RemoveAt(0);
            }
            coverJunk.Add(g);
        }

        // Shots that would pass through a wall hit it instead.
        internal static void CoverTick()
        {
            if (walls.Count == 0) return;
            float step = Mathf.Max(Time.deltaTime, 0.008f) * 1.6f;
            foreach (MC_Shot sh in MC_SceneCache.AllShots())
            {
                if (sh == null || !sh.Alive) continue;
                Vector3 pos = sh.position;
                Vector3 vel = sh.velocity;
                MC_M3Wall wall = WallOnSegment(pos - vel * (step * 0.5f), pos + vel * step);
                if (wall == null) continue;
                ProjectileHit hit = sh.gameObject.GetComponent<ProjectileHit>();
                wall.Hurt(hit != null ? hit.damage : 20f, pos, vel.normalized);
                sh.Kill();
            }
        }

        /// <summary>
        /// Returns the first intact wall crossed by the segment, or null.
        /// </summary>
        internal static MC_M3Wall WallOnSegment(Vector3 a, Vector3 b)
        {
            for (int i = 0; i < walls.Count; i++)
            {
                MC_M3Wall w = walls[i];
                if (w != null && !w.broken && w.Crosses(a, b)) return w;
            }
            return null;
        }

        /// <summary>
        /// A kind-1 hit whose line from chest to chest crosses a wall sends 70% of its damage to
        /// the wall and lets 30% through. Hits of kind 2 or higher also hurt every intact wall
        /// within 3 m of the victim for half the damage, while the victim still takes it all.
        /// </summary>
        static void CoverAttack(DataHandler victim, Unit damager, int kind, ref float damage)
        {
            if (walls.Count == 0 || victim == null || victim.mainRig == null) return;
            if (kind == 1 && damager.data != null && damager.data.mainRig != null)
            {
                MC_M3Wall wall = WallOnSegment(Chest(damager.data), Chest(victim));
                if (wall != null)
                {
                    wall.Hurt(damage * 0.7f, Chest(victim), (victim.mainRig.position - damager.data.mainRig.position).normalized);
                    damage *= 0.3f;
                }
                return;
            }
            if (kind >= 2)
            {
                for (int i = 0; i < walls.Count; i++)
                {
                    MC_M3Wall w = walls[i];
                    if (w == null || w.broken) continue;
                    if ((w.transform.position - victim.mainRig.position).sqrMagnitude < 9f)
                        w.Hurt(damage * 0.5f, victim.mainRig.position, Flat(w.transform.position - victim.mainRig.position).normalized);
                }
            }
        }

        /// <summary>
        /// The radius is padded by 1.2 m because distance is measured to the wall's centre, not its
        /// surface.
        /// </summary>
        internal static void HurtCover(Vector3 at, float radius, float damage)
        {
            float r2 = (radius + 1.2f) * (radius + 1.2f);
            for (int i = 0; i < walls.Count; i++)
            {
                MC_M3Wall w = walls[i];
                if (w == null || w.broken) continue;
                if ((w.transform.position - at).sqrMagnitude < r2)
                    w.Hurt(damage, at, Flat(w.transform.position - at).normalized);
            }
        }

        /// <summary>
        /// Like NearestWeapon, but any free item counts, including rocks and copies that cannot be
        /// wielded.
        /// </summary>
        static Item NearestItem(Vector3 at, float range)
        {
            Item best = null;
            float b = range * range;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                Item it = items[i];
                if (it.go == null) { items.RemoveAt(i); continue; }
                if (it.taken) continue;
                float d = (it.go.transform.position - at).sqrMagnitude;
                if (d < b) { b = d; best = it; }
            }
            return best;
        }

        /// <summary>
        /// Restores wielders first, so units get their own weapons back before the floor copies and
        /// their list are removed.
        /// </summary>
        internal static void PickupClear()
        {
            RestoreWielders();
            foreach (Item it in items)
                if (it.go != null) UnityEngine.Object.Destroy(it.go);
            items.Clear();
            pickupWanted = false;
        }

        /// <summary>
        /// At 40 items, the oldest item not in use is destroyed to make room. If every item is
        /// taken, none is evicted and the list grows past 40.
        /// </summary>
        static void Keep(Item it)
        {
            if (items.Count >= 40)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].taken) continue;
                    if (items[i].go != null) UnityEngine.Object.Destroy(items[i].go);
                    items.RemoveAt(i);
                    break;
                }
            }
            items.Add(it);
        }

        /// <summary>
        /// Adds an outside rock as a throwable item, taking its existing Rigidbody if it has one.
        /// </summary>
        internal static void AddRock(GameObject go, float damage)
        {
            if (go == null) return;
            Keep(new Item { go = go, body = go.GetComponent<Rigidbody>(), damage = damage, rock = true });
        }

        // The dead drop a copy of their melee weapon on the floor.
        static void PickupDied(DataHandler victim)
        {
            if ((!pickupWanted && !MC_Mech3Cfg.On(MC_Mech3Cfg.Pickups) && !DeathDropsWanted) || victim == null || victim.unit == null) return;
            WeaponHandler wh = victim.unit.GetComponentInChildren<WeaponHandler>();
            Weapon w = wh != null ? wh.rightWeapon ?? wh.leftWeapon : null;
            if (w == null || w is RangeWeapon) return;
            GameObject body = CopyLooks(w.transform);
            if (body == null) return;
            CollisionWeapon cw = w.GetComponent<CollisionWeapon>();
            float damage = cw != null ? Mathf.Clamp(cw.damage, 10f, 600f) : 40f;
            foreach (Renderer r in w.GetComponentsInChildren<Renderer>())
                if (r != null && !(r is ParticleSystemRenderer)) r.enabled = false;
            Rigidbody rb = body.AddComponent<Rigidbody>();
            rb.mass = 4f;
            rb.velocity = UnityEngine.Random.insideUnitSphere * 2f + Vector3.up * 2f;
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 4f;
            Item it = new Item { go = body, body = rb, damage = damage };
            WeaponSource(victim.unit, w, wh, out it.prefab, out it.prefabData);
            Keep(it);
        }

        /// <summary>
        /// Finds the prefab and data a held weapon came from, so a floor copy can be wielded later.
        /// Weapons aimed at allies give none. A weapon spawned by Equip carries its source on its
        /// MC_M3Wielded mark. Otherwise the weapon's name must start with the blueprint's prefab
        /// name for that hand.
        /// </summary>
        static void WeaponSource(Unit owner, Weapon w, WeaponHandler wh, out GameObject prefab, out PropItemData data)
        {
            prefab = null;
            data = null;
            if (owner == null || w == null || w.m_weaponTargetType == Weapon.WeaponTargetType.Ally) return;
            MC_M3Wielded mark = w.GetComponent<MC_M3Wielded>();
            if (mark != null)
            {
                prefab = mark.prefab;
                data = mark.data;
                return;
            }
            UnitBlueprint bp = owner.unitBlueprint;
            if (bp == null || wh == null) return;
            bool right = wh.rightWeapon == w;
            GameObject source = right ? bp.RightWeapon : bp.LeftWeapon;
            if (source != null && w.name.StartsWith(source.name))
            {
                prefab = source;
                data = right ? bp.RightWeaponData : bp.LeftWeaponData;
            }
        }

        // A bare copy of the weapon's meshes, with one box collider around them.
        static GameObject CopyLooks(Transform weapon)
        {
            MeshFilter[] filters = weapon.GetComponentsInChildren<MeshFilter>();
            if (filters.Length == 0) return null;
            GameObject copy = new GameObject("MC_Mech3Prop");
            copy.transform.SetPositionAndRotation(weapon.position, weapon.rotation);
            copy.transform.localScale = weapon.lossyScale;
            Bounds bounds = default(Bounds);
            bool any = false;
            foreach (MeshFilter mf in filters)
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || mr == null || !mr.enabled) continue;
                GameObject part = new GameObject("part");
                part.transform.SetParent(copy.transform, false);
                part.transform.position = mf.transform.position;
                part.transform.rotation = mf.transform.rotation;
                // Part scale is relative to the copy, whose own scale is already the weapon's
                // world scale, so the two multiply back to the part's world size.
                part.transform.localScale = Div(mf.transform.lossyScale, weapon.lossyScale);
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                Bounds mb = mf.sharedMesh.bounds;
                Vector3 centre = copy.transform.InverseTransformPoint(part.transform.TransformPoint(mb.center));
                Vector3 size = Vector3.Scale(mb.size, part.transform.localScale);
                Bounds pb = new Bounds(centre, new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
                if (any) bounds.Encapsulate(pb);
                else { bounds = pb; any = true; }
            }
            if (!any) { UnityEngine.Object.Destroy(copy); return null; }
            BoxCollider box = copy.AddComponent<BoxCollider>();
            box.center = bounds.center;
            box.size = Vector3.Max(bounds.size, Vector3.one * 0.08f);
            return copy;
        }

        /// <summary>
        /// Divides component by component, with each divisor at least 0.0001 so a zero scale does
        /// not divide by zero.
        /// </summary>
        static Vector3 Div(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / Mathf.Max(0.0001f, b.x), a.y / Mathf.Max(0.0001f, b.y), a.z / Mathf.Max(0.0001f, b.z));
        }

        /// <summary>
        /// Once a second per melee unit with pickups on, looks at its target's distance. For
        /// throw-only units it must be 5 to 24 m, and for the other modes 3 to 24 m. A free item
        /// within 3.5 m is wielded or thrown. With none nearby there is a 20% chance to rip a rock
        /// up, unless the unit is wield only, and then it waits 7 s before trying again.
        /// </summary>
        internal static void PickupTick()
        {
            if ((!MC_Mech3Cfg.On(MC_Mech3Cfg.Pickups) && !pickupWanted) || MC_M3Runner.Instance == null || MC_Hooks.Stopped) return;
            List<DataHandler> all = All();
            for (int i = 0; i < all.Count; i++)
            {
                DataHandler d = all[i];
                if (d == null || d.Dead || d.mainRig == null || d.unit == null || teamBusy.Contains(d)) continue;
                Cfg c = For(d);
                if (!c.PickupOn || MC_CombatHooks.IsRanged(d.unit)) continue;
                State s = St(d);
                if (s.holding || s.routUntil > 0f || Time.time < s.nextPickup) continue;
                DataHandler t = d.targetData;
                if (t == null || t.Dead || t.mainRig == null || t.team == d.team) continue;
                float dist = Vector3.Distance(t.mainRig.position, d.mainRig.position);
                int way = c.PickupWay;
                if (dist < (way == 0 ? 5f : 3f) || dist > 24f) continue;
                s.nextPickup = Time.time + 1f;
                Item it = NearestItem(d.mainRig.position, 3.5f);
                if (it == null)
                {
                    if (way == 1 || UnityEngine.Random.value > 0.2f) continue;
                    it = RipRock(d);
                    s.nextPickup = Time.time + 7f;
                }
                if (it == null) continue;
                bool wield = way != 0 && WorthWielding(d, it);
                // Skips the item when it is not worth wielding and the unit may only wield, or
                // when the target is under 5 m. For example, in "Both" mode with the target at 4
                // m, an item no better than its weapon is left alone.
                if (!wield && (way == 1 || dist < 5f)) continue;
                it.taken = true;
                s.holding = true;
                if (wield) MC_M3Runner.Instance.StartCoroutine(Wield(d, it, false));
                else MC_M3Runner.Instance.StartCoroutine(Throw(d, it, c.throwPower));
            }
        }

        /// <summary>
        /// Tears a rock out of the ground 0.8 m ahead of the unit. It is added as junk, so it goes
        /// at battle end, and as a throwable item with 45 damage.
        /// </summary>
        static Item RipRock(DataHandler d)
        {
            Vector3 g = MC_PFx.Ground(d.mainRig.position + Flat(d.mainRig.transform.forward).normalized * 0.8f);
            MC_Crush2.Rip(g, 0.6f);
            GameObject rock = MC_Crush2.Boulder(g + Vector3.up * 0.3f, 0.55f, null);
            rock.AddComponent<BoxCollider>();
            Rigidbody rb = rock.AddComponent<Rigidbody>();
            rb.mass = 20f;
            Junk(rock);
            Item it = new Item { go = rock, body = rb, damage = 45f, rock = true };
            Keep(it);
            return it;
        }

        // Lift to the hand, wind up behind the shoulder, then a ballistic throw at the target.
        static IEnumerator Throw(DataHandler d, Item it, float power)
        {
            Collider col = it.go != null ? it.go.GetComponent<Collider>() : null;
            if (it.body != null) it.body.isKinematic = true;
            if (col != null) col.isTrigger = true;
            float t = 0f;
            Vector3 start = it.go != null ? it.go.transform.position : Vector3.zero;
            while (t < 0.55f && it.go != null && Ok(d))
            {
                t += Time.deltaTime;
                Vector3 hand = MC_GrappleKit.Hand(d);
                Vector3 back = d.mainRig.position + Vector3.up * 1.1f - Flat(d.mainRig.transform.forward).normalized * 0.35f;
                it.go.transform.position = t < 0.25f ? Vector3.Lerp(start, hand, t / 0.25f) : Vector3.Lerp(hand, back, (t - 0.25f) / 0.3f);
                yield return null;
            }
            St(d).holding = false;
            if (it.go == null) yield break;
            DataHandler target = Ok(d) ? d.targetData : null;
            if (!Ok(d) || target == null || !Ok(target))
            {
                Drop(it, col, Vector3.zero);
                yield break;
            }
            Vector3 from = it.go.transform.position;
            Vector3 to = Chest(target) + target.mainRig.velocity * 0.3f;
            // Flight time is distance / 20 s, kept between 0.35 and 1.1 s: a 10 m throw takes 0.5
            // s. The start velocity v = (to − from) / t − ½ g t solves from + v t + ½ g t² = to,
            // so the arc ends on the aim point.
            float flight = Mathf.Clamp(Vector3.Distance(from, to) / 20f, 0.35f, 1.1f);
            Vector3 g = Physics.gravity;
            Vector3 v = (to - from) / flight - 0.5f * g * flight;
            Vector3 dir = Flat(to - from).normalized;
            MC_UnitOps.Impulse(d, dir * 2f);
            MC_FxStyle.Slash(d.mainRig.position + Vector3.up * 0.9f, dir, Vector3.Cross(dir, Vector3.up), 0.9f, 120f, new Color(1f, 1f, 1f, 0.8f), 0.22f, -1f, MC_FxStyle.Family.Weapon);
            // Throws deal 1.3 times the item's damage, scaled by the unit's throw power. A
            // 40-damage sword at 100% hits for 52.
            float dmg = it.damage * 1.3f * power;
            Team team = d.team;
            Unit by = d.unit;
            Vector3 pos = from;
            Vector3 spin = UnityEngine.Random.onUnitSphere * 720f;
            float time = 0f;
            while (it.go != null && time < 3f)
            {
                float dt = Time.deltaTime;
                time += dt;
                v += g * dt;
                Vector3 next = pos + v * dt;
                MC_M3Wall wall = WallOnSegment(pos, next);
                if (wall != null)
                {
                    wall.Hurt(dmg, pos, v.normalized);
                    Drop(it, col, -v * 0.2f);
                    yield break;
                }
                DataHandler hit = HitUnit(next, team, it.rock ? 0.75f : 0.65f);
                if (hit != null)
                {
                    MC_PFx.Damage(hit, dmg, v.normalized, by);
                    MC_UnitOps.Impulse(hit, Flat(v).normalized * 7f + Vector3.up * 2.5f);
                    MC_FxStyle.Impact(next, it.rock ? new Color(0.8f, 0.72f, 0.6f) : Color.white, 0.55f, v.normalized, MC_FxStyle.Family.Generic);
                    if (it.rock) MC_Rocks.Burst(next, 6, 5f, 0.1f);
                    Drop(it, col, -v * 0.15f);
                    yield break;
                }
                if (time > 0.15f && next.y < MC_PFx.Ground(next).y + 0.05f)
                {
                    MC_FxStyle.Smoke(next, new Color(0.6f, 0.55f, 0.48f, 0.4f), 0.4f, 0.5f, MC_FxStyle.Family.Generic);
                    Drop(it, col, v * 0.3f);
                    yield break;
                }
                pos = next;
                it.go.transform.position = pos;
                it.go.transform.Rotate(spin * dt, Space.World);
                yield return null;
            }
            Drop(it, col, Vector3.zero);
        }

        /// <summary>
        /// The weapon's CollisionWeapon damage, on it or a child, clamped to 10..600. It falls back
        /// to 40 without one, and a null weapon gives 0.
        /// </summary>
        static float DamageOf(Weapon w)
        {
            if (w == null) return 0f;
            CollisionWeapon cw = w.GetComponent<CollisionWeapon>() ?? w.GetComponentInChildren<CollisionWeapon>();
            return cw != null ? Mathf.Clamp(cw.damage, 10f, 600f) : 40f;
        }

        /// <summary>
        /// A unit already holding a swapped weapon, or a rock or item with no prefab, is never
        /// worth it. An empty right hand always is. Otherwise the right-hand object must be the
        /// blueprint's own right weapon, so it can be restored, and the item must beat its damage
        /// by over 25%: against 40, the item needs more than 50.
        /// </summary>
        static bool WorthWielding(DataHandler d, Item it)
        {
            if (it == null || it.rock || it.prefab == null || d == null || d.unit == null || d.unit.unitBlueprint == null) return false;
            foreach (Wielder w in wielders)
                if (w.unit == d.unit) return false;
            WeaponHandler wh = d.unit.GetComponentInChildren<WeaponHandler>();
            HoldingHandler h = d.unit.holdingHandler;
            if (wh == null || h == null) return false;
            Holdable held = h.rightObject;
            if (held == null) return true;
            if (held.ignoreDissarm || OriginalPrefab(d.unit, held, wh, out _, out _) == null) return false;
            return it.damage > DamageOf(wh.rightWeapon) * 1.25f;
        }

        /// <summary>
        /// Matches the held object to the blueprint's right weapon by name prefix. It also returns
        /// that weapon's data and, for ranged weapons, the projectile it spawns, so RestoreWielder
        /// can rebuild it. The left hand is not checked, and no match gives null.
        /// </summary>
        static GameObject OriginalPrefab(Unit u, Holdable held, WeaponHandler wh, out PropItemData data, out GameObject projectile)
        {
            data = null;
            projectile = null;
            UnitBlueprint bp = u.unitBlueprint;
            if (bp == null || held == null) return null;
            GameObject right = bp.RightWeapon;
            if (right != null && held.name.StartsWith(right.name))
            {
                data = bp.RightWeaponData;
                projectile = (wh.rightWeapon as RangeWeapon)?.ObjectToSpawn;
                return right;
            }
            return null;
        }

        /// <summary>
        /// Glides the item to the hand over 0.45 s, then equips it. On success it clears the
        /// disarmed flag and removes the floor copy; on failure the copy is dropped and freed
        /// again. force is passed on to Equip.
        /// </summary>
        static IEnumerator Wield(DataHandler d, Item it, bool force = false)
        {
            Collider col = it.go != null ? it.go.GetComponent<Collider>() : null;
            if (it.body != null) it.body.isKinematic = true;
            if (col != null) col.isTrigger = true;
            float t = 0f;
            Vector3 start = it.go != null ? it.go.transform.position : Vector3.zero;
            while (t < 0.45f && it.go != null && Ok(d))
            {
                t += Time.deltaTime;
                it.go.transform.position = Vector3.Lerp(start, MC_GrappleKit.Hand(d), t / 0.45f);
                yield return null;
            }
            St(d).holding = false;
            if (it.go == null) yield break;
            if (!Ok(d) || !Equip(d, it, force))
            {
                Drop(it, col, Vector3.zero);
                yield break;
            }
            St(d).disarmed = false;
            MC_FxStyle.Impact(MC_GrappleKit.Hand(d), Color.white, 0.5f, Vector3.up, MC_FxStyle.Family.Generic);
            MC_FloatText.Show(d.mainRig.transform, "ARMED", new Color(1f, 0.85f, 0.4f));
            items.Remove(it);
            UnityEngine.Object.Destroy(it.go);
        }

        /// <summary>
        /// Swaps the unit's right-hand weapon for a fresh spawn of the item's prefab and records
        /// the old state in a Wielder. force skips the worth-it check and drops any earlier record
        /// for the unit, since a forced pickup can follow a disarm. The unit's attack and preferred
        /// distances are set from the new weapon's range.
        /// </summary>
        static bool Equip(DataHandler d, Item it, bool force = false)
        {
            Unit u = d.unit;
            UnitBlueprint bp = u != null ? u.unitBlueprint : null;
            WeaponHandler wh = u != null ? u.GetComponentInChildren<WeaponHandler>() : null;
            HoldingHandler h = u != null ? u.holdingHandler : null;
            if (bp == null || wh == null || h == null || it.prefab == null || (!force && !WorthWielding(d, it))) return false;
            if (force) wielders.RemoveAll(x => x.unit == u);
            Wielder w = new Wielder { unit = u, data = d, origRight = wh.rightWeapon, attackDistance = u.m_AttackDistance, preferedDistance = u.m_PreferedDistance };
            Holdable held = h.rightObject;
            try
            {
                if (held != null)
                {
                    w.origPrefab = OriginalPrefab(u, held, wh, out w.origData, out w.origProjectile);
                    // The fist reference is unset while letting go and put back in finally, even
                    // if the release throws.
                    GameObject fist = wh.fistRefernce;
                    wh.fistRefernce = null;
                    try { h.LetGoOfWeapon(held.gameObject); }
                    finally { wh.fistRefernce = fist; }
                    // If the hand still holds the old object, the swap is given up before anything
                    // else is changed.
                    if (h.rightObject == held) return false;
                    w.dropped = held.gameObject;
                }
                else ClearFists(wh, h);
                if (h.leftObject == null) h.leftHandActivity = HoldingHandler.HandActivity.NotHolding;
                // The spawned weapon is marked with its source, so dropping or dying with it later
                // gives a copy that can be wielded again.
                Weapon weapon = bp.SetWeapon(u, d.team, it.prefab, it.prefabData, HoldingHandler.HandType.Right, d.mainRig.rotation, new List<GameObject>(), false);
                if (weapon == null)
                {
                    RestoreWielder(w);
                    return false;
                }
                w.weapon = weapon;
                MC_M3Wielded mark = weapon.gameObject.AddComponent<MC_M3Wielded>();
                mark.prefab = it.prefab;
                mark.data = it.prefabData;
                Reweapon(wh, w.origRight, weapon);
                u.m_AttackDistance = Mathf.Max(0.8f, weapon.maxRange);
                u.m_PreferedDistance = Mathf.Max(0.5f, weapon.maxRange - 0.3f);
                u.GetComponent<UnitAPI>()?.UpdateECSValues();
                wielders.Add(w);
                return true;
            }
            catch (Exception x)
            {
                MC_PFx.Note("mech3 wield: " + x.Message);
                try { RestoreWielder(w); } catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// Puts the new weapon in the old one's place in the private weapon list, or appends it,
        /// and gives it that position as its byte weapon index. Failures are swallowed, so a
        /// missing list only skips the re-indexing.
        /// </summary>
        static void Reweapon(WeaponHandler wh, Weapon was, Weapon now)
        {
            try
            {
                List<Weapon> all = F_allWeapons != null ? F_allWeapons.GetValue(wh) as List<Weapon> : null;
                if (all == null || now == null) return;
                int index = was != null ? all.IndexOf(was) : -1;
                if (index >= 0) all[index] = now;
                else
                {
                    all.Add(now);
                    index = all.Count - 1;
                }
                now.SetWeaponIndex((byte)index);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Works on a copy and empties the list first. Each restore is tried on its own, so one
        /// failure does not stop the others.
        /// </summary>
        static void RestoreWielders()
        {
            if (wielders.Count == 0) return;
            List<Wielder> list = new List<Wielder>(wielders);
            wielders.Clear();
            foreach (Wielder w in list)
            {
                try { RestoreWielder(w); }
                catch (Exception x) { MC_PFx.Note("mech3 unwield: " + x.Message); }
            }
        }

        /// <summary>
        /// Destroys the wielded weapon and the hidden original, then gives the unit back a
        /// right-hand weapon. It rebuilds the blueprint prefab, with its projectile, when one was
        /// known. Otherwise it reuses the old weapon reference, or returns to fists when the hand
        /// was empty. Dead units are skipped.
        /// </summary>
        static void RestoreWielder(Wielder w)
        {
            Unit u = w.unit;
            if (u == null || w.data == null || u.data == null || u.data.Dead) return;
            WeaponHandler wh = u.GetComponentInChildren<WeaponHandler>();
            HoldingHandler h = u.holdingHandler;
            UnitBlueprint bp = u.unitBlueprint;
            if (wh == null || h == null || bp == null) return;
            if (w.weapon != null)
            {
                GameObject fist = wh.fistRefernce;
                wh.fistRefernce = null;
                try { h.LetGoOfWeapon(w.weapon.gameObject); }
                finally { wh.fistRefernce = fist; }
                UnityEngine.Object.Destroy(w.weapon.gameObject);
            }
            if (w.dropped != null) UnityEngine.Object.Destroy(w.dropped);
            if (h.leftObject == null) h.leftHandActivity = HoldingHandler.HandActivity.NotHolding;
            Weapon now = w.origRight;
            if (w.origPrefab != null)
            {
                now = bp.SetWeapon(u, w.data.team, w.origPrefab, w.origData, HoldingHandler.HandType.Right, w.data.mainRig.rotation, new List<GameObject>(), false);
                RangeWeapon ranged = now as RangeWeapon;
                if (ranged != null && w.origProjectile != null) ranged.ObjectToSpawn = w.origProjectile;
            }
            else if (w.origRight != null)
            {
                h.rightHandActivity = HoldingHandler.HandActivity.NotHolding;
                wh.rightWeapon = w.origRight;
            }
            else
            {
                h.rightHandActivity = HoldingHandler.HandActivity.NotHolding;
                if (h.leftObject == null) wh.UseHands();
                now = wh.rightWeapon;
            }
            Reweapon(wh, w.weapon ?? w.origRight, now);
            u.m_AttackDistance = w.attackDistance;
            u.m_PreferedDistance = w.preferedDistance;
            u.GetComponent<UnitAPI>()?.UpdateECSValues();
        }

        /// <summary>
        /// Returns the first living enemy near the point. It counts as hit within √2.2 ≈ 1.48 times
        /// the radius of its main rig, or within the radius of a point 0.4 m above its chest.
        /// </summary>
        static DataHandler HitUnit(Vector3 at, Team thrower, float radius)
        {
            float r2 = radius * radius;
            foreach (DataHandler o in All())
            {
                if (o == null || o.Dead || o.team == thrower || o.mainRig == null) continue;
                if ((o.mainRig.position - at).sqrMagnitude < r2 * 2.2f || (Chest(o) + Vector3.up * 0.4f - at).sqrMagnitude < r2)
                    return o;
            }
            return null;
        }

        /// <summary>
        /// Returns the item to normal physics with the given velocity, then frees it after a delay.
        /// </summary>
        static void Drop(Item it, Collider col, Vector3 velocity)
        {
            if (it.go == null) return;
            if (col != null) col.isTrigger = false;
            if (it.body != null)
            {
                it.body.isKinematic = false;
                it.body.velocity = velocity;
            }
            MC_M3Runner.Instance?.StartCoroutine(Free(it));
        }

        /// <summary>
        /// The 1.2 s wait before clearing taken keeps the thrower, or anyone nearby, from grabbing
        /// the item again while it is still falling.
        /// </summary>
        static IEnumerator Free(Item it)
        {
            yield return new WaitForSeconds(1.2f);
            it.taken = false;
        }

        /// <summary>
        /// Restores any earlier arena state first, so repeated calls never save an already changed
        /// value. Gravity is scaled by the setting percent, clamped to 5..400, and only when it is
        /// not 100%. Wind level 1 gives 1.5, level 2 gives 4 and level 3 gives 8. Directions 0 to 3
        /// turn it in 90° steps from world back, and any other value picks a random direction.
        /// </summary>
        internal static void ArenaBegin()
        {
            ArenaRestore();
            arenaOn = true;
            float g = Mathf.Clamp(MC_Mech3Cfg.Num(MC_Mech3Cfg.Gravity, 100f), 5f, 400f) / 100f;
            if (!Mathf.Approximately(g, 1f))
            {
                savedGravity = Physics.gravity;
                savedGravityOk = true;
                Physics.gravity = savedGravity * g;
            }
            int windIdx = Mathf.Clamp(MC_Mech3Cfg.Int(MC_Mech3Cfg.Wind), 0, 3);
            wind = Vector3.zero;
            if (windIdx > 0)
            {
                int d = MC_Mech3Cfg.Int(MC_Mech3Cfg.WindDir);
                float yaw = d >= 0 && d <= 3 ? d * 90f : UnityEngine.Random.Range(0f, 360f);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
                wind = dir * (windIdx == 2 ? 4f : windIdx == 1 ? 1.5f : 8f);
            }
            bool rain = MC_Mech3Cfg.On(MC_Mech3Cfg.Rain);
            if (rain || windIdx > 0) BuildWeather(rain);
            if (MC_Mech3Cfg.On(MC_Mech3Cfg.Night)) BeginNight();
        }

        /// <summary>
        /// Puts gravity and lighting back, destroys the weather object and clears the particle and
        /// wind references. It is safe to call with nothing active, as ArenaBegin does.
        /// </summary>
        internal static void ArenaRestore()
        {
            if (savedGravityOk) { Physics.gravity = savedGravity; savedGravityOk = false; }
            EndNight();
            if (rainGo != null) UnityEngine.Object.Destroy(rainGo);
            rainGo = null; rainPs = null; ripplePs = null; windPs = null;
            wind = Vector3.zero; arenaOn = false;
        }

        static GameObject rainGo;
        static ParticleSystem rainPs, ripplePs, windPs;
        static Vector3 wind;
        static int windStep;

        /// <summary>
        /// Saves the ambient and fog settings, then turns each enabled directional light down to
        /// 28% and tints it toward blue. It sets a flat dark ambient and dense fog. nightOn makes a
        /// second call do nothing, so the saved daytime values are not overwritten.
        /// </summary>
        static void BeginNight()
        {
            if (nightOn) return;
            nightOn = true;
            savedAmbient = RenderSettings.ambientLight;
            savedAmbientMode = RenderSettings.ambientMode;
            savedAmbientIntensity = RenderSettings.ambientIntensity;
            savedFog = RenderSettings.fog;
            savedFogColour = RenderSettings.fogColor;
            savedFogDensity = RenderSettings.fogDensity;
            savedFogMode = RenderSettings.fogMode;
            nightLights.Clear(); lightIntensity.Clear(); lightColour.Clear();
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                if (l != null && l.type == LightType.Directional && l.enabled)
                {
                    nightLights.Add(l); lightIntensity.Add(l.intensity); lightColour.Add(l.color);
                    l.intensity *= 0.28f;
                    l.color = Color.Lerp(l.color, new Color(0.55f, 0.65f, 1f), 0.7f);
                }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.1f, 0.13f, 0.24f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.04f, 0.05f, 0.1f);
            RenderSettings.fogDensity = 0.012f;
        }

        /// <summary>
        /// Restores the saved render settings and every dimmed light that still exists, then
        /// forgets them.
        /// </summary>
        static void EndNight()
        {
            if (!nightOn) return;
            nightOn = false;
            RenderSettings.ambientMode = savedAmbientMode;
            RenderSettings.ambientLight = savedAmbient;
            RenderSettings.ambientIntensity = savedAmbientIntensity;
            RenderSettings.fog = savedFog;
            RenderSettings.fogColor = savedFogColour;
            RenderSettings.fogDensity = savedFogDensity;
            RenderSettings.fogMode = savedFogMode;
            for (int i = 0; i < nightLights.Count; i++)
                if (nightLights[i] != null) { nightLights[i].intensity = lightIntensity[i]; nightLights[i].color = lightColour[i]; }
            nightLights.Clear(); lightIntensity.Clear(); lightColour.Clear();
        }

        /// <summary>
        /// Builds the weather under one root object that ArenaRestore destroys. Rain falls at 20 to
        /// 26 m/s and drifts with the wind (±20%), with ripples that grow from 1 to 9 times their
        /// size as they fade out. Wind streaks are emitted at 14 per second per unit of wind
        /// strength and move at about 4 times the wind.
        /// </summary>
        static void BuildWeather(bool rain)
        {
            rainGo = new GameObject("MC_Mech3Weather");
            bool cel = MC_FxStyle.IsCel(MC_FxStyle.Family.Generic);
            if (rain)
            {
                rainPs = Particles(rainGo, "Rain", new Vector3(44f, 0.5f, 44f), cel ? new Color(0.85f, 0.92f, 1f, 0.75f) : new Color(0.6f, 0.7f, 0.9f, 0.45f),
                    cel ? 380f : 700f, cel ? 0.09f : 0.05f, 0.8f, 1400);
                var vel = rainPs.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(wind.x * 0.8f, wind.x * 1.2f);
                vel.y = new ParticleSystem.MinMaxCurve(-26f, -20f);
                vel.z = new ParticleSystem.MinMaxCurve(wind.z * 0.8f, wind.z * 1.2f);
                var r = rainPs.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = cel ? 0.05f : 0.035f;
                r.lengthScale = 1f;
                rainPs.Play();
                ripplePs = Particles(rainGo, "Ripples", new Vector3(30f, 0.05f, 30f), new Color(0.7f, 0.8f, 1f, cel ? 0.6f : 0.35f),
                    90f, 0.05f, 0.45f, 200);
                var sz = ripplePs.sizeOverLifetime;
                sz.enabled = true;
                sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 9f));
                var col = ripplePs.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                var rr = ripplePs.GetComponent<ParticleSystemRenderer>();
                rr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                ripplePs.Play();
            }
            if (wind.sqrMagnitude > 0.01f)
            {
                windPs = Particles(rainGo, "Wind", new Vector3(40f, 6f, 40f), cel ? new Color(1f, 1f, 1f, 0.5f) : new Color(0.75f, 0.7f, 0.6f, 0.22f),
                    wind.magnitude * 14f, cel ? 0.06f : 0.04f, 2.2f, 400);
                var vel = windPs.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                Vector3 w = wind * 4f;
                vel.x = new ParticleSystem.MinMaxCurve(w.x * 0.7f, w.x * 1.3f);
                vel.y = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                vel.z = new ParticleSystem.MinMaxCurve(w.z * 0.7f, w.z * 1.3f);
                var r = windPs.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.06f;
                r.lengthScale = 2f;
                windPs.Play();
            }
        }

        /// <summary>
        /// Creates a looping world-space particle box with additive material and no shadows. It is
        /// stopped and cleared before its modules are set, and the callers start it with Play once
        /// they have added their own settings.
        /// </summary>
        static ParticleSystem Particles(GameObject parent, string name, Vector3 box, Color colour, float rate, float size, float life, int max)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.startColor = colour;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
            main.startLifetime = life;
            main.startSpeed = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.material = MC_Vfx.Additive;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        // Weather follows the camera so the whole screen is affected; wind bends shots in flight.
        internal static void ArenaTick()
        {
            if (!arenaOn) return;
            if (rainGo != null)
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    Vector3 c = MC_PFx.Ground(cam.transform.position + Flat(cam.transform.forward) * 12f);
                    if (rainPs != null) rainPs.transform.position = c + Vector3.up * 16f;
                    if (ripplePs != null) ripplePs.transform.position = c + Vector3.up * 0.06f;
                    if (windPs != null) windPs.transform.position = c + Vector3.up * 3f - wind.normalized * 10f;
                }
            }
            if (wind.sqrMagnitude > 0.01f)
            {
                float dt = Time.deltaTime;
                foreach (MC_Shot sh in MC_SceneCache.AllShots())
                    if (sh != null && sh.Alive) sh.velocity += wind * (0.6f * dt);
            }
        }

        // Unit pushing is a little expensive, so it runs on every third step only.
        internal static void WindStep()
        {
            if (!arenaOn || wind.sqrMagnitude < 0.01f) return;
            if ((++windStep % 3) != 0) return;
            Vector3 push = wind * (0.6f * 5f);
            foreach (DataHandler d in All())
            {
                if (d == null || d.Dead || d.allRigs == null || d.allRigs.AllRigs == null) continue;
                foreach (Rigidbody rb in d.allRigs.AllRigs)
                    if (rb != null && !rb.isKinematic) rb.AddForce(push, ForceMode.Acceleration);
            }
        }
    }
}
