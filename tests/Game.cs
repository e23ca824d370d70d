/*
 * Stands in for BepInEx and the game so the plugin can be tested: the static constructor runs
 * once, writes a config file into a temp folder, builds a main menu and local player, loads the
 * plugin and records the file it then saves. Each test class derives from GameTest, whose
 * constructor returns everything to the offline main menu. Helpers change input, selection or
 * network state and then step frames so the plugin reacts before the test checks the result. Every
 * object made through Make, including the other player's NetworkManager, is torn down on the next
 * Reset.
 */
using BepInEx;
using StarterSpells;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// The plugin keeps static state: it is loaded once, and the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays BepInEx's and the game's part: a main menu, the local player, and the plugin loaded as BepInEx loads it,
// with its config file already holding a few hand-written values.
static class Game
{
    /// <summary>
    /// Send posts under this name, so it must equal the name the plugin's client handler registers.
    /// </summary>
    public const string MessageName = "minetro.StarterSpells.HostConfig";
    public static readonly string ConfigFile = Path.Combine(Directory.CreateTempSubdirectory("starterspells").FullName, "minetro.StarterSpells.cfg");
    public static readonly StringWriter Log = new();
    /// <summary>
    /// The file as the plugin left it right after loading, before any test changed a setting.
    /// </summary>
    public static readonly string FirstSave;
    public static readonly LocalPlayer Player;
    public static readonly StatButtonsPanel WizardPanel;
    public static readonly NetworkManager Network;
    static readonly List<GameObject> made = new();

    static Game()
    {
        Console.SetOut(Log);
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
        // Only these keys are written, so every other setting starts from the plugin's own
        // default.
        File.WriteAllText(ConfigFile, "[Starting Spells]\nApprentice = Banana\nFireMage = IceShard\n\n[Picker]\nScreenPosition = TopLeft\n");
        var game = new GameObject("Game");
        Network = game.AddComponent<NetworkManager>();
        Player = game.AddComponent<LocalPlayer>();
        var menu = new GameObject("MainMenu");
        menu.AddComponent<MainMenuManager>();
        WizardPanel = menu.AddComponent<StatButtonsPanel>();
        // Loaded after the menu and player exist, reading the file written above.
        new Plugin().Load();
        FirstSave = File.ReadAllText(ConfigFile);
    }

    // Back to the main menu, offline, with the default settings.
    public static void Reset()
    {
        Network.Shutdown();
        foreach (var go in made)
        {
            go.GetComponent<NetworkManager>()?.Shutdown();
            UnityEngine.Object.Destroy(go);
        }
        made.Clear();
        // These frames let the shutdowns and destroys take effect before the settings change.
        Frames(0.1f);
        Plugin.AllowLockedSpells.Value = false;
        Plugin.ShowPicker.Value = true;
        Frames(0.6f);
    }

    public static void Frames(float seconds)
    {
        // Real time passes too, so that UDP messages arrive.
        for (float t = 0; t < seconds; t += 1f / 60f)
        {
            Frame.Step();
            Thread.Sleep(1);
        }
    }

    public static void Select(CharacterId wizard, string choice)
    {
        Player.SetSelectedCharacter(wizard);
        Plugin.Choices[wizard].Value = choice;
        Frames(0.1f);
    }

    public static void Press(Key key)
    {
        Keyboard.current.Press(key);
        Frames(0.05f);
    }

    public static void Click(string button) => GameObject.Find(button).GetComponent<Button>().onClick.Invoke();
    public static TextMeshProUGUI Text(string name) => GameObject.Find(name)?.GetComponent<TextMeshProUGUI>();
    public static Image Icon => GameObject.Find("Icon").GetComponent<Image>();

    public static T Make<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        made.Add(go);
        return go.AddComponent<T>();
    }

    public static GameplayPlayerIdentity Identity(CharacterId wizard, bool owner)
    {
        var identity = Make<GameplayPlayerIdentity>();
        identity.IsOwner = owner;
        identity.Initialize(wizard);
        return identity;
    }

    // The other player's computer: a bare NetworkManager on a free port.
    public static NetworkManager Other(bool hosts)
    {
        var other = Make<NetworkManager>();
        // Port 0 asks for a free port; afterwards the local manager adopts the other's port, so
        // its own start reaches that peer.
        other.Port = hosts ? 0 : Network.Port;
        if (hosts) other.StartHost();
        else other.StartClient();
        Network.Port = other.Port;
        return other;
    }

    public static void Send(NetworkManager host, string payload)
    {
        using var writer = new FastBufferWriter(1024, Allocator.Temp);
        writer.WriteValueSafe(payload);
        // The fragmented delivery lets a payload span more than one packet.
        host.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        Frames(0.1f);
    }
}

public abstract class GameTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from this reset state.
    /// </summary>
    protected GameTest() => Game.Reset();
}
