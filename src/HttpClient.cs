/*
 * Serves one accepted TCP connection as a small HTTP server. It reads the request line and headers
 * in Windows-1252 and reads any POST body. It maps the URL to a backslash path under the document
 * root, then answers with a built-in credits page or image, the output of a .txs script, or a raw
 * file. Execute repeats this for each request while keep-alive holds, and Error writes a short
 * status page through the same writer. A static counter shared by all instances tracks live
 * connections and drives both overload refusal and keep-alive throttling.
 */
using System;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;

namespace Txs
{
    class HttpClient
    {
        /// <summary>
        /// Number of connections currently inside Execute across all instances, changed only
        /// through Interlocked: incremented on entry and decremented in the finally block.
        /// </summary>
        private static int nbthreads = 0;
        private TcpClient client;
        private NetworkStream ns;
        private StreamReader sr;
        private StreamWriter sw;
        private FileInfo docRootFile;
        /// <summary>
        /// Not reset between requests, so a later request on the same connection without a
        /// Connection header keeps the previous request's value.
        /// </summary>
        private bool keepAlive = false;
        /// <summary>
        /// Reset for each request and set from Accept-Language; it only picks the French or English
        /// text on the credits page.
        /// </summary>
        private bool francais = false;
        /// <summary>
        /// Static, so each new instance overwrites it and every script call runs against the
        /// storage passed to the most recent constructor.
        /// </summary>
        private static DocumentStorage ds;
       
        public HttpClient (string docRoot, TcpClient client, DocumentStorage ds)
        {
            // Concatenations such as docRootFile + path use the path as it was given, while
            // FullName is used later for the containment check.
            this.docRootFile = new FileInfo(docRoot);
            this.client = client;
            HttpClient.ds = ds;
        }

