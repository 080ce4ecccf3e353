using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Builds the AST fragments that name target types and runtime library types. Every type node
	/// carries the Cecil TypeReference it stands for, which later steps read through
	/// OptionalTypeReference (OrganizeImports, EraseNestedTypeReferences, TypeExpressionBuilder).
	/// </summary>
	static class ActionScriptAstNodeBuilder
	{
		/// <summary>
		/// Marks a runtime library type that is an interface, so it is written after "implements"
		/// although its fake reference cannot be resolved.
		/// </summary>
		public class SyntheticInterface
		{
		}

		/// <summary>
		/// The type in its ActionScript form: builtins become their keyword (Int32 gives int),
		/// mapped types their replacement, generic instances the erased name of their definition
		/// (no type arguments; the annotation keeps them), nested types Outer_Inner, arrays a
		/// ComposedType over the element type, and a by-ref of a non-struct the runtime ByRef box.
		/// </summary>
		public static AstType AstTypeFor(TypeReference type)
		{
			// Modifiers such as modreq(IsVolatile) on field types do not change the type.
			while (type is IModifierType)
				type = ((TypeSpecification) type).ElementType;

			var arrayType = type as ArrayType;
			if (arrayType != null)
				return new ComposedType
				{
					BaseType = AstTypeFor(arrayType.ElementType),
					ArraySpecifiers = { new ArraySpecifier(arrayType.Rank) }
				}.WithAnnotation(type);

			if (type.IsByReference)
			{
				// Structs are passed as the object itself; other ref parameters get a ByRef box
				// (see PreserveByRefSemantics).
				var elementType = ElementType.For(type);
				return elementType.IsStruct() ? AstTypeFor(elementType) : ByRef();
			}

			// A generic parameter is no ActionScript type (nor a class "as" accepts): it is erased
			// to Object, as EraseGenerics does; the annotation keeps it for the type expressions.
			if (type.IsGenericParameter)
				return new PrimitiveType("Object").WithAnnotation(type);

			if (TypeMapper.IsBuiltin(type))
				return new PrimitiveType(TypeMapper.BuiltinActionScriptTypeNameFor(type.FullName)).WithAnnotation(type);

			var mapped = TypeMapper.MapType(type);
			return (mapped ?? new SimpleType(ActionScriptIdentifiers.ValidActionScriptClassNameFor(type))).WithAnnotation(type);
		}

		/// <summary>
		/// A type of the runtime library, e.g. ("System", "CLIArray"). Its annotation is a fake
		/// reference (no module), so it carries only the namespace and the name.
		/// </summary>
		public static AstType AstTypeFor(string @namespace, string typeName, bool isInterface = false)
		{
			var type = new SimpleType(typeName).WithAnnotation(TypeReferenceBuilder.FakeTypeReferenceFor(@namespace, typeName));
			if (isInterface)
				type.AddAnnotation(new SyntheticInterface());
			return type;
		}

		/// <summary>
		/// Written [a, b, c].
		/// </summary>
		public static Expression ArrayLiteralWith(IEnumerable<Expression> elements)
		{
			return new ListLiteralExpression(elements);
		}

		/// <summary>
		/// The box for ref and out arguments: new ByRef(getter, setter), read and written through
		/// ByRefMemberReferenceBuilder.Value.
		/// </summary>
		public static AstType ByRef()
		{
			return AstTypeFor("cil2as", "ByRef");
		}

		public static AstType CLIArray()
		{
			return System("CLIArray");
		}

		public static AstType CLIArrayFactory()
		{
			return System("CLIArrayFactory");
		}

		public static AstType CLIByteArray()
		{
			return System("CLIByteArray");
		}

		public static AstType CLIObjectArray()
		{
			return System("CLIObjectArray");
		}

		/// <summary>
		/// CLIArrayFactory.NewArrayWithElements(elementType, a, b, ...), the call EraseArrays
		/// writes for an array initializer; the element type is a runtime Type value.
		/// </summary>
		public static InvocationExpression NewArrayWithInitializer(Expression elementTypeExpression, IEnumerable<Expression> elements)
		{
			return CLIArrayFactory().Invoke("NewArrayWithElements", new[] { elementTypeExpression }.Concat(elements));
		}

		public static Expression NewArrayWithElements(Expression elementTypeExpression, IEnumerable<Expression> elements)
		{
			return NewArrayWithInitializer(elementTypeExpression, elements);
		}

		public static MethodDeclaration NewPublicMethod(string name, AstType parameterType, string parameterName, BlockStatement body, AstType returnType)
		{
			return new MethodDeclaration
			{
				Name = name,
				Modifiers = Modifiers.Public,
				ReturnType = returnType,
				Parameters = { new ParameterDeclaration(parameterType, parameterName) },
				Body = body
			};
		}

		/// <summary>
		/// The runtime class holding the static forms of System.Object's methods, like the other
		/// *Operations classes of the cil2as package (see ApplyMemberMappings).
		/// </summary>
		public static AstType ObjectOperations()
		{
			return AstTypeFor("cil2as", "ObjectOperations");
		}

		public static AstType SystemBoolean()
		{
			return Builtin(typeof(bool).FullName);
		}

		public static AstType SystemObject()
		{
			return Builtin(typeof(object).FullName);
		}

		/// <summary>
		/// The runtime System.Type (ForClass, ForObject).
		/// </summary>
		public static AstType SystemType()
		{
			return System("Type");
		}

		public static Statement ThrowError()
		{
			return new ThrowStatement(new ObjectCreateExpression(Error()));
		}

		public static Statement ThrowError(Expression message)
		{
			return new ThrowStatement(new ObjectCreateExpression(Error(), message));
		}

		/// <summary>
		/// The native Error, in the form EnsureStackTracesForThrownExceptions recognises.
		/// </summary>
		static AstType Error()
		{
			return new PrimitiveType("Error");
		}

		static AstType System(string typeName)
		{
			return AstTypeFor("System", typeName);
		}

		static AstType Builtin(string fullName)
		{
			return new PrimitiveType(TypeMapper.BuiltinActionScriptTypeNameFor(fullName)).WithAnnotation(TypeReferenceBuilder.FakeTypeReferenceFor(fullName));
		}
	}
}
