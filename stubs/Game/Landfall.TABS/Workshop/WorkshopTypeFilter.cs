// Stand-in for the game (Landfall.TABS.Workshop): the kinds of custom content the browsers list.
namespace Landfall.TABS.Workshop
{
    public enum WorkshopTypeFilter { Unit }
}
