/*
 * Holds the library version and build numbers as public static fields.
 */
namespace SecureMailLib.configuration
{
    class StaticThings
    {
        public static int VERSION = 1;
        public static int BUILD = 5;
    }
}
