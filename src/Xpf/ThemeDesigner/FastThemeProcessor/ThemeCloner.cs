/*
 * Clones a theme project. The source .csproj is loaded once, and the source theme name is taken
 * from its file name. The in-memory project is then rewritten (new GUID, renamed namespace and
 * assembly, cleared build events, source-control settings removed). Each listed file is written to
 * a renamed target path, and the project and a solution generated from an embedded template are
 * saved. Clone builds a full copy in a new folder. CreateLocalCopyWPF makes a
 * "<theme>.ThemeEditor" project beside the source. Both set the target name and folder first,
 * because renaming and path mapping read them. All edits go into the single SourceCsProj instance,
 * so a second call on the same object starts from already edited XML. Virtual hooks let subclasses
 * change paths, build events, the targets file and resource handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Linq;

namespace DevExpress.Xpf.ThemeDesigner.FastThemeProcessor {
    public class ThemeCloner {
        private const string ThemeEditorTargetsFile = @"Targets\ThemeEditor.targets";
        private const string XamlResourceProcessingTargetsFile = "DevExpress.Build.XamlResourceProcessing.targets";
        private readonly CsProj sourceCsProj;
        private readonly string sourceThemeName;
        private readonly string sourceThemeDir;
        /// <summary>
        /// Matches whole words only, case-insensitively. With source "Office2016",
        /// "Themes.Office2016" matches, but "Office2016White" does not, because there is no word
        /// boundary before "W".
        /// </summary>
        private readonly Regex sourceThemeNameRegex;
        private readonly Regex removeThemeNameRegex;
        /// <summary>
        /// Matches a double-quoted string ending in DevExpress.Key\StrongKey.snk, for example a
        /// key-file attribute argument. It is replaced by an empty quoted string.
        /// </summary>
        private readonly Regex assemblyKeyFileRegex = new Regex("\".*DevExpress.Key\\\\StrongKey.snk\"", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches Guid("...") with non-empty content, case-insensitively.
        /// </summary>
        private readonly Regex assemblyGuidRegex = new Regex(@"Guid\(""[^""]+""\)", RegexOptions.IgnoreCase);

        public ThemeCloner(string sourceCsProjPath) {
            sourceCsProj = new CsProj(sourceCsProjPath);
            sourceThemeName = GetThemeNameFromPath(sourceCsProj.Path);
            sourceThemeDir = Path.GetDirectoryName(sourceCsProj.Path);
            sourceThemeNameRegex = new Regex(string.Format(@"\b{0}\b", SourceThemeName), RegexOptions.IgnoreCase);
            removeThemeNameRegex = ThemeProcessor.CreateRemoveThemeNameRegex(SourceThemeName);
        }

        public CsProj SourceCsProj { get { return sourceCsProj; } }
        public string SourceThemeName { get { return sourceThemeName; } }
        public string SourceThemeDir { get { return sourceThemeDir; } }
        public string TargetThemeName { get; private set; }
        public string TargetThemeDir { get; private set; }
        public string TargetCsProjPath { get; protected set; }
        public string TargetSlnPath { get; protected set; }
        public string Guid { get; private set; }
        private bool RemoveAssemblyKeyFile { get; set; }
        private string AssemblyGuid { get; set; }

        /// <summary>
        /// The flags are stored before processing because ProcessTextFile reads them. The target
        /// must be set before the project is processed.
        /// </summary>
        public void Clone(string targetThemeDir, string targetThemeName, bool updateOutputPath, bool removeAssemblyKeyFile, string assemblyGuid) {
            RemoveAssemblyKeyFile = removeAssemblyKeyFile;
            AssemblyGuid = assemblyGuid;
            SetCloneTarget(targetThemeDir, targetThemeName);
            ProcessSourceCsProj(updateOutputPath);
            SaveTargetSln(false);
        }

        /// <summary>
        /// If the project already imports Targets\ThemeEditor.targets, only that file is rewritten
        /// and false is returned; no project or solution is saved. Otherwise the result is saved
        /// beside the source, with RootNamespace, AssemblyName and project files left unchanged.
        /// </summary>
        public bool CreateLocalCopyWPF() {
            SetLocalCopyTarget();
            if(ThemeEditorTargetsTagExists()) {
                CopyThemeEditorTargetsFile();
                return false;
            }
            UpdateGuid();
            UpdatePreBuildEvent();
            UpdatePostBuildEvent();

            RemoveScc();
            AddTargetsFile();
            SaveTargetCsProj();
            SaveTargetSln(false);
            return true;
        }
        private string GetThemeNameFromPath(string csProjPath) {
            var name = Path.GetFileNameWithoutExtension(csProjPath);
            return FilePathHelper.GetThemeNameFromFileName(name);
        }
        protected string ReplaceThemeName(string input) {
            // TargetThemeName must already be set by SetCloneTarget or SetLocalCopyTarget.
            return sourceThemeNameRegex.Replace(input, TargetThemeName);
        }
        private string ReplaceAssemblyKeyFile(string input) {
            return assemblyKeyFileRegex.Replace(input, "\"\"");
        }
        private string ReplaceAssemblyGuid(string input) {
            // With AssemblyGuid "1234", Guid("old") becomes Guid("1234"). A match written "GUID("
            // is also normalised to "Guid(".
            return assemblyGuidRegex.Replace(input, string.Format(@"Guid(""{0}"")", AssemblyGuid));
        }
        /// <summary>
        /// Directory "C:\Out" and name "MyTheme" give the folder
        /// "C:\Out\DevExpress.Xpf.Themes.MyTheme" and the project
        /// "DevExpress.Xpf.Themes.MyTheme.csproj" inside it.
        /// </summary>
        private void SetCloneTarget(string targetThemeDir, string targetThemeName) {
            TargetThemeName = targetThemeName;
            var fullName = GetFullTargetThemeName(TargetThemeName);
            TargetThemeDir = Path.Combine(targetThemeDir, fullName);
            SetPaths(fullName);
        }
        private void SetLocalCopyTarget() {
            // Source "Office2016" gives "Office2016.ThemeEditor", kept in the source folder.
            TargetThemeName = string.Format("{0}.ThemeEditor", SourceThemeName);
            TargetThemeDir = SourceThemeDir;
            var fullName = GetFullTargetThemeName(TargetThemeName);
            SetPaths(fullName);
        }
        private string GetFullTargetThemeName(string name) {
            return string.Format("DevExpress.Xpf.Themes.{0}", name);
        }
        protected virtual void SetPaths(string fullName) {
            TargetCsProjPath = Path.Combine(TargetThemeDir, string.Format("{0}.csproj", fullName));
            TargetSlnPath = Path.Combine(TargetThemeDir, string.Format("{0}.sln", fullName));
        }
        /// <summary>
        /// Project-level values are edited first. ProcessProjectFiles then writes each file and
        /// rewrites its Include. Saving comes last so every Include change reaches the target
        /// .csproj.
        /// </summary>
        private void ProcessSourceCsProj(bool updateOutputPath) {
            UpdateGuid();
            UpdateRootNamespace();
            UpdateAssemblyName();
            if(updateOutputPath)
                UpdateOutputPath();
             
            UpdatePreBuildEvent();
            UpdatePostBuildEvent();

            RemoveScc();
            ProcessProjectFiles();

            SaveTargetCsProj();
        }
        private void UpdateGuid() {
            // The new value is kept in Guid because SaveTargetSln passes it to the solution
            // template, so project and solution share it.
            Guid = FileHelper.GetProjectGuid();
            SourceCsProj.ProjectGuid.Value = Guid;
        }
        private void UpdateRootNamespace() {
            if(!string.IsNullOrEmpty(SourceCsProj.RootNamespace.Value))
                SourceCsProj.RootNamespace.Value = ReplaceThemeName(SourceCsProj.RootNamespace.Value);
        }
        private void UpdateAssemblyName() {
            if(!string.IsNullOrEmpty(SourceCsProj.AssemblyName.Value))
                SourceCsProj.AssemblyName.Value = ReplaceThemeName(SourceCsProj.AssemblyName.Value);
        }
        private void UpdateOutputPath() {
            // Sets every OutputPath element to "Bin", relative to the target project.
            SourceCsProj.OutputPath = @"Bin";
        }
        /// <summary>
        /// Base versions clear non-empty build events. Absent or empty events are left as they are.
        /// </summary>
        protected virtual void UpdatePreBuildEvent() {
            if(SourceCsProj.PreBuildEvent != null && !string.IsNullOrEmpty(SourceCsProj.PreBuildEvent.Value))
                SourceCsProj.PreBuildEvent.Value = string.Empty;
        }
        protected virtual void UpdatePostBuildEvent() {
            if(SourceCsProj.PostBuildEvent != null && !string.IsNullOrEmpty(SourceCsProj.PostBuildEvent.Value))
                SourceCsProj.PostBuildEvent.Value = string.Empty;
        }
        private void RemoveScc() {
            // Removes the four source-control elements so the saved project carries no
            // source-control settings.
            SourceCsProj.RemoveElement(SourceCsProj.SccProjectName);
            SourceCsProj.RemoveElement(SourceCsProj.SccLocalPath);
            SourceCsProj.RemoveElement(SourceCsProj.SccAuxPath);
            SourceCsProj.RemoveElement(SourceCsProj.SccProvider);
        }
        protected void ProcessProjectFiles() {
            // Order is source, resource, then content. Content items use the same handler as
            // source items.
            ProcessSourceFiles();
            ProcessResourceFiles();
            ProcessContentFiles();
        }
        protected virtual void ProcessContentFiles() {
            ProcessFiles(SourceCsProj.ContentFiles, ProcessSourceFile);
        }
        protected virtual void ProcessSourceFiles() {
            ProcessFiles(SourceCsProj.SourceFiles, ProcessSourceFile);
        }
        protected void ProcessResourceFiles() {
            ProcessFiles(SourceCsProj.ResourceFiles, ProcessResourceFile);
        }
        protected void ProcessFiles(IEnumerable<XAttribute> files, Action<string, string> action) {
            foreach(var file in files) {
                ProcessFile(file, action);
            }
        }
        protected void ProcessFile(XAttribute file, Action<string, string> action) {
            // The source path is resolved under SourceThemeDir. The source theme name is replaced
            // case-insensitively anywhere in the relative path, with no word boundary (unlike
            // ReplaceThemeName). For example, "Office2016\Brushes.xaml" becomes
            // "MyTheme\Brushes.xaml". The target folder is created before the action writes the
            // file, and the Include is rewritten afterwards so the saved project points at the
            // renamed file.
            var path = file.Value;

            var sourceFile = Path.Combine(SourceThemeDir, path);

            var targetPath = Regex.Replace(path, SourceThemeName, TargetThemeName, RegexOptions.IgnoreCase);
            var targetFile = Path.Combine(TargetThemeDir, targetPath);
            FileHelper.EnsureTargetDirExists(targetFile);

            action(sourceFile, targetFile);

            file.Value = targetPath;
        }
        private void ProcessSourceFile(string sourceFile, string targetFile) {
            // The extension is lowercased, so ".XAML" also goes through XAML rewriting.
            var extension = Path.GetExtension(sourceFile).ToLower();
            if(extension == ".xaml")
                ProcessXamlFile(sourceFile, targetFile);
            else
                ProcessTextFile(sourceFile, targetFile);
        }
        protected virtual void ProcessResourceFile(string sourceFile, string targetFile) {
            // Resources are copied verbatim with overwrite. The read-only flag is cleared so later
            // runs can overwrite them.
            File.Copy(sourceFile, targetFile, true);
            FileHelper.ResetReadOnly(targetFile);
        }
        protected void ProcessXamlFile(string sourceFile, string targetFile) {
            // Theme names are replaced in resource dictionary sources, comments and selected
            // attributes. Element text keyed with "ThemeName=" then has the remove pattern
            // applied, and the result is saved to the target.
            var xaml = new Xaml(sourceFile);
            UpdateResourceDictionarySources(xaml);
            UpdateResourceDictionaryExSources(xaml);
            UpdateProductResourceDictionarySources(xaml);
            UpdateComments(xaml);
            UpdateAttributes(xaml);
            UpdateThemeNameStrings(xaml);
            SaveTargetXaml(xaml, targetFile);
        }

        private void UpdateResourceDictionarySources(Xaml xaml) {
            foreach(var attribute in xaml.ResourceDictionarySources) {
                if(!string.IsNullOrEmpty(attribute.Value)) {
                    attribute.Value = ReplaceThemeName(attribute.Value);
                }
            }
        }
        private void UpdateResourceDictionaryExSources(Xaml xaml) {
            foreach(var attribute in xaml.ResourceDictionaryExSources) {
                if(!string.IsNullOrEmpty(attribute.Value)) {
                    attribute.Value = ReplaceThemeName(attribute.Value);
                }
            }
        }
        private void UpdateProductResourceDictionarySources(Xaml xaml) {
            foreach(var attribute in xaml.ProductResourceDictionarySources) {
                if(!string.IsNullOrEmpty(attribute.Value)) {
                    attribute.Value = ReplaceThemeName(attribute.Value);
                }
            }
        }
        private void UpdateComments(Xaml xaml) {
            foreach(var comment in xaml.Comments) {
                if(!string.IsNullOrEmpty(comment.Value)) {
                    comment.Value = ReplaceThemeName(comment.Value);
                }
            }
        }
        private void UpdateAttributes(Xaml xaml) {
            foreach(var attribute in xaml.Attributes) {
                if(ValidateAttribute(attribute)) {
                    attribute.Value = ReplaceThemeName(attribute.Value);
                }
            }
        }
        private bool ValidateAttribute(XAttribute attribute) {
            // Accepts a non-empty attribute only if its value contains "ThemeName=", its local
            // name is BasedOn or Key (so x:Key qualifies), or its name contains "ThemeName". Other
            // attributes are left unchanged even if they mention the theme.
            return !string.IsNullOrEmpty(attribute.Value) && (attribute.Value.Contains("ThemeName=") || attribute.Name.LocalName == "BasedOn" || attribute.Name.LocalName == "Key" || attribute.Name.LocalName.Contains("ThemeName"));
        }
        private void UpdateThemeNameStrings(Xaml xaml) {
            XNamespace xamlNamespace = ThemeProcessor.xNamespace;
            XName xKey = xamlNamespace + "Key";
            // Selects elements with non-empty text whose x:Key contains "ThemeName=". Assigning
            // Value replaces each element's content with the cleaned text.
            var elements = xaml.Elements.Where(e => !string.IsNullOrEmpty(e.Value) && e.Attribute(xKey) != null && e.Attribute(xKey).Value.Contains("ThemeName="));
            foreach(var element in elements) {
                element.Value = RemoveThemeName(element.Value);
            }
        }
        private string RemoveThemeName(string xaml) {
            return removeThemeNameRegex.Replace(xaml, "");
        }
        private void SaveTargetXaml(Xaml xaml, string targetFile) {
            xaml.Save(targetFile);
        }
        private void ProcessTextFile(string sourceFile, string targetFile) {
            var text = FileHelper.ReadTextFile(sourceFile);
            text = ReplaceThemeName(text);
            // The theme name is always replaced. Guid(...) is replaced only when a GUID was
            // supplied, and the key-file reference is blanked only when requested.
            if(!string.IsNullOrEmpty(AssemblyGuid)) {
                text = ReplaceAssemblyGuid(text);
            }
            if(RemoveAssemblyKeyFile) {
                text = ReplaceAssemblyKeyFile(text);
            }
            FileHelper.WriteTextFile(targetFile, text);
        }
        /// <summary>
        /// Writes Targets\ThemeEditor.targets from embedded resources and makes sure the project
        /// imports it.
        /// </summary>
        protected virtual void AddTargetsFile() {
            CopyThemeEditorTargetsFile();
            AddThemeEditorTargetsImportTag();
        }
        void RemoveXamlBorderPatcherTargetsImportTag() {
            // Removes the first direct-child Import that has any attribute exactly equal to the
            // bare processing-targets file name. The comparison is case-sensitive.
            var node = SourceCsProj.Project.Elements().FirstOrDefault(elem =>
                elem.Name.LocalName == "Import" &&
                elem.Attributes().Any(attr => string.Equals(attr.Value, XamlResourceProcessingTargetsFile)));
            if(node != null)
                node.Remove();
        }
        private void CopyThemeEditorTargetsFile() {
            var targetPath = Path.Combine(TargetThemeDir, ThemeEditorTargetsFile);

            var targetsContent = FileHelper.ReadTextFileFromResources("ThemeEditor.targets");
            // The read-only flag is cleared and the folder created before writing, so an existing
            // file is always overwritten.
            FileHelper.ResetReadOnly(targetPath);
            FileHelper.EnsureTargetDirExists(targetPath);
            FileHelper.WriteTextFile(targetPath, targetsContent);
        }
        private void AddThemeEditorTargetsImportTag() {
            if(ThemeEditorTargetsTagExists()) {
                return;
            }
            // The Import is built in the Project element's namespace so it matches the MSBuild
            // elements around it. It is placed after the last existing Import, or appended to
            // Project when there is none.
            var xmlns = SourceCsProj.Project.Name.Namespace;
            var import = xmlns + "Import";
            var newImportTag = new XElement(import, new XAttribute("Project", ThemeEditorTargetsFile));
            var lastImportTag = SourceCsProj.Project.Elements(import).LastOrDefault();
            if(lastImportTag != null) {
                lastImportTag.AddAfterSelf(newImportTag);
            } else {
                SourceCsProj.Project.Add(newImportTag);
            }
        }
        private bool ThemeEditorTargetsTagExists() {
            var xmlns = SourceCsProj.Project.Name.Namespace;
            var import = xmlns + "Import";
            // Only direct-child Import elements are checked. The Project path is compared
            // case-insensitively.
            return SourceCsProj.Project.Elements(import).SelectMany(e => e.Attributes("Project")).Select(e => e.Value).Any(e => string.Compare(e, ThemeEditorTargetsFile, StringComparison.OrdinalIgnoreCase) == 0);
        }

        private void SaveTargetCsProj() {
            SourceCsProj.Save(TargetCsProjPath);
        }
        private void SaveTargetSln(bool shortPaths) {
            // Reads Guid, so UpdateGuid must have run before this call.
            FileHelper.CreateSln(FileHelper.ReadTextFileFromResources("Template.sln"), TargetSlnPath, GetSlnReplaceString(), Guid, shortPaths);
        }
        protected virtual string GetSlnReplaceString() {
            // ThemeClonerSL appends ".SL" to this value.
            return TargetThemeName;
        }
    }
}
