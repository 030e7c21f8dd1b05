/*
 * Runs a XAML string through an XSLT-based XAMLTransformer and returns the transformed text. The
 * one-argument overload builds a new transformer from the embedded border stylesheet on every
 * call, while the second overload reuses a transformer the caller supplies.
 */
using System;
using System.Text;
using System.Xml.Xsl;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using DevExpress.Xpf.Projects.Design.XAMLTransforming;

namespace DevExpress.Build.XamlResourceProcessing
{
    public static class XamlBorderPatcherHelper
    {
        private static String XSLTPath
        {
            get
            {
                return "DevExpress.Build.XamlResourceProcessing.XSLT.DXBorderXamlTransform.xslt";
            }
        }

        public static String Process(String inputString)
        {
            return Process(inputString, new XAMLTransformer(XSLTPath));
        }

        public static String Process(String inputString, XAMLTransformer transformer)
        {
            // The writer appends into this builder, so it holds the full result once the reader
            // and writer are disposed.
            StringBuilder resultString = new StringBuilder(inputString.Length);
            using (XmlTextReader reader = new XmlTextReader(new StringReader(inputString)))
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(resultString)))
            {
                transformer.Transform(reader, writer);
            }
            return resultString.ToString();
        }
    }
}
