using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using GarneNo.Assets;
using GarneNo.Database;
using GarneNo.Fields;

namespace GarneNo {
	/// Premade guns: six ranged weapons made once from base-game guns, each with its
	/// own projectile and gun kits, plus the kits and projectile presets they use.
	///
	/// The weapons are copied from base-game ranged weapons, then given their own
	/// numbers, sound, kits and projectile, and saved. A projectile is copied from
	/// the base gun's projectile, or from a basic template when that one is unknown.
	public static class MC_Guns2 {
		/// <summary>
		/// One tab for every gun and projectile of this set and of MC_Guns7 and MC_Guns8.
		/// </summary>
		public const string Tab="Guns";

		public class Def {
			public string Name;
			public string Desc;
			/// Words to look for in base-game weapon names; each first match is a base
			/// to copy from, tried in this order.
			public string[] Bases;
			/// Words to look for in base-game weapon names whose sound the gun takes.
			/// "-" makes the gun silent.
			public string[] SoundWords;
			public float Cooldown;
			public float Range;
			/// <summary>
			/// Raised to at least 1 when the gun is made.
			/// </summary>
			public int Mag=1;
			public float Reload;
			/// <summary>
			/// Raised to at least 1 when the gun is made.
			/// </summary>
			public int Pellets=1;
			public float Spread;
			public float SpawnDelay;
			public float TorsoRecoil;
			public float ShootRecoil;
			/// <summary>
			/// null means the gun spawns no object at all.
			/// </summary>
			public string Projectile;
			/// <summary>
			/// Used only when the projectile is made new; a projectile that already exists keeps
			/// its own damage.
			/// </summary>
			public float ProjectileDamage;
			/// Gun kit keys with their "field=value" settings.
			public KeyValuePair<string,string[]>[] Kit;
		}

