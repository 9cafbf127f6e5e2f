/*
 * Log appender that rolls by date. Whenever log4net opens a file, it packs each rolled sibling
 * into its own zip and deletes zips past the configured age.
 */
using System;
using System.IO;
using System.IO.Compression;
using log4net.Appender;

namespace Brarovo.Softphone.Host.ConsoleUtils
{
	/// <summary>
	/// Rolls the log daily, packs each rolled file into a .zip beside it and deletes old .zip files.
	/// </summary>
	internal sealed class ZippedRollingFileAppender : RollingFileAppender
	{
		/// <summary>
		/// The lock is static, so all instances that use locking share one lock around archiving.
		/// </summary>
		private static readonly object ArchiveLock = new object();
		private readonly bool useLocking;
		private readonly int logFileAgeDays;

		public ZippedRollingFileAppender(bool useLocking, int logFileAgeDays)
		{
			this.useLocking = useLocking;
			this.logFileAgeDays = logFileAgeDays;
			RollingStyle = RollingMode.Date;
		}

		protected override void OpenFile(string fileName, bool append)
		{
			base.OpenFile(fileName, append);
			if (!useLocking)
			{
				Archive(fileName);
				return;
			}
			lock (ArchiveLock)
				Archive(fileName);
		}

		private void Archive(string fileName)
		{
			var dir = Path.GetDirectoryName(fileName);
			foreach (var rolled in Directory.GetFiles(dir, Path.GetFileName(fileName) + ".*"))
			{
				if (rolled.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
				{
					// Zips are kept by last write time; with 7, a zip written 8 days ago is
					// deleted.
					if (System.IO.File.GetLastWriteTime(rolled) < DateTime.Now.AddDays(-logFileAgeDays))
						System.IO.File.Delete(rolled);
					continue;
				}
				if (rolled == fileName)
					continue;
				// Create mode throws if the zip already exists; the rolled file is deleted only
				// after its zip is written.
				using (var zip = ZipFile.Open(rolled + ".zip", ZipArchiveMode.Create))
					zip.CreateEntryFromFile(rolled, Path.GetFileName(rolled));
				System.IO.File.Delete(rolled);
			}
		}
	}
}
