/*
 * Runs the passive abilities set up on a unit's blueprint. Init reads up to eight enabled slots
 * from MC_UnitPowerStore into Slot objects. The static hooks Attack, Defend, AfterHit and Died
 * then send each damage event through the attacker's and the defender's components, which scale
 * the damage, stop the hit outright, or start follow-up effects. Update does per-frame work such
 * as shots, rings, the rock shield and growth, plus a quarter-second tick for the timed kinds,
 * while FixedUpdate applies the Anchor and Featherweight physics. A static procing flag marks
 * damage dealt by passives so it does not feed back into the hooks, and a static list of live
 * components lets aura kinds find allies. The Kinds strings also serve as the editor's rules text,
 * which NameOf, RulesOf, Uses and FieldLabel parse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// One component sits on each unit that has drafted passives, or that was handed a temporary
    /// effect through Ensure. Its instance fields hold that unit's per-battle state, while the
    /// static fields are shared across all units.
    /// </summary>
    public class MC_Passives : MonoBehaviour
    {
        // ============================================================ CATALOG

        /// <summary>The catalog, each entry "Name (what it does)".</summary>
        public static readonly string[] Kinds =
        {
            "Projectile Deflector (Strength = deflects before it breaks, 0 = never; Second = recharge s)",   // 0
            "Parry melee (Chance; Strength = counter damage)",                                        // 1
            "Bullet Dodge (Chance to blink out of a shot)",                                           // 2
            "Damage Cap (Strength = most % of max health one hit can take)",                          // 3
            "Thorns (Strength = % of melee damage returned, at most 100; sparks fly back)",           // 4
            "Armor Plates (Strength = plates, each blocks one whole hit)",                            // 5
            "Undying (revives once; Strength = health %; Second = fire burst damage)",                // 6
            "Iron Skin (Strength = % less damage, a bit slower; its skin turns to grey metal and sparks when hit)", // 7
            "Anchor (heavy: can't be knocked around; dust and a clank when it holds its ground)",     // 8
            "Magic Null (no ability damage; Strength = weapon damage taken x)",                       // 9
            "Fortify (Strength = % less damage while standing still)",                                // 10
            "Guardian Link (Strength = % of nearby allies' damage it takes for them)",                // 11
            "Infinity (shots stall in the Radius; Strength = % less melee damage)",                   // 12
            "Logia Body (Chance that weapon hits pass through it)",                                   // 13
            "Heavenly Restriction (Strength = % less ability damage; faster, harder physically)",     // 14
            "Anti-Magic Aura (allies in the Radius take Strength % less ability damage)",             // 15
            "Regeneration (Strength = % of max health per s, at most 20; stops for Second s after a hit; green motes rise)",  // 16
            "Godspeed (Chance to dodge melee and counter with lightning; Strength = damage)",         // 17
            "Lifesteal (vampiric: Strength = % of damage dealt as health, at most a quarter of its max a hit; red wisps fly in)",  // 18
            "Critical Hits (Chance; Strength = damage x)",                                            // 19
            "Executioner (kills enemies it hits below Strength % health)",                            // 20
            "Bleed On Hit (Strength = damage per s; Second = seconds)",                               // 21
            "Burn On Hit (Strength = damage per s; Second = seconds)",                                // 22
            "Chain Hit (Strength = % damage jumping to one enemy in the Radius)",                     // 23
            "Splash (Strength = % damage to enemies in the Radius around the target)",                // 24
            "Bloodlust (Strength = % attack speed per kill; Second = most stacks)",                   // 25
            "Giant Slayer (the hunter: Strength = most % bonus against bigger units; the priciest enemy is marked as its prey and takes all of it)",  // 26
            "First Strike (Strength = damage x on the first hit on each enemy)",                      // 27
            "Armor Break (each hit: Strength % more damage taken, up to Second %)",                   // 28
            "Explosive Hits (Chance; Strength = blast damage; Radius)",                               // 29
            "Haki (its hits ignore Logia, Infinity, Stone Skin, Magic Null and caps)",                // 30
            "War Banner (allies in the Radius: Strength % faster, at most 100; a ground ring shows the aura)", // 31
            "Commander (allies in the Radius: Strength % stronger, at most 100; they panic for Second s if it dies; a ground ring shows the aura)", // 32
            "Martyr (heals allies in the Radius by Strength when it dies)",                           // 33
            "Swift (Strength % faster for Second s after being hit)",                                 // 34
            "Second Wind (once, below Second % health: heals Strength % of max, then runs faster for 4 s)",  // 35
            "Growth (Strength % bigger and stronger each kill)",                                      // 36
            "Soul Harvest (Strength % stronger per death in the Radius; Second = most stacks)",       // 37
            "Death Bomb (explosive death: Strength = damage in the Radius, at most 2000; knocks enemies back)",  // 38
            "Psychic Armor (while enraged, shots stop in the air around it)",                         // 39
            "Unstoppable (no stuns, slows or roots while enraged)",                                   // 40
            "Emotional Overflow (Strength % more power and toughness per rage stage)",                // 41
            "Brother's Bond (an ally dying in the Radius pushes its rage up a whole stage)",          // 42
            "Self-Control (rage stops at 100%: no Overflow, Explosion or ???)",                       // 43
            "Exhaustion (after its rage ends: slow and weak for Second s)",                           // 44
            "Floating Debris Shield (Strength rocks orbit and each blocks a hit; one is thrown every Second s)",  // 45
            "Cyberware: Kerenzikov (Chance on a hit: slow motion, slides aside and counters; Strength = counter damage)", // 46
            "Cyberware: Second Heart (revives once at full health)",                                  // 47
            "Cyberware: Smart Link (its shots home in on enemies)",                                   // 48
            "Cyberware: Biomonitor (below Second % health: heals Strength % of max; Cooldown)",       // 49
            "Cyberware: Cybernetic (takes Strength % more from EMP and Short Circuit)",               // 50
            "Cyberware: Armour Plating (Strength % less damage, wearing down 2% with every hit)",     // 51
            "Rubber Body (Strength = % less melee damage; Chance = shots bounce back at the shooter)",  // 52
            "Will of D. (once: a killing blow leaves it standing, back up to Strength % health)",     // 53
            "Observation Haki (Chance to see a hit coming and dodge; +10% per Luffy gear)",            // 54
            "Captain's Spirit (allies in the Radius: Strength % stronger, at most 100; if it falls they fight harder for Second s; a ground ring shows the aura)", // 55
            "Meat Recovery (Chance on a kill: heals Strength % of max health)",                       // 56
            "Cyberware: Chrome Body (Strength % less damage per point of cyberware it carries, at most 40%)", // 57
            "Cyberware: Reflex Memory (after its Sandevistan: Chance to dodge for Second s)",         // 58
            "Cyberware: Adrenaline Booster (first hit within 3 s after its Sandevistan: damage x Strength)",  // 59
            "Cyberware: Neural Dampener (cyberpsychosis builds Strength % slower; shorter stagger after a Sandevistan)", // 60
            "Cyberware: Edgerunner (up to Strength % more damage as its cyberpsychosis meter fills)", // 61
            "Cyberware: Iron Will (once: the cyberpsychosis meter stops short of the edge)",          // 62
            "Last Stand (a lethal hit leaves it on 1 health and unkillable for Second s, max 8; once, or again every Cooldown s, at least 10)", // 63
            "Evasion (Chance, at most 75%, to sidestep a melee or ranged hit and leave an afterimage; Cooldown = gap between dodges)",  // 64
            "Afterimage (every Cooldown s, at least 3: a melee or ranged hit hits a decoy it leaves for Second s instead; Strength = % speed burst after)", // 65
            "Magnetic (enemy shots within 2.5x the Radius are bent away from it; Strength = how hard, max 100)", // 66
            "Fear Aura (enemies in the Radius with under Strength % of its max health flee for Second s, max 4)", // 67
            "Ki Sense (dodges the first hit from each enemy that takes more than Second % of its max health)", // 68
            "Revenge (an ally dying within 2x the Radius: Strength % stronger per death, up to 5 deaths, for Second s)", // 69
            "Featherweight (Strength % less gravity while falling, an air jump every Cooldown s, no damage from falls or the world)", // 70
            "Elemental Body: Fire (touch burns enemies within half the Radius: Strength = damage per s; Second = burn s; burns what hits it)", // 71
            "Elemental Body: Ice (touch chills and may freeze, Chance; Strength = damage per s; Second = freeze s)", // 72
            "Elemental Body: Lightning (touch shocks and arcs to a second enemy; Strength = damage per s; Chance to stun)", // 73
            "Mana Shield (a pool of Strength % of its max health absorbs damage; refills Second % of the pool per s after 3 s unhurt)", // 74
            "Awakening (once, below Second % health, default 30: Strength % more damage, faster, for 8 s)", // 75
            "Counter (after it dodges, blocks or parries: Mode Strike = hits back for Strength damage and staggers; Mode Cast slot = fires its ability slot Second; Cooldown, at least 1 s)", // 76
            "Momentum (up to Strength % more damage while running fast)",                             // 77
            "Glass Cannon (Strength % more damage dealt, half that more taken)",                      // 78
            "Juggernaut (Strength % less damage taken above Second % health, default 70)",            // 79
            "Adrenaline (Strength % faster attacks below Second % health, default 40)",               // 80
            "Opportunist (Strength % more damage to stunned or airborne enemies)",                    // 81
            "Backstab (Strength % more damage from behind)",                                          // 82
            "Duelist (Strength % more damage while no other enemy is in the Radius)",                // 83
            "Crowd Fighter (Strength % less damage taken per enemy in the Radius, up to 5)",          // 84
            "Sharpshooter (ranged hits from over Second m away, default 15: Strength % more damage)", // 85
            "Stunning Blows (Chance to stun for Second s, default 0.6, max 2)",                       // 86
            "Heavy Hands (hits knock enemies back harder; Strength = push)",                          // 87
            "Crippling Hits (hit enemies are Strength % slower for Second s)",                        // 88
            "Weakening Hits (hit enemies deal Strength % less damage for Second s)",                  // 89
            "Healing Aura (allies in the Radius heal Strength % of max health per s, at most 5)",     // 90
            "Battle Trance (each hit it lands: Strength % faster attacks for 3 s, stacking up to Second times)", // 91
            "Ward (the first hit every Cooldown s, at least 3, is cut by Strength %)",                // 92
            "Shockwave Hits (Chance: a hit throws a shockwave around the target; Strength = damage in the Radius)",  // 93
            "Bulwark (allies in the Radius take Strength % less damage, at most 50)",                 // 94
            "Hunter's Mark (hit enemies take Strength % more damage from everyone for Second s)",     // 95
            "Thick Hide (hits under Second % of max health, default 10, are cut by Strength %)",      // 96

            "Signature: Infinity and Six Eyes (Gojo; weapon hits and shots 60% weaker, abilities 25% weaker)", // 97
            "Signature: King of Curses (Sukuna; kills heal 15% of max health; melee attackers are cut by Dismantle for Strength damage)", // 98
            "Signature: One Punch (Saitama; the first hit on each enemy below Top tier finishes it)", // 99
            "Signature: Saiyan Zenkai (Goku; each time it drops below 30% health and recovers above 50%, 20% stronger for the battle, up to 5 times)", // 100
            "Signature: Saiyan Pride (Vegeta; 50% more damage against enemies of a higher tier)",    // 101
            "Signature: Worthy (Thor; every hit arcs lightning to another enemy within 6 m for 30% of it)", // 102
            "Signature: The Madder He Gets (Hulk; up to 150% more damage and 30% less taken as its health drops)", // 103
            "Signature: Speed Force (The Flash; 35% chance to phase through a weapon hit or shot; 40% faster)", // 104
            "Signature: Shadow Extraction (Sung Jinwoo; enemies it kills rise as its shadow soldiers for 20 s, up to 4)", // 105
            "Signature: Symbol of Peace (All Might; allies within 6 m take 20% less damage)",         // 106
            "Signature: Hollow Mask (Ichigo; once, below 40% health: 12 s of 50% more damage, faster, a black-red aura)", // 107
            "Signature: Nine-Tails Chakra (Naruto; heals 1.5% of max health per s; once, below 30%: a chakra cloak, 30% more damage for 10 s)", // 108
            "Signature: Sharingan (Sasuke; dodges the first hit from every enemy)",                   // 109
            "Signature: Tsukuyomi Gaze (Itachi; every 6 s the nearest enemy within 8 m is caught in a genjutsu: stunned 1.2 s)", // 110
            "Signature: Six Paths (Pain; ability damage halved and partly absorbed as health; every 3 s pushes away enemies within 2.5 m)", // 111
            "Signature: Noble's Grace (Byakuya; its hits leave petal cuts: 40% more damage over 2 s)", // 112
            "Signature: Namekian Regeneration (Piccolo; 3% of max health per s after 3 s without being hit)", // 113
            "Signature: Titan Shift (Eren; once, below 35% health: 20 s as a titan, 60% more damage, 40% less taken, slower)", // 114
            "Signature: Ten Shadows (Megumi; a shadow dog bites back at attackers every 8 s; once, near death, Mahoraga: 50% less damage for 10 s)", // 115
            "Signature: Jackpot (Hakari; 4% chance on a hit, at most every 20 s: full health and unkillable for 4 s)", // 116
            "Signature: Judgeman (Higuruma; every 10 s whoever hurt it most is judged guilty: 40% weaker for 6 s)", // 117
            "Signature: Volcano Body (Jogo; burns enemies within 2.5 m; ability damage 20% weaker)",  // 118
            "Signature: Idle Transfiguration (Mahito; melee hits twist the body: 30% slower and 25% more damage taken for 3 s)", // 119
            "Signature: Projection Sorcery (Naoya; its hits freeze the target in a frame for 0.5 s, at most every 2 s each)", // 120
            "Signature: Black Flash (Yuji; 12% chance for a hit to deal 2.5x with a black lightning spark)", // 121
            "Signature: Vampire (DIO; heals 20% of the damage it deals)",                             // 122
            "Signature: Star Platinum Precision (Jotaro; the Stand blocks one shot every 4 s)",       // 123
            "Signature: Gold Experience (Giorno; 30% chance a shot that hits it turns into a creature that strikes the shooter)", // 124
            "Signature: Rubber Body (Luffy; 40% less melee damage; 40% of shots bounce off)",         // 125
            "Signature: Three-Sword Style (Zoro; melee hits 40% harder; 30% chance to cut a shot in two)", // 126
            "Signature: ROOM Surgeon (Law; enemies within 8 m of it take 20% more damage from it)",   // 127
            "Signature: Ackerman Instinct (Levi; spins out of a hit every 4 s; 30% faster)",          // 128
            "Signature: Godspeed (Killua; 30% chance to dodge a melee hit and strike back with lightning for Strength damage)", // 129
            "Signature: Jajanken Rage (Gon; each ally death within 10 m makes its next hit 50% stronger, up to 3)", // 130
            "Signature: Full Cowl (Deku; each hit it lands is 5% stronger, up to 50%; at full power each hit strains it)", // 131
            "Signature: Half-Cold Half-Hot (Todoroki; hits alternately burn and chill (40% slower); ability damage 20% weaker)", // 132
            "Signature: ???% (Mob; once, below 25% health: 8 s of double damage and a wave that throws enemies away)", // 133
            "Signature: Force Choke (Darth Vader; every 3 s an enemy within 6 m below 30% health is lifted and choked)", // 134
            "Signature: Avatar State (Aang; once, below 35% health: 12 s of 80% more damage, 40% less taken, glowing)", // 135
            "Signature: Set Your Heart Ablaze (Rengoku; once, a killing blow leaves it on 1 health and unkillable for 5 s)", // 136
            "Signature: Scent of the Gap (Tanjiro; the first hit on each enemy deals double)",        // 137
            "Signature: Sleep Fighting (Zenitsu; up to 100% more damage as its health drops; every 5 s a Thunderclap dash to an enemy within 6 m)", // 138

            "Signature: Edgerunner Legend (David; up to 40% more damage as its health drops; 15% faster)", // 139
            "Signature: Full Borg (Adam Smasher; 30% less damage, half from explosions)",            // 140
            "Signature: Silverhand (Johnny; melee hits 30% harder)",                                  // 141
            "Signature: Relic (V; once, a killing blow leaves it on 1 health and unkillable for 3 s: Johnny takes over)", // 142
            "Signature: Shotgun Gremlin (Rebecca; her shots knock enemies far back)",                // 143
            "Signature: Netrunner (Lucy; ability hits spread 40% to the nearest other enemy within 6 m)", // 144
            "Signature: Bodyguard (Maine; allies within 3 m take 30% less and it takes that share)",  // 145
            "Signature: Captivating Skandha (Dagon; hits set a fish swarm on the target: 12% more damage over 1.5 s)", // 146

            "Chain Momentum (Projection Sorcery: Strength % more damage per acceleration stack, at most 40; Second = seconds the chain is kept alive, default 4)", // 147
            "Frame-Skip Reflex (Projection Sorcery: after being hit, for Second s (default 1.5) a hit has Chance % (default 40) to land on a skipped frame and pass through)", // 148
            "Zenin Bloodline (Projection Sorcery: once, below Second % health, default 35: Strength % more damage, faster, full acceleration, for 10 s)", // 149
            "Counter-Plan (Projection Sorcery: the first melee or ranged hit during each plan is dodged with a planned sidestep; Chance, Cooldown at least 1 s)", // 150
            "Clan Authority (Naoya Clan Head: every hit builds Strength Brink on the target (default 10) and Pressure; enemies within Radius slow by Second % (default 25); plain hits leave enemies on a tenth of their health until staggered)", // 151
        };
        // =====================================================================

        private const int KLastStand = 63, KEvasion = 64, KAfterimage = 65, KMagnetic = 66, KFear = 67, KKiSense = 68,
            KRevenge = 69, KFeather = 70, KFire = 71, KIce = 72, KLightning = 73, KMana = 74;
        /// <summary>
        /// Named positions in Kinds. A slot stores only the index, so each constant must match the
        /// position of its catalog string, and inserting an entry in the middle of the catalog
        /// would shift every kind after it.
        /// </summary>
        private const int KAwaken = 75, KCounter = 76, KMomentum = 77, KGlass = 78, KJuggernaut = 79, KAdrenaline = 80,
            KOpportunist = 81, KBackstab = 82, KDuelist = 83, KCrowd = 84, KSharpshooter = 85, KStunning = 86,
            KHeavyHands = 87, KCrippling = 88, KWeakening = 89, KHealAura = 90, KTrance = 91, KWard = 92,
            KShockHits = 93, KBulwark = 94, KMark = 95, KThickHide = 96;

        // Clan passives.
        public const int KChainMomentum = 147, KReflex = 148, KBloodline = 149, KCounterPlan = 150, KClan = 151;

        /// <summary>
        /// Blueprint keys run from psv1 to psv8. Wants and Init both loop from 1 to Slots
        /// inclusive, so this is the highest key number read.
        /// </summary>
        public const int Slots = 8;
        public const int DefaultSlots = 4;
        /// <summary>
        /// Upper bound for percentage cuts made through Cut, Anti-Magic Aura and Armour Plating.
        /// Any one of those leaves at least 10% of a hit, but several of them multiply together and
        /// can go lower.
        /// </summary>
        private const float MaxCut = 90f;
        /// <summary>
        /// Kinds from this index onward are signatures. HasSig adds its offset to this value, so
        /// offset 0 is kind 97 and offset 49 is kind 146.
        /// </summary>
        internal const int SigFirst = 97;

        /// <summary>
        /// Lazily built cache holding the group index of each kind. It is filled the first time
        /// CatOf is read.
        /// </summary>
        private static int[] catOf;

        /// <summary>Group of each kind, built on first use.</summary>
        private static int[] CatOf { get { return catOf ?? (catOf = BuildCats()); } }

        /// <summary>
        /// Builds the group table in one pass of overwrites. Each foreach writes one group number
        /// for its listed kinds, a later list wins over an earlier one, and the last loop writes
        /// group 9 over everything from SigFirst to the end. The numbers index
        /// MC_AbilityEd.PassiveCats.
        /// </summary>
        private static int[] BuildCats()
        {
            // Sized from Kinds, so a new catalog entry gets a group slot, defaulting to 2, without
            // any change to this table.
            int[] c = new int[Kinds.Length];
            for (int i = 0; i < c.Length; i++) c[i] = 2;     // give and take unless listed below
            // Group 0 list. Literal numbers are catalog positions as marked in the Kinds comments,
            // and the named constants cover the later passes. Listing an index twice just writes
            // the same value again.
            foreach (int k in new[] { 1, 2, 6, 17, 33, 34, 35, 38, 54, 55, KLastStand, KEvasion,
                KAfterimage, KKiSense, KRevenge, KAwaken, KCounter, KReflex, KCounterPlan })
                c[k] = 0;
            // Group 1 list. It is written after group 0, so an index in both lists would end up in
            // group 1.
            foreach (int k in new[] { 0, 3, 4, 5, 7, 8, 9, 10, 12, 13, 14, 16, 45, 53, KMana,
                KJuggernaut, KCrowd, KWard, KThickHide }) c[k] = 1;
            c[KClan] = 4;
            // Group 3 list. It runs after the KClan line, so a kind listed here and also set above
            // would take group 3.
            foreach (int k in new[] { 21, 22, KStunning, KHeavyHands, KCrippling, KWeakening,
                KShockHits, KMark }) c[k] = 3;
            // Group 4 list: aura and ally-affecting kinds, matching the ones that scan the shared
            // list or nearby units.
            foreach (int k in new[] { 11, 15, 31, 32, 56, KMagnetic, KFear, KHealAura, KBulwark })
                c[k] = 4;
            c[KFeather] = 5;
            foreach (int k in new[] { KFire, KIce, KLightning }) c[k] = 6;
            foreach (int k in new[] { 39, 40, 41, 42, 43, 44 }) c[k] = 7;
            foreach (int k in new[] { 46, 47, 48, 49, 50, 51, 58, 59, 60, 61, 62 }) c[k] = 8;
            // Runs last, so any kind from SigFirst to the end is reported in group 9, whatever the
            // earlier lists wrote for it.
            for (int i = SigFirst; i < c.Length; i++) c[i] = 9;   // signatures
            return c;
        }

        /// <summary>Kind's group name (MC_AbilityEd.PassiveCats).</summary>
        public static string Category(int kind)
        {
            // The kind is clamped, so an out-of-range index reads the last kind's group instead of
            // throwing. For example, kind 500 and kind 151 give the same group.
            return MC_AbilityEd.PassiveCats[CatOf[Mathf.Clamp(kind, 0, CatOf.Length - 1)]];
        }

        /// <summary>The kind's name alone: the part before " (".</summary>
        public static string NameOf(int kind)
        {
            // Clamped like Category, so a bad index gives the name of the last catalog entry.
            string full = Kinds[Mathf.Clamp(kind, 0, Kinds.Length - 1)];
            int i = full.IndexOf(" (", StringComparison.Ordinal);
            // The test uses i <= 0 rather than i < 0, so a string that starts with " (" returns
            // whole instead of an empty name. "Haki (its hits ignore ...)" gives "Haki".
            return i <= 0 ? full : full.Substring(0, i);
        }

        /// <summary>The text inside the catalog string's brackets, first letter raised.</summary>
        public static string RulesOf(int kind)
        {
            string full = Kinds[Mathf.Clamp(kind, 0, Kinds.Length - 1)];
            int i = full.IndexOf(" (", StringComparison.Ordinal);
            // A string with no " (" or no closing bracket at its very end has no rules part, so
            // the result is empty rather than a broken substring.
            if (i < 0 || !full.EndsWith(")")) return "";
            // Skips the two characters of " (" and drops the final ")", which is why the length is
            // the total minus i minus 3. For "Anchor (heavy: ...)", i is 6, so the rules start at
            // index 8 and stop one character before the end.
            string rules = full.Substring(i + 2, full.Length - i - 3);
            // Only the first character is raised, using the invariant culture. An empty bracket
            // pair returns the empty string unchanged.
            return rules.Length > 0 ? char.ToUpperInvariant(rules[0]) + rules.Substring(1) : rules;
        }

        /// <summary>One inspiration's line: "Category. Rules. #category".</summary>
        public static string OneLine(int kind)
        {
            string cat = Category(kind);
            // The group name is wrapped in rich-text bold tags and repeated in lower case after a
            // hash sign. A kind with no rules text still yields a line, with just ".  " between
            // the parts.
            return "<b>" + cat + ".</b> " + RulesOf(kind) + ".  #" + cat.ToLowerInvariant();
        }

        /// <summary>Whether a kind's catalog string uses a field.</summary>
        public static bool Uses(int kind, string field)
        {
            // A kind "uses" a field when its rules text contains the catalog word FieldWords pairs
            // with that field. Matching is ordinal and case-sensitive, so the catalog must write
            // Strength, Second, Radius, Chance, Cooldown and Mode with capitals to be found.
            string rules = RulesOf(kind);
            for (int i = 0; i < FieldWords.Length; i += 2)
            {
                if (FieldWords[i] != field) continue;
                // Kind 0 has no "Mode" in its text, yet Shots reads deflect.mode, so it is added
                // by hand. Kinds whose text contains the word, such as 76 with "Mode Strike" and
                // "Mode Cast slot", already match through the text.
                return rules.IndexOf(FieldWords[i + 1], StringComparison.Ordinal) >= 0
                    || (field == "mode" && kind == 0);       // Mode is read by projectile deflectors only
            }
            // A field name that is not in FieldWords matches nothing and reports false.
            return false;
        }

        // Which catalog text names each field.
        private static readonly string[] FieldWords = { "power", "Strength", "value2", "Second",
            "radius", "Radius", "chance", "Chance", "cooldown", "Cooldown", "mode", "Mode" };

        /// <summary>The kind's name for one of the sliders ("power" or "value2"): the phrase the
        /// catalog uses, whether the kind reads it, and what its number means there.</summary>
        public static string FieldLabel(int kind, string field)
        {
            // Only the two slider fields get a label. Any other field returns null, so callers can
            // skip it.
            string label = field == "power" ? "Strength" : field == "value2" ? "Second value" : null;
            if (label == null) return null;
            string word = field == "power" ? "Strength" : "Second";
            string rules = RulesOf(kind);
            // The first occurrence of the word decides the unit. For kind 6, "Strength = health %"
            // gives "Strength (health %)" and "Second = fire burst damage" gives "Second value
            // (fire burst damage)".
            int i = rules.IndexOf(word, StringComparison.Ordinal);
            // A kind whose rules never name the field still gets a label, marked as not used and
            // naming the kind, rather than null.
            if (i < 0) return label + " (not used by " + NameOf(kind) + ")";
            // What follows the phrase is the unit: % is a percentage, s seconds, m metres,
            // = a word from the text.
            string after = rules.Substring(i + word.Length).TrimStart();
            // Tests run in order: a percent sign first, then a lone "s" or "m" followed by a
            // separator or the end, then "= text", "rocks" or "times". Anything else, for example
            // kind 98's "Strength damage", falls back to "see the type".
            string unit;
            // Percent is checked first, so kind 7's "Strength % less damage" is labelled as a
            // percentage. Kind 44's "Second s" at the end of the text is labelled seconds, but a
            // word that merely starts with s, such as "seconds", is not.
            if (after.StartsWith("%")) unit = "%";
            else if (after == "s" || after.StartsWith("s ") || after.StartsWith("s,") || after.StartsWith("s;") || after.StartsWith("s)")) unit = "s";
            else if (after == "m" || after.StartsWith("m ") || after.StartsWith("m,") || after.StartsWith("m;")) unit = "m";
            else if (after.StartsWith("= ") || after.StartsWith("rocks") || after.StartsWith("times"))
            {
                // After "= " the phrase itself is the unit. "rocks" and "times" follow Strength in
                // kind 45 and Second in kind 91 without an equals sign, so they are kept whole,
                // word included.
                string word2 = after.StartsWith("= ") ? after.Substring(2) : after;
                // The unit text stops at the first comma, semicolon or bracket. A cut at index 0
                // is ignored, which leaves the text whole.
                int cut = word2.IndexOfAny(new[] { ',', ';', ')' });
                if (cut > 0) word2 = word2.Substring(0, cut);
                // Long phrases are cut to 28 characters, trailing spaces trimmed, plus an
                // ellipsis. Kind 45's "rocks orbit and each blocks a hit" is 33 characters, so it
                // is shortened. Kind 0's value2 reads "recharge s", well under the limit.
                if (word2.Length > 28) word2 = word2.Substring(0, 28).TrimEnd() + "...";
                unit = word2;
            }
            else unit = "see the type";
            return label + " (" + unit + ")";
        }

        /// <summary>True while a fight or sandbox can play out.</summary>
        private static bool Active { get { return MC_Battle.InBattleNow() || MC_Feel.TryActive || MC_MeleeRange.Active; } }

        // ============================================================ STATE

        private class Slot
        {
            /// <summary>
            /// Index into Kinds, clamped by Init to the catalog's range.
            /// </summary>
            public int kind;
            /// <summary>
            /// The catalog's Strength as stored on the blueprint. It is unclamped here, and each
            /// kind clamps it to its own range when it reads it.
            /// </summary>
            public float power;
            /// <summary>
            /// The catalog's Second value. Many kinds treat zero, or anything under a floor, as
            /// "use the default", so the meaning of 0 depends on the kind.
            /// </summary>
            public float value2;
            /// <summary>
            /// Init raises this to at least 0.5. Some kinds clamp it further, and others square it
            /// directly for distance tests.
            /// </summary>
            public float radius;
            /// <summary>
            /// A percentage handed to Roll. At 0 or below a roll never passes, although kinds 0,
            /// 148 and 150 substitute their own default for 0.
            /// </summary>
            public float chance;
            /// <summary>
            /// Zero or more after Init. Ready adds it after a successful trigger, and the overload
            /// with a floor lifts it to at least that floor.
            /// </summary>
            public float cooldown;
            /// <summary>
            /// Read by kind 0 (1 sends the shot back at its shooter, 2 destroys it, anything else
            /// mirrors it) and by kind 76 (1 fires an ability slot instead of striking).
            /// </summary>
            public int mode;
            public Color colour;
            /// <summary>
            /// Time.time before which Ready refuses. The deflector also sets it directly when its
            /// charges run out.
            /// </summary>
            public float ready;
            /// <summary>
            /// Counts deflections for kind 0. For kind 53 it marks the single use once spent.
            /// </summary>
            public int uses;
        }

        /// <summary>
        /// One entry per target in each damage-over-time map. end is pushed later by repeat hits,
        /// and running means a Dot coroutine currently owns the entry.
        /// </summary>
        private class DotState { public float end; public bool running; }

        /// <summary>
        /// Set while a passive deals its own damage. Attack returns at once and the attacker-side
        /// parts of AfterHit stop while it is set, so a proc cannot trigger further procs. Deal
        /// saves and restores it; some other callers set it and reset it to false.
        /// </summary>
        private static bool procing;
        /// <summary>
        /// True only while a bleed or burn tick is being dealt, so those ticks never count as big
        /// hits that would spend armour plates or shield rocks.
        /// </summary>
        private static bool ticking;
        /// <summary>
        /// Every enabled component, maintained by OnEnable and OnDisable. Aura kinds, Revenge,
        /// Bulwark and the signature auras scan it to find units carrying a given kind.
        /// </summary>
        private static readonly List<MC_Passives> all = new List<MC_Passives>();
        /// <summary>
        /// Ids of shots that were alive at the last Prune. It is shared by all components and used
        /// to drop stale ids from the per-unit shot sets and from magnetTurn.
        /// </summary>
        private static readonly HashSet<int> liveShots = new HashSet<int>();

        private Unit unit;
        private global::DataHandler data;
        /// <summary>
        /// Enabled slots in blueprint order. Get returns the first slot of a kind, so a duplicate
        /// kind further down acts only where a method loops over all the slots.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();

        /// <summary>
        /// Anchor's speed limit applies until this time, half a second after the latest hit, as set
        /// in AfterHit.
        /// </summary>
        private float anchorUntil;
        /// <summary>
        /// Horizontal speed Anchor allows within a hit window. It is sampled at the first hit of a
        /// fresh window and is never below 3.
        /// </summary>
        private float anchorSpeed = 3f;
        /// <summary>
        /// The quarter-second tick runs when Time.time reaches this.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// -1 means no tick has run yet, so the first dt is a flat 0.25 instead of a gap measured
        /// from zero.
        /// </summary>
        private float lastTick = -1f;
        /// <summary>
        /// Bloodlust kill stacks, raised in Died up to value2 and turned into a buff each tick.
        /// </summary>
        private int stacks;
        /// <summary>
        /// Undying's single revive. It is set before the delayed revive runs, so a second death
        /// inside that delay cannot trigger it again.
        /// </summary>
        private bool undyingUsed;
        private bool secondWindUsed;
        /// <summary>
        /// Dodges granted by GiveDodges. Each one stops one hit in OwnDefend while tempDodgeUntil
        /// has not passed, and a new grant replaces the count rather than adding to it.
        /// </summary>
        private int tempDodges;
        private float tempDodgeUntil;
        private Color tempDodgeColour;
        /// <summary>
        /// Until this time the unit's hits count as Haki, the same as carrying kind 30, so the
        /// defensive kinds that check haki are bypassed.
        /// </summary>
        private float hakiUntil;
        /// <summary>
        /// The first hit landed before camoUntil is multiplied by camoMult (at least 1x), then the
        /// window is cleared so only one hit benefits.
        /// </summary>
        private float camoUntil;
        private float camoMult;
        /// <summary>
        /// GiveReflect's window. While it lasts, Update sends enemy shots within reflectRadius back
        /// at their shooters.
        /// </summary>
        private float reflectUntil;
        private float reflectRadius;
        private Color reflectColour;
        /// <summary>
        /// 0 means no throw is scheduled yet. DebrisShield then schedules the first throw one
        /// interval ahead, and DropRocks resets it to 0.
        /// </summary>
        private float nextRockThrow;
        private float nextRockRefill;
        /// <summary>
        /// Second Heart's single revive, spent before its delayed revive runs.
        /// </summary>
        private bool heartUsed;
        /// <summary>
        /// Soul Harvest stacks, raised in Died up to value2 and turned into a buff each tick.
        /// </summary>
        private int harvest;
        /// <summary>
        /// While Time.time is before this, OwnDefend stops every hit, sure hits included. It is set
        /// by Will of D., Jackpot and the signature cheat-death kinds.
        /// </summary>
        private float standUntil;
        /// <summary>
        /// After a dodge, further hits from the same attacker are ignored until this time, so a
        /// multi-hit swing does not land its later hits.
        /// </summary>
        private float dodgeUntil;
        private Unit dodgeBy;
        /// <summary>
        /// No new blink-style dodge can start before this time, which Dodged sets 0.4 s ahead.
        /// </summary>
        private float blinkReady;
        /// <summary>
        /// Effect throttle shared by every kind on this unit through Fx, so one busy kind can hold
        /// back another kind's visual for its gap.
        /// </summary>
        private float nextFx;
        private float nextPrune;
        /// <summary>
        /// Target scale for Growth, capped at 3. Grow eases the transform toward it, and 0 means no
        /// growth has been earned.
        /// </summary>
        private float growTo;
        /// <summary>
        /// Counts Growth kills so that each kill's buff gets its own key and they stack rather than
        /// overwrite each other.
        /// </summary>
        private int growKills;
        /// <summary>
        /// Static: the teacher parry source is registered once for all components, and teacherOn
        /// records whether the link accepted it.
        /// </summary>
        private static bool teacherAdded, teacherOn;
        private static float nextRainLog;

        /// <summary>
        /// Shot ids this unit has already deflected or reflected, so a shot is handled once even
        /// while it stays in range. Prune trims the set to live shots.
        /// </summary>
        private readonly HashSet<int> handledShots = new HashSet<int>();
        /// <summary>
        /// A victim stays in the set for the life of this component; Prune drops destroyed units
        /// only.
        /// </summary>
        private readonly HashSet<Unit> struck = new HashSet<Unit>();      // first strikes
        private readonly Dictionary<Unit, float> broken = new Dictionary<Unit, float>(); // armor break bonus
        private float lastHit = -99f;
        /// <summary>
        /// -1 before Init. Init then sets it from kind 5's Strength, rounded and kept between 0 and
        /// 50, or to 0 without that kind.
        /// </summary>
        private int plates = -1;
        /// <summary>
        /// -1 until the first hit sets it from kind 51's Strength. It then falls by 2 points per
        /// hit taken.
        /// </summary>
        private float plating = -1f;          // armor plating's current damage resistance, %
        /// <summary>
        /// Shot ids that already have a homing coroutine, so SmartLink starts one per shot.
        /// </summary>
        private readonly HashSet<int> smartShots = new HashSet<int>();
        /// <summary>
        /// Orbiting rock objects. OwnDefend spends the last one on a blocked hit, while
        /// DebrisShield throws the first.
        /// </summary>
        private readonly List<GameObject> shieldRocks = new List<GameObject>();
        /// <summary>
        /// Keyed by target, so repeat hits extend one bleed instead of starting more coroutines.
        /// burns below works the same way for fire.
        /// </summary>
        private readonly Dictionary<global::DataHandler, DotState> bleeds = new Dictionary<global::DataHandler, DotState>();
        private readonly Dictionary<global::DataHandler, DotState> burns = new Dictionary<global::DataHandler, DotState>();

        // Pass 2 kinds (63..74 and the reads they share).
        private float lastStandUntil, lastStandReady;
        /// <summary>
        /// lastStandOn marks an open window, so Pass2Tick plays its end burst once as the window
        /// closes.
        /// </summary>
        private bool lastStandUsed, lastStandOn;
        /// <summary>
        /// Magnetic's visual pulse waits until this time.
        /// </summary>
        private float nextMagnetPulse;
        private float fearFxUntil;
        private int revengeStacks; private float revengeUntil;
        /// <summary>
        /// airSince is -1 while grounded. lastAir is the latest airborne physics step, which
        /// Pass2Block uses to forgive kind 3 damage for 0.8 s after landing.
        /// </summary>
        private float nextAirJump, airSince = -1f, lastAir = -99f;
        private bool airJumped;
        /// <summary>
        /// A manaMax of 0 means the pool is not sized yet. The first absorb or tick sizes it from
        /// max health and fills it, and manaHit holds the time of the last absorb for the refill
        /// delay.
        /// </summary>
        private float mana, manaMax, manaHit = -99f;
        /// <summary>
        /// True while a shield visual is running. BubbleStop tells that coroutine when to end, and
        /// ManaTick clears the flag so a new one can start.
        /// </summary>
        private bool manaBubble;
        private float elemFxUntil;
        /// <summary>
        /// The enemy Giant Slayer currently hunts, re-chosen once a second by HuntTick.
        /// </summary>
        private global::DataHandler prey;
        private float nextHunt;
        /// <summary>
        /// Ground height under the unit, refreshed each tick, so rings sit on the floor while the
        /// unit jumps.
        /// </summary>
        private float groundY;
        private float nextRegenFx, nextHeavyFx, nextWisp;
        /// <summary>
        /// Degrees Magnetic has turned each shot id so far; a shot stops being bent at 70.
        /// </summary>
        private readonly Dictionary<int, float> magnetTurn = new Dictionary<int, float>();
        /// <summary>
        /// Scratch list reused by Pass2Prune, since magnetTurn cannot be changed while its keys are
        /// being enumerated.
        /// </summary>
        private readonly List<int> magnetGone = new List<int>();
        /// <summary>
        /// Per-target time before which Fear will not apply again.
        /// </summary>
        private readonly Dictionary<global::DataHandler, float> fearLock = new Dictionary<global::DataHandler, float>();
        /// <summary>
        /// Attackers Ki Sense has already dodged once. Destroyed units are pruned.
        /// </summary>
        private readonly HashSet<Unit> sensed = new HashSet<Unit>();
        /// <summary>
        /// Per-target gate for element touches. elemLock below is the longer lock on freezes and
        /// stuns.
        /// </summary>
        private readonly Dictionary<global::DataHandler, float> elemNext = new Dictionary<global::DataHandler, float>();
        private readonly Dictionary<global::DataHandler, float> elemLock = new Dictionary<global::DataHandler, float>();
        /// <summary>
        /// Reused result list of Foes. A caller must finish with it before calling Foes again, or
        /// the list is cleared underneath it.
        /// </summary>
        private readonly List<global::DataHandler> near = new List<global::DataHandler>();

        /// <summary>
        /// Base grey that Iron Skin's body tint is mixed from.
        /// </summary>
        private static readonly Color Metal = new Color(0.62f, 0.68f, 0.78f);
        private static readonly Color FearColour = new Color(0.4f, 0.1f, 0.55f);
        private static readonly Color RevengeColour = new Color(1f, 0.15f, 0.12f);
        private static readonly Color Green = new Color(0.35f, 1f, 0.45f);

        // Pass 3 kinds (75..96).
        private bool awakenUsed;
        /// <summary>
        /// Awakening's boost lasts until awakenUntil and multiplies outgoing damage by awakenMult.
        /// </summary>
        private float awakenUntil;
        private float awakenMult = 1f;
        /// <summary>
        /// Battle Trance stacks; they reset to 1 when trance lapses past tranceUntil.
        /// </summary>
        private int trance;
        private float tranceUntil;
        /// <summary>
        /// Ward cuts the first hit at or after this time.
        /// </summary>
        private float wardReady;
        /// <summary>
        /// Counter's cooldown end, shared by its strike and cast modes.
        /// </summary>
        private float counterReady;
        /// <summary>
        /// Static: the GuardedBy handler is added once for all components.
        /// </summary>
        private static bool pass3Hooked;
        /// <summary>
        /// Static, keyed by the weakened unit. Key is the expiry time and Value the fraction
        /// removed from that unit's outgoing damage. The map is handed to MC_BattleReset.Track.
        /// </summary>
        private static readonly Dictionary<global::DataHandler, KeyValuePair<float, float>> weakened
            = MC_BattleReset.Track(new Dictionary<global::DataHandler, KeyValuePair<float, float>>());
        /// <summary>
        /// Static, keyed by the marked unit. Key is the expiry time and Value the fraction added to
        /// damage it takes in Pass3Attack.
        /// </summary>
        private static readonly Dictionary<global::DataHandler, KeyValuePair<float, float>> marked
            = MC_BattleReset.Track(new Dictionary<global::DataHandler, KeyValuePair<float, float>>());

        // Clan passives.
        private float nextClanAura;
        /// <summary>
        /// Frame-Skip Reflex can pass hits until this time, which is opened by taking damage.
        /// </summary>
        private float skipReflexUntil;
        private float nextReflexFx;
        /// <summary>
        /// Zenin Bloodline's single trigger, plus the end of its 10 s boost.
        /// </summary>
        private bool bloodUsed;
        private float bloodUntil;
        /// <summary>
        /// Counter-Plan's per-plan use. wasPlanning tracks the previous tick, so the use re-arms as
        /// a new plan starts.
        /// </summary>
        private bool counterPlanUsed;
        private bool wasPlanning;

        // More kinds (52..62).
        private float reflexUntil;
        private float adrenalineUntil;
        /// <summary>
        /// -1 until the first hit counts the blueprint's cyberware through MC_Cyber.Used. The count
        /// is then cached for the component's life.
        /// </summary>
        private int chrome = -1;

        // Signatures.
        private int zenkai;
        /// <summary>
        /// Set while health is under 30% so that a later climb above 50% earns a Zenkai stack.
        /// </summary>
        private bool zenkaiLow;
        /// <summary>
        /// Shared by every one-shot signature. The first power-up or cheat-death spends it for all
        /// of them, so a unit carrying two such signatures gets just one.
        /// </summary>
        private bool sigOnce;
        /// <summary>
        /// End of the active signature power-up, with sigMult and sigTaken as its damage dealt and
        /// taken multipliers.
        /// </summary>
        private float sigUntil;
        /// <summary>
        /// Shared signature timers. Several signatures read and reset the same one, so a unit
        /// carrying two of them shares a single cooldown between them.
        /// </summary>
        private float sigNext;
        private float sigNext2;
        /// <summary>
        /// Shared stack counter, used by kind 130 (rage charges, spent on the next hit) and kind
        /// 131 (hit stacks up to 10).
        /// </summary>
        private int sigStacks;
        /// <summary>
        /// Alternates burn and chill for kind 132.
        /// </summary>
        private bool sigAlt;
        private float sigMult = 1f, sigTaken = 1f;
        /// <summary>
        /// Per-target time before kind 120 can freeze that target again.
        /// </summary>
        private readonly Dictionary<global::DataHandler, float> sigFrozen = new Dictionary<global::DataHandler, float>();
        /// <summary>
        /// Victims already hit once. Kinds 99 and 137 both use this set, so a unit carrying both
        /// gets only the first of them on each victim.
        /// </summary>
        private readonly HashSet<global::DataHandler> sigStruck = new HashSet<global::DataHandler>();
        private readonly HashSet<Unit> sigSensed = new HashSet<Unit>();
        /// <summary>
        /// Damage taken per attacker since the last judgement, cleared by kind 117 every 10 s.
        /// </summary>
        private readonly Dictionary<Unit, float> sigHurtBy = new Dictionary<Unit, float>();
        /// <summary>
        /// Shadow soldiers spawned by kind 105; destroyed ones are pruned before the cap of four is
        /// checked.
        /// </summary>
        private readonly List<GameObject> shadows = new List<GameObject>();
        /// <summary>
        /// Static maps of twisted victims (kind 119) and guilty attackers (kind 117), each storing
        /// an expiry time. Both are handed to MC_BattleReset.Track.
        /// </summary>
        private static readonly Dictionary<global::DataHandler, float> twisted = MC_BattleReset.Track(new Dictionary<global::DataHandler, float>());
        private static readonly Dictionary<global::DataHandler, float> guilty = MC_BattleReset.Track(new Dictionary<global::DataHandler, float>());

        // ============================================================ PASS 2 KINDS

        private List<global::DataHandler> Foes(Vector3 at, float r)
        {
            // Clears the shared near list first, so results from any earlier call are lost.
            near.Clear();
            float r2 = r * r;
            foreach (global::DataHandler h in MC_PFx.Units())
            {
                // Skips missing units, this unit, the dead and same-team units.
                if (h == null || h == data || !MC_PFx.Alive(h) || h.team == data.team) continue;
                // Compared on squared distance, so no square root is taken per unit.
                if ((h.mainRig.position - at).sqrMagnitude <= r2) near.Add(h);
            }
            return near;
        }

        /// <summary>
        /// Fire and Ice get their own colours. Any other kind, Lightning included, falls through to
        /// yellow.
        /// </summary>
        private static Color Element(int kind)
        {
            if (kind == KFire) return new Color(1f, 0.45f, 0.1f);
            if (kind == KIce) return new Color(0.55f, 0.85f, 1f);
            return new Color(1f, 0.95f, 0.3f);
        }

        /// <summary>
        /// Checks Fire, then Ice, then Lightning, so a unit carrying more than one element applies
        /// just the first on touches made through this method.
        /// </summary>
        private MC_Passives.Slot ElementSlot()
        {
            return Get(KFire) ?? Get(KIce) ?? Get(KLightning);
        }

        // ============================================================ CHARACTER TINT

        private MaterialPropertyBlock tintBlock;
        private float tintListed, tintNext;
        private readonly List<Renderer> tintParts = new List<Renderer>();

        /// <summary>Holds a colour over the body while the kind is in play, re-applied about once a
        /// second; weapons, items, eyes and effect renderers are left alone.</summary>
        private void BodyTint(Color c)
        {
            // Runs at most once a second. The per-tick callers only refresh the colour it holds.
            if (unit == null || Time.time < tintNext) return;
            tintNext = Time.time + 1f;
            UnitBlueprint owner = unit.unitBlueprint;
            // A blueprint that sets looks.bodyTint keeps its own tint and is never recoloured
            // here.
            if (owner != null && MC_UnitPowerStore.B(owner, "looks.bodyTint")) return;
            float mine;
            // While MC_FxPlus.Tinting holds an unexpired time for this unit, another effect owns
            // the colour. tintNext is reset to 0 so the passive tint comes back on the first call
            // after that time.
            if (MC_FxPlus.Tinting.TryGetValue(unit, out mine) && Time.time < mine)
            { tintNext = 0f; return; }
            // The renderer list is rebuilt every 5 s, which picks up newly spawned parts without a
            // child search each second.
            if (Time.time >= tintListed)
            {
                tintListed = Time.time + 5f;
                tintParts.Clear();
                foreach (Renderer r in unit.GetComponentsInChildren<Renderer>())
                {
                    // Particle, line and trail renderers draw effects rather than the body.
                    if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                    // Objects created here and by the effect helpers carry the MC_ prefix, for
                    // example MC_PsvRing, and are left out.
                    if (r.name.StartsWith("MC_")) continue;
                    if (r.GetComponentInParent<GooglyEye>() != null) continue;
                    if (r.GetComponentInParent<CharacterItem>() != null) continue;
                    if (r.GetComponentInParent<global::Weapon>() != null) continue;   // weapons keep their own colours
                    tintParts.Add(r);
                }
            }
            // One property block is reused for every renderer and every call.
            if (tintBlock == null) tintBlock = new MaterialPropertyBlock();
            // Alpha is forced to 1 so a colour passed in with low alpha never fades the body.
            c.a = 1f;
            foreach (Renderer r in tintParts)
            {
                if (r == null) continue;
                // Reading the current block first keeps any other properties already set on the
                // renderer.
                r.GetPropertyBlock(tintBlock);
                tintBlock.SetColor("_Color", c);
                r.SetPropertyBlock(tintBlock);
            }
        }

        // ============================================================ PASSIVE RINGS
        // Kinds that sit around the unit draw a ground ring each. Capped and destroyed with the component.

        private class RingSlot
        {
            public int kind;
            public float radius;
            public Color colour;
            public LineRenderer line;
            public MeshRenderer disc;
        }
        /// <summary>
        /// This unit's rings, at most one per kind.
        /// </summary>
        private readonly List<RingSlot> pRings = new List<RingSlot>();
        /// <summary>
        /// Ring count across all units, kept under RingCap.
        /// </summary>
        private static int ringsLive;
        private const int RingCap = 40;

        /// <summary>
        /// One ring per kind. A repeat call only updates radius and colour, so the tick can call
        /// this freely.
        /// </summary>
        private void WantRing(int kind, float radius, Color colour)
        {
            foreach (RingSlot r in pRings) if (r.kind == kind) { r.radius = radius; r.colour = colour; return; }
            // Past the cap a new ring is skipped, not queued; that kind simply shows no ring.
            if (ringsLive >= RingCap) return;
            RingSlot slot = new RingSlot { kind = kind, radius = radius, colour = colour,
                line = MC_PFx.NewLine("MC_PsvRing", colour, 0.09f, 48, true),
                disc = MC_PFx.NewDisc("MC_PsvFill", colour) };
            ringsLive++;
            pRings.Add(slot);
        }

        private void DrawRings()
        {
            Vector3 at = data.mainRig.position;
            // 5 cm above the ground height sampled in Pass2Tick.
            Vector3 ground = new Vector3(at.x, groundY + 0.05f, at.z);
            // A sine of period about 3.9 s moves ring alpha between 0.45 and 0.65 and disc alpha
            // between 0.06 and 0.10.
            float pulse = Mathf.Sin(Time.time * 1.6f);
            foreach (RingSlot r in pRings)
            {
                if (r.line == null || r.disc == null) continue;
                Color lc = r.colour; lc.a = 0.55f + 0.1f * pulse;
                MC_PFx.SetColour(r.line, lc);
                // Fear's ring turns the other way and faster, -0.5 against 0.35.
                MC_PFx.SetRing(r.line, ground, r.radius, Time.time * (r.kind == KFear ? -0.5f : 0.35f));
                Color dc = r.colour; dc.a = 0.08f + 0.02f * pulse;
                MC_PFx.SetDisc(r.disc, ground, r.radius, dc);
            }
        }

        private void ClearRings()
        {
            foreach (RingSlot r in pRings)
            {
                if (r.line != null) Destroy(r.line.gameObject);
                if (r.disc != null) Destroy(r.disc.gameObject);
                // Kept at zero or above, so an uneven count cannot push it negative.
                ringsLive = Mathf.Max(0, ringsLive - 1);
            }
            pRings.Clear();
        }

        // ============================================================ PASS 2 HOOKS

        private bool Pass2Block(global::DataHandler d, Unit damager, int kind, float damage)
        {
            // Blocks for the pass 2 kinds. The first kind that fires returns true and stops the
            // hit. sure comes from MC_DomainRules and disables the dodges that check it.
            if (slots.Count == 0) return false;
            bool sure = MC_DomainRules.SureHit;
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case KFeather:
                        // Kind 3 damage with no damager, within 0.8 s of the last airborne step,
                        // is voided. This is the catalog's no-fall-damage rule, and it has no
                        // cooldown or roll.
                        if (kind == 3 && damager == null && Time.time - lastAir < 0.8f)
                        {
                            if (Fx(0.3f))
                                MC_Vfx.Burst(MC_PFx.Ground(d.mainRig.position), new Color(0.85f, 0.85f, 0.8f, 0.6f), 6, 2f, 0.25f, 0.5f, -0.05f, 0.3f);
                            return true;
                        }
                        break;
                    case KEvasion:
                        // The chance is capped at 75% even if Chance is set higher. Ready is
                        // checked last, so a failed roll does not start the cooldown. The gap
                        // between dodges is at least 0.5 s.
                        if ((kind == 0 || kind == 1) && !sure && CanBlink && Roll(Mathf.Min(s.chance, 75f)) && Ready(s, 0.5f))
                        {
                            MC_FxPlus.GhostUnit(unit, Vector3.zero, new Color(s.colour.r, s.colour.g, s.colour.b, 0.5f), 0.4f);
                            Sidestep(s.colour, damager);
                            return true;
                        }
                        break;
                    case KAfterimage:
                        // There is no roll: the cooldown alone decides, with a floor of 3 s.
                        if ((kind == 0 || kind == 1) && !sure && CanBlink && Ready(s, 3f))
                        {
                            Decoy(s, d);
                            Sidestep(s.colour, damager);
                            return true;
                        }
                        break;
                    case KKiSense:
                        {
                            // Threshold is value2 percent of max health, defaulting to 5 and kept
                            // within 1 to 50. With 1000 max health and value2 0, the hit must deal
                            // at least 50.
                            float need = d.maxHealth * Mathf.Clamp(s.value2 > 0f ? s.value2 : 5f, 1f, 50f) / 100f;
                            // sensed.Add is tested last and succeeds once per attacker, so each
                            // enemy is dodged once, and a small hit does not use up that
                            // attacker's turn.
                            if (damager != null && !sure && CanBlink && damage >= need && sensed.Add(damager))
                            {
                                if (d.mainRig != null)
                                {
                                    MC_FloatText.Show(d.mainRig.transform, "KI SENSE", s.colour);
                                    MC_FxPlus.Glow(d.mainRig.position + Vector3.up * 1.2f, s.colour, 3f, 0.3f, true);
                                    MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.3f, 3.5f, s.colour, 0.4f);
                                }
                                Sidestep(s.colour, damager);
                                return true;
                            }
                            break;
                        }
                }
            return false;
        }

        /// <summary>
        /// Leaves a ghost for Second seconds, grants a speed buff from Strength, and fades the
        /// decoy with a burst. The sidestep itself is done by the caller.
        /// </summary>
        private void Decoy(Slot s, global::DataHandler d)
        {
            // Decoy life comes from value2, kept within 0.5 to 3 s.
            float life = Mathf.Clamp(s.value2, 0.5f, 3f);
            Vector3 at = d.mainRig.position;
            Color c = s.colour;
            MC_FxPlus.GhostUnit(unit, Vector3.zero, new Color(c.r, c.g, c.b, 0.55f), life);
            MC_FloatText.Show(d.mainRig.transform, "AFTERIMAGE", c);
            // Strength becomes a multiplier of 1 plus Strength/100 for 1 s. Strength 50 passes
            // 1.5, and 0 skips the buff.
            float burst = Mathf.Clamp(s.power, 0f, 100f) / 100f;
            if (burst > 0f) MC_TimedBuff.For(d)?.Set("psv_afterimage", 1f + burst, 0f, 0f, 1f);
            // The position is captured now, so the fade burst plays where the decoy stood even
            // after the unit moves.
            MC_PQ.Later(life, () =>
            {
                MC_Vfx.Burst(at, c, 14, 4f, 0.2f, 0.4f, 0f, 0.5f);
                MC_FxPlus.Glow(at, c, 2f, 0.25f, false);
            });
        }

        /// <summary>
        /// Last defensive pass before the Pass 3 multipliers. The mana pool absorbs first, so Last
        /// Stand sees only what the shield let through.
        /// </summary>
        private void Pass2Final(global::DataHandler d, ref float damage)
        {
            if (damage <= 0f || slots.Count == 0) return;
            Slot mana = Get(KMana);
            if (mana != null) ManaAbsorb(mana, d, ref damage);
            Slot stand = Get(KLastStand);
            if (stand != null && damage > 0f) LastStandWindow(stand, d, ref damage);
        }

        private void LastStandWindow(Slot s, global::DataHandler d, ref float damage)
        {
            // While a window is open, each hit is trimmed to leave at least 1 health.
            if (Time.time < lastStandUntil)
            {
                damage = Mathf.Min(damage, Mathf.Max(0f, d.health - 1f));
                return;
            }
            // Only a hit that would bring health to zero or below opens a window.
            if (d.health - damage > 0f) return;
            // With no cooldown it triggers once. With a cooldown it triggers again once
            // lastStandReady has passed.
            if (lastStandUsed && (s.cooldown <= 0f || Time.time < lastStandReady)) return;
            // Window length from value2, defaulting to 3 and kept within 0.5 to 8 s.
            float secs = Mathf.Clamp(s.value2 > 0f ? s.value2 : 3f, 0.5f, 8f);
            lastStandUsed = true;
            lastStandOn = true;
            lastStandUntil = Time.time + secs;
            // The cooldown is counted from the window's end and is at least 10 s. With value2 4
            // and cooldown 15, a stand at t reopens at t + 19.
            lastStandReady = lastStandUntil + Mathf.Max(10f, s.cooldown);
            // Leaves exactly 1 health when health is above 1. At or below 1 health the hit is
            // reduced to 0.
            damage = Mathf.Min(damage, Mathf.Max(0f, d.health - 1f));
            Vector3 ground = MC_PFx.Ground(d.mainRig.position);
            MC_Banner.Show("LAST STAND", s.colour);
            MC_FxPlus.Pillar(ground, s.colour, 0.9f, 9f, 1f);
            MC_FxPlus.Shockwave(ground, 0.4f, 6f, s.colour, 0.6f);
            MC_Vfx.Flash(d.mainRig.position, s.colour, 8f, 4f, 0.4f);
            MC_Vfx.Stream(d.mainRig.transform, s.colour, 40f, secs, 0.3f, 3f, -1f, 0.5f);
            MC_KitRunner.Instance.StartCoroutine(MC_FxPlus.TintBody(unit, s.colour, secs, 0.35f, 0.6f, 0.6f));
        }

        /// <summary>
        /// Soaks damage into the pool before it reaches health.
        /// </summary>
        private void ManaAbsorb(Slot s, global::DataHandler d, ref float damage)
        {
            if (manaMax <= 0f)
            {
                // The pool is sized lazily from max health at Strength percent, kept within 5 to
                // 300. 400 max health at Strength 50 gives 200.
                manaMax = Mathf.Max(1f, d.maxHealth * Mathf.Clamp(s.power, 5f, 300f) / 100f);
                mana = manaMax;
            }
            // A pool at or near empty absorbs nothing and lets the hit through.
            if (mana <= 0.01f) return;
            // 80 damage into 50 mana absorbs 50, lets 30 through and empties the pool.
            float taken = Mathf.Min(damage, mana);
            mana -= taken;
            damage -= taken;
            // Resets the refill delay that ManaTick measures.
            manaHit = Time.time;
            if (taken >= 1f && Fx(0.12f)) MC_FxPlus.Glow(d.mainRig.position, s.colour, 2.6f, 0.2f, false);
            // The break effect plays once, because the next absorb returns early at the check
            // above.
            if (mana <= 0.01f)
            {
                mana = 0f;
                manaBubble = false;
                MC_FloatText.Show(d.mainRig.transform, "MANA SHIELD DOWN", s.colour);
                MC_Vfx.Burst(d.mainRig.position, s.colour, 24, 6f, 0.2f, 0.5f, 0.2f, 0.8f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.5f, 3.5f, s.colour, 0.4f);
            }
        }

        private bool BubbleStop()
        {
            // The condition the shield coroutine polls to end itself. this == null uses Unity's
            // destroyed-object check, and a pool at 2% or less also ends the bubble.
            return this == null || data == null || data.Dead || mana <= manaMax * 0.02f || !Active;
        }

        private void ManaTick(Slot s, float dt)
        {
            if (manaMax <= 0f)
            {
                manaMax = Mathf.Max(1f, data.maxHealth * Mathf.Clamp(s.power, 5f, 300f) / 100f);
                mana = manaMax;
            }
            // Refills only after 3 s without an absorb, or after Cooldown if that is longer.
            if (mana < manaMax && Time.time > manaHit + Mathf.Max(3f, s.cooldown))
            {
                // "Up" means above 20% of the pool. The text shows when a refill crosses that line
                // upward.
                bool wasUp = mana > manaMax * 0.2f;
                // Per second, restores value2 percent of the pool, defaulting to 5 and capped at
                // 25. A 200 pool at the default gains 10 a second, so 2.5 per quarter-second tick.
                mana = Mathf.Min(manaMax, mana + manaMax * Mathf.Clamp(s.value2 > 0f ? s.value2 : 5f, 0f, 25f) / 100f * dt);
                if (!wasUp && mana > manaMax * 0.2f) MC_FloatText.Show(data.mainRig.transform, "MANA SHIELD UP", s.colour);
            }
            // The flag is cleared here too, so a new bubble can start once the old one has
            // stopped.
            if (manaBubble && BubbleStop()) manaBubble = false;
            // A new bubble starts when none is running and the pool is above 20%, subject to the
            // effects budget. Its long duration leaves BubbleStop to end it.
            if (!manaBubble && mana > manaMax * 0.2f && MC_FxBudget.Allow())
            {
                manaBubble = true;
                // Scaled with the unit's height, at least 0.6.
                float size = Mathf.Max(0.6f, unit.transform.localScale.y);
                MC_KitRunner.Instance.StartCoroutine(MC_FxPlus.Shield(MC_PFx.Ground(data.mainRig.position), 1.7f * size, 100000f,
                    s.colour, BubbleStop, data.mainRig.transform));
            }
        }

        /// <summary>
        /// Attacker-side pass 2 multiplier: Revenge only.
        /// </summary>
        private void Pass2Attack(global::DataHandler victim, Unit damager, int kind, ref float damage)
        {
            Slot s = Get(KRevenge);
            // Each stack adds Strength percent, with Strength kept within 0 to 50, and the total
            // bonus is capped at +200%. Three stacks at 30 give 1.9x.
            if (s != null && revengeStacks > 0 && Time.time < revengeUntil)
                damage *= 1f + Mathf.Min(revengeStacks * Mathf.Clamp(s.power, 0f, 50f) / 100f, 2f);
        }

        /// <summary>Kind 26: a bonus against bigger units, all of it against the marked prey.</summary>
        private float Pass2Hunter(Slot s, global::DataHandler victim, global::DataHandler self)
        {
            // The share grows from 0 at equal max health to 1 at four times this unit's max. A
            // 3000 victim against 1000 gives (3 - 1) / 3, about 0.67, and smaller units give 0.
            float share = Mathf.Clamp01((victim.maxHealth / Mathf.Max(1f, self.maxHealth) - 1f) / 3f);
            // The marked prey takes the full share whatever its size.
            if (victim == prey) share = 1f;
            // Strength is capped at 300, so the most this returns is 4x. A share of 0.67 at
            // Strength 90 gives about 1.6x.
            return 1f + share * Mathf.Clamp(s.power, 0f, 300f) / 100f;
        }

        /// <summary>Kind 26 hunts the priciest enemy it can see.</summary>
        private void HuntTick(Slot s)
        {
            // Re-chosen once a second.
            if (Time.time < nextHunt) return;
            nextHunt = Time.time + 1f;
            global::DataHandler best = null;
            float bestScore = -1f;
            foreach (global::DataHandler h in MC_PFx.Units())
            {
                if (h == null || h == data || !MC_PFx.Alive(h) || h.team == data.team) continue;
                // Cost is scaled by 100000 so it outweighs everything else, and max health only
                // breaks ties between equal costs. A unit with no blueprint scores by health
                // alone.
                float score = h.unit != null && h.unit.unitBlueprint != null ? h.unit.unitBlueprint.GetUnitCost(true) : 0f;
                score = score * 100000f + h.maxHealth;
                if (score > bestScore) { bestScore = score; best = h; }
            }
            // Becomes null when no living enemy is found, which removes the prey bonus.
            prey = best;
            if (prey != null && MC_FxBudget.Allow()) MC_StatusRunner.Mark(prey, 1.3f, new Color(1f, 0.25f, 0.2f));
        }

        /// <summary>
        /// Thorns: returns part of a melee hit to the attacker.
        /// </summary>
        private void Pass2Thorns(Slot s, global::DataHandler d, global::DataHandler attacker, float lost)
        {
            // Returns Strength percent of the health lost, capped at 100, and never more than half
            // the defender's max health. 80 lost at Strength 25 returns 20.
            float back = Mathf.Min(lost * Mathf.Clamp(s.power, 0f, 100f) / 100f, d.maxHealth * 0.5f);
            // At least 0.1 s between returns, so a flurry of hits gives back just some of them.
            if (back <= 0f || !Ready(s, 0.1f)) return;
            // Deal sets procing, so the returned damage cannot trigger Thorns on the attacker in
            // turn.
            Deal(attacker, back, Vector3.up, d.unit);
            if (MC_PFx.Alive(attacker) && Fx(0.1f))
            {
                Color spark = new Color(1f, 0.7f, 0.25f);
                // A true result from MC_TraitsLink.ReflectLook means it drew its own visual, so
                // the default bolt is skipped.
                if (!MC_TraitsLink.ReflectLook(d.mainRig.position, attacker, spark))
                {
                    MC_PFx.Bolt(d.mainRig.position, attacker.mainRig.position, spark, 0.03f, 0.15f);
                    MC_Vfx.Burst(attacker.mainRig.position, spark, 8, 6f, 0.1f, 0.25f, 0.6f, 0.3f);
                }
            }
        }

        private void Pass2Vampiric(Slot s, global::DataHandler victim, global::DataHandler healer, float lost)
        {
            // When MC_TraitsLink.Lifesteal handles the heal it returns true and this built-in heal
            // is skipped.
            if (MC_TraitsLink.Lifesteal(healer, victim, lost, s.power)) return;
            // Strength is capped at 100 and the heal at a quarter of the healer's max. 200 lost at
            // 30 gives 60, limited to 50 for a unit with 200 max health.
            float heal = Mathf.Min(lost * Mathf.Clamp(s.power, 0f, 100f) / 100f, healer.maxHealth * 0.25f);
            if (heal <= 0f) return;
            MC_PFx.Heal(healer, heal);
            // Wisps are throttled to one per 0.12 s and need both rigs.
            if (heal >= 1f && Time.time >= nextWisp && victim != null && victim.mainRig != null && healer.mainRig != null)
            {
                nextWisp = Time.time + 0.12f;
                MC_Pass2.Wisp(victim.mainRig.position, healer.mainRig.transform, new Color(0.9f, 0.05f, 0.1f));
            }
        }

        /// <summary>
        /// Visuals and the 4 s buff only; the heal itself happens in Update.
        /// </summary>
        private void Pass2SecondWind(Slot s)
        {
            Color c = new Color(0.45f, 1f, 0.55f);
            MC_TimedBuff.For(data)?.Set("psv_wind", 1.35f, 0.25f, 0f, 4f);
            Vector3 ground = MC_PFx.Ground(data.mainRig.position);
            MC_FxPlus.Pillar(ground, c, 0.8f, 8f, 0.9f);
            MC_FxPlus.Shockwave(ground, 0.3f, 5f, c, 0.6f);
            MC_Vfx.Burst(data.mainRig.position, c, 24, 6f, 0.2f, 0.6f, -0.2f, 0.4f);
        }

        private void Pass2DeathBomb(Slot s, Vector3 at)
        {
            // Radius is kept within 1 to 15 and damage within 0 to 2000, matching the catalog's
            // cap.
            float radius = Mathf.Clamp(s.radius, 1f, 15f);
            MC_Fx3.Fireball(at, radius * 0.5f, s.colour);
            // procing is saved and restored, so the blast cannot trigger passives even when the
            // death itself came from a proc.
            bool was = procing;
            procing = true;
            try
            {
                MC_PB.Blast(at, radius, Mathf.Clamp(s.power, 0f, 2000f), 0, 8f, 3f, false, true, data.team, unit, s.colour,
                    Mathf.Clamp(radius / 4f, 0.6f, 3f), null, 0.5f);
            }
            finally { procing = was; }
        }

        private void Pass2Heavy(float excess)
        {
            // Shows only when at least 3 units of excess speed are removed, and at most every 0.6
            // s.
            if (excess < 3f || Time.time < nextHeavyFx || data == null || data.mainRig == null) return;
            nextHeavyFx = Time.time + 0.6f;
            Vector3 ground = MC_PFx.Ground(data.mainRig.position);
            MC_Vfx.Burst(ground, new Color(0.7f, 0.65f, 0.55f, 0.7f), 10, 3f, 0.3f, 0.6f, -0.05f, 0.5f);
            MC_FxPlus.Shockwave(ground, 0.3f, 1.8f, new Color(0.8f, 0.75f, 0.65f), 0.3f);
            MC_FloatText.Show(data.mainRig.transform, "UNMOVED", new Color(0.85f, 0.8f, 0.7f));
        }

        /// <summary>
        /// Static entry from AfterHit. The defender's reactions run first and whenever it has
        /// slots. The attacker's element touch is skipped for passive damage.
        /// </summary>
        private static void Pass2After(global::DataHandler d, Unit damager, int kind, float lost)
        {
            MC_Passives me = d != null ? For(d.unit) : null;
            if (me != null && me.slots.Count > 0) me.Pass2Taken(d, damager, kind, lost);
            if (procing || damager == null || d == null) return;
            MC_Passives o = For(damager);
            if (o != null && o.slots.Count > 0 && damager.data != null)
            {
                Slot s = o.ElementSlot();
                // The attacker's element applies on any damage kind it lands. strike true uses the
                // short 0.3 s per-target gate.
                if (s != null && MC_PFx.Alive(d)) o.ElementApply(s, d, true);
            }
        }

        private void Pass2Taken(global::DataHandler d, Unit damager, int kind, float lost)
        {
            if (lost <= 0f) return;
            // Iron Skin sparks when hurt, throttled through Fx.
            if (Get(7) != null && Fx(0.15f) && d.mainRig != null)
            {
                MC_Vfx.Burst(d.mainRig.position, new Color(1f, 0.85f, 0.5f), 6, 5f, 0.1f, 0.25f, 0.5f, 0.2f);
                MC_FxPlus.Glow(d.mainRig.position, new Color(1f, 0.9f, 0.6f), 0.9f, 0.1f, true);
            }
            Slot s = ElementSlot();
            // Melee attackers (kind 0) that hit an element body get its touch back.
            if (s != null && kind == 0 && !procing && damager != null && damager.data != null && MC_PFx.Alive(damager.data))
                ElementApply(s, damager.data, true);
        }

        /// <summary>
        /// Revenge: allies of the fallen unit that carry kind 69 and are within twice their Radius
        /// gain a stack.
        /// </summary>
        private static void Pass2Died(global::DataHandler d, Unit damager)
        {
            if (d == null || d.mainRig == null) return;
            foreach (MC_Passives o in all)
            {
                // Skips the fallen unit itself and units of other teams.
                Slot s = o != null && o.data != null && o.data != d && o.data.team == d.team ? o.Get(KRevenge) : null;
                if (s == null || !MC_PFx.Alive(o.data)) continue;
                if ((o.data.mainRig.position - d.mainRig.position).magnitude > s.radius * 2f) continue;
                o.RevengeStack(s, d);
            }
        }

        private void RevengeStack(Slot s, global::DataHandler fallen)
        {
            // Capped at 5 stacks. Each death refreshes the full duration, which defaults to 8 s
            // and is kept within 1 to 30.
            revengeStacks = Mathf.Min(revengeStacks + 1, 5);
            revengeUntil = Time.time + Mathf.Clamp(s.value2 > 0f ? s.value2 : 8f, 1f, 30f);
            MC_PFx.Bolt(fallen.mainRig.position, data.mainRig.position, RevengeColour, 0.06f, 0.4f);
            MC_FloatText.Show(data.mainRig.transform, "REVENGE x" + revengeStacks, RevengeColour);
            MC_Vfx.Flash(data.mainRig.position, RevengeColour, 8f, 3f, 0.3f);
            MC_Vfx.Burst(data.mainRig.position, RevengeColour, 14, 5f, 0.2f, 0.5f, -0.3f, 0.5f);
            // The stream grows with the stack count but lasts 4 s at most.
            MC_Vfx.Stream(data.mainRig.transform, RevengeColour, 20f + revengeStacks * 8f,
                Mathf.Min(4f, revengeUntil - Time.time), 0.28f, 2.5f, -0.8f, 0.45f);
            MC_KitRunner.Instance.StartCoroutine(MC_FxPlus.TintBody(unit, RevengeColour, 0.7f, 0.3f, 0.4f, 0.5f));
        }

        private void Pass2Frame()
        {
            // Magnetic bending runs each frame because it scales with Time.deltaTime, and it is
            // switched off while a domain forces sure hits.
            foreach (Slot s in slots)
                if (s.kind == KMagnetic && !MC_DomainRules.SureHit) Magnet(s);
            if (pRings.Count > 0) DrawRings();
        }

        private void Pass2Idle()
        {
            // Rings are removed while the unit is idle or dead, and WantRing rebuilds them on the
            // next tick.
            if (pRings.Count > 0) ClearRings();
        }

        private void Pass2Destroy()
        {
            ClearRings();
        }

        private void Pass2Prune()
        {
            // Relies on Prune having refreshed liveShots just before.
            magnetGone.Clear();
            foreach (int id in magnetTurn.Keys)
                if (!liveShots.Contains(id)) magnetGone.Add(id);
            foreach (int id in magnetGone) magnetTurn.Remove(id);
            sensed.RemoveWhere(x => x == null);
            PruneTimes(fearLock);
            PruneTimes(elemNext);
            PruneTimes(elemLock);
        }

        private static void PruneTimes(Dictionary<global::DataHandler, float> map)
        {
            // Empty maps return early without allocating.
            if (map.Count == 0) return;
            List<global::DataHandler> gone = null;
            foreach (KeyValuePair<global::DataHandler, float> kv in map)
                if (kv.Key == null || Time.time > kv.Value + 10f)
                    (gone ?? (gone = new List<global::DataHandler>())).Add(kv.Key);
            if (gone != null)
                foreach (global::DataHandler h in gone) map.Remove(h);
        }

        /// <summary>
        /// Pass 2 quarter-second tick: closes Last Stand and Revenge windows, then runs each slot's
        /// timed work and applies the last tint chosen.
        /// </summary>
        private void Pass2Tick(float dt)
        {
            Vector3 at = data.mainRig.position;
            groundY = MC_PFx.Ground(at).y;
            // The end burst plays once, as the window closes.
            if (lastStandOn && Time.time >= lastStandUntil)
            {
                lastStandOn = false;
                MC_Vfx.Burst(at, Color.white, 12, 4f, 0.2f, 0.4f, 0f, 0.6f);
            }
            if (revengeStacks > 0 && Time.time >= revengeUntil) revengeStacks = 0;
            // Color.clear has alpha 0 and means no tint. A later slot's tint replaces an earlier
            // one.
            Color tint = Color.clear;
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 7:
                        // Iron Skin is metal grey tinted 20% toward the slot colour.
                        tint = Color.Lerp(Metal, s.colour, 0.2f);
                        break;
                    case 16:
                        // Regeneration's motes follow the same no-hit delay as its heal in Update,
                        // at least 1 s, and only while health is missing.
                        if (s.power > 0f && data.health < data.maxHealth - 0.5f && Time.time > lastHit + Mathf.Max(1f, s.value2) && Time.time >= nextRegenFx)
                        {
                            nextRegenFx = Time.time + 0.3f;
                            MC_Vfx.Burst(at, Green, 4, 1.2f, 0.16f, 0.9f, -0.35f, 0.45f);
                        }
                        break;
                    case 26:
                        HuntTick(s);
                        break;
                    case 31:
                    case 32:
                    case 55:
                        // Aura kinds draw rings here. Fear adds its own in FearTick with a mixed
                        // colour.
                        WantRing(s.kind, s.radius, s.colour);
                        break;
                    case KFear:
                        FearTick(s, at);
                        break;
                    case KMagnetic:
                        MagnetPulse(s, at);
                        break;
                    case KFire:
                    case KIce:
                    case KLightning:
                        ElementTick(s, dt, at);
                        // The body is tinted 45% toward the element colour.
                        tint = Color.Lerp(Color.white, Element(s.kind), 0.45f);
                        break;
                    case KMana:
                        ManaTick(s, dt);
                        break;
                }
            if (tint.a > 0f) BodyTint(tint);
        }

        /// <summary>Kind 67: enemies in its Radius whose max health is under Strength % of its own flee.</summary>
        private void FearTick(Slot s, Vector3 pos)
        {
            Color colour = Color.Lerp(FearColour, s.colour, 0.25f);
            WantRing(KFear, s.radius, colour);
            // The threshold comes from this unit's max health, at Strength percent kept within 5
            // to 100. At 1000 max and Strength 40, enemies with 400 max health or less flee.
            float below = data.maxHealth * Mathf.Clamp(s.power, 5f, 100f) / 100f;
            // Flee time from value2, defaulting to 3 and kept within 0.5 to 4 s.
            float secs = Mathf.Clamp(s.value2 > 0f ? s.value2 : 3f, 0.5f, 4f);
            foreach (global::DataHandler h in Foes(pos, s.radius))
            {
                if (h.maxHealth > below) continue;
                float until;
                if (fearLock.TryGetValue(h, out until) && Time.time < until) continue;
                // Locked for the fear plus 2 s, so a unit is not scared again the moment it
                // recovers.
                fearLock[h] = Time.time + secs + 2f;
                MC_StatusRunner.Apply(h, MC_StatusRunner.Kind.Fear, secs, 0f, pos, colour, Team.Red);
                MC_FloatText.Show(h.mainRig.transform, "TERRIFIED", colour);
                MC_PFx.Pulse(MC_PFx.Ground(h.mainRig.position), 0.3f, 1.5f, colour, 0.1f, 0.4f);
            }
            // The ambient puffs last 6 s and restart half a second before they would run out.
            if (Time.time >= fearFxUntil - 0.5f && MC_FxBudget.Allow())
            {
                fearFxUntil = Time.time + 6f;
                MC_FxPlus.Puffs(data.mainRig.transform, new Color(0.12f, 0.03f, 0.2f, 0.9f), 6f, 10f, 1.1f, 0.3f);
            }
        }

        private void MagnetPulse(Slot s, Vector3 pos)
        {
            if (Time.time < nextMagnetPulse) return;
            // Reach is Radius, at least 3, times 2.5. Radius 4 gives 10.
            float reach = Mathf.Max(3f, s.radius) * 2.5f;
            foreach (MC_Shot m in MC_SceneCache.AllShots())
            {
                if (!m.Alive || m.IsFriendly(data.team)) continue;
                if ((m.position - pos).sqrMagnitude >= reach * reach) continue;
                // One visual pulse when any enemy shot is in reach, then it waits 0.9 s.
                nextMagnetPulse = Time.time + 0.9f;
                MC_PFx.Pulse(MC_PFx.Ground(pos), 0.5f, reach, s.colour, 0.05f, 0.8f);
                return;
            }
        }

        /// <summary>Kind 66: enemy shots within 2.5x the Radius heading for it are bent aside; a shot may
        /// turn at most 70 degrees in total.</summary>
        private void Magnet(Slot s)
        {
            float radius = Mathf.Max(3f, s.radius) * 2.5f;
            // Degrees per frame: Strength, kept within 0 to 100, times 4 per second. Strength 50
            // gives 200 degrees a second.
            float power = Mathf.Clamp(s.power, 0f, 100f) * 4f * Time.deltaTime;
            if (power <= 0f) return;
            Vector3 at = data.mainRig.position;
            foreach (MC_Shot m in MC_SceneCache.AllShots())
            {
                if (!m.Alive || m.IsFriendly(data.team)) continue;
                Vector3 to = at - m.position;
                float d = to.magnitude;
                if (d > radius) continue;
                Vector3 vel = m.velocity;
                if (vel.sqrMagnitude < 1f || Vector3.Dot(vel, to) <= 0f) continue;   // not heading for it
                int id = m.Id;
                float done;
                magnetTurn.TryGetValue(id, out done);
                // A shot already turned 70 degrees in total is left alone.
                if (done >= 70f) continue;
                // Crossing up with the velocity gives the shot's horizontal side. A near-vertical
                // shot has none and is skipped.
                Vector3 side = Vector3.Cross(Vector3.up, vel);
                if (side.sqrMagnitude < 0.01f) continue;
                side.Normalize();
                // lean shows which side of the shot's path the unit lies on; the turn direction
                // follows from its sign.
                float lean = Vector3.Dot(side, to);
                // A dead head-on shot has no clean side: alternate per shot instead of always left.
                float turn = (Mathf.Abs(lean) < 0.2f ? (id & 1) == 0 ? 1f : -1f
                                                     : lean >= 0f ? -1f : 1f);
                // Closer shots bend harder.
                float step = Mathf.Min(power * (1f + (radius - d) / radius), 70f - done);
                // Turns about the vertical axis only, so the shot keeps its height. At 60 frames a
                // second and Strength 50 the base step is about 3.3 degrees, and at half the
                // radius the closeness factor 1.5 makes it 5.
                m.velocity = Quaternion.AngleAxis(step * turn, Vector3.up) * vel;
                magnetTurn[id] = done + step;
                // The visual plays only on a shot's first bend.
                if (done <= 0f && Fx(0.08f))
                {
                    MC_FxPlus.Glow(m.position, s.colour, 0.7f, 0.15f, false);
                    MC_PFx.Bolt(m.position, at, new Color(s.colour.r, s.colour.g, s.colour.b, 0.6f), 0.025f, 0.12f);
                }
            }
        }

        /// <summary>Fire / Ice / Lightning: enemies within half the Radius take Strength damage per
        /// second and the element's touch.</summary>
        private void ElementTick(Slot s, float dt, Vector3 pos)
        {
            Color colour = Element(s.kind);
            // Touch reach is half the Radius, kept within 1.2 to 4 m. Radius 6 gives 3.
            float reach = Mathf.Clamp(s.radius * 0.5f, 1.2f, 4f);
            // Damage per second is capped at 80 and dealt as dps times dt each quarter-second
            // tick.
            float dps = Mathf.Clamp(s.power, 0f, 80f);
            if (dps > 0f)
                foreach (global::DataHandler h in Foes(pos, reach))
                {
                    // Dealt through Deal, so these ticks set procing and do not loop back into the
                    // element touch in Pass2After.
                    Deal(h, dps * dt, MC_AnimeKit.Flat(h.mainRig.position - pos) + Vector3.up, unit);
                    // Aura touches use the 1 s per-target gate.
                    ElementApply(s, h, false);
                }
            // Ambient element effects last 6 s and restart half a second early, subject to the
            // effects budget.
            if (Time.time >= elemFxUntil - 0.5f && MC_FxBudget.Allow())
            {
                elemFxUntil = Time.time + 6f;
                Transform body = data.mainRig.transform;
                if (s.kind == KFire) MC_FxPlus.Flames(body, colour, 6f, 35f, 1.6f, 0.4f, 0.45f);
                else if (s.kind == KIce)
                {
                    MC_FxPlus.Puffs(body, new Color(0.7f, 0.9f, 1f, 0.8f), 6f, 10f, 0.8f, 0.3f);
                    MC_FxPlus.Orbit(body, colour, 6f, 5, 1f, 1.2f, false);
                }
                else MC_KitRunner.Instance.StartCoroutine(MC_FxPlus.Crackle(body, colour, 6f, 0.14f, 0.9f));
            }
        }

        /// <summary>
        /// Applies one element touch to a foe, gated per target; strike marks a hit rather than an
        /// aura tick.
        /// </summary>
        private void ElementApply(Slot s, global::DataHandler foe, bool strike)
        {
            if (!MC_PFx.Alive(foe)) return;
            float next;
            // A touch inside the gate does nothing at all, not even its visuals.
            if (elemNext.TryGetValue(foe, out next) && Time.time < next) return;
            elemNext[foe] = Time.time + (strike ? 0.3f : 1f);
            Vector3 at = foe.mainRig.position;
            float dps = Mathf.Clamp(s.power, 0f, 80f);
            Color colour = Element(s.kind);
            float locked;
            if (s.kind == KFire)
            {
                // Fire sets a burn at half the touch dps for value2 seconds (default 3, kept
                // within 0.5 to 6). It goes in the burns map, so repeats extend one burn.
                if (dps > 0f) StartDot(foe, dps * 0.5f, Mathf.Clamp(s.value2 > 0f ? s.value2 : 3f, 0.5f, 6f), true);
            }
            else if (s.kind == KIce)
            {
                float freeze = Mathf.Clamp(s.value2 > 0f ? s.value2 : 1f, 0.3f, 2.5f);
                // A frozen foe cannot be frozen again until the freeze time plus 5 s has passed.
                // The roll uses the full Chance.
                if (!(elemLock.TryGetValue(foe, out locked) && Time.time < locked) && Roll(s.chance))
                {
                    elemLock[foe] = Time.time + freeze + 5f;
                    MC_StatusRunner.Apply(foe, MC_StatusRunner.Kind.Freeze, freeze, 0f, at, new Color(0.55f, 0.85f, 1f, 0.9f), Team.Red);
                    MC_Vfx.Burst(at, colour, 14, 4f, 0.15f, 0.5f, 0.3f, 0.5f);
                    // A freeze replaces the chill on that touch.
                    return;
                }
                // Otherwise a 1.5 s chill is refreshed.
                MC_TimedBuff.For(foe)?.Set("psv_chill", 0.65f, -0.15f, 0f, 1.5f);
            }
            else
            {
                // Lightning arcs to the nearest other enemy within 5 m of the target for 60% of
                // the touch dps. 40 dps arcs for 24.
                global::DataHandler second = NearestFoeExcept(at, 5f, foe);
                if (second != null)
                {
                    MC_Vfx.Lightning(at + Vector3.up, second.mainRig.position + Vector3.up, colour, 0.06f, 0.2f, 6, 0.3f);
                    Deal(second, dps * 0.6f, Vector3.up, unit);
                }
                // The stun chance is half the Chance, after which the target is locked for 4 s.
                // The stun uses the freeze status for 0.5 s.
                if (!(elemLock.TryGetValue(foe, out locked) && Time.time < locked) && Roll(s.chance * 0.5f))
                {
                    elemLock[foe] = Time.time + 4f;
                    MC_StatusRunner.Apply(foe, MC_StatusRunner.Kind.Freeze, 0.5f, 0f, at, new Color(0.6f, 0.9f, 1f, 0.95f), Team.Red);
                }
                MC_Vfx.Burst(at, colour, 6, 4f, 0.1f, 0.25f, 0.2f, 0.3f);
            }
        }

        private global::DataHandler NearestFoeExcept(Vector3 at, float r, global::DataHandler skip)
        {
            global::DataHandler best = null;
            // Starts at r squared, so only units inside r can win.
            float bd = r * r;
            foreach (global::DataHandler h in MC_PFx.Units())
            {
                if (h == null || h == skip || h == data || !MC_PFx.Alive(h) || h.team == data.team) continue;
                float d = (h.mainRig.position - at).sqrMagnitude;
                if (d < bd) { bd = d; best = h; }
            }
            return best;
        }

        /// <summary>Kind 70: lighter falls and an air jump.</summary>
        private void Pass2Fixed()
        {
            if (data == null || data.Dead || data.mainRig == null || data.allRigs == null || data.allRigs.AllRigs == null) return;
            Slot s = Get(KFeather);
            if (s == null) return;
            // On the ground the air timers reset and the air jump re-arms.
            if (data.isGrounded)
            {
                airSince = -1f;
                airJumped = false;
                return;
            }
            // Updated on each airborne physics step for Pass2Block's landing rule.
            lastAir = Time.time;
            if (airSince < 0f) airSince = Time.time;
            // Air tracking runs outside fights, but forces and jumps happen only while one is
            // active.
            if (!Active) return;
            float vy = data.mainRig.velocity.y;
            if (vy < -0.5f)
            {
                // While falling, adds an upward acceleration of Strength percent of gravity,
                // capped at 80, to each rig. Strength 50 halves the fall's acceleration.
                Vector3 lift = -Physics.gravity * (Mathf.Clamp(s.power, 0f, 80f) / 100f);
                foreach (Rigidbody r in data.allRigs.AllRigs)
                    if (r != null) r.AddForce(lift, ForceMode.Acceleration);
            }
            // One air jump per time in the air: after 0.3 s aloft, while not rising faster than 1,
            // and once the cooldown has passed.
            if (!airJumped && Time.time - airSince > 0.3f && vy < 1f && Time.time >= nextAirJump)
            {
                MC_TimedBuff buff = MC_TimedBuff.For(data);
                // Frozen or feared units do not jump. Returning here leaves airJumped false, so
                // the next step can try again.
                if (buff != null && (buff.Has("mc_freeze") || buff.Has("mc_fear"))) return;
                global::DataHandler target = data.targetData;
                Vector3 jump = Vector3.up * 7f;
                // The jump leans 4 units toward the current target on the flat. With no living
                // target it fires only when falling faster than 6.
                if (target != null && MC_PFx.Alive(target))
                    jump += MC_AnimeKit.Flat(target.mainRig.position - data.mainRig.position) * 4f;
                else if (vy > -6f) return;
                airJumped = true;
                // Cooldown is Cooldown, at least 1.5 s.
                nextAirJump = Time.time + Mathf.Max(1.5f, s.cooldown);
                MC_UnitOps.Impulse(data, jump);
                Vector3 under = data.mainRig.position - Vector3.up * 0.6f;
                MC_FxPlus.Shockwave(under, 0.2f, 1.8f, Color.white, 0.3f);
                MC_Vfx.Burst(under, new Color(0.9f, 0.95f, 1f, 0.8f), 10, 3f, 0.25f, 0.4f, -0.1f, 0.3f);
            }
        }

        // ============================================================ READERS

        private static float Pct(float v, float max) { return Mathf.Clamp(v, 0f, max) / 100f; }

        /// <summary>Marks what a kind did: a glow, and in mode 1 its name as floating text.</summary>
        internal static void Look(global::DataHandler d, Color c, string name)
        {
            if (d == null || d.mainRig == null) return;
            // MC_FrameCfg.PassiveLookMode 0 shows a glow and 1 adds the name as floating text; any
            // other value shows nothing.
            switch (MC_FrameCfg.PassiveLookMode)
            {
                case 0:
                    MC_FxPlus.Glow(d.mainRig.position + Vector3.up * 0.3f, new Color(c.r, c.g, c.b, 0.7f), 1.1f, 0.18f, true);
                    break;
                case 1:
                    MC_FxPlus.Glow(d.mainRig.position + Vector3.up * 0.3f, new Color(c.r, c.g, c.b, 0.7f), 1.1f, 0.18f, true);
                    MC_FloatText.Show(d.mainRig.transform, name, c);
                    break;
            }
        }

        private bool Enemy(global::DataHandler o)
        {
            // Enemy means alive, not this unit, and on another team.
            return o != null && o != data && !o.Dead && o.team != data.team;
        }

        /// <summary>Living units of the other team within r, or of our own.</summary>
        private int Near(float radius, bool enemies)
        {
            // Counts living units other than this one: with enemies true the other team, with
            // false this unit's own. Duelist treats a count of 1 or less as a duel.
            int n = 0;
            Vector3 at = data.mainRig.position;
            float r2 = radius * radius;
            foreach (Unit u in MC_SceneCache.Units())
            {
                global::DataHandler h = u != null ? u.data : null;
                if (h == null || h == data || h.Dead || h.mainRig == null) continue;
                if ((h.team != data.team) != enemies) continue;
                if ((h.mainRig.position - at).sqrMagnitude > r2) continue;
                n++;
            }
            return n;
        }

        // ============================================================ PASS 3 KINDS

        private void Pass3Attack(global::DataHandler victim, Unit damager, int kind, ref float damage)
        {
            // Awakening multiplies outgoing damage during its 8 s.
            if (Time.time < awakenUntil) damage *= awakenMult;
            KeyValuePair<float, float> weak;
            // A weakened attacker loses the stored fraction. 0.3 gives 0.7x.
            if (weakened.TryGetValue(data, out weak) && Time.time < weak.Key)
                damage *= 1f - weak.Value;
            KeyValuePair<float, float> hit;
            // A mark on the victim adds its fraction to this attacker's hit.
            if (marked.TryGetValue(victim, out hit) && Time.time < hit.Key)
                damage *= 1f + hit.Value;

            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case KMomentum:
                        {
                            // Momentum uses flat speed and gives the full bonus at 8. Strength 60
                            // at a speed of 4 gives 1.3x.
                            Vector3 v = data.mainRig.velocity;
                            v.y = 0f;
                            damage *= 1f + Pct(s.power, 200f) * Mathf.Clamp01(v.magnitude / 8f);
                            break;
                        }
                    case KGlass:
                        // Glass Cannon's outgoing half. Pass3Defend applies half of the same bonus
                        // to damage taken.
                        damage *= 1f + Pct(s.power, 200f);
                        break;
                    case KOpportunist:
                        {
                            MC_TimedBuff tv = MC_TimedBuff.For(victim);
                            // A stunned victim, or one moving vertically faster than 3, counts as
                            // stunned or airborne.
                            if ((tv != null && tv.Has("mc_stun")) || (victim.mainRig != null && Mathf.Abs(victim.mainRig.velocity.y) > 3f))
                                damage *= 1f + Pct(s.power, 200f);
                            break;
                        }
                    case KBackstab:
                        // Behind means the attacker lies more than about 107 degrees from the
                        // victim's facing, a dot product below -0.3. Strength is capped at 300.
                        if (victim.mainRig != null && Vector3.Dot(MC_AnimeKit.Flat(victim.mainRig.transform.forward),
                            MC_AnimeKit.Flat(data.mainRig.position - victim.mainRig.position)) < -.3f)
                        { damage *= 1f + Pct(s.power, 300f); if (Fx(.4f)) Look(data, s.colour, "BACKSTAB"); }
                        break;
                    case KDuelist:
                        // The radius is at least 2. The victim itself is usually the one enemy
                        // counted.
                        if (Near(Mathf.Max(2f, s.radius), true) <= 1) damage *= 1f + Pct(s.power, 200f);
                        break;
                    case KSharpshooter:
                        if (kind == 1 && victim.mainRig != null)
                        {
                            // Range defaults to 15 m when value2 is under 5, so value2 3 still
                            // needs 15.
                            float need = s.value2 >= 5f ? s.value2 : 15f;
                            if ((victim.mainRig.position - data.mainRig.position).magnitude >= need)
                                damage *= 1f + Pct(s.power, 200f);
                        }
                        break;
                }

            // Signatures run last, multiplying the damage already adjusted above.
            SigAttack(victim, damager, kind, ref damage);
        }

        /// <summary>
        /// Defender-side pass 3 multipliers, run after the cap, Will of D. and pass 2 final steps.
        /// </summary>
        private void Pass3Defend(global::DataHandler d, Unit damager, int kind, ref float damage)
        {
            if (damage <= 0f) return;
            // Health as a percentage, so 250 of 500 gives 50.
            float hp = d.health / Mathf.Max(1f, d.maxHealth) * 100f;
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case KGlass:
                        // Strength 100 makes hits dealt 2x and hits taken 1.5x.
                        damage *= 1f + Pct(s.power, 200f) * .5f;
                        break;
                    case KJuggernaut:
                        // Juggernaut needs health at or above value2 percent (70 when value2 is
                        // under 10), and its cut is capped at 60.
                        if (hp >= (s.value2 >= 10f ? s.value2 : 70f)) damage *= Cut(Mathf.Min(s.power, 60f));
                        break;
                    case KCrowd:
                        // Strength per enemy, kept within 0 to 15, times up to 5 enemies, with the
                        // total capped at 60. Strength 12 with 4 enemies cuts 48%.
                        damage *= Cut(Mathf.Min(60f, Mathf.Clamp(s.power, 0f, 15f) * Mathf.Min(5, Near(Mathf.Max(2f, s.radius), true))));
                        break;
                    case KWard:
                        // Ward cuts the first hit at or after its cooldown (at least 3 s) and then
                        // waits again.
                        if (Time.time >= wardReady)
                        {
                            wardReady = Time.time + Mathf.Max(3f, s.cooldown);
                            damage *= Cut(s.power);
                            Look(d, s.colour, "WARD");
                        }
                        break;
                    case KThickHide:
                        // Thick Hide cuts only hits under value2 percent of max health (default
                        // 10). At 500 max a hit must be under 50, and the cut is capped at 75.
                        if (damage < d.maxHealth * (s.value2 > 0f ? s.value2 : 10f) / 100f) damage *= Cut(Mathf.Min(s.power, 75f));
                        break;
                }
            SigDefend(d, damager, kind, ref damage);
        }

        /// <summary>
        /// Ally-side cuts for a defender: Bulwark from any ally in range, then the signature auras.
        /// </summary>
        private static void Pass3Bulwark(global::DataHandler d, ref float damage)
        {
            if (d == null || d.mainRig == null) return;
            // The strongest Bulwark in range wins; several do not stack. The cut is capped at 50%.
            float bulwark = 0f;
            foreach (MC_Passives o in all)
            {
                if (o == null || o.data == null || o.data == d || o.data.Dead) continue;
                if (o.data.team != d.team || o.data.mainRig == null) continue;
                Slot s = o.Get(KBulwark);
                if (s == null) continue;
                if ((o.data.mainRig.position - d.mainRig.position).sqrMagnitude > s.radius * s.radius) continue;
                bulwark = Mathf.Max(bulwark, Mathf.Clamp(s.power, 0f, 50f));
            }
            if (bulwark > 0f) damage *= 1f - bulwark / 100f;
            SigAura(d, ref damage);
        }

        /// <summary>
        /// Static entry from AfterHit for pass 3 and signature reactions.
        /// </summary>
        private static void Pass3After(global::DataHandler d, Unit damager, int kind, float lost)
        {
            MC_Passives me = d != null ? For(d.unit) : null;
            // The defender's Awakening and signature reactions run only if it is still alive.
            if (me != null && me.slots.Count > 0 && !d.Dead) { me.Pass3Taken(d); me.SigTaken(d, damager, kind, lost); }
            // The attacker's on-hit effects need real damage and a hit that is not a proc.
            if (procing || damager == null || d == null || lost <= 0f) return;
            MC_Passives o = For(damager);
            if (o != null && o.slots.Count > 0 && damager.data != null && damager.data.mainRig != null) o.Pass3Landed(d, kind);
            if (o != null && o.slots.Count > 0 && damager.data != null && damager.data.mainRig != null) o.SigLanded(d, kind, lost);
        }

        /// <summary>
        /// Awakening: a single boost once health falls to the threshold.
        /// </summary>
        private void Pass3Taken(global::DataHandler d)
        {
            Slot s = Get(KAwaken);
            if (s == null || awakenUsed) return;
            // The threshold is value2 percent, or 30 when value2 is under 10.
            float line = s.value2 >= 10f ? s.value2 : 30f;
            if (d.health / Mathf.Max(1f, d.maxHealth) * 100f > line) return;
            awakenUsed = true;
            awakenUntil = Time.time + 8f;
            // Strength defaults to 50 and is capped at 200. Strength 50 gives 1.5x for 8 s.
            awakenMult = 1f + Pct(s.power > 0f ? s.power : 50f, 200f);
            MC_TimedBuff.For(d)?.Set("mc_awaken", 1.2f, 0.3f, 0f, 8f);
            Vector3 at = d.mainRig.position;
            MC_FxPlus.Glow(at, s.colour, 3.5f, 0.3f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 4f, s.colour, 0.45f);
            MC_Vfx.AuraStyle(d.mainRig.transform, s.colour, 8f, 1);
            Look(d, s.colour, "AWAKENING");
        }

        /// <summary>
        /// The attacker's on-hit pass 3 effects on a victim.
        /// </summary>
        private void Pass3Landed(global::DataHandler victim, int kind)
        {
            // Knockback direction is away from this unit on the flat, or this unit's facing when
            // the victim has no rig.
            Vector3 away = MC_AnimeKit.Flat(victim.mainRig != null
                ? victim.mainRig.position - data.mainRig.position : data.mainRig.transform.forward);
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case KStunning:
                        if (Roll(s.chance) && Ready(s, .8f))
                        {
                            // Stun length is value2 when it lies in (0, 2], otherwise 0.6.
                            float dur = s.value2 > 0f && s.value2 <= 2f ? s.value2 : .6f;
                            // Uses the mc_stun key that Opportunist and the Flying check in
                            // Featherweight's buff test look for by name.
                            MC_TimedBuff.For(victim)?.Set("mc_stun", .1f, -.9f, 0f, dur);
                            Look(data, s.colour, "STUN");
                        }
                        break;
                    case KHeavyHands:
                        // Push is 0.2 times Strength, capped at 15, plus a small lift. Strength 40
                        // gives 8.
                        MC_UnitOps.Impulse(victim, away * Mathf.Clamp(s.power * .2f, 0f, 15f) + Vector3.up * 1.5f);
                        break;
                    case KCrippling:
                        // The cripple factor is 1 minus Strength/100, with Strength capped at 80,
                        // lasting value2 seconds kept within 0.5 to 10.
                        MC_TimedBuff.For(victim)?.Set("mc_cripple", 1f - Pct(s.power, 80f), 0f, 0f, Mathf.Clamp(s.value2, .5f, 10f));
                        break;
                    case KWeakening:
                        // Stored in the static map that Pass3Attack reads when the victim attacks.
                        // Strength is capped at 60.
                        weakened[victim] = new KeyValuePair<float, float>(Time.time + Mathf.Clamp(s.value2, .5f, 10f), Pct(s.power, 60f));
                        break;
                    case KMark:
                        {
                            KeyValuePair<float, float> old;
                            // Text shows only when the mark is new or has expired; re-hits just
                            // refresh it.
                            if (!marked.TryGetValue(victim, out old) || Time.time >= old.Key) Look(data, s.colour, "MARKED");
                            marked[victim] = new KeyValuePair<float, float>(Time.time + Mathf.Clamp(s.value2, 1f, 15f), Pct(s.power, 100f));
                            break;
                        }
                    case KTrance:
                        {
                            // The stack cap comes from value2 (default 5, kept within 1 to 10).
                            // Stacks restart at 1 if 3 s pass without a landed hit.
                            int cap = Mathf.Clamp(Mathf.RoundToInt(s.value2 > 0f ? s.value2 : 5f), 1, 10);
                            trance = Time.time < tranceUntil ? Mathf.Min(cap, trance + 1) : 1;
                            tranceUntil = Time.time + 3f;
                            // Strength, capped at 50, times the stacks: Strength 10 at 4 stacks
                            // passes 0.4.
                            MC_TimedBuff.For(data)?.Set("mc_trance", 1f, Pct(s.power, 50f) * trance, 0f, 3f);
                            break;
                        }
                    case KShockHits:
                        // Needs the roll and a cooldown of at least 0.6 s. The victim takes the
                        // hit itself; the shockwave hits the enemies around it.
                        if (Roll(s.chance) && Ready(s, .6f) && victim.mainRig != null)
                        {
                            Vector3 p = victim.mainRig.position;
                            MC_FxPlus.Shockwave(MC_PFx.Ground(p), .3f, Mathf.Clamp(s.radius, 1f, 8f), s.colour, .35f);
                            foreach (Unit u in MC_SceneCache.Units())
                            {
                                global::DataHandler h = u != null ? u.data : null;
                                if (!Enemy(h) || h.mainRig == null || h == victim) continue;
                                if ((h.mainRig.position - p).sqrMagnitude > s.radius * s.radius) continue;
                                // procing is set and cleared around each hit, so the shockwave
                                // damage cannot chain into further procs.
                                procing = true;
                                try { MC_PFx.Damage(h, Mathf.Clamp(s.power, 0f, 500f), MC_AnimeKit.Flat(h.mainRig.position - p), unit); }
                                finally { procing = false; }
                                MC_UnitOps.Impulse(h, MC_AnimeKit.Flat(h.mainRig.position - p) * 6f + Vector3.up * 3f);
                            }
                        }
                        break;
                }
        }

        /// <summary>
        /// Pass 3 quarter-second tick, followed by the signature tick.
        /// </summary>
        private void Pass3Tick(float dt)
        {
            float hp = data.health / Mathf.Max(1f, data.maxHealth) * 100f;
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case KAdrenaline:
                        // Adrenaline holds a short buff while health is at or below value2 percent
                        // (40 when value2 is under 10).
                        if (hp <= (s.value2 >= 10f ? s.value2 : 40f))
                            MC_TimedBuff.For(data)?.Set("mc_adrenaline", 1.1f, Pct(s.power, 100f), 0f, .5f);
                        break;
                    case KHealAura:
                        {
                            // Includes this unit. Each ally heals Strength percent of its own max,
                            // capped at 5, per second. At 2% a 500-health ally gains 2.5 per
                            // quarter-second tick.
                            float r2 = s.radius * s.radius;
                            foreach (Unit u in MC_SceneCache.Units())
                            {
                                global::DataHandler h = u != null ? u.data : null;
                                if (h == null || h.Dead || h.team != data.team || h.mainRig == null || h.health >= h.maxHealth) continue;
                                if ((h.mainRig.position - data.mainRig.position).sqrMagnitude > r2) continue;
                                // Writes health directly rather than through MC_PFx.Heal.
                                h.health = Mathf.Min(h.maxHealth, h.health + h.maxHealth * Pct(s.power, 5f) * dt);
                            }
                            break;
                        }
                }
            SigTick(dt);

            // The callback is static; registering once is enough.
            if (!pass3Hooked)
            {
                pass3Hooked = true;
                MC_Hooks.GuardedBy += Guarded3;
            }
        }

        private static void Guarded3(global::DataHandler defender, Unit attacker, bool parry)
        {
            // GuardedBy fires for blocks and parries on any unit. Units without a Counter slot
            // return inside Pass3Counter.
            MC_Passives me = defender != null ? For(defender.unit) : null;
            // ReferenceEquals bypasses Unity's overloaded null check; this only tests for a
            // missing component.
            if (ReferenceEquals(me, null)) return;
            me.Pass3Counter(attacker);
        }

        /// <summary>
        /// Counter, reached from Guarded3 and from Dodged, so dodges, blocks and parries all feed
        /// it.
        /// </summary>
        private void Pass3Counter(Unit by)
        {
            Slot s = Get(KCounter);
            if (s == null || procing || data == null || data.Dead || Time.time < counterReady) return;
            // The cooldown is at least 1 s and starts before the mode is chosen.
            counterReady = Time.time + Mathf.Max(1f, s.cooldown);
            // Mode 1 fires ability slot value2, rounded and kept within 1 to 32, through
            // MC_UnitPowers instead of striking.
            if (s.mode == 1)
            {
                int slot = Mathf.Clamp(Mathf.RoundToInt(s.value2), 1, 32);
                MC_UnitPowers p = unit.GetComponent<MC_UnitPowers>();
                if (p != null) { Look(data, s.colour, "COUNTER"); p.TryFire(slot); }
                return;
            }
            global::DataHandler foe = by != null ? by.data : null;
            // A strike needs the foe within 4 m, which is 16 squared.
            if (!Enemy(foe) || foe.mainRig == null || (foe.mainRig.position - data.mainRig.position).sqrMagnitude > 16f) return;
            Vector3 dir = MC_AnimeKit.Flat(foe.mainRig.position - data.mainRig.position);
            procing = true;
            // Damage is Strength, 30 when 0, capped at 2000.
            try { MC_PFx.Damage(foe, Mathf.Clamp(s.power > 0f ? s.power : 30f, 0f, 2000f), dir, unit); }
            finally { procing = false; }
            MC_TimedBuff.For(foe)?.Set("mc_stun", .3f, -.5f, 0f, .4f);
            MC_UnitOps.Impulse(foe, dir * 4f + Vector3.up * 1.5f);
            MC_FxPlus.Streaks(Vector3.Lerp(data.mainRig.position, foe.mainRig.position, 0.6f), s.colour, 10, 7f, .2f, .06f, 0f);
            Look(data, s.colour, "COUNTER");
        }

        // ============================================================ CLAN KINDS

        private void ClanAttack(global::DataHandler victim, ref float damage)
        {
            Slot s = Get(KClan);
            if (s == null || victim == null || victim.mainRig == null || damage <= 0f) return;
            // A colour with zero alpha falls back to MC_ProjFx.Blue.
            Color c = s.colour.a > 0f ? s.colour : MC_ProjFx.Blue;
            // Brink added is Strength, 10 when 0, kept within 1 to 60.
            MC_Brink.For(victim).Add(Mathf.Clamp(s.power > 0f ? s.power : 10f, 1f, 60f), data, c);
            MC_ClanState.For(data, c).Add(4f);
            // The final damage is whatever MC_ClanHead.Safe returns for this victim.
            damage = MC_ClanHead.Safe(victim, damage, false);
        }

        private void ClanTick()
        {
            Slot s = Get(KClan);
            if (s == null || Time.time < nextClanAura) return;
            // The aura is refreshed twice a second with a 0.8 s buff, so it fades shortly after an
            // enemy leaves.
            nextClanAura = Time.time + 0.5f;
            Color c = s.colour.a > 0f ? s.colour : MC_ProjFx.Blue;
            MC_ClanState.For(data, c);
            // The slow is value2, 25 when 0, kept within 0 to 70. At 25 the buff gets 0.75 and
            // -0.125.
            float slow = Mathf.Clamp(s.value2 > 0f ? s.value2 : 25f, 0f, 70f) / 100f;
            // Range defaults to 6 m and is at least 2.
            float range = Mathf.Max(2f, s.radius > 0f ? s.radius : 6f);
            foreach (global::DataHandler h in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(h) || h.team == data.team) continue;
                if ((h.mainRig.position - data.mainRig.position).sqrMagnitude > range * range) continue;
                MC_TimedBuff.For(h)?.Set("mc_clan_aura", 1f - slow, -slow * 0.5f, 0f, 0.8f);
            }
        }

        private void NaoyaAttack(global::DataHandler victim, Unit damager, int kind, ref float damage)
        {
            Slot chain = Get(KChainMomentum);
            if (chain != null)
            {
                MC_NaoyaState ns = unit != null ? unit.GetComponent<MC_NaoyaState>() : null;
                // Chain Momentum adds Strength percent, capped at 40, per MC_NaoyaState stack.
                // Strength 10 at 3 stacks gives 1.3x.
                if (ns != null && ns.stacks > 0)
                    damage *= 1f + Mathf.Clamp(chain.power, 0f, 40f) / 100f * ns.stacks;
            }
            // Clan Authority's Brink and damage rule run between the two boosts.
            ClanAttack(victim, ref damage);
            Slot blood = Get(KBloodline);
            // Zenin Bloodline's boost applies during its 10 s.
            if (blood != null && Time.time < bloodUntil)
                damage *= 1f + Mathf.Clamp(blood.power, 0f, 300f) / 100f;
        }

        private bool NaoyaBlock(global::DataHandler d, Unit damager, int kind)
        {
            if (MC_DomainRules.SureHit) return false;
            Slot reflex = Get(KReflex);
            // Frame-Skip passes a hit during the window opened by being hurt, with Chance
            // defaulting to 40.
            if (reflex != null && Time.time < skipReflexUntil && Roll(reflex.chance > 0f ? reflex.chance : 40f))
            {
                // The skip visual is throttled to once per 0.4 s.
                if (Time.time >= nextReflexFx)
                {
                    nextReflexFx = Time.time + 0.4f;
                    MC_FloatText.Show(d.mainRig.transform, "SKIPPED", reflex.colour);
                    MC_ProjFx.Ghost(d.unit, d.mainRig.position, Quaternion.identity, UnityEngine.Random.insideUnitSphere * 0.15f,
                        Color.white, 0.2f, 0f, false, 14);
                }
                return true;
            }
            Slot plan = Get(KCounterPlan);
            // Counter-Plan dodges one melee or ranged hit per plan. Chance defaults to 100 and the
            // cooldown is at least 1 s.
            if (plan != null && (kind == 0 || kind == 1) && CanBlink && !counterPlanUsed)
            {
                MC_NaoyaState ns = d.unit.GetComponent<MC_NaoyaState>();
                if (ns != null && ns.planning && Roll(plan.chance > 0f ? plan.chance : 100f) && Ready(plan, 1f))
                {
                    counterPlanUsed = true;
                    MC_FloatText.Show(d.mainRig.transform, "COUNTER-PLAN", plan.colour);
                    Sidestep(plan.colour, damager);
                    return true;
                }
            }
            return false;
        }

        private void NaoyaAfter(global::DataHandler d, Unit damager, int kind, float lost)
        {
            Slot s = Get(KReflex);
            // Any hit that costs health opens the window, lasting value2 seconds (default 1.5,
            // kept within 0.3 to 6).
            if (s != null && lost > 0f)
                skipReflexUntil = Time.time + Mathf.Clamp(s.value2 > 0f ? s.value2 : 1.5f, 0.3f, 6f);
        }

        private void NaoyaTick(float dt)
        {
            ClanTick();
            MC_NaoyaState ns = unit.GetComponent<MC_NaoyaState>();
            bool planning = ns != null && ns.planning;
            // A plan that starts fresh re-arms Counter-Plan.
            if (planning && !wasPlanning) counterPlanUsed = false;
            wasPlanning = planning;
            Slot chain = Get(KChainMomentum);
            if (chain != null && ns != null && ns.stacks > 0)
                ns.holdUntil = Mathf.Max(ns.holdUntil, Time.time + Mathf.Clamp(chain.value2 > 0f ? chain.value2 : 4f, 1f, 12f));
            Slot blood = Get(KBloodline);
            if (blood == null) return;
            float hp = data.health / Mathf.Max(1f, data.maxHealth) * 100f;
            // The threshold defaults to 35 when value2 is under 5, and it fires once.
            if (!bloodUsed && hp <= (blood.value2 >= 5f ? blood.value2 : 35f))
            {
                bloodUsed = true;
                bloodUntil = Time.time + 10f;
                Color c = blood.colour;
                MC_FloatText.Show(data.mainRig.transform, "ZENIN BLOODLINE", c);
                MC_FxRework.Ring(data.mainRig.position, Vector3.up, c, 0.4f, 5f, 0.5f);
                MC_ProjFx.GhostHere(data, c, 0.6f, 0.2f, true);
                // Fills the acceleration stacks to their max.
                if (ns != null) ns.Add(ns.max);
            }
            // A 0.6 s buff refreshed each tick during the 10 s.
            if (Time.time < bloodUntil) MC_TimedBuff.For(data)?.Set("mc_zenin_blood", 1.3f, 0.35f, 0f, 0.6f);
        }

        // ============================================================ MORE KINDS

        /// <summary>Called when a unit's Sandevistan ends: arms Reflex Memory (58) and the Adrenaline Booster (59).</summary>
        public static void SandeEnded(global::DataHandler d)
        {
            MC_Passives me = d != null ? For(d.unit) : null;
            if (me == null) return;
            Slot reflex = me.Get(58);
            // Reflex Memory's window is value2 seconds, at least 0.5.
            if (reflex != null) me.reflexUntil = Time.time + Mathf.Max(0.5f, reflex.value2);
            // The Adrenaline Booster gets 3 s for its first hit.
            if (me.Get(59) != null) me.adrenalineUntil = Time.time + 3f;
        }

        /// <summary>Neural Dampener (60): the share its Strength cuts off a stagger.</summary>
        public static float StaggerCut(global::DataHandler d)
        {
            float power, value2;
            if (!Has(d, 60, out power, out value2)) return 0f;
            // Strength 40 returns 0.4; anything above 100 returns 1.
            return Mathf.Clamp01(power / 100f);
        }

        /// <summary>
        /// Blocks for kinds 52, 54 and 58, tried after the signature and clan blocks.
        /// </summary>
        private bool MoreBlock(global::DataHandler d, Unit damager, int kind)
        {
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 54:
                        {
                            // Adds 10 points per gear that MC_Luffy.GearOf reports. 20 with gear 2
                            // is 40.
                            float chance = s.chance + 10f * MC_Luffy.GearOf(d);
                            // Uses plain Ready, so a Cooldown of 0 lets the roll happen on each
                            // hit.
                            if ((kind == 0 || kind == 1) && !MC_DomainRules.SureHit && CanBlink && Roll(chance) && Ready(s))
                            {
                                MC_FloatText.Show(d.mainRig.transform, "SAW IT COMING", s.colour);
                                Sidestep(s.colour, damager);
                                return true;
                            }
                            break;
                        }
                    case 58:
                        // Reflex Memory dodges only inside the window that SandeEnded opens.
                        if (Time.time < reflexUntil && (kind == 0 || kind == 1) && !MC_DomainRules.SureHit && CanBlink && Roll(s.chance))
                        {
                            MC_FxPlus.GhostUnit(unit, Vector3.zero, new Color(0.3f, 1f, 0.45f, 0.5f), .3f);
                            Sidestep(new Color(0.3f, 1f, 0.45f), damager);
                            return true;
                        }
                        break;
                    case 52:
                        // Rubber body: some shots come straight back.
                        if (kind == 1 && !MC_DomainRules.SureHit && Roll(s.chance))
                        {
                            // The text is throttled through Fx. The shot is stopped whether or not
                            // it bounces.
                            if (Fx(.1f))
                            {
                                MC_FloatText.Show(d.mainRig.transform, "BOING", s.colour);
                                MC_FxPlus.Shockwave(d.mainRig.position, .2f, 1.2f, s.colour, .2f);
                            }
                            // The bounce-back deals a flat 20, at most every 0.3 s.
                            if (damager != null && damager.data != null && MC_PFx.Alive(damager.data) && Ready(s, .3f))
                            {
                                MC_PFx.Bolt(d.mainRig.position, damager.data.mainRig.position, new Color(1f, .9f, .7f), .05f, .25f);
                                Deal(damager.data, 20f, Vector3.up, d.unit);
                            }
                            return true;
                        }
                        break;
                }
            return false;
        }

        private void MoreDefend(global::DataHandler d, Unit damager, int kind, bool haki, ref float damage)
        {
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 52:
                        // Rubber Body cuts melee only, and Haki bypasses it.
                        if (kind == 0 && !haki) damage *= Cut(s.power);
                        break;
                    case 57:
                        if (!haki)
                        {
                            // The cyberware count is taken once per component.
                            if (chrome < 0) { UnitBlueprint ch = unit != null ? unit.unitBlueprint : null; chrome = ch != null ? MC_Cyber.Used(ch) : 0; }
                            // Strength times the count, capped at 40. 8 per piece with 3 pieces
                            // cuts 24%.
                            damage *= 1f - Mathf.Clamp(s.power * chrome, 0f, 40f) / 100f;
                        }
                        break;
                }
        }

        /// <summary>Will of D.: the first killing blow leaves it on 1 health, then it gets back up to
        /// Strength % of its health.</summary>
        private void LastStand(global::DataHandler d, ref float damage)
        {
            Slot s = Get(53);
            // Only a lethal hit, only once, and only through the first kind 53 slot.
            if (s == null || s.uses > 0 || d.health - damage > 0f) return;
            s.uses = 1;
            // Leaves 1 health.
            damage = Mathf.Max(0f, d.health - 1f);
            // standUntil blocks all hits for 0.8 s, covering the 0.6 s before the heal.
            standUntil = Time.time + .8f;
            StartCoroutine(StandBackUp(d, s));
        }

        private IEnumerator StandBackUp(global::DataHandler d, Slot s)
        {
            yield return new WaitForSeconds(.6f);
            // Skips the heal if the unit died meanwhile.
            if (d == null || d.Dead) yield break;
            // Heals Strength percent of max health, kept within 1 to 100.
            MC_PFx.Heal(d, d.maxHealth * Mathf.Clamp(s.power, 1f, 100f) / 100f);
            MC_StayUpright.For(d, 2f);
            MC_Banner.Show("WILL OF D.", s.colour);
            MC_WorldText.Show(d.mainRig.position + Vector3.up * 2.4f, "SHISHISHI... NOT YET!", Color.white,
                .8f, 1.8f, true, Vector3.zero);
            MC_FxPlus.Pillar(MC_PFx.Ground(d.mainRig.position), new Color(1f, .95f, .8f), 1f, 10f, 1f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), .4f, 6f, s.colour, .6f);
        }

        private void MoreAttack(global::DataHandler victim, Unit damager, int kind, ref float damage)
        {
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 59:
                        // The first hit in the window uses it up, multiplying by Strength kept
                        // within 1 to 10.
                        if (Time.time < adrenalineUntil)
                        {
                            adrenalineUntil = 0f;
                            damage *= Mathf.Clamp(s.power, 1f, 10f);
                            MC_CyberFx.GlitchText(victim.mainRig.position + Vector3.up * 1.8f, "ADRENALINE", MC_CyberKit.Cyan, .5f);
                        }
                        break;
                    case 61:
                        {
                            // Reads the damager's MC_Cyber: the full bonus while Psycho, otherwise
                            // the meter divided by 100.
                            MC_Cyber me = damager != null && damager.data != null ? damager.GetComponent<MC_Cyber>() : null;
                            if (me != null)
                            {
                                float f = me.Psycho ? 1f : Mathf.Clamp01(me.psycho / 100f);
                                // Strength 50 at a meter of 60 gives 1.3x.
                                damage *= 1f + s.power / 100f * f;
                            }
                            break;
                        }
                }
        }

        private static void MoreDied(global::DataHandler d, Unit damager)
        {
            MC_Passives me = For(damager);
            // The killer is the one healed. For(null) returns null, so a death with no damager
            // skips Meat Recovery.
            Slot meat = me != null ? me.Get(56) : null;     // Meat Recovery: heals the killer
            if (meat != null && MC_PFx.Alive(damager.data) && Roll(meat.chance))
            { MC_PFx.Heal(damager.data, damager.data.maxHealth * meat.power / 100f);
              MC_FloatText.Show(damager.data.mainRig.transform, "MEAT!", new Color(1f, .6f, .3f)); }
            MC_Passives o = For(d.unit);
            Slot cap = o != null ? o.Get(55) : null;     // Captain's Spirit: its crew fights harder
            // Captain's Spirit on the fallen unit buffs allies within twice its Radius for value2
            // seconds, at least 1.
            if (cap != null && d.mainRig != null)
                foreach (global::DataHandler h in MC_PFx.Units())
                    if (MC_PFx.Alive(h) && h != d && h.team == d.team
                        && (h.mainRig.position - d.mainRig.position).magnitude <= cap.radius * 2f)
                    {
                        MC_TimedBuff.For(h)?.Set("psv_captain_fallen", 1.2f, .5f, .1f, Mathf.Max(1f, cap.value2));
                        MC_FloatText.Show(h.mainRig.transform, "CAPTAIN!!", cap.colour);
                    }
        }

        private void MoreTick()
        {
            Slot s = Get(55);
            if (s == null) return;
            Vector3 at = data.mainRig.position;
            foreach (global::DataHandler h in MC_PFx.Units())
            {
                // Excludes this unit and other teams.
                if (!MC_PFx.Alive(h) || h == data || h.team != data.team) continue;
                if ((h.mainRig.position - at).magnitude > s.radius) continue;
                // A 0.4 s buff refreshed each tick, so it ends soon after an ally leaves the
                // radius.
                MC_TimedBuff.For(h)?.Set("psv_captain", 1.05f, Mathf.Clamp(s.power, 0f, 100f) / 100f, 0f, .4f);
            }
        }

        // ============================================================ PUBLIC

        /// <summary>Whether a unit's drafted passives amount to anything to run.</summary>
        public static bool Wants(UnitBlueprint bp)
        {
            // True as soon as one slot is enabled, whatever its kind.
            for (int i = 1; i <= Slots; i++)
                if (MC_UnitPowerStore.B(bp, "psv" + i + ".enabled")) return true;
            return false;
        }

        /// <summary>The unit's passive component, if it has one.</summary>
        public static MC_Passives For(Unit u) { return u != null ? u.GetComponent<MC_Passives>() : null; }

        /// <summary>The unit's passive component, added if it has none.</summary>
        private static MC_Passives Ensure(global::DataHandler d)
        {
            if (d == null || d.unit == null) return null;
            // Units with no drafted passives get an empty component when a temporary effect is
            // given, and Init still runs to set unit and data.
            MC_Passives p = d.unit.GetComponent<MC_Passives>();
            if (p == null)
            {
                p = d.unit.gameObject.AddComponent<MC_Passives>();
                p.Init(d.unit);
            }
            return p;
        }

        public void Init(Unit u)
        {
            unit = u;
            data = u.data;
            // Cleared first, so calling Init again rebuilds the slots instead of appending.
            slots.Clear();
            UnitBlueprint bp = u.unitBlueprint;
            for (int i = 1; i <= Slots && bp != null; i++)
            {
                string prefix = "psv" + i;
                if (!MC_UnitPowerStore.B(bp, prefix + ".enabled")) continue;
                // Disabled slots leave no gap, and the order follows psv1 to psv8.
                slots.Add(new Slot
                {
                    kind = Mathf.Clamp(MC_UnitPowerStore.I(bp, prefix + ".kind"), 0, Kinds.Length - 1),
                    power = MC_UnitPowerStore.F(bp, prefix + ".power"),
                    value2 = MC_UnitPowerStore.F(bp, prefix + ".value2"),
                    radius = Mathf.Max(.5f, MC_UnitPowerStore.F(bp, prefix + ".radius")),
                    chance = MC_UnitPowerStore.F(bp, prefix + ".chance"),
                    cooldown = Mathf.Max(0f, MC_UnitPowerStore.F(bp, prefix + ".cooldown")),
                    mode = MC_UnitPowerStore.I(bp, prefix + ".mode"),
                    colour = MC_PFx.ToColor(MC_UnitPowerStore.V(bp, prefix + ".colour"), 1f),
                });
            }
            Slot armor = Get(5);
            // Plates come from the first kind 5 slot's Strength, rounded and kept within 0 to 50.
            plates = armor != null ? Mathf.Clamp(Mathf.RoundToInt(armor.power), 0, 50) : 0;
            // A unit carrying a parry passive answers blocks through the teacher link when it is available.
            if (Get(1) != null && data != null)
            {
                // The source is registered once for all components, and teacherOn records whether
                // MC_TeacherLink.AddSource accepted it.
                if (!teacherAdded)
                {
                    teacherAdded = true;
                    // The method is private and found by name through reflection, so the string
                    // must stay equal to TeacherParry.
                    teacherOn = MC_TeacherLink.AddSource(typeof(MC_Passives).GetMethod("TeacherParry",
                        BindingFlags.Static | BindingFlags.NonPublic));
                }
                // Registers this unit's data with the link so its blocks reach TeacherParry.
                if (teacherOn) MC_TeacherLink.Watch(data);
            }
        }

        /// <summary>Teacher callback for a carried parry passive: what one block does. Runs on the
        /// defender; chance and cooldown come from the unit's own kind 1.</summary>
        private static Action<Unit> TeacherParry(global::DataHandler d, Unit attacker)
        {
            // Returns null when no parry happens, or an action the link runs with the attacker
            // once the block happens.
            MC_Passives me = d.unit.GetComponent<MC_Passives>();
            Slot s = me != null ? me.Get(1) : null;
            // With a 0.4 s floor, the cooldown starts only after the roll passes.
            if (s == null || !Roll(s.chance) || !me.Ready(s, 0.4f)) return null;
            return a =>
            {
                if (!MC_TraitsLink.ParryText(d, s.colour)) MC_FloatText.Show(d.mainRig.transform, "PARRY!", s.colour);
                if (a != null && a.data != null && MC_PFx.Alive(a.data))
                {
                    // Pushes the attacker 40 units along the flat direction away from the
                    // defender, then deals Strength as a proc.
                    MC_PFx.Push(a.data, MC_AnimeKit.Flat(a.data.mainRig.position - d.mainRig.position) * 40f);
                    Deal(a.data, s.power, Vector3.up, d.unit);
                }
            };
        }

        // ============================================================ LIFECYCLE

        private void OnEnable() { all.Add(this); }
        /// <summary>
        /// Removed on disable, so a disabled unit's auras stop reaching allies.
        /// </summary>
        private void OnDisable() { all.Remove(this); }

        private Slot Get(int kind)
        {
            // First slot of a kind wins.
            foreach (Slot s in slots) if (s.kind == kind) return s;
            return null;
        }

        /// <summary>Each slot's own cooldown, measured from when it last acted.</summary>
        private bool Ready(Slot s)
        {
            // Reads and sets the slot's timer in one call. A true result starts the cooldown,
            // which is why callers test it last.
            if (Time.time < s.ready) return false;
            s.ready = Time.time + s.cooldown;
            return true;
        }

        /// <summary>Same, but with a floor: a zero cooldown would fire every hit.</summary>
        private bool Ready(Slot s, float minGap)
        {
            if (Time.time < s.ready) return false;
            // A Cooldown of 0 with floor 0.4 waits 0.4.
            s.ready = Time.time + Mathf.Max(minGap, s.cooldown);
            return true;
        }

        /// <summary>At most one effect burst per gap.</summary>
        private bool Fx(float gap = .1f)
        {
            // A single nextFx covers all kinds on this unit.
            if (Time.time < nextFx) return false;
            nextFx = Time.time + gap;
            return true;
        }

        private bool CanBlink { get { return Time.time >= blinkReady; } }

        /// <summary>
        /// Every dodge path ends here. The 0.25 s ignore window for the same attacker covers
        /// multi-hit swings, and Counter gets its chance.
        /// </summary>
        private void Dodged(Unit by) { dodgeUntil = Time.time + .25f; dodgeBy = by; blinkReady = Time.time + .4f; Pass3Counter(by); }

        /// <summary>
        /// Cut(30) is 0.7. Cut(95) is clamped to 90 and gives 0.1.
        /// </summary>
        private static float Cut(float percent) { return 1f - Mathf.Clamp(percent, 0f, MaxCut) / 100f; }

        /// <summary>
        /// A percent of 0 or less never passes.
        /// </summary>
        private static bool Roll(float percent) { return UnityEngine.Random.value * 100f < percent; }

        private bool Haki { get { return Get(30) != null || Time.time < hakiUntil; } }

        public static void GiveDodges(global::DataHandler d, int count, float seconds, Color colour)
        {
            MC_Passives me = Ensure(d);
            if (me == null) return;
            // Replaces any remaining count rather than adding to it.
            me.tempDodges = count;
            me.tempDodgeUntil = Time.time + seconds;
            me.tempDodgeColour = colour;
        }

        public static void GiveHaki(global::DataHandler d, float seconds)
        {
            MC_Passives me = Ensure(d);
            if (me != null) me.hakiUntil = Time.time + seconds;
        }

        /// <summary>
        /// Reports the first slot of that kind. Both outputs are 0 when the unit has none.
        /// </summary>
        public static bool Has(global::DataHandler d, int kind, out float power, out float value2)
        {
            power = 0f;
            value2 = 0f;
            MC_Passives me = d != null ? For(d.unit) : null;
            Slot s = me != null ? me.Get(kind) : null;
            if (s == null) return false;
            power = s.power;
            value2 = s.value2;
            return true;
        }

        public static void GiveCamoCrit(global::DataHandler d, float seconds, float mult)
        {
            MC_Passives me = Ensure(d);
            if (me == null) return;
            me.camoUntil = Time.time + seconds;
            me.camoMult = mult;
        }

        public static void GiveReflect(global::DataHandler d, float seconds, float radius, Color colour)
        {
            MC_Passives me = Ensure(d);
            if (me == null) return;
            me.reflectUntil = Time.time + seconds;
            me.reflectRadius = radius;
            me.reflectColour = colour;
        }

        /// <summary>Damage from a passive itself, tagged so it does not trigger passives again.</summary>
        private static void Deal(global::DataHandler d, float amount, Vector3 dir, Unit by)
        {
            if (!MC_PFx.Alive(d) || amount <= 0f) return;
            // Saved and restored, so a Deal nested inside another proc leaves procing set for the
            // outer one.
            bool was = procing;
            procing = true;
            try { MC_PFx.Damage(d, amount, dir, by); }
            finally { procing = was; }
        }

        // ============================================================ HIT HOOKS

        public static void Attack(global::DataHandler victim, Unit damager, int kind, ref float damage)
        {
            // Passive damage never boosts itself, and a hit needs both sides.
            if (procing || damager == null || victim == null) return;
            MC_Passives me = For(damager);
            // The camo crit works even without slots and is used up by the first hit.
            if (me != null && Time.time < me.camoUntil)
            {
                me.camoUntil = 0f;
                damage *= Mathf.Max(1f, me.camoMult);
                MC_CyberFx.GlitchText(victim.mainRig.position + Vector3.up * 1.8f, "CRIT", MC_CyberKit.Pink, 0.5f);
            }
            if (me == null || me.slots.Count == 0) return;
            // The pass multipliers run first, then the catalog kinds in slot order, so Executioner
            // sees the already boosted damage.
            me.MoreAttack(victim, damager, kind, ref damage);
            me.Pass2Attack(victim, damager, kind, ref damage);
            me.Pass3Attack(victim, damager, kind, ref damage);
            me.NaoyaAttack(victim, damager, kind, ref damage);
            foreach (Slot s in me.slots)
                switch (s.kind)
                {
                    case 19:
                        // Strength is a multiplier kept within 1 to 10.
                        if (Roll(s.chance))
                        {
                            damage *= Mathf.Clamp(s.power, 1f, 10f);
                            // Text falls back when the Fx throttle is closed or when CritLook
                            // draws nothing.
                            if (!me.Fx(0.1f) || !MC_TraitsLink.CritLook(victim, damager, s.colour))
                                MC_FloatText.Show(victim.mainRig.transform, "CRIT!", s.colour);
                        }
                        break;
                    case 20:
                        {
                            // Executes only when the hit would leave the victim alive at or below
                            // Strength percent of max, capped at 50. At 1000 max and 15, a hit
                            // leaving 150 or less kills.
                            float line = victim.maxHealth * Mathf.Clamp(s.power, 0f, 50f) / 100f;
                            if (s.power > 0f && victim.health - damage > 0f && victim.health - damage <= line)
                            {
                                // The overkill margin makes the hit lethal after later reductions.
                                damage = victim.health + 9999f;
                                MC_FloatText.Show(victim.mainRig.transform, "EXECUTED", s.colour);
                            }
                            break;
                        }
                    case 26:
                        if (victim.unit != null && damager.data != null) damage *= me.Pass2Hunter(s, victim, damager.data);
                        break;
                    case 27:
                        // Once per victim for this component's life, multiplying by 1 to 10.
                        if (victim.unit != null && me.struck.Add(victim.unit)) damage *= Mathf.Clamp(s.power, 1f, 10f);
                        break;
                    case 28:
                        if (victim.unit != null)
                        {
                            float bonus;
                            // The bonus is read before it grows, so the first hit gets none. At
                            // Strength 10 and value2 30, hits deal 1x, 1.1x, 1.2x, 1.3x, then stay
                            // at 1.3x.
                            me.broken.TryGetValue(victim.unit, out bonus);
                            damage *= 1f + bonus / 100f;
                            me.broken[victim.unit] = Mathf.Min(bonus + s.power, Mathf.Max(s.power, s.value2));
                        }
                        break;
                }
        }

        /// <summary>Runs before a hit lands; true when the hit is stopped entirely.</summary>
        public static bool Defend(global::DataHandler d, Unit damager, int kind, ref float damage)
        {
            // With no rig no passives apply and the hit goes ahead.
            if (d == null || d.unit == null || d.mainRig == null) return false;
            MC_Passives attacker = For(damager);
            // Haki is decided from the attacker's component.
            bool haki = attacker != null && attacker.Haki;
            MC_Passives me = For(d.unit);
            // The defender's own blocks and reductions come first; a block returns before any ally
            // aura runs.
            if (me != null && me.OwnDefend(d, damager, kind, haki, ref damage)) return true;
            // Anti-Magic Aura comes from allies only. The strongest in range wins, capped at 90.
            if (kind == 2)
            {
                float aura = 0f;
                foreach (MC_Passives o in all)
                {
                    Slot s = o != null && o.data != null && o.data != d && o.data.team == d.team ? o.Get(15) : null;
                    if (s == null || !MC_PFx.Alive(o.data)) continue;
                    if ((o.data.mainRig.position - d.mainRig.position).magnitude <= s.radius)
                        aura = Mathf.Max(aura, Mathf.Clamp(s.power, 0f, MaxCut));
                }
                damage *= 1f - aura / 100f;
            }
            Pass3Bulwark(d, ref damage);
            // Guardian Link: each linked ally in range takes Strength percent of what remains, in
            // turn, so two links at 50% leave 25 of 100.
            if (!procing && damage > 0f)
                foreach (MC_Passives o in all)
                {
                    Slot s = o != null && o.data != null && o.data != d && o.data.team == d.team ? o.Get(11) : null;
                    if (s == null || !MC_PFx.Alive(o.data)) continue;
                    if ((o.data.mainRig.position - d.mainRig.position).magnitude > s.radius) continue;
                    float share = damage * Mathf.Clamp01(s.power / 100f);
                    damage -= share;
                    if (o.Fx(0.15f)) MC_PFx.Bolt(d.mainRig.position, o.data.mainRig.position, s.colour, 0.05f, 0.2f);
                    // Dealt as a proc credited to the original damager.
                    Deal(o.data, share, Vector3.up, damager);
                }
            // Units without a component end here.
            if (me == null) return damage <= 0f;
            Slot cap = me.Get(3);
            // The Damage Cap allows at least 5% of max health per hit. Strength 20 on 1000 max
            // caps at 200, and Haki ignores it.
            if (cap != null && !haki) damage = Mathf.Min(damage, d.maxHealth * Mathf.Max(5f, cap.power) / 100f);
            // Will of D., then Mana and Last Stand, then the pass 3 and signature multipliers, in
            // that order.
            me.LastStand(d, ref damage);
            me.Pass2Final(d, ref damage);
            me.Pass3Defend(d, damager, kind, ref damage);
            // True when nothing is left; the caller treats that as a stopped hit.
            return damage <= 0f;
        }

        /// <summary>
        /// The defender's own blocks and reductions. Blocks are tried from the strongest guarantees
        /// down, and reductions run only if nothing blocked.
        /// </summary>
        private bool OwnDefend(global::DataHandler d, Unit damager, int kind, bool haki, ref float damage)
        {
            // standUntil stops everything, sure hits included.
            if (Time.time < standUntil) return true;
            bool sure = MC_DomainRules.SureHit;
            // Follow-up hits from an attacker just dodged are ignored.
            if (!sure && damager != null && damager == dodgeBy && Time.time < dodgeUntil) return true;
            if (Pass2Block(d, damager, kind, damage)) return true;
            if (SigBlock(d, damager, kind)) return true;
            if (NaoyaBlock(d, damager, kind)) return true;
            // A big hit is at least 2% of max health and not a bleed or burn tick; 10 on 400 max
            // counts.
            bool big = !ticking && damage >= Mathf.Max(1f, d.maxHealth * 0.02f);
            if (big && shieldRocks.Count > 0)
            {
                // The last rock is spent and burst.
                GameObject rock = shieldRocks[shieldRocks.Count - 1];
                shieldRocks.RemoveAt(shieldRocks.Count - 1);
                if (rock != null)
                {
                    MC_Rocks.Burst(rock.transform.position, 5, 5f, 0.18f);
                    Destroy(rock);
                }
                MC_FloatText.Show(d.mainRig.transform, "BLOCKED", new Color(0.8f, 0.85f, 1f));
                return true;
            }
            // Temporary dodges need the window, no sure hit and no recent blink.
            if (tempDodges > 0 && Time.time < tempDodgeUntil && !sure && CanBlink)
            {
                tempDodges--;
                Sidestep(tempDodgeColour, damager);
                return true;
            }
            if (MoreBlock(d, damager, kind)) return true;
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 1:
                        // Skipped when the teacher link handles parries, so a block is never
                        // parried twice.
                        if (!teacherOn && kind == 0 && damager != null && Roll(s.chance) && Ready(s, 0.4f))
                        {
                            MC_FloatText.Show(d.mainRig.transform, "PARRY!", s.colour);
                            MC_MeleeFx.Play(0, d.mainRig.position, Vector3.up, s.colour, 1f);
                            if (damager.data != null && MC_PFx.Alive(damager.data))
                            {
                                MC_PFx.Push(damager.data, MC_AnimeKit.Flat(damager.data.mainRig.position - d.mainRig.position) * 40f);
                                Deal(damager.data, s.power, Vector3.up, d.unit);
                            }
                            return true;
                        }
                        break;
                    case 2:
                        // Bullet Dodge uses the plain cooldown.
                        if (kind == 1 && !sure && CanBlink && Roll(s.chance) && Ready(s))
                        {
                            Sidestep(s.colour, damager);
                            return true;
                        }
                        break;
                    case 17:
                        if (kind == 0 && !sure && CanBlink && damager != null && damager.data != null && MC_PFx.Alive(damager.data)
                            && Roll(s.chance) && Ready(s, 1f))
                        {
                            global::DataHandler foe = damager.data;
                            // Godspeed teleports 1.3 m behind the attacker's facing and strikes
                            // with lightning.
                            Vector3 behind = foe.mainRig.position - MC_AnimeKit.Flat(foe.mainRig.transform.forward) * 1.3f;
                            MC_PFx.Bolt(d.mainRig.position, behind, s.colour, 0.08f, 0.25f);
                            MC_UnitOps.Teleport(d, behind - d.mainRig.position);
                            MC_PFx.Bolt(behind + Vector3.up * 3f, foe.mainRig.position, s.colour, 0.1f, 0.3f);
                            Deal(foe, s.power, Vector3.up, d.unit);
                            MC_FloatText.Show(d.mainRig.transform, "GODSPEED", s.colour);
                            Dodged(damager);
                            return true;
                        }
                        break;
                    case 5:
                        // Plates stop big hits only.
                        if (big && plates > 0)
                        {
                            plates--;
                            MC_FloatText.Show(d.mainRig.transform, "PLATE " + plates, s.colour);
                            MC_Vfx.Burst(d.mainRig.position, s.colour, 25, 6f, 0.25f, 0.5f, 0.3f, 0.2f);
                            return true;
                        }
                        break;
                    case 46:
                        // Kerenzikov's cooldown floor is 3 s.
                        if ((kind == 0 || kind == 1) && !sure && CanBlink && Roll(s.chance) && Ready(s, 3f))
                        {
                            MC_CyberKit.Kerenzikov(d, s.power, 6f, d.unit);
                            Dodged(damager);
                            return true;
                        }
                        break;
                    case 13:
                        // Logia has no cooldown; Haki and sure hits bypass it.
                        if (!haki && !sure && (kind == 0 || kind == 1) && Roll(s.chance))
                        {
                            if (Fx(0.1f)) MC_Vfx.Burst(d.mainRig.position, s.colour, 20, 3f, 0.3f, 0.5f, 0.3f, 0.2f);
                            return true;
                        }
                        break;
                }
            // The reductions multiply together.
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 7:
                        if (!haki) damage *= Cut(s.power);
                        break;
                    case 9:
                        // Magic Null sets kind 2 to 0 and multiplies other kinds by Strength, kept
                        // within 1 to 3.
                        if (!haki) damage *= kind == 2 ? 0f : Mathf.Clamp(s.power, 1f, 3f);
                        break;
                    case 10:
                        // Standing still means rig speed under 0.7.
                        if (!haki && d.mainRig != null && d.mainRig.velocity.magnitude < 0.7f) damage *= Cut(s.power);
                        break;
                    case 12:
                        // Infinity cuts melee only.
                        if (!haki && kind == 0 && !sure) damage *= Cut(s.power);
                        break;
                    case 14:
                        // Heavenly Restriction ignores Haki.
                        if (kind == 2) damage *= Cut(s.power);
                        break;
                    case 51:
                        // Plating starts at Strength, capped at 90, then drops 2 per hit.
                        if (plating < 0f) plating = Mathf.Clamp(s.power, 0f, MaxCut);
                        damage *= 1f - plating / 100f;
                        plating = Mathf.Max(0f, plating - 2f);   // 2% per hit taken
                        break;
                }
            MoreDefend(d, damager, kind, haki, ref damage);
            return false;
        }

        private void Sidestep(Color colour, Unit by)
        {
            // 2 m to the left or right of facing, chosen at random.
            float side = UnityEngine.Random.value < 0.5f ? -2f : 2f;
            Vector3 step = Vector3.Cross(Vector3.up, MC_AnimeKit.Flat(data.mainRig.transform.forward)) * side;
            MC_PFx.Pulse(MC_PFx.Ground(data.mainRig.position), 1f, 0.2f, colour, 0.08f, 0.4f);
            MC_UnitOps.Teleport(data, step);
            MC_FloatText.ShowDodge(data.mainRig.transform, colour, side);
            Dodged(by);
        }

        /// <summary>Runs once a hit has been measured.</summary>
        public static void AfterHit(global::DataHandler d, Unit damager, int kind, float lost)
        {
            // Pass 2, pass 3 and clan reactions run before the base on-hit kinds.
            Pass2After(d, damager, kind, lost);
            Pass3After(d, damager, kind, lost);
            MC_Passives me = d != null ? For(d.unit) : null;
            me?.NaoyaAfter(d, damager, kind, lost);
            if (me != null)
            {
                // lastHit feeds Regeneration's delay and the signature regeneration.
                me.lastHit = Time.time;
                // Anchor's speed is sampled at the first hit of a new window: current flat speed
                // plus 0.5, at least 3.
                if (Time.time > me.anchorUntil && d.mainRig != null)
                {
                    Vector3 v = d.mainRig.velocity;
                    v.y = 0f;
                    me.anchorSpeed = Mathf.Max(3f, v.magnitude + 0.5f);
                }
                me.anchorUntil = Time.time + 0.5f;
                foreach (Slot s in me.slots)
                {
                    // Thorns answers melee only and not procs.
                    if (s.kind == 4 && kind == 0 && damager != null && damager.data != null && !procing)
                        me.Pass2Thorns(s, d, damager.data, lost);
                    else if (s.kind == 34)
                        MC_TimedBuff.For(d)?.Set("psv_swift", 1f + s.power / 100f, 0f, 0f, Mathf.Max(0.3f, s.value2));
                }
            }
            // Attacker effects are skipped for procs.
            if (procing || damager == null || d == null) return;
            MC_Passives o = For(damager);
            if (o == null || o.slots.Count == 0 || damager.data == null) return;
            foreach (Slot s in o.slots)
                switch (s.kind)
                {
                    case 18:
                        o.Pass2Vampiric(s, d, damager.data, lost);
                        break;
                    case 21:
                    case 22:
                        // DoT lasts value2 seconds, at least 0.5; kind 22 is fire.
                        if (MC_PFx.Alive(d) && s.power > 0f) o.StartDot(d, s.power, Mathf.Max(0.5f, s.value2), s.kind == 22);
                        break;
                    case 23:
                        {
                            // Chain Hit strikes the nearest other enemy within Radius for Strength
                            // percent of the health lost. 60 lost at 50 jumps 30.
                            global::DataHandler next = o.NearestFoe(d.mainRig.position, s.radius, d);
                            if (next != null)
                            {
                                if (o.Fx(0.12f)) MC_PFx.Bolt(d.mainRig.position, next.mainRig.position, s.colour, 0.06f, 0.2f);
                                Deal(next, lost * s.power / 100f, Vector3.up, damager);
                            }
                            break;
                        }
                    case 24:
                        // Splash hits each unit MC_PQ.Within returns around the victim, except the
                        // victim.
                        foreach (global::DataHandler h in MC_PQ.Within(d.mainRig.position, s.radius, true, damager.data.team, false))
                            if (h != d) Deal(h, lost * s.power / 100f, MC_AnimeKit.Flat(h.mainRig.position - d.mainRig.position), damager);
                        break;
                    case 29:
                        // Explosive Hits rolls Chance with a 0.3 s cooldown floor.
                        if (Roll(s.chance) && o.Ready(s, 0.3f))
                        {
                            MC_Fx3.Fireball(d.mainRig.position, s.radius * 0.5f, s.colour);
                            foreach (global::DataHandler h in MC_PQ.Within(d.mainRig.position, s.radius, true, damager.data.team, false))
                                Deal(h, s.power, MC_AnimeKit.Flat(h.mainRig.position - d.mainRig.position) + Vector3.up, damager);
                        }
                        break;
                }
        }

        /// <summary>Bleed and Burn: bool = fire.</summary>
        private void StartDot(global::DataHandler d, float dps, float seconds, bool fire)
        {
            Dictionary<global::DataHandler, DotState> map = fire ? burns : bleeds;
            DotState state;
            if (!map.TryGetValue(d, out state))
            {
                state = new DotState();
                map[d] = state;
            }
            // A running state whose end passed over 1 s ago is treated as stale and restarted.
            bool stale = state.running && Time.time > state.end + 1f;
            // Repeat hits extend the end time; the first coroutine keeps its own dps.
            state.end = Mathf.Max(state.end, Time.time + seconds);
            if (!state.running || stale)
            {
                state.running = true;
                // The coroutine runs on this component and stops if it is destroyed.
                StartCoroutine(Dot(d, dps, fire, state));
            }
        }

        private IEnumerator Dot(global::DataHandler d, float dps, bool fire, DotState state)
        {
            // Every 0.5 s it deals half the dps, so the rate per second holds.
            while (Time.time < state.end && MC_PFx.Alive(d) && Active)
            {
                ticking = true;
                try { Deal(d, dps * 0.5f, Vector3.up, unit); }
                finally { ticking = false; }
                if (MC_PFx.Alive(d))
                    MC_Vfx.Burst(d.mainRig.position, fire ? new Color(1f, 0.5f, 0.1f) : new Color(0.7f, 0f, 0.05f), 4, 2f, 0.12f, 0.4f, 0.3f, 0.2f);
                yield return new WaitForSeconds(0.5f);
            }
            // Removes the entry once finished.
            state.running = false;
            (fire ? burns : bleeds).Remove(d);
        }

        /// <summary>Nearest enemy to a point within r, skipping one.</summary>
        private global::DataHandler NearestFoe(Vector3 at, float r, global::DataHandler skip)
        {
            // Uses plain distance, with bd starting at r.
            global::DataHandler best = null; float bd = r;
            foreach (global::DataHandler h in MC_PQ.Within(at, r, true, data.team, false))
            {
                float d = (h.mainRig.position - at).magnitude;
                if (h != skip && d < bd) { bd = d; best = h; }
            }
            return best;
        }

        public static void Died(global::DataHandler d, Unit damager)
        {
            if (d == null) return;
            MC_Passives me = For(d.unit);
            // The dying unit's own death effects run first.
            if (me != null) me.OwnDeath();
            MoreDied(d, damager);
            Pass2Died(d, damager);
            SigDied(d, damager);
            MC_Passives killer = For(damager);
            if (killer != null && damager.data != null)
                foreach (Slot s in killer.slots)
                {
                    // Bloodlust stacks are capped by value2, rounded, at least 1.
                    if (s.kind == 25)
                        killer.stacks = Mathf.Min(killer.stacks + 1, Mathf.Max(1, Mathf.RoundToInt(s.value2)));
                    else if (s.kind == 36 && s.power > 0f)
                    {
                        // Growth compounds from the target scale, capped at 3. At 20%, scale 1
                        // grows to 1.2, then 1.44.
                        float scale = killer.growTo > 0f ? killer.growTo : damager.transform.localScale.x;
                        if (scale < 3f)
                        {
                            killer.growTo = Mathf.Min(3f, scale * (1f + s.power / 100f));
                            killer.growKills++;
                            // Each kill adds its own lasting buff key, so they stack.
                            MC_TimedBuff.For(damager.data)?.Set("psv_growth_" + killer.growKills, 1f, s.power / 100f, 0f, 9999f);
                        }
                    }
                }
            if (d.mainRig == null) return;
            foreach (MC_Passives o in all)
            {
                // Brother's Bond: allies of the fallen unit within Radius.
                Slot s = o != null && o.data != null && o.data != d && o.data.team == d.team ? o.Get(42) : null;
                if (s == null || !MC_PFx.Alive(o.data)) continue;
                if ((o.data.mainRig.position - d.mainRig.position).magnitude > s.radius) continue;
                MC_MobRage.Bump(o.data, true);
                MC_PFx.Bolt(d.mainRig.position, o.data.mainRig.position, MC_MobRage.Red, 0.08f, 0.4f);
            }
            foreach (MC_Passives o in all)
            {
                // Soul Harvest counts deaths of any team within Radius.
                Slot s = o != null && o.data != null && o.data != d ? o.Get(37) : null;
                if (s == null || !MC_PFx.Alive(o.data)) continue;
                if ((o.data.mainRig.position - d.mainRig.position).magnitude > s.radius) continue;
                o.harvest = Mathf.Min(o.harvest + 1, Mathf.Max(1, Mathf.RoundToInt(s.value2)));
                MC_PFx.Bolt(d.mainRig.position, o.data.mainRig.position, s.colour, 0.05f, 0.3f);
            }
        }

        private void OwnDeath()
        {
            // Falls back to the transform position when there is no rig.
            Vector3 at = data.mainRig != null ? data.mainRig.position : transform.position;
            DropRocks();
            // One revive per death: whichever of 47 and 6 comes first in slot order.
            bool revived = false;
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 47:
                        if (!heartUsed && !revived)
                        {
                            heartUsed = true;
                            revived = true;
                            Team heartTeam = data.team;
                            Unit heartUnit = unit;
                            // The revive comes after 0.8 s, provided the fight is still running.
                            MC_PQ.Later(0.8f, () =>
                            {
                                if (Active && heartUnit != null && MC_BodySnapshot.ReviveInPlace(heartUnit, heartTeam, 1f))
                                {
                                    MC_CyberFx.GlitchText(at + Vector3.up * 2f, "SECOND HEART", MC_CyberKit.Cyan, 0.7f);
                                    MC_CyberFx.Glitch(0.3f, 0.8f);
                                }
                            });
                        }
                        break;
                    case 6:
                        if (!undyingUsed && !revived)
                        {
                            undyingUsed = true;
                            revived = true;
                            Team team = data.team;
                            // Undying's health fraction comes from Strength, kept within 1 to 100.
                            float hp = Mathf.Clamp(s.power, 1f, 100f) / 100f;
                            float burst = s.value2;
                            Color col = s.colour;
                            Unit u = unit;
                            MC_PQ.Later(1f, () =>
                            {
                                if (Active && u != null && MC_BodySnapshot.ReviveInPlace(u, team, hp))
                                {
                                    MC_Banner.Show("UNDYING", col);
                                    MC_Vfx.Flash(at, col, 10f, 6f, 0.4f);
                                    // The burst hits within 5 m when value2 is above 0.
                                    if (burst > 0f)
                                    {
                                        MC_Fx3.Fireball(at, 3f, new Color(1f, 0.5f, 0.1f));
                                        foreach (global::DataHandler h in MC_PQ.Within(at, 5f, true, team, false))
                                            Deal(h, burst, MC_AnimeKit.Flat(h.mainRig.position - at) + Vector3.up, u);
                                    }
                                }
                            });
                        }
                        break;
                    case 32:
                        foreach (global::DataHandler ally in MC_PQ.Within(at, s.radius, true, data.team, true))
                            MC_TimedBuff.For(ally)?.Set("psv_panic", 0.6f, -0.4f, 0f, Mathf.Max(0.5f, s.value2));
                        break;
                    case 33:
                        // Martyr heals a flat Strength amount.
                        foreach (global::DataHandler ally in MC_PQ.Within(at, s.radius, true, data.team, true))
                            MC_PFx.Heal(ally, s.power);
                        MC_PFx.Pulse(MC_PFx.Ground(at), 0.3f, s.radius, s.colour, 0.2f, 0.6f);
                        break;
                    case 38:
                        Pass2DeathBomb(s, at);
                        break;
                }
        }

        private void Update()
        {
            // When out of a fight or dead, rings and rocks are cleared and nothing else runs.
            if (unit == null || data == null || data.Dead || data.mainRig == null || !Active)
            {
                Pass2Idle();
                if (shieldRocks.Count > 0) DropRocks();
                return;
            }
            // Prunes every 2 s.
            if (Time.time >= nextPrune)
            {
                nextPrune = Time.time + 2f;
                Prune();
            }
            // Reflect works without slots.
            if (Time.time < reflectUntil) Reflect();
            DebrisShield();
            if (slots.Count == 0) return;
            Grow();
            Shots();
            Pass2Frame();
            // Tick work runs every 0.25 s; dt is the real gap, capped at 1 s.
            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.25f;
            float dt = lastTick < 0f ? 0.25f : Mathf.Clamp(Time.time - lastTick, 0f, 1f);
            lastTick = Time.time;
            MoreTick();
            Pass2Tick(dt);
            Pass3Tick(dt);
            NaoyaTick(dt);
            Vector3 at = data.mainRig.position;
            foreach (Slot s in slots)
                switch (s.kind)
                {
                    case 7:
                        // Iron Skin's slowing buff is refreshed each tick.
                        MC_TimedBuff.For(data)?.Set("psv_stone", 0.85f, 0f, 0f, 0.5f);
                        break;
                    case 14:
                        MC_TimedBuff.For(data)?.Set("psv_heavenly", 1.3f, 0.3f, 0f, 0.5f);
                        break;
                    case 16:
                        if (Time.time > lastHit + Mathf.Max(1f, s.value2))
                            MC_PFx.Heal(data, data.maxHealth * Mathf.Clamp(s.power, 0f, 20f) / 100f * dt);
                        break;
                    case 25:
                        if (stacks > 0)
                            MC_TimedBuff.For(data)?.Set("psv_bloodlust", 1f + stacks * s.power / 300f, stacks * s.power / 100f, 0f, 0.5f);
                        break;
                    case 37:
                        if (harvest > 0)
                            MC_TimedBuff.For(data)?.Set("psv_harvest", 1f + harvest * s.power / 300f, harvest * s.power / 100f, 0f, 0.5f);
                        break;
                    case 31:
                    case 32:
                        foreach (global::DataHandler ally in MC_PQ.Within(at, s.radius, true, data.team, true))
                            MC_TimedBuff.For(ally)?.Set("psv_banner", 1f + Mathf.Clamp(s.power, 0f, 100f) / 200f, Mathf.Clamp(s.power, 0f, 100f) / 100f, 0f, 0.5f);
                        break;
                    case 49:
                        // Biomonitor's floor is 20 s only when Cooldown is 0.
                        if (data.health < data.maxHealth * (s.value2 > 0f ? s.value2 : 30f) / 100f && Ready(s, s.cooldown > 0f ? 0f : 20f))
                        {
                            MC_PFx.Heal(data, data.maxHealth * s.power / 100f);
                            MC_CyberFx.GlitchText(data.mainRig.position + Vector3.up * 2f, "BIOMONITOR", new Color(0.4f, 1f, 0.5f), 0.5f);
                        }
                        break;
                    case 48:
                        SmartLink();
                        break;
                    case 35:
                        // Second Wind fires once below the threshold, default 30.
                        if (!secondWindUsed && data.health < data.maxHealth * (s.value2 > 0f ? s.value2 : 30f) / 100f)
                        {
                            secondWindUsed = true;
                            MC_PFx.Heal(data, data.maxHealth * s.power / 100f);
                            MC_FloatText.Show(data.mainRig.transform, "SECOND WIND", s.colour);
                            Pass2SecondWind(s);
                        }
                        break;
                }
        }

        private void Grow()
        {
            if (growTo <= 0f || unit == null) return;
            Transform t = unit.transform;
            float now = t.localScale.x;
            // Stops within 0.001 of the target.
            if (now <= 0.001f || now >= growTo - 0.001f) return;
            // Grows by 60% of the current scale per second, at least 0.2.
            float next = Mathf.MoveTowards(now, growTo, Mathf.Max(0.2f, now * 0.6f) * Time.deltaTime);
            // Scales all axes by the same ratio.
            t.localScale *= next / now;
        }

        private void Prune()
        {
            // liveShots is static; each component rebuilds it here.
            liveShots.Clear();
            foreach (MC_Shot m in MC_SceneCache.AllShots())
                if (m.Alive) liveShots.Add(m.Id);
            handledShots.IntersectWith(liveShots);
            smartShots.IntersectWith(liveShots);
            struck.RemoveWhere(x => x == null);
            Pass2Prune();
            List<Unit> gone = null;
            foreach (Unit u in broken.Keys)
                if (u == null) (gone ?? (gone = new List<Unit>())).Add(u);
            if (gone != null)
                foreach (Unit u in gone) broken.Remove(u);
        }

        /// <summary>Anchor (8): after a hit, velocity above what it had is taken off again.</summary>
        private void FixedUpdate()
        {
            Pass2Fixed();
            // Anchor applies only within half a second of a hit.
            if (Time.time > anchorUntil || data == null || data.Dead || data.allRigs == null || data.allRigs.AllRigs == null || Get(8) == null) return;
            // Mass-weighted average velocity over all rigs.
            Vector3 momentum = Vector3.zero;
            float mass = 0f;
            foreach (Rigidbody r in data.allRigs.AllRigs)
            {
                if (r == null) continue;
                momentum += r.velocity * r.mass;
                mass += r.mass;
            }
            if (mass <= 0f) return;
            Vector3 v = momentum / mass;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            Vector3 excess = Vector3.zero;
            // Flat speed 10 against anchorSpeed 4 removes 6 along the movement.
            if (flat.magnitude > anchorSpeed) excess = flat - flat.normalized * anchorSpeed;
            // Vertical speed above 2 is trimmed.
            if (v.y > 2f) excess.y = v.y - 2f;
            if (excess.sqrMagnitude < 0.0001f) return;
            Pass2Heavy(excess.magnitude);
            // The same excess comes off each rig, keeping relative limb motion.
            foreach (Rigidbody r in data.allRigs.AllRigs)
                if (r != null) r.velocity -= excess;
        }

        private void SmartLink()
        {
            foreach (MC_Shot m in MC_SceneCache.AllShots())
            {
                if (!m.Alive || smartShots.Contains(m.Id)) continue;
                global::TeamHolder holder = m.Holder;
                // Shots whose spawner shares this unit's root count as its own.
                if (holder == null || holder.spawner == null || holder.spawner.transform.root != unit.transform.root) continue;
                smartShots.Add(m.Id);
                StartCoroutine(Home(m));
            }
        }

        private IEnumerator Home(MC_Shot m)
        {
            float end = Time.time + 4f;
            float nextGlow = 0f;
            while (m.Alive && Time.time < end && Active)
            {
                global::DataHandler foe = NearestFoe(m.position, 30f, null);
                if (foe != null)
                {
                    Vector3 want = (foe.mainRig.position - m.position).normalized * m.speed;
                    // Turns at 4 radians a second toward the nearest enemy within 30 m, for up to
                    // 4 s.
                    m.velocity = Vector3.RotateTowards(m.velocity, want, 4f * Time.deltaTime, 0f);
                    if (Time.time >= nextGlow)
                    {
                        nextGlow = Time.time + 0.12f;
                        MC_FxPlus.Glow(m.position, MC_CyberKit.Cyan, 0.2f, 0.15f, false);
                    }
                }
                yield return null;
            }
        }

        private void Reflect()
        {
            Vector3 at = data.mainRig.position;
            foreach (MC_Shot m in MC_SceneCache.AllShots())
            {
                if (!m.Alive) continue;
                if ((m.position - at).magnitude > reflectRadius + m.Size || !handledShots.Add(m.Id) || m.IsFriendly(data.team)) continue;
                Unit shooter = m.Shooter;
                Vector3 p = m.position;
                // Aims back at the shooter, or 30 m straight out if it is gone.
                Vector3 back = shooter != null && shooter.data != null && shooter.data.mainRig != null
                    ? shooter.data.mainRig.position : p + (p - at).normalized * 30f;
                Vector3 dir = (back - p).normalized;
                m.Aim(back, m.ReturnSpeed(1.3f, 12f));
                m.SetOwner(data.team, unit.gameObject);
                if (Fx(0.08f))
                {
                    MC_FxRework.Ring(p, dir, reflectColour, 0.15f, 1.4f, 0.3f);
                    MC_MobKit.RainbowBolt(p, p + UnityEngine.Random.onUnitSphere, 0.05f);
                }
            }
        }

        /// <summary>Kind 45: rocks orbit the unit, each blocks a hit, and one is thrown every Second s.</summary>
        private void DebrisShield()
        {
            Slot s = Get(45);
            if (s == null) return;
            // Rock count from Strength, 1 to 16.
            int want = Mathf.Clamp(Mathf.RoundToInt(s.power), 1, 16);
            shieldRocks.RemoveAll(g => g == null);
            Vector3 at = data.mainRig.position;
            float every = Mathf.Max(1f, s.value2);
            // The first throw comes one interval after the shield starts.
            if (nextRockThrow <= 0f) nextRockThrow = Time.time + every;
            // One rock is added every 2.5 s until the count is full.
            if (shieldRocks.Count < want && Time.time >= nextRockRefill)
            {
                nextRockRefill = Time.time + 2.5f;
                shieldRocks.Add(MC_MobKit.Rock(MC_PFx.Ground(at) + Vector3.up * 0.3f, UnityEngine.Random.Range(0.25f, 0.45f), s.colour));
                MC_Feel.RaiseDebris(MC_PFx.Ground(at), 0.3f, 0.6f, 3);
            }
            for (int i = 0; i < shieldRocks.Count; i++)
            {
                // Evenly spaced at 90 degrees per second, 1.4 m out, bobbing up and down.
                float angle = Time.time * 90f + i * (360f / shieldRocks.Count);
                shieldRocks[i].transform.position = at + Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward * 1.4f
                    + Vector3.up * (0.3f + Mathf.Sin(Time.time * 2f + i) * 0.3f);
                shieldRocks[i].transform.Rotate(60f * Time.deltaTime, 90f * Time.deltaTime, 0f);
            }
            // No throws when value2 is 0.
            if (shieldRocks.Count > 0 && s.value2 > 0f && Time.time >= nextRockThrow)
            {
                nextRockThrow = Time.time + every;
                // Targets the nearest enemy within 3x Radius, at least 6 m away.
                global::DataHandler foe = NearestFoe(at, Mathf.Max(6f, s.radius * 3f), null);
                if (foe != null)
                {
                    GameObject rock = shieldRocks[0];
                    shieldRocks.RemoveAt(0);
                    StartCoroutine(Throw(rock, foe, 40f));
                }
            }
        }

        private IEnumerator Throw(GameObject rock, global::DataHandler foe, float damage)
        {
            Vector3 from = rock.transform.position;
            float start = Time.time;
            // Flies in 0.3 s, lerping toward the moving target.
            while (rock != null && Time.time < start + 0.3f && MC_PFx.Alive(foe))
            {
                Vector3 to = Vector3.Lerp(from, foe.mainRig.position, (Time.time - start) / 0.3f);
                if (MC_InfinityGuard.HoldsShot(rock.transform.position, ref to, data.team, unit, 0.6f, false))
                {
                    yield return MC_InfinityGuard.Hang(rock.transform, to, data.team, unit, 0.6f);
                    if (rock != null)
                    {
                        MC_Rocks.Burst(rock.transform.position, 4, 5f, 0.15f);
                        Destroy(rock);
                    }
                    yield break;
                }
                rock.transform.position = to;
                yield return null;
            }
            if (rock != null)
            {
                MC_Rocks.Burst(rock.transform.position, 4, 5f, 0.15f);
                Destroy(rock);
            }
            // 40 damage on arrival, dealt as a proc.
            if (MC_PFx.Alive(foe) && Active) Deal(foe, damage, Vector3.up, unit);
        }

        private void DropRocks()
        {
            foreach (GameObject rock in shieldRocks)
            {
                if (rock == null) continue;
                MC_Rocks.Burst(rock.transform.position, 3, 3f, 0.12f);
                Destroy(rock);
            }
            shieldRocks.Clear();
            // Resets the throw timer.
            nextRockThrow = 0f;
        }

        private void OnDestroy()
        {
            Pass2Destroy();
            foreach (GameObject rock in shieldRocks)
                if (rock != null) Destroy(rock);
            shieldRocks.Clear();
        }

        /// <summary>Projectile Deflector (0) and Infinity (12).</summary>
        private void Shots()
        {
            Slot deflect = Get(0);
            Slot infinity = Get(12);
            if (deflect == null && infinity == null) return;
            Vector3 at = data.mainRig.position;
            foreach (MC_Shot m in MC_SceneCache.AllShots())
            {
                if (!m.Alive || m.IsFriendly(data.team)) continue;
                Vector3 p = m.position;
                float dist = (p - at).magnitude;
                bool held = infinity != null && !MC_DomainRules.SureHit && MC_InfinityField.Hold(m, at, infinity.radius, 2.5f, true);
                if (infinity != null && MC_Debug.On && dist < infinity.radius + 6f && Time.time > nextRainLog
                    && m.gameObject.name.IndexOf("BulletRain", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    nextRainLog = Time.time + 1f;
                    Debug.Log("UC++ : Infinity vs " + m.gameObject.name + ": " + dist.ToString("0.0") + " m from the user, field "
                        + infinity.radius.ToString("0.0") + " m, speed " + m.speed.ToString("0") + ", held " + held
                        + ", friendly " + m.IsFriendly(data.team));
                }
                // Skips held shots, out-of-range shots, shots already handled, and shots arriving
                // during the recharge.
                if (held || deflect == null || dist > deflect.radius + m.Size || !handledShots.Add(m.Id) || Time.time < deflect.ready) continue;
                // A Chance of 0 means always deflect.
                if (!Roll(deflect.chance <= 0f ? 100f : deflect.chance)) continue;
                Vector3 normal = (p - at).normalized;
                if (Fx(0.08f))
                {
                    MC_FxRework.Ring(p, normal, deflect.colour, 0.15f, 1.3f, 0.3f);
                    MC_FxPlus.Glow(p, deflect.colour, 0.8f, 0.12f, true);
                }
                switch (deflect.mode)
                {
                    case 1:
                        {
                            Unit shooter = m.Shooter;
                            Vector3 back = shooter != null && shooter.data != null && shooter.data.mainRig != null
                                ? shooter.data.mainRig.position : p + normal * 30f;
                            m.Aim(back, m.ReturnSpeed(1f, 10f));
                            m.SetOwner(data.team, unit.gameObject);
                            break;
                        }
                    case 2:
                        m.Kill();
                        break;
                    default:
                        // Mode 0 mirrors the shot, adds up to 40% random spread, and clears its
                        // owner.
                        m.velocity = Vector3.Reflect(m.velocity, normal) + UnityEngine.Random.insideUnitSphere * m.speed * 0.4f;
                        m.SetOwner(data.team, null);
                        break;
                }
                // With Strength 3 and value2 5, the third deflect starts a 5 s recharge.
                deflect.uses++;
                if (deflect.power > 0f && deflect.uses >= deflect.power)
                {
                    deflect.uses = 0;
                    deflect.ready = Time.time + Mathf.Max(0.5f, deflect.value2);
                    MC_FloatText.Show(data.mainRig.transform, "SHIELD DOWN", deflect.colour);
                }
            }
            if (infinity != null && !MC_DomainRules.SureHit) MC_InfinityGuard.Guard(data, at, infinity.radius);
        }

        // ============================================================ SIGNATURES (97..)

        private bool HasSig(int offset, out Slot s)
        {
            s = Get(SigFirst + offset);
            return s != null;
        }

        private float HpFrac { get { return data.health / Mathf.Max(1f, data.maxHealth); } }

        private void PowerUp(Slot s, float seconds, float dmg, float taken, float move, string name, int auraStyle)
        {
            // Spends sigOnce, so at most one power-up fires per unit.
            sigOnce = true;
            sigUntil = Time.time + seconds;
            sigMult = dmg;
            sigTaken = taken;
            MC_TimedBuff.For(data)?.Set("mc_sig", move, 0.2f, 0f, seconds);
            Vector3 at = data.mainRig.position;
            MC_FxPlus.Glow(at, s.colour, 4f, 0.3f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 5f, s.colour, 0.5f);
            MC_Vfx.AuraStyle(data.mainRig.transform, s.colour, seconds, auraStyle);
            Look(data, s.colour, name);
        }

        private void SigAttack(global::DataHandler victim, Unit damager, int kind, ref float damage)
        {
            if (Time.time < sigUntil) damage *= sigMult;
            float until;
            if (guilty.TryGetValue(data, out until) && Time.time < until) damage *= 0.6f;
            if (twisted.TryGetValue(victim, out until) && Time.time < until) damage *= 1.25f;
            Slot s;
            // Kind 99 makes the first hit on each victim below tier 5 lethal.
            if (HasSig(2, out s) && sigStruck.Add(victim)
                && MC_Tiers.Level(victim.unit != null ? victim.unit.unitBlueprint : null) < 5)
            {
                damage = Mathf.Max(damage, victim.health + 1f);
                Look(data, s.colour, "ONE PUNCH");
            }
            if (HasSig(3, out s) && zenkai > 0) damage *= 1f + 0.2f * zenkai;
            if (HasSig(4, out s) && damager != null && victim.unit != null
                && MC_Tiers.Level(victim.unit.unitBlueprint) > MC_Tiers.Level(damager.unitBlueprint)) damage *= 1.5f;
            // Kind 103 at half health gives 1.75x.
            if (HasSig(6, out s)) damage *= 1f + 1.5f * (1f - HpFrac);
            if (HasSig(24, out s) && Roll(12f))
            {
                damage *= 2.5f;
                if (victim.mainRig != null)
                {
                    MC_Vfx.Lightning(data.mainRig.position, victim.mainRig.position, new Color(0.08f, 0.02f, 0.1f), 0.18f, 0.3f, 10, 0.6f);
                    MC_FxPlus.Glow(victim.mainRig.position, new Color(0.9f, 0.1f, 0.2f), 2.5f, 0.2f, true);
                }
                Look(data, s.colour, "BLACK FLASH");
            }
            if (HasSig(29, out s) && kind == 0) damage *= 1.4f;
            if (HasSig(30, out s) && victim.mainRig != null && (victim.mainRig.position - data.mainRig.position).sqrMagnitude <= 64f)
                damage *= 1.2f;
            // Kind 130's stacks are spent on the hit.
            if (HasSig(33, out s) && sigStacks > 0)
            {
                damage *= 1f + 0.5f * sigStacks;
                sigStacks = 0;
            }
            if (HasSig(34, out s)) damage *= 1f + 0.05f * sigStacks;
            if (HasSig(40, out s) && sigStruck.Add(victim)) damage *= 2f;
            if (HasSig(41, out s)) damage *= 1f + (1f - HpFrac);
            if (HasSig(42, out s)) damage *= 1f + 0.4f * (1f - HpFrac);
            if (HasSig(44, out s) && kind == 0) damage *= 1.3f;
        }

        private bool SigBlock(global::DataHandler d, Unit damager, int kind)
        {
            if (MC_DomainRules.SureHit) return false;
            Slot s;
            // Kind 104 dodges melee and ranged hits 35% of the time.
            if (HasSig(7, out s) && (kind == 0 || kind == 1) && CanBlink && Roll(35f))
            {
                MC_FxPlus.GhostUnit(unit, Vector3.zero, new Color(1f, 0.85f, 0.2f, 0.5f), 0.3f);
                Sidestep(s.colour, damager);
                return true;
            }
            // Kind 109 dodges once per attacker.
            if (HasSig(12, out s) && damager != null && CanBlink && sigSensed.Add(damager))
            {
                Look(d, new Color(0.9f, 0.1f, 0.1f), "SHARINGAN");
                Sidestep(s.colour, damager);
                return true;
            }
            // Kind 123 blocks a shot every 4 s, sharing sigNext.
            if (HasSig(26, out s) && kind == 1 && Time.time >= sigNext)
            {
                sigNext = Time.time + 4f;
                MC_FxPlus.Glow(d.mainRig.position + Vector3.up * 0.5f, new Color(0.6f, 0.4f, 1f), 1.5f, 0.15f, true);
                Look(d, s.colour, "ORA");
                return true;
            }
            if (HasSig(28, out s) && kind == 1 && Roll(40f))
            {
                Look(d, s.colour, "BOING");
                return true;
            }
            if (HasSig(29, out s) && kind == 1 && Roll(30f))
            {
                MC_FxPlus.Streaks(d.mainRig.position, Color.white, 8, 6f, 0.2f, 0.05f, 0f);
                return true;
            }
            if (HasSig(31, out s) && (kind == 0 || kind == 1) && CanBlink && Time.time >= sigNext)
            {
                sigNext = Time.time + 4f;
                Sidestep(s.colour, damager);
                return true;
            }
            if (HasSig(32, out s) && kind == 0 && CanBlink && Roll(30f))
            {
                Sidestep(s.colour, damager);
                global::DataHandler foe = damager != null ? damager.data : null;
                if (foe != null && foe.mainRig != null && !foe.Dead)
                {
                    MC_Vfx.Lightning(d.mainRig.position, foe.mainRig.position, new Color(0.6f, 0.8f, 1f), 0.1f, 0.3f, 10, 0.5f);
                    SigHit(foe, s.power > 0f ? s.power : 40f);
                }
                return true;
            }
            return false;
        }

        private void SigDefend(global::DataHandler d, Unit damager, int kind, ref float damage)
        {
            if (Time.time < sigUntil) damage *= sigTaken;
            Slot s;
            if (HasSig(0, out s))
            {
                damage *= kind == 0 || kind == 1 ? 0.4f : kind == 2 ? 0.75f : 1f;
                if (Fx(0.3f) && (kind == 0 || kind == 1))
                    MC_FxPlus.Glow(d.mainRig.position, new Color(0.5f, 0.85f, 1f, 0.6f), 1.6f, 0.15f, false);
            }
            if (HasSig(6, out s)) damage *= 1f - 0.3f * (1f - HpFrac);
            if (HasSig(14, out s) && kind == 2)
            {
                // Kind 111: for 100 ability damage, 50 is taken and 25 healed.
                float absorbed = damage * 0.5f;
                damage -= absorbed;
                d.health = Mathf.Min(d.maxHealth, d.health + absorbed * 0.5f);
            }
            if (HasSig(21, out s) && kind == 2) damage *= 0.8f;
            if (HasSig(28, out s) && kind == 0) damage *= 0.6f;
            if (HasSig(35, out s) && kind == 2) damage *= 0.8f;
            // Kind 140 takes 0.5x from kind 3 and 0.7x from everything else.
            if (HasSig(43, out s)) damage *= kind == 3 ? 0.5f : 0.7f;
            Slot ablazeSlot, relicSlot;
            bool ablaze = HasSig(39, out ablazeSlot);
            bool relic = HasSig(45, out relicSlot);
            // Kinds 136 and 142 stop a lethal hit once.
            if ((ablaze || relic) && !sigOnce && damage >= d.health)
            {
                sigOnce = true;
                damage = Mathf.Max(0f, d.health - 1f);
                standUntil = Time.time + (ablaze ? 5f : 3f);
                Slot which = ablaze ? ablazeSlot : relicSlot;
                MC_Vfx.AuraStyle(d.mainRig.transform, which.colour, ablaze ? 5f : 3f, 1);
                Look(d, which.colour, ablaze ? "SET YOUR HEART ABLAZE" : "JOHNNY");
            }
            // Kind 115 below 15% after the hit: the hit is halved and later hits are cut.
            if (HasSig(18, out s) && !sigOnce && d.health - damage < d.maxHealth * 0.15f)
            {
                PowerUp(s, 10f, 1f, 0.5f, 1f, "MAHORAGA", 1);
                damage *= 0.5f;
            }
            if (damager != null)
            {
                float hurt;
                sigHurtBy.TryGetValue(damager, out hurt);
                // Records damage after all cuts.
                sigHurtBy[damager] = hurt + damage;
            }
        }

        /// <summary>Signature auras that shield allies: Symbol of Peace (106) and Bodyguard (145).</summary>
        private static void SigAura(global::DataHandler d, ref float damage)
        {
            if (d == null || d.mainRig == null || damage <= 0f) return;
            foreach (MC_Passives o in all)
            {
                if (o == null || o.data == null || o.data == d || o.data.Dead || o.data.team != d.team || o.data.mainRig == null) continue;
                float d2 = (o.data.mainRig.position - d.mainRig.position).sqrMagnitude;
                // Kind 106 within 6 m cuts 20% per carrier.
                if (o.Get(106) != null && d2 <= 36f) damage *= 0.8f;
                // Kind 145 within 3 m takes 30% of the hit onto itself.
                if (o.Get(145) != null && d2 <= 9f && !procing)
                {
                    float share = damage * 0.3f;
                    damage -= share;
                    procing = true;
                    try { MC_PFx.Damage(o.data, share, Vector3.zero, null); }
                    finally { procing = false; }
                }
            }
        }

        private void SigTaken(global::DataHandler d, Unit damager, int kind, float lost)
        {
            Slot s;
            float hp = HpFrac;
            if (HasSig(1, out s) && kind == 0 && damager != null && damager.data != null && !procing)
            {
                MC_FxPlus.Streaks(damager.data.mainRig.position, Color.white, 8, 8f, 0.15f, 0.04f, 0f);
                SigHit(damager.data, s.power > 0f ? s.power : 30f);
            }
            if (HasSig(3, out s) && hp < 0.3f) zenkaiLow = true;
            // The first qualifying power-up fires, and only if sigOnce is unspent.
            if (!sigOnce)
            {
                if (HasSig(10, out s) && hp < 0.4f)
                    PowerUp(s, 12f, 1.5f, 1f, 1.25f, "HOLLOW MASK", 2);
                else if (HasSig(11, out s) && hp < 0.3f)
                    PowerUp(s, 10f, 1.3f, 1f, 1.15f, "NINE-TAILS CLOAK", 1);
                else if (HasSig(17, out s) && hp < 0.35f)
                {
                    PowerUp(s, 20f, 1.6f, 0.6f, 0.85f, "TITAN SHIFT", 1);
                    MC_UnitPowers p = unit.GetComponent<MC_UnitPowers>();
                    if (p != null) p.StartCoroutine(p.Giant(1.8f, 20f));
                }
                else if (HasSig(36, out s) && hp < 0.25f)
                {
                    PowerUp(s, 8f, 2f, 1f, 1.2f, "???%", 2);
                    Push(5f, 9f, s.colour);
                }
                else if (HasSig(38, out s) && hp < 0.35f)
                {
                    PowerUp(s, 12f, 1.8f, 0.6f, 1.2f, "AVATAR STATE", 1);
                    MC_Vfx.GlowEyes(unit, Color.white, 12f);
                }
            }
            // Kind 115's dog bites every 8 s.
            if (HasSig(18, out s) && kind != 3 && damager != null && damager.data != null && Time.time >= sigNext2 && !procing)
            {
                sigNext2 = Time.time + 8f;
                MC_FxPlus.Glow(damager.data.mainRig.position, new Color(0.1f, 0.1f, 0.15f), 2f, 0.2f, false);
                SigHit(damager.data, 40f);
                MC_TimedBuff.For(damager.data)?.Set("mc_stun", 0.3f, -0.5f, 0f, 0.5f);
            }
            // Kind 116 rolls 4% per hit, at most every 20 s.
            if (HasSig(19, out s) && Time.time >= sigNext && Roll(4f))
            {
                sigNext = Time.time + 20f;
                d.health = d.maxHealth;
                standUntil = Time.time + 4f;
                MC_Vfx.AuraStyle(d.mainRig.transform, new Color(0.3f, 1f, 0.6f), 4f, 1);
                Look(d, s.colour, "JACKPOT");
            }
            if (HasSig(27, out s) && kind == 1 && damager != null && damager.data != null && Roll(30f) && !procing)
            {
                MC_Vfx.Lightning(d.mainRig.position, damager.data.mainRig.position, new Color(1f, 0.85f, 0.2f), 0.08f, 0.3f, 8, 0.4f);
                SigHit(damager.data, 30f);
            }
        }

        private void SigLanded(global::DataHandler victim, int kind, float lost)
        {
            Slot s;
            if (HasSig(5, out s) && !procing && victim.mainRig != null)
            {
                global::DataHandler next = NearestFoe(victim.mainRig.position, 6f, victim);
                if (next != null)
                {
                    MC_Vfx.Lightning(victim.mainRig.position, next.mainRig.position, new Color(0.6f, 0.8f, 1f), 0.12f, 0.3f, 10, 0.6f);
                    SigHit(next, lost * 0.3f);
                }
            }
            // Kind 112 deals 40% of the lost health over 4 ticks.
            if (HasSig(15, out s) && !procing)
                StartCoroutine(Ticks(victim, lost * 0.4f, 4, 0.5f, new Color(1f, 0.75f, 0.85f)));
            if (HasSig(22, out s) && kind == 0)
            {
                twisted[victim] = Time.time + 3f;
                MC_TimedBuff.For(victim)?.Set("mc_twist", 0.7f, 0f, 0f, 3f);
            }
            if (HasSig(23, out s))
            {
                float until;
                if (!sigFrozen.TryGetValue(victim, out until) || Time.time >= until)
                {
                    sigFrozen[victim] = Time.time + 2f;
                    MC_TimedBuff.For(victim)?.Set("mc_stun", 0.05f, -0.95f, 0f, 0.5f);
                }
            }
            if (HasSig(25, out s)) data.health = Mathf.Min(data.maxHealth, data.health + lost * 0.2f);
            if (HasSig(34, out s))
            {
                // Kind 131 at 10 stacks costs 1% of max health per hit, never dropping below 1
                // health.
                if (sigStacks >= 10 && !procing) data.health = Mathf.Max(1f, data.health - data.maxHealth * 0.01f);
                sigStacks = Mathf.Min(10, sigStacks + 1);
            }
            if (HasSig(35, out s))
            {
                sigAlt = !sigAlt;
                if (sigAlt && victim.unit != null) MC_Burning.Ignite(victim.unit, 8f, 2f, 0, 0f, unit);
                else MC_TimedBuff.For(victim)?.Set("mc_chill", 0.6f, 0f, 0f, 2f);
            }
            if (HasSig(46, out s) && kind == 1 && victim.mainRig != null)
                MC_UnitOps.Impulse(victim, MC_AnimeKit.Flat(victim.mainRig.position - data.mainRig.position) * 8f + Vector3.up * 2.5f);
            if (HasSig(47, out s) && kind == 2 && !procing && victim.mainRig != null)
            {
                global::DataHandler next = NearestFoe(victim.mainRig.position, 6f, victim);
                if (next != null)
                {
                    MC_FxPlus.BeamPiece(new[] { victim.mainRig.position, next.mainRig.position }, new Color(0.3f, 1f, 1f), 0.04f, 0.3f, 0.7f);
                    SigHit(next, lost * 0.4f);
                }
            }
            if (HasSig(49, out s) && !procing)
                StartCoroutine(Ticks(victim, lost * 0.12f, 3, 0.5f, new Color(0.3f, 0.5f, 0.9f)));
        }

        private void SigTick(float dt)
        {
            Slot s;
            float hp = HpFrac;
            // Zenkai recovery above 50% adds a stack, up to 5.
            if (HasSig(3, out s) && zenkaiLow && hp > 0.5f && zenkai < 5)
            {
                zenkaiLow = false;
                zenkai++;
                MC_FxPlus.Glow(data.mainRig.position, new Color(1f, 0.9f, 0.3f), 3f, 0.3f, true);
                Look(data, s.colour, "ZENKAI");
            }
            if (HasSig(7, out s) || HasSig(31, out s) || HasSig(42, out s))
            {
                Slot other;
                // Speed priority: kind 104, then 128, then 139.
                float speed = HasSig(7, out other) ? 1.4f : HasSig(31, out other) ? 1.3f : 1.15f;
                MC_TimedBuff.For(data)?.Set("mc_sigspeed", speed, 0f, 0f, 0.5f);
            }
            if (HasSig(11, out s)) data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * 0.015f * dt);
            if (HasSig(16, out s) && Time.time - lastHit > 3f)
                data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * 0.03f * dt);
            if (HasSig(13, out s) && Time.time >= sigNext2)
            {
                sigNext2 = Time.time + 6f;
                global::DataHandler foe = NearestFoe(data.mainRig.position, 8f, null);
                if (foe != null)
                {
                    MC_TimedBuff.For(foe)?.Set("mc_stun", 0.05f, -0.95f, 0f, 1.2f);
                    MC_FxPlus.Glow(foe.mainRig.position + Vector3.up * 0.8f, new Color(0.8f, 0.05f, 0.05f), 1.8f, 0.4f, true);
                    Look(data, s.colour, "TSUKUYOMI");
                }
            }
            if (HasSig(14, out s) && Time.time >= sigNext2 && NearestFoe(data.mainRig.position, 2.5f, null) != null)
            {
                sigNext2 = Time.time + 3f;
                Push(3f, 7f, s.colour);
            }
            if (HasSig(20, out s) && Time.time >= sigNext2)
            {
                sigNext2 = Time.time + 10f;
                Unit worst = null;
                float most = 0f;
                foreach (KeyValuePair<Unit, float> kv in sigHurtBy)
                {
                    if (kv.Key != null && kv.Value > most && kv.Key.data != null && !kv.Key.data.Dead)
                    {
                        most = kv.Value;
                        worst = kv.Key;
                    }
                }
                // The hurt record is cleared at each judgement.
                sigHurtBy.Clear();
                if (worst != null)
                {
                    guilty[worst.data] = Time.time + 6f;
                    MC_FloatText.Show(worst.data.mainRig.transform, "GUILTY", new Color(1f, 0.85f, 0.3f));
                }
            }
            if (HasSig(21, out s))
                foreach (global::DataHandler h in MC_PQ.Within(data.mainRig.position, 2.5f, true, data.team, false))
                    if (h != null && h.unit != null) MC_Burning.Ignite(h.unit, 10f, 1f, 0, 0f, unit);
            if (HasSig(37, out s) && Time.time >= sigNext2)
            {
                foreach (global::DataHandler h in MC_PQ.Within(data.mainRig.position, 6f, true, data.team, false))
                {
                    if (h == null || h.mainRig == null || h.health >= h.maxHealth * 0.3f) continue;
                    sigNext2 = Time.time + 3f;
                    MC_UnitOps.Impulse(h, Vector3.up * 6f);
                    SigHit(h, h.maxHealth * 0.05f);
                    Look(data, s.colour, "CHOKE");
                    break;
                }
            }
            // Thunderclap teleports to 1 m short of the target.
            if (HasSig(41, out s) && Time.time >= sigNext2)
            {
                global::DataHandler foe = NearestFoe(data.mainRig.position, 6f, null);
                if (foe != null)
                {
                    sigNext2 = Time.time + 5f;
                    Vector3 to = foe.mainRig.position - data.mainRig.position;
                    MC_Vfx.Lightning(data.mainRig.position, foe.mainRig.position, new Color(1f, 0.9f, 0.3f), 0.15f, 0.3f, 10, 0.4f);
                    MC_UnitOps.Teleport(data, to - to.normalized * 1f);
                    SigHit(foe, 50f);
                    Look(data, s.colour, "THUNDERCLAP");
                }
            }
        }

        private static void SigDied(global::DataHandler d, Unit damager)
        {
            if (d == null || d.mainRig == null) return;
            MC_Passives killer = damager != null ? For(damager) : null;
            if (killer != null && killer.data != null && !killer.data.Dead)
            {
                // Kind 98 heals 15% of max health on a kill.
                if (killer.Get(98) != null)
                {
                    killer.data.health = Mathf.Min(killer.data.maxHealth, killer.data.health + killer.data.maxHealth * 0.15f);
                    MC_FxPlus.Glow(killer.data.mainRig.position, new Color(0.8f, 0.1f, 0.15f), 2f, 0.25f, false);
                }
                if (killer.Get(105) != null && d.team != killer.data.team && d.unit != null && d.unit.unitBlueprint != null)
                    killer.Rise(d);
            }
            foreach (MC_Passives o in all)
            {
                // Kind 130 stacks from ally deaths within 10 m.
                if (o == null || o.data == null || o.data.Dead || o.data == d || o.data.team != d.team || o.Get(130) == null || o.data.mainRig == null) continue;
                if ((o.data.mainRig.position - d.mainRig.position).sqrMagnitude > 100f) continue;
                o.sigStacks = Mathf.Min(3, o.sigStacks + 1);
                Look(o.data, o.Get(130).colour, "RAGE");
            }
        }

        private void Rise(global::DataHandler fallen)
        {
            shadows.RemoveAll(g => g == null);
            // While four shadows are alive, no more rise.
            if (shadows.Count >= 4) return;
            Vector3 at = fallen.mainRig.position;
            UnitBlueprint bp = fallen.unit.unitBlueprint;
            StartCoroutine(RiseLater(bp, at));
        }

        private IEnumerator RiseLater(UnitBlueprint bp, Vector3 at)
        {
            Vector3 pool = MC_PFx.Ground(at);
            MC_Decals.Place(pool, "crack", new Color(0.05f, 0.02f, 0.1f, 0.95f), 2.6f, 4f, false, -1f);
            MC_FxPlus.Glow(pool, new Color(0.35f, 0.1f, 0.7f), 2.5f, 0.6f, false);
            for (int i = 0; i < 4; i++)
            {
                MC_Vfx.Burst(pool + Vector3.up * 0.1f, new Color(0.18f, 0.05f, 0.35f, 0.8f), 10, 1.2f, 0.6f, 0.9f, -0.4f, 0.8f);
                yield return new WaitForSeconds(0.2f);
            }
            // No spawn if the unit died meanwhile.
            if (data == null || data.Dead) yield break;
            foreach (GameObject g in MC_UnitOps.SpawnUnits(bp, 1, pool - Vector3.up * 0.6f, data.mainRig.transform.forward, data.team, 60f, true))
            {
                shadows.Add(g);
                Look(data, new Color(0.35f, 0.1f, 0.7f), "ARISE");
                StartCoroutine(Fade(g));
            }
        }

        private IEnumerator Fade(GameObject g)
        {
            yield return null;
            Unit u = g != null ? g.GetComponent<Unit>() : null;
            if (u != null && u.data != null && u.data.mainRig != null)
                MC_Vfx.AuraStyle(u.data.mainRig.transform, new Color(0.35f, 0.1f, 0.7f), 20f, 1);
            // After 20 s a surviving shadow is killed.
            yield return new WaitForSeconds(20f);
            if (u != null && u.data != null && !u.data.Dead)
            {
                if (u.data.mainRig != null)
                    MC_Vfx.Burst(MC_PFx.Ground(u.data.mainRig.position) + Vector3.up * 0.1f, new Color(0.18f, 0.05f, 0.35f, 0.8f), 24, 1.5f, 0.7f, 0.9f, -0.4f, 0.8f);
                MC_PFx.Damage(u.data, u.data.health + 99999f, Vector3.up, null);
            }
        }

        private void SigHit(global::DataHandler foe, float amount)
        {
            if (foe == null || foe.Dead || amount <= 0f) return;
            // procing is set and cleared here, not restored.
            procing = true;
            try
            {
                MC_PFx.Damage(foe, amount, foe.mainRig != null ? MC_AnimeKit.Flat(foe.mainRig.position - data.mainRig.position) : Vector3.forward, unit);
            }
            finally { procing = false; }
        }

        private void Push(float radius, float speed, Color colour)
        {
            Vector3 at = data.mainRig.position;
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, radius * 1.4f, colour, 0.4f);
            foreach (global::DataHandler h in MC_PQ.Within(at, radius, true, data.team, false))
                if (h != null && h.mainRig != null)
                    MC_UnitOps.Impulse(h, MC_AnimeKit.Flat(h.mainRig.position - at) * speed + Vector3.up * 3f);
        }

        private IEnumerator Ticks(global::DataHandler foe, float total, int count, float gap, Color colour)
        {
            // Splits the total over the ticks; 100 over 4 deals 25 each 0.5 s.
            for (int i = 0; i < count; i++)
            {
                yield return new WaitForSeconds(gap);
                if (foe == null || foe.Dead || data == null) yield break;
                if (foe.mainRig != null && Fx(0.1f)) MC_FxPlus.Streaks(foe.mainRig.position, colour, 5, 3f, 0.25f, 0.05f, 0f);
                SigHit(foe, total / count);
            }
        }
    }
}
