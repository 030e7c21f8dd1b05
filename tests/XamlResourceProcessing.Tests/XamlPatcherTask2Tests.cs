/*
 * Runs the clone and patch tasks over one page on disk and checks the two things XamlPatcherTask2
 * produces. One is the tagged markup returned in the ThemeContent metadata. The other is the
 * binary ThemeInfo model saved in the project.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Build.XamlResourceProcessing;
using DevExpress.Build.XamlResourceProcessing.XamlProcessors;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class XamlPatcherTask2Tests {
        internal const string Page =
@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Style x:Key=""S"" TargetType=""Button"">
        <Setter Property=""Template"" Value=""{StaticResource T}""/>
    </Style>
    <SolidColorBrush x:Key=""B"" Color=""#FF102030""/>
    <ControlTemplate x:Key=""T"" TargetType=""Button"">
        <Border Background=""{StaticResource B}"" BorderBrush=""{StaticResource Missing}"">
            <ContentPresenter/>
        </Border>
    </ControlTemplate>
</ResourceDictionary>";
        static readonly XNamespace core = "http://schemas.devexpress.com/winfx/2008/xaml/core";

        /// <summary>
        /// Clones the listed files through CreateInMemoryThemeCloneTask, fails the test if that
        /// task fails, and returns its output items. The patcher tasks read their markup from these
        /// items.
        /// </summary>
        internal static ITaskItem[] ReadPages(BuildEngine engine, params string[] specs) {
            var read = new CreateInMemoryThemeCloneTask { BuildEngine = engine, PageMarkup = specs.Select(x => (ITaskItem)new TaskItem(x)).ToArray() };
            Assert.True(read.Execute());
            return read.OutputPageMarkup;
        }

        [Fact]
        public void TagsPageAndSavesTemplatesModel() {
            using(var project = new TempProject()) {
                project.Write(@"Themes\Page.xaml", Page);
                var engine = new BuildEngine();
                // PageMarkup takes the cloned items from ReadPages, not plain file items.
                var patcher = new XamlPatcherTask2 { BuildEngine = engine, AssemblyName = "Theme", PageMarkup = ReadPages(engine, @"Themes\Page.xaml") };
                Assert.True(patcher.Execute());

                var doc = XDocument.Parse(patcher.OutputPageMarkup.Single().GetMetadata("ThemeContent"));
                Assert.Equal(core.NamespaceName, (string)doc.Root.Attribute(XNamespace.Xmlns + "dxcore_unique_xmlns"));
                // Only elements inside the ControlTemplate carry the ThemeInfo attribute, in
                // document order; the Style, Setter and brush get none.
                var tagged = doc.Descendants().Where(e => e.Attribute(core + "BlendHelper2.ThemeInfo") != null).Select(e => e.Name.LocalName);
                Assert.Equal(new[] { "Border", "ContentPresenter" }, tagged);
                // The tag value is file, line and column joined by semicolons, matching the
                // Border's start.
                Assert.Equal(@"Themes\Page.xaml;7;10", (string)doc.Descendants().Single(e => e.Name.LocalName == "Border").Attribute(core + "BlendHelper2.ThemeInfo"));

                var model = BinarySerializationHelper.DeserializeFromFile<ThemeInfo>(project.PathOf(BinarySerializationHelper.BinaryFileRelativePath));
                var file = model.XamlFilesInfo.Single();
                Assert.Equal(@"Themes\Page.xaml", file.FileName);
                var nodes = file.Children.Single().Children.Cast<NavigationInfo>().ToList();
                var style = Assert.IsType<StyleInfo>(nodes[0]);
                var template = Assert.IsType<ControlTemplateInfo>(nodes[1]);
                Assert.Equal("S", style.Key.Key);
                Assert.Equal("T", template.Key.Key);
                // The Setter's reference resolves to the template, B resolves to the brush, and
                // the undefined Missing gives a used key with a null Owner.
                Assert.Same(template, style.UsedKeys.Single().Owner);
                Assert.Equal("B", template.UsedKeys[0].Owner.Key.Key);
                Assert.Null(template.UsedKeys[1].Owner);
                // The model maps the Border's position back to the template that contains it.
                Assert.Same(template, model.VisualToTemplate[new XamlPositionInfo(@"Themes\Page.xaml", 7, 10)]);
            }
        }
    }
}
