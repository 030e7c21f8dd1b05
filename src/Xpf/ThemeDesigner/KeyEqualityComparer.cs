/*
 * Compares values of T by a key taken from each one, so set and grouping operations can match
 * items by a chosen member; the key's own Equals and GetHashCode decide, and a null key throws.
 */
using System;
using System.Collections.Generic;

namespace DevExpress.Xpf.ThemeDesigner {
    public class KeyEqualityComparer<T> : IEqualityComparer<T> {
        readonly Func<T, object> keyExtractor;

        public KeyEqualityComparer(Func<T, object> keyExtractor) {
            this.keyExtractor = keyExtractor;
        }

        #region IEqualityComparer<T>

        public bool Equals(T x, T y)
        {
            return keyExtractor(x).Equals(keyExtractor(y));
        }

        public int GetHashCode(T obj)
        {
            return keyExtractor(obj).GetHashCode();
        }

        #endregion
    }
}
