namespace Brarovo.Framework.Common
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;
    using System.Security.Principal;

    /// <summary>
    /// IPC channels of the processes that talk over .NET Remoting.
    /// </summary>
    public static class RemotingHelper
    {
        /// <summary>
        /// Both ends must build the same name; the pid keeps channels of several running processes
        /// apart, e.g. ("IPhoneHostingService", 42) gives "IPhoneHostingService_42".
        /// </summary>
        public static string GetChannelName(string name, int pid)
        {
            return $"{name}_{pid}";
        }

        /// <summary>
        /// Registers an IPC channel whose server side takes any type, so that remote objects and observables pass both ways;
        /// only the current user may connect to it.
        /// </summary>
        public static IChannel CreateAndRegisterIpcChannel(string channelName, bool ensureSecurity)
        {
            var properties = new Hashtable { ["name"] = channelName, ["portName"] = channelName, ["authorizedGroup"] = WindowsIdentity.GetCurrent().Name };
            // Full lets the server deserialize object references and delegates sent by the other
            // side, which callbacks need; Low would reject them.
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            var channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
            ChannelServices.RegisterChannel(channel, ensureSecurity);

            // Mono ignores authorizedGroup: its channel is a socket in the temp folder that it opens to all users.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                chmod(Path.Combine(Path.GetTempPath(), channelName), Convert.ToInt32("600", 8));
            return channel;
        }

        /// <summary>
        /// Mode octal 600 (decimal 384) leaves read and write for the owner only.
        /// </summary>
        [DllImport("libc")]
        private static extern int chmod(string path, int mode);
    }
}
