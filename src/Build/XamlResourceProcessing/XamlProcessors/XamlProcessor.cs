/*
 * Rewrites XAML theme files while collecting a navigation model of them in ThemeInfo. Each Process
 * call loads a document with line info and declares a fixed core xmlns prefix. It walks the
 * elements into a tree of style, template and dictionary nodes with their keys, setters and
 * referenced keys, and tags elements listed in two embedded name tables with a position attribute.
 * Colors whose path hash is in colorHashes get an encoded index value, and the document is saved.
 * Key references resolve against definitions seen so far; the rest wait until
 * ProcessUnresolvedKeys is called after all files.
 */
using DevExpress.Build.XamlResourceProcessing.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;

namespace DevExpress.Build.XamlResourceProcessing.XamlProcessors {
    public class XamlProcessor {
        private const string XmlnsCorePrefix = "dxcore_unique_xmlns";
        private const string XmlnsCoreValue = "http://schemas.devexpress.com/winfx/2008/xaml/core";
        /// <summary>
        /// Namespace of the cs:Name attribute, which GetXPath uses as a stable color path.
        /// </summary>
        private static readonly XNamespace cs = csValue;
        private static readonly XName csName = cs + "Name";
        /// <summary>
        /// A # followed only by hex digits; ValidateColorValue also requires nine characters in
        /// total.
        /// </summary>
        private static readonly Regex reColorHexValue = new Regex("^\\#[0-9a-fA-F]+$");
        /// <summary>
        /// Attached attribute in the core namespace, written on elements found in the
        /// dependency-object table.
        /// </summary>
        private const string XamlPositionPropertyName = "BlendHelper2.ThemeInfo";
        /// <summary>
        /// Unqualified attribute written instead on elements found only in the
        /// non-dependency-object table.
        /// </summary>
        private const string XamlPositionPropertyNameForNonDependencyObject = "ThemeInfo";
        /// <summary>
        /// A key that is defined by two different owners is moved from keyToOwner into duplicates,
        /// so it never resolves to either owner.
        /// </summary>
        private Dictionary<KeyInfo, NavigationInfo> keyToOwner;
        /// <summary>
        /// Used as a set: each key maps to itself, and AddKeyOwner ignores any key found here.
        /// </summary>
        private Dictionary<KeyInfo, KeyInfo> duplicates;
        /// <summary>
        /// References seen before their key was defined; ProcessUnresolvedKeys resolves them once
        /// every file has been parsed.
        /// </summary>
        private List<KeyInfo> unresolvedKeys;
        /// <summary>
        /// Keys from unresolvedKeys that still have no single owner when ProcessUnresolvedKeys
        /// runs.
        /// </summary>
        private List<KeyInfo> undefinedKeys;


        /// <summary>
        /// Element local names that get the namespaced position attribute; this table is checked
        /// before namesTableNonDependencyObject.
        /// </summary>
        private MarkupNamesTable namesTable;
        private MarkupNamesTable namesTableNonDependencyObject;

        /// <summary>
        /// First byte of every generated color value, and also the first input byte of its CRC.
        /// </summary>
        const byte ColorIndexId = 29;
        const string csPrefix = "cs";
        const string csValue = "colorscheme_ignorable_uri";

        /// <summary>
        /// Both name tables are filled here from embedded resources, so each instance reads them
        /// once.
        /// </summary>
        public XamlProcessor() {
            ThemeInfo = new ThemeInfo();
            keyToOwner = new Dictionary<KeyInfo, NavigationInfo>();
            duplicates = new Dictionary<KeyInfo, KeyInfo>();
            unresolvedKeys = new List<KeyInfo>();
            undefinedKeys = new List<KeyInfo>();

            namesTable = new MarkupNamesTable();
            namesTableNonDependencyObject = new MarkupNamesTable();
            namesTableNonDependencyObject.LoadTable(false);
            namesTable.LoadTable(true);
        }

