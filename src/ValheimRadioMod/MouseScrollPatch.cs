/*
 * Hooks the game's ZInput.GetMouseScrollWheel, looked up by name, with a Harmony prefix. The
 * prefix records the raw wheel axis and reports zero scroll to the game while any radio is
 * hovered. ApplyPatch does nothing if the type or method is absent, and logs any exception.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimRadioMod
{
    public static class MouseScrollPatch
    {
        public static float LastScrollDelta { get; set; }

        public static void ApplyPatch(Harmony harmony)
        {
            try
            {
                Type zInputType = AccessTools.TypeByName("ZInput");
                if (zInputType == null) return;

                MethodInfo scrollMethod = AccessTools.Method(zInputType, "GetMouseScrollWheel");
                if (scrollMethod == null) return;

                MethodInfo prefix = AccessTools.Method(typeof(MouseScrollPatch), nameof(Prefix));
                harmony.Patch(scrollMethod, prefix: new HarmonyMethod(prefix));

                Jotunn.Logger.LogInfo("Mouse scroll patch applied");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Failed to patch mouse scroll: {ex.Message}");
            }
        }

        /// <summary>
        /// Returning false skips the original method, leaving the forced 0 as its result.
        /// LastScrollDelta only updates when the game calls the patched method.
        /// </summary>
        public static bool Prefix(ref float __result)
        {
            LastScrollDelta = Input.GetAxis("Mouse ScrollWheel");

            if (RadioBehaviour.IsAnyHovered)
            {
                __result = 0f;
                return false;
            }

            return true;
        }
    }
}
