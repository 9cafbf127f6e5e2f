/*
 * Phone lifecycle states, from disconnected through connecting, then calling and in call.
 */
namespace Brarovo.Softphone.Shared
{
    /// <summary>
    /// Phone state.
    /// </summary>
    public enum PhoneState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Calling,
        InCall,
    }
}
