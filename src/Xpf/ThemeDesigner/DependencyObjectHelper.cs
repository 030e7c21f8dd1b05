using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace DevExpress.Xpf.ThemeDesigner {
    public static class DependencyObjectHelper {
        /// <summary>
        /// Writes each loaded assembly's name, a blank line, then the names of all public UIElement
        /// types. GetTypes can throw for assemblies that fail to load.
        /// </summary>
        public static void SaveAllVisualTypesNamesToFile(string filePath) {
            List<Type> lstVType = new List<Type>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies) {
                lstVType.AddRange(assembly.GetTypes().Where(t => typeof(UIElement).IsAssignableFrom(t) && t.IsPublic));
            }
            using (FileStream fl = new FileStream(filePath, FileMode.Create))
            using (StreamWriter sw = new StreamWriter(fl)) {
                foreach (var assembly in assemblies) {
                    sw.WriteLine(assembly.GetName());
                }
                sw.WriteLine();
                foreach (Type t in lstVType) {
                    sw.WriteLine(t.Name);
                }
            }
        }
    }
}
