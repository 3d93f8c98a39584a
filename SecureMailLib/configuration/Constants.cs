namespace SecureMailConfiguration
{
    public static class Constants
    {
        // Keys of unc.cfg
        public const string UNC_SERVER_KEY = "UNCServer";
        public const string UNC_USER_KEY = "UNCUser";
        public const string UNC_PASS_KEY = "UNCPassword";
    }
}
