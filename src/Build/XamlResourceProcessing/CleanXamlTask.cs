/*
 * Cleans both temporary theme folders, the default one and the .NET Core one, through
 * FilesHelper.CleanOutputDir whichever target was built, and always reports success.
 */
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using DevExpress.Build.XamlResourceProcessing.Helpers;

namespace DevExpress.Build.XamlResourceProcessing {
    public class CleanXamlTask : Task {
        public override bool Execute() {
            FilesHelper.CleanOutputDir(CreateInMemoryThemeCloneTask.defaultTempThemeFolder);
            FilesHelper.CleanOutputDir(CreateInMemoryThemeCloneTask.netcoreTempThemeFolder);
            return true;
        }
    }
}
