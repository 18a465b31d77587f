// Stand-in for the unit's network library (VsComLibPort). Only what ObbeNor calls: a TCP client
// for the line protocol that stubs/LinkBoxUnit serves. READY and VALUE lines from the unit raise
// BridgeReady and BridgeVS2ParameterChanged; REGISTER, SET and EVENT lines go to it.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VsComLibPort
{
    public enum NetworkClientTypes
    {
        WebUI
    }

    /// <summary>
    /// The parameter list handed to the client; the stand-in keeps no parameters in it.
    /// </summary>
    public class ParameterControllerList
    {
    }

    public class NewBridgeParameterEventArgs : EventArgs
    {
        public string name;
        public string value;

        public NewBridgeParameterEventArgs(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class CommErrorParameterEventArgs : EventArgs
    {
        public string header;
        public string message;

        public CommErrorParameterEventArgs(string header, string message)
        {
            this.header = header;
            this.message = message;
        }
    }

    public class NetworkBase
    {
        public delegate void CommErrorExceptionHandler(object sender, CommErrorParameterEventArgs e);
        public event CommErrorExceptionHandler CommErrorException;

        protected void RaiseCommError(string header, string message)
        {
            if (CommErrorException != null) CommErrorException(this, new CommErrorParameterEventArgs(header, message));
        }
    }

    /// <summary>
    /// One connection to a unit. A background thread reads what the unit sends and raises the
    /// events on that thread.
    /// </summary>
    public class NetworkClient : NetworkBase, IDisposable
    {
        public delegate void ConnectedToServerHandler(object sender, EventArgs e);
        public event ConnectedToServerHandler ConnectedToServer;

        public delegate void BridgeVS2ParameterChangedHandler(object sender, NewBridgeParameterEventArgs e);
        public event BridgeVS2ParameterChangedHandler BridgeVS2ParameterChanged;

        public delegate void BridgeReadyHandler(object sender, EventArgs e);
        public event BridgeReadyHandler BridgeReady;

        private string hostName;
        private int listenPort;
        private NetworkClientTypes clientType;
        private Action<Exception, string> exceptionLog;

        private TcpClient client;
        private StreamWriter writer;

        /// <summary>
        /// Records the local host, listen port and client type; the stand-in opens no listener.
        /// </summary>
        public void Initialize(string hostName, int listenPort, NetworkClientTypes clientType, ParameterControllerList parameters, Action<Exception, string> exceptionLog)
        {
            this.hostName = hostName;
            this.listenPort = listenPort;
            this.clientType = clientType;
            this.exceptionLog = exceptionLog;
        }

        /// <summary>
        /// Connects to the unit and starts reading from it; false when the unit can't be reached
        /// within 5 seconds.
        /// </summary>
        public bool ConnectToServer(string ip, int port)
        {
            var tcpClient = new TcpClient();
            try
            {
                if (!tcpClient.ConnectAsync(ip, port).Wait(5000))
                {
                    tcpClient.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                tcpClient.Close();
                this.exceptionLog(ex, "ConnectToServer(" + ip + ")");
                return false;
            }

            this.client = tcpClient;
            this.writer = new StreamWriter(tcpClient.GetStream(), new UTF8Encoding(false));
            this.writer.AutoFlush = true;
            var reader = new StreamReader(tcpClient.GetStream(), Encoding.UTF8);

            if (ConnectedToServer != null) ConnectedToServer(this, EventArgs.Empty);

            var thread = new Thread(() => this.Read(tcpClient, reader));
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        public void Register(string[] names)
        {
            this.Send("REGISTER " + string.Join(" ", names));
        }

        public void SetParameter(string name, string value)
        {
            this.Send("SET " + name + " " + value);
        }

        public void EmitEvent(string name)
        {
            this.Send("EVENT " + name);
        }

        public void CloseConnection()
        {
            var tcpClient = this.client;
            this.client = null;
            if (tcpClient != null)
                tcpClient.Close();
        }

        public void Dispose()
        {
            this.CloseConnection();
        }

        private void Send(string line)
        {
            lock (this.writer)
            {
                this.writer.WriteLine(line);
            }
        }

        /// <summary>
        /// Raises the events for the unit's lines until the connection ends. An end that
        /// CloseConnection did not cause is reported.
        /// </summary>
        private void Read(TcpClient tcpClient, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line == "READY")
                    {
                        if (BridgeReady != null) BridgeReady(this, EventArgs.Empty);
                    }
                    else if (line.StartsWith("VALUE "))
                    {
                        var parts = line.Split(new char[] { ' ' }, 3);
                        if (BridgeVS2ParameterChanged != null) BridgeVS2ParameterChanged(this, new NewBridgeParameterEventArgs(parts[1], parts[2]));
                    }
                }

                if (this.client == tcpClient)
                    this.RaiseCommError("Connection closed", "The unit ended the connection");
            }
            catch (Exception ex)
            {
                if (this.client == tcpClient)
                    this.exceptionLog(ex, "Receive failed");
            }
        }
    }
}
