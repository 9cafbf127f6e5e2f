/*
 * Starts the real Brarovo.Softphone.Host.exe and plays the application towards it. The test serves
 * IPhoneHostingService on an IPC channel named after its own pid, then passes that pid to the host
 * with -p. Once the host calls Connect, the test creates and connects a phone through the returned
 * IPhoneHost. It then checks the permissions of the host's channel socket, and that Shutdown makes
 * the host exit. The other tests cover a parent pid with no process and --help.
 */
namespace Brarovo.Softphone.Host.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Runtime.Remoting;
    using System.Threading.Tasks;

    using Brarovo.Framework.Common;
    using Brarovo.Softphone.Shared;
    using Brarovo.Softphone.Shared.Hosting;

    using Xunit;

    /// <summary>
    /// Program.Main's jobs: the real host process, started by the test, which serves IPhoneHostingService as the application does.
    /// </summary>
    public sealed class ProgramTests
    {
        private readonly string logDir = ConsoleUtilsTests.NewDirectory();

        [Fact]
        public async Task Main_ConnectsToTheApplication_RunsThePhone_AndEndsOnShutdown()
        {
            var pid = Process.GetCurrentProcess().Id;
            var service = new HostingService();
            // For pid 1234 the channel is IPhoneHostingService_1234; the host is expected to find
            // the channel from the -p value alone.
            RemotingHelper.CreateAndRegisterIpcChannel(RemotingHelper.GetChannelName(nameof(IPhoneHostingService), pid), false);
            // The object URI carries the version of the assembly that declares IPhoneHost, so the
            // host must ask for the same version string.
            RemotingServices.Marshal(service, $"v{typeof(IPhoneHost).Assembly.GetName().Version}/HostingService");

            using (var process = this.StartHost($"-p {pid}"))
            {
                // Awaiting the timed observable throws TimeoutException if the host does not
                // connect within ten seconds.
                var host = await service.Host.Task.ToObservable().Timeout(PhoneHostTests.Timeout);
                var phone = host.Create(PhoneHostTests.NewSettings());
                phone.Connect();
                Assert.Equal(PhoneState.Connected, phone.State);

                // Only this user may connect to the host's channel.
                var socket = Path.Combine(Path.GetTempPath(), RemotingHelper.GetChannelName("Brarovo.Softphone.Host", process.Id));
                // stat -c %a prints the octal permission bits; CreateAndRegisterIpcChannel sets
                // 600 on Unix, so this check needs a Unix stat.
                using (var stat = Process.Start(new ProcessStartInfo("stat", $"-c %a \"{socket}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                    Assert.Equal("600", stat.StandardOutput.ReadToEnd().Trim());

                host.Shutdown();
                Assert.True(process.WaitForExit(10000));
                // Shutdown must end the process on its own within ten seconds with exit code 0.
                Assert.Equal(0, process.ExitCode);
            }

            // The host writes a version banner to softphone.log in the folder given by -l.
            Assert.Contains("Brarovo.Softphone.Host ver. ", File.ReadAllText(Path.Combine(this.logDir, "softphone.log")));
        }

        [Fact]
        public void Main_Ends_WhenTheApplicationIsGone()
        {
            // No process has pid int.MaxValue, so the host is expected to log that and exit.
            using (var process = this.StartHost($"-p {int.MaxValue}"))
                Assert.True(process.WaitForExit(10000));

            Assert.Contains($"Cannot find parent process with pid {int.MaxValue}", File.ReadAllText(Path.Combine(this.logDir, "softphone.log")));
        }

        [Fact]
        public void Main_PrintsTheOptions_OnHelp()
        {
            using (var process = this.StartHost("--help"))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // redirected pipe.
                Assert.Contains("-p, --pid=id", process.StandardOutput.ReadToEnd());
                Assert.True(process.WaitForExit(10000));
            }
        }

        private Process StartHost(string arguments)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brarovo.Softphone.Host.exe");
            // Output is redirected for every start so the --help test can read it; -r reuses the
            // log folder.
            return Process.Start(new ProcessStartInfo(path, $"-l \"{this.logDir}\" -r \"{this.logDir}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        private sealed class HostingService : MarshalByRefObject, IPhoneHostingService
        {
            public readonly TaskCompletionSource<IPhoneHost> Host = new TaskCompletionSource<IPhoneHost>();

            public void Connect(IPhoneHost host, int pid)
            {
                // SetResult, unlike TrySetResult, throws if the host calls Connect a second time.
                this.Host.SetResult(host);
            }
        }
    }
}
