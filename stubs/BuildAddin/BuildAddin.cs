// Stand-in for the theme designer's build add-in, which is not this project's and can't be had
// here. XamlPatcherTask2 and SaveTempThemeCloneTask hand the pages to it in designer mode; it
// logs one message a page and returns the pages as they came.
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace DevExpress.Xpf.ThemeDesigner.Build {
    /// <summary>
    /// Marks the add-in's entry point; the tasks match it by its full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AddinEntryPointAttribute : Attribute {
    }

    [AddinEntryPoint]
    public class BuildAddin {
        public ITaskItem[] Build(ITaskItem[] pages, IDictionary<string, object> parameters) {
            return Log("Build", pages, parameters);
        }
        public ITaskItem[] Save(ITaskItem[] pages, IDictionary<string, object> parameters) {
            return Log("Save", pages, parameters);
        }

        static ITaskItem[] Log(string step, ITaskItem[] pages, IDictionary<string, object> parameters) {
            var log = (TaskLoggingHelper)parameters["Log"];
            foreach(var page in pages)
                log.LogMessage(MessageImportance.High, "Build add-in stand-in: {0} {1} with colour scheme '{2}'", step, page.ItemSpec, parameters["ColorScheme"]);
            return pages;
        }
    }
}
