/*
 * Writes an object graph to a file with BinaryFormatter and reads it back, both sides using the
 * same Clone streaming context and a 0x14000-byte file buffer. The relative path constant names
 * the templates model file, so a writer and a reader that both use it meet at the same file.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace DevExpress.Build.XamlResourceProcessing
{
    public static class BinarySerializationHelper
    {
        public const String BinaryFileRelativePath = @"TemplatesModel\Templates.bin";

        public static void SerializeToFile<T>(T obj, String filePath)
        {
            // FileMode.Create truncates an existing file, and FileShare.Read lets other readers
            // open it while it is being written.
            using (Stream stream = new FileStream(
                filePath, System.IO.FileMode.Create, FileAccess.Write, FileShare.Read, 0x14000))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bin = 
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bin.Context = new System.Runtime.Serialization.StreamingContext(
                    System.Runtime.Serialization.StreamingContextStates.Clone);
                bin.Serialize(stream, obj);
            }
        }

        public static T DeserializeFromFile<T>(String filePath)
        {
            using (Stream stream = new FileStream(
                filePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read, 0x14000))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bin =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bin.Context = new System.Runtime.Serialization.StreamingContext(
                    System.Runtime.Serialization.StreamingContextStates.Clone);
                // The cast throws InvalidCastException when the stored graph is not a T.
                return (T)bin.Deserialize(stream);
            }
        }
    }
}