        public ThemeInfo ThemeInfo {
            get;
            private set;
        }

        /// <summary>
        /// If any step below throws XmlException, targetXaml is produced by FilesHelper.CopyFile
        /// from the source instead; other exceptions propagate.
        /// </summary>
        public void Process(string sourceXaml, string targetXaml, string[] colorHashes) {
            try {
                XDocument xaml = Load(sourceXaml);
                // Declared before parsing so that attributes added in the core namespace are saved
                // with this prefix rather than a generated one.
                AddCoreNamespace(xaml);
                string fileName = FilesHelper.GetRelativeFileName(sourceXaml);
                var info = Parse(xaml, fileName);
                ThemeInfo.XamlFilesInfo.Add(info);
                ProcessColorElements(xaml, fileName, colorHashes);
                // FileMode.Create truncates an existing target.
                using (Stream stream = new FileStream(targetXaml, FileMode.Create, FileAccess.Write,
                    FileShare.Read, bufferSize: 81920))
                    Save(xaml, new StreamWriter(stream));
            } catch (XmlException) {
                FilesHelper.CopyFile(sourceXaml, targetXaml);
                // file is not valid
            }
        }
        

        /// <summary>
        /// Runs the same steps for callers that own the reader and writer; here parse errors
        /// propagate instead of falling back to a copy.
        /// </summary>
        public void Process(TextReader sourceXaml, TextWriter targetXaml, string relativeElementPath, string[] colorHashes) {
            XDocument xaml = XDocument.Load(sourceXaml, LoadOptions.SetLineInfo);
            AddCoreNamespace(xaml);
            XamlFileInfo info = Parse(xaml, relativeElementPath);          
            ThemeInfo.XamlFilesInfo.Add(info);
            ProcessColorElements(xaml, relativeElementPath, colorHashes);
            Save(xaml, targetXaml);
        }

        /// <summary>
        /// Call this after every Process call so that keys defined in later files resolve earlier
        /// references. A pending reference to a key defined by two owners finds nothing in
        /// keyToOwner and lands in undefinedKeys. unresolvedKeys is not cleared, so a second call
        /// revisits the same keys.
        /// </summary>
        public void ProcessUnresolvedKeys() {          
            foreach (KeyInfo key in unresolvedKeys) {                
                NavigationInfo info;
                if (keyToOwner.TryGetValue(key, out info))
                    key.Owner = info;
                else
                    undefinedKeys.Add(key);
            }
        }

        private XDocument Load(string sourceXaml) {            
            using (Stream stream = new FileStream(sourceXaml, FileMode.Open, FileAccess.Read,
                     FileShare.Read, bufferSize: 81920))
                return Load(stream);
        }

        private XDocument Load(Stream sourceStream) {
            using (XmlReader reader = new XmlTextReader(sourceStream) { XmlResolver = null }) {
                // SetLineInfo is required because CreateXamlPosition reads each node as
                // IXmlLineInfo.
                return XDocument.Load(reader, LoadOptions.SetLineInfo);
            }
        }

        private void Save(XDocument xamlDoc, TextWriter targetXaml) {
            var settings = new XmlWriterSettings {
                Encoding = Encoding.Default,
                OmitXmlDeclaration = true,
                Indent = true
            };
            using (XmlWriter writer = XmlWriter.Create(targetXaml, settings))
                xamlDoc.Save(writer);
        }

        /// <summary>
        /// The file node is the root of the tree, so its Parent is null.
        /// </summary>
        private XamlFileInfo Parse(XDocument xaml, string relativeElementPath) {
            XamlFileInfo info = CreateXamlFileInfo(relativeElementPath);
            info.Parent = null;
            ParseCore(xaml.Elements(), relativeElementPath, info);
            return info;
        }

