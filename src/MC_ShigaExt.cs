/*
 * Projects a vector onto the horizontal plane by zeroing its y component.
 */
using UnityEngine;

namespace GarneNo
{
    internal static class MC_ShigaExt
    {
        internal static Vector3 Flat(this Vector3 v) { return new Vector3(v.x, 0f, v.z); }
    }
}
