using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using RedefineImpossible;

namespace Express_Core.Tests
{
    /// <summary>
    /// Starts the program's gateway server for the tests, on its own thread as Program.Main does
    /// (while there are no sensors, as the licence check allows), and connects gateways to it.
    /// </summary>
    public static class GatewayHost
    {
        public const int Port = 3000;
        private static readonly object padlock = new object();
        private static Thread server;

        /// <summary>
        /// Starts the server, or starts it again when a web host's shutdown (Startup.OnShutdown) stopped it.
        /// Call it before adding sensors: a start first removes them, since the licence allows none.
        /// </summary>
        public static void Ensure()
        {
            lock (padlock)
            {
                if (server != null && server.IsAlive && GatewayServer.isRunning)
                    return;
                if (server != null)
                    server.Join();
                TestDb.Ensure();
                Database.ExecuteNonQuery("DELETE FROM Sensor;");
                GatewayServer.isRunning = true;
                server = new Thread(GatewayServer.startServer) { IsBackground = true };
                server.Start();
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        using (new TcpClient("127.0.0.1", Port))
                            return;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
                throw new InvalidOperationException("The gateway server did not start");
            }
        }

        public static Connection Connect()
        {
            Ensure();
            return new Connection();
        }

        /// <summary>Waits until the condition holds (work is done on the server's threads).</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            for (int waited = 0; waited < milliseconds; waited += 50)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        public class Connection : IDisposable
        {
            private readonly TcpClient client = new TcpClient("127.0.0.1", Port);
            private readonly StreamReader reader;
            private readonly StreamWriter writer;

            public Connection()
            {
                client.ReceiveTimeout = 5000;
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            }

            public void Send(string line)
            {
                writer.WriteLine(line);
            }

            /// <summary>The next line the server sends, or null when none comes within the timeout.</summary>
            public string ReadLine()
            {
                try
                {
                    return reader.ReadLine();
                }
                catch (IOException)
                {
                    return null;
                }
            }

            public void Dispose()
            {
                client.Dispose();
            }
        }
    }
}
