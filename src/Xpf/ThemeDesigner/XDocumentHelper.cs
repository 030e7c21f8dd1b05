/*
 * Loads an XDocument and, on any failure, throws a plain Exception carrying only the path and the
 * original message.
 */
using System;
using System.Xml.Linq;

namespace DevExpress.Xpf.ThemeDesigner {
    public static class XDocumentHelper {
        public static XDocument LoadXDocument(string path) {
            try {
                return XDocument.Load(path);
            } catch(Exception ex) {
                throw new Exception("\r\nParsing: " + path + "\r\nException:" + ex.Message);
            }
        }
    }
}
