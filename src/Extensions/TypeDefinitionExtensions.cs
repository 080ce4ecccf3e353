/*
 * Lookups and classifications on Cecil type definitions: fields, properties and methods by name,
 * the default constructor, and whether a type is a static class or a box.
 */
using cil2as.Decompiler.Transforms;
using Mono.Cecil;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Extensions
{
    static class TypeDefinitionExtensions
    {
        /// <summary>
        /// Excludes static and literal (const) fields, but readonly instance fields are still
        /// returned.
        /// </summary>
        public static IEnumerable<FieldDefinition> MutableInstanceFields(this TypeDefinition self)
        {
            return self.Fields.Where(f => !f.IsStatic && !f.IsLiteral);
        }

        public static FieldDefinition GetField(this TypeDefinition self, string name)
        {
            return self.Fields.Where(a => a.Name == name).SingleOrDefault();
        }

        public static PropertyDefinition GetProperty(this TypeDefinition self, string name)
        {
            return self.Properties.Where(a => a.Name == name).SingleOrDefault();
        }

        /// <summary>
        /// SingleOrDefault returns null when nothing matches and throws when the name is
        /// overloaded, that is, when several methods share it.
        /// </summary>
        public static MethodDefinition GetMethod(this TypeDefinition self, string name)
        {
            return self.Methods.Where(a => a.Name == name).SingleOrDefault();
        }

        /// <summary>
        /// Throws NotSupportedException naming the type when no default constructor exists.
        /// </summary>
        public static MethodDefinition MandatoryDefaultConstructor(this TypeDefinition typeDefinition)
        {
            var constructor = typeDefinition.DefaultConstructor();
            if (null == constructor) throw new System.NotSupportedException("Default constructor missing from " + typeDefinition);
            return constructor;
        }

        static MethodDefinition DefaultConstructor(this TypeDefinition typeDefinition)
        {
            return typeDefinition.Methods.SingleOrDefault(m => m.IsDefaultConstructor());
        }


        /// <summary>
        /// C# static classes are emitted as abstract sealed types, which this pair of flags
        /// detects.
        /// </summary>
        public static bool IsStaticClass(this TypeDefinition typeDef)
        {
            return typeDef.IsAbstract && typeDef.IsSealed;
        }

        public static bool IsBox(this TypeDefinition typeDef)
        {
            return typeDef.IsInterface || typeDef.IsSystemObject();
        }
    }
}
