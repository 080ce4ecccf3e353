/*
 * Queries on NRefactory type declarations: finding their fields and constructors, checking
 * interface, nesting and generic status, and reaching the Cecil TypeDefinition or TypeReference
 * annotations attached to them. Reference turns the TypeReference annotation into an AstType
 * through ActionScriptAstNodeBuilder.
 */
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.Utils;
using Mono.Cecil;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Extensions
{
    static class TypeDeclarationExtensions
    {
        public static bool IsInterface(this TypeDeclaration type)
        {
            return ClassType.Interface == type.ClassType;
        }

        public static IEnumerable<FieldDeclaration> Fields(this TypeDeclaration typeDeclaration)
        {
            return typeDeclaration.Members.OfType<FieldDeclaration>();
        }

        /// <summary>
        /// Single throws when no field or more than one field has this name, so callers must know
        /// the field exists.
        /// </summary>
        public static FieldDeclaration FieldByName(this TypeDeclaration typeDeclaration, string fieldName)
        {
            return typeDeclaration.Fields().Single(f => f.FieldName() == fieldName);
        }

        /// <summary>
        /// Besides static and const fields, this also skips fields whose Definition() is null,
        /// which the TypeDefinition overload of this name does not check.
        /// </summary>
        public static IEnumerable<FieldDeclaration> MutableInstanceFields(this TypeDeclaration typeDeclaration)
        {
            return typeDeclaration.Fields().Where(f => !f.IsStatic() && !f.IsConst() && f.Definition() != null);
        }

        public static NamespaceDeclaration NamespaceDeclaration(this TypeDeclaration type)
        {
            return type.Enclosing<NamespaceDeclaration>();
        }

        public static AstType Reference(this TypeDeclaration typeDeclaration)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(typeDeclaration.Annotation<TypeReference>());
        }

        public static TypeDefinition Definition(this TypeDeclaration typeDeclaration)
        {
            return typeDeclaration.Annotation<TypeDefinition>();
        }

        public static bool IsNestedType(this TypeDeclaration typeDeclaration)
        {
            return typeDeclaration.DeclaringType() != null;
        }

        /// <summary>
        /// Counts only the type parameters written on this declaration itself.
        /// </summary>
        public static bool IsGenericTypeDefinition(this TypeDeclaration typeDeclaration)
        {
            return typeDeclaration.TypeParameters.Count > 0;
        }

        /// <summary>
        /// Requires a TypeDefinition annotation. A type with no base type yields false rather than
        /// throwing.
        /// </summary>
        public static bool IsSubclassOfGenericType(this TypeDeclaration typeDeclaration)
        {
            var baseType = typeDeclaration.Definition().BaseType;
            return null != baseType && baseType.IsGenericInstance;
        }

        public static IEnumerable<ConstructorDeclaration> ConstructorDeclarations(this TypeDeclaration typeDeclaration)
        {
            return typeDeclaration.Members.OfType<ConstructorDeclaration>();
        }
    }
}
