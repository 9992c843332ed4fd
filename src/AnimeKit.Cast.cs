/*
 * Casts one ability for a unit. Run may let a hero kit take the cast, may shout the move's name,
 * and then either starts a wind-up coroutine or calls RunNow directly. RunNow first passes every
 * cast through several note and staging hooks. It then offers the move to a long chain of kits,
 * stopping at the first whose Run returns true. Moves no kit claims get a burst and a flash and
 * are matched by exact name in a switch, whose cases build beams, waves, dashes, domains, auras
 * and summons from the context's amount, radius, duration and count. Names with no case go to
 * MC_MoreKit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;

namespace GarneNo
{
    public static partial class MC_AnimeKit
    {
        /// <summary>
        /// Runs the cast either through the wind-up coroutine or straight through RunNow, never
        /// both. When the slot's wind-up is off, or WindOf gives Wind.None for the name, the cast
        /// happens inside this call.
        /// </summary>
        public static void Run(MC_AbilityCtx c, AbAction a)
        {
            // A hero kit can take the whole cast, including the shout and the wind-up.
            if (MC_HeroKits.Before(c, a)) return;
            // Shouts the move's name over the head when shouts are on and no shout is set.
            if (string.IsNullOrEmpty(c.S("shout")) && MC_CombatHooks.On(MC_CombatHooks.Shouts, false))
                MC_FloatText.Show(c.data.mainRig.transform, a.Name.ToUpperInvariant() + "!", Col(c, Color.white));

            // A slot with the wind-up switched off always casts at once.
            Wind wind = WindOff(c) ? Wind.None : WindOf(a.Name);
            // WindUp calls RunNow itself when it finishes, so this path must not call it too.
            if (wind != Wind.None) { R.StartCoroutine(WindUp(c, a, wind)); return; }
            // Reached only when the wind kind is None, either because WindOff turned it off or
            // because WindOf has no wind-up for this name.
            RunNow(c, a);
        }

        // True when this slot's wind-up has been switched off.
        public static bool WindOff(MC_AbilityCtx c)
        {
            // True only when the context, blueprint and slot are all present and the flag is off.
            // Missing any of them leaves the wind-up on.
            return c != null && c.bp != null && !string.IsNullOrEmpty(c.slot) && !MC_UnitPowerStore.B(c.bp, c.slot + ".windup");
        }

        // The charge time, or none when the wind-up is off.
        public static float Charge(MC_AbilityCtx c, float seconds) { return WindOff(c) ? 0f : seconds; }

        // Casts now, without a wind-up.
        internal static void RunNow(MC_AbilityCtx c, AbAction a)
        {
            // These notes run for every cast, even when a kit below takes the move.
            MC_Kits2.Note(c, a);
            // The notes run in this fixed order, and all of them run before any kit may claim the
            // move, so a kit's note sees casts that a different kit handles.
            MC_Kits3.Note(c, a);
            MC_Kits4.Note(c, a);
            // MC_Style8 appears twice: Accent here for every cast, and Run again in the claim
            // chain below.
            MC_Style8.Accent(c, a);
            MC_Ult8.Stage(c, a);
            // The result of Cast is not checked, so this call never stops the chain.
            MC_SigCast.Cast(c, a);
            // Kits that know the move by name take it before the presets below.
            if (MC_MightPlay.Run(c, a) || MC_AizenPlay.Run(c, a) || MC_DavidPlay.Run(c, a) || MC_DabiPlay.Run(c, a)
                || MC_Mob.Run(c, a) || MC_JJK.Run(c, a) || MC_Gojo.Run(c, a) || MC_Sukuna.Run(c, a) || MC_MhaTrio.Run(c, a) || MC_Rework9.Run(c, a) || MC_Style8.Run(c, a) || MC_Might8.Run(c, a) || MC_Shiga8.Run(c, a) || MC_Hero8.Run(c, a) || MC_Todo8.Run(c, a) || MC_Stand9.Run(c, a)
                || MC_Clover.Run(c, a) || MC_Lucius.Run(c, a) || MC_AizenKit.Run(c, a) || MC_NaoyaMore.Run(c, a) || MC_ClanHead.Run(c, a)) return;
            // Each later group is asked only when every kit before it returned false. A name
            // claimed by an earlier kit never reaches a later one or the switch, so moving a kit
            // in this chain changes which kit answers a shared name.
            if (MC_Redo.Run(c, a)) return;
            if (MC_JoJoMoves.Run(c, a)) return;
            if (MC_Rework.Run(c, a) || MC_SandeMoves.Run(c, a) || MC_Luffy.Run(c, a)) return;
            // MC_Kits2, MC_Kits3 and MC_Kits4 also took Note calls above, so a move they claim
            // here passes through each of them twice.
            if (MC_Tools2.Run(c, a) || MC_Weapons4Ab.Run(c, a) || MC_Kits2.Run(c, a) || MC_Kits3.Run(c, a) || MC_Kits4.Run(c, a) || MC_ReshapeMoves.Run(c, a) || MC_Moves5.Run(c, a) || MC_Terrain6.Run(c, a) || MC_AFO8.Run(c, a)) return;
            // The kits answer by exact move name before the catalogue preset scan below.
            if (MC_NewKit.Run(c, a) || MC_SeriesKit.Run(c, a) || MC_CyberKit.Run(c, a)
                || MC_HeroKits.Run(c, a)) return;
            // Every move that reaches the presets gets this burst and flash, including unmatched
            // names.
            Color col = Col(c, SeriesColour(a.Category));
            MC_Vfx.Burst(c.Pos, col, 45, 5f, 0.35f, 0.5f, -0.2f, 0.4f);
            MC_Vfx.Flash(c.Pos, col, 7f, 3.5f, 0.3f);
            // Position and feet are read once here. Cases that use pos or feet keep the caster's
            // spot at cast time, while lambdas that read c.Pos get the position at the moment they
            // run.
            Vector3 pos = c.Pos, feet = c.Feet;
            string name = a.Name;

            // The match is exact and case-sensitive, so a name that differs only in case or
            // spacing goes to default.
            switch (name)
            {
                case "Water Wheel":
                    {
                        Color wheel = Col(c, new Color(0.3f, 0.6f, 1f));
                        DataHandler who = Target(c, 30f);
                        // Launches the caster 6 along the aim and 5 up before the wave leaves.
                        MC_UnitOps.Impulse(c.data, AimDir(c, who) * 6f + Vector3.up * 5f);
                        R.StartCoroutine(Wave(c, AimDir(c, who), c.radius, 3f,
                                              c.amount, 18f, wheel, 4f, 2f));
                        break;
                    }
                case "Constant Flux":
                {
                        // Dashes through the foes NearestFoes returns for count and 25, with
                        // amount as each hit's damage.
                        R.StartCoroutine(DashThrough(c, NearestFoes(c, c.count, 25f), c.amount,
                                                     Col(c, new Color(0.3f, 0.6f, 1f)), 0.15f));
                        break;
                    }
                case "Thunderclap and Flash":
                    R.StartCoroutine(MC_ThunderFx.Flash(c,
                            AimDir(c, Target(c, 40f)), c.radius, c.amount,
                            Col(c, new Color(1f, 0.88f, 0.25f))));
                    break;
                case "Thunderclap - Sixfold":
                {
                    // Six is the cap on distinct foes here, but count may be larger, which is why
                    // the loop below repeats them.
                    List<DataHandler> foes = NearestFoes(c, 6, 25f);
                    var path = new List<DataHandler>();
                    // Cycles through the foes until count dashes are filled. For example, 6 dashes
                    // over 2 foes go A, B, A, B, A, B. With no foes the path is empty.
                    for (int i = 0; i < c.count && foes.Count > 0; i++) path.Add(foes[i % foes.Count]);
                    R.StartCoroutine(MC_ThunderFx.Sixfold(c, path, c.amount,
                            Col(c, new Color(1f, 0.88f, 0.25f))));
                    break;
                }
                case "Flame Breathing - Rengoku":
                    {
                        Color flames = Col(c, new Color(1f, 0.45f, 0.1f));
                        // Every foe the dash line meets also burns at 20 per second for the cast's
                        // duration, on top of amount.
                        DashLine(c, AimDir(c, Target(c, 30f)), c.radius, c.amount, flames,
                                 d => Burn(c, d, 20f, c.duration));
                        MC_PFx.Pulse(feet, 0.3f, 3f, new Color(1f, 0.5f, 0.1f), 0.2f, 0.5f);
                        break;
                    }
                case "Hinokami Kagura":
                    {
                        Color fire = Col(c, new Color(1f, 0.4f, 0.1f));
                        Root(c, 0f);
                        // Ticks every 0.25 s starting 0.25 s in, so a 2 s dance hits each foe
                        // about eight times.
                        Aura(c, Mathf.Max(0.5f, c.duration), fire, 1f, 0f, 0f, 0f, 0f, delegate ()
                        {
                            foreach (DataHandler d in Foes(c, c.Pos, c.radius))
                            {
                                // The knockback points from the caster to each foe, flattened by
                                // Flat and scaled by 2. Every foe in radius also takes an
                                // 8-per-second burn for 2 s on each tick.
                                Hurt(c, d, c.amount, Flat(d.mainRig.position - c.Pos) * 2f, 1f);
                                Burn(c, d, 8f, 2f);
                            }
                            MC_PFx.Pulse(MC_PFx.Ground(c.Pos), 0.4f, c.radius, fire, 0.18f, 0.3f);
                        }, 0.25f);
                        break;
                    }
                case "Butterfly Sting":
                {
                    // With no target the move does nothing beyond the burst and flash above.
                    DataHandler t = Target(c, 25f);
                    // The stab itself deals a fixed 10. Amount is the poison per second.
                    if (t != null) R.StartCoroutine(DashThrough(c, new List<DataHandler> { t }, 10f,
                                                         Col(c, new Color(0.6f, 0.4f, 1f)), 0f,
                                                         d => Burn(c, d, c.amount, c.duration)));
                        break;
                }
                case "Obscuring Clouds":
                {
                    Color mist = Col(c, new Color(0.85f, 0.85f, 0.9f));
                    // For example, 50 gives a 0.5 move multiplier. Clamped to between 0 and 1, so
                    // 100 or more stops foes entirely.
                    float slow = Mathf.Clamp01(1f - c.amount / 100f);
                    // The invisibility runs on the caster's host and ends on its own timer, while
                    // the mist domain runs separately for the same length.
                    c.host.StartCoroutine(c.host.Invisible(Mathf.Max(0.5f, c.duration), mist));
                    // Ticks every 0.5 s with a 0.7 s slow, so the slow overlaps while foes stay in
                    // the mist.
                    R.StartCoroutine(Domain(c, pos, c.radius, Mathf.Max(0.5f, c.duration),
                                            new Color(0.85f, 0.85f, 0.9f, 0.7f), 0.5f, list =>
                        {
                            foreach (DataHandler d in list)
                                MC_TimedBuff.For(d)?.Set("mc_mist", slow, 0f, 0f, 0.7f);
                        }));
                    break;
                }
                case "Crazy Cutting":
                {
                        Color slash = Col(c, new Color(0.6f, 0.7f, 0.8f));
                        foreach (DataHandler d in Foes(c, pos, c.radius))
                            R.StartCoroutine(Barrage(c, d, c.count, c.amount, 0.06f, slash, c.radius, 2));
                        break;
                    }
                case "Exploding Blood":
                {
                        Color blood = Col(c, new Color(1f, 0.3f, 0.4f));
                        MC_ZoneRunner.Create(feet, c.radius, Mathf.Max(0.5f, c.duration),
                                            c.amount, c.amount * 0.5f, null, null, c.Team, true, c.unit, blood);
                        break;
                    }
                case "Demon Regeneration":
                {
                        Color demon = Col(c, new Color(0.8f, 0.1f, 0.2f));
                        // Only regeneration changes: move is 1 and attack, reduction and drain are
                        // 0, so amount 10 heals 10 per second for the duration.
                        Aura(c, Mathf.Max(0.5f, c.duration), demon, 1f, 0f, 0f, c.amount, 0f);
                        break;
                    }
                case "Kamehameha":
                {
                        // Beam presets differ only in width, charge and push. Their lengths come
                        // from c.radius and their times from c.duration, at least 0.2 s.
                        R.StartCoroutine(Beam(c, AimDir(c, Target(c, c.radius + 10f)), c.radius,
                                              1.4f, c.amount, 0.7f, Mathf.Max(0.2f, c.duration),
                                              Col(c, new Color(0.4f, 0.8f, 1f)), 25f));
                        break;
                    }
                case "Final Flash":
                {
                        // This is the widest, slowest-charging, hardest-pushing long beam: width
                        // 2.3, charge 1.1, push 30.
                        R.StartCoroutine(Beam(c, AimDir(c, Target(c, c.radius + 10f)), c.radius,
                                              2.3f, c.amount, 1.1f, Mathf.Max(0.2f, c.duration),
                                              Col(c, new Color(1f, 0.9f, 0.3f)), 30f));
                        break;
                    }
                case "Galick Gun":
                    {
                        // Galick Gun and Cero share a charge of 0.4 and a push of 18. They differ
                        // only in width, 1.3 against 1.2, and in colour.
                        R.StartCoroutine(Beam(c, AimDir(c, Target(c, c.radius + 10f)), c.radius,
                                              1.3f, c.amount, 0.4f, Mathf.Max(0.2f, c.duration),
                                              Col(c, new Color(0.65f, 0.3f, 1f)), 18f));
                        break;
                    }
                case "Cero":
                    {
                        R.StartCoroutine(Beam(c, AimDir(c, Target(c, c.radius + 10f)), c.radius,
                                              1.2f, c.amount, 0.4f, Mathf.Max(0.2f, c.duration),
                                              Col(c, new Color(1f, 0.15f, 0.2f)), 18f));
                        break;
                    }
                case "Special Beam Cannon":
                {
                        // A 0.3 s beam is 3 ticks. For example, 260 deals about 86.7 per tick.
                        R.StartCoroutine(Beam(c, AimDir(c, Target(c, c.radius)), c.radius,
                                              0.45f, c.amount, 1.2f, 0.3f,
                                              Col(c, new Color(0.9f, 1f, 0.4f)), 4f));
                        break;
                    }
                case "Byakurai":
                    {
                        // No charge, and 0.2 s is 2 ticks. For example, 110 deals 55 per tick.
                        R.StartCoroutine(Beam(c, AimDir(c, Target(c, c.radius)), c.radius,
                                              0.3f, c.amount, 0f, 0.2f,
                                              Col(c, new Color(0.9f, 0.95f, 1f)), 3f));
                        break;
                    }
                case "Spirit Bomb":
                {
                        R.StartCoroutine(SpiritBomb(c));
                        break;
                    }
                case "Destructo Disc":
                    {
                        DataHandler target = Target(c, c.radius);
                        GameObject d = MC_FxRework.Disc(Col(c, new Color(1f, 0.85f, 0.4f)), 0.65f);
                        // Pierces at 22 m/s, dealing amount to each enemy once, out to c.radius.
                        d.transform.localScale = Vector3.one * 1.4f;
                        // Starts 0.8 m up. With no target it flies to the point radius metres
                        // ahead.
                        R.StartCoroutine(Fly(c, d, pos + Vector3.up * 0.8f, target, pos + c.Forward * c.radius,
                                              22f, null, true, c.amount, c.radius));
                        break;
                    }
                case "Big Bang Attack":
                    {
                        // Copied to locals so the arrival callback uses the values from cast time.
                        float dmg = c.amount, rad = c.radius;
                        Color bb = Col(c, new Color(0.5f, 0.8f, 1f));
                        GameObject o = Orb(bb, 0.7f);
                        // The hollow ball the charging gathers into.
                        MC_FxRework.SwirlOn(o, bb, 0.6f, 4);
                        // Flight deals no damage and does not pierce, so the orb hurts only
                        // through the arrival callback, which explodes with the cast-time damage
                        // and radius. With no target it heads 20 m ahead.
                        R.StartCoroutine(Fly(c, o, pos + c.Forward * 0.8f, Target(c, 40f),
                                              pos + c.Forward * 20f, 30f, (at) =>
                            {
                                Explode(c, at, dmg, rad, 600f);
                                MC_FxRework.BigBang(at, rad, bb);
                            }, false, 0f, 40f));
                        break;
                    }
                case "Ki Blast Barrage":
                    {
                        R.StartCoroutine(KiBarrage(c));
                        break;
                    }
                case "Flash Step":
                case "Instant Transmission":
                {
                        DataHandler t = Target(c, c.radius);
                        if (t != null)
                        {
                            // One case serves both names; only the dash colour depends on which
                            // one it is.
                            Color step = Col(c, a.Name == "Flash Step" ? new Color(0.9f, 0.9f, 1f) : new Color(1f, 0.85f, 0.3f));
                            R.StartCoroutine(DashThrough(c, new List<DataHandler> { t }, c.amount, step, 0f));
                        }
                        break;
                    }
                case "Solar Flare":
                {
                        float stun = c.duration;
                        MC_PFx.Pulse(feet, 0.3f, c.radius, Color.white, 0.4f, 0.4f);
                        MC_PFx.Pulse(pos + Vector3.up * 1f, 0.3f, c.radius * 0.6f, new Color(1f, 1f, 0.8f), 0.4f, 0.3f);
                        // Freeze is used as the stun.
                        foreach (DataHandler d in Foes(c, pos, c.radius)) Freeze(d, stun, pos);
                        break;
                    }
                case "Kaioken":
                    {
                        Color aura = Col(c, new Color(1f, 0.15f, 0.15f));
                        float seconds = Mathf.Max(0.5f, c.duration);
                        // For example, 80 gives 1.4× move and 0.8 attack. It also drains 2% of max
                        // health per second.
                        Aura(c, seconds, aura, 1f + c.amount / 200f, c.amount / 100f, 0f, 0f, 2f);
                        break;
                    }
                case "Super Saiyan":
                    {
                        Color gold = Col(c, new Color(1f, 0.85f, 0.2f));
                        float seconds = Mathf.Max(0.5f, c.duration);
                        // For example, 60 gives 1.3× move and 0.6 attack, with 0.3 reduction and 5
                        // regen per second.
                        Aura(c, seconds, gold, 1f + c.amount / 200f, c.amount / 100f, 0.3f, 5f, 0f);
                        MC_PFx.Pulse(feet, 0.2f, 4f, new Color(1f, 0.9f, 0.3f), 0.3f, 0.5f);
                        break;
                    }
                case "Afterimage":
                    {
                        // The dodge lasts at least 0.2 s even when the duration is zero.
                        float dodge = Mathf.Max(0.2f, c.duration);
                        // Full reduction for the dodge time. The sidestep is 3 m to a random side.
                        MC_TimedBuff.For(c.data)?.Set("mc_afterimage", 1f, 0f, 1f, dodge);
                        // The cross product with up gives the caster's sideways axis, and the
                        // random sign picks left or right with even odds.
                        Vector3 side = Vector3.Cross(Vector3.up, c.Forward) * (UnityEngine.Random.value < 0.5f ? -3f : 3f);
                        MC_PFx.Pulse(feet, 1.2f, 0.2f, new Color(1f, 1f, 1f, 0.7f), 0.1f, 0.6f);
                        // Because Teleport takes an offset, side moves the caster 3 m from where
                        // it stands.
                        MC_UnitOps.Teleport(c.data, side);
                        break;
                    }
                case "Getsuga Tensho":
                    {
                        R.StartCoroutine(Wave(c, AimDir(c, Target(c, c.radius + 5f)),
                                              c.radius, 4f, c.amount, 22f,
                                              Col(c, new Color(0.15f, 0.05f, 0.1f)), 6f, 2f));
                        break;
                    }
                case "Bankai":
                    {
                        Color red = Col(c, new Color(0.6f, 0.05f, 0.1f));
                        foreach (DataHandler d in Foes(c, pos, c.radius))
                            Hurt(c, d, 20f, Flat(d.mainRig.position - pos) * 12f, 4f);
                        MC_PFx.Pulse(feet, 0.2f, c.radius, red, 0.4f, 0.5f);
                        {
                            float seconds = Mathf.Max(0.5f, c.duration);
                            // For example, 100 gives 1.5× move, 1 attack and 0.4 reduction. The
                            // bare block only keeps seconds local.
                            Aura(c, seconds, red, 1f + c.amount / 200f, c.amount / 100f, 0.4f);
                        }
                        break;
                    }
                case "Senbonzakura":
                {
                        Color petal = Col(c, new Color(1f, 0.55f, 0.75f));
                        // Centres on the target's position when Target finds one within 40, and
                        // otherwise on the caster.
                        Vector3 centre = Target(c, 40f) != null ? Target(c, 40f).mainRig.position : pos;
                        // A tick every 0.2 s at a fifth of amount works out to amount per second.
                        // For example, 40 gives 8 per tick.
                        float per = c.amount * 0.2f, rad = c.radius;
                        R.StartCoroutine(Domain(c, centre, c.radius, Mathf.Max(0.5f, c.duration),
                                                petal, 0.2f, list =>
                        {
                            for (int i = 0; i < 3; i++)
                                MC_FxPlus.Glow(centre + UnityEngine.Random.insideUnitSphere * rad,
                                               Color.Lerp(petal, Color.white, 0.6f), 0.35f, 0.12f, true);
                            // Every tick also scatters three glows at random points within the
                            // radius around the fixed centre.
                            foreach (DataHandler d in list)
                                Hurt(c, d, per, Vector3.zero, 0f);
                        }));
                        break;
                    }
                case "Hollow Mask":
                    {
                        Color mask = Col(c, new Color(0.95f, 0.95f, 0.95f));
                        float seconds = Mathf.Max(0.5f, c.duration);
                        // Divides by 150 rather than 200. For example, 80 gives about 1.53× move.
                        Aura(c, seconds, mask, 1f + c.amount / 150f, c.amount / 100f, 0.1f);
                        break;
                    }
                case "Raikoho Storm":
                {
                        Color lightning = Col(c, new Color(1f, 0.95f, 0.4f));
                        // With no target in 40, the storm lands 6 m ahead of the caster.
                        Vector3 centre = Target(c, 40f) != null ? Target(c, 40f).mainRig.position : pos + c.Forward * 6f;
                        Vector3 ground = MC_PFx.Ground(centre);
                        // Five bolts within 60% of the radius, laid flat at ground height.
                        for (int i = 0; i < 5; i++)
                        {
                            Vector3 strike = ground + UnityEngine.Random.insideUnitSphere * c.radius * 0.6f;
                            // insideUnitSphere also has a vertical part, so y is reset to keep
                            // each strike on the ground plane.
                            strike.y = ground.y;
                            MC_PFx.Bolt(strike + Vector3.up * 16f, strike, lightning, 0.12f, 0.35f);
                        }
                        MC_PFx.Pulse(ground, 0.2f, c.radius, lightning, 0.2f, 0.4f);
                        foreach (DataHandler d in Foes(c, centre, c.radius))
                        {
                            Hurt(c, d, c.amount, Vector3.zero, 3f);
                            // Every foe within radius of the centre takes amount and is frozen for
                            // the duration, with the storm's centre as the source point.
                            Freeze(d, c.duration, centre);
                        }
                        break;
                    }
                case "Rasengan":
                {
                        DataHandler target = Target(c, c.radius);
                        // Leaves before the colour and dash are set up, so a missing target costs
                        // nothing beyond the burst and flash.
                        if (target == null) break;
                        Color sphere = Col(c, new Color(0.4f, 0.75f, 1f));
                        R.StartCoroutine(DashThrough(c, new List<DataHandler> { target },
                                                     c.amount, sphere, 0f, d =>
                            {
                                // On contact the target is thrown 18 outward and 6 up, on top of
                                // the amount dealt by the dash.
                                MC_UnitOps.Impulse(d, Flat(d.mainRig.position - c.Pos) * 18f + Vector3.up * 6f);
                                MC_FxRework.SpiralHit(d.mainRig.position, Flat(d.mainRig.position - c.Pos), sphere);
                            }));
                        break;
                    }
                case "Rasenshuriken":
                    {
                        Color sphere = Col(c, new Color(0.6f, 0.9f, 1f));
                        // Ticks every dur / 10, starting at once, give about ten ticks of a tenth
                        // each. For example, 220 gives 22 per tick.
                        float rad = c.radius, per = c.amount / 10f;
                        // At least 0.3 s, so the tick dur / 10 is at least 0.03 s. For example,
                        // 0.5 s gives 0.05 s ticks.
                        float dur = Mathf.Max(0.3f, c.duration);
                        R.StartCoroutine(Fly(c, MC_FxRework.Shuriken(sphere, 0.8f),
                                           pos + c.Forward * 1f, Target(c, 40f),
                                           pos + c.Forward * 20f, 18f, (at) =>
                                               {
                                                   MC_FxRework.WindSphere(at, rad, dur, sphere);
                                                   // The wind domain starts only on arrival and is
                                                   // centred where the shuriken landed, not on the
                                                   // caster.
                                                   R.StartCoroutine(Domain(c, at, rad, dur, sphere, dur / 10f,
                                                                           list =>
                                                     {
                                                         foreach (DataHandler d in list)
                                                             Hurt(c, d, per, Vector3.zero, 0.5f);
                                                     }));
                                               }, false, 0f, 40f));
                        break;
                    }
                case "Shadow Clone Jutsu":
                    {
                        // Clone health is kept between 1% and 100%.
                        c.host.SummonCopies(c.bp, c.count, pos, Mathf.Clamp(c.amount, 1f, 100f),
                                            Col(c, new Color(1f, 0.6f, 0.2f)), 0f);
                        break;
                    }
                case "Chidori":
                    {
                        float stun = c.duration;
                        // Captured at cast time, so the freeze's source point is where the dash
                        // began.
                        Vector3 from = pos;
                        DashLine(c, AimDir(c, Target(c, 30f)), c.radius, c.amount,
                                 Col(c, new Color(0.6f, 0.8f, 1f)), d => Freeze(d, stun, from));
                        break;
                    }
                case "Amaterasu":
                    {
                        // Looks for a target within a fixed 40, not radius.
                        DataHandler d = Target(c, 40f);
                        if (d == null) break;
                        // Burns at amount per second for at least 0.5 s, and the black flames are
                        // shown for the same time.
                        Burn(c, d, c.amount, Mathf.Max(0.5f, c.duration));
                        MC_AbilityFx.BlackFlames(d, Mathf.Max(0.5f, c.duration));
                        MC_Vfx.GlowEyes(c.unit, new Color(0.8f, 0.05f, 0.1f), 1.2f);
                        break;
                    }
                case "Susanoo":
                    {
                        Color susanoo = Col(c, new Color(0.6f, 0.3f, 1f));
                        float seconds = Mathf.Max(0.5f, c.duration);
                        // Once a second, a 70° cone swipes the nearest foe within radius + 2 m.
                        Aura(c, seconds, susanoo, 1f, 0f, 0.6f, 0f, 0f, delegate ()
                        {
                            // The nearest foe is looked up again on each tick, so the swipes
                            // follow whichever foe is closest at that moment.
                            DataHandler d = MC_PQ.Nearest(c.Pos, c.radius + 2f, true, c.Team, false, null);
                            if (d != null)
                            {
                                Cone(c, Flat(d.mainRig.position - c.Pos), c.radius, 70f, c.amount,
                                     8f, 3f, susanoo);
                                Vector3 outAt = Flat(d.mainRig.position - c.Pos);
                                // The arc's up axis is tipped 18° around the outward direction, so
                                // the swipe leans rather than cutting flat.
                                Vector3 up = Quaternion.AngleAxis(18f, outAt) * Vector3.up;
                                // The arc's size is capped at 3.5 even when the radius is larger.
                                MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, c.data,
                                                 c.Pos + Vector3.up * 1.2f - outAt * 0.8f, outAt, up,
                                                 Mathf.Min(c.radius, 3.5f), 150f, susanoo, 0.45f, 0.8f);
                            }
                        }, 1f);
                        break;
                    }
                case "Almighty Push":
                    {
                        MC_AbilityFx.PushRing(pos, c.radius, Col(c, new Color(0.8f, 0.8f, 1f)));
                        foreach (DataHandler d in Foes(c, pos, c.radius))
                            Hurt(c, d, c.amount, Flat(d.mainRig.position - pos) * 25f, 6f);
                        break;
                    }
                case "Universal Pull":
                    {
                        DataHandler t = Target(c, c.radius);
                        if (t == null) break;
                        // Points from the target back to the caster, so the impulse draws it in.
                        Vector3 to = pos - t.mainRig.position;
                        // The pull strength is three times the distance, capped at 30. For
                        // example, 8 m gives 24 and 12 m gives 30.
                        MC_UnitOps.Impulse(t, to.normalized * Mathf.Min(30f, to.magnitude * 3f) + Vector3.up * 3f);
                        MC_AbilityFx.Pull(pos, t.mainRig.position, Col(c, new Color(0.7f, 0.6f, 1f)));
                        Vector3 at = pos;
                        float hold = c.duration;
                        // The hold starts 0.5 s later, so the pull lands first.
                        MC_PQ.Later(0.5f, () => Freeze(t, hold, at));
                        break;
                    }
                case "Chibaku Tensei":
                    {
                        R.StartCoroutine(Chibaku(c));
                        break;
                    }
                case "Kamui":
                    {
                        DataHandler t = Target(c, c.radius);
                        if (t == null) break;
                        // A random compass direction scaled by amount, so amount is the distance
                        // thrown. For example, 10 sends the target about 10 m away before the
                        // ground snap.
                        Vector3 away = UnityEngine.Quaternion.AngleAxis(
                            UnityEngine.Random.value * 360f, Vector3.up) * Vector3.forward * c.amount;
                        Vector3 dest = MC_PFx.Ground(t.mainRig.position + away);
                        MC_PFx.Pulse(t.mainRig.position, 1.5f, 0.05f,
                                     new Color(0.4f, 0.2f, 0.6f), 0.15f, 0.5f);
                        // Sends the unit to 1 m above the ground there. Teleport takes an offset.
                        MC_UnitOps.Teleport(t, dest + Vector3.up * 1f - t.mainRig.position);
                        MC_PFx.Pulse(dest, 0.05f, 1.5f,
                                     new Color(0.4f, 0.2f, 0.6f), 0.15f, 0.5f);
                        MC_FxRework.Vortex(dest + Vector3.up, new Color(0.35f, 0.15f, 0.55f), 1.4f, 0.5f, false);
                        // The freeze after the throw is a fixed 1 s.
                        Freeze(t, 1f, dest);
                        break;
                    }
                case "Sage Mode":
                    {
                        Color sage = Col(c, new Color(1f, 0.55f, 0.1f));
                        float seconds = Mathf.Max(0.5f, c.duration);
                        // Move 1.2, attack 0.3 and reduction 0.15 are fixed, and amount is
                        // regeneration per second.
                        Aura(c, seconds, sage, 1.2f, 0.3f, 0.15f, c.amount, 0f);
                        break;
                    }
                case "Gum-Gum Pistol":
                {
                        DataHandler t = Target(c, c.radius);
                        if (t != null) R.StartCoroutine(MC_AbilityFx.Pistol(c, t));
                        break;
                    }
                case "Rapid Barrage":
                case "Gum-Gum Gatling":
                {
                        DataHandler t = Target(c, c.radius);
                        // The colour and the last argument both depend on the name: 1 for Gum-Gum
                        // Gatling, 0 for Rapid Barrage.
                        if (t != null) R.StartCoroutine(Barrage(c, t, c.count, c.amount, 0.05f,
                            Col(c, name == "Rapid Barrage" ? new Color(0.6f, 0.4f, 1f) : new Color(1f, 0.75f, 0.55f)), c.radius, name == "Gum-Gum Gatling" ? 1 : 0));
                        break;
                    }
                case "Gear Second":
                    {
                        Color gear = Col(c, new Color(1f, 0.6f, 0.7f));
                        float seconds = Mathf.Max(0.5f, c.duration);
                        // Also drains 1% of max health per second.
                        Aura(c, seconds, gear, 1f + c.amount / 100f, c.amount / 100f, 0f, 0f, 1f);
                        break;
                    }
                case "Gear Fourth":
                    {
                        // A real size change, as boundman is.
                        if (!c.host.giant) c.host.StartCoroutine(c.host.Giant(1.6f, Mathf.Max(0.5f, c.duration)));
                        Color gear = Col(c, new Color(0.8f, 0.2f, 0.2f));
                        float seconds = Mathf.Max(0.5f, c.duration);
                        // Move stays at 1 and reduction is a fixed 0.25. For example, 60 gives 0.6
                        // attack.
                        Aura(c, seconds, gear, 1f, c.amount / 100f, 0.25f, 0f, 0f);
                        break;
                    }
                case "Conqueror's Haki":
                    {
                        Color haki = Col(c, new Color(0.25f, 0f, 0.35f));
                        MC_AbilityFx.Haki(c, haki);
                        foreach (DataHandler d in Foes(c, pos, c.radius))
                        {
                            // Health at or below amount percent of max faints the unit. For
                            // example, 25 on a 1000-max unit faints it at 250 or less. This goes
                            // straight to MC_PFx.Damage, not through Hurt.
                            if (d.health / Mathf.Max(1f, d.maxHealth) * 100f <= c.amount)
                                MC_PFx.Damage(d, d.health + 99999f, Vector3.down, c.unit);
                            else
                                MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Fear,
                                                      Mathf.Max(0.3f, c.duration), 0f, pos, haki, Team.Team1);
                        }
                        break;
                    }
                case "Three-Sword Tornado":
                    {
                        R.StartCoroutine(Wave(c, AimDir(c, Target(c, c.radius + 5f)),
                                              c.radius, 2.5f, c.amount, 14f,
                                              Col(c, new Color(0.4f, 0.9f, 0.5f)), 2f, 9f));
                        break;
                    }
                case "Diable Jambe":
                {
                        DataHandler t = Target(c, c.radius);
                        if (t == null) break;
                        // Copied at cast time. The hit launches the target 14 up and burns it at
                        // 20 per second for this long.
                        float burn = c.duration;
                        R.StartCoroutine(DashThrough(c, new List<DataHandler> { t }, c.amount,
                                                     Col(c, new Color(1f, 0.4f, 0.1f)), 0f, d =>
                            {
                                MC_UnitOps.Impulse(d, Vector3.up * 14f);
                                Burn(c, d, 20f, burn);
                            }));
                        break;
                    }
                case "Room - Shambles":
                    {
                        Color room = Col(c, new Color(0.5f, 0.8f, 1f));
                        MC_PFx.Pulse(feet, 0.2f, c.radius, room, 0.25f, 0.8f);
                        // Built once, so the spot list below lines up index by index with this
                        // one.
                        var foes = Foes(c, pos, c.radius);
                        var spots = new List<Vector3>();
                        foreach (DataHandler d in foes) spots.Add(d.mainRig.position);
                        // A Fisher–Yates shuffle. A unit may draw its own spot and stay put.
                        for (int i = 0; i < spots.Count; i++)
                        {
                            // The int Range leaves out its upper bound, so j runs from i to the
                            // last index.
                            int j = UnityEngine.Random.Range(i, spots.Count);
                            Vector3 swap = spots[i]; spots[i] = spots[j]; spots[j] = swap;
                        }
                        for (int i = 0; i < foes.Count; i++)
                        {
                            // Spots were built from the same list, so index i exists for every
                            // foe.
                            MC_UnitOps.Teleport(foes[i], spots[i] - foes[i].mainRig.position);
                            MC_PFx.Pulse(spots[i], 0.1f, 0.8f, room, 0.06f, 0.3f);
                        }
                        break;
                    }
                case "Seismic Quake":
                {
                        R.StartCoroutine(QuakeLine(c, AimDir(c, Target(c, c.radius + 5f))));
                        break;
                    }
                case "Black Flash":
                case "Jajanken - Rock":
                case "Divergent Fist":
                {
                        // The three names share one routine, which is passed the name.
                        R.StartCoroutine(BigPunch(c, name));
                        break;
                    }
                case "Blue":
                    {
                        R.StartCoroutine(BlueRoutine(c));
                        break;
                    }
                case "Red":
                    {
                        Color red = Col(c, new Color(1f, 0.15f, 0.15f));
                        // Copied to locals as in Big Bang Attack.
                        float dmg = c.amount, rad = c.radius;
                        GameObject o = Orb(red, 0.5f);
                        // With no target in 40, it flies 15 m ahead at 35.
                        R.StartCoroutine(Fly(c, o, pos + c.Forward * 1f, Target(c, 40f),
                                              pos + c.Forward * 15f, 35f, (at) =>
                            {
                                MC_PFx.Pulse(MC_PFx.Ground(at), 0.2f, rad, red, 0.35f, 0.4f);
                                MC_FxRework.Ring(at, Vector3.up, red, 0.3f, rad, 0.4f);
                                MC_FxPlus.Glow(at, red, rad, 0.3f, true);
                                MC_FxPlus.Streaks(at, red, 40, 16f, 0.35f, 0.1f, 0f);
                                foreach (DataHandler d in Foes(c, at, rad))
                                    Hurt(c, d, dmg, Flat(d.mainRig.position - at) * 28f, 6f);
                            }));
                        break;
                    }
                case "Hollow Purple":
                    {
                        Color purple = Col(c, new Color(0.6f, 0.2f, 1f));
                        GameObject orb = Orb(purple, 3f);
                        // Hidden while the caster is rooted. It launches after 0.45 s only if the
                        // orb and the caster are still there; otherwise it is removed.
                        orb.SetActive(false);
                        // The root is 1.25 s long, so the caster is still rooted when the orb
                        // launches at 0.45 s.
                        Root(c, 1.25f);
                        Vector3 pStart = pos + c.Forward * 2f + Vector3.up * 0.5f;
                        // Worked out at cast time, so the orb flies toward where the aim pointed
                        // when the move began, radius metres out.
                        Vector3 pEnd = pos + AimDir(c, Target(c, 40f)) * c.radius;
                        float pDamage = c.amount, pRange = c.radius;
                        MC_PQ.Later(0.45f, () =>
                        {
                            if (orb == null || !MC_PFx.Alive(c.data)) { if (orb != null) UnityEngine.Object.Destroy(orb); return; }
                            orb.SetActive(true);
                            MC_FxRework.SwirlOn(orb, purple, 1.8f, 8);
                            MC_FxRework.Trench(orb, purple, 1.8f);
                            // With no target and piercing on, it deals pDamage along its path out
                            // to pRange.
                            R.StartCoroutine(Fly(c, orb, pStart, null, pEnd, 16f, null, true,
                                                 pDamage, pRange));
                        });
                        break;
                    }
                case "Infinite Void":
                {
                        R.StartCoroutine(Domain(c, pos, c.radius, Mathf.Max(0.5f, c.duration), Col(c, new Color(0.4f, 0.7f, 1f)), 0.5f, list =>
                        {
                            foreach (DataHandler d in list)
                            {
                                // A 0.7 s hold against a 0.5 s tick keeps foes held continuously
                                // while inside.
                                MC_Freeze.HoldUnit(d, c, Time.time + 0.7f, false, 1f);
                                // The component is added the first time and reused after that, so
                                // repeated ticks only refresh its fields.
                                MC_Vulnerable vuln = d.unit.GetComponent<MC_Vulnerable>()
                                    ?? d.unit.gameObject.AddComponent<MC_Vulnerable>();
                                // Refreshed on every tick, so the extra damage lasts 0.7 s past
                                // the last one.
                                vuln.extra = 0.5f;
                                vuln.until = Time.time + 0.7f;
                                // The caster is recorded as the source of the extra damage.
                                vuln.by = c.unit;
                            }
                        }));
                        break;
                    }
                case "Malevolent Shrine":
                    {
                        Color shrine = Col(c, new Color(0.8f, 0.05f, 0.05f));
                        // Each foe inside takes amount every 0.3 s. For example, 10 works out to
                        // about 33 per second.
                        R.StartCoroutine(Domain(c, pos, c.radius, Mathf.Max(0.5f, c.duration), shrine, 0.3f, list =>
                        {
                            foreach (DataHandler d in list)
                            {
                                Vector3 at = d.mainRig.position;
                                // The random direction sets each slash's tilt.
                                Vector3 pts = UnityEngine.Random.onUnitSphere;
                                MC_SlashVary.Arc(MC_SlashVary.Look.Thin, c.data,
                                                 at - pts * 0.6f, Vector3.Cross(pts, Vector3.up).normalized, pts,
                                                 1.1f, 120f, shrine, 0.3f, 0.25f);
                                Hurt(c, d, c.amount, Vector3.zero);
                            }
                        }));
                        break;
                    }
                case "Boogie Woogie":
                    {
                        DataHandler target = Target(c, c.radius);
                        if (target == null) break;
                        // Both positions are read before either teleport, so each unit goes to the
                        // other's old spot.
                        Vector3 here = pos, there = target.mainRig.position;
                        MC_UnitOps.Teleport(c.data, there - here);
                        MC_UnitOps.Teleport(target, here - there);
                        MC_PFx.Pulse(MC_PFx.Ground(here), 0.1f, 1.2f, Color.white, 0.08f, 0.3f);
                        MC_PFx.Pulse(MC_PFx.Ground(there), 0.1f, 1.2f, Color.white, 0.08f, 0.3f);
                        // The source point is the target's old spot, where the caster now stands.
                        Freeze(target, c.duration, there);
                        break;
                    }
                case "Cleave":
                    {
                        DataHandler t = Target(c, c.radius);
                        if (t == null) break;
                        Color red = Col(c, new Color(0.9f, 0.1f, 0.1f));
                        Vector3 at = t.mainRig.position;
                        Vector3 outAt = Flat(at - pos);
                        MC_SlashVary.Arc(MC_SlashVary.Look.X, c.data, at - outAt * 1.5f,
                            outAt, Vector3.up, 1.5f, 130f, red, 0.4f, 0.4f);
                        // Amount plus amount per thousand of max health. For example, 40 on a
                        // 2000-max target deals 40 + 80 = 120.
                        Hurt(c, t, c.amount + t.maxHealth * c.amount / 1000f, Vector3.zero, 1f);
                        break;
                    }
                case "Dismantle":
                {
                        Color red = Col(c, new Color(0.9f, 0.1f, 0.1f));
                        // Aims at a target within radius + 5, the same reach used by the cone
                        // moves below.
                        Vector3 outward = AimDir(c, Target(c, c.radius + 5f));
                        Vector3 sideways = Vector3.Cross(Vector3.up, outward);
                        for (int i = 0; i < c.count; i++)
                        {
                            // Spread evenly across ±40% of the radius. A single slash sits in the
                            // centre.
                            float offset = c.count == 1 ? 0f : Mathf.Lerp(-c.radius * 0.4f, c.radius * 0.4f, i / (float)(c.count - 1));
                            Vector3 at = pos + outward * c.radius * 0.6f + sideways * offset;
                            // Every other slash has its sideways axis flipped, so neighbouring
                            // arcs cross.
                            Vector3 across = sideways * (i % 2 == 0 ? 1f : -1f) + Vector3.up * 0.6f;
                            MC_SlashVary.Arc(MC_SlashVary.Look.Ribbon, c.data, at - outward * 0.5f,
                                             across.normalized, Vector3.Cross(across.normalized, outward).normalized, 1.4f,
                                             140f, red, 0.35f, 0.3f);
                        }
                        foreach (DataHandler d in Foes(c, pos, c.radius))
                        {
                            // Only foes within 35° either side of the aim, a 70° fan, are hit.
                            if (Vector3.Angle(outward, Flat(d.mainRig.position - pos)) > 35f)
                                continue;
                            for (int i = 0; i < c.count; i++)
                                if (UnityEngine.Random.value < 0.6f) Hurt(c, d, c.amount, Vector3.zero);
                        }
                        break;
                    }
                case "Ten Shadows - Divine Dogs":
                    {
                        Color shadow = Col(c, new Color(0.15f, 0.15f, 0.2f));
                        MC_PFx.Pulse(feet, 2f, 0.2f, shadow, 0.3f, 0.6f);
                        // A named unit is summoned. Otherwise copies of the caster are summoned at
                        // 35% health.
                        if (!string.IsNullOrEmpty(c.S("unit"))) c.host.Summon(c.S("unit"), c.count, pos + c.Forward * 2f, shadow);
                        else c.host.SummonCopies(c.bp, c.count, pos + c.Forward * 2f, 35f, shadow, 0f);
                        break;
                    }
                case "Nue":
                    {
                        DataHandler target = Target(c, 40f);
                        // With no target, the bolt lands 6 m ahead.
                        Vector3 at = target != null ? target.mainRig.position : pos + c.Forward * 6f;
                        Color nue = Col(c, new Color(0.7f, 0.8f, 1f));
                        Vector3 ground = MC_PFx.Ground(at);
                        MC_PFx.Bolt(ground + Vector3.up * 14f - c.Forward * 4f, ground, nue, 0.2f, 0.4f);
                        MC_PFx.Pulse(ground, 0.2f, c.radius, nue, 0.2f, 0.4f);
                        // Every foe within radius of the strike point takes amount and is frozen
                        // for the duration.
                        foreach (DataHandler d in Foes(c, at, c.radius))
                        {
                            Hurt(c, d, c.amount, Vector3.zero, 2f);
                            Freeze(d, c.duration, at);
                        }
                        break;
                    }
                case "Resonance":
                    {
                        DataHandler target = Target(c, 40f);
                        if (target == null) break;
                        Color resonance = Col(c, new Color(0.85f, 0.75f, 0.3f));
                        MC_PFx.Bolt(pos + Vector3.up * 0.5f, target.mainRig.position, new Color(0.7f, 0.7f, 0.7f), 0.03f, 0.25f);
                        // The struck target takes the full amount with no push.
                        Hurt(c, target, c.amount, Vector3.zero, 0f);
                        // Every enemy near the struck one takes an echo of the struck hit.
                        foreach (DataHandler d in Foes(c, target.mainRig.position, c.radius))
                        {
                            // Skips the struck target so it is not hit a second time.
                            if (d == target) continue;
                            MC_PFx.Bolt(target.mainRig.position, d.mainRig.position, resonance, 0.05f, 0.35f);
                            // The echo deals 70% to each other foe in range, without knockback.
                            Hurt(c, d, c.amount * 0.7f, Vector3.zero, 1f);
                        }
                        MC_PFx.Pulse(target.mainRig.position, 0.1f, c.radius, resonance, 0.12f, 0.4f);
                        break;
                    }
                case "Cursed Speech - Don't Move":
                    {
                        MC_PFx.Pulse(feet, 0.2f, c.radius, Col(c, new Color(0.6f, 0.3f, 0.9f)), 0.25f, 0.5f);
                        foreach (DataHandler d in Foes(c, pos, c.radius)) Freeze(d, c.duration, pos);
                        break;
                    }
                case "Fuga":
                    {
                        float dmg = c.amount, rad = c.radius, burn = c.duration;
                        Color fire = Col(c, new Color(1f, 0.4f, 0.05f));
                        GameObject arrow = Orb(fire, 0.4f);
                        // Stretched along z so the orb looks like an arrow.
                        arrow.transform.localScale = new Vector3(0.35f, 0.35f, 1.6f);
                        MC_FxPlus.Flames(arrow.transform, fire, 3f, 90f, 0.5f, 0.2f, 0.3f);
                        // Rooted for 0.6 s while the arrow flies 40 m/s toward a target within 50,
                        // or 25 m ahead when there is none.
                        Root(c, 0.6f);
                        R.StartCoroutine(Fly(c, arrow, pos + c.Forward + Vector3.up * 0.4f,
                                              Target(c, 50f), pos + c.Forward * 25f, 40f, (at) =>
                            {
                                Explode(c, at, dmg, rad, 900f);
                                MC_FxPlus.Pillar(MC_PFx.Ground(at), fire, rad * 0.5f, rad * 4f, 1.2f);
                                MC_FxPlus.Eruption(MC_PFx.Ground(at), fire, Mathf.Clamp(rad / 3f, 0.6f, 3f), true);
                                // Besides the explosion, every foe within rad of the impact burns
                                // at 20 per second for the cast's duration.
                                foreach (DataHandler d in Foes(c, at, rad)) Burn(c, d, 20f, burn);
                            }, false, 0f, 40f));
                        break;
                    }
                case "Speed Force":
                {
                    R.StartCoroutine(SpeedForce(c));
                    break;
                }
                case "Lightning Throw":
                {
                        DataHandler target = Target(c, c.radius);
                        if (target == null) break;
                        Color bolt = Col(c, new Color(1f, 0.85f, 0.1f));
                        Vector3 from = pos + Vector3.up * 0.4f;
                        Vector3 to = target.mainRig.position;
                        // Six short bolts joined end to end read as an arc, not a beam.
                        Vector3 prev = from;
                        // Points 1 to 5 get up to 0.6 m of random offset. The sixth has none, so
                        // the chain ends exactly on the target.
                        for (int i = 1; i <= 6; i++)
                        {
                            Vector3 step = Vector3.Lerp(from, to, i / 6f)
                                         + (i < 6 ? UnityEngine.Random.insideUnitSphere * 0.6f : Vector3.zero);
                            MC_PFx.Bolt(prev, step, bolt, 0.1f, 0.4f);
                            prev = step;
                        }
                        // The hit pushes 8 along the flat direction from the throw point, and the
                        // target is then frozen for a fixed 0.5 s.
                        Hurt(c, target, c.amount, Flat(to - from) * 8f, 3f);
                        Freeze(target, 0.5f, from);
                        break;
                    }
                case "Infinite Mass Punch":
                {
                        DataHandler target = Target(c, c.radius);
                        if (target == null) break;
                        MC_AbilityFx.InfiniteMassPunch(c, target);
                        break;
                    }
                case "Speed Mirage":
                    {
                        Color glint = Col(c, new Color(1f, 0.85f, 0.1f));
                        // 1.3× move and full reduction for the dodge time.
                        MC_TimedBuff.For(c.data)?.Set("mc_mirage", 1.3f, 0f, 1f, Mathf.Max(0.2f, c.duration));
                        for (int i = 0; i < 6; i++)
                            MC_PFx.Pulse(feet + Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward * 1.5f,
                                         0.8f, 0.1f, glint, 0.06f, 0.5f);
                        // Clones get amount as their health percentage, kept between 1% and 100%
                        // as for Shadow Clone Jutsu.
                        c.host.SummonCopies(c.bp, c.count, pos, Mathf.Clamp(c.amount, 1f, 100f), glint, 0f);
                        break;
                    }
                case "Speed Tornado":
                {
                        Color vortex = Col(c, new Color(1f, 0.85f, 0.1f));
                        // The damage timing works as in Senbonzakura, but the swirl centres on
                        // where the caster is now, not on the fixed domain centre.
                        float per = c.amount * 0.2f, rad = c.radius;
                        R.StartCoroutine(Domain(c, pos, c.radius, Mathf.Max(0.5f, c.duration), vortex, 0.2f, list =>
                        {
                            Vector3 at = c.Pos;
                            for (int i = 0; i < 4; i++)
                            {
                                float ang = UnityEngine.Random.value * 360f;
                                // Each arc runs 40° around a circle at 80% of the radius, and its
                                // end is raised up to 4 m.
                                Vector3 arcFrom = at + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * rad * 0.8f;
                                Vector3 arcTo = at + Quaternion.AngleAxis(ang + 40f, Vector3.up)
                                          * Vector3.forward * rad * 0.8f
                                          + Vector3.up * UnityEngine.Random.Range(0f, 4f);
                                MC_PFx.Bolt(arcFrom, arcTo, vortex, 0.05f, 0.2f);
                            }
                            foreach (DataHandler d in list)
                            {
                                Vector3 towards = at - d.mainRig.position;
                                // The side axis is level and at right angles to the pull, so it
                                // gives the spin.
                                Vector3 side = Vector3.Cross(Vector3.up, towards).normalized;
                                // Pulls inward 1.5, spins 2.5 sideways and lifts 1.8 on every
                                // tick.
                                MC_UnitOps.Impulse(d, towards.normalized * 1.5f + side * 2.5f + Vector3.up * 1.8f);
                                Hurt(c, d, per, Vector3.zero);
                            }
                        }));
                        break;
                    }
                case "Phasing":
                {
                        // Move 1, attack 0 and reduction 1 for at least 0.2 s.
                        Aura(c, Mathf.Max(0.2f, c.duration), Col(c, new Color(1f, 0.9f, 0.5f)), 1f, 0f, 1f);
                        break;
                    }
                case "Speed Blitz":
                {
                        // Takes the count nearest foes within radius rather than within a fixed
                        // range.
                        R.StartCoroutine(DashThrough(c, NearestFoes(c, c.count, c.radius), c.amount,
                                                     Col(c, new Color(1f, 0.85f, 0.1f)), 0.05f));
                        break;
                    }
                case "Speed Steal":
                    {
                        Color stolen = Col(c, new Color(1f, 0.85f, 0.1f));
                        var foes = Foes(c, pos, c.radius);
                        // Kept between 0% and 95%. For example, 50 leaves foes at 0.5× move and
                        // -0.25 attack.
                        float take = Mathf.Clamp(c.amount, 0f, 95f) / 100f;
                        foreach (DataHandler hit in foes)
                        {
                            // The defenders slow down by what is taken.
                            MC_TimedBuff.For(hit)?.Set("mc_stolen", 1f - take, -take * 0.5f, 0f,
                                                       Mathf.Max(0.5f, c.duration));
                            MC_PFx.Bolt(hit.mainRig.position, pos, stolen, 0.05f, 0.4f);
                        }
                        // Gains 0.4 × take per foe, capped at 2. For example, 50% on 3 foes gives
                        // 0.6, so 1.6× move and 0.3 attack.
                        float rob = Mathf.Min(2f, take * 0.4f * foes.Count);
                        Aura(c, Mathf.Max(0.5f, c.duration), stolen, 1f + rob, rob * 0.5f);
                        break;
                    }
                case "Detroit Smash":
                    {
                        // A 50° cone pushing 22.
                        Cone(c, AimDir(c, Target(c, c.radius + 5f)), c.radius, 50f, c.amount, 22f, 6f, Col(c, new Color(0.4f, 1f, 0.5f)));
                        break;
                    }
                case "Serious Punch":
                    {
                        Root(c, 0.6f);
                        // Roots the caster for 0.6 s, then fires a wider 80° cone that pushes 40.
                        Cone(c, AimDir(c, Target(c, c.radius + 5f)), c.radius, 80f, c.amount, 40f, 10f, Col(c, new Color(1f, 0.95f, 0.8f)));
                        break;
                    }
                case "Delaware Smash":
                    {
                        R.StartCoroutine(MC_AbilityFx.Delaware(c, AimDir(c, Target(c, c.radius+5f))));
                        break;
                    }
                case "AP Shot":
                    {
                        MC_AbilityFx.APShot(c);
                        break;
                    }
                case "Howitzer Impact":
                    {
                        R.StartCoroutine(Howitzer(c));
                        break;
                    }
                case "Ice Wall":
                    {
                        R.StartCoroutine(IceWall(c, AimDir(c, Target(c, c.radius + 5f))));
                        break;
                    }
                case "Hellflame":
                    {
                        float dps = c.amount, burn = c.duration;
                        // The hit deals half of amount. The burn deals amount per second. Style 1
                        // draws a flame fan.
                        Cone(c, AimDir(c, Target(c, c.radius + 5f)), c.radius, 45f, c.amount * 0.5f,
                             4f, 1f, Col(c, new Color(1f, 0.35f, 0.05f)), d => Burn(c, d, dps, burn), 1);
                        break;
                    }
                case "Erasure":
                    {
                        Color red = Col(c, new Color(0.9f, 0.1f, 0.1f));
                        MC_AbilityFx.Erasure(c, red);
                        foreach (DataHandler d in Foes(c, pos, c.radius))
                        {
                            // Silenced and slower to attack for the duration.
                            (d.unit.GetComponent<MC_Silenced>() ?? d.unit.gameObject.AddComponent<MC_Silenced>()).until = Time.time + c.duration;
                            // Only attack drops, by 0.4, for the duration; move is left at 1.
                            MC_TimedBuff.For(d)?.Set("mc_erasure", 1f, -0.4f, 0f, c.duration);
                            MC_StatusRunner.Mark(d, c.duration, red);
                        }
                        break;
                    }
                case "Zero Gravity":
                    {
                        R.StartCoroutine(ZeroGravity(c));
                        break;
                    }
                case "Time Stop":
                    {
                        float seconds = c.duration;
                        // The pulses are a fixed 20 m; the freeze uses c.radius.
                        MC_PFx.Pulse(feet, 0.2f, 20f, new Color(0.9f, 0.85f, 0.3f, 0.8f), 0.4f, 0.8f);
                        MC_PFx.Pulse(feet, 20f, 0.2f, new Color(0.3f, 0.2f, 0.6f, 0.8f), 0.3f, 0.8f);
                        foreach (DataHandler d in Foes(c, pos, c.radius)) Freeze(d, seconds, pos);
                        break;
                    }
                case "Titan Shift":
                    {
                        Color arc = Col(c, new Color(1f, 0.95f, 0.5f));
                        MC_PFx.Bolt(pos + Vector3.up * 25f, feet, arc, 0.5f, 0.5f);
                        MC_PFx.Pulse(feet, 0.2f, c.radius, arc, 0.4f, 0.5f);
                        // Every foe in radius takes a fixed 80 with a push of 15, whatever amount
                        // is.
                        foreach (DataHandler d in Foes(c, pos, c.radius))
                            Hurt(c, d, 80f, Flat(d.mainRig.position - pos) * 15f, 6f);
                        // For example, 150 gives 2.5× size. It does not grow again if already
                        // giant.
                        if (!c.host.giant) c.host.StartCoroutine(c.host.Giant(1f + Mathf.Max(0f,c.amount)/100f,
                                                                         Mathf.Max(0.5f, c.duration)));
                        Aura(c, Mathf.Max(0.5f, c.duration), new Color(1f, 0.4f, 0.2f),
                             1f, 0.3f, 0.3f);
                        break;
                    }
                default:
                    // Names with no preset go to MC_MoreKit, and a warning is logged only if that
                    // also fails.
                    if (!MC_MoreKit.Run(c, a)) Debug.LogWarning("UC++ : no ability called '" + a.Name + "'");
                    break;
            }
        }
    }
}
