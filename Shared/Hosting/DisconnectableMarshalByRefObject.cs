/*
 * A remoting object whose lease never expires, so it stays reachable until Dispose disconnects it
 * and marks it disposed.
 */
namespace Brarovo.Softphone.Shared.Hosting
{
    using System;
    using System.Runtime.Remoting;

    /// <summary>
    /// Remoting object that lives until it is disposed.
    /// </summary>
    public abstract class DisconnectableMarshalByRefObject : MarshalByRefObject, IDisposable
    {
        public bool Disposed { get; private set; }

        public override object InitializeLifetimeService()
        {
            // A null lease means no expiry.
            return null;
        }

        public virtual void Dispose()
        {
            RemotingServices.Disconnect(this);
            this.Disposed = true;
        }
    }
}
