namespace Brarovo.Framework.Windows
{
    using System;
    using System.Diagnostics;

    using log4net;

    /// <summary>
    /// Process helpers.
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// The process id, or null and a warning in the log when it can't be read.
        /// </summary>
        public static int? TryGetProcessId(Process process, string name, ILog log)
        {
            try
            {
                return process.Id;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is NotSupportedException)
            {
                log.Warn($"Cannot get id of {name} process: {ex.Message}");
                return null;
            }
        }
    }
}
