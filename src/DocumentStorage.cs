/*
 * Holds up to a fixed number of XmlDocument objects in parallel arrays keyed by name, each with an
 * optional full name. getDocument and setFullName both add an empty document for an unknown name,
 * so they can be called in either order, while getFullName only looks up and returns "" when the
 * name is absent.
 */
using System.Xml;
namespace Txs {
    class DocumentStorage {
        private XmlDocument[] docs;
        private string[]  docsn;
        private string[]  docsfn;
        /// <summary>
        /// Slots 0 to ndocs-1 are filled in insertion order.
        /// </summary>
        private int ndocs = 0;
        public DocumentStorage(int limit) {
            docs = new XmlDocument[limit];
            docsn = new string[limit];
            docsfn = new string[limit];
            ndocs = 0;
        }
        public XmlDocument getDocument(string name) {
            int k =0;
            for(;k<ndocs;k++) {
                if(name==docsn[k])
                    break;
            }
            // The loop ends with k equal to ndocs when no name matches, so the new entry takes the
            // next free slot.
            if(k>=ndocs) {
                docs[k] = new XmlDocument();
                docsn[k] = name;
                ndocs++;
            }
            return docs[k];
        }
        public void setFullName(string name,string fullname) {
            int k = 0;
            for(;k<ndocs;k++) {
                if(name==docsn[k])
                    break;
            }
            if(k>=ndocs) {
                docs[k] = new XmlDocument();
                docsn[k] = name;
                ndocs++;
            }
            docsfn[k] = fullname;
        }

        public string getFullName(string name) {
            for(int k = 0;k<ndocs;k++) {
                if(name==docsn[k])
                    return docsfn[k];
            }
            return "";
        }
    }
}
