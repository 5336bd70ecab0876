using Mirror;
using System;
using UnityEngine;

namespace ElroZa
{
    /// <summary>
    /// Tells the player how protection works in this session. The settings shown are the host's,
    /// so nothing is drawn before they arrive.
    /// </summary>
    public static class StatusHud
    {
        public static void Draw()
        {
            try
            {
                if (!NetworkClient.isConnected || !RuntimeConfig.HasHostConfig || !RuntimeConfig.EnableProtection)
                {
                    return;
                }

                string text = "Protection: " + RuntimeConfig.ProtectionBehavior;
                // Only OnKeypress depends on this client's key, so only then are the key and the
                // current state shown.
                if (RuntimeConfig.ProtectionBehavior == ProtectionMode.OnKeypress)
                {
                    text += $" (hold {RuntimeConfig.ProtectionKey}; " +
                        (ServerProtection.LocalLastSentState ? "protected now)" : "not protected now)");
                }

                GUI.Label(new Rect(10f, 10f, 400f, 25f), text);
            }
            catch (Exception ex)
            {
                ElroZa.Log.LogError($"StatusHud.Draw failed: {ex}");
            }
        }
    }
}
