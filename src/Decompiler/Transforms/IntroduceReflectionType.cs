/*
 * Appends reflection support to each non-interface type declaration. Two public static generator
 * methods return CLI arrays of FieldInfo and MethodInfo objects for the type's eligible fields and
 * methods. A static `_$Type` field is filled lazily by a `$Type` getter, which builds a ClassType
 * or a GenericTypeDefinition object. That object gets the type's fully qualified name, a member
 * map, the base type's reflection type and the generator methods by name, so the generators run
 * only when the runtime calls them. Each generator takes the owning type as `$t`, and the static
 * eligibility checks decide which members appear at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms {
	internal
	class IntroduceReflectionType : DepthFirstAstTransform {
		public IntroduceReflectionType() {
		}

		/// <summary>
		/// `$t` is both the generators' parameter name and the identifier that field type
		/// expressions are built against, so the two uses must keep the same spelling.
		/// </summary>
		const string GenerateMemberInfoArgName = "$t";
		const string GenerateFieldInfoMethodName = "$GenerateFieldInfo";
		const string GenerateMethodInfoMethodName = "$GenerateMethodInfo";

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data) {
			TypeDefinition type = typeDeclaration.Definition();

			// Interfaces get no generators, no cache field and no getter.
			if (type.IsInterface)
				return null;

			IntroduceMemberInfoGeneratorOn(
				typeDeclaration,
				GenerateFieldInfoMethodName,
				FieldInfoType(),
				FieldInfosFor(typeDeclaration)
			);

			IntroduceMemberInfoGeneratorOn(
				typeDeclaration,
				GenerateMethodInfoMethodName,
				MethodInfoType(),
				MethodInfosFor(typeDeclaration)
			);

			// The accessor comes after both generators because ClassTypeExpressionFor refers to
			// the generator methods by name, so they must be members of the same type.
			IntroduceTypeAccessorOn(typeDeclaration);
			return null;
		}

		void IntroduceMemberInfoGeneratorOn(
			TypeDeclaration typeDeclaration,
			string generatorMethodName,
			AstType memberInfoType,
			IEnumerable<Expression> memberInfoExpressions
		) {
			// Emits `public static function <name>($t: Type): CLIArray`, whose body returns an
			// array typed by the member info type and holding one constructor call per eligible
			// member; with no eligible members the array is empty.
			var memberInfoGenerator = new MethodDeclaration {
				Modifiers = Modifiers.Public | Modifiers.Static,
				Name = generatorMethodName,

				ReturnType = CLIArray(),

				Parameters = {
					new ParameterDeclaration(SystemType(), GenerateMemberInfoArgName) /* typeof MemberInfoType */
				},

				Body = new BlockStatement {
					ExpressionExtensions.Return(ActionScriptAstNodeBuilder.NewArrayWithElements(
						TypeExpressionFor(memberInfoType),
						memberInfoExpressions
					))
					/* e.g. return [new MemberInfoType($t, typeof binding, "alpha", true), ...] ; */
				}
			};
			typeDeclaration.Members.Add(memberInfoGenerator);
		}

		/// <summary>
		/// A FieldInfo gets the owning type, the field type expression, the CLI field name from the
		/// definition and the declared name from the AST, which lets the runtime map between the
		/// two when they differ.
		/// </summary>
		IEnumerable<Expression> FieldInfosFor(TypeDeclaration typeDeclaration) {
			var fields = typeDeclaration.Members
				.OfType<FieldDeclaration>()
				.Select(m => new { declaration = m, definition = m.Definition() })
				.Where(pair => CanGetFieldInfoOf(pair.definition))
				.ToList();
			return fields.Select(field => new ObjectCreateExpression(
				FieldInfoType(),
				GenerateMemberInfoArgName.ToIdentifier(), /* $t */
				FieldTypeExpressionFor(AstTypeFor(field.definition)),
				field.definition.Name.ToExpression(),     /* "alpha" */
				DeclarationNameFor(field.declaration)
			));
		}

		/// <summary>
		/// Drops declarations without a definition, every constructor and any method with a
		/// parameter that fails CanGetParameterInfoOf, so each remaining method gets a full
		/// parameter list.
		/// </summary>
		IEnumerable<Expression> MethodInfosFor(TypeDeclaration typeDeclaration) {
			var methods = typeDeclaration.Members
				.OfType<MethodDeclaration>()
				.Select(m => m.Definition())
				.Where(md => md != null)
				.Where(md => !md.IsConstructor)
				.Where(IsSupportedMethod)
				.ToList();
			return methods.Select(method => new ObjectCreateExpression(
				MethodInfoType(),
				GenerateMemberInfoArgName.ToIdentifier(),
				method.Name.ToExpression(),
				ParametersExpressionFor(method.Parameters)
			));
		}

		Expression ParametersExpressionFor(IEnumerable<ParameterDefinition> parameters) {
			// All-or-nothing: if any parameter is unsupported the result is an empty ParameterInfo
			// array, never a partial one.
			var parameterInfoExpressions = !parameters.All(CanGetParameterInfoOf)
				? new Expression[0]
				: parameters.Select(ParameterInfoExpressionFor);
			return ActionScriptAstNodeBuilder.NewArrayWithElements(TypeExpressionFor(ParameterInfoType()), parameterInfoExpressions);
		}

		Expression ParameterInfoExpressionFor(ParameterDefinition parameterDefinition) {
			// A ParameterInfo carries only the parameter's type, wrapped by the ForClass overload
			// of TypeExpressionFor, which maps built-in types.
			return new ObjectCreateExpression(
				ParameterInfoType(),
				TypeExpressionFor(parameterDefinition.ParameterType, AstTypeFor(parameterDefinition))
			);
		}

		static AstType AstTypeFor(ParameterDefinition parameterDefinition) {
			return ActionScriptAstNodeBuilder.AstTypeFor(parameterDefinition.ParameterType);
		}

		static AstType AstTypeFor(FieldDefinition definition) {
			return ActionScriptAstNodeBuilder.AstTypeFor(definition.FieldType);
		}

		/// <summary>
		/// A field qualifies only if it is public, lacks the erase-type attribute, and its type is
		/// either a generic parameter or resolves to a definition without the not-converted
		/// attribute. Generic parameters return early because they have no definition to resolve.
		/// </summary>
		public static bool CanGetFieldInfoOf(FieldDefinition definition) {
			if (definition == null) return false;
			if (!definition.IsPublic) return false;
			if (FlashCorlib.HasEraseTypeAttribute(definition)) return false;

			TypeReference fieldType = definition.FieldType;
			if (fieldType == null) return false;
			if (fieldType.IsGenericParameter) return true;
			TypeDefinition typeDefinition = fieldType.Resolve();
			if (typeDefinition == null) return false;
			if (FlashCorlib.HasNotConvertedAttribute(typeDefinition)) return false;
			return true;
		}

		static bool CanGetParameterInfoOf(ParameterDefinition parameterDefinition) {
			var parameterType = parameterDefinition.ParameterType;

			// These three types are accepted by full name before the primitive check, so for
			// example System.Double or System.Boolean still fall through and are rejected as
			// primitives.
			switch (parameterType.FullName) {
				case "System.Int32":
				case "System.String":
				case "System.Single": return true;
			}

			if (parameterType.IsPrimitive) return false;
			// Generic instances such as List<int>, generic parameters, arrays and delegates are
			// all rejected, which also excludes every method that takes one.
			if (parameterType.IsGenericInstance) return false;
			if (parameterType.IsGenericParameter) return false;
			if (parameterType.IsArray) return false;
			if (parameterType.IsDelegate()) return false;

			// Remaining types must resolve to a definition and not carry the not-converted
			// attribute.
			TypeDefinition typeDefinition = parameterType.Resolve();
			if (typeDefinition == null) return false;
			if (FlashCorlib.HasNotConvertedAttribute(typeDefinition)) return false;
			return true;
		}

		static bool IsSupportedMethod(MethodDefinition md) {
			return md.Parameters.All(CanGetParameterInfoOf);
		}

		static AstType FieldInfoType() {
			return ActionScriptAstNodeBuilder.AstTypeFor("System.Reflection", "FieldInfo", false);
		}

		static AstType MethodInfoType() {
			return ActionScriptAstNodeBuilder.AstTypeFor("System.Reflection", "MethodInfo", false);
		}

		static AstType ParameterInfoType() {
			return ActionScriptAstNodeBuilder.AstTypeFor("System.Reflection", "ParameterInfo", false);
		}

		static void IntroduceTypeAccessorOn(TypeDeclaration typeDeclaration) {
			// The cache field `_$Type` is public static readonly and has no initializer, so it
			// starts as null until the getter assigns it.
			var typeAccessor = new FieldDeclaration {
				Variables = { new VariableInitializer("_$Type") },
				ReturnType = SystemType(),
				Modifiers = Modifiers.Public | Modifiers.Static | Modifiers.Readonly
			};
			// A type-qualified reference, so the generated static getter reads and writes the
			// field through the class.
			var field = typeDeclaration.Reference().Member(typeAccessor.FieldName());

			// Generates `return _$Type != null ? _$Type : (_$Type = new ...)`, so the reflection
			// object is built on first access and reused afterwards. Each use of the field needs
			// its own clone because an AST node can have only one parent.
			var typeGetter = new MethodDeclaration {
				Modifiers = Modifiers.Static | Modifiers.Public,
				Name = "$Type",
				ReturnType = SystemType(),
				Body = new BlockStatement {
					ExpressionExtensions.Return(field.NotEqual(new NullReferenceExpression()).Conditional(
						field.Clone(),
						field.Clone().Assign(TypeCreationExpressionFor(typeDeclaration))
					))
				}
			}.WithAnnotation(MethodSemantic.Getter);
			typeDeclaration.Members.Add(typeGetter);
			typeDeclaration.Members.Add(typeAccessor);
		}

		static ObjectCreateExpression TypeCreationExpressionFor(TypeDeclaration typeDeclaration) {
			// Generic type definitions get a GenericTypeDefinition and all others a ClassType.
			return !typeDeclaration.IsGenericTypeDefinition()
				? ClassTypeExpressionFor(typeDeclaration)
				: GenericTypeDefinitionExpressionFor(typeDeclaration);
		}

		static ObjectCreateExpression GenericTypeDefinitionExpressionFor(TypeDeclaration typeDeclaration) {
			// Unlike ClassType, this passes the type parameter references instead of the method
			// info generator.
			return new ObjectCreateExpression(
				SystemGenericTypeDefinition(),
				FullyQualifiedReferenceTo(typeDeclaration),
				MemberMapFor(typeDeclaration),
				BaseReflectionTypeOf(typeDeclaration),
				GenerateFieldInfoMethodName.ToIdentifier(),
				ArrayOfTypeParameterReferences(typeDeclaration)
			);
		}

		static ObjectCreateExpression ClassTypeExpressionFor(TypeDeclaration typeDeclaration) {
			return new ObjectCreateExpression(
				SystemClassType(),
				FullyQualifiedReferenceTo(typeDeclaration),
				MemberMapFor(typeDeclaration),
				BaseReflectionTypeOf(typeDeclaration),
				GenerateFieldInfoMethodName.ToIdentifier(),
				GenerateMethodInfoMethodName.ToIdentifier()
			);
		}

		static Expression DeclarationNameFor(FieldDeclaration declaration) {
			// Single() throws when the declaration declares zero or several variables, so this
			// expects one field per declaration.
			return declaration.Variables.Single().Name.ToExpression();
		}

		/// <summary>
		/// Builds an object literal keyed by CLI member names. Non-constructor methods come first,
		/// then any parameterless instance constructor under its CLI name (".ctor" in Cecil). For
		/// example, overloads Foo(int) and Foo(string) plus one Bar give `{ Foo: [Foo, Foo], Bar:
		/// Bar, ... }`, with the declared names as values.
		/// </summary>
		static ObjectLiteralExpression MemberMapFor(TypeDeclaration typeDeclaration) {
			return new ObjectLiteralExpression(
				MethodDescriptorsFor(typeDeclaration)
					.Concat(ParameterlessConstructorDescriptorFor(typeDeclaration))
			);
		}

		static IEnumerable<NamedArgumentExpression> MethodDescriptorsFor(TypeDeclaration typeDeclaration) {
			return MethodDescriptorsFor(typeDeclaration,
				definition => !definition.IsConstructor,
				declaration => declaration.Name.ToExpression()
			);
		}

		static IEnumerable<NamedArgumentExpression> MethodDescriptorsFor(
			TypeDeclaration typeDeclaration,
			Predicate<MethodDefinition> filter,
			Func<MethodDeclaration, Expression> selector
		) {
			// Grouping is by the definition's original name, so overloads collapse into one entry
			// even if their declarations were renamed. ToList keeps group order stable for the
			// emitted literal.
			var methodGroups = typeDeclaration.Members
				.OfType<MethodDeclaration>()
				.Select(m => new { declaration = m, definition = m.Definition() })
				.Where(pair => pair.definition != null && filter(pair.definition))
				.GroupBy(pair => pair.definition.Name)
				.Select(g => new { OriginalName = g.Key, Methods = g.ToList() })
				.ToList();

			return methodGroups.Select(g => new NamedArgumentExpression {
				Name = g.OriginalName,
				Expression = g.Methods.Count > 1
					? ListLiteralWith(g.Methods.Select(pair => selector(pair.declaration)))
					: selector(g.Methods[0].declaration)
			});
		}

		static IEnumerable<NamedArgumentExpression> ParameterlessConstructorDescriptorFor(TypeDeclaration typeDeclaration) {
			return MethodDescriptorsFor(typeDeclaration,
				IsParameterlessInstanceConstructor,
				declaration => declaration.Name.ToExpression()
			);
		}

		static bool IsParameterlessInstanceConstructor(MethodDefinition definition) {
			return definition.IsConstructor && !definition.IsStatic && definition.Parameters.Count == 0;
		}

		static InvocationExpression ArrayOfTypeParameterReferences(TypeDeclaration typeDeclaration) {
			// Produces an array of the declaration's type parameter names as identifiers, in
			// declaration order.
			return ActionScriptAstNodeBuilder.NewArrayWithInitializer(
				TypeExpressionFor(SystemType()),
				typeDeclaration.TypeParameters.Select(p => p.Name.ToIdentifier())
			);
		}

		static AstType SystemClassType() {
			return System("ClassType");
		}

		static AstType SystemGenericTypeDefinition() {
			return System("GenericTypeDefinition");
		}

		static AstType System(string typeName) {
			return ActionScriptAstNodeBuilder.AstTypeFor("System", typeName, false);
		}

		static Expression FullyQualifiedReferenceTo(TypeDeclaration typeDeclaration) {
			return FullyQualifiedNameOf(typeDeclaration).ToIdentifier();
		}

		static string FullyQualifiedNameOf(TypeDeclaration typeDeclaration) {
			string namespaceName = typeDeclaration.NamespaceDeclaration().Name;
			// A null or empty namespace yields the bare name; otherwise, for example, namespace
			// Game and type Player give `Game.Player`.
			return !string.IsNullOrEmpty(namespaceName)
				? namespaceName + "." + typeDeclaration.Name
				: typeDeclaration.Name;
		}

		static AstType SystemType() {
			return ActionScriptAstNodeBuilder.SystemType();
		}

		static AstType CLIArray() {
			return ActionScriptAstNodeBuilder.CLIArray();
		}

		static Expression BaseReflectionTypeOf(TypeDeclaration typeDeclaration) {
			// System.CLIObject is the root and gets a null base; every other type must have a
			// first listed base type, or conversion stops with an error.
			if (IsCLIObject(typeDeclaration)) {
				return new NullReferenceExpression();
			}
			var baseType = typeDeclaration.BaseTypes.FirstOrDefault();
			if (baseType == null)
				throw Errors.Unexpected(typeDeclaration, "Base type missing from " + typeDeclaration.Name + "! Has it been blacklisted?");

			return TypeExpressionFor(baseType.Clone());
		}

		static bool IsCLIObject(TypeDeclaration typeDeclaration) {
			return typeDeclaration.Definition().FullName == "System.CLIObject";
		}

		static Expression TypeExpressionFor(TypeReference typeRef, AstType astType) {
			// Emits `Type.ForClass(typeof X)`, where X is the mapped built-in type when TypeMapper
			// reports one and otherwise the given AST type.
			return ActionScriptAstNodeBuilder.SystemType().Invoke(
				"ForClass",
				new TypeOfExpression(!TypeMapper.IsBuiltin(typeRef) ? astType : TypeMapper.MapBuiltinType(typeRef))
			);
		}

		static Expression TypeExpressionFor(AstType astType) {
			// Generic parameters are emitted as references here.
			var builder = new TypeExpressionBuilder { GenericParameterReferences = TypeExpressionBuilder.GenericParameterErasure.Reference };
			return builder.TypeExpressionFor(astType);
		}

		static Expression FieldTypeExpressionFor(AstType astType) {
			// For field types, generic parameters use value erasure, and generic instance types
			// are resolved through the `$t` argument of the generator that contains the
			// expression.
			var builder = new TypeExpressionBuilder { GenericParameterReferences = TypeExpressionBuilder.GenericParameterErasure.Value, GenericInstanceTypeFieldName = GenerateMemberInfoArgName };
			return builder.TypeExpressionFor(astType);
		}

		static Expression ListLiteralWith(IEnumerable<Expression> expressions) {
			return new ListLiteralExpression(expressions);
		}
	}
}
