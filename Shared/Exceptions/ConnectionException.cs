/*
 * The exception carries whether the failed connection may be retried, through serialization and so
 * across remoting. The flag is written and read under its property name, so both sides must use
 * the same key.
 */
namespace Brarovo.Softphone.Shared.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Connection to the SIP server failed.
    /// </summary>
    [Serializable]
    public class ConnectionException : SoftphoneException
    {
        public ConnectionException(string message, bool isRecoverable)
            : base(message)
        {
            this.IsRecoverable = isRecoverable;
        }

        protected ConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // This reads the key that GetObjectData adds; a stream without that key makes
            // GetBoolean throw.
            this.IsRecoverable = info.GetBoolean(nameof(this.IsRecoverable));
        }

        public bool IsRecoverable { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(this.IsRecoverable), this.IsRecoverable);
        }
    }
}
