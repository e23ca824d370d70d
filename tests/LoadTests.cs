/// <summary>
/// Checks the first save of the config file. Each section, key and default shows up, a FireMage
/// choice of IceShard is kept, neither Banana nor None appears, and the versioned ready message is
/// logged.
/// </summary>
public class LoadTests : GameTest
{
    [Fact]
    public void Load_writes_every_setting_reads_back_the_file_and_refuses_an_unknown_choice()
    {
        string[] expected =
        {
            "[Starting Spells]", "## Starting spell for Apprentice. Default = the wizard's normal spell.",
            "FireMage = IceShard", "Apprentice = Default", "IceWitch = Default", "Necromancer = Default",
            "[General]", "AllowLockedSpells = false",
            "[Picker]", "ShowPicker = true", "ScreenPosition = TopLeft", "PreviousKey = F6", "NextKey = F7", "ToggleKey = F8",
        };
        foreach (var line in expected) Assert.Contains(line, Game.FirstSave);
        Assert.DoesNotContain("Banana", Game.FirstSave);
        Assert.DoesNotContain("None", Game.FirstSave);
        Assert.Contains("[Info   :StarterSpells] StarterSpells 1.1.1 ready.", Game.Log.ToString());
    }
}
