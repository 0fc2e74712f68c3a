/*
 * Listens on every interface at the given port and hands each accepted connection to a new
 * HttpClient running on its own thread, so accepting continues while clients are served.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Txs
{
    class HttpServer
    {
        string docRoot;
        int port;
        private static DocumentStorage ds;
        public HttpServer(string docRoot, int port, DocumentStorage ds)
        {
            this.docRoot = docRoot;
            this.port = port;
            HttpServer.ds = ds;
        }
        public void Execute()
        {
            TcpListener tl = new TcpListener(IPAddress.Any, port);
            tl.Start();
            while (true)
            {
                try
                {
                    TcpClient client = tl.AcceptTcpClient();
                    HttpClient hc = new HttpClient(docRoot, client, ds);
                    Thread t = new Thread(new ThreadStart(hc.Execute));
                    t.Start();
                }
                catch (NullReferenceException)
                {
                    return;
                }
                catch {}
            }
        }
    }
}
