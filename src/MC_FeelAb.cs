using System.Collections;
using UnityEngine;

namespace GarneNo {
    /// <summary>The ability bridge: anticipation before the action, the burst after, with
    /// element, scale and intensity read off the action and the unit. Turning any of it
    /// off turns the move back to its original form.</summary>
    public static class MC_FeelAb {
        /// <summary>
        /// Setting 1 gives 0.5, setting 2 gives 1.8, and anything else, including no blueprint,
        /// gives 1.
        /// </summary>
        public static float Intensity(MC_AbilityCtx c) {
            int i = c != null && c.bp ? MC_UnitPowerStore.I(c.bp, c.slot + ".intensity") : 0;
            return i == 2 ? 1.8f : i == 1 ? 0.5f : 1f;
        }
        /// <summary>Soundset override: 0 the move's own element, 1 none, 2-10 an element.</summary>
        public static MC_Element ElementOf(MC_AbilityCtx c, AbAction a) {
            int s = c != null && c.bp ? MC_UnitPowerStore.I(c.bp, c.slot + ".soundSet") : 0;
            // soundSet 2 maps to Fire and 10 to Plain, indexed s - 2. 0, 1 and out-of-range values
            // fall back to the guess, so 1 silences sounds but still has an element.
            if (s >= 2 && s <= 10) return new[] { MC_Element.Fire, MC_Element.Lightning,
                MC_Element.Ice, MC_Element.Wind, MC_Element.Void, MC_Element.Holy,
                MC_Element.Earth, MC_Element.Water, MC_Element.Plain }[s - 2];
            return Guess(a, c != null ? c.colour : Color.white);
        }

        public static MC_Element Guess(AbAction a, Color colour) {
            // Name, prompt and category, smudged together, looked for elements.
            string t = a == null ? "" : (a.Name + " " + a.Desc + " " + a.Category).ToLowerInvariant();
            // The first list that matches wins, so the order matters: "fire storm" is Lightning
            // because "storm" is checked before "fire".
            if (MC_Feel.Has(t, "lightning", "thunder", "electric", "chidori", "kirin", "raikoho",
                    "byakurai", "speed force", "zap", "storm")) return MC_Element.Lightning;
            if (MC_Feel.Has(t, "fire", "flame", "burn", "blaz", "hell", "ember", "lava",
                    "magma", "volcan", "kagura", "explod", "fuga")) return MC_Element.Fire;
            if (MC_Feel.Has(t, "ice", "freez", "frost", "snow", "cold")) return MC_Element.Ice;
            if (MC_Feel.Has(t, "water", "tide", "flux", "rain", "wave of water")) return MC_Element.Water;
            if (MC_Feel.Has(t, "void", "shadow", "dark", "black", "curse", "hollow", "death",
                    "soul", "domain")) return MC_Element.Void;
            if (MC_Feel.Has(t, "heal", "holy", "angel", "divine", "revive", "bless", "sage")) return MC_Element.Holy;
            if (MC_Feel.Has(t, "wind", "tornado", "gust", "push", "whirl", "air ", "delaware")) return MC_Element.Wind;
            if (MC_Feel.Has(t, "punch", "smash", "slam", "quake", "ground", "rock", "stomp",
                    "fist", "kick", "table", "giant", "leap")) return MC_Element.Earth;
            return MC_Element.Plain;
        }

        /// <summary>0 small move, 1 huge one. Built from damage, radius and flags.</summary>
        public static float Size(MC_AbilityCtx c, AbAction a) {
            // Base range is 0.15 to 0.95. For example, amount 150 and radius 6 give 0.275 + 0.125
            // + 0.15 = 0.55.
            float s = Mathf.Clamp01(c.amount / 300f) * 0.55f + Mathf.Clamp01(c.radius / 12f) * 0.25f + 0.15f;
            if (c.bp && MC_UnitPowerStore.B(c.bp, c.slot + ".ultimate")) s += 0.4f;
            if (a != null && (a.Category == "Transform" || a.Name.Contains("Domain")
                    || MC_AnimeKit.WindOf(a.Name) == MC_AnimeKit.Wind.Domain))
                s += 0.25f;
            // The clamp happens before intensity and style, so the result can go past 1 (up to 1.8
            // times the style size). Callers needing 0..1 clamp again.
            return Mathf.Clamp01(s) * Intensity(c) * MC_FxStyleAb.SizeOf(c);
        }

