/*
 * Draws a centred loading box over the game while AudioManager reports IsLoading, showing a
 * progress bar and the station and track currently loading. It only reads AudioManager's public
 * counters on each OnGUI pass and keeps no state of its own.
 */
using ValheimRadioMod;
using UnityEngine;

public class RadioLoadingUI : MonoBehaviour
{
    private void OnGUI()
    {
        if (AudioManager.Instance == null || !AudioManager.Instance.IsLoading)
            return;
    
        AudioManager mgr = AudioManager.Instance;
        // Fraction of finished stations. With 3 of 12 loaded it is 0.25, so the 480-pixel bar
        // fills 120 pixels. Zero stations gives 0 instead of dividing by zero.
        float progress = mgr.TotalStations > 0
                       ? (float)mgr.LoadedStations / mgr.TotalStations
                       : 0f;
    
        // Größe der Ladebox
        float boxWidth  = 520f;
        float boxHeight = 200f;
        float x = (Screen.width  - boxWidth)  / 2f;
        float y = (Screen.height - boxHeight) / 2f - Screen.height * 0.05f; // 5% nach oben
    
        // Halbtransparenter Hintergrund
        Color oldColor = GUI.color;
        // The dark tint applies to this box only and is then restored, so later controls draw in
        // their usual colour.
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        GUI.Box(new Rect(x - 10, y - 10, boxWidth + 20, boxHeight + 20), "");
        GUI.color = oldColor;
    
        GUILayout.BeginArea(new Rect(x, y, boxWidth, boxHeight));
        GUILayout.Space(12);
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize  = 14
        };
    
        // Fettere Überschrift
        GUIStyle boldStyle = new GUIStyle(labelStyle)
        {
            fontSize = 22,
            fontStyle = FontStyle.Bold
        };
        GUILayout.Label("Valheim Radio Mod", boldStyle);
        GUILayout.Space(8);
    
        // Infos
        GUILayout.Label(Localization.instance.Localize("$radio_loading_wait"), labelStyle);
        GUILayout.Label(Localization.instance.Localize("$radio_loading_stations"), labelStyle);
    
        // Fortschrittsbalken zentriert
        Rect barRect = GUILayoutUtility.GetRect(boxWidth - 40, 22);
        barRect.x += 10; // etwas Abstand
        GUI.Box(barRect, ""); // Hintergrund
        GUI.Box(new Rect(barRect.x, barRect.y, barRect.width * progress, barRect.height), ""); // gefüllt
    
        GUILayout.Space(6);
        // LoadedStations counts finished stations, so adding 1 shows the station in progress as
        // 1-based. CurrentTrackIndex is already 1-based. Both localized strings serve as format
        // strings taking position, total and name.
        GUILayout.Label(string.Format(
            Localization.instance.Localize("$radio_loading_station"),
            mgr.LoadedStations + 1, mgr.TotalStations, mgr.CurrentStationName), labelStyle);
        GUILayout.Label(string.Format(
            Localization.instance.Localize("$radio_loading_track"),
            mgr.CurrentTrackIndex, mgr.CurrentStationTracks, mgr.CurrentTrackName), labelStyle);
    
        GUILayout.EndArea();
    }
}
