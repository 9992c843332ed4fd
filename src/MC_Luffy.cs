/*
 * Builds an ability kit for one battle unit: a gear meter plus thirty moves in five tiers, each
 * tier unlocked by the unit's current gear. Run is the entry point. It turns away dead casters,
 * handles five named actions that sit outside Entries, gates every other Entries move by the tier
 * Need derives from its index, and then starts the matching effect, usually as a coroutine on the
 * shared runner R. The gear level lives on each unit's MC_LuffyGear component. GearOf reads it,
 * GearMove lets the meter fire a random move from its tier's pool, and Hit pushes both fighters'
 * meters and adds gear-coloured sparks. Most moves pick a target through MC_AnimeKit, stretch a
 * limb with MC_LuffyArm.Punch, and deal damage via Hurt inside the punch's hit callback.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo {

/// <summary>
/// Every member is static. The only state kept here is lastAuto, which remembers each unit's
/// previous automatic move; the gear level itself is always read from the unit's MC_LuffyGear
/// component.
/// </summary>
public static class MC_Luffy {
    public static readonly Color Skin = new Color(1f, 0.78f, 0.62f);
    public static readonly Color HakiBlack = new Color(0.07f, 0.05f, 0.08f);
    public static readonly Color Nika = new Color(0.97f, 0.96f, 0.94f);
    /// <summary>
    /// Steam is the only partly transparent colour here (alpha 0.6). It is used for the Gear Second
    /// puffs, the jet dashes, the Boundman smoke and the gear 1 hit sparks.
    /// </summary>
    public static readonly Color Steam = new Color(0.95f, 0.85f, 0.88f, 0.6f);
    public static readonly Color Red = new Color(0.9f, 0.12f, 0.12f);

    const string OP = "One Piece";
    /// <summary>
    /// Shared coroutine host. Moves that are not awaited inside another coroutine are started on
    /// it, so they keep running after Run has already returned true.
    /// </summary>
    static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

    /// <summary>
    /// Shorthand for MC_AnimeKit.A that stamps every entry with the OP series label. The optional
    /// arguments come in label-and-value pairs, so an entry that skips a slot passes null and 0 to
    /// reach a later one.
    /// </summary>
    static AbAction A(string name, AbAim aim, string desc, string amountLabel = null, float amount = 0f,
                      string radiusLabel = null, float radius = 0f, string durationLabel = null, float duration = 0f,
                      string countLabel = null, int count = 0) {
        return MC_AnimeKit.A(name, OP, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);
    }

    /// <summary>
    /// Indexed by gear number, so gear 0 is BASE and gear 4 is GEAR FIFTH. Run also indexes it with
    /// Need's result to build the NEEDS text, and Pools below follows the same 0 to 4 numbering.
    /// </summary>
    public static readonly string[] GearNames = { "BASE", "GEAR SECOND", "GEAR THIRD", "GEAR FOURTH", "GEAR FIFTH" };

    /// <summary>
    /// The order here drives gating. Need turns an entry's index into the gear it requires: index 0
    /// is the meter, 1 to 6 are base moves, 7 to 12 Second, 13 to 18 Third, 19 to 24 Fourth and 25
    /// to 30 Fifth, so inserting an entry shifts the tier of every later one. Blast radii travel in
    /// the integer count slot and come back as c.count. Balloon's percentage travels as amount.
    /// </summary>
    public static readonly AbAction[] Entries = {
        // base + meter
        A("Luffy's Gears", AbAim.Self,
            "The gear meter. Fighting (hitting and being hit) drives it up through Gear Second, Gear Third and Gear Fourth, each with its own look and its own moves, which it also uses by itself. Gear Fourth leaves it deflated and spent. Once a fight, nearly beaten, the Drums of Liberation play and it wakes up in Gear Fifth.",
            "Power %", 60f, null, 0f, "Each gear lasts (s)", 15f),
        // base
        A("Gum-Gum Whip", AbAim.Target, "A stretching leg sweeps across in front of it, knocking a line of enemies over.", "Damage", 70f, "Reach (m)", 8f),
        A("Gum-Gum Rocket", AbAim.Target, "Its arms grab far ahead and it slingshots itself into the enemies.", "Damage", 90f, "Range (m)", 20f),
        A("Gum-Gum Bazooka", AbAim.Target, "Both arms pull back and snap forward: a double palm that sends one enemy flying.", "Damage", 140f, "Range (m)", 10f),
        A("Gum-Gum Balloon", AbAim.Self, "It puffs up into a rubber ball: shots bounce off it back at the shooters, and it takes much less damage.", "Damage taken reduced by (%)", 60f, null, 0f, "Lasts (s)", 3f),
        A("Gum-Gum Stamp", AbAim.Target, "A leg stretches up and stamps down on the enemy from above.", "Damage", 90f, "Range (m)", 12f),
        A("Gum-Gum Spear", AbAim.Target, "Both feet together, stretched straight out: a drill kick through a line.", "Damage", 80f, "Length (m)", 12f),
        // gear 2
        A("Jet Pistol", AbAim.Target, "Gear Second+. A punch too fast to see, onto an enemy far away.", "Damage", 110f, "Range (m)", 25f),
        A("Jet Gatling", AbAim.Target, "Gear Second+. A blur of steaming, burning fists.", "Damage per punch", 18f, "Range (m)", 10f, null, 0f, "Punches", 20),
        A("Jet Bazooka", AbAim.Target, "Gear Second+. Blinks in and lands a double palm.", "Damage", 180f, "Range (m)", 15f),
        A("Jet Stamp", AbAim.Target, "Gear Second+. Leaps over the enemy and stamps down.", "Damage", 130f, "Range (m)", 15f),
        A("Red Hawk", AbAim.Target, "Gear Second+. A Haki punch so fast it catches fire, leaving a burning trail and an explosion.", "Damage", 220f, "Range (m)", 12f, "Burn (s)", 3f),
        A("Jet Whip", AbAim.Self, "Gear Second+. A leg whips all the way round, hitting everything near.", "Damage", 90f, "Reach (m)", 7f),
        // gear 3
        A("Gum-Gum Elephant Gun", AbAim.Target, "Gear Third+. A giant inflated fist slams the enemy and everything around it.", "Damage", 260f, "Range (m)", 18f, null, 0f, "Blast radius (m)", 4),
        A("Gum-Gum Elephant Gatling", AbAim.Target, "Gear Third+. Giant fists rain down on an area.", "Damage per fist", 70f, "Radius (m)", 8f, null, 0f, "Fists", 10),
        A("Gum-Gum Giant Rifle", AbAim.Target, "Gear Third+. A giant fist, twisting as it goes, drills through a line.", "Damage", 240f, "Length (m)", 18f),
        A("Gum-Gum Giant Axe", AbAim.Target, "Gear Third+. A giant leg drops out of the sky.", "Damage", 300f, "Range (m)", 15f, null, 0f, "Blast radius (m)", 4),
        A("Gum-Gum Grizzly Magnum", AbAim.Target, "Gear Third+. Both arms swell to giant size and slam down together on the target, hurting everything around where they land.", "Damage", 340f, "Range (m)", 15f, null, 0f, "Blast radius (m)", 4),
        A("Gigant Balloon", AbAim.Self, "Gear Third+. It puffs up enormous: enemy shots that reach the balloon bounce away, shielding everyone behind it.", null, 0f, "Radius (m)", 5f, "Lasts (s)", 4f),
        // gear 4
        A("Kong Gun", AbAim.Target, "Gear Fourth+. The arm pulls into the body, then fires out as one huge Haki fist.", "Damage", 320f, "Range (m)", 12f),
        A("Rhino Schneider", AbAim.Target, "Gear Fourth+. A flying double kick straight through the enemy.", "Damage", 260f, "Range (m)", 15f),
        A("Culverin", AbAim.Target, "Gear Fourth+ (Snakeman). Punches that bend around everything to chase their targets.", "Damage per punch", 120f, "Range (m)", 20f, null, 0f, "Punches", 4),
        A("Kong Organ", AbAim.Target, "Gear Fourth+. A barrage of huge Haki-hardened fists from both arms at once, each punch hurting for the set damage.", "Damage per punch", 60f, "Range (m)", 10f, null, 0f, "Punches", 12),
        A("King Kong Gun", AbAim.Target, "Gear Fourth+. A gigantic Haki fist from above crushes a whole area.", "Damage", 500f, "Range (m)", 20f, null, 0f, "Blast radius (m)", 7),
        A("Leo Bazooka", AbAim.Target, "Gear Fourth+. A compressed double palm that blasts a shockwave down a line.", "Damage", 300f, "Length (m)", 14f),
        // gear 5
        A("Gum-Gum Dawn Whip", AbAim.Self, "Gear Fifth. Grabs the ground like a rug and flicks it: a wave runs out and throws every enemy into the air.", "Damage", 200f, "Radius (m)", 18f),
        A("Lightning Grab", AbAim.Target, "Gear Fifth. Catches a bolt of lightning out of the sky and throws it.", "Damage", 260f, "Range (m)", 25f),
        A("Bajrang Gun", AbAim.Target, "Gear Fifth. The arm grows into a fist the size of a building and comes down on the target, hurting everything in a wide blast.", "Damage", 700f, "Range (m)", 30f, null, 0f, "Blast radius (m)", 9),
        A("Giant Nika", AbAim.Self, "Gear Fifth. Grows huge for a few seconds, every step a shockwave.", "Step damage", 60f, null, 0f, "Lasts (s)", 6f),
        A("Rubber World", AbAim.Self, "Gear Fifth. The ground turns to rubber: every enemy around bounces helplessly.", "Damage per bounce", 30f, "Radius (m)", 14f, "Lasts (s)", 5f),
        A("Dawn Rocket", AbAim.Target, "Gear Fifth. Grabs an enemy and rubber-bands it into the others.", "Damage", 160f, "Range (m)", 20f),
    };

    /// <summary>
    /// Registers settings under the same string as Entries[0]; the two strings must match. Keys o1
    /// and o2 carry numeric defaults, and t1 to t3 carry boolean ones.
    /// </summary>
    public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg) {
        reg["Luffy's Gears"] = new MC_AbilityOptions.Opt[] {
            new MC_AbilityOptions.Opt { Key = "o1", Label = "Gear length (%)", Default = 100f, Tip = "100% = about 12 s in Base before Gear Second, then 15 s per gear; hard fighting shortens each one." },
            new MC_AbilityOptions.Opt { Key = "o2", Label = "Seconds between its own gear moves (0 = off)", Default = 4f },
            new MC_AbilityOptions.Opt { Key = "t1", Label = "Gear Fifth when nearly beaten (once a fight)", Default = true },
            new MC_AbilityOptions.Opt { Key = "t2", Label = "Spent after Gear Fourth and Gear Fifth (slow and weak for a moment)", Default = true },
            new MC_AbilityOptions.Opt { Key = "t3", Label = "Show the gear banners", Default = true },
        };
    }

    /// <summary>
    /// Returns false only for a null context or action, a dead caster, or an action that is neither
    /// one of the five special names nor in Entries. Every handled case returns true, including a
    /// gear-locked move that only shows a NEEDS banner.
    /// </summary>
    public static bool Run(MC_AbilityCtx c, AbAction a) {
        if (c == null || a == null || !MC_PFx.Alive(c.data)) return false;
        // These five names are matched before the Entries lookup, so they are never gear-gated.
        // Gum-Gum Pistol and Gum-Gum Gatling appear in the base pool but not in Entries.
        if (a.Name == "Gum-Gum Pistol") { Pistol(c, Skin, Skin, 1f); return true; }
        if (a.Name == "Gum-Gum Gatling") { R.StartCoroutine(Gatling(c, Skin, 0.22f, 1f)); return true; }
        // Gear Fourth runs Boundman for at least one second, with power set to amount / 100; an
        // amount of 60 gives 0.6.
        if (a.Name == "Gear Fourth") { R.StartCoroutine(Boundman(c, Mathf.Max(1f, c.duration), c.amount / 100f)); return true; }
        if (a.Name == "Conqueror's Haki") { R.StartCoroutine(Conqueror(c)); return true; }
        if (a.Name == "Gear Fifth") { R.StartCoroutine(FifthMove(c)); return true; }
        // Any other action that is not one of the Entries elements is turned away with false.
        if (System.Array.IndexOf(Entries, a) < 0) return false;
        int need = Need(a.Name);
        // Need is 0 for the meter and the base moves, so they skip this check. A Gear Third move
        // (need 2) cast while GearOf returns 1 shows NEEDS GEAR THIRD over the caster and does
        // nothing else.
        if (need > 0 && GearOf(c.data) < need) {
            MC_FloatText.Show(c.data.mainRig.transform, "NEEDS " + GearNames[need], new Color(1f, 0.8f, 0.6f));
            return true;
        }
        // The meter is started by MC_LuffyGear.Begin rather than by a coroutine here.
        if (a.Name == "Luffy's Gears") { MC_LuffyGear.Begin(c, a.Name); return true; }
        // base
        if (a.Name == "Gum-Gum Whip") R.StartCoroutine(Whip(c, 120f, 0.3f, Skin));
        else if (a.Name == "Gum-Gum Rocket") R.StartCoroutine(Rocket(c));
        else if (a.Name == "Gum-Gum Bazooka") R.StartCoroutine(Bazooka(c, Skin, 0.3f, false));
        else if (a.Name == "Gum-Gum Balloon") R.StartCoroutine(Balloon(c, 1.3f, Mathf.Max(0.5f, c.duration), Mathf.Clamp01(c.amount / 100f), 2.6f));
        else if (a.Name == "Gum-Gum Stamp") Stamp(c, Skin, 0.6f, 1f, false);
        else if (a.Name == "Gum-Gum Spear") Spear(c);
        // gear 2
        else if (a.Name == "Jet Pistol") Pistol(c, Skin, Skin, 0.35f, true);
        else if (a.Name == "Jet Gatling") R.StartCoroutine(Gatling(c, new Color(1f, 0.55f, 0.35f), 0.25f, 0.5f, true));
        else if (a.Name == "Jet Bazooka") R.StartCoroutine(Bazooka(c, Skin, 0.12f, true));
        else if (a.Name == "Jet Stamp") Stamp(c, Skin, 0.6f, 0.5f, true);
        else if (a.Name == "Red Hawk") RedHawk(c);
        else if (a.Name == "Jet Whip") R.StartCoroutine(Whip(c, 360f, 0.25f, Skin));
        // gear 3
        else if (a.Name == "Gum-Gum Elephant Gun") R.StartCoroutine(GiantFist(c, Target(c, c.radius), 2.2f, Skin, Mathf.Max(1, c.count), c.amount, false));
        else if (a.Name == "Gum-Gum Elephant Gatling") R.StartCoroutine(ElephantGatling(c));
        else if (a.Name == "Gum-Gum Giant Rifle") R.StartCoroutine(GiantRifle(c));
        else if (a.Name == "Gum-Gum Giant Axe") R.StartCoroutine(GiantAxe(c));
        else if (a.Name == "Gum-Gum Grizzly Magnum") R.StartCoroutine(Grizzly(c));
        else if (a.Name == "Gigant Balloon") R.StartCoroutine(Balloon(c, 3.5f, Mathf.Max(0.5f, c.duration), 0.5f, Mathf.Max(2f, c.radius)));
        // gear 4
        else if (a.Name == "Kong Gun") R.StartCoroutine(KongGun(c));
        else if (a.Name == "Rhino Schneider") R.StartCoroutine(Rhino(c));
        else if (a.Name == "Culverin") R.StartCoroutine(Culverin(c));
        else if (a.Name == "Kong Organ") R.StartCoroutine(Gatling(c, HakiBlack, 0.45f, 0.6f, false, true));
        else if (a.Name == "King Kong Gun") R.StartCoroutine(KingKong(c));
        else if (a.Name == "Leo Bazooka") R.StartCoroutine(Leo(c));
        // gear 5
        else if (a.Name == "Gum-Gum Dawn Whip") R.StartCoroutine(DawnWhip(c));
        else if (a.Name == "Lightning Grab") R.StartCoroutine(LightningGrab(c));
        else if (a.Name == "Bajrang Gun") R.StartCoroutine(Bajrang(c));
        else if (a.Name == "Giant Nika") R.StartCoroutine(GiantNika(c));
        else if (a.Name == "Rubber World") R.StartCoroutine(RubberWorld(c));
        else if (a.Name == "Dawn Rocket") R.StartCoroutine(DawnRocket(c));
        // Each listed name has its own branch above. The return is true even when the started move
        // later finds no target and quits.
        return true;
    }

    /// <summary>
    /// Maps an Entries index to the gear it needs. Indices up to 6 need 0, and from 7 on each block
    /// of six adds one: Red Hawk at index 11 gives 1 + (11 − 7) / 6 = 1, and Kong Gun at 19 gives 1
    /// + 12 / 6 = 3.
    /// </summary>
    static int Need(string name) {
        int i = System.Array.FindIndex(Entries, delegate(AbAction x) { return x.Name == name; });
        // A name missing from Entries makes FindIndex return −1, which also lands in this branch
        // and so needs no gear.
        if (i <= 6) return 0;
        return 1 + (i - 7) / 6;
    }

    /// <summary>One move from this gear's pool, used by the meter itself.</summary>
    public static void GearMove(MC_AbilityCtx ctx, int gear) {
        // Quits unless the caster is alive and some foe is within 25 m, so the meter does not fire
        // moves into empty space.
        if (ctx == null || !MC_PFx.Alive(ctx.data)) return;
        if (MC_AnimeKit.Foes(ctx, ctx.Pos, 25f).Count == 0) return;
        // The clamp sends an out-of-range gear to the nearest pool instead of indexing past the
        // array.
        string[] pool = Pools[Mathf.Clamp(gear, 0, 4)];
        string last;
        // TryGetValue leaves last null on a unit's first automatic move, so any pick is accepted
        // then.
        lastAuto.TryGetValue(ctx.data, out last);
        string pick = pool[UnityEngine.Random.Range(0, pool.Length)];
        // If the pick repeats the previous one, it is swapped for the next name in the pool,
        // wrapping to the start. Because every pool has six or seven names, two automatic moves in
        // a row always differ.
        if (pick == last) pick = pool[(System.Array.IndexOf(pool, pick) + 1) % pool.Length];
        lastAuto[ctx.data] = pick;
        // Looks the move up in MC_AbilityCatalog.Actions rather than in Entries, because the base
        // pool holds Gum-Gum Pistol and Gum-Gum Gatling, which are not in Entries. A name not
        // found there ends the call quietly.
        int i = System.Array.FindIndex(MC_AbilityCatalog.Actions, delegate(AbAction x) { return x.Name == pick; });
        if (i < 0) return;
        AbAction a = MC_AbilityCatalog.Actions[i];
        // The picked move's context only has its amount boosted, by 10% per gear: gear 3
        // multiplies it by 1.3, and base multiplies it by 1.
        MC_AbilityCtx c = ctx.With(a);
        c.amount *= 1f + 0.1f * gear;
        MC_AnimeKit.RunNow(c, a);
    }
    /// <summary>
    /// One name list per gear number, 0 to 4, matching GearNames. A name only takes part if it
    /// resolves in the catalog.
    /// </summary>
    static readonly string[][] Pools = new string[][] {
        new string[] { "Gum-Gum Pistol", "Gum-Gum Whip", "Gum-Gum Rocket", "Gum-Gum Bazooka", "Gum-Gum Stamp", "Gum-Gum Spear", "Gum-Gum Gatling" },
        new string[] { "Jet Pistol", "Jet Gatling", "Jet Bazooka", "Jet Stamp", "Red Hawk", "Jet Whip" },
        new string[] { "Gum-Gum Elephant Gun", "Gum-Gum Elephant Gatling", "Gum-Gum Giant Rifle", "Gum-Gum Giant Axe", "Gum-Gum Grizzly Magnum", "Gigant Balloon" },
        new string[] { "Kong Gun", "Rhino Schneider", "Culverin", "Kong Organ", "King Kong Gun", "Leo Bazooka" },
        new string[] { "Gum-Gum Dawn Whip", "Lightning Grab", "Bajrang Gun", "Giant Nika", "Rubber World", "Dawn Rocket" },
    };
    /// <summary>
    /// Per-unit memory of the last automatic pick, keyed by DataHandler and passed through
    /// MC_BattleReset.Track when it is created.
    /// </summary>
    static readonly Dictionary<DataHandler, string> lastAuto = MC_BattleReset.Track(new Dictionary<DataHandler, string>());

    /// <summary>
    /// Reports 0 for a null handler, a unit without the gear component, or an inactive component,
    /// so every gear check treats those cases as BASE.
    /// </summary>
    public static int GearOf(DataHandler d) {
        MC_LuffyGear g = d != null && d.unit != null ? d.unit.GetComponent<MC_LuffyGear>() : null;
        return g != null && g.Active ? g.gear : 0;
    }

    /// <summary>
    /// Floors the search range at 2 m, so a zero radius in the context still finds a foe close by.
    /// </summary>
    static DataHandler Target(MC_AbilityCtx c, float range) {
        return MC_AnimeKit.Target(c, Mathf.Max(2f, range));
    }
    static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }

    static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f) {
        MC_AnimeKit.Hurt(c, d, dmg, push, up);
    }

    /// <summary>
    /// Falls back to the main rig when the unit has no such hand, so a limb always has an anchor.
    /// </summary>
    static Transform Hand(MC_AbilityCtx c, bool left) {
        Transform h = left ? c.data.leftHand : c.data.rightHand;
        return h != null ? h : c.data.mainRig.transform;
    }

    /// <summary>The foot nearest the ground, where the leg moves come from.</summary>
    static Transform Foot(MC_AbilityCtx c) {
        // Starts from the main rig and replaces it with whichever rigidbody sits lowest in world
        // height. Without a rig list, the main rig is used.
        Transform pick = c.data.mainRig.transform;
        if (c.data.allRigs != null && c.data.allRigs.AllRigs != null) {
            float lowest = float.MaxValue;
            foreach (Rigidbody r in c.data.allRigs.AllRigs) if (r != null && r.position.y < lowest) { lowest = r.position.y; pick = r.transform; }
        }
        return pick;
    }

    /// <summary>Size of this unit, for scaling the limbs and the reach of its moves.</summary>
    static float Scale(MC_AbilityCtx c) {
        // Uses the vertical world scale with a 0.6 floor, so very small units still get limbs at
        // least 60% of normal size.
        return Mathf.Max(0.6f, c.data.mainRig.transform.lossyScale.y);
    }

    /// <summary>The fist colour a gear moves use: flesh normally, Haki black at Gear Fourth, white at Gear Fifth.</summary>
    static Color FistFor(MC_AbilityCtx c) {
        // Gear numbers are zero-based against GearNames, so g == 3 is Gear Fourth and g == 4 is
        // Gear Fifth. Gear Second and Gear Third keep flesh-coloured fists.
        int g = GearOf(c.data);
        return g == 3 ? HakiBlack : g == 4 ? Nika : Skin;
    }

    /// <summary>Limb colour: flushed red at Gear Second, white at Gear Fifth, flesh otherwise.</summary>
    static Color ArmFor(MC_AbilityCtx c) {
        // Only gears 1 and 4 change the limb colour; the pink tint for gear 1 is built fresh on
        // each call.
        int g = GearOf(c.data);
        return g == 4 ? Nika : g == 1 ? new Color(1f, 0.62f, 0.62f) : Skin;
    }

    /// <summary>
    /// Shared hit burst: a punch effect, a white shockwave of size 1.4 × power and a camera kick of
    /// 0.06 × power toward the impact. For example, power 2 gives 2.8 and 0.12.
    /// </summary>
    static void Impact(Vector3 at, Vector3 dir, Color col, float power) {
        MC_Fx3.Punch(at, dir, col, power);
        MC_FxPlus.Shockwave(at, 0.2f, 1.4f * power, Color.white, 0.25f);
        MC_CamShake.PunchToward(at, 0.06f * power, 0.12f);
    }

    /// <summary>Gear 2 skips with steam off it.</summary>
    static void Steamy(MC_AbilityCtx c) {
        // Fires only at gear 1 (Gear Second). Base-tier moves call it too, so they steam only when
        // cast in that gear.
        if (GearOf(c.data) != 1) return;
        MC_Vfx.Burst(c.Pos, Steam, 12, 2.5f, 0.35f, 0.6f, -0.6f, 0.4f);
    }

    /// <summary>
    /// Fires one stretch punch at a target within the context radius. speed scales two of the Punch
    /// arguments: Jet Pistol's 0.35 turns 0.09 and 0.14 into 0.0315 and 0.049.
    /// </summary>
    static void Pistol(MC_AbilityCtx c, Color arm, Color fist, float speed, bool jet = false) {
        DataHandler t = Target(c, c.radius);
        if (t == null) return;
        if (!jet) MC_HeroFx.Say(c.data, "GUM-GUM... PISTOL!", Color.white);
        Steamy(c);
        // The aim delegate is read again as the arm travels. It follows a living target, and if
        // the target dies it points c.radius ahead of the caster instead. At gear 0 the passed arm
        // colour is used; in any other gear ArmFor decides.
        R.StartCoroutine(MC_LuffyArm.Punch(Hand(c, false), delegate { return t != null && MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * c.radius; },
            GearOf(c.data) == 0 ? arm : ArmFor(c), FistFor(c), 0.2f, 1f, 0.09f * speed, 0.05f, 0.14f * speed, delegate(Vector3 at) {
            // Damage lands only if the target still lives when the fist arrives.
            if (t != null && MC_PFx.Alive(t)) {
                Vector3 dir = Flat(at - c.Pos).normalized;
                // The knockback is 14 along the flat line from the caster to the fist, plus 3
                // upward.
                Hurt(c, t, c.amount, dir * 14f, 3f);
                Impact(at, dir, Color.white, jet ? 1.4f : 1f);
                if (jet) MC_Vfx.Burst(at, Steam, 10, 3f, 0.3f, 0.4f, -0.5f, 0.2f);
            }
        }));
    }

    /// <summary>Regular and Jet Gatling, or a Haki fist rain (Kong Organ).</summary>
    static IEnumerator Gatling(MC_AbilityCtx c, Color fist, float size, float speed, bool fire = false, bool haki = false) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        // The barrage is always 3 to 60 punches, whatever count the context carries.
        int n = Mathf.Clamp(c.count, 3, 60);
        MC_HeroFx.Say(c.data, haki ? "KONG ORGAN!" : fire ? "JET GATLING!" : "GUM-GUM... GATLING!", Color.white);
        // Roots the caster for the whole barrage plus 0.3 s. Jet Gatling with 20 punches at speed
        // 0.5 gives 20 × 0.025 + 0.3 = 0.8 s.
        MC_AnimeKit.Root(c, n * 0.05f * speed + 0.3f);
        Color arm = ArmFor(c);
        // The barrage stops early if the caster dies.
        for (int i = 0; i < n && MC_PFx.Alive(c.data); i++) {
            // A dead target is replaced by a fresh one; with none left, the barrage ends.
            if (!MC_PFx.Alive(t)) { t = Target(c, c.radius); if (t == null) yield break; }
            // hit and jitter are new locals on each pass, so every punch's delegates keep their
            // own target and offset even after t is reassigned.
            DataHandler hit = t;
            Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.6f;
            R.StartCoroutine(MC_LuffyArm.Punch(Hand(c, i % 2 == 0),
                delegate { return hit != null && MC_PFx.Alive(hit) ? hit.mainRig.position + jitter : c.Pos + c.Forward * 3f; },
                haki ? HakiBlack : arm, fist, size * 0.8f, size / 0.2f, 0.06f * speed, 0.02f, 0.08f * speed, delegate(Vector3 at) {
                if (hit != null && MC_PFx.Alive(hit)) {
                    Hurt(c, hit, c.amount, Flat(at - c.Pos).normalized * 2f, 0.5f);
                    MC_Vfx.Burst(at, fire ? new Color(1f, 0.5f, 0.15f) : Color.white, 4, 3f, 0.1f, 0.15f, 0f, 0.2f);
                    // Kong Organ adds a red spark on roughly 40% of its hits.
                    if (haki && UnityEngine.Random.value < 0.4f) MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere, Red, 0.04f, 0.12f, 5, 0.3f);
                }
            }));
            // Jet Gatling puffs steam from the punching hand on every third punch.
            if (fire && i % 3 == 0) MC_Vfx.Burst(Hand(c, i % 2 == 0).position, Steam, 3, 2f, 0.25f, 0.4f, -0.5f, 0.2f);
            // Punches are spaced 0.05 × speed seconds apart, the same per-punch time the root
            // above allows for.
            yield return new WaitForSeconds(0.05f * speed);
        }
    }

    /// <summary>The leg sweeping round in front, hurting everything it passes.</summary>
    static IEnumerator Whip(MC_AbilityCtx c, float degrees, float seconds, Color skin) {
        float r = Mathf.Max(2f, c.radius);
        // The facing is captured once, so the sweep stays centred on the cast-time direction even
        // if the caster turns.
        Vector3 fwd = c.Forward;
        Transform foot = Foot(c);
        // Each foe is hurt at most once per sweep.
        HashSet<DataHandler> hit = new HashSet<DataHandler>();
        MC_HeroFx.Say(c.data, degrees > 200f ? "JET WHIP!" : "GUM-GUM WHIP!", Color.white);
        Steamy(c);
        GameObject leg = MC_LuffyArm.Limb(ArmFor(c), FistFor(c), 0.22f, 1.1f);
        float t0 = Time.time;
        // The finally removes the leg object however the loop ends, whether by time, by the
        // caster's death or by an exception during a hit.
        try {
            while (Time.time < t0 + seconds && MC_PFx.Alive(c.data)) {
                float f = (Time.time - t0) / seconds;
                // The angle moves linearly from −degrees/2 to +degrees/2. The 120° Whip sweeps
                // from −60° to 60°, and Jet Whip's 360° goes all the way round.
                float deg = Mathf.Lerp(-degrees * 0.5f, degrees * 0.5f, f);
                // The tip distance is r × sin(clamp01(1.3 f) × π/2 + 0.2). That is about 0.2 r at
                // the start, peaks at r near f ≈ 0.67, and holds at about 0.98 r from f ≈ 0.77 on.
                Vector3 tip = c.Feet + Vector3.up * 0.5f + (Quaternion.AngleAxis(deg, Vector3.up) * fwd) * r
                    * Mathf.Sin(Mathf.Clamp01(f * 1.3f) * Mathf.PI * 0.5f + 0.2f);
                MC_LuffyArm.Set(leg, foot.position, tip, 0f, 0f, 1f);
                // Foes within 1.6 m of the tip are checked on every frame.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, tip, 1.6f)) {
                    if (!hit.Add(d)) continue;
                    // Foes are pushed sideways along the sweep, at right angles to the
                    // caster-to-tip line, with a lift of 4.
                    Hurt(c, d, c.amount, Vector3.Cross(Vector3.up, Flat(tip - c.Pos)).normalized * Mathf.Sign(degrees) * 8f, 4f);
                    MC_Vfx.Burst(d.mainRig.position, Color.white, 8, 4f, 0.12f, 0.2f, 0f, 0.2f);
                }
                yield return null;
            }
        } finally { UnityEngine.Object.Destroy(leg); }
    }

    /// <summary>Gum-Gum Rocket: grabs ahead and slingshots in.</summary>
    static IEnumerator Rocket(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        MC_HeroFx.Say(c.data, "GUM-GUM... ROCKET!", Color.white);
        // The grab point lies 3 m beyond the target, on the far side from the caster, so the pull
        // carries the caster into the target.
        Vector3 grab = t.mainRig.position + Flat(t.mainRig.position - c.Pos).normalized * 3f;
        GameObject l = MC_LuffyArm.Limb(Skin, Skin, 0.18f, 1f), r = MC_LuffyArm.Limb(Skin, Skin, 0.18f, 1f);
        float t0 = Time.time;
        // The arms stretch out over 0.2 s, aimed 0.4 m apart along the world x axis rather than
        // the caster's own sides.
        while (Time.time < t0 + 0.2f) {
            float f = (Time.time - t0) / 0.2f;
            MC_LuffyArm.Set(l, Hand(c, true).position, Vector3.Lerp(Hand(c, true).position, grab + Vector3.left * 0.4f, f), 0f, 0f, 1f);
            MC_LuffyArm.Set(r, Hand(c, false).position, Vector3.Lerp(Hand(c, false).position, grab + Vector3.right * 0.4f, f), 0f, 0f, 1f);
            yield return null;
        }
        // The flight's start and landing are fixed here; the landing sits 1 m short of where the
        // target stands at this moment.
        Vector3 from = c.Pos;
        Vector3 land = t.mainRig.position - Flat(t.mainRig.position - from).normalized * 1f;
        t0 = Time.time;
        MC_StayUpright.For(c.data, 0.6f);
        while (Time.time < t0 + 0.3f && MC_PFx.Alive(c.data)) {
            float f = (Time.time - t0) / 0.3f;
            // f × f makes the flight start slow and speed up, and the arc peaks 1.5 m high at
            // mid-flight. Teleport receives the offset from the current position, so each frame
            // places the caster on the curve.
            Vector3 now = Vector3.Lerp(from, land, f * f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 1.5f;
            MC_UnitOps.Teleport(c.data, now - c.Pos);
            MC_LuffyArm.Set(l, Hand(c, true).position, grab, 0f, 0f, 1f);
            MC_LuffyArm.Set(r, Hand(c, false).position, grab, 0f, 0f, 1f);
            yield return null;
        }
        UnityEngine.Object.Destroy(l); UnityEngine.Object.Destroy(r);
        // The blast is centred on the caster's own landing spot. It hurts every foe within 3 m and
        // pushes them away from the launch point.
        Vector3 at = c.Pos;
        Impact(at, Flat(land - from).normalized, Color.white, 1.4f);
        MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 3.5f, Color.white, 0.35f);
        foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 3f)) Hurt(c, d, c.amount, Flat(d.mainRig.position - from).normalized * 12f, 4f);
    }

    /// <summary>Gum-Gum Bazooka (and Jet Bazooka, pulling into range first).</summary>
    static IEnumerator Bazooka(MC_AbilityCtx c, Color skin, float windUp, bool jet) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        MC_HeroFx.Say(c.data, jet ? "JET BAZOOKA!" : "GUM-GUM... BAZOOKA!", Color.white);
        // The jet variant first teleports to 2.5 m short of the target, leaving a steam burst at
        // the old spot.
        if (jet) {
            Vector3 from = c.Pos;
            Vector3 near = t.mainRig.position - Flat(t.mainRig.position - from).normalized * 2.5f;
            MC_Vfx.Burst(from, Steam, 14, 3f, 0.4f, 0.5f, -0.5f, 0.5f);
            MC_UnitOps.Teleport(c.data, near - from);
        }
        // The wind-up point is 2 m behind and 0.3 m up. It is taken after any teleport, so it is
        // measured from the new position.
        Vector3 back = c.Pos - c.Forward * 2f + Vector3.up * 0.3f;
        GameObject l = MC_LuffyArm.Limb(ArmFor(c), FistFor(c), 0.2f, 1.3f), r = MC_LuffyArm.Limb(ArmFor(c), FistFor(c), 0.2f, 1.3f);
        float t0 = Time.time;
        // The half-gap between the two palms: 0.35 m to each side of the centre line.
        Vector3 side = Vector3.Cross(Vector3.up, c.Forward) * 0.35f;
        // The arms are held back for windUp seconds: 0.3 for Gum-Gum Bazooka and 0.12 for Jet
        // Bazooka.
        while (Time.time < t0 + windUp) {
            MC_LuffyArm.Set(l, Hand(c, true).position, back - side, 0f, 0f, 1f);
            MC_LuffyArm.Set(r, Hand(c, false).position, back + side, 0f, 0f, 1f);
            yield return null;
        }
        t0 = Time.time;
        // The thrust lasts 0.1 s and tracks the target, stopping early if the target dies.
        while (Time.time < t0 + 0.1f && MC_PFx.Alive(t)) {
            float f = (Time.time - t0) / 0.1f;
            MC_LuffyArm.Set(l, Hand(c, true).position, Vector3.Lerp(back - side, t.mainRig.position - side, f), 0f, 0f, 1f);
            MC_LuffyArm.Set(r, Hand(c, false).position, Vector3.Lerp(back + side, t.mainRig.position + side, f), 0f, 0f, 1f);
            yield return null;
        }
        UnityEngine.Object.Destroy(l); UnityEngine.Object.Destroy(r);
        // Damage is dealt only if the target lived through the thrust: a push of 30 and a lift of
        // 8 after a 0.06 s hit stop.
        if (MC_PFx.Alive(t)) {
            Vector3 dir = Flat(t.mainRig.position - c.Pos).normalized;
            Impact(t.mainRig.position, dir, Color.white, 1.8f);
            MC_Fx3.AirBlast(t.mainRig.position, dir, 5f, 30f, Color.white, 1f);
            MC_Vfx.HitStop(0.06f);
            Hurt(c, t, c.amount, dir * 30f, 8f);
        }
    }

    /// <summary>Gum-Gum Balloon: a giant rubber ball that bounces shots.</summary>
    static IEnumerator Balloon(MC_AbilityCtx c, float size, float secs, float cut, float reach) {
        float s = Scale(c);
        // A size above 2 marks the Gigant form (3.5), which changes both the shout and the ball's
        // placement below.
        MC_HeroFx.Say(c.data, size > 2f ? "GIGANT BALLOON!" : "GUM-GUM BALLOON!", Color.white);
        GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The sphere's collider is removed, so the ball is only visual; shots are turned by the
        // ShotGuard query instead.
        UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
        ball.GetComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(ArmFor(c), false);
        // A timed destroy 0.5 s after the effect ends backs up the explicit cleanup below.
        UnityEngine.Object.Destroy(ball, secs + 0.5f);
        MC_TimedBuff b = MC_TimedBuff.For(c.data);
        // The buff is registered under mc_balloon for secs. Its fourth argument is cut: 0.6 for
        // Gum-Gum Balloon's 60%, and a fixed 0.5 for Gigant Balloon.
        if (b != null) b.Set("mc_balloon", 0.3f, -0.5f, cut, secs);
        float end = Time.time + secs;
        while (Time.time < end && MC_PFx.Alive(c.data) && ball != null) {
            // end − secs is the start time, so a grows from 0 to 1 over the first 0.25 s and the
            // ball inflates rather than popping in.
            float a = Mathf.Clamp01((Time.time - (end - secs)) / 0.25f);
            float wob = 1f + Mathf.Sin(Time.time * 12f) * 0.04f;
            // The small balloon sits on the caster. The Gigant one is pushed ahead by half its
            // size times the unit's scale, so it covers units behind the caster.
            ball.transform.position = c.Pos + Vector3.up * 0.2f + (size > 2f ? c.Forward * size * 0.5f * s : Vector3.zero);
            // The ball is slightly flattened, scaled by size and unit scale, and wobbles by 4% at
            // 12 radians per second.
            ball.transform.localScale = new Vector3(1f, 0.9f, 1f) * size * s * a * wob;
            // ToArray takes a snapshot before any shot is changed. Shots in reach that are no
            // longer alive or have no holder are skipped; each remaining one is handed to the
            // caster's team and reversed.
            foreach (MC_Shot sh in MC_ShotGuard.Coming(ball.transform.position, reach, c.Team, 0.12f).ToArray()) {
                if (!sh.Alive || sh.Holder == null) continue;
                sh.SetOwner(c.Team, null);
                sh.Reverse();
                MC_FloatText.Show(c.data.mainRig.transform, "BOING", Color.white);
                MC_FxPlus.Shockwave(sh.position, 0.1f, 1f, Color.white, 0.2f);
            }
            yield return null;
        }
        // A ball that still exists bursts and is removed at once rather than waiting for the
        // timer.
        if (ball != null) { MC_Vfx.Burst(ball.transform.position, Color.white, 20, 4f, 0.2f, 0.3f, 0f, 0.2f); UnityEngine.Object.Destroy(ball); }
    }

    /// <summary>Gum-Gum Stamp (and Jet Stamp, rising over the target first).</summary>
    static void Stamp(MC_AbilityCtx c, Color skin, float size, float speed, bool jet) {
        DataHandler t = Target(c, c.radius);
        if (t == null) return;
        MC_HeroFx.Say(c.data, jet ? "JET STAMP!" : "GUM-GUM STAMP!", Color.white);
        if (jet) {
            Vector3 from = c.Pos;
            // Jet Stamp jumps to a point 2 m short of the target and 2.5 m up, so the leg comes
            // down on it.
            Vector3 up = t.mainRig.position - Flat(t.mainRig.position - from).normalized * 2f + Vector3.up * 2.5f;
            MC_Vfx.Burst(from, Steam, 14, 3f, 0.4f, 0.5f, -0.5f, 0.5f);
            MC_UnitOps.Teleport(c.data, up - from);
        }
        // The punch starts at the lowest rig part, so a leg stretches out rather than an arm. It
        // aims 0.3 m above the target, or 4 m ahead if the target died. size / 0.22 × 0.4 gives
        // about 1.09 for the 0.6 both stamps pass, and Jet's speed of 0.5 halves two of the
        // arguments.
        R.StartCoroutine(MC_LuffyArm.Punch(Foot(c), delegate { return t != null && MC_PFx.Alive(t) ? t.mainRig.position + Vector3.up * 0.3f : c.Pos + c.Forward * 4f; },
            ArmFor(c), FistFor(c), 0.22f, size / 0.22f * 0.4f, 0.16f * speed, 0.06f, 0.16f * speed, delegate(Vector3 at) {
            // The hit drives the target downward twice: once through Hurt's push and once as a
            // direct impulse.
            if (t != null && MC_PFx.Alive(t)) { Hurt(c, t, c.amount, Vector3.down * 4f); MC_UnitOps.Impulse(t, Vector3.down * 8f); Impact(at, Vector3.down, Color.white, 1.2f); MC_Rocks.Burst(MC_PFx.Ground(at), 5, 5f, 0.15f); }
        }, 3f));
    }

    /// <summary>Gum-Gum Spear: both feet straight out, the line between them.</summary>
    static void Spear(MC_AbilityCtx c) {
        float len = Mathf.Max(3f, c.radius);
        // Searches 5 m past the spear length for something to aim at; without a target, the kick
        // goes along the facing.
        DataHandler t = Target(c, len + 5f);
        Vector3 dir = Flat(t != null ? t.mainRig.position - c.Pos : c.Forward).normalized;
        // end is fixed at cast time, len metres out.
        Vector3 end = c.Pos + dir * len;
        MC_HeroFx.Say(c.data, "GUM-GUM SPEAR!", Color.white);
        // The two feet are 0.15 m either side of the line, and both punches start from the same
        // foot transform.
        Vector3 side = Vector3.Cross(Vector3.up, dir) * 0.15f;
        R.StartCoroutine(MC_LuffyArm.Punch(Foot(c), delegate { return end + side; }, ArmFor(c), FistFor(c), 0.2f, 1f, 0.12f, 0.08f, 0.16f));
        // Only the second kick carries the hit callback, so the line deals damage once.
        R.StartCoroutine(MC_LuffyArm.Punch(Foot(c), delegate { return end - side; }, ArmFor(c), FistFor(c), 0.2f, 1f, 0.12f, 0.08f, 0.16f, delegate(Vector3 at) {
            // Scans every unit rather than running a radius query. Any living unit not on the
            // caster's team within 1.2 m of the segment from the caster's current position to end
            // is hurt and pushed 10 along the line.
            foreach (DataHandler d in MC_PFx.Units()) if (MC_PFx.Alive(d) && d.team != c.Team && MC_AnimeKit.SegDist(d.mainRig.position, c.Pos, end) <= 1.2f) { Hurt(c, d, c.amount, dir * 10f, 2f); MC_Vfx.Burst(d.mainRig.position, Color.white, 10, 5f, 0.12f, 0.2f, 0f, 0.2f); }
        }));
    }

    /// <summary>Red Hawk: a burning punch into the ground.</summary>
    static void RedHawk(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) return;
        Color fire = new Color(1f, 0.35f, 0.1f);
        MC_HeroFx.Say(c.data, "RED HAWK!", fire, 1f);
        Transform fist = Hand(c, false);
        // Flames are attached to the hand before the punch starts.
        MC_FxPlus.Flames(fist, fire, 0.5f, 80f, 0.6f, 0.2f, 0.3f);
        R.StartCoroutine(MC_LuffyArm.Punch(fist, delegate { return t != null && MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * 5f; },
            HakiBlack, HakiBlack, 0.22f, 1.3f, 0.12f, 0.06f, 0.18f, delegate(Vector3 at) {
            Vector3 dir = Flat(at - c.Pos).normalized;
            MC_FxRework.FireNova(MC_PFx.Ground(at), 3.5f, fire);
            MC_FxPlus.Glow(at, fire, 3f, 0.3f, true);
            MC_Vfx.HitStop(0.06f);
            // Burning cracks are placed every 0.8 m, from 0.5 m out up to the impact, along the
            // flat line from the caster.
            for (float gx = 0.5f; gx < Vector3.Distance(at, c.Pos); gx += 0.8f)
                MC_Decals.Place(MC_PFx.Ground(c.Pos + dir * gx), "crack", new Color(1f, 0.4f, 0.1f, 0.8f), 0.9f, 6f, true, -1f);
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 3f)) {
                // The chosen target takes full damage, and others within 3 m take 40%. Every one
                // of them also burns for 10% of amount for at least 0.5 s; with the listed 220,
                // that is 88 for bystanders and 22 for the burn.
                Hurt(c, d, d == t ? c.amount : c.amount * 0.4f, Flat(d.mainRig.position - c.Pos).normalized * 14f, 4f);
                MC_AnimeKit.Burn(c, d, c.amount * 0.1f, Mathf.Max(0.5f, c.duration));
            }
        }, 0f, 0f, 0f, fire));
    }

    // ---- Gear 3 ------------------------------------------------------------

    /// <summary>A giant inflated fist slamming a spot and everything around it.</summary>
    static IEnumerator GiantFist(MC_AbilityCtx c, DataHandler t, float size, Color fist, float blast, float dmg, bool fromSky) {
        if (t == null) yield break;
        float s = Scale(c);
        MC_HeroFx.Say(c.data, fromSky ? "GIANT AXE!" : "ELEPHANT GUN!", Color.white, 0.9f);
        MC_Vfx.Burst(Hand(c, false).position, Steam, 10, 2f, 0.2f, 0.4f, -0.3f, 0.2f);
        // Waits for the charge time that MC_AnimeKit.Charge returns for a 0.25 s base.
        yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.25f));
        // yield return on Punch runs it as a nested coroutine, so GiantFist, and GiantAxe which
        // awaits it, finish only when the fist is done. fromSky launches the limb from the foot
        // instead of the hand.
        yield return MC_LuffyArm.Punch(fromSky ? Foot(c) : Hand(c, false), delegate { return t != null && MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * 8f; },
            ArmFor(c), fist, 0.3f * s, size * s / 0.3f, 0.3f, 0.15f, 0.3f, delegate(Vector3 at) {
            Vector3 g = MC_PFx.Ground(at);
            Vector3 dir = Flat(at - c.Pos).normalized;
            MC_Vfx.HitStop(0.08f);
            MC_FxPlus.Shockwave(g, 0.4f, blast * 1.5f, Color.white, 0.5f);
            MC_Vfx.Crater(g, blast * 0.4f);
            MC_Rocks.Burst(g, 14, 9f, 0.25f);
            MC_Feel.PlayBass(at);
            MC_CamShake.Shake(0.35f, 0.4f);
            // blast is the Blast radius count, 4 m for both Elephant Gun and Giant Axe. The target
            // takes dmg and others take 60%. The sky version drives foes down by 6 with no lift,
            // while the forward one lifts them 6.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, blast))
                Hurt(c, d, d == t ? dmg : dmg * 0.6f, dir * 18f + (fromSky ? Vector3.down * 6f : Vector3.zero), fromSky ? 0f : 6f);
        }, fromSky ? 8f : 0.5f);
    }

    /// <summary>Elephant Gatling: fists raining into the picked area.</summary>
    static IEnumerator ElephantGatling(MC_AbilityCtx c) {
        // The target search ignores the context radius and uses 25 m; the radius instead sets the
        // size of the rain area.
        DataHandler t0 = Target(c, 25f);
        if (t0 == null) yield break;
        float r = Mathf.Max(2f, c.radius);
        // The rain centre is fixed where the first target stood.
        Vector3 centre = t0.mainRig.position;
        // Always 2 to 30 fists. The root lasts n × 0.15 + 0.4 to cover the 0.15 s spacing, so 10
        // fists root the caster for 1.9 s.
        int n = Mathf.Clamp(c.count, 2, 30);
        MC_HeroFx.Say(c.data, "ELEPHANT GATLING!", Color.white, 1f);
        MC_AnimeKit.Root(c, n * 0.15f + 0.4f);
        float s = Scale(c);
        for (int i = 0; i < n && MC_PFx.Alive(c.data); i++) {
            List<DataHandler> foes = MC_AnimeKit.Foes(c, centre, r);
            // Each fist picks a random foe still within r of the centre, or a random flat point in
            // the area if none remain.
            Vector3 at = foes.Count > 0 ? foes[UnityEngine.Random.Range(0, foes.Count)].mainRig.position : centre + Flat(UnityEngine.Random.insideUnitSphere) * r;
            R.StartCoroutine(MC_LuffyArm.Punch(Hand(c, i % 2 == 0), delegate { return at; }, Skin, Skin, 0.28f * s, 1.8f * s / 0.28f, 0.14f, 0.05f, 0.16f, delegate(Vector3 hit) {
                MC_FxPlus.Shockwave(MC_PFx.Ground(hit), 0.3f, 2.5f, Color.white, 0.3f);
                MC_Rocks.Burst(MC_PFx.Ground(hit), 5, 6f, 0.18f);
                MC_CamShake.Shake(0.1f, 0.1f);
                // Every fist hurts all foes within 2.2 m of where it lands, so one unit can be hit
                // by several fists.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, hit, 2.2f)) Hurt(c, d, c.amount, Flat(d.mainRig.position - c.Pos).normalized * 8f, 3f);
            }, 2f));
            yield return new WaitForSeconds(0.15f);
        }
    }

    /// <summary>Giant Rifle: a twisting giant fist drilling through a line.</summary>
    static IEnumerator GiantRifle(MC_AbilityCtx c) {
        float len = Mathf.Max(4f, c.radius);
        DataHandler t = Target(c, len + 5f);
        Vector3 dir = Flat(t != null ? t.mainRig.position - c.Pos : c.Forward).normalized;
        Vector3 end = c.Pos + dir * len;
        float s = Scale(c);
        MC_HeroFx.Say(c.data, "GIANT RIFLE!", Color.white, 0.9f);
        yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
        // hit is shared by every tip callback, so each foe is drilled once however many frames the
        // fist passes near it.
        HashSet<DataHandler> hit = new HashSet<DataHandler>();
        // The hit-callback slot is null here. Damage instead comes from the last delegate, which
        // receives the fist's tip position as it travels.
        yield return MC_LuffyArm.Punch(Hand(c, false), delegate { return end; }, Skin, Skin, 0.3f * s, 2f * s / 0.3f, 0.4f, 0.1f, 0.3f, null, 0f, 0f, 1440f, null,
            delegate(Vector3 tip) {
                // The damage radius around the tip is 2 × scale.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, tip, 2f * s))
                    if (hit.Add(d)) { Hurt(c, d, c.amount, dir * 14f, 4f); MC_Vfx.Burst(d.mainRig.position, Color.white, 14, 6f, 0.15f, 0.25f, 0f, 0.2f); }
                // About 40% of tip calls leave a dark crack on the ground below.
                if (UnityEngine.Random.value < 0.4f) MC_Decals.Place(MC_PFx.Ground(tip), "crack", new Color(0.1f, 0.08f, 0.06f, 0.85f), 2f, 10f, false, -1f);
            });
    }

    /// <summary>Giant Axe: a leg dropped from the sky, the fist version falling.</summary>
    static IEnumerator GiantAxe(MC_AbilityCtx c) {
        // The same giant fist as Elephant Gun, but launched from the foot with fromSky set, size
        // 2.4, and the blast radius taken from count.
        yield return GiantFist(c, Target(c, c.radius), 2.4f, Skin, Mathf.Max(1, c.count), c.amount, true);
    }

    /// <summary>Grizzly Magnum: both arms swell up and slam down together, the shock where they land.</summary>
    static IEnumerator Grizzly(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        float s = Scale(c);
        // The blast radius comes from count, at least 1 m; the listed entry gives 4.
        float blast = Mathf.Max(1, c.count);
        MC_HeroFx.Say(c.data, "GRIZZLY MAGNUM!", Color.white, 1f);
        yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.3f));
        // The two fists land 1.2 × scale metres either side of the caster-to-target line.
        Vector3 side = Vector3.Cross(Vector3.up, Flat(t.mainRig.position - c.Pos).normalized) * 1.2f * s;
        // The landing spot is fixed after the charge, so the fists do not follow a moving target.
        Vector3 at = t.mainRig.position;
        // The left arm runs on its own while this coroutine waits on the right one. Only the right
        // arm carries damage, so the slam hits once.
        R.StartCoroutine(MC_LuffyArm.Punch(Hand(c, true), delegate { return at - side; }, Skin, Skin, 0.3f * s, 2.1f * s / 0.3f, 0.28f, 0.15f, 0.3f));
        yield return MC_LuffyArm.Punch(Hand(c, false), delegate { return at + side; }, Skin, Skin, 0.3f * s, 2.1f * s / 0.3f, 0.28f, 0.15f, 0.3f, delegate(Vector3 hit) {
            Vector3 dir = Flat(at - c.Pos).normalized;
            MC_Vfx.HitStop(0.1f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.4f, blast * 1.6f, Color.white, 0.5f);
            MC_Fx3.AirBlast(at, dir, blast * 2f, 50f, Color.white, 2f);
            MC_Feel.PlayBass(at);
            MC_CamShake.Shake(0.4f, 0.4f);
            // The target takes full damage and others in the blast take 60%, pushed 22 away from
            // the caster with a lift of 7.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, blast)) Hurt(c, d, d == t ? c.amount : c.amount * 0.6f, dir * 22f, 7f);
        });
    }

    // ---- Gear 4 ------------------------------------------------------------

    /// <summary>Kong Gun: the arm pulls in and fires one huge Haki fist.</summary>
    static IEnumerator KongGun(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        float s = Scale(c);
        MC_HeroFx.Say(c.data, "KONG GUN!", Red, 1f);
        // Roots the caster for 0.5 s while the glow and dark flames build on the punching hand.
        MC_AnimeKit.Root(c, 0.5f);
        // The glow is set to follow the hand as it moves.
        MC_FxPlus.GlowPiece(Hand(c, false).position, Red, 1.5f, 0.45f, true).follow = Hand(c, false);
        MC_FxPlus.Flames(Hand(c, false), new Color(0.05f, 0.02f, 0.03f), 0.45f, 60f, 0.8f, 0.3f, 0.4f);
        yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.4f));
        yield return MC_LuffyArm.Punch(Hand(c, false), delegate { return t != null && MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * 6f; },
            HakiBlack, HakiBlack, 0.35f * s, 1.6f * s / 0.35f, 0.08f, 0.1f, 0.25f, delegate(Vector3 at) {
            Vector3 dir = Flat(at - c.Pos).normalized;
            MC_Vfx.HitStop(0.1f);
            MC_HeroFx.ImpactFrame(at, Red, 1.2f);
            MC_Fx3.AirBlast(at, dir, 8f, 40f, Red, 2f);
            Haki(at, 1.2f);
            MC_CamShake.Shake(0.4f, 0.35f);
            // The target takes full damage, and others within 3 m take half.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 3f))
                Hurt(c, d, d == t ? c.amount : c.amount * 0.5f, dir * 30f, 8f);
        }, 0f, 0f, 0f, Red);
    }

    /// <summary>Haki flashing around an impact.</summary>
    static void Haki(Vector3 at, float scale) {
        // Six bolts in random directions, each 1 to 2.2 × scale long, alternating between red and
        // near-black.
        for (int i = 0; i < 6; i++) {
            Vector3 tip = at + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1f, 2.2f) * scale;
            MC_Vfx.Lightning(at, tip, i % 2 == 0 ? Red : new Color(0.03f, 0f, 0.02f), 0.07f, 0.3f, 7, 0.4f);
        }
    }

    /// <summary>Rhino Schneider: a flying kick with both feet.</summary>
    static IEnumerator Rhino(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        MC_HeroFx.Say(c.data, "RHINO SCHNEIDER!", Red, 1f);
        Vector3 from = c.Pos;
        Vector3 dir = Flat(t.mainRig.position - from).normalized;
        // The aim point is 3 m past the target, so the dash carries through it.
        Vector3 to = t.mainRig.position + dir * 3f;
        MC_StayUpright.For(c.data, 0.6f);
        float t0 = Time.time;
        while (Time.time < t0 + 0.2f && MC_PFx.Alive(c.data)) {
            float f = (Time.time - t0) / 0.2f;
            // For 0.2 s the caster is teleported each frame onto the line from start to that
            // point, 0.6 m up, leaving a dark afterimage.
            MC_UnitOps.Teleport(c.data, Vector3.Lerp(from, to, f) + Vector3.up * 0.6f - c.Pos);
            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(0.15f, 0.05f, 0.08f, 0.4f), 0.2f);
            yield return null;
        }
        // Damage depends only on whether the target is still alive after the dash, not on contact.
        if (MC_PFx.Alive(t)) {
            MC_Vfx.HitStop(0.08f);
            Impact(t.mainRig.position, dir, Red, 2f);
            Haki(t.mainRig.position, 1f);
            Hurt(c, t, c.amount, dir * 28f, 8f);
        }
    }

    /// <summary>Culverin: punches that curve around everything to reach their targets.</summary>
    static IEnumerator Culverin(MC_AbilityCtx c) {
        int n = Mathf.Clamp(c.count, 1, 10);
        // Takes up to n of the nearest foes within the radius, which is at least 3 m. n is always
        // 1 to 10.
        List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, n, Mathf.Max(3f, c.radius));
        if (foes.Count == 0) yield break;
        MC_HeroFx.Say(c.data, "CULVERIN!", Red, 1f);
        for (int i = 0; i < n; i++) {
            // With fewer foes than punches, targets repeat in turn: 4 punches on 3 foes hit the
            // first foe twice.
            DataHandler t = foes[i % foes.Count];
            // Each punch bends by 3 to 6 on alternating sides, and the hands alternate too.
            float curve = (i % 2 == 0 ? 1f : -1f) * UnityEngine.Random.Range(3f, 6f);
            R.StartCoroutine(MC_LuffyArm.Punch(Hand(c, i % 2 == 0), delegate { return t != null && MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * 5f; },
                HakiBlack, HakiBlack, 0.2f, 1.3f, 0.3f, 0.05f, 0.25f, delegate(Vector3 at) {
                if (t != null && MC_PFx.Alive(t)) { Hurt(c, t, c.amount, Flat(at - c.Pos).normalized * 10f, 3f); Impact(at, Flat(at - c.Pos).normalized, Red, 1.2f); }
            }, 1.5f, curve, 0f, Red));
            // Launches are 0.12 s apart, so several punches are in flight at once.
            yield return new WaitForSeconds(0.12f);
        }
    }

    /// <summary>King Kong Gun: the giant Haki fist, overhead, crushing an area.</summary>
    static IEnumerator KingKong(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        float s = Scale(c);
        // The blast radius comes from count, floored at 2; the entry lists 7.
        float blast = Mathf.Max(2, c.count);
        MC_HeroFx.Say(c.data, "KING KONG GUN!!", Red, 1.2f);
        MC_AnimeKit.Root(c, 1.1f);
        // An upward hop of 8 before the charge, during a 1.1 s root.
        MC_UnitOps.Impulse(c.data, Vector3.up * 8f);
        yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.6f));
        // The aim is frozen after the charge, falling back to 8 m ahead if the target died.
        Vector3 at = MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * 8f;
        yield return MC_LuffyArm.Punch(Hand(c, false), delegate { return at; }, HakiBlack, HakiBlack, 0.6f * s, 5f * s / 0.6f, 0.35f, 0.2f, 0.4f,
            delegate(Vector3 hit) {
            Vector3 g = MC_PFx.Ground(hit);
            MC_Vfx.HitStop(0.14f);
            MC_HeroFx.ImpactFrame(hit, Red, 1.6f);
            MC_FxPlus.Shockwave(g, 0.5f, blast * 2f, Red, 0.7f);
            MC_FxPlus.Shockwave(g, 0.5f, blast * 1.5f, Color.white, 0.5f);
            MC_Vfx.Crater(g, blast * 0.5f);
            MC_Rocks.Burst(g, 30, 14f, 0.35f);
            MC_SeriesLook.Aftermath(g, blast, MC_Element.Earth, Red);
            Haki(hit, 2f);
            MC_Feel.PlayBass(hit);
            MC_CamShake.Shake(0.7f, 0.6f);
            // Damage falls linearly from full at the centre to half at the edge, measured in 3D
            // from the hit point. Lerp clamps, so foes past the edge still take half. With 500
            // damage, a foe 3.5 m out in a 7 m blast takes 375.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, hit, blast))
                Hurt(c, d, c.amount * Mathf.Lerp(1f, 0.5f, (d.mainRig.position - hit).magnitude / blast),
                    Vector3.down * 6f + Flat(d.mainRig.position - hit).normalized * 10f, 2f);
        }, 6f, 0f, 0f, Red);
    }

    /// <summary>Leo Bazooka: a double palm that fires a shockwave down a line.</summary>
    static IEnumerator Leo(MC_AbilityCtx c) {
        float len = Mathf.Max(4f, c.radius);
        DataHandler t = Target(c, len + 5f);
        Vector3 dir = Flat(t != null ? t.mainRig.position - c.Pos : c.Forward).normalized;
        MC_HeroFx.Say(c.data, "LEO BAZOOKA!", Red, 1f);
        MC_AnimeKit.Root(c, 0.6f);
        yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.35f));
        // If the caster dies during the charge, the shockwave never starts.
        if (!MC_PFx.Alive(c.data)) yield break;
        Vector3 from = c.Pos + dir * 1.2f;
        Impact(from, dir, Red, 2.2f);
        Haki(from, 1f);
        MC_Vfx.HitStop(0.08f);
        HashSet<DataHandler> hit = new HashSet<DataHandler>();
        // Shock steps every 2 m from 1.5 m up to len, 0.02 s apart; len 14 gives seven steps at
        // 1.5, 3.5 and so on up to 13.5. Each step is placed from the caster's current position.
        for (float s = 1.5f; s <= len; s += 2f) {
            Vector3 at = c.Pos + dir * s;
            // s % 4 < 2 makes the steps alternate red and white.
            MC_Fx3.AirBlast(at - dir, dir, 3f, 35f, s % 4f < 2f ? Red : Color.white, 1.4f);
            MC_Decals.Place(MC_PFx.Ground(at), "crack", new Color(0.1f, 0.05f, 0.05f, 0.85f), 2f, 12f, false, -1f);
            // Each foe is hit once, by the first step that reaches it, with damage easing from
            // full to 60% along the line. At 13.5 of 14 m, the listed 300 becomes about 184.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 2.4f))
                if (hit.Add(d)) Hurt(c, d, c.amount * Mathf.Lerp(1f, 0.6f, s / len), dir * 26f, 5f);
            yield return new WaitForSeconds(0.02f);
        }
        MC_CamShake.ShakeDir(dir, 0.4f, 0.35f);
    }

    // ---- Gear 5 ------------------------------------------------------------

    /// <summary>Dawn Whip: grabs the ground itself and flicks it, everything on it goes up.</summary>
    static IEnumerator DawnWhip(MC_AbilityCtx c) {
        float r = Mathf.Max(5f, c.radius);
        MC_HeroFx.Say(c.data, "GUM-GUM DAWN WHIP!", Nika, 1f);
        MC_WorldText.Show(c.Pos + Vector3.up * 2.6f, "HAHAHA!", Color.white, 0.8f, 1.2f);
        // Foes are gathered once, within r (at least 5 m) of the cast spot; anyone arriving later
        // is not hit.
        List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, r);
        Vector3 at = c.Pos;
        // Sorted nearest first; whether a foe is hit is decided ring by ring below.
        foes.Sort(delegate(DataHandler a, DataHandler b) { return (a.mainRig.position - at).sqrMagnitude.CompareTo((b.mainRig.position - at).sqrMagnitude); });
        // The ring grows by 1.5 m every 0.04 s, starting at 1 m.
        for (float have = 1f; have <= r; have += 1.5f) {
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), Mathf.Max(0.1f, have - 1f), have, new Color(1f, 1f, 1f, 0.6f), 0.25f);
            MC_Waves.Ring(at, have, 0.2f, 0.06f);
            foreach (DataHandler d in foes) {
                float dist = (d.mainRig.position - at).magnitude;
                // A foe is hit on the ring whose band (have − 1.5, have] holds its distance. The
                // bands touch without overlapping, so each foe is hit at most once; a foe 4 m away
                // is hit when have reaches 4.
                if (!MC_PFx.Alive(d) || dist > have || dist <= have - 1.5f) continue;
                // A small outward push with a large lift of 14.
                Hurt(c, d, c.amount, Flat(d.mainRig.position - at).normalized * 4f, 14f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.2f, 1.5f, Color.white, 0.25f);
            }
            yield return new WaitForSeconds(0.04f);
        }
        MC_CamShake.Shake(0.4f, 0.4f);
    }

    /// <summary>Lightning Grab: catches the bolt itself and throws it back.</summary>
    static IEnumerator LightningGrab(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        Color bolt = new Color(0.85f, 0.9f, 1f);
        Transform hand = Hand(c, false);
        // A hop of 6, then a bolt from 25 m above down into the hand.
        MC_UnitOps.Impulse(c.data, Vector3.up * 6f);
        MC_Vfx.Lightning(hand.position + Vector3.up * 25f, hand.position, bolt, 0.25f, 0.4f, 16, 1f);
        MC_Feel.Thunder(hand.position);
        MC_FloatText.Show(c.data.mainRig.transform, "GOT IT!", Color.white);
        // The orb is held at the hand for 0.4 s, throwing sparks.
        GameObject ball = MC_AnimeKit.Orb(bolt, 0.8f);
        float t0 = Time.time;
        while (ball != null && Time.time < t0 + 0.4f) {
            ball.transform.position = hand.position;
            MC_Vfx.Lightning(hand.position, hand.position + UnityEngine.Random.onUnitSphere * 1.2f, bolt, 0.05f, 0.1f, 5, 0.3f);
            yield return null;
        }
        // The damage is copied before the throw, and the arrival callback uses this copy.
        float dmg = c.amount;
        // Fly carries the orb to the target. On arrival, everything within 4 m is hurt and given a
        // crackle effect.
        R.StartCoroutine(MC_AnimeKit.Fly(c, ball, hand.position, t, t.mainRig.position, 40f, delegate(Vector3 at) {
            MC_Vfx.Lightning(at + Vector3.up * 20f, at, bolt, 0.3f, 0.4f, 16, 1.2f);
            MC_Feel.Thunder(at);
            MC_FxPlus.Glow(at, Color.white, 4f, 0.25f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 4f, bolt, 0.4f);
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 4f)) {
                Hurt(c, d, dmg, Flat(d.mainRig.position - at).normalized * 8f, 5f);
                MC_FxRework.Go(MC_FxPlus.Crackle(d.mainRig.transform, bolt, 0.6f, 0.1f, 0.6f));
            }
        }, false, 0f, 40f));
    }

    /// <summary>Bajrang Gun: a fist the size of a building on the target, a huge wide blast.</summary>
    static IEnumerator Bajrang(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        float s = Scale(c);
        // The blast radius comes from count, at least 3; the entry lists 9.
        float blast = Mathf.Max(3, c.count);
        MC_HeroFx.Say(c.data, "BAJRANG GUN!!", Nika, 1.3f);
        MC_AnimeKit.Root(c, 1.4f);
        MC_CombatHud.Flash(Color.white, 0.4f, 0.3f);
        yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.5f));
        // The aim is frozen after the charge, falling back to 12 m ahead if the target died.
        Vector3 at = MC_PFx.Alive(t) ? t.mainRig.position : c.Pos + c.Forward * 12f;
        yield return MC_LuffyArm.Punch(Hand(c, false), delegate { return at; }, Nika, Nika, 0.8f * s, 7f * s / 0.8f, 0.8f, 0.3f, 0.5f,
            delegate(Vector3 hit) {
            Vector3 g = MC_PFx.Ground(hit);
            MC_Vfx.HitStop(0.16f);
            MC_HeroFx.ImpactFrame(hit, Color.white, 2f);
            MC_InvertSphere.Make(hit, blast * 2f, 0.08f, 0.3f);
            MC_FxPlus.Shockwave(g, 0.5f, blast * 2.2f, Color.white, 0.8f);
            MC_Vfx.Crater(g, blast * 0.6f);
            MC_Rocks.Burst(g, 40, 16f, 0.4f);
            MC_SeriesLook.Aftermath(g, blast * 1.2f, MC_Element.Earth, Color.white);
            MC_Feel.PlayBass(hit);
            MC_CamShake.Shake(0.9f, 0.8f);
            // Same linear falloff as King Kong Gun, but pushing outward from the centre. With 700
            // damage, a foe 4.5 m out in a 9 m blast takes 525.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, hit, blast))
                Hurt(c, d, c.amount * Mathf.Lerp(1f, 0.5f, (d.mainRig.position - hit).magnitude / blast), Flat(d.mainRig.position - hit).normalized * 16f, 8f);
        }, 3f);
    }

    /// <summary>Giant Nika: grows huge for a while, every step a shockwave.</summary>
    static IEnumerator GiantNika(MC_AbilityCtx c) {
        float secs = Mathf.Max(1f, c.duration);
        // Grows to 2.2 only if a host exists and is not already giant; otherwise size is left
        // alone but the stomps still run.
        if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(2.2f, secs));
        MC_Banner.Show("GIANT NIKA", Nika);
        MC_WorldText.Show(c.Pos + Vector3.up * 4f, "HAHAHAHA!", Color.white, 1.2f, 1.6f);
        float end = Time.time + secs;
        // A stomp every second until time runs out or the caster dies. Six seconds give about six
        // stomps, each hurting foes within 6 m of the feet.
        while (Time.time < end && MC_PFx.Alive(c.data)) {
            Vector3 at = c.Feet;
            MC_FxPlus.Shockwave(at, 0.4f, 6f, new Color(1f, 1f, 1f, 0.6f), 0.4f);
            MC_CamShake.Shake(0.2f, 0.2f);
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 6f)) Hurt(c, d, c.amount, Flat(d.mainRig.position - at).normalized * 10f, 6f);
            yield return new WaitForSeconds(1f);
        }
    }

    /// <summary>Rubber World: the ground bounces everything around it.</summary>
    static IEnumerator RubberWorld(MC_AbilityCtx c) {
        float r = Mathf.Max(3f, c.radius);
        float secs = Mathf.Max(1f, c.duration);
        // The centre is fixed at the feet at cast time.
        Vector3 centre = c.Feet;
        MC_HeroFx.Say(c.data, "EVERYTHING'S RUBBER!", Nika, 1f);
        MC_SeriesLook.BendingRipple(centre, r, secs);
        float end = Time.time + secs;
        // A pulse every 0.45 s, about 12 over 5 s. Each foe within r is thrown up 6 to 10 with a
        // small random sideways kick, and takes amount with no push.
        while (Time.time < end && MC_PFx.Alive(c.data)) {
            MC_PFx.Pulse(centre, 0.3f, r, new Color(1f, 1f, 1f, 0.35f), 0.08f, 0.4f);
            foreach (DataHandler d in MC_AnimeKit.Foes(c, centre, r)) {
                MC_UnitOps.Impulse(d, Vector3.up * UnityEngine.Random.Range(6f, 10f) + Flat(UnityEngine.Random.onUnitSphere) * 2f);
                Hurt(c, d, c.amount, Vector3.zero);
                MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.2f, 1.2f, Color.white, 0.2f);
            }
            yield return new WaitForSeconds(0.45f);
        }
    }

    /// <summary>Dawn Rocket: grabs one and bands it into the enemies behind.</summary>
    static IEnumerator DawnRocket(MC_AbilityCtx c) {
        DataHandler t = Target(c, c.radius);
        if (t == null) yield break;
        DataHandler aim = null;
        int best = 0;
        // The throw destination is the foe within 30 m that has the most foes within 3 m of it,
        // skipping the grabbed target. best starts at 0, so aim stays null unless some count is
        // positive.
        foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, 30f)) {
            int crowd = d == t ? 0 : MC_AnimeKit.Foes(c, d.mainRig.position, 3f).Count;
            if (crowd > best) { best = crowd; aim = d; }
        }
        MC_HeroFx.Say(c.data, "DAWN ROCKET!", Nika, 1f);
        // grabbed is set only by the punch's hit callback, so a punch that ends without connecting
        // cancels the throw.
        bool grabbed = false;
        yield return MC_LuffyArm.Punch(Hand(c, false), delegate { return t != null && MC_PFx.Alive(t) ? t.mainRig.position : c.Pos; }, Nika, Nika, 0.2f, 1.4f, 0.15f, 0.05f, 0.05f,
            delegate { grabbed = true; });
        if (!grabbed || !MC_PFx.Alive(t)) yield break;
        Vector3 from = t.mainRig.position;
        // With no crowd to aim at, the target is thrown 15 m ahead of the caster.
        Vector3 to = aim != null ? aim.mainRig.position : c.Pos + c.Forward * 15f;
        MC_FxPlus.Beam(new Vector3[] { from, (from + to) * 0.5f + Vector3.up * 4f, to }, new Color(1f, 1f, 1f, 0.5f), 0.2f, 0.4f, 0.7f);
        // The grabbed unit is teleported by offset to 0.5 m above the destination.
        MC_UnitOps.Teleport(t, to + Vector3.up * 0.5f - from);
        // One frame passes before the landing blast, so the move has taken effect before foes near
        // the destination are gathered; the thrown unit is among them.
        yield return null;
        MC_FxPlus.Shockwave(MC_PFx.Ground(to), 0.3f, 4f, Color.white, 0.4f);
        MC_Rocks.Burst(MC_PFx.Ground(to), 10, 8f, 0.25f);
        MC_CamShake.Shake(0.3f, 0.3f);
        foreach (DataHandler d in MC_AnimeKit.Foes(c, to, 3.5f)) Hurt(c, d, c.amount, Flat(d.mainRig.position - to).normalized * 12f, 6f);
    }

    /// <summary>Gear Fourth, Boundman: bigger, tougher and bouncing, wrapped in Haki for the given time.</summary>
    public static IEnumerator Boundman(MC_AbilityCtx c, float secs, float power) {
        MC_Banner.Show("GEAR FOURTH", Red);
        MC_HeroFx.Say(c.data, "BOUNDMAN!", Red, 1f);
        MC_FxPlus.Puffs(c.data.mainRig.transform, Steam, 0.6f, 120f, 2.2f, 2f);
        MC_FxPlus.Shockwave(c.Feet, 0.3f, 7f, Red, 0.6f);
        MC_CamShake.Shake(0.25f, 0.4f);
        // Grows to 1.35 only if a host exists and is not already giant.
        if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(1.35f, secs));
        MC_TimedBuff b = MC_TimedBuff.For(c.data);
        // power is added to the buff's base value after 1.15, giving 0.8 + 0.6 for an amount of
        // 60.
        if (b != null) b.Set("mc_boundman", 1.15f, 0.8f + power, 0.35f, secs);
        MC_Passives.GiveHaki(c.data, secs);
        MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Gear Fourth", Red), secs);
        MC_FxPlus.Flames(c.data.mainRig.transform, new Color(0.04f, 0.02f, 0.03f, 0.9f), secs, 40f, 2.2f, 0.5f, 0.5f);
        MC_FxPlus.Flames(c.data.mainRig.transform, Red, secs, 15f, 2.6f, 0.3f, 0.3f);
        MC_FxPlus.Puffs(c.data.mainRig.transform, Steam, secs, 10f, 1.2f, 1.6f);
        MC_SeriesLook.HakiArcs(c.data, secs);
        float end = Time.time + secs;
        // The caster bounces every 0.55 s. Each 0.6 s keep-upright window outlasts the gap, so the
        // caster stays upright for the whole form.
        while (Time.time < end && MC_PFx.Alive(c.data)) {
            MC_UnitOps.Impulse(c.data, Vector3.up * 3.5f);
            MC_StayUpright.For(c.data, 0.6f);
            yield return new WaitForSeconds(0.55f);
        }
    }

    /// <summary>Haki of the King: a black corona that drops everything weaker.</summary>
    static IEnumerator Conqueror(MC_AbilityCtx c) {
        Color dark = MC_AnimeKit.Col(c, new Color(0.25f, 0f, 0.35f));
        float r = Mathf.Max(3f, c.radius);
        MC_AnimeKit.Root(c, 0.6f);
        MC_CombatHud.Tint(new Color(0.08f, 0f, 0.1f, 0.4f), 1.5f);
        MC_AbilityFx.Haki(c, dark);
        MC_FxPlus.Pillar(c.Feet, new Color(0.08f, 0f, 0.1f, 0.9f), 1.5f, 25f, 1.2f);
        // A short pause, then 20 purely visual bolts fall within r, every third one red.
        yield return new WaitForSeconds(0.15f);
        for (int i = 0; i < 20; i++) {
            Vector3 from = c.Pos + Vector3.up * 8f + Flat(UnityEngine.Random.insideUnitSphere) * r;
            MC_Vfx.Lightning(from, MC_PFx.Ground(from + Flat(UnityEngine.Random.insideUnitSphere) * 3f),
                i % 3 == 0 ? Red : new Color(0.03f, 0f, 0.05f), 0.1f, 0.5f, 10, 0.8f);
        }
        MC_CamShake.Shake(0.35f, 0.6f);
        foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, r)) {
            // Health as a percentage of max (max floored at 1) is compared with amount. With
            // amount 30, a foe at 250 of 1000 (25%) faints, while one at 400 (40%) is stunned
            // instead.
            if (d.health / Mathf.Max(1f, d.maxHealth) * 100f <= c.amount) {
                MC_Vfx.Burst((d.head != null ? d.head : d.mainRig.transform).position, Color.white, 10, 1f, 0.12f, 0.8f, 1f, 0.2f);
                MC_FloatText.Show(d.mainRig.transform, "*faints*", Color.white);
                // Fainting is lethal damage equal to current health plus 99999, credited to the
                // caster's unit.
                MC_PFx.Damage(d, d.health + 99999f, Vector3.down, c.unit);
            } else {
                // Foes that do not faint are stunned for at least 0.3 s.
                MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Stun, Mathf.Max(0.3f, c.duration), 0f, c.Pos, dark, Team.Red);
                MC_Vfx.Lightning(c.Pos, d.mainRig.position, Red, 0.04f, 0.25f, 8, 0.6f);
            }
        }
    }

    // ---- Gear 5 ------------------------------------------------------------

    /// <summary>Gear 5: Nika's Drums, then the full white form.</summary>
    static IEnumerator FifthMove(MC_AbilityCtx c) {
        // Waits for the drum sequence first; if the caster has died by then, no form starts.
        yield return MC_LuffyGear.Drums(c.data, 1.2f);
        if (!MC_PFx.Alive(c.data)) yield break;
        float secs = Mathf.Max(0.5f, c.duration);
        MC_LuffyGear.NikaLook(c, secs);
        // Damage and radius are copied now, and the aura's tick delegate uses these copies.
        float dmg = c.amount;
        float r = c.radius;
        // On each aura tick, the delegate hurts every foe within r of the caster's current
        // position.
        MC_AnimeKit.Aura(c, secs, Nika, 1.3f, 0.5f, 0.3f, 0f, 0f, delegate {
            foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, r)) {
                Hurt(c, d, dmg, Flat(d.mainRig.position - c.Pos) * 14f, 9f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.2f, 1.2f, Color.white, 0.2f);
            }
        }, 1.2f);
    }

    /// <summary>Called from the damage hook: feeds the gear meters and adds each gear's hit effects.</summary>
    public static void Hit(DataHandler victim, Unit damager, int kind, float lost) {
        // Ignores a null victim and any damage of zero or less.
        if (victim == null || lost <= 0f) return;
        MC_LuffyGear taken = victim.unit != null ? victim.unit.GetComponent<MC_LuffyGear>() : null;
        // The victim's meter is fed whenever it has the component, whether or not that component
        // is active.
        if (taken != null) taken.Fought(lost);
        // The attacker's meter is fed only when its component exists and is active.
        if (damager == null || damager.data == null) return;
        MC_LuffyGear g = damager.GetComponent<MC_LuffyGear>();
        if (g == null || !g.Active) return;
        g.Fought(lost);
        // Half of the hits get no extra effect. The rest show one effect tied to the attacker's
        // gear, and gear 0 has none.
        if (victim.mainRig == null || UnityEngine.Random.value > 0.5f) return;
        Vector3 at = victim.mainRig.position;
        if (g.gear == 1) MC_Vfx.Burst(at, Steam, 5, 2f, 0.25f, 0.4f, -0.5f, 0.2f);
        else if (g.gear == 2) MC_FxPlus.Shockwave(at, 0.1f, 1.2f, Color.white, 0.2f);
        else if (g.gear == 3) Haki(at, 0.5f);
        else if (g.gear == 4) MC_FxPlus.Glow(at, Color.white, 1.2f, 0.2f, true);
    }
}
}
