/*
 * Turns the text a child process writes to stdout into typed events. Registration lines change the
 * connection state, call state lines emit call states, and an incoming call block spanning several
 * lines is buffered until its end marker and then parsed into a caller number and name. Stderr
 * lines are only logged, with a marker prefix. Subscriptions to both streams are made in the
 * constructor and released in Dispose along with the subjects. After that, every received line is
 * ignored.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Brarovo.Softphone.Host.Extensions;

namespace Brarovo.Softphone.Host
{
	internal enum PhoneConnectionState
	{
		Initializing,
		Running,
		Closing,
	}

	internal enum PhoneCallState
	{
		Connecting,
		Confirmed,
		Disconnected,
	}

	#region ProcessOutputParser
	internal sealed class ProcessOutputParser : IDisposable
	{
		private readonly ILog log;

		/// <summary>
		/// A BehaviorSubject, so each new subscriber at once gets the current connection state,
		/// starting with Initializing.
		/// </summary>
		private readonly BehaviorSubject<PhoneConnectionState> phoneStateSubject =
			new BehaviorSubject<PhoneConnectionState>(PhoneConnectionState.Initializing);

		private readonly Subject<IncomingCall> incomingCallSubject =
			new Subject<IncomingCall>();

		private readonly Subject<PhoneCallState> callStateSubject =
			new Subject<PhoneCallState>();

		private readonly CompositeDisposable resources =
			new CompositeDisposable();

		private readonly StringBuilder stringBuffer =
			new StringBuilder();

		internal ProcessOutputParser(Process process, ILog log)
		{
			resources.Add
			(
				process.OutputDataObservable()
					.Subscribe(e => OnDataReceived(e.Data))
			);
			resources.Add
			(
				process.ErrorDataObservable()
					.Subscribe(e => OnErrorReceived(e.Data))
			);

			this.log = log;
			StateChanges = phoneStateSubject;
			IncomingCallChanges = incomingCallSubject;
			CallStateChanges = callStateSubject;
		}

		public bool Disposed { get; private set; }
		public IObservable<PhoneConnectionState> StateChanges { get; }
		public IObservable<IncomingCall> IncomingCallChanges { get; }
		public IObservable<PhoneCallState> CallStateChanges { get; }

		#region Process handlers
		private void OnErrorReceived(string error)
		{
			if (Disposed)
				return;
			if (string.IsNullOrWhiteSpace(error))
				return;

			log.Error("!!!" + error);
		}

		private void OnDataReceived(string data)
		{
			if (Disposed)
				return;
			if (string.IsNullOrWhiteSpace(data))
				return;
			// While a stop condition is set, every line goes into the buffer. The line that holds
			// the stop string is buffered too, and then the handler gets the whole block, the
			// block is logged, and the buffer and condition are reset.
			if (stopCondition.HasValue)
			{
				// multiline string
				stringBuffer.AppendLine(data);
				if (!data.Contains(stopCondition.Value.stopString))
					return;
				stopCondition.Value.stopAction(stringBuffer);
				log.Debug(stringBuffer);
				stopCondition = null;
				stringBuffer.Clear();
			}
			else
			{
				if (data.Contains("Incoming call for account"))
				{
					// multiline start
					stopCondition = ("Press a to answer", ProcessIncomingCall);
					log.Debug(data);
				}
				else if (Regex.IsMatch(data, @"Call \d+ state changed to CONNECTING"))
				{
					// one line
					callStateSubject.OnNext(PhoneCallState.Connecting);
					log.Debug(data);
				}
				else if (Regex.IsMatch(data, @"Call \d+ state changed to CONFIRMED"))
				{
					// one line
					callStateSubject.OnNext(PhoneCallState.Confirmed);
					log.Debug(data);
				}
				else if (Regex.IsMatch(data, @"Call \d+ is DISCONNECTED"))
				{
					// one line
					callStateSubject.OnNext(PhoneCallState.Disconnected);
					log.Debug(data);
				}
				else if (data.Contains("unregistration success"))
				{
					// This check has to come before the plain registration success check, because
					// an unregistration line also contains the text registration success.
					phoneStateSubject.OnNext(PhoneConnectionState.Closing);
					log.Debug(data);
				}
				else if (data.Contains("registration success"))
				{
					phoneStateSubject.OnNext(PhoneConnectionState.Running);
					log.Debug(data);
				}
				else
					log.Debug(data);
			}
		}

		/// <summary>
		/// Set while an incoming call block is being collected: it holds the text that ends the
		/// block and the handler that receives the buffered lines.
		/// </summary>
		private (string stopString, Action<StringBuilder> stopAction)? stopCondition;

		private void ProcessIncomingCall(StringBuilder stringBuilder)
		{
			var text = stringBuilder.ToString();
			// Example: From: "Desk" <sip:+12345@host> yields name Desk and number +12345. Without
			// the quoted part, the name group captures nothing and the name stays empty.
			const string pattern = @"From:\s*?(""(?'name'.+)"")?\s*?\<sip\:(?'number'\+?\d+)@.+\>";
			var regEx = new Regex(pattern);
			var match = regEx.Match(text);
			// When no From header matches, nothing is emitted and the collected block is only
			// logged by the caller.
			if (!match.Success)
			{
				log.Debug("Cant find incoming call arguments");
				return;
			}

			var nameGroup = match.Groups["name"];
			var callerName = "";
			if (nameGroup.Captures.Count > 0) callerName = nameGroup.Value;
			var callerNumber = match.Groups["number"].Value;
			var call = new IncomingCall(callerNumber, callerName);

			incomingCallSubject.OnNext(call);
		}
		#endregion
		#region Disposable
		public void Dispose()
		{
			// Repeated calls return at once after the first one has finished.
			if (Disposed)
				return;

			phoneStateSubject?.Dispose();
			incomingCallSubject?.Dispose();
			callStateSubject?.Dispose();
			resources?.Dispose();

			Disposed = true;
		}
		#endregion
	}
	#endregion
}
