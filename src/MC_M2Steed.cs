/*
 * Component holding a public reference to its MC_M2Rider rider.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
namespace GarneNo {
public class MC_M2Steed:MonoBehaviour{public MC_M2Rider rider;}
}
