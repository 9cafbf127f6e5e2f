namespace Brarovo.Softphone.Shared.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Error of the softphone that reaches the application across remoting.
    /// </summary>
    [Serializable]
    public class SoftphoneException : Exception
    {
        public SoftphoneException(string message)
            : base(message)
        {
        }

        protected SoftphoneException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
