/*
 * Exception carrying only a message; the protected constructor rebuilds it during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace CoreLibrary.Business
{
    [Serializable]
    public class DatabaseValidationException : Exception
    {
        public DatabaseValidationException(string message)
            : base(message) { }

        protected DatabaseValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
