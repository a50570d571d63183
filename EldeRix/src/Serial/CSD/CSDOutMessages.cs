/*
 * Keeps the AT command strings for the modem as read-only static properties. AT, ATZ and CREG
 * reuse the SendCommand text from ModemInitCommands, so both places share one value. The rest are
 * literals such as ATA, ATH0 and +++.
 */
namespace EldeRix.Serial.CSD
{
    static class CSDOutMessages
    {
        public static string AT { get; } = ModemInitCommands.AT.SendCommand;
        public static string ATZ { get; } = ModemInitCommands.ATZ.SendCommand;
        public static string CREG { get; } = ModemInitCommands.CREG.SendCommand;
        public static string CSQ { get; } = "AT+CSQ";
        public static string Answer { get; } = "ATA";
        public static string Disconnect { get; } = "ATH0";
        public static string Toggle { get; } = "+++";
    }
}
