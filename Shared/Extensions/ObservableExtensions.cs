namespace Brarovo.Softphone.Shared.Extensions
{
    using System;
    using System.Reactive.Linq;
    using System.Runtime.Remoting.Lifetime;

    using log4net;

    /// <summary>
    /// Observable helpers for sequences that cross remoting.
    /// </summary>
    public static class ObservableExtensions
    {
        /// <summary>
        /// Remotable sequence whose remote part never expires.
        /// </summary>
        public static IObservable<T> RemotableForever<T>(this IObservable<T> source)
        {
            return source.Remotable((ILease)null);
        }

        /// <summary>
        /// Logs an error of the sequence and ends it instead of passing the error on.
        /// </summary>
        public static IObservable<T> CatchToLog<T>(this IObservable<T> source, ILog log)
        {
            return source.Catch<T, Exception>(
                ex =>
                {
                    log.Error("Observable sequence failed.", ex);
                    return Observable.Empty<T>();
                });
        }
    }
}
