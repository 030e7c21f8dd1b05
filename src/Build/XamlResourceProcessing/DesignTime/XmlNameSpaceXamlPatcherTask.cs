/*
 * MSBuild task that copies each XAML page into OutputPath, retargeted to the library version of
 * the referenced data assembly. Execute works out the version token and the versioned xmlns once.
 * ProcessPage then rewrites each page's text, writes the copy and returns an item carrying the
 * page's metadata, and these items form OutputPages.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DevExpress.Build.XamlResourceProcessing.DesignTime
{
    public class XmlNameSpaceXamlPatcherTask : Task
    {
        const string XmlnsCoreValue = "http://schemas.devexpress.com/winfx/2008/xaml/";
        const string versionRegExp = @"v\d{2}\.\d{1}";

        [Required]
        public ITaskItem[] PageMarkup { get; set; }

        [Required]
        public ITaskItem AssemblyName { get; set; }

        [Required]
        public ITaskItem[] References { get; set; }

        [Required]
        public string OutputPath { get; set; }

        [Output]
        public ITaskItem[] OutputPages { get; private set; }

        public override bool Execute()
        {
            var devexpressReferences = from reference in References
                                       let fileName = reference.GetMetadata("Filename")
                                       where fileName.StartsWith("DevExpress.Data.v")
                                       select fileName;
            // Single throws unless exactly one reference has this prefix.
            string dataAssemblyFileName = devexpressReferences.Single();
            string version = Regex.Match(dataAssemblyFileName, versionRegExp).Value;
            // For a token v12.3, Remove(0, 1) yields 12.3, which replaces 2008 in the namespace;
            // an empty match makes Remove throw.
            string patchedXmlNamespace = XmlnsCoreValue.Replace("2008", version.Remove(0, 1));
            string assemblyName = AssemblyName.GetMetadata("Identity");
            this.OutputPages =
                (from page in PageMarkup select ProcessPage(page, version, patchedXmlNamespace, assemblyName))
                .ToArray();
            return true;
        }

        ITaskItem ProcessPage(ITaskItem page, string version, string patchedXmlNamespace, string assemblyName)
        {
            string fullPath = page.GetMetadata("FullPath");
            string linkItem = page.GetMetadata("Link");
            if(string.IsNullOrEmpty(linkItem))
                linkItem = page.ItemSpec;
            // Path.Combine would return a rooted link unchanged, so only its file name is kept,
            // which keeps the copy inside OutputPath.
            if(Path.IsPathRooted(linkItem))
                linkItem = Path.GetFileName(linkItem);
            string outputPath = Path.Combine(this.OutputPath, linkItem);
            DirectoryInfo directory = Directory.GetParent(outputPath);
            if (!directory.Exists) directory.Create();
            StringBuilder fileMarkupContent = new StringBuilder(File.ReadAllText(fullPath));
            var prefix = string.Format("{0};", assemblyName);
            // For assembly A.DesignTools, the text A.Design; becomes A.DesignTools;. When the name
            // has no DesignTools, this replaces a string with itself.
            fileMarkupContent.Replace(prefix.Replace("DesignTools", "Design"), prefix);
            fileMarkupContent.Replace(XmlnsCoreValue, patchedXmlNamespace);
            using (StreamWriter writer = File.CreateText(outputPath))
            {
                // Only version tokens inside ;assembly= values are replaced, so other text that
                // matches the token pattern stays as it is.
                string patchedXaml = Regex.Replace(fileMarkupContent.ToString(),
                          string.Format(@";assembly=\S*{0}\S*", versionRegExp),
                          m => Regex.Replace(m.Value, versionRegExp, version));
                writer.Write(patchedXaml);
            }
            var result = new TaskItem(outputPath);
            // Link is set after the copy so the computed value overrides the page's own.
            page.CopyMetadataTo(result);
            result.SetMetadata("Link", linkItem);
            return result;
        }
    }
}
