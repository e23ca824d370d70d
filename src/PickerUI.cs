/*
 * Shows and drives a small starting-spell panel on the main menu. Update checks every half second
 * whether the main menu is up with no run going. It builds the canvas the first time it is needed,
 * then shows or hides it, reads keys and refreshes the text. Each of these steps runs through
 * Step, so an exception skips only that step. Cycle moves the selected wizard's choice through the
 * spell options and then redraws through the static instance. Refresh compares the wizard and
 * choice with what is already shown and rewrites the panel only when they differ or when forced.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;

namespace StarterSpells;

// Main-menu picker: a small panel showing the starting spell chosen for
// the selected wizard, with buttons and keys to change it.
public class PickerUI : MonoBehaviour
{
    GameObject canvasGo, panel;
    TextMeshProUGUI title, value, hint;
    Image icon;
    float nextScan;
    bool inMenu, hidden;
    /// <summary>
    /// -1 marks that no wizard is shown yet.
    /// </summary>
    CharacterId shownCharacter = (CharacterId)(-1);
    string shownChoice;

    public PickerUI(System.IntPtr ptr) : base(ptr) { }

    void Update()
    {
        // Cycle is static because the buttons' delegates call it, so it reaches this component
        // through instance to redraw.
        instance = this;
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 0.5f;
            Step("menu check", () =>
            {
                bool mm = FindObjectOfType<MainMenuManager>() != null;
                bool game = FindObjectOfType<RunManager>() != null;
                // MainMenuManager alone is not enough: if a RunManager also exists, a run is under
                // way and the picker counts as outside the menu.
                inMenu = mm && !game;
            });
        }
        bool show = inMenu && Plugin.ShowPicker.Value && !hidden;
        if (show && panel == null) Step("build", Build);
        // SetActive is called only when the state actually changes.
        if (canvasGo != null && canvasGo.activeSelf != show) Step("show/hide", () => canvasGo.SetActive(show));
        // Keys are read while hidden too, so the toggle key can bring the panel back.
        if (inMenu) Step("keys", HandleKeys);
        if (show && panel != null) Step("refresh", () => Refresh(false));
    }

    // One failing step must never take the rest of the menu down with it.
    float nextErrorLog;

    void Step(string what, System.Action action)
    {
        try { action(); }
        catch (System.Exception e)
        {
            // There is one shared cooldown for every step: after a log, all errors in the next 10
            // seconds are dropped without logging.
            if (Time.unscaledTime < nextErrorLog) return;
            nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Picker ({what}): {e}");
        }
    }

    // Reads the keyboard through the new Input System rather than Input.GetKeyDown.
    static bool Pressed(string keyName)
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard == null || string.IsNullOrEmpty(keyName)) return false;
        // The key name is parsed ignoring case, so "f5" and "F5" both give Key.F5. An unknown name
        // or Key.None counts as not pressed.
        if (!System.Enum.TryParse(keyName, true, out UnityEngine.InputSystem.Key key) || key == UnityEngine.InputSystem.Key.None) return false;
        var control = keyboard[key];
        return control != null && control.wasPressedThisFrame;
    }

    void HandleKeys()
    {
        if (Pressed(Plugin.ToggleKey.Value)) hidden = !hidden;
        // While the panel is hidden or turned off, only the toggle key does anything.
        if (hidden || !Plugin.ShowPicker.Value) return;
        if (Pressed(Plugin.PrevKey.Value)) Cycle(-1);
        if (Pressed(Plugin.NextKey.Value)) Cycle(1);
    }

    static void Cycle(int dir)
    {
        var cur = CurrentCharacter();
        if (cur == null || !Plugin.Choices.TryGetValue(cur.Value, out var entry)) return;
        var opts = Spells.Options();
        // A saved value that is not among the options gives -1 and is treated as index 0.
        int i = opts.IndexOf(entry.Value);
        if (i < 0) i = 0;
        // Adding Count keeps the index from going negative. For example, with 5 options, index 0
        // and dir -1 give (0 - 1 + 5) % 5 = 4, the last option.
        i = (i + dir + opts.Count) % opts.Count;
        entry.Value = opts[i];
        // Forced, so the panel redraws even when the new value matches what Refresh last cached.
        instance?.Refresh(true);
    }

    static CharacterId? CurrentCharacter() => LocalWizard.Current;

    void Refresh(bool force)
    {
        if (panel == null) return;
        var cid = CurrentCharacter();
        if (cid == null || !Plugin.Choices.TryGetValue(cid.Value, out var entry))
        {
            // Without this check, the placeholder and its log line would be rewritten on every
            // frame while no wizard is known.
            if (shownChoice == "<none>" && !force) return;
            shownChoice = "<none>";
            // Resetting this makes the first real wizard differ from the cache, so it is drawn.
            shownCharacter = (CharacterId)(-1);
            title.text = "STARTING SPELL";
            value.text = "Pick a wizard first";
            value.color = new Color(1f, 1f, 1f, 0.7f);
            SetIcon(null, false);
            Plugin.Log.LogInfo("Picker: no wizard selected yet.");
            return;
        }
        var sel = entry.Value;
        if (!force && cid.Value == shownCharacter && sel == shownChoice) return;
        shownCharacter = cid.Value;
        shownChoice = sel;
        title.text = $"STARTING SPELL  -  {Spells.WizardName(cid.Value)}";
        // There are three cases. If ChoiceFor returns a spell, that spell is shown in gold.
        // Otherwise, a non-default choice that parses as a SpellType is shown dimmed and marked
        // locked. Anything else is shown as the default, naming the wizard's normal spell when
        // there is one.
        var overridden = Spells.ChoiceFor(cid.Value);
        if (overridden != null)
        {
            value.text = Spells.SpellName(overridden.Value);
            value.color = new Color(1f, 0.85f, 0.35f);
            SetIcon(overridden.Value, false);
        }
        else if (sel != Plugin.DefaultChoice && System.Enum.TryParse<SpellType>(sel, out var spell))
        {
            value.text = Spells.SpellName(spell) + " (locked)";
            value.color = new Color(1f, 1f, 1f, 0.6f);
            SetIcon(spell, true);
        }
        else
        {
            var normal = Spells.NormalSpellFor(cid.Value);
            value.text = normal == null ? "Default" : $"Default ({Spells.SpellName(normal.Value)})";
            value.color = Color.white;
            SetIcon(normal, false);
        }
        Plugin.Log.LogInfo($"Picker: {title.text} | {value.text}");
    }

    // The spell's icon where there is one, hidden where there isn't; a locked choice
    // is the same icon dimmed.
    void SetIcon(SpellType? spell, bool dimmed)
    {
        if (icon == null) return;
        // With no spell, or no sprite for it, the icon is turned off instead of showing an empty
        // image.
        var sprite = spell == null ? null : Spells.Icon(spell.Value);
        icon.sprite = sprite;
        icon.enabled = sprite != null;
        icon.color = dimmed ? new Color(0.45f, 0.45f, 0.45f, 0.8f) : Color.white;
    }

    void Build()
    {
        // Use the game's own font: the one behind an existing TMP text
        // component, or TMP's default font otherwise.
        TMP_FontAsset font = null;
        var existing = FindObjectOfType<TextMeshProUGUI>();
        if (existing != null) font = existing.font;
        if (font == null) font = TMP_Settings.defaultFontAsset;
        // Without a font nothing is created and panel stays null, so Update calls Build again on
        // the next frame.
        if (font == null) return;

        canvasGo = new GameObject("StarterSpells_Canvas");
        // Kept across scene loads, so the canvas is built only once.
        DontDestroyOnLoad(canvasGo);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 500;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // The panel's pixel sizes below refer to a 1920x1080 screen. A match of 0.5 weights width
        // and height equally when scaling to other screens.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        canvasGo.AddComponent<GraphicRaycaster>();

        panel = NewRect("Panel", canvasGo.transform);
        var panelImg = panel.AddComponent<Image>();
        panelImg.color = new Color(0.08f, 0.05f, 0.14f, 0.85f);
        var prt = panel.GetComponent<RectTransform>();
        prt.sizeDelta = new Vector2(600f, 150f);
        // The position is read from config only here, at build time.
        Anchor(prt, Plugin.PickerPosition.Value);

        title = NewText("Title", panel.transform, font, 20f, new Vector2(0f, 46f), new Vector2(580f, 40f));
        title.color = new Color(0.75f, 0.7f, 0.95f);

        var iconGo = NewRect("Icon", panel.transform);
        var irt = iconGo.GetComponent<RectTransform>();
        irt.anchoredPosition = new Vector2(-160f, 2f);
        irt.sizeDelta = new Vector2(64f, 64f);
        icon = iconGo.AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        icon.enabled = false;

        value = NewText("Value", panel.transform, font, 30f, new Vector2(38f, 2f), new Vector2(320f, 56f));
        value.enableAutoSizing = true;
        value.fontSizeMin = 18f;
        value.fontSizeMax = 30f;

        hint = NewText("Hint", panel.transform, font, 15f, new Vector2(0f, -48f), new Vector2(580f, 32f));
        hint.color = new Color(1f, 1f, 1f, 0.5f);
        hint.text = $"{Plugin.PrevKey.Value} / {Plugin.NextKey.Value} to change  -  {Plugin.ToggleKey.Value} to hide";

        // ??= converts the delegates to UnityActions only once. The static fields keep them
        // referenced and reuse them if Build runs again.
        prevAction ??= () => Cycle(-1);
        nextAction ??= () => Cycle(1);
        prevUnity ??= DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(prevAction);
        nextUnity ??= DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(nextAction);
        NewButton("Prev", panel.transform, font, "<", new Vector2(-235f, 2f), prevUnity);
        NewButton("Next", panel.transform, font, ">", new Vector2(235f, 2f), nextUnity);

        // A forced refresh fills the new panel at once instead of waiting for the next change.
        Refresh(true);
        Plugin.Log.LogInfo("Starting-spell picker ready.");
    }

    static GameObject NewRect(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        // With false, the child keeps its local position and scale instead of keeping its world
        // position.
        go.transform.SetParent(parent, false);
        return go;
    }

    static TextMeshProUGUI NewText(string name, Transform parent, TMP_FontAsset font, float size, Vector2 pos, Vector2 box)
    {
        var go = NewRect(name, parent);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = box;
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.font = font;
        tmp.fontSize = size;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.raycastTarget = false;
        tmp.color = Color.white;
        return tmp;
    }

    static void NewButton(string name, Transform parent, TMP_FontAsset font, string label, Vector2 pos, UnityEngine.Events.UnityAction onClick)
    {
        var go = NewRect(name, parent);
        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(56f, 48f);
        var img = go.AddComponent<Image>();
        img.color = new Color(0.35f, 0.22f, 0.6f, 0.95f);
        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(onClick);
        // The label gets the button's own size, so its text is centred on the button.
        var txt = NewText("Label", go.transform, font, 30f, Vector2.zero, rt.sizeDelta);
        txt.text = label;
    }

    static void Anchor(RectTransform rt, string where)
    {
        Vector2 a;
        switch (where)
        {
            case "TopLeft": a = new Vector2(0f, 1f); break;
            case "TopRight": a = new Vector2(1f, 1f); break;
            case "BottomLeft": a = new Vector2(0f, 0f); break;
            case "BottomRight": a = new Vector2(1f, 0f); break;
            case "BottomCenter": a = new Vector2(0.5f, 0f); break;
            // Any unrecognised position string also lands here.
            default: a = new Vector2(0.5f, 1f); break; // TopCenter
        }
        rt.anchorMin = a;
        rt.anchorMax = a;
        // Setting the pivot to the anchor makes the panel grow inward from the chosen corner or
        // edge.
        rt.pivot = a;
        // This puts a 24-unit margin from the anchored edges. For example, TopRight gives a = (1,
        // 1), x = -24 and y = -24, and the centre positions get x = 0.
        float x = a.x == 0f ? 24f : (a.x == 1f ? -24f : 0f);
        float y = a.y == 1f ? -24f : 24f;
        rt.anchoredPosition = new Vector2(x, y);
    }

    static PickerUI instance;
    static System.Action prevAction, nextAction;
    static UnityEngine.Events.UnityAction prevUnity, nextUnity;
}
