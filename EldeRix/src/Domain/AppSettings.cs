/*
 * Reads the server's appSettings from the executable's configuration file into typed properties,
 * first writing defaults for any missing keys, and keeps one shared instance. A file watcher on
 * that same file calls Reload on each change, create or rename. Reload reruns Load and raises
 * SettingsChanged only when Load returns without throwing. DBConnected is the only property set
 * from outside, and it is never written back to the file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace EldeRix.Domain
{
    /// <summary>
    /// Настройки сервера из секции appSettings файла EldeRix.exe.config; при изменении файла
    /// перечитываются и поднимают SettingsChanged.
    /// </summary>
    public class AppSettings
    {
        #region --Публичные члены--
        public string DBHost { get; private set; }
        public string DBPort { get; private set; }
        public string DBLogin { get; private set; }
        public string DBPassword { get; private set; }
        public string DBName { get; private set; }
        public bool DebugMode { get; private set; }
        public bool MacroscopEnabled { get; private set; }
        /// <summary>
        /// Порт сервера конфигурации
        /// </summary>
        public int ConfigurationConnectionPort { get; private set; }
        /// <summary>
        /// Папка с файлами логов
        /// </summary>
        public string LogDirectory { get; private set; }
        /// <summary>
        /// Папка программы
        /// </summary>
        public string AppDirectory { get; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Есть ли связь с БД (только во время работы, в файл не пишется)
        /// </summary>
        public bool DBConnected { get; set; }

        public event Action SettingsChanged;
        #endregion

        #region --Закрытые члены--
        private Configuration Config { get; set; }
        private FileSystemWatcher Watcher { get; }
        private static AppSettings _instance;
        private static readonly object _lockObj = new object();

        /// <summary>
        /// Protected, so outside code gets the object through Instance. A failure in Load is
        /// swallowed, so any property Load did not reach keeps its default value (null, false or
        /// 0).
        /// </summary>
        protected AppSettings()
        {
            try
            {
                Load();
            }
            catch (Exception)
            {
                //Do nothing
            }
            try
            {
                // Watches only the configuration file itself: both the directory and the file-name
                // filter come from Config.FilePath.
                Watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.FilePath), Path.GetFileName(Config.FilePath));
                //Редакторы часто пишут файл через переименование временного файла
                Watcher.Changed += (s, e) => Reload();
                Watcher.Created += (s, e) => Reload();
                Watcher.Renamed += (s, e) => Reload();
                // Watcher events arrive on other threads, so Reload can run while other code reads
                // the properties. One save can also raise several events, and so several reloads.
                Watcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                //Do nothing
            }
        }
        #endregion

        public static AppSettings Instance
        {
            get
            {
                // The constructor runs inside the lock, so the file is read and the watcher set up
                // only once, even when several threads ask at the same time.
                lock (_lockObj)
                    return _instance ?? (_instance = new AppSettings());
            }
        }

        /// <summary>
        /// Загружает настройки из файла; недостающие параметры дописываются со значениями по умолчанию
        /// </summary>
        public void Load()
        {
            Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The |= operator does not short-circuit, so every AddIfMissing call runs, and added
            // is true if any key was missing.
            bool added = false;
            added |= AddIfMissing("DBHost", "127.0.0.1");
            added |= AddIfMissing("DBPort", "3306");
            added |= AddIfMissing("DBLogin", "elderix");
            added |= AddIfMissing("DBPassword", "elderix");
            added |= AddIfMissing("DBName", "elderix");
            added |= AddIfMissing("DebugMode", "false");
            added |= AddIfMissing("MacroscopEnabled", "true");
            added |= AddIfMissing("ConfigurationConnectionPort", "6565");
            added |= AddIfMissing("LogDirectory", Path.Combine(AppDirectory, "Log"));
            //Сохранение изменений в файл только если что-то добавлено, иначе запись файла снова вызовет Reload
            if (added)
                Config.Save(ConfigurationSaveMode.Full);
            // Drops the cached appSettings section so later ConfigurationManager reads see the
            // file as saved.
            ConfigurationManager.RefreshSection(Config.AppSettings.SectionInformation.SectionName);

            DBHost = GetSetting("DBHost");
            DBPort = GetSetting("DBPort");
            DBLogin = GetSetting("DBLogin");
            DBPassword = GetSetting("DBPassword");
            DBName = GetSetting("DBName");
            // Only text that bool.TryParse accepts counts: "True" or "true" gives true, while
            // "yes", an empty value or a missing key gives false.
            DebugMode = bool.TryParse(GetSetting("DebugMode"), out var debug) && debug;
            MacroscopEnabled = bool.TryParse(GetSetting("MacroscopEnabled"), out var macroscop) && macroscop;
            // A missing or non-numeric value falls back to 6565; for example, "abc" gives 6565.
            ConfigurationConnectionPort = int.TryParse(GetSetting("ConfigurationConnectionPort"), out var port) ? port : 6565;
            LogDirectory = GetSetting("LogDirectory");
        }

        private void Reload()
        {
            try
            {
                Load();
            }
            catch (Exception)
            {
                // A failed reload is dropped silently, and subscribers are not told.
                return;
            }
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Returns null when the key is absent instead of throwing.
        /// </summary>
        private string GetSetting(string settingName) => Config.AppSettings.Settings[settingName]?.Value;

        private bool AddIfMissing(string paramName, string paramValue)
        {
            if (Config.AppSettings.Settings[paramName] != null)
                return false;
            Config.AppSettings.Settings.Add(paramName, paramValue);
            return true;
        }
    }
}
