/*
 * Checks that the chosen starting spell reaches the local player through each path the game uses:
 * the wizard panel, an identity's setup, the client RPC and the spell's life steal check. Locked
 * choices need AllowLockedSpells, and other players' identities keep their own spell once
 * networked.
 */
using StarterSpells;

public class StartingSpellTests : GameTest
{
    [Fact]
    public void The_local_player_starts_with_the_chosen_spell()
    {
        Game.Select(CharacterId.Apprentice, "LifeDrain");
        Game.WizardPanel.OnWizardButtonClicked();
        Assert.Equal(SpellType.LifeDrain, Game.WizardPanel.ShownSpell);

        Assert.Equal(SpellType.LifeDrain, Game.Identity(CharacterId.Apprentice, owner: true).EquippedSpell);
        Assert.Contains("Starting spell for Apprentice: LifeDrain", Game.Log.ToString());
        var rpc = Game.Make<GameplayPlayerIdentity>();
        rpc.IsOwner = true;
        rpc.InitializeOnClientsRpc(CharacterId.Apprentice);
        Assert.Equal(SpellType.LifeDrain, rpc.EquippedSpell);
        var spell = Game.Make<PlayerSpell>();
        spell.IsOwner = true;
        spell.Character = CharacterResourceRepository.Get(CharacterId.Apprentice);
        // With LifeDrain as the chosen spell, the owned spell has life steal.
        Assert.True(spell.HasLifeStealOnSpell());

        // Outside those calls the game sees the wizard's own spell.
        Assert.Equal(SpellType.MagicMissile, spell.Character.GetInitialSpell("Default"));
    }

    [Fact]
    public void A_locked_choice_falls_back_to_the_normal_spell_unless_allowed_and_shows_as_locked()
    {
        Game.Select(CharacterId.FireMage, "Smg");
        // A locked choice is labelled and drawn at 0.6 alpha, but the player still gets the normal
        // FireBall.
        Assert.Equal("SMG (locked)", Game.Text("Value").text);
        Assert.Equal(0.6f, Game.Text("Value").color.a);
        Assert.Equal(SpellType.FireBall, Game.Identity(CharacterId.FireMage, owner: true).EquippedSpell);

        Plugin.AllowLockedSpells.Value = true;
        // Allowing locked spells takes effect without selecting again.
        Assert.Equal(SpellType.Smg, Game.Identity(CharacterId.FireMage, owner: true).EquippedSpell);
    }

    [Fact]
    public void Another_players_identity_keeps_its_normal_spell_while_networked()
    {
        Game.Select(CharacterId.IceWitch, "FireBall");
        // Offline every identity is the local player's.
        Assert.Equal(SpellType.FireBall, Game.Identity(CharacterId.IceWitch, owner: false).EquippedSpell);

        Game.Network.Port = 0;
        Game.Network.StartHost();
        // Once hosting, only the owner's identity gets the choice, and others keep IceShard.
        Assert.Equal(SpellType.IceShard, Game.Identity(CharacterId.IceWitch, owner: false).EquippedSpell);
        Assert.Equal(SpellType.FireBall, Game.Identity(CharacterId.IceWitch, owner: true).EquippedSpell);
    }
}
