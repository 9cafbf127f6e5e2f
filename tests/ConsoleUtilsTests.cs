/*
 * Turns off parallel runs for the whole test assembly, so test classes run one at a time. The file
 * tests HostSetup.TryParse on the host's command line and Logger's daily rolling of softphone.log.
 * It also holds NewDirectory, which the other test classes use for scratch folders.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Softphone.Host.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    using Brarovo.Softphone.Host.ConsoleUtils;

    using Xunit;

    public sealed class ConsoleUtilsTests
    {
        [Fact]
        public void TryParse_TakesTheOptions_AndGivesNullForHelpOrWrongArguments()
        {
            var setup = HostSetup.TryParse(new[] { "-l", "logs", "-p", "42", "-r", "rings" });

            // -l, -p and -r fill LogPath, ParentProcessId and RingtoneDirPath, and -p is parsed to
            // an int.
            Assert.Equal(("logs", 42, "rings"), (setup.LogPath, setup.ParentProcessId, setup.RingtoneDirPath));
            // --help, a pid that is not a number, and an argument that belongs to no option each
            // give null rather than throwing.
            Assert.Null(HostSetup.TryParse(new[] { "--help" }));
            Assert.Null(HostSetup.TryParse(new[] { "-p", "abc" }));
            Assert.Null(HostSetup.TryParse(new[] { "-p", "42", "stray" }));
        }

        [Fact]
        public void Logger_WritesSoftphoneLog_ZipsTheRolledFile_AndDeletesOldZips()
        {
            var dir = NewDirectory();
            var logFile = Path.Combine(dir, "softphone.log");
            File.WriteAllText(logFile, "yesterday");
            // Makes the current log look a day old, so opening the Logger rolls it into a file
            // with yesterday's date.
            File.SetLastWriteTime(logFile, DateTime.Now.AddDays(-1));
            var oldZip = logFile + ".2000-01-01.zip";
            File.WriteAllText(oldZip, string.Empty);
            // A zip 91 days old is expected to be deleted when the Logger starts.
            File.SetLastWriteTime(oldZip, DateTime.Now.AddDays(-91));

            using (var logger = new Logger(dir))
                logger.Log.Info("today");

            Assert.Contains("today", File.ReadAllText(logFile));
            Assert.DoesNotContain("yesterday", File.ReadAllText(logFile));
            var files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(name => name);
            var rolled = $"softphone.log.{DateTime.Now.AddDays(-1):yyyy-MM-dd}";
            // Only the new log and the zipped rolled file may remain: the old zip and the unzipped
            // rolled file are both expected to be gone.
            Assert.Equal(new[] { "softphone.log", rolled + ".zip" }, files);
            using (var zip = ZipFile.OpenRead(Path.Combine(dir, rolled + ".zip")))
            using (var reader = new StreamReader(zip.GetEntry(rolled).Open()))
                Assert.Equal("yesterday", reader.ReadToEnd());
        }

        internal static string NewDirectory()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call makes a fresh
            // folder; the tests do not delete these folders.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
