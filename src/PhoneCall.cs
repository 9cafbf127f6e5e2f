/*
 * Base for phone calls. Each call makes one shared subscription to the phone's CallStateChanges.
 * The first in-call state stops the ringtone and unmutes the microphone, and, when a ringtone
 * callback is given, the first ended state stops the ringtone too. Subclasses supply Terminate,
 * which disposal runs after the ringtone callback and before the subscriptions are released.
 */
namespace Brarovo.Softphone.Host
{
    using System;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;

    using Brarovo.Softphone.Host.Extensions;
    using Brarovo.Softphone.Shared;
    using Brarovo.Softphone.Shared.Extensions;
    using Brarovo.Softphone.Shared.Hosting;

    internal abstract class PhoneCall : DisconnectableMarshalByRefObject, IPhoneCall
    {
        protected readonly Phone Phone;
        private readonly Action stopRingtoneCallback;

        private readonly CompositeDisposable resources = new CompositeDisposable();

        protected PhoneCall(Phone phone, string number, Action stopRingtone)
        {
            this.Phone = phone;
            this.UserName = number;
            this.stopRingtoneCallback = stopRingtone;

            // Publish plus an immediate Connect shares one upstream subscription between the
            // handlers below and StateChanges. States emitted before a consumer subscribes are not
            // replayed to it.
            var callStateConnectable = phone.CallStateChanges.Publish();
            this.resources.Add(callStateConnectable.Connect());
            this.resources.Add(
                callStateConnectable
                    .Where(state => state.IsInCall())
                    .Take(1)
                    .Subscribe(
                        _ =>
                        {
                            stopRingtoneCallback?.Invoke();
                            phone.EnsureMicrophoneMuted(false);
                        }));

            if(stopRingtoneCallback != null)
                this.resources.Add(
                    callStateConnectable
                        .Where(state => state.IsCallEnded())
                        .Take(1)
                        .Subscribe(
                            _ => stopRingtoneCallback()));

            this.StateChanges = callStateConnectable.RemotableForever();
        }

        public IObservable<CallState> StateChanges { get; }
        
        public override void Dispose()
        {
            // The ringtone callback runs here even if it already ran on the active or ended state.
            if (this.Disposed) return;
            this.TerminateInternal();

            this.resources.Dispose();

            base.Dispose();
        }

        public string Party { get; }

        public string UserName { get; }
        public string CallId { get; set; }

        private void TerminateInternal()
        {
            this.stopRingtoneCallback?.Invoke();
            this.Terminate();
        }

        protected abstract void Terminate();
    }
}
