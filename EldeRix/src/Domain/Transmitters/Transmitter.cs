namespace EldeRix.Domain.Transmitters
{
    /// <summary>
    /// Передатчик (прибор), загруженный из БД.
    /// </summary>
    public class Transmitter
    {
        public uint ID { get; }

        // Состояние связи (заполняет протокол i-Guard, читает конфигуратор)
        public bool IsConnected { get; set; }
        public bool ReconnectWait { get; set; }
        public byte SWVersion { get; set; }
        public byte SWRevision { get; set; }
        public string IP { get; set; }
        public TransmitterChannelTypes Channel { get; set; }

        /// <summary>
        /// Текущее соединение; соединение, замененное новым, состояние уже не меняет
        /// </summary>
        internal object Link { get; set; }
        internal System.Threading.Timer LostTimer { get; set; }
        internal bool LostSent { get; set; }
        internal bool WasConnected { get; set; }

        public Transmitter(uint id)
        {
            ID = id;
        }
    }
}
