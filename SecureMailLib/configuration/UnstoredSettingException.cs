using System;

namespace SecureMailConfiguration
{
    /// <summary>
    /// A settings file or a required setting in it is missing.
    /// </summary>
    public class UnstoredSettingException : Exception
    {
        public UnstoredSettingException()
        {
        }

        public UnstoredSettingException(string message)
            : base(message)
        {
        }

        public UnstoredSettingException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
