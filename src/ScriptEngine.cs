/*
 * Compiles a stylesheet from disk, applies it to an XML string, reparses the output and walks that
 * tree to carry out its txs commands, then returns the markup that is left. Commands are resolved
 * children first, so a command nested in another's content is already replaced when the outer one
 * runs. GetDocument supplies the stored documents, which persist between calls.
 */
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Txs
{
    /// <summary>
    /// Runs a .txs script: an XSLT stylesheet applied to the input, whose output elements in the txs
    /// namespace are then carried out as commands on the named documents of a DocumentStorage.
    /// </summary>
    class ScriptEngine
    {
        private const string txsNamespace = "http://sourceforge.net/projects/txs";

        public static string Execute(string path, string input, DocumentStorage ds)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            // The settings allow document() but not embedded script; the resolver loads the
            // stylesheet and any file it imports or includes.
            xslt.Load(path, new XsltSettings(true, false), new XmlUrlResolver());
            StringWriter output = new StringWriter();
            using (XmlReader reader = XmlReader.Create(new StringReader(input)))
            {
                xslt.Transform(reader, null, output);
            }
            XmlDocument result = new XmlDocument();
            // LoadXml throws when the output is not one well-formed document, such as bare text or
            // several top-level elements.
            result.LoadXml(output.ToString());
            if (result.FirstChild is XmlDeclaration)
            {
                result.RemoveChild(result.FirstChild);
            }
            RunCommands(result, ds);
            return result.OuterXml;
        }

        private static void RunCommands(XmlNode node, DocumentStorage ds)
        {
            XmlNode child = node.FirstChild;
            while (child != null)
            {
                // The next sibling is read before recursing, because the call may replace or
                // remove child and cut it out of the sibling chain.
                XmlNode next = child.NextSibling;
                RunCommands(child, ds);
                child = next;
            }
            if (node.NodeType != XmlNodeType.Element || node.NamespaceURI != txsNamespace)
            {
                return;
            }
            XmlElement command = (XmlElement)node;
            XmlDocument stored;
            switch (command.LocalName)
            {
                case "load":
                    stored = GetDocument(command, ds);
                    if (stored.DocumentElement != null)
                    {
                        // A deep imported copy goes into the output, so later edits there leave
                        // the stored document alone. Returning here keeps the copy from being
                        // removed below. A stored document with no root falls through, and the
                        // command is just dropped.
                        node.ParentNode.ReplaceChild(node.OwnerDocument.ImportNode(stored.DocumentElement, true), node);
                        return;
                    }
                    break;
                case "save":
                    stored = GetDocument(command, ds);
                    // Only the first element child is stored, and it replaces every node of the
                    // stored document; with no element child the stored document stays as it was.
                    foreach (XmlNode content in command.ChildNodes)
                    {
                        if (content.NodeType == XmlNodeType.Element)
                        {
                            stored.RemoveAll();
                            stored.AppendChild(stored.ImportNode(content, true));
                            break;
                        }
                    }
                    string fullName = ds.getFullName(command.GetAttribute("name"));
                    // The document is written to disk only once its name is linked to a path, by
                    // this command or an earlier one.
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        stored.Save(fullName);
                    }
                    break;
                default:
                    return;
            }
            node.ParentNode.RemoveChild(node);
        }

        /// <summary>
        /// The stored document named by the command. The first time the storage meets that name, the
        /// command's filename is linked as its full path and, when that file exists, loaded.
        /// </summary>
        private static XmlDocument GetDocument(XmlElement command, DocumentStorage ds)
        {
            string name = command.GetAttribute("name");
            string filename = command.GetAttribute("filename");
            // GetAttribute gives an empty string for a missing attribute. So a command without
            // filename links nothing, and a name that is already linked keeps its first path.
            if (ds.getFullName(name) == "" && filename != "")
            {
                string fullName = Path.GetFullPath(filename);
                ds.setFullName(name, fullName);
                if (File.Exists(fullName))
                {
                    ds.getDocument(name).Load(fullName);
                }
            }
            return ds.getDocument(name);
        }
    }
}
