/*
 * Builds XPath expressions that locate an element or attribute in a theme XAML document, plus a
 * namespace manager for evaluating them. A path prefers the element's own x:Key, then a chain of
 * keyed ancestors ending in its cs:id, and otherwise spells out every step from the root. Root
 * paths put each step under the "DEFAULT" prefix, which CreateNamespaceManager binds to the
 * document's default namespace, so evaluating them needs that manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;


namespace DevExpress.Xpf.ThemeDesigner {
    public static class ThemeProcessorXmlHelper {
        #region Constant

        static readonly XNamespace cs = csNamespace;
        static readonly XNamespace x = xNamespace;
        static readonly XName csName = cs + "id";
        static readonly string csNameString = "cs:id";
        static readonly string xKeyString = "x:Key";
        static readonly string csKeyString = "cs:Key";
        public const string csPrefix = "cs";
        public const string csNamespace = "colorscheme_ignorable_uri";
        public const string McPrefix = "mc";
        static readonly XNamespace mc = mcValue;
        static readonly XName McIgnorable = mc + "Ignorable";
        public const string xPrefix = "x";
        public const string mcValue = "http://schemas.openxmlformats.org/markup-compatibility/2006";
        public const string xNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        public const string XmlnsCoreValue = "http://schemas.devexpress.com/winfx/2008/xaml/core";

        static readonly string defaultXmlNamespace = "DEFAULT";

        #endregion

        

        public static XmlNamespaceManager CreateNamespaceManager(XDocument doc) {
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            var navigator = doc.CreateNavigator();
            // Visits every element in document order and registers the namespaces it declares
            // locally; an unprefixed declaration is stored under "DEFAULT" because XPath has no
            // syntax for a default namespace.
            while(navigator.MoveToFollowing(XPathNodeType.Element)) {
                var namespaces = navigator.GetNamespacesInScope(XmlNamespaceScope.Local);
                if (namespaces == null) return namespaceManager;
                foreach(var keyValue in namespaces) {
                    var prefix = keyValue.Key;
                    if (string.IsNullOrEmpty(prefix))
                        prefix = defaultXmlNamespace;
                    namespaceManager.AddNamespace(prefix, keyValue.Value);
                }
            }
            return namespaceManager;
        }

        public static string GetRelativeXPath(XAttribute attribute) {
            string xpath = GetRelativeXPath(attribute.Parent);
            return string.Format("{0}/@{1}", xpath, attribute.Name.LocalName);
        }

        
        public static string GetRelativeXPath(XElement element) {
            string value = GetXKeyValue(element);
            if (!string.IsNullOrEmpty(value))
                return string.Format("//*[@{0}='{1}']", xKeyString, value);

            string csNameValue = GetCsNameValue(element);
            // No x:Key & cs:id - full path to root.
            if (string.IsNullOrEmpty(csNameValue)) return GetXPathFromRoot(element);

            // Here the element has a cs:id but no x:Key, so x:Key ancestors are tried first and
            // cs:Key holders second; a cs:Key may sit on the element itself.
            string xPath = GetXPathConditional(element, xKeyString, GetXKeyValue);
            if (!string.IsNullOrEmpty(xPath)) return xPath;

            string csPath = GetXPathConditional(element, csKeyString, GetCsKeyValue);
            if (!string.IsNullOrEmpty(csPath)) return csPath;

            return GetXPathFromRoot(element);
        }

        static string GetXPathConditional(XElement element, string conditionString, Func<XElement,string> condition) {
            string csNameValue = GetCsNameValue(element);
            var keyedAncestors = FindParentElement(element, x => !string.IsNullOrEmpty(condition(x))).Reverse().ToList();
            if (keyedAncestors.Any()) {
                var sb = new StringBuilder();
                keyedAncestors.Aggregate(sb, (builder, x) => {
                    string v = condition(x);
                    sb.AppendFormat("//*[@{0}='{1}']", conditionString, v);
                    return sb;
                });
                sb.AppendFormat("//*[@{0}='{1}']", csNameString, csNameValue);
                return sb.ToString();
            }
            return null;
        }

        static string GetXPathFromRoot(XElement element) {
            StringBuilder sb = new StringBuilder();
            while (element != null) {
                int index = GetIndex(element);
                // A position is added only when above 1, so a first child or the root (index -1)
                // gets a bare step, as in
                // "/DEFAULT:ResourceDictionary/DEFAULT:Style[2]/DEFAULT:Setter"; each step uses
                // the DEFAULT prefix whatever the element's namespace.
                if (index > 1) {
                    sb.Insert(0, string.Format("/{0}:{1}[{2}]", defaultXmlNamespace, element.Name.LocalName, index));
                }
                else {
                    sb.Insert(0, string.Format("/{0}:{1}", defaultXmlNamespace, element.Name.LocalName));
                }
                element = element.Parent;
            }
            return sb.ToString();
        }

        static int GetIndex(XElement element) {
            if (element == null)
                throw new ArgumentNullException("element");

            if (element.Parent == null)
                return -1;

            int index = 1;
            // The index is 1-based and counts only siblings with the same qualified name, as an
            // XPath positional predicate on a named step does.
            foreach (var item in element.Parent.Elements(element.Name)) {
                if (item == element) return index;
                index++;
            }
            throw new ArgumentException("element has been removed from its parent.");
        }

        static string GetXKeyValue(XElement element){
            XNamespace ns = element.GetNamespaceOfPrefix(xPrefix);
            return GetAttributeValue(element, ns, "Key");
        }

        static string GetCsKeyValue(XElement element){
            XNamespace ns = element.GetNamespaceOfPrefix(csPrefix);
            return GetAttributeValue(element, ns, "Key");
        }

        static string GetAttributeValue(XElement element, XNamespace ns, string name) {
            // When the prefix is not declared in scope, the attribute is looked up without a
            // namespace; an empty value is reported as null, the same as a missing attribute.
            var attribute = ns != null ? element.Attribute(ns + name) : element.Attribute(name);
            if (string.IsNullOrEmpty(attribute == null ? string.Empty : attribute.Value)) return null;
            return attribute.Value;
        }

        static IEnumerable<XElement> FindParentElement(XElement element, Func<XElement, bool> match) {
            while (element != null) {
                if (match(element)) yield return element;
                element = element.Parent;
            }
        }

        static string GetXNameValue(XElement element) {
            XNamespace ns = element.GetNamespaceOfPrefix(xPrefix);
            return GetAttributeValue(element, ns, "Name");
        }

        static string GetCsNameValue(XElement element) {
            // cs:id is always read in the fixed "colorscheme_ignorable_uri" namespace, whatever
            // prefix the document binds to it.
            var attribute = element.Attribute(csName);
            if (string.IsNullOrEmpty(attribute == null ? "" : attribute.Value)) return null;
            return attribute.Value;
        }
    }
}
