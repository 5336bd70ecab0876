/*
 * Runs the plugin inside UnityHost, sometimes against a second example process over a socket, and
 * checks what it does. The checks cover writing the config, and the host rereading and clamping it
 * every frame. They cover sending the settings to each joining client before its protection key
 * state, and the sacrifice hit paying out. They also cover each protection mode, the HUD line and
 * the cleanup when a client drops. Most checks step the game with Frame, since queued messages and
 * the plugin's Update run only there, so a message sent in one frame is seen in a later one.
 */
using Example;
using HarmonyLib;
using Mirror;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace ElroZa.Tests
{
    public class JobTests : PluginTest
    {
        [Fact]
        public void Awake_writes_or_reads_the_config_and_patches_until_OnDestroy()
        {
            // Awake puts two prefixes on Bat.OnTriggerEnter and one on
            // OrganManager.ServerToggleOrgan, and sets the server's disconnect handler. OnDestroy,
            // reached through Stop, removes them all.
            MethodInfo hit = AccessTools.Method(typeof(Bat), "OnTriggerEnter");
            Assert.Contains("MoneyPercentPerPart = 15", File.ReadAllText(ConfigPath));
            Assert.Equal(2, Harmony.GetPatchInfo(hit).Prefixes.Count);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(OrganManager), "ServerToggleOrgan")).Prefixes);
            Assert.NotNull(NetworkServer.OnDisconnectedEvent);

            Game.Stop();
            Assert.Empty(Harmony.GetPatchInfo(hit).Prefixes);
            Assert.Null(NetworkServer.OnDisconnectedEvent);

            // A config file that already exists is read as it stands, so the new host keeps
            // TicketsPerPart = 3.
            File.WriteAllText(ConfigPath, "[Sacrifice]\nTicketsPerPart = 3\n");
            new UnityHost().Stop();
            Assert.Equal(3, ModConfig.TicketsPerPart.Value);
        }

        [Fact]
        public void The_host_reads_its_config_every_frame_clamped()
        {
            Game.Host(FreePort());
            // Out-of-range values are clamped when the next frame reads the file: 150 becomes 100
            // and -4 becomes 0, and later -5 becomes 0.
            File.WriteAllText(ConfigPath, "[Sacrifice]\nMoneyPercentPerPart = 150\nTicketsPerPart = -4\n");
            Game.Frame();
            Assert.Equal(100f, RuntimeConfig.MoneyPercentPerPart);
            Assert.Equal(0, RuntimeConfig.TicketsPerPart);

            File.WriteAllText(ConfigPath, "[Sacrifice]\nMoneyPercentPerPart = -5\n");
            Game.Frame();
            Assert.Equal(0f, RuntimeConfig.MoneyPercentPerPart);
        }

        [Fact]
        public void A_client_asks_the_host_once_a_connection_and_sends_its_key_only_after()
        {
            int port = FreePort();
            Process host = StartExample("[Sacrifice]\nTicketsPerPart = 9\n", $"host {port}");
            try
            {
                // The protection key is held from the start, yet its state must not be sent until
                // the host's settings have arrived.
                UnityHost.Press("rightButton", true);
                // Joining twice shows that the request is made again for each connection and that
                // a disconnect forgets the host's settings.
                for (int i = 0; i < 2; i++)
                {
                    JoinWhenListening(port);
                    // The request goes out in this frame, and the reply is handled in a later one.
                    Game.Frame();
                    Assert.False(RuntimeConfig.HasHostConfig);
                    Assert.False(ServerProtection.LocalLastSentState);

                    FramesUntil(() => RuntimeConfig.HasHostConfig);
                    Assert.Equal(9, RuntimeConfig.TicketsPerPart);
                    Game.Frame();
                    Assert.True(ServerProtection.LocalLastSentState);

                    NetworkClient.Disconnect();
                    Game.Frame();
                    Assert.False(RuntimeConfig.HasHostConfig);
                }
            }
            finally
            {
                host.StandardInput.Close();
                host.WaitForExit();
            }
        }

        [Fact]
        public void A_bat_hit_with_the_sacrifice_key_removes_an_organ_and_pays()
        {
            HostWithClient();
            Game.Hit(2);
            Game.Frame();
            // Without the sacrifice key a hit removes nothing, so all 4 organs stay.
            Assert.Equal(4, CountOrgans(Player(2)));

            UnityHost.Press("leftCtrlKey", true);
            Game.Hit(2);
            Game.Frame();
            // With leftCtrl held one organ goes, 4 becoming 3, and the balance is 150, which is
            // the default 15 percent of the 1000 quota.
            Assert.Equal(3, CountOrgans(Player(2)));
            Assert.Equal(5, MoneyManager.Instance.tickets);
            Assert.Equal("150", MoneyManager.Instance.balance.ToString());

            // With the server's cooldown gone, only the client's own holds back a second hit.
            ServerProtection.Clear(0);
            Game.Hit(2);
            Game.Frame();
            Assert.Equal(3, CountOrgans(Player(2)));
        }

        [Fact]
        public void The_server_keeps_the_last_protection_state_sent()
        {
            HostWithClient();
            UnityHost.Press("rightButton", true);
            // One frame sends the key state from the host's own client, and the next has the
            // server handle it.
            Frames(2);
            Assert.True(ServerProtection.IsProtected(Player(1)));

            UnityHost.Press("rightButton", false);
            Frames(2);
            Assert.False(ServerProtection.IsProtected(Player(1)));
        }

        [Fact]
        public void Each_protection_mode_protects_whom_it_names()
        {
            NetworkConnectionToClient client = HostWithClient();
            // HostOnly protects netId 1, the host's player, and not the client's.
            ModConfig.ProtectionBehavior.Value = ProtectionMode.HostOnly;
            Game.Frame();
            Assert.True(ServerProtection.IsProtected(Player(1)));
            Assert.False(ServerProtection.IsProtected(Player(2)));

            ModConfig.ProtectionBehavior.Value = ProtectionMode.EveryoneAlwaysOn;
            Game.Frame();
            Assert.True(ServerProtection.IsProtected(Player(1)));
            Assert.True(ServerProtection.IsProtected(Player(2)));

            ModConfig.ProtectionBehavior.Value = ProtectionMode.OnKeypress;
            Game.Frame();
            // In OnKeypress only a sent state counts. The client's message protects player 2,
            // while the host, holding no key, stays unprotected.
            ServerProtection.HandleProtectionState(client, new ProtectionStateMessage { isProtected = true });
            Assert.False(ServerProtection.IsProtected(Player(1)));
            Assert.True(ServerProtection.IsProtected(Player(2)));

            // Turning protection off removes it even from a player whose last state said
            // protected.
            ModConfig.EnableProtection.Value = false;
            Game.Frame();
            Assert.False(ServerProtection.IsProtected(Player(2)));
        }

        [Fact]
        public void A_protected_player_is_neither_knocked_back_nor_sacrificed()
        {
            HostWithClient();
            ModConfig.ProtectionBehavior.Value = ProtectionMode.EveryoneAlwaysOn;
            UnityHost.Press("leftCtrlKey", true);
            Game.Frame();
            Game.Hit(2);
            Game.Frame();
            // A protected victim's body gets no push along z, and it keeps all 4 organs.
            Assert.Equal(0f, Player(2).GetComponent<Rigidbody>().velocity.z);
            Assert.Equal(4, CountOrgans(Player(2)));

            ModConfig.EnableProtection.Value = false;
            // Time moves on a second so that the first hit cannot hold back the second.
            Time.time += 1f;
            Game.Frame();
            Game.Hit(2);
            Game.Frame();
            Assert.NotEqual(0f, Player(2).GetComponent<Rigidbody>().velocity.z);
            Assert.Equal(3, CountOrgans(Player(2)));
        }

        [Fact]
        public void The_game_removing_an_organ_is_skipped_for_a_protected_player()
        {
            HostWithClient();
            ModConfig.ProtectionBehavior.Value = ProtectionMode.HostOnly;
            Game.Frame();
            // Under HostOnly, the game's own organ removal skips the host's player but takes one
            // from the client's.
            Game.Run("organ 1 Body");
            Game.Run("organ 2 Body");
            Assert.Equal(4, CountOrgans(Player(1)));
            Assert.Equal(3, CountOrgans(Player(2)));

            ModConfig.ProtectionBehavior.Value = ProtectionMode.EveryoneAlwaysOn;
            Game.Frame();
            OrganManager.Instance.ServerToggleOrgan(Player(2).GetComponent<PlayerOrgans>(), OrganType.Body, true);
            Assert.Equal(4, CountOrgans(Player(2)));
        }

        [Fact]
        public void The_hud_shows_the_mode_and_in_OnKeypress_the_key_and_state()
        {
            // A server without a local client shows nothing.
            NetworkServer.Listen(FreePort());
            Game.Frame();
            Assert.Empty(GUI.Drawn);

            NetworkClient.ConnectHost();
            UnityHost.Press("rightButton", true);
            Game.Frame();
            // In OnKeypress the HUD line names the key, Mouse1 for the right button, and says
            // whether the player is protected now.
            Assert.Equal("Protection: OnKeypress (hold Mouse1; protected now)", Assert.Single(GUI.Drawn));

            ModConfig.ProtectionBehavior.Value = ProtectionMode.HostOnly;
            Game.Frame();
            Assert.Equal("Protection: HostOnly", Assert.Single(GUI.Drawn));
        }

        [Fact]
        public void A_dropped_client_loses_its_protection_state()
        {
            int port = FreePort();
            Game.Host(port);
            Process client = StartExample("", $"client 127.0.0.1 {port}");
            // The client process holds its protection key, and frames run until its player exists
            // here and is protected.
            client.StandardInput.WriteLine("press rightButton");
            FramesUntil(() => NetworkServer.spawned.ContainsKey(2) && ServerProtection.IsProtected(Player(2)));

            // Closing its input ends the client process and its socket. The server's disconnect
            // then removes netId 2 along with its protection state.
            client.StandardInput.Close();
            FramesUntil(() => !NetworkServer.spawned.ContainsKey(2));
            Assert.False(ServerProtection.IsProtected(Player(2)));
            client.WaitForExit();
        }

        private void JoinWhenListening(int port)
        {
            // The host process may not be listening yet, so a refused connection is retried every
            // 100 ms, and the 100th failure is thrown.
            for (int tries = 1; ; tries++)
            {
                try
                {
                    Game.Join("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
