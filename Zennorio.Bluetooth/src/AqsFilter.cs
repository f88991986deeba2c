namespace Zennorio.Bluetooth
{
    /// <summary>
    /// Builds Advanced Query Syntax filters for the WinRT device enumeration.
    /// </summary>
    public static class AqsFilter
    {
        public static string Protocol(string protocolIdGuid)
        {
            // The braces are added here, so pass the GUID without braces.
            return "System.Devices.Aep.ProtocolId:=\"{" + protocolIdGuid + "}\"";
        }

        public static string And(string left, string right)
        {
            // Each operand is put in parentheses so that an operand with its own AND, OR or NOT
            // keeps its grouping inside the combined filter.
            return "(" + left + ") AND (" + right + ")";
        }

        /// <summary>
        /// The operand is parenthesized so NOT applies to the whole filter, not only its first
        /// term.
        /// </summary>
        public static string Not(string filter)
        {
            return "NOT (" + filter + ")";
        }
    }

    /// <summary>
    /// The association endpoint properties requested from the device enumeration (treat as read-only).
    /// </summary>
    public static class RequestedProperties
    {
        public static readonly string[] LE_All =
        {
            "System.Devices.Aep.DeviceAddress",
            "System.Devices.Aep.IsConnected",
            "System.Devices.Aep.IsPresent",
            "System.Devices.Aep.SignalStrength",
            "System.Devices.Aep.Bluetooth.Le.IsConnectable",
        };

        public static readonly string[] Classic_All =
        {
            "System.Devices.Aep.DeviceAddress",
            "System.Devices.Aep.IsConnected",
            "System.Devices.Aep.IsPresent",
            "System.Devices.Aep.SignalStrength",
        };
    }
}
