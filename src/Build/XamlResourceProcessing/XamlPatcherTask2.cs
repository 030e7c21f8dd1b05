/*
 * In-memory page patching task with two modes. With the theme designer build enabled, it checks
 * that every addin location exists, reading HKEY-prefixed entries from the registry, and delegates
 * to AddinEntryPointInfo.Build. Otherwise it runs the content metadata of flagged pages through
 * one XamlProcessor. On a CI build, pages whose spec contains Generic get a SHA-1 key over spec
 * plus content into a temp BAML cache, and a cache hit marks them precompiled.
 * AmbiguousMatchFoundException carries the conflicting names, so Execute can log each one as its
 * own error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Collections;
using DevExpress.Build.XamlResourceProcessing.Helpers;
using DevExpress.Build.XamlResourceProcessing.XamlProcessors;
using System.IO;
using System.Security.Cryptography;

namespace DevExpress.Build.XamlResourceProcessing {
    public class AmbiguousMatchFoundException : Exception
    {
        private readonly string[] matches;

        public override IDictionary Data
        {
            get
            {
                // Builds a new dictionary on each read, mapping each match to itself. Changes to
                // the returned dictionary are therefore not kept.
                return matches.ToDictionary(x => x);
            }
        }

        public AmbiguousMatchFoundException(string message, IEnumerable<String> match) : base(message)
        {
            matches = match.ToArray();
        }
    }


    public class XamlPatcherTask2 : Task {
        private readonly XamlProcessor xamlProcessor = new XamlProcessor();
        public ITaskItem[] PageMarkup { get; set; }
        [Output]
        public ITaskItem[] OutputPageMarkup { get; set; }
        [Required]
        public String AssemblyName { get; set; }
        public String ColorScheme { get; set; }
        public bool EnableQuickPreview { get; set; }
        public bool EnableThemeDesignerBuild { get; set; }
        public string BuildAddinsLocation { get; set; }
        public string BuildAddinsSettings { get; set; }

        public override bool Execute() {
            try {
                if(EnableThemeDesignerBuild) {
                    if(String.IsNullOrEmpty(BuildAddinsLocation)) {
                        throw new ArgumentException("There is no theme designer build addins.");
                    }
                    // Entries are split on ';'. An entry starting with HKEY is read as a registry
                    // key path plus value name: HKEY_LOCAL_MACHINE\Software\X\Path reads value
                    // Path from key HKEY_LOCAL_MACHINE\Software\X. A missing value yields null,
                    // which fails the File.Exists check below.
                    var addinsLocation = BuildAddinsLocation.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.StartsWith("HKEY") ? (String)Microsoft.Win32.Registry.GetValue(System.IO.Path.GetDirectoryName(x), System.IO.Path.GetFileName(x), null) : x)
                        .ToList();
                    if(!addinsLocation.All(File.Exists))
                        throw new ArgumentException("Can`t fild specified addin");

                    // Receives the unresolved BuildAddinsLocation string; the resolved list serves
                    // only the existence check above.
                    OutputPageMarkup = AddinEntryPointInfo.Build(BuildAddinsLocation, PageMarkup, EnableQuickPreview, ColorScheme, BuildAddinsSettings, Log);
                } else {
                    var hash = SHA1.Create();
                    // The cache root under the temp folder depends on
                    // CreateInMemoryThemeCloneTask.NetCore.
                    var cachePath = Path.Combine(Path.GetTempPath(), CreateInMemoryThemeCloneTask.NetCore ? "BamlCacheCore" : "BamlCache");

                    // Treated as a CI build when CCNETProject is set and does not start with
                    // DeveloperBuild. When the variable is unset or starts with DeveloperBuild,
                    // the cache path is skipped and the model file is saved.
                    var cruise = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CCNETProject")) && !Environment.GetEnvironmentVariable("CCNETProject").StartsWith("DeveloperBuild");

                    var colorIndex = Path.Combine(FilesHelper.GetProjectDirectory(), "colors.idx");
                    var colorHashes = File.Exists(colorIndex) ? File.ReadAllLines(colorIndex) : null;

                    try {
                        OutputPageMarkup = PageMarkup.Select(x => {
                            if(cruise && x.ItemSpec.Contains("Generic")) {
                                // With a color index, the page is processed before hashing, so the
                                // cache key reflects the patched content.
                                if(colorHashes != null) {
                                    x = this.ProcessPage(x, colorHashes);
                                }

                                // The hash input is ItemSpec followed directly by the content.
                                // BitConverter yields dash-separated hex such as 3F-A2-..., which
                                // gives the cache path cachePath\3F\3F-A2-....
                                var buf = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(x.ItemSpec + x.GetMetadata(CreateInMemoryThemeCloneTask.MetadataContentName)));
                                var str = BitConverter.ToString(buf);
                                var cache = Path.Combine(cachePath, str.Substring(0, 2), str);
                                x.SetMetadata(CreateInMemoryThemeCloneTask.MetadataCache, cache);
                                x.SetMetadata(CreateInMemoryThemeCloneTask.MetadataAssembly, AssemblyName);

                                // A cache hit marks the page as not to be processed and as
                                // precompiled, so SaveTempThemeCloneTask leaves it out of its
                                // output.
                                if(File.Exists(cache)) {
                                    x.SetMetadata(CreateInMemoryThemeCloneTask.MetadataShouldProcess, "false");
                                    x.SetMetadata(CreateInMemoryThemeCloneTask.MetadataPrecompiled, "true");
                                    return x;
                                }

                                // Without a color index, the page is processed only on a cache
                                // miss, and its key was computed from the unpatched content.
                                if(colorHashes == null) {
                                    x = this.ProcessPage(x, null);
                                }

                                return x;
                            }

                            // Pages outside the CI Generic path are processed directly, with no
                            // cache lookup.
                            return this.ProcessPage(x, colorHashes);
                        }).ToArray();
                    } catch(Exception ex) {
                        Log.LogErrorFromException(ex);
                        return false;
                    }

                    // Runs after all pages. On CI builds the model file is not written.
                    this.xamlProcessor.ProcessUnresolvedKeys();
                    if(!cruise)
                        this.SaveTemplatesModelToFile();
                }
            } catch(AmbiguousMatchFoundException ex) {
                Log.LogError(ex.Message);
                foreach(var s in ex.Data.Values) {
                    Log.LogError(s.ToString());
                }
                return false;
            } catch(Exception e) {
                // Get more details instead of TargetInvocationException
                Log.LogErrorFromException(e.InnerException != null ? e.InnerException : e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only pages flagged for processing change: their content metadata is replaced by the
        /// processed XAML. A processing error is logged against the page and leaves its content
        /// unchanged, and the item is still returned.
        /// </summary>
        private ITaskItem ProcessPage(ITaskItem pageMarkup, string[] colorHashes) {
            var shouldProcess = pageMarkup.GetMetadata(CreateInMemoryThemeCloneTask.MetadataShouldProcess) == "true";
            if(shouldProcess) {
                string xaml = pageMarkup.GetMetadata(CreateInMemoryThemeCloneTask.MetadataContentName);
                var xamlBuilder = new StringBuilder(xaml.Length);
                try {
                    this.xamlProcessor.Process(new StringReader(xaml), new StringWriter(xamlBuilder), pageMarkup.ItemSpec, colorHashes);
                    pageMarkup.SetMetadata(CreateInMemoryThemeCloneTask.MetadataContentName, xamlBuilder.ToString());
                } catch(Exception ex) {
                    Log.LogErrorFromException(ex.InnerException != null ? ex.InnerException : ex, false, false, pageMarkup.ItemSpec);
                }
            }
            return pageMarkup;
        }

        void SaveTemplatesModelToFile() {
            // Writes nothing when no XAML file info was gathered, so any earlier model file stays
            // in place.
            if(this.xamlProcessor.ThemeInfo.XamlFilesInfo.Count == 0)
                return;
            var modelPath = FilesHelper.GetFullFileName(BinarySerializationHelper.BinaryFileRelativePath);
            FilesHelper.PrepareOutputDir(modelPath, null);
            FilesHelper.ResetReadOnly(modelPath);
            BinarySerializationHelper.SerializeToFile(this.xamlProcessor.ThemeInfo, modelPath);
        }
    }
}
