// Stands in for Plugin.Connectivity: whether the phone has a network, setting PHONE_NETWORK ("off" = none).
using System;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityImplementation
    {
        public bool IsConnected
        {
            get { return !string.Equals((Environment.GetEnvironmentVariable("PHONE_NETWORK") ?? "").Trim(), "off", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