        public void Execute()
        {
            try
            {
                // Incremented before the overload check so this connection counts itself: the
                // 101st concurrent connection receives 502 and is closed.
                Interlocked.Increment(ref nbthreads);
                ns = client.GetStream();
                // Code page 1252 maps each byte to exactly one char, so char counts equal byte
                // counts in Content-Length, and the UTF-8 re-decoding further down can recover the
                // original bytes.
                sr = new StreamReader(ns, Encoding.GetEncoding(1252));
                sw = new StreamWriter(ns, Encoding.GetEncoding(1252));
        
                if (nbthreads > 100)
                {
                    Error(502, "Serveur temporairement surchargé");
                }
                else
                {
                    while (true)
                    {
                        // A read failure is treated like end of stream: the request loop ends and
                        // the connection is closed.
                        string request = null;
                        try
                        {
                            request = sr.ReadLine();
                        }
                        catch
                        {}
                        if (request == null) break;

                        // The request line is split on spaces, so "GET /a%20b HTTP/1.1" gives
                        // method "GET" and url "/a%20b".
                        string[] firstLine = request.Split(' ');
                        string method = firstLine[0];
                        if (method != "GET" && method != "POST")
                        {
                            // Unsupported methods get 501 and end the connection regardless of
                            // keep-alive.
                            Error(501, "Méthode " + method + " non implémentée");
                            break;
                        }
                        string url = firstLine[1];
                        int i = 0;
                        // Percent-decodes in place. HexUnescape decodes the escape at i and
                        // advances i past it, and the string is rebuilt around the decoded char.
                        // Subtracting the shrink realigns i. Example: "/a%41b" with i=2 returns
                        // 'A' and i=5, giving "/aAb"; the length drops by 2, so i=3 points at 'b'.
                        // A '%' not followed by hex comes back unchanged with i advanced by one,
                        // and a decoded '%' from %25 is not rescanned.
                        while ((i = url.IndexOf("%", i)) != -1)
                        {
                            int length = url.Length;
                            url = url.Substring(0, i) + Uri.HexUnescape(url, ref i) + url.Substring(i);
                            i -= length - url.Length;
                        }
                        request = null;
                        try
                        {
                            request = sr.ReadLine();
                        }
                        catch
                        {}
                        if (request == null) break;

                        string headerTag = null;
                        long contentLength = 0;
                        francais = false;
                        // Headers run until the blank line; a continuation line starting with
                        // whitespace is skipped rather than appended to the previous header.
                        while (request != "")
                        {
                            if (!(headerTag != null && Char.IsWhiteSpace(request[0])))
                            {
                                int j = request.IndexOf(":");
                                if (j == -1)
                                {
                                    Error(400, "Mauvais entête: " + request);
                                    // Returning still runs the finally block, so the connection is
                                    // closed and the counter decremented.
                                    return;
                                }
                                // Names are lowercased and values trimmed; only Connection,
                                // Content-Length and Accept-Language affect the response.
                                headerTag = request.Substring(0, j).ToLower();
                                string headerValue = request.Substring(j + 1).Trim();
                                if (headerTag == "connection")
                                    keepAlive = headerValue.ToLower() == "keep-alive";
                                if (headerTag == "content-length")
                                    contentLength = Int64.Parse(headerValue);
                                if (headerTag == "accept-language")
                                    francais = headerValue.ToLower().StartsWith("fr");
                            }
                            request = null;
                            try
                            {
                                request = sr.ReadLine();
                            }
                            catch
                            {}
                            // End of stream inside the headers leaves only this loop; the request
                            // is still answered with the headers read so far.
                            if (request == null) break;
                        }
                        
                        string content = null;
                        if (method == "POST")
                        {
                            // Reads exactly contentLength chars in chunks of at most 4096: a
                            // 10000-byte body is read as 4096, 4096, then 1808. It stops early if
                            // the stream returns 0, and content stays null when no body arrives.
                            char[] chunk = new char[4096];
                            int nchars;
                            while (contentLength > 0 && (nchars = sr.Read(chunk, 0, (int)Math.Min(contentLength, chunk.Length))) != 0)
                            {
                                content += new string(chunk, 0, nchars);
                                contentLength -= nchars;
                            }
                            if (content != null)
                            {
                                // Matches a <?...?> processing instruction, normally the XML
                                // declaration.
                                Regex xmldeclre = new Regex("<\\?[^\\?]*\\?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                Match matchxmldecl = xmldeclre.Match(content);
                                if (matchxmldecl.Success)
                                {
                                    // Only a double-quoted encoding attribute is recognised.
                                    Regex encre = new Regex("encoding\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                    Match matchenc = encre.Match(matchxmldecl.Groups[0].Value);
                                    if (matchenc.Success)
                                    {
                                        switch (matchenc.Groups[1].Value.ToLower())
                                        {
                                            case "utf-8":
                                                // The body was decoded as 1252, so UTF-8 text
                                                // arrives with each byte as its own char: "é", sent
                                                // as C3 A9, reads as "Ã©". Re-encoding to 1252
                                                // restores the bytes, and decoding them as UTF-8
                                                // gives "é" again.
                                                Encoding enc = Encoding.GetEncoding(1252);
                                                byte[] doubleutf8bytes = enc.GetBytes(content);
                                                content = Encoding.UTF8.GetString(doubleutf8bytes);
                                                break;
                                        }
                                    }
                                }
                                // Replace removes every <?...?> match, not only the first, and
                                // leading whitespace is then stripped so the script receives text
                                // starting at the root element.
                                content = xmldeclre.Replace(content, "");
                                Regex spacesbeforexmldeclre = new Regex("^\\s+");
                                content = spacesbeforexmldeclre.Replace(content, "");
                            }
                        }

                        // Keep-alive is honoured only while 10 or fewer connections are active;
                        // otherwise the connection closes after this response.
                        keepAlive &= nbthreads <= 10;
                        
                        try
                        { 
                            // Slashes become backslashes and a single trailing "?" is dropped; any
                            // other query text stays part of the path.
                            string path = url.Replace('/','\\');
                            if (path.EndsWith("?"))
                            {
                                path = path.Substring(0,path.Length-1);
                            }
                            // Index files are tried in this order. Once one is appended the path
                            // no longer ends with a backslash, so the first existing file among
                            // .txs, .xforms, .xhtml, .htm and .html wins.
                            if (path.EndsWith("\\") && File.Exists(docRootFile + path + "index.txs"))
                            {
                                path += "index.txs";
                            }
                            if (path.EndsWith("\\") && File.Exists(docRootFile + path + "index.xforms"))
                            {
                                path += "index.xforms";
                            }
                            if (path.EndsWith("\\") && File.Exists(docRootFile + path + "index.xhtml"))
                            {
                                path += "index.xhtml";
                            }
                            if (path.EndsWith("\\") && File.Exists(docRootFile + path + "index.htm"))
                            {
                                path += "index.htm";
                            }
                            if (path.EndsWith("\\") && File.Exists(docRootFile + path + "index.html"))
                            {
                                path += "index.html";
                            }
                            // A bare root with none of those index files shows the built-in
                            // credits page.
                            if (path == "\\")
                            {
                                path = "\\internal_files\\credits.htm";
                            }
                            // Built-in credits and favicon are used only when the document root
                            // lacks its own copy.
                            if (path == "\\credits.htm" && !File.Exists(docRootFile + "\\credits.htm"))
                            {
                                path = "\\internal_files\\credits.htm";
                            }
                            if (path == "\\favicon.ico" && !File.Exists(docRootFile + "\\favicon.ico"))
                            {
                                path = "\\internal_files\\favicon.ico";
                            }
                            // Paths under \internal_files\ that match these cases are always
                            // served from VersionDescription data, even if such files exist under
                            // the document root.
                            switch (path)
                            {
                                case "\\internal_files\\credits.htm":
                                    string credits
                                        = "<html>"
                                        + "<head>"
                                        + "<title>" + VersionDescription.txs_shortname + " : " + VersionDescription.txs_longname + "</title>"
                                        + "</head>"
                                        + "<body>"
                                        + "<table>"
                                        + "<tr>"
                                        + "<td align=\"center\">"
                                        + "<img src=\"/internal_files/txs-logo.gif\"/>"
                                        + "<br/>"
                                        + "<br/>"
                                        + "<img src=\"/internal_files/txs-photo.jpg\"/>"
                                        + "</td>"
                                        + "<td>&#160;</td>"
                                        + "<td bgcolor=\"#B54963\">&#160;</td>"
                                        + "<td>&#160;</td>"
                                        + "<td>"
                                        + "<h1 style=\"color:#B54963; font-family:Arial\">" + VersionDescription.txs_longname + "</h1>"
                                        + "<p style=\"font-family:Arial\">Version " + VersionDescription.txs_version + " - " + VersionDescription.txs_release_date + "</p>"
                                        + "<p style=\"font-family:Arial\">" + (francais ? "Auteur" : "Author") + ": " + VersionDescription.txs_author + " - " + VersionDescription.txs_location + "</p>"
                                        + "<p style=\"font-family:Arial\">" + (francais ? VersionDescription.txs_comments_fr : VersionDescription.txs_comments) + "</p>"
                                        + "<a style=\"font-family:Arial\" href=\"mailto:" + VersionDescription.txs_contact + "\">" + VersionDescription.txs_contact + "</a><br/>"
                                        + "<a style=\"font-family:Arial\" href=\"" + VersionDescription.txs_project + "\">" + VersionDescription.txs_project + "</a><br/>"
                                        + "<br/>"
                                        + "<table>"
                                        + "<tr>"
                                        + "<td><a style=\"font-family:Arial\" href=\"" + VersionDescription.txs_firefoxurl +  (francais ? "&lang=fr" : "") + "\">" + (francais ? "Télécharger FireFox": "Download FireFox") + "</a><br/>"
                                        + "<a style=\"font-family:Arial\" href=\"" + VersionDescription.txs_xformsurl +  "\">" + (francais ? "Télécharger l'extension XForms" : "Download XForms add-on") + "</a>"
                                        + "</td><td>"
                                        + "<img src=\"/internal_files/firefox.png\"/>"
                                        + "</td></tr></table>"
                                        + "</td>"
                                        + "</tr>"
                                        + "</table>"
                                        + "</body>"
                                        + "</html>";
                                    // Content-Length is the char count of credits, which equals
                                    // its byte count under the 1252 writer.
                                    sw.Write("HTTP/1.1 200 OK\r\n");
                                    sw.Write("Content-Length: " + credits.Length + "\r\n");
                                    sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
                                    sw.Write("\r\n");
                                    sw.Write(credits);
                                    sw.Flush();
                                    break;
                                case "\\internal_files\\favicon.ico":
                                    // Headers go through the writer and are flushed before the raw
                                    // bytes are written to the socket stream, so they reach the
                                    // client first.
                                    byte[] icon = Convert.FromBase64String(VersionDescription.txs_icon);
                                    sw.Write("HTTP/1.1 200 OK\r\n");
                                    sw.Write("Content-Length: " + icon.Length + "\r\n");
                                    sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
                                    sw.Write("\r\n");
                                    sw.Flush();
                                    ns.Write(icon, 0, icon.Length);
                                    ns.Flush();
                                    break;
                                case "\\internal_files\\txs-logo.gif":
                                    byte[] logo = Convert.FromBase64String(VersionDescription.txs_logo);
                                    sw.Write("HTTP/1.1 200 OK\r\n");
                                    sw.Write("Content-Length: " + logo.Length + "\r\n");
                                    sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
                                    sw.Write("\r\n");
                                    sw.Flush();
                                    ns.Write(logo, 0, logo.Length);
                                    ns.Flush();
                                    break;
                                case "\\internal_files\\txs-photo.jpg":
                                    byte[] photo = Convert.FromBase64String(VersionDescription.txs_photo);
                                    sw.Write("HTTP/1.1 200 OK\r\n");
                                    sw.Write("Content-Length: " + photo.Length + "\r\n");
                                    sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
                                    sw.Write("\r\n");
                                    sw.Flush();
                                    ns.Write(photo, 0, photo.Length);
                                    ns.Flush();
                                    break;
                                case "\\internal_files\\firefox.png":
                                    byte[] firefoxlogo = Convert.FromBase64String(VersionDescription.txs_firefoxlogo);
                                    sw.Write("HTTP/1.1 200 OK\r\n");
                                    sw.Write("Content-Length: " + firefoxlogo.Length + "\r\n");
                                    sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
                                    sw.Write("\r\n");
                                    sw.Flush();
                                    ns.Write(firefoxlogo, 0, firefoxlogo.Length);
                                    ns.Flush();
                                    break;
                                default:
                                    // The path is resolved to an absolute form, which collapses
                                    // ".." segments, and it must start with the root plus a
                                    // separator. Example: root C:\site and URL "/../x" resolve to
                                    // C:\x, which fails the test and gets 403.
                                    FileInfo f = new FileInfo (docRootFile + path);
                                    path = f.FullName;
                                    string rootPath = docRootFile.FullName;
                                    if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                    {
                                        rootPath += Path.DirectorySeparatorChar;
                                    }
                                    if (!(path.StartsWith(rootPath)))
                                    {
                                        Error(403, "Interdit");
                                    }
                                    else if (path.EndsWith(".txs"))
                                    {
                                        // GET requests and empty POSTs pass "<dummy/>" as the
                                        // input document. The result is prefixed with a
                                        // declaration naming windows-1252, the encoding the writer
                                        // uses.
                                        string res = Txs.ScriptEngine.Execute(path, content==null?"<dummy/>":content, ds);
                                        res = "<?xml version=\"1.0\" encoding=\"windows-1252\"?>\r\n" + res;
                                        try
                                        {
                                            sw.Write("HTTP/1.1 200 OK\r\n");
                                            sw.Write("Content-Length: " + res.Length + "\r\n");
                                            sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
                                            sw.Write("Content-Type: application/xhtml+xml\r\n");
                                            sw.Write("\r\n");
                                            sw.Write(res);
                                            sw.Flush();
                                        }
                                        catch {}
                                    }
                                    else
                                    {
                                        // A missing or unreadable file throws here, and the outer
                                        // catch reports it as 404.
                                        FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                                        long fileLength = f.Length;
                                        try
                                        {
                                            sw.Write("HTTP/1.0 200 OK\r\n");
                                            sw.Write("Content-Length: " + fileLength + "\r\n");
                                            sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
                                            // Only XML-like extensions get a Content-Type header;
                                            // other files are sent without one.
                                            if (path.ToLower().EndsWith(".xforms") || path.ToLower().EndsWith(".xhtml") || path.ToLower().EndsWith(".xhtm") || path.ToLower().EndsWith(".xml"))
                                                sw.Write("Content-Type: application/xhtml+xml\r\n");
                                            sw.Write("\r\n");
                                            sw.Flush();
                                            BufferedStream bs = new BufferedStream(fs);
                                            byte[] chunk = new byte[4096];
                                            int nbbytes;
                                            // Copies at most fileLength bytes, the size taken
                                            // before sending, and stops early if the stream ends
                                            // first.
                                            while (fileLength > 0 && (nbbytes = bs.Read(chunk, 0, (int)Math.Min(fileLength, chunk.Length))) != 0)
                                            {
                                                ns.Write(chunk, 0, nbbytes);
                                                fileLength -= nbbytes;
                                            }
                                            ns.Flush();
                                            bs.Close();
                                        }
                                        // ignore write exceptions e.g. "client closed unexpectedly"
                                        catch {}    
                                        finally
                                        {
                                            // The file is closed even when sending fails.
                                            fs.Close();
                                        }
                                    }
                                    break;
                            }    
                        }
                        catch {
                            // Every exception in lookup or serving, including script errors, is
                            // answered with 404.
                            Error(404, "Fichier non trouvé");
                        }
                        // Only a keep-alive connection goes on to read another request.
                        if (!keepAlive) break;
                    }
                }
            }
            finally
            {
                try
                {
                    // Close errors are ignored so the counter is always decremented.
                    client.Close();
                }
                catch{}
                Interlocked.Decrement(ref nbthreads);
            }
        }
    
        /// <summary>
        /// Writes a status line, headers and a one-line HTML body; Content-Length is the char count
        /// of rep, equal to its bytes under 1252. It does not stop the request loop itself: after
        /// the 403 response a keep-alive connection keeps serving.
        /// </summary>
        public void Error(int status, string message)
        {
            sw.Write("HTTP/1.0 " + status  + " " + message + "\r\n");
            string rep
                = "<h1>HTTP/1.0 " + status  + " " + message + "</h1>";
            sw.Write("Content-Length: " + rep.Length + "\r\n");
            sw.Write("Connection: " + (keepAlive ? "Keep-Alive" : "close") + "\r\n");
            sw.Write("\r\n");
            sw.Write(rep);
            sw.Flush();
        }
    }
}