        /// <summary>
        /// Elements that yield no node are transparent: their children attach to the nearest node
        /// above. For Style &gt; Setter.Value &gt; ControlTemplate, the template's parent is the
        /// Style.
        /// </summary>
        private void ParseCore(IEnumerable<XElement> elements, string relativeElementPath, Node parent) {
            foreach (XElement element in elements) {
                Node node = ParseElement(element, relativeElementPath, parent);
                if (node != null) {
                    node.Parent = parent;
                    parent.Children.Add(node);
                }
                ParseCore(element.Elements(), relativeElementPath, node ?? parent);
            }
        }

        /// <summary>
        /// A name in both tables gets the dependency-object attribute because namesTable is checked
        /// first. Table elements, like unknown ones, return null and so never become tree nodes.
        /// </summary>
        private Node ParseElement(XElement element, string relativeElementPath, Node parent) {
            if (namesTable.Contains(element.Name.LocalName))
            {
                AddXamlPositionProperty(element, relativeElementPath, parent, true);
                return null;
            }
            if (namesTableNonDependencyObject.Contains(element.Name.LocalName))
            {
                AddXamlPositionProperty(element, relativeElementPath, parent, false);               
                return null;
            }
            switch (element.Name.LocalName) {
                case "ResourceDictionary": 
                    return CreateResourceDictionaryInfo(element);
                case "RenderTemplate": 
                    return CreateRenderTemplateInfo(element, relativeElementPath);
                case "Style": 
                    return CreateStyleInfo(element, relativeElementPath);
                case "ControlTemplate": 
                    return CreateControlTemplateInfo(element, relativeElementPath);
                case "DataTemplate":  
                    return CreateDataTemplateInfo(element, relativeElementPath);
                case "ItemsPanelTemplate":
                    return CreateItemsPanelTemplateInfo(element, relativeElementPath);
            }
            // Other elements are not kept as nodes, but a throwaway ResourceInfo still registers
            // their x:Key as owner, so references to these resources can resolve.
            ResourceInfo resourceInfo = new ResourceInfo();
            resourceInfo.XamlPosition = CreateXamlPosition(element, relativeElementPath);
            UpdateKey(element, resourceInfo);
            return null;
        }

        private Node CreateRenderTemplateInfo(XElement element, string relativeElementPath) {
            RenderTemplateInfo renderTemplateInfo = new RenderTemplateInfo();
            UpdateKeys(element, relativeElementPath, renderTemplateInfo);
            return renderTemplateInfo;
        }

        private void AddCoreNamespace(XDocument xamlDoc) {
            // SetAttributeValue replaces any existing declaration with this prefix instead of
            // adding a second one.
            xamlDoc.Root.SetAttributeValue(XNamespace.Xmlns + XmlnsCorePrefix, XmlnsCoreValue);
        }

        private XamlPositionInfo CreateXamlPosition(XObject obj, string relativeElementPath) {
            // Every XObject implements IXmlLineInfo; without LoadOptions.SetLineInfo both numbers
            // would be zero.
            IXmlLineInfo lineInfo = obj;
            return new XamlPositionInfo(relativeElementPath, lineInfo.LineNumber, lineInfo.LinePosition);
        }

        private void AddXamlPositionProperty(XElement element, string relativeElementPath, Node parent, bool isDependencyObject) {
            var posInfo = CreateXamlPosition(element, relativeElementPath);
            // Maps the element's position to the enclosing style, template or dictionary node, or
            // to the file node at top level.
            ThemeInfo.VisualToTemplate[posInfo] = parent;
            XNamespace coreNamespace = XmlnsCoreValue;
            // The value is the position's string form; the namespaced name relies on the prefix
            // declared by AddCoreNamespace.
            element.SetAttributeValue(isDependencyObject ? coreNamespace + XamlPositionPropertyName : XamlPositionPropertyNameForNonDependencyObject, posInfo.ToString());
        }

        private XamlFileInfo CreateXamlFileInfo(string relativeElementPath)
        {
            return new XamlFileInfo
            {
                FileName = relativeElementPath
            };
        }

