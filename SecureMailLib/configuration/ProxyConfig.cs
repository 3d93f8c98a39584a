using System;
using SecureMailLib.encryption;

namespace SecureMailConfiguration
{
    public static class ProxyConfig
    {
        /// <summary>
        /// The scrambler used for stored passwords: true scrambles, false unscrambles.
        /// </summary>
        public static String Scrambler(String input, bool debug)
        {
            return SimpleScramble.Scrambler(input, debug);
        }
    }
}
