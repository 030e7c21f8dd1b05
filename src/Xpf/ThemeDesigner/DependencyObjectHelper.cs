/*
 * Writes a text report of the UI element types loaded in the current AppDomain: first the full
 * name of every loaded assembly, then a blank line, then the simple name of each public
 * UIElement-derived type. An existing file at the path is overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace DevExpress.Xpf.ThemeDesigner {
    public static class DependencyObjectHelper {
        public static void SaveAllVisualTypesNamesToFile(string filePath) {
            List<Type> visualTypes = new List<Type>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies) {
                // IsPublic is false for nested types, so only top-level public types are listed.
                visualTypes.AddRange(assembly.GetTypes().Where(t => typeof(UIElement).IsAssignableFrom(t) && t.IsPublic));
            }
            using (FileStream stream = new FileStream(filePath, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(stream)) {
                foreach (var assembly in assemblies) {
                    writer.WriteLine(assembly.GetName());
                }
                writer.WriteLine();
                foreach (Type t in visualTypes) {
                    writer.WriteLine(t.Name);
                }
            }
        }
    }
}
