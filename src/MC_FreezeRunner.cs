using System;
using UnityEngine;

namespace GarneNo
{
    // Drives the freeze every frame; a failure is logged and the next frame tries again.
    public class MC_FreezeRunner : MonoBehaviour
    {
        void Update()
        {
            try
            {
                MC_Freeze.Tick();
            }
            catch (Exception e)
            {
                // Only the message is logged; the stack trace is dropped.
                Debug.LogWarning("UC++ : freeze: " + e.Message);
            }
        }
    }
}
