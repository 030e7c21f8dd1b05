/*
 * Builds MSBuild task items from strings, either by overwriting an existing item's spec in place
 * and returning that item, or by creating a new TaskItem.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace DevExpress.Build.XamlResourceProcessing.Helpers {
    internal static class TasksHelper {
        public static ITaskItem InitTaskItem(ITaskItem ti, string data) {
            ti.ItemSpec = data;
            return ti;
        }
        public static ITaskItem CreateTaskItem(string data) {
            return new TaskItem(data);
        }
    }
}
