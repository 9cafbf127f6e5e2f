/*
 * Contract of the phone a host runs: connecting and disconnecting, placing, answering and ending
 * calls, muting the microphone, and observable streams of incoming calls and mute changes.
 */
namespace Brarovo.Softphone.Shared
{
    using System;

    /// <summary>
    /// SIP phone run by the host.
    /// </summary>
    public interface IPhone : IDisposable
    {
        PhoneState State { get; }

        IObservable<IIncomingPhoneCall> IncomingCalls { get; }

        IObservable<bool> MicrophoneMutedChanged { get; }

        void Connect();

        void Disconnect(TimeSpan timeout);

        IOutcomingPhoneCall Call(string number);

        void HangUp();

        void AcceptCall();

        void EnsureMicrophoneMuted(bool muted);
    }
}
