/*
 * Exposes a SIP phone that drives an external child process. Commands go out through the
 * ProcessOutputWriter, and state comes back as observable streams from the ProcessOutputParser.
 * The phone tracks its own PhoneState under one lock: Connect is allowed only from Disconnected,
 * while Disconnect and Call are allowed only from Connected. Connect and Disconnect subscribe to
 * parser state changes, release the lock while they wait with a timeout, then lock again to apply
 * the outcome. Once connected, incoming calls from the parser are wrapped as call objects and
 * republished, and parser call states are mapped to CallState.
 */
namespace Brarovo.Softphone.Host
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Reactive.Threading.Tasks;
    using System.Threading.Tasks;

    using log4net;

    using Brarovo.Framework.Common;
    using Brarovo.Softphone.Shared;
    using Brarovo.Softphone.Shared.Exceptions;
    using Brarovo.Softphone.Shared.Extensions;
    using Brarovo.Softphone.Shared.Hosting;

    /// <summary>
    /// Phone.
    /// </summary>
    internal sealed class Phone : DisconnectableMarshalByRefObject, IPhone
    {
        private readonly ILog log;

        private readonly CompositeDisposable resources = new CompositeDisposable();

        /// <summary>
        /// Holds the incoming-call subscription. Assigning a new one disposes the previous one, and
        /// it is disposed along with resources.
        /// </summary>
        private readonly SerialDisposable incomingCallsSubscription = new SerialDisposable();

        private readonly Subject<IIncomingPhoneCall> incomingCallsSubject;

        private readonly Subject<CallState> callStateSubject;

        private readonly Subject<bool> microphoneStateSubject;

        private readonly ProcessOutputWriter processOutputWriter;

        private readonly ProcessOutputParser parser;

        /// <summary>
        /// Guards currentState and the connect, disconnect and call transitions. Connect and
        /// Disconnect release it while they wait.
        /// </summary>
        private readonly object syncObj = new object();

        private readonly TimeSpan connectionTimeout;

        private readonly string address;

        private PhoneState currentState = PhoneState.Disconnected;

        internal Phone(ILog log, ProcessOutputParser parser, ProcessOutputWriter input, PhoneSettings settings)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));
            this.log = log;

            this.processOutputWriter = input;
            this.parser = parser;

            // Server and port joined with a colon, e.g. "server:5060", and passed to MakeCall on
            // each outgoing call.
            this.address = string.Join(":", settings.ServerAddress, settings.Port);

            this.incomingCallsSubject = new Subject<IIncomingPhoneCall>();
            this.callStateSubject = new Subject<CallState>();
            this.microphoneStateSubject = new Subject<bool>();
            this.connectionTimeout = settings.ConnectionTimeout;
            this.resources.Add(this.incomingCallsSubscription);

            // Parser call states are translated once here, and every subscriber of
            // CallStateChanges, including each call object, sees the mapped values.
            parser.CallStateChanges
                  .Select(
                      delegate (PhoneCallState state)
                      {
                          log.Debug($"Changing call state to {state}.");
                          switch (state)
                          {
                              case PhoneCallState.Connecting: return CallState.Ringing;
                              case PhoneCallState.Confirmed: return CallState.Active;
                              case PhoneCallState.Disconnected: return CallState.Ended;
                              // An unknown value throws inside Select, which Rx delivers as
                              // OnError to callStateSubject, ending that stream for all its
                              // subscribers.
                              default: throw new ArgumentOutOfRangeException(nameof(state), state, null);
                          }
                      })
                  .Subscribe(this.callStateSubject);

            input.ListPorts();
        }

        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField", Justification = "the field is just being disposed")]
        public override void Dispose()
        {
            // The lock and the Disposed guard make repeated or concurrent calls dispose only once.
            // A Connect or Disconnect waiting outside the lock then sees Disposed and returns
            // without throwing.
            lock (this.syncObj)
            {
                if (this.Disposed) return;

                this.resources.Dispose();

                this.incomingCallsSubject.Dispose();

                base.Dispose();
            }
        }

        public PhoneState State
        {
            get => this.currentState;

            private set
            {
                // Assigning the current value does nothing, so only real transitions are logged.
                if (value == this.currentState) return;
                this.log.Debug($"Phone state changed from {this.currentState} to {value}");
                this.currentState = value;
            }
        }

        public IObservable<CallState> CallStateChanges => this.callStateSubject;

        /// <summary>
        /// Each read wraps the same subject anew. A Subject keeps no history, so calls published
        /// before a subscriber attaches are not replayed to it.
        /// </summary>
        public IObservable<IIncomingPhoneCall> IncomingCalls => this.incomingCallsSubject
                                                                    .CatchToLog(this.log)
                                                                    .RemotableForever();

        public IObservable<bool> MicrophoneMutedChanged => this.microphoneStateSubject.RemotableForever();

        public void Connect()
        {
            Task<PhoneConnectionState> connectionStateTask;

            lock (this.syncObj)
            {
                // Moving to Connecting inside the lock makes a second concurrent Connect fail
                // CheckState instead of starting another wait.
                this.CheckState(PhoneState.Disconnected);
                this.State = PhoneState.Connecting;

                this.log.Debug("Connecting to server...");
                // SkipWhile drops every state until the first Running or Closing, so the task
                // completes with whichever of the two comes first. The subscription exists before
                // the lock is released.
                connectionStateTask = this.parser.StateChanges
                                          .SkipWhile(state => state.NotIn(PhoneConnectionState.Running, PhoneConnectionState.Closing))
                                          .FirstAsync()
                                          .ToTask();
            }

            this.log.Debug("Waiting connection...");
            // The wait happens outside the lock so Dispose is not blocked. Wait returns false on
            // timeout, and throws AggregateException if the stream errors or completes before a
            // matching state.
            var timedOut = !connectionStateTask.Wait(this.connectionTimeout);

            lock (this.syncObj)
            {
                // Disposal during the wait ends Connect silently.
                if (this.Disposed) return;

                // Re-validates after the unlocked wait; if something else changed the state
                // meanwhile, InvalidOperationException is thrown.
                this.CheckState(PhoneState.Connecting);

                // On timeout the phone returns to Disconnected, so Connect can be called again.
                if (timedOut)
                {
                    this.log.Debug("Connection timed out.");
                    this.State = PhoneState.Disconnected;
                    throw new TimeoutException("Connection timed out.");
                }

                switch (connectionStateTask.Result)
                {
                    // Closing seen first means Running was never reached. The phone returns to
                    // Disconnected before throwing, so a retry is possible.
                    case PhoneConnectionState.Initializing:
                    case PhoneConnectionState.Closing:
                        this.State = PhoneState.Disconnected;
                        this.log.Warn($"Connection failed with status: {connectionStateTask.Result}");
                        throw new ConnectionException("Connection failed", false);

                    case PhoneConnectionState.Running:
                        this.State = PhoneState.Connected;
                        // Incoming calls are subscribed only after Running is seen, so no call is
                        // offered before the phone is connected.
                        this.SubscribeOnIncomingCalls();
                        this.log.Debug("Connected to server.");
                        break;

                    default:
                        throw new NotSupportedException($"Phone line state {connectionStateTask.Result} isn't supported as connection result");
                }
            }
        }

        private void SubscribeOnIncomingCalls()
        {
            this.log.Debug("Subscription to incoming calls");
            // Setting SerialDisposable.Disposable disposes any earlier subscription, so repeated
            // connects never leave two subscriptions feeding the subject.
            this.incomingCallsSubscription.Disposable = this.parser.IncomingCallChanges
                .Do(call =>
                {
                    this.log.Debug($"Received incoming call from {call.Name ?? "unknown"} ({call.Number}).");
                    // The ringtone starts as each call arrives. StopRingtone is handed to the call
                    // object, which invokes it when the call becomes active, ends or is disposed.
                    this.processOutputWriter.PlayRingtone();
                })
                .Select(call => new IncomingPhoneCall(this, call.Number, this.processOutputWriter.StopRingtone))
                .Where(call => call != null)
                .Subscribe(this.incomingCallsSubject);
        }

        public void Disconnect(TimeSpan timeout)
        {
            Task<PhoneConnectionState> connectionStateTask;
            lock (this.syncObj)
            {
                this.CheckState(PhoneState.Connected);
                this.State = PhoneState.Disconnecting;

                this.log.Debug("Disconnecting from server...");
                // The wait completes at the first state that is neither Initializing nor Running.
                connectionStateTask = this.parser.StateChanges
                                              .SkipWhile(state => state.In(PhoneConnectionState.Initializing, PhoneConnectionState.Running))
                                              .FirstAsync()
                                              .ToTask();

                // Quit is written only after the subscription exists, so a state change it causes
                // cannot arrive before this wait is listening.
                this.processOutputWriter.Quit();
            }

            this.log.Debug("Waiting disconnection...");
            var timedOut = !connectionStateTask.Wait(timeout);

            lock (this.syncObj)
            {
                if (this.Disposed) return;

                // On timeout the phone goes back to Connected, so Disconnect can be retried. This
                // branch runs before CheckState.
                if (timedOut)
                {
                    this.State = PhoneState.Connected;
                    this.log.Debug("Disconnection timed out.");
                    throw new TimeoutException("Disconnection timed out.");
                }

                this.CheckState(PhoneState.Disconnecting);
                switch (connectionStateTask.Result)
                {
                    case PhoneConnectionState.Running:
                        this.State = PhoneState.Connected;
                        this.log.Warn("Disconnection failed.");
                        throw new ConnectionException("Disconnection failed", false);

                    case PhoneConnectionState.Initializing:
                    // Initializing or Closing after Quit counts as a completed disconnection.
                    case PhoneConnectionState.Closing:
                        this.State = PhoneState.Disconnected;
                        this.log.Debug("Disconnected");
                        break;

                    default:
                        throw new NotSupportedException($"Phone line state {connectionStateTask.Result} isn't supported as disconnection result");
                }
            }
        }

        public IOutcomingPhoneCall Call(string number)
        {
            if (number == null) throw new ArgumentNullException(nameof(number));

            lock (this.syncObj)
            {
                this.CheckState(PhoneState.Connected);
                this.State = PhoneState.Calling;

                // The call object is created before MakeCall, so its constructor is already
                // subscribed to CallStateChanges when the process reports the first state.
                var call = new OutcomingPhoneCall(this, number);

                this.processOutputWriter.MakeCall(number, this.address);

                // InCall is set as soon as the command is written, not when the remote side
                // answers.
                this.State = PhoneState.InCall;
                return call;
            }
        }

        public void HangUp()
        {
            lock (this.syncObj)
            {
                // HangUp and AcceptCall do no CheckState: they write their command and set
                // Connected or InCall whatever the current state is.
                this.processOutputWriter.HangUpCall();
                this.State = PhoneState.Connected;
            }
        }

        public void AcceptCall()
        {
            lock (this.syncObj)
            {
                this.processOutputWriter.AnswerCall();
                this.State = PhoneState.InCall;
            }
        }

        /// <summary>
        /// Not locked. The value is pushed to MicrophoneMutedChanged after the command is written,
        /// even when it equals the previous value.
        /// </summary>
        public void EnsureMicrophoneMuted(bool muted)
        {
            this.processOutputWriter.MakeMicrophoneMuted(muted);
            this.microphoneStateSubject.OnNext(muted);
        }

        /// <summary>
        /// Disposal is checked first, so a disposed phone throws ObjectDisposedException even when
        /// the state matches. For example, Call while Connecting throws "Expected states:
        /// Connected, actual state: Connecting".
        /// </summary>
        private void CheckState(params PhoneState[] expectedStates)
        {
            if (this.Disposed) throw new ObjectDisposedException(this.GetType().Name);
            if (this.State.NotIn(expectedStates)) throw new InvalidOperationException($"Expected states: {expectedStates.Join(", ", state => state.ToString())}, actual state: {this.State}");
        }
    }
}
