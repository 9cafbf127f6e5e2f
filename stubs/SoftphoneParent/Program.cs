// Stand-in for the softphone application, the maker's program that can't be had here: just its part with the
// host. It serves IPhoneHostingService on its IPC channel, starts Brarovo.Softphone.Host.exe from beside it,
// creates the phone when the host connects, and runs the phone from typed commands.
// Usage: SoftphoneParent.exe [SERVER [PORT [LOGIN [PASSWORD [MIN_LOCAL_PORT [MAX_LOCAL_PORT]]]]]]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using Brarovo.Framework.Common;
using Brarovo.Softphone.Shared;
using Brarovo.Softphone.Shared.Hosting;

namespace SoftphoneParent
{
	internal sealed class HostingService : MarshalByRefObject, IPhoneHostingService
	{
		public readonly TaskCompletionSource<IPhoneHost> Host = new TaskCompletionSource<IPhoneHost>();

		public override object InitializeLifetimeService() => null;

		public void Connect(IPhoneHost host, int pid)
		{
			Console.WriteLine($"Host {pid} connected.");
			Host.TrySetResult(host);
		}
	}

	internal static class Program
	{
		public static void Main(string[] args)
		{
			var pid = Process.GetCurrentProcess().Id;
			var service = new HostingService();
			RemotingHelper.CreateAndRegisterIpcChannel(RemotingHelper.GetChannelName(nameof(IPhoneHostingService), pid), false);
			RemotingServices.Marshal(service, $"v{typeof(IPhoneHost).Assembly.GetName().Version}/HostingService");

			var dir = AppDomain.CurrentDomain.BaseDirectory;
			var logDir = Directory.CreateDirectory(Path.Combine(dir, "logs")).FullName;
			var ringtoneDir = Directory.CreateDirectory(Path.Combine(dir, "ringtones")).FullName;
			Console.WriteLine($"Starting the host; its log: {Path.Combine(logDir, "softphone.log")}");
			Process.Start(Path.Combine(dir, "Brarovo.Softphone.Host.exe"), $"-l \"{logDir}\" -p {pid} -r \"{ringtoneDir}\"");
			var host = service.Host.Task.Result;

			var phone = host.Create(new PhoneSettings
			{
				ServerAddress = args.ElementAtOrDefault(0) ?? "127.0.0.1",
				Port = int.Parse(args.ElementAtOrDefault(1) ?? "5060"),
				Login = args.ElementAtOrDefault(2) ?? "alice",
				Password = args.ElementAtOrDefault(3) ?? "secret",
				MinPort = int.Parse(args.ElementAtOrDefault(4) ?? "25060"),
				MaxPort = int.Parse(args.ElementAtOrDefault(5) ?? "25099"),
				ConnectionTimeout = TimeSpan.FromSeconds(10),
			});
			phone.IncomingCalls.Subscribe(call => PrintStates(call, $"Incoming call from {call.UserName}"));
			phone.MicrophoneMutedChanged.Subscribe(muted => Console.WriteLine($"Microphone muted: {muted}"));
			Console.WriteLine("Commands: connect, call NUMBER, accept, hangup, mute, unmute, disconnect, exit");

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				try
				{
					switch (words.FirstOrDefault())
					{
						case "connect": phone.Connect(); break;
						case "call": PrintStates(phone.Call(words[1]), $"Calling {words[1]}"); break;
						case "accept": phone.AcceptCall(); break;
						case "hangup": phone.HangUp(); break;
						case "mute": phone.EnsureMicrophoneMuted(true); break;
						case "unmute": phone.EnsureMicrophoneMuted(false); break;
						case "disconnect": phone.Disconnect(TimeSpan.FromSeconds(10)); break;
						case "exit": host.Shutdown(); return;
						default: throw new ArgumentException($"Unknown command '{line}'.");
					}
					Console.WriteLine($"Phone: {phone.State}");
				}
				catch (Exception ex)
				{
					Console.WriteLine($"Error: {ex.Message}");
				}
			}
		}

		private static void PrintStates(IPhoneCall call, string text)
		{
			Console.WriteLine(text);
			call.StateChanges.TakeUntil(state => state == CallState.Ended).Subscribe(state => Console.WriteLine($"Call {call.UserName}: {state}"));
		}
	}
}
