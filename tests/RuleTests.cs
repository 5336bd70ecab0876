/*
 * Checks the plugin's rules one at a time, mostly by calling its handlers directly rather than
 * sending messages. These rules are: host settings read from a ConfigSyncMessage and clamped,
 * which organs a sacrifice may take and when its reward stops, which hits the server refuses, what
 * a disconnect clears, and which keys read as held.
 */
using Example;
using Mirror;
using UnityEngine;
using Xunit;

namespace ElroZa.Tests
{
    public class RuleTests : PluginTest
    {
        [Fact]
        public void The_host_settings_are_read_in_field_order_and_clamped()
        {
            Game.Host(FreePort());
            Game.Frame();
            // The host's own connection delivers into the client queue, which is then drained
            // directly. The settings not named stay false, 150 is clamped to 100 and -3 to 0, and
            // protectionMode 7, outside the modes, is read as OnKeypress.
            Player(1).connectionToClient.Send(new ConfigSyncMessage
            {
                moneyPercentPerPart = 150f,
                ticketsPerPart = -3,
                sacrificeKey = (int)KeyCode.Q,
                protectionMode = 7,
                protectionKey = (int)KeyCode.E
            });
            NetworkClient.NetworkEarlyUpdate();
            Assert.Equal((false, 100f, 0, KeyCode.Q, false, ProtectionMode.OnKeypress, KeyCode.E),
                (RuntimeConfig.EnableSacrifice, RuntimeConfig.MoneyPercentPerPart, RuntimeConfig.TicketsPerPart, RuntimeConfig.SacrificeKey,
                RuntimeConfig.EnableProtection, RuntimeConfig.ProtectionBehavior, RuntimeConfig.ProtectionKey));
        }

        [Fact]
        public void One_eye_always_stays_and_the_reward_stops_at_the_quota()
        {
            HostWithClient();
            Join(6);
            UnityHost.Press("leftCtrlKey", true);
            // Past the three removable organs, so a wrongly offered eye would likely be taken.
            for (int i = 0; i < 8; i++)
            {
                // Each hit comes a second after the last, so no hit is held back by time.
                Time.time += 1f;
                Game.Hit(2);
                Game.Frame();
            }

            PlayerOrganData left = OrganManager.Instance.GetOrganData(Player(2).GetComponent<PlayerOrgans>());
            // Of the body, mouth and two eyes, eight hits leave only one organ, and it is an eye.
            Assert.Equal(1, CountOrgans(Player(2)));
            Assert.True(left.leftEye || left.rightEye);

            // At 900 of the 1000 quota, a 150 reward is cut to 100, leaving the balance at 1000.
            // The next hit then takes no organ, so player 3 stays at 3.
            MoneyManager.Instance.balance = new BigNumber(900);
            Game.Hit(3);
            Game.Frame();
            Assert.Equal("1000", MoneyManager.Instance.balance.ToString());
            Time.time += 1f;
            Game.Hit(3);
            Game.Frame();
            Assert.Equal(3, CountOrgans(Player(3)));
        }

        [Fact]
        public void The_server_refuses_a_hit_that_breaks_a_rule()
        {
            NetworkConnectionToClient client = HostWithClient();
            NetworkConnectionToClient host = Player(1).connectionToClient;
            OrganHitMessage onHost = new OrganHitMessage { victimNetId = 1 };
            PlayerInventory inventory = Player(2).GetComponent<PlayerInventory>();
            NetworkBehaviour bat = inventory.NetworkholdingItem;

            // These are refused in turn: the host's connection hitting its own player, an
            // unauthenticated client, a client holding no item, and a hit outside
            // GameState.Playing. Through all of them the host's player keeps all 4 organs.
            BatPatches.ServerHandleOrganHit(host, onHost);
            client.isAuthenticated = false;
            BatPatches.ServerHandleOrganHit(client, onHost);
            client.isAuthenticated = true;
            inventory.NetworkholdingItem = null;
            BatPatches.ServerHandleOrganHit(client, onHost);
            inventory.NetworkholdingItem = bat;
            GameManager.Instance.state = GameState.Lobby;
            BatPatches.ServerHandleOrganHit(client, onHost);
            GameManager.Instance.state = GameState.Playing;
            Assert.Equal(4, CountOrgans(Player(1)));

            // Within 0.3 s only the same attacker and victim are held back.
            BatPatches.ServerHandleOrganHit(client, onHost);
            // The repeat from the same client is held back, while the host hitting player 2 is a
            // new pair and counts.
            BatPatches.ServerHandleOrganHit(client, onHost);
            BatPatches.ServerHandleOrganHit(host, new OrganHitMessage { victimNetId = 2 });
            Assert.Equal(3, CountOrgans(Player(1)));
            Assert.Equal(3, CountOrgans(Player(2)));
        }

        [Fact]
        public void A_disconnect_clears_that_connection_alone()
        {
            NetworkConnectionToClient one = HostWithClient(1);
            NetworkConnectionToClient twelve = Join(12);
            OrganHitMessage onHost = new OrganHitMessage { victimNetId = 1 };
            // Both connections become protected, and each takes an organ from the host's player,
            // so it goes from 4 down to 2.
            foreach (NetworkConnectionToClient conn in new[] { one, twelve })
            {
                ServerProtection.HandleProtectionState(conn, new ProtectionStateMessage { isProtected = true });
                BatPatches.ServerHandleOrganHit(conn, onHost);
            }

            // Only connection one is cleared: its player loses protection and its cooldown. Its
            // next hit counts, while twelve's is still held back.
            NetworkServer.OnDisconnectedEvent(one);
            Assert.False(ServerProtection.IsProtected(Player(2)));
            Assert.True(ServerProtection.IsProtected(Player(3)));
            BatPatches.ServerHandleOrganHit(twelve, onHost);
            Assert.Equal(2, CountOrgans(Player(1)));
            BatPatches.ServerHandleOrganHit(one, onHost);
            Assert.Equal(1, CountOrgans(Player(1)));
        }

        [Fact]
        public void Only_a_listed_key_on_a_present_device_reads_as_held()
        {
            UnityHost.Press("spaceKey", true);
            UnityHost.Press("middleButton", true);
            // Mouse2 reads the middle button. KeyCode.None is never held, and with no device
            // present no key is.
            Assert.True(ElroZa.IsConfiguredKeyHeld(KeyCode.Space));
            Assert.True(ElroZa.IsConfiguredKeyHeld(KeyCode.Mouse2));
            Assert.False(ElroZa.IsConfiguredKeyHeld(KeyCode.None));

            UnityEngine.InputSystem.Keyboard.current = null;
            UnityEngine.InputSystem.Mouse.current = null;
            Assert.False(ElroZa.IsConfiguredKeyHeld(KeyCode.Space));
            Assert.False(ElroZa.IsConfiguredKeyHeld(KeyCode.Mouse2));
        }
    }
}