		/// The six, with the numbers each is meant to have.
		public static readonly Def[] Own = new Def[] {
			new Def {
				// Keywords are lower case because names are matched after lower-casing.
				Name = "Revolver", Bases = new[]{"pistol", "flintlock", "revolver", "handgun"},
				SoundWords = new[]{"revolver", "pistol", "flintlock", "handgun"},
				Desc = "Six shots, then a reload. The last three rounds are fanned off in a blur, faster and wilder, until the chamber is empty.",
				Cooldown = 0.55f, Range = 40f, Mag = 6, Reload = 2.4f, Spread = 1f,
				TorsoRecoil = 0.5f, ShootRecoil = 0.3f,
				Projectile = "Revolver Round", ProjectileDamage = 55f,
				Kit = new[]{ K("gunmodel","model=0"), K("gunfan","lastRounds=3","rateMultiplier=2.6","extraSpread=3") }
			},
			new Def {
				Name = "Shotgun", Bases = new[]{"blunderbuss", "musket", "rifle"},
				SoundWords = new[]{"blunderbuss", "shotgun"},
				Desc = "Nine pellets in a spread that hit hardest up close and shove the enemy back. Two shells, then a pump reload.",
				Cooldown = 1.2f, Range = 20f, Mag = 2, Reload = 1.7f, Pellets = 9, Spread = 12f,
				TorsoRecoil = 1.5f, ShootRecoil = 0.6f,
				Projectile = "Shotgun Pellet", ProjectileDamage = 11f,
				Kit = new[]{ K("gunmodel","model=1") }
			},
			new Def {
				Name = "Minigun", Bases = new[]{"musket", "rifle", "blunderbuss"},
				SoundWords = new[]{"gatling", "minigun", "machine", "pistol"},
				Desc = "The barrels spin up first, then it hoses out bullets faster and faster. A hundred rounds, then a long reload.",
				Cooldown = 0.07f, Range = 34f, Mag = 100, Reload = 3.8f,
				Spread = 4.5f, TorsoRecoil = 0.1f, ShootRecoil = 0.1f,
				Projectile = "Minigun Bullet", ProjectileDamage = 8f,
				Kit = new[]{ K("gunmodel","model=2"),
					K("gunspin","spinUpSeconds=1.3","spinDownSeconds=1.6","slowCooldown=0.45","fastCooldown=0.07") }
			},
			new Def {
				Name = "Flamethrower", Bases = new[]{"musket", "rifle", "blunderbuss"}, SoundWords = new[]{"-"},
				Desc = "A cone of fire in front of the nozzle. Every hit adds a burn stack: the more stacks, the harder the enemy burns.",
				Cooldown = 0.1f, Range = 9f, Mag = 1, Spread = 0f, TorsoRecoil = 0f,
				Projectile = null,
				Kit = new[]{ K("gunmodel","model=3"),
					K("gunflame","range=9","angle=20","damagePerShot=7","burnPerStack=5","maxStacks=6","burnSeconds=4","push=0.5") }
			},
			new Def {
				Name = "Railgun", Bases = new[]{"musket", "rifle", "blunderbuss"},
				SoundWords = new[]{"-"},
				Desc = "Charges for a moment, then fires a slug that goes through a whole line of enemies, with a beam and a flash.",
				Cooldown = 3.4f, Range = 70f, Mag = 1, SpawnDelay = 1.1f, Spread = 0f,
				TorsoRecoil = 2.5f, ShootRecoil = 1f, Projectile = "Railgun Slug", ProjectileDamage = 150f,
				Kit = new[]{ K("gunmodel","model=4"), K("gunrail","flash=true","beamWidth=0.2","shake=0.4") }
			},
			new Def {
				Name = "Grenade Launcher", Bases = new[]{"musket", "blunderbuss", "rifle"},
				SoundWords = new[]{"cannon", "bazooka", "mortar", "rocket", "grenade"},
				Desc = "Lobs a grenade in a high arc that explodes where it lands (an Explosion Builder blast). Six in the drum, then a reload.",
				Cooldown = 1.5f, Range = 40f, Mag = 6, Reload = 3f, Spread = 1f,
				TorsoRecoil = 1.2f, ShootRecoil = 0.6f, Projectile = "Launcher Grenade", ProjectileDamage = 15f,
				Kit = new[]{ K("gunmodel","model=5") }
			}
		};

		/// The six guns plus those of MC_Guns7 and MC_Guns8. One list for
		/// presets, icons and the loot pickups.
		public static readonly Def[] All=Join(Join(Own,MC_Guns7.All),MC_Guns8.All);

		static KeyValuePair<string,string[]> K(string key, params string[] values) => new KeyValuePair<string,string[]>(key,values);
		static Def[] Join(Def[] a, Def[] b){ var c=new Def[a.Length+b.Length]; a.CopyTo(c,0); b.CopyTo(c,a.Length); return c; }

		/// <summary>
		/// First match wins. All lists Own, then MC_Guns7, then MC_Guns8, so an Own gun shadows a
		/// same-named gun in the later sets. The result is null for any other name.
		/// </summary>
		public static Def ByName(string weaponName) { foreach(var d in All) if(d.Name==weaponName) return d; return null; }

		/// The description of a gun of this mod, or null for any other weapon.
		public static string Describe(string weaponName) { var d=ByName(weaponName); return d==null?null:d.Desc; }

