using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
	public static partial class MC_Premades
	{
		public const string FactionName = "UC++ Legends";
		const int Version = 9;
		const string Marker = "premades_v9.done";
		const int HeroVersion = 1;
		const string HeroMarker = "premades_heroes_v42.done";
		// Triggers are the TABS ability conditions, by number.
		// Action names must match a catalog entry, character for character.
		const int Every = 0, HealthBelow = 1, EnemyWithin = 2, BattleStart = 4, WhenHit = 5,
			AllyDies = 7, Surrounded = 9, AllyHurt = 13, BigHit = 12, Crowd = 14,
			Dodged = 53, EnemyDomain = 69, ShotIncoming = 77, FewAllies = 15, PossessKey = 62,
			EnemyFar = 17, SlotHits = 83;
		static HashSet<string> names;

		const int WeaponsVersion = 2;
		public static string KeptMessage;
		const string SigFile = "premades_sigs.dat";
		static Dictionary<string, string> sigs;
		static Dictionary<string, GameObject> propsByName;
		static HashSet<int> plain;

		static int HeroVer(string name)
		{
			// A look / a weapon never used to bump a hero's version, so an install that kept
			// that hero never got the new model: this folds both into one number, so a hero
			// whose look or weapon is new is re-made next launch.
			return HeroVerBase(name) + (Looks3.Contains(name) ? 10 : 0) + (Weapons7.Contains(name) ? 20 : 0);
		}

		static int HeroVerBase(string name)
		{
			// Names not listed fall to the default of 1. HeroVer adds 10 and 20 on top, so "DIO"
			// (6) in both look and weapon lists becomes 36.
			switch (name)
			{
				case "DIO": case "Jotaro Kujo": case "Giorno Giovanna": return 6;
				case "Enrico Pucci": return 2;
				case "Sung Jinwoo": case "Darth Vader": case "The Flash":
				case "Aang": case "Thor": case "Hulk": case "Dagon": return 2;
				case "Shigeo Kageyama (Mob)": return 5;
				case "Gon Freecss": case "Kyojuro Rengoku": case "Tanjiro Kamado":
				case "Killua Zoldyck": case "Zenitsu Agatsuma": return 2;
				case "Monkey D. Luffy": return 3;
				case "Eren Yeager": case "Byakuya Kuchiki": case "Roronoa Zoro":
				case "Trafalgar Law": case "Levi Ackerman": return 2;
				case "Adam Smasher": case "Lucy": case "Maine": case "David Martinez":
				case "Rebecca": case "Johnny Silverhand": case "V": return 3;
				case "Gojo Satoru": case "Ryomen Sukuna": case "Mahito": return 5;
				case "Ryomen Sukuna (Heian)": case "Gojo Satoru (Young)":
				case "Gojo Satoru (Shinjuku)": case "Ryomen Sukuna (Shinjuku)":
				case "Mahoraga": case "Yuji Itadori (Shinjuku)":
				case "Mahito (Instant Spirit Body)": return 2;
				case "Naoya Zenin": case "Hiromi Higuruma": case "Yuji Itadori":
				case "Hakari Kinji": case "Jogo": case "Megumi Fushiguro": return 4;
				case "Goku": return 3;
				case "Vegeta": return 4;
				case "Pain": case "Naruto Uzumaki": case "Sasuke Uchiha":
				case "Itachi Uchiha": case "Piccolo": return 2;
				case "Izuku Midoriya": return 4;
				case "Shoto Todoroki": return 3;
				case "All Might": return 3;
				case "Ichigo Kurosaki": return 4;
				default: return 1;
			}
		}

		/// <summary>One hero. <paramref name="bases"/> are the TABS units whose bodies the hero borrows.</summary>
		static Hero H(string name, string bases, float health, Color colour, float size = 1f, float speed = 1f)
		{
			Hero x = new Hero();
			// "A|B" gives two bases. An empty string still gives one empty entry.
			x.name = name; x.bases = bases.Split('|'); x.health = health;
			x.colour = colour; x.size = size; x.speed = speed;
			return x;
		}

		static Hero W(this Hero h, string weapon) { h.weapon = weapon; return h; }
		static Hero Look(this Hero h, Color? tint, float strength, Color? eyes, int aura, int steps,
			int weather = 0, int death = 0, bool trail = true, bool afterimages = false)
		{
			// Every look field is overwritten, so a second Look call resets any weather, death,
			// trail or afterimage setting it leaves out to its default.
			h.tint = tint; h.tintStrength = strength; h.eyes = eyes; h.aura = aura; h.steps = steps;
			h.weather = weather; h.death = death; h.trail = trail; h.afterimages = afterimages; return h;
		}
		/// <summary>
		/// Replaces the whole outfit rather than adding to it.
		/// </summary>
		static Hero Wear(this Hero h, params string[] parts) { h.outfit = parts; return h; }
		static Hero Skin(this Hero h, Color skin) { h.skin = skin; return h; }
		static Hero EyeStyle(this Hero h, int style) { h.eyeStyle = style; return h; }
		static Hero Tough(this Hero h, bool lastStand, float dodge = 0f) { h.lastStand = lastStand; h.dodge = dodge; return h; }
		static Hero S(this Hero h, string action, int trigger, float value, float cooldown, bool ultimate = false)
		{
			// Slots keep the order of the S calls, and M, Then and Summons act on the newest one.
			h.slots.Add(new Slot { action = action, trigger = trigger, value = value, cooldown = cooldown, ultimate = ultimate });
			return h;
		}
		static Hero Pa(this Hero h, int kind, float power, float value2 = 0f, float radius = 4f, float chance = 30f)
		{
			// Read by position: kind, power, value2, radius, chance. The int kind is stored as a
			// float.
			h.passives.Add(new float[] { kind, power, value2, radius, chance });
			return h;
		}
		// extra data on the hero and on its last slot, by key.
		static Hero U(this Hero h, string key, object value) { h.unitExtra[key] = value; return h; }
		/// <summary>
		/// Must follow an S call: with no slots yet the index is -1 and the indexer throws.
		/// </summary>
		static Hero M(this Hero h, string key, object value) { h.slots[h.slots.Count - 1].extra[key] = value; return h; }
		/// <summary>
		/// On the slot just added: stores under <paramref name="branch"/> the catalog action named
		/// <paramref name="action"/>, as its index plus one. An unknown name stores nothing.
		/// </summary>
		static Hero Then(this Hero h, string branch, string action)
		{
			// FindIndex gives -1 for an unknown name, so the plus one lets 0 stay free to mean "no
			// branch". A match at index 4 is stored as 5.
			int i = Array.FindIndex(MC_AbilityCatalog.Actions, a => a.Name == action);
			if (i >= 0) h.slots[h.slots.Count - 1].extra[branch] = i + 1;
			return h;
		}
		/// <summary>
		/// On the slot just added: the unit the slot conjures, built from the given lineages.
		/// </summary>
		static Hero Summons(this Hero h, string bases)
		{
			try
			{
				UnitBlueprint u = Template(bases.Split('|'));
				// Any failure while building the template is swallowed, so a bad lineage only
				// drops this slot's "unit" entry and the rest of the chain goes on. A null
				// template also stores nothing.
				if (u != null) h.slots[h.slots.Count - 1].extra["unit"] = MC_Compat.EncodeID(u.Entity.GUID);
			}
			catch (Exception) { }
			return h;
		}
	}
}