        /// <summary>Whether to wind up, and for how long. 0 length or a casting timeline in the
        /// way means release at once - those already start with their own lead-in.</summary>
        public static bool WantsWindup(MC_AbilityCtx c, AbAction a, out float seconds) {
            seconds = 0f;
            // The windup flag lives on the blueprint, so a context without one never winds up.
            if (c == null || !c.bp || a == null) return false;
            if (!MC_UnitPowerStore.B(c.bp, c.slot + ".windup")) return false;
            if (MC_SandeAI.SkipsWindup(a)) return false;
            // Moves with an anime wind, their own intro or a charge time already have a lead-in,
            // so they release at once.
            if (MC_AnimeKit.WindOf(a.Name) != MC_AnimeKit.Wind.None || MC_JoJoMoves.OwnIntro(a.Name) || MC_UnitPowerStore.F(c.bp, c.slot + ".charge") > 0f) return false;
            // With the groups on, a move with its own lead-in uses that as its windup.
            if (MC_WindUps.Enabled && MC_WindUps.HasOwnLeadIn(a.Name) && !MC_AnimeKit.WindOff(c)) return false;
            // Size 0 gives 0.12 s, 0.5 gives 0.31 s and 1 gives 0.5 s, before the family timing
            // scales it.
            seconds = Mathf.Lerp(0.12f, 0.5f, Mathf.Clamp01(Size(c, a)));
            // the generic families line their length up with the group sliders
            if (MC_WindUps.Enabled) seconds *= MC_WindUps.Timing(MC_WindUps.FamilyOf(a));
            return true;
        }

        /// <summary>What the body and the air do during a windup.</summary>
        public static MC_Feel.WindStyle StyleOf(AbAction a) {
            if (a == null) return MC_Feel.WindStyle.Gather;
            string n = a.Name ?? "";
            // Checked first, so a dash that also fires a projectile still gets Breath2.
            if (a.Category == "Movement" || n.Contains("Dash") || n.Contains("Step") || n.Contains("Rush") || n.Contains("Blink") || n.Contains("Teleport"))
                return MC_Feel.WindStyle.Breath2;
            // Inside this branch, Crouch is only reached by a Transform or Support move that uses
            // a target and is not aimed at the caster.
            if (a.Category == "Transform" || a.Category == "Support" || a.Aim == AbAim.Self || a.Aim == AbAim.SelfGround) {
                // Self-buff or cast at your own feet: a rumble and a puff, not a target.
                return a.Uses_(AbUse.Target) && a.Aim != AbAim.Self && a.Aim != AbAim.SelfGround
                    ? MC_Feel.WindStyle.Crouch : MC_Feel.WindStyle.Breath;
            }
            // Ground or targeted non-projectile moves crouch before the name checks, so a "Fire"
            // stomp crouches.
            if (a.Aim == AbAim.Ground || (a.Uses_(AbUse.Target) && !a.Uses_(AbUse.Projectile)))
                return MC_Feel.WindStyle.Crouch;
            if (a.Uses_(AbUse.Projectile) || n.Contains("Beam") || n.Contains("Blast") || n.Contains("Shot")
                || n.Contains("Cannon") || n.Contains("Ball") || n.Contains("Bolt") || n.Contains("Fire"))
                return MC_Feel.WindStyle.Gather;
            if (n.Contains("Punch") || n.Contains("Slash") || n.Contains("Strike") || n.Contains("Kick")
                || n.Contains("Fist") || n.Contains("Blade") || n.Contains("Cut") || n.Contains("Smash") || a.Uses_(AbUse.Melee))
                return MC_Feel.WindStyle.BrandRaise;
            return MC_Feel.WindStyle.Gather;
        }

