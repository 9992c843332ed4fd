/*
 * Adds a timed guard component to a caster that compares its health each frame and answers every
 * drop in one of three ways: it sends part of the loss to the nearest foe, heals it back with a
 * random jolt, or heals it back while striking the nearest foe. It also builds the Stand presets
 * that abilities use, resolving a picker index, a fallback and an optional custom Stand unit into
 * one preset. The Style 8 part dispatches two named actions and draws a per-unit throttled
 * flourish coloured by the caster's signature palette. It also runs the World-Cutting Slash
 * coroutine, which chants, marks a long line across the aim, hurts foes near it with defences off
 * and flings props along it.
 */
using System.Collections;
using UnityEngine;

namespace GarneNo
{
    /// <summary>A timed guard on the caster.
    ///     Mirror: damage taken returns, scaled, to the nearest foe.
    ///     Clock: damage taken is healed back and the caster is jolted aside.
    ///     Zero: damage taken is healed back and the nearest foe takes a fixed hit.</summary>
    public class MC_Stand9Reflect : MonoBehaviour
    {
        /// <summary>
        /// reflect holds the fraction of each hit sent back in mirror mode and the fixed damage of
        /// the counter-hit in Zero mode; clock mode stores 0 and never reads it. until is an
        /// absolute Time.time deadline, not a duration.
        /// </summary>
        DataHandler data; MC_AbilityCtx ctx; float reflect; float until;
        int mode; Color colour;      // 0 mirror, 1 clock, 2 the Zero world
        /// <summary>
        /// Health seen at the end of the previous LateUpdate; each frame's loss is measured against
        /// it.
        /// </summary>
        float lastHealth;
        /// <summary>
        /// Snapshotting lastHealth here means damage taken before the cast is never counted.
        /// </summary>
        void Init(MC_AbilityCtx c, int m, float amount, float seconds, Color col)
        {
            data = c.data; ctx = c; mode = m; reflect = amount; until = Time.time + seconds; colour = col; lastHealth = data.health;
        }
        /// <summary>
        /// Returns null when the context, its data or its unit is missing, which makes the ?.Init
        /// calls below skip setup. Each call adds a separate component, so overlapping casts each
        /// react to the same health drop.
        /// </summary>
        static MC_Stand9Reflect Add(MC_AbilityCtx c)
        {
            if (c == null || c.data == null || c.data.unit == null) return null;
            return c.data.unit.gameObject.AddComponent<MC_Stand9Reflect>();
        }
        /// <summary>Mirror form: for seconds, a fraction of each hit the caster takes goes to the nearest foe.</summary>
        public static void For(MC_AbilityCtx c, float fraction, float seconds, Color col)
        { Add(c)?.Init(c, 0, fraction, seconds, col); }
        /// <summary>Clock form: for seconds, each hit is reversed into healing and the caster is jolted aside.</summary>
        public static void Dodge(MC_AbilityCtx c, float seconds, Color col) { Add(c)?.Init(c, 1, 0f, seconds, col); }
        /// <summary>The Zero world's invincibility: damage taken is healed back and the nearest foe is struck.</summary>
        public static void Zero(MC_AbilityCtx c, float seconds, float hitBack, Color col)
        { Add(c)?.Init(c, 2, hitBack, seconds, col); }

