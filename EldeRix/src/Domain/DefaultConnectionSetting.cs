namespace EldeRix.Domain
{
    /// <summary>
    /// Общие настройки подключения без собственных параметров (веб-клиент Macroscop)
    /// </summary>
    public class DefaultConnectionSetting : IConnectionSetting
    {
        public bool IsUsed { get; set; }
        public string Description { get; set; }
    }
}
