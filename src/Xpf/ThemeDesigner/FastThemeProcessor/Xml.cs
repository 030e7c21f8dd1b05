/*
 * Holds an XML file as an XDocument together with its path, leaving loading and saving to derived
 * classes. The path constructor calls the abstract Load, so a derived Load runs before the derived
 * constructor body and can rely only on its path argument.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DevExpress.Xpf.ThemeDesigner.FastThemeProcessor {
    /// <summary>
    /// A loaded XML file; derived classes decide how it is loaded and saved.
    /// </summary>
    public abstract class Xml {
        protected Xml(string path) {
            Path = path;
            Doc = Load(path);
        }
        /// <summary>
        /// Takes an already built document and never calls Load.
        /// </summary>
        protected Xml(string path, XDocument doc) {
            Path = path;
            Doc = doc;
        }

        public string Path { get; private set; }
        public XDocument Doc { get; private set; }
        public IEnumerable<XElement> Elements {
            get { return Doc.Descendants(); }
        }

        public XElement GetElement(string localName) {
            return GetElements(localName).FirstOrDefault();
        }
        /// <summary>
        /// Matches on local name alone, ignoring namespaces, across all descendants in document
        /// order; GetElement returns the first match or null.
        /// </summary>
        public IEnumerable<XElement> GetElements(string localName) {
            return Elements.Where(e => e.Name.LocalName == localName);
        }
        public void RemoveElement(XElement element) {
            // Null is accepted, so the result of GetElement can be passed straight in.
            if(element != null)
                element.Remove();
        }

        protected abstract XDocument Load(string path);
        public abstract void Save(string path);
    }
}
