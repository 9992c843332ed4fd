/*
 * Builds the fixed list of premade MC_Premades.Hero values for the static partial class
 * MC_Premades through one private method, Roster. Every entry is a single nested expression. The
 * innermost H call takes a display name, a pipe-separated token string, a number, a colour and two
 * more numbers, and each call wrapped around it receives the value returned from inside plus its
 * own arguments. The entries are appended to a local list in source order and the list is
 * returned. The only state is a handful of colour locals declared at the top and reused by several
 * entries.
 */
namespace GarneNo
{
    public static partial class MC_Premades
    {
        /// <summary>
        /// Each call builds a new List and re-runs every builder call, so nothing is cached between
        /// calls. C# evaluates the innermost call of each entry first. The prefixes on an entry's
        /// first line are therefore applied right to left, and the trailing argument groups, read
        /// top to bottom, line up with them from the inside out. To add a step, put a prefix at the
        /// front and its arguments at the matching place near the end. A miscount either fails to
        /// compile or binds the values to the wrong wrapper.
        /// </summary>
        static System.Collections.Generic.List<MC_Premades.Hero> Roster()
        {
            // UnityEngine.Color is a struct and the alpha defaults to 1 when only three channels
            // are given. This value is copied into the three Gojo Satoru entries, so editing it
            // changes all three at once and no other entry.
            UnityEngine.Color cGojoEye = new UnityEngine.Color(0.45f, 0.7f, 1f);
            // Passed as H's colour by the three Ryomen Sukuna entries, by the Monkey D. Luffy
            // entry and by the Darth Vader entry, so one edit here reaches all five.
            UnityEngine.Color cRedEye = new UnityEngine.Color(0.85f, 0.1f, 0.1f);
            // Shared by the Hakari Kinji, DIO and Giorno Giovanna entries and by every All Might
            // entry, including the playable one and the repeated copies further down.
            UnityEngine.Color cCurseEye = new UnityEngine.Color(1f, 0.8f, 0.2f);
            // Used by exactly two entries, Sasuke Uchiha and Jotaro Kujo. Changing it affects
            // both.
            UnityEngine.Color cDismantleEye = new UnityEngine.Color(0.6f, 0.3f, 1f);
            // Read by Piccolo, both Roronoa Zoro entries, all four Izuku Midoriya entries, Hulk
            // and Gon Freecss.
            UnityEngine.Color cCloneEye = new UnityEngine.Color(0.3f, 0.95f, 0.45f);
            // Shared by Jogo, Naruto Uzumaki and Kyojuro Rengoku. Jogo and Rengoku also pass the
            // same four integers, 1, 2, 5, 1, to Look.
            UnityEngine.Color cShadowEye = new UnityEngine.Color(1f, 0.55f, 0.1f);
            // Only the Byakuya Kuchiki entry passes this colour.
            UnityEngine.Color cInvertEye = new UnityEngine.Color(1f, 0.55f, 0.75f);
            // Passed by both Trafalgar Law entries and by Aang.
            UnityEngine.Color cCyanEye = new UnityEngine.Color(0.3f, 0.9f, 1f);
            // Entries land in the order of the r.Add calls below, and that order is what callers
            // see. Nothing checks names, so two entries with the same display name both stay in
            // the list.
            var r = new System.Collections.Generic.List<MC_Premades.Hero>();

            // The chain runs from H outward through W, Skin, Wear, Look and Tough, then the S, M
            // and Then steps, and ends with the two Pa calls whose arguments close the statement.
            // So "Six Eyes and Infinity" is the first S applied, "Reverse Cursed Technique" the
            // last S, and the Pa tuples starting 68 and 16 come after it. Each M sits just outside
            // the S written before it, for example "modSize", 30f after "Blue". Then pairs "onHit"
            // with "Blue", the name of an S further in.
            r.Add(Pa(Pa(S(S(M(S(S(M(S(S(S(S(M(S(S(S(S(Then(S(M(S(S(Tough(Look(Wear(Skin(W(H("Gojo Satoru", "monk|sensei|squire", 2800f, cGojoEye, 1.1f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.9f, 0.86f)),
                new[]{"legacy_superboxer_hair001 #F4F6FA", "sporty_headband001 #0E0E10", "asia_chukonu_shirt001|Coat001 #15121F/#15121F", "Pants003 #15121F", "Shoes001 #0E0E10"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.45f, 0.8f, 1f), 0, 0, 0, 5, true, false),
                true, 15f), "Six Eyes and Infinity", BattleStart, 0f, 999f, false),
                "Blue", Every, 7f, 7f, false), "modSize", 30f), "Red", EnemyWithin, 12f, 9f, false), "onHit", "Blue"), "Lapse Blue Rush", Crowd, 3f, 12f, false),
                "Reversal Red - Point Blank", EnemyWithin, 6f, 10f, false), "Blue Teleport Strike", EnemyFar, 12f, 6f, false),
                "Black Flash", EnemyWithin, 3f, 8f, false), "mastery", true), "Blindfold Off", HealthBelow, 70f, 60f, false),
                "Maximum Output Blue", Crowd, 5f, 22f, false), "Infinite Void - 0.2 Seconds", Surrounded, 3f, 25f, false),
                "Hollow Purple", Crowd, 3f, 20f, true), "modPierce", true), "Hollow Purple 200%", HealthBelow, 35f, 60f, true),
                "Infinite Void", EnemyWithin, 10f, 40f, true), "domRefine", 160f), "Domain Amplification", EnemyDomain, 20f, 25f, false),
                "Reverse Cursed Technique", HealthBelow, 30f, 45f, false), 68, 0f, 12f, 4f, 30f), 16, 1f, 3f, 4f, 30f));
            // Same layering as the first Gojo entry but with no Then and no Pa, so the statement
            // ends with the "Reverse Cursed Technique" S. The Summons call wraps the "Summon
            // Mahoraga" S directly and passes three pipe-separated names. The M keys used here are
            // "count" (10), "modCopies", "targetFilter", "modStatus", "modPierce" and "domRefine"
            // (170f), each just outside the S before it. W gets a string starting with '=' where
            // most entries pass "fists".
            r.Add(S(S(M(S(Summons(S(M(S(M(S(S(S(M(S(S(M(S(M(S(Tough(Look(Wear(Skin(W(H("Ryomen Sukuna", "samurai|berserker|squire", 3000f, cRedEye, 1f, 1f), "=Sukuna's Fists"), new UnityEngine.Color(0.95f, 0.8f, 0.68f)),
                new[]{"CrazyHair001 #E89AA8", "Asia_Pants002 #1F2233", "Asia_Belt001 #7A4A2A", "Sneaker001 #A8282C/#A8282C/#1A1A1A"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.15f, 0.15f), 1, 2, 4, 1, true, false),
                true, 0f), "King of Curses", BattleStart, 0f, 999f, false),
                "count", 10), "Dismantle", Every, 4f, 4f, false), "modCopies", 1), "Dismantle Storm", Crowd, 3f, 10f, false),
                "Cleave", EnemyWithin, 3f, 6f, false), "targetFilter", 1), "Divergent Black Flash", EnemyWithin, 4f, 9f, false),
                "Kamutoke", EnemyFar, 14f, 14f, false), "Fuga", Crowd, 4f, 20f, true), "modStatus", 1), "World-Cutting Slash", HealthBelow, 50f, 30f, true),
                "modPierce", true), "Summon Mahoraga", HealthBelow, 40f, 999f, false),
                "super boxer|giant|ogre"), "Malevolent Shrine", EnemyWithin, 10f, 40f, true), "domRefine", 170f), "Domain Amplification", EnemyDomain, 20f, 25f, false),
                "Reverse Cursed Technique", HealthBelow, 35f, 40f, false));
            // A shorter Gojo variant: six S steps over Tough and no M, Then or Pa. H's third
            // number is 2200f, against 2800f for the first Gojo entry and 4000f for the Shinjuku
            // one. Tough gets 10f against 15f and 20f. "Reversal Red - Point Blank" is the
            // outermost S here, using HealthBelow 50f, 25f, true, while the first entry gives it
            // EnemyWithin 6f, 10f, false. The cGojoEye value and the Look arguments are the same
            // as in the other two Gojo entries.
            r.Add(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Gojo Satoru (Young)", "monk|sensei|squire", 2200f, cGojoEye, 1.05f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.9f, 0.86f)),
                new[]{"legacy_superboxer_hair001 #F4F6FA", "Glasses003 #101014", "asia_chukonu_shirt001|Coat001 #1B1D33/#1B1D33", "Pants003 #1B1D33", "Shoes001 #101014"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.45f, 0.8f, 1f), 0, 0, 0, 5, true, false),
                true, 10f), "Six Eyes and Infinity", BattleStart, 0f, 999f, false),
                "Blue", Every, 7f, 7f, false), "Red", EnemyWithin, 12f, 9f, false), "Lapse Blue Rush", Crowd, 3f, 13f, false),
                "Blue Teleport Strike", EnemyFar, 12f, 7f, false), "Reversal Red - Point Blank", HealthBelow, 50f, 25f, true));
            // Follows the first Gojo entry call for call, but has no "Blindfold Off" and no
            // "Infinite Void - 0.2 Seconds" S. Several numbers differ: H 4000f instead of 2800f,
            // Tough 20f instead of 15f, "Blue" Every 5f, 5f instead of 7f, 7f, modSize 40f instead
            // of 30f, "Hollow Purple 200%" HealthBelow 60f instead of 35f, and domRefine 180f
            // instead of 160f. The closing Pa pair repeats the 68 and 16 tuples unchanged.
            r.Add(Pa(Pa(S(S(M(S(S(M(S(S(M(S(S(S(S(Then(S(M(S(S(Tough(Look(Wear(Skin(W(H("Gojo Satoru (Shinjuku)", "monk|sensei|squire", 4000f, cGojoEye, 1.12f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.9f, 0.86f)),
                new[]{"legacy_superboxer_hair001 #F4F6FA", "Shirt001 #121214", "BaggyPants001|KarateGiPants001 #EDEDED", "Shoes001 #101014"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.45f, 0.8f, 1f), 0, 0, 0, 5, true, false),
                true, 20f), "Six Eyes and Infinity", BattleStart, 0f, 999f, false),
                "Blue", Every, 5f, 5f, false), "modSize", 40f), "Red", EnemyWithin, 12f, 7f, false), "onHit", "Blue"), "Lapse Blue Rush", Crowd, 3f, 10f, false),
                "Reversal Red - Point Blank", EnemyWithin, 6f, 8f, false), "Blue Teleport Strike", EnemyFar, 12f, 5f, false),
                "Black Flash", EnemyWithin, 3f, 7f, false), "mastery", true), "Maximum Output Blue", Crowd, 5f, 18f, false),
                "Hollow Purple", Crowd, 3f, 16f, true), "modPierce", true), "Hollow Purple 200%", HealthBelow, 60f, 45f, true),
                "Infinite Void", EnemyWithin, 10f, 35f, true), "domRefine", 180f), "Domain Amplification", EnemyDomain, 20f, 20f, false),
                "Reverse Cursed Technique", HealthBelow, 40f, 30f, false), 68, 0f, 12f, 4f, 30f), 16, 1f, 3f, 4f, 30f));
            // Compared with the first Sukuna entry, this one adds a "Mahoraga's Wheel" S with
            // BigHit 15f, 25f just outside the "count" M, and drops "Kamutoke". "Dismantle" uses
            // Every 3.5f, 3.5f instead of 4f, 4f, and "Summon Mahoraga" uses HealthBelow 50f
            // instead of 40f. The Summons call and its three pipe-joined names are the same. H
            // passes 3600f and 1.05f where the first entry passes 3000f and 1f.
            r.Add(S(S(M(S(Summons(S(M(S(M(S(S(M(S(S(M(S(S(M(S(Tough(Look(Wear(Skin(W(H("Ryomen Sukuna (Shinjuku)", "samurai|berserker|squire", 3600f, cRedEye, 1.05f, 1f), "=Sukuna's Fists"), new UnityEngine.Color(0.96f, 0.86f, 0.78f)),
                new[]{"Farmer_Halfling_Hair001 #121216", "KarateGiShirt002 #F2F2F2/#F2F2F2", "KarateGiPants001|Asia_Pants002 #F2F2F2", "Ancient_Sandals_Low #2A2A2A"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.15f, 0.15f), 1, 2, 4, 1, true, false),
                true, 0f), "King of Curses", BattleStart, 0f, 999f, false),
                "count", 10), "Mahoraga's Wheel", BigHit, 15f, 25f, false),
                "Dismantle", Every, 3.5f, 3.5f, false), "modCopies", 1), "Dismantle Storm", Crowd, 3f, 9f, false),
                "Cleave", EnemyWithin, 3f, 6f, false), "targetFilter", 1), "Divergent Black Flash", EnemyWithin, 4f, 8f, false),
                "Fuga", Crowd, 4f, 18f, true), "modStatus", 1), "World-Cutting Slash", HealthBelow, 70f, 25f, true),
                "modPierce", true), "Summon Mahoraga", HealthBelow, 50f, 999f, false),
                "super boxer|giant|ogre"), "Malevolent Shrine", EnemyWithin, 10f, 35f, true), "domRefine", 180f), "Domain Amplification", EnemyDomain, 20f, 20f, false),
                "Reverse Cursed Technique", HealthBelow, 40f, 35f, false));
            // This Sukuna variant has no "Summon Mahoraga" S and no Summons call, so the
            // "domRefine" M ends up just outside "Malevolent Shrine". "Dismantle" fires at Every
            // 2.5f, the lowest of the three Sukuna entries, and "modCopies" is 2 where the others
            // pass 1. Tough gets 15f while the other two get 0f. H passes 4800f and 1.3f.
            r.Add(S(S(M(S(M(S(M(S(S(S(M(S(S(M(S(M(S(Tough(Look(Wear(Skin(W(H("Ryomen Sukuna (Heian)", "samurai|berserker|squire", 4800f, cRedEye, 1.3f, 1f), "=Sukuna's Fists"), new UnityEngine.Color(0.93f, 0.8f, 0.7f)),
                new[]{"CrazyHair001 #E89AA8", "Asia_Pants002 #1F2233", "Asia_Belt001 #E8E2D2", "Ancient_Sandals_Low #2A2A2A"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.15f, 0.15f), 1, 2, 4, 1, true, false),
                true, 15f), "King of Curses", BattleStart, 0f, 999f, false),
                "count", 10), "Dismantle", Every, 2.5f, 2.5f, false), "modCopies", 2), "Dismantle Storm", Crowd, 3f, 8f, false),
                "Cleave", EnemyWithin, 3f, 5f, false), "targetFilter", 1), "Divergent Black Flash", EnemyWithin, 4f, 7f, false),
                "Kamutoke", EnemyFar, 14f, 11f, false), "Fuga", Crowd, 4f, 16f, true), "modStatus", 1), "World-Cutting Slash", HealthBelow, 80f, 22f, true),
                "modPierce", true), "Malevolent Shrine", EnemyWithin, 10f, 30f, true), "domRefine", 200f), "Domain Amplification", EnemyDomain, 20f, 18f, false),
                "Reverse Cursed Technique", HealthBelow, 45f, 30f, false));
            // "Mahoraga's Wheel" is used for two separate S steps: BigHit 10f, 15f, false near the
            // inside and HealthBelow 50f, 40f, true as the outermost. Both calls stay in the
            // chain. H's last two numbers, 1.6f and 0.9f, are also passed by the Hulk entry. This
            // Look call ends with false, false, where most entries pass true as the first of the
            // pair.
            r.Add(S(S(S(S(Tough(Look(Wear(Skin(W(H("Mahoraga", "berserker|giant|squire", 4500f, new UnityEngine.Color(0.95f, 0.85f, 0.4f), 1.6f, 0.9f), "=Sword of Extermination"), new UnityEngine.Color(0.92f, 0.92f, 0.9f)),
                new[]{"Asia_Pants002 #2E3D38", "Asia_Belt005|Asia_Belt001 #DADAD2"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                true, 20f), "Mahoraga's Wheel", BigHit, 10f, 15f, false),
                "Divergent Fist", EnemyWithin, 4f, 6f, false), "Cleave", EnemyWithin, 4f, 8f, false),
                "Mahoraga's Wheel", HealthBelow, 50f, 40f, true));
            // The Then step wraps the "mastery" M and links "onHit" to "Black Flash Chain", the
            // same name as the outermost S (HealthBelow 50f, 20f, true). Compared with the plain
            // Yuji Itadori entry further down: "Divergent Fist" uses Every 3.5f instead of 4f, H
            // passes 3200f instead of 2200f, and Tough passes 10f instead of 0f. This entry also
            // has the extra "Dismantle", "Cleave" and "Reverse Cursed Technique" steps.
            r.Add(S(S(S(M(S(S(Then(M(S(M(S(Tough(Look(Wear(Skin(W(H("Yuji Itadori (Shinjuku)", "squire|monk", 3200f, new UnityEngine.Color(1f, 0.35f, 0.25f), 1.02f, 1.1f), "fists"), new UnityEngine.Color(0.95f, 0.8f, 0.68f)),
                new[]{"Farmer_Halfling_Hair001 #D9C6A0", "WetSuit001 #0E0E10/#0E0E10/#0E0E10", "Scarf001 #7A1A1E", "wilnyl_Gloves001 #8A2226", "Sneaker001 #A8282C/#A8282C/#1A1A1A"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 1, 0, 0, true, false),
                true, 10f), "Divergent Fist", Every, 3.5f, 3.5f, false), "modEcho", true), "Black Flash", EnemyWithin, 3f, 5f, false), "mastery", true),
                "onHit", "Black Flash Chain"), "Dismantle", EnemyFar, 8f, 7f, false), "Cleave", EnemyWithin, 3f, 8f, false), "targetFilter", 1),
                "Reverse Cursed Technique", HealthBelow, 40f, 40f, false), "Simple Domain", EnemyDomain, 20f, 18f, false), "Black Flash Chain", HealthBelow, 50f, 20f, true));
            // EyeStyle with 1 sits between Wear and Look. Look receives an explicit colour and 1f,
            // where most entries pass default and 0f. The same Look arguments appear in the plain
            // Mahito entry. "mastery" is applied twice, once after "Idle Transfiguration" and once
            // after "Black Flash", and each M acts on the value returned by the S just inside it.
            r.Add(S(S(S(M(S(S(S(M(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Mahito (Instant Spirit Body)", "monk|squire|berserker", 3300f, new UnityEngine.Color(0.55f, 0.7f, 0.85f), 1.15f, 1.1f), "fists"), new UnityEngine.Color(0.55f, 0.6f, 0.72f)),
                new[]{"legacy_superboxer_hair001 #8C9AB4", "Pants003 #15151A"}), 1),
                new UnityEngine.Color(0.72f, 0.8f, 0.9f), 1f, default(UnityEngine.Color?), 3, 5, 0, 0, true, false),
                true, 10f), "Soul Body", BattleStart, 0f, 999f, false), "Idle Transfiguration", Every, 5f, 5f, false), "mastery", true),
                "Body Repel", EnemyWithin, 5f, 5f, false), "Polymorphic Soul Isomer", Crowd, 3f, 10f, false),
                "Black Flash", EnemyWithin, 3f, 8f, false), "mastery", true), "Many-Soul Shield", BigHit, 15f, 10f, false),
                "Self-Embodiment of Perfection", EnemyWithin, 10f, 30f, true), "Domain Amplification", EnemyDomain, 20f, 20f, false));
            // Tough gets false and 10f, and Look ends with true, true. The Then step links "onHit"
            // to "Frame Trap", which is not an S name in this entry. "Supersonic Punch" is the
            // only S in the roster that uses SlotHits. Four Pa calls close the chain; their first
            // values run 147, 148, 149, 150 from the inside out. MC_ProjFx.Blue is passed to H in
            // place of a Color literal.
            r.Add(Pa(Pa(Pa(Pa(S(S(S(S(S(S(S(S(S(S(M(S(S(Then(S(Tough(Look(Wear(Skin(W(H("Naoya Zenin", "ninja|samurai|squire", 1800f, MC_ProjFx.Blue, 1f, 1.15f), "fists"), new UnityEngine.Color(0.95f, 0.82f, 0.7f)),
                new[]{"western_hair001 #D8C890", "asia_hwacha_shirt001|Asia_Clothing001 #1E2433/#EDEDED", "Asia_Pants002 #9A9AA0", "Asia_Shoes002 #1A1A1C"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 2, true, true),
                false, 10f), "24 FPS Dash", Every, 5f, 5f, false), "onHit", "Frame Trap"), "Projection Acceleration", BattleStart, 0f, 12f, false),
                "Afterimage Barrage", EnemyWithin, 6f, 9f, false), "mastery", true), "Projection Mode", EnemyWithin, 14f, 25f, true), "Frame Skip", BigHit, 12f, 15f, false),
                "Frame Cancel", WhenHit, 0f, 12f, false), "Jump Cut", EnemyFar, 14f, 7f, false), "Freeze Frame Kick", EnemyWithin, 5f, 12f, false),
                "Double Exposure", EnemyWithin, 8f, 22f, false), "Frame Rewind", Surrounded, 2f, 16f, false), "Final Cut", EnemyWithin, 6f, 10f, false),
                "Director's Cut", HealthBelow, 35f, 999f, true), "Supersonic Punch", SlotHits, 3f, 12f, false),
                147, 10f, 4f, 4f, 0f), 148, 0f, 1.5f, 4f, 40f), 149, 40f, 35f, 4f, 0f), 150, 0f, 0f, 4f, 100f));
            // Shares W, Skin, Wear, Look and Tough with the other Naoya Zenin entry; only H
            // differs, with 1700f and 1.2f instead of 1800f and 1.15f. It has no M or Then. Its
            // three Pa calls start 151, 147 and 149. The 147 and 149 tuples repeat the other Naoya
            // entry's exactly, 10f, 4f, 4f, 0f and 40f, 35f, 4f, 0f. "Last Frame" uses HealthBelow
            // 35f, 999f, true, the same numbers as that entry's "Director's Cut".
            r.Add(Pa(Pa(Pa(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Naoya Zenin (Clan Head)", "ninja|samurai|squire", 1700f, MC_ProjFx.Blue, 1f, 1.2f), "fists"), new UnityEngine.Color(0.95f, 0.82f, 0.7f)),
                new[]{"western_hair001 #D8C890", "asia_hwacha_shirt001|Asia_Clothing001 #1E2433/#EDEDED", "Asia_Pants002 #9A9AA0", "Asia_Shoes002 #1A1A1C"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 2, true, true),
                false, 10f), "Frame Rush", EnemyWithin, 10f, 6f, false), "Snap Step", EnemyFar, 12f, 5f, false), "Brink Strike", EnemyWithin, 6f, 9f, false),
                "Break the Frame", EnemyWithin, 4f, 8f, false), "Frame Check", WhenHit, 0f, 10f, false), "Contempt", Surrounded, 2f, 20f, false),
                "Projection Acceleration", BattleStart, 0f, 12f, false), "Last Frame", HealthBelow, 35f, 999f, true),
                151, 10f, 25f, 6f, 0f), 147, 10f, 4f, 4f, 0f), 149, 40f, 35f, 4f, 0f));
            // The Then step points "onHit" at "Black Flash Chain", which is the very next S
            // outward (HealthBelow 40f, 25f, true). "Simple Domain" closes the entry with
            // EnemyDomain 20f, 20f; the Shinjuku variant passes 20f, 18f. Tough here gets 0f.
            r.Add(S(S(Then(M(S(M(S(Tough(Look(Wear(Skin(W(H("Yuji Itadori", "squire|monk", 2200f, new UnityEngine.Color(1f, 0.35f, 0.25f), 1f, 1f), "fists"), new UnityEngine.Color(0.95f, 0.8f, 0.68f)),
                new[]{"Farmer_Halfling_Hair001 #E07890", "Hoodie003 #1A1E2C/#A8262B", "BaggyPants001|Pants003 #1A1E2C", "Sneaker001 #A8282C/#A8282C/#F2F2F2"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 1, 0, 0, true, false),
                true, 0f), "Divergent Fist", Every, 4f, 4f, false), "modEcho", true), "Black Flash", EnemyWithin, 3f, 7f, false), "mastery", true),
                "onHit", "Black Flash Chain"), "Black Flash Chain", HealthBelow, 40f, 25f, true), "Simple Domain", EnemyDomain, 20f, 20f, false));
            // There is no Tough step, so the first S wraps Look directly. The "Mahoraga's Wheel" S
            // reuses a name from the Mahoraga entry, but here it is HealthBelow 35f, 60f, true.
            // "Shadow Clones (with abilities)" is a BattleStart S here, while the Sung Jinwoo
            // entry triggers it on HealthBelow. Both entries pass 5, 5, 0, 0 as Look's four
            // integers.
            r.Add(S(S(S(M(S(Look(Wear(Skin(W(H("Megumi Fushiguro", "monk|squire", 1800f, new UnityEngine.Color(0.3f, 0.42f, 0.95f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.86f, 0.78f)),
                new[]{"legacy_superpeasant_hair001 #0E0E16", "asia_chukonu_shirt001|Coat001 #1A1A30/#1A1A30", "Pants003 #1A1A30", "Boots001 #8A6A3A/#8A6A3A"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 5, 5, 0, 0, true, false),
                "Nue", Every, 8f, 8f, false), "modChain", 2), "Shadow Clones (with abilities)", BattleStart, 0f, 40f, false),
                "Chimera Shadow Garden", EnemyWithin, 10f, 35f, true), "Mahoraga's Wheel", HealthBelow, 35f, 60f, true));
            // The outermost call is an M, so the statement ends with "modLifesteal", 25f, a key
            // not used by any other entry. It applies to the "Black Flash" S written just before
            // it. The prefix line begins with M for this reason, not with S.
            r.Add(M(S(S(S(Tough(Look(Wear(Skin(W(H("Hakari Kinji", "squire|peasant", 2200f, cCurseEye, 1f, 1f), "fists"), new UnityEngine.Color(0.93f, 0.78f, 0.65f)),
                new[]{"RockabillyHair001 #D8C27A", "FlaktJacket001|Hoodie001 #2F4A3A/#2F4A3A", "TankTop001 #EDEDED", "Pants003 #7A5E3A", "Boots001 #1A1A1C/#1A1A1C"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, true, false),
                true, 0f), "Jackpot", HealthBelow, 50f, 40f, false), "Idle Death Gamble", EnemyWithin, 10f, 40f, true),
                "Black Flash", EnemyWithin, 3f, 9f, false), "modLifesteal", 25f));
            // W receives "hammer|mace|club", a pipe-separated list with no leading '='.
            // "targetFilter" is 7 here; the Saitama and Shigeo Kageyama entries also pass 7, Darth
            // Vader passes 2, and the Jujutsu entries pass 1. With no Tough step, the first S
            // wraps Look.
            r.Add(S(M(S(Look(Wear(Skin(W(H("Hiromi Higuruma", "squire|peasant", 1700f, new UnityEngine.Color(0.95f, 0.8f, 0.4f), 1f, 1f), "hammer|mace|club"), new UnityEngine.Color(0.9f, 0.74f, 0.62f)),
                new[]{"wilnyl_hair001 #2E2218", "Suit #18181C/#F2F2F2/#1E3A28", "Pants003 #18181C", "Shoes001 #101014"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, true, false),
                "Deadly Sentencing", EnemyWithin, 9f, 30f, true), "targetFilter", 7), "Simple Domain", EnemyDomain, 20f, 20f, false));
            // Skin is skipped, so Wear takes W's result directly. Look is one of the few calls
            // given a colour and 1f as its first two arguments. Its integers 0, 7, 1, 0 share the
            // 7 with Tanjiro Kamado. The statement ends with the M "modChain", 1. The second Wear
            // token carries six slash-separated hex colours.
            r.Add(M(S(S(Look(Wear(W(H("Dagon", "peasant|squire", 2400f, new UnityEngine.Color(0.25f, 0.55f, 0.95f), 1.25f, 1f), "fists"),
                new[]{"SquidHat001 #D9606A/#D9606A", "TribalWaist001 #2A2E3A/#E8E0D0/#2A2E3A/#2A2E3A/#2A2E3A/#2A2E3A"}),
                new UnityEngine.Color(0.55f, 0.36f, 0.34f), 1f, default(UnityEngine.Color?), 0, 7, 1, 0, true, false),
                "Horizon of the Captivating Skandha", EnemyWithin, 10f, 30f, true), "Waterbending Whip", Every, 5f, 5f, false), "modChain", 1));
            // Uses cShadowEye, and Look's integers 1, 2, 5, 1 match the Kyojuro Rengoku entry
            // exactly. "modStatus" 1 follows "Ember Insects". The last two S steps, "Maximum
            // Meteor" and "Coffin of the Iron Mountain", both end with true.
            r.Add(S(S(S(M(S(Look(Wear(Skin(W(H("Jogo", "wizard|monk|squire", 2200f, cShadowEye, 1f, 1f), "fists"), new UnityEngine.Color(0.78f, 0.82f, 0.86f)),
                new[]{"ottomanian_scarf001 #EDEDE6", "Medieval_Cape002 #E2D84A", "BaggyPants001|Asia_Pants002 #22242E", "Boots002|Boots001 #4A3426"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 2, 5, 1, true, false),
                "Ember Insects", Every, 6f, 6f, false), "modStatus", 1), "Disaster Flames - Volcano", EnemyWithin, 6f, 10f, false),
                "Maximum Meteor", Crowd, 3f, 22f, true), "Coffin of the Iron Mountain", EnemyWithin, 10f, 35f, true));
            // No Tough step, so "Soul Body" wraps Look directly. The three closing Pa calls start
            // with 16, AllyHurt and 37. AllyHurt stands in the first position where other Pa calls
            // pass an integer literal. The 16 tuple, 3f, 2f, 4f, 30f, is also the first Pa of the
            // Naruto Uzumaki entry. Look's arguments equal those of the Instant Spirit Body entry.
            r.Add(Pa(Pa(Pa(S(S(S(S(S(S(S(S(S(S(S(S(S(M(S(S(Look(EyeStyle(Wear(Skin(W(H("Mahito", "monk|squire", 2000f, new UnityEngine.Color(0.55f, 0.7f, 0.85f), 1f, 1f), "fists"), new UnityEngine.Color(0.93f, 0.88f, 0.84f)),
                new[]{"Pirate_Hair004 #8FA3B0", "Pirate_Shirt004 #1E1E24/#3A4460", "Pants003 #1C1C22", "Shoes001 #EDEDED"}), 1),
                new UnityEngine.Color(0.72f, 0.8f, 0.9f), 1f, default(UnityEngine.Color?), 3, 5, 0, 0, true, false),
                "Soul Body", BattleStart, 0f, 999f, false), "Idle Transfiguration", Every, 6f, 6f, false), "mastery", true),
                "Body Repel", EnemyWithin, 5f, 6f, false), "Transfigured Humans", Every, 14f, 14f, false),
                "Polymorphic Soul Isomer", Crowd, 3f, 12f, false), "Many-Soul Shield", BigHit, 15f, 12f, false), "Shrink enemies", EnemyWithin, 6f, 12f, false),
                "Instant Spirit Body of Distorted Killing", HealthBelow, 50f, 60f, true), "Self-Embodiment of Perfection", EnemyWithin, 10f, 35f, true),
                "Domain Amplification", EnemyDomain, 20f, 25f, false), "Transfiguration - Scythe Arm", EnemyWithin, 4f, 12f, false),
                "Transfiguration - Reach Arm", EnemyFar, 9f, 10f, false), "Transfiguration - Spike Burst", Surrounded, 3f, 14f, false),
                "Transfiguration - Balloon Body", BigHit, 15f, 25f, false), "Black Flash", EnemyWithin, 3f, 10f, false),
                16, 3f, 2f, 4f, 30f), AllyHurt, 0f, 0f, 4f, 20f), 37, 5f, 6f, 10f, 30f));
            // "amount" 9001f follows "Saiyan Blood". The Vegeta entry passes 8500f at the same
            // place. Then links "onHit" to "Ki Blast Barrage", which is not an S name inside this
            // entry. Reading outward, the HealthBelow steps use 60f, 50f, 40f, 25f, 20f and 15f as
            // their first number. Look ends with true, true.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(Then(S(M(S(S(M(S(Tough(Look(Wear(Skin(W(H("Goku", "monk|squire", 2600f, new UnityEngine.Color(1f, 0.85f, 0.25f), 1f, 1f), "=Power Pole"), new UnityEngine.Color(0.95f, 0.8f, 0.66f)),
                new[]{"legacy_superpeasant_hair001 #111114", "KarateGiShirt001 #F07A1A/#23409A", "Asia_Belt001 #23409A", "KarateGiPants001 #F07A1A", "sporty_wristband001|wilnyl_Gloves001 #23409A", "Boots002 #1E2A5A/#1E2A5A/#C0262B"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 1, 0, 0, true, true),
                true, 10f), "Saiyan Blood", BattleStart, 0f, 999f, false), "amount", 9001f), "Super Saiyan", BattleStart, 0f, 60f, false),
                "Kamehameha", Every, 9f, 9f, true), "modHoming", true), "Instant Transmission", Every, 6f, 6f, false), "onHit", "Ki Blast Barrage"),
                "Instant Kamehameha", EnemyFar, 15f, 14f, false), "Meteor Combo", EnemyWithin, 4f, 9f, false), "Dragon Fist", EnemyWithin, 5f, 16f, false),
                "Power Pole Extend", EnemyWithin, 10f, 8f, false), "Flying Nimbus", EnemyFar, 20f, 12f, false), "Solar Flare", Surrounded, 3f, 15f, false),
                "Kaioken", HealthBelow, 60f, 45f, false), "Super Saiyan 3", HealthBelow, 50f, 60f, false), "Super Saiyan Blue", HealthBelow, 40f, 90f, false),
                "Ultra Instinct", HealthBelow, 25f, 90f, true), "Spirit Bomb", HealthBelow, 20f, 90f, true), "Senzu Bean", HealthBelow, 15f, 999f, false));
            // Structured like Goku plus two Pa calls. "amount" here is 8500f. "Great Ape" is the
            // one S using FewAllies as its trigger, with 1f, 999f. The Pa starting 68 passes 0f,
            // 15f, 4f, 30f, so it differs from the Gojo entries' 68 tuple only in its third value,
            // 15f against 12f. The 63 tuple, 0f, 3f, 4f, 0f, is the one most entries with Pa
            // share.
            r.Add(Pa(Pa(S(S(S(S(S(S(S(S(S(S(M(S(S(S(S(M(S(M(S(S(M(S(Tough(Look(Wear(Skin(W(H("Vegeta", "monk|squire", 2500f, new UnityEngine.Color(0.6f, 0.3f, 1f), 1f, 1f), "=Saiyan Fists"), new UnityEngine.Color(0.94f, 0.79f, 0.66f)),
                new[]{"legacy_superboxer_hair001 #111114/#111114", "WetSuit001|LongShirt001 #1E2C66/#1E2C66", "Good_TimeNinjaTorso001 #F2F2F2/#E8C04A/#E8C04A", "TrackPants001 #1E2C66/#1E2C66", "wilnyl_Gloves001 #F2F2F2", "Boots002 #F2F2F2/#F2F2F2/#E8C04A"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 1, 0, 0, true, false),
                true, 0f), "Saiyan Blood", BattleStart, 0f, 999f, false), "amount", 8500f), "Super Saiyan", BattleStart, 0f, 60f, false),
                "Galick Gun", Every, 8f, 8f, false), "modHoming", true), "Big Bang Attack", EnemyWithin, 12f, 10f, false), "modSize", 40f),
                "Final Shine Attack", EnemyFar, 12f, 12f, false), "Final Impact", EnemyWithin, 6f, 11f, false), "Prince's Pride", HealthBelow, 60f, 90f, false),
                "Ki Blast Barrage", Every, 6f, 6f, false), "modCopies", 1), "Meteor Combo", EnemyWithin, 4f, 10f, false),
                "Super Saiyan 2", HealthBelow, 70f, 60f, false), "Super Saiyan Blue", HealthBelow, 50f, 90f, false), "Majin Vegeta", HealthBelow, 40f, 999f, false),
                "Ultra Ego", HealthBelow, 30f, 90f, false), "Gamma Burst Flash", EnemyFar, 12f, 18f, false), "Hakai", EnemyWithin, 8f, 20f, false),
                "Final Flash", HealthBelow, 40f, 40f, true), "Great Ape", FewAllies, 1f, 999f, false), "Final Explosion", HealthBelow, 10f, 999f, true),
                68, 0f, 15f, 4f, 30f), 63, 0f, 3f, 4f, 0f));
            // No Tough, and the first S, "Namekian Body", is written on the same source line as
            // Look's arguments, so that line's closing parenthesis ends Look. "Special Beam
            // Cannon" uses Every 14f, 14f, true with "modPierce" applied to it. "Weighted Clothing
            // Drop" pairs EnemyWithin 10f with 999f.
            r.Add(S(S(M(S(S(S(S(S(S(S(S(Look(Wear(Skin(W(H("Piccolo", "monk|squire", 2300f, cCloneEye, 1.1f, 1f), "fists"), new UnityEngine.Color(0.48f, 0.8f, 0.42f)),
                new[]{"Turban001|misc_turban001 #F2F2F2/#F2F2F2/#F2F2F2", "Medieval_Cape002 #F2F2F2/#F2F2F2", "Medieval_ShoulderPad001|Medieval_ElbowArmor_Both #F2F2F2", "KarateGiShirt002 #5B3A8C/#3BA3D9", "Asia_Belt001 #3BA3D9", "KarateGiPants001 #5B3A8C", "Shoes001 #6B3F2A"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, true, false), "Namekian Body", BattleStart, 0f, 999f, false),
                "Weighted Clothing Drop", EnemyWithin, 10f, 999f, false), "Ki Blast Barrage", Every, 6f, 6f, false), "Eye Beams", Every, 5f, 5f, false),
                "Hellzone Grenade", Crowd, 3f, 14f, false), "Light Grenade", EnemyWithin, 12f, 12f, false), "Stretch Arm Grab", EnemyFar, 8f, 9f, false),
                "Special Beam Cannon", Every, 14f, 14f, true), "modPierce", true), "Multiform", Surrounded, 3f, 25f, false), "Orange Piccolo", HealthBelow, 35f, 999f, false));
            // Then links "onHit" to "Getsuga Tensho", the name of the S just outside it.
            // "formPower", 40f follows "Hollow Mask" and is used nowhere else in the roster. The
            // two Pa calls are 63 (0f, 3f, 4f, 0f) and 65 (20f, 2f, 4f, 0f); Itachi Uchiha repeats
            // the 65 tuple. Wear lists two hair tokens back to back.
            r.Add(Pa(Pa(S(S(M(S(S(S(S(M(S(Then(S(Tough(Look(Wear(Skin(W(H("Ichigo Kurosaki", "samurai|squire", 2600f, new UnityEngine.Color(0.15f, 0.1f, 0.2f), 1f, 1f), "=Getsuga Zangetsu"), new UnityEngine.Color(0.95f, 0.8f, 0.67f)),
                new[]{"wilnyl_hair001 #F2802A", "RockabillyHair002 #F2802A", "Farmer_Coat001 #121216/#121216/#121216", "Asia_Belt002 #121216", "Asia_dobokpants001 #121216/#121216", "Ancient_WristGuard002 #121216", "Ancient_Sandals_Low|Asia_Shoes002 #F2F2F2"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 5, 0, 0, true, true),
                true, 0f), "Flash Step", Every, 5f, 5f, false), "onHit", "Getsuga Tensho"), "Getsuga Tensho", Every, 7f, 7f, false), "modPierce", true),
                "Bankai - Tensa Zangetsu", HealthBelow, 85f, 60f, false), "Getsuga Tensho - Black", EnemyFar, 10f, 10f, false), "Getsuga Jujisho", EnemyWithin, 8f, 12f, false),
                "Hollow Mask", HealthBelow, 40f, 60f, false), "formPower", 40f), "Cero", EnemyWithin, 10f, 15f, false), "Mugetsu", HealthBelow, 20f, 999f, true),
                63, 0f, 3f, 4f, 0f), 65, 20f, 2f, 4f, 0f));
            // Wear receives MC_BleachLooks.Bankai instead of an inline array. The Hollow Mask
            // entry builds on the same value through MC_BleachLooks.Cat, so changing it affects
            // both. Timings are shorter than in the base Ichigo entry: "Flash Step" Every 4f
            // against 5f, and "Getsuga Tensho" 6f against 7f. The entry closes with the single
            // shared 63 Pa.
            r.Add(Pa(S(S(S(M(S(Then(S(Tough(Look(Wear(Skin(W(H("Ichigo (Bankai)", "samurai|squire", 3200f, new UnityEngine.Color(0.15f, 0.1f, 0.2f), 1f, 1f), "=Getsuga Zangetsu"), new UnityEngine.Color(0.95f, 0.8f, 0.67f)),
                MC_BleachLooks.Bankai),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 5, 0, 0, true, true),
                true, 0f), "Flash Step", Every, 4f, 4f, false), "onHit", "Getsuga Tensho"), "Getsuga Tensho", Every, 6f, 6f, false), "modPierce", true),
                "Getsuga Tensho - Black", EnemyFar, 10f, 9f, false), "Getsuga Jujisho", EnemyWithin, 8f, 11f, false), "Mugetsu", HealthBelow, 25f, 999f, true),
                63, 0f, 3f, 4f, 0f));
            // Wear gets MC_BleachLooks.Cat over the Bankai look plus a one-element array. That
            // element uses a tilde-led, pipe- and comma-separated format unlike the "Name #hex"
            // tokens used elsewhere. "Hollow Mask" is a BattleStart S here, while the base Ichigo
            // entry triggers it on HealthBelow 40f. Then points "onHit" at "Getsuga Tensho -
            // Black", the next S outward.
            r.Add(Pa(S(S(S(S(S(M(S(Then(S(S(Tough(Look(Wear(Skin(W(H("Ichigo (Hollow Mask)", "samurai|squire", 3600f, new UnityEngine.Color(0.9f, 0.2f, 0.15f), 1f, 1f), "=Getsuga Zangetsu"), new UnityEngine.Color(0.95f, 0.8f, 0.67f)),
                MC_BleachLooks.Cat(MC_BleachLooks.Bankai, new[]{"~SkeletonMask002|88,-1|1.000,1.000,1.000|0.000,0.000,0.000|0"})),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.8f, 0.1f), 2, 5, 0, 0, true, true),
                true, 0f), "Hollow Mask", BattleStart, 0f, 999f, false), "Flash Step", Every, 4f, 4f, false), "onHit", "Getsuga Tensho - Black"),
                "Getsuga Tensho - Black", Every, 6f, 6f, false), "modPierce", true), "Cero", EnemyFar, 10f, 10f, false), "Getsuga Jujisho", EnemyWithin, 8f, 11f, false),
                "Rage Burst", WhenHit, 0f, 16f, false), "Demon Regeneration", HealthBelow, 45f, 40f, false), "Mugetsu", HealthBelow, 20f, 999f, true),
                63, 0f, 3f, 4f, 0f));
            // W gets "fists" instead of "=Getsuga Zangetsu", and H passes 5000f with 1.1f, 1.1f.
            // Then wraps "Flash Step" (EnemyFar 8f, 6f) and names "Getsuga Tensho - Black", which
            // sits two S steps further out, past "Shockwave Clap". The outermost S is "Supernova"
            // with HealthBelow 25f, 999f, true, followed by the 63 Pa.
            r.Add(Pa(S(S(S(M(S(S(Then(S(S(S(Tough(Look(Wear(Skin(W(H("Ichigo (Vasto Lorde)", "samurai|squire", 5000f, new UnityEngine.Color(1f, 0.15f, 0.1f), 1.1f, 1.1f), "fists"), new UnityEngine.Color(0.93f, 0.93f, 0.95f)),
                MC_BleachLooks.Vasto),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.85f, 0.1f), 2, 5, 0, 0, true, true),
                true, 0f), "Cero", Every, 6f, 6f, false), "Ki Blast Barrage", EnemyFar, 12f, 9f, false), "Flash Step", EnemyFar, 8f, 6f, false),
                "onHit", "Getsuga Tensho - Black"), "Shockwave Clap", Surrounded, 3f, 12f, false), "Getsuga Tensho - Black", EnemyWithin, 9f, 8f, false), "modPierce", true),
                "Rage Burst", WhenHit, 0f, 16f, false), "Demon Regeneration", HealthBelow, 50f, 40f, false), "Supernova", HealthBelow, 25f, 999f, true),
                63, 0f, 3f, 4f, 0f));
            // The only entry using cInvertEye. Look's integers are 4, 6, 8, 0. There is no Tough,
            // so "Flash Step" wraps Look directly. "modSize" 30f applies to "Senbonzakura" and
            // "modPierce" to "Byakurai". The statement ends with the "Bankai" S, HealthBelow 60f,
            // 90f.
            r.Add(S(M(S(M(S(S(Look(Wear(Skin(W(H("Byakuya Kuchiki", "samurai|squire", 2200f, cInvertEye, 1f, 1f), "=Senbonzakura"), new UnityEngine.Color(0.97f, 0.89f, 0.82f)),
                new[]{"davinci_hair001 #121216", "Asia_Scarf001 #F2F2F2", "Medieval_Cape002 #F2F2F2/#F2F2F2", "Asia_Clothing001 #121216/#F2F2F2", "Asia_Belt001 #F2F2F2", "Asia_Pants002 #121216", "Ancient_Sandals_Low|Asia_Shoes002 #F2F2F2"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 4, 6, 8, 0, true, false),
                "Flash Step", Every, 6f, 6f, false), "Senbonzakura", EnemyWithin, 9f, 12f, true), "modSize", 30f),
                "Byakurai", Every, 7f, 7f, false), "modPierce", true), "Bankai", HealthBelow, 60f, 90f, false));
            // EyeStyle with 1 sits between Wear and Look. The three Pa calls start with 16,
            // EnemyDomain and 63, so a trigger-style name stands where the other two pass
            // integers. "modCopies" 1 follows "Rasengan", and "modSize" 30f follows
            // "Rasenshuriken", the outermost S.
            r.Add(Pa(Pa(Pa(M(S(S(S(S(S(M(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Naruto Uzumaki", "ninja|squire", 2500f, cShadowEye, 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.8f, 0.64f)),
                new[]{"CrazyHair001 #F2CC3A", "KarateBandana001 #1E2A5A/#A8ACB4", "TrackSuit001 #F07A1A/#1A1A1A/#1A1A1A", "TrackPants001 #F07A1A/#F07A1A", "Ancient_Sandals_Low|Asia_Shoes002 #1A1A1E"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 1, 0, 0, true, false),
                true, 0f), "Shadow Clone Jutsu", BattleStart, 0f, 30f, false), "Rasengan", Every, 6f, 6f, false),
                "modCopies", 1), "Uzumaki Barrage", EnemyWithin, 8f, 9f, false), "Giant Rasengan", EnemyWithin, 12f, 12f, false),
                "Sage Mode", HealthBelow, 70f, 60f, false), "Nine-Tails Chakra Mode", HealthBelow, 45f, 90f, false),
                "Rasenshuriken", Crowd, 3f, 14f, true), "modSize", 30f), 16, 3f, 2f, 4f, 30f), EnemyDomain, 20f, 8f, 6f, 30f), 63, 0f, 3f, 4f, 0f));
            // Uses cDismantleEye, shared only with Jotaro Kujo. "Amaterasu" takes Every 9f with
            // "modStatus" 1; the Itachi Uchiha entry gives the same name Every 10f with the same
            // M. "Chidori" carries "modChain" 2. Two S steps end with true.
            r.Add(S(S(M(S(M(S(Look(Wear(Skin(W(H("Sasuke Uchiha", "ninja|samurai|squire", 2300f, cDismantleEye, 1f, 1f), "=Sword of Kusanagi"), new UnityEngine.Color(0.97f, 0.87f, 0.78f)),
                new[]{"CrazyHair001 #121220", "Asia_Shirt001 #F2F2F2/#F2F2F2", "Asia_Belt005 #5E3F96/#5E3F96", "Asia_Pants002 #1C1E2E", "Ancient_Sandals_Low|Asia_Shoes002 #1C1E2E"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 4, true, false),
                "Chidori", Every, 6f, 6f, false), "modChain", 2), "Amaterasu", Every, 9f, 9f, false), "modStatus", 1),
                "Susanoo", HealthBelow, 45f, 60f, true), "Kirin", Crowd, 3f, 25f, true));
            // Then wraps "Universal Pull" but names "Almighty Push" for "onHit". That name belongs
            // to the innermost S, not to the one Then wraps directly. Look passes a third colour
            // argument here and integers 0, 0, 1, 0.
            r.Add(S(Then(S(S(Look(Wear(Skin(W(H("Pain", "monk|squire", 2400f, new UnityEngine.Color(0.7f, 0.6f, 1f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.87f, 0.79f)),
                new[]{"Farmer_Halfling_Hair001 #E8742A", "Crusader_Priest_Gown #141418/#C0262B/#141418/#141418", "Ancient_Sandals_Low|Shoes001 #1A1A1E"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.7f, 0.5f, 1f), 0, 0, 1, 0, true, false),
                "Almighty Push", EnemyWithin, 5f, 8f, false), "Universal Pull", Every, 9f, 9f, false), "onHit", "Almighty Push"), "Chibaku Tensei", HealthBelow, 40f, 60f, true));
            // After "Jet Pistol", each S is followed by a "needsStage" M. The values run 1, 1, 2,
            // 2, 2, 3, 3, 4, 4 outward. "Gum-Gum Pistol", "Gatling", "Rocket", "Balloon" and the
            // two Haki steps have none. Both balloon steps trigger on ShotIncoming. Five Pa calls
            // close the chain, starting 52, Dodged, 54, 55 and 56, so Dodged takes the second
            // position where the others pass literals.
            r.Add(Pa(Pa(Pa(Pa(Pa(S(S(M(S(M(S(M(S(M(S(M(S(M(S(M(S(M(S(M(S(S(S(M(S(M(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Monkey D. Luffy", "peasant|squire", 2500f, cRedEye, 1f, 1f), "fists"), new UnityEngine.Color(0.93f, 0.75f, 0.58f)),
                new[]{"wilnyl_hair001 #121214", "SunHat001 #C0262B/#E8C870", "Pirate_Vest001 #C0262B", "Asia_Belt001 #E8C04A", "Shorts001 #2F5FA8/#2F5FA8/#2F5FA8", "Ancient_Sandals_Low|Asia_Shoes002 #C8A46A"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 3, 1, 0, 0, true, false),
                true, 0f), "Luffy's Gears", BattleStart, 0f, 999f, false), "Gum-Gum Pistol", Every, 4f, 4f, false), "mastery", true),
                "Gum-Gum Gatling", EnemyWithin, 5f, 8f, false), "modEcho", true), "Gum-Gum Rocket", Every, 9f, 9f, false), "Gum-Gum Balloon", ShotIncoming, 8f, 12f, false),
                "Jet Pistol", Every, 5f, 5f, false), "needsStage", 1), "Red Hawk", EnemyWithin, 8f, 9f, false), "needsStage", 1),
                "Gum-Gum Elephant Gun", Crowd, 3f, 10f, false), "needsStage", 2), "Gum-Gum Grizzly Magnum", EnemyWithin, 8f, 12f, false), "needsStage", 2),
                "Gigant Balloon", ShotIncoming, 8f, 14f, false), "needsStage", 2), "Kong Gun", EnemyWithin, 8f, 8f, false), "needsStage", 3),
                "King Kong Gun", Crowd, 4f, 16f, false), "needsStage", 3), "Bajrang Gun", Crowd, 3f, 14f, false), "needsStage", 4),
                "Gum-Gum Dawn Whip", EnemyWithin, 10f, 10f, false), "needsStage", 4), "Armament Haki", EnemyWithin, 6f, 20f, false), "Conqueror's Haki", Crowd, 4f, 30f, false),
                52, 40f, 0f, 4f, 30f), Dodged, 30f, 0f, 4f, 30f), 54, 0f, 0f, 4f, 20f), 55, 15f, 6f, 10f, 30f), 56, 10f, 0f, 4f, 35f));
            // Four Pa calls close the chain: 30, 21, 19 and 63. The 21 tuple (15f, 3f, 4f, 30f)
            // and the 19 tuple (1.8f, 0f, 4f, 15f) are repeated exactly in Levi Ackerman's entry.
            // "mastery" follows "Onigiri" and "modSize" 30f follows "Three-Sword Tornado". The
            // same statement appears again further down, so the list ends up holding two entries
            // under this name.
            r.Add(Pa(Pa(Pa(Pa(S(S(S(M(S(S(S(M(S(Tough(Look(Wear(Skin(W(H("Roronoa Zoro", "samurai|squire", 2600f, cCloneEye, 1f, 1f), "=Santoryu Three Swords"), new UnityEngine.Color(0.9f, 0.72f, 0.56f)),
                new[]{"western_hair001 #3E9A4A", "Good_Elephantrider_earrings001 #E8C04A", "ShirtRolled001 #F2F2F2/#F2F2F2", "Asia_Belt005 #2E7D32/#2E7D32", "Pants003 #1A1A1A", "Boots001 #1A1A1A/#1A1A1A", "ArmBandana001 #1A1A1A", "asia_katanaback_001 #F2F2F2/#C8A040/#B8B8C0/#F2F2F2/#F2F2F2/#C8A040/#C8A040/#1A1A1A"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, true, false),
                true, 0f), "Onigiri", Every, 6f, 6f, false), "mastery", true), "Lion Song", EnemyWithin, 7f, 9f, false),
                "108 Pound Phoenix", EnemyFar, 10f, 10f, false), "Three-Sword Tornado", Crowd, 3f, 12f, false), "modSize", 30f),
                "Armament Haki", EnemyWithin, 6f, 20f, false), "Asura - Nine Swords", HealthBelow, 50f, 45f, true), "Conqueror's Haki", HealthBelow, 30f, 60f, false),
                30, 0f, 0f, 4f, 30f), 21, 15f, 3f, 4f, 30f), 19, 1.8f, 0f, 4f, 15f), 63, 0f, 3f, 4f, 0f));
            // The smallest chain among the named heroes. There is no Tough, Look's four integers
            // are all 0, and only two S steps follow: "Room - Shambles" (EnemyWithin 10f, 12f,
            // true) and "Swap places". An identical statement appears again later, so two entries
            // carry this name.
            r.Add(S(S(Look(Wear(Skin(W(H("Trafalgar Law", "knight|samurai|squire", 2000f, cCyanEye, 1f, 1f), "=Kikoku"), new UnityEngine.Color(0.84f, 0.65f, 0.49f)),
                new[]{"western_hair001 #121214", "Beanie002 #EFE8D8", "western_beard003 #121214", "Hoodie001 #F2D23C/#1A1A1A", "TornJeans001|Pants002 #6A86A8", "Ancient_Sandals_Low|Shoes001 #2A2A2E"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 0, 0, 0, true, false),
                "Room - Shambles", EnemyWithin, 10f, 12f, true), "Swap places", EnemyWithin, 8f, 10f, false));
            // EyeStyle receives 3 and Look ends with false, false. The three closing Pa calls are
            // 32 (25f, 3f, 8f, 30f), 8 (0f, 0f, 4f, 30f) and 63 with 0f, 4f, 4f, 0f. That differs
            // from the usual 63 tuple only in its third value, 4f against 3f. The playable All
            // Might entry repeats these three Pa calls. The whole statement is repeated further
            // down.
            r.Add(Pa(Pa(Pa(S(S(S(S(S(S(S(S(S(S(M(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("All Might", "berserker|viking|knight|squire", 3400f, cCurseEye, 1.25f, 1f), "fists"), new UnityEngine.Color(0.95f, 0.8f, 0.66f)),
                new[]{"legacy_superboxer_hair001 #F2D23C/#F2D23C", "WrestlingOutfit001 #2B4FB0/#C0262B/#F2F2F2/#F2F2F2", "Asia_Belt001 #F2D23C", "wilnyl_Gloves001 #F2F2F2", "VigilanteBoots001 #C0262B"}), 3),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                true, 0f), "I Am Here", BattleStart, 0f, 999f, false), "Muscle Form", BattleStart, 0f, 999f, false), "Plus Ultra Rush", EnemyWithin, 3f, 8f, false),
                "Detroit Smash", EnemyWithin, 6f, 6f, false), "modSize", 25f), "Detroit Counter", WhenHit, 0f, 10f, false), "Texas Smash", EnemyFar, 10f, 8f, false),
                "Delaware Smash", EnemyFar, 6f, 7f, false), "New Hampshire Smash", EnemyFar, 8f, 10f, false), "Missouri Smash", Crowd, 2f, 9f, false),
                "Carolina Smash", EnemyWithin, 6f, 9f, false), "Oklahoma Smash", Surrounded, 3f, 10f, false), "Manchester Smash", EnemyWithin, 8f, 11f, false),
                "Go Beyond", HealthBelow, 30f, 40f, false), "United States of Smash", HealthBelow, 50f, 35f, true),
                32, 25f, 3f, 8f, 30f), 8, 0f, 0f, 4f, 30f), 63, 0f, 4f, 4f, 0f));
            // Uses the same W, EyeStyle and Look arguments as the main All Might entry. H passes
            // 2800f, 1.15f and 1.2f instead of 3400f, 1.25f and 1f. Wear reuses the same five
            // tokens with reordered colours. There is no M, Pa or "Muscle Form", and the outermost
            // S is "Go Beyond" with HealthBelow 40f, 30f, false. A character-for-character copy
            // appears later.
            r.Add(S(S(S(S(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("All Might (Young)", "berserker|knight|squire", 2800f, cCurseEye, 1.15f, 1.2f), "fists"), new UnityEngine.Color(0.95f, 0.8f, 0.66f)),
                new[]{"legacy_superboxer_hair001 #F2D23C/#F2D23C", "WrestlingOutfit001 #F2F2F2/#2B4FB0/#C0262B/#C0262B", "Asia_Belt001 #C0262B", "wilnyl_Gloves001 #2B4FB0", "VigilanteBoots001 #2B4FB0"}), 3),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                true, 0f), "I Am Here", BattleStart, 0f, 999f, false), "Plus Ultra Rush", EnemyWithin, 3f, 6f, false), "Detroit Smash", EnemyWithin, 6f, 5f, false),
                "Texas Smash", EnemyFar, 10f, 6f, false), "New Hampshire Smash", EnemyFar, 7f, 7f, false), "Missouri Smash", Crowd, 2f, 8f, false),
                "Carolina Smash", EnemyWithin, 6f, 8f, false), "Go Beyond", HealthBelow, 40f, 30f, false));
            // H passes 1500f with 0.95f and 0.85f. "amount" 60f applies to "Texas Smash" (EnemyFar
            // 10f, 10f). The outermost S is "Final Smash" with HealthBelow 40f, 999f, true.
            // "Muscle Form" is an EnemyWithin step here, where the main entry uses BattleStart.
            // The statement is repeated later unchanged.
            r.Add(S(M(S(S(S(Look(EyeStyle(Wear(Skin(W(H("All Might (Weakened)", "peasant|squire", 1500f, cCurseEye, 0.95f, 0.85f), "fists"), new UnityEngine.Color(0.92f, 0.8f, 0.68f)),
                new[]{"legacy_superboxer_hair001 #E8CC48/#E8CC48", "LongShirt001 #E8E2D0", "Pants003 #3A3A40", "Shoes001 #2A2A2E"}), 3),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                "Muscle Form", EnemyWithin, 8f, 20f, false), "Detroit Smash", EnemyWithin, 5f, 8f, false),
                "Texas Smash", EnemyFar, 10f, 10f, false), "amount", 60f), "Final Smash", HealthBelow, 40f, 999f, true));
            // U wraps Tough and takes "play.might" and 1 as its own arguments, so those two values
            // are not an M step. Eight blocks follow; each is one S with PossessKey plus five M
            // steps: "possessKey", "windup" false, "anim" 2, "aiTrigger" and "aiValue". Where
            // "possessKey" is a literal it equals the S's first number, 1 with 1f or 20 with 20f.
            // The 15f and 17f blocks pass FewAllies and EnemyFar instead. The chain closes with
            // the same three Pa calls as All Might.
            r.Add(Pa(Pa(Pa(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(U(Tough(Look(EyeStyle(Wear(Skin(W(H("All Might (Prime — Playable)", "berserker|viking|knight|squire", 3600f, cCurseEye, 1.25f, 1.2f), "fists"), new UnityEngine.Color(0.95f, 0.8f, 0.66f)),
                new[]{"legacy_superboxer_hair001 #F2D23C/#F2D23C", "WrestlingOutfit001 #2B4FB0/#C0262B/#F2F2F2/#F2F2F2", "Asia_Belt001 #F2D23C", "wilnyl_Gloves001 #F2F2F2", "VigilanteBoots001 #C0262B", "Medieval_Cape002 #C0262B/#C0262B"}), 3),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.3f, 0.62f, 1f), 0, 1, 0, 0, false, false),
                true, 0f), "play.might", 1),
                "One For All Combo", PossessKey, 1f, 0.3f, false), "possessKey", 1), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 3f),
                "Texas Smash", PossessKey, 2f, 4f, false), "possessKey", 2), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 10f),
                "Detroit Smash", PossessKey, 15f, 7f, false), "possessKey", FewAllies), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 6f),
                "New Hampshire Smash", PossessKey, 16f, 6f, false), "possessKey", 16), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 8f),
                "Nebraska Smash", PossessKey, 17f, 10f, false), "possessKey", EnemyFar), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f),
                "Carolina Smash", PossessKey, 18f, 8f, false), "possessKey", 18), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 5f),
                "300 Mighty Blows", PossessKey, 19f, 14f, false), "possessKey", 19), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 3f),
                "United States of Smash", PossessKey, 20f, 30f, false), "possessKey", 20), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 4f),
                32, 25f, 3f, 8f, 30f), 8, 0f, 0f, 4f, 30f), 63, 0f, 4f, 4f, 0f));
            // Same block layout as the playable All Might, eight S-plus-five-M groups under U with
            // "play.aizen". There is no Look step, so Tough wraps Wear directly, and no Pa calls
            // follow. "False Image" uses "aiTrigger" 6 with "aiValue" 0f; the Dabi entry's
            // "Blue-Flame Step" uses the same pair. The last step is the "aiValue" M for
            // "Kurohitsugi", so the statement ends with an M.
            r.Add(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(U(Tough(Wear(Skin(W(H("Aizen (Kyoka Suigetsu — Playable)", "samurai|monk|squire", 3200f, new UnityEngine.Color(0.62f, 0.4f, 0.9f), 1f, 1f), "=Kyoka Suigetsu"), new UnityEngine.Color(0.95f, 0.85f, 0.76f)),
                new[]{"DadHair001 #5A3E2A", "WinterSuit001 #1A1A22/#F2F0EC/#1A1A22", "Spidermage_coat001 #F2F0EC/#F2F0EC", "Asia_Belt001 #1A1A22", "Renaissance_Leggings001 #1A1A22", "Boots001 #14141A/#14141A"}),
                true, 0f), "play.aizen", 1),
                "Kyoka Suigetsu Combo", PossessKey, 1f, 0.3f, false), "possessKey", 1), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 3f),
                "Sokatsui", PossessKey, 2f, 5f, false), "possessKey", 2), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 12f),
                "Shunpo Cut", PossessKey, 15f, 4f, false), "possessKey", FewAllies), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 8f),
                "Raikoho", PossessKey, 16f, 8f, false), "possessKey", 16), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 12f),
                "Rikujokoro", PossessKey, 17f, 10f, false), "possessKey", EnemyFar), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 10f),
                "Shatter, Kyoka Suigetsu", PossessKey, 18f, 30f, false), "possessKey", 18), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f),
                "False Image", PossessKey, 19f, 12f, false), "possessKey", 19), "windup", false), "anim", 2), "aiTrigger", 6), "aiValue", 0f),
                "Kurohitsugi", PossessKey, 20f, 25f, false), "possessKey", 20), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f));
            // Keys 15 to 18 are each used twice: FewAllies, 16, EnemyFar and 18 appear once with a
            // "condition" M of AllyHurt and once with BigHit. Keys 19 and 20 have no condition.
            // Those two use "aiTrigger" 2 with "aiValue" 60f and 50f. The first block under
            // AllyHurt, "Sandevistan Overdrive", adds four more M steps: "o1" 0, then "t1", "t4"
            // and "t5" false. Because of those, the prefix holds runs of six and ten M calls as
            // well as five.
            r.Add(M(M(M(M(M(M(S(M(M(M(M(M(M(S(M(M(M(M(M(M(S(M(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(M(S(M(M(M(M(M(M(S(M(M(M(M(M(M(S(M(M(M(M(M(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(U(Tough(Wear(Skin(W(H("David Martinez (Playable)", "squire|peasant|monk", 2600f, new UnityEngine.Color(0.98f, 0.93f, 0.2f), 1.1f, 1.15f), "fists"), new UnityEngine.Color(0.72f, 0.52f, 0.38f)),
                new[]{"wilnyl_hair001 #1C1612", "TrackSuit001 #F2D23C/#141414/#B8B8C0", "wilnyl_Gloves001 #B8B8C0", "TrackPants001 #141418/#141418", "Boots002 #141418/#141418/#141418"}),
                true, 0f), "play.david", 1),
                "Gorilla Crusher Combo", PossessKey, 1f, 0.3f, false), "possessKey", 1), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 3f),
                "Wrist Cannon", PossessKey, 2f, 5f, false), "possessKey", 2), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 10f),
                "Sandevistan Overdrive", PossessKey, 15f, 25f, false), "possessKey", FewAllies), "condition", AllyHurt), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 8f), "o1", 0), "t1", false), "t4", false), "t5", false),
                "Sandevistan Blink Rush", PossessKey, 16f, 9f, false), "possessKey", 16), "condition", AllyHurt), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 10f),
                "Smart-Gun Volley", PossessKey, 17f, 10f, false), "possessKey", EnemyFar), "condition", AllyHurt), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 12f),
                "Monowire Sweep", PossessKey, 18f, 8f, false), "possessKey", 18), "condition", AllyHurt), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f),
                "Immunosuppressant Overclock", PossessKey, 19f, 30f, false), "possessKey", 19), "windup", false), "anim", 2), "aiTrigger", 2), "aiValue", 60f),
                "Cyberskeleton Awakening", PossessKey, 20f, 45f, false), "possessKey", 20), "windup", false), "anim", 2), "aiTrigger", 2), "aiValue", 50f),
                "Anti-Gravity Blitz Slam", PossessKey, 15f, 7f, false), "possessKey", FewAllies), "condition", BigHit), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 8f),
                "Magnetic Gravity Well", PossessKey, 16f, 12f, false), "possessKey", 16), "condition", BigHit), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f),
                "Thruster Barrage", PossessKey, 17f, 10f, false), "possessKey", EnemyFar), "condition", BigHit), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 10f),
                "Cyberskeleton Gravity Crush", PossessKey, 18f, 20f, false), "possessKey", 18), "condition", BigHit), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f));
            // Twelve PossessKey blocks under U with "play.dabi". Besides keys 1, 2 and 15 to 20,
            // this entry uses 5, 4, 7 and 21; the 21f block, "The Dance Continues", pairs with
            // 60f. "aiTrigger" 2 appears twice, with "aiValue" 70f for "Phosphor Ignition" and 40f
            // for the last block. Look passes a third colour and ends with false, false.
            r.Add(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(M(M(M(M(M(S(U(Tough(Look(Wear(Skin(W(H("Dabi (Phosphor — Playable)", "berserker|squire|peasant", 2800f, new UnityEngine.Color(0.1f, 0.55f, 1f), 1.05f, 1.2f), "fists"), new UnityEngine.Color(0.9f, 0.86f, 0.84f)),
                new[]{"wilnyl_hair001 #F2F2F5", "LongShirt001 #1C1E26", "Spidermage_coat001 #1E2230/#1E2230", "Pants003 #1C1E26", "Boots001 #14141A/#14141A"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.25f, 0.9f, 1f), 0, 1, 0, 0, false, false),
                true, 0f), "play.dabi", 1),
                "Cremation Palm Volley", PossessKey, 1f, 0.3f, false), "possessKey", 1), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 3f),
                "Flashfire Jet Burn", PossessKey, 2f, 5f, false), "possessKey", 2), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 12f),
                "Phosphor Ignition", PossessKey, 15f, 30f, false), "possessKey", FewAllies), "windup", false), "anim", 2), "aiTrigger", 2), "aiValue", 70f),
                "Hell Spider Web", PossessKey, 16f, 8f, false), "possessKey", 16), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 12f),
                "Vanishing Fist Blitz", PossessKey, 17f, 7f, false), "possessKey", EnemyFar), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 8f),
                "Wall of Cremation", PossessKey, 18f, 14f, false), "possessKey", 18), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f),
                "Hell Minefield", PossessKey, 19f, 12f, false), "possessKey", 19), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f),
                "Cremation Cannon", PossessKey, 20f, 28f, false), "possessKey", 20), "windup", false), "anim", 2), "aiTrigger", 18), "aiValue", 15f),
                "Blue-Flame Step", PossessKey, 5f, 3f, false), "possessKey", 5), "windup", false), "anim", 2), "aiTrigger", 6), "aiValue", 0f),
                "Cremation Grasp", PossessKey, 4f, 8f, false), "possessKey", 4), "windup", false), "anim", 2), "aiTrigger", 3), "aiValue", 3f),
                "Thermal Nova", PossessKey, 7f, 10f, false), "possessKey", 7), "windup", false), "anim", 2), "aiTrigger", FewAllies), "aiValue", 3f),
                "The Dance Continues", PossessKey, 21f, 60f, false), "possessKey", 21), "windup", false), "anim", 2), "aiTrigger", 2), "aiValue", 40f));
            // No Tough, so "Hand Collection" wraps Look directly. "Decay Shield" uses ShotIncoming
            // with 0f. The other Decay Shield entries and Bakugo's dodge also pass 0f, while
            // Luffy's balloons pass 8f. The outermost S is "Decay Wave" on HealthBelow 40f, 45f,
            // true. The identical statement appears again later.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(Look(Wear(Skin(W(H("Tomura Shigaraki (League)", "squire|peasant", 2000f, new UnityEngine.Color(0.55f, 0.52f, 0.5f), 1f, 1f), "fists"), new UnityEngine.Color(0.88f, 0.84f, 0.8f)),
                new[]{"Pirate_Hair004 #B4BFC9", "Coat001|LongShirt001 #18181C", "Pants003 #18181C", "Shoes001 #C0262B"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.85f, 0.1f, 0.12f), 0, 1, 0, 0, false, false),
                "Hand Collection", BattleStart, 0f, 999f, false), "Decay", EnemyWithin, 4f, 8f, false), "Decay Grab", EnemyWithin, 3f, 9f, false),
                "Decay Flick", EnemyFar, 6f, 7f, false), "Sinkhole", Crowd, 3f, 12f, false), "Collapse", EnemyFar, 8f, 12f, false),
                "Dust Storm", EnemyWithin, 8f, 15f, false), "Decay Shield", ShotIncoming, 0f, 8f, false), "Decay Pillars", Crowd, 3f, 11f, false),
                "Rage Scratch", HealthBelow, 60f, 20f, false), "Catastrophe Walk", Every, 20f, 20f, false), "Decay Wave", HealthBelow, 40f, 45f, true));
            // Look's first integer is 5 here against 0 in the League entry, and Tough is added.
            // "Decay Wave" becomes an Every 30f, 30f step, and "Demon Lord" (HealthBelow 45f, 50f,
            // true) takes the outermost place. "Hollow Body" and "Danger Sense" are both
            // BattleStart steps with 0f, 999f. This statement also recurs later unchanged.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Tomura Shigaraki (Awakened)", "squire|peasant|berserker", 3800f, new UnityEngine.Color(0.85f, 0.1f, 0.12f), 1.1f, 1f), "fists"), new UnityEngine.Color(0.86f, 0.8f, 0.76f)),
                new[]{"Pirate_Hair004 #EDEDF0", "Asia_Pants002|Pants003 #141418"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.95f, 0.1f, 0.12f), 5, 1, 0, 0, false, false),
                true, 0f), "Hollow Body", BattleStart, 0f, 999f, false), "Danger Sense", BattleStart, 0f, 999f, false), "Decay", EnemyWithin, 4f, 7f, false),
                "Decay Grab", EnemyWithin, 3f, 8f, false), "Chain Decay", EnemyWithin, 8f, 12f, false), "Fingertip Spears", EnemyWithin, 12f, 7f, false),
                "Air Walk", EnemyFar, 10f, 10f, false), "Kinetic Boost Dash", EnemyFar, 7f, 9f, false), "Black Whip Tendrils", EnemyFar, 8f, 10f, false),
                "Overhaul Merge", Crowd, 3f, 12f, false), "Decay Air Cannon", EnemyFar, 8f, 10f, false), "Rivet Stab", EnemyWithin, 5f, 8f, false),
                "Decay Pillars", Crowd, 3f, 13f, false), "Dust Storm", EnemyWithin, 8f, 18f, false), "Decay Shield", ShotIncoming, 0f, 7f, false),
                "Super Regeneration", HealthBelow, 50f, 25f, false), "Decay Wave", Every, 30f, 30f, false), "Demon Lord", HealthBelow, 45f, 50f, true));
            // Eighteen S steps over Tough, with no M, Then or Pa. "Give Quirk" uses AllyHurt 0f,
            // 20f. The outermost step, "Kamino Combo Arm", is an Every 25f, 25f, true S, whereas
            // the Old variant triggers it on HealthBelow. An exact repeat of this statement comes
            // further down.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("All For One (Prime)", "squire|peasant", 3600f, new UnityEngine.Color(0.8f, 0.05f, 0.1f), 1.1f, 1f), "fists"), new UnityEngine.Color(0.93f, 0.8f, 0.68f)),
                new[]{"Pirate_Hair004 #E6E6EA", "Asia_Pants002|Pants003 #141418", "Asia_Belt001 #141418"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.1f, 0.15f), 5, 1, 0, 0, false, false),
                true, 0f), "Quirk Arm", BattleStart, 0f, 999f, false), "Shock Absorption", BattleStart, 0f, 999f, false), "Search", Every, 20f, 20f, false),
                "All For One: Steal", EnemyWithin, 6f, 9f, false), "Air Cannon", EnemyFar, 8f, 8f, false), "Rivet Stab", EnemyWithin, 6f, 7f, false),
                "Spearhead Fingers", EnemyWithin, 10f, 10f, false), "Black Lightning Chain", Crowd, 3f, 10f, false), "Spring Leap", EnemyFar, 10f, 12f, false),
                "Warp Gate", EnemyFar, 12f, 14f, false), "Forced Quirk Activation", EnemyWithin, 8f, 16f, false), "Decay Touch", EnemyWithin, 3f, 12f, false),
                "Hardening Skin", WhenHit, 0f, 12f, false), "Super Regeneration", HealthBelow, 50f, 25f, false), "Radio Waves", Every, 25f, 25f, false),
                "Quirk Overload", Every, 15f, 15f, false), "Give Quirk", AllyHurt, 0f, 20f, false), "Kamino Combo Arm", Every, 25f, 25f, true));
            // The one M, "amount" 350f, applies to "Super Regeneration" (HealthBelow 40f, 35f).
            // The Prime entry gives the same S HealthBelow 50f, 25f and no amount. "Search" is a
            // BattleStart 0f, 20f step here instead of Every 20f, 20f. The Wear list starts with a
            // helmet token and a three-colour suit. This statement is also repeated further down.
            r.Add(S(S(S(M(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("All For One (Old)", "squire|peasant", 3800f, new UnityEngine.Color(0.5f, 0.1f, 0.5f), 1.1f, 0.85f), "fists"), new UnityEngine.Color(0.9f, 0.78f, 0.66f)),
                new[]{"MCHelmet001 #0E0E12/#2A2A30/#0E0E12", "Suit #1C1C2E/#F2F2F2/#4A2A5A", "Pants003 #1C1C2E", "Shoes001 #0E0E12"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 5, 1, 0, 0, false, false),
                true, 0f), "Quirk Arm", BattleStart, 0f, 999f, false), "Shock Absorption", BattleStart, 0f, 999f, false), "Search", BattleStart, 0f, 20f, false),
                "All For One: Steal", EnemyWithin, 6f, 10f, false), "Air Cannon", EnemyFar, 7f, 9f, false), "Warp Gate", EnemyFar, 10f, 12f, false),
                "Forced Quirk Activation", EnemyWithin, 8f, 12f, false), "Spearhead Fingers", EnemyWithin, 10f, 11f, false), "Black Lightning Chain", Crowd, 3f, 12f, false),
                "Rivet Stab", EnemyWithin, 5f, 9f, false), "Super Regeneration", HealthBelow, 40f, 35f, false), "amount", 350f),
                "Quirk Overload", Every, 14f, 14f, false), "Give Quirk", AllyHurt, 0f, 18f, false), "Kamino Combo Arm", HealthBelow, 80f, 28f, true));
            // EyeStyle gets 1 and W gets "=Full Cowl Fists". "modStatus" 3 follows "St. Louis
            // Smash". "Delaware Smash" uses EnemyFar 6f, 6f, whereas the other entry with this
            // same display name further down gives it Every 6f, 6f and adds a Then step. The two
            // entries are separate and do not share edits.
            r.Add(S(S(S(S(S(S(S(S(M(S(S(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Izuku Midoriya", "squire|peasant", 2200f, cCloneEye, 1f, 1f), "=Full Cowl Fists"), new UnityEngine.Color(0.96f, 0.84f, 0.72f)),
                new[]{"wilnyl_hair001 #1E4A36", "WetSuit001|TrackSuit001 #2F7A55/#2F7A55/#1A1A1A", "Asia_Belt001 #1A1A1A", "evil_firewhip_kneepads001|Crusader_Knight_KneeArmor #1A1A1A", "wilnyl_Gloves001 #F2F2F2", "Sneaker001 #C0262B/#C0262B/#F2F2F2"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 0, true, false),
                true, 0f), "Full Cowl Arcs", BattleStart, 0f, 999f, false), "Danger Sense", BattleStart, 0f, 999f, false), "One For All - Full Cowl", Every, 10f, 10f, false),
                "Air Force", EnemyFar, 10f, 6f, false), "Delaware Smash", EnemyFar, 6f, 6f, false), "St. Louis Smash", EnemyWithin, 4f, 7f, false), "modStatus", 3),
                "Shoot Style - Smash", EnemyWithin, 4f, 6f, false), "Fa Jin Ricochet", EnemyWithin, 8f, 9f, false), "Blackwhip Grab", EnemyFar, 12f, 10f, false),
                "Float Dive", Crowd, 3f, 13f, false), "Smokescreen", BigHit, 15f, 15f, false), "Detroit Smash", EnemyWithin, 3f, 10f, false),
                "One For All 100%", HealthBelow, 50f, 30f, false), "100% Detroit Smash", HealthBelow, 40f, 25f, true));
            // "Dark Deku" names two S steps, BattleStart 0f, 30f near the inside and HealthBelow
            // 50f, 30f further out. Wear uses the same tokens as the base Izuku entry; only the
            // colours on the second token differ. No M, Then or Pa appear. The outermost step is
            // "100% Detroit Smash" with HealthBelow 40f, 25f, true.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Izuku Midoriya (Dark Deku)", "squire|peasant|berserker", 3000f, cCloneEye, 1f, 1f), "=Full Cowl Fists"), new UnityEngine.Color(0.96f, 0.84f, 0.72f)),
                new[]{"wilnyl_hair001 #1E4A36", "WetSuit001|TrackSuit001 #1C2A22/#1C2A22/#0E0E0E", "Asia_Belt001 #1A1A1A", "evil_firewhip_kneepads001|Crusader_Knight_KneeArmor #1A1A1A", "wilnyl_Gloves001 #F2F2F2", "Sneaker001 #C0262B/#C0262B/#F2F2F2"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 0, true, false),
                true, 0f), "Full Cowl Arcs", BattleStart, 0f, 999f, false), "Danger Sense", BattleStart, 0f, 999f, false), "Dark Deku", BattleStart, 0f, 30f, false),
                "Blackwhip Grab", EnemyFar, 12f, 8f, false), "Fa Jin Ricochet", EnemyWithin, 8f, 8f, false), "Smokescreen", BigHit, 15f, 14f, false),
                "Float Dive", Crowd, 3f, 12f, false), "Gearshift Rush", EnemyWithin, 12f, 10f, false), "Air Force", EnemyFar, 10f, 6f, false),
                "Shoot Style - Smash", EnemyWithin, 4f, 6f, false), "Manchester Smash", EnemyWithin, 4f, 12f, false), "Dark Deku", HealthBelow, 50f, 30f, false),
                "100% Detroit Smash", HealthBelow, 40f, 25f, true));
            // Fifteen S steps with no M. H passes 3600f against 2200f and 3000f for the other two
            // variants above. It closes with "United States of Smash" on HealthBelow 30f, 50f,
            // true. "Fa Jin Ricochet" is EnemyWithin 8f, 7f here and 8f, 8f in Dark Deku. Wear is
            // identical to the base entry's.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Izuku Midoriya (Final War)", "squire|peasant|berserker", 3600f, cCloneEye, 1f, 1f), "=Full Cowl Fists"), new UnityEngine.Color(0.96f, 0.84f, 0.72f)),
                new[]{"wilnyl_hair001 #1E4A36", "WetSuit001|TrackSuit001 #2F7A55/#2F7A55/#1A1A1A", "Asia_Belt001 #1A1A1A", "evil_firewhip_kneepads001|Crusader_Knight_KneeArmor #1A1A1A", "wilnyl_Gloves001 #F2F2F2", "Sneaker001 #C0262B/#C0262B/#F2F2F2"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 0, true, false),
                true, 0f), "Full Cowl Arcs", BattleStart, 0f, 999f, false), "Danger Sense", BattleStart, 0f, 999f, false), "One For All - Full Cowl", Every, 10f, 10f, false),
                "Blackwhip Grab", EnemyFar, 12f, 8f, false), "Fa Jin Ricochet", EnemyWithin, 8f, 7f, false), "Smokescreen", BigHit, 15f, 14f, false),
                "Float Dive", Crowd, 3f, 11f, false), "Gearshift Rush", EnemyWithin, 12f, 9f, false), "Air Force", EnemyFar, 10f, 5f, false),
                "Delaware Smash", EnemyFar, 6f, 6f, false), "St. Louis Smash", EnemyWithin, 4f, 7f, false), "Shoot Style - Smash", EnemyWithin, 4f, 6f, false),
                "Detroit Smash", EnemyWithin, 3f, 9f, false), "One For All 100%", HealthBelow, 60f, 30f, false), "United States of Smash", HealthBelow, 30f, 50f, true));
            // Nine S steps directly over Tough, with no M, Then or Pa. "Spinning Blast Dodge" uses
            // ShotIncoming 0f, 7f. The outermost step is "Howitzer Impact" on HealthBelow 50f,
            // 30f, true. Look passes a third colour and ends with false, false.
            r.Add(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Katsuki Bakugo", "squire|peasant", 2200f, new UnityEngine.Color(1f, 0.55f, 0.12f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.84f, 0.72f)),
                new[]{"Farmer_Halfling_Hair001 #EAD9A0", "WetSuit001|TrackSuit001 #1A1A1C/#1A1A1C/#F07A1E", "Asia_Belt001 #F07A1E", "wilnyl_Gloves001 #2A2A2E", "Sneaker001 #1A1A1C/#1A1A1C/#F07A1E"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.85f, 0.1f, 0.12f), 0, 1, 0, 0, false, false),
                true, 0f), "Sweat Buildup", BattleStart, 0f, 999f, false), "Explosion Punches", EnemyWithin, 3f, 10f, false), "AP Shot", EnemyFar, 8f, 6f, false),
                "Explosion Propulsion", EnemyFar, 8f, 7f, false), "Stun Grenade", Crowd, 3f, 12f, false), "Blast Rush", EnemyWithin, 3f, 8f, false),
                "Spinning Blast Dodge", ShotIncoming, 0f, 7f, false), "Cluster", Surrounded, 3f, 10f, false), "Howitzer Impact", HealthBelow, 50f, 30f, true));
            // In the Pro variant "Howitzer Impact" becomes an EnemyWithin 10f, 18f, false step.
            // "Cluster Barrage" takes the outermost HealthBelow 50f, 40f, true position. Most
            // shared steps are shortened by 1: "Explosion Punches" 9f against 10f and "Cluster" 9f
            // against 10f. H passes 3200f and 1.05f.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Katsuki Bakugo (Pro)", "squire|peasant|berserker", 3200f, new UnityEngine.Color(1f, 0.55f, 0.12f), 1.05f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.84f, 0.72f)),
                new[]{"Farmer_Halfling_Hair001 #EAD9A0", "WetSuit001|TrackSuit001 #141416/#141416/#F07A1E", "Asia_Belt001 #F07A1E", "wilnyl_Gloves001 #F07A1E", "Sneaker001 #141416/#141416/#F07A1E"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.85f, 0.1f, 0.12f), 0, 1, 0, 0, false, false),
                true, 0f), "Sweat Buildup", BattleStart, 0f, 999f, false), "Explosion Punches", EnemyWithin, 3f, 9f, false), "AP Shot", EnemyFar, 8f, 6f, false),
                "AP Shot: Auto Cannon", EnemyFar, 10f, 9f, false), "Explosion Propulsion", EnemyFar, 8f, 6f, false), "Explode Kill", EnemyWithin, 6f, 8f, false),
                "Blast Rush", EnemyWithin, 3f, 7f, false), "Stun Grenade", Crowd, 3f, 11f, false), "Spinning Blast Dodge", ShotIncoming, 0f, 6f, false),
                "Cluster", Surrounded, 3f, 9f, false), "Grenade Gauntlet", EnemyWithin, 10f, 15f, false), "Howitzer Impact", EnemyWithin, 10f, 18f, false),
                "Cluster Barrage", HealthBelow, 50f, 40f, true));
            // Ten S steps over Tough. "Prominence Burn" is outermost with HealthBelow 50f, 35f,
            // true. Look's third colour (0.3f, 0.75f, 1f) is the same as in the Flame Hero
            // variant. "Plus Ultra Burn" triggers on HealthBelow 70f, 25f, false, an earlier
            // HealthBelow step than the closing one.
            r.Add(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Endeavor", "berserker|knight|squire", 3400f, new UnityEngine.Color(1f, 0.42f, 0.08f), 1.15f, 1f), "fists"), new UnityEngine.Color(0.93f, 0.78f, 0.66f)),
                new[]{"Farmer_Halfling_Hair001 #C0262B", "western_beard001 #E0501A", "WetSuit001|TrackSuit001 #1E2A4A/#1E2A4A/#1E2A4A", "Asia_Belt001 #6B4A2A", "wilnyl_Gloves001 #1E2A4A", "VigilanteBoots001 #1E2A4A"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.3f, 0.75f, 1f), 0, 1, 0, 0, false, false),
                true, 0f), "Flame Hero Body", BattleStart, 0f, 999f, false), "Hellflame", EnemyWithin, 7f, 7f, false), "Jet Burn", EnemyFar, 10f, 8f, false),
                "Hell Spider", EnemyWithin, 10f, 9f, false), "Hell Spider Lance", EnemyFar, 14f, 10f, false), "Fire Wall", Crowd, 3f, 12f, false),
                "Vanishing Fist", EnemyWithin, 10f, 9f, false), "Flame Flight", EnemyFar, 12f, 10f, false), "Plus Ultra Burn", HealthBelow, 70f, 25f, false),
                "Prominence Burn", HealthBelow, 50f, 35f, true));
            // A subset of the other Endeavor entry's steps, seven S in all. H passes 2900f and
            // 1.1f against 3400f and 1.15f. "Hellflame" uses EnemyWithin 7f, 6f instead of 7f, 7f.
            // "Prominence Burn" closes with HealthBelow 40f, 40f, true instead of 50f, 35f.
            r.Add(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Endeavor (Flame Hero)", "berserker|knight|squire", 2900f, new UnityEngine.Color(1f, 0.42f, 0.08f), 1.1f, 1f), "fists"), new UnityEngine.Color(0.93f, 0.8f, 0.68f)),
                new[]{"Farmer_Halfling_Hair001 #C0262B", "western_beard001 #E0501A", "WetSuit001|TrackSuit001 #2A2A30/#2A2A30/#C0262B", "Asia_Belt001 #C0262B", "wilnyl_Gloves001 #2A2A30", "VigilanteBoots001 #2A2A30"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.3f, 0.75f, 1f), 0, 1, 0, 0, false, false),
                true, 0f), "Flame Hero Body", BattleStart, 0f, 999f, false), "Hellflame", EnemyWithin, 7f, 6f, false), "Jet Burn", EnemyFar, 10f, 8f, false),
                "Hell Spider", EnemyWithin, 10f, 9f, false), "Fire Wall", Crowd, 3f, 12f, false), "Flame Flight", EnemyFar, 12f, 10f, false),
                "Prominence Burn", HealthBelow, 40f, 40f, true));
            // Character for character the same as the earlier Roronoa Zoro statement, so r ends up
            // with two entries built from identical arguments. A change meant for this hero must
            // be made in both places to keep the two alike.
            r.Add(Pa(Pa(Pa(Pa(S(S(S(M(S(S(S(M(S(Tough(Look(Wear(Skin(W(H("Roronoa Zoro", "samurai|squire", 2600f, cCloneEye, 1f, 1f), "=Santoryu Three Swords"), new UnityEngine.Color(0.9f, 0.72f, 0.56f)),
                new[]{"western_hair001 #3E9A4A", "Good_Elephantrider_earrings001 #E8C04A", "ShirtRolled001 #F2F2F2/#F2F2F2", "Asia_Belt005 #2E7D32/#2E7D32", "Pants003 #1A1A1A", "Boots001 #1A1A1A/#1A1A1A", "ArmBandana001 #1A1A1A", "asia_katanaback_001 #F2F2F2/#C8A040/#B8B8C0/#F2F2F2/#F2F2F2/#C8A040/#C8A040/#1A1A1A"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, true, false),
                true, 0f), "Onigiri", Every, 6f, 6f, false), "mastery", true), "Lion Song", EnemyWithin, 7f, 9f, false),
                "108 Pound Phoenix", EnemyFar, 10f, 10f, false), "Three-Sword Tornado", Crowd, 3f, 12f, false), "modSize", 30f),
                "Armament Haki", EnemyWithin, 6f, 20f, false), "Asura - Nine Swords", HealthBelow, 50f, 45f, true), "Conqueror's Haki", HealthBelow, 30f, 60f, false),
                30, 0f, 0f, 4f, 30f), 21, 15f, 3f, 4f, 30f), 19, 1.8f, 0f, 4f, 15f), 63, 0f, 3f, 4f, 0f));
            // Repeats the earlier Trafalgar Law statement exactly, including cCyanEye, the
            // all-zero Look integers and both S steps. The list therefore holds this name twice.
            r.Add(S(S(Look(Wear(Skin(W(H("Trafalgar Law", "knight|samurai|squire", 2000f, cCyanEye, 1f, 1f), "=Kikoku"), new UnityEngine.Color(0.84f, 0.65f, 0.49f)),
                new[]{"western_hair001 #121214", "Beanie002 #EFE8D8", "western_beard003 #121214", "Hoodie001 #F2D23C/#1A1A1A", "TornJeans001|Pants002 #6A86A8", "Ancient_Sandals_Low|Shoes001 #2A2A2E"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 0, 0, 0, true, false),
                "Room - Shambles", EnemyWithin, 10f, 12f, true), "Swap places", EnemyWithin, 8f, 10f, false));
            // An exact copy of the earlier main All Might statement, with the same three Pa calls
            // (32, 8 and 63 with 4f). Both copies are added, so editing only one leaves the two
            // entries different.
            r.Add(Pa(Pa(Pa(S(S(S(S(S(S(S(S(S(S(M(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("All Might", "berserker|viking|knight|squire", 3400f, cCurseEye, 1.25f, 1f), "fists"), new UnityEngine.Color(0.95f, 0.8f, 0.66f)),
                new[]{"legacy_superboxer_hair001 #F2D23C/#F2D23C", "WrestlingOutfit001 #2B4FB0/#C0262B/#F2F2F2/#F2F2F2", "Asia_Belt001 #F2D23C", "wilnyl_Gloves001 #F2F2F2", "VigilanteBoots001 #C0262B"}), 3),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                true, 0f), "I Am Here", BattleStart, 0f, 999f, false), "Muscle Form", BattleStart, 0f, 999f, false), "Plus Ultra Rush", EnemyWithin, 3f, 8f, false),
                "Detroit Smash", EnemyWithin, 6f, 6f, false), "modSize", 25f), "Detroit Counter", WhenHit, 0f, 10f, false), "Texas Smash", EnemyFar, 10f, 8f, false),
                "Delaware Smash", EnemyFar, 6f, 7f, false), "New Hampshire Smash", EnemyFar, 8f, 10f, false), "Missouri Smash", Crowd, 2f, 9f, false),
                "Carolina Smash", EnemyWithin, 6f, 9f, false), "Oklahoma Smash", Surrounded, 3f, 10f, false), "Manchester Smash", EnemyWithin, 8f, 11f, false),
                "Go Beyond", HealthBelow, 30f, 40f, false), "United States of Smash", HealthBelow, 50f, 35f, true),
                32, 25f, 3f, 8f, 30f), 8, 0f, 0f, 4f, 30f), 63, 0f, 4f, 4f, 0f));
            // Identical to the earlier "All Might (Young)" statement, so the list gets a second
            // entry built from the same arguments.
            r.Add(S(S(S(S(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("All Might (Young)", "berserker|knight|squire", 2800f, cCurseEye, 1.15f, 1.2f), "fists"), new UnityEngine.Color(0.95f, 0.8f, 0.66f)),
                new[]{"legacy_superboxer_hair001 #F2D23C/#F2D23C", "WrestlingOutfit001 #F2F2F2/#2B4FB0/#C0262B/#C0262B", "Asia_Belt001 #C0262B", "wilnyl_Gloves001 #2B4FB0", "VigilanteBoots001 #2B4FB0"}), 3),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                true, 0f), "I Am Here", BattleStart, 0f, 999f, false), "Plus Ultra Rush", EnemyWithin, 3f, 6f, false), "Detroit Smash", EnemyWithin, 6f, 5f, false),
                "Texas Smash", EnemyFar, 10f, 6f, false), "New Hampshire Smash", EnemyFar, 7f, 7f, false), "Missouri Smash", Crowd, 2f, 8f, false),
                "Carolina Smash", EnemyWithin, 6f, 8f, false), "Go Beyond", HealthBelow, 40f, 30f, false));
            // Same arguments as the earlier "All Might (Weakened)" statement, including "amount"
            // 60f on "Texas Smash". Both are added to r.
            r.Add(S(M(S(S(S(Look(EyeStyle(Wear(Skin(W(H("All Might (Weakened)", "peasant|squire", 1500f, cCurseEye, 0.95f, 0.85f), "fists"), new UnityEngine.Color(0.92f, 0.8f, 0.68f)),
                new[]{"legacy_superboxer_hair001 #E8CC48/#E8CC48", "LongShirt001 #E8E2D0", "Pants003 #3A3A40", "Shoes001 #2A2A2E"}), 3),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                "Muscle Form", EnemyWithin, 8f, 20f, false), "Detroit Smash", EnemyWithin, 5f, 8f, false),
                "Texas Smash", EnemyFar, 10f, 10f, false), "amount", 60f), "Final Smash", HealthBelow, 40f, 999f, true));
            // Repeats the earlier League Shigaraki statement unchanged. Both copies build from the
            // same literal arrays and numbers and are added one after the other in list order.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(Look(Wear(Skin(W(H("Tomura Shigaraki (League)", "squire|peasant", 2000f, new UnityEngine.Color(0.55f, 0.52f, 0.5f), 1f, 1f), "fists"), new UnityEngine.Color(0.88f, 0.84f, 0.8f)),
                new[]{"Pirate_Hair004 #B4BFC9", "Coat001|LongShirt001 #18181C", "Pants003 #18181C", "Shoes001 #C0262B"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.85f, 0.1f, 0.12f), 0, 1, 0, 0, false, false),
                "Hand Collection", BattleStart, 0f, 999f, false), "Decay", EnemyWithin, 4f, 8f, false), "Decay Grab", EnemyWithin, 3f, 9f, false),
                "Decay Flick", EnemyFar, 6f, 7f, false), "Sinkhole", Crowd, 3f, 12f, false), "Collapse", EnemyFar, 8f, 12f, false),
                "Dust Storm", EnemyWithin, 8f, 15f, false), "Decay Shield", ShotIncoming, 0f, 8f, false), "Decay Pillars", Crowd, 3f, 11f, false),
                "Rage Scratch", HealthBelow, 60f, 20f, false), "Catastrophe Walk", Every, 20f, 20f, false), "Decay Wave", HealthBelow, 40f, 45f, true));
            // The same chain as the earlier Awakened Shigaraki statement, with eighteen S steps
            // over Tough. Edits to one copy do not carry over to the other.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Tomura Shigaraki (Awakened)", "squire|peasant|berserker", 3800f, new UnityEngine.Color(0.85f, 0.1f, 0.12f), 1.1f, 1f), "fists"), new UnityEngine.Color(0.86f, 0.8f, 0.76f)),
                new[]{"Pirate_Hair004 #EDEDF0", "Asia_Pants002|Pants003 #141418"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.95f, 0.1f, 0.12f), 5, 1, 0, 0, false, false),
                true, 0f), "Hollow Body", BattleStart, 0f, 999f, false), "Danger Sense", BattleStart, 0f, 999f, false), "Decay", EnemyWithin, 4f, 7f, false),
                "Decay Grab", EnemyWithin, 3f, 8f, false), "Chain Decay", EnemyWithin, 8f, 12f, false), "Fingertip Spears", EnemyWithin, 12f, 7f, false),
                "Air Walk", EnemyFar, 10f, 10f, false), "Kinetic Boost Dash", EnemyFar, 7f, 9f, false), "Black Whip Tendrils", EnemyFar, 8f, 10f, false),
                "Overhaul Merge", Crowd, 3f, 12f, false), "Decay Air Cannon", EnemyFar, 8f, 10f, false), "Rivet Stab", EnemyWithin, 5f, 8f, false),
                "Decay Pillars", Crowd, 3f, 13f, false), "Dust Storm", EnemyWithin, 8f, 18f, false), "Decay Shield", ShotIncoming, 0f, 7f, false),
                "Super Regeneration", HealthBelow, 50f, 25f, false), "Decay Wave", Every, 30f, 30f, false), "Demon Lord", HealthBelow, 45f, 50f, true));
            // An exact repeat of the earlier Prime All For One statement, ending with "Kamino
            // Combo Arm" on Every 25f, 25f, true.
            r.Add(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("All For One (Prime)", "squire|peasant", 3600f, new UnityEngine.Color(0.8f, 0.05f, 0.1f), 1.1f, 1f), "fists"), new UnityEngine.Color(0.93f, 0.8f, 0.68f)),
                new[]{"Pirate_Hair004 #E6E6EA", "Asia_Pants002|Pants003 #141418", "Asia_Belt001 #141418"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.1f, 0.15f), 5, 1, 0, 0, false, false),
                true, 0f), "Quirk Arm", BattleStart, 0f, 999f, false), "Shock Absorption", BattleStart, 0f, 999f, false), "Search", Every, 20f, 20f, false),
                "All For One: Steal", EnemyWithin, 6f, 9f, false), "Air Cannon", EnemyFar, 8f, 8f, false), "Rivet Stab", EnemyWithin, 6f, 7f, false),
                "Spearhead Fingers", EnemyWithin, 10f, 10f, false), "Black Lightning Chain", Crowd, 3f, 10f, false), "Spring Leap", EnemyFar, 10f, 12f, false),
                "Warp Gate", EnemyFar, 12f, 14f, false), "Forced Quirk Activation", EnemyWithin, 8f, 16f, false), "Decay Touch", EnemyWithin, 3f, 12f, false),
                "Hardening Skin", WhenHit, 0f, 12f, false), "Super Regeneration", HealthBelow, 50f, 25f, false), "Radio Waves", Every, 25f, 25f, false),
                "Quirk Overload", Every, 15f, 15f, false), "Give Quirk", AllyHurt, 0f, 20f, false), "Kamino Combo Arm", Every, 25f, 25f, true));
            // Same as the earlier Old All For One statement, including "amount" 350f after "Super
            // Regeneration". The list holds two entries with this name.
            r.Add(S(S(S(M(S(S(S(S(S(S(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("All For One (Old)", "squire|peasant", 3800f, new UnityEngine.Color(0.5f, 0.1f, 0.5f), 1.1f, 0.85f), "fists"), new UnityEngine.Color(0.9f, 0.78f, 0.66f)),
                new[]{"MCHelmet001 #0E0E12/#2A2A30/#0E0E12", "Suit #1C1C2E/#F2F2F2/#4A2A5A", "Pants003 #1C1C2E", "Shoes001 #0E0E12"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 5, 1, 0, 0, false, false),
                true, 0f), "Quirk Arm", BattleStart, 0f, 999f, false), "Shock Absorption", BattleStart, 0f, 999f, false), "Search", BattleStart, 0f, 20f, false),
                "All For One: Steal", EnemyWithin, 6f, 10f, false), "Air Cannon", EnemyFar, 7f, 9f, false), "Warp Gate", EnemyFar, 10f, 12f, false),
                "Forced Quirk Activation", EnemyWithin, 8f, 12f, false), "Spearhead Fingers", EnemyWithin, 10f, 11f, false), "Black Lightning Chain", Crowd, 3f, 12f, false),
                "Rivet Stab", EnemyWithin, 5f, 9f, false), "Super Regeneration", HealthBelow, 40f, 35f, false), "amount", 350f),
                "Quirk Overload", Every, 14f, 14f, false), "Give Quirk", AllyHurt, 0f, 18f, false), "Kamino Combo Arm", HealthBelow, 80f, 28f, true));
            // This Izuku entry shares its display name, H, W, EyeStyle, Wear and Look arguments
            // with the earlier one, but its steps differ. It has no "Full Cowl Arcs", "Delaware
            // Smash" is Every 6f, and a Then step after "Blackwhip" names "Manchester Smash" for
            // "onHit". "Manchester Smash" is also an S two steps from the end (HealthBelow 50f,
            // 30f, true). "United States of Smash" closes it with HealthBelow 25f, 60f, true.
            r.Add(S(S(S(S(S(Then(S(S(S(S(M(S(S(S(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Izuku Midoriya", "squire|peasant", 2200f, cCloneEye, 1f, 1f), "=Full Cowl Fists"), new UnityEngine.Color(0.96f, 0.84f, 0.72f)),
                new[]{"wilnyl_hair001 #1E4A36", "WetSuit001|TrackSuit001 #2F7A55/#2F7A55/#1A1A1A", "Asia_Belt001 #1A1A1A", "evil_firewhip_kneepads001|Crusader_Knight_KneeArmor #1A1A1A", "wilnyl_Gloves001 #F2F2F2", "Sneaker001 #C0262B/#C0262B/#F2F2F2"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 0, true, false),
                true, 0f), "Danger Sense", BattleStart, 0f, 999f, false), "One For All - Full Cowl", Every, 10f, 10f, false), "Air Force", EnemyFar, 10f, 6f, false),
                "Delaware Smash", Every, 6f, 6f, false), "St. Louis Smash", EnemyWithin, 4f, 7f, false), "modStatus", 3), "Shoot Style - Smash", EnemyWithin, 4f, 6f, false),
                "Gearshift Rush", EnemyWithin, 12f, 10f, false), "Fa Jin", EnemyWithin, 5f, 8f, false), "Blackwhip", Every, 9f, 9f, false), "onHit", "Manchester Smash"),
                "Smokescreen", BigHit, 15f, 15f, false), "Float Smash", Crowd, 3f, 14f, false), "Detroit Smash", EnemyWithin, 3f, 10f, false),
                "Manchester Smash", HealthBelow, 50f, 30f, true), "United States of Smash", HealthBelow, 25f, 60f, true));
            r.Add(Pa(M(S(M(S(M(S(S(S(M(S(S(S(S(S(M(M(S(M(M(S(S(S(Look(Wear(Skin(W(H("Shoto Todoroki", "squire|peasant", 2300f, new UnityEngine.Color(0.9f, 0.5f, 0.5f), 1f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.88f, 0.8f)),
                new[]{"western_hair001 #EDEDF2", "LongShirt001 #24345E", "western_gunbelt001Empty|western_ammobelt001|Asia_Belt001 #6B4A2A", "Pants003 #24345E", "Boots001 #2A2A30/#2A2A30"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 4, 2, 2, true, false),
                "Half-Cold Half-Hot", BattleStart, 0f, 999f, false), "Ice Spike Line", EnemyFar, 6f, 7f, false), "Ice Wall", EnemyWithin, 8f, 9f, false),
                "modStatus", 2), "colour", TodoIce), "Hellflame", EnemyWithin, 7f, 7f, false), "modStatus", 1), "colour", TodoFire),
                "Ice Prison", EnemyWithin, 8f, 11f, false), "Ice Ramp", EnemyFar, 10f, 10f, false), "Flame Jet Dash", EnemyFar, 7f, 9f, false),
                "Frost Armor", BigHit, 15f, 15f, false), "Hell Spider", EnemyWithin, 6f, 9f, false), "colour", TodoFire),
                "Fire and Ice Pincer", EnemyWithin, 8f, 12f, false), "Thermal Shock", EnemyWithin, 8f, 12f, false), "Heaven-Piercing Ice Wall", Crowd, 3f, 18f, false), "colour", TodoIce),
                "Prominence Burn", HealthBelow, 60f, 30f, false), "colour", TodoFire), "Flashfreeze Heatwave", HealthBelow, 50f, 30f, true), "colour", TodoIce),
                22, 10f, 2f, 4f, 30f));
            r.Add(Pa(M(S(M(S(M(S(S(S(S(M(S(S(S(S(S(S(S(Look(Wear(Skin(W(H("Shoto Todoroki (Final War)", "squire|peasant|berserker", 3000f, new UnityEngine.Color(0.9f, 0.5f, 0.5f), 1f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.88f, 0.8f)),
                new[]{"western_hair001 #EDEDF2", "LongShirt001 #24345E", "western_gunbelt001Empty|western_ammobelt001|Asia_Belt001 #6B4A2A", "Pants003 #24345E", "Boots001 #2A2A30/#2A2A30"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 4, 2, 2, true, false),
                "Half-Cold Half-Hot", BattleStart, 0f, 999f, false), "Phosphor", HealthBelow, 80f, 30f, false), "Ice Spike Line", EnemyFar, 6f, 6f, false),
                "Ice Prison", EnemyWithin, 8f, 10f, false), "Flame Jet Dash", EnemyFar, 7f, 8f, false), "Flashfire Fist", EnemyFar, 8f, 9f, false),
                "Hell Spider", EnemyWithin, 6f, 8f, false), "colour", TodoFire), "Fire and Ice Pincer", EnemyWithin, 8f, 11f, false), "Thermal Shock", EnemyWithin, 8f, 10f, false),
                "Frost Armor", BigHit, 15f, 14f, false), "Heaven-Piercing Ice Wall", Crowd, 3f, 16f, false), "colour", TodoIce),
                "Prominence Burn", HealthBelow, 60f, 25f, false), "colour", TodoFire), "Flashfreeze Heatwave", HealthBelow, 45f, 30f, true), "colour", TodoIce),
                22, 10f, 2f, 4f, 30f));
            // Look passes a third colour, integers 5, 5, 0, 1 and true, true. There is no Tough.
            // "Shadow Clone Jutsu" uses Surrounded 3f, 25f here, while Naruto's entry uses
            // BattleStart. The two Pa calls are 64 (0f, 0f, 4f, 25f) and 65 (20f, 2f, 4f, 0f).
            // Tanjiro's 64 differs only in its last value, 15f.
            r.Add(Pa(Pa(S(S(S(M(S(S(S(S(S(Look(Wear(Skin(W(H("Itachi Uchiha", "ninja|samurai|squire", 2300f, new UnityEngine.Color(0.85f, 0.08f, 0.1f), 1f, 1f), "=Totsuka Sword"), new UnityEngine.Color(0.96f, 0.86f, 0.77f)),
                new[]{"Pirate_Hair004 #121220", "PonyTail001 #121220/#121220", "KarateBandana001 #2A2E3A/#A8ACB4", "Crusader_Priest_Gown #141418/#C0262B/#141418/#141418", "Ancient_Sandals_Low|Shoes001 #1A1A1E"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.95f, 0.05f, 0.08f), 5, 5, 0, 1, true, true),
                "Mangekyo Sharingan", BattleStart, 0f, 999f, false), "Fire Style - Great Fireball", Every, 7f, 7f, false), "Crow Clone", WhenHit, 0f, 9f, false),
                "Tsukuyomi", EnemyWithin, 8f, 16f, false), "Amaterasu", Every, 10f, 10f, false), "modStatus", 1), "Shadow Clone Jutsu", Surrounded, 3f, 25f, false),
                "Susanoo", HealthBelow, 50f, 60f, false), "Totsuka Blade", HealthBelow, 30f, 60f, true),
                64, 0f, 0f, 4f, 25f), 65, 20f, 2f, 4f, 0f));
            // "stand" 2 is applied twice: right after "Summon Stand" and again after "Rapid
            // Barrage", where it follows a "mastery" M. That makes two M calls nest back to back.
            // "modHoming" follows "Knife Throw (The World)". "Time Stop" is EnemyWithin 10f, 25f,
            // true. After "Road Roller" come six plain S steps with no M.
            r.Add(S(S(S(S(S(S(S(S(M(M(S(M(S(M(S(Tough(Look(Wear(Skin(W(H("DIO", "knight|samurai|squire", 2800f, cCurseEye, 1f, 1f), "fists"), new UnityEngine.Color(0.98f, 0.88f, 0.8f)),
                new[]{"Pirate_Hair004 #F2D23C", "Tribal_HeadBand001|KarateBandana001 #2E8B57", "LongShirt001 #16161A", "ElvisJacket001 #F2C230/#2E8B57", "Asia_Belt001 #2E8B57", "Pants003 #F2C230", "Boots002 #F2C230/#F2C230/#16161A"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.9f, 0.1f, 0.1f), 0, 0, 0, 1, true, false),
                true, 0f), "Summon Stand", BattleStart, 0f, 60f, false), "stand", 2), "Knife Throw (The World)", Every, 6f, 6f, false), "modHoming", true),
                "Rapid Barrage", EnemyWithin, 4f, 8f, false), "mastery", true), "stand", 2), "Time Stop", EnemyWithin, 10f, 25f, true), "Road Roller", HealthBelow, 40f, 40f, true),
                "The World: Space Ripper Stingy Eyes", EnemyFar, 8f, 9f, false), "Vaporization Freezing", EnemyWithin, 3f, 10f, false), "Blood Drink", HealthBelow, 60f, 20f, false),
                "The World: MUDA Kick", EnemyWithin, 3f, 7f, false), "The World: Time Stop Teleport", EnemyFar, 8f, 14f, false), "The World: Vampire Drain", HealthBelow, 50f, 18f, false));
            // "Rapid Barrage" and "Time Stop" each name two S steps. "Rapid Barrage" appears with
            // EnemyWithin plus "modEcho" and with WhenHit plus "stand" 1. "Time Stop" appears with
            // HealthBelow 50f, 40f, true and with BigHit 15f, 45f, each followed by "stand" 1.
            // "Summon Stand" itself gets no stand M here, unlike DIO's entry. EyeStyle gets 3.
            r.Add(S(S(S(M(S(M(S(S(M(S(M(S(M(S(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Jotaro Kujo", "squire|knight", 2700f, cDismantleEye, 1.1f, 1f), "fists"), new UnityEngine.Color(0.94f, 0.8f, 0.68f)),
                new[]{"Pirate_Hair004 #121216", "SailorCaptainCap001 #121216/#121216/#121216", "LongShirt001 #1A1A22", "Pirate_Coat001 #121216/#121216/#C8A040", "Pants003 #121216", "Shoes001 #16161A"}), 3),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 0, 0, 0, true, false),
                true, 0f), "Summon Stand", BattleStart, 0f, 60f, false), "Rapid Barrage", EnemyWithin, 4f, 7f, false), "modEcho", true),
                "Star Platinum: Star Finger", Every, 7f, 7f, false), "modPierce", true), "Time Stop", HealthBelow, 50f, 40f, true), "stand", 1),
                "Star Platinum Smash", EnemyWithin, 3.5f, 6f, false), "Rapid Barrage", WhenHit, 0f, 10f, false), "stand", 1), "Time Stop", BigHit, 15f, 45f, false), "stand", 1),
                "Star Platinum: ORA Uppercut", EnemyWithin, 3f, 8f, false), "Star Platinum: Bearing Shot", EnemyFar, 8f, 9f, false), "Star Platinum: Time Stop Rush", HealthBelow, 35f, 40f, true));
            // No Tough, so "Life Shot" wraps Look directly. "Summon Stand" comes after "Gold
            // Experience Requiem" rather than first. "stand" 4 follows both "Rapid Barrage" and
            // "Summon Stand". Across the roster the stand values run 1 to 10, each number tied to
            // one hero's entry, and this one uses 4.
            r.Add(S(S(S(S(S(M(S(S(M(S(S(Look(Wear(Skin(W(H("Giorno Giovanna", "squire|knight", 2200f, cCurseEye, 1f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.86f, 0.76f)),
                new[]{"western_hair003 #F2D23C", "Suit #DE6FAE/#F7DBC2/#F7DBC2", "Pants003 #DE6FAE", "Shoes001 #2A2024"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 4, 6, 6, 0, true, false),
                "Life Shot", Every, 7f, 7f, false), "Rapid Barrage", EnemyWithin, 4f, 8f, false), "stand", 4), "Gold Experience Requiem", HealthBelow, 40f, 60f, true),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 4), "Gold Experience: Life Giver", Every, 8f, 8f, false), "Life Mend", AllyHurt, 0f, 12f, false),
                "Gold Experience: Tree Burst", EnemyWithin, 8f, 10f, false), "Gold Experience: Reflecting Life", WhenHit, 0f, 14f, false), "GER: Return to Zero", HealthBelow, 30f, 40f, true));
            // Neither Look nor Tough appears, so the first S wraps Wear directly. That also holds
            // for the following Stand entries through Bucciarati. "stand" 3 follows "Summon Stand"
            // and again "Rapid Barrage". Two of the last three steps use AllyHurt and WhenHit with
            // 0f.
            r.Add(S(S(S(S(M(S(S(M(S(Wear(Skin(W(H("Josuke Higashikata", "squire|knight", 2300f, new UnityEngine.Color(1f, 0.5f, 0.8f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.84f, 0.74f)),
                new[]{"RockabillyHair001 #121216", "asia_chukonu_shirt001|Coat001 #1E2440/#1E2440", "Pants003 #1E2440", "Shoes001 #101014"}),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 3), "Crazy Diamond: DORA Fury", EnemyWithin, 4f, 9f, false), "Rapid Barrage", EnemyWithin, 3f, 6f, false), "stand", 3),
                "Crazy Diamond: Shard Homing", EnemyFar, 8f, 9f, false), "Crazy Diamond: Rubble Seal", Every, 10f, 10f, false),
                "Crazy Diamond: Restore Ally", AllyHurt, 0f, 10f, false), "Crazy Diamond: Rebuild Wall", WhenHit, 0f, 14f, false));
            // "stand" 5 follows both "Summon Stand" and "Rapid Barrage". "King Crimson: Epitaph"
            // uses WhenHit 0f, 10f. The outermost step is "King Crimson" with HealthBelow 50f,
            // 35f, true.
            r.Add(S(M(S(S(S(S(S(M(S(Wear(Skin(W(H("Diavolo", "knight|berserker|squire", 2600f, new UnityEngine.Color(0.9f, 0.12f, 0.2f), 1f, 1f), "fists"), new UnityEngine.Color(0.95f, 0.82f, 0.72f)),
                new[]{"Pirate_Hair004 #E58AB0", "Pirate_Vest001 #3A2A3A/#3A2A3A", "Pants003 #3A2A3A", "Shoes001 #101014"}),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 5), "King Crimson: Epitaph", WhenHit, 0f, 10f, false), "King Crimson: Chop Through", EnemyWithin, 3f, 7f, false),
                "King Crimson: Blood Blind", Every, 8f, 8f, false), "King Crimson: Erased Ambush", EnemyFar, 8f, 10f, false),
                "Rapid Barrage", EnemyWithin, 4f, 8f, false), "stand", 5), "King Crimson", HealthBelow, 50f, 35f, true));
            // "stand" 6 appears once, after "Summon Stand". The other six S steps carry no M.
            // "Bites the Dust" closes it with HealthBelow 30f, 60f, true.
            r.Add(S(S(S(S(S(S(M(S(Wear(Skin(W(H("Yoshikage Kira", "squire|knight", 2200f, new UnityEngine.Color(0.95f, 0.7f, 0.85f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.86f, 0.78f)),
                new[]{"western_hair001 #D8C890", "Suit #4A2E5C/#F2F2F2/#2A1A30", "Pants003 #4A2E5C", "Shoes001 #101014"}),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 6), "Killer Queen - Bomb", EnemyWithin, 4f, 8f, false), "Killer Queen: Contact Detonation", EnemyWithin, 3f, 9f, false),
                "Killer Queen: Coin Bomb", Every, 7f, 7f, false), "Killer Queen: Stray Cat Bubbles", Crowd, 3f, 12f, false),
                "Killer Queen: Sheer Heart Attack", EnemyFar, 10f, 18f, false), "Bites the Dust", HealthBelow, 30f, 60f, true));
            // "stand" 7 is the only M. "Magician's Red: Life Detector" is a second BattleStart
            // step (0f, 20f) and sits outermost. No S in this entry ends with true.
            r.Add(S(S(S(S(S(S(M(S(Wear(Skin(W(H("Muhammad Avdol", "wizard|monk|squire", 2300f, new UnityEngine.Color(1f, 0.4f, 0.1f), 1f, 1f), "fists"), new UnityEngine.Color(0.55f, 0.38f, 0.26f)),
                new[]{"Tribal_Hair001 #121216", "asia_hwacha_shirt001|Asia_Clothing001 #E8E2D2/#B83A1E", "Asia_Pants002 #E8E2D2", "Asia_Shoes002 #3A2A1A"}),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 7), "Crossfire Hurricane", EnemyFar, 6f, 9f, false), "Magician's Red: Crossfire Special", Crowd, 3f, 12f, false),
                "Magician's Red: Red Bind", Every, 9f, 9f, false), "Magician's Red: Flame Pillar", EnemyWithin, 8f, 8f, false),
                "Magician's Red: Red Fists", EnemyWithin, 3f, 6f, false), "Magician's Red: Life Detector", BattleStart, 0f, 20f, false));
            // "stand" 8 follows "Summon Stand". The chain ends with "Hierophant Green: Barrier
            // Net" on WhenHit 0f, 12f, and no S step carries true.
            r.Add(S(S(S(S(S(M(S(Wear(Skin(W(H("Noriaki Kakyoin", "archer|squire", 2000f, new UnityEngine.Color(0.3f, 0.95f, 0.45f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.86f, 0.78f)),
                new[]{"Pirate_Hair004 #A8282C", "Coat001|asia_chukonu_shirt001 #2E6B3A/#2E6B3A", "Pants003 #2E6B3A", "Shoes001 #3A2A1A"}),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 8), "Emerald Splash", Every, 5f, 5f, false), "Hierophant Green: 20m Emerald Splash", EnemyWithin, 8f, 14f, false),
                "Hierophant Green: Tentacle Lash", EnemyWithin, 6f, 7f, false), "Hierophant Green: Possession", EnemyFar, 8f, 12f, false),
                "Hierophant Green: Barrier Net", WhenHit, 0f, 12f, false));
            // "stand" 9. "Silver Chariot: Hundred Thrusts" uses Crowd 2f, 9f. The outermost step
            // is "Silver Chariot: Armour Off" on HealthBelow 50f, 30f, false.
            r.Add(S(S(S(S(S(M(S(Wear(Skin(W(H("Jean Pierre Polnareff", "knight|squire", 2300f, new UnityEngine.Color(0.8f, 0.85f, 0.95f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.86f, 0.78f)),
                new[]{"legacy_superboxer_hair001 #F2F2F4", "TankTop001 #121214", "Pants003 #4A4E66", "Boots001 #2A2A2E/#2A2A2E"}),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 9), "Silver Chariot Rush", EnemyWithin, 4f, 7f, false), "Silver Chariot: Hundred Thrusts", Crowd, 2f, 9f, false),
                "Silver Chariot: Rapier Launch", EnemyFar, 8f, 8f, false), "Silver Chariot: Sword Parry", WhenHit, 0f, 10f, false),
                "Silver Chariot: Armour Off", HealthBelow, 50f, 30f, false));
            // "stand" 10, the highest stand value in the roster. "Sticky Fingers: Zipper Escape"
            // closes it with HealthBelow 50f, 15f, false.
            r.Add(S(S(S(S(S(M(S(Wear(Skin(W(H("Bruno Bucciarati", "squire|knight", 2300f, new UnityEngine.Color(0.35f, 0.55f, 1f), 1f, 1f), "fists"), new UnityEngine.Color(0.96f, 0.86f, 0.78f)),
                new[]{"Pirate_Hair004 #121216", "Suit #F2F2F2/#F2F2F2/#121214", "Pants003 #F2F2F2", "Shoes001 #101014"}),
                "Summon Stand", BattleStart, 0f, 60f, false), "stand", 10), "Sticky Fingers", EnemyWithin, 4f, 8f, false), "Sticky Fingers: ARI Barrage", EnemyWithin, 3f, 9f, false),
                "Sticky Fingers: Zipper Arm", EnemyFar, 6f, 6f, false), "Sticky Fingers: Zip Apart", Every, 9f, 9f, false),
                "Sticky Fingers: Zipper Escape", HealthBelow, 50f, 15f, false));
            // Ten S steps wrap Wear directly, with no Look, Tough, M or stand value. Two of them
            // end with true: "Made in Heaven" on HealthBelow 60f, 40f and "Made in Heaven:
            // Universe Reset" on HealthBelow 30f, 60f.
            r.Add(S(S(S(S(S(S(S(S(S(S(Wear(Skin(W(H("Enrico Pucci", "monk|squire", 2600f, new UnityEngine.Color(0.95f, 0.95f, 1f), 1f, 1f), "fists"), new UnityEngine.Color(0.5f, 0.36f, 0.26f)),
                new[]{"DadHair001 #E8E8EC", "asia_hwacha_shirt001|Asia_Clothing001 #121214/#121214", "Asia_Pants002 #121214", "Shoes001 #101014"}),
                "Made in Heaven: Time Acceleration", BattleStart, 0f, 30f, false), "Made in Heaven: Blur Strikes", EnemyWithin, 8f, 8f, false), "Made in Heaven: Knife Rain", Crowd, 3f, 10f, false),
                "Made in Heaven", HealthBelow, 60f, 40f, true), "Made in Heaven: Universe Reset", HealthBelow, 30f, 60f, true), "Whitesnake: Acid Spit", EnemyFar, 8f, 9f, false),
                "Whitesnake: Memory Disc", EnemyWithin, 6f, 16f, false), "Whitesnake: Melt Grasp", EnemyWithin, 3f, 8f, false), "Whitesnake: Sleeping Gas", Crowd, 3f, 14f, false),
                "Whitesnake - Disc Steal", EnemyWithin, 4f, 12f, false));
            // Nine S steps straight over Wear. Two BattleStart steps come first: "Wizard King's
            // Grimoire" with 999f and "Time Dilation" with 30f. The closing "World Rewind" uses
            // HealthBelow 35f, 50f, true.
            r.Add(S(S(S(S(S(S(S(S(S(Wear(Skin(W(H("Julius Novachrono", "wizard|monk|squire", 3000f, new UnityEngine.Color(1f, 0.85f, 0.35f), 1f, 1f), "fists"), new UnityEngine.Color(0.95f, 0.85f, 0.76f)),
                new[]{"Pirate_Hair004 #E6E4EE", "Crusader_Priest_Gown #F2EEE2/#D4AF37/#F2EEE2/#F2EEE2", "Asia_Belt001 #D4AF37", "Ancient_Sandals_Low|Shoes001 #C9A24A"}),
                "Wizard King's Grimoire", BattleStart, 0f, 999f, false), "Time Dilation", BattleStart, 0f, 30f, false), "Echoes of the Past", EnemyWithin, 10f, 8f, false),
                "Clockwork Barrage", EnemyFar, 8f, 9f, false), "Chrono Anomaly", Crowd, 2f, 14f, false), "Reversal Ward", BigHit, 15f, 16f, false),
                "Time Rewind", HealthBelow, 55f, 25f, false), "Chrono Stasis", EnemyWithin, 9f, 16f, false), "World Rewind", HealthBelow, 35f, 50f, true));
            // Nine S over Wear with no Look. The Revchi Salik entry reuses the first five names
            // here plus "Death Wave", each with its second number one higher. "Soul Drain" is 10f,
            // 10f here and 10f, 11f there, and "Reaper Wraiths" is Every 14f, 14f here and 14f,
            // 15f there. "Death Wave" is the exception, 12f here and 14f there.
            r.Add(S(S(S(S(S(S(S(S(S(Wear(Skin(W(H("Lich", "wizard|monk|squire", 3200f, new UnityEngine.Color(0.45f, 0.15f, 0.65f), 1f, 1f), "fists"), new UnityEngine.Color(0.78f, 0.8f, 0.78f)),
                new[]{"Crusader_Priest_Gown #1A1020/#5A2A7A/#1A1020/#1A1020", "Asia_Belt001 #3A1A4A", "Ancient_Sandals_Low|Shoes001 #14101A"}),
                "Undying Soul", BattleStart, 0f, 999f, false), "Soul Drain", EnemyWithin, 10f, 10f, false), "Bone Lance", EnemyFar, 8f, 8f, false),
                "Curse of Decay", EnemyWithin, 12f, 12f, false), "Reaper Wraiths", Every, 14f, 14f, false), "Soul Bind", EnemyWithin, 10f, 14f, false),
                "Mana Zone", Crowd, 2f, 16f, false), "Death Wave", WhenHit, 0f, 12f, false), "Dominion of the Dead", HealthBelow, 45f, 60f, true));
            // Six S steps, all named as in the Lich entry. Its "Reaper Wraiths" uses Every 14f,
            // 15f, one of the few Every steps whose two numbers differ. Wear uses a five-token
            // outfit where Lich has a gown.
            r.Add(S(S(S(S(S(S(Wear(Skin(W(H("Revchi Salik", "knight|wizard|squire", 2400f, new UnityEngine.Color(0.35f, 0.4f, 0.55f), 1f, 1f), "fists"), new UnityEngine.Color(0.92f, 0.82f, 0.72f)),
                new[]{"western_hair001 #2A2A35", "LongShirt001 #3A3A48", "Asia_Belt001 #2A2A35", "Pants003 #20202A", "Boots001 #1A1A22/#1A1A22"}),
                "Undying Soul", BattleStart, 0f, 999f, false), "Soul Drain", EnemyWithin, 10f, 11f, false), "Bone Lance", EnemyFar, 8f, 9f, false),
                "Curse of Decay", EnemyWithin, 12f, 13f, false), "Reaper Wraiths", Every, 14f, 15f, false), "Death Wave", WhenHit, 0f, 14f, false));
            // Ten S over Wear. "Foresight" is the one BattleStart step, with 999f. "Purified Devil
            // Power" triggers on HealthBelow 70f, 30f, false, and "United Forces" closes it with
            // HealthBelow 40f, 50f, true.
            r.Add(S(S(S(S(S(S(S(S(S(S(Wear(Skin(W(H("Lucius Zogratis", "wizard|monk|squire", 3400f, new UnityEngine.Color(0.45f, 0.2f, 0.7f), 1f, 1f), "fists"), new UnityEngine.Color(0.94f, 0.85f, 0.77f)),
                new[]{"western_hair001 #15151A", "Crusader_Priest_Gown #4A4038/#2A2420/#4A4038/#2A2420", "Asia_Belt001 #1A1612", "Pants003 #1A1A20", "Boots001 #14141A/#14141A"}),
                "Foresight", BattleStart, 0f, 999f, false), "Soul Touch", EnemyWithin, 10f, 11f, false), "Time Restraint", EnemyFar, 10f, 14f, false),
                "Rapid Aging", EnemyFar, 8f, 12f, false), "Gravity Crush", EnemyWithin, 8f, 12f, false), "Gravity Fist", EnemyFar, 6f, 9f, false),
                "Blood and Bone Bullets", EnemyFar, 12f, 8f, false), "Blood Clones", Crowd, 2f, 15f, false), "Purified Devil Power", HealthBelow, 70f, 30f, false),
                "United Forces", HealthBelow, 40f, 50f, true));
            // Uses the same ability names as the playable Aizen entry, but as ordinary triggered S
            // steps with no U, Tough or Look. "Shatter, Kyoka Suigetsu" is a BattleStart 0f, 40f
            // step. "Perfect Illusion" closes the chain on HealthBelow 45f, 50f, true. Wear's
            // array matches the playable entry's item for item.
            r.Add(S(S(S(S(S(S(S(S(S(S(Wear(Skin(W(H("Aizen (Kyoka Suigetsu)", "samurai|monk|squire", 3000f, new UnityEngine.Color(0.62f, 0.4f, 0.9f), 1f, 1f), "=Kyoka Suigetsu"), new UnityEngine.Color(0.95f, 0.85f, 0.76f)),
                new[]{"DadHair001 #5A3E2A", "WinterSuit001 #1A1A22/#F2F0EC/#1A1A22", "Spidermage_coat001 #F2F0EC/#F2F0EC", "Asia_Belt001 #1A1A22", "Renaissance_Leggings001 #1A1A22", "Boots001 #14141A/#14141A"}),
                "Shatter, Kyoka Suigetsu", BattleStart, 0f, 40f, false), "Complete Hypnosis", EnemyWithin, 12f, 10f, false), "False Image", WhenHit, 0f, 14f, false),
                "Rikujokoro", EnemyFar, 10f, 12f, false), "Sokatsui", EnemyFar, 12f, 9f, false), "Raikoho", EnemyFar, 12f, 11f, false),
                "Shunpo Cut", EnemyFar, 9f, 8f, false), "Reiatsu Pressure", Crowd, 2f, 14f, false), "Kurohitsugi", EnemyWithin, 9f, 20f, false),
                "Perfect Illusion", HealthBelow, 45f, 50f, true));
            // Wear gets MC_BleachLooks.Cat over MC_BleachLooks.Shell and an inline array. The
            // array equals the Kyoka Suigetsu outfit except for its first token, HippieHair003 in
            // place of DadHair001. Look passes a third colour and four zero integers. "Hogyoku
            // Regeneration" is the BattleStart 999f step.
            r.Add(S(S(S(S(S(S(S(S(S(S(Look(Wear(Skin(W(H("Aizen (Hogyoku Chrysalis)", "samurai|monk|squire", 3600f, new UnityEngine.Color(0.62f, 0.4f, 0.9f), 1f, 1f), "=Kyoka Suigetsu"), new UnityEngine.Color(0.95f, 0.85f, 0.76f)),
                MC_BleachLooks.Cat(MC_BleachLooks.Shell, new[]{"HippieHair003 #5A3E2A", "WinterSuit001 #1A1A22/#F2F0EC/#1A1A22", "Spidermage_coat001 #F2F0EC/#F2F0EC", "Asia_Belt001 #1A1A22", "Renaissance_Leggings001 #1A1A22", "Boots001 #14141A/#14141A"})),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.7f, 0.4f, 1f), 0, 0, 0, 0, true, false),
                "Hogyoku Regeneration", BattleStart, 0f, 999f, false), "Complete Hypnosis", EnemyWithin, 12f, 10f, false), "Rikujokoro", EnemyFar, 10f, 12f, false),
                "Sokatsui", EnemyFar, 12f, 9f, false), "Raikoho", EnemyFar, 12f, 11f, false), "Shunpo Cut", EnemyFar, 9f, 8f, false),
                "Reiatsu Pressure", Crowd, 2f, 14f, false), "Kurohitsugi", EnemyWithin, 9f, 18f, false), "Hogyoku Pulse", WhenHit, 0f, 16f, false),
                "Chrysalis Cocoon", HealthBelow, 40f, 40f, true));
            // Wear receives MC_BleachLooks.HollowAizen directly. W's class string starts with
            // "wizard" where the earlier Aizen entries start with "samurai". "Hogyoku Pulse" uses
            // Crowd here and WhenHit in the Chrysalis entry. "Reiatsu Pressure" moves to WhenHit
            // 0f, 15f.
            r.Add(S(S(S(S(S(S(S(S(S(S(Look(Wear(Skin(W(H("Aizen (Hogyoku Butterfly)", "wizard|samurai|squire", 4200f, new UnityEngine.Color(0.7f, 0.3f, 1f), 1f, 1f), "=Kyoka Suigetsu"), new UnityEngine.Color(0.95f, 0.85f, 0.76f)),
                MC_BleachLooks.HollowAizen),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.8f, 0.3f, 1f), 0, 0, 0, 0, true, false),
                "Hogyoku Regeneration", BattleStart, 0f, 999f, false), "Shatter, Kyoka Suigetsu", BattleStart, 0f, 40f, false), "Complete Hypnosis", EnemyWithin, 12f, 10f, false),
                "False Image", WhenHit, 0f, 14f, false), "Raikoho", EnemyFar, 12f, 10f, false), "Reiatsu Wings", EnemyWithin, 9f, 10f, false),
                "Hogyoku Pulse", Crowd, 2f, 14f, false), "Kurohitsugi", EnemyWithin, 9f, 16f, false), "Reiatsu Pressure", WhenHit, 0f, 15f, false),
                "Reiatsu Overload", HealthBelow, 40f, 50f, true));
            // Wear takes MC_BleachLooks.Tybw. H passes 5000f. "Chrysalis Cocoon" reappears as a
            // BigHit 15f, 25f step rather than the Chrysalis entry's HealthBelow finisher. "Chaos
            // Collapse" closes it with HealthBelow 35f, 60f, true.
            r.Add(S(S(S(S(S(S(S(S(S(S(Look(Wear(Skin(W(H("Aizen (Final)", "wizard|samurai|squire", 5000f, new UnityEngine.Color(1f, 0.85f, 0.5f), 1f, 1f), "=Kyoka Suigetsu"), new UnityEngine.Color(0.95f, 0.85f, 0.76f)),
                MC_BleachLooks.Tybw),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.85f, 0.4f), 0, 0, 0, 0, true, false),
                "Transcendence", BattleStart, 0f, 999f, false), "Complete Hypnosis", EnemyWithin, 12f, 9f, false), "Perfect Illusion", Crowd, 2f, 28f, false),
                "Shunpo Cut", EnemyFar, 9f, 7f, false), "Reiatsu Wings", EnemyWithin, 9f, 9f, false), "Hogyoku Pulse", WhenHit, 0f, 14f, false),
                "Kurohitsugi", EnemyWithin, 9f, 14f, false), "Chrysalis Cocoon", BigHit, 15f, 25f, false), "Reiatsu Overload", EnemyFar, 12f, 25f, false),
                "Chaos Collapse", HealthBelow, 35f, 60f, true));
            // Look wraps Skin directly, with no Wear call, so no outfit array is passed. "Blood
            // Rush" uses Every 6f, 7f, two unequal numbers. The one Pa is the shared 63 tuple.
            // "Devil Contract" closes with HealthBelow 25f, 999f, true, the same numbers Aki
            // Hayakawa's entry uses for that name.
            r.Add(Pa(S(S(S(S(S(Tough(Look(Skin(W(H("Denji (Chainsaw Man)", "samurai|squire", 3000f, new UnityEngine.Color(1f, 0.45f, 0.1f), 1f, 1f), "=Chainsaw Arms"), new UnityEngine.Color(0.95f, 0.8f, 0.67f)),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.3f, 0.1f), 0, 5, 0, 0, true, false),
                true, 0f), "Chainsaw Dash", EnemyFar, 12f, 6f, false), "Chainsaw Form", BattleStart, 0f, 999f, false), "Blood Rush", Every, 6f, 7f, false),
                "Blood Drink", HealthBelow, 55f, 20f, false), "Devil Contract", HealthBelow, 25f, 999f, true), 63, 0f, 3f, 4f, 0f));
            // No Tough, so "Control" wraps Look directly. "Summon units" is a BattleStart 0f, 40f
            // step; Example 3 uses the same name with 20f. "Gun Devil" closes it with HealthBelow
            // 40f, 999f, true.
            r.Add(S(S(S(S(S(Look(Wear(Skin(W(H("Makima", "monk|sensei|squire", 2600f, new UnityEngine.Color(0.9f, 0.7f, 0.2f), 1f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.86f, 0.78f)),
                new[]{"Farmer_Halfling_Hair001 #C9663A", "LongShirt001 #F2F2F2", "Pants003 #121216", "Shoes001 #121216"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.85f, 0.2f), 0, 0, 0, 0, true, false),
                "Control", EnemyWithin, 14f, 15f, false), "Mind control", EnemyFar, 12f, 12f, false), "Chain Jail", EnemyWithin, 12f, 9f, false),
                "Summon units", BattleStart, 0f, 40f, false), "Gun Devil", HealthBelow, 40f, 999f, true));
            // Five S steps over Look. "Blood Rush" here is Every 5f, 6f against Denji's 6f, 7f.
            // "Blood Drink" uses HealthBelow 50f, 20f; Denji passes 55f and DIO 60f for the same
            // name.
            r.Add(S(S(S(S(S(Look(Wear(Skin(W(H("Power", "samurai|squire", 2200f, new UnityEngine.Color(0.9f, 0.1f, 0.15f), 1f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.86f, 0.78f)),
                new[]{"HippieHair003 #F2E3A0", "LongShirt001 #F2F2F2", "Pants003 #4A2E24", "Shoes001 #121216"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.85f, 0.2f), 0, 0, 0, 0, true, false),
                "Blood Rush", Every, 5f, 6f, false), "Blood Spear", EnemyFar, 14f, 7f, false), "Blood Hammer", EnemyWithin, 9f, 10f, false),
                "Blood Drink", HealthBelow, 50f, 20f, false), "Exploding Blood", HealthBelow, 25f, 999f, true));
            // No Look, so the first S wraps Wear directly. "Future Devil" uses ShotIncoming with
            // 10f, one of the non-zero first numbers for that trigger. "Devil Contract" repeats
            // Denji's HealthBelow 25f, 999f, true.
            r.Add(S(S(S(S(Wear(Skin(W(H("Aki Hayakawa", "samurai|squire", 2300f, new UnityEngine.Color(0.15f, 0.15f, 0.2f), 1f, 1f), "=Cursed Fox Katana"), new UnityEngine.Color(0.96f, 0.84f, 0.74f)),
                new[]{"Pirate_Hair004 #121216", "LongShirt001 #F2F2F2", "Coat001 #121216/#121216", "Pants003 #121216", "Shoes001 #121216"}),
                "Future Devil", ShotIncoming, 10f, 12f, false), "Dash at enemy", EnemyFar, 12f, 6f, false), "Fox Devil", EnemyWithin, 10f, 11f, false),
                "Devil Contract", HealthBelow, 25f, 999f, true));
            // No Tough. "modChain" 1 follows "Constant Flux" and "modStatus" 1 follows "Hinokami
            // Kagura". The two Pa calls are 16 with 1f, 3f, 4f, 30f, equal to the Gojo entries' 16
            // tuple, and 64 with 0f, 0f, 4f, 15f. Look's second integer, 7, is also passed by
            // Dagon.
            r.Add(Pa(Pa(S(S(S(S(S(S(M(S(M(S(S(Look(Wear(Skin(W(H("Tanjiro Kamado", "samurai|squire", 2100f, new UnityEngine.Color(0.25f, 0.6f, 1f), 1f, 1f), "=Water Nichirin Blade"), new UnityEngine.Color(0.96f, 0.83f, 0.7f)),
                new[]{"Farmer_Halfling_Hair001 #4A1A1C", "Good_Elephantrider_earrings001 #F2F2F2/#C0262B", "LongShirt001 #121216", "Coat001 #2E7D4F/#121216/#121216", "Asia_Belt001 #F2F2F2", "Asia_Pants003 #F2F2F2/#121216", "Asia_Shoes002 #F2F2F2"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 7, 0, 0, true, false),
                "Water Wheel", Every, 6f, 6f, false), "Constant Flux", EnemyWithin, 6f, 10f, false), "modChain", 1), "Hinokami Kagura", HealthBelow, 50f, 40f, true), "modStatus", 1),
                "Sun Breathing - Thirteenth Form", HealthBelow, 25f, 60f, true), "Water Breathing - Water Surface Slash", Every, 5f, 5f, false),
                "Water Breathing - Flowing Dance", Crowd, 3f, 10f, false), "Water Breathing - Twisting Whirlpool", Surrounded, 3f, 12f, false),
                "Water Breathing - Dead Calm", EnemyWithin, 3f, 16f, false), "Hinokami Kagura - Breath Switch", HealthBelow, 60f, 45f, false),
                16, 1f, 3f, 4f, 30f), 64, 0f, 0f, 4f, 15f));
            // EyeStyle gets 7, the only entry passing that value. Tough gets false with 15f, and
            // Look ends with true, true. "modStatus" 3 follows "Thunderclap and Flash".
            // "Thunderclap - Sixfold" closes it with Crowd 3f, 12f, true.
            r.Add(S(M(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Zenitsu Agatsuma", "samurai|squire", 1800f, new UnityEngine.Color(1f, 0.9f, 0.3f), 1f, 1.1f), "=Thunder Nichirin Blade"), new UnityEngine.Color(0.97f, 0.86f, 0.74f)),
                new[]{"Farmer_Halfling_Hair001 #F5B82A", "LongShirt001 #121216", "Coat001 #F2C230/#F2F2F2/#F2F2F2", "Asia_Belt001 #F2F2F2", "Asia_Pants003 #F2F2F2/#121216", "Asia_Shoes002 #F2F2F2"}), 7),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 0, true, true),
                false, 15f), "Thunderclap and Flash", Every, 5f, 5f, false), "modStatus", 3), "Thunderclap - Sixfold", Crowd, 3f, 12f, true));
            // Uses cShadowEye and Look integers 1, 2, 5, 1, the same as Jogo, with an extra third
            // colour here. "Flame Breathing - Rengoku" is an Every 7f, 7f, true step carrying
            // "modStatus" 1. "Fire nova" closes it on Crowd.
            r.Add(S(M(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Kyojuro Rengoku", "samurai|squire", 2400f, cShadowEye, 1f, 1f), "=Flame Nichirin Blade"), new UnityEngine.Color(0.96f, 0.83f, 0.7f)),
                new[]{"legacy_superpeasant_hair001 #F2C230/#E0501A", "LongShirt001 #121216", "Coat001 #F2F2F2/#E05A1A/#E05A1A", "Asia_Belt001 #F2F2F2", "Asia_Pants003 #F2F2F2/#121216", "Ancient_Sandals_Low|Asia_Shoes002 #F2F2F2"}), 1),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.6f, 0.15f), 1, 2, 5, 1, true, false),
                true, 0f), "Flame Breathing - Rengoku", Every, 7f, 7f, true), "modStatus", 1), "Fire nova", Crowd, 3f, 12f, false));
            // Skin is skipped, so Wear takes W's result directly. H's last number, 1.3f, is the
            // largest in that position in the roster, and Tough passes false with 25f. "Speed
            // Mirage" is one of the two uses of Dodged, here as an S trigger with 1f, 8f.
            // "modChain" 2 and "mastery" follow "Lightning Throw" and "Speed Blitz".
            r.Add(S(M(S(S(M(S(S(Tough(Look(Wear(W(H("The Flash", "squire|peasant", 2000f, new UnityEngine.Color(1f, 0.8f, 0.1f), 1f, 1.3f), "fists"),
                new[]{"WetSuit001 #C0262B/#C0262B/#F2C230", "Asia_Belt001 #F2C230/#F2C230", "sporty_wristband001 #F2C230", "Boots002 #F2C230/#F2C230/#F2C230"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 0, false, true),
                false, 25f), "Speed Force", BattleStart, 0f, 20f, false), "Lightning Throw", Every, 6f, 6f, false), "modChain", 2),
                "Speed Mirage", Dodged, 1f, 8f, false), "Speed Blitz", EnemyWithin, 5f, 9f, false), "mastery", true), "Infinite Mass Punch", HealthBelow, 50f, 30f, true));
            // No Skin step. The two closing Pa calls, 8 and 30, both pass 0f, 0f, 4f, 30f; All
            // Might uses the 8 tuple and Zoro the 30 tuple. "targetFilter" 7 follows "Serious
            // Punch". "Serious Series: Serious Punch" is a later, separate S on HealthBelow 40f,
            // 90f, true.
            r.Add(Pa(Pa(S(S(S(S(M(S(S(M(S(Tough(Look(Wear(W(H("Saitama", "peasant|squire", 4500f, new UnityEngine.Color(1f, 0.9f, 0.4f), 1f, 1f), "fists"),
                new[]{"LongShirt001 #F2C230", "TrackPants001 #F2C230/#F2C230", "Medieval_Cape002 #F2F2F2/#F2F2F2", "Asia_Belt001 #1A1A1A/#1A1A1A", "wilnyl_Gloves001 #C0262B", "Boots002 #C0262B/#C0262B/#C0262B"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                true, 0f), "Consecutive Normal Punches", EnemyWithin, 4f, 6f, false), "modEcho", true), "Serious Table Flip", Crowd, 4f, 20f, false),
                "Serious Punch", HealthBelow, 70f, 60f, true), "targetFilter", 7), "Hero for Fun", BattleStart, 0f, 999f, false), "Normal Punch", EnemyWithin, 10f, 7f, false),
                "Serious Side Hops", WhenHit, 0f, 9f, false), "Serious Series: Serious Punch", HealthBelow, 40f, 90f, true),
                8, 0f, 0f, 4f, 30f), 30, 0f, 0f, 4f, 30f));
            // No Tough, and EyeStyle gets 3. Look's integers 5, 5, 0, 0 match Megumi Fushiguro's.
            // Here "Shadow Clones (with abilities)" triggers on HealthBelow 50f, 40f rather than
            // Megumi's BattleStart. "Arise" is EnemyWithin 15f, 30f, true.
            r.Add(S(S(S(Look(EyeStyle(Wear(Skin(W(H("Sung Jinwoo", "knight|ninja|squire", 2500f, new UnityEngine.Color(0.45f, 0.3f, 0.95f), 1f, 1f), "=Kamish's Wrath"), new UnityEngine.Color(0.96f, 0.86f, 0.77f)),
                new[]{"wilnyl_hair001|Pirate_Hair004 #121216", "LongShirt001 #1A1A22", "Pirate_Coat001 #121216/#121216/#3A3050", "Pants003 #16161C", "Boots001 #121216/#121216"}), 3),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.5f, 0.35f, 1f), 5, 5, 0, 0, true, false),
                "Shadow Exchange", Every, 7f, 7f, false), "Arise", EnemyWithin, 15f, 30f, true), "Shadow Clones (with abilities)", HealthBelow, 50f, 40f, false));
            // No Skin step. The statement begins and ends with M: the outermost call is "modChain"
            // 2 on "Force Lightning". "targetFilter" 2 follows "Force Choke", and "modPierce"
            // follows "Lightsaber Throw". Look's integers are 5, 0, 0, 0.
            r.Add(M(S(M(S(S(M(S(Tough(Look(Wear(W(H("Darth Vader", "knight|squire", 2800f, cRedEye, 1.1f, 1f), "=Red Lightsaber"),
                new[]{"MCHelmet001 #101014/#101014/#101014", "LongShirt001 #101014", "Viking_ChestArmor001 #18181C", "Medieval_ShoulderPad001 #101014", "Asia_Belt001 #6E6E76", "Crusader_Knight_Cape #101014", "Pants003 #101014", "Boots002 #101014/#101014/#101014", "wilnyl_Gloves001 #101014"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 5, 0, 0, 0, true, false),
                true, 0f), "Force Choke", EnemyWithin, 10f, 10f, false), "targetFilter", 2), "Force Push", EnemyWithin, 5f, 7f, false),
                "Lightsaber Throw", Every, 8f, 8f, false), "modPierce", true), "Force Lightning", Every, 9f, 9f, false), "modChain", 2));
            // EyeStyle gets 1, and there is no Tough. "modStatus" 3 follows "Earthbending Pillar"
            // and "modStatus" 1 follows "Firebending Blast". "Waterbending Whip" repeats Dagon's
            // Every 5f, 5f. The chain closes with "Avatar State" on HealthBelow 40f, 60f, true.
            r.Add(S(M(S(S(M(S(S(Look(EyeStyle(Wear(Skin(W(H("Aang", "monk|squire", 2000f, cCyanEye, 1f, 1f), "=Glider Staff"), new UnityEngine.Color(0.96f, 0.84f, 0.72f)),
                new[]{"Asia_Clothing001 #F2B83A/#E8701A", "Medieval_Cape002 #E8701A/#E8701A", "Asia_Belt001 #8B3A1A", "Asia_Pants002 #F2B83A", "Ancient_Sandals_Low|Asia_Shoes002 #8B5A2B"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, true, false),
                "Airbending Tornado", Every, 7f, 7f, false), "Earthbending Pillar", EnemyWithin, 6f, 8f, false), "modStatus", 3),
                "Waterbending Whip", Every, 5f, 5f, false), "Firebending Blast", EnemyWithin, 8f, 8f, false), "modStatus", 1), "Avatar State", HealthBelow, 40f, 60f, true));
            // No Skin step. "Mjolnir Throw" carries "modChain" 2 and "Lightning strike" carries
            // "modCopies" 1. The last step, "Thunder God's Judgment", uses Crowd 3f, 25f, true.
            // Look's integers are 2, 3, 3, 4.
            r.Add(S(M(S(M(S(Tough(Look(Wear(W(H("Thor", "viking|berserker|knight", 3000f, new UnityEngine.Color(0.5f, 0.8f, 1f), 1.1f, 1f), "=Mjolnir"),
                new[]{"legacy_Thor_hair001 #E8C04A/#8A8A90", "LongShirt001 #22222A", "Viking_ChestArmor001 #3A3A44", "Medieval_ShoulderPad001 #8A8A92", "Asia_Belt001 #2A2A30", "Viking_Cape001 #B22222/#B22222/#B22222", "Viking_Pants001 #1A1A22", "Viking_Boots001 #1A1A22/#1A1A22"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.55f, 0.85f, 1f), 2, 3, 3, 4, true, false),
                true, 0f), "Mjolnir Throw", Every, 6f, 6f, false), "modChain", 2), "Lightning strike", EnemyWithin, 10f, 8f, false), "modCopies", 1),
                "Thunder God's Judgment", Crowd, 3f, 25f, true));
            // No Skin step. Look passes an explicit colour and 1f, and EyeStyle gets 3. H passes
            // 5000f with 1.6f and 0.9f, the same last two numbers as Mahoraga. "Hulk Smash" is
            // EnemyWithin 5f, 8f, true and takes "modSize" 40f.
            r.Add(S(S(M(S(Tough(Look(EyeStyle(Wear(W(H("Hulk", "berserker|viking|knight", 5000f, cCloneEye, 1.6f, 0.9f), "fists"),
                new[]{"western_hair001 #121212", "TornJeans001 #5A2E8A"}), 3),
                new UnityEngine.Color(0.4f, 0.7f, 0.32f), 1f, default(UnityEngine.Color?), 0, 1, 0, 0, false, false),
                true, 0f), "Hulk Smash", EnemyWithin, 5f, 8f, true), "modSize", 40f), "Ground slam", Every, 7f, 7f, false), "Rage", HealthBelow, 50f, 30f, false));
            // W gets "sword|blade", a pipe list without '='. Three S steps wrap Look with no
            // Tough. "Titan Shift" is HealthBelow 50f, 90f, true. The outermost step, "Titan
            // Hardening", uses BigHit 15f, 20f.
            r.Add(S(S(S(Look(Wear(Skin(W(H("Eren Yeager", "squire|knight", 2200f, new UnityEngine.Color(0.6f, 0.45f, 0.3f), 1f, 1f), "sword|blade"), new UnityEngine.Color(0.93f, 0.76f, 0.62f)),
                new[]{"Pirate_Hair004 #4A3426", "ShirtRolled001 #EDEDED/#EDEDED", "legacy_jacket001 #9C7A50/#9C7A50/#9C7A50", "western_ammobelt001|Asia_Belt001 #3A2A1A", "Medieval_Cape002 #2F5E3E/#2F5E3E", "Pants003 #EDEDED", "Boots002 #4A3426/#4A3426/#2A1A10"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 3, 1, 0, 1, true, false),
                "ODM Gear", Every, 6f, 6f, false), "Titan Shift", HealthBelow, 50f, 90f, true), "Titan Hardening", BigHit, 15f, 20f, false));
            // H's first scale-position number, 0.92f, is below 1, and Tough passes false with 15f.
            // Four Pa calls close the chain: 21, 19, 26 and 70. The 21 and 19 tuples are the same
            // as both Zoro entries'. "ODM Evasion" uses WhenHit 0f, 6f.
            r.Add(Pa(Pa(Pa(Pa(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("Levi Ackerman", "samurai|squire", 2100f, new UnityEngine.Color(0.75f, 0.82f, 0.9f), 0.92f, 1.1f), "=ODM Gear Blades"), new UnityEngine.Color(0.96f, 0.87f, 0.79f)),
                new[]{"western_hair001 #121214", "Asia_Scarf001 #F2F2F2", "ShirtRolled001 #EDEDED/#EDEDED", "legacy_jacket001 #9C7A50/#9C7A50/#9C7A50", "western_ammobelt001|Asia_Belt001 #3A2A1A", "Medieval_Cape002 #2F5E3E/#2F5E3E", "Pants003 #EDEDED", "Boots002 #2A1A10/#2A1A10/#1A1008"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.75f, 0.82f, 0.95f), 0, 1, 0, 0, true, false),
                false, 15f), "Ackerman Awakening", BattleStart, 0f, 999f, false), "Levi Spin", Every, 7f, 7f, false), "ODM Gear", EnemyFar, 10f, 6f, false),
                "Nape Strike", EnemyWithin, 12f, 10f, false), "ODM Evasion", WhenHit, 0f, 6f, false),
                21, 15f, 3f, 4f, 30f), 19, 1.8f, 0f, 4f, 15f), 26, 50f, 0f, 4f, 30f), 70, 50f, 0f, 4f, 0f));
            // The statement ends with an M: "needsStage" 1 applies to "Gon-san Rock", the
            // outermost S, so that step follows "Gon-san (Adult Form)" (HealthBelow 30f, 999f,
            // true). "mastery" follows "Jajanken - Rock". EyeStyle gets 1 and there is no Tough or
            // Skin.
            r.Add(M(S(S(S(S(S(S(M(S(S(S(Look(EyeStyle(Wear(W(H("Gon Freecss", "peasant|squire", 2000f, cCloneEye, 1f, 1f), "fists"),
                new[]{"legacy_superboxer_hair001 #121212/#1E3A28", "ShirtRolled001 #2F8F4E/#2F8F4E", "Asia_Belt001 #8B5A2B", "Shorts001 #2F8F4E/#2F8F4E/#2F8F4E", "Boots002 #D07A2A/#D07A2A/#2F8F4E"}), 1),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 1, 0, 0, true, false),
                "Nen - Ten and Ren", BattleStart, 0f, 999f, false), "Jajanken - First Comes Rock", EnemyWithin, 4f, 12f, false), "Jajanken - Rock", EnemyWithin, 3f, 8f, false), "mastery", true),
                "Jajanken - Scissors", Every, 7f, 7f, false), "Jajanken - Paper", EnemyWithin, 9f, 9f, false), "Fishing Rod Cast", EnemyFar, 10f, 8f, false),
                "Zetsu Ambush", Every, 12f, 12f, false), "Gon-san (Adult Form)", HealthBelow, 30f, 999f, true), "Gon-san Rock", EnemyWithin, 6f, 10f, false), "needsStage", 1));
            // Tough passes false with 20f, and Look ends with false, true. "Lightning strike" is
            // an Every 6f step with "modChain" 2. Thor gives the same name EnemyWithin, and
            // Example 5's Then step points at it. The chain ends with "Speed Blitz".
            r.Add(S(M(S(S(Tough(Look(EyeStyle(Wear(W(H("Killua Zoldyck", "ninja|squire", 1900f, new UnityEngine.Color(0.6f, 0.85f, 1f), 1f, 1.2f), "fists"),
                new[]{"wilnyl_hair001 #E6E8F0", "LongShirt001 #4A4A8A", "TankTop001|ShirtRolled001 #F2F2F2/#F2F2F2", "Shorts001 #2A2A3A/#2A2A3A/#2A2A3A", "Sneaker001|Shoes001 #6B3FA0/#6B3FA0/#F2F2F2"}), 1),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.35f, 0.6f, 1f), 2, 3, 0, 0, false, true),
                false, 20f), "Godspeed", BattleStart, 0f, 30f, false), "Lightning strike", Every, 6f, 6f, false), "modChain", 2), "Speed Blitz", EnemyWithin, 5f, 8f, false));
            // H's colour is MC_MobKit.Psychic, not a Color literal. "rageBoost" 25f appears twice,
            // after "modPierce" on "Psychic Lance" and after "targetFilter" 7 on "Telekinetic
            // Crush", so M pairs nest there. "needsStage" runs 1, 1, 2, 2, 3, 3, 4 over the last
            // seven steps. Three Pa close it: 39, 41 and 45.
            r.Add(Pa(Pa(Pa(M(S(M(S(M(S(M(S(M(S(M(S(M(S(S(S(S(S(S(S(S(S(M(M(S(M(M(S(Tough(Look(EyeStyle(Wear(Skin(W(H("Shigeo Kageyama (Mob)", "peasant|squire", 2000f, MC_MobKit.Psychic, 1f, 1f), "fists"), new UnityEngine.Color(0.97f, 0.87f, 0.78f)),
                new[]{"Halloween_swordcaster_hair001 #121212", "Suit|LongShirt001 #121216/#F2F2F2/#121216", "Pants003 #121216", "Shoes001 #2A1E16"}), 4),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 0, 0, 5, false, false),
                true, 0f), "Psychic Lance", Every, 7f, 7f, false), "modPierce", true), "rageBoost", 25f),
                "Telekinetic Crush", EnemyWithin, 10f, 9f, false), "targetFilter", 7), "rageBoost", 25f),
                "Psychic Barrier", ShotIncoming, 8f, 14f, false), "Spoon Bend", EnemyWithin, 8f, 10f, false), "Psychic Hold", EnemyWithin, 4f, 14f, false),
                "Body Improvement Club", EnemyWithin, 15f, 25f, false), "Dimple", BattleStart, 0f, 999f, false), "Emotion Counter", BattleStart, 0f, 999f, false),
                "Mob 100%", HealthBelow, 75f, 90f, true), "Gentle Push", EnemyWithin, 3f, 10f, false), "Ink Lash", EnemyWithin, 10f, 8f, false), "needsStage", 1),
                "Psychic Grasp", EnemyWithin, 10f, 9f, false), "needsStage", 1), "Rainbow Lightning Lance", Every, 8f, 8f, false), "needsStage", 2),
                "Earth Pillars", Crowd, 3f, 11f, false), "needsStage", 2), "Planet Crack", Crowd, 3f, 14f, false), "needsStage", 3),
                "Rainbow Nova", Crowd, 4f, 18f, false), "needsStage", 3), "Gravity Collapse", Crowd, 3f, 14f, false), "needsStage", 4),
                39, 0f, 0f, 4f, 30f), 41, 15f, 0f, 4f, 30f), 45, 4f, 6f, 4f, 30f));
            // "Sandevistan" names two S steps: EnemyWithin 15f, 14f and HealthBelow 40f, 40f,
            // true. The second is followed by "o2" 6, the same pairing Maine's entry uses. Three
            // Every steps with short numbers (0.6f, 1f, and 1f with 1.5f) each get "comboAfter" 1
            // and "comboWindow" 5f. Four Pa calls close it, starting 58, 59, 60 and 61.
            r.Add(Pa(Pa(Pa(Pa(S(S(S(M(M(S(M(M(S(M(M(S(M(S(S(S(S(S(Tough(Look(Wear(Skin(W(H("David Martinez", "squire|peasant|monk", 2000f, new UnityEngine.Color(0.98f, 0.93f, 0.2f), 1f, 1.1f), "fists"), new UnityEngine.Color(0.72f, 0.52f, 0.38f)),
                new[]{"wilnyl_hair001 #1C1612", "TrackSuit001 #F2D23C/#141414/#B8B8C0", "TrackPants001 #141418/#141418", "Boots001 #141414/#141414"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 4, true, true),
                true, 10f), "Sandevistan", EnemyWithin, 15f, 14f, false), "Gorilla Arms", EnemyWithin, 3f, 6f, false), "Reinforced Tendons", EnemyWithin, 12f, 8f, false),
                "Kerenzikov", WhenHit, 80f, 9f, false), "Sandevistan", HealthBelow, 40f, 40f, true), "o2", 6),
                "Time Skip Strike", Every, 0.6f, 0.6f, false), "comboAfter", 1), "comboWindow", 5f),
                "Hundred Cuts", Every, 1f, 1f, false), "comboAfter", 1), "comboWindow", 5f),
                "Body Throw", Every, 1f, 1.5f, false), "comboAfter", 1), "comboWindow", 5f),
                "Sandevistan Dash", EnemyWithin, 12f, 6f, false), "Synaptic Accelerator", EnemyWithin, 6f, 12f, false), "Immunosuppressant", Every, 25f, 25f, false),
                58, 0f, 3f, 4f, 50f), 59, 2f, 0f, 4f, 30f), 60, 30f, 0f, 4f, 30f), 61, 40f, 0f, 4f, 30f));
            // Wear wraps H directly, with no W or Skin. H passes 6000f, the largest in that
            // position in the roster. EyeStyle gets 6. Look passes a colour with 0.6f, the only
            // value between 0f and 1f in that slot. Four S steps follow Tough.
            r.Add(S(S(S(S(Tough(Look(EyeStyle(Wear(H("Adam Smasher", "berserker|knight|squire", 6000f, new UnityEngine.Color(0.85f, 0.1f, 0.1f), 1.5f, 0.85f),
                new[]{"BulletProofVest005|Viking_ChestArmor001 #2E2E34/#3A3A42", "Medieval_ElbowArmor_Both|Medieval_ElbowArmor_R #2E2E34", "good_gauntlet_glove001|wilnyl_Gloves001 #2E2E34", "Crusader_Knight_ThighArmor #2E2E34", "Crusader_Knight_KneeArmor #2E2E34", "Pants003 #1E1E22", "Crusader_Knight_Boots|Boots002 #2E2E34/#2E2E34/#2E2E34"}), 6),
                new UnityEngine.Color(0.25f, 0.25f, 0.28f), 0.6f, new UnityEngine.Color(1f, 0.1f, 0.1f), 1, 1, 0, 4, true, false),
                true, 0f), "Projectile Launch System", Every, 5f, 5f, false), "Berserk", EnemyWithin, 6f, 12f, false), "Gorilla Arms", EnemyWithin, 3f, 5f, false),
                "Short Circuit", Every, 8f, 8f, false));
            // Look wraps Wear, which wraps H directly, with no W, Skin or Tough. "Optical Camo"
            // uses WhenHit with 120f, the same first number as Example 2's "Retreat". Look's
            // integers are 0, 3, 0, 4.
            r.Add(S(S(S(S(S(Look(Wear(H("V", "squire|samurai|peasant", 1800f, new UnityEngine.Color(0.2f, 0.95f, 1f), 1f, 1f),
                new[]{"western_hair001 #141416", "ElvisJacket001 #141416/#F2D23C", "Pants003 #18181C", "Boots001 #141414/#141414"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.2f, 0.95f, 1f), 0, 3, 0, 4, true, false),
                "Short Circuit", Every, 6f, 6f, false), "Mantis Blades", EnemyWithin, 12f, 7f, false), "Synapse Burnout", Every, 10f, 10f, false),
                "Cyberware Malfunction", EnemyWithin, 20f, 14f, false), "Optical Camo", WhenHit, 120f, 16f, false));
            // W gets "=Shotgun|blunderbuss", combining the '=' prefix with a pipe list. H's first
            // scale-position number, 0.8f, is the smallest in the roster, and H's third number is
            // 1300f. "Kerenzikov" uses WhenHit 60f where David and Johnny Silverhand pass 80f.
            r.Add(S(S(S(Look(EyeStyle(Wear(Skin(W(H("Rebecca", "musketeer|archer|peasant", 1300f, new UnityEngine.Color(0.3f, 1f, 0.45f), 0.8f, 1.1f), "=Shotgun|blunderbuss"), new UnityEngine.Color(0.84f, 0.9f, 0.96f)),
                new[]{"Viking_Hair004 #3CC8A0", "Hoodie001 #2E9AA8/#E85A9A", "sporty_shorts001|Shorts001 #1A1A22/#1A1A22/#1A1A22", "Sneaker001 #F2F2F2/#E85A9A/#F2F2F2"}), 1),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.25f, 0.65f), 0, 1, 0, 0, true, false),
                "Projectile Launch System", Every, 7f, 7f, false), "Reinforced Tendons", EnemyWithin, 5f, 8f, false), "Kerenzikov", WhenHit, 60f, 8f, false));
            // Two BattleStart steps: "Optical Camo" with 20f and "Ping" with 30f. V triggers
            // "Optical Camo" on WhenHit instead. "Monowire" is EnemyWithin 7f, 4f, with a second
            // number smaller than its first.
            r.Add(S(S(S(S(Look(Wear(Skin(W(H("Lucy", "ninja|samurai|squire", 1500f, new UnityEngine.Color(0.6f, 0.4f, 1f), 1f, 1.1f), "fists"), new UnityEngine.Color(0.98f, 0.9f, 0.85f)),
                new[]{"egyptian_hair001|Halloween_Vampire_hair002 #ECE8F4/#F2A0C8", "WetSuit001 #141418/#141418/#141418", "ElvisJacket001 #F2F2F2/#E0E0E8", "Boots002 #141418/#141418/#141418"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(0.3f, 0.9f, 1f), 0, 0, 0, 4, true, false),
                "Optical Camo", BattleStart, 0f, 20f, false), "Monowire", EnemyWithin, 7f, 4f, false), "Reboot Optics", Every, 8f, 8f, false), "Ping", BattleStart, 0f, 30f, false));
            // Skin wraps H directly, with no W call. Look integers are 2, 0, 0, 4. "Kerenzikov"
            // closes the chain with WhenHit 80f, 10f, and "Relic Glitch" is a BattleStart 0f, 25f
            // step.
            r.Add(S(S(S(Look(Wear(Skin(H("Johnny Silverhand", "musketeer|squire|peasant", 1700f, new UnityEngine.Color(1f, 0.15f, 0.2f), 1f, 1f), new UnityEngine.Color(0.85f, 0.66f, 0.5f)),
                new[]{"RockabillyHair001|PompadourHair001 #121214", "MiscSunglasses #141418/#141418", "TankTop001|ShirtRolled001 #141418/#141418", "Medieval_ElbowArmor002_L #B8B8C0", "TornJeans001 #2A2E3A", "Boots002 #141414/#141414/#8A8A90"}),
                default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 0, 0, 4, true, false),
                "Relic Glitch", BattleStart, 0f, 25f, false), "Overheat", Every, 7f, 7f, false), "Kerenzikov", WhenHit, 80f, 10f, false));
            // Like David Martinez's second "Sandevistan", the HealthBelow "Sandevistan" step (50f,
            // 30f, true) is followed by "o2" 6, and here that M is the outermost call. "Projection
            // Launch System" is not used; this entry's "Projectile Launch System" takes Every 8f,
            // 8f.
            r.Add(M(S(S(S(S(Tough(Look(Wear(Skin(W(H("Maine", "berserker|squire|peasant", 3200f, new UnityEngine.Color(0.98f, 0.6f, 0.2f), 1.3f, 1f), "fists"), new UnityEngine.Color(0.42f, 0.28f, 0.2f)),
                new[]{"western_hair001 #121212", "western_beard001 #121212", "TankTop001|ShirtRolled001 #1A1A1E/#1A1A1E", "good_gauntlet_glove001|wilnyl_Gloves001 #B8B8C0", "BaggyPants001|Pants003 #3A3A2E", "Boots001 #1A1A1A/#1A1A1A"}),
                default(UnityEngine.Color?), 0f, new UnityEngine.Color(1f, 0.15f, 0.2f), 1, 1, 0, 4, true, false),
                true, 0f), "Gorilla Arms", EnemyWithin, 3f, 5f, false), "Berserk", EnemyWithin, 6f, 12f, false), "Projectile Launch System", Every, 8f, 8f, false),
                "Sandevistan", HealthBelow, 50f, 30f, true), "o2", 6));
            // The shortest chain in the list: Look wraps H directly, with no W, Skin, Wear or
            // Tough, and is followed by two S steps. "Shield allies" uses AllyHurt with 50f, where
            // the other AllyHurt steps pass 0f.
            r.Add(S(S(Look(H("Example 1 - Healer", "monk|priest|squire", 900f, new UnityEngine.Color(1f, 0.9f, 0.45f), 1f, 1f), default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 0, 0, 0, 0, true, false), "Heal burst", Every, 6f, 6f, false), "Shield allies", AllyHurt, 50f, 8f, false));
            // Then wraps "Teleport behind" and names "Execute" for "onHit", a name that no S in
            // this entry uses. "Retreat" triggers on WhenHit 120f, 5f and "Go invisible" on
            // ShotIncoming 8f, 10f.
            r.Add(S(S(Then(S(Look(H("Example 2 - Duelist", "squire|samurai|peasant", 1100f, new UnityEngine.Color(0.5f, 0.2f, 0.7f), 1f, 1f), default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 5, 0, 0, 0, true, false), "Teleport behind", EnemyWithin, 12f, 7f, false), "onHit", "Execute"), "Retreat", WhenHit, 120f, 5f, false), "Go invisible", ShotIncoming, 8f, 10f, false));
            // The Summons call wraps "Summon units" and passes "skeleton|zombie|peasant". Sukuna's
            // entries use the same call shape with "super boxer|giant|ogre". "Revive" is the only
            // S in the roster using AllyDies, with 10f, 12f.
            r.Add(S(S(Summons(S(Look(H("Example 3 - Summoner", "monk|priest|peasant", 800f, new UnityEngine.Color(0.55f, 0.3f, 1f), 1f, 1f), default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 3, 0, 0, 0, true, false), "Summon units", BattleStart, 0f, 20f, false), "skeleton|zombie|peasant"), "Revive", AllyDies, 10f, 12f, false), "Fear", Surrounded, 3f, 10f, false));
            // Tough passes true and 0f. "Become giant" uses HealthBelow 50f, 30f, false. "War cry"
            // is applied last even though it uses BattleStart, which shows that order in the chain
            // and trigger are independent.
            r.Add(S(S(S(Tough(Look(H("Example 4 - Juggernaut", "berserker|squire|peasant", 2400f, new UnityEngine.Color(1f, 0.45f, 0.15f), 1.2f, 0.9f), default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 1, 1, 0, 0, true, false), true, 0f), "Become giant", HealthBelow, 50f, 30f, false), "Ground slam", Surrounded, 3f, 6f, false), "War cry", BattleStart, 0f, 30f, false));
            // H's third number, 700f, is the smallest in the roster. Then wraps "Freeze" and names
            // "Lightning strike" for "onHit"; that name is an S elsewhere but not in this entry.
            // "Meteor" closes it with Crowd 4f, 15f, true.
            r.Add(S(Then(S(S(Look(H("Example 5 - Storm Mage", "monk|priest|squire", 700f, new UnityEngine.Color(0.5f, 0.8f, 1f), 1f, 1f), default(UnityEngine.Color?), 0f, default(UnityEngine.Color?), 2, 3, 0, 0, true, false), "Chain lightning", Every, 5f, 5f, false), "Freeze", EnemyWithin, 5f, 9f, false), "onHit", "Lightning strike"), "Meteor", Crowd, 4f, 15f, true));
            // Returns the list with every entry appended above, in source order and including the
            // repeated names. Because the list and its contents are built anew on each call, a
            // caller that changes the returned list does not affect the next call's result.
            return r;
        }
    }
}
