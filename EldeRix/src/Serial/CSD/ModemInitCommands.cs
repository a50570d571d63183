namespace EldeRix.Serial.CSD
{
    /// <summary>
    /// Содержить список последовательных AT команд для инициализации GSM модема.
    /// </summary>
    public static class ModemInitCommands
    {
        #region Public Properties

        /// <summary>
        /// AT - проверка готовности модема.
        /// </summary>
        public static ModemCommand AT = new ModemCommand("AT", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// ATZ - сброс всех установок заводскими
        /// </summary>
        public static ModemCommand ATZ = new ModemCommand("ATZ", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// ATE0 - Включение и выключениее эха при вводе AT-команд
        /// </summary>
        public static ModemCommand ATE0 = new ModemCommand("ATE0", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// AT+IPR=19200 - подготавливает модем к работе на скорости 19200 bps.
        /// </summary>
        public static ModemCommand IPR = new ModemCommand("AT+IPR=19200", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);
        
        /// <summary>
        /// AT+CMEE=1 - выдача кодов ошибок.
        /// </summary>
        public static ModemCommand CMEE = new ModemCommand("AT+CMEE=1", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// AT+CLIP=1 - включение отображения АОН(определения номера вызывающего абонента).
        /// </summary>
        public static ModemCommand CLIP = new ModemCommand("AT+CLIP=1", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);
        
        /// <summary>
        /// AT+CNMI=2,1,2,1,0 - вывод sms сообщений по их появлению
        /// </summary>
        public static ModemCommand CNMI = new ModemCommand("AT+CNMI=2,1,2,1,0", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// AT+CPIN? - запрос состояния PIN-кода.
        /// </summary>
        public static ModemCommand CPIN = new ModemCommand("AT+CPIN?", new string[] { "+CPIN: READY" }, new string[] { "+CME ERROR: 10" }, 10, 200);

        /// <summary>
        /// AT+CREG - доступ к GSM-сети сота.
        /// </summary>
        public static ModemCommand CREG = new ModemCommand("AT+CREG?", new string[] { "+CREG: 0,1", "+CREG: 0,5" }, new string[] { "+CREG: 0,0", "+CREG: 0,2" }, 100, 500);
        
        /// <summary>
        /// AT+CPAS - получение состояния телефона.
        /// </summary>
        public static ModemCommand CPAS = new ModemCommand("AT+CPAS", new string[] { "+CPAS: 0" }, new string[] { "+CPAS: 1" }, 10, 200);

        /// <summary>
        /// AT+CMGF=1 - отправка sms посредством команд AT в текстовом формате.
        /// </summary>
        public static ModemCommand CMGF = new ModemCommand("AT+CMGF=1", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// AT+CSCS="UCS2" - установка 16bit кодировка. 
        /// </summary>
        public static ModemCommand CSCS = new ModemCommand("AT+CSCS=\"UCS2\"", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// AT+CSMP=17,167,0,25 - символ имеет больший приоритет доставки и хранения,
        /// длительность хранения временного файла = одной неделе.
        /// </summary>
        public static ModemCommand CSMP = new ModemCommand("AT+CSMP=17,167,0,25", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);
        
        /// <summary>
        /// AT&W - сохранение конфигурации модема
        /// </summary>
        public static ModemCommand AT_W = new ModemCommand("AT&W", new string[] { "OK" }, new string[] { "ERROR" }, 10, 200);

        /// <summary>
        /// Список исполняемых при инициализации AT-команд.
        /// </summary>
        public static ModemCommand[] Commands { get; } = new ModemCommand[]
    {
        AT,
        ATZ,
        ATE0,
        IPR,
        CMEE,
        CLIP,
        CNMI,
        CPIN,
        CREG,
        CPAS,
        CMGF,
        CSCS,
        CSMP,
        AT_W
    };
        #endregion
    }
}
