using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using RedefineImpossible;

namespace Express_Core.Tests
{
    /// <summary>
    /// Starts the program's gateway server once per test run, on its own thread as Program.Main does
    /// (while there are no sensors, as the licence check allows), and connects gateways to it.
    /// </summary>
    public static class GatewayHost
    {
        public const int Port = 3000;
        private static readonly object padlock = new object();
        private static bool started;

        public static void Ensure()
        {
            lock (padlock)
            {
                // A disposed WebApp stops the server (Startup's shutdown handler clears isRunning):
                // wait until it has closed its port, then start it again.
                if (started && GatewayServer.isRunning)
                    return;
                if (started && !WaitFor(() => !Listening()))
                    throw new InvalidOperationException("The stopped gateway server still listens");
                started = false;
                GatewayServer.isRunning = true;
                TestDb.Ensure();
                Database.ExecuteNonQuery("DELETE FROM Sensor;");
                new Thread(GatewayServer.startServer) { IsBackground = true }.Start();
                started = WaitFor(Listening, 10000);
                if (!started)
                    throw new InvalidOperationException("The gateway server did not start");
            }
        }

        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port)) { return true; }
            }
            catch (SocketException)
            {
                return false;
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
