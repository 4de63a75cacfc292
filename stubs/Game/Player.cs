// Stand-in for the game's player side (the game is not rebuilt): the local player who looks at an
// object, starts emotes and places pieces; the HUD that shows the looked-at object's hover text,
// the camera that zooms with the wheel, the inventory, the text box, and the game's input names.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Imitates the player side with plain fields. Each MonoBehaviour records itself as the static
/// instance in Awake, and Game.StartWorld creates them all at once. Every frame Hud reads the local
/// player's m_hovering object, takes its Hoverable and stores the localized hover text, or an empty
/// string when nothing is looked at. GameCamera subtracts twice the scroll-wheel axis from
/// m_distance and clamps it to 1..10: a wheel value of 0.5 moves 4 to 3. TextInput.RequestText sets
/// the character limit before the text, so a longer sign text is cut on the way in. Emotes and the
/// inventory only set a field.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_canBeRemoved = true;
    public bool m_enabled = true;
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public GameObject m_hovering;
    public string m_emote = "";

    private void Awake()
    {
        m_localPlayer = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        m_emote = emote;
        return true;
    }

    /// <summary>Builds a piece from the hammer's table, as placing it with the hammer does.</summary>
    public GameObject PlacePiece(string pieceName) => ZNet.instance.Spawn(PieceManager.Instance.GetPiece(pieceName).PiecePrefab);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public string m_hoverText = "";

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        var looked = Player.m_localPlayer != null ? Player.m_localPlayer.m_hovering : null;
        var hoverable = looked != null ? looked.GetComponent<Hoverable>() : null;
        m_hoverText = hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "";
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * 2f, 1f, 10f);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
    }
}

public class GuiInputField
{
    private string value = "";
    public int characterLimit;

    /// <summary>Text past the character limit is cut off, as typing stops there.</summary>
    public string text
    {
        get => value;
        set => this.value = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GuiInputField m_inputField = new GuiInputField();
    public string m_topic = "";
    private bool visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_topic = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        visible = true;
    }

    public void Hide()
    {
        visible = false;
    }
}

/// <summary>
/// Keys through Unity's Input; buttons by name on joystick buttons (see the README's table).
/// </summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode>
    {
        ["JoyButtonA"] = KeyCode.JoystickButton0,
        ["JoyButtonB"] = KeyCode.JoystickButton1,
        ["JoyButtonX"] = KeyCode.JoystickButton2,
        ["JoyButtonY"] = KeyCode.JoystickButton3,
        ["JoyDPadUp"] = KeyCode.JoystickButton10,
        ["JoyDPadDown"] = KeyCode.JoystickButton11,
        ["JoyDPadLeft"] = KeyCode.JoystickButton12,
        ["JoyDPadRight"] = KeyCode.JoystickButton13,
        ["JoyUse"] = KeyCode.JoystickButton14,
        ["JoyAltUse"] = KeyCode.JoystickButton15,
    };

    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
    public static bool GetButton(string name) => buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    public static bool GetButtonUp(string name) => buttons.TryGetValue(name, out var key) && Input.GetKeyUp(key);
    public static float GetJoyLeftStickX() => Input.GetAxis("JoyLeftStickX");
    public static float GetJoyLeftStickY() => Input.GetAxis("JoyLeftStickY");
    public static float GetJoyRightStickX() => Input.GetAxis("JoyRightStickX");
    public static float GetJoyRightStickY() => Input.GetAxis("JoyRightStickY");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}

/// <summary>Replaces $key words with the current language's text.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();
    private string language = "English";

    public void SetLanguage(string name) => language = name;

    public void AddWord(string languageName, string key, string text)
    {
        if (!languages.TryGetValue(languageName, out var words))
            languages[languageName] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        m => languages.TryGetValue(language, out var words) && words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

/// <summary>Starts a world with its network, a local player, the HUD, camera and menus.</summary>
public static class Game
{
    public static void StartWorld()
    {
        new GameObject("_NetScene").AddComponent<ZNet>();
        new GameObject("Player").AddComponent<Player>();
        var gui = new GameObject("_GameMain");
        gui.AddComponent<Hud>();
        gui.AddComponent<GameCamera>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<TextInput>();
    }

    /// <summary>The game menu pauses the game.</summary>
    public static bool Paused
    {
        get => Time.timeScale == 0f;
        set => Time.timeScale = value ? 0f : 1f;
    }
}