		/// The gun kits, the projectile presets and the picker categories.
		public static void Register() {
			var names = string.Join("/", MC_GunModel.Names);
			MC_MeleeKit.Add(Kit("gunmodel","Gun Model (its own look, moving parts)",typeof(MC_GunModel),
				"Swaps the weapon's look for one of the six guns: the revolver's cylinder and the launcher's drum turn, the shotgun pumps, the minigun's barrels spin, the railgun's coils pulse. The barrel's end is where shots leave.",
				new []{ MC_MeleeKit.F("model", UI_FieldType.DROPDOWN, "Model:"+names),
					MC_MeleeKit.F("colour", MC_MeleeKit.V3, "Glow Colour R,G,B (0 = the model's own)"),
					MC_MeleeKit.F("tint", MC_MeleeKit.V3, "Body Tint R,G,B (1 = unchanged)"),
					MC_MeleeKit.F("effects", MC_MeleeKit.Bo, "Muzzle Flash And Effects"),
					MC_MeleeKit.F("grip", MC_MeleeKit.Fl, "Grip Offset (m, + toward the muzzle)"),
					MC_MeleeKit.F("angle", MC_MeleeKit.V3, "Turn X,Y,Z (degrees)"),
					MC_MeleeKit.F("size", MC_MeleeKit.Fl, "Size (% of its normal length)") }));
			MC_MeleeKit.Add(Kit("gunfan","Fan Fire (last rounds in a blur)",typeof(MC_GunFan),
				"When the magazine is down to its last few rounds the gun fires faster and wilder until it has to reload. Needs a magazine of 2 or more (Weapon Ranged > Magazine).",
				new []{ MC_MeleeKit.F("lastRounds", MC_MeleeKit.In, "Last Rounds Fanned"),
					MC_MeleeKit.F("rateMultiplier", MC_MeleeKit.Fl, "Fire Rate x"),
					MC_MeleeKit.F("extraSpread", MC_MeleeKit.Fl, "Extra Spread") }));
			MC_MeleeKit.Add(Kit("gunspin","Spin-Up (barrels wind up first)",typeof(MC_GunSpin),
				"The gun cannot fire until its barrels have spun up, then it fires faster the faster they turn. They start when the unit has a target in range and wind down afterwards. The weapon's own cooldown is replaced by the two below.",
				new []{ MC_MeleeKit.F("spinUpSeconds", MC_MeleeKit.Fl, "Spin-Up Time (s)"),
					MC_MeleeKit.F("spinDownSeconds", MC_MeleeKit.Fl, "Spin-Down Time (s)"),
					MC_MeleeKit.F("slowCooldown", MC_MeleeKit.Fl, "Cooldown At First (s)"),
					MC_MeleeKit.F("fastCooldown", MC_MeleeKit.Fl, "Cooldown At Full Spin (s)"),
					MC_MeleeKit.F("firesAbove", MC_MeleeKit.Fl, "Starts Firing At Spin (0-1)") }));
			MC_MeleeKit.Add(Kit("gunflame","Cone Flame (burn stacks)",typeof(MC_GunFlame),
				"Every shot burns everything in a cone in front of the barrel. Each hit adds a burn stack that burns harder and lasts a few seconds after the last hit. Leave the weapon's projectile empty: the flame is the cone. Shots per second come from the weapon's Cooldown.",
				new []{ MC_MeleeKit.F("range", MC_MeleeKit.Fl, "Range (m)"),
					MC_MeleeKit.F("angle", MC_MeleeKit.Fl, "Cone Half-Angle (degrees)"),
					MC_MeleeKit.F("damagePerShot", MC_MeleeKit.Fl, "Damage Per Shot"),
					MC_MeleeKit.F("burnPerStack", MC_MeleeKit.Fl, "Burn Damage Per Stack (hp/s)"),
					MC_MeleeKit.F("maxStacks", MC_MeleeKit.In, "Max Burn Stacks"),
					MC_MeleeKit.F("burnSeconds", MC_MeleeKit.Fl, "Burn Lasts (s)"),
					MC_MeleeKit.F("push", MC_MeleeKit.Fl, "Push Per Shot"),
					MC_MeleeKit.F("colour", MC_MeleeKit.V3, "Flame Colour R,G,B (0-1)") }));
			MC_MeleeKit.Add(Kit("gunrail","Rail Shot (charge, beam, flash)",typeof(MC_GunRail),
				"The weapon's SpawnDelay (Weapon Ranged > Projectile) is the charge time: the coils pulse and a glow and a whine build at the muzzle. At the shot a beam draws down the line of fire, the screen flashes and the camera kicks. Piercing comes from the projectile (the Railgun Slug preset).",
				new []{ MC_MeleeKit.F("flash", MC_MeleeKit.Bo, "Screen Flash"),
					MC_MeleeKit.F("beamColour", MC_MeleeKit.V3, "Beam Colour R,G,B (0-1)"),
					MC_MeleeKit.F("beamWidth", MC_MeleeKit.Fl, "Beam Width (m)"),
					MC_MeleeKit.F("shake", MC_MeleeKit.Fl, "Screen Shake") }));
			// Their projectiles, as Add Projectile presets (the Revolver Round etc.).
			MC_ProjectilePresets.All.AddRange(new[]{
				new MC_ProjectilePresets.Preset("Revolver Round","A fast flat bullet with a thin trail that hits a little harder on the head.",new[]{
					MC_ProjectilePresets.B("_speed",new[]{"150"}),
					MC_ProjectilePresets.B("_gravity",new[]{"0.3"}),
					MC_ProjectilePresets.B("headshot",new[]{"bonus=50"}),
					MC_ProjectilePresets.B("trail",new[]{"width=0.05","length=0.3","colour=1,0.85,0.5","opacity=1"}) }),
				new MC_ProjectilePresets.Preset("Shotgun Pellet","A short-range pellet: full damage up close, none far away, and a shove. Fire several at once with Weapon Ranged > NumberOfObjects.",new[]{
					MC_ProjectilePresets.B("_speed",new[]{"130"}),
					MC_ProjectilePresets.B("_gravity",new[]{"1.5"}),
					MC_ProjectilePresets.B("pointblank",new[]{"fullWithin=4","noneBeyond=18","bonus=120"}),
					MC_ProjectilePresets.B("knock",new[]{"force=5","upward=0.15"}),
					MC_ProjectilePresets.B("trail",new[]{"width=0.03","length=0.15","colour=1,0.8,0.5","opacity=0.8"}) }),
				new MC_ProjectilePresets.Preset("Minigun Bullet","A small fast bullet with a long glowing tracer, made to be fired in streams.",new[]{
					MC_ProjectilePresets.B("_speed",new[]{"160"}),
					MC_ProjectilePresets.B("_gravity",new[]{"0.5"}),
					MC_ProjectilePresets.B("trail",new[]{"width=0.04","length=0.35","colour=1,0.9,0.5","opacity=1"}) }),
				new MC_ProjectilePresets.Preset("Railgun Slug","An extremely fast slug that passes through a whole line of enemies and lights the way with a cyan streak.",new[]{
					MC_ProjectilePresets.B("_speed",new[]{"320"}),
					MC_ProjectilePresets.B("_gravity",new[]{"0"}),
					MC_ProjectilePresets.B("laser",new string[]{}),
					MC_ProjectilePresets.B("pierce",new[]{"pierceCount=8","damageFalloff=0.06"}),
					MC_ProjectilePresets.B("trail",new[]{"width=0.12","length=0.8","colour=0.4,0.9,1","opacity=1"}),
					MC_ProjectilePresets.B("glow",new[]{"colour=0.4,0.9,1","intensity=3","range=4"}),
					MC_ProjectilePresets.B("shake",new[]{"amount=0.15","duration=0.2"}) }),
				new MC_ProjectilePresets.Preset("Launcher Grenade","Arcs high, then explodes where it lands (an Explosion Builder blast with knockback), trailing smoke.",new[]{
					MC_ProjectilePresets.B("_speed",new[]{"42"}),
					MC_ProjectilePresets.B("lob",new[]{"arcHeight=6","range=40"}),
					MC_ProjectilePresets.B("xbuild",new[]{"trigger=0","radius=3.6","damage=85","falloff=1","knockback=9","lift=4","size=1.1","colour=1,0.55,0.15","shake=0.35"}),
					MC_ProjectilePresets.B("trail",new[]{"width=0.12","length=0.4","colour=0.8,0.8,0.8","opacity=0.7"}) })
			});
			// The presets of the other gun sets.
			MC_ProjectilePresets.All.AddRange(MC_Guns7.Presets());
			// The presets of all sets share one list. Lookups by name take the first match, so a
			// later duplicate name is never applied.
			MC_ProjectilePresets.All.AddRange(MC_Guns8.Presets());
			// Their categories, under one tab.
			foreach(var d in All) {
				MC_PickerCategories.AddToTab(AssetType.WEAPON, d.Name, Tab);
				// A gun with no projectile (the Flamethrower) adds only its weapon category.
				if(d.Projectile!=null) MC_PickerCategories.AddToTab(AssetType.PROJECTILE, d.Projectile, Tab);
			}
		}

