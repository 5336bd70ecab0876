namespace ElroZa
{
    /// <summary>
    /// Sent as an int in ConfigSyncMessage, so the values are fixed.
    /// </summary>
    public enum ProtectionMode
    {
        HostOnly = 0,
        EveryoneAlwaysOn = 1,
        OnKeypress = 2
    }
}
