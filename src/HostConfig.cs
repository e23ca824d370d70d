using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace StarterSpells;

// Everyone in a game uses the host's settings, except for the keys listed as "personal".
//
// The host sends its settings as section/key/value lines every 1.5 seconds while a game is going, as a
// named Netcode message. A client applies them while it is connected and puts its own values back when it
// leaves the game.
//
// While the host's values are set, saving on every change is turned off, and a change to a personal setting
// saves this computer's own values: each replaced entry is briefly set back to its own value for the save.
internal static partial class HostConfig
{
    static ConfigFile cfg;
    static string messageName;
    static string[] personal;
    static Dictionary<string, string> whenHostLacksMod; // "Section.Key" -> off value
    static System.Func<bool> active;
    static CustomMessagingManager.HandleNamedMessageDelegate handler;
    static nint registeredOn;
    static float nextSend;
    static float joinedAt;
    static string lastSent, lastApplied;

    // On a client:
    static readonly Dictionary<ConfigEntryBase, string> originals = new();
    internal static bool FromHost => overriding && heardFromHost;
    static bool overriding, heardFromHost, warnedMissing;

    internal static void Init(BasePlugin plugin, string guid, string[] personalKeys, Dictionary<string, string> offWithoutHost, System.Func<bool> isActive = null)
    {
        cfg = plugin.Config;
        messageName = guid + ".HostConfig";
        personal = personalKeys ?? System.Array.Empty<string>();
        whenHostLacksMod = offWithoutHost ?? new Dictionary<string, string>();
        active = isActive;
        cfg.SettingChanged += OnSettingChanged;
        plugin.AddComponent<HostConfigRunner>();
    }

