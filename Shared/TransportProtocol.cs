namespace Brarovo.Softphone.Shared
{
    /// <summary>
    /// SIP transport.
    /// </summary>
    public enum TransportProtocol
    {
        Udp,
        Tcp,
        Both,
    }
}
