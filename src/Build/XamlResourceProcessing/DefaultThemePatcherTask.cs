/*
 * Patches the built assembly so that ModuleInitializer.Initialize runs when the module
 * initializes, then keeps its debug data matched to the rewritten file. Execute installs an
 * AssemblyResolve handler only for the duration of WriteMethodInitializer. That method reads
 * OutputPath plus AssemblyName.dll with Mono.Cecil, adds a call to Initialize at each return of
 * the <Module> static constructor, and writes the module back, with a strong-name key when one is
 * found. For an unsigned assembly with a PDB, it then writes the module's MVID into matching debug
 * bytes in both files. For .NET Core only the signing flag is read, and the IL is left unchanged.
 */
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Reflection;
using System.CodeDom;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using DevExpress.Build.XamlResourceProcessing.Native;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace DevExpress.Build.XamlResourceProcessing {
    public class DefaultThemePatcherTask : Task {
        const string DefaultKeyFilePath = @"..\..\..\..\..\test.snk";
        string _assemblyName;
        string _outputPath;
        string _sdkPath;
        string _targetPath;
        string _keyFilePath;
        string _projectDir;
        string _error;
        public bool IsNetCore { get; set; }

        [Required] public string AssemblyName { get { return _assemblyName; } set { _assemblyName = value; } }
        [Required] public string OutputPath { get { return _outputPath; } set { _outputPath = value; } }
        [Required] public string SdkPath { get { return _sdkPath; } set { _sdkPath = value; } }
        [Required] public string TargetPath { get { return _targetPath; } set { _targetPath = value; } }
        public string KeyFilePath { get { return _keyFilePath; } set { _keyFilePath = value; } }
        [Required] public string ProjectDir { get { return _projectDir; } set { _projectDir = value; } }
        [Output] public string Error { get { return _error; } set { _error = value; } }
        public override bool Execute() {
            // Cleared first so the Error output stays empty on success. Failures are reported
            // through Error and the log, but Execute returns true in both cases.
            Error = string.Empty;
            try {
                // OutputPath is joined by plain concatenation, so it must end with a directory
                // separator.
                var corePath = this.OutputPath + GetCoreDllName();
                // The resolver is removed again on success and after an exception.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                WriteMethodInitializer(corePath);
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            } catch (Exception ex) {
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                Error = ex.Message;
                Log.LogError("Patching Default Theme Failed. " + ex.Message);
                return true;
            }
            Log.LogMessage("Patching Default Theme Completed");
            return true;
        }
        void WriteMethodInitializer(string corePath) {
            bool isUnsigned;
            // A PDB next to the assembly decides both whether symbols are read and written and
            // whether the MVID copying at the end runs.
            bool pdbExists = File.Exists(Path.ChangeExtension(corePath, ".pdb"));

            if (IsNetCore) {
                Log.LogMessage(".NET Core: Skip Default Theme Patching");

                var readerParameters = new ReaderParameters(ReadingMode.Deferred);

                using (var module = ModuleDefinition.ReadModule(corePath, readerParameters)) {
                    isUnsigned = (module.Attributes & ModuleAttributes.StrongNameSigned) == 0;
                }
            } else {
                // ReadWrite lets Cecil write back to the file it read from. The custom resolver
                // looks in TargetPath when default resolution fails.
                var readerParameters = new ReaderParameters() { ReadSymbols = pdbExists, ReadWrite = true };
                readerParameters.AssemblyResolver = new MonoAssemblyResolver(TargetPath);
                var moduleDefinition = ModuleDefinition.ReadModule(corePath, readerParameters);

                isUnsigned = (moduleDefinition.Attributes & ModuleAttributes.StrongNameSigned) == 0;

                // The first type named ModuleInitializer supplies Initialize. The call goes into
                // the static constructor of <Module>, which the runtime runs before other code in
                // the module.
                TypeDefinition initType = moduleDefinition.GetAllTypeDefinitions().FirstOrDefault(x => x.Name == "ModuleInitializer");
                MethodDefinition initializeMethod = initType.Methods.FirstOrDefault(x => x.Name == "Initialize");
                TypeDefinition moduleClass = moduleDefinition.Types.FirstOrDefault(x => x.Name == "<Module>");
                MethodDefinition cctor = FindOrCreateCctor(moduleClass, moduleDefinition);

                MethodBody methodBody = cctor.Body;
                // SimplifyMacros expands short branch forms so the inserted calls cannot push
                // branch offsets out of short range, and OptimizeMacros shortens them again
                // afterwards.
                methodBody.SimplifyMacros();
                // The rets are collected before the instruction list changes. Each one is replaced
                // by a call to Initialize followed by a new ret, so every exit path runs the
                // initializer.
                var rets = methodBody.Instructions.Where(x => x.OpCode == OpCodes.Ret).ToList();
                foreach (var ret in rets) {
                    methodBody.Instructions.Replace(ret,
                        Instruction.Create(OpCodes.Call, initializeMethod),
                        Instruction.Create(OpCodes.Ret)
                    );
                }

                methodBody.OptimizeMacros();

                // DeterministicMvid makes Cecil derive the MVID from the written contents.
                var writerParameters = new WriterParameters() { WriteSymbols = pdbExists, DeterministicMvid = true };

                // An empty KeyFilePath falls back to the default. The key pair is loaded only if
                // the file at KeyFilePath exists, and any error here is swallowed, so the module
                // is then written without a key pair.
                try {
                    if (string.IsNullOrEmpty(KeyFilePath))
                        KeyFilePath = DefaultKeyFilePath;

                    var keyPath = Path.GetFullPath(ProjectDir + KeyFilePath);
                    if (File.Exists(KeyFilePath)) {
                        writerParameters.StrongNameKeyPair = new System.Reflection.StrongNameKeyPair(File.ReadAllBytes(KeyFilePath));
                    }
                } catch {
                }
                moduleDefinition.Write(writerParameters);
                moduleDefinition.Dispose();
            }

            if (isUnsigned & pdbExists) {
                byte[] debugHeaderData;
                byte[] mvid;
                // Reads the first debug directory entry's data and the MVID back from the file
                // just written.
                using (var module = ModuleDefinition.ReadModule(corePath, new ReaderParameters(ReadingMode.Deferred))) {
                    debugHeaderData = module.GetDebugHeader().Entries[0].Data;
                    mvid = module.Mvid.ToByteArray();
                }
                byte[] buffer = new byte[4096];
                bool patched = false;
                using (Stream stream = File.Open(corePath, FileMode.Open)) {
                    int read;
                    // Scans the assembly in 4096-byte chunks for the debug entry data. The match
                    // count restarts with each chunk, and patched ends the scan after the first
                    // write.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0 && !patched) {
                        int matched = 0;
                        for (int i = 0; i < read; i++) {
                            if (buffer[i] == debugHeaderData[matched]) {
                                matched++;
                                if (matched != debugHeaderData.Length)
                                    continue;
                                // The stream already sits past the chunk, so i - read moves back
                                // to the last matched byte, and subtracting the length and adding
                                // 5 lands four bytes after the first matched byte. Example: read
                                // 4096 with a 24-byte match ending at i=100 gives -4015, so the
                                // position is byte 81 of the chunk, while the match began at 77.
                                stream.Seek(i - read - debugHeaderData.Length + 5, SeekOrigin.Current);
                                stream.Write(mvid, 0, mvid.Length);
                                patched = true;
                                break;
                            }
                            matched = 0;
                        }
                    }
                }
                if (patched) {
                    // The PDB is searched for bytes 4 through 19 of the debug data (matched runs
                    // from 4 up to 20), and a hit is overwritten with the 16-byte MVID. Unlike the
                    // assembly scan, this loop keeps reading after a write.
                    using (Stream pdbStream = File.Open(Path.ChangeExtension(corePath, ".pdb"), FileMode.Open)) {
                        while (pdbStream.Read(buffer, 0, buffer.Length) == buffer.Length) {
                            int matched = 4;
                            for (int i = 0; i < buffer.Length; i++) {
                                if (buffer[i] == debugHeaderData[matched]) {
                                    matched++;
                                    if (matched != 20)
                                        continue;
                                    // i - buffer.Length returns to the last matched byte, and -15
                                    // moves to the first of the 16 matched bytes.
                                    pdbStream.Seek(i - buffer.Length - 15, SeekOrigin.Current);
                                    pdbStream.Write(mvid, 0, mvid.Length);
                                    break;
                                }
                                matched = 4;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses only the simple name before the first comma. Mono.Cecil assemblies come from the
        /// sibling Framework4 folder of TargetPath when present, otherwise from TargetPath itself.
        /// Other assemblies load from TargetPath, and a load failure becomes a
        /// FileNotFoundException naming the path tried.
        /// </summary>
        Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            var name = args.Name.Split(',').First();
            if (name.StartsWith("Mono.Cecil"))
                if (File.Exists(TargetPath + "..\\Framework4\\" + name + ".dll"))
                    return Assembly.LoadFrom(TargetPath + "..\\Framework4\\" + name + ".dll");
                else
                    return Assembly.LoadFrom(TargetPath + name + ".dll");
            try {
                return Assembly.LoadFrom(TargetPath + name + ".dll");
            } catch (Exception ex) {
                throw new FileNotFoundException(TargetPath + name + ".dll", ex);
            }
        }

        /// <summary>
        /// A missing static constructor is created with a single ret, which gives the caller
        /// exactly one return to place the Initialize call before.
        /// </summary>
        static MethodDefinition FindOrCreateCctor(TypeDefinition moduleClass, ModuleDefinition moduleDefinition) {
            MethodDefinition cctor = moduleClass.Methods.FirstOrDefault(x => x.Name == ".cctor");

            if (cctor == null) {
                MethodAttributes attributes = MethodAttributes.CompilerControlled | MethodAttributes.Static |
                                                MethodAttributes.SpecialName | MethodAttributes.RTSpecialName |
                                                MethodAttributes.Private | MethodAttributes.HideBySig;
                cctor = new MethodDefinition(".cctor", attributes, moduleDefinition.TypeSystem.Void);
                moduleClass.Methods.Add(cctor);
                cctor.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
            }
            return cctor;
        }
        string GetCoreDllName() {
            return AssemblyName + ".dll";
        }
    }
    public class MonoAssemblyResolver : DefaultAssemblyResolver {
        readonly string binPath;

        public MonoAssemblyResolver(string binPath) {
            this.binPath = binPath;
        }

        /// <summary>
        /// When the default resolver throws, falls back to binPath plus the simple name and .dll.
        /// The result is registered so later requests for that assembly come from the resolver's
        /// cache.
        /// </summary>
        public override AssemblyDefinition Resolve(AssemblyNameReference name) {
            try {
                return base.Resolve(name);
            } catch (Exception ex) {
                var path = binPath + name.Name + ".dll";
                if (!File.Exists(path))
                    throw new FileNotFoundException(path, ex);

                AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(path);
                RegisterAssembly(assembly);
                return assembly;
            }
        }
    }
}
