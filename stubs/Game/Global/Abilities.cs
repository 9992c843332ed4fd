// Stand-in for the game (Landfall.TABS): SpecialAbility marks a unit's special-ability part;
// TeamColor paints its object's renderers in the team's colour.
using Landfall.TABS;
using UnityEngine;

public class SpecialAbility : MonoBehaviour
{
}

public class TeamColor : MonoBehaviour
{
    static readonly Color Red = new Color(0.8f, 0.15f, 0.1f);
    static readonly Color Blue = new Color(0.1f, 0.3f, 0.85f);

    public void SetTeamColor(Team team)
    {
        Color c = team == Team.Blue ? Blue : Red;
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
            if (r.material != null) r.material.color = c;
    }
}
