/*
 * ModConfig binds the BepInEx config entries, and RuntimeConfig holds the values the mod actually
 * uses. On the host, Tick reloads those values from the entries every frame. A connected client
 * sends one ConfigRequestMessage, and the host answers with a ConfigSyncMessage that
 * ReceiveHostConfig applies. Until that reply arrives the client keeps its current values and
 * HasHostConfig stays false, which holds back protection messages. IsPlayerProtected gives the
 * per-mode protection decision.
 */
using BepInEx.Configuration;
using Mirror;
using UnityEngine;

namespace ElroZa
{
    public static class ModConfig
    {
        public static ConfigEntry<bool> EnableSacrifice;
        public static ConfigEntry<float> MoneyPercentPerPart;
        public static ConfigEntry<int> TicketsPerPart;
        public static ConfigEntry<KeyCode> SacrificeKey;

        public static ConfigEntry<bool> EnableProtection;
        public static ConfigEntry<ProtectionMode> ProtectionBehavior;
        public static ConfigEntry<KeyCode> ProtectionKey;

        public static void Initialize(BepInEx.BaseUnityPlugin plugin)
        {
            EnableSacrifice = plugin.Config.Bind("Sacrifice", "Enabled", true,
                "Enable organ sacrifice with a Bat.");
            MoneyPercentPerPart = plugin.Config.Bind("Sacrifice", "MoneyPercentPerPart", 15f,
                "Percentage of the current quota awarded per sacrificed organ.");
            TicketsPerPart = plugin.Config.Bind("Sacrifice", "TicketsPerPart", 5,
                "Tickets awarded per sacrificed organ.");
            SacrificeKey = plugin.Config.Bind("Sacrifice", "TriggerKey", KeyCode.LeftControl,
                "Key held while hitting another player with a Bat.");

            EnableProtection = plugin.Config.Bind("Protection", "Enabled", true,
                "Enable Bat protection.");
            ProtectionBehavior = plugin.Config.Bind("Protection", "Mode", ProtectionMode.OnKeypress,
                "HostOnly, EveryoneAlwaysOn, or OnKeypress.");
            ProtectionKey = plugin.Config.Bind("Protection", "TriggerKey", KeyCode.Mouse1,
                "Key held for protection in OnKeypress mode.");
        }
    }

    public static class RuntimeConfig
    {
        /// <summary>
        /// These defaults match the ModConfig defaults and apply only until the first load.
        /// </summary>
        public static bool EnableSacrifice { get; private set; } = true;
        public static float MoneyPercentPerPart { get; private set; } = 15f;
        public static int TicketsPerPart { get; private set; } = 5;
        public static KeyCode SacrificeKey { get; private set; } = KeyCode.LeftControl;

        public static bool EnableProtection { get; private set; } = true;
        public static ProtectionMode ProtectionBehavior { get; private set; } = ProtectionMode.OnKeypress;
        public static KeyCode ProtectionKey { get; private set; } = KeyCode.Mouse1;

        private static bool _initialized;
        private static bool _requestSent;
        private static bool _hasHostConfig;

        /// <summary>
        /// A running server always counts as having the host configuration.
        /// </summary>
        public static bool HasHostConfig
        {
            get { return NetworkServer.active || _hasHostConfig; }
        }

        /// <summary>
        /// The _initialized guard keeps repeated calls from registering the serializers and
        /// handlers twice.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            // The request carries no payload, so its writer writes nothing.
            Writer<ConfigRequestMessage>.write = (writer, message) => { };
            Reader<ConfigRequestMessage>.read = (reader) => new ConfigRequestMessage();

            // Enums and KeyCodes are sent as ints, seven fields in all. The reader below must keep
            // this exact order.
            Writer<ConfigSyncMessage>.write = (writer, message) =>
            {
                writer.WriteBool(message.enableSacrifice);
                writer.WriteFloat(message.moneyPercentPerPart);
                writer.WriteInt(message.ticketsPerPart);
                writer.WriteInt(message.sacrificeKey);
                writer.WriteBool(message.enableProtection);
                writer.WriteInt(message.protectionMode);
                writer.WriteInt(message.protectionKey);
            };

