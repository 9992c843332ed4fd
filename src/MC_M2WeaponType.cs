/*
 * Tags a held weapon with a type index and applies status effects on melee hits. Of looks up a
 * unit's weapon type, checking the right hand before the left, and caches the answer per unit in
 * two dictionaries registered with MC_BattleReset.Track.
 */
using UnityEngine;

namespace GarneNo
{
    public class MC_M2WeaponType : MC_MeleeBase
    {
        private static readonly System.Collections.Generic.Dictionary<Landfall.TABS.Unit, int> cache =
            MC_BattleReset.Track<Landfall.TABS.Unit, int>(
                new System.Collections.Generic.Dictionary<Landfall.TABS.Unit, int>());
        private static readonly System.Collections.Generic.Dictionary<Landfall.TABS.Unit, float> cacheTime =
            MC_BattleReset.Track<Landfall.TABS.Unit, float>(
                new System.Collections.Generic.Dictionary<Landfall.TABS.Unit, float>());
        public int type;

        public static int Of(Landfall.TABS.Unit u)
        {
            if (u == null || u.holdingHandler == null) return 0;
            float t;
            int cached;
            // A cached type is reused only if it is under 2 seconds old; stored at 10.0, it is
            // reused at 11.9 and rescanned at 12.0.
            if (cacheTime.TryGetValue(u, out t) && Time.time - t < 2f && cache.TryGetValue(u, out cached))
                return cached;
            int r = Find(u.holdingHandler.rightObject);
            // Type 0 means no tagged weapon, so a right-hand type 0 also falls through to the left
            // hand.
            if (r == 0) r = Find(u.holdingHandler.leftObject);
            cache[u] = r;
            cacheTime[u] = Time.time;
            return r;
        }

        private static int Find(Holdable h)
        {
            if (h == null) return 0;
            MC_M2WeaponType w = h.GetComponentInChildren<MC_M2WeaponType>();
            if (w == null) return 0;
            // With 4 TypeNames, type 7 becomes 3 and -1 becomes 0.
            return Mathf.Clamp(w.type, 0, MC_Mech2.TypeNames.Length - 1);
        }
    }

    public class MC_M2WeaponStatus : MC_MeleeBase
    {
        public int kind = 1;
        public float chance = 30f;
        public float seconds = 3f;
        public float power = 100f;

        public override void OnHit(MC_MeleeHit h)
        {
            // A kind of 0 or less turns the status off.
            if (kind <= 0 || h.target == null) return;
            if (!MC_Mech2Cfg.On(MC_Mech2Cfg.Statuses)) return;
            if (!MC_MeleeBase.Roll(chance)) return;
            // Power is a percentage, so the default 100 passes 1.0.
            MC_Mech2.Apply(kind, h.target, h.by, seconds, power / 100f, h.Dealt);
        }
    }
}
