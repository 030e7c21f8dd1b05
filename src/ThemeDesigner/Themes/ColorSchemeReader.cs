/*
 * Turns color scheme JSON into a ColorScheme object graph and defines the value classes it holds:
 * the scheme's identity fields, a palette of named colors, and color lines that each tie a color
 * to a file and a path. ColorLine and PaletteColor override equality and hashing. A color line is
 * compared by file and path, and a palette entry by name, so the color value plays no part in
 * either. ColorsContainer and ColorNamespace are plain holders with no logic.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

namespace DevExpress.ThemeDesigner.Themes {
    public static class ColorSchemeReader {
        public static ColorScheme Deserialize(string json) {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The serializer's default length limit would reject large scheme strings, so it is
            // raised to the largest possible value.
            serializer.MaxJsonLength = Int32.MaxValue;
            return serializer.Deserialize<ColorScheme>(json);
        }
    }

    [DataContract]
    public class ColorScheme {
        [DataMember]
        public string Theme { get; set; }
        [DataMember]
        public string Hash { get; set; }
        [DataMember]
        public string BaseTheme { get; set; } 
        [DataMember]
        public string BaseThemeHash { get; set; }
        [DataMember]
        public string TemplatesFolder { get; set; }
        [DataMember]
        public string Guid { get; set; }
        [DataMember]
        public List<PaletteColor> Palette { get; set; }
        [DataMember]
        public List<ColorLine> Colors { get; set; }
    }
    
    [DataContract]
    public class ColorLine {
        [DataMember]
        public string File { get; set; }
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public string Color { get; set; }

        /// <summary>
        /// Two lines are equal when File matches ignoring case and Path matches exactly. Color is
        /// not compared, so the same file and path with different colors count as one line.
        /// </summary>
        public override bool Equals(object obj) {
            if (ReferenceEquals(this, obj))
                return true;
            if (this == null)
                return false;
            if (obj == null)
                return false;            
            ColorLine colorLine = (ColorLine)obj;
            return string.Equals(File, colorLine.File, StringComparison.OrdinalIgnoreCase) && string.Equals(Path, colorLine.Path);
        }
        public override int GetHashCode() {
            unchecked {
                
                // File is hashed with the same case-insensitive comparer that Equals uses, so
                // "Theme.xaml" and "theme.xaml" with one Path hash alike, as equal objects must. A
                // null part adds 0.
                int hashCode = File != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(File) : 0;
                // Multiplying by 397 before the XOR keeps swapped File and Path values from giving
                // the same hash. unchecked lets the product wrap on overflow instead of throwing.
                hashCode = (hashCode * 397) ^ (Path != null ? Path.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
    
    [DataContract]
    public class PaletteColor {
        [DataMember]
        public string Color { get; set; }
        [DataMember]
        public string ColorName { get; set; }

        /// <summary>
        /// Only ColorName decides equality, compared ordinally, and two null names are equal.
        /// GetHashCode hashes the same field to stay consistent.
        /// </summary>
        public override bool Equals(object obj) {
            if (ReferenceEquals(this, obj)) return true;
            if (this == null)
                return false;
            if (obj == null)
                return false;
            PaletteColor paletteColor = (PaletteColor)obj;
            return object.Equals(ColorName, paletteColor.ColorName);
        }

        public override int GetHashCode() {
            return ColorName == null ? 0 : ColorName.GetHashCode();
        }
    }
    
    [DataContract]
    public class ColorsContainer {
        [DataMember]
        public string Theme { get; set; }
        [DataMember]
        public string BaseTheme { get; set; }
        [DataMember]
        public string Guid { get; set; }
        [DataMember]
        public ColorLine[] Colors { get; set; }
        [DataMember]
        public PaletteColor[] Palette { get; set; }
    }

    public class ColorNamespace {

        public string Prefix { get; set; }
        public string Uri { get; set; }
    }
}
