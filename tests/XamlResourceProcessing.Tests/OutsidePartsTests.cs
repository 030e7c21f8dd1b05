/*
 * Tests the parts of the XAML build tasks that reach outside the process. These are a build add-in
 * loaded from a file path or from a path stored in the registry, the installed-version lookup
 * across two registry keys, and a BAML cache under the temp folder that is used while the
 * CCNETProject environment variable is set. Each test creates its own state, such as a TempProject
 * folder, registry values or keys, or an environment variable. It removes that state by disposing
 * or in a finally block, so a failing assertion does not leave it for the next test. Page markup
 * and the patch, save and move steps come from helpers in other test classes.
 */
using System;
using System.IO;
using System.Linq;
using DevExpress.Build.XamlResourceProcessing;
using DevExpress.Xpf.ThemeDesigner;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.Win32;
using Xunit;

namespace XamlResourceProcessing.Tests {
    public class OutsidePartsTests {
        /// <summary>
        /// Add-in assembly expected beside the test binaries. The designer tasks reach it either
        /// directly by this path or through a registry value that holds it.
        /// </summary>
        static readonly string Addin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BuildAddin.dll");

        /// <summary>
        /// Builds a patcher for a theme-designer build with the Blue.clrx scheme. Callers pass one
        /// shared engine, so messages and errors from several task runs collect in one place.
        /// </summary>
        static XamlPatcherTask2 DesignerPatcher(BuildEngine engine, string location, ITaskItem[] pages) {
            return new XamlPatcherTask2 { BuildEngine = engine, AssemblyName = "Theme", EnableThemeDesignerBuild = true, ColorScheme = "Blue.clrx", BuildAddinsLocation = location, PageMarkup = pages };
        }
        /// <summary>
        /// Counterpart of DesignerPatcher for the save step. Unlike the patcher, it sets no
        /// AssemblyName.
        /// </summary>
        static SaveTempThemeCloneTask DesignerSave(BuildEngine engine, string location, ITaskItem[] pages) {
            return new SaveTempThemeCloneTask { BuildEngine = engine, EnableThemeDesignerBuild = true, ColorScheme = "Blue.clrx", BuildAddinsLocation = location, PageMarkup = pages };
        }

        [Fact]
        public void DesignerBuildRunsPagesThroughTheAddin() {
            using(var project = new TempProject()) {
                project.Write("Page.xaml", XamlPatcherTask2Tests.Page);
                var engine = new BuildEngine();
                var pages = XamlPatcherTask2Tests.ReadPages(engine, "Page.xaml");
                var patcher = DesignerPatcher(engine, Addin, pages);
                Assert.True(patcher.Execute());
                // In designer mode the patcher hands back the very item it received. Assert.Same
                // checks that identity, not merely equal metadata.
                Assert.Same(pages[0], patcher.OutputPageMarkup.Single());
                // BuildAddinsLocation also accepts a registry location. The add-in path is stored
                // as a value under HKEY_CURRENT_USER, and the value's full name is passed instead
                // of a file path.
                Registry.CurrentUser.SetValue("XamlResourceProcessingTestAddin", Addin);
                try {
                    var save = DesignerSave(engine, @"HKEY_CURRENT_USER\XamlResourceProcessingTestAddin", pages);
                    Assert.True(save.Execute());
                    Assert.Single(save.OutputPageMarkup);
                } finally {
                    // Removed in finally so that a failed save does not leave the value behind in
                    // the user's registry.
                    Registry.CurrentUser.DeleteValue("XamlResourceProcessingTestAddin");
                }
                // One message per successful task run, in call order: the patcher's build, then
                // the save. Each names the page and the colour scheme.
                Assert.Equal(new[] { "Build add-in stand-in: Build Page.xaml with colour scheme 'Blue.clrx'", "Build add-in stand-in: Save Page.xaml with colour scheme 'Blue.clrx'" }, engine.Messages.Select(m => m.Message));
                Assert.Empty(engine.Errors);

                // Three bad locations: an empty string, a file that does not exist, and an
                // existing assembly (this test assembly) that is not the add-in. Each must make
                // both tasks fail.
                foreach(var location in new[] { "", project.PathOf("Missing.dll"), typeof(OutsidePartsTests).Assembly.Location }) {
                    Assert.False(DesignerPatcher(engine, location, pages).Execute());
                    Assert.False(DesignerSave(engine, location, pages).Execute());
                }
                // Three locations times two tasks gives 6, one error per failed Execute. The
                // successful runs above added none, as Assert.Empty checked.
                Assert.Equal(6, engine.Errors.Count);
            }
        }

