/*
 * Runs the file-based pipeline: XamlPatcherTask writes a tagged copy named __temp_file__<name>
 * beside each page, lists the renamed BAML paths under the output folder and serializes the theme
 * model. BamlsPatcherTask then moves a compiled BAML back to its plain name. The test covers an
 * up-to-date page, an unparsable page and a normal one.
 */
using System;
using System.IO;
using System.Linq;
using DevExpress.Build.XamlResourceProcessing;
using DevExpress.Build.XamlResourceProcessing.XamlProcessors;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class FilePipelineTests {
        [Fact]
        public void PagesAreTaggedBesideThemselvesAndTheirBamlsRenamed() {
            using(var project = new TempProject()) {
                project.Write(@"Themes\Page.xaml", XamlPatcherTask2Tests.Page);
                project.Write(@"Themes\Old.xaml", XamlPatcherTask2Tests.Page);
                project.Write("Broken.xaml", "<ResourceDictionary>");
                // Old.xaml is made an hour older than the BAML written next, so its compiled
                // output is newer than the markup.
                File.SetLastWriteTime(project.PathOf(@"Themes\Old.xaml"), DateTime.Now.AddHours(-1));
                project.Write(@"bin\themes\old.baml", "compiled");
                var engine = new BuildEngine();
                var patcher = new XamlPatcherTask {
                    BuildEngine = engine, OutputPath = project.PathOf("bin"), AssemblyName = "Theme",
                    PageMarkup = new ITaskItem[] { new TaskItem(@"Themes\Page.xaml"), new TaskItem(@"Themes\Old.xaml"), new TaskItem("Broken.xaml") }
                };
                Assert.True(patcher.Execute());

                Assert.Contains("BlendHelper2.ThemeInfo", project.Read(@"Themes\__temp_file__Page.xaml"));
                Assert.Contains("BlendHelper2.ThemeInfo", project.Read(@"Themes\__temp_file__Old.xaml"));
                // An unparsable page is copied unchanged under the temp name.
                Assert.Equal("<ResourceDictionary>", project.Read("__temp_file__Broken.xaml"));
                // Old.xaml, whose BAML is newer than it, is left out of the pages to compile,
                // while the broken page stays in.
                Assert.Equal(new[] { project.PathOf(@"Themes\__temp_file__Page.xaml"), project.PathOf("__temp_file__Broken.xaml") }, patcher.OutputPageMarkup.Select(x => TempProject.Unix(x.ItemSpec)));
                var bamls = patcher.FullBamlsList.Select(x => TempProject.Unix(x.ItemSpec)).ToArray();
                // BAML paths are lower-case and cover all three pages, Old.xaml included.
                Assert.Equal(new[] { @"bin\themes\__temp_file__page.baml", @"bin\themes\__temp_file__old.baml", @"bin\__temp_file__broken.baml" }.Select(project.PathOf), bamls);
                var model = BinarySerializationHelper.DeserializeFromFile<ThemeInfo>(project.PathOf(BinarySerializationHelper.BinaryFileRelativePath));
                // Three pages yield two file entries in the model.
                Assert.Equal(2, model.XamlFilesInfo.Count);

                project.Write(@"bin\themes\__temp_file__page.baml", "page");
                // Only the first BAML item is given; the __temp_file__ prefix is stripped and the
                // content moves with it.
                var renamer = new BamlsPatcherTask { BuildEngine = engine, InputBamls = patcher.FullBamlsList.Take(1).ToArray() };
                Assert.True(renamer.Execute());
                Assert.Equal(project.PathOf(@"bin\themes\page.baml"), TempProject.Unix(renamer.OutputBamls.Single().ItemSpec));
                Assert.Equal("page", project.Read(@"bin\themes\page.baml"));
            }
        }
    }
}
