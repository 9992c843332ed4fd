using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Mob emotion passive: MOB-URGE fills up from damage taken, from allies dying
    // nearby and from low health. At 100 it fires the unit's "Mob 100%" ability,
    // adds a short buff and stretches the rage stages by half.
    public class MC_MobEmotion : MonoBehaviour
    {
        public DataHandler data;
        public MC_AbilityCtx ctx;
        public float value;             // MOB-URGE, 0..100
        float lastHp = -1f, nextScan, readyAt;
        readonly HashSet<DataHandler> mourned = new HashSet<DataHandler>();

        public static void Wear(MC_AbilityCtx c)   // "Mob 100%" action — the power does the rest
        {
            if (c.data.unit == null || c.data.unit.GetComponent<MC_MobEmotion>() != null) return;
            var me = c.data.unit.gameObject.AddComponent<MC_MobEmotion>();
            me.data = c.data;
            me.ctx = c;
        }

        void Update()
        {
            if (data == null || !MC_PFx.Alive(data) || ctx == null || ctx.host == null) return;
            // The first frame only records health, so damage taken before the component was added
            // is not counted.
            if (lastHp < 0f) lastHp = data.health;

            float now = Time.time;      // world time

            // ---- urge grows with the damage taken, as a share of max health ----
            float hp = data.health, dmg = Mathf.Max(0f, lastHp - hp);
            lastHp = hp;
            // Example: 30 damage on 200 max health adds 18. Max(1) keeps zero max health from
            // dividing by zero.
            value += dmg / Mathf.Max(1f, data.maxHealth) * 120f;
            // ---- grudge: each friendly death close by counts once ----
            if (now > nextScan)
            {
                nextScan = now + 0.5f;
                foreach (var u in MC_PFx.Units())
                {
                    if (u != null && u != data && u.Dead && u.team == data.team && u.mainRig != null)
                    {
                        // Add returns false for an ally already counted, so each death adds 35
                        // only once.
                        if ((u.mainRig.position - data.mainRig.position).magnitude < 15f && mourned.Add(u))
                            value += 35f;
                    }
                }
            }
            // ---- below a quarter health the urge is full ----
            if (data.health < data.maxHealth * 0.25f) value = 100f;
            // ---- THE SNAP: 100 mob urge -> the Mob 100% ability ----
            if (value >= 100f && now > readyAt && ctx.host.formUntil < UnityEngine.Time.time) Snap();
        }

        void Snap()
        {
            int mob = SlotOf("Mob 100%");
            // Urge and cooldown reset before the slot check, so a unit without the ability still
            // waits 20 s instead of retrying every frame.
            value = 0f;
            readyAt = Time.time + 20f;
            if (mob < 0) return;

            MC_TimedBuff.For(data)?.Set("mob_snap", 1.15f, 0.3f, 0.25f, 30f);
            MC_AbilityKit.Fire(ctx.host, mob, false, 1.3f, null);
            MC_AbilityKit.Runner.StartCoroutine(Longer());
        }

        // waits for the rage component to show up, then makes each of its stages last half again as long
        IEnumerator Longer()
        {
            // Polls 40 times at 0.25 s, up to 10 s, then gives up. It scales the stages only once.
            for (int i = 0; i < 40; i++)
            {
                yield return new WaitForSeconds(0.25f);
                MC_MobRage rage = MC_MobRage.Of(data);
                if (rage != null && rage.stageSeconds != null)
                {
                    for (int s = 0; s < rage.stageSeconds.Length; s++)
                        rage.stageSeconds[s] *= 1.5f;
                    yield break;
                }
            }
        }

        // index of the blueprint's ability slot whose action carries this name, or -1
        int SlotOf(string name)
        {
            UnitBlueprint bp = ctx.host.Blueprint;
            if (bp == null) return -1;
            for (int slot = 0; slot < 40; slot++)
            {
                int action = MC_UnitPowerStore.I(bp, "ab" + slot + ".action");
                if (action > 0)
                {
                    AbAction act = MC_AbilityCatalog.Action(action);
                    if (act != null && act.Name == name) return slot;
                }
            }
            return -1;
        }
    }
}
