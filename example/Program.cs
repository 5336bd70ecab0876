// The start: plays BepInEx, Unity and the game around the plugin, as a host or a client process.
using Mirror;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// One game process with the plugin loaded: its world, its frame loop and its commands.
    /// </summary>
    public class UnityHost
    {
        /// <summary>
        /// Players by netId. The host adds each player as its connection is handled. A client holds
        /// only the two players Join makes, so Hit and PrintStatus see no others.
        /// </summary>
        public readonly Dictionary<uint, PlayerController> Players = new Dictionary<uint, PlayerController>();
        private readonly global::ElroZa.ElroZa _plugin;

        /// <summary>
        /// Input devices, the Playing state, a quota of 1000 and the managers are all set up before
        /// the plugin's Awake runs, so they are in place for every message the plugin gets
        /// afterwards.
        /// </summary>
        public UnityHost()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            GameManager.Instance = new GameObject().AddComponent<GameManager>();
            GameManager.Instance.state = GameState.Playing;
            GameManager.Instance.currentQuota = new BigNumber(1000);
            MoneyManager.Instance = new GameObject().AddComponent<MoneyManager>();
            OrganManager.Instance = new GameObject().AddComponent<OrganManager>();
            // BepInEx creates the plugin on a GameObject; Unity then calls its messages.
            _plugin = new GameObject().AddComponent<global::ElroZa.ElroZa>();
            Call(_plugin, "Awake");
        }

        /// <summary>
        /// Listens, joins its own server, and spawns a player for each connection, its own first.
        /// </summary>
        public void Host(int port)
        {
            // Players are made here only when Frame drains the server queue, and
            // AddPlayerForConnection numbers them in that order. The host's own connection, queued
            // by ConnectHost just below, normally gets netId 1 and is the local player.
            NetworkServer.OnConnectedEvent = conn =>
            {
                PlayerController player = CreatePlayer();
                NetworkServer.AddPlayerForConnection(conn, player.gameObject);
                Players[player.netId] = player;
            };
            NetworkServer.Listen(port);
            NetworkClient.ConnectHost();
        }

        /// <summary>
        /// Connects, and creates the two players a first client knows: the host's and its own.
        /// </summary>
        public void Join(string address, int port)
        {
            NetworkClient.Connect(address, port);
            // Nothing is spawned on clients, so this makes the two players itself: netId 1 is the
            // host's and netId 2 is this client's local one. These numbers match the server's only
            // for the first client to join.
            for (uint netId = 1; netId <= 2; netId++)
            {
                NetworkIdentity identity = CreatePlayer().GetComponent<NetworkIdentity>();
                identity.netId = netId;
                identity.isLocalPlayer = netId == 2;
                Players[netId] = identity.GetComponent<PlayerController>();
            }
        }

        /// <summary>
        /// A player holding its own Bat, with organs and a body that a hit can knock back.
        /// </summary>
        private static PlayerController CreatePlayer()
        {
            GameObject body = new GameObject();
            body.AddComponent<NetworkIdentity>();
            PlayerController player = body.AddComponent<PlayerController>();
            // The Bat sits on its own GameObject with its holder set, and the inventory holds it,
            // so Hit reaches it through PlayerInventory.
            Bat bat = new GameObject().AddComponent<Bat>();
            bat.NetworkHolder = player;
            body.AddComponent<PlayerInventory>().NetworkholdingItem = bat;
            body.AddComponent<PlayerOrgans>();
            body.AddComponent<Rigidbody>();
            body.AddComponent<Collider>();
            return player;
        }

        public void Frame()
        {
            // Game time moves 1/60 s per frame whatever the real time, so a wait of 1 runs 60
            // frames.
            Time.time += 1f / 60f;
            // Both queues are drained before Update, so what arrived is handled first. Whatever
            // Update sends is handled in the next frame at the earliest.
            NetworkServer.NetworkEarlyUpdate();
            NetworkClient.NetworkEarlyUpdate();
            Call(_plugin, "Update");
            // Once OnGUI has run, GUI.Drawn holds only this frame's HUD lines, which PrintStatus
            // and the tests read.
            GUI.Drawn.Clear();
            Call(_plugin, "OnGUI");
        }

        /// <summary>
        /// The local player's Bat touches that player's collider.
        /// </summary>
        public void Hit(uint netId)
        {
            // netId 1 is the host's player and 2 is the first client's, as Host and Join number
            // them.
            PlayerController local = Players[NetworkServer.active ? 1u : 2u];
            Call(local.GetComponent<PlayerInventory>().NetworkholdingItem, "OnTriggerEnter", Players[netId].GetComponent<Collider>());
        }

        public static void Press(string control, bool pressed)
        {
            // control is a field name, such as leftCtrlKey on Keyboard or rightButton on Mouse; a
            // name found on neither throws.
            FieldInfo key = typeof(Keyboard).GetField(control);
            object button = key != null ? key.GetValue(Keyboard.current) : typeof(Mouse).GetField(control).GetValue(Mouse.current);
            ((ButtonControl)button).isPressed = pressed;
        }

        public void Stop()
        {
            // The plugin is torn down first, while the client and server are still up.
            Call(_plugin, "OnDestroy");
            NetworkClient.Disconnect();
            NetworkServer.Shutdown();
        }

        /// <summary>
        /// Unity calls a behaviour's messages by name, private ones too.
        /// </summary>
        private static void Call(object target, string message, params object[] args)
        {
            // If the target has no method of that name, GetMethod returns null and this line
            // throws.
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
        }

        public void Run(string line)
        {
            // An empty or blank line leaves words empty, so words[0] throws and the catch below
            // reports it.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0])
                {
                    case "wait":
                        // For example, wait 0.5 stops once time passes the start plus 0.5, which
                        // is 30 frames, each followed by a 16 ms sleep.
                        for (float end = Time.time + float.Parse(words[1]); Time.time < end; Thread.Sleep(16))
                        {
                            Frame();
                        }
                        break;
                    case "press":
                    case "release":
                        Press(words[1], words[0] == "press");
                        break;
                    case "hit":
                        Hit(uint.Parse(words[1]));
                        break;
                    // Only the server toggles organs; on a client, organ falls through to Unknown
                    // command. The organ name ignores case, as in organ 2 body.
                    case "organ" when NetworkServer.active:
                        PlayerOrgans organs = Players[uint.Parse(words[1])].GetComponent<PlayerOrgans>();
                        OrganManager.Instance.ServerToggleOrgan(organs, Enum.Parse<OrganType>(words[2], true), false);
                        break;
                    case "status":
                        PrintStatus();
                        break;
                    default:
                        Console.WriteLine($"Unknown command: {line}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not run \"{line}\": {ex.Message}");
            }
        }

        private void PrintStatus()
        {
            foreach (PlayerController player in Players.Values)
            {
                PlayerOrganData organs = OrganManager.Instance.GetOrganData(player.GetComponent<PlayerOrgans>());
                Console.WriteLine($"player {player.netId}: body {organs.body}, mouth {organs.mouth}, eyes {organs.leftEye} " +
                    $"{organs.rightEye}, velocity {player.GetComponent<Rigidbody>().velocity}");
            }

            Console.WriteLine($"balance {MoneyManager.Instance.balance}, tickets {MoneyManager.Instance.tickets}");
            Console.WriteLine("hud: " + string.Join(" | ", GUI.Drawn));
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // A missing first argument, or one other than host or client, prints usage and exits
            // with 1.
            if (args.Length == 0 || (args[0] != "host" && args[0] != "client"))
            {
                Console.WriteLine("usage: host [port] | client [address] [port]");
                return 1;
            }

            UnityHost game = new UnityHost();
            if (args[0] == "host")
            {
                // The port defaults to 7777, and a client's address defaults to 127.0.0.1.
                game.Host(args.Length > 1 ? int.Parse(args[1]) : 7777);
            }
            else
            {
                game.Join(args.Length > 1 ? args[1] : "127.0.0.1", args.Length > 2 ? int.Parse(args[2]) : 7777);
            }

            // Input is read on its own thread, so frames go on while nothing is typed.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
                {
                    lines.Add(line);
                }

                // Closing standard input ends the loop below, after the lines already read have
                // been run.
                lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();

            while (!lines.IsCompleted)
            {
                // TryTake waits up to 16 ms, and a frame runs only when no line arrived in that
                // time. A burst of commands therefore runs with no frames between them.
                if (lines.TryTake(out string line, 16))
                {
                    game.Run(line);
                }
                else
                {
                    game.Frame();
                }
            }

            game.Stop();
            return 0;
        }
    }
}
