/*
 * Clones a theme's MSBuild project into a new theme project, or makes a ".ThemeEditor" copy of it
 * in its own folder. The source csproj is loaded once, and its XML is edited in place: the project
 * GUID, names, build events and source-control elements change. Each item path is then rewritten
 * to the path of the file written into the target folder, and the result is saved as the target
 * csproj next to a generated sln. SetCloneTarget or SetLocalCopyTarget must run first, because
 * theme-name replacement, target paths and file writes all read TargetThemeName and
 * TargetThemeDir. The sln is written last, since it needs the Guid that UpdateGuid produces.
 */
namespace DevExpress.Xpf.ThemeDesigner {
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Linq;
   using System.Reflection;
   using System.Text.RegularExpressions;
   using System.Xml.Linq;
   using DevExpress.ThemeDesigner.Themes;
   using DevExpress.Xpf.ThemeDesigner.FastThemeProcessor;

   /// <summary>
   /// Holds per-run state in properties, so one instance handles one source project, and each Clone
   /// or CreateLocalCopyWPF call overwrites the target settings of the previous call.
   /// </summary>
   public class ThemeProcessorThemeCloner {
      /// <summary>
      /// Relative to the target folder. The same string is both the copy destination and the
      /// Project value of the Import tag, and ThemeEditorTargetsTagExists compares against it.
      /// </summary>
      const string ThemeEditorTargetsFile = "Targets\\ThemeEditor.targets";

      const string XamlResourceProcessingTargetsFile = "DevExpress.Build.XamlResourceProcessing.targets";

      private readonly CsProj sourceCsProj;
      private readonly string sourceThemeName;
      private readonly string sourceThemeDir;
      /// <summary>
      /// Built in the constructor as a whole-word, case-insensitive pattern of the source theme
      /// name. With source "Alpha", "DevExpress.Xpf.Themes.Alpha" matches because the dot is a word
      /// boundary, but "AlphaDark" does not.
      /// </summary>
      private readonly Regex sourceThemeNameRegex;
      /// <summary>
      /// Because '.' does not match a newline, this consumes the whole line that mentions the key
      /// file path, so a replacement with empty text leaves an empty line.
      /// </summary>
      private readonly Regex assemblyKeyFileRegex = new Regex(@".*DevExpress.Key\\StrongKey.snk.*", RegexOptions.IgnoreCase);
      /// <summary>
      /// Matches a Guid("...") attribute argument, so ReplaceAssemblyGuid can swap in AssemblyGuid.
      /// </summary>
      private readonly Regex assemblyGuidRegex = new Regex(@"Guid\(""[^""]+""\)", RegexOptions.IgnoreCase);

      /// <summary>
      /// sourceCsProj must be built first, because the theme name and folder come from its Path,
      /// and the name regex reads SourceThemeName, which is assigned on the line before it.
      /// </summary>
      public ThemeProcessorThemeCloner(string sourceCsProjPath) {
         SourceCsProjPath = sourceCsProjPath;
         sourceCsProj = new CsProj(sourceCsProjPath);
         sourceThemeName = GetThemeNameFromPath(sourceCsProj.Path);
         sourceThemeDir = Path.GetDirectoryName(sourceCsProj.Path);
         sourceThemeNameRegex = new Regex(string.Format(@"\b{0}\b", SourceThemeName),
             RegexOptions.IgnoreCase);
      }
      public CsProj SourceCsProj { get { return sourceCsProj; } }
      public string SourceThemeName { get { return sourceThemeName; } }
      public string SourceThemeDir { get { return sourceThemeDir; } }

      public string SourceCsProjPath { get; private set; }

      public string TargetThemeName { get; private set; }
      public string TargetThemeDir { get; private set; }
      public string TargetCsProjPath { get; protected set; }
      public string TargetSlnPath { get; protected set; }

      /// <summary>
      /// Set by UpdateGuid, written into the csproj ProjectGuid, and passed to FileHelper.CreateSln
      /// when the sln is saved.
      /// </summary>
      public string Guid { get; private set; }
      /// <summary>
      /// Set only by the string overload of Clone2. When it is null or empty, ProcessTextFile
      /// leaves Guid(...) text unchanged. It is never cleared, so a later color-scheme clone on the
      /// same instance still sees the value.
      /// </summary>
      private string AssemblyGuid { get; set; }

