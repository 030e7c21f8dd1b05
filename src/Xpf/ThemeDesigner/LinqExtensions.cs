/*
 * Runs an action over every item at once, unlike deferred LINQ operators, and returns the same
 * sequence for chaining; a null sequence becomes an empty one with no calls made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.Xpf.ThemeDesigner {
    public static class LinqExtensions {
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> enumerable,
                                                Action<T> action) {
            if (enumerable == null) return Enumerable.Empty<T>();
            foreach (var item in enumerable) {
                action(item);
            }
            return enumerable;
        }
    }
}
