/*
 * Sends menu commands to the child process's standard input. Each public method builds the text of
 * one command, with any follow-up answers on their own lines, and passes it to one locked method
 * that logs it with a marker and writes it. When the text reaches the process depends on the flush
 * behaviour of the StreamWriter that was passed in.
 */
using System.IO;
using Brarovo.Softphone.Shared;
using log4net;
using System;

namespace Brarovo.Softphone.Host
{
	#region ProcessOutputWriter
	internal sealed class ProcessOutputWriter
	{
		private readonly StreamWriter streamWriter;
		private readonly ILog log;
		private readonly TransportProtocol transportProtocol;
		private readonly object syncObject = new object();

		internal ProcessOutputWriter(StreamWriter streamWriter, ILog log,
			TransportProtocol transportProtocol)
		{
			this.streamWriter = streamWriter;
			this.log = log;
			this.transportProtocol = transportProtocol;
		}

		public void MakeCall(string number, string address)
		{
			// Example: number 100, address host and TCP give the lines m,
			// sip:100@host;transport=tcp and URL. With any other protocol the transport suffix is
			// left out.
			var command = "m"
					+ Environment.NewLine
					+ "sip:" + number + "@" + address
					+ (transportProtocol == TransportProtocol.Tcp ? ";transport=tcp" : "")
					+ Environment.NewLine
					+ "URL"
					+ Environment.NewLine;
			WriteCommand(command);
		}

		public void Quit()
		{
			var command = "q" + Environment.NewLine;
			WriteCommand(command);
		}

		public void HangUpCall()
		{
			var command = "h" + Environment.NewLine;
			WriteCommand(command);
		}

		public void AnswerCall()
		{
			// 200 - ok
			var command = "a" + Environment.NewLine + "200" + Environment.NewLine;
			WriteCommand(command);
		}

		public void PlayRingtone()
		{
			var command = "cc 1 0" + Environment.NewLine;
			WriteCommand(command);
		}

		public void StopRingtone()
		{
			var command = "cd 1 0" + Environment.NewLine;
			WriteCommand(command);
		}

		public void ListPorts()
		{
			var command = "cl" + Environment.NewLine;
			WriteCommand(command);
		}

		public void MakeMicrophoneMuted(bool muted)
		{
			// Muted sends 0 and unmuted sends 1 as the value entered after V. An empty line then
			// follows.
			var value = muted ? "0" : "1";
			var command = "V" + Environment.NewLine + value + Environment.NewLine + Environment.NewLine;
			WriteCommand(command);
		}

		#region Internal
		private void WriteCommand(string command)
		{
			// The lock keeps a command of several lines from mixing with one written at the same
			// moment by another thread.
			lock (syncObject)
			{
				log.Info("<<<" + command);
				streamWriter.Write(command);
			}
		}
		#endregion
	}
	#endregion
}
