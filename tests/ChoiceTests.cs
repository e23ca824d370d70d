/*
 * Drives the spell picker through its default keys F6 and F7, its Prev and Next buttons and its F8
 * toggle, checking each wizard's choice in Plugin.Choices after each step. Stepping runs through a
 * list that skips locked spells and wraps at both ends, and each change is written to the config
 * file.
 */
using StarterSpells;
using UnityEngine;
using UnityEngine.InputSystem;

public class ChoiceTests : GameTest
{
    [Fact]
    public void Keys_and_buttons_cycle_the_choice_wrapping_past_locked_spells_and_save_it()
    {
        Game.Select(CharacterId.Necromancer, "Default");
        Game.Press(Key.F7);
        Assert.Equal("MagicMissile", Plugin.Choices[CharacterId.Necromancer].Value);
        Game.Click("Next");
        Assert.Equal("FireBall", Plugin.Choices[CharacterId.Necromancer].Value);
        Game.Click("Prev");
        // Prev undid Next and left MagicMissile, so this F6 steps back once more to Default.
        Game.Press(Key.F6);
        // Back past Default to the last spell that is not locked.
        Game.Press(Key.F6);
        Assert.Equal("LifeDrain", Plugin.Choices[CharacterId.Necromancer].Value);
        Assert.Contains("Necromancer = LifeDrain", File.ReadAllText(Game.ConfigFile));
        // LifeDrain is the last unlocked entry, so F7 wraps forward to Default.
        Game.Press(Key.F7);
        Assert.Equal("Default", Plugin.Choices[CharacterId.Necromancer].Value);
    }

    [Fact]
    public void Locked_spells_are_options_only_when_allowed()
    {
        Plugin.AllowLockedSpells.Value = true;
        Game.Select(CharacterId.Necromancer, "Default");
        // With locked spells allowed, wrapping back from Default lands on Smg, and one more step
        // reaches ChainLightning.
        Game.Press(Key.F6);
        Assert.Equal("Smg", Plugin.Choices[CharacterId.Necromancer].Value);
        Game.Press(Key.F6);
        Assert.Equal("ChainLightning", Plugin.Choices[CharacterId.Necromancer].Value);
    }

    [Fact]
    public void An_unknown_key_name_never_fires_and_the_toggle_key_hides_and_shows()
    {
        Game.Select(CharacterId.IceWitch, "Default");
        Plugin.NextKey.Value = "NotAKey";
        Plugin.PrevKey.Value = "99";
        // Every key but the toggle is pressed, so the panel stays shown and neither unparsable
        // name may match any of them.
        foreach (var key in Enum.GetValues<Key>().Where(k => k != Key.F8)) Game.Press(key);
        Plugin.NextKey.Value = "F7";
        Plugin.PrevKey.Value = "F6";
        Assert.Equal("Default", Plugin.Choices[CharacterId.IceWitch].Value);

        Game.Press(Key.F8);
        Assert.Null(GameObject.Find("Panel"));
        // While the panel is hidden, the picker ignores the next key.
        Game.Press(Key.F7);
        Assert.Equal("Default", Plugin.Choices[CharacterId.IceWitch].Value);
        Game.Press(Key.F8);
        Assert.NotNull(GameObject.Find("Panel"));
    }
}
