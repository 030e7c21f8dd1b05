/*
 * Checks DefaultThemePatcherTask, which makes an assembly's module constructor call
 * ModuleInitializer.Initialize. Test assemblies are compiled from source with CSharpCodeProvider
 * and may be given a hand-written module constructor through Mono.Cecil. The task then patches
 * each one in its folder. The result is inspected as IL with Cecil and by loading the assembly to
 * read its static counters.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using DevExpress.Build.XamlResourceProcessing;
using Microsoft.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using MethodAttributes = Mono.Cecil.MethodAttributes;

namespace XamlResourceProcessing.Tests {
    public class DefaultThemePatcherTests {
        /// <summary>
        /// Count counts calls to Initialize, and Own is set only by the module constructor added in
        /// AddModuleConstructor.
        /// </summary>
        const string Library = "public static class ModuleInitializer { public static int Count; public static int Own; public static void Initialize() { Count++; } }";

        static void Compile(string path, string source) {
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path }, source);
            Assert.Empty(results.Errors);
        }

        /// <summary>
        /// Gives the module a constructor of its own with two returns: it sets Own unless Count is set.
        /// </summary>
        static void AddModuleConstructor(string path) {
            // ReadWrite lets module.Write save the change back to the same file.
            using(var module = ModuleDefinition.ReadModule(path, new ReaderParameters { ReadWrite = true })) {
                var type = module.GetType("ModuleInitializer");
                var cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.HideBySig, module.TypeSystem.Void);
                var il = cctor.Body.GetILProcessor();
                // The final ret is created first but appended last so that Brtrue can target it:
                // if Count is non-zero, jump to it; otherwise set Own to 1 and return, which
                // leaves two ret instructions.
                var skip = il.Create(OpCodes.Ret);
                il.Emit(OpCodes.Ldsfld, type.Fields.Single(f => f.Name == "Count"));
                il.Emit(OpCodes.Brtrue, skip);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Stsfld, type.Fields.Single(f => f.Name == "Own"));
                il.Emit(OpCodes.Ret);
                il.Append(skip);
                // A module constructor is the .cctor of the <Module> type.
                module.Types.Single(t => t.Name == "<Module>").Methods.Add(cctor);
                module.Write();
            }
        }

        static DefaultThemePatcherTask Patcher(string dir, string assemblyName, BuildEngine engine) {
            // The trailing separator is kept, and all four paths point at the same folder, so the
            // task finds and writes the assembly there.
            string output = dir + Path.DirectorySeparatorChar;
            return new DefaultThemePatcherTask { BuildEngine = engine, AssemblyName = assemblyName, OutputPath = output, TargetPath = output, ProjectDir = output, SdkPath = output };
        }

        static int[] Load(string path) {
            // Reading the fields triggers the module constructor, so the pair [Count, Own] shows
            // what it did.
            var type = Assembly.LoadFile(path).GetType("ModuleInitializer");
            return new[] { (int)type.GetField("Count").GetValue(null), (int)type.GetField("Own").GetValue(null) };
        }

        [Fact]
        public void ModuleConstructorCallsInitializeBeforeEachReturn() {
            using(var project = new TempProject()) {
                Compile(project.PathOf("Plain.dll"), Library);
                Compile(project.PathOf("Owned.dll"), Library);
                AddModuleConstructor(project.PathOf("Owned.dll"));
                var engine = new BuildEngine();
                Assert.True(Patcher(project.Dir, "Plain", engine).Execute());
                Assert.True(Patcher(project.Dir, "Owned", engine).Execute());
                Assert.Empty(engine.Errors);

                using(var module = ModuleDefinition.ReadModule(project.PathOf("Owned.dll"))) {
                    var body = module.Types.Single(t => t.Name == "<Module>").Methods.Single(m => m.Name == ".cctor").Body.Instructions;
                    // The instruction before each ret must be a call; this collects the names of
                    // the methods called.
                    var beforeReturns = body.Where(i => i.OpCode == OpCodes.Ret).Select(i => ((MethodReference)i.Previous.Operand).Name);
                    Assert.Equal(new[] { "Initialize", "Initialize" }, beforeReturns);
                }
                Assert.Equal(new[] { 1, 0 }, Load(project.PathOf("Plain.dll")));
                // In Owned, Initialize runs just before each ret, so Count is still 0 at the
                // Brtrue: Own becomes 1, then Initialize raises Count to 1, giving [1, 1].
                Assert.Equal(new[] { 1, 1 }, Load(project.PathOf("Owned.dll")));
            }
        }

        [Fact]
        public void AssemblyWithoutModuleInitializerIsReported() {
            using(var project = new TempProject()) {
                Compile(project.PathOf("Other.dll"), "public class Other { }");
                var engine = new BuildEngine();
                var task = Patcher(project.Dir, "Other", engine);
                // Without a ModuleInitializer type, Execute still returns true, but Error is set
                // and one error is logged.
                Assert.True(task.Execute());
                Assert.NotEmpty(task.Error);
                Assert.Single(engine.Errors);
            }
        }
    }
}
