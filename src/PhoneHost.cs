/*
 * Starts and stops an external SIP console process and builds the Phone that talks to it. Create
 * wires a ProcessOutputParser to the process and starts it with arguments built from
 * PhoneSettings, or from a local config file when one exists. It then attaches a
 * ProcessOutputWriter to the process's standard input and hands both to a new Phone. Shutdown asks
 * the process to quit, waits for it to exit, and sets the shutdown signal even if the wait failed.
 */
namespace Brarovo.Softphone.Host
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Security.Permissions;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    using log4net;

    using Brarovo.Framework.Common;
    using Brarovo.Framework.Windows;
    using Brarovo.Softphone.Shared;
    using Brarovo.Softphone.Shared.Exceptions;
    using Brarovo.Softphone.Shared.Hosting;

    /// <summary>
    /// Phone Host.
    /// </summary>
    internal sealed class PhoneHost : DisconnectableMarshalByRefObject, IPhoneHost
    {
        private Phone phone;
        private ProcessOutputParser processOutputParser;
        private ProcessOutputWriter processOutputWriter;

        private readonly Process process;
        private readonly ILog log;
        private readonly EventWaitHandle shutdownSignal;

        private const string PjSuaLogFileName = "pjsua.log";
        /// <summary>
        /// A relative path, resolved against the current working directory for both the existence
        /// check and the read.
        /// </summary>
        private const string PjSuaConfigFileName = "pjsua.cfg";
        private const string RingtoneFileName = "ringback.wav";
        private bool processStarted;

        private readonly string internalLogPath;
        private readonly string ringtoneDirPath;

        public PhoneHost(ILog log, EventWaitHandle shutdownSignal, string internalLogPath, string ringtoneDirPath, ProcessStartInfo processStartInfo)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));
            if (shutdownSignal == null) throw new ArgumentNullException(nameof(shutdownSignal));
            if (internalLogPath == null) throw new ArgumentNullException(nameof(internalLogPath));
            if (ringtoneDirPath == null) throw new ArgumentNullException(nameof(ringtoneDirPath));
            if (processStartInfo == null) throw new ArgumentNullException(nameof(processStartInfo));

            this.log = log;
            this.shutdownSignal = shutdownSignal;
            this.internalLogPath = internalLogPath;
            this.ringtoneDirPath = ringtoneDirPath;
            
            this.process = new Process
                           {
                               StartInfo = processStartInfo
                           };
        }

        private void StartHost(PhoneSettings settings)
        {
            if (!File.Exists(this.process.StartInfo.FileName)) throw new SoftphoneException("The PJSua file not found.");

            var ringtoneFilePath = Path.Combine(this.ringtoneDirPath, RingtoneFileName);
            // The ringtone is extracted from the assembly only when it is missing, so an existing
            // file at that path is used as is.
            if (!File.Exists(ringtoneFilePath))
                WriteResourceToFile("Brarovo.Softphone.Host.Resources.ringback.wav", ringtoneFilePath);

            var port = GetFirstFreePort(settings.MinPort, settings.MaxPort, settings.TransportProtocol);
            // GetFirstFreePort returns 0 when every port in the range is in use.
            if (port == 0) throw new SoftphoneException("The port is used by another program.");

            var configFileExists = File.Exists(PjSuaConfigFileName);

            // Quoted by hand rather than with QuoteArgument, because the path is inserted into the
            // argument string unchanged.
            var logFilePath = $"\"{Path.Combine(this.internalLogPath, PjSuaLogFileName)}\"";

            var arguments = BuildConsoleArguments(
                settings,
                logFilePath,
                ringtoneFilePath,
                configFileExists,
                port);
            this.process.StartInfo.Arguments = arguments;
            this.process.Start();

            var processId = ProcessHelper.TryGetProcessId(this.process, "PJSua", this.log);

            // Built a second time, with masking, only for the log. The password becomes ****** and
            // the realm, log, media and ringtone options are left out, so the logged line differs
            // from what the process received.
            var sanitizedArguments = BuildConsoleArguments(
                settings,
                logFilePath,
                ringtoneFilePath,
                configFileExists,
                port,
                true);
            this.log.Debug($"PJSua process {processId} started with arguments: {sanitizedArguments}");

            if (configFileExists)
                this.DumpConfigFileContent();

            // Asynchronous reading of output and error starts only after Start. Process requires
            // both streams to be redirected in the start info, otherwise these calls throw
            // InvalidOperationException.
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();

            // A process that died during startup is reported as SoftphoneException, and
            // processStarted stays false so Shutdown does not wait on it.
            if (this.process.HasExited)
            {
                this.log.Info("PJSua process has already exited.");
                throw new SoftphoneException("Process has exited");
            }
            this.processStarted = true;
        }

        public IPhone Create(PhoneSettings settings)
        {
            // The parser is built over the process before StartHost begins reading its output.
            this.processOutputParser = new ProcessOutputParser(this.process, this.log);
            
            this.StartHost(settings);

            // The writer is created after StartHost, since Process.StandardInput is unavailable
            // until the process has started.
            this.processOutputWriter = new ProcessOutputWriter(this.process.StandardInput, this.log, settings.TransportProtocol);
            this.phone = new Phone(this.log, this.processOutputParser, this.processOutputWriter, settings);
            return this.phone;
        }

        public void Shutdown()
        {
            try
            {
                // Quit is sent only if Create got as far as building the writer.
                this.processOutputWriter?.Quit();
                // WaitForExit has no timeout, so Shutdown blocks until the process exits.
                if (this.processStarted) this.process.WaitForExit();
            }
            catch (Exception ex) when (ex is Win32Exception || ex is SystemException)
            {
                this.log.Error("Error occured on process exit waiting.", ex);
            }

            // Set even when waiting failed, so anything waiting on the signal is released.
            this.shutdownSignal.Set();
        }

        private static string BuildConsoleArguments(
            PhoneSettings settings,
            string logFilePath,
            string ringtoneFilePath,
            bool useConfigFile,
            int localPort,
            bool hideUnspecificArguments = false)
        {
            // A config file replaces every generated argument, and the NAT checks below are
            // skipped.
            if (useConfigFile)
                return "--config-file " + PjSuaConfigFileName;

            // Stun and Turn need a server address. With None and auto detection off, an address is
            // rejected as conflicting.
            if (settings.NatTraversalMethod.In(NatTraversalMethod.Stun, NatTraversalMethod.Turn) && settings.NatTraversalServerAddress.IsNullOrEmpty())
                throw new ArgumentException($"NatTraversalMethod={settings.NatTraversalMethod}, but natTraversalServerAddress is empty.", nameof(settings));

            if (settings.NatTraversalMethod == NatTraversalMethod.None && !settings.UseAutoNatDetect && !settings.NatTraversalServerAddress.IsNullOrEmpty())
                throw new ArgumentException("NatTraversalMethod is none, but natTraversalServerAddress=" + settings.NatTraversalServerAddress, nameof(settings));

            var sip = settings.ServerAddress;
            var port = settings.Port;
            var protocol = settings.TransportProtocol;
            var login = settings.Login;
            var password = hideUnspecificArguments 
                ? "******"
                : settings.Password;
            var natTraversalServerAddress = settings.NatTraversalServerAddress;

            var builder = new StringBuilder();

            // The identity URI uses the chosen local port, not the server port: login user, server
            // host and local port 5062 give "sip:user@host:5062".
            builder.Append("--id " + QuoteArgument($"sip:{login}@{sip}:{localPort}"));

            if (!hideUnspecificArguments)
                builder.Append(" --realm *");

            builder.Append(" --username " + QuoteArgument(login));
            builder.Append(" --password " + QuoteArgument(password));
            // For TCP the registrar gets a transport parameter, e.g.
            // "sip:host:5060;transport=tcp". The --no-tcp and --no-udp switches restrict
            // transports, and Both adds neither.
            builder.Append(" --registrar " + QuoteArgument($"sip:{sip}:{port}" + (settings.TransportProtocol == TransportProtocol.Tcp ? ";transport=tcp" : "")));
            if (protocol == TransportProtocol.Udp) builder.Append(" --no-tcp");
            if (protocol == TransportProtocol.Tcp) builder.Append(" --no-udp");

            if (!hideUnspecificArguments)
            {
                if (settings.EnableOzekiLog) builder.Append(" --log-file " + logFilePath + " --log-level 6 --log-append");
                builder.Append(" --app-log-level 6");
            }

            if (settings.NatTraversalMethod == NatTraversalMethod.Stun) builder.Append(" --stun-srv " + QuoteArgument(natTraversalServerAddress));
            // TURN reuses the SIP login and password as its credentials, so the masked build hides
            // the password here too.
            if (settings.NatTraversalMethod == NatTraversalMethod.Turn) builder.Append(" --use-turn --turn-srv " + QuoteArgument(natTraversalServerAddress) + " --turn-user " + QuoteArgument(login) + " --turn-passwd " + QuoteArgument(password));

            builder.Append($" --local-port {localPort}");

            if (!hideUnspecificArguments)
                builder.Append(" --srtp-keying 0 --snd-auto-close 1 --rtp-port 4000 --max-calls 1 --use-timer 1 --stdout-no-buf --no-color");
            if (!hideUnspecificArguments)
                builder.Append(" --play-file \"" + ringtoneFilePath + "\" --no-tones");
            return builder.ToString();
        }

        /// <summary>
        /// Quotes one argument for Windows command-line parsing, where backslashes are literal
        /// unless they precede a quote. For example, a"b becomes "a\"b", C:\dir\ becomes
        /// "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                // A run of n backslashes before a quote becomes 2n+1, so both the backslashes and
                // the quote stay literal. Elsewhere the run is copied unchanged.
                builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(ch);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote.
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        private void DumpConfigFileContent()
        {
            try
            {
                var configFileText = File.ReadAllText(PjSuaConfigFileName);
                this.log.Info("Config file found. Arguments will be overriden:");
                // The value after --password or --turn-passwd, separated by whitespace or '=', is
                // replaced; "--password=x" is logged as "--password=******".
                this.log.Info(Regex.Replace(configFileText, @"(--(?:password|turn-passwd)[\s=]+)\S+", "$1******"));
            }
            catch (Exception ex)
            {
                // Read failures are only logged; startup continues with the config file argument.
                this.log.Error($"Cant read config file text: {ex}");
            }
        }

        private static int GetFirstFreePort(int portMin, int portMax, TransportProtocol transportProtocol)
        {
            var properties = 
                IPGlobalProperties.GetIPGlobalProperties ();

            // Both collects TCP connection, TCP listener and UDP listener ports. Any other enum
            // value throws.
            var ports = transportProtocol switch
                {
                    TransportProtocol.Both => properties.GetActiveTcpConnections().Select(i => i.LocalEndPoint.Port)
                                                        .Concat(properties.GetActiveTcpListeners().Select(i => i.Port))
                                                        .Concat(properties.GetActiveUdpListeners().Select(n => n.Port)),
                    TransportProtocol.Tcp => properties.GetActiveTcpConnections().Select(i => i.LocalEndPoint.Port)
                                                       .Concat(properties.GetActiveTcpListeners().Select(i => i.Port)),
                    TransportProtocol.Udp => properties.GetActiveUdpListeners().Select(n => n.Port),
                    _ => throw new ArgumentOutOfRangeException(nameof(transportProtocol), transportProtocol, null),
                };

            var usedPorts = ports.Where(i => i >= portMin && i <= portMax)
                                 .ToHashSet();
            // For the range 5060 to 5062 with 5060 in use, Range yields 5060, 5061 and 5062, and
            // 5061 is returned. If none is free, FirstOrDefault gives 0. A portMax of portMin - 1
            // gives an empty range and 0, and a smaller portMax makes Enumerable.Range throw
            // ArgumentOutOfRangeException.
            var rangeLength = portMax - portMin + 1;
            var freePort = Enumerable.Range(portMin, rangeLength)
                .FirstOrDefault(i => !usedPorts.Contains(i));
            return freePort;
        }
        
        private static void WriteResourceToFile(string resourceName, string filePath)
        {
            // If the resource is not in the assembly, the stream is null and an empty file is left
            // at the path.
            using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var resourceFile = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                resourceStream?.CopyTo(resourceFile);
        }
    }
}
