/*
 * Drives a GSM modem on a serial port in two modes. In command mode a background reader splits
 * modem output into lines that the command methods wait on; after CONNECT the reader passes raw
 * call bytes to DataReceived subscribers, or buffers them in Pending for Read. Start opens the
 * port, starts the reader thread and runs the init commands. A RING line makes the reader launch
 * Answer on a task, which answers and raises Ring once the call is connected. CmdLock serialises
 * every command exchange so their replies don't mix, and DataLock guards the pending bytes and the
 * handler. A call ends either through Disconnect or through NO CARRIER seen in data mode, and
 * CallActive lets only one of them run OnCallEnded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordeMex;
using EldeRix.Domain;
using EldeRix.Log;
using Extensions.Port;

namespace EldeRix.Serial.CSD
{
    /// <summary>
    /// Линия GSM модема на COM порту: инициализация AT-командами, ответ на входящий CSD вызов,
    /// передача данных вызова, разрыв (+++/ATH0) и уровень сигнала (AT+CSQ).
    /// </summary>
    internal class CSDConnection : ICSDConnection
    {
        public event Action<IConnection> IsStartedChanged;
        public event Action Disconnected;
        public event Action Ring;

        /// <summary>
        /// Read and changed only under DataLock, so Deliver sees a consistent choice between
        /// calling a handler and buffering into Pending.
        /// </summary>
        private Action<byte[]> _dataReceived;
        /// <summary>
        /// Данные, пришедшие без подписчика, отдаются первому подписавшемуся.
        /// </summary>
        public event Action<byte[]> DataReceived
        {
            add
            {
                byte[] pending;
                // Adding the handler and taking the backlog happen under one lock, so a chunk
                // arriving meanwhile either lands in Pending before the swap or goes to the new
                // handler.
                lock (DataLock)
                {
                    _dataReceived += value;
                    pending = Pending.ToArray();
                    Pending.Clear();
                }
                // The backlog goes only to the subscriber being added, and is invoked after the
                // lock is released so DataLock is not held while its code runs.
                if (pending.Length > 0)
                    value(pending);
            }
            remove
            {
                lock (DataLock)
                    _dataReceived -= value;
            }
        }

        public ConnectionTypes Type { get; } = ConnectionTypes.CSDReceiver;
        public uint ID { get; }
        public string Address { get; }
        public bool IsStarted { get; private set; }
        public bool IsUsed { get; set; } = true;
        /// <summary>
        /// Raw rssi value from the last +CSQ reply; it keeps its previous value when a query fails
        /// or doesn't parse.
        /// </summary>
        public byte GSMLevel { get; private set; }

        /// <summary>
        /// Номер звонящего из +CLIP.
        /// </summary>
        public string CallerNumber { get; private set; }

        private ComPort Port { get; set; }
        private ILogger Log { get; }
        private Thread Reader { get; set; }
        private bool Stopping { get; set; }
        private bool DataMode { get; set; }
        /// <summary>
        /// 1 while a call is connected; cleared with Interlocked.Exchange so only one of Disconnect
        /// and the NO CARRIER path performs the call-end work.
        /// </summary>
        private int CallActive;
        /// <summary>
        /// 1 from the RING that launches Answer until Answer finishes; it blocks a second answer on
        /// repeated RINGs and gates which CONNECT switches to data mode.
        /// </summary>
        private int Answering;
        private object DataLock { get; } = new object();
        private object WriteLock { get; } = new object();
        private object CmdLock { get; } = new object();
        /// <summary>
        /// Filled only while DataReceived has no subscriber, so Read gets call data only in that
        /// case.
        /// </summary>
        private List<byte> Pending { get; } = new List<byte>();
        /// <summary>
        /// Holds a partial text line between chunks; only the reader thread touches it.
        /// </summary>
        private StringBuilder LineBuffer { get; } = new StringBuilder();
        private BlockingCollection<string> Lines { get; set; } = new BlockingCollection<string>();

        public CSDConnection(uint id, string portName, ILogger log)
        {
            ID = id;
            Address = portName;
            Log = log;
        }

        /// <summary>
        /// Открывает порт и выполняет ModemInitCommands; при неудаче порт закрывается, а исключение передается выше.
        /// </summary>
        public void Start()
        {
            if (IsStarted)
                return;
            Port = new ComPort(new ComSettings(Address, 19200, 8, 1));
            Port.Open();
            Stopping = false;
            DataMode = false;
            // A fresh queue on each start, so lines left from an earlier session are never taken
            // as replies.
            Lines = new BlockingCollection<string>();
            // The reader must run before the init commands, because Execute waits on lines that
            // only ReadLoop produces.
            Reader = new Thread(ReadLoop) { IsBackground = true, Name = "CSD " + Address };
            Reader.Start();
            try
            {
                foreach (var cmd in ModemInitCommands.Commands)
                {
                    if (!Execute(cmd))
                        throw new InvalidOperationException($"Модем не ответил на {cmd.SendCommand}");
                }
                Log.WriteLine("Модем инициализирован");
                UpdateGSMLevel();
            }
            catch (Exception)
            {
                // Stop closes the port and joins the reader; IsStartedChanged fires with IsStarted
                // false before the exception is rethrown.
                Stop();
                throw;
            }
            // Set only after init succeeds; OnText ignores RING until then.
            IsStarted = true;
            IsStartedChanged?.Invoke(this);
        }

        public void Stop()
        {
            // Runs while the port is still open so the hang-up commands can be sent; it returns at
            // once if no call is active.
            Disconnect();
            // Set before Close so ReadLoop exits and read errors caused by closing are not logged.
            Stopping = true;
            try
            {
                Port?.Close();
            }
            catch (Exception)
            {
            }
            Reader?.Join(1000);
            IsStarted = false;
            IsStartedChanged?.Invoke(this);
        }

        public IStreamResource GetStreamResource(params object[] parameters)
        {
            return new CSDStreamResource(ID, this);
        }

        /// <summary>
        /// Все данные вызова, пришедшие за timeout мс и до паузы в 300 мс после них.
        /// </summary>
        public byte[] Read(int timeout)
        {
            var sw = Stopwatch.StartNew();
            // Starting at -1 makes the first pass record the current size and restart the quiet
            // timer.
            int count = -1;
            var quiet = Stopwatch.StartNew();
            while (true)
            {
                lock (DataLock)
                {
                    if (Pending.Count != count)
                    {
                        count = Pending.Count;
                        quiet.Restart();
                    }
                    // Returns after 300 ms of no growth once data exists, at timeout if nothing
                    // came, or at once if nothing came and the call has ended; e.g. with timeout
                    // 15000 and 40 bytes arriving at 2 s, it returns those bytes at about 2.3 s,
                    // and steady data keeps it waiting past the timeout.
                    if ((count > 0 && quiet.ElapsedMilliseconds >= 300) || (count == 0 && sw.ElapsedMilliseconds >= timeout) || (count == 0 && CallActive == 0))
                    {
                        var data = Pending.ToArray();
                        Pending.Clear();
                        return data;
                    }
                }
                Thread.Sleep(10);
            }
        }

        public void Write(byte[] buf)
        {
            // Serialises writes from the command methods and from call data, so two buffers are
            // never interleaved on the port.
            lock (WriteLock)
                Port.Write(buf);
        }

        /// <summary>
        /// Разрыв текущего вызова: +++ (с паузами) и ATH0.
        /// </summary>
        public void Disconnect()
        {
            // Exchange returns the old value, so only the caller that sees 1 hangs up; with no
            // active call, or for a second caller, it returns at once.
            if (Interlocked.Exchange(ref CallActive, 0) == 0)
                return;
            Log.WriteLine("Разрыв вызова");
            lock (CmdLock)
            {
                // Leaving data mode first makes ReadLoop parse the modem's replies to the escape
                // as lines instead of delivering them as call data.
                DataMode = false;
                try
                {
                    // The escape sequence needs a silent guard time before it is sent.
                    Thread.Sleep(1000);
                    DrainLines();
                    Write(Encoding.ASCII.GetBytes(CSDOutMessages.Toggle));
                    // The results of these waits are not checked; on a timeout the next step runs
                    // anyway.
                    WaitLine(2000, "OK");
                    Write(Encoding.ASCII.GetBytes(CSDOutMessages.Disconnect + "\r"));
                    // Either OK or NO CARRIER ends the wait for the hang-up reply.
                    WaitLine(2000, "OK", CSDInMessages.NoCarrier);
                }
                catch (Exception ex)
                {
                    Log.WriteLine($"Ошибка при разрыве вызова. {ex.Message}");
                }
            }
            // Runs even if the commands above failed, so the call-end work and the Disconnected
            // event always follow a hang-up.
            OnCallEnded();
        }

        /// <summary>
        /// Отправляет команду до RepeatCount раз, каждый раз ждет ответ Timeout мс.
        /// </summary>
        private bool Execute(ModemCommand cmd)
        {
            lock (CmdLock)
            {
                for (int i = 0; i < cmd.RepeatCount; i++)
                {
                    // Each attempt drains old lines first so that a stale reply is not taken as
                    // this command's answer.
                    DrainLines();
                    Write(Encoding.ASCII.GetBytes(cmd.SendCommand + "\r"));
                    // Lines that don't start with one of cmd.Answers are discarded while waiting.
                    var answer = WaitLine(cmd.Timeout, cmd.Answers);
                    if (answer == null)
                        continue;
                    // после информационного ответа модем присылает итоговый OK
                    if (answer != "OK" && answer != "ERROR")
                        WaitLine(cmd.Timeout, "OK", "ERROR");
                    Log.Debug($"{cmd.SendCommand} -> {answer}");
                    // Passes the index of the first entry in Answers that prefixes the reply; e.g.
                    // with Answers {"OK","ERROR"} and the reply "ERROR", index 1 goes to
                    // IsSuccessAnswer.
                    if (cmd.IsSuccessAnswer(Array.FindIndex(cmd.Answers, a => answer.StartsWith(a))))
                        return true;
                    // A rejected reply waits Timeout before retrying; a timeout retries at once,
                    // because WaitLine has already spent that time.
                    Thread.Sleep(cmd.Timeout);
                }
                // Reached after RepeatCount failed attempts; a RepeatCount of zero sends nothing
                // and returns false.
                return false;
            }
        }

        private void UpdateGSMLevel()
        {
            lock (CmdLock)
            {
                DrainLines();
                Write(Encoding.ASCII.GetBytes(CSDOutMessages.CSQ + "\r"));
                var answer = WaitLine(1000, CSDInMessages.CSQ);
                // Consumes the final result line after the +CSQ reply.
                WaitLine(200, "OK", "ERROR");
                // +CSQ: <rssi>,<ber>
                if (answer != null && byte.TryParse(answer.Substring(answer.IndexOf(':') + 1).Split(',')[0].Trim(), out byte level))
                    GSMLevel = level;
                Log.WriteLine($"Уровень GSM сигнала {GSMLevel}");
            }
        }

        private void DrainLines()
        {
            while (Lines.TryTake(out _)) { }
        }

        /// <summary>
        /// Первая строка, начинающаяся с одного из answers, или null по таймауту.
        /// </summary>
        private string WaitLine(int timeout, params string[] answers)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // The remaining time is recomputed on each pass so non-matching lines don't extend
                // the total; e.g. after 1500 ms of a 2000 ms wait, it waits at most 500 ms more.
                var left = timeout - (int)sw.ElapsedMilliseconds;
                if (left <= 0 || !Lines.TryTake(out string line, left))
                    return null;
                if (answers.Any(a => line.StartsWith(a)))
                    return line;
            }
        }

        private void ReadLoop()
        {
            while (!Stopping)
            {
                byte[] chunk;
                try
                {
                    chunk = Port.Read(100);
                }
                catch (Exception ex)
                {
                    // Errors during shutdown are not logged, and the sleep keeps a failing port
                    // from spinning the loop.
                    if (!Stopping)
                        Log.WriteLine($"Ошибка чтения порта. {ex.Message}");
                    Thread.Sleep(100);
                    continue;
                }
                if (chunk.Length == 0)
                    continue;
                // The mode is checked once per chunk; a chunk holding both CONNECT and call bytes
                // is split by OnText itself.
                if (DataMode)
                    OnData(chunk);
                else
                    OnText(chunk, 0);
            }
        }

        private void OnData(byte[] chunk)
        {
            var text = Encoding.ASCII.GetString(chunk);
            // ASCII decoding maps one byte to one char, so the string index equals the byte index.
            int nc = text.IndexOf(CSDInMessages.NoCarrier);
            if (nc >= 0)
            {
                DataMode = false;
                // The two bytes before NO CARRIER are dropped as its line break; e.g. "abc\r\nNO
                // CARRIER" has nc = 5, so 3 bytes are delivered. Bytes after it in the chunk are
                // dropped too.
                if (nc > 2)
                    Deliver(chunk.Take(nc - 2).ToArray());
                Log.WriteLine("Вызов завершен: " + CSDInMessages.NoCarrier);
                // The end is handled on a task because OnCallEnded queries the signal level and
                // waits for lines that only this reader thread produces.
                if (Interlocked.Exchange(ref CallActive, 0) == 1)
                    Task.Run(() => OnCallEnded());
                return;
            }
            Deliver(chunk);
        }

        private void Deliver(byte[] data)
        {
            Action<byte[]> handler;
            lock (DataLock)
            {
                handler = _dataReceived;
                if (handler == null)
                    Pending.AddRange(data);
            }
            // The handler runs on the reader thread outside the lock, so a slow handler delays
            // further reading.
            handler?.Invoke(data);
        }

        /// <summary>
        /// Разбор ответов модема по строкам; после CONNECT остаток порции - уже данные вызова.
        /// </summary>
        private void OnText(byte[] chunk, int start)
        {
            for (int i = start; i < chunk.Length; i++)
            {
                // Each byte is taken as one char; text is assembled until CR or LF.
                char c = (char)chunk[i];
                if (c != '\r' && c != '\n')
                {
                    LineBuffer.Append(c);
                    continue;
                }
                var line = LineBuffer.ToString().Trim();
                LineBuffer.Clear();
                if (line.Length == 0)
                    continue;
                Log.Debug($"<- {line}");
                // CONNECT starts a call only while Answer is waiting; otherwise it is queued as a
                // plain line.
                if (line.StartsWith(CSDInMessages.Connect) && Answering == 1)
                {
                    CallActive = 1;
                    DataMode = true;
                    // The line is still queued so that Answer's WaitLine receives it.
                    Lines.Add(line);
                    // строка CONNECT заканчивается \r\n, данные вызова идут после нее
                    int rest = i + 1 < chunk.Length && chunk[i + 1] == '\n' ? i + 2 : i + 1;
                    if (rest < chunk.Length)
                        OnData(chunk.Skip(rest).ToArray());
                    // The rest of the chunk has been handled as call data; later chunks go to
                    // OnData because DataMode is now true.
                    return;
                }
                if (line.Contains(CSDInMessages.Clip))
                    CallerNumber = line.Split('"').ElementAtOrDefault(1);
                if (line == CSDInMessages.Ring && IsStarted && CallActive == 0 && Interlocked.Exchange(ref Answering, 1) == 0)
                    Task.Run(() => Answer());
                Lines.Add(line);
            }
        }

        /// <summary>
        /// RING: ATA и ожидание CONNECT; событие Ring - когда вызов уже соединен.
        /// </summary>
        private void Answer()
        {
            bool connected;
            lock (CmdLock)
            {
                try
                {
                    Thread.Sleep(200);
                    DrainLines();
                    Log.WriteLine($"Входящий вызов {CallerNumber}");
                    Write(Encoding.ASCII.GetBytes(CSDOutMessages.Answer + "\r"));
                    // Waits up to 60 s for a final result to the answer command.
                    var answer = WaitLine(60000, CSDInMessages.Connect, CSDInMessages.NoCarrier, "NO ANSWER", "BUSY", "ERROR");
                    connected = answer != null && answer.StartsWith(CSDInMessages.Connect);
                    Log.WriteLine($"{CSDOutMessages.Answer} -> {answer}");
                }
                finally
                {
                    // Reset in finally so a failed answer doesn't block the next RING.
                    Answering = 0;
                }
            }
            // Ring is raised after CmdLock is released, so its handler can issue commands,
            // including Disconnect.
            if (connected)
            {
                try
                {
                    Ring?.Invoke();
                }
                catch (Exception ex)
                {
                    Log.WriteLine($"Ошибка при обработке вызова. {ex}");
                    // A handler failure hangs up the call.
                    Disconnect();
                }
            }
        }

        private void OnCallEnded()
        {
            // Leftover bytes are dropped so that the next call's Read doesn't see them.
            lock (DataLock)
                Pending.Clear();
            Disconnected?.Invoke();
            // The signal query is skipped while stopping, and its failures are ignored.
            if (!Stopping)
            {
                try
                {
                    UpdateGSMLevel();
                }
                catch (Exception)
                {
                }
            }
        }

        public override string ToString()
        {
            return $"{Type} {Address}";
        }
    }
}
