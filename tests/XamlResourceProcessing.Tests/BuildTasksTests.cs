/*
 * Runs four MSBuild tasks directly, without MSBuild: AssemblyInfoFilePatcher,
 * XmlNameSpaceXamlPatcherTask, XAMLResourceValidationTask and ThemeSourcesTask. Each test creates
 * files in a TempProject, builds the task with items and a BuildEngine, calls Execute, then checks
 * its outputs, the files written and the events logged. RawXmlSection lets ThemeSourcesTask read
 * its configuration section on Mono as well as on the .NET Framework.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DevExpress.Build.XamlResourceProcessing;
using DevExpress.Build.XamlResourceProcessing.DesignTime;
using DevExpress.Xpf.Projects.Design.XAMLValidation;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using ThemeSources;
using Xunit;

namespace XamlResourceProcessing.Tests {
    /// <summary>
    /// Mono's configuration keeps no raw XML for a section declared with a handler, as the .NET
    /// Framework does; the test's ThemeSources.config declares its section with this type, which
    /// keeps it.
    /// </summary>
    public class RawXmlSection : System.Configuration.ConfigurationSection {
        protected override void DeserializeSection(XmlReader reader) {
            // Skips the XML declaration and whitespace, so ReadOuterXml starts at the section
            // element and keeps that element itself.
            reader.MoveToContent();
            SectionInformation.SetRawXml(reader.ReadOuterXml());
        }
    }

    public class BuildTasksTests {
        [Fact]
        public void AssemblyInfoGetsSuffixedPrefixesAndDefinitions() {
            using(var project = new TempProject()) {
                string info = project.Write("AssemblyInfo.cs",
@"[assembly: XmlnsPrefix(""http://a"", ""p"")]
[assembly: XmlnsDefinition(""http://a"", ""A.One"")]
[assembly: XmlnsDefinition(""http://a"", ""A.Two"")]
");
                var engine = new BuildEngine();
                // The suffix is passed with its quotes because it is pasted in as a C# string
                // literal after a "+"; Missing.cs does not exist, and Execute still succeeds
                // without creating it.
                var task = new AssemblyInfoFilePatcher { BuildEngine = engine, UniqueSuffix = "\"_1\"", Files = new ITaskItem[] { new TaskItem(info), new TaskItem(project.PathOf("Missing.cs")) } };
                Assert.True(task.Execute());
                // The first three lines of the patched file are not checked; the original
                // attributes follow, each namespace, and the prefix, now ending in +"_1".
                Assert.Equal(new[] {
                    @"[assembly: XmlnsPrefix(""http://a""+""_1"", ""p""+""_1"")]",
                    @"[assembly: XmlnsDefinition(""http://a""+""_1"", ""A.One"")]",
                    @"[assembly: XmlnsDefinition(""http://a""+""_1"", ""A.Two"")]"
                }, File.ReadAllLines(info).Skip(3));
                Assert.False(File.Exists(project.PathOf("Missing.cs")));

                // The same prefix "p" mapped to two namespaces makes Execute return false and log
                // exactly one error.
                File.WriteAllText(info, "[assembly: XmlnsPrefix(\"http://a\", \"p\")]\n[assembly: XmlnsPrefix(\"http://b\", \"p\")]\n");
                Assert.False(task.Execute());
                Assert.Single(engine.Errors);
            }
        }

        [Fact]
        public void DesignTimePagesGetTheReferencedVersion() {
            using(var project = new TempProject()) {
                project.Write(@"Themes\Page.xaml",
@"<Grid xmlns:dxc=""http://schemas.devexpress.com/winfx/2008/xaml/core"" xmlns:l=""clr-namespace:L;assembly=DevExpress.Xpf.Core.v19.1"" xmlns:d=""clr-namespace:D;assembly=My.Design;component""/>");
                var page = new TaskItem(@"Themes\Page.xaml");
                page.SetMetadata("Kind", "Theme");
                // The same file again, but with a Link pointing outside the project, which sends
                // its output to OutputPath under the link's file name.
                var linked = new TaskItem(@"Themes\Page.xaml");
                linked.SetMetadata("Link", project.PathOf(@"Else\Linked.xaml"));
                // The DevExpress.Data.v21.2.dll reference sets the version to 21.2, and
                // AssemblyName supplies the design assembly name.
                var task = new XmlNameSpaceXamlPatcherTask {
                    BuildEngine = new BuildEngine(), AssemblyName = new TaskItem("My.DesignTools"), OutputPath = project.PathOf("out"),
                    PageMarkup = new ITaskItem[] { page, linked }, References = new ITaskItem[] { new TaskItem("System.dll"), new TaskItem("DevExpress.Data.v21.2.dll") }
                };
                Assert.True(task.Execute());
                var output = task.OutputPages[0];
                Assert.Equal("Theme", output.GetMetadata("Kind"));
                Assert.Equal(@"Themes\Page.xaml", output.GetMetadata("Link"));
                // The 2008 schema becomes 21.2, v19.1 becomes v21.2, and My.Design becomes
                // My.DesignTools, while Kind is kept and Link holds the page's relative path.
                Assert.Equal(@"<Grid xmlns:dxc=""http://schemas.devexpress.com/winfx/21.2/xaml/core"" xmlns:l=""clr-namespace:L;assembly=DevExpress.Xpf.Core.v21.2"" xmlns:d=""clr-namespace:D;assembly=My.DesignTools;component""/>", File.ReadAllText(output.ItemSpec));
                Assert.Equal(project.PathOf(@"out\Linked.xaml"), task.OutputPages[1].ItemSpec);
                Assert.Equal("Linked.xaml", task.OutputPages[1].GetMetadata("Link"));

                task.References = new ITaskItem[] { new TaskItem("System.dll") };
                // With no DevExpress reference the task throws, and with two different versions it
                // throws too; exactly one version is accepted.
                Assert.Throws<InvalidOperationException>(() => task.Execute());
                task.References = new ITaskItem[] { new TaskItem("DevExpress.Data.v21.2.dll"), new TaskItem("DevExpress.Data.v21.1.dll") };
                Assert.Throws<InvalidOperationException>(() => task.Execute());
            }
        }

        [Fact]
        public void ResourceValidationKeepsXamlResourcesThatAreNoPages() {
            var page = new TaskItem("Page.xaml");
            var resource = new TaskItem("Resource.xaml");
            var task = new XAMLResourceValidationTask { BuildEngine = new BuildEngine(), InputResources = new ITaskItem[] { page, resource, new TaskItem("Image.png") }, InputPages = new ITaskItem[] { page } };
            Assert.True(task.Execute());
            // A .xaml resource that is not also a page passes through as the same object; the page
            // and the .png are dropped.
            Assert.Same(resource, task.OutputPages.Single());
        }

        /// <summary>
        /// Records each item handed to a hook; the reference and markup hooks report exclusion,
        /// while the code hook does not.
        /// </summary>
        class RecordingThemeSourcesTask : ThemeSourcesTask {
            public readonly List<string> Handed = new List<string>();
            protected override bool ExcludeReference(ITaskItem referenceItem, string identity) { Handed.Add("reference " + identity); return true; }
            protected override bool ExcludeCode(ITaskItem codeItem, string identity) { Handed.Add("code " + identity); return false; }
            protected override bool ExcludeMarkup(ITaskItem markupItem, string identity) { Handed.Add("markup " + identity); return true; }
        }

        [Fact]
        public void ThemeSourcesHandsMatchingItemsToTheirHooks() {
            using(var project = new TempProject()) {
                var engine = new BuildEngine();
                var task = new RecordingThemeSourcesTask {
                    BuildEngine = engine, MSBuildProjectDirectory = project.PathOf("Theme"),
                    References = new ITaskItem[] { new TaskItem("Theme.Tests.dll"), new TaskItem("System.dll") },
                    CodeFiles = new ITaskItem[] { new TaskItem(@"Forms\Form.Designer.cs"), new TaskItem("Form.Designer.cs") },
                    MarkupFiles = new ITaskItem[] { new TaskItem("Old.xaml"), new TaskItem("New.xaml") }
                };
                Assert.True(task.Execute());
                // Without ThemeSources.config no hook is called at all.
                Assert.Empty(task.Handed);

                project.Write("ThemeSources.config",
@"<configuration>
  <configSections>
    <section name=""ThemeSources"" type=""XamlResourceProcessing.Tests.RawXmlSection, XamlResourceProcessing.Tests""/>
  </configSections>
  <ThemeSources>
    <ExcludeReference Mask=""Tests""/>
    <ExcludeCode Mask=""Forms\*.Designer.cs""/>
    <ExcludeMarkup Mask=""Old""/>
  </ThemeSources>
</configuration>");
                Assert.True(task.Execute());
                // Hooks run in the order references, code, markup, and only for items matching a
                // mask: "Tests" matches Theme.Tests.dll, the Forms mask matches only the file in
                // Forms, and "Old" matches Old.xaml.
                Assert.Equal(new[] { "reference Theme.Tests.dll", @"code Forms\Form.Designer.cs", "markup Old.xaml" }, task.Handed);
                var excluded = engine.Messages.Select(m => m.Message).Where(m => m.Contains("was excluded"));
                // Only items whose hook returned true are logged as excluded, so
                // Forms\Form.Designer.cs, whose hook returned false, is absent.
                Assert.Equal(new[] { "The taskItem Theme.Tests.dll was excluded from project.", "The taskItem Old.xaml was excluded from project." }, excluded);
            }
        }
    }
}
