using System;
using System.IO;
using DevExpress.ThemeDesigner.Themes;
using DevExpress.Xpf.ThemeDesigner;

namespace ThemeTool {
    /// <summary>
    /// Clones a theme project with a colour scheme file into a target folder and prints the new
    /// project's path.
    /// </summary>
    static class Program {
        static int Main(string[] args) {
            if(args.Length != 3) {
                Console.Error.WriteLine("Usage: ThemeTool <theme project> <colour scheme file> <target folder>");
                return 1;
            }
            ColorScheme colorScheme = ColorSchemeReader.Deserialize(File.ReadAllText(args[1]));
            ThemeProcessor.CloneTheme(args[0], args[2], colorScheme, false, false, clrxPath: args[1]);
            foreach(string project in Directory.GetFiles(args[2], "*.csproj"))
                Console.WriteLine(project);
            return 0;
        }
    }
}
