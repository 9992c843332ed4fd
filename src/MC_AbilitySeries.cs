/*
 * Sorts ability actions into a series and a character or shared group, using a hand-written table
 * of move names, and gives the order in which series, categories and groups are listed. Load
 * builds three lookups from Table and PassiveOnly on first use: move name to (series, group),
 * character to series, and an ordered list of "series/group" keys. Of, SeriesOfCharacter and Order
 * each call Load before reading these lookups, so callers need no set-up step. Moves missing from
 * the table are placed by their own category instead, and categories found in GeneralCats are
 * folded under the General series.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GarneNo {
	internal static class MC_AbilitySeries {
		/// <summary>
		/// Series name that Of returns for unlisted moves whose category is in GeneralCats; Order
		/// also lists it first.
		/// </summary>
		internal const string General = "General";
		/// <summary>
		/// Group name for moves that several characters of a series share; rows using it add no
		/// character-to-series entry.
		/// </summary>
		internal const string Shared = "Shared";
		internal const int GroupMin = 9;

		/// <summary>
		/// Categories listed here become groups of the General series in Of and are left out of the
		/// bare category entries in Order. Load also appends a "General/&lt;category&gt;" key for
		/// each one, in this order.
		/// </summary>
		internal static readonly string[] GeneralCats = new string[] { "Attack", "Movement", "Support", "Control", "Summon", "Transform", "Tools", "Anime Gear" };

		// Series, character (or shared group), and the '|'-separated move names that belong to it.
		private static readonly string[][] Table = new string[][] {
			new string[] {"Demon Slayer","Tanjiro","Water Wheel|Constant Flux|Hinokami Kagura|Sun Breathing - Thirteenth Form|Water Breathing - Water Surface Slash|Water Breathing - Flowing Dance|Water Breathing - Twisting Whirlpool|Water Breathing - Dead Calm|Hinokami Kagura - Breath Switch"},
			new string[] {"Demon Slayer","Zenitsu","Thunderclap and Flash|Thunderclap - Sixfold"},
			new string[] {"Demon Slayer","Rengoku","Flame Breathing - Rengoku"},
			new string[] {"Demon Slayer","Inosuke","Crazy Cutting"},
			new string[] {"Demon Slayer","Shinobu","Butterfly Sting"},
			new string[] {"Demon Slayer","Muichiro","Obscuring Clouds"},
			new string[] {"Demon Slayer","Nezuko","Exploding Blood"},
			new string[] {"Demon Slayer","Kokushibo","Moon Breathing"},
			new string[] {"Demon Slayer","Shared","Demon Regeneration|Total Concentration"},

			new string[] {"Dragon Ball","Goku","Kamehameha|Spirit Bomb|Instant Transmission|Kaioken|Super Saiyan|Ultra Instinct|Super Saiyan 2|Super Saiyan 3|Super Saiyan Blue|Instant Kamehameha|Dragon Fist|Meteor Combo|Power Pole Extend|Flying Nimbus"},
			new string[] {"Dragon Ball","Vegeta","Final Flash|Galick Gun|Big Bang Attack|Ultra Ego|Majin Vegeta|Hakai|Final Explosion|Final Shine Attack|Final Impact|Prince's Pride"},
			new string[] {"Dragon Ball","Piccolo","Special Beam Cannon|Hellzone Grenade|Light Grenade|Stretch Arm Grab|Orange Piccolo|Namekian Body|Weighted Clothing Drop|Eye Beams"},
			new string[] {"Dragon Ball","Krillin","Destructo Disc"},
			new string[] {"Dragon Ball","Tien","Solar Flare|Multiform"},
			new string[] {"Dragon Ball","Shared","Ki Blast Barrage|Afterimage|Fusion|Saiyan Blood|Great Ape|Senzu Bean|Gamma Burst Flash"},

			new string[] {"Bleach","Ichigo","Getsuga Tensho|Hollow Mask|Bankai - Tensa Zangetsu|Getsuga Tensho - Black|Getsuga Jujisho|Mugetsu"},
			new string[] {"Bleach","Byakuya","Senbonzakura"},
			new string[] {"Bleach","Aizen","Complete Hypnosis|Shatter, Kyoka Suigetsu|False Image|Perfect Illusion|Rikujokoro|Sokatsui|Raikoho|Kurohitsugi|Shunpo Cut|Reiatsu Pressure|Chrysalis Cocoon|Reiatsu Wings|Hogyoku Pulse|Reiatsu Overload|Chaos Collapse|Kyoka Suigetsu Combo|Hogyoku Regeneration|Transcendence"},
			new string[] {"Bleach","Shared","Bankai|Cero|Flash Step|Byakurai|Raikoho Storm"},

			new string[] {"Naruto","Naruto","Rasengan|Rasenshuriken|Shadow Clone Jutsu|Sage Mode|Uzumaki Barrage|Giant Rasengan|Nine-Tails Chakra Mode|Truth-Seeking Orbs"},
			new string[] {"Naruto","Sasuke","Chidori|Kirin"},
			new string[] {"Naruto","Itachi","Tsukuyomi|Crow Clone|Totsuka Blade|Mangekyo Sharingan"},
			new string[] {"Naruto","Pain","Almighty Push|Universal Pull|Chibaku Tensei"},
			new string[] {"Naruto","Kakashi","Kamui"},
			new string[] {"Naruto","Shared","Amaterasu|Susanoo|Fire Style - Great Fireball"},

			new string[] {"One Piece","Luffy","Gum-Gum Pistol|Gum-Gum Gatling|Gear Second|Gear Fourth|Gear Fifth|Luffy's Gears|Gum-Gum Whip|Gum-Gum Rocket|Gum-Gum Bazooka|Gum-Gum Balloon|Gum-Gum Stamp|Gum-Gum Spear|Jet Pistol|Jet Gatling|Jet Bazooka|Jet Stamp|Red Hawk|Jet Whip|Gum-Gum Elephant Gun|Gum-Gum Elephant Gatling|Gum-Gum Giant Rifle|Gum-Gum Giant Axe|Gum-Gum Grizzly Magnum|Gigant Balloon|Kong Gun|Rhino Schneider|Culverin|Kong Organ|King Kong Gun|Leo Bazooka|Gum-Gum Dawn Whip|Lightning Grab|Bajrang Gun|Giant Nika|Rubber World|Dawn Rocket"},
			new string[] {"One Piece","Zoro","Three-Sword Tornado|Onigiri|Lion Song|108 Pound Phoenix|Asura - Nine Swords"},
			new string[] {"One Piece","Sanji","Diable Jambe"},
			new string[] {"One Piece","Law","Room - Shambles"},
			new string[] {"One Piece","Whitebeard","Seismic Quake"},
			new string[] {"One Piece","Shared","Conqueror's Haki|Armament Haki"},

			new string[] {"Jujutsu Kaisen","Yuji","Divergent Fist|Manji Kick|Divergent Black Flash"},
			new string[] {"Jujutsu Kaisen","Gojo","Blue|Red|Hollow Purple|Infinite Void|Six Eyes and Infinity|Lapse Blue Rush|Reversal Red - Point Blank|Hollow Purple 200%|Infinite Void - 0.2 Seconds|Maximum Output Blue|Blindfold Off|Blue Teleport Strike"},
			new string[] {"Jujutsu Kaisen","Sukuna","Malevolent Shrine|Cleave|Dismantle|Fuga|World-Cutting Slash|King of Curses|Dismantle Storm|Kamutoke|Summon Mahoraga"},
			new string[] {"Jujutsu Kaisen","Megumi","Ten Shadows - Divine Dogs|Nue|Mahoraga's Wheel|Chimera Shadow Garden|Divine Dogs|Toad|Rabbit Escape|Mahoraga|Max Elephant"},
			new string[] {"Jujutsu Kaisen","Nobara","Resonance|Straw Doll - Hairpin"},
			new string[] {"Jujutsu Kaisen","Todo","Boogie Woogie"},
			new string[] {"Jujutsu Kaisen","Inumaki","Cursed Speech - Don't Move|Cursed Speech - Explode|Cursed Speech - Crush"},
			new string[] {"Jujutsu Kaisen","Yuta","Pure Love Cannon|Copy|Rika"},
			new string[] {"Jujutsu Kaisen","Nanami","Ratio Technique|Overtime"},
			new string[] {"Jujutsu Kaisen","Choso","Piercing Blood|Supernova"},
			new string[] {"Jujutsu Kaisen","Hakari","Jackpot|Idle Death Gamble"},
			new string[] {"Jujutsu Kaisen","Higuruma","Deadly Sentencing"},
			new string[] {"Jujutsu Kaisen","Toji","Inverted Spear of Heaven"},
			new string[] {"Jujutsu Kaisen","Geto","Uzumaki"},
			new string[] {"Jujutsu Kaisen","Mahito","Self-Embodiment of Perfection|Idle Transfiguration|Soul Body|Body Repel|Transfigured Humans|Polymorphic Soul Isomer|Many-Soul Shield|Instant Spirit Body of Distorted Killing|Self-Transfiguration|Transfiguration - Scythe Arm|Transfiguration - Giant Fist|Transfiguration - Reach Arm|Transfiguration - Spike Burst|Transfiguration - Flesh Wings|Transfiguration - Balloon Body"},
			new string[] {"Jujutsu Kaisen","Jogo","Coffin of the Iron Mountain|Maximum Meteor|Ember Insects|Disaster Flames - Volcano"},
			new string[] {"Jujutsu Kaisen","Dagon","Horizon of the Captivating Skandha"},
			new string[] {"Jujutsu Kaisen","Naoya","24 FPS Dash|Frame Trap|Frame Shatter|Projection Acceleration|Afterimage Barrage|Supersonic Punch|Rule Breaker|Planned Dodge|Frame Field|Frame Throw|Time Cell Moon Palace|Cursed Spirit Naoya|Frame Sync|Rule Enforcement|Projection Mode|Frame Skip|Frame Cancel|Frame Rewind|Double Exposure|Freeze Frame Kick|Jump Cut|Final Cut|Director's Cut|Frame Rush|Snap Step|Brink Strike|Break the Frame|Frame Check|Contempt|Last Frame"},
			new string[] {"Jujutsu Kaisen","Shared","Black Flash|Black Flash Chain|Domain Amplification|Simple Domain|Custom Domain|Hollow Wicker Basket|Falling Blossom Emotion|Reverse Cursed Technique"},

			new string[] {"My Hero Academia","Deku","Detroit Smash|Delaware Smash|St. Louis Smash|Manchester Smash|Blackwhip|Smokescreen|One For All %|One For All - Full Cowl|Danger Sense: Foresight|Air Force|Fa Jin|Gearshift Rush|Float Smash|Shoot Style - Smash|Danger Sense|Black Whip Tendrils|Full Cowl Arcs|100% Detroit Smash|One For All 100%|Float Dive|Fa Jin Ricochet|Blackwhip Grab|Dark Deku|One For All Combo"},
			new string[] {"My Hero Academia","All Might","United States of Smash|Texas Smash|Carolina Smash|Oklahoma Smash|Missouri Smash|New Hampshire Smash|Detroit Counter|Plus Ultra Rush|I Am Here|Muscle Form|Go Beyond|Final Smash|Nebraska Smash|300 Mighty Blows"},
			new string[] {"My Hero Academia","Bakugo","AP Shot|Howitzer Impact|Stun Grenade|Cluster|Explosion Punches|AP Shot: Auto Cannon|Explosion Propulsion|Grenade Gauntlet|Explode Kill|Blast Rush|Sweat Buildup|Spinning Blast Dodge|Cluster Barrage"},
			new string[] {"My Hero Academia","Todoroki","Ice Wall|Heaven-Piercing Ice Wall|Flashfreeze Heatwave|Half-Cold Half-Hot|Ice Slide|Ice Spike Line|Ice Prison|Ice Ramp|Frost Armor|Flame Jet Dash|Fire and Ice Pincer|Thermal Shock|Phosphor|Flashfire Fist|Phosphor Ignition|Thermal Nova"},
			new string[] {"My Hero Academia","Endeavor","Hellflame|Jet Burn|Prominence Burn|Hell Spider|Flame Hero Body|Hell Spider Lance|Fire Wall|Vanishing Fist|Flame Flight|Plus Ultra Burn|Flashfire Jet Burn|Hell Spider Web|Vanishing Fist Blitz|Hell Minefield"},
			new string[] {"My Hero Academia","Kirishima","Red Riot Unbreakable|Hardening Skin"},
			new string[] {"My Hero Academia","Iida","Recipro Burst"},
			new string[] {"My Hero Academia","Uraraka","Zero Gravity"},
			new string[] {"My Hero Academia","Tokoyami","Dark Shadow"},
			new string[] {"My Hero Academia","Aizawa","Erasure"},
			new string[] {"My Hero Academia","Shigaraki","Decay|Decay Touch|Decay Wave|Decay Grab|Chain Decay|Decay Shield|Fingertip Spears|Decay Air Cannon|Decay Pillars|Collapse|Sinkhole|Dust Storm|Decay Flick|Catastrophe Walk|Hand Collection|Rage Scratch|Spearhead Fingers|Forced Quirk Activation|Overhaul Merge|Hollow Body|Demon Lord"},
			new string[] {"My Hero Academia","All For One","All For One: Steal|Give Quirk|Quirk Overload|Air Cannon|Kamino Combo Arm|Rivet Stab|Black Lightning Chain|Radio Waves|Quirk Arm|Air Walk|Kinetic Boost Dash|Spring Leap"},
			new string[] {"My Hero Academia","Dabi","Cremation|Cremation Palm Volley|Wall of Cremation|Cremation Cannon|Blue-Flame Step|Cremation Grasp|The Dance Continues"},
			new string[] {"My Hero Academia","Overhaul","Overhaul"},
			new string[] {"My Hero Academia","Kurogiri","Warp Gate"},
			new string[] {"My Hero Academia","Nomu","Shock Absorption|Super Regeneration"},
			new string[] {"My Hero Academia","Shared","Search"},

			new string[] {"Mob Psycho","Mob","Psychic Slam|Mob 100% (Classic)|Psychic Barrier|Telekinetic Crush|Debris Storm|Psychic Lance|Telekinetic Throw|Crushing Pressure|Lend Power|Mob 100%|Spoon Bend|Psychic Hold|Gentle Push|Psychic Catch|Emotion Counter"},
			new string[] {"Mob Psycho","Mob - Rage","Rage Burst|Psychic Crush Field|Ground Uplift|Tree of Anger|Debris Hurricane|Sky Shatter|Black Hole Grip|Erase|Mob Reboot|Psychic Grasp|Telekinetic Shield Wall|Aura Spike|Rainbow Lightning Lance|Uproot|Levitation|Psychic Rain|Spirit Crush|Planet Crack|Ink Lash|Rage Fists|Spoon Storm|Crimson Stomp|Earth Pillars|Overflow Aura|Psychic Tsunami|Psychic Gravity Well|Rainbow Nova|Telekinetic Meteor|Arena Lift|Shockwave Clap"},
			new string[] {"Mob Psycho","Mob - ???%","???%|Unaware Destruction|Breaking Reality|Void Step|Monochrome Pulse|Absolute Barrier|Silent Scream|Gravity Collapse"},
			new string[] {"Mob Psycho","Mob - Sadness","Tear Rain|Heavy Heart|Drowning Grief|Grey Downpour"},
			new string[] {"Mob Psycho","Mob - Compassion","Warm Light|Shared Strength|Lifeline Barrier|Healing Bloom"},
			new string[] {"Mob Psycho","Reigen","Salt Splash|Talk Down|Inspire"},
			new string[] {"Mob Psycho","Teru","Psychic Vortex"},
			new string[] {"Mob Psycho","Dimple","Dimple|Possession|Spirit Absorption"},
			new string[] {"Mob Psycho","Mogami","Spirit World"},
			new string[] {"Mob Psycho","Shimazaki","Teleport Flurry"},
			new string[] {"Mob Psycho","Toichiro","Energy Sphere"},
			new string[] {"Mob Psycho","Body Improvement Club","Body Improvement Club|Muscle Flex"},
			new string[] {"Mob Psycho","Shared","Explosive Spirals|Power Steal"},

			new string[] {"JoJo","Jotaro","Star Platinum Smash|Star Finger|Star Platinum: Star Finger|Star Platinum: Bearing Shot|Star Platinum: Inhale|Star Platinum: ORA Uppercut|Star Platinum: Precise Catch|Star Platinum: Time Stop Rush"},
			new string[] {"JoJo","DIO","Knife Throw (The World)|Road Roller|Space Ripper Stingy Eyes|Vaporization Freezing|The World: Vampire Drain|The World: Space Ripper Stingy Eyes|The World: MUDA Kick|The World: Time Stop Teleport"},
			new string[] {"JoJo","Josuke","Crazy Diamond - Restore|Crazy Diamond: Restore Ally|Crazy Diamond: Shard Homing|Crazy Diamond: Rubble Seal|Crazy Diamond: DORA Fury|Crazy Diamond: Rebuild Wall"},
			new string[] {"JoJo","Kira","Killer Queen - Bomb|Bites the Dust|Killer Queen: Sheer Heart Attack|Killer Queen: Stray Cat Bubbles|Killer Queen: Coin Bomb|Killer Queen: Contact Detonation"},
			new string[] {"JoJo","Giorno","Life Shot|Life Giver|Life Mend|Gold Experience Requiem|Gold Experience: Life Giver|Gold Experience: Sense Overload|Gold Experience: Self Repair|Gold Experience: Tree Burst|Gold Experience: Reflecting Life|GER: Return to Zero|GER: Endless Death|GER: Requiem Barrage|GER: Scarab Guard"},
			new string[] {"JoJo","Diavolo","King Crimson|King Crimson: Epitaph|King Crimson: Chop Through|King Crimson: Blood Blind|King Crimson: Erased Ambush"},
			new string[] {"JoJo","Kakyoin","Emerald Splash|Hierophant Green: 20m Emerald Splash|Hierophant Green: Possession|Hierophant Green: Tentacle Lash|Hierophant Green: Barrier Net"},
			new string[] {"JoJo","Avdol","Crossfire Hurricane|Magician's Red: Red Bind|Magician's Red: Crossfire Special|Magician's Red: Flame Pillar|Magician's Red: Life Detector|Magician's Red: Red Fists"},
			new string[] {"JoJo","Polnareff","Silver Chariot Rush|Silver Chariot: Armour Off|Silver Chariot: Rapier Launch|Silver Chariot: Sword Parry|Silver Chariot: Hundred Thrusts"},
			new string[] {"JoJo","Bucciarati","Sticky Fingers|Sticky Fingers: Zipper Escape|Sticky Fingers: Zipper Arm|Sticky Fingers: Zip Apart|Sticky Fingers: ARI Barrage"},
			new string[] {"JoJo","Pucci","Made in Heaven|Whitesnake - Disc Steal|Made in Heaven: Time Acceleration|Made in Heaven: Blur Strikes|Made in Heaven: Knife Rain|Made in Heaven: Universe Reset|Whitesnake: Acid Spit|Whitesnake: Memory Disc|Whitesnake: Melt Grasp|Whitesnake: Sleeping Gas"},
			new string[] {"JoJo","Jonathan","Hamon Overdrive"},
			new string[] {"JoJo","Joseph","Hermit Purple"},
			new string[] {"JoJo","Okuyasu","The Hand - Erase"},
			new string[] {"JoJo","Koichi","Echoes Act 3 - Freeze"},
			new string[] {"JoJo","Jolyne","Stone Free - String Net"},
			new string[] {"JoJo","Weather Report","Heavy Weather"},
			new string[] {"JoJo","Fugo","Purple Haze Virus"},
			new string[] {"JoJo","Johnny","Tusk Act 4"},
			new string[] {"JoJo","Gyro","Golden Spin"},
			new string[] {"JoJo","Valentine","Love Train"},
			new string[] {"JoJo","Shared","Time Stop|Rapid Barrage|Summon Stand"},

			new string[] {"Hunter x Hunter","Gon","Jajanken - Rock|Jajanken - Paper|Jajanken - Scissors|Jajanken - First Comes Rock|Gon-san (Adult Form)|Gon-san Rock|Fishing Rod Cast|Nen - Ten and Ren"},
			new string[] {"Hunter x Hunter","Killua","Godspeed"},
			new string[] {"Hunter x Hunter","Kurapika","Chain Jail|Emperor Time"},
			new string[] {"Hunter x Hunter","Hisoka","Bungee Gum"},
			new string[] {"Hunter x Hunter","Illumi","Needle Control"},
			new string[] {"Hunter x Hunter","Chrollo","Skill Hunter"},
			new string[] {"Hunter x Hunter","Netero","Hundred-Type Guanyin"},
			new string[] {"Hunter x Hunter","Meruem","Absorb"},
			new string[] {"Hunter x Hunter","Shared","Vow|Zetsu Ambush"},

			new string[] {"Chainsaw Man","Denji","Chainsaw Dash|Blood Rush|Chainsaw Form|Blood Drink"},
			new string[] {"Chainsaw Man","Power","Blood Hammer|Blood Spear"},
			new string[] {"Chainsaw Man","Makima","Bang|Control"},
			new string[] {"Chainsaw Man","Aki","Future Devil|Fox Devil|Gun Devil|Devil Contract"},

			new string[] {"Black Clover","Julius","Time Rewind|Chrono Stasis|Reversal Ward|Chrono Anomaly|Echoes of the Past|Time Dilation|Clockwork Barrage|World Rewind|Wizard King's Grimoire"},
			new string[] {"Black Clover","The Lich","Soul Drain|Mana Zone|Bone Lance|Curse of Decay|Reaper Wraiths|Death Wave|Soul Bind|Dominion of the Dead|Undying Soul"},
			new string[] {"Black Clover","Lucius","Soul Touch|Purified Devil Power|Time Restraint|Rapid Aging|Gravity Crush|Gravity Fist|Blood Clones|Blood and Bone Bullets|United Forces|Foresight"},

			new string[] {"Originals","Cosmic","Black Hole|Stellar Detonation|Chrono Rift|Orbital Strike|Meteor Shower|Void Rift|Starfall Blade"},
			new string[] {"Originals","Elemental","Phoenix Rebirth|Thunder God's Judgment|Dragon Spirit|Crystal Prison|Earthquake Fissure"},
			new string[] {"Originals","Dark","Blood Moon|Soul Harvest"},

			new string[] {"Cyberpunk","Sandevistan","Sandevistan|Sandevistan (Overclocked)|Time Skip Strike|Afterimage Decoy|Bullet Redirect|Slow-Mo Grenade Juggle|Disarm|Body Throw|Hundred Cuts|Sandevistan Dash|Sandevistan Duel|Overdrive|Cooldown Flush|Sandevistan Overdrive|Sandevistan Blink Rush"},
			new string[] {"Cyberpunk","Quickhacks","Short Circuit|Overheat|Cyberware Malfunction|Reboot Optics|Synapse Burnout|Cyberpsychosis|Suicide|System Reset|Contagion|Ping"},
			new string[] {"Cyberpunk","Cyberware","Kerenzikov|Berserk|Mantis Blades|Gorilla Arms|Monowire|Projectile Launch System|Optical Camo|Reinforced Tendons|Relic Glitch|Reflex Booster|Synaptic Accelerator|Immunosuppressant|Cyberarm Launcher|Gorilla Crusher Combo|Wrist Cannon|Monowire Sweep|Immunosuppressant Overclock"},
			new string[] {"Cyberpunk","Weapons","Smart Pistol|Smart-Gun Volley"},
			new string[] {"Cyberpunk","Cyberskeleton","Cyberskeleton Awakening|Anti-Gravity Blitz Slam|Magnetic Gravity Well|Thruster Barrage|Cyberskeleton Gravity Crush"}
		};

		/// <summary>
		/// Maps a move name to (series, group), keyed by the exact, case-sensitive name. If a name
		/// were listed in two rows, the later row would win, because Load assigns with the indexer.
		/// </summary>
		private static Dictionary<string, KeyValuePair<string, string>> byMove;
		/// <summary>
		/// Holds "series/group" keys in the order Load meets them: Table rows, then PassiveOnly
		/// characters, then the General categories. Entries are not de-duplicated.
		/// </summary>
		private static List<string> groupOrder;
		/// <summary>
		/// Maps a character to its series. The first row naming a character wins, and Shared rows
		/// are left out.
		/// </summary>
		private static Dictionary<string, string> seriesOfCharacter;

		/// <summary>
		/// Builds all three lookups together, using a non-null byMove as the sign that they are
		/// built. Static field initializers run before any static method, so PassiveOnly is already
		/// filled here even though it is declared after this method.
		/// </summary>
		private static void Load() {
			// Once built, later calls return at once; nothing in this class changes the lookups
			// afterward.
			if (byMove != null) return;
			byMove = new Dictionary<string, KeyValuePair<string, string>>();
			groupOrder = new List<string>();
			seriesOfCharacter = new Dictionary<string, string>();
			foreach (string[] row in Table) {
				// Example: the row {"Dragon Ball", "Krillin", "Destructo Disc"} adds the key
				// "Dragon Ball/Krillin", maps Krillin to Dragon Ball and maps "Destructo Disc" to
				// (Dragon Ball, Krillin).
				groupOrder.Add(row[0] + "/" + row[1]);
				// Shared appears under many series, so it is kept out of the character map, and
				// SeriesOfCharacter returns null for it.
				if (row[1] != MC_AbilitySeries.Shared && !seriesOfCharacter.ContainsKey(row[1])) seriesOfCharacter[row[1]] = row[0];
				// Splitting on '|' gives one key per move; names may contain spaces, colons,
				// dashes and percent signs, but a name can never contain '|'.
				foreach (string name in row[2].Split('|')) byMove[name] = new KeyValuePair<string, string>(row[0], row[1]);
			}
			// Characters that own no moves in Table still get a series entry and a group key,
			// placed after all Table groups, e.g. "Cyberpunk/David".
			foreach (string[] row in PassiveOnly) {
				foreach (string c in row[1].Split('|')) {
					// A character already mapped by Table keeps that series.
					if (!seriesOfCharacter.ContainsKey(c)) seriesOfCharacter[c] = row[0];
					// Each listed character adds its own key, even if Table already added the same
					// series and name.
					groupOrder.Add(row[0] + "/" + c);
				}
			}
			// General groups come after all other groups, in GeneralCats order.
			foreach (string cat in GeneralCats) groupOrder.Add("General/" + cat);
		}

		/// <summary>
		/// Pairs a series with '|'-separated character names that own no moves in Table, so
		/// SeriesOfCharacter knows them and Order lists them.
		/// </summary>
		private static readonly string[][] PassiveOnly = new string[][] {
			new string[] {"Cyberpunk","David|Adam Smasher|Johnny Silverhand|V|Rebecca|Lucy|Maine"}
		};

		/// <summary>
		/// Finds a move's series and group, by table lookup on the name first and by category
		/// second. a and a.Name must not be null, because a null key makes Dictionary.TryGetValue
		/// throw.
		/// </summary>
		internal static void Of(AbAction a, out string series, out string group) {
			Load();
			KeyValuePair<string, string> kv;
			// A table match takes priority over the action's Category, so a listed move is placed
			// by its series even if its category is in GeneralCats.
			if (byMove.TryGetValue(a.Name, out kv)) { series = kv.Key; group = kv.Value; return; }
			// Example: an unlisted move in category "Support" yields ("General", "Support").
			if (Array.IndexOf(GeneralCats, a.Category) >= 0) { series = General; group = a.Category; return; }
			// Any other unlisted move becomes its own series, named after its category, with an
			// empty group; e.g. category "Custom" yields ("Custom", ""). A null Category gives a
			// null series.
			series = a.Category; group = "";
		}

		/// <summary>
		/// Returns the series for a character or group name, e.g. "Mob - Rage" gives "Mob Psycho".
		/// It returns null when the name is unknown, Shared included. A null argument makes the
		/// lookup throw.
		/// </summary>
		internal static string SeriesOfCharacter(string character) {
			Load();
			string s;
			// On a miss, TryGetValue leaves s null, and the caller receives that null.
			return seriesOfCharacter.TryGetValue(character, out s) ? s : null;
		}

		/// <summary>
		/// Builds a new list on each call, so callers may change the one they get. It holds General
		/// first, then each catalog category not in GeneralCats in catalog order, then every
		/// "series/group" key from Load.
		/// </summary>
		internal static List<string> Order() {
			Load();
			// General always comes first, even when no catalog category belongs to it.
			List<string> o = new List<string>() {General};
			// The Contains check keeps a category that appears twice in the catalog, or one named
			// "General", from being listed a second time.
			foreach (string cat in MC_AbilityCatalog.Categories) if (Array.IndexOf(GeneralCats, cat) < 0 && !o.Contains(cat)) o.Add(cat);
			// Group keys are "series/group" strings appended after all the bare names.
			o.AddRange(groupOrder);
			return o;
		}
	}
}
