/*
 * A plain settings holder for a serial connection, implementing IConnectionSetting.
 * SerialPortStreamResource.Start reads its port name, speed, data bits and stop bits.
 */
using EldeRix.Domain;

namespace EldeRix.Serial
{
    public class SerialPortConnectionSetting : IConnectionSetting
    {
        public string Description { get; set; }
        public bool IsUsed { get; set; }

        public string ComPortName { get; set; }
        public int ComPortSpeed { get; set; }
        public int DataBits { get; set; }
        public int StopBits { get; set; }
    }
}
