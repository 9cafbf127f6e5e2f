namespace Brarovo.Framework.Common
{
    using System.Collections;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;

    /// <summary>
    /// IPC channels of the processes that talk over .NET Remoting.
    /// </summary>
    public static class RemotingHelper
    {
        public static string GetChannelName(string name, int pid)
        {
            return $"{name}_{pid}";
        }

        /// <summary>
        /// Registers an IPC channel whose server side takes any type, so that remote objects and observables pass both ways.
        /// </summary>
        public static IChannel CreateAndRegisterIpcChannel(string channelName, bool ensureSecurity)
        {
            var properties = new Hashtable { ["name"] = channelName, ["portName"] = channelName };
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            var channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
            ChannelServices.RegisterChannel(channel, ensureSecurity);
            return channel;
        }
    }
}
