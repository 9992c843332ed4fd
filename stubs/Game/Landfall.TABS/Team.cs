// Stand-in for the game (Landfall.TABS): Team, the two sides of a battle.
namespace Landfall.TABS
{
    public enum Team
    {
        Red = 0,
        Blue = 1,
        // The left side of the field: the red team.
        Team1 = Red,
    }
}
