/*
 * Turns a Cecil type reference into an AST expression for that type's default value. The metadata
 * type decides the result: false, the literal 0, null, a call to an enum's DefaultValue method, or
 * the construction of a struct. It also builds parameterless anonymous functions that create an
 * empty instance of a type. When the resolved type has a public parameterless instance
 * constructor, those functions also call that constructor's mangled name. EmptyValueOf serves both
 * paths: it emits a new expression and, for generic instances, passes the type itself as a typeof
 * argument.
 */
namespace cil2as.Decompiler.Transforms
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using ICSharpCode.Decompiler;
    using ICSharpCode.Decompiler.Ast.Transforms;
    using ICSharpCode.NRefactory.CSharp;
    using ICSharpCode.NRefactory.PatternMatching;
    using Mono.Cecil;
    using Unity.CecilTools.Extensions;
    using Extensions;

    static class DefaultValueBuilder
    {
        public static Expression DefaultValueFor(TypeReference type)
        {
            // Attaches the Cecil type to the built expression so later transforms can read it;
            // every case of the switch below comes through here.
            return DefaultValueExpressionFor(type).WithTypeInformation(type);
        }

        private static Expression DefaultValueExpressionFor(TypeReference type)
        {
            switch (type.MetadataType)
            {
                case MetadataType.Boolean:
                    return false.ToExpression();
                // All integral and floating-point types, char and IntPtr share the same int
                // literal 0, so a double or char default is also written as 0.
                case MetadataType.Byte:
                case MetadataType.SByte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.Char:
                case MetadataType.IntPtr:
                    return 0.ToExpression();
                case MetadataType.Object:
                // Generic parameters (Var, MVar) are grouped with reference types and default to
                // null, whatever type they are later bound to.
                case MetadataType.Var:
                case MetadataType.MVar:
                case MetadataType.Class:
                case MetadataType.String:
                case MetadataType.Array:
                    return new NullReferenceExpression();
                case MetadataType.ValueType:
                    // Enums and plain structs both report ValueType, so IsEnum splits them: an
                    // enum calls its static DefaultValue method, anything else is constructed.
                    return type.IsEnum() ? DefaultValueForEnum(type) : DefaultValueForStruct(type);
                case MetadataType.GenericInstance:
                    // A generic instance may be a struct or a class; only the struct case is
                    // constructed, a class instance gets null.
                    return type.IsValueType ? DefaultValueForStruct(type) : new NullReferenceExpression();
                default:
                    // Any other metadata type, for example a pointer or by-reference type, throws,
                    // with default(T) in the message naming the type.
                    throw new NotSupportedException("default(" + type + ")");
            }
        }
        
        public static Expression DefaultValueFunctionReferenceFor(AstType type)
        {
            // When the resolved type has a public parameterless instance constructor, the function
            // must also call its mangled name on the new object; otherwise the bare creation is
            // returned.
            if (NeedsConstructorInvocation(type))
                return DefaultValueFunctionWithConstructorReferenceFor(type);
            var lambdaBody = new BlockStatement { new ReturnStatement(EmptyValueOf(type)) };
            // The null parameter list gives a function with no parameters, and the cast gives it
            // the target type; the type is cloned because an AST node can have only one parent.
            return new AnonymousMethodExpression(lambdaBody, (IEnumerable<ParameterDeclaration>) null).CastTo(type.Clone());
        }

        public static bool NeedsConstructorInvocation(AstType type)
        {
            var typeReference = type.MandatoryTypeReference();
            var typeNode = typeReference.Resolve();
            return typeNode.Methods.Any(IsPublicInstanceConstructor);
        }

        static bool IsPublicInstanceConstructor(MethodDefinition methodDefinition)
        {
            // Only a public, non-static constructor with zero parameters counts.
            return methodDefinition.IsConstructor && methodDefinition.IsPublic && !methodDefinition.IsStatic && methodDefinition.Parameters.Count == 0;
        }
        
        public static Expression DefaultValueFunctionWithConstructorReferenceFor(AstType type)
        {
            MethodDefinition ctorNode = EmptyConstructorFor(type.MandatoryTypeReference());
            string mangledCtorName = MangleMethodNames.MangledNameFor(ctorNode);
            var lambdaBody = new BlockStatement()
                { new ReturnStatement(EmptyValueOf(type).Invoke(mangledCtorName))};
            return new AnonymousMethodExpression(lambdaBody, (IEnumerable<ParameterDeclaration>) null).CastTo(type.Clone());
        }

        public static MethodDefinition EmptyConstructorFor(TypeReference typeReference)
        {
            var typeNode = typeReference.Resolve();
            // Returns the first matching constructor, or null when none exists;
            // DefaultValueFunctionReferenceFor reaches this only after NeedsConstructorInvocation
            // has found one.
            return typeNode.Methods.Where(IsPublicInstanceConstructor).FirstOrDefault();
        }

        static Expression DefaultValueForStruct(TypeReference type)
        {
            return EmptyValueOf(AstTypeFor(type));
        }
        
        public static Expression EmptyValueOf(AstType astType)
        {
            var objectCreateExpression = new ObjectCreateExpression(astType);
            // For a generic instance, e.g. a struct with type arguments, the created object
            // receives typeof of its own type as its single argument.
            if (astType.MandatoryTypeReference().IsGenericInstance)
                objectCreateExpression.Arguments.Add(new TypeOfExpression(astType.Clone()));
            return objectCreateExpression;
        }

        static InvocationExpression DefaultValueForEnum(TypeReference type)
        {
            var enumTypeExpression = AstTypeFor(type);
            return enumTypeExpression.Invoke("DefaultValue");
        }

        private static AstType AstTypeFor(TypeReference valueType)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(valueType);
        }
    }
}
