using System;
using Mono.Options;

namespace Brarovo.Front.Api.Host.ConsoleUtils
{
	/// <summary>
	/// Command-line options with --help.
	/// </summary>
	internal sealed class CommandLineParser : OptionSet
	{
		private bool help;

		public CommandLineParser()
		{
			Add("h|help", "show this message and exit", h => help = h != null);
		}

		/// <summary>
		/// Parses <paramref name="args"/>; prints the options and returns false on --help.
		/// </summary>
		/// <exception cref="CommandLineException">A value or an argument is wrong.</exception>
		public bool Parse(string[] args)
		{
			try
			{
				var unknown = base.Parse(args);
				if (unknown.Count > 0)
					throw new CommandLineException($"Unknown argument '{unknown[0]}'.");
			}
			catch (OptionException ex)
			{
				throw new CommandLineException(ex.Message);
			}
			if (!help)
				return true;
			WriteOptionDescriptions(Console.Out);
			return false;
		}
	}

	/// <summary>
	/// Wrong command line.
	/// </summary>
	internal sealed class CommandLineException : Exception
	{
		public CommandLineException(string message) : base(message)
		{
		}
	}
}
