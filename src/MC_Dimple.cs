/*
 * Attaches one orb component to the owner's unit through Summon, which sets its range, possession
 * length, attempt interval and a 300-second lifetime. Start builds a glowing sphere, and each
 * Update either trails the current host or circles the owner and tries a possession once the
 * interval is up. TryPossess saves the target's team before moving it to the owner's side, and
 * Release switches it back, so a unit is held by only one possession at a time.
 */
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    /// <summary>
    /// DIMPLE is an orb hovering near its owner. Every so often
    /// it worms into the nearest enemy in range and possesses them — their
    /// team switches and they fight for you for a few seconds, then spit
    /// themselves back out, bewildered.
    /// </summary>
    public class MC_Dimple : MonoBehaviour
    {
        public static void Summon(MC_AbilityCtx c)
        {
            // Reusing an existing component means a repeat summon refreshes the settings and
            // timers instead of adding a second orb.
            MC_Dimple once = c.data.unit.GetComponent<MC_Dimple>() ?? c.data.unit.gameObject.AddComponent<MC_Dimple>();
            once.owner = c.data;
            once.range = Mathf.Max(3f, c.radius);
            once.possessSeconds = Mathf.Max(1f, c.duration);
            // The interval comes from the count, floored at 2, so a count of 5 gives a 5-second
            // gap between attempts.
            once.gap = Mathf.Max(2f, c.count);
            once.until = Time.time + 300f;
            once.nextPossess = Time.time + 3f;
            MC_FloatText.Show(c.data.mainRig.transform, "Dimple", Green);
        }

        DataHandler owner;
        float range, possessSeconds, gap, until, nextPossess;
        GameObject body;
        Light glow;

        DataHandler host;
        Team hostTeam;
        float hostUntil;

        static readonly Color Green = new Color(0.45f, 1f, 0.55f);

        void Start()
        {
            body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removing the collider keeps the orb from pushing or blocking units.
            Destroy(body.GetComponent<Collider>());
            body.name = "MC_Dimple";
            body.transform.localScale = Vector3.one * 0.45f;
            body.GetComponent<MeshRenderer>().sharedMaterial = MC_SeriesLook.Model.Mat(Green);
            glow = body.AddComponent<Light>();
            glow.color = Green;
            glow.range = 3f;
            glow.intensity = 1.5f;
            glow.shadows = LightShadows.None;
        }

        void Update()
        {
            // Removing the component runs OnDestroy, which frees any host and deletes the sphere.
            if (!MC_PFx.Alive(owner) || Time.time > until || (!MC_Battle.InBattleNow() && !MC_Feel.TryActive)) { Destroy(this); return; }
            if (body == null) return;

            if (host != null)
            {
                if (!MC_PFx.Alive(host) || Time.time > hostUntil) { Release(); return; }
                body.transform.position = Vector3.Lerp(body.transform.position, host.mainRig.position + Vector3.up * 0.6f, 0.3f);
                return;
            }

            // The orb circles at 120 degrees per second, one lap every 3 seconds, 1.4 units out,
            // bobbing between 1.4 and 1.8 units up.
            Vector3 hover = owner.mainRig.position + Quaternion.AngleAxis(Time.time * 120f, Vector3.up) * Vector3.forward * 1.4f
                          + Vector3.up * (1.6f + Mathf.Sin(Time.time * 3f) * 0.2f);
            body.transform.position = Vector3.Lerp(body.transform.position, hover, 0.15f);
            if (Random.value < 0.05f) MC_FxPlus.Streaks(body.transform.position, Green, 1, 0.5f, 0.4f, 0.04f, -0.5f);

            if (Time.time >= nextPossess)
            {
                // The interval restarts even when no target is found.
                nextPossess = Time.time + gap;
                TryPossess();
            }
        }

        void TryPossess()
        {
            // Starting best at range admits only units strictly closer than range, measured from
            // the owner rather than the orb.
            DataHandler target = null; float best = range;
            foreach (var u in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(u) || u.team == owner.team || u.unit == null || u.maxHealth > 3000f) continue;
                float d = (u.mainRig.position - owner.mainRig.position).magnitude;
                if (d < best) { best = d; target = u; }
            }
            if (target == null) return;

            // The original team is stored before the switch so Release can restore it.
            host = target; hostTeam = target.team; hostUntil = Time.time + possessSeconds;
            MC_PFx.Bolt(body.transform.position, target.mainRig.position, Green, 0.05f, 0.3f);
            MC_TeamSwitch.Switch(target.unit, owner.team);
            MC_Vfx.GlowEyes(target.unit, Green, possessSeconds);
            MC_FxRework.Go(MC_FxPlus.TintBody(target.unit, Green, possessSeconds, 0.35f, 3f, 0.4f));
            MC_FloatText.Show(target.mainRig.transform, "POSSESSED BY DIMPLE", Green);
        }

        void Release()
        {
            // A host that died while possessed is not switched back.
            if (MC_PFx.Alive(host) && host.unit != null)
            {
                MC_TeamSwitch.Switch(host.unit, hostTeam);
                MC_FloatText.Show(host.mainRig.transform, "...huh?", Color.white);
            }
            host = null;
        }

        void OnDestroy() { if (host != null) Release(); if (body != null) Destroy(body); }
    }
}
