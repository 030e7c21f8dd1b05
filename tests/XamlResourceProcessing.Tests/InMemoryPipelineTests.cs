/*
 * Runs the in-memory pipeline: XamlPatcherTask2 puts each page's tagged markup in ThemeContent
 * metadata, SaveTempThemeCloneTask writes it under a temporary folder, BamlsPatcherTask2 moves the
 * compiled BAML back to the page's own path, and CleanXamlTask deletes the temporary folder.
 * Patch, SaveTemp and MoveBamls each run one task, assert success and return its output items.
 * Copy gives each task fresh items, so a task that changes its inputs leaves the caller's array
 * intact for later steps.
 */
using System.IO;
using System.Linq;
using DevExpress.Build.XamlResourceProcessing;
using DevExpress.Build.XamlResourceProcessing.XamlProcessors;
using DevExpress.ThemeDesigner.Themes;
using DevExpress.Xpf.ThemeDesigner;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class InMemoryPipelineTests {
        static ITaskItem[] Copy(ITaskItem[] items) {
            return items.Select(x => (ITaskItem)new TaskItem(x)).ToArray();
        }
        internal static ITaskItem[] Patch(BuildEngine engine, params string[] specs) {
            var patcher = new XamlPatcherTask2 { BuildEngine = engine, AssemblyName = "Theme", PageMarkup = XamlPatcherTask2Tests.ReadPages(engine, specs) };
            Assert.True(patcher.Execute());
            return patcher.OutputPageMarkup;
        }
        internal static ITaskItem[] SaveTemp(BuildEngine engine, ITaskItem[] pages) {
            var save = new SaveTempThemeCloneTask { BuildEngine = engine, PageMarkup = Copy(pages) };
            Assert.True(save.Execute());
            return save.OutputPageMarkup;
        }
        internal static ITaskItem[] MoveBamls(BuildEngine engine, ITaskItem[] pages, string colorScheme = null) {
            // OutputPath is relative to the test's working folder, and a null ColorScheme means no
            // scheme subfolder.
            var move = new BamlsPatcherTask2 { BuildEngine = engine, OutputPath = "bin", InputBamls = Copy(pages), ColorScheme = colorScheme };
            Assert.True(move.Execute());
            return move.OutputBamls;
        }

        [Fact]
        public void PagesRunFromCloneToMovedBaml() {
            using(var project = new TempProject()) {
                project.Write(@"Themes\Page.xaml", XamlPatcherTask2Tests.Page);
                var engine = new BuildEngine();
                var pages = Patch(engine, @"Themes\Page.xaml");

                var temp = SaveTemp(engine, pages).Single();
                Assert.Equal("obj.Temp/Themes/Page.xaml", TempProject.Unix(temp.ItemSpec));
                // The saved file holds exactly the ThemeContent metadata.
                Assert.Equal(pages[0].GetMetadata("ThemeContent"), project.Read(@"obj.Temp\Themes\Page.xaml"));
                Assert.Contains("BlendHelper2.ThemeInfo", project.Read(@"obj.Temp\Themes\Page.xaml"));

                // The BAML compiled from the temporary copy sits under bin\obj.Temp; MoveBamls
                // puts it at bin\Themes\Page.baml.
                project.Write(@"bin\obj.Temp\Themes\Page.baml", "baml");
                var baml = MoveBamls(engine, pages).Single();
                Assert.Equal(project.PathOf(@"bin\Themes\Page.baml"), TempProject.Unix(baml.ItemSpec));
                Assert.Equal("baml", project.Read(@"bin\Themes\Page.baml"));

                project.Write(@"bin\obj.Temp\Blue\Themes\Page.baml", "blue");
                // With a scheme, the source folder gains the scheme file's name without extension,
                // obj.Temp\Blue, and the result overwrites the earlier BAML.
                MoveBamls(engine, pages, @"Schemes\Blue.clrx");
                Assert.Equal("blue", project.Read(@"bin\Themes\Page.baml"));

                // Given no inputs, it still removes obj.Temp.
                Assert.True(new CleanXamlTask { BuildEngine = engine }.Execute());
                Assert.False(Directory.Exists(project.PathOf("obj.Temp")));
                Assert.Empty(engine.Errors);
            }
        }

        [Fact]
        public void NetCorePagesGoToTheirOwnTempFolder() {
            using(var project = new TempProject()) {
                project.Write("Page.xaml", XamlPatcherTask2Tests.Page);
                var engine = new BuildEngine();
                try {
                    var read = new CreateInMemoryThemeCloneTask { BuildEngine = engine, IsNetCore = true, PageMarkup = new ITaskItem[] { new TaskItem("Page.xaml") } };
                    Assert.True(read.Execute());
                    // The save task was not told about .NET Core, yet it uses o.NC, so the mode
                    // set by the read task is shared across task instances.
                    Assert.Equal("o.NC/Page.xaml", SaveTemp(engine, read.OutputPageMarkup).Single().ItemSpec);
                    Assert.True(File.Exists(project.PathOf(@"o.NC\Page.xaml")));
                    new CleanXamlTask { BuildEngine = engine }.Execute();
                    Assert.False(Directory.Exists(project.PathOf("o.NC")));
                } finally {
                    // Running the read task again with IsNetCore left false and no pages restores
                    // the shared mode; finally does this even when an assertion fails, so later
                    // tests don't inherit o.NC.
                    new CreateInMemoryThemeCloneTask { PageMarkup = new ITaskItem[0] }.Execute();
                }
            }
        }

        [Fact]
        public void ListedColorsTakeTheIndexedColorOfTheirLine() {
            const string page =
@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <SolidColorBrush x:Key=""B"" Color=""#ff102030""/>
    <Color x:Key=""C"">#FF405060</Color>
    <Color x:Key=""D"">#FF708090</Color>
</ResourceDictionary>";
            using(var project = new TempProject()) {
                project.Write(@"Themes\Page.xaml", page);
                project.Write(@"Themes\Generic.xaml", page);
                // Each line is "file;key path;colour", and the first line is not used by the page.
                var lines = new[] { "unused", @"Themes\Page.xaml;B/@Color;#FF102030", @"Themes\Page.xaml;C;#FF405060", @"Themes\Generic.xaml;C;#FF405060" };
                // colors.idx holds the MD5 hash of each line, one per line, in the same order.
                project.Write("colors.idx", string.Join("\n", lines.Select(HashHelper.GetMD5Hash)));
                // Indexed colours are matched to lines by position, so indexed[1] belongs to B's
                // line and indexed[2] to C's line in Page.xaml.
                var indexed = ThemeProcessor.CreateIndexedColorScheme(new ColorScheme { Colors = lines.Select(x => new ColorLine { Color = x }).ToList() }).Colors;

                var pages = Patch(new BuildEngine(), @"Themes\Page.xaml", @"Themes\Generic.xaml");
                var content = pages[0].GetMetadata("ThemeContent");
                // The page writes B's colour in lower case while its line uses upper case, and it
                // is replaced all the same.
                Assert.Contains(string.Format(@"Color=""{0}""", indexed[1].Color), content);
                Assert.Contains(string.Format(@">{0}</Color>", indexed[2].Color), content);
                // D has no line, so its colour stays.
                Assert.Contains("#FF708090", content);
                // Generic.xaml keeps C's original colour even though a line names it.
                Assert.Contains("#FF405060", pages[1].GetMetadata("ThemeContent"));
            }
        }

        [Fact]
        public void FaultyPagesAreReportedOrPassedOn() {
            using(var project = new TempProject()) {
                project.Write("Broken.xaml", "<ResourceDictionary>");
                var engine = new BuildEngine();
                var page = Patch(engine, "Broken.xaml").Single();
                // A page that fails to parse is passed on with its raw text as ThemeContent, and
                // one error is logged.
                Assert.Equal("<ResourceDictionary>", page.GetMetadata("ThemeContent"));
                Assert.Single(engine.Errors);

                var read = new CreateInMemoryThemeCloneTask { BuildEngine = engine, PageMarkup = new ITaskItem[] { new TaskItem("Missing.xaml") } };
                // A missing file makes Execute return false and adds a second error.
                Assert.False(read.Execute());
                Assert.Equal(2, engine.Errors.Count);

                var precompiled = new TaskItem("A.xaml");
                precompiled.SetMetadata("Precompiled", "true");
                var plain = new TaskItem("B.xaml");
                var save = new SaveTempThemeCloneTask { BuildEngine = engine, PageMarkup = new ITaskItem[] { precompiled, plain } };
                Assert.True(save.Execute());
                // The item marked Precompiled is dropped; the plain item, which has no
                // ThemeContent, passes through as the same object with its ItemSpec unchanged.
                Assert.Same(plain, save.OutputPageMarkup.Single());
                Assert.Equal("B.xaml", plain.ItemSpec);
            }
        }
    }
}
