/*
 * Presents web access as both a connection and a stream resource: every byte read and write member
 * throws NotSupportedException, and text is fetched through DownloadString. Start and Stop only
 * flip IsStarted and notify subscribers, and GetStreamResource returns the object itself, so one
 * instance serves as the connection and as its resource.
 */
using System;
using System.Net;
using System.Text;
using TordeMex;
using EldeRix.Domain;

namespace EldeRix.TCP.Web
{
    public class WebClientStreamResource : WebClient, IConnection, IStreamResource
    {
        public ConnectionTypes Type { get; } = ConnectionTypes.WebClient;

        public WebClientStreamResource(uint id, bool isUsed = false)

        {
            ID = id;
            Address = "";
            // A null Proxy sends requests directly, without the system proxy.
            Proxy = null;
            IsUsed = isUsed;
            // UTF-8 is the encoding that DownloadString copies into each request client.
            Encoding = Encoding.UTF8;
        }

        public event Action<IConnection> IsStartedChanged;
        public uint ID { get; }
        public bool IsStarted { get; private set; }
        public bool IsUsed { get; set; }
        public string Address { get; }
        /// <summary>
        /// Available has no setter and is never assigned, so it always reads 0.
        /// </summary>
        public int Available { get; }
        public int ReceiveBufferSize { get; set; }
        public int SendBufferSize { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public int Read(byte[] buffer) => throw new NotSupportedException();

        public int Read(byte[] buffer, int timeout) => throw new NotSupportedException();

        public int Read(byte[] buffer, int count, int timeout) => throw new NotSupportedException();

        public int Read(byte[] buffer, int offset, int count, int timeout) => throw new NotSupportedException();

        public IAsyncResult BeginRead(byte[] buffer, AsyncCallback callback, object state) => throw new NotSupportedException();

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state) => throw new NotSupportedException();

        public int EndRead(IAsyncResult asyncResult) => throw new NotSupportedException();

        public int Write(byte[] buffer) => throw new NotSupportedException();

        public int Write(byte[] buffer, int timeout) => throw new NotSupportedException();

        public IAsyncResult BeginWrite(byte[] buffer, AsyncCallback callback, object state) => throw new NotSupportedException();

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state) => throw new NotSupportedException();

        public int EndWrite(IAsyncResult asyncResult) => throw new NotSupportedException();

        /// <summary>
        /// Each call uses a new WebClient that copies this instance's proxy and encoding and is
        /// disposed afterwards, so calls made at the same time each get their own client;
        /// BaseAddress is set to the same address that is then requested.
        /// </summary>
        new public string DownloadString(string address)
        {
            using (var webClient = new WebClient
            {
                Proxy = Proxy,
                BaseAddress = address,
                Encoding = Encoding
            })
                return webClient.DownloadString(address);
        }

        /// <summary>
        /// Same as the string overload; the Uri is turned into text for BaseAddress.
        /// </summary>
        new public string DownloadString(Uri address)
        {
            using (var webClient = new WebClient
            {
                Proxy = Proxy,
                BaseAddress = address.ToString(),
                Encoding = Encoding
            })
                return webClient.DownloadString(address);
        }

        /// <summary>
        /// Restart only marks the resource as started and, unlike Start, raises no
        /// IsStartedChanged.
        /// </summary>
        public void Restart()
        {
            IsStarted = true;
        }

        public void Start()
        {
            IsStarted = true;
            IsStartedChanged?.Invoke(this);
        }

        public void Stop()
        {
            IsStarted = false;
            IsStartedChanged?.Invoke(this);
        }

        public IStreamResource GetStreamResource(params object[] parameters)
        {
            return this;
        }
    }
}
