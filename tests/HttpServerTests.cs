/*
 * Drives a live HttpServer through raw sockets. Checks status lines, headers and bodies for the
 * credits page, built-in images, folder files and indexes, refused requests, and a kept-alive
 * connection. Each test gets its own TestServer, so files one test writes never show in another's
 * folder. The last test instead launches the built executable and expects it on its default port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Txs.Tests
{
    public class HttpServerTests
    {
        private readonly TestServer server = new TestServer();

        /// <summary>
        /// Reads the first Content-Length header; if there is none, the group is empty and
        /// int.Parse throws, which fails the test.
        /// </summary>
        private static int ContentLength(string response)
        {
            return int.Parse(Regex.Match(response, "Content-Length: (\\d+)").Groups[1].Value);
        }

        [Fact]
        public void CreditsPageIsServedInEnglishOrFrenchWithItsLength()
        {
            string english = server.Get("/");
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", english);
            Assert.Contains("Author: ", english);
            // Send decodes with Windows-1252, one character per byte, so the body's character
            // count equals the byte count the header announces.
            Assert.Equal(ContentLength(english), TestServer.Body(english).Length);

            string french = server.Get("/credits.htm", "Accept-Language: fr-FR,fr\r\n");
            Assert.Contains("Auteur: ", french);
            Assert.Contains("&lang=fr\">Télécharger FireFox", french);
            Assert.Equal(ContentLength(french), TestServer.Body(french).Length);
        }

        /// <summary>
        /// Each magic prefix is written as the Windows-1252 characters for the format's leading
        /// bytes, which matches how Send decodes the response.
        /// </summary>
        [Theory]
        [InlineData("/favicon.ico", "\0\0\u0001\0")]
        [InlineData("/internal_files/txs-logo.gif", "GIF8")]
        [InlineData("/internal_files/txs-photo.jpg", "ÿØÿ")]
        [InlineData("/internal_files/firefox.png", "‰PNG")]
        public void BuiltInImagesAreServedWithTheirLength(string url, string magic)
        {
            string response = server.Get(url);
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", response);
            Assert.StartsWith(magic, TestServer.Body(response));
            Assert.Equal(ContentLength(response), TestServer.Body(response).Length);
        }

        [Fact]
        public void FilesAndIndexesAreServedWithTheirType()
        {
            server.Write("a.txt", "plain");
            server.Write("d/index.xhtml", "<xhtml/>");
            server.Write("d/index.htm", "htm");
            server.Write("d/index.html", "html");

            string file = server.Get("/a.txt");
            Assert.Equal("plain", TestServer.Body(file));
            // A .txt file is sent with no Content-Type header at all.
            Assert.DoesNotContain("Content-Type", file);
            // %61 and %2E are percent escapes for the letter a and the dot, so this requests a.txt
            // again.
            Assert.Equal("plain", TestServer.Body(server.Get("/%61%2Etxt")));

            // With index.xhtml, index.htm and index.html all present, the folder request returns
            // index.xhtml.
            string index = server.Get("/d/");
            Assert.Equal("<xhtml/>", TestServer.Body(index));
            Assert.Contains("Content-Type: application/xhtml+xml\r\n", index);
        }

        [Theory]
        [InlineData("GET /../x HTTP/1.1", "HTTP/1.0 403 ")]
        [InlineData("GET /missing.txt HTTP/1.1", "HTTP/1.0 404 ")]
        [InlineData("PUT /a.txt HTTP/1.1", "HTTP/1.0 501 ")]
        public void RefusedRequestsGetTheirStatus(string requestLine, string status)
        {
            server.Write("a.txt", "plain");
            // Refusals come back with an HTTP/1.0 status line, unlike the HTTP/1.1 line of served
            // content.
            Assert.StartsWith(status, TestServer.Send(server.Port, requestLine + "\r\n\r\n"));
        }

        [Fact]
        public void KeepAliveConnectionAnswersTwoRequests()
        {
            server.Write("a.txt", "plain");
            // The second request asks to close, so the server ends the connection and Send stops
            // reading after both responses.
            string text = TestServer.Send(server.Port,
                "GET /a.txt HTTP/1.1\r\nConnection: Keep-Alive\r\n\r\nGET /a.txt HTTP/1.1\r\nConnection: close\r\n\r\n");
            Assert.Equal(2, Regex.Matches(text, "200 OK\r\nContent-Length: 5\r\n").Count);
            Assert.EndsWith("\r\n\r\nplain", text);
        }

        [Fact]
        public void ExeWithNoArgumentsServesTheCurrentFolderOnPort33000()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "txs.exe") + "\"");
            start.WorkingDirectory = TestServer.NewFolder();
            start.UseShellExecute = false;
            Process txs = Process.Start(start);
            try
            {
                // Send retries refused connections, which gives the new process time to start
                // listening.
                string response = TestServer.Send(33000, "GET / HTTP/1.1\r\n\r\n");
                Assert.Contains("Txs XML script server", response);
            }
            finally
            {
                Process.GetProcessById(txs.Id).Kill();
            }
        }
    }
}
