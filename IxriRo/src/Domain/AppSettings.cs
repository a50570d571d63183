using System;
using System.IO;
using System.Reflection;
using System.Configuration;
using IxriRo.Domain.ConfigSections;

namespace IxriRo.Domain
{
    /// <summary>
    /// Описывает настройки 
    /// </summary>
    public class AppSettings
    {
        #region --Публичные члены--
        /// <summary>
        /// IP-адрес сервера по умолчанию 
        /// </summary>
        public string ServerIP { get; set; }
        /// <summary>
        /// Порт сервера по умолчанию 
        /// </summary>
        public int ServerPort { get; set; }
        /// <summary>
        /// DB логин
        /// </summary>
        public string Login { get; set; }        
        /// <summary>
        /// Папка с файлами логов 
        /// </summary>
        public string LogDirectory { get; set; }        
        /// <summary>
        /// Включена работа с Macroscop
        /// </summary>
        public bool MacroscopEnabled { get; set; }
        #endregion

        #region --Закрытые члены--

        private Configuration Config { get; set; }
        private static AppSettings _instance { get; set; }

        /// <summary>
        /// Instances come only through Instance or a subclass. Any exception from Load is
        /// swallowed, so Instance always returns an object whose properties may be unset.
        /// </summary>
        protected AppSettings()
        {
            // ConfigurationUserLevel.None opens the executable's own config file, not a per-user
            // one.
            Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            try
            {
                Load();
            }
            catch (Exception)
            {
                //Do nothing
            }
        }
        #endregion

        #region --Публичные свойства--

        /// <summary>
        /// Created lazily on first access.
        /// </summary>
        public static AppSettings Instance => _instance ?? (_instance = new AppSettings());
        #endregion

        #region --Публичные методы--
        /// <summary>
        /// Загружает настройки из файла App.Config
        /// </summary>
        public void Load()
        {              
            // Computed first because it is the default written when the file has no LogDirectory
            // key. The stored value replaces it at the end of Load.
            LogDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(typeof(App)).Location), "Log");
            //IP-адрес сервера по умолчанию
            if (Config.AppSettings.Settings["ServerIP"] == null) AddOrSetSetting("ServerIP", "127.0.0.1");            
            //Порт сервера по умолчанию
            if (Config.AppSettings.Settings["ServerPort"] == null) AddOrSetSetting("ServerPort", "6565");
            //Папка с файлами логов
            if (Config.AppSettings.Settings["LogDirectory"] == null) AddOrSetSetting("LogDirectory", LogDirectory);                      
            //Сохранение изменений в файл
            Config.Save(ConfigurationSaveMode.Full);
            //Сброс измененных параметров и получение значений из файла
            ConfigurationManager.RefreshSection(Config.AppSettings.SectionInformation.SectionName);
            //Считываем настройки из файла
            ServerIP = GetSetting("ServerIP");
            // A missing or non-numeric ServerPort yields 0.
            ServerPort = int.TryParse(GetSetting("ServerPort"), out var tmp) ? tmp : 0;
            LogDirectory = GetSetting("LogDirectory");
        }

        /// <summary>
        /// Сохраняет текущие настройки в файл
        /// </summary>
        public void Save()
        {
            // Save() without a mode writes only modified settings, so the properties that Load
            // reads are copied into Config first.
            AddOrSetSetting("ServerIP", ServerIP);
            AddOrSetSetting("ServerPort", ServerPort.ToString());
            AddOrSetSetting("LogDirectory", LogDirectory);
            Config.Save();            
        }

        #endregion

        #region --Закрытые методы--

        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        private string GetSetting(string settingName) => Config.AppSettings.Settings[settingName]?.Value;
        /// <summary>
        /// Добавляет или обновляет параметр в секции AppSettings файла App.Config
        /// </summary>
        /// <param name="paramName">Имя параметра</param>
        /// <param name="paramValue">Значение параметра</param>
        private void AddOrSetSetting(string paramName, string paramValue)
        {
            // Sets the value of an existing key, or adds the key when it is absent.
            if (Config.AppSettings.Settings[paramName] != null)
                Config.AppSettings.Settings[paramName].Value = paramValue;
            else
                Config.AppSettings.Settings.Add(paramName, paramValue);
        }        
        #endregion
    }
}