        [Fact]
        public void InstalledVersionsComeFromBothRegistryKeys() {
            // The key depends on the version string. 11.2 and 13.2 map to one key, while 12 and
            // 13.1 map to the other, as the next asserts pin down.
            string oldKey = RegistryHelper.GetCorrectRegistryKey("11.2"), newKey = RegistryHelper.GetCorrectRegistryKey("12");
            Assert.NotEqual(oldKey, newKey);
            Assert.Equal(newKey, RegistryHelper.GetCorrectRegistryKey("13.1"));
            Assert.Equal(oldKey, RegistryHelper.GetCorrectRegistryKey("13.2"));
            try {
                // Creates version subkeys under both keys, with v12.2 under both. The expected
                // result leaves out v10.2 and lists v12.2 only once.
                foreach(var key in new[] { oldKey + "v10.2", oldKey + "v12.2", newKey + "v12.2", newKey + "v13.1" })
                    Registry.LocalMachine.CreateSubKey(key).Close();
                Assert.Equal(new[] { "v12.2", "v13.1" }, RegistryHelper.GetInstalledDxPerienceVersions());
            } finally {
                // DeleteSubKeyTree removes each created key with every version below it, after
                // which the lookup must return nothing.
                Registry.LocalMachine.DeleteSubKeyTree(oldKey);
                Registry.LocalMachine.DeleteSubKeyTree(newKey);
            }
            Assert.Empty(RegistryHelper.GetInstalledDxPerienceVersions());
        }

        [Fact]
        public void CIBuildsLinkGenericBamlsThroughTheCache() {
            // Kept so the finally block can restore it. If the variable was unset, this is null,
            // and restoring null removes the variable again.
            string previous = Environment.GetEnvironmentVariable("CCNETProject");
            Environment.SetEnvironmentVariable("CCNETProject", "Nightly");
            // Starts empty so the finally block has nothing to delete if patching throws before
            // the cache paths are known.
            var caches = new string[0];
            try {
                using(var project = new TempProject()) {
                    // Both pages share one body whose GUID makes the text differ on every run.
                    string page = string.Format("<ResourceDictionary><!-- {0} --></ResourceDictionary>", Guid.NewGuid());
                    project.Write(@"Themes\Generic.xaml", page);
                    project.Write(@"Themes\GenericOwn.xaml", page);
                    // Precompiled BAML for both pages in the intermediate folder. The two contents
                    // differ so later asserts can tell which file ended up where.
                    project.Write(@"bin\obj.Temp\Themes\Generic.baml", "baml");
                    project.Write(@"bin\obj.Temp\Themes\GenericOwn.baml", "Theme");
                    var engine = new BuildEngine();
                    var pages = InMemoryPipelineTests.Patch(engine, @"Themes\Generic.xaml", @"Themes\GenericOwn.xaml");
                    caches = pages.Select(x => x.GetMetadata("Cache")).ToArray();
                    // Every patched page gets Cache metadata pointing into a BamlCache directory
                    // under the system temp folder.
                    Assert.All(caches, cache => Assert.StartsWith(Path.Combine(Path.GetTempPath(), "BamlCache"), cache));
                    Assert.Equal("Theme", pages[0].GetMetadata("Assembly"));
                    Assert.Equal(2, InMemoryPipelineTests.SaveTemp(engine, pages).Length);
                    // After the move, appending "+" to the output Generic.baml shows up in the
                    // intermediate copy and in the cache file too. The three paths behave as one
                    // file rather than as copies.
                    InMemoryPipelineTests.MoveBamls(engine, pages);
                    File.AppendAllText(project.PathOf(@"bin\Themes\Generic.baml"), "+");
                    Assert.Equal("baml+", project.Read(@"bin\obj.Temp\Themes\Generic.baml"));
                    Assert.Equal("baml+", File.ReadAllText(caches[0]));
                    // Only the first page's cache file exists after the move, although both pages
                    // received a Cache path.
                    Assert.False(File.Exists(caches[1]));

                    // Running the BAML patcher over the first, already moved page must fail and
                    // log exactly one error on the engine.
                    var relink = new BamlsPatcherTask2 { BuildEngine = engine, OutputPath = "bin", InputBamls = pages.Take(1).Select(x => new TaskItem(x)).ToArray() };
                    Assert.False(relink.Execute());
                    Assert.Single(engine.Errors);

                    // With the output BAML deleted, patching Generic.xaml again marks it
                    // Precompiled, and SaveTemp finds nothing to compile. MoveBamls then restores
                    // bin from the cache, which the "!" appended to the cache file proves.
                    File.Delete(project.PathOf(@"bin\Themes\Generic.baml"));
                    pages = InMemoryPipelineTests.Patch(engine, @"Themes\Generic.xaml");
                    Assert.Equal("true", pages[0].GetMetadata("Precompiled"));
                    Assert.Empty(InMemoryPipelineTests.SaveTemp(engine, pages));
                    InMemoryPipelineTests.MoveBamls(engine, pages);
                    File.AppendAllText(caches[0], "!");
                    Assert.Equal("baml+!", project.Read(@"bin\Themes\Generic.baml"));
                }
            } finally {
                // Restores the variable and deletes the cache files. Those files live under the
                // temp folder outside the project, so TempProject.Dispose does not remove them.
                Environment.SetEnvironmentVariable("CCNETProject", previous);
                foreach(var cache in caches)
                    File.Delete(cache);
            }
        }
    }
}
