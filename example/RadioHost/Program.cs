// The host's part: installs the plug-in into a folder as a user does into BepInEx/plugins, loads
// it with the stand-in chainloader, starts a world with a local player, then plays one action a
// line from standard input (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimRadioMod;

// Copies the plug-in's files from beside the program into a plug-in folder (the first argument,
// else "plugins"), loads them, starts the world, then runs one action per input line until
// standard input ends. Each line is echoed with "> ", split into an action word and the rest, and
// dispatched by the switch. Most actions change input, the looked-at object or the pause state and
// then run one frame, so Update sees the change and OnGUI redraws. The radios list holds built
// radio objects in build order; look and screen number them from 1, and reload replaces the list.
string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "plugins");
Directory.CreateDirectory(folder);
// Overwrites earlier copies; File.Copy throws if any of the four is missing beside the program,
// which ends the run.
foreach (string file in new[] { "ValheimRadioMod.dll", "Localization.json", "icon_build.png", "radio" })
    File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file), true);

Chainloader.LoadPlugins(folder);
Game.StartWorld();
var radios = new List<GameObject>();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits at the first space only, so "type hello world" gives arg "hello world"; a blank line
    // reaches the default case.
    string[] words = line.Trim().Split(' ', 2);
    string arg = words.Length > 1 ? words[1] : "";
    Console.WriteLine("> " + line.Trim());
    switch (words[0])
    {
        case "wait":
            // Runs seconds divided by PlayerLoop.Step frames, rounded, so "wait 1" is 50 frames.
            PlayerLoop.Run(Number(arg));
            break;
        case "screen":
            PrintScreen();
            break;
        case "build":
            radios.Add(Player.m_localPlayer.PlacePiece("Radio"));
            Console.WriteLine($"built radio {radios.Count}");
            PlayerLoop.Frame();
            break;
        case "reload":
            radios = ZNet.instance.Reload();
            PlayerLoop.Frame();
            break;
        case "menu":
            Game.Paused = !Game.Paused;
            Console.WriteLine(Game.Paused ? "menu open, game paused" : "menu closed");
            PlayerLoop.Frame();
            break;
        case "look":
            // Numbers count from 1, so "look 2" picks radios[1]; no number clears the target.
            Player.m_localPlayer.m_hovering = arg == "" ? null : radios[int.Parse(arg) - 1];
            PlayerLoop.Frame();
            break;
        case "key":
            string[] press = arg.Split(' ');
            // "key LeftShift+E 0.5" holds both keys for 25 frames, or for one Step when no time is
            // given; names must match KeyCode exactly.
            Input.SetKeys(press[0].Split('+').Select(Enum.Parse<KeyCode>).ToArray());
            PlayerLoop.Run(press.Length > 1 ? Number(press[1]) : PlayerLoop.Step);
            Input.SetKeys();
            PlayerLoop.Frame();
            break;
        case "scroll":
            Input.SetAxis("Mouse ScrollWheel", Number(arg));
            PlayerLoop.Frame();
            break;
        case "emote":
            Console.WriteLine(Player.m_localPlayer.StartEmote(arg) ? $"emote {arg} started" : "emote refused");
            break;
        case "inventory":
            InventoryGui.instance.Show();
            Console.WriteLine(InventoryGui.instance.m_visible ? "inventory open" : "inventory refused");
            break;
        case "type":
            TextInput.instance.m_inputField.text += arg;
            PlayerLoop.Frame();
            break;
        case "click":
        case "rightclick":
            // The click lands in the next frame's OnGUI, hence the frame after it.
            if (!Event.Click(arg, words[0] == "click" ? 0 : 1))
                Console.WriteLine($"no button '{arg}' on screen");
            PlayerLoop.Frame();
            break;
        default:
            Console.WriteLine("unknown action: " + words[0]);
            break;
    }
}

// Invariant culture, so a dot is the decimal mark whatever the machine's locale.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

void PrintScreen()
{
    Console.WriteLine($"--- screen at {Time.time:F2} s ---");
    foreach (var (kind, rect, text, highlighted) in GUI.Drawn)
        Console.WriteLine($"{kind} {rect.width:0}x{rect.height:0} at {rect.x:0},{rect.y:0}{(highlighted ? " (selected)" : "")}: {text}");
    // Continuation lines are indented by seven spaces, the width of "hover: ".
    if (Hud.instance.m_hoverText != "")
        Console.WriteLine("hover: " + Hud.instance.m_hoverText.Replace("\n", "\n       "));
    Console.WriteLine($"camera zoom: {GameCamera.instance.m_distance:F1}; emote: {Player.m_localPlayer.m_emote}; inventory {(InventoryGui.instance.m_visible ? "open" : "closed")}");
    if (TextInput.IsVisible())
        Console.WriteLine($"text box: {TextInput.instance.m_topic}: '{TextInput.instance.m_inputField.text}'");
    for (int i = 0; i < radios.Count; i++)
    {
        var radio = radios[i].GetComponent<RadioBehaviour>();
        var source = radios[i].GetComponent<AudioSource>();
        string clip = source.clip != null ? source.clip.name : "none";
        Console.WriteLine($"radio {i + 1}: station '{radio.CurrentStation}', {(radio.IsOn ? "on" : "off")}, volume {radio.Volume:P0}, group '{radio.Group}'; " +
                          $"clip '{clip}' at {source.time:F2} s, {(source.isPlaying ? "playing" : "stopped")}{(source.mute ? ", muted" : "")}");
    }
}
