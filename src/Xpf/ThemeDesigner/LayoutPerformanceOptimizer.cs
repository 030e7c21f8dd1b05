/*
 * Reaches through reflection into PresentationCore internals to get the layout manager tied to a
 * dispatcher and empty its list of automation event entries by removing the head entry repeatedly.
 * It depends on the internal names "ContextLayoutManager", "From", "AutomationEvents", "_count",
 * "_head" and "Remove"; if one is not found the lookup returns null and the next step throws.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace DevExpress.Xpf.ThemeDesigner {
    using System;

    public static class LayoutPerformanceOptimizer {

        public static void RemoveAutomationClients(Dispatcher dispatcher) {
            Assembly presentationCore = Assembly.GetAssembly(typeof(ContentElement));
            Type contextLayoutManagerType = presentationCore.GetType("System.Windows.ContextLayoutManager");
            MethodInfo fromMethodInfo = contextLayoutManagerType.GetMethod("From", BindingFlags.NonPublic | BindingFlags.Static);
            object instance = fromMethodInfo.Invoke(null, new object[] { dispatcher });
            PropertyInfo automationEventsPropInfo = instance.GetType().GetProperty("AutomationEvents", BindingFlags.Instance | BindingFlags.NonPublic);
            object automationEvents = automationEventsPropInfo.GetValue(instance, null);
            FieldInfo countFieldInfo = automationEvents.GetType().GetField("_count", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo headFieldInfo = automationEvents.GetType().GetField("_head", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo removeMethodInfo = automationEvents.GetType().GetMethod("Remove", BindingFlags.Instance | BindingFlags.NonPublic);
            // The loop ends only once Remove has brought _count down to zero.
            while ((int)countFieldInfo.GetValue(automationEvents) > 0) {
                object head = headFieldInfo.GetValue(automationEvents);
                removeMethodInfo.Invoke(automationEvents, new object[] { head });
            }
        }
    }
}
