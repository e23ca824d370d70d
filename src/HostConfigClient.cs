using Unity.Netcode;
using UnityEngine;

namespace StarterSpells;

// Client side of HostConfig: listens for the host's settings, and notices a host that never sends any.
internal static partial class HostConfig
{
    static void ClientTick(NetworkManager nm)
    {
        var messaging = nm.CustomMessagingManager;
        if (messaging == null) return;
        // Each connection brings its own messaging manager, so the handler is registered once on each.
        if (registeredOn != messaging.Pointer)
        {
            handler ??= OnReceived;
            messaging.RegisterNamedMessageHandler(messageName, handler);
            registeredOn = messaging.Pointer;
            joinedAt = Time.unscaledTime;
            warnedMissing = false;
        }
        // The host sends every 1.5 seconds; nothing after three intervals means it lacks the mod, and the
        // off values stand in for the settings it would have sent. A message that comes later still applies.
        if (heardFromHost || warnedMissing || Time.unscaledTime < joinedAt + 3 * 1.5f) return;
        if (!overriding) Begin();
        warnedMissing = true;
        foreach (var off in whenHostLacksMod) Set(off.Key, off.Value);
        Plugin.Log.LogWarning("The host sends no settings (it may lack StarterSpells); while joined: " +
            string.Join(", ", whenHostLacksMod.Keys) + " off.");
    }
}
