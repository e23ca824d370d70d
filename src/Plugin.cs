/*
 * Sets up a BepInEx IL2CPP plugin that, in Load, binds the settings the rest of the mod reads: one
 * starting-spell choice per character, a switch for locked spells, and the main-menu picker's
 * visibility, position and keys. The per-character entries are gathered in Choices, which
 * Spells.ChoiceFor consults whenever the patched game code asks for a wizard's initial spell. Once
 * the settings exist, Load applies the Harmony patches and adds the PickerUI component.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace StarterSpells;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "minetro.StarterSpells";
    public const string Name = "StarterSpells";
    public const string Version = "1.1.1";

    /// <summary>
    /// Assigned at the start of Load; it is null until then, so patches must not log before the
    /// plugin has loaded.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// A character with no entry here gets no override, because ChoiceFor returns null for it.
    /// </summary>
    internal static readonly Dictionary<CharacterId, ConfigEntry<string>> Choices = new();
    internal const string DefaultChoice = "Default";

    internal static ConfigEntry<bool> AllowLockedSpells = null!;
    internal static ConfigEntry<bool> ShowPicker = null!;
    internal static ConfigEntry<string> PrevKey = null!;
    internal static ConfigEntry<string> NextKey = null!;
    internal static ConfigEntry<string> ToggleKey = null!;
    internal static ConfigEntry<string> PickerPosition = null!;

    public override void Load()
    {
        Log = base.Log;

        // Called before any Config.Bind, with the section patterns and a key/value map for the
        // general section.
        HostConfig.Init(this, Guid,
            new[] { "Starting Spells.*", "Picker.*" },
            new Dictionary<string, string> { ["General.AllowLockedSpells"] = "false" });

        // The list is "Default" followed by every SpellType name, locked or not. Spells.Options
        // builds the filtered list the picker shows.
        var options = new List<string> { DefaultChoice };
        foreach (SpellType spell in Enum.GetValues(typeof(SpellType)))
            options.Add(spell.ToString());
        var list = new AcceptableValueList<string>(options.ToArray());

        foreach (CharacterId c in Enum.GetValues(typeof(CharacterId)))
        {
            // The enum member with this value gets no config entry.
            if ((int)c == 99999) continue;
            // Each key is the character's enum name, and its value is restricted to the options
            // list.
            Choices[c] = Config.Bind("Starting Spells", c.ToString(), DefaultChoice,
                new ConfigDescription($"Starting spell for {c}. Default = the wizard's normal spell.", list));
        }

        AllowLockedSpells = Config.Bind("General", "AllowLockedSpells", false,
            "Allow starting with spells you haven't unlocked yet. Off = only spells you've unlocked.");

        ShowPicker = Config.Bind("Picker", "ShowPicker", true, "Show the starting-spell picker in the main menu.");
        PickerPosition = Config.Bind("Picker", "ScreenPosition", "BottomCenter",
            new ConfigDescription("Where the picker sits on screen.",
                new AcceptableValueList<string>("TopCenter", "TopLeft", "TopRight", "BottomLeft", "BottomRight", "BottomCenter")));
        // Keys are stored as plain text names and are read elsewhere.
        PrevKey = Config.Bind("Picker", "PreviousKey", "F6", "Key for the previous spell (Unity Input System key name).");
        NextKey = Config.Bind("Picker", "NextKey", "F7", "Key for the next spell.");
        ToggleKey = Config.Bind("Picker", "ToggleKey", "F8", "Key to show or hide the picker.");

        // PatchAll with a type patches only the annotated methods of that one class.
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(StarterPatches));
        harmony.PatchAll(typeof(LocalWizard));

        AddComponent<PickerUI>();

        Log.LogInfo($"{Name} {Version} ready.");
    }
}
