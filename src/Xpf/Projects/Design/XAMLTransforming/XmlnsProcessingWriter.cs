/*
 * Rewrites XAML while it is being written, serving as the target writer of an XSLT run. Namespace
 * URIs found in NamespacesReplacementTable are replaced in element, attribute and text output. For
 * each new xmlns declaration, WriteStartAttribute arms a flag, and the next WriteString records
 * the declared URI. It also remaps earlier prefixes that denote the same namespace to the new
 * prefix, which later elements and attributes then use. Text carrying the inline prefix marker
 * becomes dotted CLR type names, and FullName= values naming known controls get full type names.
 * Theme wheel resource references are reduced to bare '#' values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

namespace DevExpress.Xpf.Projects.Design.XAMLTransforming
{
    public class XmlnsProcessingWriter : XmlTextWriter
    {
        private bool isWritingNamespace = false;
        /// <summary>
        /// Keys are source namespace URIs and values are their replacements. The table is checked
        /// for exact matches of namespace arguments and of whole text values.
        /// </summary>
        private Dictionary<string, string> namespacesReplacementTableCore = new Dictionary<string, string>();
        /// <summary>
        /// Maps each declared prefix to its namespace text exactly as written, before any
        /// replacement.
        /// </summary>
        private Dictionary<string, string> knownNamespaces = new Dictionary<string, string>();
        /// <summary>
        /// Maps a short control name to its full CLR type name. Three entries are keyed instead by
        /// a namespace URI joined to a type name with a dot.
        /// </summary>
        private Dictionary<string, string> standardControls = new Dictionary<string, string>();

        private string inlineNamespacePrefixMarker = "_inlineNamespacePrefix_";

        private string[] themeWheelStrings = new string[] { "{DynamicResource BaseColor#", "{StaticResource BaseColor#", "{DynamicResource BaseBrush#", "{StaticResource BaseBrush#" };

        public XmlnsProcessingWriter(Stream w, Encoding encoding)
            : base(w, encoding)
        {
            FillStandardControls();
        }
        public XmlnsProcessingWriter(TextWriter w)
            : base(w)
        {
            FillStandardControls();
        }

        protected void FillStandardControls()
        {
            string[] controls = new string[] { 
                "Button", "ListBoxItem", "GroupBox", "TabControl", "Separator", "ListBox",
                "ScrollViewer", "TabItem", "Slider",  "RadioButton", "Label", "ToolTip", "Page"
                };

            string[] primitiveControls = new string[] { 
                "ToggleButton", "RepeatButton", "ScrollBar"
                };
            foreach (string s in controls)
                standardControls.Add(s, "System.Windows.Controls." + s);

            foreach (string s in primitiveControls)
                standardControls.Add(s, "System.Windows.Controls.Primitives." + s);

            standardControls.Add("http://schemas.devexpress.com/winfx/2008/xaml/dashboard.DashboardLayoutGroup", "DevExpress.DashboardWpf.DashboardLayoutGroup");
            standardControls.Add("http://schemas.devexpress.com/winfx/2008/xaml/docking.LayoutGroup", "DevExpress.Xpf.Docking.LayoutGroup");
            standardControls.Add("http://schemas.devexpress.com/winfx/2008/xaml/core.ColumnWaitIndicator", "DevExpress.Xpf.Core.ColumnWaitIndicator");
        }

        public Dictionary<string, string> NamespacesReplacementTable
        {
            private get { return namespacesReplacementTableCore; }
            set { namespacesReplacementTableCore = value; }
        }

        public void DumpReplacementTable()
        {
            List<string> keys = new List<string>(NamespacesReplacementTable.Keys);
            keys.Sort();
            foreach (string n in keys)
            {
            }
        }

        /// <summary>
        /// Maps a prefix declared earlier to a later prefix that declares the same namespace,
        /// either directly or through the replacement table.
        /// </summary>
        Dictionary<string, string> prefixRemap = new Dictionary<string, string>();
        string currentlyWritingPrefix = string.Empty;

        public override void WriteString(string text)
        {
            if (isWritingNamespace)
            {
                string declaredNamespace;
                if (NamespacesReplacementTable.ContainsKey(text))
                    declaredNamespace = NamespacesReplacementTable[text];
                else
                    declaredNamespace = text;

                // For example, with "a" known as X and the table mapping X to Y, a new declaration
                // of b as Y remaps "a" to "b", so later a:Foo elements are written as b:Foo.
                foreach (KeyValuePair<string, string> item in knownNamespaces)
                {
                    string managedNS;
                    if (item.Value == declaredNamespace || (NamespacesReplacementTable.TryGetValue(item.Value, out managedNS) && managedNS == declaredNamespace))
                        prefixRemap[item.Key] = currentlyWritingPrefix;
                }
                // Add cannot meet a duplicate here, because WriteStartAttribute only arms the flag
                // for a prefix not yet known. The value itself is still written further down,
                // replaced when the table holds it.
                knownNamespaces.Add(currentlyWritingPrefix, text);
                isWritingNamespace = false;
            }

            if (text.Contains(inlineNamespacePrefixMarker))
            {
                // For example, "_inlineNamespacePrefix_local:Foo", with local declared as
                // clr-namespace:My.Ns;assembly=My, gives "My.Ns.Foo". The marker is dropped, the
                // text up to the last ':' is the prefix, and its namespace loses the
                // clr-namespace: lead and everything from the last ';'. With no ':' after the
                // marker, the prefix is empty.
                int prefixStart = text.IndexOf(inlineNamespacePrefixMarker) + inlineNamespacePrefixMarker.Length;
                string prefix = string.Empty;
                if (text.LastIndexOf(':') > prefixStart)
                    prefix = text.Substring(prefixStart, text.LastIndexOf(':') - prefixStart);

                string replacedText = text.Replace(inlineNamespacePrefixMarker, string.Empty);
                if (knownNamespaces.ContainsKey(prefix))
                {
                    string clrNamespace = knownNamespaces[prefix];
                    clrNamespace = clrNamespace.Replace("clr-namespace:", string.Empty);
                    if (clrNamespace.Contains(";"))
                        clrNamespace = clrNamespace.Substring(0, clrNamespace.LastIndexOf(";"));

                    replacedText = replacedText.Replace(prefix + ":", clrNamespace + ".");
                }

                // The value after "FullName=", up to the next '}' or the end, is replaced by its
                // full type name when it is a known control. For example, "FullName=Button}" gives
                // System.Windows.Controls.Button.
                string fullNameAssignment = "FullName=";
                int i = replacedText.IndexOf(fullNameAssignment);
                if (i >= 0)
                {
                    int j = i + fullNameAssignment.Length;
                    int k = replacedText.IndexOf("}", j);
                    if (k < 0)
                        k = replacedText.Length;
                    string typeName = replacedText.Substring(j, k - j);
                    if (standardControls.ContainsKey(typeName))
                        replacedText = replacedText.Replace(typeName, standardControls[typeName]);
                }
                // Marked text returns here, so it never reaches the theme wheel or namespace
                // checks below.
                base.WriteString(replacedText);
                return;
            }

            foreach (string themeWheelString in themeWheelStrings)
            {
                // Text starting with a theme wheel string keeps only what follows it, behind a
                // '#', and every '}' becomes a space. For example, "{StaticResource BaseBrush#X1}"
                // becomes "#X1 ".
                if (text.StartsWith(themeWheelString))
                {
                    string replacedText = text.Replace(themeWheelString, "#").Replace('}', ' ');
                    base.WriteString(replacedText);
                    return;
                }
            }

            // Only a whole-text match is replaced, so a URI inside a longer value is written
            // unchanged.
            if (NamespacesReplacementTable.ContainsKey(text))
            {
                base.WriteString(NamespacesReplacementTable[text]);
                return;
            }

            base.WriteString(text);
        }

        public override void WriteStartElement(string prefix, string localName, string ns)
        {
            // Elements whose names start with ResourceDictionary keep their prefix unless it is
            // dxdst, dxtEx or dxt. All other elements take a remapped prefix when one exists.
            if (!localName.StartsWith("ResourceDictionary") || prefix == "dxdst" || prefix == "dxtEx" || prefix == "dxt")
            {
                string remappedPrefix;
                if (prefixRemap.TryGetValue(prefix, out remappedPrefix))
                    prefix = remappedPrefix;
            }
            if (NamespacesReplacementTable.ContainsKey(ns))
            {
                base.WriteStartElement(prefix, localName, NamespacesReplacementTable[ns]);
                return;
            }

            base.WriteStartElement(prefix, localName, ns);
        }

        public override void WriteStartAttribute(string prefix, string localName, string ns)
        {
            // An xmlns attribute whose local name is a new prefix tells WriteString that the next
            // text is that prefix's namespace. A redeclared prefix is not recorded again.
            if (prefix == "xmlns" && !knownNamespaces.ContainsKey(localName))
            {
                currentlyWritingPrefix = localName;
                isWritingNamespace = true;
            }

            string remappedPrefix;
            if (prefixRemap.TryGetValue(prefix, out remappedPrefix))
                prefix = remappedPrefix;

            if (NamespacesReplacementTable.ContainsKey(ns))
            {
                base.WriteStartAttribute(prefix, localName, NamespacesReplacementTable[ns]);
                return;
            }

            base.WriteStartAttribute(prefix, localName, ns);
        }
    }
}
