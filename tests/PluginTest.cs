using Example;
using Mirror;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

namespace ElroZa.Tests
{
    /// <summary>
    /// The plugin's state is static, as in the game, so every test runs alone with a game of its
    /// own, on a config file written anew with its defaults.
    /// </summary>
    [Collection("plugin")]
    public abstract class PluginTest : IDisposable
    {
        protected const string ConfigPath = "BepInEx/config/com.dalreza.elroza.cfg";
        protected readonly UnityHost Game;

        protected PluginTest()
        {
            // Past every cooldown of the test before.
            Time.time += 1f;
            Directory.CreateDirectory("BepInEx/config");
            File.Delete(ConfigPath);
            Game = new UnityHost();
        }

        public void Dispose()
        {
            Game.Stop();
        }

        protected PlayerController Player(uint netId) => Game.Players[netId];

        /// <summary>
        /// The host's player is 1, the client's 2.
        /// </summary>
        protected NetworkConnectionToClient HostWithClient(int connectionId = 5)
        {
            Game.Host(FreePort());
            Game.Frame();
            return Join(connectionId);
        }

        protected NetworkConnectionToClient Join(int connectionId)
        {
            NetworkConnectionToClient conn = new NetworkConnectionToClient(connectionId) { isAuthenticated = true };
            NetworkServer.OnConnectedEvent(conn);
            return conn;
        }

        protected void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Game.Frame();
            }
        }

        protected void FramesUntil(Func<bool> done)
        {
            for (int i = 0; i < 1000 && !done(); i++)
            {
                Game.Frame();
                Thread.Sleep(10);
            }

            Assert.True(done());
        }

        protected static int CountOrgans(PlayerController player)
        {
            PlayerOrganData data = OrganManager.Instance.GetOrganData(player.GetComponent<PlayerOrgans>());
            return (data.body ? 1 : 0) + (data.mouth ? 1 : 0) + (data.leftEye ? 1 : 0) + (data.rightEye ? 1 : 0);
        }

        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The example as another process, in a folder of its own with that config file.
        /// </summary>
        protected static Process StartExample(string config, string args)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx/config"));
            File.WriteAllText(Path.Combine(folder, ConfigPath), config);
            string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            ProcessStartInfo start = new ProcessStartInfo(dotnet, $"\"{typeof(UnityHost).Assembly.Location}\" {args}")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(start);
            // Read and dropped, so the test's output stays its own.
            process.BeginOutputReadLine();
            return process;
        }
    }
}
