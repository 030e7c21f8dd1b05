/*
 * Provides MSBuild tasks that select XAML files and check them. XAMLResourceValidationTask outputs
 * the .xaml resources that are not also listed as pages. XAMLValidationTask keeps the .xaml input
 * files, drops those whose path contains an Exclude entry from XamlValidation.conf, and hands the
 * rest to XAMLValidator. The validator runs each file through the embedded validation stylesheet
 * with an XmlnsProcessingWriter, then scans the output line by line for marker strings. Each hit
 * becomes an error or warning record with a file and line, which the task logs before still
 * returning true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.Build.Framework;
using System.Collections;
using Microsoft.Build.Utilities;
using DevExpress.Xpf.Projects.Design.XAMLTransforming;
using System.Xml;

namespace DevExpress.Xpf.Projects.Design.XAMLValidation
{
    public class XAMLResourceValidationTask : Task
	{
        ITaskItem[] inputResources;
        public ITaskItem[] InputResources
		{
            get { return inputResources; }
			set { inputResources = value; }
		}

        ITaskItem[] inputPages;
        public ITaskItem[] InputPages
        {
            get { return inputPages; }
            set { inputPages = value; }
        }

        ITaskItem[] outputPages;

        [Output]
        public ITaskItem[] OutputPages
        {
            get { return outputPages; }
        }


		public override bool Execute()
		{
			ArrayList filteredResources = new ArrayList();
			foreach (ITaskItem item in inputResources)
			{
				// Only items whose string form ends in .xaml, compared case-sensitively, are kept.
				if (item.ToString().EndsWith(".xaml"))
					filteredResources.Add(item);
			}

			if (inputPages != null)
			{
				foreach (ITaskItem item in inputPages)
				{
					// An item also listed in InputPages is removed, so pages never reach
					// OutputPages.
					if (filteredResources.Contains(item))
						filteredResources.Remove(item);
				}
			}

			outputPages = (ITaskItem[])filteredResources.ToArray(typeof(ITaskItem));

			return true;
		}
	}

	public class XAMLValidationTask : Task
	{
        ITaskItem[] inputFiles;

        XAMLValidator validator;

        public ITaskItem[] InputFiles
        {
			get { return inputFiles; }
			set { inputFiles = value; }
		}

		public XAMLValidationTask()
		{
            validator = new XAMLValidator();
		}

        public bool StartValidation(ArrayList fileList, string configFilePath)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(configFilePath);
            List<string> excludePaths = new List<string>();
            // Exclude entries are read only from elements directly under each top-level node, such
            // as an Exclude child of the root element; deeper Exclude elements are ignored.
            foreach (XmlNode node in xDoc.ChildNodes)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        if (childNode.Name == "Exclude")
                            excludePaths.Add(childNode.InnerText);
                    }
                }
            }
            // Removals go to a copy, so fileList can still be enumerated while files are dropped.
            ArrayList remainingFiles = new ArrayList(fileList);
            foreach (string excludePath in excludePaths)
            {
                foreach (object file in fileList)
                {
                    // An empty entry is skipped because every path contains the empty string, so
                    // it would exclude every file.
                    if (excludePath != string.Empty)
                        if (file.ToString().Contains(excludePath))
                            remainingFiles.Remove(file);
                }
            }
            // The validator is created once per task, so its ExceptionList keeps the records of
            // every Validate call made on it.
            return validator.Validate(remainingFiles);
        }

		public override bool Execute()
		{
            bool validationResult;
			ArrayList filteredResources = new ArrayList();
			foreach (ITaskItem item in inputFiles)
			{
                if (item.ItemSpec.EndsWith(".xaml"))
					filteredResources.Add(item);
			}

            // The relative path is resolved against the process's current directory, and
            // XmlDocument.Load throws if the file is not there.
            validationResult = StartValidation(filteredResources, "XamlValidation.conf");
            // Validate returns false for warnings as well as errors, so both kinds are logged
            // here.
            if (!validationResult)
            {
                foreach (XAMLException ex in validator.ExceptionList)
                {
                    switch (ex.Type)
                    {
                        case ExceptionType.Error:
                            Log.LogError(null, string.Empty, string.Empty, ex.FileName, ex.LineNumber, 0, 0, 0, ex.Text);
                            break;
                        case ExceptionType.Warning:
                            Log.LogWarning(null, string.Empty, string.Empty, ex.FileName, ex.LineNumber, 0, 0, 0, ex.Text);
                            break;
                    }
                }
            }
			// Logged errors do not change the return value.
			return true;
		}
	}

    public class XAMLValidator
    {
        /// <summary>
        /// Marker strings searched for in the transformed output; each one maps to a message in
        /// XAMLValidationConstants.
        /// </summary>
        const string xTypeError = "_xTypeError_";
        const string borderThicknessWarning = "_BorderThicknessWarning_";
        const string marginWarning = "_MarginWarning_";
        const string paddingWarning = "_PaddingWarning_";

        List<XAMLException> exceptionList;

        public XAMLValidator()
        {
            exceptionList = new List<XAMLException>();
        }

        public List<XAMLException> ExceptionList
        {
            get { return exceptionList; }
        }

        public bool Validate(ArrayList validationFileList)
        {
            bool isValid = true;
            int lineNumber = 0;

            for (int i = 0; i < validationFileList.Count; i++)
            {
                string validationFile = validationFileList[i].ToString();
                string xmlNamespacesCleanedCode = CheckFile(validationFile, out lineNumber);

                System.IO.StringReader reader = new System.IO.StringReader(xmlNamespacesCleanedCode);
                while (true)
                {
                    // Peek only detects the end of input. It consumes nothing, so text holds the
                    // whole line.
                    int actualCharacter = reader.Peek();
                    if (actualCharacter == -1)
                    {
                        break;
                    }
                    string text = reader.ReadLine();
                    lineNumber++;

                    if (text.Contains(xTypeError))
                    {
                        exceptionList.Add(new XAMLException(ExceptionType.Error, validationFile, XAMLValidationConstants.XTypeErrorText, lineNumber));
                        isValid = false;
                    }

                    if (text.Contains(borderThicknessWarning))
                    {
                        exceptionList.Add(new XAMLException(ExceptionType.Warning, validationFile, XAMLValidationConstants.BorderThicknessWarningText, lineNumber));
                        isValid = false;
                    }

                    if (text.Contains(marginWarning))
                    {
                        exceptionList.Add(new XAMLException(ExceptionType.Warning, validationFile, XAMLValidationConstants.MarginWarningText, lineNumber));
                        isValid = false;
                    }

                    if (text.Contains(paddingWarning))
                    {
                        exceptionList.Add(new XAMLException(ExceptionType.Warning, validationFile, XAMLValidationConstants.PaddingWarningText, lineNumber));
                        isValid = false;
                    }
                }
            }

            return isValid;
        }

        private string CheckFile(string validationFileName, out int lineCount)
        {
            string result = string.Empty;
            int sourceCodeLineCount = 0;
            int xmlNamespacesCleanedCodeLineCount = 0;

            using (StreamReader reader = new StreamReader(validationFileName))
                sourceCodeLineCount = GetLines(reader);

            // A new transformer is made per file, but the stylesheet is compiled only once per
            // process through the static cache.
            XAMLTransformer transform = new XAMLTransformer("DevExpress.Build.XamlResourceProcessing.XSLT.validation.xslt");
            MemoryStream memStr = new MemoryStream();

            using (FileStream inputFileStr = new FileStream(validationFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 81920))
            {
                using (XmlTextReader source = new XmlTextReader(inputFileStr))
                {
                    // With no resolver, external DTDs and entities referenced by the file are not
                    // fetched.
                    source.XmlResolver = null;
                    XmlnsProcessingWriter target = new XmlnsProcessingWriter(memStr, System.Text.Encoding.UTF8);
                    transform.Transform(source, target);
                }
            }

            // The stream is rewound before counting and again before reading the text, because
            // each pass consumes it.
            memStr.Seek(0, SeekOrigin.Begin);
            StreamReader memStreamReader = new StreamReader(memStr);
            xmlNamespacesCleanedCodeLineCount = GetLines(memStreamReader);

            memStr.Seek(0, SeekOrigin.Begin);
            result = new StreamReader(memStr).ReadToEnd();
            // The offset is source lines minus output lines, and it is negative when the output is
            // longer.
            lineCount = sourceCodeLineCount - xmlNamespacesCleanedCodeLineCount;
            return result;
        }

        /// <summary>
        /// Counts ReadLine calls until Peek reports the end. An empty stream gives 0, and a final
        /// line break does not add an empty line.
        /// </summary>
        private int GetLines(StreamReader r)
        {
            int lineCount = 0;
            while (true)
            {
                int actualChar = r.Peek();
                if (actualChar == -1)
                {
                    break;
                }
                r.ReadLine();
                lineCount++;
            }
            return lineCount;
        }

    }

    /// <summary>
    /// A plain record of one finding, not a System.Exception. It is set in the constructor and
    /// read-only afterwards.
    /// </summary>
    public class XAMLException
    {
        ExceptionType type;
        string text;
        string fileName;
        int lineNumber;

        public XAMLException(ExceptionType type, string fileName, string text, int lineNumber)
        {
            this.fileName = fileName;
            this.type = type;
            this.text = text;
            this.lineNumber = lineNumber;
        }

        public ExceptionType Type { get { return type; } }
        public string Text { get { return text; } }
        public string FileName { get { return fileName; } }
        public int LineNumber { get { return lineNumber; } }
    }

    public class XAMLValidationConstants
    {
        public const string XTypeErrorText = "Validation Error: You can not use 'Type=' in the DefaultStyleThemeKey without the x:Type markup extension.";
        public const string BorderThicknessWarningText = "Validation Warning: Default value of BorderThickness.";
        public const string MarginWarningText = "Validation Warning: Default value of Margin.";
        public const string PaddingWarningText = "Validation Warning: Default value of Padding.";
    }
}
