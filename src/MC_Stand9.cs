/*
 * Defines a table of Stand abilities and the coroutines that play them. Each E call in the Entries
 * initialiser builds an AbAction through MC_AnimeKit.A and records the ability's name against a
 * Stand id in StandOf, so both tables are filled together when the type initialises. Run takes a
 * context and an action, maps short names through Aliases, looks up the Stand id, fetches a preset
 * from MC_StandsAb.Get (re-skinning it for Made in Heaven and Whitesnake names), and starts Go on
 * the shared runner. Go picks a primary target once, then switches on the exact ability name. Most
 * cases summon a Stand with Out, deal damage and effects over several frames and dismiss it with
 * Done. Shot, Barrage, SheerHeart, Bubble, Ankh, Tripwire and Net run as separate coroutines, and
 * the small helpers Hit, Heal, Slow, HurtAlly and Impact are shared across cases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // ==========================================================================
    // JoJo Stand abilities. Each ability summons its Stand, performs the move
    // with its own cries and effects, then dismisses the Stand.
    // ==========================================================================
    public static class MC_Stand9
    {
        /// <summary>
        /// Group string handed to MC_AnimeKit.A as the second argument for each entry built by E.
        /// </summary>
        const string JO = "JoJo";
        // ----- Stand ids -----
        const int SP = 1;   // Star Platinum
        const int TW = 2;   // The World
        const int CD = 3;   // Crazy Diamond
        const int GE = 4;   // Gold Experience
        const int KC = 5;   // King Crimson
        const int KQ = 6;   // Killer Queen
        const int MR = 7;   // Magician's Red
        const int HG = 8;   // Hierophant Green
        const int SC = 9;   // Silver Chariot
        const int SF = 10;  // Sticky Fingers
        /// <summary>
        /// GER is the highest id declared. The Made in Heaven and Whitesnake entries further down
        /// are registered under TW, so Run starts from The World's preset and then overwrites its
        /// look.
        /// </summary>
        const int GER = 11; // Gold Experience Requiem
        /// <summary>
        /// Read afresh from MC_AbilityKit.Runner on each use. All coroutines in this class are
        /// started on it, including those a coroutine launches from inside another, so they run on
        /// the runner and not on the casting unit.
        /// </summary>
        static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>
        /// Registers the ability and builds its action in one call. The optional label/value pairs
        /// default to null and 0, meaning the slot is unused, and are passed to MC_AnimeKit.A in
        /// the same order. For example, Bearing Shot passes null, 0 for the duration pair so that
        /// its "Bearings" value of 5 lands in the count slot.
        /// </summary>
        static AbAction E(string name, int stand, AbAim aim, string desc, string amountLabel, float amount,
                          string radiusLabel = null, float radius = 0, string durLabel = null, float dur = 0,
                          string countLabel = null, int count = 0)
        {
            // Uses the indexer rather than Add, so a repeated name overwrites the earlier id
            // instead of throwing, and the last entry with that name wins. This runs as a side
            // effect while the Entries array is being built.
            StandOf[name] = stand;
            // The amount, radius, duration and count values stored here are the ones the Go cases
            // read back as c.amount, c.radius, c.duration and c.count.
            return MC_AnimeKit.A(name, JO, aim, desc, amountLabel, amount, radiusLabel, radius,
                                  durLabel, dur, countLabel, count);
        }

        /// <summary>
        /// Must stay above Entries. C# runs static field initialisers in text order, and E writes
        /// into this dictionary while Entries is being built. If the declaration moved below
        /// Entries, the writes would hit a null field and the type would fail to initialise.
        /// </summary>
        static readonly Dictionary<string, int> StandOf = new Dictionary<string, int>();

        /// <summary>
        /// Each label goes with the context field its slot maps to, even when the meaning differs.
        /// For example, Reflecting Life's "Reflect (%)" sits in the radius slot and its case reads
        /// it from c.radius. Return to Zero's "Hit back" value also travels in the radius slot.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            // ===================== Star Platinum =====================
            E("Star Platinum: Star Finger", SP, AbAim.Point,
              "Star Platinum's fingers shoot out like a spear and pierce a line of enemies.",
              "Damage", 140, "Reach (m)", 9),
            E("Star Platinum: Bearing Shot", SP, AbAim.Point,
              "Flicks steel bearings at bullet speed: a quick volley of piercing shots.",
              "Damage per bearing", 40, "Range (m)", 25, null, 0, "Bearings", 5),
            E("Star Platinum: Inhale", SP, AbAim.Point,
              "Star Platinum breathes in hard: enemies in front are dragged toward it.",
              "Damage", 30, "Reach (m)", 10, "Lasts (s)", 1.5f),
            E("Star Platinum: ORA Uppercut", SP, AbAim.Point,
              "One huge rising punch that launches the target into the air.",
              "Damage", 180, "Reach (m)", 3),
            E("Star Platinum: Precise Catch", SP, AbAim.Self,
              "Original: Star Platinum's precision snatches incoming shots out of the air around its user for a while.",
              null, 0, "Radius (m)", 4, "Lasts (s)", 4),
            E("Star Platinum: Time Stop Rush", SP, AbAim.Point,
              "Time stops for a moment, Star Platinum closes in and unloads a barrage that all lands when time resumes.",
              "Damage per punch", 25, "Reach (m)", 12, null, 0, "Punches", 16),
            // ===================== The World =====================
            E("The World: Vampire Drain", TW, AbAim.Point,
              "DIO grabs the target and drains its blood, healing himself.",
              "Damage", 120, "Reach (m)", 3),
            E("The World: Space Ripper Stingy Eyes", TW, AbAim.Point,
              "Two needle-thin jets of pressurised fluid fire from DIO's eyes and pierce a line.",
              "Damage", 150, "Range (m)", 20),
            E("The World: MUDA Kick", TW, AbAim.Point,
              "A spinning kick from The World that sends the target flying.",
              "Damage", 130, "Reach (m)", 3),
            E("The World: Time Stop Teleport", TW, AbAim.Point,
              "Time stops for an instant and DIO is suddenly behind the target, knife in hand.",
              "Damage", 100, "Reach (m)", 14),
            // ===================== Crazy Diamond =====================
            E("Crazy Diamond: Restore Ally", CD, AbAim.Ally,
              "Crazy Diamond fixes the most hurt ally nearby (not its own user).",
              "Heal", 300, "Range (m)", 12),
            E("Crazy Diamond: Shard Homing", CD, AbAim.Point,
              "Shatters the ground, then restores it: the shards fly back home straight through the target.",
              "Damage per shard", 30, "Range (m)", 15, null, 0, "Shards", 8),
            E("Crazy Diamond: Rubble Seal", CD, AbAim.Point,
              "Restores rubble around the target, sealing it in stone for a moment.",
              "Damage", 60, "Range (m)", 10, "Sealed (s)", 2.5f),
            E("Crazy Diamond: DORA Fury", CD, AbAim.Point,
              "Josuke snaps over his hair: a furious, faster barrage that ends in a crushing blow.",
              "Damage per punch", 22, "Reach (m)", 3, null, 0, "Punches", 18),
            E("Crazy Diamond: Rebuild Wall", CD, AbAim.Self,
              "Original: restores a stone wall in front of its user that blocks shots for a few seconds.",
              null, 0, "Width (m)", 4, "Lasts (s)", 4),
            // ===================== Gold Experience =====================
            E("Gold Experience: Life Giver", GE, AbAim.Point,
              "Gives life to the ground: vines burst up around the target and hold it.",
              "Damage", 50, "Radius (m)", 3, "Held (s)", 2.5f),
            E("Gold Experience: Sense Overload", GE, AbAim.Point,
              "A punch that floods the target with life energy: its senses race and its body can't keep up (slowed).",
              "Damage", 80, "Reach (m)", 3, "Slowed (s)", 4),
            E("Gold Experience: Self Repair", GE, AbAim.Self,
              "Turns a piece of the world into new flesh to patch its user's wounds.",
              "Heal", 250),
            E("Gold Experience: Tree Burst", GE, AbAim.Point,
              "A tree erupts under the target and throws it skyward.",
              "Damage", 110, "Range (m)", 12),
            E("Gold Experience: Reflecting Life", GE, AbAim.Self,
              "Living creatures crawl over its user: attackers take part of the damage back for a while.",
              null, 0, "Reflect (%)", 40, "Lasts (s)", 6),
            // ===================== King Crimson =====================
            E("King Crimson: Epitaph", KC, AbAim.Self,
              "Epitaph sees the future: the next hits coming are dodged for a short while.",
              null, 0, null, 0, "Lasts (s)", 3),
            E("King Crimson: Chop Through", KC, AbAim.Point,
              "A straight hand-chop that punches clean through the target.",
              "Damage", 220, "Reach (m)", 3),
            E("King Crimson: Blood Blind", KC, AbAim.Point,
              "Flicks blood into the target's eyes: it can't fight back for a moment.",
              "Damage", 30, "Range (m)", 10, "Blinded (s)", 2),
            E("King Crimson: Erased Ambush", KC, AbAim.Point,
              "Time is erased, Diavolo walks behind the target and strikes as time skips back.",
              "Damage", 160, "Reach (m)", 14),
            // ===================== Killer Queen =====================
            E("Killer Queen: Sheer Heart Attack", KQ, AbAim.Point,
              "A little skull-faced tank rolls after the hottest enemy and explodes.",
              "Damage", 200, "Blast radius (m)", 3, "Hunts for (s)", 8),
            E("Killer Queen: Stray Cat Bubbles", KQ, AbAim.Point,
              "Invisible air bubbles drift at the enemies and pop as bombs.",
              "Damage per bubble", 70, "Range (m)", 14, null, 0, "Bubbles", 5),
            E("Killer Queen: Coin Bomb", KQ, AbAim.Point,
              "Flicks a coin turned into a bomb at the target.",
              "Damage", 130, "Blast radius (m)", 2.5f),
            E("Killer Queen: Contact Detonation", KQ, AbAim.Point,
              "Punches the target and detonates it on the spot.",
              "Damage", 170, "Reach (m)", 3),
            // ===================== Magician's Red =====================
            E("Magician's Red: Red Bind", MR, AbAim.Point,
              "Ropes of flame wrap the target, holding and burning it.",
              "Burn per second", 35, "Range (m)", 12, "Held (s)", 2.5f),
            E("Magician's Red: Crossfire Special", MR, AbAim.Point,
              "Crossfire Hurricane Special: a fan of small flaming ankhs that home in.",
              "Damage per ankh", 45, "Range (m)", 16, null, 0, "Ankhs", 6),
            E("Magician's Red: Flame Pillar", MR, AbAim.Point,
              "The ground under the target glows, then a column of fire roars up: it hurts everything inside and sets it burning for a few seconds.",
              "Damage", 120, "Radius (m)", 2.5f, "Burn (s)", 3),
            E("Magician's Red: Life Detector", MR, AbAim.Self,
              "Little flames sense every enemy nearby: its user hits harder for a while.",
              null, 0, "Bonus (%)", 30, "Lasts (s)", 6),
            E("Magician's Red: Red Fists", MR, AbAim.Point,
              "Magician's Red closes in and throws a fast flurry of burning punches at the target, each one hurting for the set damage.",
              "Damage per punch", 25, "Reach (m)", 3, null, 0, "Punches", 10),
            // ===================== Hierophant Green =====================
            E("Hierophant Green: 20m Emerald Splash", HG, AbAim.Self,
              "Tripwire threads spread all round its user: any enemy that walks in gets an Emerald Splash.",
              "Damage per gem", 20, "Radius (m)", 10, "Lasts (s)", 6),
            E("Hierophant Green: Possession", HG, AbAim.Point,
              "Slips inside the target: it stops fighting and stumbles for a moment.",
              "Damage", 50, "Range (m)", 12, "Possessed (s)", 3),
            E("Hierophant Green: Tentacle Lash", HG, AbAim.Point,
              "Long ribbons of the Stand whip across the enemies in front.",
              "Damage", 70, "Reach (m)", 8),
            E("Hierophant Green: Barrier Net", HG, AbAim.Self,
              "Original: a net of green threads around its user slows every enemy inside.",
              null, 0, "Radius (m)", 6, "Lasts (s)", 5),
            // ===================== Silver Chariot =====================
            E("Silver Chariot: Armour Off", SC, AbAim.Self,
              "Drops its armour: much faster, leaving afterimages, but more fragile.",
              null, 0, null, 0, "Lasts (s)", 8),
            E("Silver Chariot: Rapier Launch", SC, AbAim.Point,
              "A last-resort trick: Silver Chariot fires its rapier blade like a bullet at the target, hitting hard from far away.",
              "Damage", 150, "Range (m)", 20),
            E("Silver Chariot: Sword Parry", SC, AbAim.Self,
              "Spins the rapier into a wall of steel: shots are knocked aside and melee swings parried (the blade lunges out, stops the swing and knocks the weapon away) for a moment.",
              null, 0, "Radius (m)", 3, "Lasts (s)", 2.5f),
            E("Silver Chariot: Hundred Thrusts", SC, AbAim.Point,
              "Silver Chariot becomes a blur of rapier thrusts: everything in a cone in front of it is stabbed again and again.",
              "Damage per thrust", 18, "Reach (m)", 4, null, 0, "Thrusts", 16),

            // ===================== Sticky Fingers =====================
            E("Sticky Fingers: Zipper Escape", SF, AbAim.Self,
              "Unzips the ground and slips through it, coming up behind the nearest enemy.",
              "Damage", 90, "Range (m)", 12),
            E("Sticky Fingers: Zipper Arm", SF, AbAim.Point,
              "Unzips its own arm to punch far beyond reach.",
              "Damage", 110, "Reach (m)", 8),
            E("Sticky Fingers: Zip Apart", SF, AbAim.Point,
              "Zips the target into pieces: it is badly slowed for a while.",
              "Damage", 90, "Reach (m)", 3, "Slowed (s)", 4),
            E("Sticky Fingers: ARI Barrage", SF, AbAim.Point,
              "ARI ARI ARI: a barrage of zipper punches, the last one zipping the target open.",
              "Damage per punch", 20, "Reach (m)", 3, null, 0, "Punches", 14),
            // ===================== Gold Experience Requiem =====================
            E("GER: Return to Zero", GER, AbAim.Self,
              "For a while, any attack on its user is undone and its attacker is hit back.",
              null, 0, "Hit back", 80, "Lasts (s)", 4),
            E("GER: Endless Death", GER, AbAim.Point,
              "The target is sent into a loop of dying: hit again and again, it never quite reaches the end.",
              "Damage per death", 40, "Range (m)", 12, null, 0, "Deaths", 6),
            E("GER: Requiem Barrage", GER, AbAim.Point,
              "A golden MUDA barrage with Requiem's arrow at its heart.",
              "Damage per punch", 30, "Reach (m)", 3, null, 0, "Punches", 18),
            E("GER: Scarab Guard", GER, AbAim.Self,
              "Original: golden scarabs swarm its user and heal it while they last.",
              "Heal per second", 40, null, 0, "Lasts (s)", 5),
            // ===================== Made in Heaven =====================
            E("Made in Heaven: Time Acceleration", TW, AbAim.Self,
              "Time speeds up for its user and allies nearby: much faster for a while.",
              null, 0, "Radius (m)", 10, "Lasts (s)", 6),
            E("Made in Heaven: Blur Strikes", TW, AbAim.Point,
              "Pucci is everywhere at once: a string of strikes from all sides.",
              "Damage per strike", 45, "Range (m)", 14, null, 0, "Strikes", 8),
            E("Made in Heaven: Knife Rain", TW, AbAim.Point,
              "Accelerated knives arrive before they are thrown: a rain of blades over the target.",
              "Damage per knife", 30, "Radius (m)", 4, null, 0, "Knives", 12),
            E("Made in Heaven: Universe Reset", TW, AbAim.Self,
              "Time races to the end of the universe: every enemy nearby is battered and thrown.",
              "Damage", 250, "Radius (m)", 15),
            // ===================== Whitesnake =====================
            E("Whitesnake: Acid Spit", TW, AbAim.Point,
              "Whitesnake spits acid that keeps eating at the target.",
              "Damage", 70, "Range (m)", 14, "Burns (s)", 3),
            E("Whitesnake: Memory Disc", TW, AbAim.Self,
              "Discs slide out of every enemy nearby: they forget their abilities and move slowly for a while.",
              null, 0, "Radius (m)", 7, "Forgets (s)", 3),
            E("Whitesnake: Melt Grasp", TW, AbAim.Point,
              "Whitesnake grabs the target and melts it, then shoves it away.",
              "Damage per hold", 40, "Reach (m)", 3),
            E("Whitesnake: Sleeping Gas", TW, AbAim.Point,
              "A drifting cloud of sleeping gas: enemies inside are slowed and take damage.",
              "Damage per pulse", 12, "Radius (m)", 5, "Lasts (s)", 4),
        };

        /// <summary>
        /// Lets a short ability name play the full ability's case. Only these three short names are
        /// mapped. Run applies the mapping before the StandOf lookup, because StandOf and the
        /// switch in Go only know the full names.
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "Star Finger", "Star Platinum: Star Finger" },
            { "Space Ripper Stingy Eyes", "The World: Space Ripper Stingy Eyes" },
            { "Life Giver", "Gold Experience: Life Giver" },
        };

        // ===================== Dispatcher =====================
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Uses the canonical name when the action's name is an alias, and otherwise the
            // action's own name. For example, "Life Giver" becomes "Gold Experience: Life Giver",
            // and any unlisted name passes through unchanged.
            string name = a != null && a.Name != null && Aliases.TryGetValue(a.Name, out string canonical) ? canonical : a?.Name;
            // Returns false without starting anything when the action, context, unit data or its
            // main rig is missing, or when the name was never registered by E. The caller can use
            // this to tell that no ability ran.
            if (a == null || c == null || c.data == null || c.data.mainRig == null || !StandOf.TryGetValue(name, out int stand))
                return false;
            // The preset comes from MC_StandsAb.Get for the Stand id and the current context, and
            // is fetched anew on each call.
            MC_StandPreset p = MC_StandsAb.Get(stand, c);
            // Matches by prefix, so all four Made in Heaven entries take the Made in Heaven look
            // and all four Whitesnake entries take the inline white look. Both groups are
            // registered under TW, so they start from The World's preset before these fields are
            // overwritten.
            if (name.StartsWith("Made in Heaven")) p = MadeInHeavenPreset(p);
            else if (name.StartsWith("Whitesnake")) { p.Name = "Whitesnake"; p.Colour = new Color(0.85f,0.85f,0.95f); p.Accent = Color.white; p.Cry = "..."; p.Finisher = "YOUR DISC IS MINE."; }
            // Go runs as a coroutine on the shared runner, so Run returns true at once, before any
            // effect or damage has happened.
            R.StartCoroutine(Go(c, name, p));
            return true;
        }
        /// <summary>
        /// Overwrites the name, both colours, the cry, the finisher line and the body key on the
        /// preset it is given, then returns that same object.
        /// </summary>
        static MC_StandPreset MadeInHeavenPreset(MC_StandPreset p)
        {
            // Pale white body with a green accent.
            p.Name = "Made in Heaven";
            p.Colour = new Color(0.95f, 0.95f, 1.00f);
            p.Accent = new Color(0.30f, 0.75f, 0.50f);
            p.Cry = "...";
            p.Finisher = "MADE IN HEAVEN!";
            // Body is changed only here. The Whitesnake branch in Run sets the other fields but
            // leaves Body as The World's.
            p.Body = "MiH";
            return p;
        }

        // ===================== Shared presentation =====================
        static MC_Stand Out(MC_AbilityCtx c, MC_StandPreset p, float seconds) => MC_Stand.Summon(c.data, p, 1.0f, seconds);
        /// <summary>
        /// Accepts null, which lets every case call it without checking whether Out returned a
        /// Stand.
        /// </summary>
        static void Done(MC_Stand s) { if (s != null) s.Dismiss(); }
        /// <summary>
        /// Places the shout 1.8 m above the given point, tinted with the preset's colour. The size
        /// defaults to 1.3.
        /// </summary>
        static void Cry(Vector3 at, MC_StandPreset p, string text, float size = 1.3f)
            => MC_Stands.Cry(at + Vector3.up * 1.8f, text, p.Colour, size);
        /// <summary>
        /// Shared single-blow helper. It does nothing if the target fails the MC_PFx.Alive check.
        /// Otherwise it moves the Stand in front of the target on the caster's side, throws a fist,
        /// applies damage with a horizontal push of dir times push plus an upward lift, then plays
        /// a punch effect.
        /// </summary>
        static void Hit(MC_AbilityCtx c, MC_Stand s, DataHandler t, float dmg, float push, float up, float fx)
        {
            if (!MC_PFx.Alive(t)) return;
            Vector3 at = t.mainRig.position;
            // Flattened direction from caster to target. It sets both where the Stand stands and
            // which way the knock-back goes.
            Vector3 dir = MC_AnimeKit.Flat(at - c.Pos);
            if (s != null)
            {
                // The stand-off distance scales with the Stand's size. At size 1 it stands 1.2 m
                // short of the target along the flat line from the caster.
                s.Anchor(at - dir * 1.2f * s.size, at);   // reach the body
                // The integer overload of Random.Range excludes its upper bound, so the fist index
                // is 0 or 1, chosen at random on each hit.
                s.Punch(at, UnityEngine.Random.Range(0, 2), 0.1f);   // alternating fists
            }
            MC_AnimeKit.Hurt(c, t, dmg, dir * push, up);
            // The punch effect uses the Stand's preset colour, or white when no Stand was
            // summoned.
            MC_Fx3.Punch(at, dir, s != null ? s.preset.Colour : Color.white, fx);
        }
        // A sustained rush, then a wind-up and a heavy finishing blow.
        static IEnumerator Barrage(MC_AbilityCtx c, MC_Stand s, DataHandler t, MC_StandPreset p, int hits, float dmg, float gap)
        {
            // Sets up the fist-rush visual for the rush's length plus 0.3 s. Its rate is 0.5 / gap
            // clamped to 4 to 9, with the gap floored at 0.02 to avoid dividing by zero. For
            // example, DORA Fury's gap of 0.035 gives 14.3, clamped to 9, over 18 × 0.035 + 0.3 =
            // 0.93 s. The gaps used here (0.035, 0.04, 0.045) all reach the upper clamp.
            MC_FistRush.Begin(c.data, 0f, hits * gap + 0.3f, Mathf.Clamp(0.5f / Mathf.Max(0.02f, gap), 4f, 9f), t);
            // Yielding the nested enumerator makes Unity finish the whole rush before the finisher
            // below runs.
            yield return MC_StandRush.Rush(c, s, p, t, hits, gap, dmg, true, 5);
            // The finisher only runs if both the target and the caster pass the Alive check after
            // the rush.
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                yield return MC_StandRush.WindUp(s, p, 1, 0.12f);
                // Checked again because the wind-up took time, during which the target may have
                // died.
                if (MC_PFx.Alive(t))
                {
                    Vector3 dir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                    if (s != null) s.Punch(t.mainRig.position + dir * 0.4f, 1, 0.14f);
                    // The heavy blow deals 1.5 × the per-hit damage with a strong push. The
                    // callers then land their own extra blow after Barrage returns, so DORA Fury
                    // at 22 per punch adds 33 here and then 88 more.
                    MC_AnimeKit.Hurt(c, t, dmg * 1.5f, dir * 6f, 0.4f);
                    MC_Vfx.HitStop(0.08f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.3f, 2.5f, p.Colour, 0.3f);
                }
            }
        }
        // Fast line projectile used by several rapier/eye/wire effects.
        static IEnumerator Shot(MC_AbilityCtx c, Vector3 from, Vector3 dir, float reach, float speed, float width,
                                 Color col, float dmg, bool pierce, Action<DataHandler> onHit = null)
        {
            // Records each unit already struck by this shot. The overlap test repeats every frame,
            // so without it a unit standing near the path would be damaged on each frame the tip
            // passes it.
            System.Collections.Generic.HashSet<DataHandler> hit = new System.Collections.Generic.HashSet<DataHandler>();
            // gone is the distance travelled so far. last keeps the previous tip so that each
            // frame draws only the newly covered segment.
            float gone = 0f; Vector3 last = from;
            // When reach is zero or negative the loop never runs, and the shot shows nothing and
            // hits nothing.
            while (gone < reach)
            {
                // Advances by speed × deltaTime, clamped so the last frame stops exactly at reach.
                // For example, at speed 140 and a 0.02 s frame the tip moves 2.8 m, so a 25 m
                // bearing shot takes 9 frames.
                gone = Mathf.Min(reach, gone + speed * Time.deltaTime);
                Vector3 tip = from + dir * gone;
                MC_FxPlus.Beam(new[] { last, tip }, col, width, 0.12f, 0.7f);
                // Foes are searched around the current tip with a radius of the beam width plus
                // 0.5 m. Only the tip is tested, not the whole segment covered this frame.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, tip, width + 0.5f))
                    if (hit.Add(d)) { MC_AnimeKit.Hurt(c, d, dmg, dir * 2f, 0.3f); MC_FxPlus.Glow(d.mainRig.position, col, 1.2f, 0.12f, true); onHit?.Invoke(d); if (!pierce) yield break; }
                // One step per frame, so the shot's travel time depends on frame rate only through
                // deltaTime.
                last = tip; yield return null;
            }
        }
        /// <summary>
        /// Ignores targets that fail the Alive check and amounts of zero or less. Health is capped
        /// at maxHealth, so overhealing is discarded.
        /// </summary>
        static void Heal(DataHandler d, float amount) { if (MC_PFx.Alive(d) && amount > 0) d.health = Mathf.Min(d.maxHealth, d.health + amount); }
        /// <summary>
        /// Each slow from this class uses the same buff key. The null-conditional call skips units
        /// for which MC_TimedBuff.For returns null.
        /// </summary>
        static void Slow(DataHandler d, float mult, float seconds) { MC_TimedBuff.For(d)?.Set("mc_stand9_slow", mult, 0f, 0f, seconds); }
        /// <summary>
        /// Returns the candidate with the lowest health-to-max ratio within range, or null if none
        /// qualifies. The true flag is the same one Made in Heaven: Time Acceleration uses for its
        /// buff.
        /// </summary>
        static DataHandler HurtAlly(MC_AbilityCtx c, float range, bool notSelf)
        {
            // Starting lowest at 2 means any ratio at or below 1 beats it, so the first qualifying
            // unit is taken as the initial best.
            DataHandler best = null; float lowest = 2f;
            foreach (DataHandler d in MC_AbilityKit.Near(c, c.Pos, range, true))
            {
                // Skips the caster itself when notSelf is set. Restore Ally passes true.
                if (notSelf && d == c.data) continue;
                if (!MC_PFx.Alive(d)) continue;
                // The denominator is floored at 1 to avoid dividing by zero. For example, 50/200 =
                // 0.25 beats 90/100 = 0.9. The strict less-than keeps the earlier unit on a tie.
                float frac = d.health / Mathf.Max(1f, d.maxHealth);
                if (frac < lowest) { lowest = frac; best = d; }
            }
            return best;
        }
        /// <summary>
        /// Scales a hit's weight with big. At big 1 it gives a 0.10 s hit stop, a 0.12 shake over
        /// 0.24 s and 20 streaks. At big 0.6 it gives 0.076 s, a 0.072 shake and 15 streaks.
        /// </summary>
        static void Impact(Vector3 at, Vector3 dir, Color col, float big)
        {
            MC_Vfx.HitStop(0.04f + 0.06f * big);
            MC_CamShake.Shake(0.12f * big, 0.12f + 0.12f * big);
            MC_FxPlus.Glow(at, Color.white, 1.0f + big, 0.15f, true);
            MC_FxPlus.Streaks(at, MC_FxPlus.Hot(col, 0.4f), Mathf.RoundToInt(8 + 12 * big), 8f, 0.3f, 0.07f, 0.4f);
            // Falls back to world forward when dir is nearly zero, so the effect never receives
            // the normal of a zero vector.
            MC_Fx3.Punch(at, dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward, col, 0.6f + 0.6f * big);
        }
        // ===================== Helper coroutines =====================
        // Sheer Heart Attack: it ROLLS along the ground to the hottest enemy and pops.
        static IEnumerator SheerHeart(MC_AbilityCtx c, MC_StandPreset p)
        {
            // The tank starts one forward step ahead of the caster, snapped to the ground and
            // raised 0.25 m.
            Vector3 pos = MC_PFx.Ground(c.Pos + c.Forward) + Vector3.up * 0.25f;
            // Its hunting time comes from c.duration, with a floor of 1 second.
            float end = Time.time + Mathf.Max(1, c.duration);
            while (Time.time < end)
            {
                // The quarry is chosen again on every frame, so the tank switches to whichever foe
                // within 25 m of the tank has the most health at that moment. Starting best at -1
                // accepts any foe with health of 0 or more.
                DataHandler t = null; float best = -1;
                foreach (DataHandler d in MC_AbilityKit.Near(c, pos, 25f, false))
                    if (d.health > best) { best = d.health; t = d; }
                // With no foe in range the loop stops early and falls through to the weaker
                // explosion at the tank's current spot.
                if (t == null) break;
                Vector3 tgt = MC_PFx.Ground(t.mainRig.position) + Vector3.up * 0.25f;
                // Rolls at 9 m/s toward the ground point under the quarry, never overshooting it.
                pos = Vector3.MoveTowards(pos, tgt, 9f * Time.deltaTime);
                MC_FxPlus.Glow(pos, new Color(0.75f, 0.75f, 0.8f), 0.5f, 0.05f, false);
                MC_FxPlus.Glow(pos + Vector3.up * 0.2f, new Color(1f, 0.85f, 0.3f), 0.2f, 0.05f, true);
                // Contact within 0.8 m sets off the full-damage explosion and ends the coroutine.
                if ((pos - tgt).magnitude < 0.8f)
                {
                    MC_Stands.Cry(pos + Vector3.up, "KOCCHI WO MIRO!", p.Colour, 0.8f);
                    // The full blast uses c.amount with a radius of at least 1 m. For example, 200
                    // damage in the 3 m radius from Entries.
                    MC_AnimeKit.Explode(c, pos, c.amount, Mathf.Max(1, c.radius), 600f);
                    yield break;
                }
                yield return null;
            }
            // Reached on timeout or when no foe is left. The blast deals half damage, so 200
            // becomes 100.
            MC_AnimeKit.Explode(c, pos, c.amount * 0.5f, Mathf.Max(1, c.radius), 600f);
        }
        // Stray Cat: an air bubble drifts at the target and pops as a bomb.
        static IEnumerator Bubble(MC_AbilityCtx c, DataHandler t)
        {
            // Each bubble starts 1.2 m above the caster.
            Vector3 pos = c.Pos + Vector3.up * 1.2f;
            // A bubble lives for at most 4 seconds. If it times out, or its target fails the Alive
            // check, the loop just ends and nothing explodes.
            float end = Time.time + 4f;
            while (Time.time < end && MC_PFx.Alive(t))
            {
                // Drifts at 7 m/s toward the target's current position, so it follows a moving
                // target.
                pos = Vector3.MoveTowards(pos, t.mainRig.position, 7f * Time.deltaTime);
                MC_FxPlus.Glow(pos, new Color(0.8f, 0.9f, 1f, 0.35f), 0.35f, 0.05f, false);
                // Pops within 0.6 m, with an explosion of c.amount over a fixed 1.6 m radius.
                if ((pos - t.mainRig.position).magnitude < 0.6f)
                {
                    MC_AnimeKit.Explode(c, pos, c.amount, 1.6f, 600f);
                    yield break;
                }
                yield return null;
            }
        }
        /// <summary>
        /// One homing ankh. It starts along its fan direction and gradually bends toward the
        /// target, ending after 3 seconds or when the target fails the Alive check.
        /// </summary>
        static IEnumerator Ankh(MC_AbilityCtx c, Vector3 pos, Vector3 dir, DataHandler t, Color col)
        {
            // The initial speed is 14 m/s along the fan direction given by the Crossfire case.
            Vector3 v = dir * 14f;
            float end = Time.time + 3.0f;
            while (Time.time < end && MC_PFx.Alive(t))
            {
                // The ankh wants to fly at 16 m/s straight at the target's current position.
                Vector3 desired = (t.mainRig.position - pos).normalized * 16f;
                // Blends the velocity toward that goal by 4 × deltaTime per frame, about 0.067 at
                // 60 fps. That turns the spread fan into curved paths that close on the target.
                v = Vector3.Lerp(v, desired, 4f * Time.deltaTime);
                pos += v * Time.deltaTime;
                MC_FxPlus.Glow(pos, col, 0.6f, 0.08f, false);
                MC_FxPlus.Glow(pos, new Color(1f, 0.9f, 0.4f), 0.25f, 0.05f, true);
                // Hits within 0.7 m.
                if ((pos - t.mainRig.position).magnitude < 0.7f)
                {
                    // Deals c.amount along the travel direction, then a burn of 10 % of c.amount
                    // for 2 seconds. For example, 45 damage and a burn of 4.5.
                    MC_AnimeKit.Hurt(c, t, c.amount, v.normalized * 2f, 0.5f);
                    MC_AnimeKit.Burn(c, t, c.amount * 0.1f, 2f);
                    MC_FxPlus.Glow(pos, col, 1.8f, 0.2f, true);
                    yield break;
                }
                yield return null;
            }
        }
        static IEnumerator Tripwire(MC_AbilityCtx c, MC_StandPreset p)
        {
            // The centre is fixed where the caster stood at the start. The wires do not follow the
            // caster.
            Vector3 centre = c.Pos;
            // The radius has a floor of 2 m.
            float r = Mathf.Max(2f, c.radius);
            Color col = p.Colour;
            // Thin emerald wires spread out in a ring around the user.
            for (int i = 0; i < 12; i++)
            {
                // Twelve wires at 30° steps reach out to the radius, each snapped to the ground
                // and raised 0.3 m.
                Vector3 tip = MC_PFx.Ground(centre + Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward * r) + Vector3.up * 0.3f;
                // The wire beams are drawn once and last for the whole duration (at least 0.5 s)
                // rather than being redrawn each tick.
                MC_FxPlus.Beam(new[] { centre + Vector3.up * 0.3f, tip }, new Color(col.r, col.g, col.b, 0.4f), 0.02f, Mathf.Max(0.5f, c.duration), 0.7f);
            }
            // Each enemy trips the wires only once per cast.
            HashSet<DataHandler> tripped = new HashSet<DataHandler>();
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            // Ends early if the caster fails the Alive check.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // Checks for foes inside the ring every 0.1 s.
                foreach (DataHandler d in MC_AbilityKit.Near(c, centre, r, false))
                    if (tripped.Add(d)) // a volley of gems shot at the stepping target
                        for (int k = 0; k < 6; k++)
                        { Vector3 from = centre + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f; R.StartCoroutine(Shot(c, from, (d.mainRig.position - from).normalized, (d.mainRig.position - from).magnitude + 0.5f, 40f, 0.06f, col, c.amount, false)); }
                // The 0.1 s poll means a fast enemy can cross the ring between checks.
                yield return new WaitForSeconds(0.1f);
            }
        }
        static IEnumerator Net(MC_AbilityCtx c, MC_StandPreset p)
        {
            // Same radius floor as Tripwire, 2 m.
            float r = Mathf.Max(2f, c.radius);
            // Lasts for c.duration with a floor of 0.5 s.
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            Color col = p.Colour;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // Unlike Tripwire, the centre is read again each tick, so the net moves with the
                // caster.
                Vector3 centre = c.Pos;
                for (int i = 0; i < 6; i++)
                {
                    // Six spokes 60° apart rotate at 20° per second of game time. They are redrawn
                    // every tick with a 0.3 s life, so they appear continuous.
                    Vector3 tip = MC_PFx.Ground(centre + Quaternion.Euler(0f, i * 60f + Time.time * 20f, 0f) * Vector3.forward * r) + Vector3.up * 0.3f;
                    MC_FxPlus.Beam(new[] { centre + Vector3.up * 0.3f, tip }, new Color(col.r, col.g, col.b, 0.3f), 0.02f, 0.3f, 0.7f);
                }
                // The net tangles: anything crossing it is slowed.
                foreach (DataHandler d in MC_AbilityKit.Near(c, centre, r, false)) Slow(d, 0.5f, 0.4f);
                // Ticks every 0.25 s while each slow lasts 0.4 s, so an enemy stays slowed while
                // inside the net. The slow lapses within 0.4 s of leaving.
                yield return new WaitForSeconds(0.25f);
            }
        }

        // ===================== Ability runner =====================
        static IEnumerator Go(MC_AbilityCtx c, string n, MC_StandPreset p)
        {
            // The primary target is picked once, from within max(6, radius + 4) m. For example,
            // Star Finger's 9 m reach searches 13 m.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(6f, c.radius + 4f));
            // A snapshot taken at the start. Cases that need a target break out when it is false,
            // and they check Alive again after each wait.
            bool alive = MC_PFx.Alive(t);
            // The aim direction is set from the target when there is one. Several cases recompute
            // it after a wind-up.
            Vector3 dir = MC_AnimeKit.AimDir(c, t);
            // The effects in Go use the preset's main Colour as their accent, not p.Accent.
            Color accent = p.Colour;
            // Matches exact canonical names. A name with no case falls through, and the coroutine
            // ends with nothing shown.
            switch (n)
            {
                // ---------------- Star Platinum ----------------
                case "Star Platinum: Star Finger":
                {
                    // The finger shoots out like a spear through a line of enemies.
                    MC_Stand st = Out(c, p, 1.3f);
                    // The source is the Stand's first fist, or a point 0.4 m above the caster when
                    // no Stand came out.
                    Vector3 from = st != null ? st.FistPos(0) : c.Pos + Vector3.up * 0.4f; // raised fist = the source
                    MC_FxPlus.Glow(from, MC_FxPlus.Hot(accent, 0.6f), 0.7f, 0.2f, true);
                    yield return new WaitForSeconds(0.18f);
                    // Re-aims after the 0.18 s wind-up, measuring from the fist rather than from
                    // the caster.
                    if (MC_PFx.Alive(t)) dir = (t.mainRig.position - from).normalized;
                    // The fist position is read again because the Stand may have moved during the
                    // wait.
                    from = st != null ? st.FistPos(0) : from;
                    Cry(c.Pos, p, "STAR FINGER!", 1.4f);
                    if (st != null) st.Punch(from + dir * c.radius, 0, 0.35f);
                    // The reach has a floor of 2 m.
                    float reach = Mathf.Max(2f, c.radius);
                    System.Collections.Generic.HashSet<DataHandler> hit = new System.Collections.Generic.HashSet<DataHandler>();
                    // the finger extends step by step through the line of enemies
                    float ext = 0.15f;
                    // The finger extends in steps of 0.15, one step per frame, covering 0.15, 0.30
                    // … 0.90 of reach. At 1.05 the loop stops. With a 9 m reach the last tip is at
                    // 8.1 m, and the 1 m search radius around it reaches 9.1 m.
                    while (ext <= 1.001f)
                    {
                        Vector3 tip = from + dir * reach * ext;
                        MC_FxPlus.Beam(new[] { from, tip }, accent, 0.16f, 0.18f, 0.7f);
                        MC_FxPlus.Beam(new[] { from, tip }, Color.white, 0.05f, 0.18f, 0.7f);
                        foreach (DataHandler d in MC_AnimeKit.Foes(c, tip, 1f))
                            if (hit.Add(d)) { MC_AnimeKit.Hurt(c, d, c.amount * 1.3f, dir * 4f, 0.6f); MC_Stand9.Impact(d.mainRig.position, dir, accent, 0.6f); }
                        yield return null;
                        ext += 0.15f;
                    }
                    // The end flash is drawn at the full reach.
                    MC_FxPlus.Glow(from + dir * reach, Color.white, 1.4f, 0.15f, true);
                    yield return new WaitForSeconds(0.45f);
                    Done(st);
                }
                break;
                // Fires one bearing at a time, alternating fists. Each bearing flies as its own
                // coroutine, so Go moves on while earlier bearings are still in flight.
                case "Star Platinum: Bearing Shot":
                {
                    // Steel bearings flicked at bullet speed, one shot per bearing.
                    MC_Stand st = Out(c, p, 1.6f);
                    // At least 1 bearing and at most 12, whatever c.count holds.
                    int shots = Mathf.Clamp(c.count, 1, 12);
                    for (int i = 0; i < shots; i++)
                    {
                        // Re-aims at the target before each bearing, measured from the caster.
                        if (MC_PFx.Alive(t)) dir = (t.mainRig.position - c.Pos).normalized;
                        // Alternates the left and right fist as the source, falling back to 0.5 m
                        // above the caster.
                        Vector3 from = st != null ? st.FistPos(i % 2) : c.Pos + Vector3.up * 0.5f;
                        if (st != null) st.Punch(from + dir * 0.6f, i % 2, 0.06f);
                        MC_FxPlus.Glow(from, Color.white, 0.6f, 0.08f, true);
                        MC_FxPlus.Streaks(from, new Color(0.9f, 0.9f, 1f), 6, 8f, 0.15f, 0.05f, 0f);
                        MC_CamShake.Shake(0.06f, 0.08f);
                        // Adds up to ±3° of random yaw so the volley spreads slightly.
                        Vector3 dd = Quaternion.AngleAxis(UnityEngine.Random.Range(-3f, 3f), Vector3.up) * dir;
                        // Each bearing is a piercing shot at 140 m/s out to c.radius. Every unit
                        // it hits also gets an extra impulse along the original aim plus 1.5
                        // upward.
                        R.StartCoroutine(Shot(c, from, dd, c.radius, 140f, 0.04f, new Color(0.85f, 0.85f, 0.95f), c.amount, true, d => { MC_UnitOps.Impulse(d, dir * 6f + Vector3.up * 1.5f); MC_FxPlus.Streaks(d.mainRig.position, Color.white, 10, 7f, 0.25f, 0.06f, 0.4f); }));
                        // The gap is 0.4 s divided by the shot count, floored at 0.06 s. Five
                        // bearings are spaced 0.08 s apart, and twelve would be 0.033 s, raised to
                        // 0.06.
                        yield return new WaitForSeconds(Mathf.Max(0.06f, 0.4f / shots));
                    }
                    yield return new WaitForSeconds(0.3f);
                    Done(st);
                }
                break;
                // Pulls foes in front toward the Stand's mouth for the duration, then hits
                // everything just ahead with one burst.
                case "Star Platinum: Inhale":
                {
                    // Star Platinum breathes in hard, pulling the enemies in front toward it.
                    MC_Stand st = Out(c, p, c.duration + 0.8f);
                    Cry(c.Pos, p, "HUUUUP!", 1.1f);
                    // The pull lasts at least 0.5 s and ends early if the caster fails the Alive
                    // check.
                    float end = Time.time + Mathf.Max(0.5f, c.duration);
                    while (Time.time < end && MC_PFx.Alive(c.data))
                    {
                        // The mouth point follows the Stand and scales with its size, 1.4 m up at
                        // size 1.
                        Vector3 mouth = st != null ? st.transform.position + Vector3.up * 1.4f * st.size : c.Pos + Vector3.up;
                        MC_FxPlus.Glow(mouth, new Color(accent.r, accent.g, accent.b, 0.5f), 0.6f, 0.1f, false);
                        for (int i = 0; i < 3; i++)
                        {
                            // Three air streaks per tick start within ±40° of the aim at 50–100 %
                            // of the reach, with random height.
                            Vector3 from = mouth + Quaternion.AngleAxis(UnityEngine.Random.Range(-40f, 40f), Vector3.up) * dir * c.radius * UnityEngine.Random.Range(0.5f, 1f) + Vector3.up * UnityEngine.Random.Range(-1f, 1f);
                            MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, mouth, 0.6f) }, new Color(0.85f, 0.95f, 1f, 0.35f), 0.03f, 0.12f, 0.7f);
                        }
                        // The pull area is a sphere centred half the reach ahead with a radius of
                        // 0.6 × reach. At a 10 m reach that is a 6 m sphere centred 5 m ahead,
                        // covering out to 11 m.
                        foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos + dir * c.radius * 0.5f, c.radius * 0.6f))
                            MC_UnitOps.Impulse(d, (mouth - d.mainRig.position).normalized * 4f);
                        // Pulse every 0.1 s, so each foe in the area gets about ten impulses per
                        // second.
                        yield return new WaitForSeconds(0.1f);
                    }
                    // The closing hit is centred 1.5 m ahead with a 3.5 m radius. It deals
                    // c.amount with a push of 9 and a lift of 2.
                    Vector3 hit = c.Pos + dir * 1.5f;
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, hit, 3.5f))
                        MC_AnimeKit.Hurt(c, d, c.amount, dir * 9f, 2f);
                    MC_Stand9.Impact(hit, dir, accent, 0.9f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(hit), 0.4f, 4f, new Color(0.85f, 0.95f, 1f), 0.4f);
                    Done(st);
                }
                break;
                // Two blows: a rising uppercut and a follow-up strike.
                case "Star Platinum: ORA Uppercut":
                {
                    // One huge rising punch through the target, launching it into the air.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.6f);
                    // Anchors the Stand in front of the target and 0.6 × size below it, so the
                    // punch drives upward.
                    if (st != null) { Vector3 tp = t.mainRig.position; st.Anchor(tp - MC_AnimeKit.Flat(tp - c.Pos) * 1.1f * st.size + Vector3.down * 0.6f * st.size, tp); }
                    MC_FxPlus.Glow(c.Pos + Vector3.up * 0.3f, accent, 1f, 0.2f, true);
                    yield return new WaitForSeconds(0.2f);
                    // The target may die during the wind-up. The Stand is dismissed before leaving
                    // so it does not linger.
                    if (!MC_PFx.Alive(t)) { Done(st); break; }
                    // Push 1.5 but lift 20, so the force goes mostly upward.
                    Hit(c, st, t, c.amount, 1.5f, 20f, 1.6f);
                    MC_Stand9.Impact(t.mainRig.position, Vector3.up, accent, 1f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.3f, 4f, accent, 0.45f);
                    MC_FxPlus.Pillar(MC_PFx.Ground(t.mainRig.position), MC_FxPlus.Hot(accent, 0.4f), 0.6f, 5f, 0.35f);
                    Cry(t.mainRig.position, p, "ORA!", 1.8f);
                    yield return new WaitForSeconds(0.35f);
                    // The follow-up lands only if the target passed the check again. It deals 60 %
                    // of c.amount with a mostly horizontal push, so 180 plus 108 in total.
                    if (MC_PFx.Alive(t)) { Hit(c, st, t, c.amount * 0.6f, 6f, 2f, 1.2f); MC_Stand9.Impact(t.mainRig.position, MC_AnimeKit.Flat(t.mainRig.position - c.Pos), accent, 0.5f); Cry(t.mainRig.position, p, "ORA!", 1.3f); }
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                // Catches fast loose bodies near the caster and throws each one back at an enemy
                // as a shot.
                case "Star Platinum: Precise Catch":
                {
                    // Incoming shots are snatched out of the air around the user
                    // and thrown back at an enemy.
                    MC_Stand st = Out(c, p, c.duration + 0.4f);
                    float end = Time.time + Mathf.Max(0.5f, c.duration);
                    // Counts catches so that successive punches alternate fists.
                    int punches = 0;
                    while (Time.time < end && MC_PFx.Alive(c.data))
                    {
                        // Scans a sphere of at least 1 m around the caster's current position
                        // every 0.05 s.
                        foreach (Collider co in Physics.OverlapSphere(c.Pos, Mathf.Max(1f, c.radius)))
                        {
                            Rigidbody rb = co.attachedRigidbody;
                            // Skips colliders with no rigidbody, bodies already inactive, and
                            // anything under a Unit, so units themselves are never caught.
                            if (rb == null || !rb.gameObject.activeSelf || rb.GetComponentInParent<Unit>() != null) continue;
                            // A squared speed of 100 means 10 m/s. Slower bodies are left alone.
                            if (rb.velocity.sqrMagnitude < 100f) continue;   // projectiles only
                            Vector3 sh = rb.position;
                            if (st != null) st.Punch(sh, (punches++) % 2, 0.08f);
                            MC_FxPlus.Glow(sh, Color.white, 1f, 0.1f, true);
                            MC_Vfx.HitStop(0.03f);
                            rb.velocity = Vector3.zero;
                            // Stops the body and deactivates it. The active check above then keeps
                            // later scans from catching it again.
                            rb.gameObject.SetActive(false);   // the piece is gone
                            // Throw it back at an enemy
                            DataHandler y = MC_AnimeKit.Target(c, Mathf.Max(8f, c.radius * 3f));
                            // The throw is a non-piercing shot from the catch point at 100 m/s,
                            // reaching 3 × radius and dealing c.amount.
                            if (MC_PFx.Alive(y)) R.StartCoroutine(Shot(c, sh, (y.mainRig.position - sh).normalized, c.radius * 3f, 100f, 0.04f, accent, c.amount, false));
                        }
                        yield return new WaitForSeconds(0.05f);
                    }
                    Done(st);
                }
                break;
                // Damage piles up during the stop and is dealt as one hit when time resumes.
                case "Star Platinum: Time Stop Rush":
                {
                    // Time stops, Star Platinum piles up a barrage, and all of
                    // it lands at once when time resumes.
                    if (!alive) break;
                    // The stop lasts c.duration when it is positive, otherwise 1.6 s, clamped to
                    // 0.8–3 s.
                    float stopTime = Mathf.Clamp(c.duration > 0f ? c.duration : 1.6f, 0.8f, 3f);
                    // At least 6 punches and at most 40. For example, 16 from Entries.
                    int rushHits = Mathf.Clamp(c.count, 6, 40);
                    MC_Banner.Show("STAR PLATINUM: THE WORLD!", accent);
                    MC_Feel.PlayBass(c.Pos);
                    MC_Stand st = Out(c, p, stopTime + 1.2f);
                    MC_FxPlus.Glow(c.Pos + Vector3.up, Color.white, 3f, 0.25f, true);
                    // A hit stop then a wait on real time. WaitForSecondsRealtime ignores
                    // Time.timeScale, so a slowed clock does not stretch this pause.
                    MC_Vfx.HitStop(0.15f);
                    yield return new WaitForSecondsRealtime(0.15f);
                    // The inverted-sphere effect and the freeze below share a radius of max(8, 2 ×
                    // radius). A 12 m reach gives 24 m.
                    MC_InvertSphere.Make(c.Pos + Vector3.up, Mathf.Max(8f, c.radius * 2f), 0.4f, 0.3f);
                    MC_CamShake.FovPunch(-10f, 0.5f);
                    MC_PostFx stopFx = MC_PostFx.Make("SPTimeStop", -85f, new Color(0.85f, 0.88f, 1f), 18f, 0.35f, new Color(0.05f, 0.08f, 0.18f), 0.15f, 0.3f, new Color(0.7f, 0.72f, 0.85f));
                    // Each foe in that radius is frozen for the stop plus 0.3 s, counted from the
                    // caster's position.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(8f, c.radius * 2f))) MC_AnimeKit.Freeze(d, stopTime + 0.3f, c.Pos);
                    yield return new WaitForSeconds(0.3f);
                    // Blinks the caster to 1.4 m short of the target on the caster's side.
                    if (MC_PFx.Alive(t)) MC_HeroKits.Blink(c, t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1.4f, accent);
                    // Fits the punches into the stop minus 0.5 s, floored at 0.025 s per punch. A
                    // 1.6 s stop with 16 punches gives 0.069 s. A 0.8 s stop with 40 punches would
                    // give 0.0075 s, raised to 0.025.
                    float gapK = Mathf.Max(0.025f, (stopTime - 0.5f) / rushHits);
                    float rushDmg = 0f;
                    MC_FistRush.Begin(c.data, 0f, rushHits * gapK + 0.2f, 9f, t);
                    // The barrage stops early if the target or caster fails the Alive check.
                    for (int i = 0; i < rushHits && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
                    {
                        Vector3 o = t.mainRig.position;
                        Vector3 fd = MC_AnimeKit.Flat(o - c.Pos);
                        if (st != null)
                        {
                            st.Anchor(o - fd * 1.2f * st.size, o);   // the barrage pistoning at the target
                            // Each fist's travel time is three punch gaps, floored at 0.08 s.
                            st.Punch(o + UnityEngine.Random.insideUnitSphere * 0.3f, i % 2, Mathf.Max(0.08f, gapK * 3f));
                        }
                        // These glows last for the whole stop, so the impact marks hang in the air
                        // until time resumes.
                        MC_FxPlus.Glow(o + UnityEngine.Random.insideUnitSphere * 0.35f, new Color(0.9f, 0.9f, 1f, 0.6f), 0.4f, stopTime, true);
                        // Damage is only added up here, not applied.
                        rushDmg += c.amount;
                        // Shouts on every third punch, at a random height above the target.
                        if (i % 3 == 0) MC_Stands.Cry(o + Vector3.up * UnityEngine.Random.Range(0.8f, 1.8f) + UnityEngine.Random.insideUnitSphere, "ORA", accent, UnityEngine.Random.Range(0.6f, 1f));
                        yield return new WaitForSeconds(gapK);
                    }
                    yield return new WaitForSeconds(0.2f);
                    MC_Banner.Show("Time resumes.", accent);
                    if (stopFx != null) stopFx.End(0.25f);
                    // If the target died during the barrage, the damage piled up is never dealt.
                    if (MC_PFx.Alive(t))
                    {
                        Vector3 at = t.mainRig.position;
                        Vector3 ad = MC_AnimeKit.Flat(at - c.Pos);
                        // The stored total lands as one hit with a heavy push. 16 punches at 25
                        // deal 400 at once.
                        MC_AnimeKit.Hurt(c, t, rushDmg, ad * 16f, 5f);
                        MC_Stand9.Impact(at, ad, accent, 1.4f);
                        MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.4f, 5f, accent, 0.5f);
                        MC_Vfx.Burst(at, MC_FxPlus.Hot(accent, 0.5f), 40, 8f, 0.4f, 0.5f, 0.3f, 0.2f);
                        Cry(at, p, "ORAAAA!", 2f);
                    }
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                // ---------------- The World ----------------
                case "The World: Vampire Drain":
                {
                    // Drains the target's blood and heals the user.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.9f);
                    // Stuns the target for 1.4 s, longer than the 1.2 s drain loop.
                    MC_HeroKits.Stun(t, 1.4f);
                    if (t.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(t.unit, new Color(0.5f, 0.05f, 0.1f), 1.4f, 0.5f, 6f, 0.2f));
                    Cry(c.Pos, p, "WRYYY!", 1.5f);
                    // drained totals the damage so the heal matches it.
                    float end = Time.time + 1.2f; float drained = 0;
                    Color blood = new Color(0.75f, 0f, 0.05f, 0.9f);
                    // Ticks every 0.1 s for 1.2 s, about 12 ticks of 10 % of c.amount each. At 120
                    // that is 12 per tick and about 144 in all. The loop stops early if either
                    // unit fails the Alive check.
                    while (Time.time < end && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                    {
                        float dd = c.amount * 0.1f;
                        MC_AnimeKit.Hurt(c, t, dd, Vector3.zero, 0);
                        drained += dd;
                        Vector3 a = t.mainRig.position + Vector3.up * 0.3f, b = c.Pos + Vector3.up * 0.4f;
                        MC_FxPlus.Beam(new[] { a, Vector3.Lerp(a, b, 0.5f) + Vector3.up * 0.4f, b }, blood, 0.08f, 0.14f, 0.7f);
                        MC_FxPlus.Streaks(a, blood, 4, 3f, 0.25f, 0.05f, 1f);
                        yield return new WaitForSeconds(0.1f);
                    }
                    // Heals the caster by the amount drained, capped at max health by Heal.
                    Heal(c.data, drained);
                    // A 5-second buff on the caster, keyed separately from this class's slow key.
                    MC_TimedBuff.For(c.data)?.Set("mc_tw_drain", 1.2f, 0.25f, 0, 5f);
                    MC_FxPlus.Glow(c.Pos + Vector3.up, blood, 2f, 0.3f, true);
                    Done(st);
                }
                break;
                case "The World: Space Ripper Stingy Eyes":
                {
                    // Two fluid jets from the eyes pierce a line.
                    Vector3 neck = c.Pos + Vector3.up * 0.7f;
                    // A sideways offset of 0.08 m each side of the aim separates the two eyes.
                    Vector3 ocul = Vector3.Cross(Vector3.up, dir) * 0.08f;
                    Color jet = new Color(0.85f, 0.95f, 1f);
                    MC_FxPlus.Glow(neck - ocul, Color.white, 0.4f, 0.2f, true);
                    MC_FxPlus.Glow(neck + ocul, Color.white, 0.4f, 0.2f, true);
                    Cry(c.Pos, p, "SPACE RIPPER STINGY EYES!", 1f);
                    yield return new WaitForSeconds(0.2f);
                    // Re-aims after the 0.2 s wind-up, measured from the eye height.
                    if (MC_PFx.Alive(t)) dir = (t.mainRig.position - neck).normalized;
                    MC_CamShake.Shake(0.1f, 0.15f);
                    // Two piercing jets at 160 m/s, each dealing 60 % of c.amount. 150 gives 90
                    // per jet, so 180 if both hit the same foe. Only this left jet carries the hit
                    // streak effect.
                    R.StartCoroutine(Shot(c, neck - ocul, dir, c.radius, 160f, 0.035f, jet, c.amount * 0.6f, true, d => MC_FxPlus.Streaks(d.mainRig.position, jet, 10, 6f, 0.25f, 0.05f, 0.5f)));
                    R.StartCoroutine(Shot(c, neck + ocul, dir, c.radius, 160f, 0.035f, jet, c.amount * 0.6f, true, null));
                }
                break;
                case "The World: MUDA Kick":
                {
                    // One spinning kick that sends the target flying.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.2f);
                    yield return new WaitForSeconds(0.15f);
                    if (!MC_PFx.Alive(t)) { Done(st); break; }
                    // Flat direction captured before Hit, which knocks the target away.
                    Vector3 bp = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                    // A push of 22 with a lift of 5 makes this the strongest launch among the
                    // single-blow cases.
                    Hit(c, st, t, c.amount, 22f, 5f, 1.5f);
                    MC_Stand9.Impact(t.mainRig.position, bp, accent, 1.1f);
                    MC_FxPlus.Shockwave(t.mainRig.position, 0.3f, 3.5f, accent, 0.35f);
                    Cry(t.mainRig.position, p, "MUDA!", 1.8f);
                    yield return new WaitForSeconds(0.45f);
                    Done(st);
                }
                break;
                case "The World: Time Stop Teleport":
                {
                    // A time stop, then suddenly behind the target for a MUDA hit.
                    if (!alive) break;
                    // Stops time, blinks the caster behind the target and only then summons the
                    // Stand for one strike.
                    MC_Banner.Show("ZA WARUDO!", accent);
                    MC_Feel.PlayBass(c.Pos);
                    MC_InvertSphere.Make(c.Pos + Vector3.up, 6f, 0.25f, 0.2f);
                    MC_PostFx stopFx = MC_PostFx.Make("TWTeleport", -85f, new Color(1f, 0.92f, 0.75f), 18f, 0.35f, new Color(0.15f, 0.1f, 0.02f), 0.15f, 0.15f, new Color(0.8f, 0.75f, 0.6f));
                    // Freezes foes within max(6, radius) m for 0.8 s, long enough to cover the
                    // 0.65 s of waits before the strike.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(6, c.radius))) MC_AnimeKit.Freeze(d, 0.8f, c.Pos);
                    yield return new WaitForSeconds(0.35f);
                    // Beside with true puts the caster 1.3 m behind the target, as the inline
                    // comment says.
                    if (MC_PFx.Alive(t)) MC_HeroKits.Blink(c, MC_HeroKits.Beside(c, t, 1.3f, true), accent); // behind it
                    yield return new WaitForSeconds(0.3f);
                    if (stopFx != null) stopFx.End(0.2f);
                    // The Stand is summoned after the blink, so it appears at the caster's new
                    // position.
                    MC_Stand st = Out(c, p, 1f);
                    yield return new WaitForSeconds(0.1f);
                    if (MC_PFx.Alive(t))
                    {
                        Hit(c, st, t, c.amount, 8f, 1.5f, 1.3f);
                        MC_Stand9.Impact(t.mainRig.position, MC_AnimeKit.Flat(t.mainRig.position - c.Pos), accent, 0.8f);
                        Cry(c.Pos, p, "MUDA!", 1.4f);
                    }
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                // ---------------- Crazy Diamond ----------------
                case "Crazy Diamond: Restore Ally":
                {
                    // Fixes the most hurt ally nearby, never its own user.
                    DataHandler ally = HurtAlly(c, c.radius, true);
                    // With no hurt ally found, the case ends without summoning a Stand.
                    if (ally == null) break;
                    MC_Stand st = Out(c, p, 1.4f);
                    // Anchors the Stand 1 m short of the ally on the caster's side and punches
                    // into it.
                    if (st != null) { st.Anchor(ally.mainRig.position - MC_AnimeKit.Flat(ally.mainRig.position - c.Pos), ally.mainRig.position); st.Punch(ally.mainRig.position, 0, 0.15f); }
                    yield return new WaitForSeconds(0.15f);
                    // Heals the ally by c.amount, capped at its max health. 300 by default.
                    Heal(ally, c.amount);
                    MC_FxPlus.Glow(ally.mainRig.position, new Color(0.5f, 1f, 0.85f), 2.5f, 0.4f, true);
                    MC_FxPlus.Streaks(ally.mainRig.position, new Color(1f, 0.6f, 0.85f), 16, 4f, 0.4f, 0.06f, 0.3f);
                    Cry(ally.mainRig.position, p, "DORA!", 1.3f);
                    yield return new WaitForSeconds(0.6f);
                    Done(st);
                }
                break;
                case "Crazy Diamond: Shard Homing":
                {
                    // Shattered ground shards fly back home through the target.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.6f);
                    // The shattered spot is the ground 1.5 m ahead of the caster along the aim.
                    Vector3 gd = MC_PFx.Ground(c.Pos + dir * 1.5f);
                    if (st != null) st.Punch(gd, 1, 0.12f);
                    MC_FxPlus.Shockwave(gd, 0.2f, 2f, new Color(0.55f, 0.5f, 0.45f), 0.4f);
                    yield return new WaitForSeconds(0.2f);
                    // At least 1 shard and at most 20.
                    int sh = Mathf.Clamp(c.count, 1, 20);
                    for (int i = 0; i < sh && MC_PFx.Alive(t); i++)
                    {
                        // Each shard starts at a random point within 1.2 m of the shattered
                        // ground, raised 0.3 m.
                        Vector3 shard = gd + UnityEngine.Random.insideUnitSphere * 1.2f + Vector3.up * 0.3f;
                        // Each shard is a non-piercing shot aimed at the target's position at
                        // launch, with a reach of the distance plus 1 m and a speed of 35 m/s.
                        R.StartCoroutine(Shot(c, shard, (t.mainRig.position - shard).normalized, (t.mainRig.position - shard).magnitude + 1f, 35f, 0.06f, new Color(0.6f, 0.55f, 0.5f), c.amount, false));
                        // Eight shards leave 0.04 s apart, 0.32 s in all. The loop stops if the
                        // target fails the Alive check.
                        yield return new WaitForSeconds(0.04f);
                    }
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Crazy Diamond: Rubble Seal":
                {
                    // The rubble around the target is restored, sealing it in stone.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.2f);
                    yield return new WaitForSeconds(0.1f);
                    // The seal is placed where the target stood at this moment, even if it is
                    // moved later.
                    Vector3 rubble = t.mainRig.position;
                    MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
                    // The stun lasts at least 0.5 s even when c.duration is shorter.
                    MC_HeroKits.Stun(t, Mathf.Max(0.5f, c.duration));
                    // Eight stone pillars 45° apart at 0.7 m from the target. They are drawn for
                    // c.duration, with no floor on that time.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 chunk = MC_PFx.Ground(rubble) + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * 0.7f;
                        MC_FxPlus.Beam(new[] { chunk, chunk + Vector3.up * 1.6f }, new Color(0.5f, 0.46f, 0.42f), 0.25f, c.duration, 0.7f);
                    }
                    Cry(rubble, p, "DORARA!", 1.3f);
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Crazy Diamond: DORA Fury":
                {
                    // A faster, furious barrage that ends in a crushing blow.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 2.4f);
                    // A rush buff on the caster for 1.8 s during the barrage.
                    MC_TimedBuff.For(c.data)?.Set("mc_rush", 0.05f, 0, 0.30f, 1.8f);
                    // At least 4 punches and at most 40, 0.035 s apart. Barrage's own 1.5×
                    // finisher comes first.
                    yield return Barrage(c, st, t, p, Mathf.Clamp(c.count, 4, 40), c.amount, 0.035f);
                    if (MC_PFx.Alive(t))
                    {
                        // An extra blow of 4 × c.amount on top of Barrage's finisher. At 22 per
                        // punch that is 88.
                        MC_Stand9.Hit(c, st, t, c.amount * 4f, 12f, 3f, 1.6f);
                        MC_Banner.Show("DORARARA!", accent);
                    }
                    yield return new WaitForSeconds(0.3f);
                    Done(st);
                }
                break;
                case "Crazy Diamond: Rebuild Wall":
                {
                    // A stone wall is restored in front of the user for a few seconds.
                    MC_Stand st = Out(c, p, 1f);
                    // The wall stands 2 m ahead along the aim.
                    Vector3 at = MC_PFx.Ground(c.Pos + dir * 2f);
                    float width = Mathf.Max(1f, c.radius);
                    // A cube primitive comes with a BoxCollider, so the wall physically blocks
                    // bodies that hit it.
                    GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    wall.name = "MC_CDWall";
                    wall.transform.position = at + Vector3.up * 1f;
                    wall.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    // The wall is width wide, 2 m tall and 0.35 m thick, turned to face the aim
                    // direction.
                    wall.transform.localScale = new Vector3(width, 2f, 0.35f);
                    wall.GetComponent<Renderer>().material = new Material(Shader.Find("Standard")) { color = new Color(0.55f, 0.5f, 0.46f) };
                    MC_FxPlus.Shockwave(at, 0.2f, width, new Color(1f, 0.6f, 0.85f), 0.4f);
                    // Unity destroys the wall after the delay (at least 0.5 s), independently of
                    // this coroutine, which has already ended by then.
                    UnityEngine.Object.Destroy(wall, Mathf.Max(0.5f, c.duration));
                    yield return new WaitForSeconds(0.5f);
                    Done(st);
                }
                break;
                // ---------------- Gold Experience ----------------
                case "Gold Experience: Life Giver":
                {
                    // Vines burst up around the target and hold it.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1f);
                    Vector3 root = MC_PFx.Ground(t.mainRig.position);
                    // Every foe within max(1, radius) of the ground under the target is hurt with
                    // a small lift and stunned for at least 0.5 s.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, root, Mathf.Max(1, c.radius)))
                    { MC_AnimeKit.Hurt(c, d, c.amount, Vector3.up, 0.5f); MC_HeroKits.Stun(d, Mathf.Max(0.5f, c.duration)); }
                    for (int i = 0; i < 10; i++)
                    {
                        // A random direction at a random distance between 0.3 m and the radius.
                        // Flattening y on the next line keeps each vine's base on the ground
                        // plane.
                        Vector3 vine = root + UnityEngine.Random.insideUnitSphere.normalized * UnityEngine.Random.Range(0.3f, c.radius);
                        vine.y = root.y;
                        // Each vine is a three-point bent beam about 1.6 m tall, drawn for
                        // c.duration.
                        MC_FxPlus.Beam(new[] { vine, vine + Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 0.3f, vine + Vector3.up * 1.6f + UnityEngine.Random.insideUnitSphere * 0.5f }, new Color(0.3f, 0.75f, 0.3f), 0.08f, c.duration, 0.7f);
                    }
                    Cry(root, p, "MUDA!", 1.3f);
                    yield return new WaitForSeconds(0.5f);
                    Done(st);
                }
                break;
                case "Gold Experience: Sense Overload":
                {
                    // A hit that floods the target with life energy and slows it.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1);
                    yield return new WaitForSeconds(0.1f);
                    // A light push with no lift. The slow below is the main effect.
                    MC_Stand9.Hit(c, st, t, c.amount, 2f, 0f, 1f);
                    // A speed multiplier of 0.35 for at least 0.5 s, using the shared slow key.
                    MC_Stand9.Slow(t, 0.35f, Mathf.Max(0.5f, c.duration));
                    Vector3 sp = t.mainRig.position;
                    MC_FxPlus.Streaks(sp, new Color(1f, 0.95f, 0.5f), 24, 6f, 0.5f, 0.06f, 0f);
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Gold Experience: Tree Burst":
                {
                    // A tree erupts under the target and throws it.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1);
                    // The root is taken before the 0.25 s wait, so a target that moves away can
                    // leave the 1.6 m blast area.
                    Vector3 root = MC_PFx.Ground(t.mainRig.position);
                    yield return new WaitForSeconds(0.25f);
                    MC_FxPlus.Beam(new[] { root, root + Vector3.up * 4f }, new Color(0.45f, 0.3f, 0.15f), 0.45f, 2f, 0.7f);
                    MC_FxPlus.Glow(root + Vector3.up * 4f, new Color(0.3f, 0.8f, 0.3f), 3f, 2f, false);
                    // Foes within 1.6 m of the root take c.amount with a lift of 16.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, root, 1.6f)) MC_AnimeKit.Hurt(c, d, c.amount, Vector3.up, 16f);
                    MC_CamShake.Shake(0.25f, 0.3f);
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Gold Experience: Self Repair":
                {
                    // Turns part of the world into flesh to patch the user.
                    MC_Stand st = Out(c, p, 1.2f);
                    // Heals the caster by c.amount, capped at max health. No target is needed.
                    Heal(c.data, c.amount);
                    MC_FxPlus.Glow(c.Pos, new Color(1f, 0.9f, 0.4f), 2.5f, 0.5f, true);
                    MC_FxPlus.Streaks(c.Pos, new Color(0.4f, 0.9f, 0.4f), 18, 3f, 0.6f, 0.06f, 0.5f);
                    yield return new WaitForSeconds(0.8f);
                    Done(st);
                }
                break;
                case "Gold Experience: Reflecting Life":
                {
                    // Attackers take part of the damage back for a while.
                    MC_Stand st = Out(c, p, 1f);
                    // The percentage stored in the radius slot is clamped to 0–100 and turned into
                    // a fraction. 40 becomes 0.4.
                    MC_Stand9Reflect.For(c, Mathf.Clamp(c.radius, 0f, 100f) / 100f, Mathf.Max(0.5f, c.duration), accent);
                    MC_FxPlus.Glow(c.Pos, new Color(0.4f, 0.9f, 0.4f), 2f, 0.4f, true);
                    yield return new WaitForSeconds(0.6f);
                    Done(st);
                }
                break;
                // ---------------- King Crimson ----------------
                case "King Crimson: Epitaph":
                {
                    // Epitaph reads the future: incoming hits are dodged for a
                    // while and the enemies' next moves show as ghosts.
                    float et = Mathf.Max(0.5f, c.duration);
                    // Starts the dodge window first, so it covers the caster even during the
                    // banner and summon.
                    MC_Stand9Reflect.Dodge(c, et, accent);
                    MC_Banner.Show("EPITAPH", accent);
                    MC_Stand st = Out(c, p, 1.2f);
                    // Glows at the Stand's head height, which scales with its size, or 1.6 m above
                    // the caster.
                    MC_FxPlus.Glow(st != null ? st.transform.position + Vector3.up * 1.7f * st.size : c.Pos + Vector3.up * 1.6f,
                                    MC_FxPlus.Hot(accent, 0.5f), 1.2f, 0.4f, true);
                    MC_FxPlus.Glow(c.Pos + Vector3.up * 0.8f, Color.white, 1.5f, 0.3f, true);
                    MC_PostFx epi = MC_PostFx.Make("Epitaph", -30f, new Color(1f, 0.75f, 0.8f), 12f, 0.35f, new Color(0.15f, 0f, 0.03f), 0.2f, 0.2f, null);
                    Color gc = new Color(accent.r, accent.g, accent.b, 0.35f);
                    // For each foe within max(8, radius) m, a ghost is shown 1.2 m toward the
                    // caster to suggest its next step. Foes without a unit are skipped.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(8, c.radius)))
                        if (d.unit != null) { Vector3 ahead = MC_AnimeKit.Flat(c.Pos - d.mainRig.position) * 1.2f; MC_FxPlus.GhostUnit(d.unit, ahead, gc, Mathf.Min(1.2f, et)); }
                    // The visuals last at most 1.2 s even when the dodge lasts longer.
                    yield return new WaitForSeconds(Mathf.Min(1.2f, et));
                    if (epi != null) epi.End(0.3f);
                    Done(st);
                }
                break;
                case "King Crimson: Chop Through":
                {
                    // A clean hand-chop straight through the target.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.2f);
                    MC_FxPlus.Glow(st != null ? st.FistPos(0) : c.Pos + Vector3.up, MC_FxPlus.Hot(accent, 0.5f), 0.7f, 0.18f, true);
                    yield return new WaitForSeconds(0.18f);
                    // Rechecks after the wind-up and dismisses the Stand before leaving.
                    if (!MC_PFx.Alive(t)) { Done(st); break; }
                    Vector3 at = t.mainRig.position;
                    Vector3 fd = MC_AnimeKit.Flat(at - c.Pos);
                    // A push of 3 with no lift, then a 0.5 s stun.
                    MC_Stand9.Hit(c, st, t, c.amount, 3f, 0f, 1.5f);
                    MC_HeroKits.Stun(t, 0.5f);
                    // The cut line starts 0.6 m before the target and leaves 1.4 m past it, along
                    // the caster-to-target direction.
                    Vector3 entry = at - fd * 0.6f, exit = at + fd * 1.4f;
                    MC_FxPlus.Beam(new[] { entry, exit }, accent, 0.2f, 0.3f, 0.7f);
                    MC_FxPlus.Beam(new[] { entry, exit }, Color.white, 0.06f, 0.2f, 0.7f);
                    MC_SeriesLook.Blood(exit, 1.6f);
                    MC_SeriesLook.Blood(at, 1f);
                    MC_HeroFx.ImpactFrame(at, accent, 1.2f);
                    MC_Stand9.Impact(exit, fd, accent, 1f);
                    yield return new WaitForSeconds(0.5f);
                    Done(st);
                }
                break;
                case "King Crimson: Blood Blind":
                {
                    // Flicks drops of blood into the target's eyes, blinding it.
                    if (!alive) break;
                    Color blood = new Color(0.65f, 0f, 0.05f);
                    Vector3 from = c.Pos + Vector3.up * 0.6f;
                    // Aims at a point 0.5 m above the target's rig.
                    Vector3 aim = (t.mainRig.position + Vector3.up * 0.5f - from).normalized;
                    MC_SeriesLook.Blood(from, 0.6f);
                    // The drops reach 1.5 m past the target.
                    float reach = (t.mainRig.position - from).magnitude + 1.5f;
                    for (int i = 0; i < 5; i++)
                    {
                        // Each drop is jittered up to ±5° in yaw and ±3° in pitch, so some may
                        // miss.
                        Vector3 drop = Quaternion.AngleAxis(UnityEngine.Random.Range(-5f, 5f), Vector3.up) * Quaternion.AngleAxis(UnityEngine.Random.Range(-3f, 3f), Vector3.Cross(aim, Vector3.up)) * aim;
                        // Five non-piercing drops, each dealing a fifth of c.amount, so 30 in all
                        // when every drop hits. Each drop that hits stuns, tints and labels the
                        // unit it strikes, so several hits restart the effects on the same target.
                        R.StartCoroutine(Shot(c, from, drop, reach, 45f, 0.04f, blood, c.amount / 5f, false, d =>
                        {
                            MC_HeroKits.Stun(d, Mathf.Max(0.5f, c.duration));
                            MC_SeriesLook.Blood(d.mainRig.position + Vector3.up * 0.4f, 0.6f);
                            if (d.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(d.unit, blood, Mathf.Max(0.5f, c.duration), 0.35f, 0f, 0.4f));
                            MC_Stands.Cry(d.mainRig.position + Vector3.up * 1.6f, "BLINDED", blood, 0.8f);
                        }));
                        yield return new WaitForSeconds(0.03f);
                    }
                }
                break;
                case "King Crimson: Erased Ambush":
                {
                    // Time is erased, the user steps behind the target, and
                    // strikes as time snaps back.
                    if (!alive) break;
                    // The erased stretch lasts 0.9 s. It is split into 0.25 s before the step
                    // behind the target and 0.65 s after it.
                    float erase = 0.9f;
                    MC_Banner.Show("KING CRIMSON!", accent);
                    MC_Feel.PlayBass(c.Pos);
                    MC_PostFx era = MC_PostFx.Make("Erase", -35f, new Color(0.72f, 0.55f, 0.62f), 22f, 0.5f, new Color(0.05f, 0f, 0.02f), 0.25f, 0.2f, new Color(0.75f, 0.35f, 0.4f));
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(8, c.radius)))
                    {
                        // Foes within max(8, radius) m are erased for 1.2 s, 0.3 s longer than the
                        // erased stretch, and show a ghost in place.
                        MC_TimeStop.Erase(d, erase + 0.3f);
                        if (d.unit != null) MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(accent.r, accent.g, accent.b, 0.3f), erase);
                    }
                    yield return new WaitForSeconds(0.25f);
                    // Steps into place behind its mark.
                    if (MC_PFx.Alive(t)) MC_HeroKits.Blink(c, MC_HeroKits.Beside(c, t, 1.2f, true), accent);
                    // Waits out the rest of the erased stretch.
                    yield return new WaitForSeconds(erase - 0.25f);
                    MC_CrackOverlay crack = MC_CrackOverlay.Make(accent, 0.25f);
                    // The crack overlay is shattered 0.18 s later by a delayed callback. The null
                    // check covers an overlay that is already gone.
                    MC_PQ.Later(0.18f, () => { if (crack != null) crack.Shatter(); });
                    if (era != null) era.End(0.15f);
                    // The Stand is summoned only after time returns, at the caster's new spot
                    // behind the target.
                    MC_Stand st = Out(c, p, 1f);
                    yield return new WaitForSeconds(0.08f);
                    if (MC_PFx.Alive(t))
                    {
                        Vector3 pt = t.mainRig.position;
                        MC_Stand9.Hit(c, st, t, c.amount, 7f, 1f, 1.5f);
                        MC_SeriesLook.Blood(pt, 1.3f);
                        MC_HeroFx.ImpactFrame(pt, accent, 1f);
                        MC_Stand9.Impact(pt, MC_AnimeKit.Flat(pt - c.Pos), accent, 1.1f);
                        Cry(c.Pos, p, "Only I may live in the time that remains!", 0.8f);
                    }
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                // ---------------- Killer Queen ----------------
                case "Killer Queen: Sheer Heart Attack":
                    // A small tank rolls after the hottest enemy and blows up on touch.
                    R.StartCoroutine(SheerHeart(c, p));
                    // Go does not wait for the tank. It shouts and ends while SheerHeart runs on
                    // by itself.
                    Cry(c.Pos, p, "SHEER HEART ATTACK!", 1f);
                    break;
                case "Killer Queen: Stray Cat Bubbles":
                {
                    // Invisible air bubbles drift at the enemies and pop as bombs.
                    int cats = Mathf.Clamp(c.count, 1, 12);
                    for (int i = 0; i < cats; i++)
                    {
                        // Target is called for each bubble, so several bubbles may chase the same
                        // foe.
                        DataHandler f = MC_AnimeKit.Target(c, c.radius);
                        // Stops launching bubbles as soon as no foe is in range.
                        if (f == null) break;
                        R.StartCoroutine(Bubble(c, f));
                        // Bubbles leave 0.25 s apart and each flies on its own.
                        yield return new WaitForSeconds(0.25f);
                    }
                }
                break;
                case "Killer Queen: Coin Bomb":
                {
                    // A coin turned into a bomb arcs to the target and explodes.
                    if (!alive) break;
                    // The landing point is where the target stood at the throw. The bomb does not
                    // track it.
                    Vector3 from = c.Pos + Vector3.up * 0.5f, to = t.mainRig.position;
                    float cf = 0f;
                    // cf grows by deltaTime / 0.4, so the flight takes about 0.4 s. The arc height
                    // is 1.5 × sin(π·cf), peaking mid-flight, and Vector3.Lerp clamps cf if it
                    // passes 1.
                    while (cf < 1f) { cf += Time.deltaTime / 0.4f; MC_FxPlus.Glow(Vector3.Lerp(from, to, cf) + Vector3.up * Mathf.Sin(cf * Mathf.PI) * 1.5f, new Color(1f, 0.85f, 0.3f), 0.3f, 0.05f, false); yield return null; }
                    Cry(to, p, "*click*", 1f);
                    // Explodes at the landing point with c.amount over max(1, radius) m.
                    MC_AnimeKit.Explode(c, to, c.amount, Mathf.Max(1, c.radius), 600f);
                }
                break;
                case "Killer Queen: Contact Detonation":
                {
                    // A punch, then the target itself detonates.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.2f);
                    yield return new WaitForSeconds(0.1f);
                    // The punch deals 30 % of c.amount.
                    MC_Stand9.Hit(c, st, t, c.amount * 0.3f, 1f, 0, 0.8f);
                    yield return new WaitForSeconds(0.3f);
                    // After 0.3 s, if the target passes the check again, it explodes for 70 % over
                    // 2 m. At 170 that is 51 + 119 = 170 for the target, and the blast can also
                    // hit others nearby.
                    if (MC_PFx.Alive(t)) { Cry(t.mainRig.position, p, "*click*", 1f); MC_AnimeKit.Explode(c, t.mainRig.position, c.amount * 0.7f, 2f, 600f); }
                    yield return new WaitForSeconds(0.3f);
                    Done(st);
                }
                break;
                // ---------------- Magician's Red ----------------
                case "Magician's Red: Red Bind":
                {
                    // Ropes of fire wind round the target, holding and burning it.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1);
                    // The hold lasts at least 0.5 s.
                    float held = Mathf.Max(0.5f, c.duration);
                    MC_HeroKits.Stun(t, held);
                    // The burn outlasts the stun by 1 s.
                    MC_AnimeKit.Burn(c, t, c.amount, held + 1f);
                    float endRope = Time.time + held;
                    while (Time.time < endRope && MC_PFx.Alive(t))
                    {
                        Vector3 a = t.mainRig.position;
                        // Three flame points orbit the target at 6 rad/s, 2.1 rad apart and
                        // stacked 0.4 m apart in height.
                        for (int i = 0; i < 3; i++) { float aa = Time.time * 6f + i * 2.1f; MC_FxPlus.Glow(a + new Vector3(Mathf.Cos(aa), (i - 1) * 0.4f, Mathf.Sin(aa)) * 0.6f, accent, 0.5f, 0.08f, false); }
                        yield return new WaitForSeconds(0.05f);
                    }
                    Done(st);
                }
                break;
                case "Magician's Red: Crossfire Special":
                {
                    // A fan of flaming ankhs that home in on the enemies.
                    MC_Stand st = Out(c, p, 1.4f);
                    // At least 1 ankh and at most 12.
                    int cxn = Mathf.Clamp(c.count, 1, 12);
                    for (int i = 0; i < cxn; i++)
                    {
                        // Each ankh picks its own target. The loop stops when none is left.
                        DataHandler f = MC_AnimeKit.Target(c, c.radius);
                        if (f == null) break;
                        Vector3 at = c.Pos + Vector3.up * 1.2f;
                        // Spreads the ankhs evenly from -40° to 40° around the aim. Six ankhs
                        // start at -40, -24, -8, 8, 24 and 40 degrees, and a single ankh flies
                        // straight.
                        Vector3 dd = Quaternion.AngleAxis(Mathf.Lerp(-40f, 40f, cxn > 1 ? (float)i / (cxn - 1) : 0.5f), Vector3.up) * dir;
                        R.StartCoroutine(Ankh(c, at, dd, f, accent));
                        yield return new WaitForSeconds(0.06f);
                    }
                    Cry(c.Pos, p, "CROSSFIRE HURRICANE SPECIAL!", 1f);
                    yield return new WaitForSeconds(0.6f);
                    Done(st);
                }
                break;
                case "Magician's Red: Flame Pillar":
                {
                    // The ground glows, then a column of fire roars up and sets everything inside burning.
                    if (!alive) break;
                    Vector3 root = MC_PFx.Ground(t.mainRig.position);
                    // The warning ring spans c.radius. The fire comes 0.3 s later.
                    MC_FxPlus.Shockwave(root, 0.2f, c.radius, accent, 0.4f);
                    yield return new WaitForSeconds(0.3f);
                    // The pillar is at least 0.5 m wide or half the radius, and 5 m tall.
                    MC_FxPlus.Beam(new[] { root, root + Vector3.up * 5f }, accent, Mathf.Max(0.5f, c.radius * 0.5f), 0.6f, 0.4f);
                    // Every foe within max(1, radius) m of the ground under the target takes
                    // c.amount with a lift of 4, plus a burn of 15 % for c.duration.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, root, Mathf.Max(1f, c.radius)))
                    { MC_AnimeKit.Hurt(c, f, c.amount, Vector3.up, 4); MC_AnimeKit.Burn(c, f, c.amount * 0.15f, c.duration); }
                }
                break;
                case "Magician's Red: Life Detector":
                {
                    // Flames sense every enemy nearby; the user hits harder for a while.
                    MC_TimedBuff.For(c.data)?.Set("mc_stand9_detect", 1f, Mathf.Max(0, c.radius) / 100f, 0f, Mathf.Max(0.5f, c.duration));
                    // Marks foes within a fixed 20 m with 1.2 s glows, whatever the radius slot
                    // holds.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 20f)) MC_FxPlus.Glow(f.mainRig.position + Vector3.up * 1.4f, accent, 0.5f, 1.2f, false);
                    MC_FxPlus.Glow(c.Pos, accent, 1.5f, 0.3f, true);
                    // Ends the coroutine directly. No Stand is summoned for this ability.
                    yield break;
                }
                case "Magician's Red: Red Fists":
                {
                    // A fast flurry of burning punches, each one burning too.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.6f);
                    // At least 1 punch and at most 30, 0.06 s apart.
                    int fn = Mathf.Clamp(c.count, 1, 30);
                    for (int i = 0; i < fn && MC_PFx.Alive(t); i++)
                    {
                        MC_Stand9.Hit(c, st, t, c.amount, 0.5f, 0, 0.4f);
                        // Each punch also adds a fixed burn of 5 for 1 s. With 10 punches at 25
                        // that is 250 direct damage plus the burns.
                        MC_AnimeKit.Burn(c, t, 5f, 1f);
                        yield return new WaitForSeconds(0.06f);
                    }
                    Done(st);
                }
                break;
                // ---------------- Hierophant Green ----------------
                case "Hierophant Green: 20m Emerald Splash":
                    // A ring of emerald tripwires; anyone stepping in gets an Emerald Splash.
                    R.StartCoroutine(Tripwire(c, p));
                    // Like Sheer Heart Attack, Go only starts the tripwire coroutine, shouts and
                    // ends.
                    Cry(c.Pos, p, "20 METRE EMERALD SPLASH!", 1f);
                    break;
                case "Hierophant Green: Possession":
                {
                    // A green thread slips into the target: it is hurt and stunned.
                    if (!alive) break;
                    Vector3 from = c.Pos + Vector3.up * 0.5f, to = t.mainRig.position;
                    // The thread is drawn as a three-point arc bowing 1 m above the midpoint.
                    MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, to, 0.5f) + Vector3.up, to }, accent, 0.12f, 0.4f, 0.7f);
                    yield return new WaitForSeconds(0.2f);
                    // No Stand was summoned in this case, so leaving after a failed recheck needs
                    // no Done.
                    if (!MC_PFx.Alive(t)) break;
                    MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
                    MC_HeroKits.Stun(t, Mathf.Max(0.5f, c.duration));
                    MC_FxPlus.Glow(t.mainRig.position, accent, 2f, Mathf.Max(0.5f, c.duration), false);
                }
                break;
                case "Hierophant Green: Tentacle Lash":
                {
                    // Two green ribbons whip across the enemies in front.
                    MC_Stand st = Out(c, p, 1);
                    Vector3 o = c.Pos + Vector3.up * 0.6f;
                    // Perpendicular to the aim in the horizontal plane. It sets the ribbons'
                    // sideways bulge and the push direction.
                    Vector3 across = Vector3.Cross(Vector3.up, dir);
                    // s takes -1 and then +1, drawing two mirrored ribbons.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3[] seg = new Vector3[6];
                        // Six points run from the caster out to the radius. Each ribbon bulges up
                        // to 1.5 m sideways at its middle, following sin(π·tt).
                        for (int i = 0; i < 6; i++) { float tt = i / 5f; seg[i] = o + dir * c.radius * tt + across * (s) * Mathf.Sin(tt * Mathf.PI) * 1.5f; }
                        MC_FxPlus.Beam(seg, accent, 0.15f, 0.3f, 0.7f);
                    }
                    // Hits the same half-reach sphere as Inhale. Every foe is pushed toward the
                    // +across side, whichever ribbon it is under.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos + dir * c.radius * 0.5f, c.radius * 0.6f))
                        MC_AnimeKit.Hurt(c, d, c.amount, across * 4f, 1f);
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Hierophant Green: Barrier Net":
                    // A standing net round the user slows everything inside.
                    R.StartCoroutine(Net(c, p));
                    break;
                // ---------------- Silver Chariot ----------------
                case "Silver Chariot: Armour Off":
                {
                    // Sheds the armour: faster, with afterimages, but more fragile.
                    float ed = Mathf.Max(0.5f, c.duration);
                    // A timed buff for at least 0.5 s. Its third value of -0.30 is the one the
                    // parry buff sets to 0.7.
                    MC_TimedBuff.For(c.data)?.Set("mc_stand9_armour", 1.6f, 0.30f, -0.30f, ed);
                    MC_Banner.Show("ARMOUR OFF!", accent);
                    float end = Time.time + ed;
                    // The afterimage loop runs for the same time and stops early if the caster
                    // fails the Alive check.
                    while (Time.time < end)
                    {
                        if (!MC_PFx.Alive(c.data)) break;
                        // An afterimage every 0.12 s at a random point within 0.6 m of the caster.
                        MC_Stands.Ghost(c.Pos + Vector3.up * 0.3f + UnityEngine.Random.insideUnitSphere * 0.6f,
                                         Quaternion.identity, new Color(accent.r, accent.g, accent.b, 0.4f), 0.3f, 0.25f);
                        yield return new WaitForSeconds(0.12f);
                    }
                }
                break;
                case "Silver Chariot: Rapier Launch":
                {
                    // The rapier blade is fired like a bullet.
                    MC_Stand st = Out(c, p, 0.8f);
                    Vector3 fp = c.Pos + Vector3.up * 0.6f;
                    if (st != null) st.Punch(fp + dir, 1, 0.1f);
                    // A single non-piercing shot at 70 m/s out to c.radius, dealing c.amount.
                    R.StartCoroutine(Shot(c, fp, dir, c.radius, 70f, 0.06f, new Color(0.9f, 0.92f, 1f), c.amount, false));
                    Cry(c.Pos, p, "HORA!", 1.3f);
                    yield return new WaitForSeconds(0.5f);
                    Done(st);
                }
                break;
                case "Silver Chariot: Sword Parry":
                {
                    // A spinning wall of steel: shots are knocked back and melee
                    // swings parried for a while.
                    MC_Stand st = Out(c, p, c.duration + 0.3f);
                    // The parry buff and the MC_TeacherLink window both last at least 0.5 s.
                    MC_TimedBuff.For(c.data)?.Set("mc_stand9_parry", 1.0f, 0, 0.7f, Mathf.Max(0.5f, c.duration));
                    MC_TeacherLink.Open(c.data, Mathf.Max(0.5f, c.duration));
                    // Remembers each body already turned back, so that one body is reversed only
                    // once per cast.
                    HashSet<Rigidbody> knocked = new HashSet<Rigidbody>();
                    float end = Time.time + Mathf.Max(0.5f, c.duration);
                    while (Time.time < end && MC_PFx.Alive(c.data))
                    {
                        float swing = Time.time * 25f;
                        Vector3 fo = c.Pos + Vector3.up * 0.5f;
                        // The blade sweeps round at 25 rad/s. Its length is 0.6 × max(1, radius).
                        Vector3 off = new Vector3(Mathf.Cos(swing), 0.2f, Mathf.Sin(swing)) * Mathf.Max(1f, c.radius) * 0.6f;
                        MC_FxPlus.Beam(new[] { fo, fo + off }, new Color(0.9f, 0.92f, 1f, 0.6f), 0.04f, 0.06f, 0.7f);
                        // knock fast loose projectiles back
                        foreach (Collider co in Physics.OverlapSphere(c.Pos, Mathf.Max(1f, c.radius)))
                        {
                            Rigidbody rb = co.attachedRigidbody;
                            // Unlike Precise Catch, there is no check that the body is active.
                            if (rb == null || rb.GetComponentInParent<Unit>() != null) continue;
                            // Only bodies faster than 10 m/s are turned back, once each, at 60% of
                            // their speed.
                            if (rb.velocity.sqrMagnitude > 100f && knocked.Add(rb)) { rb.velocity = -rb.velocity * 0.6f; MC_FxPlus.Glow(rb.position, Color.white, 0.6f, 0.06f, true); }
                        }
                        // Scans every 0.04 s until the window ends or the caster fails the Alive
                        // check.
                        yield return new WaitForSeconds(0.04f);
                    }
                    Done(st);
                }
                break;
                case "Silver Chariot: Hundred Thrusts":
                {
                    // A blur of rapier thrusts stabbing a cone in front again and again.
                    MC_Stand st = Out(c, p, 1.8f);
                    // At least 1 thrust and at most 60, 0.04 s apart. 16 thrusts take about 0.64
                    // s.
                    int hn = Mathf.Clamp(c.count, 1, 60);
                    for (int i = 0; i < hn; i++)
                    {
                        // a cone of thrusts in front of it
                        Vector3 off = Quaternion.AngleAxis(UnityEngine.Random.Range(-30f, 30f), Vector3.up) * dir;
                        Vector3 at = c.Pos + Vector3.up * UnityEngine.Random.Range(0.2f, 0.9f);
                        MC_FxPlus.Beam(new[] { at, at + off * c.radius }, new Color(0.9f, 0.92f, 1f, 0.7f), 0.03f, 0.06f, 0.7f);
                        // The broad sphere collects candidates. The segment test below keeps only
                        // foes within 0.6 m of this thrust's line, so one thrust can hit several
                        // foes or none.
                        foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos + dir * c.radius * 0.5f, c.radius * 0.6f))
                            if (MC_AnimeKit.SegDist(d.mainRig.position, at, at + off * c.radius) < 0.6f)
                                MC_AnimeKit.Hurt(c, d, c.amount, off * 0.3f, 0);
                        // Every fourth thrust shouts the preset's own cry.
                        if (i % 4 == 0) MC_Stands.Cry(c.Pos + dir * 2f + Vector3.up * UnityEngine.Random.Range(1f, 2f), p.Cry, accent, 0.8f);
                        yield return new WaitForSeconds(0.04f);
                    }
                    Done(st);
                }
                break;
                // ---------------- Sticky Fingers ----------------
                case "Sticky Fingers: Zipper Escape":
                {
                    // Unzips the ground and comes up beside the nearest enemy with a hit.
                    DataHandler foe = MC_AnimeKit.Target(c, c.radius);
                    // With no foe in range, nothing happens and no Stand comes out.
                    if (foe == null) break;
                    Vector3 gp = MC_PFx.Ground(c.Pos);
                    // The zipper cut runs along the caster's forward axis, one forward step each
                    // way on the ground.
                    MC_HeroFx.Cut(gp - c.Forward, gp + c.Forward, new Color(0.6f, 0.75f, 1f), 0.08f);
                    yield return new WaitForSeconds(0.2f);
                    // Beside with true places the caster 1.2 m behind the foe.
                    MC_HeroKits.Blink(c, MC_HeroKits.Beside(c, foe, 1.2f, true), accent);
                    MC_Stand st = Out(c, p, 1f);
                    yield return new WaitForSeconds(0.1f);
                    // This case hits the foe it found itself, not the primary target from the
                    // start of Go.
                    MC_Stand9.Hit(c, st, foe, c.amount, 5f, 1f, 1f);
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Sticky Fingers: Zipper Arm":
                {
                    // The arm unzips and shoots out to punch far beyond reach.
                    MC_Stand st = Out(c, p, 1f);
                    Vector3 o = c.Pos + Vector3.up * 0.6f;
                    // The arm reaches the full c.radius along the aim. Nothing here re-aims it at
                    // the target.
                    Vector3 tip = o + dir * c.radius;
                    if (st != null) st.Punch(tip, 1, 0.2f);
                    MC_FxPlus.Beam(new[] { o, tip }, accent, 0.12f, 0.2f, 0.7f);
                    // Seven glows at 0, 0.15 … 0.9 of the arm's length.
                    for (float u = 0; u < 1f; u += 0.15f) MC_FxPlus.Glow(Vector3.Lerp(o, tip, u), Color.white, 0.25f, 0.2f, false);
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, Vector3.Lerp(o, tip, 0.5f), c.radius * 0.6f))
                        if (MC_AnimeKit.SegDist(d.mainRig.position, o, tip) < 0.9f) { MC_AnimeKit.Hurt(c, d, c.amount, dir * 6f, 1f); Cry(d.mainRig.position, p, "ARI!", 1.3f); break; }
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Sticky Fingers: Zip Apart":
                {
                    // A zipper runs down the target and badly slows it.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1f);
                    yield return new WaitForSeconds(0.1f);
                    MC_Stand9.Hit(c, st, t, c.amount, 1f, 0f, 1f);
                    // A 0.3 speed multiplier for at least 0.5 s, under the shared slow key.
                    MC_Stand9.Slow(t, 0.3f, Mathf.Max(0.5f, c.duration));
                    Vector3 zp = t.mainRig.position;
                    // The zipper line is drawn 0.8 m above and below the target's rig for
                    // c.duration.
                    MC_FxPlus.Beam(new[] { zp + Vector3.up * 0.8f, zp - Vector3.up * 0.8f }, new Color(0.7f, 0.8f, 1f), 0.06f, c.duration, 0.7f);
                    yield return new WaitForSeconds(0.4f);
                    Done(st);
                }
                break;
                case "Sticky Fingers: ARI Barrage":
                {
                    // A long barrage of zipper punches with a heavy last blow.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 2f);
                    // At least 3 punches and at most 40, 0.045 s apart.
                    yield return Barrage(c, st, t, p, Mathf.Clamp(c.count, 3, 40), c.amount, 0.045f);
                    if (MC_PFx.Alive(t))
                    {
                        // An extra blow of 3 × c.amount after Barrage's own finisher. At 20 per
                        // punch that is 60.
                        MC_Stand9.Hit(c, st, t, c.amount * 3f, 10f, 2f, 1.5f);
                        MC_Banner.Show("ARRIVEDERCI!", accent);
                    }
                    yield return new WaitForSeconds(0.3f);
                    Done(st);
                }
                break;
                // ---------------- Gold Experience Requiem ----------------
                case "GER: Return to Zero":
                {
                    // For a while, attacks on the user are undone and hit back.
                    MC_Stand st = Out(c, p, c.duration + 0.3f);
                    // The radius slot carries the "Hit back" value (80 in Entries) into Zero.
                    MC_Stand9Reflect.Zero(c, Mathf.Max(0.5f, c.duration), c.radius, accent);
                    MC_Banner.Show("RETURN TO ZERO", accent);
                    // The Stand stays out for the full window, and Go waits for it before
                    // dismissing.
                    yield return new WaitForSeconds(Mathf.Max(0.5f, c.duration));
                    Done(st);
                }
                break;
                case "GER: Endless Death":
                {
                    // The target is hit again and again in a loop of dying.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.0f);
                    // The opening hit comes first, so the total is the count plus one. Six deaths
                    // at 40 make seven hits, 280 damage, over about 2.7 s.
                    MC_Stand9.Hit(c, st, t, c.amount, 1f, 0f, 1f);
                    int rn = Mathf.Clamp(c.count, 1, 20);
                    for (int i = 0; i < rn && MC_PFx.Alive(t); i++)
                    {
                        // Waits 0.45 s between deaths, then checks the target again.
                        yield return new WaitForSeconds(0.45f);
                        if (!MC_PFx.Alive(t)) break;
                        // A push in a random direction with a lift of 1 on each death.
                        MC_AnimeKit.Hurt(c, t, c.amount, UnityEngine.Random.onUnitSphere * 2f, 1);  // recoil jolts
                        MC_FxPlus.Glow(t.mainRig.position, accent, 1.2f, 0.2f, true);
                        MC_SeriesLook.Blood(t.mainRig.position, 0.6f);
                    }
                    Done(st);
                }
                break;
                case "GER: Requiem Barrage":
                {
                    // A golden barrage with a heavy last blow.
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 2.2f);
                    // At least 3 punches and at most 40, 0.04 s apart.
                    yield return Barrage(c, st, t, p, Mathf.Clamp(c.count, 3, 40), c.amount, 0.04f);
                    if (MC_PFx.Alive(t))
                    {
                        // An extra blow of 4 × c.amount after Barrage's finisher. At 30 per punch
                        // that is 120.
                        MC_Stand9.Hit(c, st, t, c.amount * 4f, 12f, 3f, 1.8f);
                        MC_Banner.Show("MUDA MUDA MUDA!", accent);
                    }
                    yield return new WaitForSeconds(0.3f);
                    Done(st);
                }
                break;
                case "GER: Scarab Guard":
                {
                    // Golden scarabs swarm the user and heal it while they last.
                    float end = Time.time + Mathf.Max(0.5f, c.duration);
                    // Runs for at least 0.5 s and stops early if the caster fails the Alive check.
                    // No Stand is summoned.
                    while (Time.time < end && MC_PFx.Alive(c.data))
                    {
                        // A quarter of c.amount every 0.25 s equals c.amount per second. At 40
                        // that is 10 per tick and about 200 over 5 s, capped at max health.
                        Heal(c.data, c.amount * 0.25f);
                        for (int i = 0; i < 3; i++) { float a = Time.time * 5f + i * 2.1f; MC_FxPlus.Glow(c.Pos + new Vector3(Mathf.Cos(a), 0.2f + i * 0.3f, Mathf.Sin(a)) * 0.8f, new Color(1f, 0.8f, 0.3f), 0.3f, 0.3f, false); }
                        yield return new WaitForSeconds(0.25f);
                    }
                }
                break;
                // ---------------- Made in Heaven ----------------
                case "Made in Heaven: Time Acceleration":
                {
                    // The buff lasts at least 0.5 s.
                    float tt = Mathf.Max(0.5f, c.duration);
                    // Uses the same true flag that HurtAlly uses for allies, within max(1, radius)
                    // m of the caster.
                    foreach (DataHandler d in MC_AbilityKit.Near(c, c.Pos, Mathf.Max(1, c.radius), true))
                    {
                        // Each unit gets the same buff values, which matches Armour Off except for
                        // the third value.
                        MC_TimedBuff.For(d)?.Set("mc_stand9_heaven", 1.6f, 0.40f, 0f, tt);
                        MC_FxPlus.Streaks(d.mainRig.position, Color.white, 10, 6f, 0.3f, 0.04f, 0f);
                    }
                    MC_Banner.Show("MADE IN HEAVEN", accent);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.3f, c.radius, Color.white, 0.5f);
                    // Ends at once. No Stand is summoned.
                    yield break;
                }
                case "Made in Heaven: Blur Strikes":
                {
                    // Omnidirectional blur: many spaced hits instead of one central barrage.
                    int mn = Mathf.Clamp(c.count, 1, 30);
                    // At least 1 strike and at most 30, 0.08 s apart.
                    for (int i = 0; i < mn; i++)
                    {
                        // The target is chosen afresh for each strike, so strikes may jump between
                        // foes. The loop stops when none remains.
                        DataHandler ft = MC_AnimeKit.Target(c, c.radius);
                        if (ft == null) break;
                        // The strike comes from a random point 1.2 m around the foe, flattened to
                        // its rig height, and the push is directed away from that point.
                        Vector3 to = ft.mainRig.position + UnityEngine.Random.onUnitSphere * 1.2f;
                        to.y = ft.mainRig.position.y;
                        MC_FxPlus.Beam(new[] { c.Pos + Vector3.up * 0.4f, to }, new Color(1f, 1f, 1f, 0.5f), 0.08f, 0.1f, 0.7f);
                        MC_Stands.Ghost(to, Quaternion.identity, new Color(1f, 1f, 1f, 0.4f), 0.4f, 0.25f);
                        MC_AnimeKit.Hurt(c, ft, c.amount, MC_AnimeKit.Flat(ft.mainRig.position - to) * 3f, 0.5f);
                        MC_Fx3.Punch(ft.mainRig.position, MC_AnimeKit.Flat(ft.mainRig.position - to), Color.white, 0.6f);
                        yield return new WaitForSeconds(0.08f);
                    }
                    // Ends without summoning or dismissing a Stand.
                    yield break;
                }
                case "Made in Heaven: Knife Rain":
                {
                    // A rain of knives over and around the target.
                    if (!alive) break;
                    // At least 1 knife and at most 40, 0.03 s apart. 12 knives fall over about
                    // 0.36 s.
                    int mn = Mathf.Clamp(c.count, 1, 40);
                    // The rain centre is fixed on the ground under the target at the start.
                    Vector3 kcenter = MC_PFx.Ground(t.mainRig.position);
                    for (int i = 0; i < mn; i++)
                    {
                        // Each knife lands at a random spot in a square of ± max(0.5, radius)
                        // around the centre.
                        Vector3 to = kcenter + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, UnityEngine.Random.Range(-1f, 1f)) * Mathf.Max(0.5f, c.radius);
                        MC_FxPlus.Beam(new[] { to + Vector3.up * 4f, to }, new Color(0.85f,0.85f,0.9f), 0.04f, 0.15f, 0.7f);
                        // Each knife hurts every foe within 0.9 m of its landing spot. A foe can
                        // be hit by several knives.
                        foreach (DataHandler d in MC_AnimeKit.Foes(c, to, 0.9f))
                            MC_AnimeKit.Hurt(c, d, c.amount, Vector3.down, 0f);
                        yield return new WaitForSeconds(0.03f);
                    }
                    yield break;
                }
                case "Made in Heaven: Universe Reset":
                {
                    MC_Banner.Show("THE UNIVERSE RESETS", accent);
                    MC_Vfx.Flash(c.Pos + Vector3.up, Color.white, 12f, 6f, 0.5f);
                    // Six rings expand to radius × (i+1)/6. At 15 m they are 2.5, 5 … 15 m, over
                    // 0.6 s, before any damage lands.
                    for (int i = 0; i < 6; i++)
                    {
                        MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.3f, c.radius * (i+1) / 6f, Color.white, 0.3f);
                        yield return new WaitForSeconds(0.1f);
                    }
                    // Every foe within max(1, radius) m then takes c.amount, with a push of 10
                    // outward and a lift of 6.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(1, c.radius)))
                        MC_AnimeKit.Hurt(c, d, c.amount, MC_AnimeKit.Flat(d.mainRig.position - c.Pos) * 10f, 6f);
                    MC_CamShake.Shake(0.5f, 0.6f);
                    yield break;
                }
                // ---------------- Whitesnake ----------------
                case "Whitesnake: Acid Spit":
                {
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 1.4f);
                    yield return new WaitForSeconds(0.2f);
                    // The spit starts 1.4 m above the caster.
                    Vector3 mouth = c.Pos + Vector3.up * 1.4f;
                    Cry(mouth, p, "MELT!", 1.3f);
                    MC_FxPlus.Beam(new[] { mouth, t.mainRig.position }, new Color(0.6f, 1f, 0.3f, 0.8f), 0.1f, 0.2f, 0.7f);
                    // The initial hit deals c.amount.
                    MC_AnimeKit.Hurt(c, t, c.amount, dir * 2f, 0.3f);
                    // The acid lasts at least 1 s.
                    float end = Time.time + Mathf.Max(1f, c.duration);
                    while (Time.time < end && MC_PFx.Alive(t))
                    {
                        MC_FxPlus.Puffs(t.mainRig.transform, new Color(0.5f, 0.9f, 0.2f, 0.6f), 1f, 20, 0.6f, 1.0f);
                        yield return new WaitForSeconds(0.5f);
                        // A quarter of c.amount every 0.5 s while the target lasts. Over 3 s that
                        // is 6 ticks of 17.5, about 105 on top of the 70.
                        if (MC_PFx.Alive(t)) MC_AnimeKit.Hurt(c, t, c.amount * 0.25f, Vector3.zero, 0f);
                    }
                    Done(st);
                }
                break;
                case "Whitesnake: Memory Disc":
                {
                    MC_Stand st = Out(c, p, 1.6f);
                    Cry(c.Pos + Vector3.up, p, "YOUR MEMORIES!", 1.3f);
                    float stol = Mathf.Max(0.5f, c.duration);
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(1, c.radius)))
                    {
                        if (d.unit != null)
                        {
                            // Reuses the unit's existing MC_Silenced component or adds one, then
                            // sets its end time.
                            MC_Silenced s = d.unit.GetComponent<MC_Silenced>() ?? d.unit.gameObject.AddComponent<MC_Silenced>();
                            s.until = Time.time + stol;
                        }
                        // A 0.7 speed multiplier for the same time, under the shared slow key.
                        MC_Stand9.Slow(d, 0.7f, stol);
                        MC_FxPlus.Glow(d.mainRig.position + Vector3.up * 1.2f, Color.white, 1.2f, 0.3f, true);
                        MC_FloatText.Show(d.mainRig.transform, "DISC STOLEN", accent);
                    }
                    MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.3f, c.radius, accent, 0.4f);
                    yield return new WaitForSeconds(0.8f);
                    Done(st);
                }
                break;
                case "Whitesnake: Melt Grasp":
                {
                    if (!alive) break;
                    MC_Stand st = Out(c, p, 2.0f);
                    // Anchors the Stand 1 m short of the target on the caster's side, aimed 0.8 m
                    // above it.
                    if (st != null) st.Anchor(t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - c.Pos), t.mainRig.position + Vector3.up * 0.8f);
                    Cry(c.Pos + Vector3.up * 0.5f, p, "MELT!", 1.3f);
                    // Up to four holds 0.3 s apart. Each deals the full c.amount and a 0.15 slow
                    // for 0.5 s.
                    for (int i = 0; i < 4 && MC_PFx.Alive(t); i++)
                    {
                        MC_Stand9.Slow(t, 0.15f, 0.5f);
                        MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0);
                        MC_FxPlus.Glow(t.mainRig.position + Vector3.up * 0.5f, new Color(0.6f,1f,0.3f), 1.2f, 0.12f, false);
                        MC_Vfx.HitStop(0.03f);
                        yield return new WaitForSeconds(0.3f);
                    }
                    // A final shove with the full amount along the aim. At 40 that is up to 200
                    // across the five hits.
                    if (MC_PFx.Alive(t)) MC_AnimeKit.Hurt(c, t, c.amount, dir * 6f, 1f);
                    Done(st);
                }
                break;
                case "Whitesnake: Sleeping Gas":
                {
                    // The gas centres on the ground under the target, or 4 m ahead of the caster
                    // when no target was alive at the start.
                    Vector3 origin = MC_PFx.Ground(alive ? t.mainRig.position : c.Pos + c.Forward * 4f);
                    MC_Stand st = Out(c, p, 1.0f);
                    Cry(c.Pos + Vector3.up, p, "SLEEP.", 1.3f);
                    // The gas lasts at least 1 s and ends early if the caster fails the Alive
                    // check.
                    float end = Time.time + Mathf.Max(1, c.duration);
                    while (Time.time < end && MC_PFx.Alive(c.data))
                    {
                        MC_Vfx.Burst(origin + Vector3.up * 0.5f, new Color(0.7f,0.5f,0.9f,0.6f), 12, 1.2f, 0.5f, 1.2f, 0.4f, 0.2f);
                        // Pulses every 0.5 s. Each pulse slows foes within max(1, radius) m for
                        // 0.8 s and deals c.amount, so 4 s gives 8 pulses of 12.
                        foreach (DataHandler d in MC_AnimeKit.Foes(c, origin, Mathf.Max(1, c.radius)))
                        {
                            MC_Stand9.Slow(d, 0.4f, 0.8f);
                            MC_AnimeKit.Hurt(c, d, c.amount, Vector3.zero, 0);
                        }
                        yield return new WaitForSeconds(0.5f);
                    }
                    Done(st);
                }
                break;
            }
        }
    }
}
