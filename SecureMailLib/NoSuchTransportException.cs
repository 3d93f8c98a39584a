/*
 * An exception type with the three usual constructors, which pass an optional message and inner
 * exception to Exception.
 */
using System;

namespace SecureMailLib
{
    class NoSuchTransportException : Exception
    {
        public NoSuchTransportException()
        {
        }

        public NoSuchTransportException(string message)
            : base(message)
        {
        }

        public NoSuchTransportException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
