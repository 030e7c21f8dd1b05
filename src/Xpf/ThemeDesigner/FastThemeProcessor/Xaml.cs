/*
 * Wraps a markup document for the fast theme processor, loading it with whitespace and line info
 * kept and saving it through FileHelper.SaveXaml. Its query properties are lazy LINQ views over
 * the live document, so they are evaluated again on each enumeration and reflect every edit made
 * before it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DevExpress.Xpf.ThemeDesigner.FastThemeProcessor {
    /// <summary>
    /// A markup file loaded with its whitespace and line info, so that it saves with its layout.
    /// </summary>
    public class Xaml : Xml {
        public Xaml(string path) : base(path) { }
        public Xaml(string path, XDocument doc) : base(path, doc) { }

        public IEnumerable<XAttribute> Attributes {
            get { return Elements.SelectMany(e => e.Attributes()); }
        }
        public IEnumerable<XComment> Comments {
            get { return Doc.DescendantNodes().OfType<XComment>(); }
        }
        /// <summary>
        /// Source attributes of elements with this local name in any namespace; elements without a
        /// Source attribute are skipped.
        /// </summary>
        public IEnumerable<XAttribute> ResourceDictionarySources {
            get { return GetSources("ResourceDictionary"); }
        }
        public IEnumerable<XAttribute> ResourceDictionaryExSources {
            get { return GetSources("ResourceDictionaryEx"); }
        }
        public IEnumerable<XAttribute> ProductResourceDictionarySources {
            get { return GetSources("ProductResourceDictionary"); }
        }
        public XmlNamespaceManager Manager {
            // A new manager is built from the document on every read.
            get { return ThemeProcessorXmlHelper.CreateNamespaceManager(Doc); }
        }

        public void AddNamespace(XName name, string value) {
            // Sets the attribute on the root element, replacing the value of any attribute already
            // there with the same name.
            Doc.Root.SetAttributeValue(name, value);
        }

        IEnumerable<XAttribute> GetSources(string localName) {
            return GetElements(localName).Select(e => e.Attribute("Source")).Where(a => a != null);
        }

        protected override XDocument Load(string path) {
            return XDocument.Load(path, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
        }
        public override void Save(string path) {
            FileHelper.SaveXaml(Doc, path);
        }
    }
}
