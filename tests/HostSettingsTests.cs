/*
 * Checks how shared settings travel between a host and its clients over a named network message.
 * Only shared values such as AllowLockedSpells are taken from the host. Wizard choices and picker
 * keys stay personal, the host's values are never saved, and leaving the game puts this computer's
 * own values back.
 */
using StarterSpells;
using Unity.Netcode;

public class HostSettingsTests : GameTest
{
    /// <summary>
    /// The unit separator splits section, key and value, and the record separator splits records.
    /// Besides AllowLockedSpells, the payload carries a wizard choice and a key that a client is
    /// expected to ignore.
    /// </summary>
    const string HostPayload = "General\u001FAllowLockedSpells\u001Ftrue\u001EStarting Spells\u001FApprentice\u001FSmg\u001EPicker\u001FNextKey\u001FF1";

    static void JoinAHostThatSendsItsSettings()
    {
        Game.Select(CharacterId.Apprentice, "Default");
        var host = Game.Other(hosts: true);
        Game.Network.StartClient();
        // Gives the client a moment to connect before the host's message arrives.
        Game.Frames(0.1f);
        Game.Send(host, HostPayload);
    }

    [Fact]
    public void A_client_uses_the_hosts_settings_keeps_its_personal_ones_and_restores_its_own_on_leaving()
    {
        JoinAHostThatSendsItsSettings();
        Assert.Contains("Using the host's settings (1 values).", Game.Log.ToString());
        Assert.True(Plugin.AllowLockedSpells.Value);
        Assert.Equal("Default", Plugin.Choices[CharacterId.Apprentice].Value);
        Assert.Equal("F7", Plugin.NextKey.Value);

        Game.Network.Shutdown();
        Game.Frames(0.1f);
        Assert.Contains("Left the game; back to this computer's own settings.", Game.Log.ToString());
        Assert.False(Plugin.AllowLockedSpells.Value);
        Assert.Contains("AllowLockedSpells = false", File.ReadAllText(Game.ConfigFile));
    }

    [Fact]
    public void The_host_sends_its_settings_without_the_personal_ones()
    {
        Game.Network.Port = 0;
        Game.Network.StartHost();
        var client = Game.Other(hosts: false);
        string received = null;
        client.CustomMessagingManager.RegisterNamedMessageHandler(Game.MessageName, (_, reader) => reader.ReadValueSafe(out received));
        Game.Frames(1.6f);
        // Exactly one record is sent, and it holds no personal values.
        Assert.Equal("General\u001FAllowLockedSpells\u001Ffalse", received);
        Assert.Contains("Sending this game's settings to all players.", Game.Log.ToString());
    }

    [Fact]
    public void A_personal_change_while_joined_saves_this_computers_own_values()
    {
        JoinAHostThatSendsItsSettings();
        // Smg is locked: it is an option only through the host's AllowLockedSpells.
        Plugin.Choices[CharacterId.Apprentice].Value = "Smg";
        var file = File.ReadAllText(Game.ConfigFile);
        Assert.Contains("Apprentice = Smg", file);
        // The file keeps this computer's own false, while the live value stays the host's true.
        Assert.Contains("AllowLockedSpells = false", file);
        Assert.True(Plugin.AllowLockedSpells.Value);
    }

    [Fact]
    public void A_host_that_sends_nothing_leaves_AllowLockedSpells_off_while_joined()
    {
        Plugin.AllowLockedSpells.Value = true;
        Game.Other(hosts: true);
        Game.Network.StartClient();
        // After five seconds with no message from the host, the client has switched
        // AllowLockedSpells off.
        Game.Frames(5f);
        Assert.False(Plugin.AllowLockedSpells.Value);
        Assert.Contains("The host sends no settings", Game.Log.ToString());

        Game.Network.Shutdown();
        Game.Frames(0.1f);
        // Leaving restores this computer's own true.
        Assert.True(Plugin.AllowLockedSpells.Value);
    }
}