        private Node CreateResourceDictionaryInfo(XElement element) {
            var dictionaryInfo = new ResourceDictionaryInfo();
            UpdateSource(element, dictionaryInfo);
            return dictionaryInfo;
        }

        private Node CreateStyleInfo(XElement element, string relativeElementPath) {
            var styleInfo = new StyleInfo();
            UpdateKeys(element, relativeElementPath, styleInfo);
            UpdateBasedOn(element, styleInfo);      
            UpdateSetters(element, relativeElementPath, styleInfo);
            return styleInfo;
        }

        private Node CreateControlTemplateInfo(XElement element, string relativeElementPath) {
            var controlTemplateInfo = new ControlTemplateInfo();
            UpdateKeys(element, relativeElementPath, controlTemplateInfo);
            return controlTemplateInfo;
        }

        private Node CreateDataTemplateInfo(XElement element, string relativeElementPath) {
            var dataTemplateInfo = new DataTemplateInfo();
            UpdateKeys(element, relativeElementPath, dataTemplateInfo);
            return dataTemplateInfo;
        }

        private Node CreateItemsPanelTemplateInfo(XElement element, string relativeElementPath) {
            ItemsPanelTemplateInfo itemsPanelTemplateInfo = new ItemsPanelTemplateInfo();
            UpdateKeys(element, relativeElementPath, itemsPanelTemplateInfo);
            return itemsPanelTemplateInfo;
        }

        /// <summary>
        /// Source values without a component/ segment leave Source unset.
        /// </summary>
        private void UpdateSource(XElement element, ResourceDictionaryInfo info) {
            string source = GetSourceProperty(element);
            if (source != null)
                info.Source = source;
        }

        /// <summary>
        /// The key is registered before used keys are scanned, so a reference inside the element to
        /// its own key resolves at once.
        /// </summary>
        private void UpdateKeys(XElement element, string relativeElementPath, NavigationInfo info) {
            info.XamlPosition = CreateXamlPosition(element, relativeElementPath);
            UpdateKey(element, info);
            UpdateUsedKeys(element, relativeElementPath, info);
        }

        /// <summary>
        /// BasedOn is stored only when it is a StaticResource or DynamicResource extension that
        /// ParseResource accepts; this key gets no XamlPosition.
        /// </summary>
        private void UpdateBasedOn(XElement element, StyleInfo info) {
            string basedOn = GetBasedOnProperty(element);
            if (!string.IsNullOrEmpty(basedOn)) {
                KeyInfo keyInfo = Parser.ParseResource(basedOn);
                if (keyInfo != null) {                    
                    ProcessKey(keyInfo);
                    info.BasedOnKey = keyInfo;
                }
            }
        }

        private void UpdateKey(XElement element, NavigationInfo info) {
            KeyInfo key = GetKeyProperty(element);
            if (key != null) {
                key.Owner = info;
                info.Key = key;
                AddKeyOwner(key, info);
            }
        }

        /// <summary>
        /// Example: K defined by A stores K→A. K defined again by A changes nothing. K defined by
        /// B, where B is not equal to A, moves K into duplicates, and any later definition is
        /// ignored.
        /// </summary>
        private void AddKeyOwner(KeyInfo key, NavigationInfo info) {
            if (duplicates.ContainsKey(key))
                return;
            if (!keyToOwner.ContainsKey(key)) {
                keyToOwner.Add(key, info);
            } else {              
                if (!keyToOwner[key].Equals(info)) {
                    duplicates.Add(key, key);
                    keyToOwner.Remove(key);
                }

            }
        }

