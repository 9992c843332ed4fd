/*
 * Makes a unit swing its own melee weapon at a target, with at most one swing per unit every
 * minGap seconds. The weapon's collision damage is zeroed for the swing's length and restored
 * afterwards by a coroutine. The first swing on a weapon stores its real damage and starts the
 * coroutine. Later swings only push back the unmute time, so one coroutine serves overlapping
 * swings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Runs the unit's own weapon swing at a fresh attacker. Quiets the hit collider for the swing's
    /// length so no field damage lands on top of the real hit.
    /// </summary>
    public static class MC_GameSwing
    {
        /// <summary>
        /// The four maps are passed through MC_BattleReset.Track.
        /// </summary>
        private static readonly Dictionary<DataHandler, float> last = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        private static readonly Dictionary<DataHandler, bool> leftNext = MC_BattleReset.Track(new Dictionary<DataHandler, bool>());
        private static readonly Dictionary<CollisionWeapon, float> realDamage = MC_BattleReset.Track(new Dictionary<CollisionWeapon, float>());
        private static readonly Dictionary<CollisionWeapon, float> unmuteAt = MC_BattleReset.Track(new Dictionary<CollisionWeapon, float>());

        public static void Toward(DataHandler me, DataHandler target, float minGap = 0.25f)
        {
            if (!MC_CombatHooks.On(MC_CombatHooks.GameSwings, true)) return;
            if (me == null || target == null || me.Dead || target.mainRig == null || me.weaponHandler == null) return;
            // With the default 0.25, a call 0.1s after the last swing is ignored.
            if (last.TryGetValue(me, out float lt) && Time.time - lt < minGap) return;
            MeleeWeapon mw = Pick(me);
            if (mw == null) return;
            last[me] = Time.time;

            CollisionWeapon cw = mw.GetComponent<CollisionWeapon>();
            if (cw != null)
            {
                // The swing length is the time of the force curve's last key, or 0.5s without a
                // curve. With a last key at 0.6 and 0.1 added, damage returns 0.7s later.
                float dur = mw.forceCurve != null && mw.forceCurve.length > 0
                    ? mw.forceCurve[mw.forceCurve.length - 1].time : 0.5f;
                // Only the first swing records damage, since later ones would read the zeroed
                // value.
                if (!realDamage.ContainsKey(cw))
                {
                    realDamage[cw] = cw.damage;
                    cw.damage = 0f;
                    MC_AbilityKit.Runner.StartCoroutine(Restore(cw));
                }
                unmuteAt[cw] = Time.time + dur + 0.1f;
            }

            // If Attack throws, the damage stays muted until the scheduled unmute time.
            try { mw.Attack(target.mainRig.position, target.mainRig, Vector3.zero, false); }
            catch (System.Exception ex) { Debug.LogWarning("UC++ : game swing failed: " + ex.Message); }
        }

        private static MeleeWeapon Pick(DataHandler me)
        {
            MeleeWeapon r = me.weaponHandler.rightWeapon as MeleeWeapon;
            MeleeWeapon l = me.weaponHandler.leftWeapon as MeleeWeapon;
            // With one melee weapon that weapon is used. With two they alternate, starting with
            // the right.
            if (r == null || l == null) return r ?? l;
            bool left = leftNext.TryGetValue(me, out bool n) && n;
            leftNext[me] = !left;
            return left ? l : r;
        }

        private static System.Collections.IEnumerator Restore(CollisionWeapon cw)
        {
            while (cw != null && unmuteAt.TryGetValue(cw, out float t) && Time.time < t) yield return null;
            if (cw != null && realDamage.TryGetValue(cw, out float d)) cw.damage = d;
            // Clearing both entries lets the next swing record the damage again and start a new
            // coroutine.
            if (cw != null) { realDamage.Remove(cw); unmuteAt.Remove(cw); }
        }
    }
}
