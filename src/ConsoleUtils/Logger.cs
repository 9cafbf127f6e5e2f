/*
 * Sets up log4net once, when constructed, with one zipped rolling file appender that writes
 * softphone.log in the given directory under an exclusive lock, and exposes the resulting logger
 * as Log. Disposing shuts down all of log4net, so the instance must outlive every use of Log.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Brarovo.Softphone.Host.ConsoleUtils
{
	/// <summary>Logging factory.</summary>
	internal sealed class Logger : IDisposable
	{
		/// <summary>
		/// Passed to the appender as its log file age limit, in days.
		/// </summary>
		private const int LogFileAgeDays = 90;
		private const string ConversionPattern = @"[%date{yyyy-MM-dd HH:mm:ss,fff}] %5p [%2t] - %m%n";
		private const string HostLogFileName = "softphone.log";

		public Logger(string logFilePath)
		{
			if (logFilePath == null)
				throw new ArgumentNullException(nameof(logFilePath));

			// https://logging.apache.org/log4net/release/manual/configuration.html
			var appender = new ZippedRollingFileAppender(useLocking: true, logFileAgeDays: LogFileAgeDays)
			{
				File = Path.Combine(logFilePath, HostLogFileName),
				Layout = new PatternLayout(ConversionPattern),
				LockingModel = new FileAppender.ExclusiveLock(),
			};
			BasicConfigurator.Configure(appender);

			appender.ActivateOptions();
			Log = LogManager.GetLogger(string.Empty);
		}

		public void Dispose()
		{
			LogManager.Shutdown();
		}

		public ILog Log { get; }
	}
}
