/*
 * Renames method declarations and method references to mangled names. Mangle skips invocations
 * annotated NotRenamed, nodes with no original method, and methods that RequiresMangling exempts.
 * Otherwise MangledNameFor builds the name: an explicit new name if one is set, toString for
 * parameterless ToString on object or primitives, or else the declaring type's name, an underscore
 * and UniqueNameFor's result. UniqueNameFor appends parameter type names, so overloads get
 * distinct names.
 */
using ICSharpCode.NRefactory.CSharp;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using cil2as.Extensions;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using System;

namespace cil2as.Decompiler.Transforms
{
    internal class MangleMethodNames : DepthFirstAstTransform
    {
        public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
        {
            base.VisitMethodDeclaration(methodDeclaration, data);
            Mangle(methodDeclaration, mangled => methodDeclaration.Name = mangled);
            return null;
        }

        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            base.VisitMemberReferenceExpression(memberReferenceExpression, data);
            Mangle(memberReferenceExpression, mangled => memberReferenceExpression.MemberName = mangled);
            return null;
        }

        public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
        {
            Mangle(identifierExpression, mangled => identifierExpression.Identifier = mangled);
            return null;
        }

        private static void Mangle(AstNode methodRef, Action<string> renameTo)
        {
            // A NotRenamed annotation on the parent invocation keeps the called name even when the
            // method itself would be mangled.
            if (IsNotRenamedInvocation(methodRef))
                return;
            var method = OriginalMethod.For(methodRef);
            if (null == method) return;
            if (!RequiresMangling(method)) return;

            renameTo(MangledNameFor(method));
        }

        private static bool IsNotRenamedInvocation(AstNode methodRef)
        {
            var invocation = methodRef.Parent as InvocationExpression;
            return null != invocation && invocation.HasAnnotation<ApplyMemberMappings.NotRenamed>();
        }


        public static string MangledNameFor(MethodDefinition method)
        {
            // A name set through AttributePredicates.NewNameOf wins over every rule below.
            var explicitName = NewNameOf(method);
            if (null != explicitName) return explicitName;

            // For an extension method, the resolved first parameter type acts as the declaring
            // type, and that parameter is not counted. Example: Trim(this string s, int n) yields
            // String_Trim_Int32.
            var declaringType = IsExtensionMethod(method)
                                    ? method.Parameters.First().ParameterType.CheckedResolve()
                                    : method.DeclaringType;
            var parameterCount = IsExtensionMethod(method) ? method.Parameters.Count - 1 : method.Parameters.Count;
            // Only zero-argument ToString on System.Object or a primitive maps to toString. Other
            // ToString methods go through normal mangling.
            if (method.Name == "ToString" && IsSystemObjectOrPrimitive(declaringType) && 0 == parameterCount)
                return "toString";

            var uniqueMethodName = UniqueNameFor(method);
            if (declaringType.IsValueType && !IsExtensionMethod(method)) //don't prepend value type name, these can only come from imported assemblies
                return uniqueMethodName;

            // Example: instance Add(int) on class Bag gives Bag_Add_Int32. Arrays and System.Array
            // get the CLIArray prefix instead.
            return MappedNameOf(declaringType) + "_" + uniqueMethodName;
        }

        private static string NewNameOf(MethodDefinition method)
        {
            return AttributePredicates.NewNameOf(method);
        }

        private static bool IsExtensionMethod(MethodDefinition method)
        {
            return method.HasCustomAttribute("System.Runtime.CompilerServices.ExtensionAttribute") ||
                   method.HasCustomAttribute("Boo.Lang.ExtensionAttribute");
        }

        private static bool IsSystemObjectOrPrimitive(TypeDefinition declaringType)
        {
            return Corlib.IsSystemObject(declaringType) || declaringType.IsPrimitive;
        }

        private static string MappedNameOf(TypeReference declaringType)
        {
            if (declaringType.IsArray || Corlib.IsSystemArray(declaringType))
                return "CLIArray";
            else
                return declaringType.Name;
        }

        private static bool RequiresMangling(MethodDefinition method)
        {
            // Methods exempt from mangling are: not-renamed ones, simple property accessors of
            // sealed types, members of System.Math, the module entry point, and any method
            // declared on a delegate type.
            return
                !(IsNotRenamed(method)
                  || IsSimplePropertyAccessorOfSealedType(method)
                  || Corlib.IsSystemMath(method.DeclaringType)
                  || IsEntryPoint(method)
                  || method.DeclaringType.IsDelegate());
                    //redirected to native as2/flash

        }

        private static bool IsSimplePropertyAccessorOfSealedType(MethodDefinition method)
        {
            return method.DeclaringType.IsSealed && method.IsSimplePropertyAccessor();
        }

        private static bool IsEntryPoint(MethodDefinition method)
        {
            return method.DeclaringType.Module.EntryPoint == method;
        }

        private static bool IsNotRenamed(MethodDefinition method)
        {
            return AttributePredicates.IsNotRenamed(method);
        }

        public static string UniqueNameFor(MethodDefinition method)
        {
            // Every constructor starts with Constructor, so overloads differ only by the parameter
            // suffix. For example, Bag(int, string) gives Constructor_Int32_String, and
            // Bag_Constructor_Int32_String after MangledNameFor.
            var sb = new StringBuilder().Append(!method.IsConstructor ? NameErasure.ErasedNameFor(method) : "Constructor");
            if (method.HasParameters)
            {
                IEnumerable<TypeReference> ptypes = method.ParameterTypes();
                if (IsExtensionMethod(method)) ptypes = ptypes.Skip(1);

                sb.Append("_").Append(ptypes.Select(MangledParameterTypeName).SeparatedList("_"));
            }

            if (method.IsConversionOperator())
                sb.Append("_").Append(MangledParameterTypeName(method.ReturnType));

            if (method.IsStaticAccessorToGenericType()) //use a different suffix to distinguish between static setter/getter
                sb.Append("_").Append(StaticAccessorSuffixFor(method));

            return sb.ToString();
        }

        private static string StaticAccessorSuffixFor(MethodDefinition method)
        {
            return method.IsGetter ? "Get" : "Set";
        }

        private static string MangledParameterTypeName(TypeReference type)
        {
            // Arrays and by-ref types recurse on ElementType.For's result, so each level adds its
            // own Array or Ref suffix after the element's name.
            if (type.IsArray)
                return MangledElementTypeName(type) + "Array";
            if (type.IsByReference)
                return MangledElementTypeName(type) + "Ref";
            return MappedNameOf(type);
        }

        private static string MangledElementTypeName(TypeReference type)
        {
            return MangledParameterTypeName(ElementType.For(type));
        }
    }
}
