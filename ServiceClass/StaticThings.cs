namespace ServiceClass
{
    public static class StaticThings
    {
        /// <summary>
        /// Kept as a string, not a constant, so its value is read at run time.
        /// </summary>
        public static string SHELL_VERSION = "1";
    }
}
