/*
 * Lets an MSBuild build drop references, code files and markup files named by masks in a
 * ThemeSources.config, found in the project directory or its nearest ancestor.
 * ThemeSourcesConfiguration opens that file as an application configuration, takes the raw XML of
 * its ThemeSources section, and collects the Mask attributes of ExcludeReference, ExcludeCode and
 * ExcludeMarkup elements. ThemeSourcesTask.Execute matches each item's Identity against the masks
 * of its kind and passes each match to that kind's handler, which it looks up in a dictionary. The
 * handlers shown return false, so nothing is excluded or logged unless a subclass overrides them.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Configuration;

namespace ThemeSources {
    class ThemeSourcesConfiguration : IThemeSourcesConfiguration {
        const string ConfigFile = "ThemeSources.config";
        string rawXml;
        /// <summary>
        /// When no config file is found, or the file lacks a ThemeSources section, IsValid stays
        /// false and the three mask lists stay null. Callers must therefore check IsValid before
        /// reading the lists, as Execute does.
        /// </summary>
        public ThemeSourcesConfiguration(string path) {
            var configuration = GetConfiguration(path);
            if(configuration != null) {
                var section = configuration.GetSection("ThemeSources");
                if(section != null) {
                    rawXml = section.SectionInformation.GetRawXml();
                    ExcludeReferences = ReadMasks(rawXml, "ExcludeReference");
                    ExcludeCodeFiles = ReadMasks(rawXml, "ExcludeCode");
                    ExcludeMarkupFiles = ReadMasks(rawXml, "ExcludeMarkup");
                    IsValid = true;
                }
            }
        }
        public bool IsValid { get; private set; }
        public IEnumerable<string> ExcludeReferences { get; private set; }
        public IEnumerable<string> ExcludeCodeFiles { get; private set; }
        public IEnumerable<string> ExcludeMarkupFiles { get; private set; }
        /// <summary>
        /// Collects the Mask attribute of every element with the given name, at any depth, in
        /// document order. An element without a Mask attribute is skipped. Empty input gives an
        /// empty array.
        /// </summary>
        string[] ReadMasks(string rawXml, string name) {
            if(string.IsNullOrEmpty(rawXml) || string.IsNullOrEmpty(name))
                return new string[0];
            List<string> result = new List<string>();
            using(var xmlReader = GetXmlReader(rawXml)) {
                while(xmlReader.Read()) {
                    if(xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == name && xmlReader.GetAttribute("Mask") != null) {
                        result.Add(xmlReader.GetAttribute("Mask"));
                    }
                }
            }
            return result.ToArray();
        }
        XmlReader GetXmlReader(string rawXml) {
            XmlReaderSettings settings = GetFragmentSettings();
            return XmlReader.Create(new StringReader(rawXml), settings);
        }
        XmlReaderSettings GetFragmentSettings() {
            XmlReaderSettings settings = new XmlReaderSettings();
            // Fragment conformance lets the reader take the raw section text without requiring a
            // complete document. Comments and whitespace are skipped, so only element nodes reach
            // ReadMasks.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;
            return settings;
        }
        Configuration GetConfiguration(string configPath) {
            // Walks upward until a config file exists. For example, starting at C:\proj\src it
            // tries C:\proj\src\ThemeSources.config, then C:\proj\ThemeSources.config, then
            // C:\ThemeSources.config, and returns null after the root.
            while(!string.IsNullOrEmpty(configPath)) {
                string configFilePath = GetConfigFilePath(configPath);
                if(File.Exists(configFilePath)) {
                    return OpenConfig(configFilePath);
                }
                configPath = GetParentPath(configPath);
            }
            return null;
        }
        Configuration OpenConfig(string configFile) {
            var fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFile;
            // A file map lets the configuration API open a config file at any path, rather than
            // only the running program's own.
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }
        string GetConfigFilePath(string path) {
            return path + Path.DirectorySeparatorChar.ToString() + ConfigFile;
        }
        /// <summary>
        /// Takes the parent of the directory. For example, C:\a\b\c gives C:\a\b.
        /// </summary>
        string GetParentPath(string path) {
            string dir = Path.GetDirectoryName(path);
            // A root such as C:\ has no directory name, which ends the upward walk in
            // GetConfiguration.
            if(string.IsNullOrEmpty(dir))
                return null;
            DirectoryInfo parent = Directory.GetParent(path);
            return parent != null ? parent.FullName : null;
        }
    }
    public class ThemeSourcesTask : Microsoft.Build.Utilities.Task {
        /// <summary>
        /// Maps each item kind to its handler. The constructor fills in all three kinds, so lookups
        /// in Exclude always succeed.
        /// </summary>
        IDictionary<ExcludeKey, ExcludeMethod> excludeMethods;
        [Required]
        public ITaskItem[] References { get; set; }
        [Required]
        public ITaskItem[] CodeFiles { get; set; }
        [Required]
        public ITaskItem[] MarkupFiles { get; set; }
        [Required]
        public string MSBuildProjectDirectory { get; set; }
        public ThemeSourcesTask() {
            excludeMethods = new Dictionary<ExcludeKey, ExcludeMethod>();
            excludeMethods.Add(ExcludeKey.Reference, new ExcludeMethod(ExcludeReference));
            excludeMethods.Add(ExcludeKey.Code, new ExcludeMethod(ExcludeCode));
            excludeMethods.Add(ExcludeKey.Markup, new ExcludeMethod(ExcludeMarkup));
        }
        /// <summary>
        /// Virtual so a derived task can supply masks another way; the default searches upward from
        /// the project directory.
        /// </summary>
        protected virtual IThemeSourcesConfiguration ReadConfiguration() {
            return new ThemeSourcesConfiguration(MSBuildProjectDirectory);
        }
        public override bool Execute() {
            IThemeSourcesConfiguration configuration = ReadConfiguration();
            // A missing or section-less configuration is not an error: the task then does nothing
            // and still succeeds.
            if(configuration.IsValid) {
                Log.LogMessage(MessageImportance.High, "=== ThemeSourcesTask ===");
                Exclude(References, configuration.ExcludeReferences, ExcludeKey.Reference);
                Exclude(CodeFiles, configuration.ExcludeCodeFiles, ExcludeKey.Code);
                Exclude(MarkupFiles, configuration.ExcludeMarkupFiles, ExcludeKey.Markup);
                Log.LogMessage(MessageImportance.High, "=== ThemeSourcesTask ===");
            }
            // The result is false only when something logged an error during this run.
            return !Log.HasLoggedErrors;
        }
        void Exclude(ITaskItem[] taskItems, IEnumerable<string> masks, ExcludeKey excludeKey) {
            for(int n = 0; n < taskItems.Length; n++) {
                ITaskItem taskItem = taskItems[n];
                // Masks are tested against the item's Identity metadata, which is the item
                // specification as written in the project.
                string identity = taskItem.GetMetadata("Identity");
                if(CanExclude(identity, masks)) {
                    Exclude(taskItem, identity, excludeKey);
                }
            }
        }
        void Exclude(ITaskItem item, string identity, ExcludeKey excludeKey) {
            ExcludeMethod excludeMethod;
            if(excludeMethods.TryGetValue(excludeKey, out excludeMethod)) {
                // A message is logged only when the handler reports that it excluded the item.
                if(excludeMethod(item, identity)) {
                    Log.LogMessage(MessageImportance.High, string.Format("The taskItem {0} was excluded from project.", identity));
                }
            }
        }
        /// <summary>
        /// Returns true at the first matching mask. A mask without '*' matches when it occurs
        /// anywhere in the identity, case-sensitively, so "Tests" matches "Lib.Tests.dll". A mask
        /// with '*' must match the whole identity through ConvertToRegEx. No masks means no match.
        /// </summary>
        bool CanExclude(string identity, IEnumerable<string> masks) {
            foreach(string mask in masks) {
                if(mask.Contains("*")) {
                    if(Regex.IsMatch(identity, ConvertToRegEx(mask))) {
                        return true;
                    }
                } else {
                    if(identity.Contains(mask))
                        return true;
                } 
            }
            return false;
        }
        /// <summary>
        /// Only '*' is translated and '\' is taken as a path separator; other regex characters keep
        /// their meaning. For example, "*.Tests.dll" becomes "^(.*?).Tests.dll$", where each '.'
        /// matches any character.
        /// </summary>
        static string ConvertToRegEx(string mask) {
            return "^" + mask.Replace("\\", "\\\\").Replace("*", "(.*?)") + "$";
        }
        /// <summary>
        /// The three handlers are extension points that exclude nothing and return false. An
        /// override that removes the item should return true so that Exclude logs it.
        /// </summary>
        protected virtual bool ExcludeReference(ITaskItem referenceItem, string identity) {
            return false;
        }
        protected virtual bool ExcludeCode(ITaskItem codeItem, string identity) {
            return false;
        }
        protected virtual bool ExcludeMarkup(ITaskItem markupItem, string identity) {
            return false;
        }
    }
}
