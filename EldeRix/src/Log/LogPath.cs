namespace EldeRix.Log
{
    /// <summary>
    /// Holds a logger and its path relative to the dated log folder, so the daily rollover can
    /// rebuild each full path.
    /// </summary>
    class LogPath
    {
        /// <summary>
        /// Путь ПОСЛЕ paremater logger.LogPath_ActualPath:
        /// <code>logger.LogPath_ActualPath + AfterDatePath = actual file path</code>
        /// </summary>
        public string AfterDatePath { get; set; }
        public ILog Logger { get; set; }

        public LogPath(ILog log, string path)
        {
            Logger = log;
            AfterDatePath = path;
        }
    }
}
