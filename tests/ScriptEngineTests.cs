/*
 * Checks scripts end to end, both over HTTP and through the console executable. A stylesheet is
 * written to the test folder and requested as a .txs URL. Requests to one TestServer share a
 * DocumentStorage, so one request can store a document that the next one reads back. The console
 * tests copy txs.exe into a fresh folder and run it under mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Txs.Tests
{
    public class ScriptEngineTests
    {
        /// <summary>
        /// This is a format string whose {0} takes the templates. It binds the txs prefix to the
        /// namespace that ScriptEngine treats as commands, and literal result elements then carry
        /// that declaration into the output.
        /// </summary>
        private const string Stylesheet = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\""
            + " xmlns:txs=\"http://sourceforge.net/projects/txs\">{0}</xsl:stylesheet>";
        private const string Echo = "<xsl:template match=\"/\"><result><xsl:copy-of select=\"/*\"/></result></xsl:template>";

        private readonly TestServer server = new TestServer();

        [Fact]
        public void ScriptRunsOnDummyForGetAndOnThePostedXml()
        {
            server.Write("echo.txs", string.Format(Stylesheet, Echo));

            // A GET has no body, so the script runs on a document holding just a dummy element.
            string get = server.Get("/echo.txs");
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", get);
            Assert.Contains("Content-Type: application/xhtml+xml\r\n", get);
            Assert.EndsWith("\r\n\r\n<?xml version=\"1.0\" encoding=\"windows-1252\"?>\r\n"
                + "<result xmlns:txs=\"http://sourceforge.net/projects/txs\"><dummy /></result>", get);

            Assert.Contains("><a>1</a></result>", server.Post("/echo.txs", "  <a>1</a>"));
            Assert.Contains("><dummy /></result>", server.Post("/echo.txs", ""));
            // The UTF-8 bytes are carried as Windows-1252 characters, so Send puts exactly those
            // bytes on the wire, matching the encoding the declaration names.
            string utf8 = TestServer.Windows1252.GetString(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><a>é</a>"));
            Assert.Contains("><a>é</a></result>", server.Post("/echo.txs", utf8));

            // A body that is not well-formed XML is answered with 404.
            Assert.StartsWith("HTTP/1.0 404 ", server.Post("/echo.txs", "<a>"));
        }

        [Fact]
        public void SavedDocumentIsLoadedByTheNextRequestAndWrittenToItsFile()
        {
            string file = Path.Combine(server.Folder, "stored.xml");
            // The content of save n holds a load of m, which runs first because commands resolve
            // children first. So the stored document gets memory in place of the load.
            server.Write("store.txs", string.Format(Stylesheet,
                "<xsl:template match=\"/save\"><r><txs:save name=\"m\"><memory/></txs:save>"
                + "<txs:save name=\"n\" filename=\"" + file + "\"><stored><xsl:copy-of select=\"*\"/><txs:load name=\"m\"/></stored></txs:save>"
                + "</r></xsl:template>"
                + "<xsl:template match=\"/load\"><r><txs:load name=\"n\"/></r></xsl:template>"));

            Assert.EndsWith("<r xmlns:txs=\"http://sourceforge.net/projects/txs\"></r>", server.Post("/store.txs", "<save><x/></save>"));
            Assert.Contains("<stored><x/><memory/></stored>", Regex.Replace(File.ReadAllText(file), "\\s", ""));
            // Only store.txs and stored.xml are in the folder, because save m had no filename and
            // wrote nothing.
            Assert.Equal(2, Directory.GetFiles(server.Folder).Length);

            // With the file deleted, the next load can only come from the storage kept since the
            // previous request.
            File.Delete(file);
            Assert.EndsWith("><stored><x /><memory /></stored></r>", server.Post("/store.txs", "<load/>"));
        }

        [Fact]
        public void FirstUseOfANameLoadsItsExistingFile()
        {
            server.Write("old.xml", "<old/>");
            server.Write("load.txs", string.Format(Stylesheet,
                "<xsl:template match=\"/\"><txs:load name=\"old\" filename=\"" + Path.Combine(server.Folder, "old.xml") + "\"/></xsl:template>"));
            Assert.EndsWith("?>\r\n<old />", server.Get("/load.txs"));
        }

        private static Process Run(string folder, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "txs.exe " + arguments);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            // The copy puts txs.exe in the working directory, where the relative name in the
            // arguments and txs-init.txs are looked up. Closing standard input right away gives
            // the process an immediate end of input.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "txs.exe"), Path.Combine(folder, "txs.exe"));
            Process txs = Process.Start(start);
            txs.StandardInput.Close();
            return txs;
        }

        [Fact]
        public void ConsoleModeRunsTxsInitOnTheArguments()
        {
            string folder = TestServer.NewFolder();
            File.WriteAllText(Path.Combine(folder, "in.xml"), "<in a=\"1\"/>");
            // These braces sit in the Format argument, not in the format string, so they reach the
            // stylesheet intact as an attribute value template naming the second command-line
            // argument.
            File.WriteAllText(Path.Combine(folder, "txs-init.txs"), string.Format(Stylesheet,
                "<xsl:template match=\"/\"><txs:save name=\"out\" filename=\"{txs:args/txs:arg[2]}\">"
                + "<copy><xsl:copy-of select=\"document(txs:args/txs:arg[1])\"/></copy></txs:save></xsl:template>"));
            Process txs = Run(folder, "in.xml out.xml");
            Assert.True(txs.WaitForExit(60000));
            Assert.Contains("<in a=\"1\" />", File.ReadAllText(Path.Combine(folder, "out.xml")));
        }

        [Fact]
        public void ConsoleModeWithoutTxsInitPrintsTheException()
        {
            Process txs = Run(TestServer.NewFolder(), "x");
            // The output is read to the end before waiting, because a full redirected pipe could
            // otherwise keep the process from exiting.
            string output = txs.StandardOutput.ReadToEnd();
            Assert.True(txs.WaitForExit(60000));
            Assert.Contains("txs-init.txs", output);
        }
    }
}