        /// <summary>Holds for the given time, ramping and tugging, then releases once. Layered on
        /// top of whatever the move was going to do, never running into it.</summary>
        public static IEnumerator Windup(MC_AbilityCtx c, AbAction a, float seconds,
                                         System.Action release) {
            var e = ElementOf(c, a);
            var th = MC_Feel.ThemeOf(e, c.colour);
            // Requires c, c.data and its mainRig; nothing here checks them.
            Transform body = c.data.mainRig.transform;
            float size = Size(c, a);
            var style = StyleOf(a);

            // A move's own lead-in, or a generic gesture matching the move's shape and element.
            var fam = MC_WindUps.Enabled ? MC_WindUps.FamilyOf(a) : MC_WindUps.Family.Heavy;
            var look = MC_WindUps.Enabled ? MC_WindUps.Choose(c, a, fam, style) : MC_WindUps.Look.Style;
            bool unique = look != MC_WindUps.Look.Style;
            if (fam == MC_WindUps.Family.Heavy && MC_WindUps.Enabled)
                th = MC_Feel.ThemeOf(e, MC_WindUps.GenericTint(c, e));
            // -1 matches no case in either switch below, so unique looks show only what MC_WindUps
            // plays and poses.
            var show = unique ? (MC_Feel.WindStyle)(-1) : style;
            var t = MC_TimedBuff.For(c.data);
            t?.Set("mc_windup", style == MC_Feel.WindStyle.Breath ? 0.4f : 0.1f, 0f, 0f, seconds + 0.05f);
            Vector3 home = c.Feet;   // capture the spot now, in case the thrower wanders off
            MC_FxAnim focus = null, focusCore = null;

            // The air answers first.
            if (unique) MC_WindUps.Play(look, fam, c, a, seconds, size);
            switch (show) {
            case MC_Feel.WindStyle.Gather: {      // a pull of air into the focus point
                Vector3 p = MC_Feel.FocusPoint(c.data);
                MC_FxRework.Vortex(p, th.glow, Mathf.Lerp(0.8f, 1.6f, size), seconds, inward: true);
                focus = MC_FxPlus.GlowPiece(p, th.glow, Mathf.Lerp(0.5f, 1.3f, size), seconds + 0.05f, true);
                focus.from = Vector3.one * 0.05f; focus.easePow = 1.5f; focus.outFrac = 0.05f;
                focusCore = MC_FxPlus.GlowPiece(p, th.core, Mathf.Lerp(0.2f, 0.5f, size), seconds + 0.05f);
                focusCore.from = Vector3.one * 0.05f; focusCore.outFrac = 0.05f;
                MC_FxRework.Ring(p, MC_AnimeKit.Flat(body.forward), th.glow, Mathf.Lerp(1.2f, 2f, size), 0.1f, seconds);
                break;
            }
            case MC_Feel.WindStyle.BrandRaise: {  // ground stirs, sparks along the arm
                MC_FxPlus.Shockwave(home, 0.2f, Mathf.Lerp(1.2f, 2.4f, size), new Color(0.75f, 0.68f, 0.55f, 0.6f), seconds * 0.6f);
                if (c.data.rightHand != null)
                    MC_Vfx.Trail(c.data.rightHand, th.glow, 0.12f + size * 0.12f, 0.15f, seconds + 0.2f);
                MC_Vfx.Stream(body, th.spark, Mathf.Lerp(10f, 40f, size), seconds, 0.1f, -1.5f, 0f, 0.7f);
                break;
            }
            case MC_Feel.WindStyle.Crouch: {      // a pad under them, sinking light, and it grows
                if (MC_WindUps.Enabled) MC_WindUps.GenericGround(c, th, body, home, seconds);
                else {
                    MC_FxRework.Ring(home + Vector3.up * 0.05f, Vector3.up, th.glow, 0.3f, Mathf.Clamp(c.radius, 1.5f, 8f) * 2f, seconds + 0.15f);
                    MC_FxRework.Ring(home + Vector3.up * 0.05f, Vector3.up, th.core, Mathf.Clamp(c.radius, 1.5f, 8f) * 1.4f, 0.2f, seconds);
                    MC_FxPlus.GroundGlow(body, home, th.glow, Mathf.Clamp(c.radius, 1.5f, 8f), seconds + 0.1f);
                }
                break;
            }
            case MC_Feel.WindStyle.Breath: {      // lift and shimmer
                MC_FxPlus.Flames(body, th.glow, seconds + 0.1f, Mathf.Lerp(30f, 90f, size), 1.6f + size, 0.4f, 0.4f);
                MC_FxPlus.Puffs(body, new Color(th.glow.r, th.glow.g, th.glow.b, 0.35f), seconds, 10f + 20f * size, 0.7f, 1.6f);
                MC_FxPlus.Shockwave(home, 0.4f, Mathf.Lerp(1.8f, 3.5f, size), th.glow, seconds);
                break;
            }
            case MC_Feel.WindStyle.Breath2: {     // smoke about the feet, clinging for a beat
                MC_FxRework.Smoke(home, new Color(0.7f, 0.64f, 0.55f, 0.55f), seconds, 0.5f + size * 0.4f, 30f);
                MC_Vfx.Stream(body, th.glow, Mathf.Lerp(20f, 60f, size), seconds, 0.08f, 3f, 0f, 0.4f);
                break;
            }
            }
            // Element bodies answer with the move's colour (unique ones bring their own look).
            if (!unique) {
                MC_Feel.WindAccent(c.host, e, th, body, home, seconds, size);
                PlayElement(c, e, "charge", c.Pos, 0.6f, 0.8f);
            }

            Rigidbody head = c.data.head ? c.data.head.GetComponent<Rigidbody>() : null;
            Rigidbody hand = c.data.rightHand ? c.data.rightHand.GetComponent<Rigidbody>() : null;
            // Nulling both makes every ?.AddForce in the loop a no-op while a pose runs.
            if (MC_Pose.IsPlaying(c.data)) { head = null; hand = null; }   // the pose owns the body
            Vector3 back = -MC_AnimeKit.Flat(body.forward);
            float start = Time.time;
            bool second = false;
            // Ticks once per physics step with acceleration forces, so the tug does not depend on
            // frame rate.
            while (Time.time < start + seconds) {
                // A caster that is no longer alive ends the windup.
                if (!c.dry && !MC_PFx.Alive(c.data)) yield break;
                // Leaving here never calls release, so an interrupted windup cancels the move.
                if (c.host != null && c.host.Interrupted(start)) {
                    MC_FloatText.Show(body, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
                    c.host?.NoteInterrupted(c.slot);
                    yield break;
                }
                float u = (Time.time - start) / seconds;

                if (unique) MC_WindUps.Pose(look, c, size, 1f, u);   // unique lead-ins pose the body
                switch (show) {
                case MC_Feel.WindStyle.Gather:
                    hand?.AddForce((-back * 25f + Vector3.up * 10f) * Mathf.Lerp(0.4f, 1f, size), ForceMode.Acceleration);
                    if (focus) { var p = MC_Feel.FocusPoint(c.data); focus.transform.position = p;
                        if (focusCore) focusCore.transform.position = p; }
                    break;
                case MC_Feel.WindStyle.BrandRaise:
                    head?.AddForce(Vector3.down * 30f * size, ForceMode.Acceleration);
                    hand?.AddForce((back * 35f + Vector3.up * 6f) * Mathf.Lerp(0.4f, 1f, size), ForceMode.Acceleration);
                    break;
                case MC_Feel.WindStyle.Crouch:
                    hand?.AddForce(Vector3.up * 30f * Mathf.Lerp(0.4f, 1f, size), ForceMode.Acceleration);
                    break;
                case MC_Feel.WindStyle.Breath:
                    head?.AddForce(Vector3.up * 15f * size, ForceMode.Acceleration);
                    break;
                case MC_Feel.WindStyle.Breath2:
                    head?.AddForce((Vector3.down * 20f - back * 20f) * size, ForceMode.Acceleration);
                    break;
                }
                // A second, higher charge sound plays once at the halfway mark, and only for
                // windups longer than 0.25 s.
                if (!second && u > 0.5f && seconds > 0.25f) { second = true; if (!unique) PlayElement(c, e, "charge", c.Pos, 0.7f, 1.15f); }
                yield return new WaitForFixedUpdate();
            }
            yield return new WaitForSeconds(0.06f);
            // Reached only when the full time runs out, so release is called at most once.
            release();
        }

        /// <summary>The release FX, element- and size-aware.</summary>
        public static void Release(MC_AbilityCtx c, AbAction a) {
            if (c == null || c.data == null || c.data.mainRig == null) return;
            var e = ElementOf(c, a);
            var th = MC_Feel.ThemeOf(e, c.colour);
            float size = Size(c, a);

            // Hand the look to the caster so the FX and the sounds that follow share it.
            var styleFx = MC_FxStyleAb.Of(c);
            var feel = MC_Feel.Get(c.unit);
            if (feel != null) {
                feel.intensity = Intensity(c);
                feel.element = e;
                feel.colour = th.glow;
                feel.fx = styleFx;
                // Sounds turn off only when soundSet is exactly 1; with no blueprint they stay on.
                feel.sounds = !c.bp || MC_UnitPowerStore.I(c.bp, c.slot + ".soundSet") != 1;
                feel.hitSound = c.bp ? MC_UnitPowerStore.S(c.bp, c.slot + ".hitSound") : null;
                if (c.bp && MC_UnitPowerStore.B(c.bp, c.slot + ".ultimate")) {
                    // An ultimate opens a 4-second window from now, unpaused, on the caster.
                    feel.ultUntil = Time.time + 4f;
                    feel.ultPaused = false;
                }
            }
            Vector3 p = c.Pos;
            MC_FxPlus.Glow(p, th.glow, 1.5f + 3.5f * size, 0.22f, inward: true);
            MC_FxPlus.Glow(p, th.core, 0.8f + 1.5f * size, 0.15f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 1.5f + 4f * size, th.glow, 0.35f + 0.25f * size);
            // Size 0 gives 10 streaks and size 1 gives 40.
            MC_FxPlus.Streaks(p, th.spark, Mathf.RoundToInt(10f + 30f * size), 6f + 8f * size, 0.3f, 0.09f, 0.5f);
            MC_Vfx.Flash(p, th.glow, 6f + 8f * size, 3f + 3f * size, 0.2f);
            // Shake starts above size 0.6; size 1 gives amplitude 0.17.
            if (size > 0.6f) MC_CamShake.Shake(0.05f + 0.12f * size, 0.2f);

            var finale = a != null && (a.Category == "Transform" || (c.bp && MC_UnitPowerStore.B(c.bp, c.slot + ".ultimate")));
            PlayElement(c, e, "release", p, 0.8f + 0.4f * size, 1f);
            if (finale) MC_Feel.PlayBass(p);   // the finale note under a transformation

            if (e == MC_Element.Lightning || e == MC_Element.Fire)
                MC_Feel.Flicker(p + Vector3.up, th.glow, e == MC_Element.Lightning, 0.5f + size, 6f + 8f * size);
            if (e == MC_Element.Fire || e == MC_Element.Plain)
                MC_Feel.Haze(c.data.mainRig.transform, th.glow, 0.6f + size, 1.5f + size * 2f);

            // And something lands around the caster a beat later.
            if (size > 0.6f || finale)
                MC_Waves.Ring(p, 3f + size * 6f, 0.45f, finale ? 0.1f : 0.06f);
        }

        /// <summary>Plays a slot's sounds in order for its Test sound button: its own sound if
        /// set, then the atlas sounds matching its soundset.</summary>
        public static void PreviewSounds(Landfall.TABS.UnitBlueprint bp, string slot) {
            var a = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, slot + ".action"));
            var cam = MC_CombatHud.Cam();
            // Without a camera the preview plays at the world origin.
            Vector3 at = cam ? cam.transform.position + cam.transform.forward * 4f : Vector3.zero;
            // A bare context with just blueprint, slot and colour resolves the element the same
            // way battle does.
            var e = ElementOf(new MC_AbilityCtx { bp = bp, slot = slot,
                colour = MC_PFx.ToColor(MC_UnitPowerStore.V(bp, slot + ".colour"), 1f) }, a);
            MC_Feel.R.StartCoroutine(SoundSequence(bp, slot, e, at, a));
        }

