/*
 * Keeps the server's record of which connections report holding the protection key. BatPatches
 * consults it before removing an organ. Clear drops a connection's entry along with its sacrifice
 * cooldowns.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

namespace ElroZa
{
    public static class ServerProtection
    {
        /// <summary>
        /// Client-side copy of the last protection state sent to the server.
        /// </summary>
        public static bool LocalLastSentState;
        /// <summary>
        /// Keyed by connection id. A connection with no entry counts as not holding the key.
        /// </summary>
        private static readonly Dictionary<int, bool> ProtectedConnections = new Dictionary<int, bool>();

        public static void HandleProtectionState(NetworkConnectionToClient sender, ProtectionStateMessage msg)
        {
            try
            {
                if (!NetworkServer.active || sender == null || !sender.isAuthenticated || sender.identity == null)
                {
                    return;
                }

                ProtectedConnections[sender.connectionId] = msg.isProtected;
            }
            catch (System.Exception ex)
            {
                ElroZa.Log.LogError($"HandleProtectionState failed: {ex}");
            }
        }

        public static bool IsProtected(PlayerController player)
        {
            if (player == null || !RuntimeConfig.EnableProtection)
            {
                return false;
            }

            bool keypressProtected = false;
            NetworkConnectionToClient ownerConn = player.connectionToClient;
            if (ownerConn != null)
            {
                // When there is no entry, TryGetValue leaves keypressProtected false. A player
                // with no owner connection is also treated as not holding the key.
                ProtectedConnections.TryGetValue(ownerConn.connectionId, out keypressProtected);
            }

            return RuntimeConfig.IsPlayerProtected(player, keypressProtected);
        }

        /// <summary>
        /// Called on server disconnect.
        /// </summary>
        public static void Clear(int connectionId)
        {
            ProtectedConnections.Remove(connectionId);
            BatPatches.ClearConnectionCooldowns(connectionId);
        }
    }
}
