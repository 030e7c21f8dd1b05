/*
 * Silverlight variant of ThemeCloner that overrides its hooks. Target project and solution names
 * get a ".SL" suffix, and the source folder's Silverlight XAML processing targets file is copied
 * in place of the ThemeEditor import. The pre-build event is renamed instead of cleared, the
 * post-build event is kept, None items are cloned too, and plain XAML resources are rewritten
 * rather than copied.
 */
using System;
using System.IO;
using System.Linq;

namespace DevExpress.Xpf.ThemeDesigner.FastThemeProcessor {
    public class ThemeClonerSL : ThemeCloner {
        private const string XamlResourceProcessingTargetsFile = "DevExpress.Build.XamlResourceProcessing.SL.targets";
        public ThemeClonerSL(string sourceCsProjPath) : base(sourceCsProjPath) { }

        protected override void SetPaths(string fullName) {
            TargetCsProjPath = Path.Combine(TargetThemeDir, string.Format("{0}.SL.csproj", fullName));
            TargetSlnPath = Path.Combine(TargetThemeDir, string.Format("{0}.SL.sln", fullName));
        }
        /// <summary>
        /// The read-only flag on the target is reset before the copy so an existing read-only file
        /// can be overwritten. It is reset again afterwards because File.Copy carries the source
        /// attributes over. If the source file is missing, nothing is copied.
        /// </summary>
        protected override void AddTargetsFile() {
            var sourceTargetsFile = Path.Combine(SourceThemeDir, XamlResourceProcessingTargetsFile);
            var targetTargetsFile = Path.Combine(TargetThemeDir, XamlResourceProcessingTargetsFile);
            FileHelper.ResetReadOnly(targetTargetsFile);
            if(File.Exists(sourceTargetsFile)) {
                File.Copy(sourceTargetsFile, targetTargetsFile, true);
                FileHelper.ResetReadOnly(targetTargetsFile);
            }
        }
        protected override void UpdatePreBuildEvent() {
            var preBuildEvent = SourceCsProj.PreBuildEvent;
            if(preBuildEvent != null && !string.IsNullOrEmpty(preBuildEvent.Value))
                preBuildEvent.Value = ReplaceThemeName(preBuildEvent.Value);
        }
        /// <summary>
        /// Empty override keeps the source post-build event unchanged, unlike the base version,
        /// which clears it.
        /// </summary>
        protected override void UpdatePostBuildEvent() {
        }
        protected override void ProcessSourceFiles() {
            base.ProcessSourceFiles();
            ProcessFiles(SourceCsProj.NoneFiles, ProcessNoneFile);
        }
        /// <summary>
        /// An existing target file is left alone. New files only get the theme name replaced, with
        /// no GUID or key-file edits.
        /// </summary>
        private void ProcessNoneFile(string sourceFile, string targetFile) {
            if(File.Exists(targetFile))
                return;
            var text = FileHelper.ReadTextFile(sourceFile);
            text = ReplaceThemeName(text);
            FileHelper.WriteTextFile(targetFile, text);
        }
        /// <summary>
        /// The file name is lowercased first. "Generic.xaml" is rewritten as XAML, while
        /// "Generic.SL.xaml" or "Brush.png" is copied byte for byte by the base version.
        /// </summary>
        protected override void ProcessResourceFile(string sourceFile, string targetFile) {
            var fileName = Path.GetFileName(sourceFile).ToLower();
            if(!fileName.Contains(".sl") && Path.GetExtension(fileName) == ".xaml") {
                ProcessXamlFile(sourceFile, targetFile);
            } else {
                base.ProcessResourceFile(sourceFile, targetFile);
            }
        }

        /// <summary>
        /// A target theme "MyTheme" gives "MyTheme.SL".
        /// </summary>
        protected override string GetSlnReplaceString() {
            return string.Format("{0}.SL", base.GetSlnReplaceString());
        }
    }
}