        /// <summary>
        /// Runs after the frame's Update calls, so the health it reads includes changes made in
        /// them.
        /// </summary>
        void LateUpdate()
        {
            // Ends the guard on death, missing data or once the deadline passes; Destroy removes
            // only this component, not the unit.
            if (data == null || data.Dead || Time.time > until) { Destroy(this); return; }
            // Positive when health fell since last frame; healing makes it negative, and it is
            // then ignored.
            float dealt = lastHealth - data.health;
            // Losses of 0.5 or less are not acted on, and because lastHealth is still refreshed
            // below, they are not carried into the next frame either. Example: health 100 to 99.7
            // does nothing; 100 to 80 gives dealt = 20.
            if (dealt > 0.5f)
            {
                // Looked up once per hit in every mode, within 6 units of the caster's main rig;
                // clock mode fetches it but never uses it.
                DataHandler foe = MC_PQ.Nearest(data.mainRig.position, 6f, true, ctx.Team);
                switch (mode)
                {
                    case 0:
                        if (foe != null)
                        {
                            // Scaled return with no knockback: with dealt 20 and reflect 0.5, the
                            // foe takes 10.
                            MC_AnimeKit.Hurt(ctx, foe, dealt * reflect, Vector3.zero);
                            MC_FxPlus.Glow(foe.mainRig.position, new Color(0.4f, 0.9f, 0.4f), 1f, 0.15f);
                        }
                        break;
                    case 1:
                        // Heals the whole loss back, capped at maxHealth: with a maximum of 100, a
                        // drop from 100 to 80 is restored to 100.
                        data.health = Mathf.Min(data.maxHealth, data.health + dealt);
                        MC_Stands.Ghost(data.mainRig.position, Quaternion.identity, new Color(colour.r, colour.g, colour.b, 0.5f), 0.4f, 0.3f);
                        // A random unit direction times 4, plus one unit upward, so the jolt can
                        // point any way but leans upward.
                        MC_UnitOps.Impulse(data, UnityEngine.Random.onUnitSphere * 4f + Vector3.up);
                        break;
                    case 2:
                        data.health = Mathf.Min(data.maxHealth, data.health + dealt);
                        MC_FxPlus.Glow(data.mainRig.position, colour, 1.5f, 0.2f);
                        if (foe != null)
                            MC_AnimeKit.Hurt(ctx, foe, reflect, MC_AnimeKit.Flat(foe.mainRig.position - data.mainRig.position) * 6f, 1f);
                        break;
                }
            }
            // Refreshed after any healing above, so a hit that was healed back leaves the baseline
            // at the restored health and is not counted twice.
            lastHealth = data.health;
        }
    }

    /// <summary>Stand roster and the Style 8 shared tricks.</summary>
    public static class MC_StandsAb
    {
        /// <summary>Abilities carry a Stand picker of their own (index 0 = use the fallback, 13 = the fallback, hidden).</summary>
        public static MC_StandPreset Resolve(int index, int fallback, MC_AbilityCtx c)
        {
            // Index 13 uses the fallback, or preset 1 if the fallback has none, so that branch
            // never yields null. Index 0 uses the fallback. Any other index goes straight to Get,
            // which returns null outside 1 to 12. Example: Resolve(0, 3, c) gives Crazy Diamond.
            MC_StandPreset preset = index == 13 ? (Get(fallback, c) ?? Get(1, c)) : Get(index == 0 ? fallback : index, c);
            // The 13 branch cannot yield null, so this write always has a target; Get builds a new
            // object each call, so the flag stays with this result.
            if (index == 13) preset.Hidden = true;
            // a custom Stand unit chosen for this slot takes over the preset and shows
            Landfall.TABS.UnitBlueprint sStand = c != null && c.bp != null
                ? MC_UnitPowerStore.UnitById(MC_UnitPowerStore.S(c.bp, c.slot + ".standUnit")) : null;
            // The custom unit is looked up by the id stored under the slot's ".standUnit" key.
            // When found, it replaces the preset's unit and clears Hidden, even for index 13.
            if (sStand != null)
            {
                // An index that resolved to nothing falls back to the fallback preset, or to 1
                // when fallback is zero or negative.
                if (preset == null) preset = Get(fallback > 0 ? fallback : 1, c);
                preset.Hidden = false;
                preset.Unit = sStand;
                var sGene = MC_UnitPowerStore.Get(c.bp, false);
                // Natural stays true unless the stored ".standNatural" value is exactly "False". A
                // missing gene table, a missing key or any other text such as "True" or "false"
                // all give true.
                preset.Natural = sGene == null || !sGene.TryGetValue(c.slot + ".standNatural", out var sNat) || sNat != "False";
            }
            return preset;
        }

