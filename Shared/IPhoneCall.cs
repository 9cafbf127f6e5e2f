namespace Brarovo.Softphone.Shared
{
    using System;

    /// <summary>
    /// Phone call; disposing it ends the call.
    /// </summary>
    public interface IPhoneCall : IDisposable
    {
        IObservable<CallState> StateChanges { get; }

        string Party { get; }

        string UserName { get; }

        string CallId { get; set; }
    }

    /// <summary>
    /// Call that came to the phone.
    /// </summary>
    public interface IIncomingPhoneCall : IPhoneCall
    {
    }

    /// <summary>
    /// Call that the phone made.
    /// </summary>
    public interface IOutcomingPhoneCall : IPhoneCall
    {
    }
}