        private void UpdateUsedKeys(XElement element, string relativeElementPath, NavigationInfo info) {
            // Descendants excludes the element itself but includes nested templates and styles, so
            // a reference inside a nested node is listed in both its UsedKeys and this one's.
            var attributes = element.Descendants().SelectMany(e => e.Attributes());
            foreach (var attribute in attributes) {
                var keyInfo = Parser.ParseResource(attribute.Value);
                if (keyInfo != null) {
                    keyInfo.XamlPosition = CreateXamlPosition(attribute, relativeElementPath);
                    ProcessKey(keyInfo);
                    info.UsedKeys.Add(keyInfo);
                }
            }
        }

        /// <summary>
        /// Only definitions parsed so far are visible here; later ones are found by
        /// ProcessUnresolvedKeys.
        /// </summary>
        private void ProcessKey(KeyInfo key) {
            NavigationInfo info;
            if (keyToOwner.TryGetValue(key, out info)) {
                key.Owner = info;
            } else {
                unresolvedKeys.Add(key);
            }
        }

        private void UpdateSetters(XElement element, string relativeElementPath, StyleInfo info) {
            // The name match ignores case. Setters without a Property attribute are skipped, and
            // setters inside nested styles or triggers are collected too.
            var setters = element.Descendants().Where(e => string.Compare(e.Name.LocalName, "Setter", true) == 0).
                Where(e => e.Attribute("Property") != null);
            foreach (var setter in setters) {
                string property = setter.Attribute("Property").Value;
                var xamlInfo = CreateXamlPosition(setter, relativeElementPath);
                SetterInfo setterInfo = new SetterInfo(property, xamlInfo);
                info.Setters.Add(setterInfo);
            }
        }

        private string GetProperty(XElement element, XName name) {
            XAttribute attr = element.Attribute(name);
            if (attr == null)
                return null;
            return attr.Value;
        }

        private string GetSourceProperty(XElement element) {
            string source = GetProperty(element, "Source");
            if (source == null)
                return null;
            return Parser.ParseSource(source);
        }

        private string GetBasedOnProperty(XElement element) {
            return GetProperty(element, "BasedOn");
        }

        private KeyInfo GetKeyProperty(XElement element) {
            // Reads x:Key from the standard XAML namespace; a missing attribute gives null, which
            // ParseKey returns as null.
            var ns = (XNamespace)"http://schemas.microsoft.com/winfx/2006/xaml";
            string key = GetProperty(element, ns + "Key");
            return Parser.ParseKey(key);
        }

        private void ProcessColorElements(XDocument doc, string relativeElementPath, string[] colorHashes)
        {
            // Skipped when colorHashes is null or when the relative path contains generic in any
            // case.
            if (colorHashes != null && !relativeElementPath.ToLower(CultureInfo.CurrentUICulture).Contains("generic"))
            {
                // ToList materializes each query before UpdateColor sets values, so the tree is
                // not changed while Descendants is being enumerated. Elements are handled before
                // attributes.
                GetSingleColorElements(doc).ToList().ForEach(item => UpdateColor(item, relativeElementPath, colorHashes));
                GetColorAttributes(doc).ToList().ForEach(item => UpdateColor(item, relativeElementPath, colorHashes));
            }
        }

        private void UpdateColor(XObject obj, string relativeElementPath, string[] colorHashes)
        {
            var colorLine = GetColorLine(relativeElementPath, obj);
            var colorValue = GetIndexedColorValue(colorLine, colorHashes);
            // An empty result means the path hash is not listed, and the color is left unchanged.
            if (!string.IsNullOrEmpty(colorValue))
                UpdateColorValue(obj, colorValue);
        }

        private void UpdateColorValue(XObject obj, string value) {
            // Setting XElement.Value replaces all child content with a single text node.
            if (obj is XElement)
                ((XElement)obj).Value = value;
            else if (obj is XAttribute)
                ((XAttribute)obj).Value = value;
            else
                throw new ArgumentException("obj");
        }

