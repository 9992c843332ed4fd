/*
 * Gives a gun a timed charge-up and an instant beam shot. OnCall starts a charge whose length
 * comes from the weapon's timing, and Update turns that into the model's charge value, a throttled
 * muzzle glow and a whine that rises in pitch. OnShot ends the charge and draws a beam from the
 * muzzle to the first non-unit surface ahead.
 */
using System;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Weapons;
using Random = UnityEngine.Random;

namespace GarneNo
{
    public class MC_GunRail : MC_GunBase
    {
        public bool    flash      = true;
        public Vector3 beamColour = new Vector3(0.35f, 0.9f, 1f);
        public float   beamWidth  = 0.2f;
        public float   shake      = 0.4f;

        private float chargeStart = -99f;
        private float chargeFor;
        private float nextGlow;
        private AudioSource whine;
        private MC_GunModel model;

        private void Update()
        {
            if (rw == null) return;
            if (model == null) model = GetComponent<MC_GunModel>();

            // Fraction of the charge done. For example, a 1 s charge started 0.25 s ago gives
            // 0.25, and no set length gives 0; once charging ends, the model's value eases back to
            // zero at 4 per second.
            float charge = chargeFor > 0f ? Mathf.Clamp01((Time.time - chargeStart) / chargeFor) : 0f;
            bool charging = chargeFor > 0f && Time.time - chargeStart < chargeFor + 0.05f && charge < 1f;
            if (model != null)
                model.Charge01 = charging ? charge : Mathf.MoveTowards(model.Charge01, 0f, Time.deltaTime * 4f);

            if (charging && muzzle != null && Time.time >= nextGlow)
            {
                nextGlow = Time.time + 0.1f;
                MC_Guns2Fx.ChargeGlow(muzzle.position, C(beamColour, 1f), charge);
            }

            bool wantWhine = charging && SoundWanted;
            if (wantWhine && whine == null) whine = MC_Guns2Fx.Loop(gameObject, "whine", 24f);
            if (whine == null) return;
            if (wantWhine && !whine.isPlaying) whine.Play();
            // The volume fades toward its target at 3 per second instead of jumping, and the
            // source stops only once it has faded out; the pitch rises from 0.6 to 2.1 over the
            // charge.
            whine.volume = Mathf.MoveTowards(whine.volume, wantWhine ? 0.12f * MC_Guns2Fx.Volume : 0f, Time.deltaTime * 3f);
            whine.pitch  = 0.6f + 1.5f * charge;
            if (!wantWhine && whine.volume <= 0.001f && whine.isPlaying) whine.Stop();
        }

        protected override void OnCall()
        {
            chargeStart = Time.time;
            // A 1 s spawn delay at attack speed 2 charges for 0.5 s; the speed is floored at 0.1,
            // and anything under 0.05 s counts as no charge.
            chargeFor   = rw != null ? rw.spawnDelay / Mathf.Max(0.1f, rw.attackSpeedM) : 0f;
            if (chargeFor < 0.05f) chargeFor = 0f;
        }

        protected override void OnShot()
        {
            chargeFor = 0f;
            if (muzzle == null) return;
            Vector3 at  = muzzle.position;
            Vector3 fwd = muzzle.forward;
            Vector3 end = at + fwd * 80f;

            // RaycastAll gives hits in no set order, so the loop keeps the nearest one not under a
            // DataHandler; units never stop the beam, and with nothing else hit it runs the full
            // 80 units.
            RaycastHit[] hits = Physics.RaycastAll(at, fwd, 80f, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            foreach (RaycastHit h in hits)
            {
                if (h.distance >= nearest) continue;
                if (h.collider == null || h.collider.GetComponentInParent<DataHandler>() != null) continue;
                nearest = h.distance;
                end = h.point;
            }

            MC_Guns2Fx.Beam(at, end, C(beamColour, 1f), beamWidth);
            MC_Guns2Fx.OneShot("crack", at, 0.8f);
            if (shake > 0f) MC_CamShake.Shake(shake, 0.3f);
            if (flash) MC_Guns2Fx.ScreenFlash(new Color(0.75f, 0.95f, 1f), 0.2f, 0.22f);
        }

        private void OnDestroy()
        {
            if (whine != null) UnityEngine.Object.Destroy(whine);
        }
    }
}
