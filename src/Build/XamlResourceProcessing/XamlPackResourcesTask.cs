/*
 * MSBuild task that redirects the resource items it can handle to a transformed XAML copy under
 * the project's temp folder, keeping the original item spec in Link metadata. CanProcess filters
 * each resource first. Accepted XAML files go through XamlTransformerHelper into a directory that
 * mirrors the item's relative directory. An item is redirected only if a .xaml file with its name
 * exists there; all other items pass through untouched, in input order.
 */
using System;
using System.Collections;
using System.Linq;
using System.ComponentModel.Design;
using System.Runtime.Serialization.Formatters.Binary;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

using DevExpress.Xpf.XAMLTransforming;
using System.IO;

namespace DevExpress.Build.XamlResourceProcessing {
    public class XamlPackResourcesTask : Task {
        ITaskItem[] _inputResources;
        ITaskItem[] _inputPages;
        ITaskItem[] _outputResources;

        public ITaskItem[] InputResources {
            get { return _inputResources; }
            set { _inputResources = value; }
        }
        public ITaskItem[] InputPages {
            get { return _inputPages; }
            set { _inputPages = value; }
        }
        public string TempPath { get; set; }
        [Required]
        public string MSBuildProjectDirectory { get; set; }
        [Output]
        public ITaskItem[] OutputResources {
            get { return _outputResources; }
            set { _outputResources = value; }
        }

        public override bool Execute() {
            // Plain concatenation, so TempPath is relative to the project directory and must end
            // with a separator. Example: project C:\P, TempPath Temp\ and RelativeDir Themes\ give
            // the output directory C:\P\Temp\Themes\.
            string normalizedTempPath = MSBuildProjectDirectory + "\\" + TempPath;
            ArrayList resources = new ArrayList();
            bool isGenericTheme = false;
            foreach(ITaskItem ti in InputResources) {
                if(!CanProcess(ti) || isGenericTheme) {
                    resources.Add(ti);
                    continue;
                }

                // Get ti paths
                string tiFilename = ti.GetMetadata("Filename");
                var tiRelativeDir = ti.GetMetadata("RelativeDir");
                string tiSource = ti.GetMetadata("FullPath");
                string outputDir = normalizedTempPath + tiRelativeDir;
                System.IO.Directory.CreateDirectory(outputDir);

                // Recalc new URLs
                string zipFileName = tiFilename + ".zip";
                string outputFilePath = outputDir + zipFileName;
                // Only sources ending in xaml are transformed. For any other source, the check
                // below looks for a .xaml file of the same name already in the output directory.
                if(tiSource.EndsWith("xaml"))
                    tiSource = TransformFile(tiSource, outputDir);

                // A transformed Foo.xaml is found here as outputDir plus Foo.xaml. If no such file
                // exists, the item is kept as it was.
                string zipSource = outputDir + tiFilename + ".xaml";
                if(! File.Exists(zipSource)) {
                    resources.Add(ti);
                    continue;
                }
                // Wpf BUG fix
                // Setup Link metadata and ItemSpec to donwload original resources
                ti.SetMetadata("Link", ti.ItemSpec);
                ti.ItemSpec = zipSource;

                resources.Add(ti);
            }
            OutputResources = (ITaskItem[])resources.ToArray(typeof(ITaskItem));
            return true;
        }

        /// <summary>
        /// Accepts every item when InputPages is null, before any other check, so images also pass
        /// then. Otherwise it rejects null items, specs ending in .png, .jpg or .jpeg
        /// (case-sensitive match), and any item whose spec exactly equals a page's spec.
        /// </summary>
        protected bool CanProcess(ITaskItem ti) {
            if(InputPages == null)
                return true;
            if(ti == null)
                return false;

            // Skip some types
            if(ti.ItemSpec.EndsWith(".png"))
                return false;
            if(ti.ItemSpec.EndsWith(".jpg"))
                return false;
            if(ti.ItemSpec.EndsWith(".jpeg"))
                return false;
            foreach(ITaskItem page in InputPages) {
                if((ti != null) && (page != null) && (ti.ItemSpec == page.ItemSpec))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the transformed copy under the same file name in outputDir, replacing any
        /// existing file, and returns that path. outputDir must end with a separator because the
        /// name is appended directly.
        /// </summary>
        protected string TransformFile(string filePath, string outputDir) {
            string fileName = System.IO.Path.GetFileName(filePath);
            string resultPath = outputDir + fileName;
            using(FileStream input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 0x14000))
            using(FileStream output = new FileStream(resultPath, FileMode.Create, FileAccess.Write, FileShare.Read, 0x14000)) {
                XamlTransformerHelper.Transform(input, output);
            }
            return resultPath;
        }
    }
}
