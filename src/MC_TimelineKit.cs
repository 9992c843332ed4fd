using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Small helpers so guards read clearly in ability files.</summary>
    public static class MC_TimelineKit
    {
        /// <summary>
        /// Wrap a body in the given timeline for the ctx's unit and slot.
        /// Dry ctxs get the body back unwrapped.
        /// </summary>
        public static IEnumerator Wrap(MC_AbilityCtx c, MC_Timeline tl, IEnumerator body)
        {
            // A null or dry ctx gets the body unchanged, so callers can always run the result.
            if (c != null && !c.dry)
            {
                return MC_Timeline.Wrap(c.data, c.bp, c.slot, tl, body);
            }
            return body;
        }

        /// <summary>
        /// Start a timeline of our own for the ctx's unit and slot. Null when the ctx is dry.
        /// </summary>
        public static MC_Timeline.Run Play(MC_AbilityCtx c, MC_Timeline tl)
        {
            // Callers must handle null, returned for a null or dry ctx.
            return (c != null && !c.dry) ? MC_Timeline.Play(tl, c.data, c.bp, c.slot) : null;
        }

        public static bool Animates(MC_AbilityCtx c, bool definesPose)
        {
            // False for a null or dry ctx, without consulting MC_Pose.
            return c != null && !c.dry && MC_Pose.AbilityAnimates(c.bp, c.slot, definesPose);
        }
    }
}
