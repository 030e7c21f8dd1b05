/*
 * Static file and XAML utilities: reading and writing whole text files, loading embedded resource
 * text, creating, copying and clearing directory trees, generating GUID strings, filling a
 * solution template, and serializing XDocument trees with four-space indentation and no XML
 * declaration. Most methods let IO errors propagate; ReadTextFile, ResetReadOnly and
 * RemoveFilesFromDirectoryRecursive turn failures into null, false or a skipped file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Text;

namespace DevExpress.Xpf.ThemeDesigner {
    public static class FileHelper {
        public static string ReadTextFile(string file) {
            try {
                // FileShare.Read lets other readers keep the file open meanwhile. A missing file
                // or folder raises an IOException subtype and yields null, but access-denied
                // errors are not IOExceptions and still propagate.
                using(Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81920)) {
                    using(StreamReader streamReader = new StreamReader(stream)) {
                        return streamReader.ReadToEnd();
                    }
                }
            } catch(IOException) { return null; }
        }

        public static void WriteTextFile(string file, string content) {
            // FileMode.Create truncates an existing file, and the folder must already exist, which
            // is why CreateSln calls EnsureTargetDirExists first.
            using(Stream stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read, 81920)) {
                using(StreamWriter streamWriter = new StreamWriter(stream)) {
                    streamWriter.Write(content);
                    streamWriter.Flush();
                }
            }
        }

        public static string ReadTextFileFromResources(string file) {
            using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("DevExpress.Xpf.ThemeEditor.Core.Resources.{0}", file))) {
                using(StreamReader streamReader = new StreamReader(stream)) {
                    return streamReader.ReadToEnd();
                }
            }
        }
        
        public static void EnsureTargetDirExists(string file) {
            string dir = Path.GetDirectoryName(file);
            if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        public static string GetProjectGuid() {
            return GetGuid(true);
        }

        public static string GetAssemblyGuid() {
            return GetGuid(false);
        }

        /// <summary>
        /// "B" gives the braced form and "D" the plain hyphenated one, so project GUIDs carry
        /// braces and assembly GUIDs do not, both upper-cased.
        /// </summary>
        static string GetGuid(bool braces) {
            var guid = Guid.NewGuid();
            return guid.ToString(braces ? "B" : "D").ToUpper();
        }

        public static void CreateSln(string content, string targetPath, string themeName, string guid, bool shortPaths) {
            var fullThemeName = "DevExpress.Xpf.Themes." + themeName;
            // FULLTHEMENAME is replaced before THEMENAME because the latter is a substring of it;
            // in the other order "FULLTHEMENAME" would become "FULL" plus the theme name. With
            // themeName "Custom" and shortPaths true they become "DevExpress.Xpf.Themes.Custom"
            // and "Custom"; with shortPaths false both become the full name.
            content = content.Replace("FULLTHEMENAME", fullThemeName);
            content = content.Replace("THEMENAME", shortPaths ? themeName : fullThemeName);
            // The all-X placeholder takes the supplied guid, or a new braced upper-case project
            // GUID when none is given.
            content = content.Replace("{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}", string.IsNullOrEmpty(guid) ? GetProjectGuid() : guid);
            EnsureTargetDirExists(targetPath);
            WriteTextFile(targetPath, content);
        }

        /// <summary>
        /// Returns false when the file is missing or its read-only flag cannot be cleared.
        /// </summary>
        public static bool ResetReadOnly(string path) {
            if (!File.Exists(path))
                return false;

            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) == 0)
                return true;

            attributes &= ~FileAttributes.ReadOnly;
            try {
                // Only the ReadOnly bit is cleared; other attribute bits are written back
                // unchanged, and any exception here is reported as false.
                File.SetAttributes(path, attributes);
            }
            catch {
                return false;
            }
            return (attributes & FileAttributes.ReadOnly) == 0;
        }

        public static bool IsFileReadOnly(string filePath) {
            // Unlike ResetReadOnly, this throws for a missing path, because File.GetAttributes
            // does.
            return (File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }

        public static void EnsureWriteable(string path) {
        }

        public static void CopyDirectory(string sourceDirPath, string targetDirPath) {
            // The target is deleted first so the result mirrors the source with no leftovers from
            // an earlier copy.
            if (Directory.Exists(targetDirPath))
                Directory.Delete(targetDirPath, true);

            string[] files = Directory.GetFiles(sourceDirPath);
            string[] directories = Directory.GetDirectories(sourceDirPath);

            Directory.CreateDirectory(targetDirPath);

            foreach(var file in files) {
                string targetFilePath = Path.Combine(targetDirPath, Path.GetFileName(file));
                File.Copy(file, targetFilePath, true);
            }

            foreach (var dir in directories) {
                // Subdirectories whose path ends in "origin", the name
                // FilePathHelper.GetOriginPath uses, are skipped at every depth; files are copied
                // before recursing and overwrite existing ones.
                if (dir.EndsWith("origin")) continue;

                string targetDir = Path.Combine(targetDirPath, Path.GetFileName(dir));
                CopyDirectory(dir, targetDir);
            }
        }

        public static void DeleteDirectory(string path) {
            Directory.Delete(path, true);
        }

        public static void CreateEmptyDirectory(string path) {
            if (Directory.Exists(path))
                Directory.Delete(path, true);

            Directory.CreateDirectory(path);
        }

        public static void CopyFiles(string sourceDir, string targetDir, List<string> files) {
            foreach (var file in files)
                File.Copy(Path.Combine(sourceDir, file), Path.Combine(targetDir, file), true);
        }

        public static string FormatXaml(XDocument doc) {
            using(MemoryStream stream = new MemoryStream()) {
                // Disposing the XmlWriter flushes it into the stream before the position is reset,
                // so the read below sees the whole document.
                XmlWriterSettings settings = new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true, IndentChars = new string(' ', 4), OmitXmlDeclaration = true };
                using(XmlWriter xmlWriter = XmlWriter.Create(stream, settings)) {
                    doc.WriteTo(xmlWriter);
                }
                stream.Position = 0;
                using(StreamReader docReader = new StreamReader(stream)) {
                    return docReader.ReadToEnd();
                }
            }
        }

        public static void SaveXaml(XDocument doc, string path) {
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true, IndentChars = new string(' ', 4), OmitXmlDeclaration = true };
            using(XmlWriter xmlWriter = XmlWriter.Create(path, settings)) {
                doc.WriteTo(xmlWriter);
            }
        }

        public static void AddLineBreaks(XDocument doc, bool doubleNewLine = false) {
            var breakLine = Environment.NewLine;
            if(doubleNewLine) breakLine += Environment.NewLine;
            // Inserts a newline text node, or two with doubleNewLine, after each direct child of
            // the root; deeper elements are untouched, and ForEach runs eagerly, so all changes
            // are made before this returns.
            doc.Root.Elements().ForEach(x => x.AddAfterSelf(breakLine));
        }

        public static void RemoveFilesFromDirectoryRecursive(string directory) {
            var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            foreach (var file in files)
                try {
                    // Attributes are reset to Normal so read-only files can be deleted; a file
                    // that still fails is skipped silently, and the folders themselves stay.
                    File.SetAttributes(file, System.IO.FileAttributes.Normal);
                    File.Delete(file);
                }
                catch { }
        }
    }
}