      public void Clone(
          string targetThemeDir, ColorScheme colorScheme,
          bool updateOutputPath, bool removeAssemblyKeyFile,
          bool removeBuildSteps = false, string clrxPath = null, bool shortPaths = false) {
         Clone2(targetThemeDir, colorScheme, updateOutputPath, removeAssemblyKeyFile, removeBuildSteps, clrxPath, shortPaths, false);
      }

      public void Clone(
          string targetThemeDir, string targetThemeName, bool updateOutputPath, bool removeAssemblyKeyFile,
          string assemblyGuid, bool removeBuildStep = false, bool shortPaths = false) {
         Clone2(targetThemeDir, targetThemeName, updateOutputPath, removeAssemblyKeyFile, assemblyGuid, removeBuildStep, shortPaths, false);
      }

      /// <summary>
      /// The new theme name is colorScheme.Theme, and the text being renamed is
      /// colorScheme.BaseTheme rather than the source project's own name.
      /// </summary>
      public void Clone2(
          string targetThemeDir, ColorScheme colorScheme,
          bool updateOutputPath, bool removeAssemblyKeyFile,
          bool removeBuildSteps = false, string clrxPath = null, bool shortPaths = false, bool removeCsIdGuid = false) {
         SetCloneTarget(targetThemeDir, colorScheme.Theme);
         ProcessSourceCsProj(updateOutputPath, removeAssemblyKeyFile, colorScheme.BaseTheme,
            colorScheme.Theme, ThemeProcessor.GetTemplatesFolder(colorScheme.Theme, colorScheme.TemplatesFolder), removeBuildSteps, colorScheme, clrxPath, removeCsIdGuid);
         SaveTargetSln(shortPaths);
      }

      /// <summary>
      /// AssemblyGuid is assigned before processing so ProcessTextFile can replace Guid attributes.
      /// The source theme name is renamed, with an empty templates folder and no color scheme or
      /// clrx file.
      /// </summary>
      public void Clone2(
          string targetThemeDir, string targetThemeName, bool updateOutputPath, bool removeAssemblyKeyFile,
          string assemblyGuid, bool removeBuildStep = false, bool shortPaths = false, bool removeCsIdGuid = false) {
         AssemblyGuid = assemblyGuid;
         SetCloneTarget(targetThemeDir, targetThemeName);
         ProcessSourceCsProj(updateOutputPath, removeAssemblyKeyFile, SourceThemeName, targetThemeName, "", removeBuildStep, null, null, removeCsIdGuid);
         SaveTargetSln(shortPaths);
      }

      /// <summary>
      /// Returns false without touching the csproj when it already imports the ThemeEditor targets,
      /// and only refreshes the targets file. Otherwise it saves a ".ThemeEditor" csproj and sln
      /// beside the source. The item files are not copied, because the target folder is the source
      /// folder. Passing true to SaveTargetCsProj clears the assembly key.
      /// </summary>
      public bool CreateLocalCopyWPF() {
         SetLocalCopyTarget();
         if(ThemeEditorTargetsTagExists()) {
            CopyThemeEditorTargetsFile();
            return false;
         }
         else {
            UpdateGuid();
            UpdatePreBuildEvent();
            UpdatePostBuildEvent();
            RemoveScc();
            AddTargetsFile();
            SaveTargetCsProj(true);
            SaveTargetSln(false);
            return true;
         }
      }

      string GetThemeNameFromPath(string csProjPath) {
         string fileName = Path.GetFileNameWithoutExtension(csProjPath);
         return FilePathHelper.GetThemeNameFromFileName(fileName);
      }

      /// <summary>
      /// TargetThemeName must already be set. With source "Alpha" and target "Beta",
      /// "DevExpress.Xpf.Themes.Alpha" becomes "DevExpress.Xpf.Themes.Beta".
      /// </summary>
      protected string ReplaceThemeName(string input) {
         return sourceThemeNameRegex.Replace(input, TargetThemeName);
      }

      string ReplaceAssemblyKeyFile(string input) {
         return assemblyKeyFileRegex.Replace(input, string.Empty);
      }

