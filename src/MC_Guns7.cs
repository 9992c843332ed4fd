/*
 * Declares a table of fifteen gun definitions and a list of fifteen projectile presets for them.
 * Each definition names its projectile by string, and each name equals one preset built by
 * Presets, in the same order. The first kit entry of each gun is a model entry made from the gun's
 * own name. Kits and presets are both lists of key/value pairs: a key picks the kind of entry, and
 * the values are "name=value" strings. K, Model, P and B are short builders for these pairs.
 */
using System.Collections.Generic;
using System.Linq;
namespace GarneNo
{
    /// <summary>
    /// More UC++ Addons guns, and the projectile presets they fire.
    ///
    /// A projectile preset is a named stack of projectile hooks, so one
    /// projectile can carry several effects at once.
    /// </summary>
    public static class MC_Guns7
    {
        /// <summary>
        /// Built once, when the class is first used. Readonly fixes only the array reference, so
        /// callers can still change the entries and their inner arrays. Pellets is set only on
        /// Satara Dual Pistols (2) and Throwing Knives (3), whose descriptions speak of a pair of
        /// bullets and three knives. SpawnDelay is set only on the three guns that also carry a
        /// gunrail kit entry with flash=false: Overture Sniper 0.7, Tesla Coil Gun 0.45 and Gauss
        /// Pistol 0.25. Of the guns with Mag = 1, only Flintlock Pistol sets Reload.
        /// </summary>
        public static readonly MC_Guns2.Def[] All = new[]
        {
            new MC_Guns2.Def{
                // The Projectile string has to match a preset name in Presets exactly, so renaming
                // one side means renaming the other. Damage is set here per gun, while the effects
                // come from the preset entries, which carry the numbers the description quotes.
                // Here, "passes through two" matches pierceCount=2 in Reishi Arrow, and "a few
                // seconds" of extra damage matches mark with extraDamagePercent=25 and duration=4.
                // Four guns give "-" as their only SoundWords entry: Overture Sniper, Tesla Coil
                // Gun, Gauss Pistol and Throwing Knives.
                Name = "Quincy Reishi Bow", Bases = new [] { "longbow", "bow", "crossbow" }, SoundWords = new string[] { "bow" },
                Desc = "A bow of spirit energy: each arrow homes in on an enemy, passes through two of them and marks them to take extra damage for a few seconds.",
                Cooldown = 0.9f, Range = 55f, Mag = 1, Spread = 0f, TorsoRecoil = 0.1f, ShootRecoil = 0.1f,
                Projectile = "Reishi Arrow", ProjectileDamage = 70f,
                Kit = new [] { Model("Quincy Reishi Bow") },
            },
            new MC_Guns2.Def{
                Name = "Malorian Pistol", Bases = new [] { "pistol", "flintlock", "revolver", "handgun" }, SoundWords = new string[] { "revolver", "pistol", "flintlock", "handgun" },
                Desc = "A heavy handgun with a slow, brutal shot: huge headshot damage, it breaks shields and goes through one enemy. Six rounds, then a reload.",
                Cooldown = 0.9f, Range = 50f, Mag = 6, Reload = 2.2f, Spread = 0.5f, TorsoRecoil = 0.8f, ShootRecoil = 0.5f,
                Projectile = "Malorian Round", ProjectileDamage = 120f,
                Kit = new [] { Model("Malorian Pistol") },
            },
            new MC_Guns2.Def{
                Name = "Smart Pistol", Bases = new [] { "pistol", "flintlock", "revolver", "handgun" }, SoundWords = new string[] { "pistol", "flintlock", "handgun" },
                Desc = "Its rounds bend in the air toward the nearest enemy, so it hits what you only roughly aim at. Sixteen rounds, low damage each.",
                Cooldown = 0.2f, Range = 45f, Mag = 16, Reload = 2f, Spread = 3f, TorsoRecoil = 0.1f, ShootRecoil = 0.1f,
                Projectile = "Smart Round", ProjectileDamage = 22f,
                Kit = new [] { Model("Smart Pistol") },
            },
            new MC_Guns2.Def{
                Name = "Satara Dual Pistols", Bases = new [] { "pistol", "flintlock", "revolver", "handgun" }, SoundWords = new string[] { "pistol", "flintlock", "handgun" },
                Desc = "Two pistols firing a pair of bullets at once that bounce off walls and enemies, and fanned faster at the end of the magazine.",
                Cooldown = 0.22f, Range = 40f, Mag = 14, Reload = 2f, Pellets = 2, Spread = 4f,
                TorsoRecoil = 0.1f, ShootRecoil = 0.1f,
                Projectile = "Satara Round", ProjectileDamage = 24f,
                Kit = new []
                {
                    Model("Satara Dual Pistols"),
                    K("gunfan", "lastRounds=5", "rateMultiplier=1.8", "extraSpread=2"),
                },
            },
            new MC_Guns2.Def{
                Name = "Overture Sniper", Bases = new [] { "musket", "rifle", "blunderbuss" }, SoundWords = new string[] { "-" },
                Desc = "A long rifle that aims for a moment, then fires a slug whose damage grows with distance, hits the head harder and passes through three enemies.",
                Cooldown = 2.2f, Range = 95f, Mag = 1, SpawnDelay = 0.7f, Spread = 0f, TorsoRecoil = 2f, ShootRecoil = 1f,
                Projectile = "Overture Slug", ProjectileDamage = 140f,
                Kit = new []
                {
                    Model("Overture Sniper"),
                    K("gunrail", "flash=false", "beamColour=1,0.7,0.3", "beamWidth=0.08", "shake=0.3"),
                },
            },
            new MC_Guns2.Def{
                Name = "Arc Rifle", Bases = new [] { "musket", "rifle", "blunderbuss" }, SoundWords = new string[] { "rifle", "musket" },
                Desc = "Fires a bolt of lightning that jumps from the first enemy to up to four more and stuns each for a moment. Eight charges, then a reload.",
                Cooldown = 0.7f, Range = 40f, Mag = 8, Reload = 2.2f, Spread = 1f, TorsoRecoil = 0.4f, ShootRecoil = 0.3f,
                Projectile = "Arc Bolt", ProjectileDamage = 45f,
                Kit = new [] { Model("Arc Rifle") },
            },
            new MC_Guns2.Def{
                Name = "Gravity Gun", Bases = new [] { "musket", "blunderbuss", "rifle" }, SoundWords = new string[] { "cannon", "mortar", "blunderbuss" },
                Desc = "Shoots a slow orb that collapses a moment after it lands, dragging every enemy around it into a point and crushing them. Three charges.",
                Cooldown = 2.6f, Range = 40f, Mag = 3, Reload = 3f, Spread = 0f, TorsoRecoil = 0.8f, ShootRecoil = 0.4f,
                Projectile = "Gravity Orb", ProjectileDamage = 20f,
                Kit = new [] { Model("Gravity Gun") },
            },
            new MC_Guns2.Def{
                Name = "Plasma Rifle", Bases = new [] { "musket", "rifle", "blunderbuss" }, SoundWords = new string[] { "pistol", "rifle", "musket" },
                Desc = "A stream of green plasma bolts that each burst on impact and leave a burn that spreads to enemies standing close. Forty in a cell.",
                Cooldown = 0.14f, Range = 32f, Mag = 40, Reload = 3f, Spread = 2.5f, TorsoRecoil = 0.1f, ShootRecoil = 0.1f,
                Projectile = "Plasma Bolt", ProjectileDamage = 14f,
                Kit = new [] { Model("Plasma Rifle") },
            },
            new MC_Guns2.Def{
                Name = "Tesla Coil Gun", Bases = new [] { "musket", "rifle", "blunderbuss" }, SoundWords = new string[] { "-" },
                Desc = "The coil on the barrel charges with a rising whine, then throws a bolt that chains through six enemies and stuns them.",
                Cooldown = 1.3f, Range = 35f, Mag = 1, SpawnDelay = 0.45f, Spread = 0f, TorsoRecoil = 0.8f, ShootRecoil = 0.4f,
                Projectile = "Tesla Bolt", ProjectileDamage = 30f,
                Kit = new [] { Model("Tesla Coil Gun"), K("gunrail", "flash=false", "beamColour=0.5,0.7,1", "beamWidth=0.1", "shake=0.15") },
            },
            new MC_Guns2.Def{
                Name = "Gauss Pistol", Bases = new [] { "pistol", "flintlock", "revolver", "handgun" }, SoundWords = new string[] { "-" },
                Desc = "A pistol with magnetic rails: a short charge, a crack and a slug that goes through four enemies and throws them back. Eight shots.",
                Cooldown = 0.9f, Range = 55f, Mag = 8, Reload = 2f, SpawnDelay = 0.25f, Spread = 0f, TorsoRecoil = 0.7f, ShootRecoil = 0.5f,
                Projectile = "Gauss Slug", ProjectileDamage = 60f,
                Kit = new [] { Model("Gauss Pistol"), K("gunrail", "flash=false", "beamColour=0.6,0.8,1", "beamWidth=0.05", "shake=0.2") },
            },
            new MC_Guns2.Def{
                Name = "Repeater Crossbow", Bases = new [] { "crossbow", "bow", "musket" }, SoundWords = new string[] { "crossbow", "bow" },
                Desc = "A crossbow with a magazine of ten bolts that make enemies bleed, and a fan of fire for the last four.",
                Cooldown = 0.3f, Range = 42f, Mag = 10, Reload = 2.2f, Spread = 2f, TorsoRecoil = 0.2f, ShootRecoil = 0.2f,
                Projectile = "Repeater Bolt", ProjectileDamage = 28f,
                Kit = new [] { Model("Repeater Crossbow"), K("gunfan", "lastRounds=4", "rateMultiplier=2", "extraSpread=2") },
            },
            new MC_Guns2.Def{
                Name = "Longbow", Bases = new [] { "longbow", "bow", "crossbow" }, SoundWords = new string[] { "bow" },
                Desc = "A tall bow for long shots: the arrow arcs, hits harder the farther it flew and goes for the head.",
                Cooldown = 1.5f, Range = 85f, Mag = 1, Spread = 0f, TorsoRecoil = 0.2f, ShootRecoil = 0.2f,
                Projectile = "Longbow Arrow", ProjectileDamage = 80f,
                Kit = new [] { Model("Longbow") },
            },
            new MC_Guns2.Def{
                Name = "Flintlock Pistol", Bases = new [] { "flintlock", "pistol", "blunderbuss" }, SoundWords = new string[] { "flintlock", "pistol", "blunderbuss" },
                Desc = "One enormous shot in a cloud of smoke, strongest at point-blank, that shoves the enemy off their feet. Then a long reload.",
                Cooldown = 2.2f, Range = 30f, Mag = 1, Reload = 1.5f, Spread = 1f, TorsoRecoil = 1.5f, ShootRecoil = 0.8f,
                Projectile = "Flintlock Ball", ProjectileDamage = 110f,
                Kit = new [] { Model("Flintlock Pistol") },
            },
            new MC_Guns2.Def{
                Name = "Harpoon Gun", Bases = new [] { "musket", "blunderbuss", "rifle" }, SoundWords = new string[] { "cannon", "blunderbuss", "musket" },
                Desc = "Fires a heavy harpoon that drives the enemy back, leaves a deep bleeding wound and finishes anyone nearly dead.",
                Cooldown = 2.4f, Range = 45f, Mag = 1, Spread = 0f, TorsoRecoil = 1.5f, ShootRecoil = 0.7f,
                Projectile = "Harpoon", ProjectileDamage = 100f,
                Kit = new [] { Model("Harpoon Gun") },
            },
            new MC_Guns2.Def{
                Name = "Throwing Knives", Bases = new [] { "dagger", "pistol", "flintlock" }, SoundWords = new string[] { "-" },
                Desc = "Throws three knives at once in a small fan. They hit for critical damage now and then and leave the enemy bleeding.",
                Cooldown = 0.75f, Range = 25f, Mag = 6, Reload = 1.6f, Pellets = 3, Spread = 8f,
                TorsoRecoil = 0f, ShootRecoil = 0.1f,
                Projectile = "Throwing Knife", ProjectileDamage = 22f,
                Kit = new [] { Model("Throwing Knives") },
            },
        };

