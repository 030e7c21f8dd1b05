/*
 * MSBuild task that runs each page's source XAML file through one XamlProcessor, writing the
 * result to an internal file path, and reports the BAML paths those results compile to. An
 * optional colors.idx in the project directory supplies lines that are passed to the processor for
 * every page. After all pages, the processor resolves keys left unresolved, and its ThemeInfo is
 * serialized to the templates binary file when it holds any file info. Every page gets a BAML
 * item, but only pages whose XAML counts as changed appear in OutputPageMarkup.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

using DevExpress.Build.XamlResourceProcessing.Helpers;
using DevExpress.Build.XamlResourceProcessing.XamlProcessors;

namespace DevExpress.Build.XamlResourceProcessing {
    public class XamlPatcherTask : Task {
        /// <summary>
        /// One instance serves every page, and its ThemeInfo is read only after all pages are done.
        /// </summary>
        XamlProcessor xamlProcessor = new XamlProcessor();
        ITaskItem[] _pagemarkupFiles;
        ITaskItem[] _outputPageMarkup;
        ITaskItem[] _fullBamlsList;
        String _outputDir;
        String _assemblyName;
        public ITaskItem[] PageMarkup {
            get { return _pagemarkupFiles; }
            set { _pagemarkupFiles = value; }
        }
        [Output]
        public ITaskItem[] OutputPageMarkup {
            get { return _outputPageMarkup; }
            set { _outputPageMarkup = value; }
        }
        [Output]
        public ITaskItem[] FullBamlsList {
            get { return _fullBamlsList; }
            set { _fullBamlsList = value; }
        }
        [Required]
        public String OutputPath {
            get { return _outputDir; }
            set { _outputDir = value; }
        }
        [Required]
        public String AssemblyName {
            get { return _assemblyName; }
            set { _assemblyName = value; }
        }

        public override bool Execute() {
            ArrayList bamlsList = new ArrayList();
            ArrayList outputXamlPages = new ArrayList();
            var colorIndex = Path.Combine(FilesHelper.GetProjectDirectory(), "colors.idx");
            // A missing index gives null, which is passed to the processor for each page.
            var colorHashes = File.Exists(colorIndex) ? File.ReadAllLines(colorIndex) : null;
            foreach (var ti in PageMarkup) {
                // The BAML entry is added whether or not the page is later left out of
                // OutputPageMarkup.
                AddBamlItem(bamlsList, ti);
                AddXamlItem(outputXamlPages, ti, colorHashes);
            }

            // Must run after every page is processed and before the model is saved.
            this.xamlProcessor.ProcessUnresolvedKeys();

            SaveTemplatesModelToFile();
            FullBamlsList = (ITaskItem[])bamlsList.ToArray(typeof(ITaskItem));
            OutputPageMarkup = (ITaskItem[])outputXamlPages.ToArray(typeof(ITaskItem));
            return true;
        }

        void AddBamlItem(ArrayList bamlsList, ITaskItem ti) {
            string resultFile = FilesHelper.GetResultFilePath(ti);
            string bamlFile = FilesHelper.GetCorrespondingBamlFilePath(resultFile, OutputPath);
            bamlsList.Add(TasksHelper.CreateTaskItem(bamlFile));
        }

        bool IsXamlNotChanged(ITaskItem ti) {
            string sourceFile = FilesHelper.GetSourceFilePath(ti);
            return FilesHelper.IsXamlFileNotChanged(sourceFile, OutputPath);
        }
        
        void AddXamlItem(ArrayList outputXamlPages, ITaskItem ti, string[] colorHashes) {
            string sourceFile = FilesHelper.GetSourceFilePath(ti);
            string resultFile = FilesHelper.GetInternalFilePathByFilePath(sourceFile);

            FilesHelper.ResetReadOnly(resultFile);
            this.xamlProcessor.Process(sourceFile, resultFile, colorHashes);
            // The processor runs even for unchanged pages. The check only decides whether the page
            // is passed on.
            if (IsXamlNotChanged(ti))
                return;

            outputXamlPages.Add(TasksHelper.InitTaskItem(ti, resultFile));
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
