/*
 * Wraps an MSBuild project file loaded as an XDocument and exposes its well-known elements
 * (project GUID, root namespace, assembly name, source-control settings, build events, output
 * paths) as XElements that callers read and edit. Project items are exposed as the Include
 * attributes of each item kind, matched by local name so the MSBuild XML namespace does not
 * matter. FilePaths turns the Compile, Page, Resource and EmbeddedResource Includes into paths
 * under the project's directory. Save writes the document to any path, which lets ThemeCloner
 * store the edited project under a new file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace DevExpress.Xpf.ThemeDesigner.FastThemeProcessor {
    public class CsProj : Xml {

        public CsProj(string path) : base(path) { }

        public XElement Project {
            get { return GetElement("Project"); }
        }
        public XElement ProjectGuid {
            get { return GetElement("ProjectGuid"); }
        }
        public XElement RootNamespace {
            get { return GetElement("RootNamespace"); }
        }
        public XElement AssemblyName {
            get { return GetElement("AssemblyName"); }
        }
        public XElement SccProjectName {
            get { return GetElement("SccProjectName"); }
        }
        public XElement SccLocalPath {
            get { return GetElement("SccLocalPath"); }
        }
        public XElement SccAuxPath {
            get { return GetElement("SccAuxPath"); }
        }
        public XElement SccProvider {
            get { return GetElement("SccProvider"); }
        }
        public XElement PreBuildEvent {
            get { return GetElement("PreBuildEvent"); }
        }
        public XElement PostBuildEvent {
            get { return GetElement("PostBuildEvent"); }
        }
        public XElement AssemblyKey {
            get { return GetElement("AssemblyOriginatorKeyFile"); }
        }
        /// <summary>
        /// Picks the first PropertyGroup whose Label attribute is exactly "Custom"
        /// (case-sensitive). Groups without a Label are dropped because their label is null.
        /// Returns null when no group matches.
        /// </summary>
        public XElement CustomPropertyGroup {
            get {
                return GetElements("PropertyGroup")
                    .Select(pg => new { pg, label = pg.Attributes().FirstOrDefault(a => a.Name == "Label") })
                    .Where(a => a.label != null && a.label.Value == "Custom")
                    .Select(a => a.pg)
                    .FirstOrDefault();
            }
        }
        /// <summary>
        /// Each of these item lists yields one entry per matching item. An item without an Include
        /// attribute yields a null entry rather than being skipped.
        /// </summary>
        public IEnumerable<XAttribute> ContentFiles {
            get { return Elements.Where(e => e.Name.LocalName == "Content").Select(e => e.Attribute("Include")); }
        }
        public IEnumerable<XAttribute> SourceFiles {
            // Compile and Page items both count as source, so code files and XAML pages go through
            // the same handling.
            get { return Elements.Where(e => e.Name.LocalName == "Page" || e.Name.LocalName == "Compile").Select(e => e.Attribute("Include")); }
        }
        public IEnumerable<XAttribute> ResourceFiles {
            get { return Elements.Where(e => e.Name.LocalName == "Resource" || e.Name.LocalName == "EmbeddedResource").Select(e => e.Attribute("Include")); }
        }
        public IEnumerable<XAttribute> NoneFiles {
            get { return Elements.Where(e => e.Name.LocalName == "None").Select(e => e.Attribute("Include")); }
        }
        /// <summary>
        /// Recomputed on every read. Content and None items are not included.
        /// </summary>
        public string[] FilePaths {
            get { return GetFilePaths(); }
        }
        public string BaseIntermediateOutputPath {
            get {
                var path = GetElement("BaseIntermediateOutputPath");
                // An absent or empty element falls back to "obj".
                if(path == null || string.IsNullOrEmpty(path.Value))
                    return "obj";
                return path.Value;
            }
        }
        public string OutputPath {
            get {
                var outputPath = GetElement("OutputPath");
                // The getter returns null when the element is absent or empty.
                if (outputPath == null || string.IsNullOrEmpty(outputPath.Value))
                    return null;
                return outputPath.Value;
            }
            set {
                // The setter overwrites every OutputPath element, such as one per configuration
                // group. When none exist it does nothing and creates no element.
                GetElements("OutputPath").ToList().ForEach(item => item.Value = value);
            }
        }

        protected override XDocument Load(string path) {
            return XDocument.Load(path);
        }
        /// <summary>
        /// Writes to the given path, so the loaded file can be saved under a new name.
        /// </summary>
        public override void Save(string path) {
            Doc.Save(path);
        }
        /// <summary>
        /// Includes are combined with the project's directory: "C:\T\A.csproj" with
        /// "Themes\Generic.xaml" gives "C:\T\Themes\Generic.xaml". Returns null instead of an empty
        /// array when nothing is found.
        /// </summary>
        private string[] GetFilePaths() {
            var root = System.IO.Path.GetDirectoryName(Path);

            var filePathList = new List<string>();
            CollectFilePaths(root, SourceFiles, filePathList);
            CollectFilePaths(root, ResourceFiles, filePathList);

            return filePathList.Count == 0 ? null : filePathList.ToArray();
        }
        private void CollectFilePaths(string root, IEnumerable<XAttribute> files, List<string> result) {
            // Null attributes are skipped. Duplicates are kept, and no check is made that the file
            // exists.
            foreach(var file in files.Where(x => x != null)) {
                var include = file.Value;
                var path = System.IO.Path.Combine(root, include);

                result.Add(path);
            }
        }
    }
}
