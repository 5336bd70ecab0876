/*
 * Adds a bat "sacrifice" that runs across client and server. A Harmony prefix on the bat's trigger
 * callback runs on the client holding the bat, filters the hit and sends an OrganHitMessage naming
 * the struck player. The server handler checks the hit again against its own state, removes one
 * organ and then grants tickets and quota money. Each side keeps its own cooldown table, which
 * allows one event per 0.3 seconds. The server table is keyed by connection and victim, and
 * ClearConnectionCooldowns prunes it when a client disconnects.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElroZa
{
    public static class BatPatches
    {
        /// <summary>
        /// Client-side time of the last send for each victim netId, in Time.time seconds. Entries
        /// are overwritten but never removed.
        /// </summary>
        private static readonly Dictionary<uint, float> LastOrganHitTime = new Dictionary<uint, float>();
        /// <summary>
        /// Server-side time of the last accepted hit, keyed as "connectionId:victimNetId", for
        /// example "3:17".
        /// </summary>
        private static readonly Dictionary<string, float> ServerLastOrganHitTime = new Dictionary<string, float>();
        private const float LocalOrganHitCooldown = 0.3f;
        private const float ServerOrganHitCooldown = 0.3f;

        /// <summary>
        /// Removes every server cooldown entry whose key starts with the connection id and a colon.
        /// The colon keeps id 1 from matching keys that belong to connection 12. Matching keys are
        /// collected first because removing entries while enumerating Keys would throw.
        /// </summary>
        internal static void ClearConnectionCooldowns(int connectionId)
        {
            string prefix = connectionId + ":";
            var keysToRemove = new List<string>();

            foreach (string key in ServerLastOrganHitTime.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (string key in keysToRemove)
            {
                ServerLastOrganHitTime.Remove(key);
            }
        }

        private static bool IsSacrificeKeyHeld()
        {
            return ElroZa.IsConfiguredKeyHeld(RuntimeConfig.SacrificeKey);
        }

        /// <summary>
        /// The prefix returns void, so the game's own OnTriggerEnter always runs afterward. This
        /// patch only adds a message send.
        /// </summary>
        [HarmonyPatch(typeof(Bat), "OnTriggerEnter")]
        [HarmonyPrefix]
        private static void Pre_OnTriggerEnter(Bat __instance, Collider hit)
        {
            try
            {
                if (!RuntimeConfig.EnableSacrifice)
                {
                    return;
                }

                // Only the client whose local player holds the bat reports the hit, so copies of
                // the same bat on other clients send nothing.
                if (__instance == null || __instance.NetworkHolder == null || !__instance.NetworkHolder.isLocalPlayer)
                {
                    return;
                }

                // Trigger colliders are ignored, so only solid colliders count as hits.
                if (hit == null || hit.isTrigger)
                {
                    return;
                }

                GameManager gm = GameManager.Instance;
                if (gm == null || gm.state != GameState.Playing)
                {
                    return;
                }

                if (!IsSacrificeKeyHeld())
                {
                    return;
                }

                // The player is found through the collider's attached rigidbody, so any collider
                // under that body resolves to the same PlayerController.
                if (hit.attachedRigidbody == null)
                {
                    return;
                }

                PlayerController hitPlayer = hit.attachedRigidbody.GetComponent<PlayerController>();
                if (hitPlayer == null)
                {
                    return;
                }

                if (hitPlayer.netId == __instance.NetworkHolder.netId)
                {
                    return;
                }

                if (!NetworkClient.active || !NetworkClient.isConnected)
                {
                    return;
                }

                // The stored time is updated only when a message goes out. Example: a hit at 10.0
                // sends, a hit at 10.2 is dropped (0.2 < 0.3), and a hit at 10.35 sends again.
                float now = Time.time;
                if (LastOrganHitTime.TryGetValue(hitPlayer.netId, out float lastHit) && now - lastHit < LocalOrganHitCooldown)
                {
                    return;
                }
                LastOrganHitTime[hitPlayer.netId] = now;

                // Only the victim id travels. The server works out the attacker from the sending
                // connection.
                NetworkClient.Send(new OrganHitMessage
                {
                    victimNetId = hitPlayer.netId
                });

                ElroZa.Log.LogInfo($"Sacrifice key + bat hit detected on player {hitPlayer.netId}.");
            }
            catch (Exception ex)
            {
                ElroZa.Log.LogError($"Pre_OnTriggerEnter failed: {ex}");
            }
        }

        /// <summary>
        /// Registered by ElroZa.Update while the server is active. The message supplies nothing but
        /// the victim id, and every other fact is read from server-side state.
        /// </summary>
        public static void ServerHandleOrganHit(NetworkConnectionToClient sender, OrganHitMessage msg)
        {
            try
            {
                if (!NetworkServer.active || !RuntimeConfig.EnableSacrifice ||
                    sender == null || !sender.isAuthenticated || sender.identity == null)
                {
                    return;
                }

                GameManager gm = GameManager.Instance;
                MoneyManager money = MoneyManager.Instance;
                OrganManager organManager = OrganManager.Instance;

                if (gm == null || money == null || organManager == null ||
                    gm.state != GameState.Playing)
                {
                    return;
                }

                // Sacrifices pay only while the balance is below quota. At or above quota the
                // message is ignored and no organ is removed.
                if (money.balance >= gm.currentQuota)
                {
                    return;
                }

                if (!NetworkServer.spawned.TryGetValue(msg.victimNetId, out NetworkIdentity victimIdentity) ||
                    victimIdentity == null)
                {
                    return;
                }

                PlayerController victimPlayer = victimIdentity.GetComponent<PlayerController>();
                if (victimPlayer == null || victimPlayer.connectionToClient == null)
                {
                    return;
                }

                NetworkIdentity senderIdentity = sender.identity;
                PlayerController attackerPlayer = senderIdentity.GetComponent<PlayerController>();
                if (attackerPlayer == null || attackerPlayer.netId == victimPlayer.netId)
                {
                    return;
                }

                PlayerInventory attackerInventory = senderIdentity.GetComponent<PlayerInventory>();
                // The attacker must hold a Bat according to the server's own inventory state, not
                // the client's claim.
                if (attackerInventory == null || !(attackerInventory.NetworkholdingItem is Bat))
                {
                    return;
                }

                string key = sender.connectionId + ":" + victimPlayer.netId;
                float now = Time.time;
                if (ServerLastOrganHitTime.TryGetValue(key, out float lastHit) && now - lastHit < ServerOrganHitCooldown)
                {
                    return;
                }
                // The cooldown is stamped before the protection check, so a hit blocked by
                // protection still uses up the cooldown.
                ServerLastOrganHitTime[key] = now;

                if (ServerProtection.IsProtected(victimPlayer))
                {
                    ElroZa.Log.LogInfo($"Organ removal blocked: player {victimPlayer.netId} is protected.");
                    return;
                }

                PlayerOrgans victimOrgans = victimPlayer.GetComponent<PlayerOrgans>();
                if (victimOrgans == null)
                {
                    return;
                }

                PlayerOrganData data = organManager.GetOrganData(victimOrgans);
                if (data == null)
                {
                    return;
                }

                // Body and mouth each add one candidate. Eyes add one only while both are present,
                // and then a coin flip picks which eye, so the last remaining eye is never taken.
                // Example: body plus both eyes gives two candidates, Body and one eye, each chosen
                // with chance 1/2.
                List<OrganType> candidates = new List<OrganType>();
                if (data.body) candidates.Add(OrganType.Body);
                if (data.mouth) candidates.Add(OrganType.Mouth);
                if (data.leftEye && data.rightEye)
                {
                    candidates.Add(UnityEngine.Random.value > 0.5f ? OrganType.LeftEye : OrganType.RightEye);
                }

                if (candidates.Count == 0)
                {
                    ElroZa.Log.LogInfo($"No removable organs remain on player {victimPlayer.netId}.");
                    return;
                }

                // The integer Random.Range excludes its upper bound, so the index always falls
                // within 0..Count-1.
                OrganType toRemove = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                organManager.ServerToggleOrgan(victimOrgans, toRemove, false);

                ElroZa.Log.LogInfo($"Removed {toRemove} from player {victimPlayer.netId}.");

                AwardRewards();
            }
            catch (Exception ex)
            {
                ElroZa.Log.LogError($"ServerHandleOrganHit failed: {ex}");
            }
        }

        /// <summary>
        /// Adds TicketsPerPart tickets first. The money reward is quota × percent / 100, rounded by
        /// RoundByFirstNDigits(2) and capped at the gap to quota. Example: quota 1000, balance 950
        /// and 15% give 150, which is capped to 50. A gap of zero or less pays no money.
        /// </summary>
        private static void AwardRewards()
        {
            try
            {
                MoneyManager money = MoneyManager.Instance;
                GameManager gm = GameManager.Instance;
                if (money == null || gm == null)
                {
                    return;
                }

                money.TryChangeTicketBalance(RuntimeConfig.TicketsPerPart);

                BigNumber quota = gm.currentQuota;
                BigNumber moneyReward = (quota * (double)(RuntimeConfig.MoneyPercentPerPart / 100f)).RoundByFirstNDigits(2);
                BigNumber remainingToQuota = quota - money.balance;

                if (moneyReward > remainingToQuota)
                {
                    moneyReward = remainingToQuota;
                }

                if (moneyReward > BigNumber.Zero)
                {
                    money.TryChangeBalance(moneyReward, null, ChangeType.Reward);
                }

                ElroZa.Log.LogInfo(
                    $"Awarded {RuntimeConfig.TicketsPerPart} tickets and " +
                    $"{moneyReward} quota progress.");
            }
            catch (Exception ex)
            {
                ElroZa.Log.LogError($"AwardRewards failed: {ex}");
            }
        }
    }
}
