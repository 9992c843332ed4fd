// Stand-in for the game (its content database, namespace DM): the queries over the loaded
// content. The player's own units are the blueprints outside the game's own mod ids (-2 to 0).
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.Workshop;

namespace DM
{
    public class ContentDatabase
    {
        // The player's units whose name holds namePart (any case); only the Unit filter has any.
        public IEnumerable<UnitBlueprint> GetUserUnitBlueprintsByNamePartAndType(string namePart, WorkshopTypeFilter type)
        {
            var found = new List<UnitBlueprint>();
            if (type != WorkshopTypeFilter.Unit) return found;
            foreach (UnitBlueprint bp in UnityEngine.Object.FindObjectsOfType<UnitBlueprint>())
            {
                if (bp == null || bp.Entity == null) continue;
                int mod = bp.Entity.GUID.m_modID;
                if (mod >= -2 && mod <= 0) continue;
                if (string.IsNullOrEmpty(namePart) || bp.Name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0) found.Add(bp);
            }
            return found;
        }
    }
}
