// Stand-in for the game (Landfall.TABS): the unit browsers of the faction creator and of the
// custom-content menu. Populate fills the browser with the player's own units.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public class FactionCreatorUnitBrowser : MonoBehaviour
    {
        readonly List<UnitBlueprint> shown = new List<UnitBlueprint>();

        public void Populate()
        {
            shown.Clear();
            shown.AddRange(new DM.ContentDatabase().GetUserUnitBlueprintsByNamePartAndType("", Workshop.WorkshopTypeFilter.Unit));
        }
    }

    public class CustomContentUnitBrowser : MonoBehaviour
    {
        readonly List<UnitBlueprint> shown = new List<UnitBlueprint>();

        public void Populate()
        {
            shown.Clear();
            shown.AddRange(new DM.ContentDatabase().GetUserUnitBlueprintsByNamePartAndType("", Workshop.WorkshopTypeFilter.Unit));
        }
    }
}
