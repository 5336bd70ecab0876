using HarmonyLib;
using System;

namespace ElroZa
{
    /// <summary>
    /// Keeps the organs of a protected player whatever removes them. Restoring an organ always
    /// goes on.
    /// </summary>
    public static class OrganProtectionPatches
    {
        /// <summary>
        /// The arguments are taken by position (organs, organ type, present), so the patch does not
        /// depend on the game's parameter names.
        /// </summary>
        [HarmonyPatch(typeof(OrganManager), "ServerToggleOrgan")]
        [HarmonyPrefix]
        private static bool Pre_ServerToggleOrgan(PlayerOrgans __0, bool __2)
        {
            try
            {
                if (__2 || __0 == null)
                {
                    return true;
                }

                PlayerController player = __0.GetComponent<PlayerController>();
                if (!ServerProtection.IsProtected(player))
                {
                    return true;
                }

                ElroZa.Log.LogInfo($"Organ removal blocked: player {player.netId} is protected.");
                return false;
            }
            catch (Exception ex)
            {
                ElroZa.Log.LogError($"OrganProtectionPatches.Pre_ServerToggleOrgan failed: {ex}");
                return true;
            }
        }
    }
}
