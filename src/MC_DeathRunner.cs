using System.Collections;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Wraps a death coroutine so the death FX finish on their own even if the dying object is destroyed mid-way (Rise / Volatile dying unit).</summary>
    public class MC_DeathRunner : MonoBehaviour
    {
        /// <summary>
        /// The coroutine runs on this object, not the dying unit, so destroying that unit does not
        /// stop the effects.
        /// </summary>
        public void Run(MC_UnitPowers powers, Vector3 pos) { StartCoroutine(Wrap(powers.DeathRoutine(pos, this))); }
        /// <summary>
        /// After the inner routine ends, a 2 s grace period runs, then this runner removes itself.
        /// </summary>
        private IEnumerator Wrap(IEnumerator inner) { yield return StartCoroutine(inner); yield return new WaitForSeconds(2f); Destroy(gameObject); }

        public void Spawn(UnitBlueprint what, int count, Vector3 pos, Team team, float size, float healthPercent, bool noRepeat)
        {
            Vector3 ground = MC_PFx.Ground(pos);
            for (int i = 0; i < count; i++)
            {
                Vector2 r = count > 1 ? UnityEngine.Random.insideUnitCircle * 1.5f : Vector2.zero;      // scattered a little so they do not overlap
                // After the first failure the loop stops, so no further units spawn.
                try
                {
                    GameObject[] objs = what.Spawn(ground + new Vector3(r.x, 0.1f, r.y), Quaternion.identity, team, size, null);
                    if (objs == null || objs.Length == 0 || objs[0] == null) continue;
                    if (noRepeat) objs[0].AddComponent<MC_NoRepeatPowers>();
                    // A percent of 0 or less leaves the spawn's own health.
                    if (healthPercent > 0f) StartCoroutine(SetHealth(objs[0], healthPercent));
                    MC_PFx.Note("unit spawned");
                }
                catch (System.Exception e) { Debug.LogWarning("UC++ : could not spawn unit: " + e.Message); break; }
            }
        }

        // max health * percent, applied after the unit has initialised (so the data has its real max health)
        private static IEnumerator SetHealth(GameObject go, float percent)
        {
            yield return null; yield return null;
            Unit u = go != null ? go.GetComponent<Unit>() : null;
            // A max health of 400 at 25 percent gives 100; the floor of 1 keeps a tiny percent
            // from leaving zero health.
            if (u != null && u.data != null) u.data.health = Mathf.Max(1f, u.data.maxHealth * percent / 100f);
        }
    }
}
