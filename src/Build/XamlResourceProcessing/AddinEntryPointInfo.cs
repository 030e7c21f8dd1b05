/*
 * Runs a semicolon-separated list of build add-in assemblies over a set of XAML page items. Each
 * add-in receives the items returned by the one before it, so the add-ins apply in the order
 * listed. Build and Save follow the same path. Each location is resolved to a file path, either
 * directly or from a registry value, and every resolved file must exist before any is loaded. Each
 * assembly is then loaded and its one entry-point type is found by attribute name. An instance is
 * created and its public Build or Save method is called by reflection with the items and a
 * parameter dictionary.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Windows.Markup;
using System.Reflection;
using System.Collections;
using System.Xaml;
using Microsoft.Win32;
using System.Globalization;

namespace DevExpress.Build.XamlResourceProcessing {
    public static class AddinEntryPointInfo {
        /// <summary>
        /// This is matched as a prefix of the attribute's full type name, so the add-in's attribute
        /// type is found without this assembly referencing it.
        /// </summary>
        static readonly string AddinEntryPointAttribute = "DevExpress.Xpf.ThemeDesigner.Build.AddinEntryPointAttribute";
        public static ITaskItem[] Build(string buildAddinsLocation, ITaskItem[] pageMarkup, bool enableQuickPreview, string colorScheme, string buildAddinsSettings, TaskLoggingHelper log) {
            if (string.IsNullOrEmpty(buildAddinsLocation))
                throw new ArgumentException("The Theme Designer build add-ins folder is not specified.");
            // An entry starting with HKEY is read as a registry key plus a value name. For
            // HKEY_CURRENT_USER\Software\A\Path, the key is HKEY_CURRENT_USER\Software\A and the
            // value name is Path. A missing value yields null, which then fails the existence
            // check below.
            var addinsLocations = buildAddinsLocation
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.StartsWith("HKEY") ? (string)Registry.GetValue(Path.GetDirectoryName(x), Path.GetFileName(x), null) : x).ToList();
            // Every location is checked before any assembly is loaded. If the string holds only
            // separators, the list is empty, All returns true, the loop is skipped and pageMarkup
            // comes back unchanged.
            if (!addinsLocations.All(File.Exists))
                throw new ArgumentException("The specified add-ins cannot be found.");
            var result = pageMarkup;
            foreach (var addinAssemblyPath in addinsLocations) {
                var asm = Assembly.LoadFrom(addinAssemblyPath);
                // Single throws when no type, or more than one type, carries a matching attribute.
                var type = asm.GetTypes().Single(x => x.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().FullName.StartsWith(AddinEntryPointAttribute)) != null);
                if(type == null)
                    throw new ArgumentException("Cannot find the add-in entry point in the " + addinAssemblyPath + " assembly.");
                var buildMethod = type.GetMethod("Build", BindingFlags.Public | BindingFlags.Instance);
                if (buildMethod == null)
                    throw new ArgumentException("The Build method cannot be found in the entry point. This error can occur when the Theme Designer and WPF Subscription versions are incompatible. Download and install the latest Theme Designer (https://www.devexpress.example/products/net/controls/wpf/themes/) to build the theme.");
                // The add-in reads these keys by name, and the caller's logging helper is passed
                // to it as the Log entry.
                IDictionary<string, object> buildParameters = new Dictionary<string, object> {
                    { "EnableThemeDesignerBuild", true },
                    { "EnableQuickPreview", enableQuickPreview },
                    { "ColorScheme", colorScheme },
                    { "BuildAddinsSettings", buildAddinsSettings },
                    { "Log", log }
                };
                // A new entry-point instance is created for every call. The returned array
                // replaces result, so the next add-in works on it. Exceptions thrown inside the
                // add-in reach the caller wrapped in a TargetInvocationException.
                result = (ITaskItem[])buildMethod.Invoke(Activator.CreateInstance(type), BindingFlags.Public | BindingFlags.Instance, null, new object[] { result, buildParameters }, CultureInfo.CurrentCulture);
            }
            return result;
        }
        /// <summary>
        /// Works step for step like Build, but calls each add-in's Save method, and its dictionary
        /// has no EnableQuickPreview entry.
        /// </summary>
        public static ITaskItem[] Save(string buildAddinsLocation, ITaskItem[] pageMarkup, string colorScheme, string buildAddinsSettings, TaskLoggingHelper log) {
            if (string.IsNullOrEmpty(buildAddinsLocation))
                throw new ArgumentException("The Theme Designer build add-ins folder is not specified.");
            var addinsLocations = buildAddinsLocation
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.StartsWith("HKEY") ? (string)Registry.GetValue(Path.GetDirectoryName(x), Path.GetFileName(x), null) : x).ToList();
            if (!addinsLocations.All(File.Exists))
                throw new ArgumentException("The specified add-ins cannot be found.");
            var result = pageMarkup;
            foreach (var addinAssemblyPath in addinsLocations) {
                var asm = Assembly.LoadFrom(addinAssemblyPath);
                var type = asm.GetTypes().Single(x => x.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().FullName.StartsWith(AddinEntryPointAttribute)) != null);
                if (type == null)
                    throw new ArgumentException("Cannot find the add-in entry point in the " + addinAssemblyPath + " assembly.");
                var saveMethod = type.GetMethod("Save", BindingFlags.Public | BindingFlags.Instance);
                if (saveMethod == null)
                    throw new ArgumentException("The Save method cannot be found in the entry point. This error can occur when the Theme Designer and WPF Subscription versions are incompatible. Download and install the latest Theme Designer (https://www.devexpress.example/products/net/controls/wpf/themes/) to build the theme.");
                IDictionary<string, object> buildParameters = new Dictionary<string, object> {
                    { "EnableThemeDesignerBuild", true },
                    { "ColorScheme", colorScheme },
                    { "BuildAddinsSettings", buildAddinsSettings },
                    { "Log", log }
                };
                result = (ITaskItem[])saveMethod.Invoke(Activator.CreateInstance(type), BindingFlags.Public | BindingFlags.Instance, null, new object[] { result, buildParameters }, CultureInfo.CurrentCulture);
            }
            return result;
        }
    }
}
