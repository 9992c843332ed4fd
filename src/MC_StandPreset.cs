using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using BlueprintSpawner;
using MC_Harmony;
namespace GarneNo
{
// A Stand preset: a name, a colour, an accent colour, and the lines it shouts while it works.
public class MC_StandPreset
{
    /// <summary>
    /// Colour and Accent are UnityEngine.Color values, so each channel is a float that normally
    /// runs from 0 to 1.
    /// </summary>
    public string Name;
    public Color Colour;
    public Color Accent;
    public string Cry;       // shouted with each jab burst
    public string Finisher;  // shouted before a finisher launch
    public bool Hidden;      // not shown in the Stand picker
    public UnitBlueprint Unit; // a unit blueprint used as the Stand instead of a body
    public string Body;

    // A unit used as the Stand keeps its own colours unless the setting turns natural
    // colouring off.
    public bool Natural = true;
}

}