		static MC_MeleeKit.BDef Kit(string key, string label, Type type, string desc, params MC_MeleeKit.FDef[] fields)
		{ var b=MC_MeleeKit.B(key,label,type,9,fields); b.Desc=desc; return b; }

		// --- making them ---

		const string Marker="premade_guns_v1.dat";

		/// Makes every gun not yet made, records the made ones in the marker file and
		/// tries again a few times later while the database is not ready or a gun failed.
		///
		/// RepairMark is one-shot: it forgets a gun whose name is marked made but whose
		/// item is not in the database and whose save file is gone, so it is made again.
		const string RepairMark="#repair-unsaved-1";
		/// <summary>
		/// Counts queued retries; see Retry.
		/// </summary>
		static int tries;
		public static void Ensure() {
			try {
				var path=MCInit._instance.Path_SaveFiles; var db=MC_DatabaseMaster._instance;
				if(string.IsNullOrEmpty(path)||!Directory.Exists(path)||db==null) return;
				// An empty weapon list is treated as "not loaded yet" and retried. A missing
				// folder or database, checked above, returns with no retry at all.
				if(db.db==null||db.db.WeaponList==null||!db.db.WeaponList.Any()) { Retry(); return; }
				var markFile=Path.Combine(path,Marker);
				// The marker holds gun names plus RepairMark, one per line; the set drops
				// duplicate lines.
				var made=new HashSet<string>(); if(File.Exists(markFile)) made.UnionWith(File.ReadAllLines(markFile));
				if(!made.Contains(RepairMark)) {
					// Forget a marked gun that was never really saved: its name is in
					// the mark, but neither the database nor a .mc file has it. Run once
					// per folder ever, so a gun the player THEN deleted is left alone
					// rather than made again every start.
					foreach(var gun in All) if(made.Contains(gun.Name) && db.GetOwnItemByName(gun.Name,AssetType.WEAPON)==null && !File.Exists(Path.Combine(path,"MC_WEAPON_"+gun.Name+".mc"))) {
						made.Remove(gun.Name); MC_Log.Info("UC++ : gun "+gun.Name+" was marked made but never saved; making it again");
					}
					made.Add(RepairMark);
				}
				int n=0; bool blocked=false;
				foreach(var gun in All) {
					if(made.Contains(gun.Name)) continue;
					try {
						// Already in the database: count it as made.
						if(db.GetOwnItemByName(gun.Name,AssetType.WEAPON)!=null) { made.Add(gun.Name); continue; }
						// A false from Make sets blocked, which queues a retry; the gun stays
						// unmarked.
						if(Make(gun)) { made.Add(gun.Name); n++; } else blocked=true;
					} catch(Exception e) { blocked=true; UnityEngine.Debug.LogWarning("UC++ : gun "+gun.Name+" skipped: "+e); }
				}
				// The marker is rewritten on every run. A write failure is ignored: next start,
				// each unmarked gun is first looked up in the database, so a saved one is not made
				// twice.
				try { File.WriteAllLines(markFile,new List<string>(made).ToArray()); } catch(Exception) {}
				if(n>0) MC_Log.Info("UC++ : made "+n+" gun(s) under 'Guns'");
				if(blocked) Retry();
				// Icons are made on every call, even when a retry has just been queued.
				MC_Guns2Icons.MakeAll();
			} catch(Exception e) { UnityEngine.Debug.LogWarning("UC++ : guns: "+e); }
		}
		/// <summary>
		/// tries is static and never reset, so across the whole session at most three retries are
		/// queued, each six seconds later. The empty-database path and failed guns share this
		/// count.
		/// </summary>
		static void Retry() { if(tries++ < 3 && MC_KitRunner.Instance!=null) MC_PQ.Later(6f,Ensure); }

