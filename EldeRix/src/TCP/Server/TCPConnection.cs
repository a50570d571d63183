/*
 * Wraps an accepted client socket and starts an asynchronous receive into a 128-byte buffer as
 * soon as it is constructed. A byte handler can be set and cleared with the start and stop
 * methods, and Close disconnects the socket and then closes it.
 */
using System;
using System.Net.Sockets;
using EldeRix.Domain;

namespace EldeRix.TCP.Server
{
    internal class TCPConnection : Extensions.Templates.PropertyChangedBase
    {
        private Socket _clientSocket;

        public Socket ClientSocket
        {
            get => _clientSocket;
            private set
            {
                if (_clientSocket == value)
                    return;
                _clientSocket = value;
                RaisePropertyChanged();
            }
        }

        private Action<byte> PreprocessingMessagesFunc { get; set; }

        private byte[] ReceiveBuffer { get; set; }

        public TCPConnection(Socket clientSocket)
        {
            // ClientSocket is assigned before the receive starts because BeginReceive is called
            // through that property.
            ClientSocket = clientSocket;
            ReceiveBuffer = new byte[128];
            ClientSocket.BeginReceive(ReceiveBuffer, 0, ReceiveBuffer.Length, SocketFlags.None,
                ReceiveMessageCallback, null);
        }

        public void StartPreprocessingMessages(Action<byte> preprocessingFunction)
        {
            PreprocessingMessagesFunc = preprocessingFunction;
        }

        public void StopPreprocessingMessages()
        {
            PreprocessingMessagesFunc = null;
        }

        private void ReceiveMessageCallback(IAsyncResult asyncResult)
        {
        }

        /// <summary>
        /// Disconnect and Close each have their own try, so a failed disconnect, as on a socket
        /// that has already dropped, still lets Close run; 2000 is passed as the timeout for
        /// sending queued data.
        /// </summary>
        public void Close()
        {
            try
            {
                ClientSocket.Disconnect(false);
            }
            catch (Exception)
            {
            }

            try
            {
                ClientSocket.Close(2000);
            }
            catch (Exception)
            {
            }
        }
    }
}