      string ReplaceAssemblyGuid(string input) {
         return assemblyGuidRegex.Replace(input, string.Format("Guid(\"{0}\")", AssemblyGuid));
      }

      /// <summary>
      /// TargetThemeDir is assigned before SetPaths, because SetPaths combines it with the full
      /// name.
      /// </summary>
      void SetCloneTarget(string targetThemeDir, string targetThemeName) {
         TargetThemeName = targetThemeName;
         var fullTargetThemeName = GetFullTargetThemeName(TargetThemeName);
         TargetThemeDir = targetThemeDir;
         SetPaths(fullTargetThemeName);
      }

      /// <summary>
      /// For source "Alpha", the target name is "Alpha.ThemeEditor". The csproj becomes
      /// "DevExpress.Xpf.Themes.Alpha.ThemeEditor.csproj" in the source folder.
      /// </summary>
      void SetLocalCopyTarget() {
         TargetThemeName = string.Format("{0}.ThemeEditor", SourceThemeName);
         TargetThemeDir = SourceThemeDir;
         var fullTargetThemeName = GetFullTargetThemeName(TargetThemeName);
         SetPaths(fullTargetThemeName);
      }

      string GetFullTargetThemeName(string name) {
         return string.Format("DevExpress.Xpf.Themes.{0}", name);
      }
      /// <summary>
      /// Virtual so derived classes can place the csproj and sln differently. By default both share
      /// the full theme name and differ only in extension.
      /// </summary>
      protected virtual void SetPaths(string fullName) {
         TargetCsProjPath = Path.Combine(TargetThemeDir, string.Format("{0}.csproj", fullName));
         TargetSlnPath = Path.Combine(TargetThemeDir, string.Format("{0}.sln", fullName));
      }

      /// <summary>
      /// In-memory csproj edits come first. File processing follows, and it both writes files and
      /// replaces each item's path. Template folders are then deleted from the target, after the
      /// XAML passes have written them and before the save, so the dropped items do not reach the
      /// saved csproj.
      /// </summary>
      void ProcessSourceCsProj(bool updateOutputPath, bool removeAssemblyKeyFile, string theme,
            string colorSchemeName, string templatesFolder, bool removeBuildSteps, ColorScheme colorSchemeInstance, string clrxPath, bool removeCsIdGuid) {
         UpdateGuid();
         UpdateRootNamespace();
         UpdateAssemblyName();
         if(updateOutputPath)
            UpdateOutputPath();
         if(removeBuildSteps) {
            UpdatePreBuildEvent();
            UpdatePostBuildEvent();
         }
         RemoveScc();
         ProcessProjectFiles(theme, colorSchemeName, ThemeProcessor.GetTemplatesFolder(colorSchemeName, templatesFolder), removeAssemblyKeyFile, colorSchemeInstance, removeCsIdGuid);
         if(clrxPath != null)
            SaveClrx(clrxPath);
         RemoveTemplatesFolder(ThemeProcessor.GetTemplatesFolder(colorSchemeName, templatesFolder));
         SaveTargetCsProj(removeAssemblyKeyFile);
      }

      /// <summary>
      /// GetDirectories with AllDirectories lists nested folders too, and deleting a parent
      /// recursively removes its children. The Exists check skips entries that are already gone.
      /// Items are matched on their already rewritten paths, and ToList is taken before removal so
      /// the XML query is not altered while it is being enumerated.
      /// </summary>
      void RemoveTemplatesFolder(string legacyTemplatesFolder) {
         var dirs = Directory.GetDirectories(TargetThemeDir, "*", SearchOption.AllDirectories).Where(x => ThemeProcessor.IsTemplatesFolder(x));
         dirs.ForEach(x => {
            if(Directory.Exists(x))
               Directory.Delete(x, true);
         });

         var templateFiles = SourceCsProj.SourceFiles.Where(x => !string.IsNullOrEmpty(x.Value) && !x.Value.Contains(legacyTemplatesFolder) && ThemeProcessor.ContainsTemplatesFolder(x.Value)).Select(x => x.Parent).ToList();
         foreach(var file in templateFiles)
            SourceCsProj.RemoveElement(file);
      }

