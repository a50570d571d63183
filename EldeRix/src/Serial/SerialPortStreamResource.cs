/*
 * Wraps a ComPort as both an IStreamResource and an IConnection, so a serial line can be read,
 * written, started and stopped like the program's other connections. The constructor only records
 * values. Start loads the real port settings from DBResource by ID, opens a new ComPort and caches
 * its stream. Only after that do the read and write members have a port to work on. Synchronous
 * reads go through ComPort.Read and copy the returned bytes into the caller's buffer, while the
 * Begin/End members use the cached stream. IsStartedChanged fires when Start opens the port and
 * whenever Stop runs.
 */
using System;
using System.IO;
using System.Net.Sockets;
using TordeMex;
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Log;
using Extensions.Port;

namespace EldeRix.Serial
{
    public class SerialPortStreamResource : IStreamResource, IConnection
    {
        public event Action<IConnection> IsStartedChanged;

        /// <summary>
        /// Start sets this to true only when Port.Open succeeds. Every Stop sets it to false, even
        /// one whose close failed.
        /// </summary>
        public bool IsStarted { get; set; }

        /// <summary>
        /// The constructor formats this as "name:speed". Start rebuilds it from the stored settings
        /// as "name - speed", so its form changes after the first Start.
        /// </summary>
        public string Address { get; private set; }

        public ConnectionTypes Type { get; } = ConnectionTypes.COMClient;
        public int ReadTimeout { get; set; } = 1000;
        /// <summary>
        /// Reports 0 until Start has created Port. After that it is the port's count of bytes
        /// waiting to be read.
        /// </summary>
        public int Available
        {
            get { return Port == null ? 0 : Port.BytesToRead; }
        }
        public int ReceiveBufferSize { get; set; }
        public int SendBufferSize { get; set; }
        public int WriteTimeout { get; set; }

        /// <summary>
        /// Each Start replaces Port. PortStream is taken from it only after a successful open, and
        /// Stop sets PortStream to null.
        /// </summary>
        private ComPort Port { get; set; }
        private Stream PortStream { get; set; }
        /// <summary>
        /// The logger is created on the first Start and kept afterwards, so its name carries the
        /// Description and Address from that first Start.
        /// </summary>
        private ILogger Log { get; set; }

        public uint ID { get; }
        public bool IsUsed { get; set; }
        public string Description { get; set; }
        
        /// <summary>
        /// PortName and PortSpeed come from the constructor and are used only by ToString. The port
        /// that actually opens uses the stored settings instead.
        /// </summary>
        private string PortName { get; }
        private int PortSpeed { get; }

        public SerialPortStreamResource(string portName, int portSpeed, uint id, bool isUsed, string description)
        {
            PortName = portName;
            PortSpeed = portSpeed;
            Address = string.Format("{0}:{1}", portName, portSpeed);
            ID = id;
            IsUsed = isUsed;
            Description = description;
        }

        /// <summary>
        /// Copies the bytes ComPort returns to the start of buffer. The buffer must hold at least
        /// that many bytes, or Array.Copy throws. The log shows the whole buffer, so older bytes
        /// past the returned count appear in it too.
        /// </summary>
        public int Read(byte[] buffer)
        {
            var data = Port.Read(ReadTimeout);
            Array.Copy(data, buffer, data.Length);
            Log.Debug(string.Format("Read : {0}", BitConverter.ToString(buffer).Replace('-', ' ')));
            return data.Length;
        }

        /// <summary>
        /// Works like Read(byte[]), but uses the given timeout instead of ReadTimeout.
        /// </summary>
        public int Read(byte[] buffer, int timeout)
        {
            var data = Port.Read(timeout);
            Array.Copy(data, buffer, data.Length);
            Log.Debug(string.Format("Read : {0}", BitConverter.ToString(buffer).Replace('-', ' ')));
            return data.Length;
        }

