/*
 * Holds a serializable model of a theme's markup as a tree of Node objects, with one XamlFileInfo
 * per file, plus a map from source positions to the node that owns each tagged visual. Nodes link
 * through Parent and Children, and nothing here keeps the two ends in step, so whoever builds the
 * tree sets both. KeyInfo and XamlPositionInfo compare by value so that a freshly built key or
 * position finds an existing entry in a dictionary or list. Every type carries Serializable, so
 * the whole graph, back-references included, can go through binary serialization together.
 */
using System;
using System.Collections.Generic;

namespace DevExpress.Build.XamlResourceProcessing.XamlProcessors {
    /// <summary>
    /// The template model of a theme: one node tree per markup file, and the node that owns each
    /// tagged visual.
    /// </summary>
    [Serializable]
    public class ThemeInfo {
        public ThemeInfo() {
            XamlFilesInfo = new List<XamlFileInfo>();
            VisualToTemplate = new Dictionary<XamlPositionInfo, Node>();
        }
        public List<XamlFileInfo> XamlFilesInfo { get; private set; }
        /// <summary>
        /// Looked up by XamlPositionInfo value equality, so a position rebuilt from the same file,
        /// line and column finds the entry.
        /// </summary>
        public Dictionary<XamlPositionInfo, Node> VisualToTemplate { get; private set; }
    }

    [Serializable]
    public class Node {
        public Node() {
            Children = new List<Node>();
        }
        /// <summary>
        /// Adding a node to another's Children does not set this; both links are assigned
        /// separately.
        /// </summary>
        public Node Parent { get; set; }
        public List<Node> Children { get; private set; }
    }

    [Serializable]
    public class XamlFileInfo : Node {
        public string FileName { get; set; }
    }

    [Serializable]
    public class ResourceDictionaryInfo : Node {
        public string Source { get; set; }
    }

    [Serializable]
    public class NavigationInfo : Node {
        public NavigationInfo() {
            UsedKeys = new List<KeyInfo>();
        }
        public XamlPositionInfo XamlPosition { get; set; }
        public KeyInfo Key { get; set; }
        /// <summary>
        /// Keys this node refers to; since KeyInfo equality ignores Owner and position, a lookup
        /// matches a use against its definition.
        /// </summary>
        public List<KeyInfo> UsedKeys { get; private set; }
    }

    [Serializable]
    public class ResourceInfo : NavigationInfo {
    }

    [Serializable]
    public class RenderTemplateInfo : NavigationInfo {
    }

    [Serializable]
    public class ControlTemplateInfo : NavigationInfo {
    }

    [Serializable]
    public class DataTemplateInfo : NavigationInfo {
    }

    [Serializable]
    public class ItemsPanelTemplateInfo : NavigationInfo {
    }

    [Serializable]
    public class StyleInfo : NavigationInfo {
        public StyleInfo() {
            Setters = new List<SetterInfo>();
        }
        public KeyInfo BasedOnKey { get; set; }
        public List<SetterInfo> Setters { get; private set; }
    }

    /// <summary>
    /// A resource key as defined or used. Two keys are equal when their extension and key are, so
    /// a use finds its definition whatever else the markup extension holds.
    /// </summary>
    [Serializable]
    public class KeyInfo {
        public string FullKey { get; set; }
        public string KeyExtension { get; set; }
        public string Key { get; set; }
        public NavigationInfo Owner { get; set; }
        public XamlPositionInfo XamlPosition { get; set; }

        /// <summary>
        /// Only KeyExtension and Key take part; FullKey, Owner and XamlPosition are ignored, and
        /// two null values count as equal.
        /// </summary>
        public override bool Equals(object obj) {
            KeyInfo keyInfo = obj as KeyInfo;
            return keyInfo != null && string.Equals(KeyExtension, keyInfo.KeyExtension) && string.Equals(Key, keyInfo.Key);
        }
        /// <summary>
        /// Built from the same two fields as Equals, with null counting as 0, so equal keys always
        /// hash alike.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                return ((KeyExtension != null ? KeyExtension.GetHashCode() : 0) * 397) ^ (Key != null ? Key.GetHashCode() : 0);
            }
        }
    }

    /// <summary>
    /// A position in a markup file; its text form "file;line;position" is what the position
    /// attribute holds.
    /// </summary>
    [Serializable]
    public class XamlPositionInfo {
        readonly string fileName;
        readonly int line;
        readonly int position;

        public XamlPositionInfo(string fileName, int line, int position) {
            this.fileName = fileName;
            this.line = line;
            this.position = position;
        }

        public override bool Equals(object obj) {
            XamlPositionInfo info = obj as XamlPositionInfo;
            // The file name is compared ordinally, so "Themes\A.xaml" and "themes\a.xaml" are
            // different positions.
            return info != null && string.Equals(fileName, info.fileName) && line == info.line && position == info.position;
        }
        public override int GetHashCode() {
            unchecked {
                return (((fileName != null ? fileName.GetHashCode() : 0) * 397) ^ line) * 397 ^ position;
            }
        }
        public override string ToString() {
            // For ("Page.xaml", 3, 5) this yields "Page.xaml;3;5".
            return string.Format("{0};{1};{2}", fileName, line, position);
        }
    }

    /// <summary>
    /// Defines no Equals override, so two setters are equal only when they are the same instance.
    /// </summary>
    [Serializable]
    public class SetterInfo {
        readonly string property;
        readonly XamlPositionInfo position;

        public SetterInfo(string property, XamlPositionInfo position) {
            this.property = property;
            this.position = position;
        }
    }
}
