/*
 * Keeps fixed modem response strings (RING, CONNECT, CLIP, NO CARRIER, +CREG and +CSQ) as
 * read-only static properties, each set once when the type initializes.
 */
namespace EldeRix.Serial.CSD
{
    static class CSDInMessages
    {
        public static string Ring { get; } = "RING";
        public static string Connect { get; } = "CONNECT";
        public static string Clip { get; } = "CLIP";
        public static string NoCarrier { get; } = "NO CARRIER";
        public static string CREG { get; } = "+CREG";
        public static string CSQ { get; } = "+CSQ";
    }
}
