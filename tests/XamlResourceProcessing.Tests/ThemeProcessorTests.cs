using System.Linq;
using System.Xml.Linq;
using DevExpress.Xpf.ThemeDesigner;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class ThemeProcessorTests {
        static readonly XNamespace core = "http://schemas.devexpress.com/winfx/2008/xaml/core";

        [Fact]
        public void MarkupThemeStructureTagsDependencyObjectsWithTheirPosition() {
            var processor = new ThemeProcessor();
            var doc = XDocument.Parse(ThemeProcessor.MarkupThemeStructure(XamlPatcherTask2Tests.Page, @"Themes\Page.xaml", null, processor));
            Assert.Equal(core.NamespaceName, (string)doc.Root.Attribute(XNamespace.Xmlns + "dxcore_unique_xmlns"));
            var tags = doc.Descendants().Where(e => e.Attribute(core + "BlendHelper2.ThemeInfo") != null)
                .Select(e => e.Name.LocalName + "=" + (string)e.Attribute(core + "BlendHelper2.ThemeInfo"));
            Assert.Equal(new[] { @"Border=Themes\Page.xaml;7;10", @"ContentPresenter=Themes\Page.xaml;8;14" }, tags);

            doc = XDocument.Parse(ThemeProcessor.MarkupThemeStructure(XamlPatcherTask2Tests.Page, @"Themes\Page.xaml", null, processor, false));
            Assert.Equal(core.NamespaceName, (string)doc.Root.Attribute(XNamespace.Xmlns + "dxcore_unique_xmlns"));
            Assert.DoesNotContain(doc.Descendants(), e => e.Attributes().Any(a => a.Name.Namespace == core));
        }
    }
}
