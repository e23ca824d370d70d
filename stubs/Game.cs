// Stand-in for the game's own classes: a few wizards and spells as game data, and the calls the plugin
// patches. There is no game behind them. Patched methods are kept from being inlined so the patches apply.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Both initialize calls on GameplayPlayerIdentity go through Setup, which looks up the wizard's
/// CharacterResource and then calls EquipInitialSpell. EquipInitialSpell,
/// PlayerSpell.HasLifeStealOnSpell and StatButtonsPanel.OnWizardButtonClicked all take the starting
/// spell from GetInitialSpell, so each of their results follows what that one method returns.
/// LocalPlayer keeps its selection in a static field that starts as None. The repository holds only
/// the four wizards, so looking up None throws.
/// </summary>
public enum CharacterId { Apprentice, FireMage, IceWitch, Necromancer, None = 99999 }

public enum SpellType { MagicMissile, FireBall, IceShard, LifeDrain, ChainLightning, Smg }

public enum ElementType { Arcane }

public class SingletonPersistent<T> : MonoBehaviour where T : SingletonPersistent<T>
{
    public SingletonPersistent(IntPtr ptr) : base(ptr) => Instance = (T)this;
    public static T Instance { get; private set; }
}

public class LocalPlayer : SingletonPersistent<LocalPlayer>
{
    // The game's save of the selected wizard; the stand-in keeps it for this process only.
    static CharacterId saved = CharacterId.None;
    CharacterId selected;

    public LocalPlayer(IntPtr ptr) : base(ptr) => LoadSelectedCharacter();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSelectedCharacter() => selected = saved;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedCharacter(CharacterId character) => selected = saved = character;

    public CharacterId GetSelectedCharacter() => selected;
    public string GetSelectedSkin() => "Default";
}

public class CharacterResource
{
    readonly SpellType initialSpell;
    internal CharacterResource(CharacterId id, SpellType initialSpell) => (Id, this.initialSpell) = (id, initialSpell);

    public CharacterId Id { get; }
    public string DefaultSkin => "Default";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SpellType GetInitialSpell(string skin) => initialSpell;
}

public static class CharacterResourceRepository
{
    static readonly Dictionary<CharacterId, CharacterResource> wizards = new()
    {
        [CharacterId.Apprentice] = new(CharacterId.Apprentice, SpellType.MagicMissile),
        [CharacterId.FireMage] = new(CharacterId.FireMage, SpellType.FireBall),
        [CharacterId.IceWitch] = new(CharacterId.IceWitch, SpellType.IceShard),
        [CharacterId.Necromancer] = new(CharacterId.Necromancer, SpellType.LifeDrain),
    };

    public static CharacterResource Get(CharacterId id) => wizards[id];
}

public class SpellIconContainer
{
    public Sprite DefaultIcon { get; internal set; }
    public Sprite GetIcon(ElementType element) => DefaultIcon;
}

public class SpellConfiguration
{
    readonly SpellType spell;
    internal SpellConfiguration(SpellType spell) => this.spell = spell;

    // Blank placeholder art.
    public SpellIconContainer IconContainer => new() { DefaultIcon = new Sprite { name = spell + " icon" } };
    public bool IsLockedByProgression() => spell is SpellType.ChainLightning or SpellType.Smg;
}

public static class SpellConfigurationRepository
{
    public static SpellConfiguration Get(SpellType spell) => new(spell);
}

// Their presence tells which scene is loaded.
public class MainMenuManager : MonoBehaviour
{
    public MainMenuManager(IntPtr ptr) : base(ptr) { }
}

public class RunManager : MonoBehaviour
{
    public RunManager(IntPtr ptr) : base(ptr) { }
}

public class GameplayPlayerIdentity : NetworkBehaviour
{
    public GameplayPlayerIdentity(IntPtr ptr) : base(ptr) { }

    public CharacterResource Character { get; private set; }
    // Stand-in only: the spell the player was equipped with.
    public SpellType EquippedSpell { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(CharacterId character) => Setup(character);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeOnClientsRpc(CharacterId character) => Setup(character);

    void Setup(CharacterId character)
    {
        Character = CharacterResourceRepository.Get(character);
        EquipInitialSpell();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInitialSpell() => EquippedSpell = Character.GetInitialSpell(Character.DefaultSkin);
}

public class PlayerSpell : NetworkBehaviour
{
    public PlayerSpell(IntPtr ptr) : base(ptr) { }

    public CharacterResource Character { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasLifeStealOnSpell() => Character.GetInitialSpell(Character.DefaultSkin) == SpellType.LifeDrain;
}

public class StatButtonsPanel : MonoBehaviour
{
    public StatButtonsPanel(IntPtr ptr) : base(ptr) { }

    // Stand-in only: the starting spell the wizard panel shows.
    public SpellType ShownSpell { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWizardButtonClicked()
    {
        var player = SingletonPersistent<LocalPlayer>.Instance;
        ShownSpell = CharacterResourceRepository.Get(player.GetSelectedCharacter()).GetInitialSpell(player.GetSelectedSkin());
    }
}
