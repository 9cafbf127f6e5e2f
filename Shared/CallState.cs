namespace Brarovo.Softphone.Shared
{
    /// <summary>
    /// Call state; the order matters: the host compares states by it.
    /// </summary>
    public enum CallState
    {
        Forwarding,
        Trying,
        Incoming,
        Early,
        Ringing,
        Busy,
        Connected,
        Active,
        Closed,
        Ended,
    }
}
