/*
 * Writes one fixed line to the console each time Initialize is called.
 */
namespace Sample {
    public static class ModuleInitializer {
        public static void Initialize() {
            System.Console.WriteLine("Sample theme initialized");
        }
    }
}
