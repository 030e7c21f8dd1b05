/*
 * Runs XSLT stylesheets stored as embedded resources over XML. Each stylesheet is compiled once
 * per resource name into a static cache shared by all instances, and includes or imports inside it
 * are loaded from embedded resources through EmbeddedResourceResolver. An instance can carry its
 * own XSLT parameters, which Transform passes along when any were added.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using System.Reflection;
using System.IO;

namespace DevExpress.Xpf.Projects.Design.XAMLTransforming
{
    public class EmbeddedResourceResolver : XmlUrlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // Only the file name of the requested URI is kept, and it is looked up under the
            // wpf2sl.XSLT resource prefix. GetManifestResourceStream returns null when no such
            // resource exists.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("wpf2sl.XSLT." + Path.GetFileName(absoluteUri.AbsolutePath));
        }
    }

    public class XAMLTransformer
    {

        private XslCompiledTransform compiledTransform;
        private static Dictionary<string, XslCompiledTransform> cache = new Dictionary<string, XslCompiledTransform>();
        public XAMLTransformer(string transformUri)
        {
            // Lookup, compile and insert all happen under one lock, so concurrent constructors
            // compile a given stylesheet only once.
            lock (cache)
            {
                if (!cache.TryGetValue(transformUri, out compiledTransform))
                {
                    compiledTransform = new XslCompiledTransform();
                    // Enables the XSLT document() function and embedded script blocks in the
                    // stylesheet.
                    XsltSettings settings = new XsltSettings(true, true);

                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(transformUri))
                    {
                        EmbeddedResourceResolver resolver = new EmbeddedResourceResolver();

                        using (XmlTextReader xr = new XmlTextReader(stream))
                        {
                            compiledTransform.Load(xr, settings, resolver);
                        }
                    }
                    cache.Add(transformUri, compiledTransform);
                }
            }
        }
        public XAMLTransformer(string transformUri, string pName, string pNamespaceUri, object parameter)
            : this(transformUri)
        {
            XsltArgumentList.AddParam(pName, pNamespaceUri, parameter);
        }

        XsltArgumentList xsltArgumentList;
        public void Transform(XmlReader source, XmlWriter target)
        {
            if (xsltArgumentList == null)
                compiledTransform.Transform(source, target);
            else
                compiledTransform.Transform(source, xsltArgumentList, target);
        }
        /// <summary>
        /// The argument list belongs to this instance and is created on first use, so a shared
        /// compiled stylesheet can run with different parameters.
        /// </summary>
        public XsltArgumentList XsltArgumentList { get { if (xsltArgumentList == null) xsltArgumentList = new XsltArgumentList(); return xsltArgumentList; } }


    }


}
