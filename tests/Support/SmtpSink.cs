/*
 * An in-process SMTP server that takes every mail sent to it so tests can read back what the
 * program mailed. The constructor opens a loopback listener on a port the system picks and starts
 * an accept thread. Each connection gets its own thread, which runs the command dialogue and adds
 * each finished message to a shared list under a lock. Received polls that list from the test
 * thread, and Mail's Header and Body parse the raw text that was stored. Dispose stops the
 * listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Express_Core.Tests
{
    /// <summary>
    /// A tiny SMTP server on a free loopback port that accepts every mail (AUTH LOGIN, no TLS) and
    /// keeps what it received.
    /// </summary>
    public class SmtpSink : IDisposable
    {
        /// <summary>
        /// One message as received: the sign-in it arrived under, its recipients and its raw
        /// header-and-body text.
        /// </summary>
        public class Mail
        {
            /// <summary>
            /// Decoded from AUTH LOGIN and copied onto each later message on the same connection,
            /// so it stays null only when the client never authenticated.
            /// </summary>
            public string User;
            public string Password;
            /// <summary>
            /// One entry per RCPT command, in the order the client sent them.
            /// </summary>
            public List<string> To = new List<string>();
            /// <summary>
            /// The lines between DATA and the lone dot, each ending in CRLF and already
            /// dot-unstuffed; stays empty until DATA completes.
            /// </summary>
            public string Data = string.Empty;

            /// <summary>
            /// Returns the value of the first line starting with the name and a colon, or null when
            /// there is none.
            /// </summary>
            public string Header(string name)
            {
                Match match = Regex.Match(Data, "^" + name + ": (.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                // In multiline mode `$` matches just before the \n, so the \r of CRLF ends up in
                // the group and is trimmed here.
                return match.Success ? match.Groups[1].Value.TrimEnd('\r') : null;
            }

            /// <summary>The body after the headers, with its transfer encoding undone.</summary>
            public string Body
            {
                get
                {
                    // The first blank line ends the headers, and Data always uses CRLF line ends,
                    // so the separator is exactly four characters.
                    int start = Data.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    // With no blank line the whole of Data counts as headers and the body is
                    // empty; trailing line ends from the final CRLF are dropped.
                    string body = start < 0 ? string.Empty : Data.Substring(start + 4).TrimEnd('\r', '\n');
                    // A missing header gives an empty string here, so the body is returned
                    // undecoded.
                    string encoding = (Header("Content-Transfer-Encoding") ?? string.Empty).ToLowerInvariant();
                    if (encoding == "base64")
                        return Encoding.UTF8.GetString(Convert.FromBase64String(body));
                    // Soft line breaks are joined first, then each =XX escape becomes the
                    // character with that code, so "a=3Db" gives "a=b"; the pattern accepts only
                    // uppercase hex.
                    if (encoding == "quoted-printable")
                        return Regex.Replace(body.Replace("=\r\n", string.Empty), "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
                    return body;
                }
            }
        }

        /// <summary>
        /// Port 0 lets the system choose a free port, so several sinks or a real mail server do not
        /// collide.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Mail> mails = new List<Mail>();

        /// <summary>
        /// Read from the bound endpoint after Start, since only then is the chosen port known.
        /// </summary>
        public int Port { get; private set; }

        public SmtpSink()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // A background thread, so a sink that is never disposed does not keep the test process
            // alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The mails received so far, waiting up to five seconds for at least <paramref name="count"/>.</summary>
        public List<Mail> Received(int count)
        {
            // Waits at most WaitFor's default of 5000 ms; it returns a snapshot even when fewer
            // mails came, so callers must check the count themselves.
            GatewayHost.WaitFor(() => { lock (mails) return mails.Count >= count; });
            // The copy is taken under the same lock the serving threads use when adding, so later
            // mails do not change the returned list.
            lock (mails)
                return mails.ToList();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Blocks until a client connects; Dispose's listener.Stop makes this throw.
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // Ends the accept loop once the listener is stopped.
                    return;
                }
                // One thread per connection, so a slow or stuck client does not block the next
                // one.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                // Any exception other than IOException is not caught here and ends this
                // connection's thread.
                Converse(client);
            }
            catch (IOException)
            {
                // The mail client may drop the connection without QUIT.
            }
        }

        private void Converse(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                // Collects commands until DATA completes; a fresh one replaces it for the next
                // message on the connection.
                var mail = new Mail();
                writer.WriteLine("220 sink");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The verb is the first space-separated word, compared in upper case, so
                    // "ehlo" and "EHLO" are treated alike.
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    // Multiline reply: every line but the last uses "250-", and the last one
                    // advertises AUTH LOGIN as the only mechanism.
                    if (verb == "EHLO")
                        writer.Write("250-sink\r\n250 AUTH LOGIN\r\n");
                    else if (verb == "AUTH")
                    {
                        string[] parts = line.Split(' ');
                        // "AUTH LOGIN" alone means the user name comes on the next line after a
                        // 334 prompt; "AUTH LOGIN <value>" carries it as the third word.
                        if (parts.Length < 3)
                            writer.WriteLine("334 VXNlcm5hbWU6");
                        mail.User = Decode(parts.Length < 3 ? reader.ReadLine() : parts[2]);
                        writer.WriteLine("334 UGFzc3dvcmQ6");
                        // The password always comes on its own line after the second 334 prompt.
                        mail.Password = Decode(reader.ReadLine());
                        writer.WriteLine("235 ok");
                    }
                    else if (verb == "RCPT")
                    {
                        mail.To.Add(line.Substring(line.IndexOf(':') + 1).Trim().Trim('<', '>'));
                        writer.WriteLine("250 ok");
                    }
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        var data = new StringBuilder();
                        // Reads until a line with only a dot, or until the stream ends if the
                        // client disconnects mid-message.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        mail.Data = data.ToString();
                        lock (mails)
                            mails.Add(mail);
                        // Credentials carry over so a second message on the same connection keeps
                        // its sign-in, while recipients and data start empty.
                        mail = new Mail { User = mail.User, Password = mail.Password };
                        writer.WriteLine("250 ok");
                    }
                    else if (verb == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
            }
        }

        /// <summary>
        /// Base64-decodes a credential line as UTF-8; a null line, from a closed stream, is treated
        /// as empty and gives an empty string.
        /// </summary>
        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? string.Empty));
        }

        public void Dispose()
        {
            // Only the accept loop ends; connections already open keep running on their own
            // threads until their clients leave.
            listener.Stop();
        }
    }
}
