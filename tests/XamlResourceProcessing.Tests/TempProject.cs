/*
 * Gives each test its own randomly named folder under the system temp path and makes it the
 * current directory until disposal, so relative paths used by the tasks resolve inside it. Test
 * parallelization is disabled for the whole assembly because the current directory is shared by
 * the entire process.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XamlResourceProcessing.Tests {
    /// <summary>
    /// A temporary theme project folder, made current while it lives, as the tasks expect.
    /// </summary>
    public class TempProject : IDisposable {
        readonly string previousDirectory;

        public TempProject() {
            Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Dir);
            previousDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Dir);
        }

        public string Dir { get; private set; }

        public string PathOf(string relativePath) {
            // Backslashes become forward slashes, so the Windows-style relative paths written in
            // the tests work on any platform.
            return Path.Combine(Dir, Unix(relativePath));
        }
        public static string Unix(string path) {
            return path.Replace('\\', '/');
        }
        public string Write(string relativePath, string content) {
            string path = PathOf(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }
        public string Read(string relativePath) {
            return File.ReadAllText(PathOf(relativePath));
        }

        public void Dispose() {
            // The previous directory is restored first, so the process no longer has the folder it
            // is about to delete as its current directory.
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(Dir, true);
        }
    }
}