        /// <summary>The Stand presets (including the custom one), indexed by their Abilities-panel number.</summary>
        public static MC_StandPreset Get(int index, MC_AbilityCtx c)
        {
            // Indexes 1 to 11 are fixed presets, 12 is built from the context, and anything else
            // returns null.
            switch (index)
            {
                case 1: return P("Star Platinum", new Color(0.45f, 0.35f, 0.95f), new Color(1f, 0.85f, 0.3f), "ORA", "ORAAA!");
                case 2: return P("The World", new Color(1f, 0.8f, 0.25f), new Color(0.3f, 0.75f, 0.45f), "MUDA", "WRYYYY!");
                case 3: return P("Crazy Diamond", new Color(1f, 0.5f, 0.8f), new Color(0.4f, 0.85f, 1f), "DORA", "DORARARA!");
                case 4: return P("Gold Experience", new Color(0.95f, 0.85f, 0.25f), new Color(0.4f, 0.85f, 0.4f), "MUDA", "MUDA MUDA MUDA!");
                case 5: return P("King Crimson", new Color(0.9f, 0.12f, 0.20f), Color.white, "...", "KING CRIMSON!");
                case 6: return P("Killer Queen", new Color(0.95f, 0.7f, 0.85f), new Color(0.55f, 0.2f, 0.65f), "SHIAA", "KILLER QUEEN!");
                case 7: return P("Magician's Red", new Color(1f, 0.4f, 0.1f), new Color(1f, 0.85f, 0.2f), "...", "CROSSFIRE HURRICANE!");
                case 8: return P("Hierophant Green", new Color(0.3f, 0.95f, 0.45f), new Color(0.2f, 0.5f, 0.25f), "...", "EMERALD SPLASH!");
                case 9: return P("Silver Chariot", new Color(0.8f, 0.85f, 0.95f), new Color(0.45f, 0.5f, 0.6f), "HORA", "HORA HORA HORA!");
                case 10: return P("Sticky Fingers", new Color(0.35f, 0.55f, 1f), Color.white, "ARI", "ARRIVEDERCI!");
                case 11: return P("Gold Experience Requiem", new Color(1f, 0.95f, 0.7f), new Color(1f, 0.8f, 0.3f), "MUDA", "RETURN TO ZERO.");
                case 12:
                    // The custom preset takes its colour and cry from the ability context; with a
                    // null context it is white with the default cry. Example: shout "HA" gives cry
                    // "HA" and finisher "HA!", while an empty shout gives "ORA" and "ORAAA!".
                    string shout = c != null ? c.S("shout") : "";
                    return P("Stand", c != null ? c.colour : Color.white, Color.white,
                        string.IsNullOrEmpty(shout) ? "ORA" : shout, string.IsNullOrEmpty(shout) ? "ORAAA!" : shout + "!");
                default: return null;
            }
        }
        /// <summary>
        /// Builds a fresh preset on every call, so changes callers make to one result do not reach
        /// the next.
        /// </summary>
        static MC_StandPreset P(string name, Color colour, Color accent, string cry, string finisher)
        { return new MC_StandPreset { Name = name, Colour = colour, Accent = accent, Cry = cry, Finisher = finisher }; }
    }

    /// <summary>Style 8 - the anime's own tricks, for non-Stand series too.</summary>
    public static class MC_Style8
    {
        /// <summary>
        /// Action names matched in Run; NEmotion also names the action in Entries.
        /// </summary>
        public const string NEmotion = "Emotion Counter", NWorldSlash = "World-Cutting Slash";
        /// <summary>
        /// The slash coroutine is hosted on this shared runner, not on the caster's own object.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Dispatches by action name. True comes back only for the Emotion Counter and, when series
        /// styles are on, the World-Cutting Slash. Jackpot still runs its effect but returns false,
        /// as do unknown names and missing caster data.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            switch (a.Name)
            {
                case "Jackpot": MC_Costume.Jackpot(c.data); return false;
                case NEmotion: MC_MobEmotion.Wear(c); return true;
                case NWorldSlash:
                    if (!MC_FrameCfg.SeriesStylesOn) return false;
                    // Returns as soon as the coroutine starts; the slash itself plays out over
                    // later frames.
                    R.StartCoroutine(WorldSlash(c)); return true;
            }
            return false;
        }