    static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        try
        {
            // Only personal changes save while overriding; changes coming from the host must not
            // reach this computer's file.
            if (overriding && !savingPersonal && IsPersonal(e.ChangedSetting.Definition))
                SavePersonal();
        }
        catch { }
    }

    // Set while SavePersonal swaps values around, so its own changes don't trigger another save.
    static bool savingPersonal;

    static string Id(ConfigDefinition d) => d.Section + "." + d.Key;

    static bool IsPersonal(ConfigDefinition d)
    {
        foreach (var p in personal)
            if (p.EndsWith(".*") ? d.Section == p[..^2] : Id(d) == p) return true;
        return false;
    }

    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            bool connected = nm != null && nm.IsListening;
            // The isActive check lets the caller stop overriding on a client; Restore then runs as
            // if it were not connected.
            bool client = connected && !nm.IsServer && (active == null || active());
            if (!client)
            {
                if (overriding) Restore();
                // Not a client: back to this computer's own settings, and send them when hosting.
                if (connected && nm.IsServer) HostTick(nm);
                // Cleared on disconnect so the handler is registered again on the next
                // connection's messaging manager.
                if (!connected) registeredOn = 0;
                return;
            }
            ClientTick(nm);
        }
        catch (System.Exception e) { Plugin.Log.LogError($"Host settings: {e.Message}"); }
    }

    // ---------- host side ----------
    static void HostTick(NetworkManager nm)
    {
        // Sends at most once every 1.5 seconds; the whole set goes each time, so a player who
        // joins late gets it within that interval.
        if (Time.unscaledTime < nextSend) return;
        if (nm.CustomMessagingManager == null) return;
        nextSend = Time.unscaledTime + 1.5f;
        var parts = new List<string>();
        foreach (var pair in cfg)
        {
            var d = pair.Key;
            // Personal keys are never sent, so a client keeps its own value for them.
            if (IsPersonal(d)) continue;
            // Fields are split by the unit separator and lines by the record separator, so a
            // section, key or value holding either character would break the line apart on the
            // other side.
            parts.Add(d.Section + "\u001F" + d.Key + "\u001F" + pair.Value.GetSerializedValue());
        }
        string payload = string.Join("\u001E", parts);
        // Starts with twice the string length plus room for the length prefix; WriteValueSafe
        // grows or fails on its own if that is short.
        using var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
        writer.WriteValueSafe(payload);
        nm.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        // Logs only when the settings changed, not on every 1.5-second send.
        if (payload != lastSent)
        {
            lastSent = payload;
            Plugin.Log.LogInfo("Sending this game's settings to all players.");
        }
    }

    // ---------- client side ----------
    static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload);
            // The first message after joining saves the save flag and turns saving off before any
            // value is replaced.
            if (!overriding) Begin();
            heardFromHost = true;
            // The same payload arrives every 1.5 seconds; an unchanged one is skipped so values
            // aren't set again each time.
            if (payload == lastApplied) return;
            lastApplied = payload;
            int n = 0;
            foreach (var line in payload.Split('\u001E'))
            {
                var p = line.Split('\u001F');
                // A line that doesn't split into exactly three parts is dropped rather than
                // failing the whole message.
                if (p.Length != 3) continue;
                var d = new ConfigDefinition(p[0], p[1]);
                // A host could still list a personal key; it is skipped here too, so this
                // computer's own value stands.
                if (IsPersonal(d)) continue;
                if (Set(Id(d), p[2])) n++;
            }
            Plugin.Log.LogInfo($"Using the host's settings ({n} values).");
        }
        catch (System.Exception e) { Plugin.Log.LogError($"Host settings (receive): {e.Message}"); }
    }

    static void Begin()
    {
        overriding = true;
        heardFromHost = false;
        warnedMissing = false;
        lastApplied = null;
        savedFlag = cfg.SaveOnConfigSet;
        // Anything else that saves the config while the host's values are
        // what's set there would write them under this computer's settings.
        cfg.SaveOnConfigSet = false;
    }

    static bool Set(string id, string value)
    {
        foreach (var pair in cfg)
        {
            var d = pair.Key;
            if (Id(d) != id) continue;
            var entry = pair.Value;
            // Only the first value seen is kept, so a later host change can't overwrite the value
            // to put back when leaving.
            if (!originals.ContainsKey(entry)) originals[entry] = entry.GetSerializedValue();
            // A value that is already what the host says is left untouched.
            if (entry.GetSerializedValue() != value) entry.SetSerializedValue(value);
            return true;
        }
        // The host may have settings this computer doesn't know.
        return false;
    }

    // Saves this computer's own values: each replaced entry is set back to its own value for the save,
    // then the host's value is put back.
    static void SavePersonal()
    {
        savingPersonal = true;
        var host = new Dictionary<ConfigEntryBase, string>();
        try
        {
            // Every replaced entry is swapped, not only the changed one, because a save writes the
            // whole file.
            foreach (var pair in originals)
            {
                host[pair.Key] = pair.Key.GetSerializedValue();
                pair.Key.SetSerializedValue(pair.Value);
            }
            cfg.Save();
        }
        finally
        {
            // Each host value is put back even if the save threw, and one failing entry doesn't
            // stop the rest.
            foreach (var pair in host) try { pair.Key.SetSerializedValue(pair.Value); } catch { }
            savingPersonal = false;
        }
    }

    static bool savedFlag;

    /// <summary>
    /// Puts every replaced entry back, restores the save flag captured by Begin and saves once, so
    /// this computer's file holds its own values again.
    /// </summary>
    static void Restore()
    {
        foreach (var pair in originals)
        {
            try { pair.Key.SetSerializedValue(pair.Value); } catch { }
        }
        originals.Clear();
        overriding = false;
        heardFromHost = false;
        lastApplied = null;
        cfg.SaveOnConfigSet = savedFlag;
        // Saved even if the flag was off before, so the restored values reach the file.
        try { cfg.Save(); } catch { }
        Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
    }
}

// Drives HostConfig every frame.
public class HostConfigRunner : MonoBehaviour
{
    public HostConfigRunner(System.IntPtr ptr) : base(ptr) { }
    void Update() => HostConfig.Tick();
}
