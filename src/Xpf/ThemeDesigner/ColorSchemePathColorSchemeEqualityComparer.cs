/*
 * Decides when two ColorLine values are the same entry: same runtime type, an equal File and an
 * ordinal-equal Path string, with the hash built from the same two members so set and dictionary
 * lookups agree with Equals.
 */
using System;
using System.Collections.Generic;
using DevExpress.ThemeDesigner.Themes;

namespace DevExpress.Xpf.ThemeDesigner {
    public sealed class ColorSchemePathColorSchemeEqualityComparer : IEqualityComparer<ColorLine> {
        #region IEqualityComparer<ColorLine>

        public bool Equals(ColorLine x, ColorLine y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null) return false;
            if (y == null) return false;
            if (x.GetType() != y.GetType()) return false;
            return Equals(x.File, y.File) && string.Equals(x.Path, y.Path);
        }

        public int GetHashCode(ColorLine obj)
        {
            return ((obj.File != null ? obj.File.GetHashCode() : 0) * 397) ^ (obj.Path != null ? obj.Path.GetHashCode() : 0);
        }

        #endregion
    }
}
