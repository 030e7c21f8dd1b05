/*
 * Reads installed DevExpress major versions from two registry roots under HKEY_LOCAL_MACHINE,
 * using the Wow6432Node view on a 64-bit OS, and picks which root applies to a given version.
 * Versions from the older root come first, and one found under both roots is listed once.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DevExpress.Xpf.ThemeDesigner {
    public class RegistryHelper {

        public static List<string> GetInstalledDxPerienceVersions() {
            var installedVersions = new List<string>();
            foreach(var registryKey in new[] { DxPerienceRegistryKeyOld, DxPerienceRegistryKeyNew }) {
                using(var dxRootKey = Registry.LocalMachine.OpenSubKey(registryKey)) {
                    // A root that does not exist opens as null and contributes nothing.
                    var majors = GetMajors(dxRootKey);
                    if(majors != null)
                        installedVersions.AddRange(majors.Except(installedVersions));
                }
            }
            return installedVersions;
        }

        static string DxPerienceRegistryKeyOld { get { return GetRegistryKeyByOSVersion(@"SOFTWARE\{0}DevExpress\Components\"); } }
        static string DxPerienceRegistryKeyNew { get { return GetRegistryKeyByOSVersion(@"SOFTWARE\{0}DevExpress\DXperience\"); } }

        static string GetCorrectDXBinLocation(string dxPerienceDir) {
            var dataDllLocation = "";
            try {
                if(Directory.Exists(dxPerienceDir + DXBinLocationOld)) {
                    // Prefers the older folder layout and takes the first DevExpress.Data.*.dll
                    // found; no match or any other failure leaves an empty string.
                    dataDllLocation = Directory.GetFiles(dxPerienceDir + DXBinLocationOld, "DevExpress.Data.*.dll")[0];
                }
                else {
                    dataDllLocation = Directory.GetFiles(dxPerienceDir + DXBinLocationNew, "DevExpress.Data.*.dll")[0];
                }
            } catch {}
            return dataDllLocation;
        }

        public static string GetCorrectRegistryKey(string targetVersion) {
            double version = double.Parse(targetVersion, CultureInfo.InvariantCulture);
            // Versions 12 through 13.1 use the newer root: "12.2" or "13.1" picks it, "11.2" or
            // "13.2" the older one; a non-numeric string makes double.Parse throw.
            if(version >= 12 && version <= 13.1f)
                return DxPerienceRegistryKeyNew;
            return DxPerienceRegistryKeyOld;
        }

        static string GetRegistryKeyByOSVersion(string registryKey) {
            return string.Format(registryKey, RegistrySubFolderFor64BitOS);
        }

        static string RegistrySubFolderFor64BitOS { get { return Is64bitOS ? @"Wow6432Node\" : string.Empty; } }
        /// <summary>
        /// 64-bit Windows defines ProgramFiles(x86), so its presence is taken as a 64-bit OS.
        /// </summary>
        static bool Is64bitOS { get { return System.Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null; } }

        static string[] GetMajors(RegistryKey dxRootKey) {
            if(dxRootKey == null) return null;
            var majors = dxRootKey.GetSubKeyNames();
            return ConstrainMajors(majors);
        }

        static string[] ConstrainMajors(string[] majors) {
            var majorList = new List<string>();
            foreach (var major in majors) {
                double majorValue;
                // The first character of each subkey name is skipped before parsing, so "v12.2"
                // reads as 12.2 and is kept, while "v11.1" and names that fail to parse are
                // dropped.
                var parsed = double.TryParse(major.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out majorValue);
                if(parsed && majorValue > 11.1) {
                    majorList.Add(major);
                }
            }
            return majorList.ToArray();
        }

        static string DXBinLocationOld { get { return @"Components\Bin\Framework"; } }
        static string DXBinLocationNew { get { return @"Bin\Framework"; } }
    }
}
