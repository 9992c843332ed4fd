// Stand-in for the game (Landfall.TABS): the list of spawned units that the game's own parts
// (targeting, shots, the match's end) go through.
using System.Collections.Generic;

namespace Landfall.TABS
{
    internal static class UnitRegistry
    {
        static readonly List<DataHandler> units = new List<DataHandler>();

        internal static void Add(DataHandler data)
        {
            if (data != null && !units.Contains(data)) units.Add(data);
        }

        // Every spawned unit not yet destroyed, living or dead.
        internal static List<DataHandler> All()
        {
            units.RemoveAll(d => d == null);
            return new List<DataHandler>(units);
        }
    }
}
