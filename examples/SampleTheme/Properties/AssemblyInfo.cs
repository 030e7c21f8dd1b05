using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Markup;

[assembly: AssemblyTitle("Sample theme")]
[assembly: Guid("5E0B6F3A-2C41-4D7E-9B8A-1F6C3D2E4A50")]
[assembly: XmlnsPrefix("http://schemas.example.org/sample", "sample")]
[assembly: XmlnsDefinition("http://schemas.example.org/sample", "Sample")]
