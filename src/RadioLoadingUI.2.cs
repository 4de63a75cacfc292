using UnityEngine;

/// <summary>
/// Centred overlay drawn only while AudioManager reports IsLoading.
/// </summary>
public class RadioLoadingUI : MonoBehaviour
{
  void OnGUI()
  {
    if (ValheimRadioMod.AudioManager.Instance == null || !ValheimRadioMod.AudioManager.Instance.IsLoading) return;

    ValheimRadioMod.AudioManager am = ValheimRadioMod.AudioManager.Instance;

    // Guards against division by zero before any station count is known; the bar then stays empty.
    float progress = am.TotalStations > 0 ? (float)am.LoadedStations / am.TotalStations : 0f;

    float boxWidth = 520f;
    float boxHeight = 200f;
    float x = (Screen.width - boxWidth) / 2f;
    float y = (Screen.height - boxHeight) / 2f - Screen.height * 0.05f;

    // GUI.color is global state, so it is restored after the dark backing box to keep later
    // controls untinted.
    Color oldColor = GUI.color;
    GUI.color = new Color(0, 0, 0, 0.75f);
    GUI.Box(new Rect(x - 10, y - 10, boxWidth + 20, boxHeight + 20), "");
    GUI.color = oldColor;

    GUILayout.BeginArea(new Rect(x, y, boxWidth, boxHeight));
    GUILayout.Space(12);

    GUIStyle header = new GUIStyle(GUI.skin.label)
    {
      alignment = TextAnchor.MiddleCenter,
      fontSize = 14
    };

    GUIStyle title = new GUIStyle(header);
    title.fontSize = 22;
    title.fontStyle = FontStyle.Bold;

    GUILayout.Label("Valheim Radio Mod", title);

    GUILayout.Space(8);
    GUILayout.Label(Localization.instance.Localize("$radio_loading_wait"), header);
    GUILayout.Label(Localization.instance.Localize("$radio_loading_stations"), header);
    Rect barRect = GUILayoutUtility.GetRect(boxWidth - 40, 22);
    barRect.x += 10;
    GUI.Box(barRect, "");
    GUI.Box(new Rect(barRect.x, barRect.y, barRect.width * progress, barRect.height), "");

    GUILayout.Space(6);
    // LoadedStations counts finished stations, so +1 shows the one in progress, e.g. "3 / 5" while
    // the third loads.
    GUILayout.Label(string.Format(Localization.instance.Localize("$radio_loading_station"), am.LoadedStations + 1, am.TotalStations, am.CurrentStationName), header);
    GUILayout.Label(string.Format(Localization.instance.Localize("$radio_loading_track"), am.CurrentTrackIndex, am.CurrentStationTracks, am.CurrentTrackName), header);
    GUILayout.EndArea();

  }
}
