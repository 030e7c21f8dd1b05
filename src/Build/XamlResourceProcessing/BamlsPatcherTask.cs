/*
 * Moves or links compiled BAML files from a temporary theme folder into the build output and
 * reports the new locations as output items. BamlsPatcherTask2 builds each source path under
 * OutputPath, using the folder from CreateInMemoryThemeCloneTask.TempThemeFolder and, when
 * ColorScheme is set, a subfolder named after the scheme file. It then either links a precompiled
 * cached file or places the freshly compiled one, optionally seeding a cache copy on the way.
 * BamlsPatcherTask instead renames each input file to the path that
 * FilesHelper.GetFilePathByInternalFilePath derives from it.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Xaml;
using DevExpress.Build.XamlResourceProcessing.Helpers;

namespace DevExpress.Build.XamlResourceProcessing {
    public class BamlsPatcherTask2 : Task {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [Required]
        public string OutputPath { set; get; }
        public ITaskItem[] InputBamls { set; get; }
        [Output]
        public ITaskItem[] OutputBamls { set; get; }
        public string ColorScheme { set; get; }
        public override bool Execute() {
            try {
                var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // True only when CCNETProject is set and does not start with DeveloperBuild. In
                // that case the compiled BAML is hard-linked rather than moved, so the temp copy
                // stays.
                bool cruise = !String.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("CCNETProject")) && !System.Environment.GetEnvironmentVariable("CCNETProject").StartsWith("DeveloperBuild");
                // ToArray forces the lazy Select inside the try, so a failure on any item is
                // caught below.
                this.OutputBamls = InputBamls.Select(x => {
                    // Example: with ColorScheme Blue.xml and ItemSpec Themes\Page.xaml, the source
                    // becomes <project>\OutputPath\<temp folder>\Blue\Themes\Page.baml and the
                    // destination <project>\OutputPath\Themes\Page.baml.
                    var source = string.IsNullOrEmpty(ColorScheme) ? Path.Combine(FilesHelper.GetProjectDirectory(), OutputPath, CreateInMemoryThemeCloneTask.TempThemeFolder, x.ItemSpec) :
                        Path.Combine(FilesHelper.GetProjectDirectory(), OutputPath, CreateInMemoryThemeCloneTask.TempThemeFolder, Path.GetFileNameWithoutExtension(ColorScheme), x.ItemSpec);
                    var sourceBaml = Path.ChangeExtension(source, "baml");
                    var cache = x.GetMetadata(CreateInMemoryThemeCloneTask.MetadataCache);
                    var precompiled = (x.GetMetadata(CreateInMemoryThemeCloneTask.MetadataPrecompiled) == "true");
                    var assembly = x.GetMetadata(CreateInMemoryThemeCloneTask.MetadataAssembly);
                    string destination = Path.ChangeExtension(Path.Combine(FilesHelper.GetProjectDirectory(), OutputPath, x.ItemSpec), "baml");
                    // The same case-insensitive set is passed to every PrepareOutputDir call in
                    // this run.
                    FilesHelper.PrepareOutputDir(destination, dirs);
                    if(precompiled) {
                        CreateLink(cache, destination);
                    } else {
                        // The cache is seeded only if its path is set, the file is not there yet,
                        // and the BAML bytes do not contain the ASCII assembly name. An empty
                        // Assembly value always counts as contained, so nothing is cached then.
                        // Any failure while seeding is ignored.
                        if(!String.IsNullOrEmpty(cache) && !File.Exists(cache) && !Contains(File.ReadAllBytes(sourceBaml), Encoding.ASCII.GetBytes(assembly))) {
                            try {
                                FilesHelper.PrepareOutputDir(cache, dirs);
                                CreateLink(sourceBaml, cache);
                            } catch {
                            }
                        }
                        if(cruise) {
                            CreateLink(sourceBaml, destination);
                        } else {
                            FilesHelper.RenameFile(sourceBaml, destination);
                        }
                    }
                    return TasksHelper.InitTaskItem(x, destination);
                }).ToArray();
            } catch(Exception ex) {
                // Unwraps one level of InnerException before logging.
                Log.LogErrorFromException(ex.InnerException != null ? ex.InnerException : ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// CreateHardLink takes the new link name first, so destination becomes a second name for
        /// the source file. Hard links need both paths on the same volume, and a failed call
        /// throws.
        /// </summary>
        static void CreateLink(string source, string destination) {
            if(!CreateHardLink(destination, source, IntPtr.Zero)) {
                throw new Exception("Can't create file link " + source + " -> " + destination);
            }
        }
        /// <summary>
        /// Naive byte search. On a mismatch after i matched bytes, j is moved back so scanning
        /// restarts one byte after the partial match began. For data a,a,b and pattern a,b: j=0
        /// matches, j=1 fails and restarts at j=1, which then matches together with j=2 and returns
        /// true.
        /// </summary>
        bool Contains(byte[] data, byte[] pattern) {
            if(pattern.Length == 0)
                return true;
            int i = 0;
            for(int j = 0; j < data.Length; j++) {
                if(data[j] == pattern[i]) {
                    i++;
                    if(i == pattern.Length)
                        return true;
                } else {
                    j -= i;
                    i = 0;
                }
            }
            return false;
        }
    }
    public class BamlsPatcherTask : Task {
        ITaskItem[] inputBamls;
        ITaskItem[] outputBamls;
        public ITaskItem[] InputBamls {
            set { inputBamls = value; }
            get { return inputBamls; }
        }
        [Output]
        public ITaskItem[] OutputBamls {
            set { outputBamls = value; }
            get { return outputBamls; }
        }
        public override bool Execute() {
            ArrayList outputItems = new ArrayList();
            foreach(ITaskItem baml in InputBamls) {
                string internalPath = baml.ItemSpec;
                // The output item is built from the original item and the new path before the file
                // itself is moved.
                outputItems.Add(TasksHelper.InitTaskItem(baml, FilesHelper.GetFilePathByInternalFilePath(internalPath)));
                FilesHelper.RenameFile(internalPath, FilesHelper.GetFilePathByInternalFilePath(internalPath));
            }
            OutputBamls = (ITaskItem[])outputItems.ToArray(typeof(ITaskItem));
            return true;
        }
    }
}
