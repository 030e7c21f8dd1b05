/*
 * Derives names and paths for theme projects: a theme name from an assembly or file name, the
 * .csproj entries of a solution, the ".SL" counterpart of a file, a theme's "origin" and
 * "origin\base" folders, and the location of a base theme's project. Failed lookups mostly return
 * null; GetBaseCsProjPath returns an empty string instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DevExpress.Xpf.ThemeDesigner.FastThemeProcessor;

namespace DevExpress.Xpf.ThemeDesigner {
    public class FilePathHelper {
        public static string GetThemeNameFromFileName(string assemblyName) {
            if (string.IsNullOrEmpty(assemblyName))
                return null;

            // The match is unanchored and takes the first run of letters, digits, hyphens and
            // underscores after an optional "DevExpress.Xpf.Themes." prefix:
            // "DevExpress.Xpf.Themes.Office2019.SL" gives "Office2019", and "Foo.Bar" gives "Foo".
            var match = new Regex(@"(DevExpress\.Xpf\.Themes\.)?(?<themeName>[a-zA-Z0-9\-_]+)").Match(assemblyName);
            if (!match.Success)
                return null;

            return match.Groups["themeName"].Value;
        }

        public static List<string> GetCsProjFromSln(string slnPath) {
            // ReadTextFile returns null for a missing file, so a missing or empty solution yields
            // null rather than an empty list.
            var slnContent = FileHelper.ReadTextFile(slnPath);
            if (string.IsNullOrEmpty(slnContent))
                return null;

            // Captures each quoted path ending in .csproj that follows a comma, as written in the
            // solution, which GetSLThemeAssemblyPath then combines with the solution folder.
            Regex regex = new Regex(@",\s*""(?<name>.+\.csproj)""", RegexOptions.IgnoreCase);
            var matches = regex.Matches(slnContent);
            var csProjs = new List<string>();
            foreach (Match match in matches) {
                if (match.Success) {
                    csProjs.Add(match.Groups["name"].Value);
                }
            }
            return csProjs;
        }

        public static string GetPathSL(string path) {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            var dir = Path.GetDirectoryName(path);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            // Drops ".ThemeEditor" and inserts ".SL" before the extension:
            // "C:\T\Theme.ThemeEditor.xaml" becomes "C:\T\Theme.SL.xaml".
            return Path.Combine(dir, string.Format("{0}.SL{1}", fileNameWithoutExtension.Replace(".ThemeEditor", ""), extension));
        }

        public static bool IsXaml(string path) {
            // This check ignores extension case, whereas IsColorScheme compares ".clr" and ".clrx"
            // case-sensitively.
            return string.CompareOrdinal(Path.GetExtension(path).ToLower(), ".xaml") == 0;
        }

        public static bool IsColorScheme(string path) {
            return string.CompareOrdinal(Path.GetExtension(path), ".clr") == 0 ||
                string.CompareOrdinal(Path.GetExtension(path), ".clrx") == 0;
        }

        public static bool IsPathSL(string path) {
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
            return new Regex(@"\.SL$", RegexOptions.IgnoreCase).IsMatch(fileNameWithoutExtension);
        }

        public static string GetSLThemeAssemblyPath(string slnPath) {
            var csProjs = FilePathHelper.GetCsProjFromSln(slnPath);
            // Only a solution with exactly one project is handled; any other count returns null.
            if (csProjs == null || csProjs.Count != 1)
                return null;

            var dir = Path.GetDirectoryName(slnPath);
            var csproj = new CsProj(Path.Combine(dir, csProjs[0]));
            string assemblyName = csproj.AssemblyName == null ? null : csproj.AssemblyName.Value;
            if (assemblyName == null || csproj.OutputPath == null)
                return null;

            string dllName = string.Format("{0}.dll", assemblyName);
            var dllPath = Path.Combine(csproj.OutputPath, dllName);
            // The output path is combined with "<AssemblyName>.dll" and made absolute.
            return Path.GetFullPath(dllPath);
        }

        public static string GetOriginPath(string themePath) {
            if (themePath != null)
                return Path.Combine(themePath, "origin");
            return null;
        }

        public static string GetOriginBasePath(string themePath) {
            if (themePath != null)
                return Path.Combine(GetOriginPath(themePath), "base");
            return null;
        }

        public static string GetColorSchemeThemeName(string colorSchemePath) {
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(colorSchemePath);
            // Falls back to the bare file name when no theme name can be extracted.
            var themeName = GetThemeNameFromFileName(fileNameWithoutExtension);
            if (string.IsNullOrEmpty(themeName))
                themeName = fileNameWithoutExtension;
            return themeName;
        }

        public static string GetBaseCsProjPath(string colorSchemePath, string baseThemeName) {
            string dirName = string.Format("DevExpress.Xpf.Themes.{0}", baseThemeName);
            string rootPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(colorSchemePath), ".."));
            // For "R\Schemes\My.clr" and base "Office2019" it checks
            // "R\DevExpress.Xpf.Themes.Office2019\DevExpress.Xpf.Themes.Office2019.csproj", then
            // "R\Schemes\DevExpress.Xpf.Themes.Office2019.csproj", and otherwise returns an empty
            // string.
            string targetCsproj = Path.Combine(rootPath, dirName, string.Format("{0}.csproj", dirName));
            if (File.Exists(targetCsproj)) return targetCsproj;

            targetCsproj = Path.Combine(Path.GetDirectoryName(colorSchemePath), string.Format("{0}.csproj", dirName));
            if (File.Exists(targetCsproj)) return targetCsproj;

            return string.Empty;
        }
    }
}
