/*
 * Reads the picker panel's title, value, hint and icon after selecting wizards and choices, and
 * checks when the panel exists. Choice names come from the game's translation when it has one and
 * are otherwise split into words.
 */
using StarterSpells;
using UnityEngine;

public class PickerTests : GameTest
{
    [Fact]
    public void The_panel_shows_the_selected_wizards_choice()
    {
        Game.Select(CharacterId.FireMage, "MagicMissile");
        Assert.Equal("STARTING SPELL  -  Fire Mage", Game.Text("Title").text);
        // The game's translation wins over the readable name.
        Assert.Equal("Arcane Missile", Game.Text("Value").text);
        // An available choice is drawn in this gold color.
        Assert.Equal(new Color(1f, 0.85f, 0.35f).ToString(), Game.Text("Value").color.ToString());
        Assert.Equal("MagicMissile icon", Game.Icon.sprite.name);
        // The hint is built from the configured previous, next and toggle keys.
        Assert.Equal("F6 / F7 to change  -  F8 to hide", Game.Text("Hint").text);

        // Untranslated names are made readable.
        Game.Select(CharacterId.FireMage, "Default");
        Assert.Equal("Default (Fire Ball)", Game.Text("Value").text);

        Game.Select(CharacterId.Necromancer, "Default");
        Assert.Equal("STARTING SPELL  -  Necromancer", Game.Text("Title").text);
        Assert.Equal("Default (Life Drain)", Game.Text("Value").text);
    }

    [Fact]
    public void The_panel_sits_where_configured_and_hides_in_a_run_and_when_turned_off()
    {
        var place = GameObject.Find("Panel").GetComponent<RectTransform>();
        // The default TopLeft position anchors the panel to the top-left corner, inset 24 units
        // right and down.
        Assert.Equal("(0, 1) (24, -24)", $"{place.anchorMin} {place.anchoredPosition}");

        Game.Make<RunManager>();
        // Once a RunManager exists, the panel is removed within these frames, and Reset brings it
        // back.
        Game.Frames(0.6f);
        Assert.Null(GameObject.Find("Panel"));
        Game.Reset();
        Assert.NotNull(GameObject.Find("Panel"));

        Plugin.ShowPicker.Value = false;
        Game.Frames(0.1f);
        Assert.Null(GameObject.Find("Panel"));
    }

    [Fact]
    public void Without_a_known_wizard_the_panel_asks_for_one()
    {
        // CharacterId.None is not a known wizard, so no spell or icon can be shown.
        Game.Player.SetSelectedCharacter(CharacterId.None);
        Game.Frames(0.1f);
        Assert.Equal("STARTING SPELL", Game.Text("Title").text);
        Assert.Equal("Pick a wizard first", Game.Text("Value").text);
        Assert.False(Game.Icon.enabled);
    }
}
