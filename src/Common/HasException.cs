/*
 * Defines a plain serializable exception type with the four standard constructors, including the
 * protected one used to rebuild it from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Common
{
    [Serializable]
    public class HasException : Exception
    {
        public HasException()
        {
        }

        public HasException(string message)
        : base(message)
        {
        }

        public HasException(string message, Exception innerException)
        : base(message, innerException)
        {
        }

        protected HasException(SerializationInfo info,
        StreamingContext context)
        : base(info, context)
        {
        }
    }
}
