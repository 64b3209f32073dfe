/*
 * Runs a minimal SMTP server on a background thread and serves one client at a time. It answers
 * every command with a positive reply and stores the text of each DATA section in Messages, which
 * the update tests search for the notification mail. Start must run before Port is read, because
 * the port is known only after binding to port 0. Stop closes the listener, which ends the accept
 * loop.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Drarotro.Tests.AutoUpdateService
{
    /// <summary>
    /// A local SMTP listener on a free loopback port that keeps each message it receives (headers and body).
    /// </summary>
    internal sealed class SmtpListener
    {
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// The serving thread adds to this list while holding a lock on the list itself.
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        public int Port { get; private set; }

        public void Start()
        {
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = mListener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                    using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        // The 220 greeting has to come first, because an SMTP client waits for it
                        // before sending its first command.
                        writer.WriteLine("220 localhost SMTP");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Commands are matched case-insensitively by upper-casing them.
                            // Anything other than DATA or QUIT, such as HELO, MAIL FROM or RCPT
                            // TO, gets 250 OK, so no sender or recipient is ever refused.
                            string command = line.ToUpperInvariant();
                            if (command.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                                StringBuilder message = new StringBuilder();
                                // The message ends at a line holding only a dot, and the
                                // terminator is not stored; lines that start with an extra dot are
                                // kept as received.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    message.AppendLine(line);
                                lock (Messages)
                                    Messages.Add(message.ToString());
                                writer.WriteLine("250 OK");
                            }
                            else if (command.StartsWith("QUIT"))
                            {
                                writer.WriteLine("221 Bye");
                                break;
                            }
                            else
                            {
                                writer.WriteLine("250 OK");
                            }
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (System.ObjectDisposedException)
            {
            }
        }
    }
}
