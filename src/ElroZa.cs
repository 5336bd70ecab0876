/*
 * Serves as the BepInEx plugin entry point. Awake binds config, applies the Harmony patches of
 * three patch classes, installs Mirror serializers for the two custom messages and hooks server
 * disconnects. Update ticks config sync every frame, registers the server message handlers once
 * per server session and sends the local protection-key state to the server whenever it changes.
 * IsConfiguredKeyHeld maps a fixed set of KeyCode values onto Input System devices, and both the
 * sacrifice and protection checks use it. OnDestroy removes the hook and the patches.
 */
using Mirror;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ElroZa
{
    [BepInEx.BepInPlugin("com.dalreza.elroza", "UnknOwn Utilities", "1.0.1")]
    public class ElroZa : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Static so that the patch classes and static helpers can log. It stays null until Awake
        /// assigns it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Records whether the handlers exist for the current server session. It resets when the
        /// server stops, so they are registered again on the next start.
        /// </summary>
        private bool _serverHandlersRegistered;

        private void Awake()
        {
            Log = Logger;
            // ModConfig must be bound first because RuntimeConfig.Initialize loads values from the
            // ModConfig entries.
            ModConfig.Initialize(this);
            RuntimeConfig.Initialize();
            _harmony = new HarmonyLib.Harmony("com.dalreza.elroza");

            _harmony.PatchAll(typeof(BatPatches));
            _harmony.PatchAll(typeof(KnockbackPatches));
            _harmony.PatchAll(typeof(OrganProtectionPatches));

            RegisterMirrorMessageTypes();
            NetworkServer.OnDisconnectedEvent += OnServerDisconnected;
            Logger.LogInfo("UnknOwn Utilities loaded.");
        }

        /// <summary>
        /// Fills Mirror's generic Writer and Reader delegates by hand. Each reader must read the
        /// same fields, in the same order and types, as its writer.
        /// </summary>
        private static void RegisterMirrorMessageTypes()
        {
            Writer<OrganHitMessage>.write = (writer, msg) =>
            {
                writer.WriteUInt(msg.victimNetId);
            };
            Reader<OrganHitMessage>.read = (reader) => new OrganHitMessage
            {
                victimNetId = reader.ReadUInt()
            };

            Writer<ProtectionStateMessage>.write = (writer, msg) =>
            {
                writer.WriteBool(msg.isProtected);
            };
            Reader<ProtectionStateMessage>.read = (reader) => new ProtectionStateMessage
            {
                isProtected = reader.ReadBool()
            };

            Log.LogInfo("Custom Mirror serializers registered.");
        }

        private void Update()
        {
            try
            {
                RuntimeConfig.Tick();

                if (NetworkServer.active)
                {
                    if (!_serverHandlersRegistered)
                    {
                        // The true argument makes Mirror require an authenticated connection
                        // before calling the handler.
                        NetworkServer.RegisterHandler<OrganHitMessage>(BatPatches.ServerHandleOrganHit, true);
                        NetworkServer.RegisterHandler<ProtectionStateMessage>(ServerProtection.HandleProtectionState, true);
                        _serverHandlersRegistered = true;
                        Logger.LogInfo("Custom Mirror server handlers registered.");
                    }
                }
                else
                {
                    // Clearing the flag here lets a later server start register the handlers
                    // again.
                    _serverHandlersRegistered = false;
                }

                UpdateProtectionState();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Update failed: {ex}");
            }
        }

        /// <summary>
        /// Sends a message only when the computed state differs from the last one sent.
        /// LocalLastSentState drops to false while disconnected, so a new connection starts
        /// unprotected and sends only when the key is held.
        /// </summary>
        private static void UpdateProtectionState()
        {
            try
            {
                if (!NetworkClient.active || !NetworkClient.isConnected)
                {
                    ServerProtection.LocalLastSentState = false;
                    return;
                }

                // Do not send the configurable state until the host replies.
                if (!RuntimeConfig.HasHostConfig)
                {
                    return;
                }

                // Only OnKeypress mode looks at the key. Every other mode computes false, so
                // switching modes withdraws a previously sent true.
                bool isProtected = RuntimeConfig.EnableProtection &&
                    RuntimeConfig.ProtectionBehavior == ProtectionMode.OnKeypress &&
                    IsConfiguredKeyHeld(RuntimeConfig.ProtectionKey);

                if (isProtected == ServerProtection.LocalLastSentState)
                {
                    return;
                }

                NetworkClient.Send(new ProtectionStateMessage
                {
                    isProtected = isProtected
                });

                ServerProtection.LocalLastSentState = isProtected;
                Log.LogInfo($"Sent protection state to server: {isProtected}");
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("Could not update protection state: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Mouse buttons are checked before the keyboard, so they work even with no keyboard
        /// present. Any key not listed, a missing device or an exception yields false, so a
        /// configured key such as G never counts as held.
        /// </summary>
        internal static bool IsConfiguredKeyHeld(KeyCode key)
        {
            try
            {
                Mouse mouse = Mouse.current;

                switch (key)
                {
                    case KeyCode.Mouse0: return mouse != null && mouse.leftButton.isPressed;
                    case KeyCode.Mouse1: return mouse != null && mouse.rightButton.isPressed;
                    case KeyCode.Mouse2: return mouse != null && mouse.middleButton.isPressed;
                }

                Keyboard keyboard = Keyboard.current;
                if (keyboard == null)
                {
                    return false;
                }

                switch (key)
                {
                    case KeyCode.LeftControl: return keyboard.leftCtrlKey.isPressed;
                    case KeyCode.RightControl: return keyboard.rightCtrlKey.isPressed;
                    case KeyCode.LeftShift: return keyboard.leftShiftKey.isPressed;
                    case KeyCode.RightShift: return keyboard.rightShiftKey.isPressed;
                    case KeyCode.LeftAlt: return keyboard.leftAltKey.isPressed;
                    case KeyCode.RightAlt: return keyboard.rightAltKey.isPressed;
                    case KeyCode.Space: return keyboard.spaceKey.isPressed;
                    case KeyCode.Tab: return keyboard.tabKey.isPressed;
                    case KeyCode.Escape: return keyboard.escapeKey.isPressed;
                    case KeyCode.Return: return keyboard.enterKey.isPressed;
                    case KeyCode.Backspace: return keyboard.backspaceKey.isPressed;
                    case KeyCode.E: return keyboard.eKey.isPressed;
                    case KeyCode.F: return keyboard.fKey.isPressed;
                    case KeyCode.Q: return keyboard.qKey.isPressed;
                    case KeyCode.R: return keyboard.rKey.isPressed;
                    case KeyCode.C: return keyboard.cKey.isPressed;
                    case KeyCode.V: return keyboard.vKey.isPressed;
                    case KeyCode.W: return keyboard.wKey.isPressed;
                    case KeyCode.A: return keyboard.aKey.isPressed;
                    case KeyCode.S: return keyboard.sKey.isPressed;
                    case KeyCode.D: return keyboard.dKey.isPressed;
                    case KeyCode.Alpha1: return keyboard.digit1Key.isPressed;
                    case KeyCode.Alpha2: return keyboard.digit2Key.isPressed;
                    case KeyCode.Alpha3: return keyboard.digit3Key.isPressed;
                    case KeyCode.Alpha4: return keyboard.digit4Key.isPressed;
                    case KeyCode.Alpha5: return keyboard.digit5Key.isPressed;
                    default: return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears protection and cooldown state for the departing connection id, so a reused id
        /// starts fresh.
        /// </summary>
        private static void OnServerDisconnected(NetworkConnectionToClient conn)
        {
            if (conn != null)
            {
                ServerProtection.Clear(conn.connectionId);
            }
        }

        private void OnGUI()
        {
            StatusHud.Draw();
        }

        private void OnDestroy()
        {
            NetworkServer.OnDisconnectedEvent -= OnServerDisconnected;
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }
    }
}