            Reader<ConfigSyncMessage>.read = (reader) => new ConfigSyncMessage
            {
                enableSacrifice = reader.ReadBool(),
                moneyPercentPerPart = reader.ReadFloat(),
                ticketsPerPart = reader.ReadInt(),
                sacrificeKey = reader.ReadInt(),
                enableProtection = reader.ReadBool(),
                protectionMode = reader.ReadInt(),
                protectionKey = reader.ReadInt()
            };

            // false skips Mirror's authentication gate, and HandleConfigRequest checks
            // isAuthenticated itself instead.
            NetworkServer.RegisterHandler<ConfigRequestMessage>(HandleConfigRequest, false);
            NetworkClient.RegisterHandler<ConfigSyncMessage>(ReceiveHostConfig, false);
            LoadLocalConfig();
        }

        private static void LoadLocalConfig()
        {
            EnableSacrifice = ModConfig.EnableSacrifice.Value;
            // The percent is clamped to 0..100, so 150 becomes 100. Negative ticket counts become
            // 0.
            MoneyPercentPerPart = Mathf.Clamp(ModConfig.MoneyPercentPerPart.Value, 0f, 100f);
            TicketsPerPart = Mathf.Max(0, ModConfig.TicketsPerPart.Value);
            SacrificeKey = ModConfig.SacrificeKey.Value;

            EnableProtection = ModConfig.EnableProtection.Value;
            ProtectionBehavior = ModConfig.ProtectionBehavior.Value;
            ProtectionKey = ModConfig.ProtectionKey.Value;
        }

        /// <summary>
        /// Called every frame from ElroZa.Update. The host re-reads the entries each frame.
        /// </summary>
        public static void Tick()
        {
            if (NetworkServer.active)
            {
                LoadLocalConfig();
                _hasHostConfig = true;
                _requestSent = false;
                return;
            }

            if (!NetworkClient.active || !NetworkClient.isConnected)
            {
                _requestSent = false;
                _hasHostConfig = false;
                return;
            }

            // Sends one request per connection. _requestSent resets only on disconnect, so if no
            // reply comes the client does not ask again during that connection.
            if (!_requestSent)
            {
                _requestSent = true;
                _hasHostConfig = false;
                NetworkClient.Send(new ConfigRequestMessage());
            }
        }

        private static void HandleConfigRequest(NetworkConnectionToClient sender, ConfigRequestMessage message)
        {
            if (!NetworkServer.active || sender == null || !sender.isAuthenticated)
            {
                return;
            }

            // Reloads before replying so the reply matches the current entry values.
            LoadLocalConfig();
            sender.Send(new ConfigSyncMessage
            {
                enableSacrifice = EnableSacrifice,
                moneyPercentPerPart = MoneyPercentPerPart,
                ticketsPerPart = TicketsPerPart,
                sacrificeKey = (int)SacrificeKey,
                enableProtection = EnableProtection,
                protectionMode = (int)ProtectionBehavior,
                protectionKey = (int)ProtectionKey
            });
        }

        private static void ReceiveHostConfig(ConfigSyncMessage message)
        {
            EnableSacrifice = message.enableSacrifice;
            MoneyPercentPerPart = Mathf.Clamp(message.moneyPercentPerPart, 0f, 100f);
            TicketsPerPart = Mathf.Max(0, message.ticketsPerPart);
            SacrificeKey = (KeyCode)message.sacrificeKey;

            EnableProtection = message.enableProtection;
            // The mode is clamped to 0..2, so a received 5 becomes 2.
            ProtectionBehavior = (ProtectionMode)Mathf.Clamp(message.protectionMode, 0, 2);
            ProtectionKey = (KeyCode)message.protectionKey;
            _hasHostConfig = true;

            if (ElroZa.Log != null)
            {
                ElroZa.Log.LogInfo("Received authoritative settings from the host.");
            }
        }

        /// <summary>
        /// HostOnly protects only the server's own local player. EveryoneAlwaysOn protects every
        /// player. OnKeypress returns whatever key state the caller passes in.
        /// </summary>
        public static bool IsPlayerProtected(PlayerController player, bool keypressProtected)
        {
            if (player == null || !EnableProtection)
            {
                return false;
            }

            switch (ProtectionBehavior)
            {
                case ProtectionMode.HostOnly:
                    return NetworkServer.active && player.isLocalPlayer;
                case ProtectionMode.EveryoneAlwaysOn:
                    return true;
                case ProtectionMode.OnKeypress:
                    return keypressProtected;
                default:
                    return false;
            }
        }
    }
}
