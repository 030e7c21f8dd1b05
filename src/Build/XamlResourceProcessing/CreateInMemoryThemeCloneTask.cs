/*
 * Marks every page-markup item for processing and stores its full source text on the item as
 * metadata. It also records whether the build targets .NET Core in static state, which selects the
 * temporary theme folder that other tasks use.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.IsolatedStorage;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using DevExpress.Build.XamlResourceProcessing.Helpers;

namespace DevExpress.Build.XamlResourceProcessing {
    public class CreateInMemoryThemeCloneTask : Task {
        public static readonly string MetadataContentName = "ThemeContent";
        public static readonly string MetadataShouldProcess = "ShouldProcess";
        public static readonly string MetadataPrecompiled = "Precompiled";
        public static readonly string MetadataCache = "Cache";
        public static readonly string MetadataCore = "NetCore";
        public static readonly string MetadataAssembly = "Assembly";
        public static readonly string defaultTempThemeFolder = "obj.Temp";
        public static readonly string netcoreTempThemeFolder = "o.NC";

        /// <summary>
        /// Reads the static flag set by the last Execute, so the folder other tasks see depends on
        /// this task having run earlier in the same process.
        /// </summary>
        public static string TempThemeFolder
        {
            get
            {
                return (isNetCore == false) ? defaultTempThemeFolder : netcoreTempThemeFolder;
            }
        }

        static bool isNetCore = false;
        public static bool NetCore
        {
            get
            {
                return isNetCore;
            }
        }

        public bool IsNetCore { get; set; }
        public string ColorScheme { get; set; }

        [Required]
        public ITaskItem[] PageMarkup { get; set; }
        [Output]
        public ITaskItem[] OutputPageMarkup { get; set; }
        public override bool Execute() {
            isNetCore = IsNetCore;
            try {
                this.OutputPageMarkup = this.PageMarkup.Select(x => {
                    x.SetMetadata(MetadataShouldProcess, "true");
                    // Items are modified in place, so the output array holds the same objects as
                    // PageMarkup, now carrying the new metadata.
                    x.SetMetadata(MetadataContentName, File.ReadAllText(FilesHelper.GetSourceFilePath(x)));
                    return x;
                }).ToArray();
            } catch(Exception ex) {
                Log.LogErrorFromException(ex);
                return false;
            }
            // Any read error is logged and fails the task before this point.
            return this.OutputPageMarkup.Count() == this.PageMarkup.Count();
        }
    }
}
