/*
 * Defines exclusion categories for references, code and markup, a predicate delegate over an
 * MSBuild task item and identity string, and a configuration exposing a validity flag and
 * per-category exclusion lists.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace ThemeSources {
    internal enum ExcludeKey {
        Reference,
        Code,
        Markup,
    }
    internal delegate bool ExcludeMethod(ITaskItem item, string identity);

    public interface IThemeSourcesConfiguration {
        bool IsValid { get; }
        IEnumerable<string> ExcludeReferences { get; }
        IEnumerable<string> ExcludeCodeFiles { get; }
        IEnumerable<string> ExcludeMarkupFiles { get; }
    }
}
