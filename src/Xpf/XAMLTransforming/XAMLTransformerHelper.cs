/*
 * Packs XAML by running the embedded PackXaml stylesheet over the source stream and writing UTF-8
 * XML to the output stream, without resolving external DTDs or entities.
 */
using System.IO;
using System.Text;
using System.Xml;
using DevExpress.Xpf.Projects.Design.XAMLTransforming;

namespace DevExpress.Xpf.XAMLTransforming {
    public class XamlTransformerHelper {

        public static void Transform(Stream source, Stream output) {
            using(var reader = new XmlTextReader(source)) {
                reader.XmlResolver = null;
                XmlTextWriter writer = new XmlTextWriter(output, new UTF8Encoding());
                XAMLTransformer transformer = new XAMLTransformer("DevExpress.Build.XamlResourceProcessing.XSLT.PackXaml.xslt");
                transformer.Transform(reader, writer);
            }
        }
    }
}