        private string GetIndexedColorValue(string colorLine, string[] colorHashes)
        {
            // The comparison is exact against the lowercase MD5 hex from HashHelper, so
            // colorHashes must hold lowercase hex to match.
            var hash = HashHelper.GetMD5Hash(colorLine);
            var index = Search(colorHashes, hash);
            if (index < 0)
                return string.Empty;
            // Only the low 16 bits of the index are stored, big-endian, in the last two bytes. The
            // second byte is zero while the CRC is computed, and the CRC takes its place in the
            // output.
            var input = new byte[4] { ColorIndexId, 0x0, (byte)(index >> 8), (byte)(index & 0xFF) };
            var crc = Crc8.Calc(input);
            // Example: index 300 gives bytes 1D 00 01 2C and the string #1D, then the CRC as two
            // hex digits, then 012C.
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", input[0], crc, input[2], input[3]);
        }

        private int Search(string[] array, string value)
        {
            for (int i = 0; i < array.Length; i++)
                if (array[i] == value)
                    return i;
            return -1;
        }

        private Color GetColorFromString(string value) {
            return (Color)ColorConverter.ConvertFromString(value);
        }

        private bool IsTransparent(string value)
        {
            return value.ToLower(CultureInfo.CurrentUICulture) == "transparent";
        }

        private bool ValidateColorValue(string value)
        {
            if (string.IsNullOrEmpty(value) || IsTransparent(value))
                return false;
            // Accepts # plus eight hex digits, e.g. #FF112233; #FFF, named colors and Transparent
            // are rejected.
            return reColorHexValue.IsMatch(value) && value.Length == 9;
        }

        private bool ValidateColorAttribute(XAttribute attribute) {
            return ValidateColorValue(attribute.Value);
        }

        private IEnumerable<XAttribute> GetColorAttributes(XDocument doc)
        {
            // Every attribute in the document is checked, whatever its name.
            return doc.Descendants().SelectMany(e => e.Attributes()).Where(e => ValidateColorAttribute(e));
        }

        private IEnumerable<XElement> GetSingleColorElements(XDocument doc)
        {
            // Element values are not validated, unlike attribute values; any non-empty Color or
            // SolidColorBrush text is hashed.
            return doc.Descendants().Where(e => (e.Name.LocalName == "Color" || e.Name.LocalName == "SolidColorBrush") && !string.IsNullOrEmpty(e.Value));
        }

        private string GetColorLine(string filePath, XObject obj)
        {
            var element = obj as XElement;
            var attribute = obj as XAttribute;
            if (element == null && attribute == null)
                throw new ArgumentException("obj");
            var xpath = (element != null) ? GetXPath(element) : GetXPath(attribute);
            var value = (element != null) ? element.Value : attribute.Value;
            // Non-transparent values are uppercased with the current culture so that hex case does
            // not change the hash.
            if (!IsTransparent(value))
                value = value.ToUpper();
            // A brace appears when the path comes from a markup-extension x:Key, and such paths
            // omit the file name. Example without one:
            // Themes/A.xaml;/ResourceDictionary[1]/Color[3];#FF112233, which is then MD5-hashed.
            if (xpath.Contains('{'))
                return string.Format("{0};{1}", xpath, value);
            else
                return string.Format("{0};{1};{2}", filePath, xpath, value);
        }

        /// <summary>
        /// Prefers x:Key, then cs:Name, then the positional path. A GradientStop's cs:Name is
        /// prefixed by the path of its brush, skipping a .GradientStops property element.
        /// </summary>
        private string GetXPath(XElement element)
        {
            var xKeyValue = GetXKeyValue(element);
            if (xKeyValue != null)
                return xKeyValue;
            var csNameValue = GetCsNameValue(element);
            if (csNameValue != null)
            {
                if (element.Name.LocalName == "GradientStop")
                {
                    var parent = (element.Parent.Name.LocalName.Contains(".GradientStops")) ? element.Parent.Parent : element.Parent;
                    return string.Format("{0}/{1}", GetXPath(parent), csNameValue);
                }
                else
                    return csNameValue;
            }
            return GetXPathFromRoot(element);
        }