		/// <summary>
		/// Only weapons whose mod ID lies in -2..0 count as base-game ones; anything outside that
		/// range is never used as a base or a sound source.
		/// </summary>
		static bool Vanilla(GameObject w) { var wi=w.GetComponent<Landfall.TABS.WeaponItem>(); return wi!=null && wi.Entity!=null && wi.Entity.GUID.m_modID<=0 && wi.Entity.GUID.m_modID>=-2; }
		/// <summary>
		/// Name matching runs on the object name plus the display name, lower-cased, so every word
		/// in Bases and SoundWords must be lower case to match. If the display name lookup throws,
		/// the object name alone is matched.
		/// </summary>
		static string NameOf(GameObject w) { var s=""; try { s=MC_DatabaseMaster._instance.GetDisplayNameFromItem(w,AssetType.WEAPON); } catch(Exception) {} return (w.name+" "+s).ToLowerInvariant(); }
		static List<GameObject> BasesFor(Def d) {
			GameObject anyRanged=null;
			var vanilla=new List<GameObject>();
			foreach(var w in MC_DatabaseMaster._instance.db.WeaponList) {
				if(w==null||!Vanilla(w)) continue;
				// A base needs a RangeWeapon with a ShootPosition under it and a Holdable,
				// including inactive children.
				var rw=w.GetComponentInChildren<global::RangeWeapon>(true); if(rw==null||rw.GetComponentInChildren<global::ShootPosition>(true)==null||w.GetComponentInChildren<global::Holdable>(true)==null) continue;
				// A gun with nothing to spawn, or a shield, is no base.
				if(rw.ObjectToSpawn==null||NameOf(w).Contains("shield")) continue;
				vanilla.Add(w); if(anyRanged==null && w.GetComponentInChildren<global::MeleeWeapon>(true)==null) anyRanged=w;
			}
			var list=new List<GameObject>();
			foreach(var key in d.Bases) {
				foreach(var w in vanilla) {
					if(NameOf(w).Contains(key)) {
						// If this keyword's first match is already in the list, the keyword adds
						// nothing; it does not go on to its next match.
						if(list.Contains(w)) break;
						list.Add(w); break;
					}
				}
			}
			// The last resort is the first base-game ranged gun that has no MeleeWeapon part,
			// tried after every keyword match.
			if(anyRanged!=null && !list.Contains(anyRanged)) list.Add(anyRanged);
			// Never hand back nothing while any ranged gun exists.
			if(list.Count==0 && vanilla.Count>0) list.Add(vanilla[0]);
			return list;
		}
		/// Removes a made-but-unfinished item from the database, then destroys it.
		static void Discard(GameObject item, AssetType type) {
			if(item==null) return;
			try { MC_DatabaseMaster._instance.RemoveItemFromDatabase(MC_DatabaseMaster._instance.GetItemGUID(item,type),type); }
			catch(Exception e) { Debug.LogWarning("UC++ : could not take a half-made "+type+" '"+item.name+"' out of the list: "+e.Message); }
			UnityEngine.Object.Destroy(item);
		}
		/// The sound of the first base-game ranged weapon whose name holds one of the
		/// gun's sound words, tried word by word; null when there is none or the gun
		/// is meant to be silent.
		static string SoundOf(Def d) {
			// Only the first word is checked for "-".
			if(d.SoundWords==null||d.SoundWords.Length==0||d.SoundWords[0]=="-") return null;
			// Word order outranks list order: every weapon is checked for the first word before
			// the second word is tried. Weapons with an empty SoundRef are passed over.
			foreach(var w in d.SoundWords) foreach(var wo in MC_DatabaseMaster._instance.db.WeaponList)
				if(wo!=null && Vanilla(wo) && NameOf(wo).Contains(w)) { var rw=wo.GetComponentInChildren<global::RangeWeapon>(true); if(rw!=null && !string.IsNullOrEmpty(rw.SoundRef)) return rw.SoundRef; }
			return null;
		}
		/// <summary>
		/// Bases are tried in BasesFor order and the first that works wins. The result is false
		/// only when there are no bases or every one failed.
		/// </summary>
		static bool Make(Def d) {
			var srcs=BasesFor(d);
			if(srcs.Count==0) { UnityEngine.Debug.LogWarning("UC++ : gun "+d.Name+": no base-game gun found yet"); return false; }
			foreach(var src in srcs) {
				// A copy that fails on one base is discarded before the next base is tried.
				string step="copying the base gun";
				// Passed by ref so a copy that MakeOn created before returning false or throwing
				// can still be discarded at the end of this pass.
				GameObject w=null;
				try { if(MakeOn(d,src,ref w,ref step)) return true; UnityEngine.Debug.LogWarning("UC++ : gun "+d.Name+" on base '"+src.name+"': "+step); }
				catch(Exception e) { UnityEngine.Debug.LogWarning("UC++ : gun "+d.Name+" on base '"+src.name+"' failed while "+step+": "+e); }
				// Discard returns at once when w is still null.
				Discard(w,AssetType.WEAPON);
			}
			return false;
		}
		static bool MakeOn(Def d, GameObject src, ref GameObject w, ref string step) {
			var db=MC_DatabaseMaster._instance;
			w=MC_AssetHandler._instance.CloneAsset(db.GetItemGUID(src,AssetType.WEAPON),AssetType.WEAPON) as GameObject;
			if(w==null) { step="the base gun could not be copied"; return false; }
			step="naming it"; db.SetItemName(w,d.Name,AssetType.WEAPON);
			var rw=w.GetComponentInChildren<global::RangeWeapon>(true);
			if(rw==null) { step="the copy has no RangeWeapon"; return false; }
			GameObject proj=null;
			if(d.Projectile!=null) {
				step="making its projectile '"+d.Projectile+"'";
				// This has to come before the range weapon numbers below, which overwrite
				// ObjectToSpawn. Until then it still holds the base gun's projectile, which is the
				// template to copy.
				proj=MakeProjectile(d,rw.ObjectToSpawn);
				if(proj==null) { step="its projectile '"+d.Projectile+"' could not be made"; return false; }
			}
			step="setting its range weapon numbers";
			// With no Projectile in the Def (the Flamethrower), ObjectToSpawn ends up null, so the
			// gun spawns nothing itself. randomCooldown is off so that Cooldown is the exact rate.
			rw.ObjectToSpawn=proj; rw.internalCooldown=d.Cooldown; rw.randomCooldown=false; rw.maxRange=d.Range;
			// Mag and Pellets are raised to at least 1, so a Def with 0 still fires one object
			// from a one-round magazine. The Shotgun's 9 gives nine objects per shot.
			rw.magSize=Mathf.Max(1,d.Mag); rw.reloadTime=d.Reload; rw.numberOfObjects=Mathf.Max(1,d.Pellets);
			rw.maxProjectilesPerFrane=0; rw.spread=d.Spread; rw.spawnDelay=d.SpawnDelay; rw.useSpawnDelayForEveryShot=false;
			rw.torsoRecoil=d.TorsoRecoil; rw.shootRecoil=d.ShootRecoil; rw.charge=1f;
			step="picking its sound";
			string snd=SoundOf(d);
			if(snd!=null) rw.SoundRef=snd;
			else if(d.SoundWords!=null && d.SoundWords.Length>0 && d.SoundWords[0]=="-") typeof(global::RangeWeapon).GetField("soundRef",BindingFlags.NonPublic|BindingFlags.Instance)?.SetValue(rw,"");
			step="adding its Gun Kit";
			var lines=new List<string>();
			// Each kit becomes "on<TAB>key", then one "set<TAB>key<TAB>field<TAB>value" per
			// setting, split at the first '='. For example "lastRounds=3" becomes
			// "set\tgunfan\tlastRounds\t3". Settings with no '=' or starting with '=' are dropped.
			foreach(var kv in d.Kit) { lines.Add("on\t"+kv.Key); foreach(var f in kv.Value) { int n=f.IndexOf('='); if(n>0) lines.Add("set\t"+kv.Key+"\t"+f.Substring(0,n)+"\t"+f.Substring(n+1)); } }
			// The kit is applied before saving so that the saved file holds it.
			MC_MeleeKit.Apply(w,lines.ToArray()); step="saving it";
			MC_SaveLoad._instance.Save(db.GetItemGUID(w,AssetType.WEAPON),AssetType.WEAPON,d.Name,d.Name);
			return true;
		}

