/*
 * Declares an enum with exactly two members, Error and Warning, whose implicit underlying values
 * are 0 and 1.
 */
namespace DevExpress.Xpf.Projects.Design.XAMLValidation {
    public enum ExceptionType {
        Error,
        Warning,
    }
}
