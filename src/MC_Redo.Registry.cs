/*
 * Fills a table of named abilities by calling Add once per entry, each with a string key and a
 * lambda taking (c, a). Three static methods split the entries into groups, and each lambda wraps
 * one static method on Heroes, JoJo or JujutsuA. Most lambdas pass that method's return value to
 * R.StartCoroutine. A few call their target directly, and part of the JoJo group also forwards
 * a.Name. Registering only builds the lambdas; none of the wrapped methods runs until a lambda is
 * invoked with its own c and a.
 */
using System;
using BepInEx;
using UnityEngine;
using GarneNo;
using Unity.Entities;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        /// <summary>
        /// Registers the Heroes entries, where every lambda ignores its a argument and passes only
        /// c, so entries differ only in the key and the Heroes method they wrap.
        /// </summary>
        static void RegisterHeroes()
        {
            // Heroes.Detroit is not called here: the call sits inside the lambda body, so it runs
            // each time the lambda is invoked, and calling RegisterHeroes by itself starts
            // nothing.
            Add("Detroit Smash",          (c,a) => R.StartCoroutine(Heroes.Detroit(c)));
Add("Delaware Smash",         (c,a) => R.StartCoroutine(Heroes.Delaware(c)));
Add("Manchester Smash",       (c,a) => R.StartCoroutine(Heroes.Manchester(c)));
// Keys and method names need not match: "St. Louis Smash" wraps StLouis, so renaming a key leaves
// the method untouched and the reverse also holds.
Add("St. Louis Smash",        (c,a) => R.StartCoroutine(Heroes.StLouis(c)));
Add("United States of Smash", (c,a) => R.StartCoroutine(Heroes.UnitedStates(c)));
Add("Shoot Style - Smash",    (c,a) => R.StartCoroutine(Heroes.ShootStyle(c)));
Add("Air Force",              (c,a) => R.StartCoroutine(Heroes.AirForce(c)));

Add("One For All - Full Cowl",(c,a) => R.StartCoroutine(Heroes.FullCowl(c)));
Add("One For All %",          (c,a) => R.StartCoroutine(Heroes.OfaPercent(c)));
Add("Danger Sense: Foresight",(c,a) => R.StartCoroutine(Heroes.DangerSense(c)));
Add("Fa Jin",                 (c,a) => R.StartCoroutine(Heroes.FaJin(c)));
Add("Gearshift Rush",         (c,a) => R.StartCoroutine(Heroes.Gearshift(c)));
Add("Float Smash",            (c,a) => R.StartCoroutine(Heroes.FloatSmash(c)));
Add("Blackwhip",              (c,a) => R.StartCoroutine(Heroes.Blackwhip(c)));
Add("Smokescreen",            (c,a) => R.StartCoroutine(Heroes.Smokescreen(c)));
Add("Erasure",                (c,a) => R.StartCoroutine(Heroes.Erasure(c)));
Add("Zero Gravity",           (c,a) => R.StartCoroutine(Heroes.ZeroGravity(c)));
Add("Red Riot Unbreakable",   (c,a) => R.StartCoroutine(Heroes.RedRiot(c)));
Add("Dark Shadow",            (c,a) => R.StartCoroutine(Heroes.DarkShadow(c)));
Add("Cluster",                (c,a) => R.StartCoroutine(Heroes.Cluster(c)));
Add("AP Shot",                (c,a) => R.StartCoroutine(Heroes.APShot(c)));
Add("Howitzer Impact",        (c,a) => R.StartCoroutine(Heroes.Howitzer(c)));
Add("Jet Burn",               (c,a) => R.StartCoroutine(Heroes.JetBurn(c)));
Add("Prominence Burn",        (c,a) => R.StartCoroutine(Heroes.Prominence(c)));
Add("Hellflame",              (c,a) => R.StartCoroutine(Heroes.Hellflame(c)));
Add("Cremation",              (c,a) => R.StartCoroutine(Heroes.Cremation(c)));
Add("Flashfreeze Heatwave",   (c,a) => R.StartCoroutine(Heroes.Heatwave(c)));
Add("Ice Wall",               (c,a) => R.StartCoroutine(Heroes.IceWall(c)));
// Another case where key and method name differ: "Heaven-Piercing Ice Wall" wraps Heroes.Glacier,
// while the plain "Ice Wall" key wraps IceWall.
Add("Heaven-Piercing Ice Wall",(c,a) => R.StartCoroutine(Heroes.Glacier(c)));
Add("Decay",                  (c,a) => R.StartCoroutine(Heroes.Decay(c)));
Add("Overhaul",               (c,a) => R.StartCoroutine(Heroes.Overhaul(c)));
Add("Stun Grenade",           (c,a) => R.StartCoroutine(Heroes.StunGrenade(c)));
Add("Bullet Time",            (c,a) => R.StartCoroutine(Heroes.BulletTime(c)));
Add("Heat Vision",            (c,a) => R.StartCoroutine(Heroes.HeatVision(c)));
Add("Hulk Smash",             (c,a) => R.StartCoroutine(Heroes.HulkSmash(c)));
Add("Mirror Dimension",       (c,a) => R.StartCoroutine(Heroes.MirrorDimension(c)));
Add("Mjolnir Throw",          (c,a) => R.StartCoroutine(Heroes.Mjolnir(c)));
Add("Sling Ring Portal",      (c,a) => R.StartCoroutine(Heroes.SlingRing(c)));
Add("Web Shot",               (c,a) => R.StartCoroutine(Heroes.WebShot(c)));
Add("Web Zip",                (c,a) => R.StartCoroutine(Heroes.WebZip(c)));
        }

        /// <summary>
        /// Registers the JoJo entries in two styles. Entries through "Whitesnake - Disc Steal" pass
        /// c plus a.Name. Entries from "Byakurai" onward pass c alone, as in RegisterHeroes.
        /// </summary>
        static void RegisterJoJo()
        {
// a.Name is read when the lambda runs, not when Add is called, so SummonStand receives the name
// carried by the a given at that time, not necessarily the key "Summon Stand".
Add("Summon Stand",         (c,a) => R.StartCoroutine(JoJo.SummonStand(c, a.Name)));
Add("Rapid Barrage",        (c,a) => R.StartCoroutine(JoJo.Barrage(c, a.Name)));
Add("Knife Throw (The World)", (c,a) => R.StartCoroutine(JoJo.Knives(c, a.Name)));
Add("Road Roller",          (c,a) => R.StartCoroutine(JoJo.Roller(c, a.Name)));
Add("Killer Queen - Bomb",  (c,a) => R.StartCoroutine(JoJo.KillerQueen(c, a.Name)));
Add("Bites the Dust",       (c,a) => R.StartCoroutine(JoJo.BitesTheDust(c, a.Name)));
Add("Emerald Splash",       (c,a) => R.StartCoroutine(JoJo.EmeraldSplash(c, a.Name)));
Add("Crossfire Hurricane",  (c,a) => R.StartCoroutine(JoJo.Crossfire(c, a.Name)));
Add("Hamon Overdrive",      (c,a) => R.StartCoroutine(JoJo.Hamon(c, a.Name)));
Add("Silver Chariot Rush",  (c,a) => R.StartCoroutine(JoJo.Chariot(c, a.Name)));
Add("Sticky Fingers",       (c,a) => R.StartCoroutine(JoJo.StickyFingers(c, a.Name)));
Add("Made in Heaven",       (c,a) => R.StartCoroutine(JoJo.MadeInHeaven(c, a.Name)));
Add("Gold Experience Requiem",(c,a)=> R.StartCoroutine(JoJo.Requiem(c, a.Name)));
Add("King Crimson",         (c,a) => R.StartCoroutine(JoJo.KingCrimson(c, a.Name)));
Add("Crazy Diamond - Restore",(c,a)=> R.StartCoroutine(JoJo.CrazyDiamond(c, a.Name)));
Add("Echoes Act 3 - Freeze",(c,a) => R.StartCoroutine(JoJo.Echoes(c, a.Name)));
Add("Golden Spin",          (c,a) => R.StartCoroutine(JoJo.GoldenSpin(c, a.Name)));
Add("Heavy Weather",        (c,a) => R.StartCoroutine(JoJo.HeavyWeather(c, a.Name)));
Add("Hermit Purple",        (c,a) => R.StartCoroutine(JoJo.HermitPurple(c, a.Name)));
Add("Life Shot",            (c,a) => R.StartCoroutine(JoJo.LifeShot(c, a.Name)));
Add("Love Train",           (c,a) => R.StartCoroutine(JoJo.LoveTrain(c, a.Name)));
Add("Purple Haze Virus",    (c,a) => R.StartCoroutine(JoJo.PurpleHaze(c, a.Name)));
Add("Star Finger",          (c,a) => R.StartCoroutine(JoJo.StarFinger(c, a.Name)));
Add("Stone Free - String Net",(c,a)=>R.StartCoroutine(JoJo.StringNet(c, a.Name)));
Add("The Hand - Erase",     (c,a) => R.StartCoroutine(JoJo.TheHand(c, a.Name)));
Add("Tusk Act 4",           (c,a) => R.StartCoroutine(JoJo.Tusk(c, a.Name)));
Add("Whitesnake - Disc Steal",(c,a)=>R.StartCoroutine(JoJo.Whitesnake(c, a.Name)));
// From this entry to the end of the method the JoJo targets take only c, so a is unused in these
// lambdas.
Add("Byakurai",             (c,a) => R.StartCoroutine(JoJo.Byakurai(c)));
Add("Cero",                 (c,a) => R.StartCoroutine(JoJo.Cero(c)));
Add("Flash Step",           (c,a) => R.StartCoroutine(JoJo.FlashStep(c)));
Add("Getsuga Tensho",       (c,a) => R.StartCoroutine(JoJo.Getsuga(c)));
Add("Hollow Mask",          (c,a) => R.StartCoroutine(JoJo.HollowMask(c)));
Add("Senbonzakura",         (c,a) => R.StartCoroutine(JoJo.Senbonzakura(c)));
Add("Amaterasu",            (c,a) => R.StartCoroutine(JoJo.Amaterasu(c)));
Add("Chibaku Tensei",       (c,a) => R.StartCoroutine(JoJo.Chibaku(c)));
Add("Kamui",                (c,a) => R.StartCoroutine(JoJo.Kamui(c)));
Add("Sage Mode",            (c,a) => R.StartCoroutine(JoJo.SageMode(c)));
Add("Shadow Clone Jutsu",   (c,a) => R.StartCoroutine(JoJo.Clones(c)));
Add("Susanoo",              (c,a) => R.StartCoroutine(JoJo.Susanoo(c)));
Add("Truth-Seeking Orbs",   (c,a) => R.StartCoroutine(JoJo.TruthOrbs(c)));
        }

        /// <summary>
        /// Registers the JujutsuA entries. Unlike the other two groups, some entries here call
        /// their target without R.StartCoroutine.
        /// </summary>
        static void RegisterJujutsuA()
        {
Add("Black Flash",        (c,a) => R.StartCoroutine(JujutsuA.BlackFlash(c)));
// "Black Flash Chain" wraps its own method, BlackFlashChain, rather than reusing the BlackFlash
// entry, so changing one key or method leaves the other entry as it is.
Add("Black Flash Chain",  (c,a) => R.StartCoroutine(JujutsuA.BlackFlashChain(c)));
Add("Divergent Fist",     (c,a) => R.StartCoroutine(JujutsuA.DivergentFist(c)));
Add("Divergent Black Flash", (c,a) => R.StartCoroutine(JujutsuA.DivergentBlackFlash(c)));
Add("Boogie Woogie",      (c,a) => R.StartCoroutine(JujutsuA.BoogieWoogie(c)));
Add("Cleave",             (c,a) => R.StartCoroutine(JujutsuA.Cleave(c)));
Add("Dismantle", (c, a) => R.StartCoroutine(JujutsuA.Dismantle(c)));
Add("Dismantle Storm", (c, a) => R.StartCoroutine(JujutsuA.DismantleStorm(c)));
Add("Fuga", (c, a) => R.StartCoroutine(JujutsuA.Fuga(c)));
Add("Kamutoke", (c, a) => R.StartCoroutine(JujutsuA.Kamutoke(c)));

// KingOfCurses(c) is invoked directly instead of being passed to R.StartCoroutine, so this entry
// follows a different calling form from its neighbours.
Add("King of Curses",     (c,a) => JujutsuA.KingOfCurses(c));
Add("Blue", (c, a) => R.StartCoroutine(JujutsuA.Blue(c)));
Add("Blue Teleport Strike", (c, a) => R.StartCoroutine(JujutsuA.BlueTeleport(c)));
Add("Blindfold Off", (c, a) => R.StartCoroutine(JujutsuA.Blindfold(c)));
Add("Hollow Purple", (c, a) => R.StartCoroutine(JujutsuA.HollowPurple(c)));
// "Hollow Purple 200%" is a separate key wrapping HollowPurple200, not the HollowPurple entry
// above with a different argument.
Add("Hollow Purple 200%", (c, a) => R.StartCoroutine(JujutsuA.HollowPurple200(c)));
// The key text and the method name differ here: "Infinite Void - 0.2 Seconds" wraps
// JujutsuA.FlashVoid.
Add("Infinite Void - 0.2 Seconds", (c, a) => R.StartCoroutine(JujutsuA.FlashVoid(c)));
// The three Cursed Speech keys share one method, JujutsuA.Speech, called directly, and are told
// apart only by the integer argument: 0 for Crush, 1 for Don't Move and 2 for Explode. A new
// variant needs its own key and index.
Add("Cursed Speech - Crush", (c, a) => JujutsuA.Speech(c, 0));
Add("Cursed Speech - Don't Move", (c, a) => JujutsuA.Speech(c, 1));
Add("Cursed Speech - Explode", (c, a) => JujutsuA.Speech(c, 2));
// From here the lambdas go back to passing the target's return value to R.StartCoroutine with c as
// the only argument.
Add("Disaster Flames - Volcano", (c, a) => R.StartCoroutine(JujutsuA.Volcano(c)));
Add("Ember Insects", (c, a) => R.StartCoroutine(JujutsuA.EmberInsects(c)));
Add("Body Repel", (c, a) => R.StartCoroutine(JujutsuA.BodyRepel(c)));
Add("Idle Transfiguration", (c, a) => R.StartCoroutine(JujutsuA.IdleTransfiguration(c)));
Add("Instant Spirit Body of Distorted Killing", (c, a) => R.StartCoroutine(JujutsuA.SpiritBody(c)));
Add("Inverted Spear of Heaven", (c, a) => R.StartCoroutine(JujutsuA.InvertedSpear(c)));
Add("Jackpot", (c, a) => R.StartCoroutine(JujutsuA.Jackpot(c)));
Add("Divine Dogs", (c, a) => R.StartCoroutine(JujutsuA.DivineDogs(c)));
Add("24 FPS Dash", (c, a) => R.StartCoroutine(JujutsuA.FpsDash(c)));
Add("Afterimage Barrage", (c, a) => R.StartCoroutine(JujutsuA.AfterimageBarrage(c)));
Add("Cursed Spirit Naoya", (c, a) => R.StartCoroutine(JujutsuA.CursedSpirit(c)));
Add("Frame Field", (c, a) => R.StartCoroutine(JujutsuA.FrameField(c)));
Add("Frame Skip", (c, a) => R.StartCoroutine(JujutsuA.FrameSkip(c)));
Add("Frame Sync", (c, a) => R.StartCoroutine(JujutsuA.FrameSync(c)));
Add("Domain Amplification", (c, a) => R.StartCoroutine(JujutsuA.DomainAmplification(c)));
Add("Falling Blossom Emotion", (c, a) => R.StartCoroutine(JujutsuA.FallingBlossom(c)));
// Last entry of the last group. A new JujutsuA ability would follow the same Add(key, lambda) form
// inside this method, with a key not already used above.
Add("Hollow Wicker Basket", (c, a) => R.StartCoroutine(JujutsuA.WickerBasket(c)));
        }
    }
}
