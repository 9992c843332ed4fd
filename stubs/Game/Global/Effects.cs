// Stand-in for the game (Landfall.TABS): a status effect on a unit (a component on an object
// under the unit's root).
using UnityEngine;

public class UnitEffectBase : MonoBehaviour
{
}
