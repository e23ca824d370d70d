/*
 * Turns the stored per-character choices into spell values and supplies the picker's data: option
 * lists, lock checks, icons and display names. ChoiceFor is called from the GetInitialSpell
 * postfix in StarterPatches. NormalSpellFor calls that same game method with StarterPatches.Bypass
 * set, so it reads the wizard's unmodified spell. Display names come from Unity Localization, fall
 * back to a spaced-out enum name, and are cached only when a lookup succeeds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace StarterSpells;

internal static class Spells
{
    private static readonly Dictionary<string, string> nameCache = new();

    /// <summary>
    /// Returns null, meaning keep the game's spell, when there is no entry, the value is empty or
    /// "Default", the name doesn't parse, or the spell is locked while locked spells are not
    /// allowed.
    /// </summary>
    internal static SpellType? ChoiceFor(CharacterId character)
    {
        if (!Plugin.Choices.TryGetValue(character, out var entry)) return null;
        string value = entry.Value;
        if (string.IsNullOrEmpty(value) || value == Plugin.DefaultChoice) return null;
        if (!Enum.TryParse<SpellType>(value, out var spell)) return null;
        if (!Plugin.AllowLockedSpells.Value && IsLocked(spell)) return null;
        return spell;
    }

    /// <summary>
    /// A missing configuration, or any exception, counts as unlocked.
    /// </summary>
    internal static bool IsLocked(SpellType spell)
    {
        try
        {
            var cfg = SpellConfigurationRepository.Get(spell);
            return cfg != null && cfg.IsLockedByProgression();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The lock setting is read on every call, so the list follows changes made while the game
    /// runs.
    /// </summary>
    internal static List<string> Options()
    {
        var result = new List<string> { Plugin.DefaultChoice };
        foreach (SpellType spell in Enum.GetValues(typeof(SpellType)))
        {
            if (Plugin.AllowLockedSpells.Value || !IsLocked(spell))
                result.Add(spell.ToString());
        }

        return result;
    }

    /// <summary>
    /// Prefers the local player's selected skin and falls back to the character's default skin when
    /// there is no player.
    /// </summary>
    internal static SpellType? NormalSpellFor(CharacterId character)
    {
        try
        {
            var resource = CharacterResourceRepository.Get(character);
            var skin = LocalWizard.Player?.GetSelectedSkin() ?? resource.DefaultSkin;
            // Without Bypass, the postfix would swap in the configured spell and the "normal"
            // spell would be wrong. The finally clears it even if the call throws.
            StarterPatches.Bypass = true;
            try { return resource.GetInitialSpell(skin); }
            finally { StarterPatches.Bypass = false; }
        }
        catch
        {
            return null;
        }
    }

    internal static Sprite? Icon(SpellType spell)
    {
        try
        {
            var container = SpellConfigurationRepository.Get(spell)?.IconContainer;
            if (container == null) return null;
            // When there is no default icon, the Arcane element icon is used.
            return container.DefaultIcon ?? container.GetIcon(ElementType.Arcane);
        }
        catch
        {
            return null;
        }
    }

    internal static string SpellName(SpellType spell) => Localized("SpellName_" + spell, Pretty(spell.ToString()));
    internal static string WizardName(CharacterId c) => Localized("Character_" + c, Pretty(c.ToString()));

    private static string Localized(string key, string fallback)
    {
        // Only successful lookups are cached, so a failed lookup is tried again on the next call.
        if (nameCache.TryGetValue(key, out var cached)) return cached;
        string? result = null;
        try
        {
            var db = LocalizationSettings.StringDatabase;
            if (db != null)
                result = db.GetLocalizedString(key);
        }
        catch
        {
        }

        // A blank result, the key echoed back, or a "No translation found" message is treated as a
        // failed lookup.
        bool ok = !string.IsNullOrWhiteSpace(result) && result != key && !result.Contains("No translation found");
        if (ok) nameCache[key] = result!;
        return ok ? result! : fallback;
    }

    /// <summary>
    /// Puts a space before each uppercase letter that follows a non-uppercase one: "MagicMissile"
    /// becomes "Magic Missile", while "ABCDef" stays unchanged.
    /// </summary>
    private static string Pretty(string id)
    {
        if (id == "Smg") return "SMG";
        var sb = new StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            if (i > 0 && char.IsUpper(id[i]) && !char.IsUpper(id[i - 1])) sb.Append(' ');
            sb.Append(id[i]);
        }

        return sb.ToString();
    }
}
