/*
 * MSBuild task that runs in one of two modes. Without the theme designer build, it writes the
 * in-memory XAML content of pages flagged for processing to files under the temp theme folder and
 * returns items pointing at those files. It drops unprocessed pages flagged as precompiled and
 * passes every other page through unchanged. With the designer build, it hands the pages to
 * AddinEntryPointInfo.Save and succeeds only if as many items come back as went in.
 */
using DevExpress.Build.XamlResourceProcessing.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;

namespace DevExpress.Build.XamlResourceProcessing {
    public class SaveTempThemeCloneTask : Task {
        public ITaskItem[] PageMarkup { get; set; }
        public string ColorScheme { get; set; }
        public bool EnableThemeDesignerBuild { get; set; }
        public string BuildAddinsLocation { get; set; }
        public string BuildAddinsSettings { get; set; }
        [Output]
        public ITaskItem[] OutputPageMarkup { get; set; } // Output

        public override bool Execute() {
            try {
                if(!EnableThemeDesignerBuild) {
                    // The same set goes to every PrepareOutputDir call in this run, so directory
                    // state is shared across items, and paths compare case-insensitively.
                    var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    OutputPageMarkup = PageMarkup
                        .Select(x => {
                            var shouldProcess = x.GetMetadata(CreateInMemoryThemeCloneTask.MetadataShouldProcess) == "true";
                            if(shouldProcess) {
                                var path = Path.Combine(CreateInMemoryThemeCloneTask.TempThemeFolder, x.ItemSpec);
                                FilesHelper.PrepareOutputDir(path, dirs);
                                File.WriteAllText(path, x.GetMetadata(CreateInMemoryThemeCloneTask.MetadataContentName));
                                return TasksHelper.InitTaskItem(x, path);
                            }
                            // A null marks a precompiled page; the Where below removes it from the
                            // output.
                            return x.GetMetadata(CreateInMemoryThemeCloneTask.MetadataPrecompiled) == "true" ? null : x;
                        })
                        .Where(x => x != null)
                        .ToArray();
                    return true;
                } else {
                    OutputPageMarkup = AddinEntryPointInfo.Save(BuildAddinsLocation, PageMarkup, ColorScheme, BuildAddinsSettings, Log);
                    return OutputPageMarkup.Length == PageMarkup.Length;
                }
            } catch(Exception e) {
                // Get more details instead of TargetInvocationException
                Log.LogErrorFromException(e.InnerException != null ? e.InnerException : e);
                return false;
            }
        }
    }
}
