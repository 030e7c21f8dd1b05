/*
 * Mono.Cecil helpers: one flattens a module's types, nested ones included, into a single list; the
 * other splices a sequence of IL instructions in place of one existing instruction.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.Build.XamlResourceProcessing.Native
{
    public static class CecilExtensions
    {
        public static List<TypeDefinition> GetAllTypeDefinitions(this ModuleDefinition moduleDefinition)
        {
            var definitions = new List<TypeDefinition>();
            // Skips the first top-level type, which in a Cecil module is normally the <Module>
            // type.
            GetTypes(moduleDefinition.Types.Skip(1), definitions);
            return definitions;
        }
        static void GetTypes(IEnumerable<TypeDefinition> typeDefinitions, List<TypeDefinition> definitions)
        {
            foreach (var definition in typeDefinitions)
            {
                // The recursion adds nested types before their declaring type, at any depth.
                GetTypes(definition.NestedTypes, definitions);
                definitions.Add(definition);
            }
        }
        public static void Replace(this Collection<Instruction> collection, Instruction instruction,  params Instruction[] instructions)
        {
            // The instruction must be in the collection; the new items are inserted in order at
            // its old position.
            var index = collection.IndexOf(instruction);
            collection.RemoveAt(index);
            foreach(var item in instructions)
            {
                collection.Insert(index, item);
                index++;
            }
        }

    }
}
