/*
 * Harmony patches that replace CharacterResource.GetInitialSpell's result with the configured
 * spell, but only while a bracketing call is in progress. The bracketing calls are the player
 * identity's client RPC, Initialize, EquipInitialSpell, and PlayerSpell.HasLifeStealOnSpell on the
 * local owner, plus the stat panel's wizard button. Each prefix raises a thread-static context
 * counter and each postfix lowers it. Through __state, a postfix decrements only if its own prefix
 * incremented. Bypass lets Spells.NormalSpellFor read the game's own value while context is
 * raised.
 */
using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace StarterSpells;

[HarmonyPatch]
internal static class StarterPatches
{
    /// <summary>
    /// Per-thread nesting depth of the bracketing calls. Zero means GetInitialSpell is called
    /// outside them and is left alone.
    /// </summary>
    [ThreadStatic] private static int context;

    [ThreadStatic] internal static bool Bypass;

    /// <summary>
    /// Returns true for the owner, and also when there is no NetworkManager or it isn't listening.
    /// Any exception gives false, so that object is never counted.
    /// </summary>
    private static bool IsLocalOwner(NetworkBehaviour nb)
    {
        try
        {
            if (nb.IsOwner) return true;
            var nm = NetworkManager.Singleton;
            return nm == null || !nm.IsListening;
        }
        catch
        {
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterResource), nameof(CharacterResource.GetInitialSpell))]
    [HarmonyPostfix]
    private static void GetInitialSpell_Postfix(CharacterResource __instance, ref SpellType __result)
    {
        // Outside every bracket, or with Bypass set, the game's result stands.
        if (context <= 0 || Bypass) return;
        try
        {
            // The character id of the resource being asked selects which config entry applies.
            var pick = Spells.ChoiceFor(__instance.Id);
            if (pick != null) __result = pick.Value;
        }
        catch (Exception e)
        {
            // On an error the game's original result is kept, and the error is only logged.
            Plugin.Log.LogError($"GetInitialSpell: {e}");
        }
    }

    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.InitializeOnClientsRpc))]
    [HarmonyPrefix]
    private static void InitRpc_Prefix(GameplayPlayerIdentity __instance, out bool __state)
    {
        // Passes to the postfix whether this call was counted, so remote players' calls leave the
        // counter untouched.
        __state = IsLocalOwner(__instance);
        if (__state) context++;
    }

    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.InitializeOnClientsRpc))]
    [HarmonyPostfix]
    private static void InitRpc_Postfix(GameplayPlayerIdentity __instance, bool __state)
    {
        if (!__state) return;
        // Clamped at zero, so the counter never drops below zero even if decrements outnumber
        // increments.
        context = Math.Max(0, context - 1);
        // Logs the chosen spell after the counter is lowered; that logging does not call
        // GetInitialSpell.
        LogEquip(__instance);
    }

    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.Initialize))]
    [HarmonyPrefix]
    private static void Init_Prefix(GameplayPlayerIdentity __instance, out bool __state)
    {
        __state = IsLocalOwner(__instance);
        if (__state) context++;
    }

    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.Initialize))]
    [HarmonyPostfix]
    private static void Init_Postfix(GameplayPlayerIdentity __instance, bool __state)
    {
        if (!__state) return;
        context = Math.Max(0, context - 1);
        LogEquip(__instance);
    }

    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.EquipInitialSpell))]
    [HarmonyPrefix]
    private static void Equip_Prefix(GameplayPlayerIdentity __instance, out bool __state)
    {
        __state = IsLocalOwner(__instance);
        if (__state) context++;
    }

    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.EquipInitialSpell))]
    [HarmonyPostfix]
    private static void Equip_Postfix(bool __state)
    {
        // This bracket decrements without logging, unlike the two initialization brackets.
        if (__state) context = Math.Max(0, context - 1);
    }

    [HarmonyPatch(typeof(PlayerSpell), nameof(PlayerSpell.HasLifeStealOnSpell))]
    [HarmonyPrefix]
    private static void LifeSteal_Prefix(PlayerSpell __instance, out bool __state)
    {
        __state = IsLocalOwner(__instance);
        if (__state) context++;
    }

    [HarmonyPatch(typeof(PlayerSpell), nameof(PlayerSpell.HasLifeStealOnSpell))]
    [HarmonyPostfix]
    private static void LifeSteal_Postfix(bool __state)
    {
        if (__state) context = Math.Max(0, context - 1);
    }

    /// <summary>
    /// Unlike the other prefixes, this one has no ownership check and always counts, so menu
    /// displays show the configured spell.
    /// </summary>
    [HarmonyPatch(typeof(StatButtonsPanel), nameof(StatButtonsPanel.OnWizardButtonClicked))]
    [HarmonyPrefix]
    private static void WizardPanel_Prefix() => context++;

    [HarmonyPatch(typeof(StatButtonsPanel), nameof(StatButtonsPanel.OnWizardButtonClicked))]
    [HarmonyPostfix]
    private static void WizardPanel_Postfix() => context = Math.Max(0, context - 1);

    /// <summary>
    /// Logs only when a choice applies to this character, and swallows all errors so that logging
    /// can never interrupt initialization.
    /// </summary>
    private static void LogEquip(GameplayPlayerIdentity identity)
    {
        try
        {
            var character = identity.Character;
            if (character == null) return;
            var pick = Spells.ChoiceFor(character.Id);
            if (pick != null)
                Plugin.Log.LogInfo($"Starting spell for {character.Id}: {pick.Value}");
        }
        catch
        {
        }
    }
}