      /// <summary>
      /// Any existing ColorScheme properties are replaced by a single one. The clrx file is also
      /// added as a Content item in a new ItemGroup at the end of the project. The elements use the
      /// property group's namespace so they match the MSBuild namespace, and the Include attribute
      /// is left unqualified.
      /// </summary>
      void SaveClrx(string clrxPath) {
         var customPropertyGroup = SourceCsProj.CustomPropertyGroup;
         XElement[] colorSchemes = customPropertyGroup.Elements().Where(element => element.Name.LocalName == "ColorScheme").ToArray();
         foreach(XElement colorScheme in colorSchemes)
            colorScheme.Remove();
         customPropertyGroup.Add(new XElement(XName.Get("ColorScheme", customPropertyGroup.Name.NamespaceName), clrxPath));
         var itemGroup = new XElement(XName.Get("ItemGroup", customPropertyGroup.Name.NamespaceName));
         var content = new XElement(XName.Get("Content", customPropertyGroup.Name.NamespaceName));
         content.SetAttributeValue(XName.Get("Include"), clrxPath);
         itemGroup.Add(content);
         SourceCsProj.Project.Add(itemGroup);
      }

      /// <summary>
      /// A new GUID is used for every clone or local copy, so the new project never shares the
      /// source project's identity.
      /// </summary>
      void UpdateGuid() {
         Guid = FileHelper.GetProjectGuid();
         SourceCsProj.ProjectGuid.Value = Guid;
      }

      void UpdateRootNamespace() {
         if(!string.IsNullOrEmpty(SourceCsProj.RootNamespace.Value))
            SourceCsProj.RootNamespace.Value = ReplaceThemeName(SourceCsProj.RootNamespace.Value);
      }

      void UpdateAssemblyName() {
         if(!string.IsNullOrEmpty(SourceCsProj.AssemblyName.Value))
            SourceCsProj.AssemblyName.Value = ReplaceThemeName(SourceCsProj.AssemblyName.Value);
      }

      void UpdateOutputPath() {
         SourceCsProj.OutputPath = "Bin";
      }

      /// <summary>
      /// Virtual and null-checked, because a project may lack the element. An empty value is left
      /// alone.
      /// </summary>
      protected virtual void UpdatePreBuildEvent() {
         if(SourceCsProj.PreBuildEvent != null && !string.IsNullOrEmpty(SourceCsProj.PreBuildEvent.Value))
            SourceCsProj.PreBuildEvent.Value = string.Empty;
      }

      protected virtual void UpdatePostBuildEvent() {
         if(SourceCsProj.PostBuildEvent != null && !string.IsNullOrEmpty(SourceCsProj.PostBuildEvent.Value))
            SourceCsProj.PostBuildEvent.Value = string.Empty;
      }

      /// <summary>
      /// Drops the source-control binding so the copy is not tied to the source project's SCC
      /// settings.
      /// </summary>
      void RemoveScc() {
         SourceCsProj.RemoveElement(SourceCsProj.SccProjectName);
         SourceCsProj.RemoveElement(SourceCsProj.SccLocalPath);
         SourceCsProj.RemoveElement(SourceCsProj.SccAuxPath);
         SourceCsProj.RemoveElement(SourceCsProj.SccProvider);
      }

      /// <summary>
      /// XAML is handled first, while SourceFiles still hold the original paths that
      /// ProcessXamlFiles matches on. Each pass replaces the item values it handles with target
      /// paths.
      /// </summary>
      protected void ProcessProjectFiles(string theme, string newTheme, string templatesFolder, bool removeAssemblyKeyFile, ColorScheme colorScheme = null, bool removeCsIdGuid = false) {
         ProcessXamlFiles(theme, newTheme, templatesFolder, colorScheme, removeCsIdGuid);
         ProcessTextFiles(theme, newTheme, removeAssemblyKeyFile);
         ProcessContentFiles(theme, newTheme);
         ProcessResourceFiles(theme, newTheme);
      }

      /// <summary>
      /// Resource files go through ProcessResourceFile, so they are copied byte for byte with only
      /// their paths renamed.
      /// </summary>
      private void ProcessResourceFiles(string theme, string colorScheme) {
         SourceCsProj.ResourceFiles.ForEach(x => {
            x.Value = ProcessFile(x.Value, theme, colorScheme, ProcessResourceFile);
         });
      }

