/*
 * Covers several build tasks: the border patchers in their in-memory form and their file-writing
 * form, XamlPackResourcesTask, XAMLValidationTask and XmlnsProcessingWriter. Each test builds its
 * input in code or in a TempProject. It runs the task through the test BuildEngine and then checks
 * the output items, the files written, or the errors and warnings logged.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Build.XamlResourceProcessing;
using DevExpress.Xpf.Projects.Design.XAMLTransforming;
using DevExpress.Xpf.Projects.Design.XAMLValidation;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class XsltTransformTests {
        /// <summary>
        /// The comment node and the whitespace are there so the pack test can show that its output
        /// drops both.
        /// </summary>
        const string BorderPage =
@"<Grid xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><!-- note --><Border Margin=""1"">
    <TextBlock Text=""A""/>
</Border></Grid>";
        static readonly XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>
        /// Builds an item shaped like those the clone step yields: the markup goes in ThemeContent,
        /// and ShouldProcess marks whether the page is to be patched.
        /// </summary>
        static ITaskItem Page(string content, bool shouldProcess) {
            var item = new TaskItem("Page.xaml");
            item.SetMetadata("ThemeContent", content);
            item.SetMetadata("ShouldProcess", shouldProcess ? "true" : "false");
            return item;
        }
        /// <summary>
        /// Returns the single element child of the output root, which is the Border or its
        /// replacement; the comment node is not an element, so Single still succeeds.
        /// </summary>
        static XElement TransformedBorder(string assemblyName, ITaskItem page) {
            var task = new XamlBorderPatcherTask2 { BuildEngine = new BuildEngine(), AssemblyName = assemblyName, PageMarkup = new[] { page } };
            Assert.True(task.Execute());
            return XDocument.Parse(task.OutputPageMarkup.Single().GetMetadata("ThemeContent")).Root.Elements().Single();
        }

        [Fact]
        public void BorderPatcher2TurnsBordersOfMarkedPagesIntoDXBorders() {
            var border = TransformedBorder("Theme", Page(BorderPage, true));
            Assert.Equal(XName.Get("DXBorder", "http://schemas.devexpress.com/winfx/2008/xaml/core"), border.Name);
            Assert.Equal("1", (string)border.Attribute("Margin"));
            Assert.Equal(wpf + "TextBlock", border.Elements().Single().Name);
            // With this assembly name, DXBorder is placed in the clr-namespace:DevExpress.Xpf.Core
            // namespace, not the schema URI.
            Assert.Equal(XName.Get("DXBorder", "clr-namespace:DevExpress.Xpf.Core"), TransformedBorder("DevExpress.Xpf.Core.v19.2", Page(BorderPage, true)).Name);
            // A page whose ShouldProcess is false keeps its plain Border.
            Assert.Equal(wpf + "Border", TransformedBorder("Theme", Page(BorderPage, false)).Name);
        }

        [Fact]
        public void BorderPatcherWritesTransformedCopiesBesidePages() {
            using(var project = new TempProject()) {
                project.Write(@"Themes\Page.xaml", BorderPage);
                var engine = new BuildEngine();
                var task = new XamlBorderPatcherTask { BuildEngine = engine, OutputPath = project.PathOf("bin"), AssemblyName = "Theme", PageMarkup = new ITaskItem[] { new TaskItem(@"Themes\Page.xaml") } };
                Assert.True(task.Execute());
                // The transformed copy is written next to the source with a __temp_file__ prefix.
                // Its BAML entry lies under OutputPath, in lower case and with a .baml extension.
                Assert.Equal(project.PathOf(@"Themes\__temp_file__Page.xaml"), TempProject.Unix(task.OutputPageMarkup.Single().ItemSpec));
                Assert.Equal(project.PathOf(@"bin\themes\__temp_file__page.baml"), TempProject.Unix(task.FullBamlsList.Single().ItemSpec));
                Assert.Equal("DXBorder", XDocument.Parse(project.Read(@"Themes\__temp_file__Page.xaml")).Root.Elements().Single().Name.LocalName);

                // The same task is reused with a page that is not well-formed XML. Execute then
                // returns false and logs exactly one error that names the file.
                project.Write("Broken.xaml", "<Grid>");
                task.PageMarkup = new ITaskItem[] { new TaskItem("Broken.xaml") };
                Assert.False(task.Execute());
                Assert.Contains("Broken.xaml", engine.Errors.Single().Message);
            }
        }

        [Fact]
        public void PackResourcesPointsXamlResourcesAtPackedCopies() {
            using(var project = new TempProject()) {
                project.Write(@"Res\Dictionary.xaml", BorderPage);
                // Only Dictionary.xaml is packed. Page.xaml is also listed in InputPages, and the
                // png and txt are not markup, so these three pass through with their item specs
                // and order kept.
                var items = new ITaskItem[] { new TaskItem(@"Res\Dictionary.xaml"), new TaskItem(@"Res\Image.png"), new TaskItem(@"Res\Page.xaml"), new TaskItem(@"Res\Data.txt") };
                var task = new XamlPackResourcesTask {
                    BuildEngine = new BuildEngine(), MSBuildProjectDirectory = project.Dir, TempPath = @"obj\Packed\",
                    InputResources = items, InputPages = new ITaskItem[] { new TaskItem(@"Res\Page.xaml") }
                };
                Assert.True(task.Execute());
                var packed = task.OutputResources[0];
                // The packed copy goes under TempPath, relative to the project directory, and
                // keeps its relative path. Link keeps the original relative path.
                Assert.Equal(project.PathOf(@"obj\Packed\Res\Dictionary.xaml"), TempProject.Unix(packed.ItemSpec));
                Assert.Equal(@"Res\Dictionary.xaml", packed.GetMetadata("Link"));
                // The packed text has no XML declaration, comment or indentation whitespace, and
                // empty elements close with a space before the slash.
                Assert.Equal(@"<Grid xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Border Margin=""1""><TextBlock Text=""A"" /></Border></Grid>", File.ReadAllText(project.PathOf(@"obj\Packed\Res\Dictionary.xaml")));
                Assert.Equal(new[] { @"Res\Image.png", @"Res\Page.xaml", @"Res\Data.txt" }, task.OutputResources.Skip(1).Select(x => x.ItemSpec));
            }
        }

        [Fact]
        public void ValidationReportsFaultsWithTheirLines() {
            const string faulty =
@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Style x:Key=""{dxt:DefaultStyleThemeKey Type=local:Control}""/>
    <Style x:Key=""{dxt:DefaultStyleThemeKey Type={x:Type local:Control}}""/>
    <Border BorderThickness=""0,0,0,0"">
        <TextBlock Margin=""0""/>
    </Border>

    <Border Padding=""0"" Margin=""1""/>
</ResourceDictionary>";
            using(var project = new TempProject()) {
                project.Write("Faulty.xaml", faulty);
                project.Write("SkippedFaulty.xaml", faulty);
                project.Write("Clean.xaml", "<Grid Margin=\"2\"/>");
                // The "Skipped" entry keeps SkippedFaulty.xaml from being reported, while
                // "Obsolete" matches no input. Clean.xaml has nothing to report and Clean.cs is
                // not XAML, so both stay silent. Execute still returns true while errors are
                // logged.
                project.Write("XamlValidation.conf", "<XamlValidation><Exclude>Skipped</Exclude><Exclude>Obsolete</Exclude></XamlValidation>");
                var engine = new BuildEngine();
                var task = new XAMLValidationTask { BuildEngine = engine, InputFiles = new ITaskItem[] { new TaskItem("Faulty.xaml"), new TaskItem("SkippedFaulty.xaml"), new TaskItem("Clean.xaml"), new TaskItem("Clean.cs") } };
                Assert.True(task.Execute());
                Assert.Equal(new[] { "Faulty.xaml:2:" + XAMLValidationConstants.XTypeErrorText }, engine.Errors.Select(e => e.File + ":" + e.LineNumber + ":" + e.Message));
                Assert.Equal(new[] {
                    "Faulty.xaml:4:" + XAMLValidationConstants.BorderThicknessWarningText,
                    "Faulty.xaml:5:" + XAMLValidationConstants.MarginWarningText,
                    "Faulty.xaml:8:" + XAMLValidationConstants.PaddingWarningText
                }, engine.Warnings.Select(e => e.File + ":" + e.LineNumber + ":" + e.Message));

                // An empty config removes every exclusion, so both faulty files report the error,
                // in input order.
                project.Write("XamlValidation.conf", "<XamlValidation/>");
                engine = new BuildEngine();
                task = new XAMLValidationTask { BuildEngine = engine, InputFiles = task.InputFiles };
                Assert.True(task.Execute());
                Assert.Equal(new[] { "Faulty.xaml", "SkippedFaulty.xaml" }, engine.Errors.Select(e => e.File));
            }
        }

        [Fact]
        public void ValidationWriterExpandsMarkedFullNames() {
            var text = new StringWriter();
            // The writer replaces the _inlineNamespacePrefix_ marker in FullName values with
            // System.Windows.Controls. It does this even in the BasedOn value, whose markup
            // extension has no closing brace.
            using(var writer = new XmlnsProcessingWriter(text)) {
                writer.WriteStartElement("", "Style", "");
                writer.WriteAttributeString("", "Key", "", "{k:Key ResourceKey={x:Null}, FullName=_inlineNamespacePrefix_Button}");
                writer.WriteAttributeString("", "BasedOn", "", "{k:Key FullName=_inlineNamespacePrefix_Label");
                writer.WriteEndElement();
            }
            Assert.Equal(@"<Style Key=""{k:Key ResourceKey={x:Null}, FullName=System.Windows.Controls.Button}"" BasedOn=""{k:Key FullName=System.Windows.Controls.Label"" />", text.ToString());
        }
    }
}
