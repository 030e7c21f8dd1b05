/*
 * Finds a theme's project file from its solution and lists its XAML files, merging the main
 * project's source files with the ".SL" project's resources. For "X\Theme.ThemeEditor.csproj" it
 * reads "X\Theme.csproj" and, only when it exists, "X\Theme.SL.csproj".
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.Xpf.ThemeDesigner.FastThemeProcessor;

namespace DevExpress.Xpf.ThemeDesigner
{
    public static class ProjectHelper {
        public static string GetCsProjPath(string slnPath) {
            if (string.IsNullOrEmpty(slnPath))
                return null;

            // Swaps a trailing ".sln" for ".csproj" ignoring case, so "A\Theme.SLN" checks
            // "A\Theme.csproj"; null when that file is absent.
            var csProjPath = Regex.Replace(slnPath, @"\.sln$", ".csproj", RegexOptions.IgnoreCase);
            return File.Exists(csProjPath) ? csProjPath : null;
        }

        public static Tuple<string, string[]> GetXamlFiles(string csProjPath) {
            var wpfProj = csProjPath.Replace(".ThemeEditor", string.Empty);
            var slProj = Path.Combine(Path.GetDirectoryName(wpfProj), string.Format("{0}.SL.csproj", Path.GetFileNameWithoutExtension(wpfProj)));
            return GetXamlFilesCore(wpfProj, slProj);
        }

        private static Tuple<string, string[]> GetXamlFilesCore(string csProjWPF, string csProjSL) {
            var themePath = Path.GetDirectoryName(csProjWPF);

            var wpfFiles = GetXamlFilesWPF(csProjWPF);
            var slFiles = File.Exists(csProjSL) ? GetXamlFilesSL(csProjSL) : new string[0];

            // Union drops duplicates ignoring case, so a file listed in both projects appears
            // once.
            var allFiles = wpfFiles.Union(slFiles, StringComparer.InvariantCultureIgnoreCase).ToArray();

            return new Tuple<string, string[]>(themePath, allFiles);
        }

        static string[] GetXamlFilesWPF(string csProjWPF) {
            return new CsProj(csProjWPF).SourceFiles.Select(file => file.Value).Where(path => ValidateXamlFile(path)).ToArray();
        }

        static string[] GetXamlFilesSL(string csProjSL) {
            return new CsProj(csProjSL).ResourceFiles.Select(e => GetOriginalXaml(e.Value)).Where(path => ValidateXamlFile(path)).ToArray();
        }

        static string GetOriginalXaml(string path) {
            var dirName = Path.GetDirectoryName(path);
            // Resource paths are mapped back to the main file by removing ".SL", so
            // "Themes\Brushes.SL.xaml" becomes "Themes\Brushes.xaml".
            var fileName = Path.GetFileName(path).Replace(".SL", string.Empty);
            return Path.Combine(dirName, fileName);
        }

        static bool ValidateXamlFile(string path) {
            var lowerCasePath = path.ToLower();
            // Any path containing "generic" anywhere, in any case, is excluded, not only files
            // named so.
            return Path.GetExtension(lowerCasePath) == ".xaml" && !lowerCasePath.Contains("generic");
        }
    }
}
