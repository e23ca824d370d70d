/*
 * Works out which wizard is selected on this computer. Player keeps the LocalPlayer it last found
 * until the object is collected, then tries the game's singleton, and searches the scene only as a
 * last resort. Current asks that player for the selection and keeps the answer in lastSelected.
 * The two Harmony postfixes also record the player and the selection whenever the game sets or
 * loads one, so Current still has an answer while no player can be found.
 */
using HarmonyLib;
using UnityEngine;

namespace StarterSpells;

// Which wizard is selected on this computer. Read from the game's LocalPlayer when it can be, and otherwise
// the last one seen through LocalPlayer.SetSelectedCharacter or LocalPlayer.LoadSelectedCharacter.
[HarmonyPatch]
internal static class LocalWizard
{
    static LocalPlayer player;
    static CharacterId? lastSelected;
    static float nextFind;
    static bool loggedFailure;

    internal static LocalPlayer Player
    {
        get
        {
            // WasCollected means the cached object was freed on the game side, so the reference is
            // dropped and looked up again.
            if (player != null && !player.WasCollected) return player;
            player = null;
            try { player = SingletonPersistent<LocalPlayer>.Instance; }
            catch { }
            // FindObjectOfType searches the whole scene, so this fallback runs at most once per
            // second while the singleton is missing.
            if (player == null && Time.unscaledTime >= nextFind)
            {
                nextFind = Time.unscaledTime + 1f;
                try { player = UnityEngine.Object.FindObjectOfType<LocalPlayer>(); }
                catch { }
            }
            return player;
        }
    }

    internal static CharacterId? Current
    {
        get
        {
            var lp = Player;
            if (lp != null)
            {
                // The assignment also refreshes the fallback value each time a read succeeds.
                try { return lastSelected = lp.GetSelectedCharacter(); }
                catch (System.Exception e) { LogOnce("reading the selected wizard failed: " + e.Message); }
            }
            if (lastSelected != null) return lastSelected;
            LogOnce("the game's LocalPlayer object wasn't found yet");
            return null;
        }
    }

    static void LogOnce(string why)
    {
        // loggedFailure is never reset, so only the first failure is ever logged.
        if (loggedFailure) return;
        loggedFailure = true;
        Plugin.Log.LogWarning($"Picker can't tell which wizard is selected: {why}. It will keep trying.");
    }

    [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.SetSelectedCharacter))]
    [HarmonyPostfix]
    static void SetSelected(LocalPlayer __instance, CharacterId character)
    {
        player = __instance;
        lastSelected = character;
    }

    // Loading the saved selection replaces whatever was remembered.
    [HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.LoadSelectedCharacter))]
    [HarmonyPostfix]
    static void LoadSelected(LocalPlayer __instance)
    {
        player = __instance;
        try { lastSelected = __instance.GetSelectedCharacter(); }
        catch { }
    }
}
