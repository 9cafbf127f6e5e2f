using Brarovo.Front.Api.Host.ConsoleUtils;
using System;

namespace Brarovo.Softphone.Host.ConsoleUtils
{
	/// <summary>
	/// Parameters to setup SoftphoneHost process from command-line.
	/// </summary>
	internal sealed class HostSetup
	{
		/// <summary>
		/// Log path.
		/// </summary>
		public string LogPath { get; private set; }

		/// <summary>
		/// Identifier of parent process.
		/// </summary>
		public int ParentProcessId { get; private set; }

		/// <summary>
		/// Directory with ringtone.wav file.
		/// </summary>
		public string RingtoneDirPath { get; private set; }

		/// <summary>
		/// Parses <see cref="HostSetup"/> from arguments.
		/// </summary>
		public static HostSetup TryParse(string[] args)
		{
			if (args == null)
				throw new ArgumentNullException(nameof(args));

			// Options that are not passed keep their defaults: null for both paths and zero for
			// the parent process id.
			var result = new HostSetup();
			var parser = new CommandLineParser
			{
				{ "l|log=", "{path} to the log dir", log => result.LogPath = log },
				{ "p|pid=", "parent process {id}", (int pid) => result.ParentProcessId = pid },
				{ "r|rng=", "ringtone file directory", ringtone => result.RingtoneDirPath = ringtone },
			};
			try
			{
				// A false result from Parse means no usable setup, so null is returned and Main
				// exits before any logging starts.
				if (!parser.Parse(args))
					return null;
			}
			catch (CommandLineException ex)
			{
				// Parse errors are printed rather than rethrown, because the log directory is not
				// known yet.
				Console.WriteLine(ex.Message);
				Console.WriteLine("Try '--help' for more information.");
				return null;
			}
			return result;
		}
	}
}