        private string GetXPath(XAttribute attribute)
        {
            return string.Format("{0}/@{1}", GetXPath(attribute.Parent), attribute.Name.LocalName);
        }

        private string GetXKeyValue(XElement element)
        {
            // GetNamespaceOfPrefix returns null when x is not declared in scope, and then the
            // unqualified Key attribute is read.
            var xNamespace = element.GetNamespaceOfPrefix("x");
            return GetAttributeValue(element, xNamespace, "Key");
        }

        private string GetCsNameValue(XElement element)
        {
            var attribute = element.Attribute(csName);
            if ((attribute == null || string.IsNullOrEmpty(attribute.Value)))
                return null;
            return attribute.Value;
        }

        /// <summary>
        /// Walks from the element up to the root, prepending each step. Indices are 1-based among
        /// all sibling elements, not just same-named ones. An x:Name or Name is appended in quotes,
        /// e.g. /ResourceDictionary[1]/SolidColorBrush[2]"Accent".
        /// </summary>
        private string GetXPathFromRoot(XElement element)
        {
            var result = new StringBuilder();
            while (element != null)
            {
                var index = GetIndex(element);
                var nameValue = GetNameValue(element);
                if (nameValue != null)
                    result.Insert(0, string.Format(@"/{0}[{1}]""{2}""", element.Name.LocalName, index, nameValue));
                else
                    result.Insert(0, string.Format("/{0}[{1}]", element.Name.LocalName, index));
                element = element.Parent;
            }
            return result.ToString();
        }

        private string GetNameValue(XElement element)
        {
            var xNamespace = element.GetNamespaceOfPrefix("x");
            var xValue = GetAttributeValue(element, xNamespace, "Name");
            // x:Name wins over the plain Name attribute; empty values count as missing.
            return (xValue != null) ? xValue : GetAttributeValue(element, null, "Name");
        }

        private string GetAttributeValue(XElement element, XNamespace ns, string name)
        {
            var attribute = (ns != null) ? element.Attribute(ns + name) : element.Attribute(name);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
                return null;
            return attribute.Value;
        }

        private int GetIndex(XElement element)
        {
            // The root counts as 1. For a real child the loop always returns, so the throw is
            // reached only if element is not among its parent's children.
            if (element.Parent == null)
                return 1;
            int index = 1;
            foreach (var e in element.Parent.Elements())
            {
                if (e == element)
                    return index;
                ++index;
            }
            throw new ArgumentException();
        }
    }

