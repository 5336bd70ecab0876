using HarmonyLib;
using System;
using UnityEngine;

namespace ElroZa
{
    /// <summary>
    /// Skips the game's own Bat hit on a protected player, so the player is not knocked back.
    /// BatPatches' prefix still runs, so a sacrifice report still reaches the server, which decides
    /// it by itself.
    /// </summary>
    public static class KnockbackPatches
    {
        [HarmonyPatch(typeof(Bat), "OnTriggerEnter")]
        [HarmonyPrefix]
        private static bool Pre_OnTriggerEnter(Collider hit)
        {
            try
            {
                if (hit == null || hit.attachedRigidbody == null)
                {
                    return true;
                }

                PlayerController hitPlayer = hit.attachedRigidbody.GetComponent<PlayerController>();
                if (!ServerProtection.IsProtected(hitPlayer))
                {
                    return true;
                }

                ElroZa.Log.LogInfo($"Knockback blocked: player {hitPlayer.netId} is protected.");
                return false;
            }
            catch (Exception ex)
            {
                ElroZa.Log.LogError($"KnockbackPatches.Pre_OnTriggerEnter failed: {ex}");
                return true;
            }
        }
    }
}
