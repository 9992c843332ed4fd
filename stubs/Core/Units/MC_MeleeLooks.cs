// Stand-in for the core plug-in (garneno.unitcreator): the core's melee weapon parts for the look and
// feel of a weapon and its hits (hitvisual, trailplus, glow, impact, decal) and its element. Each is
// an MC_MeleeBase whose public fields are the preset's "field=value" settings.
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // The hit effect of a style (MC_MeleeFx's kinds) in a colour and size.
    public class MC_PartHitVisual : MC_MeleeBase
    {
        public int style;
        public Vector3 colour = Vector3.one;
        public float size = 1f;
        public override void OnHit(MC_MeleeHit h)
        {
            MC_MeleeFx.Play(style, h.point, h.dir, C(colour, 1f), size);
        }
    }

    // A trail behind the weapon while it swings, white fading to endColour.
    public class MC_PartTrailPlus : MC_MeleeBase
    {
        public Vector3 endColour = Vector3.one;
        public float widthMultiplier = 1f;
        public bool glow;
        private TrailRenderer trail;
        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            if (trail == null)
            {
                var go = new GameObject("MC_TrailPlus");
                go.transform.SetParent(transform, false);
                trail = go.AddComponent<TrailRenderer>();
                trail.time = 0.25f;
                trail.startWidth = 0.12f * widthMultiplier;
                trail.endWidth = 0f;
                trail.startColor = Color.white;
                trail.endColor = C(endColour, 0f);
                trail.sharedMaterial = new Material(glow ? MC_Vfx.Additive : MC_Vfx.SoftTrail) { color = C(endColour, 1f) };
            }
            trail.emitting = rt.mw == null || rt.mw.isSwinging;
        }
    }

    // A light on the weapon that pulses pulseSpeed times a second around its intensity.
    public class MC_PartGlow : MC_MeleeBase
    {
        public Vector3 colour = Vector3.one;
        public float intensity = 1f, range = 3f, pulseSpeed = 1f;
        private Light lamp;
        public override void Tick(MC_MeleeRuntime rt, float dt)
        {
            if (lamp == null)
            {
                var go = new GameObject("MC_WeaponGlow");
                go.transform.SetParent(transform, false);
                lamp = go.AddComponent<Light>();
                lamp.color = C(colour, 1f);
                lamp.range = range;
            }
            lamp.intensity = intensity * (0.75f + 0.25f * Mathf.Sin(Time.time * pulseSpeed * Mathf.PI * 2f));
        }
    }

    // The weight of a hit: a hit-stop, a camera shake toward it and a field-of-view punch.
    public class MC_PartImpact : MC_MeleeBase
    {
        public float hitStop, shake, fovPunch;
        public override void OnHit(MC_MeleeHit h)
        {
            if (hitStop > 0f) MC_Vfx.HitStop(hitStop);
            if (shake > 0f) MC_CamShake.PunchToward(h.point, shake, 0.25f);
            if (fovPunch > 0f) MC_CamShake.FovPunch(fovPunch, 0.2f);
        }
    }

    // A mark on the ground under the hit: a crack, or a slash mark along the swing.
    public class MC_PartDecal : MC_MeleeBase
    {
        public float size = 1f, lasts = 10f;
        public Vector3 colour = new Vector3(0.3f, 0.25f, 0.2f);
        public bool slashMark;
        public override void OnHit(MC_MeleeHit h)
        {
            Vector3 flat = MC_UnitOps.Flat(h.dir);
            float angle = slashMark && flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat).eulerAngles.y : -1f;
            MC_Decals.Place(MC_PFx.Ground(h.point), slashMark ? "slash" : "crack", C(colour, 0.85f), size, lasts, false, angle);
        }
    }

    // The weapon's element on each hit, scaled by strength: 0 fire burns, 1 ice chills (the third chill
    // in a row freezes), 2 lightning shocks, 4 wind blows the target away, 5 darkness weakens its attacks.
    public class MC_PartElement : MC_MeleeBase
    {
        public int element;
        public float strength = 1f;
        private int chills;
        private float lastChill;
        private DataHandler chilled;

        public override void OnHit(MC_MeleeHit h)
        {
            DataHandler t = h.target;
            if (!MC_PFx.Alive(t)) return;
            switch (element)
            {
                case 0:
                    MC_Burning.Ignite(t.unit, 10f * strength, 3f, 0, 0f, h.by);
                    MC_ImpactKit.Hit(t, h.point, h.dir, 0.5f * strength, MC_Element.Fire, new Color(1f, 0.45f, 0.1f));
                    break;
                case 1:
                    chills = t == chilled && Time.time - lastChill < 3f ? chills + 1 : 1;
                    chilled = t;
                    lastChill = Time.time;
                    MC_TimedBuff.For(t).Set("mc_chill", 1f - Mathf.Clamp01(0.3f * strength), 0f, 0f, 2f);
                    if (chills >= 3)
                    {
                        chills = 0;
                        MC_StatusRunner.Apply(t, MC_StatusRunner.Kind.Freeze, 1.5f * strength, 0f, h.point, new Color(0.6f, 0.9f, 1f), h.rt.Team);
                    }
                    MC_ImpactKit.Hit(t, h.point, h.dir, 0.5f * strength, MC_Element.Ice, new Color(0.6f, 0.9f, 1f));
                    break;
                case 2:
                    MC_StatusRunner.Apply(t, MC_StatusRunner.Kind.Shock, 0.4f * strength, 10f * strength, h.point, new Color(0.7f, 0.85f, 1f), h.rt.Team);
                    MC_PFx.Bolt(h.point + Vector3.up * 1.5f, h.point, new Color(0.7f, 0.85f, 1f), 0.05f, 0.2f);
                    break;
                case 4:
                    MC_UnitOps.Impulse(t, MC_UnitOps.Flat(h.dir).normalized * 4f * strength + Vector3.up * strength);
                    MC_ImpactKit.Hit(t, h.point, h.dir, 0.5f * strength, MC_Element.Wind, new Color(0.85f, 0.95f, 1f));
                    break;
                case 5:
                    MC_TimedBuff.For(t).Set("mc_dark", 1f, -Mathf.Clamp01(0.2f * strength), 0f, 3f);
                    MC_ImpactKit.Hit(t, h.point, h.dir, 0.5f * strength, MC_Element.Dark, new Color(0.35f, 0.1f, 0.45f));
                    break;
            }
        }
    }
}