    public static class Parser {
        /// <summary>
        /// Greedy .+ matches up to the last component/; e.g. /Asm;component/Themes/A.xaml yields
        /// Themes/A.xaml.
        /// </summary>
        private static readonly Regex reSource =
            new Regex(@".+component/(?<source>.+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// The key is everything up to the last closing brace, so {StaticResource {x:Static a:B.C}}
        /// yields {x:Static a:B.C}.
        /// </summary>
        private static readonly Regex reResource =
            new Regex(@"\{(StaticResource|DynamicResource)\s+(?<key>.+)\}", RegexOptions.IgnoreCase);
        private static readonly Regex reMarkupExt =
            new Regex(@"\{.+\}", RegexOptions.IgnoreCase);
        /// <summary>
        /// x:Null and x:Type extensions are not keys; ParseKey returns null for them.
        /// </summary>
        private static readonly Regex reMarkupX =
            new Regex(@"\{x:(Null|Type)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Greedy .+ takes the word after the last colon inside the braces.
        /// </summary>
        private static readonly Regex reKeyExt =
            new Regex(@"\{.+:(?<keyExt>\w+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Picks the key name after ResourceKey= or FullName=; it may hold only letters, digits,
        /// underscores and dots.
        /// </summary>
        private static readonly Regex reKey =
            new Regex(@"(ResourceKey|FullName)=(?<key>[\w\.]+)", RegexOptions.IgnoreCase);

        public static string ParseSource(string input) {
            Match match = reSource.Match(input);
            if (!match.Success)
                return null;
            return match.Groups["source"].Value;
        }

        public static KeyInfo ParseKey(string input) {
            if (string.IsNullOrEmpty(input))
                return null;

            Match match;
            string keyExtension = null;
            string key = null;

            match = reMarkupExt.Match(input);
            // Plain text is a key as it stands, unless it holds ResourceKey= or FullName=; e.g.
            // Accent gives Key Accent.
            if (!match.Success) {
                match = reKey.Match(input);
                key = match.Success ? match.Groups["key"].Value : input;
                return new KeyInfo() { FullKey = input, KeyExtension = string.Empty, Key = key };
            }

            match = reMarkupX.Match(input);
            if (match.Success)
                return null;


            match = reKeyExt.Match(input);
            if (match.Success)
                keyExtension = match.Groups["keyExt"].Value;

            match = reKey.Match(input);
            if (match.Success)
                key = match.Groups["key"].Value;

            // When either part is missing, the whole text becomes the key; e.g. {a:B} keeps Key
            // {a:B} with an empty KeyExtension.
            if (keyExtension == null || key == null)
                return new KeyInfo() { FullKey = input, KeyExtension = string.Empty, Key = input };

            // Example: {p:ThemeKey ResourceKey=Accent} gives KeyExtension ThemeKey and Key Accent.
            return new KeyInfo() {
                FullKey = input, 
                KeyExtension = keyExtension, 
                Key = key 
            };
        }

        public static KeyInfo ParseResource(string input) {
            Match match = reResource.Match(input);
            if (match.Success) {
                // A key that ParseKey rejects, such as {x:Null}, makes the whole reference count
                // as none.
                KeyInfo keyInfo = ParseKey(match.Groups["key"].Value);
                if (keyInfo != null)
                    return keyInfo;
            }
            return null;
        }
    }

    /// <summary>
    /// Set of element local names read from an embedded resource, one per line; lookups are exact
    /// and case-sensitive.
    /// </summary>
    class MarkupNamesTable
    {
        Dictionary<string, bool> table;
        public MarkupNamesTable()
        {
            table = new Dictionary<string, bool>();
        }

        public void LoadTable(bool isDependencyObject)
        {
            string resName = "";
            if (isDependencyObject)
                resName = "DevExpress.Build.XamlResourceProcessing.Resources.ValidNames.txt";
            else
                resName = "DevExpress.Build.XamlResourceProcessing.Resources.ValidNamesNonDependencyObject.txt";
            Stream stream = typeof(XamlProcessor).Assembly.GetManifestResourceStream(resName);

            StreamReader reader = new StreamReader(stream);

            string data;
            while ((data = reader.ReadLine()) != null)
            {
                // Duplicate lines are skipped instead of making Add throw.
                if (!table.ContainsKey(data))
                    table.Add(data, true);
            }
            reader.Dispose();
        }

        public bool Contains(string name)
        {
            return table.ContainsKey(name);
        }
    }

    /// <summary>
    /// Bitwise CRC-8 over a byte array, most significant bit first: the starting value is 0xFF, the
    /// polynomial is 0x31, and there is no final XOR.
    /// </summary>
    internal static class Crc8 {

        public static byte Calc(byte[] data) {
        
            byte crc = 0xFF;
            for (int i = 0; i < data.Length; i++) {
                crc ^= data[i];
                // Casting to byte drops the bit shifted out of the top.
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x31) : (byte)(crc << 1);
            }
            return crc;
        }
    }

    public static class HashHelper {
        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex digits.
        /// </summary>
        public static string GetMD5Hash(string input) {
            MD5 md5Hash = MD5.Create();

            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            md5Hash.Dispose();

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
