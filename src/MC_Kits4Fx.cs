/*
 * Draws the visual effects for a set of abilities and patches how broken body parts are removed.
 * MC_Kits4Fx holds a travelling slash coroutine that also damages foes along its path, orb
 * helpers, and two timed aura coroutines on a unit; each picks its cel or non-cel effect calls
 * from the current style. MC_LivePieceFix installs Harmony prefixes over the armour-break,
 * cloth-tear and limb-cut methods. These prefixes throw the lost parts off as flying pieces
 * through MC_FrozenPieceAddon.Fly. Every prefix returns false, so the original method is skipped.
 * Shared state is a static slash id counter, an install flag and one lazily created
 * MaterialPropertyBlock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    /// <summary>
    /// Visual layers for MC_Kits4 abilities. Every helper respects the current
    /// style family (MC_FxStyle).
    /// </summary>
    public static class MC_Kits4Fx
    {
        // Is the cel look active for this style family?
        internal static bool Cel(MC_FxStyle.Family f)
        {
            return MC_FxStyle.IsCel(f);
        }

        // A glowing slash that travels and cuts foes it passes.
        internal static IEnumerator Crescent(MC_AbilityCtx c, Vector3 origin, Vector3 dir,
            float reach, float speed, float size, float roll,
            Color body, Color edge, float dmg, Action<DataHandler> onHit = null,
            Action<Vector3> onEnd = null)
        {
            dir = MC_Kits2.Fl(dir);
            // MC_AimLead.Turn is given the slash's reach and speed, and its result goes through
            // MC_Kits2.Fl again like the incoming direction.
            dir = MC_Kits2.Fl(MC_AimLead.Turn(c, origin, dir, reach, speed, 0f, false));
            // Takes a fresh id from the shared counter, so every frame of this slash is reported
            // to MC_BeamClash.NoteSlash under one id.
            int id = ++slashIds;
            Transform body3 = MC_Weapons3Fx.SlashBody(body, edge, 2.6f * size);
            if (body3 != null)
                UnityEngine.Object.Destroy(body3.gameObject, reach / Mathf.Max(1f, speed) + 1f);
            // Each foe can be damaged at most once per slash.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            Vector3 pos = origin;
            // nextPulse starts at 0 so the first frame pulses; scars fall at 1.5, 5, 8.5… units
            // travelled.
            float travelled = 0f, nextPulse = 0f, nextScar = 1.5f;
            float radius = 1.3f * size;
            try
            {
                // Travel stops on reaching reach, on the caster's data becoming null, or on a wall
                // hit below.
                while (travelled < reach && c.data != null)
                {
                    float step = speed * Time.deltaTime;
                    // Looks 0.4 beyond this frame's step against map geometry only, ignoring
                    // triggers, so the slash stops before entering a wall and ends at its current
                    // position.
                    if (Physics.Raycast(pos, dir, step + 0.4f, MC_GrappleKit.MapMask, QueryTriggerInteraction.Ignore))
                        break;
                    pos += dir * step;
                    travelled += step;
                    MC_Weapons3Fx.PlaceSlash(body3, pos, dir, roll);
                    MC_BeamClash.NoteSlash(id, c.Team, pos, radius);
                    // Pulses are throttled by time, not frames: at most one every 0.05 s.
                    if (Time.time >= nextPulse)
                    {
                        nextPulse = Time.time + 0.05f;
                        MC_Weapons3Fx.SlashPulse(pos, dir, edge, 1.6f * size, true);
                        // The extra side sparks are drawn only in the non-cel look, offset
                        // sideways by up to one radius.
                        if (!MC_Weapons3Fx.Cel)
                        {
                            MC_Vfx.Burst(pos + MC_Kits2.Side(dir) * UnityEngine.Random.Range(-1f, 1f) * radius,
                                UnityEngine.Random.value < 0.5f ? edge : body, 3, 3f, 0.25f * size, 0.4f, -0.2f, 0.2f);
                        }
                    }
                    if (travelled >= nextScar)
                    {
                        nextScar += 3.5f;
                        MC_Weapons3Fx.Scar(pos - Vector3.up * size, edge, 1.4f * size);
                    }
                    // Foes are gathered in a wider sphere, then filtered by chest distance; e.g.
                    // size 1 gives radius 1.3, so a unit with vertical scale 2 is hit within 1.3 +
                    // 1.0 = 2.3.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, pos, radius + 2.5f))
                    {
                        if (hit.Contains(d)) continue;
                        if ((MC_GrappleKit.Chest(d) - pos).magnitude > radius + 0.5f * Mathf.Max(1f, d.mainRig.transform.lossyScale.y)) continue;
                        hit.Add(d);
                        // Knockback follows the slash direction at 9 times its unit length.
                        MC_AnimeKit.Hurt(c, d, dmg, dir * 9f, 3f);
                        MC_FxStyle.Impact(MC_GrappleKit.Chest(d), edge, 1.2f * Mathf.Sqrt(size), dir,
                            MC_FxStyle.Family.Energy);
                        MC_SeriesLook.Blood(d.mainRig.position, 0.8f);
                        onHit?.Invoke(d);
                    }
                    yield return null;
                }
                // The end burst, shake and onEnd run at the final position whichever way the loop
                // ended.
                MC_FxStyle.Burst(pos, edge, 1.6f * size, MC_FxStyle.Family.Energy);
                MC_CamShake.Shake(0.12f + 0.05f * size, 0.2f);
                onEnd?.Invoke(pos);
            }
            finally
            {
                // Removes the slash visual when the coroutine finishes, throws or is disposed
                // early.
                if (body3 != null) UnityEngine.Object.Destroy(body3.gameObject);
            }
        }

        // An orb with a swirl wrapped around it.
        internal static GameObject Sphere(Color col, float size)
        {
            GameObject go = MC_AnimeKit.Orb(col, size);
            // The swirl is tinted halfway to white and sized at 0.6 of the orb.
            MC_FxRework.SwirlOn(go, Color.Lerp(col, Color.white, 0.5f), size * 0.6f, 5);
            return go;
        }

        /// <summary>
        /// Spawns one small effect at a point: a single slash on a random axis in the cel look,
        /// otherwise a couple of streaks from a random point near it.
        /// </summary>
        internal static void SphereTick(Vector3 at, Color col, float size)
        {
            if (Cel(MC_FxStyle.Family.Beam))
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                Vector3 a = Vector3.Cross(dir, Vector3.up);
                // The cross product nearly vanishes when the random direction is close to
                // vertical, so forward is used instead.
                if (a.sqrMagnitude < 0.01f) a = Vector3.forward;
                MC_FxStyle.Slash(at, a.normalized, dir, size * 0.55f, 220f,
                    Color.Lerp(col, Color.white, 0.4f), 0.12f, 0.35f, MC_FxStyle.Family.Beam);
            }
            else
            {
                MC_FxPlus.Streaks(at + UnityEngine.Random.onUnitSphere * size * 0.4f,
                    Color.Lerp(col, Color.white, 0.5f), 2, -2f, 0.2f, 0.05f, 0f);
            }
        }

        /// <summary>
        /// Layers a burst at the point and a shockwave, crack and scar on the ground below it;
        /// every size scales from radius.
        /// </summary>
        internal static void SphereBlast(Vector3 at, Color col, float radius)
        {
            Vector3 g = MC_PFx.Ground(at);
            MC_FxStyle.Burst(at, col, radius * 0.6f, MC_FxStyle.Family.Beam);
            MC_FxStyle.Shockwave(g, col, radius * 1.4f, 0.5f, MC_FxStyle.Family.Beam);
            MC_FxStyle.Crack(g, radius * 0.7f, col, 2.2f, MC_FxStyle.Family.Beam);
            MC_FxRework.SpiralHit(at, Vector3.down, col);
            MC_Feel.Scar(g, radius * 0.6f, MC_Element.Chakra);
            MC_FxPlus.Glow(at, Color.Lerp(col, Color.white, 0.5f), radius * 1.5f, 0.35f, true);
        }

        // Orange glow at the head with nature wisps drifting around the body. Sage Mode.
        internal static IEnumerator SageAura(DataHandler d, float delay, float seconds)
        {
            // After the optional delay the unit is checked again, and no effect starts if it is no
            // longer alive.
            if (delay > 0f) yield return MC_Kits2.Wait(delay);
            if (!MC_PFx.Alive(d)) yield break;
            Color orange = MC_Kits4.NarutoOrange;
            Color nature = new Color(0.45f, 0.95f, 0.45f);
            // The style is read once, so a style change during the aura does not switch its look.
            bool cel = Cel(MC_FxStyle.Family.Beam);
            if (cel) MC_FxStyle.Aura(d.mainRig.transform, orange, seconds, MC_FxStyle.Family.Beam);
            float end = Time.time + seconds;
            // Ticks every 0.3 s until the time is up or the unit dies.
            while (Time.time < end && MC_PFx.Alive(d))
            {
                // The head glow is pushed 0.12 forward when a head transform exists, otherwise it
                // sits at MC_Kits2.Head.
                MC_FxPlus.Glow(MC_Kits2.Head(d) + (d.head != null ? d.head.forward * 0.12f : Vector3.zero),
                    orange, 0.45f, 0.35f, false);
                // Wisp point: a random direction through MC_Kits2.Fl at 1.2 to 2.2 from the body,
                // raised between -0.4 and 1.
                Vector3 p = d.mainRig.position + MC_Kits2.Fl(UnityEngine.Random.onUnitSphere) *
                    UnityEngine.Random.Range(1.2f, 2.2f) + Vector3.up * UnityEngine.Random.Range(-0.4f, 1f);
                if (cel)
                {
                    MC_FxStyle.Smoke(p, new Color(nature.r, nature.g, nature.b, 0.6f),
                        0.3f, 0.25f, MC_FxStyle.Family.Beam);
                }
                else
                {
                    MC_FxPlus.Streaks(p, nature, 2, -2.5f, 0.5f, 0.07f, -0.2f);
                    MC_FxPlus.Glow(d.mainRig.position + Vector3.up * 0.2f,
                        new Color(orange.r, orange.g, orange.b, 0.35f), 1.6f, 0.4f, false);
                }
                yield return MC_Kits2.Wait(0.3f);
            }
        }

        // Kurama's cloak: gold flames around the body with occasional ink shadows.
        internal static IEnumerator Cloak(DataHandler d, float seconds)
        {
            Color gold = MC_Kits4.KuramaGold;
            Color ink = new Color(0.05f, 0.03f, 0.02f, 0.9f);
            MC_FxStyle.Aura(d.mainRig.transform, gold, seconds, MC_FxStyle.Family.Beam);
            bool cel = Cel(MC_FxStyle.Family.Beam);
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(d))
            {
                Vector3 p = d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up * 0.2f;
                if (cel)
                    MC_FxStyle.Fire(p, gold, 0.4f, 0.4f, MC_FxStyle.Family.Beam);
                else
                {
                    MC_FxPlus.Streaks(p, gold, 3, 2.5f, 0.4f, 0.09f, -0.6f);
                    MC_FxPlus.Glow(d.mainRig.position, new Color(gold.r, gold.g, gold.b, 0.4f), 2.2f, 0.35f, false);
                }
                // About three ticks in ten add a small dark glow at the flame point.
                if (UnityEngine.Random.value < 0.3f) MC_FxPlus.Glow(p, ink, 0.35f, 0.25f, false);
                yield return MC_Kits2.Wait(0.25f);
            }
        }
        /// <summary>
        /// Shared by all slashes and only ever incremented.
        /// </summary>
        static int slashIds = 830000;
    }
    // Replaces the core's armour break, cloth tear and limb cut so the lost parts
    // fly off as pieces and fall instead of vanishing. Skipped when the core
    // already ships its own frozen-piece type.
    internal static class MC_LivePieceFix
    {
        /// <summary>
        /// Set before the type check, so later Install calls do nothing even when patching was
        /// skipped.
        /// </summary>
        static bool installed;
        /// <summary>
        /// Reused for the cloth and limb pieces; BreakPiece passes null instead.
        /// </summary>
        static UnityEngine.MaterialPropertyBlock block;

        internal static void Install(HarmonyLib.Harmony h)
        {
            if (installed) return;
            installed = true;
            // If the core assembly already defines this type, none of the prefixes are installed.
            if (typeof(MC_BodyFx).Assembly.GetType("GarneNo.MC_FrozenPiece") != null) return;
            // Each target is found by its exact parameter types; a missing method is logged and
            // the others still get patched.
            Patch(h, HarmonyLib.AccessTools.Method(typeof(MC_BodyDamage), "BreakPiece",
                new System.Type[] { typeof(DataHandler), typeof(Landfall.TABS.Unit) }), "BreakPiece");
            Patch(h, HarmonyLib.AccessTools.Method(typeof(MC_BodyFx), "Tear",
                new System.Type[] { typeof(UnityEngine.GameObject), typeof(UnityEngine.Vector3) }), "Tear");
            Patch(h, HarmonyLib.AccessTools.Method(typeof(MC_BodyFx), "CutLimb",
                new System.Type[] { typeof(DataHandler), typeof(UnityEngine.Vector3) }), "CutLimb");
        }

        /// <summary>
        /// prefix names a static method of this class; a failed patch is logged rather than thrown.
        /// </summary>
        static void Patch(HarmonyLib.Harmony h, System.Reflection.MethodBase target, string prefix)
        {
            if (target == null) { UnityEngine.Debug.LogWarning("UC++ Addons : piece fix, core method not found: " + prefix); return; }
            try { h.Patch(target, prefix: new HarmonyLib.HarmonyMethod(typeof(MC_LivePieceFix), prefix)); }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning("UC++ Addons : piece fix, " + prefix + ": " + e.Message); }
        }

        static UnityEngine.MaterialPropertyBlock Block()
        {
            if (block == null) block = new UnityEngine.MaterialPropertyBlock();
            return block;
        }

        // A random armour piece breaks off and flies away from the attacker
        // instead of vanishing.
        static bool BreakPiece(MC_BodyDamage __instance, DataHandler d, Landfall.TABS.Unit damager)
        {
            try
            {
                var pieces = __instance.Pieces();
                if (pieces.Count == 0) return false;
                UnityEngine.GameObject victim = pieces[UnityEngine.Random.Range(0, pieces.Count)];
                // Removed from the list returned by Pieces() so it is not picked a second time
                // from that list.
                pieces.Remove(victim);
                UnityEngine.Vector3 p = victim.transform.position;
                // Flattened direction from the attacker's rig, or a random direction without
                // attacker data; launch velocity is away·4 plus 4 upward.
                UnityEngine.Vector3 away = damager != null && damager.data != null && damager.data.mainRig != null
                    ? GarneNo.MC_UnitOps.Flat(p - damager.data.mainRig.position) : UnityEngine.Random.onUnitSphere;
                try
                {
                    var r = victim.GetComponentsInChildren<UnityEngine.Renderer>();
                    MC_FrozenPieceAddon.Fly("MC_ArmorPiece", r, null, p, away * 4f + UnityEngine.Vector3.up * 4f,
                        0.5f, 8f, __instance.unit, null);
                }
                catch (System.Exception e) { UnityEngine.Debug.LogWarning("UC++ : armor piece: " + e.Message); }
                victim.SetActive(false);
                GarneNo.MC_Vfx.Burst(p, new UnityEngine.Color(1f, 0.85f, 0.5f), 25, 6f, 0.15f, 0.4f, 1f, 0.2f);
                GarneNo.MC_FloatText.Show(d.mainRig.transform, "ARMOR BROKEN", new UnityEngine.Color(1f, 0.85f, 0.5f));
            }
            catch (System.Exception e) { GarneNo.MC_PatchGuard.Fail("MC_LivePieceFix.BreakPiece", e); }
            return false;
        }

        // Torn cloth flies off away from the blow.
        static bool Tear(UnityEngine.GameObject piece, UnityEngine.Vector3 away)
        {
            try
            {
                var r = piece.GetComponentsInChildren<UnityEngine.Renderer>();
                MC_FrozenPieceAddon.Fly("MC_TornCloth", r, null,
                    piece.transform.position, away * 3f + UnityEngine.Vector3.up * 3.5f, 0.2f, 10f,
                    piece.GetComponentInParent<Landfall.TABS.Unit>(), Block());
                piece.SetActive(false);
                GarneNo.MC_Impact.Puff(piece.transform.position, away, 0.35f, 3);
            }
            catch (System.Exception e) { GarneNo.MC_PatchGuard.Fail("MC_LivePieceFix.Tear", e); }
            return false;
        }

        // The limb nearest the blow is cut off: the renderers weighted to it fly
        // away as one piece, its bones shrink on the body and a white flash marks the cut.
        static bool CutLimb(DataHandler d, UnityEngine.Vector3 from)
        {
            try { Cut(d, from); }
            catch (System.Exception e) { GarneNo.MC_PatchGuard.Fail("MC_LivePieceFix.CutLimb", e); }
            return false;
        }

        /// <summary>
        /// Picks whichever of the four limb transforms lies nearest the blow by squared distance;
        /// null limbs are ignored, and with none nothing happens.
        /// </summary>
        static void Cut(DataHandler d, UnityEngine.Vector3 from)
        {
            UnityEngine.Transform limb = null;
            float best = float.MaxValue;
            foreach (var limbCandidate in new UnityEngine.Transform[] { d.leftArm, d.rightArm, d.legLeft, d.legRight })
            {
                if (limbCandidate == null) continue;
                if ((limbCandidate.position - from).sqrMagnitude < best) { best = (limbCandidate.position - from).sqrMagnitude; limb = limbCandidate; }
            }
            if (limb == null) return;
            UnityEngine.Vector3 away = GarneNo.MC_UnitOps.Flat(limb.position - from);
            UnityEngine.Vector3 hot = limb.position;
            var onLimb = new System.Collections.Generic.List<UnityEngine.Renderer>();
            var hide = new System.Collections.Generic.List<UnityEngine.Transform>();
            // Collects enabled, active skinned renderers that are not under a Weapon and have at
            // least one bone inside the limb.
            foreach (var r in d.unit.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>())
            {
                if (r == null || r.sharedMesh == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r.GetComponentInParent<Weapon>() != null) continue;
                bool anyBone = false;
                foreach (var b in r.bones)
                {
                    if (b == null || !InLimb(b, limb)) continue;
                    anyBone = true;
                    // Only the limb bone itself or bones sharing its name are hidden; bones below
                    // it shrink through their parent's scale.
                    if ((b == limb || b.name == limb.name) && !hide.Contains(b)) hide.Add(b);
                }
                if (anyBone) onLimb.Add(r);
            }
            // Without any skinned renderer on the limb there is no cut, so attached meshes alone
            // never trigger one.
            if (onLimb.Count == 0) return;
            foreach (var m in limb.GetComponentsInChildren<UnityEngine.MeshRenderer>())
            {
                if (m != null && m.GetComponentInParent<Weapon>() == null) onLimb.Add(m);
            }
            // A local copy for the lambda that Fly uses to test bones.
            var cutLimb = limb;
            var piece = MC_FrozenPieceAddon.Fly("MC_CutLimb", onLimb, b => InLimb(b, cutLimb), hot,
                away * 4f + UnityEngine.Vector3.up * 4f, 1.5f, 10f, d.unit, Block());
            // If no piece was created the limb stays on the body.
            if (piece == null) return;
            if (!hide.Contains(limb)) hide.Add(limb);
            // Shrinking to 0.001 rather than disabling leaves the bones in the hierarchy.
            foreach (var b in hide) b.localScale = UnityEngine.Vector3.one * 0.001f;
            // The white flash line crosses the cut sideways, 0.8 long, centred on the limb's
            // position.
            UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(away, UnityEngine.Vector3.up).normalized;
            GarneNo.MC_FxPlus.BeamPiece(new UnityEngine.Vector3[] { hot - side * 0.4f, hot + side * 0.4f },
                UnityEngine.Color.white, 0.04f, 0.25f, 0.2f);
            GarneNo.MC_FxPlus.Glow(hot, new UnityEngine.Color(1f, 1f, 1f, 0.8f), 0.8f, 0.15f, false);
            GarneNo.MC_FxPlus.Streaks(hot, new UnityEngine.Color(0.9f, 0.95f, 1f), 10, 5f, 0.25f, 0.05f, 0.3f);
        }

        /// <summary>
        /// Matches the limb, its children, or any transform with an ancestor (itself included)
        /// named like the limb.
        /// </summary>
        static bool InLimb(UnityEngine.Transform b, UnityEngine.Transform limb)
        {
            if (b == limb || b.IsChildOf(limb)) return true;
            for (var p = b; p != null; p = p.parent) if (p.name == limb.name) return true;
            return false;
        }
    }
}
