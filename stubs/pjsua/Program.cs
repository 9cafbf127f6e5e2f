// Stand-in for pjsua.exe, PJSIP's console SIP user agent, which can't be had here. It has no SIP
// stack: it speaks just the part of pjsua's console that the Softphone Host writes and reads. It
// registers at once, takes a SIP INVITE datagram on UDP --local-port (loopback) as an incoming call,
// and a call it makes is answered about a second later.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Pjsua
{
	internal static class Program
	{
		private static readonly object SyncObj = new object();
		private static int currentCall = -1;
		private static int nextCall;

		public static void Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "--config-file")
				args = File.ReadAllText(args[1]).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
					.Select(arg => arg.Trim('"')).ToArray();
			var id = args[Array.IndexOf(args, "--id") + 1];
			var port = int.Parse(args[Array.IndexOf(args, "--local-port") + 1]);
			var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
			Print($"pjsua_acc.c  {id}: registration success, status=200 (OK)");
			new Thread(() => Listen(udp)) { IsBackground = true }.Start();

			string line;
			for (var first = true; (line = Console.ReadLine()) != null; first = false)
			{
				if (first)
					line = line.TrimStart('\uFEFF');
				switch (line.Split(' ')[0])
				{
					case "m":
						Console.ReadLine();
						int call;
						lock (SyncObj)
							call = currentCall = nextCall++;
						Print($"Call {call} state changed to CALLING");
						new Thread(() => { Thread.Sleep(1000); Answer(call); }) { IsBackground = true }.Start();
						break;
					case "a":
						Console.ReadLine();
						Answer(currentCall);
						break;
					case "h":
						lock (SyncObj)
						{
							if (currentCall >= 0)
								Print($"Call {currentCall} is DISCONNECTED [reason=200 (Normal call clearing)]");
							currentCall = -1;
						}
						break;
					case "q":
						Print($"pjsua_acc.c  {id}: unregistration success");
						return;
					case "V":
						Console.ReadLine();
						Console.ReadLine();
						Print("Volume adjusted");
						break;
					case "cc":
					case "cd":
					case "cl":
						Print($"Conference command '{line}' done");
						break;
				}
			}
		}

		private static void Listen(UdpClient udp)
		{
			var sender = new IPEndPoint(IPAddress.Any, 0);
			var invite = false;
			while (true)
			{
				// A shell may send each line of the request as a datagram of its own.
				foreach (var line in Encoding.UTF8.GetString(udp.Receive(ref sender)).Split('\r', '\n'))
				{
					if (line.StartsWith("INVITE "))
						invite = true;
					else if (invite && line.StartsWith("From:"))
						lock (SyncObj)
						{
							invite = false;
							currentCall = nextCall++;
							Print($"Incoming call for account 0!{Environment.NewLine}{line}{Environment.NewLine}Press a to answer or h to reject call");
						}
				}
			}
		}

		private static void Answer(int call)
		{
			lock (SyncObj)
			{
				if (call < 0 || call != currentCall)
					return;
				Print($"Call {call} state changed to CONNECTING{Environment.NewLine}Call {call} state changed to CONFIRMED");
			}
		}

		private static void Print(string text)
		{
			lock (SyncObj)
				Console.WriteLine(text);
		}
	}
}
