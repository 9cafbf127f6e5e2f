/*
 * Entry point of a helper process started by a parent. It reads the log directory, parent pid and
 * ringtone directory from the command line, starts logging, registers its own IPC remoting
 * channel, and connects a PhoneHost to the parent's hosting service. That PhoneHost is set up to
 * launch pjsua.exe from beside the executable with all three streams redirected. The process then
 * blocks on a shutdown signal, which is set when the parent exits and is also handed to PhoneHost,
 * and disposes everything in reverse order. Bad arguments or a missing parent end the process
 * quietly, while other startup failures are logged and rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Softphone.Host.ConsoleUtils;
using Brarovo.Softphone.Host.Extensions;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Hosting;
using Brarovo.Front.Api.Host.ConsoleUtils;

namespace Brarovo.Softphone.Host
{
	internal static class Program
	{
		[MTAThread]
		public static void Main(string[] args)
		{
			ConsoleWindow.Hide();
			var config = HostSetup.TryParse(args);
			if (config == null)
				return;

			// Disposing the logger shuts log4net down only after the catch below has had a chance
			// to log a startup failure.
			using (var loggerFactory = new Logger(config.LogPath))
			{
				var log = loggerFactory.Log;
				try
				{
					var pid = Process.GetCurrentProcess().Id;
					DumpVersionInfo(pid, log);
					var parentProcess = TryGetParentProcess(config.ParentProcessId, log);
					if (parentProcess == null)
						return;
					using (parentProcess)
					using (LogUnhandledExceptions(log))
					using (CreateIpcChannel())
					{
						var shutdownSignal = new EventWaitHandle(false, EventResetMode.ManualReset);
						EventHandler closedFn = (s, e) => OnParentProcessClosed(log, shutdownSignal);
						try
						{
							// The handler is attached and events are enabled before HasExited is
							// checked, so an exit that lands between these steps still sets the
							// signal instead of being missed.
							parentProcess.Exited += closedFn;
							parentProcess.EnableRaisingEvents = true;

							if (parentProcess.HasExited)
							{
								log.Info("Parent process has already exited.");
								return;
							}

							var startInfo = new ProcessStartInfo(GetPjsuaExecutablePath())
							{
								CreateNoWindow = true,
								UseShellExecute = false,
								RedirectStandardInput = true,
								RedirectStandardOutput = true,
								RedirectStandardError = true
							};
							// The URI is built from the parent's pid, so the parent must already
							// expose its hosting service on the channel named for that pid.
							var proxy = GetRemoteObjectProxy<IPhoneHostingService>(GetServiceUri(config.ParentProcessId));
							using (var phoneHost = new PhoneHost(
								log,
								shutdownSignal,
								config.LogPath,
								config.RingtoneDirPath,
								startInfo))
							{
								log.Info("Connecting to parent process...");
								proxy.Connect(phoneHost, pid);
								log.Info("Connected to parent process");

								// Wait for shutdown signal
								shutdownSignal.WaitOne();
								log.Info("Shutdown signal received");

								// Detached here so that the parent Process holds no handler
								// pointing at the signal, which is disposed in the finally block.
								parentProcess.Exited -= closedFn;
							}
						}
						finally
						{
							shutdownSignal?.Dispose();
						}
					}
				}
				catch (Exception ex)
				{
					log.Error("Initialization failed", ex);
					throw;
				}
			}
		}

		private static void DumpVersionInfo(int pid, ILog log)
		{
			var ver = Assembly.GetExecutingAssembly().GetName();
			log.Info("================================================================================");
			log.InfoFormat("{0} ver. {1} pid={2}", ver.Name, ver.Version, pid);
			log.Info("================================================================================");
		}

		private static IDisposable LogUnhandledExceptions(ILog log)
		{
			UnhandledExceptionEventHandler unhandledExceptionHandler =
				(sender, e) => log.Error("UnhandledException in host domain:", (Exception) e.ExceptionObject);

			AppDomain.CurrentDomain.UnhandledException += unhandledExceptionHandler;
			return Disposable.Create(() =>
			{
				// Меняем на пустой обработчик, чтобы остались свои обработчики.
				AppDomain.CurrentDomain.UnhandledException -= unhandledExceptionHandler;
				AppDomain.CurrentDomain.UnhandledException += (_, e) => { };
			});
		}

		private static IDisposable CreateIpcChannel()
		{
			var myName = typeof(Program).Assembly.GetName().Name;
			var pid = Process.GetCurrentProcess().Id;
			// The channel name comes from this assembly's name and the current pid, and the
			// returned object unregisters the channel when disposed.
			var channelName = RemotingHelper.GetChannelName(myName, pid);
			var channel = RemotingHelper.CreateAndRegisterIpcChannel(channelName, false);
			return Disposable.Create(() => ChannelServices.UnregisterChannel(channel));
		}

		private static T GetRemoteObjectProxy<T>(string url)
		{
			return (T)RemotingServices.Connect(typeof(T), url);
		}

		private static string GetServiceUri(int pid)
		{
			var version = typeof(IPhoneHost).Assembly.GetName().Version;
			var objectUri = $"v{version}/HostingService";
			var channelName = RemotingHelper.GetChannelName(nameof(IPhoneHostingService), pid);
			return new UriBuilder("ipc", channelName, -1, objectUri).ToString();
		}

		private static Process TryGetParentProcess(int pid, ILog log)
		{
			try
			{
				// A pid with no running process raises ArgumentException. That and
				// InvalidOperationException are logged and turned into null, so Main returns
				// without rethrowing.
				return Process.GetProcessById(pid);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
			{
				log.Warn($"Cannot find parent process with pid {pid}: {ex.Message}");
				return null;
			}
		}

		private static void OnParentProcessClosed(ILog log, EventWaitHandle shutdownSignal)
		{
			log.Info("Parent process exited.");
			shutdownSignal.Set();
		}

		private static string GetPjsuaExecutablePath()
		{
			// Resolved from the entry assembly's location, so pjsua.exe has to sit in the same
			// directory as the host executable.
			var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			return Path.Combine(dir, "pjsua.exe");
		}
	}
}
