// Stand-in for the game (Landfall.TABS): the camera controller that lets the player take over
// (possess) a unit. currentUnit is the unit held, null when none.
using Landfall.TABS;
using UnityEngine;

public class CameraAbilityPossess : MonoBehaviour
{
    public Unit currentUnit;

    void Awake()
    {
        currentUnit = null;
    }
}