        /// <summary>Each known character's two signature colours, keyed by the signature name
        /// (series shown in brackets for same-named characters, e.g. "(Mob)").</summary>
        static readonly System.Collections.Generic.Dictionary<string, Color[]> Palettes = new System.Collections.Generic.Dictionary<string, Color[]>
        {
            { "Gojo Satoru", new Color[]{ new Color(0.35f, 0.65f, 1f), new Color(0.7f, 0.3f, 1f) } },
            { "Ryomen Sukuna", new Color[]{ new Color(0.9f, 0.08f, 0.12f), new Color(0.05f, 0.02f, 0.03f) } },
            { "Yuji Itadori", new Color[]{ new Color(1f, 0.35f, 0.2f), new Color(0.1f, 0.05f, 0.1f) } },
            { "Megumi Fushiguro", new Color[]{ new Color(0.2f, 0.2f, 0.45f), new Color(0.05f, 0.05f, 0.08f) } },
            { "Mahito", new Color[]{ new Color(0.55f, 0.75f, 0.9f), new Color(0.3f, 0.2f, 0.4f) } },
            { "Goku", new Color[]{ new Color(1f, 0.85f, 0.25f), new Color(0.4f, 0.7f, 1f) } },
            { "Vegeta", new Color[]{ new Color(0.4f, 0.65f, 1f), new Color(1f, 0.9f, 0.4f) } },
            { "Piccolo", new Color[]{ new Color(0.6f, 1f, 0.5f), new Color(0.9f, 0.9f, 1f) } },
            { "Naruto Uzumaki", new Color[]{ new Color(1f, 0.55f, 0.15f), new Color(0.4f, 0.75f, 1f) } },
            { "Sasuke Uchiha", new Color[]{ new Color(0.55f, 0.3f, 0.9f), new Color(0.6f, 0.85f, 1f) } },
            { "Itachi Uchiha", new Color[]{ new Color(0.85f, 0.08f, 0.1f), new Color(0.08f, 0.05f, 0.08f) } },
            { "Pain", new Color[]{ new Color(0.75f, 0.55f, 0.9f), new Color(1f, 0.5f, 0.2f) } },
            { "Saitama", new Color[]{ new Color(1f, 0.92f, 0.4f), new Color(1f, 1f, 1f) } },
            { "All Might", new Color[]{ new Color(1f, 0.85f, 0.25f), new Color(0.2f, 0.35f, 0.9f) } },
            { "Izuku Midoriya", new Color[]{ new Color(0.35f, 1f, 0.45f), new Color(0.1f, 0.3f, 0.15f) } },
            { "Katsuki Bakugo", new Color[]{ new Color(1f, 0.55f, 0.12f), new Color(0.15f, 0.12f, 0.1f) } },
            { "Shoto Todoroki", new Color[]{ new Color(1f, 0.42f, 0.08f), new Color(0.65f, 0.88f, 1f) } },
            { "Endeavor", new Color[]{ new Color(1f, 0.42f, 0.08f), new Color(0.3f, 0.75f, 1f) } },
            { "Shigeo Kageyama (Mob)", new Color[]{ new Color(0.75f, 0.85f, 1f), new Color(1f, 0.6f, 0.9f) } },
            { "Jotaro Kujo", new Color[]{ new Color(0.55f, 0.35f, 0.85f), new Color(0.2f, 0.25f, 0.5f) } },
            { "DIO", new Color[]{ new Color(1f, 0.85f, 0.3f), new Color(0.3f, 0.75f, 0.35f) } },
            { "Giorno Giovanna", new Color[]{ new Color(1f, 0.85f, 0.35f), new Color(0.9f, 0.5f, 0.7f) } }
        };
        /// <summary>
        /// Tries the caster's entity name exactly first, then with any trailing " (...)" cut off.
        /// Example: "Goku (Dragon Ball)" misses, is cut to "Goku" and hits; "Shigeo Kageyama (Mob)"
        /// hits as is. c itself must not be null, as it is dereferenced unchecked.
        /// </summary>
        internal static UnityEngine.Color[] PaletteOf(MC_AbilityCtx c)
        {
            string sSig = c.bp != null && c.bp.Entity != null ? c.bp.Entity.Name : null;
            if (string.IsNullOrEmpty(sSig)) return null;
            Color[] sHit;
            if (Palettes.TryGetValue(sSig, out sHit)) return sHit;
            int sCut = sSig.IndexOf(" (");                                                   // signatures may read "Name (Family)"
            // sCut > 0 requires at least one character before the bracket, so a name that starts
            // with " (" returns null.
            return sCut > 0 && Palettes.TryGetValue(sSig.Substring(0, sCut), out sHit) ? sHit : null;
        }
        /// <summary>
        /// Last flourish time per unit; the field is private and only Accent reads and writes it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<DataHandler, float> lastAccent = MC_BattleReset.Track(new System.Collections.Generic.Dictionary<DataHandler, float>());

