// Stand-in for the core plug-in (garneno.unitcreator): MC_Timeline, a timeline an ability runs its body
// under, for one unit and ability slot; a Run is one playing of it.
using System.Collections;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public class MC_Timeline
    {
        public class Run : MonoBehaviour
        {
            public MC_Timeline timeline;
            public UnitBlueprint bp;
            public string slot;
            public bool done;

            public void Stop()
            {
                done = true;
                Destroy(this);
            }
        }

        public static Run Play(MC_Timeline tl, DataHandler d, UnitBlueprint bp, string slot)
        {
            if (tl == null || !MC_PFx.Alive(d)) return null;
            Run r = d.unit.gameObject.AddComponent<Run>();
            r.timeline = tl;
            r.bp = bp;
            r.slot = slot;
            return r;
        }

        // Runs body with the timeline playing for its whole length.
        public static IEnumerator Wrap(DataHandler d, UnitBlueprint bp, string slot, MC_Timeline tl, IEnumerator body)
        {
            Run r = Play(tl, d, bp, slot);
            try
            {
                while (body != null && body.MoveNext()) yield return body.Current;
            }
            finally
            {
                if (r != null) r.Stop();
            }
        }
    }
}
