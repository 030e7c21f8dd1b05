/*
 * In-memory border patch. For each page flagged for processing, it reads the XAML held in the
 * item's content metadata, runs it through one shared XAMLTransformer and writes the result back
 * into the same metadata. OutputPageMarkup holds the same item objects as PageMarkup. An XSLT
 * error stops the run and fails the task, while any other page error is logged against that page's
 * ItemSpec and the run continues.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Xml.Xsl;
using System.IO;
using DevExpress.Build.XamlResourceProcessing.Helpers;
using DevExpress.Xpf.Projects.Design.XAMLTransforming;

namespace DevExpress.Build.XamlResourceProcessing {
    public class XamlBorderPatcherTask2 : Task {
        public ITaskItem[] PageMarkup { get; set; }
        [Output]
        public ITaskItem[] OutputPageMarkup { get; set; }
        [Required]
        public string AssemblyName { get; set; }
        private string XSLTPath {
            get {
                return "DevExpress.Build.XamlResourceProcessing.XSLT.DXBorderXamlTransform.xslt";
            }
        }
        private string XSLTPathCore {
            get {
                return "DevExpress.Build.XamlResourceProcessing.XSLT.DXBorderXamlTransform.Core.xslt";
            }
        }
        public override bool Execute() {
            var actualXsltPath = AssemblyName.StartsWith("DevExpress.Xpf.Core.v1") ? XSLTPathCore : XSLTPath;
            try {
                // Built once and reused for every page. The file-based border task builds one per
                // page instead.
                var transformer = new XAMLTransformer(actualXsltPath);
                OutputPageMarkup = PageMarkup.Select(page => ProcessPage(page, transformer)).ToArray();
            } catch (Exception e) {
                // Get more details instead of TargetInvocationException
                Log.LogErrorFromException(e.InnerException != null ? e.InnerException : e);
                return false;
            }

            return OutputPageMarkup.Count() == PageMarkup.Count();
        }

        private ITaskItem ProcessPage(ITaskItem pageMarkup, XAMLTransformer transformer) {
            return ProcessPageCore(pageMarkup, transformer);
        }


        protected virtual ITaskItem ProcessPageCore(ITaskItem pageMarkup, XAMLTransformer transformer) {
            try {
                var shouldProcess = pageMarkup.GetMetadata(CreateInMemoryThemeCloneTask.MetadataShouldProcess) == "true";
                if(shouldProcess) {
                    string xaml = pageMarkup.GetMetadata(CreateInMemoryThemeCloneTask.MetadataContentName);
                    // Overwrites the content on the input item itself, so later tasks reading this
                    // metadata see the patched XAML.
                    pageMarkup.SetMetadata(CreateInMemoryThemeCloneTask.MetadataContentName, XamlBorderPatcherHelper.Process(xaml, transformer));
                }
            } catch (XsltException ex) {
                var errBuilder = new StringBuilder();
                errBuilder.AppendLine(String.Format("File: {0}{1}Line:{2}, position {3}",
                    pageMarkup.ItemSpec, Environment.NewLine, ex.LineNumber, ex.LinePosition));
                errBuilder.AppendLine(ex.Message);
                throw new Exception(errBuilder.ToString());
            } catch (Exception e) {
                // The page keeps its unpatched content and still appears in the output, and
                // Execute can still return true.
                Log.LogErrorFromException(e.InnerException != null ? e.InnerException : e, false, false, pageMarkup.ItemSpec);
            }
            return pageMarkup;
        }
    }
}