        /// <summary>A short flourish of one's own series, riding every ability (toggle: Series moves).
        /// At most once every 0.8 s per unit; series without a flourish are skipped.</summary>
        public static void Accent(MC_AbilityCtx c, AbAction a)
        {
            // Dry contexts and disabled series styles skip the flourish without touching the
            // throttle.
            if (a == null || c == null || c.data == null || c.data.mainRig == null || c.dry || !MC_FrameCfg.SeriesStylesOn) return;
            float sWhen;
            // Example: a flourish at t = 10.0 blocks abilities at 10.5; from 10.8 on, one may show
            // again.
            if (lastAccent.TryGetValue(c.data, out sWhen) && Time.time < sWhen + 0.8f) return;   // one flourish per 0.8 s
            UnityEngine.Color[] sPal = PaletteOf(c);
            string family = a.Category;
            // Any entity whose name begins with "Saitama" takes the One Punch treatment whatever
            // the action's category; a null name becomes empty and never matches.
            if (((c.bp != null && c.bp.Entity != null ? c.bp.Entity.Name : "") ?? "").StartsWith("Saitama")) family = "One Punch";   // prebuilt 'Saitama (One Punch)' too
            if (family == "Black Clover") family = "Bleach";    // shares Bleach's treatment
            // Every flourish is placed on the caster.
            DataHandler caster = c.data;
            // Without a right hand, a point 0.3 above the main rig is used instead.
            Vector3 hand = caster.rightHand != null ? caster.rightHand.position : caster.mainRig.position + Vector3.up * 0.3f;
            switch (family)
            {
                case "Jujutsu Kaisen":
                    // Black Flash: black and coloured sparks crackling off the hand
                    Color sCol = sPal != null ? sPal[0] : new Color(0.3f, 0.45f, 1f);
                    // Three passes of two bolts each, a thick dark one and a thinner one in the
                    // palette's first colour, give six bolts in all.
                    for (int sK = 0; sK < 3; sK++)
                    {
                        MC_Vfx.Lightning(hand, hand + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.35f, new Color(0.04f, 0.03f, 0.05f, 0.9f), 0.06f, 0.25f, 4, 0.15f);
                        MC_Vfx.Lightning(hand, hand + Vector3.up * 0.45f + UnityEngine.Random.insideUnitSphere * 0.3f, sCol, 0.03f, 0.22f, 4, 0.12f);
                    }
                    MC_Vfx.Burst(hand, new Color(0.03f, 0.02f, 0.03f, 0.9f), 6, 2.5f, 0.08f, 0.5f, 1.2f, 0.1f);
                    break;
                case "Dragon Ball":
                    // instant ground speed: streaks at the feet and a dust ring out
                    Vector3 sDGround = MC_PFx.Ground(caster.mainRig.position);
                    Color sDDust = sPal != null ? sPal[0] : new Color(1f, 0.9f, 0.4f);
                    MC_FxPlus.Shockwave(sDGround, 0.3f, 2.4f, new Color(sDDust.r, sDDust.g, sDDust.b, 0.6f), 0.35f);
                    MC_Vfx.Burst(sDGround + Vector3.up * 0.1f, new Color(0.7f, 0.65f, 0.55f, 0.6f), 10, 3f, 0.4f, 0.6f, -0.1f, 0.6f);
                    MC_FxPlus.Streaks(caster.mainRig.position, sDDust, 8, 6f, 0.35f, 0.1f, -2f);
                    break;
                case "Naruto":
                    // a handseal: a ring of chakra wisps around the hand
                    Color sChak = sPal != null ? sPal[0] : new Color(0.4f, 0.75f, 1f);
                    // Eight wisps at 45-degree steps close a full horizontal circle of radius 0.35
                    // around the hand.
                    for (int sW = 0; sW < 8; sW++)
                    {
                        float sAng = sW * 45f;
                        MC_Vfx.Burst(hand + Quaternion.Euler(0f, sAng, 0f) * Vector3.forward * 0.35f, sChak, 1, 1.5f, 0.12f, 0.35f, 0f, 0.02f);
                    }
                    MC_FxPlus.Glow(hand, new Color(sChak.r, sChak.g, sChak.b, 0.5f), 0.6f, 0.2f, false);
                    MC_Vfx.Burst(caster.mainRig.position, new Color(0.9f, 0.9f, 0.92f, 0.5f), 6, 1.5f, 0.5f, 0.6f, -0.1f, 0.4f);
                    break;
                case "My Hero Academia":
                // One Punch also takes every entity name starting with Saitama, through the
                // override above.
                case "One Punch":
                    // stepped in too fast to see: the speed blur and a sonic shockwave
                    Color sSpd = sPal != null ? sPal[0] : Color.white;
                    Vector3 sGround = MC_PFx.Ground(caster.mainRig.position);
                    MC_FxPlus.Shockwave(sGround, 0.2f, 1.8f, new Color(1f, 1f, 1f, 0.7f), 0.2f);
                    MC_FxPlus.Streaks(caster.mainRig.position, sSpd, 10, 9f, 0.25f, 0.06f, 0f);
                    break;
                // The hue is random for each spark, while saturation 0.45 and value 1 keep every
                // spark a light pastel.
                case "Mob Psycho":
                    // confetti: a few pastel sparks of random hue around him
                    for (int sN = 0; sN < 6; sN++)
                        MC_Vfx.Burst(caster.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.6f,
                            UnityEngine.Color.HSVToRGB(UnityEngine.Random.value, 0.45f, 1f), 1, 0.8f, 0.1f, 0.6f, -0.4f, 0.05f);
                    break;
                case "JoJo":
                    // a pressure pulse in the Stand's tint accompanies the attack
                    Color sTint = sPal != null ? sPal[0] : new Color(0.55f, 0.35f, 0.85f);
                    MC_Vfx.Burst(caster.mainRig.position + Vector3.up * 0.5f, new Color(sTint.r, sTint.g, sTint.b, 0.45f), 6, 1f, 0.5f, 0.8f, -0.3f, 0.5f);
                    break;
                // Families without a flourish leave without stamping the time, so they never use
                // up the 0.8 s window.
                default:
                    return;
            }
            // Stamped only after a flourish has actually been drawn.
            lastAccent[c.data] = Time.time;
        }

