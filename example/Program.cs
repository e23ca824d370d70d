// The start: plays BepInEx's and the game's part around the real plugin, with the stand-ins of stubs/.
// It loads the plugin as BepInEx does, then runs frames in real time and takes a player's commands, one a line.
using System.Collections.Concurrent;
using System.Diagnostics;
using StarterSpells;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// BepInEx's config folder is BepInEx/config under the working directory (the stand-in's default).
var game = new GameObject("Game");
// The first NetworkManager made becomes NetworkManager.Singleton, and this LocalPlayer becomes
// SingletonPersistent<LocalPlayer>.Instance, because AddComponent calls their pointer
// constructors.
var localPlayer = game.AddComponent<LocalPlayer>();
var network = game.AddComponent<NetworkManager>();
var menu = new GameObject("MainMenu");
menu.AddComponent<MainMenuManager>();
var wizardPanel = menu.AddComponent<StatButtonsPanel>();
new Plugin().Load();

// Console.ReadLine blocks, so a background thread feeds lines into this queue and frames never
// wait on input. CompleteAdding at end of input lets the loop stop once the queue is drained, and
// IsBackground lets the process exit while the thread still waits in ReadLine.
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) commands.Add(line);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

GameObject run = null;
float waitUntil = 0;
var clock = Stopwatch.StartNew();
while (true)
{
    // Each pass steps one frame with the real time since the last step, so Time.unscaledTime
    // follows the clock. Restarting right after the step counts the sleep and command handling in
    // the next frame.
    Thread.Sleep(16);
    Frame.Step((float)clock.Elapsed.TotalSeconds);
    clock.Restart();
    // During a wait, frames keep running but no command is taken: "wait 1.5" at an unscaledTime of
    // 10 holds commands until 11.5.
    if (Time.unscaledTime < waitUntil) continue;
    // At most one command is taken per frame. A pressed key stays down through the next step only,
    // so consecutive "key" lines land in separate frames.
    if (!commands.TryTake(out var line))
    {
        if (commands.IsCompleted) break;
        continue;
    }
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // The second word keeps the rest of the line and can still carry leading spaces, so it is
    // trimmed again; with no argument it is empty.
    string arg = words.Length > 1 ? words[1].Trim() : "";
    if (words[0] == "quit") break;
    // A failing command, such as hosting on a port already in use, prints its message and the loop
    // goes on.
    try
    {
        Do(words[0], arg);
    }
    catch (Exception e)
    {
        Console.WriteLine($"{line}: {e.Message}");
    }
}
network.Shutdown();

// When a case's guard fails, control goes to a later case of the same name or to default, so "run"
// during a run prints "Can't do that now".
void Do(string command, string arg)
{
    switch (command)
    {
        // Enum.TryParse also takes numbers, so "select 1" picks FireMage; IsDefined rejects
        // undefined ones such as 5, and None is no wizard.
        case "select" when Enum.TryParse<CharacterId>(arg, true, out var wizard) && wizard != CharacterId.None && Enum.IsDefined(wizard):
            localPlayer.SetSelectedCharacter(wizard);
            wizardPanel.OnWizardButtonClicked();
            Console.WriteLine($"Wizard panel: {wizard} starts with {wizardPanel.ShownSpell}");
            break;
        case "select":
            // Names come in value order, so the range drops the last one, None (99999).
            Console.WriteLine($"Unknown wizard: {arg} (wizards: {string.Join(", ", Enum.GetNames<CharacterId>()[..^1])})");
            break;
        // Key names parse from numbers too ("4" gives A), so numeric arguments are refused.
        case "key" when Enum.TryParse<Key>(arg, true, out var key) && !int.TryParse(arg, out _):
            Keyboard.current.Press(key);
            break;
        case "key":
            Console.WriteLine($"Unknown key: {arg}");
            break;
        case "click" when arg is "prev" or "next":
            // GameObject.Find returns only active objects, so a hidden picker counts as absent.
            var button = GameObject.Find(arg == "prev" ? "Prev" : "Next");
            if (button == null) Console.WriteLine("The picker isn't on screen.");
            else button.GetComponent<Button>().onClick.Invoke();
            break;
        case "look":
            Look();
            break;
        case "run" when localPlayer.GetSelectedCharacter() == CharacterId.None:
            Console.WriteLine("Select a wizard first.");
            break;
        case "run" when run == null:
            run = new GameObject("Run");
            run.AddComponent<RunManager>();
            // The identity is marked as owned before Initialize runs, so it already holds during
            // that call.
            var identity = run.AddComponent<GameplayPlayerIdentity>();
            identity.IsOwner = true;
            identity.Initialize(localPlayer.GetSelectedCharacter());
            Console.WriteLine($"Run started: {identity.Character.Id} equipped {identity.EquippedSpell}");
            break;
        case "menu" when run != null:
            UnityEngine.Object.Destroy(run);
            run = null;
            Console.WriteLine("Back in the main menu.");
            break;
        case "host" when !network.IsListening:
            network.StartHost();
            // Port is read after StartHost, which stores the port actually bound when it was 0.
            Console.WriteLine($"Hosting on port {network.Port}.");
            break;
        case "join" when !network.IsListening:
            network.StartClient();
            Console.WriteLine($"Joined the host on port {network.Port}.");
            break;
        case "leave" when network.IsListening:
            network.Shutdown();
            Console.WriteLine("Left the game.");
            break;
        // The invariant culture reads "1.5" as a number whatever the system's decimal separator.
        case "wait" when float.TryParse(arg, System.Globalization.CultureInfo.InvariantCulture, out var seconds):
            waitUntil = Time.unscaledTime + seconds;
            break;
        default:
            Console.WriteLine($"Can't do that now, or unknown command: {command} {arg}".TrimEnd());
            break;
    }
}

// What the screen shows: each active text, the spell icon when shown, and where the panel sits.
void Look()
{
    // Find and FindObjectsOfType skip objects that are inactive or under an inactive parent, so
    // only what is shown gets listed.
    var panel = GameObject.Find("Panel");
    if (panel == null)
    {
        Console.WriteLine("Screen: no picker shown.");
        return;
    }
    var place = panel.GetComponent<RectTransform>();
    Console.WriteLine($"Screen: picker anchored at {place.anchorMin}, offset {place.anchoredPosition}");
    foreach (var text in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
        Console.WriteLine($"  {text.gameObject.name,-6} {text.text}   {text.color}");
    foreach (var image in UnityEngine.Object.FindObjectsOfType<Image>())
        if (image.enabled && image.sprite != null)
            Console.WriteLine($"  {image.gameObject.name,-6} [{image.sprite.name}]   {image.color}");
}
