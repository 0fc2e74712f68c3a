/*
 * Starts a real HttpServer on a background thread for each instance, serving a new temporary
 * folder on a loopback port. Offers helpers that write files there, send raw request text, build
 * GET and POST requests and split off the body. All text passes through Windows-1252, so each
 * character maps to exactly one byte in both directions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// HttpServer and HttpClient keep their DocumentStorage in a static field, as the program has one:
// test servers run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Txs.Tests
{
    /// <summary>
    /// An HttpServer joined as TxsMain joins it, serving a new temporary folder on a free loopback port.
    /// </summary>
    class TestServer
    {
        public static readonly Encoding Windows1252 = Encoding.GetEncoding(1252);
        public readonly string Folder;
        public readonly int Port;

        public TestServer()
        {
            Folder = NewFolder();
            // Listening on port 0 makes the system pick a free port; the probe is stopped at once
            // so HttpServer can bind that number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpServer hs = new HttpServer(Folder, Port, new DocumentStorage(50));
            Thread t = new Thread(new ThreadStart(hs.Execute));
            // A background thread does not keep the test process alive after the tests finish.
            t.IsBackground = true;
            t.Start();
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "txs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Write(string file, string text)
        {
            string path = Path.Combine(Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>Sends raw request text and reads the response until the server closes.</summary>
        public static string Send(int port, string request)
        {
            // Any SocketException, including a refused connection before the server listens, leads
            // to a 100 ms wait and a retry. The 101st failure is rethrown, after about ten seconds
            // of waiting.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    using (MemoryStream response = new MemoryStream())
                    {
                        NetworkStream ns = client.GetStream();
                        byte[] bytes = Windows1252.GetBytes(request);
                        ns.Write(bytes, 0, bytes.Length);
                        // CopyTo returns only when the server closes the connection, so a request
                        // that keeps the connection open blocks here.
                        ns.CopyTo(response);
                        return Windows1252.GetString(response.ToArray());
                    }
                }
                catch (SocketException)
                {
                    if (tries == 100) throw;
                    Thread.Sleep(100);
                }
            }
        }

        public string Get(string url, string headers = "")
        {
            // Extra headers must each end in CRLF, because they are placed right before the Host
            // line.
            return Send(Port, "GET " + url + " HTTP/1.1\r\n" + headers + "Host: x\r\n\r\n");
        }

        public string Post(string url, string body)
        {
            // Content-Length is the Windows-1252 byte count, which is what Send writes for the
            // body.
            return Send(Port, "POST " + url + " HTTP/1.1\r\nContent-Length: "
                + Windows1252.GetByteCount(body) + "\r\n\r\n" + body);
        }

        public static string Body(string response)
        {
            // If there is no blank line, IndexOf gives -1 and the body starts at index 3.
            return response.Substring(response.IndexOf("\r\n\r\n") + 4);
        }
    }
}
