/*
 * Spawns signature effects when an ability is cast. Cast filters on the action's category, records
 * per-fighter timing and effect family, then resolves a Who (effect kind plus two colours) through
 * one of three pickers. It hands the rig and hand transforms to MC_SigFx for aura, ground and
 * gather effects. Pick tries an exact move-name table, then a substring scan of the unit name,
 * then Cursed; PickHero and PickKi test substrings in a fixed order, so the earliest match wins.
 * Per-fighter state sits in dictionaries keyed by DataHandler and passed through
 * MC_BattleReset.Track, and Active and Fam read part of it back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo {
    public static class MC_SigCast {
        /// <summary>
        /// Cast passes a through MC_AnimeKit.Col; b is kept as the second colour only when that
        /// call returns a unchanged.
        /// </summary>
        private struct Who {
            public MC_SigFx.Kind kind;
            public Color a;
            public Color b;
            public Who(MC_SigFx.Kind kind, Color a, Color b) {
                this.kind = kind;
                this.a = a;
                this.b = b;
            }
        }

        /// <summary>
        /// Time of each fighter's last effect burst. Cast spawns nothing for a cast within 0.4
        /// after it, but it still refreshes activeAt and activeFam for that cast.
        /// </summary>
        private static readonly Dictionary<DataHandler, float> last = MC_BattleReset.Track(
            new Dictionary<DataHandler, float>());

        /// <summary>
        /// Near-black second colour shared by Sukuna, Geto and AllForOne.
        /// </summary>
        private static readonly Color Black = new Color(0.04f, 0.02f, 0.03f);
        /// <summary>
        /// Pick returns this when neither ByMove nor the ByUnit scan matches.
        /// </summary>
        private static readonly Who Cursed = new Who(MC_SigFx.Kind.Cursed,
            new Color(0.25f, 0.45f, 1f), new Color(0.75f, 0.9f, 1f));
        private static readonly Who Gojo = new Who(MC_SigFx.Kind.Gojo,
            new Color(0.3f, 0.65f, 1f), new Color(0.9f, 0.97f, 1f));
        private static readonly Who Sukuna = new Who(MC_SigFx.Kind.Sukuna,
            new Color(0.95f, 0.1f, 0.12f), Black);
        /// <summary>
        /// Shares Kind.Cursed with Cursed and Nobara; only the colours tell them apart.
        /// </summary>
        private static readonly Who Yuji = new Who(MC_SigFx.Kind.Cursed,
            new Color(0.2f, 0.5f, 1f), new Color(1f, 0.25f, 0.2f));
        private static readonly Who Megumi = new Who(MC_SigFx.Kind.Shadow,
            new Color(0.03f, 0.03f, 0.06f), new Color(0.2f, 0.3f, 0.8f));
        private static readonly Who Mahito = new Who(MC_SigFx.Kind.Soul,
            new Color(0.35f, 0.8f, 0.85f), new Color(0.55f, 0.35f, 0.85f));
        private static readonly Who Jogo = new Who(MC_SigFx.Kind.Magma,
            new Color(1f, 0.42f, 0.08f), new Color(1f, 0.85f, 0.35f));
        private static readonly Who Hakari = new Who(MC_SigFx.Kind.Jackpot,
            new Color(0.3f, 1f, 0.45f), new Color(1f, 0.9f, 0.35f));
        private static readonly Who Higuruma = new Who(MC_SigFx.Kind.Judge,
            new Color(1f, 0.85f, 0.4f), new Color(0.95f, 0.95f, 1f));
        private static readonly Who Choso = new Who(MC_SigFx.Kind.Blood,
            new Color(0.8f, 0.05f, 0.08f), new Color(0.4f, 0.02f, 0.05f));
        private static readonly Who Geto = new Who(MC_SigFx.Kind.Dark,
            new Color(0.5f, 0.3f, 0.85f), Black);
        private static readonly Who Yuta = new Who(MC_SigFx.Kind.Love,
            new Color(0.92f, 0.94f, 1f), new Color(1f, 0.45f, 0.75f));
        private static readonly Who Naoya = new Who(MC_SigFx.Kind.Frames,
            new Color(0.4f, 0.85f, 1f), new Color(0.95f, 0.98f, 1f));
        private static readonly Who Nobara = new Who(MC_SigFx.Kind.Cursed,
            new Color(0.3f, 0.5f, 1f), new Color(1f, 0.75f, 0.3f));
        private static readonly Who Nanami = new Who(MC_SigFx.Kind.Judge,
            new Color(0.3f, 0.75f, 0.9f), new Color(1f, 0.85f, 0.45f));
        private static readonly Who Dagon = new Who(MC_SigFx.Kind.Soul,
            new Color(0.25f, 0.6f, 1f), new Color(0.6f, 0.9f, 1f));
        private static readonly Who Toji = new Who(MC_SigFx.Kind.None,
            new Color(0.8f, 0.8f, 0.82f), Color.white);

        // Keyed by move name. A miss falls back to the unit, then to Cursed.
        private static readonly Dictionary<string, Who> ByMove = new Dictionary<string, Who> {
            {"Blue", Gojo}, {"Blue Teleport Strike", Gojo}, {"Lapse Blue Rush", Gojo},
            {"Maximum Output Blue", Gojo}, {"Red", Gojo}, {"Reversal Red - Point Blank", Gojo},
            {"Hollow Purple", Gojo}, {"Hollow Purple 200%", Gojo}, {"Infinite Void", Gojo},
            {"Infinite Void - 0.2 Seconds", Gojo}, {"Six Eyes and Infinity", Gojo},
            {"Blindfold Off", Gojo},

            {"Cleave", Sukuna}, {"Dismantle", Sukuna}, {"Dismantle Storm", Sukuna},
            {"Fuga", Sukuna}, {"Kamutoke", Sukuna}, {"King of Curses", Sukuna},
            {"Malevolent Shrine", Sukuna}, {"World-Cutting Slash", Sukuna},

            {"Divergent Fist", Yuji}, {"Black Flash", Yuji}, {"Black Flash Chain", Yuji},
            {"Divergent Black Flash", Yuji}, {"Manji Kick", Yuji},

            {"Divine Dogs", Megumi}, {"Ten Shadows - Divine Dogs", Megumi}, {"Nue", Megumi},
            {"Toad", Megumi}, {"Max Elephant", Megumi}, {"Rabbit Escape", Megumi},
            {"Mahoraga", Megumi}, {"Summon Mahoraga", Megumi}, {"Mahoraga's Wheel", Megumi},
            {"Chimera Shadow Garden", Megumi},

            {"Idle Transfiguration", Mahito}, {"Body Repel", Mahito},
            {"Polymorphic Soul Isomer", Mahito}, {"Soul Body", Mahito},
            {"Transfigured Humans", Mahito}, {"Many-Soul Shield", Mahito},
            {"Instant Spirit Body of Distorted Killing", Mahito},
            {"Self-Embodiment of Perfection", Mahito},

            {"Disaster Flames - Volcano", Jogo}, {"Ember Insects", Jogo},
            {"Maximum Meteor", Jogo}, {"Coffin of the Iron Mountain", Jogo},

            {"Jackpot", Hakari}, {"Idle Death Gamble", Hakari},

            {"Deadly Sentencing", Higuruma}, {"Rule Enforcement", Higuruma},
            {"Rule Breaker", Higuruma},

            {"Piercing Blood", Choso}, {"Supernova", Choso},

            {"Uzumaki", Geto}, {"Cursed Spirit Naoya", Geto},

            {"Rika", Yuta}, {"Pure Love Cannon", Yuta}, {"Copy", Yuta},

            {"24 FPS Dash", Naoya}, {"Afterimage Barrage", Naoya}, {"Frame Field", Naoya},
            {"Frame Skip", Naoya}, {"Frame Sync", Naoya}, {"Frame Shatter", Naoya},
            {"Frame Throw", Naoya}, {"Frame Trap", Naoya}, {"Projection Acceleration", Naoya},
            {"Projection Mode", Naoya}, {"Planned Dodge", Naoya}, {"Supersonic Punch", Naoya},
            {"Time Cell Moon Palace", Naoya},

            {"Resonance", Nobara}, {"Straw Doll - Hairpin", Nobara},

            {"Ratio Technique", Nanami}, {"Overtime", Nanami},

            {"Horizon of the Captivating Skandha", Dagon},

            {"Inverted Spear of Heaven", Toji}
        };

        // Substring fallback on the unit's name.
        private static readonly KeyValuePair<string, Who>[] ByUnit = {
            new KeyValuePair<string, Who>("Gojo", Gojo), new KeyValuePair<string, Who>("Satoru", Gojo),
            new KeyValuePair<string, Who>("Sukuna", Sukuna), new KeyValuePair<string, Who>("Ryomen", Sukuna),
            new KeyValuePair<string, Who>("Yuji", Yuji), new KeyValuePair<string, Who>("Itadori", Yuji),
            new KeyValuePair<string, Who>("Megumi", Megumi), new KeyValuePair<string, Who>("Mahito", Mahito),
            new KeyValuePair<string, Who>("Jogo", Jogo), new KeyValuePair<string, Who>("Hakari", Hakari),
            new KeyValuePair<string, Who>("Higuruma", Higuruma), new KeyValuePair<string, Who>("Choso", Choso),
            new KeyValuePair<string, Who>("Geto", Geto), new KeyValuePair<string, Who>("Kenjaku", Geto),
            new KeyValuePair<string, Who>("Yuta", Yuta), new KeyValuePair<string, Who>("Naoya", Naoya),
            new KeyValuePair<string, Who>("Nobara", Nobara), new KeyValuePair<string, Who>("Nanami", Nanami),
            new KeyValuePair<string, Who>("Dagon", Dagon), new KeyValuePair<string, Who>("Toji", Toji),
            new KeyValuePair<string, Who>("Maki", Toji),
        };

        // Light techniques: instants and defensives.
        static readonly HashSet<string> Light = new HashSet<string>{
            "Boogie Woogie", "24 FPS Dash", "Frame Skip", "Planned Dodge",
            "Projection Acceleration", "Rabbit Escape", "Blue Teleport Strike",
            "Lapse Blue Rush", "Manji Kick", "Dismantle", "Overtime", "Soul Body",
            "Six Eyes and Infinity", "Projection Mode", "Simple Domain",
            "Falling Blossom Emotion", "Hollow Wicker Basket", "Domain Amplification",
            "Reverse Cursed Technique", "Supersonic Punch", "Afterimage Barrage"
        };

        // The signature techniques.
        static readonly HashSet<string> Heavy = new HashSet<string>{
            "Hollow Purple", "Hollow Purple 200%", "Infinite Void", "Infinite Void - 0.2 Seconds",
            "Maximum Output Blue", "Malevolent Shrine", "Fuga", "Kamutoke",
            "World-Cutting Slash", "King of Curses", "Mahoraga", "Summon Mahoraga",
            "Chimera Shadow Garden", "Maximum Meteor", "Coffin of the Iron Mountain",
            "Self-Embodiment of Perfection", "Instant Spirit Body of Distorted Killing",
            "Jackpot", "Idle Death Gamble", "Deadly Sentencing", "Supernova", "Uzumaki",
            "Pure Love Cannon", "Rika", "Time Cell Moon Palace",
            "Horizon of the Captivating Skandha", "Custom Domain", "Blindfold Off",
            "Black Flash Chain", "Divergent Black Flash", "Dismantle Storm"
        };

        /// <summary>
        /// The entries from here through Plain are returned only by PickHero.
        /// </summary>
        private static readonly Who Deku = new Who(MC_SigFx.Kind.Volt,
            new Color(0.3f, 1f, 0.5f), new Color(0.85f, 1f, 0.9f));
        private static readonly Who Bakugo = new Who(MC_SigFx.Kind.Blast,
            new Color(1f, 0.55f, 0.1f), new Color(1f, 0.9f, 0.4f));
        private static readonly Who Todoroki = new Who(MC_SigFx.Kind.HalfHalf,
            new Color(1f, 0.4f, 0.1f), new Color(0.7f, 0.92f, 1f));
        private static readonly Who Endeavor = new Who(MC_SigFx.Kind.Magma,
            new Color(1f, 0.4f, 0.05f), new Color(1f, 0.85f, 0.4f));
        private static readonly Who Dabi = new Who(MC_SigFx.Kind.Magma,
            new Color(0.2f, 0.6f, 1f), new Color(0.75f, 0.95f, 1f));
        private static readonly Who AllMight = new Who(MC_SigFx.Kind.Might,
            new Color(1f, 0.85f, 0.3f), new Color(0.95f, 0.97f, 1f));
        private static readonly Who Shigaraki = new Who(MC_SigFx.Kind.Decay,
            new Color(0.45f, 0.43f, 0.42f), new Color(0.75f, 0.1f, 0.1f));
        private static readonly Who AllForOne = new Who(MC_SigFx.Kind.Dark,
            new Color(0.9f, 0.1f, 0.15f), Black);
        private static readonly Who Tokoyami = new Who(MC_SigFx.Kind.Shadow,
            new Color(0.03f, 0.03f, 0.06f), new Color(0.6f, 0.3f, 0.9f));
        /// <summary>
        /// PickHero's result when no unit or move substring matches.
        /// </summary>
        private static readonly Who Plain = new Who(MC_SigFx.Kind.None,
            new Color(0.9f, 0.9f, 0.92f), Color.white);

        /// <summary>
        /// PickKi's main colour when no form, Vegeta or Piccolo test matches.
        /// </summary>
        private static readonly Color KiWhite = new Color(0.75f, 0.9f, 1f);
        /// <summary>
        /// Main colour for the Super Saiyan, Majin Vegeta and Super Saiyan 2/3 cases in PickKi.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.85f, 0.25f);

        /// <summary>
        /// Works in three tiers: exact form names in the switch, then a unit name containing
        /// Vegeta, then Piccolo in the unit or one of the listed move substrings. When none of
        /// these match it returns KiWhite on white. A unit named Vegeta casting "Super Saiyan" gets
        /// Gold, because the switch runs before the unit test.
        /// </summary>
        static Who PickKi(MC_AbilityCtx c, string move) {
            // Forms carry their own colours, so those resolve directly.
            switch (move) {
                case "Super Saiyan":
                    return new Who(MC_SigFx.Kind.Ki, Gold, new Color(1f, 0.97f, 0.7f));
                case "Majin Vegeta":
                case "Super Saiyan 2":
                case "Super Saiyan 3":
                    return new Who(MC_SigFx.Kind.KiSpark, Gold, new Color(1f, 0.97f, 0.7f));
                case "Super Saiyan Blue":
                    return new Who(MC_SigFx.Kind.Ki, new Color(0.25f, 0.65f, 1f), new Color(0.7f, 0.95f, 1f));
                case "Kaioken":
                    return new Who(MC_SigFx.Kind.Ki, new Color(1f, 0.2f, 0.15f), new Color(1f, 0.6f, 0.4f));
                case "Ultra Ego":
                case "Hakai":
                    return new Who(MC_SigFx.Kind.Ki, new Color(0.65f, 0.2f, 0.9f), new Color(1f, 0.5f, 0.9f));
                case "Orange Piccolo":
                    return new Who(MC_SigFx.Kind.Ki, new Color(1f, 0.55f, 0.1f), new Color(1f, 0.85f, 0.5f));
                case "Great Ape":
                    return new Who(MC_SigFx.Kind.KiSpark, new Color(1f, 0.75f, 0.2f), new Color(1f, 0.4f, 0.2f));
            }
            // A missing bp, Entity or name becomes the empty string, because Has calls IndexOf on
            // its text and would throw on null.
            string unit = c.bp != null && c.bp.Entity != null && c.bp.Entity.Name != null
                ? c.bp.Entity.Name : "";
            // The unit test comes before the Piccolo move tests, so a Vegeta unit casting a
            // Special Beam move still gets the blue pair.
            if (Has(unit, "Vegeta"))
                return new Who(MC_SigFx.Kind.Ki, new Color(0.5f, 0.55f, 1f), new Color(0.85f, 0.85f, 1f));
            if (Has(unit, "Piccolo") || Has(move, "Namekian", "Special Beam", "Hellzone",
                    "Light Grenade", "Stretch Arm"))
                return new Who(MC_SigFx.Kind.Ki, new Color(0.45f, 1f, 0.4f), new Color(0.9f, 1f, 0.8f));
            return new Who(MC_SigFx.Kind.Ki, KiWhite, Color.white);
        }

        // Climactic attacks wash their own element through the colour; the rest keep the
        // unit's colour.
        static Color KiColour(string move, Color main) {
            // Tests run in order and the first hit wins, using case-insensitive substrings. Any
            // name containing "Kamehameha" turns blue, and one holding both "Hakai" and "Final
            // Flash" turns purple.
            if (Has(move, "Kamehameha", "Spirit Bomb")) return new Color(0.35f, 0.7f, 1f);
            if (Has(move, "Galick", "Hakai")) return new Color(0.75f, 0.3f, 1f);
            // This colour feeds only the hand gather. A Piccolo unit casting Special Beam keeps
            // its green aura and ground effects but gathers in yellow.
            if (Has(move, "Final Flash", "Big Bang", "Destructo", "Special Beam",
                    "Solar Flare", "Final Explosion")) return new Color(1f, 0.9f, 0.4f);
            if (Has(move, "Gamma Burst")) return new Color(0.5f, 1f, 0.45f);
            return main;
        }

        private static MC_SigCast.Who PickHero(MC_AbilityCtx c, string move) {
            string who = c.bp != null && c.bp.Entity != null && c.bp.Entity.Name != null
                ? c.bp.Entity.Name : "";
            if (Has(who, "All Might", "Toshinori")) return AllMight;
            if (Has(who, "Midoriya", "Deku")) return Deku;
            if (Has(who, "Bakugo")) return Bakugo;
            if (Has(who, "Todoroki")) return Todoroki;
            if (Has(who, "Endeavor")) return Endeavor;
            if (Has(who, "Shigaraki")) return Shigaraki;
            if (Has(who, "All For One")) return AllForOne;
            if (Has(who, "Dabi")) return Dabi;
            // Cremation is tested before the generic fire words, so it keeps Dabi's blue pair
            // instead of Endeavor's.
            if (Has(move, "Cremation")) return Dabi;
            if (Has(move, "Hellflame", "Prominence", "Jet Burn", "Flashfire", "Hell Spider", "Vanishing Fist"))
                return Endeavor;
            // Matching is a case-insensitive substring test, so any move containing these
            // fragments resolves here, ahead of the Bakugo and later checks.
            if (Has(move, "Ice", "Freeze", "Heatwave", "Frost", "Glacier", "Half-")) return Todoroki;
            if (Has(move, "AP Shot", "Howitzer", "Cluster", "Stun Grenade", "Blast", "Explod", "Explos"))
                return Bakugo;
            // "Ash " keeps its trailing space, so it matches only when some character follows
            // "Ash".
            if (Has(move, "Decay", "Overhaul", "Crumbl", "Ash ", "Jaku")) return Shigaraki;
            if (Has(move, "Steal", "Quirk", "All For One", "Air Cannon", "Rivet", "Warp", "Nomu",
                    "Search", "Demon Lord")) return AllForOne;
            if (Has(move, "Dark Shadow")) return Tokoyami;
            if (Has(move, "United States", "Texas", "Carolina", "Oklahoma", "New Hampshire", "Plus Ultra"))
                return AllMight;
            if (Has(move, "Smash", "One For All", "Air Force", "Blackwhip", "Fa Jin", "Full Cowl",
                    "Gearshift", "Shoot Style", "Danger Sense", "Smokescreen", "Float")) return Deku;
            return Plain;
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test that returns true on the first word found in
        /// text. text must not be null, since IndexOf is called on it. With no words it returns
        /// false.
        /// </summary>
        static bool Has(string text, params string[] words) {
            for (int i = 0; i < words.Length; i++)
                if (text.IndexOf(words[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// ByMove is an exact lookup with the default case-sensitive string comparer. Only on a
        /// miss is the unit name scanned. A unit named Maki casting "Black Flash" gets Yuji from
        /// the table, while an unlisted move by the same unit gets Toji through the "Maki" key.
        /// </summary>
        private static MC_SigCast.Who Pick(MC_AbilityCtx c, string move) {
            Who who;
            if (ByMove.TryGetValue(move, out who))
                return who;
            // Unlike the other pickers, a null or empty name skips the scan rather than becoming
            // the empty string.
            string unit = c.bp != null && c.bp.Entity != null ? c.bp.Entity.Name : null;
            // Array order decides ties: a name containing both Sukuna and Yuji resolves to Sukuna,
            // which is listed first.
            if (!string.IsNullOrEmpty(unit))
                foreach (KeyValuePair<string, Who> pair in ByUnit)
                    if (unit.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                        return pair.Value;
            return Cursed;
        }

        // Per-attack technique colours drawn from the move name.
        static Color MoveColour(string move, Color main) {
            // Exact, case-sensitive names only. Cast uses it just for the jujutsu hand gather, so
            // aura and ground keep the picked colour.
            switch (move) {
                case "Red":
                case "Reversal Red - Point Blank":
                    return new Color(1f, 0.15f, 0.15f);
                case "Hollow Purple": case "Hollow Purple 200%": return new Color(0.7f, 0.3f, 1f);
                case "Fuga": return new Color(1f, 0.45f, 0.08f);
                case "Kamutoke": return new Color(1f, 0.9f, 0.5f);
                case "Black Flash": case "Black Flash Chain": case "Divergent Black Flash":
                    return new Color(1f, 0.2f, 0.15f);
            }
            return main;
        }

        // 3 for heavy techniques, 1 for light ones, 2 for the rest.
        static int Weight(string move) {
            // Heavy substrings are tested before light ones, so a name matching both lists gets 3.
            // "Kamehameha" gives 3 and "Instant Transmission" gives 1, while "Destructo Disc"
            // matches neither list and gets 2. Jujutsu casts bypass this and use the Heavy and
            // Light sets.
            if (Has(move, "United States", "100%", "Howitzer", "Prominence", "Heaven-Piercing",
                "Flashfreeze", "Jaku", "Demon Lord", "Cluster", "Spirit Bomb", "Final",
                "Kamehameha", "Big Bang", "Hakai", "Galick", "Special Beam", "Super Saiyan",
                "Ultra Ego", "Great Ape", "Gamma Burst", "Dragon Fist", "Majin", "Kaioken",
                "Orange Piccolo", "Full Cowl", "One For All %")) return 3;
            if (Has(move, "Afterimage", "Instant Transmission", "Senzu", "Nimbus", "Danger Sense",
                "Recipro", "Float", "Weighted", "Solar Flare", "Multiform", "Smokescreen",
                "Erasure", "Zero Gravity", "Power Pole", "Stretch Arm")) return 1;
            return 2;
        }

        // Form changes keep their aura for the whole duration of the cast.
        static bool IsForm(string move) {
            // Substring match, so "Super Saiyan Blue" and "Super Saiyan 3" both count. Cast asks
            // only for non-jujutsu actions.
            return Has(move, "Super Saiyan", "Kaioken", "Ultra Ego", "Majin Vegeta",
                "Orange Piccolo", "Great Ape", "Saiyan Blood", "Full Cowl", "One For All %");
        }

        // When each fighter last cast a themed technique, and in which family.
        static readonly Dictionary<DataHandler, float> activeAt = MC_BattleReset.Track(
            new Dictionary<DataHandler, float>());
        /// <summary>
        /// Family of each fighter's last themed cast, read by Fam. Cast only overwrites it and
        /// never removes an entry.
        /// </summary>
        private static readonly Dictionary<DataHandler, MC_FxStyle.Family> activeFam = MC_BattleReset.Track<DataHandler, MC_FxStyle.Family>(
            new Dictionary<DataHandler, MC_FxStyle.Family>());
        /// <summary>
        /// Time of the last aura burst; a heavy non-form cast raises a new aura only when more than
        /// 8 has passed since this.
        /// </summary>
        static readonly Dictionary<DataHandler, float> auraAt = MC_BattleReset.Track(
            new Dictionary<DataHandler, float>());
        /// <summary>
        /// Per-fighter cast counter: 0 on the first counted cast, then +1 each time. Cast uses its
        /// parity to thin weight-2 effects.
        /// </summary>
        static readonly Dictionary<DataHandler, int> count = MC_BattleReset.Track(
            new Dictionary<DataHandler, int>());

        /// <summary>
        /// activeAt holds the cast time, not an end time, hence until + 25f: true for 25 after a
        /// themed cast while effects are on. A cast outside the three categories removes the entry
        /// and ends it at once.
        /// </summary>
        public static bool Active(MC_AbilityCtx c) {
            float until;
            return c != null && c.data != null && MC_SigFx.On
                && activeAt.TryGetValue(c.data, out until) && Time.time < until + 25f;
        }

        /// <summary>
        /// Falls back to Plain when nothing is recorded. Unlike Active, it ignores MC_SigFx.On and
        /// the entry's age.
        /// </summary>
        public static MC_FxStyle.Family Fam(MC_AbilityCtx c) {
            MC_FxStyle.Family fam;
            return c != null && c.data != null && activeFam.TryGetValue(c.data, out fam) ? fam : MC_FxStyle.Family.Plain;
        }

        /// <summary>
        /// State updates come before the throttle, so activeAt and activeFam refresh even on casts
        /// that spawn nothing. Weight-1 non-form casts are stamped in last but never counted.
        /// </summary>
        public static void Cast(MC_AbilityCtx c, AbAction a) {
            // Dry runs and fighters without a mainRig change no state at all.
            if (a == null || c == null || c.dry || c.data == null || c.data.mainRig == null) return;
            DataHandler data = c.data;
            bool jujutsu = a.Category == "Jujutsu Kaisen";
            bool hero = a.Category == "My Hero Academia";
            bool ki = a.Category == "Dragon Ball";
            // Only activeAt is cleared here; the family, aura time and counter survive for the
            // next themed cast.
            if (!jujutsu && !hero && !ki) {
                activeAt.Remove(data);
                return;
            }
            // With effects off nothing is recorded. Active also tests On, so it reports false
            // meanwhile.
            if (!MC_SigFx.On) {
                return;
            }
            // For the hero category, the family comes from the windup family, cast to int and
            // mapped through MC_FxStyle.FromWindup.
            MC_FxStyle.Family fam = jujutsu ? MC_FxStyle.Family.Jujutsu
                : ki ? MC_FxStyle.Family.Ki
                : MC_FxStyle.FromWindup((int)MC_WindUps.FamilyOf(a));
            activeAt[data] = Time.time;
            activeFam[data] = fam;
            float lastAt;
            // Casts at 10.0, 10.3 and 10.5 spawn effects only at 10.0 and 10.5. The 10.3 cast
            // returns early without moving last, and 10.5 is not below 10.0 + 0.4.
            if (last.TryGetValue(data, out lastAt) && Time.time < lastAt + 0.4f) {
                return;
            }
            last[data] = Time.time;
            Who who = jujutsu ? Pick(c, a.Name) : hero ? PickHero(c, a.Name) : PickKi(c, a.Name);
            Color color = MC_AnimeKit.Col(c, who.a);
            // If Col hands back a different colour, the preset second colour is dropped and
            // replaced by that colour moved 60% of the way to white.
            Color b = (color == who.a ? who.b : Color.Lerp(color, Color.white, 0.6f));
            // Jujutsu weights need an exact name in Heavy, then Light; a name in neither gets 2.
            int weight = jujutsu ? (Heavy.Contains(a.Name) ? 3 : (Light.Contains(a.Name) ? 1 : 2)) : Weight(a.Name);
            // Gives 1.25, 0.7 or 0.4 for weight 3, 2 or 1, or 0.3 for every weight when WindOff is
            // true.
            float wind = ((!MC_AnimeKit.WindOff(c)) ? ((weight == 3) ? 1.25f : ((weight == 2) ? 0.7f : 0.4f)) : 0.3f);
            Transform rig = data.mainRig.transform;
            bool form = !jujutsu && IsForm(a.Name);
            // Light casts that are not forms end here with no visual, after last is stamped and
            // before the counter advances.
            if (!form && weight <= 1) {
                return;
            }
            int prev;
            int casts = (count.TryGetValue(data, out prev) ? (prev + 1) : 0);
            count[data] = casts;
            float auraTime;
            // Forms always raise the aura. Heavy casts do so only when none was raised in the last
            // 8: heavy casts at 0 and 5 get an aura only at 0, and the 5 cast falls through to the
            // gather below.
            if (form || (weight >= 3 && (!auraAt.TryGetValue(data, out auraTime) || Time.time > auraTime + 8f))) {
                auraAt[data] = Time.time;
                // A form's life is its duration clamped to [wind + 1.5, 60], so a weight-3 form
                // with duration 0 gets 2.75. Other casts get wind + 0.6.
                float life = (form ? Mathf.Clamp(c.duration, wind + 1.5f, 60f) : (wind + 0.6f));
                if (MC_SigFx.AuraOn)
                    MC_SigFx.Aura(rig, who.kind, color, b, life, fam);
                // Runs even when AuraOn is false. The third argument is 1.4 + 0.4 × weight, so 2.6
                // at weight 3.
                MC_SigFx.Ground(rig, color, 1.4f + 0.4f * weight, wind + 0.1f, weight, fam);
            } else if (weight == 2 && casts % 2 == 1) {
                MC_SigFx.Ground(rig, color, 1.2f, wind, 1, fam);
                return;
            }
            // Forms also reach here after their aura. The gather is skipped whenever who.kind
            // equals the enum's zero value.
            if (weight >= 2 && who.kind != 0) {
                // Falls back to the rig when no right hand is set.
                Transform hand = ((data.rightHand != null) ? data.rightHand : rig);
                Color col = jujutsu ? MoveColour(a.Name, color) : ki ? KiColour(a.Name, color) : color;
                MC_SigFx.Gather(hand, col, 0.22f + 0.1f * weight, wind * 0.85f, fam);
                // Any action whose name starts with "Hollow Purple" adds two larger gathers:
                // Gojo's main colour on the left hand and red on the right. Without a left hand,
                // only the first gather is made.
                if (a.Name.StartsWith("Hollow Purple") && data.leftHand != null) {
                    MC_SigFx.Gather(data.leftHand, Gojo.a, 0.3f + 0.17f * weight, wind * 0.85f, fam);
                    MC_SigFx.Gather(hand, new Color(1f, 0.15f, 0.15f), 0.3f + 0.17f * weight, wind * 0.85f, fam);
                }
            }
        }
    }
}
