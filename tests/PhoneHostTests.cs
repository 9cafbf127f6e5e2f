/*
 * Drives a real PhoneHost over the pjsua.exe stub, started with its standard streams redirected.
 * xUnit builds a new instance for each test, so each test gets its own host, settings and log
 * repository, and Dispose shuts that host down. A MemoryAppender captures the host's log, and
 * tests assert on lines from it, such as the commands written to pjsua with a <<< prefix.
 * NewSettings picks one free loopback UDP port as both MinPort and MaxPort. SendInvite sends a
 * datagram to that port, where the stub listens, to make an incoming call.
 */
namespace Brarovo.Softphone.Host.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using log4net;
    using log4net.Appender;
    using log4net.Config;

    using Brarovo.Softphone.Shared;
    using Brarovo.Softphone.Shared.Exceptions;

    using Xunit;

    /// <summary>
    /// The phone's jobs through PhoneHost and the pjsua.exe stand-in.
    /// </summary>
    public sealed class PhoneHostTests : IDisposable
    {
        /// <summary>
        /// Bounds every wait in these tests; it is also the phone's ConnectionTimeout, and
        /// ProgramTests reuses it.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly MemoryAppender logEvents = new MemoryAppender();

        /// <summary>
        /// Manual reset, so once the host sets it, it stays set and WaitOne(0) can read it after
        /// Shutdown returns.
        /// </summary>
        private readonly EventWaitHandle shutdownSignal = new EventWaitHandle(false, EventResetMode.ManualReset);

        private readonly string ringtoneDir = ConsoleUtilsTests.NewDirectory();

        private readonly PhoneSettings settings = NewSettings();

        private readonly ILog log;

        private readonly PhoneHost host;

        public PhoneHostTests()
        {
            // A repository with a GUID name keeps each instance's log events apart from those of
            // other tests.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, this.logEvents);
            this.log = LogManager.GetLogger(repository.Name, "host");
            this.host = this.NewHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pjsua.exe"));
        }

        public void Dispose()
        {
            this.host.Shutdown();
        }

        [Fact]
        public void Create_StartsPjsuaWithTheBuiltArguments_AndWritesTheRingtone()
        {
            this.host.Create(this.settings);

            // 44 bytes is the size of a canonical PCM WAV header, so a longer file holds sample
            // data.
            Assert.True(new FileInfo(Path.Combine(this.ringtoneDir, "ringback.wav")).Length > 44);
            Assert.True(this.Logged($"started with arguments: --id \"sip:alice@127.0.0.1:{this.settings.MinPort}\" --username \"alice\" --password \"******\""));
        }

        [Fact]
        public void Create_Fails_WithoutPjsua_WithNoNatServer_OrWithNoFreePort()
        {
            // A missing pjsua.exe, Stun with no NAT server set, and the only port in the range
            // already bound must each fail Create. The settings change here touches only this
            // test's instance.
            Assert.Throws<SoftphoneException>(() => this.NewHost("missing/pjsua.exe").Create(this.settings));

            this.settings.NatTraversalMethod = NatTraversalMethod.Stun;
            Assert.Throws<ArgumentException>(() => this.host.Create(this.settings));

            this.settings.NatTraversalMethod = NatTraversalMethod.None;
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, this.settings.MinPort)))
                Assert.Throws<SoftphoneException>(() => this.host.Create(this.settings));
        }

        [Fact]
        public void Connect_Registers_AndCannotBeRepeated()
        {
            var phone = this.Connect();

            Assert.Equal(PhoneState.Connected, phone.State);
            // A second Connect on a connected phone throws.
            Assert.Throws<InvalidOperationException>(() => phone.Connect());
        }

        [Fact]
        public async Task Call_RingsThenIsActive_AndDisposingItHangsUp()
        {
            var phone = this.Connect();

            var call = phone.Call("100");
            // The stub prints CALLING, then about a second later CONNECTING and CONFIRMED, which
            // the host must report as Ringing then Active.
            var states = call.StateChanges.Take(2).ToArray().Timeout(Timeout).ToTask();
            Assert.Equal(new[] { CallState.Ringing, CallState.Active }, await states);

            // Subscribes before Dispose so that Ended is not missed; the stub reports a disconnect
            // only when it gets its h command.
            var ended = phone.CallStateChanges.FirstAsync().Timeout(Timeout).ToTask();
            call.Dispose();
            Assert.Equal(CallState.Ended, await ended);
            Assert.Equal(PhoneState.Connected, phone.State);
        }

        [Fact]
        public async Task IncomingCall_Rings_AndAcceptingItStopsTheRingtoneAndUnmutes()
        {
            var phone = this.Connect();
            var incoming = phone.IncomingCalls.FirstAsync().Timeout(Timeout).ToTask();

            this.SendInvite();
            var call = await incoming;
            Assert.Equal("+100", call.UserName);
            // From the From header <sip:+100@...> the user name is +100; cc 1 0 in the log shows
            // the ringtone connected while the call rings.
            Assert.True(this.Logged("<<<cc 1 0"));

            var active = call.StateChanges.FirstAsync(state => state == CallState.Active).Timeout(Timeout).ToTask();
            // Both waits subscribe before AcceptCall; accepting must report the microphone as not
            // muted and log cd 1 0.
            var muted = phone.MicrophoneMutedChanged.FirstAsync().Timeout(Timeout).ToTask();
            phone.AcceptCall();
            Assert.Equal(CallState.Active, await active);
            Assert.False(await muted);
            Assert.True(this.Logged("<<<cd 1 0"));
        }

        [Fact]
        public void IncomingCall_AfterThePhoneIsDisposed_NeitherRingsNorFails()
        {
            var phone = this.Connect();
            phone.Dispose();

            this.SendInvite();

            // The stub still reports the call, and the host still logs pjsua's output, but a
            // disposed phone must not start the ringtone. SpinUntil waits because the INVITE is
            // handled on the stub's listener thread.
            Assert.True(SpinWait.SpinUntil(() => this.Logged("Press a to answer"), Timeout));
            Assert.False(this.Logged("<<<cc 1 0"));
        }

        [Fact]
        public async Task EnsureMicrophoneMuted_ReportsTheChange()
        {
            // Muting works on a phone that was never connected.
            var phone = this.host.Create(this.settings);
            var muted = phone.MicrophoneMutedChanged.FirstAsync().Timeout(Timeout).ToTask();

            phone.EnsureMicrophoneMuted(true);

            Assert.True(await muted);
        }

        [Fact]
        public void Disconnect_Unregisters()
        {
            var phone = this.Connect();

            phone.Disconnect(Timeout);

            Assert.Equal(PhoneState.Disconnected, phone.State);
        }

        [Fact]
        public async Task Shutdown_EndsPjsua_AndSignals()
        {
            this.host.Create(this.settings);

            // Runs Shutdown on another task so that a hang fails after Timeout instead of blocking
            // the run.
            var shutdown = Task.Run(() => this.host.Shutdown());
            Assert.Same(shutdown, await Task.WhenAny(shutdown, Task.Delay(Timeout)));
            Assert.True(this.shutdownSignal.WaitOne(0));
        }

        internal static PhoneSettings NewSettings()
        {
            int port;
            // Binding port 0 lets the OS choose a free port, which is released before the host
            // binds it.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            return new PhoneSettings { ServerAddress = "127.0.0.1", Port = 5060, Login = "alice", Password = "secret", MinPort = port, MaxPort = port, ConnectionTimeout = Timeout };
        }

        private PhoneHost NewHost(string pjsuaPath)
        {
            // As Program.Main builds it.
            var startInfo = new ProcessStartInfo(pjsuaPath)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return new PhoneHost(this.log, this.shutdownSignal, ConsoleUtilsTests.NewDirectory(), this.ringtoneDir, startInfo);
        }

        private Phone Connect()
        {
            var phone = (Phone)this.host.Create(this.settings);
            phone.Connect();
            return phone;
        }

        private void SendInvite()
        {
            // The request line followed by the From line is what the stub's listener takes as an
            // incoming call.
            var invite = Encoding.ASCII.GetBytes("INVITE sip:alice@127.0.0.1 SIP/2.0\r\nFrom: \"Alice\" <sip:+100@127.0.0.1>\r\n\r\n");
            using (var udp = new UdpClient())
                udp.Send(invite, invite.Length, "127.0.0.1", this.settings.MinPort);
        }

        private bool Logged(string text)
        {
            // Plain substring match over every captured event.
            return this.logEvents.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }
    }
}
