/*
 * Keeps one TCP connection to a gateway. Start connects and starts a background thread that reads
 * the stream and raises RecDataEvent with each block read. SendMessage writes on the caller's
 * thread, and Stop closes the connection, which also ends the reader.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace TcpHelper
{
    public class TcpClientHelper
    {
        #region Fields

        public delegate void RecData(byte[] d);
        /// <summary>
        /// Handlers run on the reader thread. Blocks follow TCP reads, not message bounds, so one
        /// message may be split across events or joined with the next.
        /// </summary>
        public event RecData RecDataEvent;

        private readonly string _Ip;
        private readonly int _Port;
        private readonly string _Name;
        private TcpClient _Client;
        private NetworkStream _Stream;

        #endregion

        #region Constructor

        public TcpClientHelper(string ip, int port, string name)
        {
            this._Ip = ip;
            this._Port = port;
            this._Name = name;
        }

        #endregion

        #region Method

        /// <summary>
        /// Opens the connection and starts the reader that raises RecDataEvent with each block of
        /// bytes received; returns null on success, the exception otherwise.
        /// </summary>
        public Exception Start()
        {
            try
            {
                this._Client = new TcpClient();
                this._Client.Connect(this._Ip, this._Port);
                this._Stream = this._Client.GetStream();
            }
            catch (Exception ex)
            {
                // A failed connect still leaves the new client in _Client, so it is closed here.
                this._Client?.Close();
                return ex;
            }
            // The reader takes this connection's stream rather than the field, so a later Start
            // does not switch an old reader to the new stream.
            var stream = this._Stream;
            var reader = new Thread(() => this.Read(stream));
            reader.IsBackground = true;
            reader.Name = "PTL gateway " + this._Name;
            reader.Start();
            return null;
        }

        public void Stop()
        {
            this._Client?.Close();
        }

        public void SendMessage(byte[] data)
        {
            // Needs a successful Start first. It writes the whole array and blocks until the
            // stream takes it.
            this._Stream.Write(data, 0, data.Length);
        }

        private void Read(NetworkStream stream)
        {
            byte[] buffer = new byte[1024];
            try
            {
                int count;
                // Read returns 0 once the peer closes, which ends the loop. Stop makes Read throw
                // instead, and the catch below ends the reader.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Each block gets a new array, because buffer is reused for the next read.
                    byte[] d = new byte[count];
                    Array.Copy(buffer, d, count);
                    RecDataEvent?.Invoke(d);
                }
            }
            catch (Exception)
            {
                // The link was stopped or broken: the reader ends.
            }
        }

        #endregion
    }
}
