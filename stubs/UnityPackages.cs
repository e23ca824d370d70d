// Stand-ins for Unity's UI, TextMeshPro, Input System and Localization packages: state only, nothing drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public Graphic targetGraphic { get; set; }
        public ButtonClickedEvent onClick { get; } = new();
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        // Blank placeholder: no font ships with the stand-in.
        public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "Placeholder font" };
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only these keys exist here, and most have other numeric values than in the Input System's
    /// much larger Key enum.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        internal KeyControl(bool pressed) => wasPressedThisFrame = pressed;
        public bool wasPressedThisFrame { get; }
    }

    public class Keyboard
    {
        readonly HashSet<Key> pressed = new();
        public static Keyboard current { get; } = new();
        /// <summary>
        /// Each lookup gives a new snapshot of the pressed state; the Input System returns one
        /// lasting control per key whose state keeps updating.
        /// </summary>
        public KeyControl this[Key key] => new(pressed.Contains(key));

        // Stand-in only: the key counts as pressed until the end of the next frame.
        public void Press(Key key) => pressed.Add(key);
        internal void EndFrame() => pressed.Clear();
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }

    public class LocalizedStringDatabase
    {
        // The stand-in game's string table: some names are translated, the rest are not.
        static readonly Dictionary<string, string> table = new()
        {
            ["Character_Apprentice"] = "The Apprentice",
            ["Character_FireMage"] = "Fire Mage",
            ["Character_IceWitch"] = "Ice Witch",
            ["SpellName_MagicMissile"] = "Arcane Missile",
            ["SpellName_IceShard"] = "Ice Shard",
        };

        public string GetLocalizedString(string key) =>
            table.TryGetValue(key, out var text) ? text : $"No translation found for '{key}'";
    }
}
