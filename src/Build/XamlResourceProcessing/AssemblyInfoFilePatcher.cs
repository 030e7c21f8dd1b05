/*
 * Appends suffixed copies of the XAML namespace mappings declared in C# assembly-info files. For
 * each listed file that exists, the task reads its text and collects the XmlnsPrefix and
 * XmlnsDefinition attributes with regular expressions. It then formats a new attribute for each
 * one, with the suffix joined to the XML namespace (and to the prefix), and appends those lines to
 * the end of the same file.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace DevExpress.Build.XamlResourceProcessing {
    public class AssemblyInfoFilePatcher : Task {
        [Required]
        public ITaskItem[] Files { set; get; }
        [Required]
        public string UniqueSuffix { set; get; }
        public override bool Execute() {
            try {
                // Missing files are skipped. Any exception stops the loop, is logged and fails the
                // task, and files already appended to stay as they are.
                for (int i = 0; i < Files.Length; i++) {
                    string fileName = Files[i].GetMetadata("FullPath");
                    if (File.Exists(fileName)) {
                        string fileContent = File.ReadAllText(fileName);
                        Dictionary<string, string> prefixes = AssemblyInfoPatcherHelper.GetPrefixes(fileContent);
                        var namespaces = AssemblyInfoPatcherHelper.GetNamespaces(fileContent);
                        string fileAppendContent = AssemblyInfoPatcherHelper.GenerateUniqueXmlnsPrefixesAndNamespaces(UniqueSuffix, prefixes, namespaces);
                        using(StreamWriter writer = File.AppendText(fileName)) {
                            writer.Write(fileAppendContent);
                        }
                    }
                }
                return true;
            } catch (Exception ex) {
                Log.LogErrorFromException(ex);
                return false;
            }
        }
    }
    public static class AssemblyInfoPatcherHelper {
        /// <summary>
        /// Group 1 is the XML namespace text and group 2 the prefix, both with their quotes. The
        /// opening bracket is optional here but required by the other two patterns.
        /// </summary>
        const string PrefixPattern = @"(?m)^\s*\[?assembly\:\s*XmlnsPrefix\((.*),\s*(.*)\)";
        const string DefinitionPattern = @"(?m)^\s*\[assembly:\s*XmlnsDefinition\((.*),\s*(.*)\)";
        const string AssemblyVersionPattern = @"(?m)^\s*\[assembly:\s*AssemblyVersion\((. +)\)";
        /// <summary>
        /// The values in {0} and {1} are copied as source text and joined to {2} with +, so the
        /// suffix must itself be a C# expression. With the suffix given as the literal "_u",
        /// XmlnsPrefix("uri", "dx") becomes XmlnsPrefix("uri"+"_u", "dx"+"_u").
        /// </summary>
        const string PrefixDefinitionFormat = @"[assembly: XmlnsPrefix({0}+{2}, {1}+{2})]";
        /// <summary>
        /// Only the XML namespace gets the suffix; the CLR namespace in {1} is kept as is.
        /// </summary>
        const string NamespaceDefinitionFormat = @"[assembly: XmlnsDefinition({0}+{2}, {1})]";

        public static string GenerateUniqueXmlnsPrefixesAndNamespaces(string assemblyVersionString, Dictionary<string, string> prefixes, System.Linq.ILookup<string, string> namespaces) {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in prefixes) {
                sb.AppendLine(string.Format(PrefixDefinitionFormat, pair.Value, pair.Key, assemblyVersionString));
            }
            foreach (var namespaceValues in namespaces) {
                foreach (string value in namespaceValues) {
                    sb.AppendLine(string.Format(NamespaceDefinitionFormat, namespaceValues.Key, value, assemblyVersionString));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// With IgnorePatternWhitespace the space inside the pattern is dropped, so the group
        /// captures everything between the parentheses, and the quotes are then removed. Returns an
        /// empty string when no AssemblyVersion attribute matches.
        /// </summary>
        public static string GetAssemblyVersion(string text) {
            var version = System.Text.RegularExpressions.Regex.Match(text, AssemblyVersionPattern, 
                System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace).Groups[1].Value;
            return version.Replace("\"", "");
        }
        public static ILookup<string, string> GetNamespaces(string text) {
            System.Text.RegularExpressions.MatchCollection namespaceMatches =
                System.Text.RegularExpressions.Regex.Matches(text, DefinitionPattern);
            // One XML namespace can map to several CLR namespaces, so a lookup is used rather than
            // a dictionary.
            return namespaceMatches.Cast<System.Text.RegularExpressions.Match>().ToLookup(x => x.Groups[1].Value, x => x.Groups[2].Value);
        }
        public static Dictionary<string, string> GetPrefixes(string text) {
            System.Text.RegularExpressions.MatchCollection prefixMatches =
                System.Text.RegularExpressions.Regex.Matches(text, PrefixPattern);
            // Keyed by prefix text; ToDictionary throws if the same prefix appears twice.
            return prefixMatches.Cast<System.Text.RegularExpressions.Match>().ToDictionary(x => x.Groups[2].Value, x => x.Groups[1].Value);
        }
    }
}
