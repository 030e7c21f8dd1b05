/*
 * Static path and file helpers for the XAML resource processing build steps. Paths are resolved
 * against the current directory, which serves as the project directory, and MSBuild item specs are
 * combined with it to find sources and output folders. Generated files get a fixed marker
 * prepended to their name, and stripping the marker recovers the name. Up-to-date checks compare a
 * XAML file's write time with that of the lowercased BAML path derived from it.
 */
using Microsoft.Build.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DevExpress.Build.XamlResourceProcessing.Helpers
{
    public static class FilesHelper
    {
        /// <summary>
        /// Marker prepended to file names to form internal names; GetFileNameByInternalName only
        /// recognises names that start with it.
        /// </summary>
        public const string internalNamePrefix = "__temp_file__";

        public static void CleanOutputDir(string dir)
        {
            // Deletes the directory recursively; any exception is swallowed, so the caller gets no
            // signal if deletion fails.
            try
            {
                if(Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch { }
        }

        /// <summary>
        /// Creates the parent directory of outputFilePath and returns false instead of throwing on
        /// failure. When a set is given, it records directories already created, so repeated calls
        /// for the same folder skip the file system.
        /// </summary>
        public static bool PrepareOutputDir(string outputFilePath, HashSet<string> dirs = null)
        {
            var dir = Path.GetDirectoryName(outputFilePath);
            try
            {
                if(dirs != null && dirs.Contains(dir))
                    return true;
                Directory.CreateDirectory(dir);
                if(dirs != null)
                    dirs.Add(dir);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string GetInternalFileNameByName(string fileName)
        {
            return internalNamePrefix + fileName;
        }
        public static string GetFileNameByInternalName(string internalName)
        {
            // Returns null for names without the marker; for example "__temp_file__a.xaml" gives
            // "a.xaml".
            if(!internalName.StartsWith(internalNamePrefix))
                return null;
            return internalName.Substring(internalNamePrefix.Length);
        }
        public static string GetFilePathByInternalFilePath(string filePath)
        {
            return Path.Combine(Path.GetDirectoryName(filePath), GetFileNameByInternalName(Path.GetFileName(filePath)));
        }
        public static string GetInternalFilePathByFilePath(string filePath)
        {
            return Path.Combine(Path.GetDirectoryName(filePath), GetInternalFileNameByName(Path.GetFileName(filePath)));
        }
        public static void RenameFile(string oldFilePath, string newFilePath)
        {
            if(!File.Exists(oldFilePath))
                return;
            File.Copy(oldFilePath, newFilePath, true);
        }
        public static void CopyFile(string sourceFilePath, string targetFilePath)
        {
            File.Copy(sourceFilePath, targetFilePath, true);
        }
        public static string GetResultFileName(string xamlFilePath)
        {
            return GetInternalFileNameByName(Path.GetFileName(xamlFilePath));
        }
        public static string GetResultFilePath(string xamlFilePath, string outputDir)
        {
            return Path.Combine(outputDir, GetResultFileName(xamlFilePath));
        }
        public static string GetProjectDirectory()
        {
            return Directory.GetCurrentDirectory();
        }

        public static string GetCorrespondingBamlFilePath(string xamlFilePath, string bamlsBaseDir)
        {
            // Requires xamlFilePath to start with the project directory followed by a separator,
            // and the +1 drops that separator. For example, project C:\p, file
            // C:\p\Themes\Generic.xaml and base obj\b give obj\b\themes\generic.baml, because the
            // whole path is lowercased.
            var relPath = xamlFilePath.Substring(GetProjectDirectory().Length + 1);
            return Path.Combine(bamlsBaseDir, relPath).
                ToLower(CultureInfo.InvariantCulture).Replace(".xaml", ".baml");
        }

        public static string GetBamlFilePath(string xamlFilePath, string bamlsBaseDir)
        {
            return Path.Combine(bamlsBaseDir, xamlFilePath).
                ToLower(CultureInfo.InvariantCulture).Replace(".xaml", ".baml");
        }

        public static string GetFullFileName(string relativeFileName)
        {
            return Path.Combine(GetProjectDirectory(), relativeFileName);
        }

        public static bool IsXamlFileNotChanged(string xamlFilePath, string bamlsBaseDir)
        {
            var bamlFilePath = GetCorrespondingBamlFilePath(xamlFilePath, bamlsBaseDir);
            if(!File.Exists(xamlFilePath) || !File.Exists(bamlFilePath))
                return false;
            // The file counts as unchanged only when the BAML is at least as new as the XAML; a
            // missing file on either side counts as changed.
            return File.GetLastWriteTime(xamlFilePath) <= File.GetLastWriteTime(bamlFilePath);
        }
        public static string GetResultFilePath(ITaskItem taskItem)
        {
            return GetResultFilePath(GetSourceFilePath(taskItem), GetResultOutputDir(taskItem));
        }

        public static string GetSourceFilePath(ITaskItem taskItem)
        {
            return Path.Combine(GetProjectDirectory(), taskItem.ItemSpec);
        }

        public static string GetResultOutputDir(ITaskItem taskItem)
        {
            // Results go next to the source, in the item spec's folder under the project
            // directory.
            return Path.Combine(GetProjectDirectory(), Path.GetDirectoryName(taskItem.ItemSpec));
        }
        public static string GetRelativeFileName(string xamlFilePath)
        {
            var currentDirectory = GetProjectDirectory();
            return xamlFilePath.Substring(currentDirectory.Length + 1);
        }
        public static void ResetReadOnly(string path)
        {
            if(File.Exists(path))
            {
                FileAttributes attributes = File.GetAttributes(path);
                // Clears only the read-only bit and keeps the other attributes.
                attributes &= ~FileAttributes.ReadOnly;
                File.SetAttributes(path, attributes);
            }
        }

        public static string GetTempFilePath(string filePath, string baseTempFolder, string colorScheme, string projectDirectory = null)
        {
            var projectDir = projectDirectory ?? GetProjectDirectory();
            // A color scheme adds one folder level, so the result is proj\tmp\Dark\a.xaml instead
            // of proj\tmp\a.xaml.
            if(!string.IsNullOrEmpty(colorScheme))
                return Path.Combine(projectDir, baseTempFolder, colorScheme, filePath);
            return Path.Combine(projectDir, baseTempFolder, filePath);
        }

        public static string GetRelativeTempFilePath(string filePath, string tempFolder)
        {
            // Cuts everything before the first occurrence of tempFolder and keeps the folder name
            // itself; paths without it pass through unchanged.
            return filePath.Contains(tempFolder) ? filePath.Substring(filePath.IndexOf(tempFolder)) : filePath;
        }

        public static long GetTimestamp(string path)
        {
            // -1 marks a missing file, so it compares lower than any real timestamp in ticks.
            if(!File.Exists(path))
                return -1;
            return File.GetLastWriteTime(path).Ticks;
        }
    }
}
