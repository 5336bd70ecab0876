using Mirror;

namespace ElroZa
{
    /// <summary>
    /// Sent by the attacking client. It names only the victim; the server checks everything else.
    /// </summary>
    public struct OrganHitMessage : NetworkMessage
    {
        public uint victimNetId;
    }

    /// <summary>
    /// Sent by a client when its protection key changes state in OnKeypress mode.
    /// </summary>
    public struct ProtectionStateMessage : NetworkMessage
    {
        public bool isProtected;
    }

    /// <summary>
    /// Sent by a client once per connection to ask for the host's settings.
    /// </summary>
    public struct ConfigRequestMessage : NetworkMessage
    {
    }

    /// <summary>
    /// The host's settings. Enums travel as int, so the client clamps them on arrival.
    /// </summary>
    public struct ConfigSyncMessage : NetworkMessage
    {
        public bool enableSacrifice;
        public float moneyPercentPerPart;
        public int ticketsPerPart;
        public int sacrificeKey;
        public bool enableProtection;
        public int protectionMode;
        public int protectionKey;
    }
}
