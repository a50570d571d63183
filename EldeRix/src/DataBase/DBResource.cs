namespace EldeRix.DataBase
{
    /// <summary>
    /// Текущий ресурс БД процесса; заменяется целиком при изменении настроек.
    /// </summary>
    internal static class DBResource
    {
        private static volatile IDBResource _instance;

        public static IDBResource Instance => _instance;

        public static void SetResource(IDBResource resource)
        {
            _instance = resource;
        }
    }
}
