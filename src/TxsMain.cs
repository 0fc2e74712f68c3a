/*
 * Picks a mode from the command line. With no arguments and no txs-init.txs beside the executable,
 * it starts the web server on port 33000, serving the current directory. Otherwise it wraps the
 * arguments in an XML document and runs txs-init.txs once with it. Both modes share one
 * DocumentStorage, and any exception is printed before waiting for Enter.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.XPath;


namespace Txs
{
    class TxsMain
    {
        public static void Main()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // Strips the trailing run of letters, digits and dots from the executable path,
            // leaving its directory: "C:\tools\txs.exe" gives "C:\tools\txs-init.txs".
            Regex re = new Regex("[A-Za-z0-9\\.]+$");
            string txsinitspath = re.Replace(args[0], "") + "txs-init.txs";
            DocumentStorage ds = new DocumentStorage(50);
            try
            {
                if (args.Length == 1 && !File.Exists(txsinitspath))
                {
                    // mode webserver
                    int port = 33000;
                    HttpServer hs = new HttpServer(".", port, ds);
                    Thread t = new Thread(new ThreadStart(hs.Execute));
                    t.Start();
                }
                else
                {
                   // console mode
                    string xmlargs = @"<txs:args xmlns:txs=""http://sourceforge.net/projects/txs"">";
                    for (int i=1; i<args.Length; i++)
                    {
                        // Splits any "]]>" across two CDATA sections so the argument survives
                        // intact: "a]]>b" becomes "a]]]]><![CDATA[>b".
                        xmlargs += "<txs:arg><![CDATA[" + args[i].Replace("]]>", "]]]]><![CDATA[>") + "]]></txs:arg>";
                    }
                    xmlargs += "</txs:args>";
                    Txs.ScriptEngine.Execute(txsinitspath, xmlargs, ds);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Console.ReadLine();
            }
        }
    }    
}
