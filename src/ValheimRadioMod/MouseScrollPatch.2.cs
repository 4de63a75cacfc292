using HarmonyLib;
using UnityEngine;

namespace ValheimRadioMod
{
  /// <summary>
  /// Reads the wheel for radio volume and hides it from the game while a radio is hovered.
  /// </summary>
  public static class MouseScrollPatch
  {
    public static float LastScrollDelta { get; set; }

    public static void ApplyPatch(Harmony harmony)
    {
      try
      {
        // Looked up by name, so if the type or method is absent the patch is silently skipped.
        var zInputType = AccessTools.TypeByName("ZInput");
        if (zInputType == null)
          return;

        var getMouseScrollMethod = AccessTools.Method(zInputType, "GetMouseScrollWheel");
        if (getMouseScrollMethod == null)
          return;

        var prefixMethod = AccessTools.Method(typeof(MouseScrollPatch), nameof(Prefix));
        harmony.Patch(getMouseScrollMethod, prefix: new HarmonyMethod(prefixMethod));

        Jotunn.Logger.LogInfo("Mouse scroll patch applied");
      }
      catch (System.Exception ex)
      {
        Jotunn.Logger.LogError("Failed to patch mouse scroll: " + ex.Message);
      }
    }

    public static bool Prefix(ref float __result)
    {
      // Captured before the skip decision so RadioBehaviour still gets the delta when the game
      // sees 0.
      LastScrollDelta = Input.GetAxis("Mouse ScrollWheel");

      if (RadioBehaviour.IsAnyHovered)
      {
        __result = 0f;
        // Returning false skips the original, so the game (e.g. camera zoom) sees no scroll.
        return false;
      }

      return true;
    }
  }
}
