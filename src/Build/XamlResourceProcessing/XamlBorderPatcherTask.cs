/*
 * MSBuild task that applies the border XSLT transform to each page's source XAML file. It writes
 * each result to an internal file path derived from the source and returns items pointing at the
 * transformed files. For each transformed file it also records the matching BAML path under
 * OutputPath and exposes the list as FullBamlsList. The first page that throws stops the run, its
 * error is logged, and the task fails.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Xml.Xsl;
using System.Xml;
using System.IO;
using System.Collections;
using DevExpress.Build.XamlResourceProcessing.Helpers;
using DevExpress.Xpf.Projects.Design.XAMLTransforming;

namespace DevExpress.Build.XamlResourceProcessing
{
    public class XamlBorderPatcherTask : Task
    {
        ITaskItem[] _pagemarkupFiles;
        ITaskItem[] _outputPageMarkup;
        ITaskItem[] _fullBamlsList;
        String _outputDir;
        String _assemblyName;
        public ITaskItem[] PageMarkup
        {
            get { return _pagemarkupFiles; }
            set { _pagemarkupFiles = value; }
        }
        [Output]
        public ITaskItem[] OutputPageMarkup
        {
            get { return _outputPageMarkup; }
            set { _outputPageMarkup = value; }
        }
        [Output]
        public ITaskItem[] FullBamlsList
        {
            get { return _fullBamlsList; }
            set { _fullBamlsList = value; }
        }
        [Required]
        public String OutputPath
        {
            get { return _outputDir; }
            set { _outputDir = value; }
        }
        [Required]
        public String AssemblyName
        {
            get { return _assemblyName; }
            set { _assemblyName = value; }
        }

        /// <summary>
        /// Reset at the start of Execute and filled by ProcessPageCore. It is untyped, so its items
        /// are copied into an ITaskItem array at the end.
        /// </summary>
        private ArrayList BamlsList { get; set; }

        private string XSLTPath
        {
            get
            {
                return "DevExpress.Build.XamlResourceProcessing.XSLT.DXBorderXamlTransform.xslt";
            }
        }

        private string XSLTPathCore
        {
            get
            {
                return "DevExpress.Build.XamlResourceProcessing.XSLT.DXBorderXamlTransform.Core.xslt";
            }
        }
        public override bool Execute()
        {
            BamlsList = new ArrayList();
            // An assembly name that begins with DevExpress.Xpf.Core.v1 gets the Core stylesheet.
            // Any other name, including other DevExpress.Xpf assemblies, gets the general one.
            var actualXsltPath = AssemblyName.StartsWith("DevExpress.Xpf.Core.v1") ? XSLTPathCore : XSLTPath;
            try
            {
                string tempFolderPath = Path.Combine(Path.GetTempPath() + Path.GetRandomFileName());
                // ToArray forces every page through ProcessPage inside this try, so a thrown
                // exception is caught here and does not escape later.
                OutputPageMarkup = PageMarkup.Select(page => ProcessPage(page, actualXsltPath, tempFolderPath )).ToArray();
            }
            catch (Exception e)
            {
                // Get more details instead of TargetInvocationException
                Log.LogErrorFromException(e.InnerException != null ? e.InnerException : e);
                return false;
            }

            // Reached only when no page threw, so the list holds one BAML item per page.
            FullBamlsList = (ITaskItem[])BamlsList.ToArray(typeof(ITaskItem));
            return OutputPageMarkup.Count() == PageMarkup.Count();
        }
        /// <summary>
        /// Forwards to the virtual ProcessPageCore, so a derived task can replace the per-page
        /// work.
        /// </summary>
        ITaskItem ProcessPage(ITaskItem pageMarkup, string xsltPath, string tempFolderPath)
        {
            return this.ProcessPageCore(pageMarkup, xsltPath, tempFolderPath);
        }
        protected virtual ITaskItem ProcessPageCore(ITaskItem pageMarkup, string xsltPath, string tempFolderPath)
        {
            string fileName = FilesHelper.GetSourceFilePath(pageMarkup);
            string tempFileName = FilesHelper.GetInternalFilePathByFilePath(fileName);
            // This runs before the target is opened with FileMode.Create, which truncates any
            // existing file.
            FilesHelper.ResetReadOnly(tempFileName);
            string bamlFilePath;
            try
            {
                using (var source = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 0x14000))
                using (var output = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read, 0x14000))
                { 
                    Transform(source, output, xsltPath);
                }
            }
            catch(XsltException ex)
            {
                // The rethrown exception's message names the source file and the XsltException's
                // line and position. The original exception is not attached as inner, so Execute
                // logs this message.
                var errBuilder = new StringBuilder();
                errBuilder.AppendLine(String.Format("File: {0}{1}Line:{2}, position {3}",
                    fileName, Environment.NewLine, ex.LineNumber, ex.LinePosition));
                errBuilder.AppendLine(ex.Message);
                throw new Exception(errBuilder.ToString());
            }
            catch(XmlException ex)
            {
                // XML parse errors are rethrown with the source file name placed before the
                // parser's message.
                throw new Exception(String.Format("File: {0}{1}{2}", fileName, Environment.NewLine, ex.Message));
            }
            // Reached only after a successful transform, so a BAML entry is recorded only for
            // pages that were actually written.
            bamlFilePath = FilesHelper.GetCorrespondingBamlFilePath(tempFileName, OutputPath);
            BamlsList.Add(TasksHelper.CreateTaskItem(bamlFilePath));
            return TasksHelper.InitTaskItem(pageMarkup, tempFileName);
        }
        /// <summary>
        /// Builds a new XAMLTransformer for each page. The writer uses UTF8Encoding constructed
        /// without a byte order mark.
        /// </summary>
        private void Transform(Stream source, Stream output, String path)
        {
            using (XmlTextReader reader = new XmlTextReader(source))
            using (XmlTextWriter writer = new XmlTextWriter(output, new UTF8Encoding()))
            {
                XAMLTransformer xamlTransformer = new XAMLTransformer(path);
                xamlTransformer.Transform(reader, writer);
            }

        }
    }
}