      private void ProcessContentFiles(string theme, string colorScheme) {
         SourceCsProj.ContentFiles.ForEach(x => {
            x.Value = ProcessFile(x.Value, theme, colorScheme, (source, target) => ProcessTextFile(source, target, false));
         });
      }

      /// <summary>
      /// Non-XAML source items, such as code files, get theme-name, assembly-GUID and optional
      /// key-file text rewriting.
      /// </summary>
      private void ProcessTextFiles(string theme, string colorScheme, bool removeAssemblyKeyFile) {
         SourceCsProj.SourceFiles.Where(x => !FilePathHelper.IsXaml(x.Value)).ForEach(x => {
            x.Value = ProcessFile(x.Value, theme, colorScheme, (source, target) => ProcessTextFile(source, target, removeAssemblyKeyFile));
         });
      }

      /// <summary>
      /// Splits the XAML into three groups. The first holds files inside the templates folder,
      /// which are written to the folder renamed to newTheme. The second holds their counterparts,
      /// found by renaming the templates folder back to the theme, which are written with a
      /// "_theme" suffix. The third holds everything else. Both lookups are taken before any Value
      /// changes, and Except compares attributes by reference. ToDictionary throws if two items
      /// share a path.
      /// </summary>
      void ProcessXamlFiles(string theme, string newTheme, string templatesFolder, ColorScheme colorScheme = null, bool removeCsIdGuid = false) {
         var allXaml = SourceCsProj.SourceFiles.Where(x => FilePathHelper.IsXaml(x.Value)).ToList();
         var sourceFilePathMapping = allXaml.ToDictionary(x => x.Value, x => x);
         var templateFiles = allXaml.Where(x => ThemeProcessor.ContainTemplatesFolder(x.Value, templatesFolder)).ToList();
         var renameFolderRegex = ThemeProcessor.CreateRenameThemeFolderRegex(theme, templatesFolder);
         var templatedFilesMapping = templateFiles.Select(x => {
            var targetPath = renameFolderRegex.Replace(x.Value, theme);
            XAttribute result;
            return sourceFilePathMapping.TryGetValue(targetPath, out result) ? result : null;
         }).Where(x => x != null).ToList();
         Action<string, string> applyColorSchemeForTemplateFiles = (source, target) => ApplyColorScheme(source, target, theme, newTheme, colorScheme);
         Func<string, string> renameFolder = (x) => renameFolderRegex.Replace(x, newTheme);
         templateFiles.ForEach(x => {
            x.Value = ProcessTemplatedXamlFile(x.Value, theme, newTheme, templatesFolder, applyColorSchemeForTemplateFiles, renameFolder);
         });
         Action<string, string> applyColorSchemeForNonTemplateFilesToReplace = (source, target) => ApplyColorScheme(source, target, theme, newTheme, colorScheme, x => x);
         templatedFilesMapping.ForEach(x => {
            x.Value = ProcessNonTemplatedXamlFile(x.Value, theme, newTheme, applyColorSchemeForNonTemplateFilesToReplace);
         });
         Action<string, string> applyColorScheme = (source, target) => ApplyColorScheme(source, target, theme, newTheme, colorScheme);
         var nonTemplateFiles = allXaml.Except(templateFiles.Union(templatedFilesMapping)).ToList();
         nonTemplateFiles.ForEach(x => {
            x.Value = ProcessFile(x.Value, theme, newTheme, applyColorScheme);
         });
         // This second pass starts from the rewritten paths, and RemoveCsIdGuids reads from
         // TargetThemeDir, so it edits the files the earlier passes wrote.
         if(removeCsIdGuid) {
            allXaml.ForEach(x => {
               x.Value = ProcessFile(x.Value, theme, newTheme, RemoveCsIdGuids);
            });
         }
      }

      /// <summary>
      /// Keeps everything up to the first underscore-and-digits run and drops what follows. For
      /// example, cs:id="Button_12_ab34" becomes cs:id="Button_12", and cs:id="Button_12" stays the
      /// same.
      /// </summary>
      void RemoveCsIdGuids(string source, string target) {
         string input = File.ReadAllText(Path.Combine(TargetThemeDir, source));
         Regex updateIdRegex = new Regex("cs:id=\"(.*?_[0-9]+)(_.*?)?\"");
         input = updateIdRegex.Replace(input,
            (m) => {
               return string.Format("cs:id=\"{0}\"", m.Groups[1].Value);
            });
         var path = Path.Combine(TargetThemeDir, target);
         Directory.CreateDirectory(Path.GetDirectoryName(path));
         File.WriteAllText(path, input);
      }

