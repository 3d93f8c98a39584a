/*
 * An exception type with the three usual constructors, which pass an optional message and inner
 * exception to Exception.
 */
using System;

namespace SecureMailLib
{
    class SaveReportException : Exception
    {
        public SaveReportException()
        {
        }

        public SaveReportException(string message)
            : base(message)
        {
        }

        public SaveReportException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
