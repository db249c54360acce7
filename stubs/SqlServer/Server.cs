// Stand-in for Microsoft SQL Server (2008), which can't be had here: a TDS server on a loopback port
// that Mono's own System.Data.SqlClient talks to with Encrypt=False, running the T-SQL it gets on a
// SQLite database file (Mono.Data.Sqlite). Started by hand as
// "SqlServerStandIn.exe <port> <file>", or in-process by a test with new Server(file) on a free port.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public sealed class Server : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Thread _thread;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>Listens on 127.0.0.1 at the port (0: a free one) for the database file.</summary>
        public Server(string file, int port = 0)
        {
            File = Path.GetFullPath(file);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _thread = new Thread(this.Accept) { IsBackground = true };
            _thread.Start();
        }

        public string File { get; private set; }

        public int Port { get; private set; }

        /// <summary>The connection string of System.Data.SqlClient for this server.</summary>
        public string ConnectionString
        {
            get { return string.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=sa;Encrypt=False", Port); }
        }

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe <port> <file>");
                return 1;
            }
            using (Server server = new Server(args[1], port))
            {
                Console.WriteLine("Listening on 127.0.0.1,{0} for {1}", server.Port, server.File);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(new Session(this, client).Run) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        internal void Closed(TcpClient client)
        {
            lock (_clients)
                _clients.Remove(client);
        }

        /// <summary>Stops listening and closes the connections.</summary>
        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
                foreach (TcpClient client in _clients.ToArray())
                    client.Close();
            _thread.Join();
        }
    }
}