      /// <summary>
      /// Keeps the file name and passes the directory through renameFolder. In ProcessXamlFiles,
      /// that moves a template file into the new theme's folder.
      /// </summary>
      public static string ProcessTemplatedXamlFile(string file, string theme, string newTheme, string templatesFolder, Action<string, string> action, Func<string, string> renameFolder) {
         return ProcessFile(file, theme, newTheme, action, null, renameFolder);
      }
      /// <summary>
      /// Keeps the folder and appends the theme to the file name. With theme "Alpha", "Button.xaml"
      /// becomes "Button_Alpha.xaml".
      /// </summary>
      public static string ProcessNonTemplatedXamlFile(string file, string theme, string colorScheme, Action<string, string> action) {
         return ProcessFile(file, theme, colorScheme, action, x => string.Format("{0}_{1}", x, theme), null);
      }

      /// <summary>
      /// Renames the theme in both folder and file name, then applies the optional converters,
      /// which default to identity, to the name without extension and to the directory. It calls
      /// action with the original and computed relative paths, then returns the computed path so
      /// the caller can store it as the csproj item value. A path with no directory yields an empty
      /// folder, so Combine returns just the name.
      /// </summary>
      public static string ProcessFile(string file, string theme, string colorScheme, Action<string, string> action,
                                       Func<string, string> convertFileName = null, Func<string, string> convertFolder = null) {
         var renameThemeFileRegex = ThemeProcessor.CreateRenameThemeFileRegex(theme);
         var renameThemeFolderRegex = ThemeProcessor.CreateRenameThemeFolderRegex(theme, null);
         var fileInRenamedFolder = renameThemeFolderRegex.Replace(file, colorScheme);
         var renamedFile = renameThemeFileRegex.Replace(fileInRenamedFolder, string.Format("{0}.xaml", colorScheme));

         string fileName = Path.GetFileNameWithoutExtension(renamedFile);
         string extension = Path.GetExtension(renamedFile);
         fileName = string.Format("{0}{1}", (convertFileName ?? (x => x)).Invoke(fileName), extension);

         string targetFolder = (convertFolder ?? (x => x)).Invoke(Path.GetDirectoryName(renamedFile));

         var targetFile = Path.Combine(targetFolder, fileName);
         action(file, targetFile);

         return targetFile;
      }

      /// <summary>
      /// Reads from the source folder and writes to the target folder. Theme-name formatting always
      /// runs, and colors are applied only when a scheme is given.
      /// </summary>
      void ApplyColorScheme(string sourceFile, string targetFile, string theme, string newTheme, ColorScheme colorScheme, Func<string, string> convertTargetFile = null) {
         var xaml = LoadTargetXaml(sourceFile);
         ThemeProcessor.Format(xaml, theme, newTheme);
         if(colorScheme != null)
            ThemeProcessor.Apply(xaml, sourceFile, colorScheme);
         var targetFileName = (convertTargetFile ?? (x => x)).Invoke(targetFile);
         SaveTargetXaml(xaml, targetFileName);
      }

      Xaml LoadTargetXaml(string sourceFileName) {
         return new Xaml(Path.Combine(SourceThemeDir, sourceFileName));
      }

      void SaveTargetXaml(Xaml xaml, string targetFileName) {
         var path = Path.Combine(TargetThemeDir, targetFileName);
         FileHelper.EnsureTargetDirExists(path);
         xaml.Save(path);
      }

      /// <summary>
      /// The theme name is always replaced. The Guid attribute is replaced only when AssemblyGuid
      /// is set, and key-file lines are blanked only on request.
      /// </summary>
      void ProcessTextFile(string sourceFile, string targetFile, bool removeAssemblyKeyFile) {
         string input = FileHelper.ReadTextFile(Path.Combine(SourceThemeDir, sourceFile));
         input = ReplaceThemeName(input);
         if(!string.IsNullOrEmpty(AssemblyGuid))
            input = ReplaceAssemblyGuid(input);
         if(removeAssemblyKeyFile)
            input = ReplaceAssemblyKeyFile(input);

         var path = Path.Combine(TargetThemeDir, targetFile);
         FileHelper.EnsureTargetDirExists(path);
         FileHelper.WriteTextFile(path, input);
      }

