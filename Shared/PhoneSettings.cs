/*
 * Serializable settings that the application passes to the host by value to build a phone: server
 * and credentials, transport, a port range, NAT traversal, logging and connection timeout. The
 * class holds no checks of its own.
 */
namespace Brarovo.Softphone.Shared
{
    using System;

    /// <summary>
    /// Settings the application hands to the host to create a phone.
    /// </summary>
    [Serializable]
    public sealed class PhoneSettings
    {
        public string ServerAddress { get; set; }

        public int Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public TransportProtocol TransportProtocol { get; set; }

        public int MinPort { get; set; }

        public int MaxPort { get; set; }

        public NatTraversalMethod NatTraversalMethod { get; set; }

        public string NatTraversalServerAddress { get; set; }

        public bool UseAutoNatDetect { get; set; }

        public bool EnableOzekiLog { get; set; }

        public TimeSpan ConnectionTimeout { get; set; }
    }
}
