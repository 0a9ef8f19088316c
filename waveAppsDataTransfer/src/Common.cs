namespace waveAppsDataTransfer;

/// <summary>
/// Defines common global values associated with this STTP data subscriber.
/// </summary>
public static class Common
{
    /// <summary>
    /// Defines the protocol name used to register this component with system.
    /// </summary>
    public const string ProtocolName = "waveAppsDataTransfer";
}