        /// <summary>
        /// Pairs a key with its values. Because of params, K("gunfan", "lastRounds=5",
        /// "rateMultiplier=1.8", "extraSpread=2") gives the key "gunfan" and three strings, in that
        /// order. Values pass through unchanged, so a colour such as beamColour=1,0.7,0.3 stays one
        /// string with its commas inside. The gunfan entries set lastRounds=5 of Satara's 14 rounds
        /// and 4 of the Repeater Crossbow's 10, matching the descriptions' faster fan at the end of
        /// the magazine.
        /// </summary>
        private static KeyValuePair<string, string[]> K(string key, params string[] values) => new KeyValuePair<string, string[]>(key, values);
        /// <summary>
        /// Makes the "gunmodel" entry with a single value: "model=" followed by whatever
        /// MC_GunModel.Index returns for the name. The call runs while All is being built, so the
        /// value is fixed from then on for that array. Every definition passes its own Name here.
        /// </summary>
        private static KeyValuePair<string, string[]> Model(string name) => K("gunmodel", "model=" + MC_GunModel.Index(name));

        /// <summary>
        /// Builds a new array on every call, unlike All, which is built once. The fifteen presets
        /// follow the order of All. Every preset lists _speed and then _gravity first. All of them
        /// end with trail except Gauss Slug, where shake follows trail. No preset repeats a key.
        /// Shared keys carry different numbers per projectile: pierceCount is 2, 1, 3 and 4 for
        /// Reishi Arrow, Malorian Round, Overture Slug and Gauss Slug, matching "two", "one",
        /// "three" and "four" in the gun descriptions.
        /// </summary>
        public static MC_ProjectilePresets.Preset[] Presets()
        {
            // Colour values are three numbers between 0 and 1, and opacity ranges from 0.7 to 1.
            // The numbers repeat the descriptions. Arc Bolt's chain has jumps=4 for "up to four
            // more", and Tesla Bolt's has jumps=6 for "six enemies". The headshot bonus is 120,
            // 100 and 80 for Malorian Round, Overture Slug and Longbow Arrow. The bleed entries
            // give damagePerSecond 7, 10 and 5 with durations 5, 6 and 4 for Repeater Bolt,
            // Harpoon and Throwing Knife.
            return new[]
            {
                P("Reishi Arrow", "A spirit arrow that bends toward enemies, passes through two and marks them to take more damage.",
                    B("_speed","110"), B("_gravity","0.3"),
                    B("leadhoming","turnSpeed=200","range=40"),
                    B("pierce","pierceCount=2","damageFalloff=0.1"),
                    B("mark","extraDamagePercent=25","duration=4"),
                    B("glow","colour=0.5,0.8,1","intensity=2","range=3"),
                    B("trail","width=0.1","length=0.6","colour=0.5,0.85,1","opacity=1")),
                P("Malorian Round", "A heavy round: big headshot bonus, breaks shields, goes through one enemy.",
                    B("_speed","220"), B("_gravity","0.1"),
                    B("headshot","bonus=120"),
                    B("shieldbreak","bonus=100","ignoreShieldBlock=true"),
                    B("pierce","pierceCount=1","damageFalloff=0.2"),
                    B("trail","width=0.07","length=0.5","colour=1,0.3,0.25","opacity=1")),
                P("Smart Round", "A round that steers hard toward the nearest enemy.",
                    B("_speed","90"), B("_gravity","0"),
                    B("leadhoming","turnSpeed=420","range=45"),
                    B("trail","width=0.05","length=0.4","colour=0.4,0.95,1","opacity=1")),
                P("Satara Round", "A bullet that ricochets twice.",
                    B("_speed","140"), B("_gravity","0.2"),
                    B("ricochet","bounces=2","range=10","damageKept=0.8"),
                    B("trail","width=0.05","length=0.35","colour=1,0.9,0.4","opacity=1")),
                P("Overture Slug", "A sniper slug: more damage with distance, headshot bonus, through three enemies.",
                    B("_speed","360"), B("_gravity","0"),
                    B("distdmg","bonusPerMetre=3","maxBonus=150"),
                    B("headshot","bonus=100"),
                    B("pierce","pierceCount=3","damageFalloff=0.1"),
                    B("trail","width=0.08","length=0.9","colour=1,0.75,0.3","opacity=1")),
                P("Arc Bolt", "Lightning that chains between enemies and stuns each.",
                    B("_speed","120"), B("_gravity","0.2"),
                    B("chain","jumps=4","range=8","damage=35"),
                    B("stun","duration=0.5"),
                    B("glow","colour=0.5,0.7,1","intensity=3","range=4"),
                    B("trail","width=0.1","length=0.5","colour=0.55,0.75,1","opacity=1")),
                P("Gravity Orb", "A slow orb that collapses into a pull and a crush.",
                    B("_speed","40"), B("_gravity","0"),
                    B("implode","radius=6","pull=16","delay=0.5","damage=70"),
                    B("glow","colour=0.65,0.4,1","intensity=3","range=5"),
                    B("trail","width=0.2","length=0.4","colour=0.6,0.35,1","opacity=0.9")),
                P("Plasma Bolt", "A plasma bolt that bursts and sets enemies burning.",
                    B("_speed","85"), B("_gravity","0.1"),
                    B("burn","damagePerSecond=10","duration=4","spreadRadius=2"),
                    B("explode","damage=18","radius=2","force=200"),
                    B("glow","colour=0.4,1,0.4","intensity=2.5","range=3"),
                    B("trail","width=0.12","length=0.4","colour=0.4,1,0.45","opacity=1")),
                P("Tesla Bolt", "A bolt that chains through six enemies and stuns them.",
                    B("_speed","100"), B("_gravity","0"),
                    B("chain","jumps=6","range=9","damage=28"),
                    B("stun","duration=0.8"),
                    B("glow","colour=0.55,0.7,1","intensity=3","range=4"),
                    B("trail","width=0.1","length=0.6","colour=0.6,0.75,1","opacity=1")),
                P("Gauss Slug", "A magnetic slug through four enemies that throws them back.",
                    B("_speed","260"), B("_gravity","0"),
                    B("pierce","pierceCount=4","damageFalloff=0.05"),
                    B("knock","force=7","upward=0.1"),
                    B("trail","width=0.07","length=0.7","colour=0.75,0.85,1","opacity=1"),
                    B("shake","amount=0.1","duration=0.15")),
                P("Repeater Bolt", "A crossbow bolt that leaves a bleeding wound.",
                    B("_speed","110"), B("_gravity","0.6"),
                    B("bleed","damagePerSecond=7","duration=5"),
                    B("trail","width=0.04","length=0.3","colour=0.75,0.6,0.4","opacity=0.9")),
                P("Longbow Arrow", "An arcing arrow that hits harder the farther it flew, and goes for the head.",
                    B("_speed","130"), B("_gravity","0.8"),
                    B("distdmg","bonusPerMetre=3","maxBonus=120"),
                    B("headshot","bonus=80"),
                    B("trail","width=0.05","length=0.4","colour=0.85,0.8,0.7","opacity=0.9")),
                P("Flintlock Ball", "A big ball: strongest at point-blank, with a hard shove and a trail of smoke.",
                    B("_speed","120"), B("_gravity","0.4"),
                    B("pointblank","fullWithin=5","noneBeyond=25","bonus=100"),
                    B("knock","force=8","upward=0.2"),
                    B("trail","width=0.12","length=0.5","colour=0.7,0.7,0.7","opacity=0.7")),
                P("Harpoon", "A heavy harpoon: knockback, a deep bleed and an execute on the nearly dead.",
                    B("_speed","90"), B("_gravity","0.5"),
                    B("knock","force=12","upward=0.1"),
                    B("bleed","damagePerSecond=10","duration=6"),
                    B("execute","belowPercent=15"),
                    B("trail","width=0.06","length=0.5","colour=0.6,0.7,0.8","opacity=0.9")),
                P("Throwing Knife", "A knife with a chance to crit and a bleeding cut.",
                    B("_speed","70"), B("_gravity","0.6"),
                    B("crit","chance=30","multiplier=2.5"),
                    B("bleed","damagePerSecond=5","duration=4"),
                    B("trail","width=0.03","length=0.25","colour=0.85,0.85,0.9","opacity=0.8")),
            };
        }

        /// <summary>
        /// Passes the name, description and entries straight to the Preset constructor, in the
        /// order written. The name is the string a definition's Projectile field refers to.
        /// </summary>
        private static MC_ProjectilePresets.Preset P(string name, string desc, params KeyValuePair<string, string[]>[] h) => new MC_ProjectilePresets.Preset(name, desc, h);
        /// <summary>
        /// Delegates to MC_ProjectilePresets.B, so preset entries are built by that class's own
        /// helper while kit entries use K. Both return the same pair type.
        /// </summary>
        private static KeyValuePair<string, string[]> B(string key, params string[] values) => MC_ProjectilePresets.B(key, values);
    }
}
