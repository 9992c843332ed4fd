/*
 * Defines a themed batch of projectile presets and the weapons that fire them. Presets() builds an
 * array of MC_ProjectilePresets.Preset, each made of a name, a description and a list of behaviour
 * entries. Each entry pairs a key with "key=value" strings, and the keys "_speed" and "_gravity"
 * sit beside effect keys such as "explode", "ricochet" or "trail". All is built once, when the
 * class is first initialized, as an array of MC_Guns2.Def. Each Def names the preset it fires in
 * Projectile, sets its firing stats and carries one kit entry made by Model.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Holds no mutable fields of its own: the static readonly arrays and the two table builders
    /// are all of its data.
    /// </summary>
    public static class MC_Guns8
    {
        /// <summary>
        /// Base-weapon list shared by reference by every Def below that sets Bases = Pistols. Array
        /// elements stay mutable under readonly, so writing to one element changes the Bases of all
        /// those weapons at once.
        /// </summary>
        private static readonly string[] Pistols = { "pistol", "flintlock", "revolver", "handgun" };
        /// <summary>
        /// Shared in the same way by the Rocket Launcher, Storm Javelin Thrower, Meteor Mortar and
        /// Executioner Rifle. The dagger-based throwers do not use these lists and each build their
        /// own inline array.
        /// </summary>
        private static readonly string[] Longs = { "musket", "rifle", "blunderbuss" };
        /// <summary>
        /// Used as Bases by both the Blast Bow and the Frost Crossbow, so the two weapons share one
        /// array instance.
        /// </summary>
        private static readonly string[] Bows = { "crossbow", "bow", "longbow" };

        /// <summary>
        /// Builds the "gunmodel" kit entry. It holds a single value, "model=" joined by string
        /// concatenation with whatever MC_GunModel.Index returns for the name. Every Def in All
        /// passes its own Name here. Index therefore runs once per weapon while the static All
        /// array is being initialized, which happens before any member of this class is first used.
        /// </summary>
        private static KeyValuePair<string, string[]> Model(string name)
        { return new KeyValuePair<string, string[]>("gunmodel", new[] { "model=" + MC_GunModel.Index(name) }); }

        /// <summary>
        /// Shorthand that hands the name, description and behaviour entries straight to the Preset
        /// constructor. The params array keeps the entries in the order they are written, so each
        /// preset below can list any number of B(...) entries inline.
        /// </summary>
        private static MC_ProjectilePresets.Preset P(string name, string desc, params KeyValuePair<string, string[]>[] b)
        { return new MC_ProjectilePresets.Preset(name, desc, b); }
        /// <summary>
        /// Forwards the key and its values unchanged to MC_ProjectilePresets.B, so the preset table
        /// below stays compact.
        /// </summary>
        private static KeyValuePair<string, string[]> B(string key, params string[] values) { return MC_ProjectilePresets.B(key, values); }
        /// <summary>
        /// Each call builds a new array with new Preset objects, so a caller that edits what it
        /// receives does not change later calls. Several numbers mirror the text of the matching
        /// weapon in All. Chakram's "bounces=4" matches "up to four enemies". Executioner Round's
        /// "belowPercent=20" matches "below a fifth". Vampire Round's "lifestealPercent=50" matches
        /// "half of the damage". Edit both places together. Colour values are three comma-separated
        /// components written in 0..1, for example "1,0.6,0.2" for the Rocket's glow.
        /// </summary>
        public static MC_ProjectilePresets.Preset[] Presets() { return new[]
        {
            P("Chakram", "A spinning ring that bounces between enemies.",
                B("_speed", "80"), B("_gravity", "0"),
                B("ricochet", "bounces=4", "range=12", "damageKept=0.85"),
                B("trail", "width=0.08","length=0.4","colour=0.9,0.9,1","opacity=0.9")),
            P("Shuriken", "A throwing star with a chance to crit.",
                B("_speed", "75"), B("_gravity", "0.3"),
                B("crit", "chance=25", "multiplier=2.5"),
                B("trail", "width=0.03","length=0.2","colour=0.8,0.8,0.85","opacity=0.8")),
            P("Kunai", "A kunai that marks the target.",
                B("_speed", "80"), B("_gravity", "0.4"),
                B("mark", "extraDamagePercent=20", "duration=4"),
                B("bleed", "damagePerSecond=3", "duration=3"),
                B("trail", "width=0.03","length=0.3","colour=0.7,0.75,0.85","opacity=0.8")),
            P("Blast Arrow", "An arrow that explodes where it lands.",
                B("_speed", "105"), B("_gravity", "0.5"),
                B("explode", "damage=45", "radius=3", "force=200"),
                B("trail", "width=0.05","length=0.4","colour=1,0.6,0.2","opacity=0.9")),
            P("Rocket", "A slow rocket with a big blast.",
                B("_speed", "60"), B("_gravity", "0.1"),
                B("explode", "damage=90", "radius=5", "force=500"),
                B("knock", "force=10", "upward=0.3"),
                B("glow", "colour=1,0.6,0.2","intensity=2.5","range=4"),
                B("trail", "width=0.15","length=0.8","colour=1,0.7,0.3","opacity=0.9"),
                B("shake", "amount=0.3", "duration=0.3")),
            P("Ki Ball", "An energy ball through two enemies.",
                B("_speed", "95"), B("_gravity", "0"),
                B("pierce", "pierceCount=2", "damageFalloff=0.1"),
                B("glow", "colour=1,0.9,0.4","intensity=2.5","range=3"),
                B("trail", "width=0.14","length=0.4","colour=1,0.9,0.4","opacity=0.9")),
            P("Senbon", "A needle that stuns for a moment.",
                B("_speed", "95"), B("_gravity", "0.1"),
                B("stun", "duration=0.4"),
                B("trail", "width=0.015","length=0.2","colour=0.85,0.9,0.95","opacity=0.8")),
            P("Storm Javelin", "A lightning javelin that pierces then arcs.",
                B("_speed", "100"), B("_gravity", "0.1"),
                B("pierce", "pierceCount=2", "damageFalloff=0.1"),
                B("chain", "jumps=3", "range=8", "damage=30"),
                B("glow", "colour=0.6,0.75,1","intensity=3","range=4"),
                B("trail", "width=0.1","length=0.7","colour=0.6,0.75,1","opacity=1")),
            P("Meteor Shell", "A burning rock in a high arc.",
                B("_speed", "50"), B("_gravity", "1.2"),
                B("explode", "damage=70", "radius=4.5", "force=400"),
                B("burn", "damagePerSecond=12", "duration=4", "spreadRadius=3"),
                B("glow", "colour=1,0.5,0.15","intensity=3","range=5"),
                B("trail", "width=0.2","length=0.7","colour=1,0.5,0.15","opacity=0.9")),
            P("Executioner Round", "A heavy round: big headshot bonus, finishes the nearly dead.",
                B("_speed", "240"), B("_gravity", "0"),
                B("headshot", "bonus=120"),
                B("execute", "belowPercent=20"),
                B("trail", "width=0.06","length=0.6","colour=0.9,0.9,0.9","opacity=0.9")),
            P("Bone Boomerang", "A bone blade that ricochets and curves toward the next enemy.",
                B("_speed", "70"), B("_gravity", "0"),
                B("ricochet", "bounces=3", "range=10", "damageKept=0.9"),
                B("leadhoming", "turnSpeed=160", "range=25"),
                B("trail", "width=0.07","length=0.4","colour=0.9,0.88,0.8","opacity=0.9")),
            P("Vampire Round", "A blood-red round that heals the shooter.",
                B("_speed", "170"), B("_gravity", "0.1"),
                B("lifesteal", "lifestealPercent=50"),
                B("glow", "colour=0.8,0.05,0.1","intensity=2","range=3"),
                B("trail", "width=0.05","length=0.4","colour=0.9,0.1,0.15","opacity=0.9")),
            P("Chucked Grenade", "A grenade that bounces twice then bursts.",
                B("_speed", "45"), B("_gravity", "1"),
                B("ricochet", "bounces=2", "range=6", "damageKept=1"),
                B("explode", "damage=60", "radius=4", "force=350"),
                B("trail", "width=0.06","length=0.3","colour=0.5,0.6,0.4","opacity=0.7")),
        }; }

        /// <summary>
        /// Each Def's Projectile string is a preset name, matching a first argument to P above,
        /// such as "Chakram" or "Rocket". ProjectileDamage is set separately from any "damage="
        /// inside a preset entry. For example, the Rocket Launcher has ProjectileDamage 60 while
        /// the Rocket preset's explode entry says damage=90. Only three weapons set Pellets: the
        /// Shuriken Gauntlet with 5, the Kunai Belt with 2 and the Senbon Launcher with 6. They
        /// also have the widest Spread values, 14, 4 and 9, while every other weapon stays at 3 or
        /// less. The Blast Bow is the only Def without Reload, so it keeps the Def's default for
        /// that field.
        /// </summary>
        public static readonly MC_Guns2.Def[] All =
        {
            new MC_Guns2.Def { Name = "Chakram Thrower", Bases = new[] { "dagger", "pistol", "flintlock" }, SoundWords = new[] { "-" },
                Desc = "Throws a spinning ring that bounces between up to four enemies before it drops.", Cooldown = 0.9f, Range = 35, Mag = 4, Reload = 2f,
                Spread = 1, TorsoRecoil = 0, ShootRecoil = 0.1f,
                Projectile = "Chakram", ProjectileDamage = 40f,
                Kit = new[] { Model("Chakram Thrower") } },

            new MC_Guns2.Def { Name = "Shuriken Gauntlet", Bases = new[] { "dagger", "pistol", "flintlock" }, SoundWords = new[] { "-" },
                Desc = "A gauntlet that flicks five shuriken in a wide fan. Each can land a critical hit.", Cooldown = 0.7f, Range = 22, Mag = 10, Reload = 1.8f,
                Pellets = 5, Spread = 14, TorsoRecoil = 0, ShootRecoil = 0.1f,
                Projectile = "Shuriken", ProjectileDamage = 14f,
                Kit = new[] { Model("Shuriken Gauntlet") } },

            new MC_Guns2.Def { Name = "Kunai Belt", Bases = new[] { "dagger", "pistol", "flintlock" }, SoundWords = new[] { "-" },
                Desc = "Throws a pair of kunai that mark the enemy to take extra damage and leave a shallow cut.", Cooldown = 0.6f, Range = 28, Mag = 8, Reload = 1.6f,
                Pellets = 2, Spread = 4, TorsoRecoil = 0, ShootRecoil = 0.1f,
                Projectile = "Kunai", ProjectileDamage = 20f,
                Kit = new[] { Model("Kunai Belt") } },

            new MC_Guns2.Def { Name = "Blast Bow", Bases = Bows, SoundWords = new[] { "bow" },
                Desc = "A bow whose arrows carry a charge: each one explodes where it lands.", Cooldown = 1.3f, Range = 55, Mag = 1,
                Spread = 0, TorsoRecoil = 0.2f, ShootRecoil = 0.2f,
                Projectile = "Blast Arrow", ProjectileDamage = 45f,
                Kit = new[] { Model("Blast Bow") } },

            new MC_Guns2.Def { Name = "Rocket Launcher", Bases = Longs, SoundWords = new[] { "cannon", "mortar", "blunderbuss" },
                Desc = "A shoulder launcher: a slow rocket that blows up in a wide blast and throws enemies back. One rocket, a long reload.",
                Cooldown = 2.8f, Range = 55, Mag = 1, Reload = 1.5f,
                Spread = 0, TorsoRecoil = 2f, ShootRecoil = 1f,
                Projectile = "Rocket", ProjectileDamage = 60f,
                Kit = new[] { Model("Rocket Launcher") } },

            new MC_Guns2.Def { Name = "Ki Blaster", Bases = Pistols, SoundWords = new[] { "-" },
                Desc = "A palm cannon that fires quick balls of energy, each going through two enemies. Thirty in a charge.",
                Cooldown = 0.18f, Range = 35, Mag = 30, Reload = 2.4f,
                Spread = 3, TorsoRecoil = 0.1f, ShootRecoil = 0.1f,
                Projectile = "Ki Ball", ProjectileDamage = 16f,
                Kit = new[] { Model("Ki Blaster") } },

            new MC_Guns2.Def { Name = "Frost Crossbow", Bases = Bows, SoundWords = new[] { "crossbow", "bow" },
                Desc = "Bolts of ice that freeze what they hit for two seconds and leave an icy trail.", Cooldown = 1.1f, Range = 45, Mag = 4, Reload = 2.2f,
                Spread = 0.5f, TorsoRecoil = 0.3f, ShootRecoil = 0.2f,
                Projectile = "Frost Bolt", ProjectileDamage = 30f,
                Kit = new[] { Model("Frost Crossbow") } },

            new MC_Guns2.Def { Name = "Blowgun", Bases = Pistols, SoundWords = new[] { "-" },
                Desc = "Fast, small darts that bleed the target and leave a poison cloud where they land.", Cooldown = 0.5f, Range = 30, Mag = 12, Reload = 2f,
                Spread = 1.5f, TorsoRecoil = 0, ShootRecoil = 0.05f,
                Projectile = "Poison Dart", ProjectileDamage = 8f,
                Kit = new[] { Model("Blowgun") } },

            new MC_Guns2.Def { Name = "Vampire Revolver", Bases = Pistols, SoundWords = new[] { "revolver", "pistol" },
                Desc = "Six blood-red rounds; every hit heals the shooter for half of the damage it does.", Cooldown = 0.6f, Range = 38, Mag = 6, Reload = 2f,
                Spread = 0.8f, TorsoRecoil = 0.5f, ShootRecoil = 0.4f,
                Projectile = "Vampire Round", ProjectileDamage = 36f,
                Kit = new[] { Model("Vampire Revolver") } },

            new MC_Guns2.Def { Name = "Senbon Launcher", Bases = Pistols, SoundWords = new[] { "-" },
                Desc = "Fires a spray of six thin needles that stun on a hit for a moment.",
                Cooldown = 0.9f, Range = 24, Mag = 6, Reload = 2f,
                Pellets = 6, Spread = 9, TorsoRecoil = 0, ShootRecoil = 0.1f,
                Projectile = "Senbon", ProjectileDamage = 7f,
                Kit = new[] { Model("Senbon Launcher") } },

            new MC_Guns2.Def { Name = "Storm Javelin Thrower", Bases = Longs, SoundWords = new[] { "-" },
                Desc = "Hurls a javelin of lightning that goes through two enemies and arcs to three more.", Cooldown = 1.8f, Range = 45, Mag = 3, Reload = 2.6f,
                Spread = 0, TorsoRecoil = 0.6f, ShootRecoil = 0.4f,
                Projectile = "Storm Javelin", ProjectileDamage = 55f,
                Kit = new[] { Model("Storm Javelin Thrower") } },

            new MC_Guns2.Def { Name = "Meteor Mortar", Bases = Longs, SoundWords = new[] { "mortar", "cannon" },
                Desc = "Lobs a burning rock in a high arc: a big blast that sets everyone near it on fire.", Cooldown = 3f, Range = 60, Mag = 2, Reload = 3f,
                Spread = 0, TorsoRecoil = 1.8f, ShootRecoil = 0.9f,
                Projectile = "Meteor Shell", ProjectileDamage = 55f,
                Kit = new[] { Model("Meteor Mortar") } },

            new MC_Guns2.Def { Name = "Executioner Rifle", Bases = Longs, SoundWords = new[] { "rifle", "musket" },
                Desc = "A slow rifle with a big headshot bonus that finishes anyone below a fifth of their health.", Cooldown = 1.6f, Range = 70, Mag = 5, Reload = 2.6f,
                Spread = 0, TorsoRecoil = 1f, ShootRecoil = 0.6f,
                Projectile = "Executioner Round", ProjectileDamage = 75f,
                Kit = new[] { Model("Executioner Rifle") } },

            new MC_Guns2.Def { Name = "Bone Boomerang", Bases = new[] { "dagger", "pistol", "flintlock" }, SoundWords = new[] { "-" },
                Desc = "A curved blade of bone that flies out, bounces off its target and curves back at the next enemy.", Cooldown = 1f, Range = 30, Mag = 3, Reload = 2f,
                Spread = 0, TorsoRecoil = 0, ShootRecoil = 0.1f,
                Projectile = "Bone Boomerang", ProjectileDamage = 38f,
                Kit = new[] { Model("Bone Boomerang") } },

            new MC_Guns2.Def { Name = "Grenade Chucker", Bases = Pistols, SoundWords = new[] { "-" },
                Desc = "Pops out a grenade that bounces twice and explodes. Four in the drum.", Cooldown = 1.1f, Range = 32, Mag = 4, Reload = 2.4f,
                Spread = 1, TorsoRecoil = 0.4f, ShootRecoil = 0.3f,
                Projectile = "Chucked Grenade", ProjectileDamage = 40f,
                Kit = new[] { Model("Grenade Chucker") } },
        };
    }
}
