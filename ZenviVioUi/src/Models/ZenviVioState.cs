namespace ZenviVioUi.Models
{
    /// <summary>
    /// The state the tray icon shows.
    /// </summary>
    public enum ZenviVioState
    {
        Starting,
        Normal,
        Disconnected,
        ProviderDisconnected,
        AttentionRequired,
        ConfirmationRequired,
        Unknown
    }

    /// <summary>
    /// Whether some virtual reader holds the card.
    /// </summary>
    public enum CardState
    {
        Inserted,
        Detached
    }
}