		// --- the projectile ---

		/// True when the projectile is an item the database knows, with its GUID in id.
		static bool Known(GameObject projectile, out Landfall.TABS.DatabaseID id) {
			id=default(Landfall.TABS.DatabaseID);
			if(projectile==null) return false;
			// A GetItemGUID or lookup that throws counts as unknown, leaving id at its default.
			try { id=MC_DatabaseMaster._instance.GetItemGUID(projectile,AssetType.PROJECTILE); return MC_DatabaseMaster._instance.GetItemByGUID(id,AssetType.PROJECTILE)!=null; }
			catch(Exception) { return false; }
		}

		/// <summary>
		/// A projectile already in the database by this name is returned untouched; its preset and
		/// damage are not applied again. The result is null when the copy fails, and the method
		/// throws when there is nothing to copy.
		/// </summary>
		static GameObject MakeProjectile(Def d, GameObject baseProjectile) {
			var db=MC_DatabaseMaster._instance;
			// Already made: use it as it is.
			if(db.GetOwnItemByName(d.Projectile,AssetType.PROJECTILE) is GameObject existing && existing!=null) return existing;
			// Copy the base gun's projectile, or the basic template when that one is unknown.
			if(!Known(baseProjectile,out var baseId) && !Known(MC_Compat.BasicProjectileTemplate(),out baseId)) throw new InvalidOperationException("no projectile in the projectile list to copy (base gun's: "+(baseProjectile!=null?baseProjectile.name:"none")+")");
			var w=MC_AssetHandler._instance.CloneAsset(baseId,AssetType.PROJECTILE) as GameObject;
			if(w==null) return null;
			// A failed setup discards the copy and passes the error on to the caller.
			try {
				db.SetItemName(w,d.Projectile,AssetType.PROJECTILE);
				// The preset is found by name, so Register must have added it first. With no
				// preset of that name, the copy keeps the base's behaviours.
				int pi=MC_ProjectilePresets.All.FindIndex(p=>p.Name==d.Projectile);
				if(pi>=0) MC_ProjectileBehaviours.ApplyPreset(w,pi);
				var ph=w.GetComponentInChildren<global::ProjectileHit>(true);
				// Damage is set after the preset, so the Def's number is the last value written
				// before the save.
				if(ph!=null) ph.damage=d.ProjectileDamage;
				MC_SaveLoad._instance.Save(db.GetItemGUID(w,AssetType.PROJECTILE),AssetType.PROJECTILE,d.Projectile,d.Projectile);
			} catch(Exception) { Discard(w,AssetType.PROJECTILE); throw; }
			return w;
		}
	}
}
