namespace Brarovo.Softphone.Shared
{
    /// <summary>
    /// NAT traversal method.
    /// </summary>
    public enum NatTraversalMethod
    {
        None,
        Stun,
        Turn,
    }
}
