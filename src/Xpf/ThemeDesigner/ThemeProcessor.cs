/*
 * Turns XAML theme projects into color schemes and back. Markup passes tag color-bearing elements
 * with cs:id or cs:Key attributes in an ignorable namespace, so each color can later be reached by
 * an XPath. CreateColors records the colors it finds as file, path and value lines, and Apply
 * writes a scheme's colors back through those paths after resolving palette names. Scheme helpers
 * merge, hash, index and materialize schemes, and Format rewrites theme names in sources, comments
 * and keys. The instance side sorts element names into categories using two lookup tables that its
 * constructor loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using DevExpress.Build.XamlResourceProcessing.XamlProcessors;
using DevExpress.Xpf.ThemeDesigner;
using DevExpress.Xpf.ThemeDesigner.FastThemeProcessor;
using DevExpress.Xpf.ThemeDesigner.Utils;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Policy;
using DevExpress.ThemeDesigner.Themes;

namespace DevExpress.Xpf.ThemeDesigner
{
    public class ThemeProcessor
    {
        /// <summary>
        /// SetNamespaces binds this prefix to csNamespace and lists it in mc:Ignorable, so XAML
        /// readers that follow markup compatibility skip every cs attribute written here.
        /// </summary>
        public const string csPrefix = "cs";
        public const string csNamespace = "colorscheme_ignorable_uri";
        public const string mcPrefix = "mc";
        public const string xPrefix = "x";
        public const string mcValue = "http://schemas.openxmlformats.org/markup-compatibility/2006";
        public const string xNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        public const string xmlnsCoreValue = "http://schemas.devexpress.com/winfx/2008/xaml/core";
        /// <summary>
        /// Local name of the attribute that MarkupFileThemeStructure adds under xmlnsCoreValue. The
        /// namespace is declared under uniqueXmlnsCorePrefix.
        /// </summary>
        public const string XamlPositionPropertyName = "BlendHelper2.ThemeInfo";
        private const string uniqueXmlnsCorePrefix = "dxcore_unique_xmlns";

        private static readonly XNamespace cs = csNamespace;
        private static readonly XNamespace x = xNamespace;
        /// <summary>
        /// cs:id holds generated ids such as "Color_0002". cs:Key receives a keyless Style's
        /// TargetType. xKey is x:Key in the fixed XAML namespace, whatever prefix the file uses.
        /// </summary>
        private static readonly XName csName = cs + "id";
        private static readonly XName csKey = cs + "Key";
        private static readonly XName xKey = x + "Key";

        /// <summary>
        /// Both separators are listed so that paths split into segments whichever slash they use.
        /// </summary>
        static readonly char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        /// <summary>
        /// Suffix that marks a templates folder. GetTemplatesFolder appends it, and the file
        /// filters test directory segments against it.
        /// </summary>
        static readonly string ColorSchemeFolder = "ColorScheme";

        /// <summary>
        /// Case-insensitive. For an assembly name shaped like
        /// devexpress.xpf.themes.&lt;name&gt;.vNN.N, the name group captures &lt;name&gt;; because
        /// ..+ is greedy, a name containing dots keeps them.
        /// </summary>
        static readonly Regex GetThemeNameFromDXThemeRegex = new Regex(@"devexpress\.xpf\.themes\.(?<name>..+)\.v\d\d\.\d*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #region low-level functions (used by ThemeDesigner)
        /// <summary>
        /// CalcIndexedColor writes this byte as the first two hex digits of each indexed color.
        /// </summary>
        const byte ColorIndexId = 0x1D; // 0x1D - "00011101" in binair 
        /// <summary>
        /// Cache for the reflected known-color delegate; GetKnownColorHandler fills it on first
        /// use.
        /// </summary>
        static Func<string, Object> getKnownColorHandler;
        /// <summary>
        /// Both overloads only build a ThemeProcessorThemeCloner over the source project and
        /// forward their arguments to its Clone.
        /// </summary>
        public static void CloneTheme(string sourceProject, string targetThemeDir, string targetThemeName, bool updateOutputPath, bool removeAssemblyKeyFile, string assemblyGuid, bool removeBuildStep = false) {
            var cloner = new ThemeProcessorThemeCloner(sourceProject);
            cloner.Clone(targetThemeDir, targetThemeName, updateOutputPath, removeAssemblyKeyFile, assemblyGuid, removeBuildStep);
        }
        public static void CloneTheme(string sourceProject, string targetThemeDir, DevExpress.ThemeDesigner.Themes.ColorScheme colorScheme, bool updateOutputPath, bool removeAssemblyKeyFile, bool removeBuildSteps = false, string clrxPath = null, bool shortPaths = false) {
            var cloner = new ThemeProcessorThemeCloner(sourceProject);
            cloner.Clone(targetThemeDir, colorScheme, updateOutputPath, removeAssemblyKeyFile, removeBuildSteps, clrxPath, shortPaths);
        }
        /// <summary>
        /// The argument is a color scheme file path; a missing file yields null rather than an
        /// exception.
        /// </summary>
        public static string GetColorSchemeName(string colorScheme) {
            if(File.Exists(colorScheme)) {
                var deserialized = ColorSchemeReader.Deserialize(File.ReadAllText(colorScheme));
                return deserialized.Theme;
            }
            return null;
        }
        /// <summary>
        /// Copies six properties into a new instance; Hash is not among them, so the result carries
        /// no hash until one is assigned.
        /// </summary>
        public static ColorScheme CloneColorScheme(ColorScheme scheme) {
            var result = new ColorScheme() {
                Guid = scheme.Guid,
                Colors = scheme.Colors,
                Palette = scheme.Palette,
                Theme = scheme.Theme,
                BaseTheme = scheme.BaseTheme,
                TemplatesFolder = scheme.TemplatesFolder,
            };
            return result;
        }
        /// <summary>
        /// Whole-word, case-insensitive replace: with base "Dark" and scheme "Ocean",
        /// "Themes\Dark\Button.xaml" becomes "Themes\Ocean\Button.xaml", while a segment such as
        /// "DarkBlue" is left alone.
        /// </summary>
        public static string CalcColorSchemeFilePath(string sourcePath, string baseThemeName, string colorSchemeName) {
            var replaceThemeFolder = new Regex(string.Format(@"\b{0}\b", baseThemeName), RegexOptions.IgnoreCase);
            return replaceThemeFolder.Replace(sourcePath, colorSchemeName);
        }
        /// <summary>
        /// With a templates folder the pattern matches either name as a whole word, so both the
        /// base theme folder and the templates folder can be renamed to the new theme in one
        /// Replace.
        /// </summary>
        public static Regex CreateRenameThemeFolderRegex(string theme, string templatesFolder) {
            if(string.IsNullOrEmpty(templatesFolder)) {
                return new Regex(String.Format(@"(\b{0}\b)", theme), RegexOptions.IgnoreCase);
            }
            return new Regex(String.Format(@"(\b{0}\b)|(\b{1}\b)", theme, templatesFolder), RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Matches the name followed by .xaml, starting at a word boundary, so the name can be
        /// replaced inside a file name.
        /// </summary>
        public static Regex CreateRenameThemeFileRegex(string name) {
            return new Regex(String.Format(@"\b{0}.xaml", name), RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Removes an optional leading comma and whitespace, the ThemeName=&lt;theme&gt; pair and
        /// an optional trailing comma. Example: "ResourceKey=Bar, ThemeName=Ocean}" becomes
        /// "ResourceKey=Bar}".
        /// </summary>
        public static Regex CreateRemoveThemeNameRegex(string theme) {
            return new Regex(string.Format(@"(,?\s+|)ThemeName={0}(,?|,\r\n)", theme), RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Hashes Theme, BaseTheme, Guid, Colors and Palette only, so TemplatesFolder and any
        /// earlier Hash do not affect the result.
        /// </summary>
        public static string CalcHash(ColorScheme colorScheme) {
            var newScheme = new ColorsContainer {
                Theme = colorScheme.Theme,
                BaseTheme = colorScheme.BaseTheme,
                Guid = colorScheme.Guid,
                Colors = colorScheme.Colors == null ? null : colorScheme.Colors.ToArray(),
                Palette = colorScheme.Palette == null ? null : colorScheme.Palette.ToArray()
            };
            // The data-contract XML is canonicalized before hashing, so equal data gives equal
            // bytes no matter how the XML was first written.
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            var serializer = new DataContractSerializer(typeof(ColorsContainer));
            using(var stream = new MemoryStream()) {
                serializer.WriteObject(stream, newScheme);
                stream.Seek(0, SeekOrigin.Begin);
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(stream);
                transform.LoadInput(xmlDocument);
                var output = (Stream)transform.GetOutput();
                byte[] hash = SHA1.Create().ComputeHash(output);
                // Each SHA-1 byte becomes two lowercase hex digits (0x0A gives "0a"), giving a
                // 40-character string.
                var result = string.Join("", hash.Select(x => string.Format("{0:x2}", x)));
                return result;
            }
        }
        /// <summary>
        /// Files are filtered with the suffixed templates folder name, but the scheme stores
        /// templatesFolder as passed, which may be null.
        /// </summary>
        public static ColorScheme CreateColorScheme(string csproj, string colorSchemeName, string templatesFolder = null) {
            // Both null and empty names throw here, before any file is read.
            if(string.IsNullOrEmpty(colorSchemeName)) throw new ArgumentNullException("colorSchemeName should be specified.");
            var root = Path.GetDirectoryName(csproj);
            var templatesFolderName = GetTemplatesFolder(colorSchemeName, templatesFolder);
            var paths = GetXamlFiles(csproj, templatesFolderName);
            var colors = CreateColors(root, paths);
            var result = new ColorScheme() {
                Colors = colors,
                Theme = colorSchemeName,
                BaseTheme = CalcBaseThemeName(csproj),
                TemplatesFolder = templatesFolder
            };
            return result;
        }
        /// <summary>
        /// Identity fields come from colorScheme alone, and the hash is recomputed over the merged
        /// data so that it matches the new content.
        /// </summary>
        public static ColorScheme MergeColorSchemes(ColorScheme colorScheme, ColorScheme baseColorScheme) {
            ValidateColorSchemes(colorScheme, baseColorScheme);
            var result = new ColorScheme();
            result.Theme = colorScheme.Theme;
            result.BaseTheme = colorScheme.BaseTheme;
            result.Guid = colorScheme.Guid;
            result.TemplatesFolder = colorScheme.TemplatesFolder;
            // Union keeps the first of any equal entries, so colorScheme's palette entries come
            // first; the result is then sorted by ColorName.
            result.Palette = MergePalettes(colorScheme.Palette, baseColorScheme.Palette);
            // Null color lists count as empty, so a scheme without colors simply takes the base
            // scheme's lines.
            result.Colors = MergeColors(colorScheme.Colors ?? Enumerable.Empty<ColorLine>(), baseColorScheme.Colors ?? Enumerable.Empty<ColorLine>()).ToList();
            result.Hash = ThemeProcessor.CalcHash(result);
            return result;
        }
        private static List<PaletteColor> MergePalettes(List<PaletteColor> colorSchemePalette, List<PaletteColor> baseColorSchemePalette) {
            var palette1 = colorSchemePalette ?? new List<PaletteColor>();
            var palette2 = baseColorSchemePalette ?? new List<PaletteColor>();
            return palette1.Union(palette2).OrderBy(x => x.ColorName).ToList();
        }
        /// <summary>
        /// Rewrites each color line's File for the new theme and normalizes its cs:id path, then
        /// returns a clone that acts as a standalone theme. The ColorLine objects of the input
        /// scheme are changed in place.
        /// </summary>
        public static ColorScheme MaterializeColorScheme(string csProjPath, ColorScheme colorScheme) {

            string theme = colorScheme.BaseTheme;
            string newTheme = colorScheme.Theme;
            string templatesFolder = GetTemplatesFolder(newTheme, colorScheme.TemplatesFolder);

            // Takes only the project XAML files that lie inside the templates folder; they define
            // which files the new theme gets from templates.
            var templateXamlFiles = GetXamlFiles(csProjPath, templatesFolder).Where(x => ContainTemplatesFolder(x, templatesFolder)).ToArray();
            var renameFolderRegex = CreateRenameThemeFolderRegex(theme, templatesFolder);
            // Renaming can map two template paths to one name, so Distinct runs first, because
            // ToDictionary throws on a duplicate key.
            var templateFiles = templateXamlFiles.Select(x =>
            renameFolderRegex.Replace(x, newTheme)).Distinct().ToDictionary(x => x, x => x);

            var allColorLines = colorScheme.Colors.ToList();
            // The lines fall into three groups. The first holds lines from template files, the
            // second holds lines whose renamed path matches a template file, and the third holds
            // everything else.
            var templatesColorLines = allColorLines.Where(x => ContainTemplatesFolder(x.File, templatesFolder)).ToList();
            // Example with theme "Dark" and templates "OceanColorScheme": a line from
            // "Themes\Dark\Button.xaml" renames to "Themes\Ocean\Button.xaml". If a template file
            // renames to that same name, the line joins this group.
            var nonTemplatesColorLines = allColorLines.Except(templatesColorLines).Where(x => templateFiles.ContainsKey(renameFolderRegex.Replace(x.File, newTheme))).ToList(); ;

            Func<string, string> renameFolder = x => renameFolderRegex.Replace(x, newTheme);

            // Each group gets its own cloner routine. The callback lambdas do nothing because only
            // the rewritten path is wanted here.
            templatesColorLines.ForEach(x => x.File = ThemeProcessorThemeCloner.ProcessTemplatedXamlFile(x.File, theme, newTheme, templatesFolder, (x1, x2) => { }, renameFolder));
            nonTemplatesColorLines.ForEach(x => x.File = ThemeProcessorThemeCloner.ProcessNonTemplatedXamlFile(x.File, theme, newTheme, (x1, x2) => { } ));
            var otherColorLines = allColorLines.Except(templatesColorLines.Union(nonTemplatesColorLines)).ToList();
            otherColorLines.ForEach(x => x.File = ThemeProcessorThemeCloner.ProcessFile(x.File, theme, newTheme, (x1, x2) => { }));

            // Drops anything after the numeric part of an id: "[@cs:id='Color_0003_x']" becomes
            // "[@cs:id='Color_0003']". This matches the two-part ids that SetCsNameAttribute
            // compares.
            var regex = new Regex(@"\[@cs:id='(.*?_[0-9]+)(_.*?)?'\]");
            foreach(var item in colorScheme.Colors) {
                item.Path = regex.Replace(item.Path, m => {
                    return string.Format("[@cs:id='{0}']", m.Groups[1].Value);
                });
            }

            // TemplatesFolder is cleared and BaseTheme is set to Theme, so the clone no longer
            // points back to the base theme.
            var clone = CloneColorScheme(colorScheme);
            clone.TemplatesFolder = null;
            clone.BaseTheme = clone.Theme;
            return clone;
        }

        /// <summary>
        /// The palette is emptied because each line's color now encodes its position in the list
        /// rather than a palette name.
        /// </summary>
        public static ColorScheme CreateIndexedColorScheme(ColorScheme colorScheme) {
            var clone = CloneColorScheme(colorScheme);
            clone.Palette = new List<PaletteColor>();
            clone.Colors = CalcIndexedColorLines(colorScheme);
            return clone;
        }
        /// <summary>
        /// Case-sensitive suffix test on the whole string.
        /// </summary>
        public static bool IsTemplatesFolder(string file) {
            return file.EndsWith(ColorSchemeFolder);
        }
        /// <summary>
        /// True when any path segment ends with the suffix, for example
        /// "Themes\OceanColorScheme\Button.xaml".
        /// </summary>
        public static bool ContainsTemplatesFolder(string file) {
            var result = file.Split(separators, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(d => d.EndsWith(ColorSchemeFolder));
            return result != null;
        }

        /// <summary>
        /// The index passed is the line's position in Colors, so line i gets the color built from
        /// i.
        /// </summary>
        static List<ColorLine> CalcIndexedColorLines(ColorScheme colorScheme) {
            var result = new List<ColorLine>(colorScheme.Colors.Count);
            for(int i = 0; i < colorScheme.Colors.Count; i++) {
                result.Add(CalcIndexedColorLine(colorScheme.Colors[i], i));
            }
            return result;
        }
        static ColorLine CalcIndexedColorLine(ColorLine colorLine, int index) {
            return new ColorLine() {
                File = colorLine.File,
                Path = colorLine.Path,
                Color = CalcIndexedColor(index)
            };
        }

        /// <summary>
        /// Only the low 16 bits of the index are kept, so indexes from 0 to 65535 give distinct
        /// colors. A negative index yields an empty string.
        /// </summary>
        static string CalcIndexedColor(int index) {
            if(index < 0) return String.Empty;
            // The CRC is computed over these four bytes while the second byte is still zero. The
            // output then puts the CRC in place of that zero byte.
            byte[] indexBytes = {ColorIndexId, 0x00, (byte)((index >> 8) & 0xff), (byte)(index & 0xff) };
            byte crc8 = DevExpress.Build.XamlResourceProcessing.XamlProcessors.Crc8.Calc(indexBytes);
            // Eight hex digits in #AARRGGBB form. Index 300 gives bytes 1D 00 01 2C and prints as
            // "#1D" followed by the CRC byte and "012C".
            string result = String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}",
                indexBytes[0], crc8, indexBytes[2], indexBytes[3]);
            return result;
        }

        static void ValidateColorSchemes(ColorScheme colorScheme, ColorScheme baseColorScheme) {
            // An empty BaseTheme skips the check. Otherwise the names must match exactly, with
            // case counting.
            if(!string.IsNullOrEmpty(colorScheme.BaseTheme) && colorScheme.BaseTheme != baseColorScheme.Theme) {
                throw new ArgumentException("The BaseTheme property should reference the base color scheme.");
            }
        }
        /// <summary>
        /// HashSet.UnionWith never replaces an entry that is already present, so a line from colors
        /// wins over a base line that the comparer treats as equal.
        /// </summary>
        static IEnumerable<ColorLine> MergeColors(IEnumerable<ColorLine> colors, IEnumerable<ColorLine> baseColors) {
            var comparer = new ColorSchemePathColorSchemeEqualityComparer();
            var hashSet = new HashSet<ColorLine>(comparer);
            hashSet.UnionWith(colors);
            hashSet.UnionWith(baseColors);
            return hashSet.ToList();
        }

        /// <summary>
        /// The folder is renamed first, then the file name, on the already renamed path.
        /// </summary>
        public static string RenamePath(string path, string theme, Regex replaceFolder, Regex replaceFileName) {
            var newPath = replaceFolder.Replace(path, theme);
            return replaceFileName.Replace(newPath, theme);
        }
        /// <summary>
        /// Falls back to the file name without extension, for example "Foo" for
        /// "Themes\Foo.csproj". If the file exists, its AssemblyName is used instead, and any
        /// failure while reading it keeps the fallback.
        /// </summary>
        public static string CalcBaseThemeName(string path) {
            var result = Path.GetFileNameWithoutExtension(path);
            if(File.Exists(path)) {
                try {
                    var csproj = new DevExpress.Xpf.ThemeDesigner.FastThemeProcessor.CsProj(path);
                    result = csproj.AssemblyName != null ? csproj.AssemblyName.Value : result;
                }
                catch {
                }
            }
            return GetThemeNameFromAssembly(result);
        }

        /// <summary>
        /// Names that do not match the theme assembly pattern come back unchanged.
        /// </summary>
        static string GetThemeNameFromAssembly(string assemblyName) {
            var match = GetThemeNameFromDXThemeRegex.Match(assemblyName);
            if(match.Success) return match.Groups["name"].Value;
            return assemblyName;
        }

        /// <summary>
        /// Ensures the result ends with the suffix: ("Ocean", null) gives "OceanColorScheme",
        /// ("Ocean", "Base") gives "BaseColorScheme", and ("OceanColorScheme", null) stays as it
        /// is.
        /// </summary>
        public static string GetTemplatesFolder(string colorSchemeName, string templatesFolder) {
            if(string.IsNullOrEmpty(templatesFolder)) {
                if(!colorSchemeName.EndsWith(ColorSchemeFolder)) return String.Format("{0}{1}", colorSchemeName, ColorSchemeFolder);
                return colorSchemeName;
            }
            if(!templatesFolder.EndsWith(ColorSchemeFolder)) return String.Format("{0}{1}", templatesFolder, ColorSchemeFolder);
            return templatesFolder;
        }
        /// <summary>
        /// The folder must appear as an inner segment enclosed by backslashes. A path that begins
        /// with it, or that uses forward slashes, does not match.
        /// </summary>
        public static bool ContainTemplatesFolder(string path, string templatesFolder) {
            return path.Contains(String.Format(@"\{0}\", templatesFolder));
        }

        #endregion

        #region Low3-level

        /// <summary>
        /// Passes no templates folder, so files under any ...ColorScheme folder are left out of
        /// markup.
        /// </summary>
        public static void Markup(string csproj) {
            var root = Path.GetDirectoryName(csproj);
            var paths = GetXamlFiles(csproj);
            MarkupFiles(root, paths);
        }

        static void MarkupFiles(string root, string[] paths) {
            foreach(var item in paths) {
                MarkupFileOnDisk(Path.Combine(root, item));
            }
        }

        /// <summary>
        /// The file is written back only when MarkupElements reports that it changed something.
        /// </summary>
        public static void MarkupFileOnDisk(string path) {
            var doc = LoadXDocument(path);
            SetNamespaces(doc);
            if(MarkupElements(doc))
                SaveXaml(doc, path);
        }

        /// <summary>
        /// Parsing keeps line info, which the position attributes need. Each element whose name is
        /// in the dependency table gets its file, line and column recorded.
        /// </summary>
        public static string MarkupThemeStructure(string content, string path, ColorScheme colorScheme, ThemeProcessor processor, bool markupPositionInfo = true) {
            var doc = ParseXDocument(content);
            var xaml = new Xaml(path, doc);
            // Declares the core namespace under a dedicated prefix so that the position attributes
            // have a prefix to serialize with.
            xaml.AddNamespace(XNamespace.Xmlns + uniqueXmlnsCorePrefix, xmlnsCoreValue);
            if(markupPositionInfo) {
                foreach(var element in xaml.Elements) {
                    MarkupFileThemeStructure(element, path, processor);
                }
            }
            return FileHelper.FormatXaml(doc);
        }
        private static void MarkupFileThemeStructure(XElement element, string path, ThemeProcessor processor) {
            if(element == null)
                return;
            // Only names that GetNameType classifies as Dependency get a position attribute; every
            // other element is left untouched.
            var nameType = processor.GetNameType(element.Name.LocalName);
            if(nameType == MarkupNameType.Dependency) {
                IXmlLineInfo lineInfo = element;
                XamlPositionInfo positionInfo = new XamlPositionInfo(path, lineInfo.LineNumber, lineInfo.LinePosition);
                XNamespace xmlnsCore = xmlnsCoreValue;
                element.SetAttributeValue(xmlnsCore + XamlPositionPropertyName, positionInfo.ToString());
            }
        }

        /// <summary>
        /// Always returns the reformatted XAML, even when nothing was marked; MarkupFile2 also
        /// returns whether markup changed anything.
        /// </summary>
        public static string MarkupFile(string content) {
            var doc = XDocument.Parse(content);
            SetNamespaces(doc);
            MarkupElements(doc);
            FileHelper.AddLineBreaks(doc, true);
            return FileHelper.FormatXaml(doc);
        }
        public static Tuple<bool, String> MarkupFile2(string content) {
            var doc = XDocument.Parse(content);
            SetNamespaces(doc);
            var markup = MarkupElements(doc);
            FileHelper.AddLineBreaks(doc, true);
            return new Tuple<bool, string>(markup, FileHelper.FormatXaml(doc));
        }
        static void SaveXaml(XDocument doc, string path) {
            FileHelper.EnsureWriteable(path);
            FileHelper.SaveXaml(doc, path);
        }
        /// <summary>
        /// Brushes, then colors, then styles. Each query is turned into a list before marking,
        /// because adding attributes changes which elements count as unmarked and a lazy query
        /// would be evaluated again.
        /// </summary>
        static bool MarkupElements(XDocument doc) {
            var unmarkedGradientBrushes = GetUnmarkedGradientBrushes(doc).ToList();
            SetCsNameAttribute(unmarkedGradientBrushes);

            var unmarkedColors = GetUnmarkedColors(doc).ToList();
            SetCsNameAttribute(unmarkedColors);

            var unmarkedStyles = GetUnmarkedStyles(doc).ToList();
            SetTargetTypeAttributes(unmarkedStyles);

            // Reports a change whenever an unmarked element was found in any of the three groups.
            return unmarkedGradientBrushes.Any() || unmarkedColors.Any() || unmarkedStyles.Any();
        }
        public static IEnumerable<XElement> GetUnmarkedStyles(XDocument doc) {
            var styleWithoutKey = GetStyleElementWithoutKey(doc);
            return GetUnmarkedElements(styleWithoutKey);
        }
        public static IEnumerable<XElement> GetUnmarkedColors(XDocument doc) {
            var colorElements = GetColorElements(doc);
            return GetUnmarkedElements(colorElements);
        }
        public static IEnumerable<XElement> GetUnmarkedGradientBrushes(XDocument doc) {
            var gradientBrushes = GetGradientBrushes(doc);
            return GetUnmarkedElements(gradientBrushes);
        }

        /// <summary>
        /// Copies TargetType into cs:Key. For example, TargetType="{x:Type Button}" gives
        /// cs:Key="{x:Type Button}". Styles without TargetType get nothing.
        /// </summary>
        static void SetTargetTypeAttributes(IEnumerable<XElement> elements) {
            foreach(var element in elements) {
                var targetTypeAttribute = element.Attribute("TargetType");
                if(targetTypeAttribute != null)
                    element.SetAttributeValue(csKey, targetTypeAttribute.Value);
            }
        }
        /// <summary>
        /// Ids only have to be unique within one top-level node, because the existing ids are
        /// gathered from that node's descendants each time. An id assigned earlier in this loop is
        /// therefore seen by later elements.
        /// </summary>
        static void SetCsNameAttribute(IEnumerable<XElement> elements) {
            foreach(var e in elements) {
                var firstLevelNode = FindFirstLevelNode(e);
                var markedElements = GetMarkedElements(firstLevelNode.Descendants());
                // Only the first two underscore parts count, so "Color_0001_x" blocks
                // "Color_0001".
                var ids = markedElements.Select(x => GetCsNameValue(x)).Where(x => !string.IsNullOrEmpty(x))
                    .Select(x => string.Join("_", x.Split('_').Take(2))).Distinct().
                    ToList();
                var name = e.Name.LocalName;
                // Trying Count + 1 candidates always finds a free id. For example, with Color_0000
                // and Color_0001 already taken, i reaches 2 and the element gets "Color_0002".
                for(int i = 0; i < ids.Count + 1; i++) {
                    var id = string.Format("{0}_{1:D4}", name, i);
                    if(!ids.Contains(id)) {
                        e.SetAttributeValue(csName, id);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Walks up to the element just below the document root; for the root itself, it returns
        /// the root.
        /// </summary>
        private static XElement FindFirstLevelNode(XElement element) {
            var current = element;
            XElement result = current;
            while(current.Parent != null) {
                result = current;
                current = current.Parent;
            }
            return result;
        }

        /// <summary>
        /// An element counts as marked when it has a non-empty x:Key, cs:Key or cs:id. Empty values
        /// count as unmarked.
        /// </summary>
        static bool ProcessMarkedElement(XElement element) {
            var xKey = GetXKeyValue(element);
            if(!string.IsNullOrEmpty(xKey))
                return true;
            var csKey = GetCsKeyValue(element);
            if(!string.IsNullOrEmpty(csKey))
                return true;
            var csName = GetCsNameValue(element);
            if(!string.IsNullOrEmpty(csName))
                return true;
            return false;
        }
        static IEnumerable<XElement> GetUnmarkedElements(IEnumerable<XElement> elements) {
            return elements.Where(e => !ProcessMarkedElement(e));
        }
        static IEnumerable<XElement> GetMarkedElements(IEnumerable<XElement> elements) {
            return elements.Where(e => ProcessMarkedElement(e));
        }

        /// <summary>
        /// Color-valued attributes contribute their owning element, followed by the elements whose
        /// text is a color.
        /// </summary>
        static IEnumerable<XElement> GetColorElements(XDocument doc) {
            return GetInnerColorAttributes(doc).Select(e => e.Parent).Concat(GetSingleColorElements(doc));
        }

        /// <summary>
        /// An element qualifies if a child is a ".GradientStops" property element, or if it
        /// directly holds GradientStop children and is not itself such a property element. The
        /// brush, not its stops wrapper, is what gets marked.
        /// </summary>
        static IEnumerable<XElement> GetGradientBrushes(XDocument doc) {
            return doc.Descendants().Where(e => {
                var children = e.Elements().Select(child => child.Name.LocalName).ToList();
                if(children.Any(name => name.Contains(".GradientStops")))
                    return true;
                if(!e.Name.LocalName.Contains(".GradientStops") && children.Contains("GradientStop"))
                    return true;
                return false;
            });
        }

        /// <summary>
        /// Declares mc and cs on the root and makes sure "cs" is listed in mc:Ignorable:
        /// mc:Ignorable="d" becomes "d cs", and a list that already has cs stays as it is.
        /// </summary>
        static void SetNamespaces(XDocument doc) {
            doc.Root.SetAttributeValue(XNamespace.Xmlns + mcPrefix, mcValue);
            doc.Root.SetAttributeValue(XNamespace.Xmlns + csPrefix, csNamespace);
            var mcIgnorableAttribute = doc.Root.Attribute(mcIgnorable);
            if(mcIgnorableAttribute == null) {
                doc.Root.SetAttributeValue(mcIgnorable, csPrefix);
                return;
            }
            if(!mcIgnorableAttribute.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(csPrefix)) {
                mcIgnorableAttribute.SetValue(string.Format("{0} {1}", mcIgnorableAttribute.Value, csPrefix));
            }
        }
        static readonly XNamespace mc = mcValue;
        static readonly XName mcIgnorable = mc + "Ignorable";
        #endregion

        #region Low2-level

        /// <summary>
        /// A project entry is kept when it is a .xaml file that passes ValidateXamlFile's
        /// templates-folder rules.
        /// </summary>
        public static string[] GetXamlFiles(CsProj csproj, string templatesFolder = null) {
            return csproj.SourceFiles.Select(file => file.Value).Where(x => ValidateXamlFile(x, templatesFolder)).ToArray();
        }
        public static string[] GetXamlFiles(string csproj, string templatesFolder = null) {
            return GetXamlFiles(new CsProj(csproj), templatesFolder);
        }
        /// <summary>
        /// Every segment is compared in lower case, including the file name. Without a templates
        /// folder, any ...ColorScheme segment excludes the file.
        /// </summary>
        private static bool ValidateXamlFile(string path, string templatesFolder = null) {
            var lowerCasePath = path.ToLower();
            bool result = ValidateXamlFileCore(lowerCasePath);
            if(!result) return false;
            var directories = lowerCasePath.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if(string.IsNullOrEmpty(templatesFolder)) {
                return !directories.Any(x => x.EndsWith(ColorSchemeFolder, StringComparison.InvariantCultureIgnoreCase));
            }
            // A segment equal to the given templates folder admits the file, even though that
            // segment also ends with the suffix. Any other ...ColorScheme segment excludes it.
            if(directories.Any(x => String.Compare(x, templatesFolder, StringComparison.InvariantCultureIgnoreCase) == 0)) {
                return true;
            }
            return !directories.Any(x => x.EndsWith(ColorSchemeFolder, StringComparison.InvariantCultureIgnoreCase));
        }
        static bool ValidateXamlFileCore(string path) {
            // Any path that contains "generic", in any segment, is excluded.
            return Path.GetExtension(path) == ".xaml" && !path.Contains("generic");
        }

        /// <summary>
        /// Lines are concatenated lazily; files are loaded only when ToList runs, so a parse error
        /// shows up here.
        /// </summary>
        public static List<ColorLine> CreateColors(string root, string[] paths) {
            var result = Enumerable.Empty<ColorLine>();
            result = paths.Aggregate(result, (current, path) => current.Concat(CreateColors(root, path)));
            return result.ToList();
        }
        /// <summary>
        /// The stored File is the project-relative path, not the combined one, so it can be
        /// compared with paths in Apply. Element colors come before attribute colors.
        /// </summary>
        public static IEnumerable<ColorLine> CreateColors(string root, string path) {
            var filePath = Path.Combine(root, path);
            var doc = LoadXDocument(filePath);
            var singleColors = GetSingleColorElements(doc).Select(x => CreateSingleColor(path, x));
            var innerColors = GetInnerColorAttributes(doc).Select(x => CreateSingleColor(path, x));
            return singleColors.Concat(innerColors);
        }
        public static string Apply(string path, string content, ColorScheme scheme) {
            var doc = ParseXDocument(content);
            var xaml = new Xaml(path, doc);
            Apply(xaml, path, scheme);
            return FileHelper.FormatXaml(doc);
        }

        /// <summary>
        /// Only lines whose File equals path, ignoring case, apply to this document.
        /// </summary>
        public static void Apply(Xaml xaml, string path, ColorScheme scheme) {
            var filteredColorScheme = scheme.Colors.Where(x => String.Compare(x.File, path, StringComparison.InvariantCultureIgnoreCase) == 0);
            // A duplicate ColorName makes ToDictionary throw. Palette name lookups are
            // case-sensitive.
            var palette = scheme.Palette != null ? scheme.Palette.ToDictionary(x => x.ColorName, x => x.Color) : new Dictionary<string, string>();
            var colors = filteredColorScheme.Select(x => new ColorLine() { 
                                            File = x.File,
                                            Path = x.Path,
                                            Color = CalcColor(palette, x.Color)
                                            }
                                        );
            foreach(var item in colors) {
                ApplyColorLine(xaml.Doc, item, xaml.Manager);
            }
        }

        /// <summary>
        /// A line's Color can name a palette entry. With palette {"Accent": "#FF0078D7"}, "Accent"
        /// becomes "#FF0078D7", while "#FF112233" is not in the palette and is kept.
        /// </summary>
        static string CalcColor(Dictionary<string, string> schemePalette, string defaultColor) {
            string value;
            if(schemePalette.TryGetValue(defaultColor, out value)) return value;
            return defaultColor;
        }


        /// <summary>
        /// Returns null when the path matches nothing.
        /// </summary>
        public static XamlPositionInfo FindColorPosition(string file, string colorPath, ColorScheme scheme) {
            var doc = XDocument.Load(file, LoadOptions.SetLineInfo);
            var xamlManager = ThemeProcessorXmlHelper.CreateNamespaceManager(doc);
            // XPath evaluation starts from the document element, so stored paths are relative to
            // it.
            var root = doc.Descendants().First();
            var items = (System.Collections.IEnumerable)root.XPathEvaluate(colorPath, xamlManager);
            var first = items.Cast<XObject>().FirstOrDefault();
            IXmlLineInfo info = first;
            if(info != null)
                return new XamlPositionInfo(file, info.LineNumber, info.LinePosition);
            return null;
        }

        /// <summary>
        /// Only the first node the path selects is changed; if nothing matches, the document stays
        /// as it is. The path must select nodes, because a scalar XPath result cannot be cast to
        /// IEnumerable.
        /// </summary>
        static void ApplyColorLine(XDocument doc, ColorLine color, IXmlNamespaceResolver resolver) {
            var root = doc.Descendants().First();
            var items = (System.Collections.IEnumerable)root.XPathEvaluate(color.Path, resolver);
            var first = items.Cast<XObject>().FirstOrDefault();
            var firstAttribute = first as XAttribute;
            if(firstAttribute != null) {
                firstAttribute.SetValue(color.Color);
                return;
            }
            var firstElement = first as XElement;
            if(firstElement != null) {
                // For an element, SetValue replaces its content with the color text.
                firstElement.SetValue(color.Color);
            }
        }

        static ColorLine CreateSingleColor(string path, XObject element) {
            return GetColorLine(path, element);
        }

        /// <summary>
        /// Only elements and attributes are accepted. An element's value is its text content, and
        /// an attribute's value is its value.
        /// </summary>
        static ColorLine GetColorLine(string filePath, XObject obj) {
            var element = obj as XElement;
            var attribute = obj as XAttribute;
            if(element == null && attribute == null) {
                throw new ArgumentException("obj");
            }
            var path = element != null ? ThemeProcessorXmlHelper.GetRelativeXPath(element) : ThemeProcessorXmlHelper.GetRelativeXPath(attribute);
            var color = element != null ? element.Value : attribute.Value;
            var result = new ColorLine {
                Color = color,
                Path = path,
                File = filePath
            };
            return result;
        }

        /// <summary>
        /// Null stands for both a missing and an empty cs:id.
        /// </summary>
        static string GetCsNameValue(XElement element) {
            var attribute = element.Attribute(csName);
            if(string.IsNullOrEmpty(attribute == null ? "" : attribute.Value))
                return null;
            return attribute.Value;
        }
        /// <summary>
        /// The namespace comes from whatever namespace the x prefix is bound to at this element. If
        /// the prefix is not declared, GetAttributeValue looks for an unqualified Key attribute
        /// instead.
        /// </summary>
        static string GetXKeyValue(XElement element) {
            var ns = element.GetNamespaceOfPrefix(xPrefix);
            return GetAttributeValue(element, ns, "Key");
        }
        static string GetCsKeyValue(XElement element) {
            var ns = element.GetNamespaceOfPrefix(csPrefix);
            return GetAttributeValue(element, ns, "Key");
        }
        static string GetXNameValue(XElement element) {
            var ns = element.GetNamespaceOfPrefix(xPrefix);
            return GetAttributeValue(element, ns, "Name");
        }
        static string GetAttributeValue(XElement element, XNamespace ns, string name) {
            var attribute = ns != null ? element.Attribute(ns + name) : element.Attribute(name);
            if(string.IsNullOrEmpty(attribute == null ? string.Empty : attribute.Value))
                return null;
            return attribute.Value;
        }

        /// <summary>
        /// Any load failure is rethrown with the file path added in front of the original message.
        /// </summary>
        static XDocument LoadXDocument(string path) {
            try {
                return XDocument.Load(path);
            }
            catch(Exception ex) {
                throw new Exception("\r\nParsing: " + path + "\r\nException:" + ex.Message);
            }
        }

        /// <summary>
        /// Whitespace is preserved so reformatting stays close to the source, and line info is kept
        /// for position markup.
        /// </summary>
        static XDocument ParseXDocument(string content) {
            try {
                return XDocument.Parse(content, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
            }
            catch(Exception ex) {
                throw new Exception("\r\nParsing failed: \r\nException:" + ex.Message);
            }
        }

        /// <summary>
        /// Only direct children of the root are examined, so nested styles are never keyed here.
        /// </summary>
        static IEnumerable<XElement> GetStyleElementWithoutKey(XDocument doc) {
            return doc.Root.Elements().Where(e => e.Name.LocalName == "Style" && !HasValidKey(e));
        }
        /// <summary>
        /// Presence is enough; an empty x:Key still counts as a key.
        /// </summary>
        static bool HasValidKey(XElement element) {
            return element.Attribute(xKey) != null;

        }
        /// <summary>
        /// Color or SolidColorBrush elements whose text is non-empty, at any depth.
        /// </summary>
        static IEnumerable<XElement> GetSingleColorElements(XDocument doc) {
            return doc.Descendants().Where(e => (e.Name.LocalName == "Color" || e.Name.LocalName == "SolidColorBrush") && !String.IsNullOrEmpty(e.Value));
        }
        static IEnumerable<XAttribute> GetInnerColorAttributes(XDocument doc) {
            return doc.Descendants().SelectMany(e => e.Attributes()).Where(IsValidColor);
        }
        private static Func<string, object> GetKnownColorHandler {
            get {
                // Resolves the non-public static ColorStringToKnownColor of WPF's internal
                // KnownColors type once and caches the delegate. GetType is called with
                // throwOnError set, so a missing type throws instead of returning null.
                return getKnownColorHandler ?? (getKnownColorHandler = ReflectionHelper.CreateInstanceMethodHandler<Func<string, object>>(null, "ColorStringToKnownColor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, typeof(System.Windows.Media.Color).Assembly.GetType("System.Windows.Media.KnownColors", true, true)));
            }
        }
        /// <summary>
        /// x:Key and x:Name values are never treated as colors, even when they read like color
        /// names.
        /// </summary>
        private static bool IsValidColor(XAttribute attr) {
            if(attr.Name.NamespaceName == xNamespace && attr.Name.LocalName == "Key") return false;
            if(attr.Name.NamespaceName == xNamespace && attr.Name.LocalName == "Name") return false;
            bool isKnownColor, isNumericColor, isContextColor, isScRgbColor;
            string colorString = MatchColor(attr.Value, out isKnownColor, out isNumericColor, out isContextColor, out isScRgbColor);
            if(isNumericColor) return true;
            if(isKnownColor) {
                object known = GetKnownColorHandler(colorString);
                // Candidate names are kept unless the lookup result prints as "UnknownColor", so
                // Background="Red" can count while "Hello" does not.
                return known.ToString() != "UnknownColor";
            }
            return false;
        }
        /// <summary>
        /// The space in this prefix means only values with something after "ContextColor " are
        /// classed as context colors.
        /// </summary>
        private static string s_ContextColor = "ContextColor ";
        private static string s_ContextColorNoSpace = "ContextColor";
        /// <summary>
        /// A "#" string of length 4, 5, 7 or 9 counts as numeric.
        /// Anything that is not a context color falls back to being a candidate known color name.
        /// </summary>
        private static string MatchColor(string colorString, out bool isKnownColor, out bool isNumericColor, out bool isContextColor, out bool isScRgbColor) {
            string color = colorString.Trim();
            // Only length and the leading '#' are checked, not the digits, so "#FFF" and "#zzz"
            // both count as numeric.
            if(color.Length == 4 || color.Length == 5 || color.Length == 7 || color.Length == 9) {
                if(color[0] == '#') {
                    isNumericColor = true;
                    isScRgbColor = false;
                    isKnownColor = false;
                    isContextColor = false;
                    return color;
                }
            }
            isNumericColor = false;
            if(color.StartsWith(@"sc#", StringComparison.Ordinal)) {
                isNumericColor = false;
                isScRgbColor = true;
                isKnownColor = false;
                isContextColor = false;
            }
            else {
                isScRgbColor = false;
            }
            // Any value that reaches the else branch, sc# strings included, is reported as a
            // candidate known color.
            if(color.StartsWith(s_ContextColor, StringComparison.OrdinalIgnoreCase)) {
                isContextColor = true;
                isScRgbColor = false;
                isKnownColor = false;
                return color;
            }
            else {
                isContextColor = false;
                isKnownColor = true;
                return color;
            }
        }
        #endregion

        #region Low1-level

        /// <summary>
        /// Parses with whitespace and line info kept, renames, then returns the reformatted
        /// document.
        /// </summary>
        public static string Format(string path, string inputString, string theme, string colorScheme) {
            var doc = ParseXDocument(inputString);
            var xaml = new Xaml(path, doc);
            ThemeProcessor.Format(xaml, theme, colorScheme);
            return FileHelper.FormatXaml(xaml.Doc);
        }
        /// <summary>
        /// The order matters. UpdateAttributes has already turned ThemeName=&lt;theme&gt; inside
        /// x:Key values into ThemeName=&lt;colorScheme&gt;, and UpdateThemeNameStrings then removes
        /// that pair. "{Foo ResourceKey=Bar, ThemeName=Dark}" with Dark→Ocean ends as "{Foo
        /// ResourceKey=Bar}".
        /// </summary>
        public static void Format(Xaml xaml, string theme, string colorScheme) {
            var sourceThemeNameRegex = new Regex(string.Format(@"\b{0}\b", theme), RegexOptions.IgnoreCase);
            UpdateResourceDictionarySources(xaml, theme, colorScheme, sourceThemeNameRegex);
            UpdateResourceDictionaryExSources(xaml, theme, colorScheme, sourceThemeNameRegex);
            UpdateProductResourceDictionarySources(xaml, theme, colorScheme, sourceThemeNameRegex);
            UpdateComments(xaml, theme, colorScheme, sourceThemeNameRegex);
            UpdateAttributes(xaml, theme, colorScheme, sourceThemeNameRegex);
            UpdateThemeNameStrings(xaml, theme, colorScheme, sourceThemeNameRegex);
        }
        static void UpdateThemeNameStrings(Xaml xaml, string theme, string colorScheme, Regex sourceThemeNameRegex) {
            XNamespace x = ThemeProcessor.xNamespace;
            XName xKey = x + "Key";
            var themeNameAttributes = xaml.Elements.Where(e => {
                // Only elements with a non-empty x:Key that contains "ThemeName=" are selected.
                if(string.IsNullOrEmpty((string)e.Attribute(xKey))) return false;
                var keyAttribute = e.Attribute(xKey);
                if(keyAttribute == null) return false;
                string keyValue = keyAttribute.Value;
                return keyValue.Contains("ThemeName=");
            }).Select(e => e.Attribute(xKey));
            foreach(var attr in themeNameAttributes) {
                attr.Value = RemoveThemeName(attr.Value, colorScheme);
            }
        }
        static void UpdateAttributes(Xaml xaml, string theme, string colorScheme, Regex sourceThemeNameRegex) {
            foreach(var attr in xaml.Attributes) {
                if(ValidateAttribute(attr)) {
                    attr.Value = ReplaceThemeName(attr.Value, theme, colorScheme, sourceThemeNameRegex);
                }
            }
        }
        /// <summary>
        /// An attribute is renamed when its value has a ThemeName= pair or its local name is
        /// BasedOn or Key or contains ThemeName, and it is not empty.
        /// </summary>
        static bool ValidateAttribute(XAttribute attribute) {
            return !string.IsNullOrEmpty(attribute.Value) &&
                (attribute.Value.Contains("ThemeName=") || attribute.Name.LocalName == "BasedOn" || attribute.Name.LocalName == "Key" || attribute.Name.LocalName.Contains("ThemeName"));
        }
        /// <summary>
        /// Theme names are also replaced inside XML comments, as whole words.
        /// </summary>
        static void UpdateComments(Xaml xaml, string theme, string colorScheme, Regex sourceThemeNameRegex) {
            foreach(var comment in xaml.Comments) {
                if(!string.IsNullOrEmpty(comment.Value)) {
                    comment.Value = ReplaceThemeName(comment.Value, theme, colorScheme, sourceThemeNameRegex);
                }
            }
        }
        /// <summary>
        /// The three source updates differ only in which source list of the Xaml wrapper they walk;
        /// empty values are skipped.
        /// </summary>
        static void UpdateProductResourceDictionarySources(Xaml xaml, string theme, string colorScheme, Regex sourceThemeNameRegex) {
            foreach(var source in xaml.ProductResourceDictionarySources.Where(source => !String.IsNullOrEmpty(source.Value)))
                source.Value = ReplaceThemeName(source.Value, theme, colorScheme, sourceThemeNameRegex);
        }
        static void UpdateResourceDictionaryExSources(Xaml xaml, string theme, string colorScheme, Regex sourceThemeNameRegex) {
            foreach(var source in xaml.ResourceDictionaryExSources.Where(source => !String.IsNullOrEmpty(source.Value)))
                source.Value = ReplaceThemeName(source.Value, theme, colorScheme, sourceThemeNameRegex);
        }
        static void UpdateResourceDictionarySources(Xaml xaml, string theme, string colorScheme, Regex sourceThemeNameRegex) {
            foreach(var source in xaml.ResourceDictionarySources.Where(source => !String.IsNullOrEmpty(source.Value)))
                source.Value = ReplaceThemeName(source.Value, theme, colorScheme, sourceThemeNameRegex);
        }
        /// <summary>
        /// Builds the removal regex for the given name, which Format passes as the color scheme
        /// name.
        /// </summary>
        static string RemoveThemeName(string input, string theme) {
            var removeThemeNameRegex = CreateRemoveThemeNameRegex(theme);
            return removeThemeNameRegex.Replace(input, "");
        }
        static string ReplaceThemeName(string input, string theme, string colorScheme, Regex sourceThemeNameRegex) {
            return sourceThemeNameRegex.Replace(input, colorScheme);
        }

        #endregion

        #region High-level
        /// <summary>
        /// Two name tables filled once in the constructor; GetNameType only reads them.
        /// </summary>
        MarkupNamesTable DependencyObjects { get; set; }
        MarkupNamesTable NonDependencyObject { get; set; }

        /// <summary>
        /// LoadTable(true) fills the dependency table and LoadTable(false) fills the other, so each
        /// ThemeProcessor instance carries its own copies.
        /// </summary>
        public ThemeProcessor() {
            DependencyObjects = new MarkupNamesTable();
            DependencyObjects.LoadTable(true);
            NonDependencyObject = new MarkupNamesTable();
            NonDependencyObject.LoadTable(false);
        }

        public enum MarkupNameType {
            Dependency,
            NonDependency,
            Unknown
        }

        /// <summary>
        /// The dependency table is checked first, so a name found in both tables counts as
        /// Dependency.
        /// </summary>
        public MarkupNameType GetNameType(string name) {
            if(DependencyObjects.Contains(name)) return MarkupNameType.Dependency;
            if(NonDependencyObject.Contains(name)) return MarkupNameType.NonDependency;
            return MarkupNameType.Unknown;
        }

        #endregion

        /// <summary>
        /// Immutable key of path and file, compared through PathFileComparer.
        /// </summary>
        struct ColorLineKey {
            public static IEqualityComparer<ColorLineKey> PathFileComparer { get; private set; }
            static ColorLineKey() {
                PathFileComparer = new PathFileEqualityComparer();
            }

            string path;
            string file;
            public string Path {
                get { return path; }
            }
            public string File {
                get { return file; }
            }
            public ColorLineKey(string path, string file) {
                this.path = path;
                this.file = file;
            }
            sealed class PathFileEqualityComparer : IEqualityComparer<ColorLineKey> {
                public bool Equals(ColorLineKey x, ColorLineKey y) {
                    return string.Equals(x.Path, y.Path) && string.Equals(x.File, y.File);
                }

                /// <summary>
                /// Ordinal string hashes combined with the multiplier 397; a null part adds 0, so a
                /// key with both parts null hashes to 0.
                /// </summary>
                public int GetHashCode(ColorLineKey obj) {
                    unchecked {
                        return ((obj.Path != null ? obj.Path.GetHashCode() : 0) * 397) ^ (obj.File != null ? obj.File.GetHashCode() : 0);
                    }
                }
            }
        }

    }
}
