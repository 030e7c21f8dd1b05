/*
 * Checks the theme cloners against the Sky project that ThemeProject writes into a temporary
 * folder. The cases are renaming a theme, cloning with a colour scheme, making a local
 * theme-editor copy, and the fast and SL cloners. Each test clones into a subfolder and reads back
 * the produced csproj through CsProj, along with the copied files and the generated solution. It
 * then asserts what was renamed, what was kept and what was dropped. BlueScheme is also used by
 * ThemeProcessorTests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.ThemeDesigner.Themes;
using DevExpress.Xpf.ThemeDesigner;
using DevExpress.Xpf.ThemeDesigner.FastThemeProcessor;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class ThemeClonerTests {
        /// <summary>
        /// Fixed GUID handed to clones that request a new one, so the rewritten AssemblyInfo can be
        /// matched exactly.
        /// </summary>
        const string NewGuid = "BBBBBBBB-0000-0000-0000-000000000000";

        /// <summary>
        /// Lists included source, content and resource paths, in that group order, with forward
        /// slashes. This keeps the expected arrays independent of the separator.
        /// </summary>
        static IEnumerable<string> Includes(CsProj csproj) {
            return csproj.SourceFiles.Concat(csproj.ContentFiles).Concat(csproj.ResourceFiles).Select(x => TempProject.Unix(x.Value));
        }
        /// <summary>
        /// Each generated solution here references one project; Single throws if there are none or
        /// several.
        /// </summary>
        static string SlnProject(string sln) {
            return FilePathHelper.GetCsProjFromSln(sln).Single();
        }

        [Fact]
        public void CloneThemeRenamesProjectAndFiles() {
            using(var project = new TempProject()) {
                ThemeProject.Write(project);
                // With the flags set, the clone loses the strong key, the pre-build event and the
                // SccProjectName. Its output path becomes Bin, its project GUID differs from the
                // source, and AssemblyInfo takes NewGuid.
                ThemeProcessor.CloneTheme(project.PathOf(ThemeProject.CsProj), project.PathOf("Sea"), "Sea", true, true, NewGuid, true);
                var csproj = new CsProj(project.PathOf(@"Sea\DevExpress.Xpf.Themes.Sea.csproj"));
                Assert.NotEqual("{11111111-1111-1111-1111-111111111111}", csproj.ProjectGuid.Value);
                Assert.Equal("DevExpress.Xpf.Themes.Sea", csproj.RootNamespace.Value);
                Assert.Equal("DevExpress.Xpf.Themes.Sea.v19.1", csproj.AssemblyName.Value);
                Assert.Equal("Bin", csproj.OutputPath);
                Assert.Equal("", csproj.PreBuildEvent.Value);
                Assert.Equal("", csproj.AssemblyKey.Value);
                Assert.Null(csproj.SccProjectName);
                // The BlueColorScheme page is absent from both the clone's items and its folders.
                // Files and folders named Sky are renamed to Sea.
                Assert.Equal(new[] { "Themes/Sea/Button.xaml", "Themes/Sea/Page.xaml", "Themes/Generic.xaml", "Properties/AssemblyInfo.cs", "Readme.Sea.txt", "Images/Sea.png" }, Includes(csproj));
                foreach(var include in Includes(csproj))
                    Assert.True(File.Exists(project.PathOf(@"Sea\" + include)), include);
                Assert.False(Directory.Exists(project.PathOf(@"Sea\Themes\BlueColorScheme")));

                var page = project.Read(@"Sea\Themes\Sea\Page.xaml");
                Assert.Contains("<!-- Sea page -->", page);
                Assert.Contains(@"Source=""/DevExpress.Xpf.Themes.Sea.v19.1;component/Themes/Sea/Page.xaml""", page);
                // The resource key keeps its markup extension but loses the ThemeName part that
                // the source key carries.
                Assert.Contains(@"x:Key=""{k:ButtonKey ResourceKey=Style}""", page);
                var info = project.Read(@"Sea\Properties\AssemblyInfo.cs");
                Assert.Contains("AssemblyTitle(\"DevExpress.Xpf.Themes.Sea\")", info);
                Assert.Contains("Guid(\"" + NewGuid + "\")", info);
                Assert.DoesNotContain("StrongKey", info);
                Assert.Equal("The Sea theme.", project.Read(@"Sea\Readme.Sea.txt"));
                var sln = project.PathOf(@"Sea\DevExpress.Xpf.Themes.Sea.sln");
                Assert.Equal("DevExpress.Xpf.Themes.Sea.csproj", SlnProject(sln));
                Assert.Contains(csproj.ProjectGuid.Value, File.ReadAllText(sln));

                // With the flags off and a null GUID, the clone keeps the output path, the
                // pre-build event, the strong key and the original assembly GUID.
                ThemeProcessor.CloneTheme(project.PathOf(ThemeProject.CsProj), project.PathOf("Kept"), "Kept", false, false, null);
                csproj = new CsProj(project.PathOf(@"Kept\DevExpress.Xpf.Themes.Kept.csproj"));
                Assert.Equal(@"..\Bin\", csproj.OutputPath);
                Assert.Equal("echo Sky", csproj.PreBuildEvent.Value);
                Assert.Contains("StrongKey", csproj.AssemblyKey.Value);
                info = project.Read(@"Kept\Properties\AssemblyInfo.cs");
                Assert.Contains("Guid(\"" + ThemeProject.AssemblyGuid + "\")", info);
                Assert.Contains("StrongKey", info);
            }
        }

        /// <summary>
        /// Blue scheme based on Sky with one palette colour and three colour lines. One line names
        /// the palette entry Accent, one points into the BlueColorScheme template folder, and one
        /// selects a gradient stop by its cs:id inside a keyed style.
        /// </summary>
        internal static ColorScheme BlueScheme() {
            return new ColorScheme {
                Theme = "Blue", BaseTheme = "Sky",
                Palette = new List<PaletteColor> { new PaletteColor { ColorName = "Accent", Color = "#FF00FF00" } },
                Colors = new List<ColorLine> {
                    new ColorLine { File = @"Themes\Sky\Page.xaml", Path = "//*[@x:Key='PageBrush']/@Color", Color = "Accent" },
                    new ColorLine { File = @"Themes\BlueColorScheme\Button.xaml", Path = "//*[@x:Key='ButtonBrush']/@Color", Color = "#FF112233" },
                    new ColorLine { File = @"Themes\Sky\Button.xaml", Path = "//*[@x:Key='{k:ButtonKey ResourceKey=Style}']//*[@cs:id='GradientStop_0001_3c4d']/@Color", Color = "#FF445566" }
                }
            };
        }
        /// <summary>
        /// Returns the Color attribute of the single element whose x:Key equals key; Single throws
        /// when no element or several elements match.
        /// </summary>
        static string Brush(string xaml, string key) {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return (string)XDocument.Parse(xaml).Descendants().Single(e => (string)e.Attribute(x + "Key") == key).Attribute("Color");
        }

        [Fact]
        public void CloneThemeWithColorSchemeAppliesItsColorsAndTemplates() {
            using(var project = new TempProject()) {
                ThemeProject.Write(project);
                // Cloning with a scheme adds Button_Sky.xaml beside the Blue files, adds Blue.clrx
                // to the project, and records the scheme name in the Custom property group.
                ThemeProcessor.CloneTheme(project.PathOf(ThemeProject.CsProj), project.PathOf("Blue"), BlueScheme(), false, false, false, "Blue.clrx");
                var csproj = new CsProj(project.PathOf(@"Blue\DevExpress.Xpf.Themes.Blue.csproj"));
                Assert.Equal(new[] { "Themes/Blue/Button_Sky.xaml", "Themes/Blue/Page.xaml", "Themes/Blue/Button.xaml", "Themes/Generic.xaml", "Properties/AssemblyInfo.cs", "Readme.Blue.txt", "Blue.clrx", "Images/Blue.png" }, Includes(csproj));
                // No folder ending in ColorScheme may remain anywhere in the clone.
                Assert.Empty(Directory.GetDirectories(project.PathOf("Blue"), "*ColorScheme", SearchOption.AllDirectories));
                Assert.Equal("Blue.clrx", csproj.CustomPropertyGroup.Elements().Single(e => e.Name.LocalName == "ColorScheme").Value);

                var page = project.Read(@"Blue\Themes\Blue\Page.xaml");
                // The palette name Accent is resolved to #FF00FF00 rather than written literally.
                Assert.Equal("#FF00FF00", Brush(page, "PageBrush"));
                Assert.Contains("Blue page", page);
                var button = project.Read(@"Blue\Themes\Blue\Button.xaml");
                Assert.Equal("#FF112233", Brush(button, "ButtonBrush"));
                // Button.xaml comes from the BlueColorScheme template, so it carries that
                // template's comment and the colour line aimed at that file.
                Assert.Contains("Blue button template", button);
                // Button_Sky.xaml holds the Sky button renamed to Blue. Its gradient stop is
                // recoloured through its cs:id, which still has its suffix here.
                var own = project.Read(@"Blue\Themes\Blue\Button_Sky.xaml");
                Assert.Contains("Blue button", own);
                Assert.Contains(@"cs:id=""GradientStop_0001_3c4d"" Color=""#FF445566""", own);

                // removeCsIdGuid trims the trailing suffix from each cs:id, as the two asserts
                // show for the brush and the stop.
                new ThemeProcessorThemeCloner(project.PathOf(ThemeProject.CsProj)).Clone2(project.PathOf("Trimmed"), BlueScheme(), false, false, removeCsIdGuid: true);
                own = project.Read(@"Trimmed\Themes\Blue\Button_Sky.xaml");
                Assert.Contains(@"cs:id=""LinearGradientBrush_0000""", own);
                Assert.Contains(@"cs:id=""GradientStop_0001""", own);
            }
        }

        [Fact]
        public void LocalCopyImportsTheEditorTargets() {
            using(var project = new TempProject()) {
                ThemeProject.Write(project);
                // Writes a ThemeEditor csproj beside the original that imports
                // Targets\ThemeEditor.targets after the C# targets. It also writes a targets file
                // that turns the designer build on, and a solution for the copy.
                Assert.True(new ThemeProcessorThemeCloner(project.PathOf(ThemeProject.CsProj)).CreateLocalCopyWPF());
                const string local = "DevExpress.Xpf.Themes.Sky.ThemeEditor.csproj";
                var imports = new CsProj(project.PathOf(local)).GetElements("Import").Select(e => (string)e.Attribute("Project"));
                Assert.Equal(new[] { @"$(MSBuildToolsPath)\Microsoft.CSharp.targets", @"Targets\ThemeEditor.targets" }, imports);
                Assert.Contains("<EnableThemeDesignerBuild>true</EnableThemeDesignerBuild>", project.Read(@"Targets\ThemeEditor.targets"));
                Assert.Equal(local, SlnProject(project.PathOf("DevExpress.Xpf.Themes.Sky.ThemeEditor.sln")));

                File.Delete(project.PathOf(@"Targets\ThemeEditor.targets"));
                // Run on the copy itself, it returns false, yet still restores the deleted targets
                // file and creates no doubly suffixed project.
                Assert.False(new ThemeProcessorThemeCloner(project.PathOf(local)).CreateLocalCopyWPF());
                Assert.True(File.Exists(project.PathOf(@"Targets\ThemeEditor.targets")));
                Assert.False(File.Exists(project.PathOf("DevExpress.Xpf.Themes.Sky.ThemeEditor.ThemeEditor.csproj")));
            }
        }

        [Fact]
        public void FastClonerRenamesThemeAndMakesLocalCopies() {
            using(var project = new TempProject()) {
                ThemeProject.Write(project);
                // The fast cloner writes into a subfolder named after the new project. Its
                // AssemblyInfo keeps the key attribute but with an empty path.
                new ThemeCloner(project.PathOf(ThemeProject.CsProj)).Clone(project.PathOf("out"), "Sea", true, true, NewGuid);
                const string target = @"out\DevExpress.Xpf.Themes.Sea\";
                var csproj = new CsProj(project.PathOf(target + "DevExpress.Xpf.Themes.Sea.csproj"));
                Assert.Equal("DevExpress.Xpf.Themes.Sea.v19.1", csproj.AssemblyName.Value);
                Assert.Equal("", csproj.PreBuildEvent.Value);
                Assert.Contains(@"Themes/Sea/Page.xaml", Includes(csproj));
                Assert.Contains("<!-- Sea page -->", project.Read(target + @"Themes\Sea\Page.xaml"));
                var info = project.Read(target + @"Properties\AssemblyInfo.cs");
                Assert.Contains("Guid(\"" + NewGuid + "\")", info);
                Assert.Contains("AssemblyKeyFile(@\"\")", info);
                // The image is copied unchanged; its content is the three-letter text ThemeProject
                // writes.
                Assert.Equal("png", project.Read(target + @"Images\Sea.png"));
                Assert.Equal("DevExpress.Xpf.Themes.Sea.csproj", SlnProject(project.PathOf(target + "DevExpress.Xpf.Themes.Sea.sln")));

                Assert.True(new ThemeCloner(project.PathOf(ThemeProject.CsProj)).CreateLocalCopyWPF());
                Assert.True(File.Exists(project.PathOf(@"Targets\ThemeEditor.targets")));
                // Again false when the source is already a ThemeEditor copy.
                Assert.False(new ThemeCloner(project.PathOf("DevExpress.Xpf.Themes.Sky.ThemeEditor.csproj")).CreateLocalCopyWPF());
            }
        }

        [Fact]
        public void SLClonerWritesSLProjectAndRewritesOnlyPlainXamlResources() {
            using(var project = new TempProject()) {
                ThemeProject.Write(project);
                ThemeProject.WriteSL(project);
                // With the flags off, the SL clone renames the pre-build event to Sea but keeps
                // Sky in the post-build event.
                new ThemeClonerSL(project.PathOf(ThemeProject.SLCsProj)).Clone(project.PathOf("out"), "Sea", false, false, null);
                const string target = @"out\DevExpress.Xpf.Themes.Sea\";
                var csproj = new CsProj(project.PathOf(target + "DevExpress.Xpf.Themes.Sea.SL.csproj"));
                Assert.Equal("copy Sea", csproj.PreBuildEvent.Value);
                Assert.Equal("echo Sky", csproj.PostBuildEvent.Value);
                Assert.Equal("Sea for SL.", project.Read(target + "Sea.SL.txt"));
                Assert.Contains("<!-- Sea page -->", project.Read(target + @"Themes\Sea\Page.xaml"));
                // Extra.SL.xaml is copied with its Sky content untouched, unlike Page.xaml, which
                // is rewritten to Sea.
                Assert.Equal(project.Read(@"Themes\Sky\Extra.SL.xaml"), project.Read(target + @"Themes\Sea\Extra.SL.xaml"));
                Assert.Equal("DevExpress.Xpf.Themes.Sea.SL.csproj", SlnProject(project.PathOf(target + "DevExpress.Xpf.Themes.Sea.SL.sln")));
            }
        }
    }
}
