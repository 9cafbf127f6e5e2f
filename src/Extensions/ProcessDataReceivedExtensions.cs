/*
 * Exposes a Process's standard output and standard error line events as observables of their event
 * args. Each subscription attaches its own handler and detaches it when disposed. As with the
 * events themselves, lines arrive only after the process's asynchronous reads have been started.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;

namespace Brarovo.Softphone.Host.Extensions
{
	internal static class ProcessDataReceivedExtensions
	{
		public static IObservable<DataReceivedEventArgs> OutputDataObservable(this Process process)
		{
			// The conversion lambda turns the handler Rx supplies, which takes only the args, into
			// the two-argument delegate that the event expects.
			return Observable.FromEvent<DataReceivedEventHandler, DataReceivedEventArgs>
				(handler => new DataReceivedEventHandler((_, args) => handler(args)),
					handler => process.OutputDataReceived += handler,
					handler => process.OutputDataReceived -= handler);
		}

		public static IObservable<DataReceivedEventArgs> ErrorDataObservable(this Process process)
		{
			return Observable.FromEvent<DataReceivedEventHandler, DataReceivedEventArgs>
				(handler => new DataReceivedEventHandler((_, args) => handler(args)),
					handler => process.ErrorDataReceived += handler,
					handler => process.ErrorDataReceived -= handler);
		}
	}
}
