/*
 * Unit tests for the static theme helpers and the project path helpers. They cover structure
 * markup, renaming and colour application, XPath lookups, scheme merging, hashing and indexing,
 * and locating projects, XAML files and solution entries. Inputs are built in memory from
 * ThemeProject.Xaml or written into a TempProject. Results are checked by parsing XAML with LINQ
 * to XML and by evaluating XPaths with the processor's own namespace manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using DevExpress.Build.XamlResourceProcessing.XamlProcessors;
using DevExpress.ThemeDesigner.Themes;
using DevExpress.Xpf.ThemeDesigner;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class ThemeProcessorTests {
        /// <summary>
        /// Namespace that carries the BlendHelper2.ThemeInfo tags and the dxcore_unique_xmlns
        /// declaration.
        /// </summary>
        static readonly XNamespace core = "http://schemas.devexpress.com/winfx/2008/xaml/core";

        [Fact]
        public void MarkupThemeStructureTagsDependencyObjectsWithTheirPosition() {
            var processor = new ThemeProcessor();
            // The tag value is file;line;column of the element in the source markup. Only the
            // Border at 7:10 and the ContentPresenter at 8:14 of the shared page are tagged.
            var doc = XDocument.Parse(ThemeProcessor.MarkupThemeStructure(XamlPatcherTask2Tests.Page, @"Themes\Page.xaml", null, processor));
            Assert.Equal(core.NamespaceName, (string)doc.Root.Attribute(XNamespace.Xmlns + "dxcore_unique_xmlns"));
            var tags = doc.Descendants().Where(e => e.Attribute(core + "BlendHelper2.ThemeInfo") != null)
                .Select(e => e.Name.LocalName + "=" + (string)e.Attribute(core + "BlendHelper2.ThemeInfo"));
            Assert.Equal(new[] { @"Border=Themes\Page.xaml;7;10", @"ContentPresenter=Themes\Page.xaml;8;14" }, tags);

            // With the trailing false, the core xmlns declaration is still added, but no element
            // gets an attribute in that namespace.
            doc = XDocument.Parse(ThemeProcessor.MarkupThemeStructure(XamlPatcherTask2Tests.Page, @"Themes\Page.xaml", null, processor, false));
            Assert.Equal(core.NamespaceName, (string)doc.Root.Attribute(XNamespace.Xmlns + "dxcore_unique_xmlns"));
            Assert.DoesNotContain(doc.Descendants(), e => e.Attributes().Any(a => a.Name.Namespace == core));
        }
    
        static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        /// <summary>
        /// Namespace of the cs:id attributes that colour lines use to find elements.
        /// </summary>
        static readonly XNamespace cs = "colorscheme_ignorable_uri";

        [Fact]
        public void FormatAndApplyRewriteThemeNamesAndColors() {
            // Format turns Sky into Blue in the comment and in the pack URI, and drops the
            // ThemeName part from resource keys.
            var formatted = ThemeProcessor.Format(@"Themes\Sky\Page.xaml", ThemeProject.Xaml("PageBrush", "#FF0000FF", "Sky page"), "Sky", "Blue");
            Assert.Contains("<!-- Blue page -->", formatted);
            Assert.Contains(@"Source=""/DevExpress.Xpf.Themes.Blue.v19.1;component/Themes/Blue/Page.xaml""", formatted);
            Assert.Contains(@"x:Key=""{k:ButtonKey ResourceKey=Style}""", formatted);

            var doc = XDocument.Parse(formatted);
            var brush = doc.Descendants().Single(e => (string)e.Attribute(x + "Key") == "PageBrush");
            var stop = doc.Descendants().Single(e => (string)e.Attribute(cs + "id") == "GradientStop_0001_3c4d");
            var source = doc.Descendants().Single(e => e.Attribute("Source") != null);
            // Builds one colour line per attribute from its relative XPath. Index 0 uses the
            // palette name Accent, and indices 1 and 2 become #FF000001 and #FF000002. The File is
            // lower case, yet Apply still matches it to the mixed-case path it is given.
            var scheme = new ColorScheme {
                Palette = new List<PaletteColor> { new PaletteColor { ColorName = "Accent", Color = "#FF00FF00" } },
                Colors = new[] { brush.Attribute("Color"), stop.Attribute("Color"), source.Attribute("Source") }
                    .Select((a, i) => new ColorLine { File = @"themes\sky\page.xaml", Path = ThemeProcessorXmlHelper.GetRelativeXPath(a), Color = i == 0 ? "Accent" : "#FF00000" + i }).ToList()
            };
            // The path runs from the root, with default-namespace elements prefixed DEFAULT, and
            // it can target a Source attribute as well as a Color attribute.
            Assert.Equal("/DEFAULT:ResourceDictionary/DEFAULT:ResourceDictionary.MergedDictionaries/DEFAULT:ResourceDictionary/@Source", scheme.Colors[2].Path);
            // A line for another file with the same path must be ignored, so the brush ends as the
            // palette colour, not #FFFFFFFF.
            scheme.Colors.Add(new ColorLine { File = @"Themes\Other.xaml", Path = scheme.Colors[0].Path, Color = "#FFFFFFFF" });
            doc = XDocument.Parse(ThemeProcessor.Apply(@"Themes\Sky\Page.xaml", formatted, scheme));
            // Each of the first three paths must select exactly one attribute; Cast and Single
            // throw otherwise.
            Assert.Equal(new[] { "#FF00FF00", "#FF000001", "#FF000002" }, scheme.Colors.Take(3).Select(c => ((IEnumerable<object>)doc.Root.XPathEvaluate(c.Path, ThemeProcessorXmlHelper.CreateNamespaceManager(doc))).Cast<XAttribute>().Single().Value));
        }

        [Fact]
        public void FindColorPositionFindsOnlyExistingPaths() {
            using(var project = new TempProject()) {
                string file = project.Write("Page.xaml", ThemeProject.Xaml("PageBrush", "#FF0000FF", "Sky page"));
                Assert.Equal(new XamlPositionInfo(file, 6, 40), ThemeProcessor.FindColorPosition(file, "//*[@x:Key='PageBrush']/@Color", null));
                Assert.Null(ThemeProcessor.FindColorPosition(file, "//*[@x:Key='Missing']/@Color", null));
            }
        }

        static ColorLine Line(string path, string color) {
            return new ColorLine { File = @"Themes\Sky\Page.xaml", Path = path, Color = color };
        }

        [Fact]
        public void MergeColorSchemesLetsTheDerivedSchemeWin() {
            // Both schemes have path A and palette name Main, so the derived values #1 win, while
            // B and Accent come from the base. The palette comes out as Accent, then Main.
            var derived = new ColorScheme { Theme = "Blue", BaseTheme = "Sky", Colors = new List<ColorLine> { Line("A", "#1") }, Palette = new List<PaletteColor> { new PaletteColor { ColorName = "Main", Color = "#1" } } };
            var baseScheme = new ColorScheme { Theme = "Sky", Colors = new List<ColorLine> { Line("A", "#2"), Line("B", "#3") }, Palette = new List<PaletteColor> { new PaletteColor { ColorName = "Main", Color = "#2" }, new PaletteColor { ColorName = "Accent", Color = "#3" } } };
            var merged = ThemeProcessor.MergeColorSchemes(derived, baseScheme);
            Assert.Equal(new[] { "A#1", "B#3" }, merged.Colors.Select(c => c.Path + c.Color));
            Assert.Equal(new[] { "Accent#3", "Main#1" }, merged.Palette.Select(c => c.ColorName + c.Color));
            // The merged scheme carries a hash equal to CalcHash over its own content.
            Assert.Equal(ThemeProcessor.CalcHash(merged), merged.Hash);
            // The base scheme's Theme must equal the derived BaseTheme; any other value throws
            // ArgumentException.
            baseScheme.Theme = "Other";
            Assert.Throws<ArgumentException>(() => ThemeProcessor.MergeColorSchemes(derived, baseScheme));
        }

        [Fact]
        public void CalcHashFollowsTheContent() {
            // Each scheme is given a preset Hash that must not affect the result. Equal content
            // gives equal hashes, one changed colour gives a different hash, and the result is 40
            // lowercase hex digits.
            Func<string, ColorScheme> scheme = color => new ColorScheme { Theme = "Blue", Hash = "ignored", Colors = new List<ColorLine> { Line("A", color) } };
            Assert.Equal(ThemeProcessor.CalcHash(scheme("#1")), ThemeProcessor.CalcHash(scheme("#1")));
            Assert.NotEqual(ThemeProcessor.CalcHash(scheme("#1")), ThemeProcessor.CalcHash(scheme("#2")));
            Assert.Matches("^[0-9a-f]{40}$", ThemeProcessor.CalcHash(scheme("#1")));
        }

        [Fact]
        public void IndexedColorSchemeNumbersItsLines() {
            // Uses 300 lines, so the indexes go beyond one byte. The last line, index 299, is
            // 0x12B, and its colour ends in 012B. All 300 colours must be distinct, and the
            // palette is emptied.
            var scheme = new ColorScheme { Theme = "Blue", Colors = Enumerable.Range(0, 300).Select(i => Line("P" + i, "#FF000000")).ToList(), Palette = new List<PaletteColor> { new PaletteColor() } };
            var indexed = ThemeProcessor.CreateIndexedColorScheme(scheme);
            Assert.Empty(indexed.Palette);
            Assert.Equal("P299", indexed.Colors[299].Path);
            Assert.Matches("^#1D[0-9A-F]{2}012B$", indexed.Colors[299].Color);
            Assert.Equal(300, indexed.Colors.Select(c => c.Color).Distinct().Count());
        }

        [Fact]
        public void MaterializedSchemeNamesTheClonedFiles() {
            using(var project = new TempProject()) {
                ThemeProject.Write(project);
                // Materializing turns the scheme into clone terms: BaseTheme becomes Blue, and
                // there is no templates folder. Each File points into Themes/Blue, with the
                // template line landing on Button.xaml and the Sky button line on Button_Sky.xaml.
                // The third path loses its cs:id suffix.
                var materialized = ThemeProcessor.MaterializeColorScheme(project.PathOf(ThemeProject.CsProj), ThemeClonerTests.BlueScheme());
                Assert.Equal("Blue", materialized.BaseTheme);
                Assert.Null(materialized.TemplatesFolder);
                Assert.Equal(new[] { "Themes/Blue/Page.xaml", "Themes/Blue/Button.xaml", "Themes/Blue/Button_Sky.xaml" }, materialized.Colors.Select(c => TempProject.Unix(c.File)));
                Assert.EndsWith("[@cs:id='GradientStop_0001']/@Color", materialized.Colors[2].Path);
            }
        }

        [Fact]
        public void ColorSchemeNameIsReadFromItsFile() {
            using(var project = new TempProject()) {
                // Minimal JSON scheme. The name is read from its Theme field, and a missing file
                // gives null instead of throwing.
                string file = project.Write("Blue.clrx", @"{""Theme"":""Blue"",""BaseTheme"":""Sky"",""Colors"":[{""File"":""a.xaml"",""Path"":""p"",""Color"":""#1""}]}");
                Assert.Equal("Blue", ThemeProcessor.GetColorSchemeName(file));
                Assert.Null(ThemeProcessor.GetColorSchemeName(project.PathOf("Missing.clrx")));
            }
        }

        [Fact]
        public void ProjectHelpersFindProjectsAndTheirXaml() {
            using(var project = new TempProject()) {
                ThemeProject.Write(project);
                ThemeProject.WriteSL(project);
                // Without a folder argument, only the Sky pages are listed; naming BlueColorScheme
                // adds that folder's page.
                Assert.Equal(new[] { @"Themes\Sky\Button.xaml", @"Themes\Sky\Page.xaml" }, ThemeProcessor.GetXamlFiles(project.PathOf(ThemeProject.CsProj)));
                Assert.Contains(@"Themes\BlueColorScheme\Button.xaml", ThemeProcessor.GetXamlFiles(project.PathOf(ThemeProject.CsProj), "BlueColorScheme"));

                // This editor project was never written here. The result pairs the project folder
                // with XAML paths, which are compared after Distinct.
                var files = ProjectHelper.GetXamlFiles(project.PathOf("DevExpress.Xpf.Themes.Sky.ThemeEditor.csproj"));
                Assert.Equal(project.Dir, files.Item1);
                Assert.Equal(new[] { "Themes/Sky/Button.xaml", "Themes/Sky/Page.xaml", "Themes/BlueColorScheme/Button.xaml", "Themes/Sky/Extra.xaml" }, files.Item2.Select(TempProject.Unix).Distinct());

                // One solution entry referencing the SL project. The SL assembly path is resolved
                // to Bin under the project folder with the SL assembly name.
                string sln = project.Write("Sky.sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Sky\", \"" + ThemeProject.SLCsProj + "\", \"{22222222-2222-2222-2222-222222222222}\"\r\n");
                Assert.Equal(new[] { ThemeProject.SLCsProj }, FilePathHelper.GetCsProjFromSln(sln));
                Assert.Equal(project.PathOf(@"Bin\DevExpress.Xpf.Themes.Sky.SL.dll"), TempProject.Unix(FilePathHelper.GetSLThemeAssemblyPath(sln)));
                // With a second project entry, both lookups give null. Once Sky.csproj, named
                // after the solution, exists beside it, GetCsProjPath returns that file.
                File.AppendAllText(sln, "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Other\", \"Other.csproj\", \"{33333333-3333-3333-3333-333333333333}\"\r\n");
                Assert.Null(FilePathHelper.GetSLThemeAssemblyPath(sln));
                Assert.Null(ProjectHelper.GetCsProjPath(sln));
                File.Copy(project.PathOf(ThemeProject.CsProj), project.PathOf("Sky.csproj"));
                Assert.Equal(project.PathOf("Sky.csproj"), ProjectHelper.GetCsProjPath(sln));

                // A base project beside the scheme file is found directly. From the Schemes folder
                // the result is an empty string until a folder with the project's base name,
                // holding the csproj, exists in the parent folder.
                Assert.Equal(project.PathOf(ThemeProject.CsProj), FilePathHelper.GetBaseCsProjPath(project.PathOf("Blue.clrx"), "Sky"));
                Directory.CreateDirectory(project.PathOf("Schemes"));
                Assert.Equal("", FilePathHelper.GetBaseCsProjPath(project.PathOf(@"Schemes\Blue.clrx"), "Sky"));
                Directory.CreateDirectory(project.PathOf("DevExpress.Xpf.Themes.Sky"));
                File.Copy(project.PathOf(ThemeProject.CsProj), project.PathOf(@"DevExpress.Xpf.Themes.Sky\" + ThemeProject.CsProj));
                Assert.Equal(project.PathOf(@"DevExpress.Xpf.Themes.Sky\" + ThemeProject.CsProj), FilePathHelper.GetBaseCsProjPath(project.PathOf(@"Schemes\Blue.clrx"), "Sky"));
            }
        }
    }
}