      /// <summary>
      /// Overwrites any earlier copy. The read-only flag is reset so a later run can overwrite the
      /// file, because File.Copy fails on a read-only destination.
      /// </summary>
      protected virtual void ProcessResourceFile(string source, string target) {
         var sourcePath = Path.Combine(SourceThemeDir, source);
         var targetPath = Path.Combine(TargetThemeDir, target);
         FileHelper.EnsureTargetDirExists(targetPath);
         File.Copy(sourcePath, targetPath, true);
         FileHelper.ResetReadOnly(targetPath);
      }

      protected virtual void AddTargetsFile() {
         CopyThemeEditorTargetsFile();
         AddThemeEditorTargetsImportTag();
      }

      /// <summary>
      /// The read-only flag is reset before writing so an existing read-only copy from an earlier
      /// run does not block the overwrite.
      /// </summary>
      void CopyThemeEditorTargetsFile() {
         var path = Path.Combine(TargetThemeDir, ThemeEditorTargetsFile);
         var content = FileHelper.ReadTextFileFromResources("ThemeEditor.targets");
         FileHelper.ResetReadOnly(path);
         FileHelper.EnsureTargetDirExists(path);
         FileHelper.WriteTextFile(path, content);
      }

      /// <summary>
      /// Does nothing if the import exists. Otherwise the new Import goes right after the last
      /// existing Import, or at the end of the project when there is none.
      /// </summary>
      void AddThemeEditorTargetsImportTag() {
         if(ThemeEditorTargetsTagExists())
            return;

         XName importName = SourceCsProj.Project.Name.Namespace + "Import";

         var element = new XElement(importName, new XAttribute("Project", ThemeEditorTargetsFile));
         var lastImportElement = SourceCsProj.Project.Elements(importName).LastOrDefault();
         if(lastImportElement != null)
            lastImportElement.AddAfterSelf(element);
         else
            SourceCsProj.Project.Add(element);
      }

      /// <summary>
      /// Compares Project values to the exact relative path, ignoring case. A differently written
      /// path to the same file is not recognized.
      /// </summary>
      bool ThemeEditorTargetsTagExists() {
         XName importName = SourceCsProj.Project.Name.Namespace + "Import";

         return SourceCsProj.Project.Elements(importName).SelectMany(e => e.Attributes("Project"))
             .Select(e => e.Value)
             .Any(e => string.Compare(e, ThemeEditorTargetsFile, StringComparison.OrdinalIgnoreCase) == 0);

      }

      /// <summary>
      /// Blanks the assembly key value but keeps the element. It then saves the edited source XML
      /// under the target csproj path.
      /// </summary>
      void SaveTargetCsProj(bool removeAssemblyKeyFile) {
         if(removeAssemblyKeyFile) {
            var assemblyKey = SourceCsProj.AssemblyKey;
            if(assemblyKey != null)
               assemblyKey.Value = "";
         }
         SourceCsProj.Save(TargetCsProjPath);
      }

      /// <summary>
      /// Guid must already be set by UpdateGuid, because the sln is created with that project GUID.
      /// </summary>
      void SaveTargetSln(bool shortPaths) {
         FileHelper.CreateSln(GetTemplateSln(), TargetSlnPath, GetSlnReplaceString(), Guid, shortPaths);
      }

      /// <summary>
      /// The template sln is read from a resource embedded in the executing assembly.
      /// </summary>
      string GetTemplateSln() {
         using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DevExpress.Build.XamlResourceProcessing.ClrThemeProcessor.Template.sln"))
         using(StreamReader reader = new StreamReader(stream)) {
            return reader.ReadToEnd();
         }
      }

      /// <summary>
      /// Virtual. By default the target theme name is the text FileHelper.CreateSln substitutes
      /// into the template sln.
      /// </summary>
      protected virtual string GetSlnReplaceString() {
         return TargetThemeName;
      }
   }
}