        /// <summary>
        /// One registered action definition, the Emotion Counter, filed under Mob Psycho and aimed
        /// at the caster; the World-Cutting Slash has no entry here.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            MC_AnimeKit.A(NEmotion, "Mob Psycho", AbAim.Self,
                "Passive for Mob: a hidden counter fills as he gets hurt, as allies near him fall, and all at once below 25% health. " +
                "When it fills, Mob 100% fires on its own (stronger, longer rage stages), cooldown or not.",
                null, 0f, null, 0f, "Lasts (s)", 999f)
        };
        /// <summary>
        /// Shared by the slash's beams, bursts and lightning.
        /// </summary>
        static readonly Color Black = new Color(0.02f, 0.01f, 0.02f, 0.97f), Red = new Color(0.85f, 0.04f, 0.08f);

        /// <summary>World-Cutting Slash: a short chant, then a long line of cuts laid across the aim (slightly skewed),
        /// centred on the target. Everything within 2 m of the line takes the hit once, ignoring defences,
        /// and loose props along it are knocked away.</summary>
        static IEnumerator WorldSlash(MC_AbilityCtx c)
        {
            // The line is as long as the ability radius, but never shorter than 30.
            float sLen = Mathf.Max(30f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Judgement, 0.2f, 1f, 1.3f, "World-Cutting Slash");
            MC_AnimeKit.Root(c, 1.6f);
            string[] sLines = { "Dragon scales...", "Recoil...", "Twin meteors..." };
            // Charge returns the chant time, and the loop splits it evenly over the three lines: a
            // value of 1.2 gives 0.4 s per line. A value of 0 or less skips the chant entirely.
            float sCharge = MC_AnimeKit.Charge(c, 1.2f);
            for (int i = 0; i < sLines.Length && sCharge > 0f; i++)
            {
                MC_FloatText.Show(c.data.mainRig.transform, sLines[i], new Color(0.9f, 0.85f, 0.85f));
                // The hand position is read afresh for each line, so the sparks follow the caster.
                Vector3 h = c.data.rightHand != null ? c.data.rightHand.position : c.Pos + Vector3.up * 0.3f;
                MC_Vfx.Lightning(h, h + UnityEngine.Random.onUnitSphere * 0.5f, Black, 0.05f, 0.3f, 4, 0.15f);
                MC_Vfx.Burst(h, Black, 6, 1.5f, 0.1f, 0.6f, 1f, 0.1f);
                yield return new WaitForSeconds(sCharge / sLines.Length);
            }
            // A caster that died during the chant ends the slash before any damage.
            if (!MC_PFx.Alive(c.data)) yield break;
            DataHandler foe = MC_AnimeKit.Target(c, sLen + 5f);
            // The aim is flattened to the ground plane; a near-vertical or zero aim falls back to
            // world forward.
            Vector3 sAim = MC_AnimeKit.AimDir(c, foe); sAim.y = 0f; sAim = sAim.sqrMagnitude > 0.001f ? sAim.normalized : Vector3.forward;  // bodies flung along the aim
            // Without a target, the line is centred 8 units ahead of the caster.
            Vector3 sMid = foe != null ? foe.mainRig.position : c.Pos + sAim * 8f;
            // Cross(up, aim) is the horizontal perpendicular. Adding a quarter of the aim tilts it
            // by about 14 degrees, and normalizing keeps the segment exactly sLen long.
            Vector3 sPerp = (Vector3.Cross(Vector3.up, sAim) + sAim * 0.25f).normalized;   // the line runs across the aim, slightly skewed
            Vector3 sA = sMid - sPerp * sLen * 0.5f + Vector3.up * 0.6f, sB = sMid + sPerp * sLen * 0.5f + Vector3.up * 0.6f;

            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Strike, 0.02f, 1f, 0.5f);
            // the line itself is marked first: a thin white core over a black thread
            MC_FxPlus.Beam(new Vector3[] { sA, sB }, Color.white, 0.04f, 0.6f, 0.7f);
            MC_FxPlus.Beam(new Vector3[] { sA, sB }, Black, 0.02f, 1.2f, 0.7f);
            MC_Vfx.HitStop(0.12f);
            yield return new WaitForSeconds(0.35f);
            // Stops if the caster's data was removed during the pause.
            if (c.data == null) yield break;
            // the world parts: a white flash flanked by red seams, a wide black band and shards along the line
            Vector3 sLift = Vector3.up * 0.1f;
            MC_FxPlus.Beam(new Vector3[] { sA, sB }, Color.white, 0.8f, 0.15f, 0.7f);
            MC_FxPlus.Beam(new Vector3[] { sA + sLift, sB + sLift }, Red, 0.3f, 1.6f, 0.5f);
            MC_FxPlus.Beam(new Vector3[] { sA - sLift, sB - sLift }, Red, 0.3f, 1.6f, 0.5f);
            MC_FxPlus.Beam(new Vector3[] { sA, sB }, Black, 0.22f, 2.2f, 0.4f);
            for (float along = 0f; along < sLen; along += 1.6f)
            {
                Vector3 sAt = sA + sPerp * along;
                Vector3 sShard = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.6f, 1.6f);
                MC_FxPlus.Beam(new Vector3[] { sAt - sShard, sAt + sShard }, UnityEngine.Random.value < 0.5f ? Black : Red,
                    UnityEngine.Random.Range(0.05f, 0.14f), UnityEngine.Random.Range(0.4f, 0.9f), 0.7f);
                MC_Vfx.Burst(sAt, Black, 3, 3f, 0.1f, 0.6f, 1.2f, 0.1f);
            }
            // a seam trench along the cut, and cracks scored every few metres
            MC_HeroFx.Trench(MC_PFx.Ground(sA), MC_PFx.Ground(sB), 0.7f, new Color(0.6f, 0.02f, 0.05f, 0.9f));
            for (float cut = 0f; cut < sLen; cut += 4f)
                MC_Decals.Place(MC_PFx.Ground(sA + sPerp * cut), "crack", new Color(0.1f, 0.02f, 0.03f, 0.9f), 2.5f, 12f, false, -1f);
            MC_Vfx.Flash(sMid, Color.white, sLen * 0.5f, 6f, 0.3f);
            MC_CamShake.Shake(0.5f, 0.5f);
            // Defences are switched off only for the hurt loop. The finally block resets the flag
            // even if a hurt call throws, so damage dealt elsewhere afterwards is unaffected.
            MC_CombatHooks.IgnoreDefences = true;
            try
            {
                // Foes are gathered in a radius reaching past both ends of the line, then kept
                // only if within 2 units of the segment. Each foe returned is hurt once in this
                // pass, for c.amount, and knocked along the aim.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, sMid, sLen * 0.5f + 3f))
                    if (MC_AnimeKit.SegDist(f.mainRig.position, sA, sB) <= 2f)
                    {
                        MC_AnimeKit.Hurt(c, f, c.amount, sAim * 3f, 2f);
                        Vector3 p = f.mainRig.position;
                        MC_HeroFx.Cut(p - sPerp * 1.2f + Vector3.up * 0.4f, p + sPerp * 1.2f, Red, 0.3f);
                        MC_SeriesLook.Blood(p, 1.2f);
                    }
            }
            finally { MC_CombatHooks.IgnoreDefences = false; }
            for (float d = 0f; d < sLen; d += 3f)   // the line through the props themselves
            {
                Bounds sTake = default(Bounds);
                Rigidbody sProp = MC_Impact.TakeProp(sA + sPerp * d, 1.5f, ref sTake);
                if (sProp != null)
                {
                    // VelocityChange ignores mass, so every taken prop gets the same speed, thrown
                    // randomly forward or back along the aim and upward.
                    sProp.AddForce((sAim * (UnityEngine.Random.value < 0.5f ? 1f : -1f) + Vector3.up) * 4f, ForceMode.VelocityChange);
                    sProp.AddTorque(UnityEngine.Random.onUnitSphere * 10f, ForceMode.VelocityChange);
                    // The burst's spread scales with the taken prop's bounds.
                    MC_Vfx.Burst(sTake.center, Black, 10, 3f, 0.1f, 0.6f, 1f, sTake.extents.magnitude * 0.5f);
                }
            }
            MC_Vfx.HitStop(0.08f);
            yield return new WaitForSeconds(1.2f);
            // After 1.2 s, a faint red line is left along the cut as an afterimage.
            MC_FxPlus.Beam(new Vector3[] { sA, sB }, new Color(0.9f, 0.2f, 0.25f, 0.6f), 0.08f, 0.6f, 0.7f);
        }
    }
}
