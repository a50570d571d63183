namespace EldeRix.Domain.Transmitters
{
    /// <summary>
    /// Передатчик (прибор), загруженный из БД.
    /// </summary>
    public class Transmitter
    {
        public uint ID { get; }

        public Transmitter(uint id)
        {
            ID = id;
        }
    }
}
