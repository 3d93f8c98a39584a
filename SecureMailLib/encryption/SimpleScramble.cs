/*
 * XORs each character of a string with a repeating key. With style true the result is
 * Base64-encoded; with style false the input is Base64-decoded first. So a false call undoes a
 * true call, and null or empty input comes back unchanged.
 */
using System;
using System.Text;

namespace SecureMailLib.encryption
{
    /*
        A port of the AHA simple encryption to CSharp
     * http://stackoverflow.com/questions/774033/simple-java-scrambling-algorithm
     */ 
    public static class SimpleScramble
    {
        public static String Scrambler(String input, Boolean style)
        {
            if (input == null | input == "")
                return input;

            String lSequence = "jhJH243GYjhg";

            if (!style)
            {
                // Input that is not valid Base64 makes FromBase64String throw a FormatException.
                byte[] data = Convert.FromBase64String(input);
                input = Encoding.UTF8.GetString(data);
            }

            byte[] lSeq = Encoding.UTF8.GetBytes(lSequence);
            String lOutput = "";

            for (int j = 0; j < input.Length; j++)
            {
                // Key bytes repeat by position modulo the key length, so with a 12-byte key the
                // character at index 13 uses byte 1; characters above 255 keep their high bits.
                char a = (char)(lSeq[j % lSeq.Length] ^ input[j]);
            

                lOutput += a.ToString();
            }

            if (style)
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(lOutput));
            }

            return lOutput;
        }
    }
}