        static IEnumerator SoundSequence(Landfall.TABS.UnitBlueprint bp, string slot,
                                         MC_Element e, Vector3 at, AbAction a) {
            string own = MC_UnitPowerStore.S(bp, slot + ".sound");
            if (!string.IsNullOrEmpty(own)) {   // an own sound plays first
                MC_AbilityKit.PlaySound(own, at, MC_UnitPowerStore.F(bp, slot + ".volume"),
                    MC_UnitPowerStore.F(bp, slot + ".pitch"));
                // Realtime waits keep the preview playing while game time is paused.
                yield return new WaitForSecondsRealtime(0.8f);
            }
            // soundSet 1 stops only the atlas sounds; the slot's own sound has already played.
            if (!MC_Feel.SoundsOn || MC_UnitPowerStore.I(bp, slot + ".soundSet") == 1) yield break;
            // Same pitches as the windup's two charge cues, 0.8 then 1.15.
            MC_Feel.PlayKind(e, "charge", at, 0.8f, 0.8f);
            yield return new WaitForSecondsRealtime(0.35f);
            MC_Feel.PlayKind(e, "charge", at, 0.8f, 1.15f);
            yield return new WaitForSecondsRealtime(0.45f);
            MC_Feel.PlayKind(e, "release", at, 1f, 1f);
            yield return new WaitForSecondsRealtime(0.35f);
            MC_Feel.PlayKind(e, "hit", at, 1f, 1f);
            if (a.Category == "Transform"
                || MC_UnitPowerStore.B(bp, slot + ".ultimate")) {
                yield return new WaitForSecondsRealtime(0.3f);
                MC_Feel.PlayBass(at);
            }
        }

        /// <summary>A chosen sound wins; plays the atlas sound around <paramref name="at"/>.</summary>
        public static void PlayElement(MC_AbilityCtx c, MC_Element e, string kind, Vector3 at, float volume, float pitch) {
            // The key is per kind, such as ".chargeSound" or ".releaseSound". A set sound plays
            // even when soundSet is 1 or sounds are off globally.
            string own = c != null && c.bp ? MC_UnitPowerStore.S(c.bp, c.slot + "." + kind + "Sound") : null;
            if (!string.IsNullOrEmpty(own)) { MC_AbilityKit.PlaySound(own, at, volume, pitch); return; }
            if (!MC_Feel.SoundsOn || (c != null && c.bp && MC_UnitPowerStore.I(c.bp, c.slot + ".soundSet") == 1)) return;
            MC_Feel.PlayKind(e, kind, at, volume, pitch);
        }
    }
}