        /// <summary>
        /// Copies at most count bytes and returns how many were copied; received bytes past count
        /// are dropped.
        /// </summary>
        public int Read(byte[] buffer, int count, int timeout)
        {
            var res = Port.Read(timeout);
            // For example, with count 4 and 10 bytes received, 4 are copied and 4 is returned,
            // while the log line below shows all 10 received bytes.
            Array.Copy(res, buffer, Math.Min(count, res.Length));
            Log.Debug(string.Format("Read : {0}", BitConverter.ToString(res).Replace('-', ' ')));
            return Math.Min(count, res.Length);
        }

        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            // Reads straight from the port's stream into buffer, starting at offset.
            return Port.GetStream().Read(buffer, offset, count);
        }

        public IAsyncResult BeginRead(byte[] buffer, AsyncCallback callback, object state)
        {
            // The Begin/End members work on the PortStream cached by Start, and Stop sets it to
            // null.
            return PortStream.BeginRead(buffer, 0, buffer.Length, callback, state);
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return PortStream.BeginRead(buffer, offset, size, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return PortStream.EndRead(asyncResult);
        }
        
        public int Write(byte[] buffer)
        {
            Port.Write(buffer);
            Log.Debug(string.Format("Write : {0}", BitConverter.ToString(buffer).Replace('-', ' ')));
            return buffer.Length;
        }
        public int Write(byte[] buffer, int timeout)
        {
            Log.Debug(string.Format("Write : {0}", BitConverter.ToString(buffer).Replace('-', ' ')));
            return Write(buffer);
        }

        public IAsyncResult BeginWrite(byte[] buffer, AsyncCallback callback, object state)
        {
            return PortStream.BeginWrite(buffer, 0, buffer.Length, callback, state);
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return PortStream.BeginWrite(buffer, offset, size, callback, state);
        }
        
        public int EndWrite(IAsyncResult asyncResult)
        {
            PortStream.EndWrite(asyncResult);
            return 1;
        }


        /// <summary>
        /// Errors from Stop are ignored, so Start always runs.
        /// </summary>
        public void Restart()
        {
            try
            {
                Stop();
            }
            catch(Exception) { }
            Start();
        }

        public void Start()
        {
            // The settings are looked up by ID. If they are missing, or are not serial settings,
            // NotSupportedException is thrown before any port is touched.
            var set = DBResource.Instance.GetConnectionInfo(ID).Settings?.ConnectionSetting as SerialPortConnectionSetting;
            if (set == null)
            {
                throw new NotSupportedException("Неподдерживаемая конфигурация");
            }
            
            Address = string.Format("{0} - {1}", set.ComPortName, set.ComPortSpeed);

            if (Log == null)
            {
                Log = EldeRix.Log.Logger.GetLogger(Logger.LoggerTypes.File, this, string.Format("{0} {1} {2}", Description, Type, Address));
            }
            Log.WriteLine(string.Format("Открытие COM порта {0} : {1}, DataBits = {2}", set.ComPortName, set.ComPortSpeed, set.DataBits));

            // Each Start builds a new ComPort from the stored name, speed, data bits and stop
            // bits.
            Port = new ComPort(new ComSettings(set.ComPortName, set.ComPortSpeed, set.DataBits, set.StopBits));
            try
            {
                Port.Open();
                PortStream = Port.GetStream();
                IsStarted = true;
                OnIsStartedChanged(this);
            }
            catch (Exception e)
            {
                // A failed open is logged and swallowed. Start returns normally, IsStarted keeps
                // its earlier value and no event fires, so callers must check IsStarted.
                Log.WriteLine(string.Format("Ошибка при открытии порта. {0}", e));
            }
        }

        public void Stop()
        {
            Log.WriteLine("Закрытие COM порта");
            Log.Save();
            // Close errors are ignored. The finally block below still clears IsStarted and raises
            // IsStartedChanged.
            try
            {
                Port.Close();
                PortStream = null;
            }
            catch (Exception) { }
            finally
            {
                IsStarted = false;
                OnIsStartedChanged(this);
            }
        }

        public IStreamResource GetStreamResource(params object[] parameters)
        {
            return this;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} - {2}", Type, PortName, PortSpeed);
        }

        /// <summary>
        /// Raises IsStartedChanged only when at least one handler is attached.
        /// </summary>
        protected virtual void OnIsStartedChanged(IConnection obj)
        {
            if (IsStartedChanged != null)
                IsStartedChanged(obj);
        }
    }
}
