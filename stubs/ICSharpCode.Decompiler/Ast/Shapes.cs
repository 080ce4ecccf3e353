// Part of the stand-in for the old decompiler API (see AstBuilder.cs): puts the copied tree into the shapes the
// old decompiler wrote where ICSharpCode.Decompiler 11 writes them otherwise.
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast
{
	static class Shapes
	{
		static readonly Dictionary<string, string> keywords = new Dictionary<string, string>
		{
			{ "System.Object", "object" }, { "System.String", "string" }, { "System.Boolean", "bool" }, { "System.Char", "char" },
			{ "System.SByte", "sbyte" }, { "System.Byte", "byte" }, { "System.Int16", "short" }, { "System.UInt16", "ushort" },
			{ "System.Int32", "int" }, { "System.UInt32", "uint" }, { "System.Int64", "long" }, { "System.UInt64", "ulong" },
			{ "System.Single", "float" }, { "System.Double", "double" }, { "System.Decimal", "decimal" }, { "System.Void", "void" },
		};

		/// <summary>Fields keep their own names (11 renames the backing field of an event, OnChanged to m_OnChanged).</summary>
		public static T Normalize<T>(T root) where T : AstNode
		{
			foreach (var node in root.DescendantsAndSelf.ToList())
			{
				var invocation = node as InvocationExpression;
				if (invocation != null && IsTypeFromHandle(invocation))
				{
					var typeOf = ((MemberReferenceExpression)invocation.Arguments.Single()).Target;
					typeOf.Remove();
					invocation.ReplaceWith(typeOf);
				}
				else if (invocation != null)
					AddTypeArguments(invocation);
				var arrayCreation = node as ArrayCreateExpression;
				if (arrayCreation != null)
				{
					DropSize(arrayCreation);
					AddArrayType(arrayCreation);
				}
				var field = node as FieldDeclaration;
				if (field != null && field.Annotation<FieldDefinition>() != null && field.Variables.Count == 1)
					field.Variables.Single().Name = field.Annotation<FieldDefinition>().Name;
				var member = node as MemberReferenceExpression;
				if (member != null && member.Annotation<FieldReference>() != null)
					member.MemberName = member.Annotation<FieldReference>().Name;
				var type = node as TypeDeclaration;
				if (type != null)
					MoveStaticInitializers(type);
				if (node is SimpleType)
					WithoutUnboundTypeArguments(((SimpleType)node).TypeArguments);
				var memberType = node as MemberType;
				if (memberType != null && memberType.Annotation<TypeReference>() != null && !memberType.Annotation<TypeReference>().IsNested)
					WithoutNamespace(memberType);
				if (node is GotoDefaultStatement || node is GotoCaseStatement)
					GotoLabel((Statement)node);
				// 11 writes empty statements (;) where the old decompiler wrote nothing.
				if (node is EmptyStatement && node.Parent is BlockStatement)
					node.Remove();
				else if (node is EmptyStatement)
					node.ReplaceWith(new BlockStatement());
				// 11 adds forwarding methods of its own (bool IEnumerator.MoveNext() { return this.MoveNext(); }
				// where the implementing method has another name); they have no definition in the module.
				if (node is MethodDeclaration && node.Parent is TypeDeclaration && node.Annotation<MethodDefinition>() == null)
					node.Remove();
			}
			return root;
		}

		/// <summary>
		/// An unbound generic type, as in typeof(List&lt;&gt;), is the generic type alone, without
		/// the empty type arguments 11 writes.
		/// </summary>
		static void WithoutUnboundTypeArguments(AstNodeCollection<AstType> typeArguments)
		{
			if (typeArguments.Count > 0 && typeArguments.All(a => a is SimpleType && ((SimpleType)a).Identifier == "" && a.Annotation<TypeReference>() == null))
				foreach (var typeArgument in typeArguments.ToList())
					typeArgument.Remove();
		}

		/// <summary>
		/// A type is written by its short name, even where 11 qualifies it with its namespace
		/// (Metadata.ElementType beside a property named ElementType).
		/// </summary>
		static void WithoutNamespace(MemberType memberType)
		{
			var simpleType = new SimpleType(memberType.MemberName);
			foreach (var typeArgument in memberType.TypeArguments.ToList())
			{
				typeArgument.Remove();
				simpleType.TypeArguments.Add(typeArgument);
			}
			simpleType.AddAnnotation(memberType.Annotation<TypeReference>());
			memberType.ReplaceWith(simpleType);
		}

		/// <summary>
		/// goto default and goto case jump to a label at the start of their section, as the old
		/// decompiler wrote every jump.
		/// </summary>
		static void GotoLabel(Statement jump)
		{
			var gotoCase = jump as GotoCaseStatement;
			var switchStatement = jump.Ancestors.OfType<SwitchStatement>().First();
			var section = switchStatement.SwitchSections
				.First(s => s.CaseLabels.Any(l => gotoCase == null ? l.Expression.IsNull : l.Expression.IsMatch(gotoCase.LabelExpression)));
			var label = section.Statements.FirstOrDefault() as LabelStatement;
			if (label == null)
			{
				var switchNumber = jump.Ancestors.Last().Descendants.OfType<SwitchStatement>().ToList().IndexOf(switchStatement);
				label = new LabelStatement { Label = "switch" + switchNumber + "_section" + switchStatement.SwitchSections.ToList().IndexOf(section) };
				section.Statements.InsertBefore(section.Statements.First(), label);
			}
			jump.ReplaceWith(new GotoStatement(label.Label));
		}

		/// <summary>Type.GetTypeFromHandle(typeof(T).TypeHandle) is written typeof(T), as the old decompiler wrote ldtoken.</summary>
		static bool IsTypeFromHandle(InvocationExpression invocation)
		{
			var method = invocation.Annotation<MethodReference>();
			var argument = invocation.Arguments.Count == 1 ? invocation.Arguments.Single() as MemberReferenceExpression : null;
			return method != null && method.Name == "GetTypeFromHandle" && method.DeclaringType.FullName == "System.Type"
				&& argument != null && argument.MemberName == "TypeHandle" && argument.Target is TypeOfExpression;
		}

		/// <summary>Generic calls carry their type arguments (11 leaves out the ones it can infer).</summary>
		static void AddTypeArguments(InvocationExpression invocation)
		{
			var method = invocation.Annotation<GenericInstanceMethod>();
			if (method == null)
				return;
			var memberReference = invocation.Target as MemberReferenceExpression;
			var identifier = invocation.Target as IdentifierExpression;
			var typeArguments = memberReference != null ? memberReference.TypeArguments : identifier != null ? identifier.TypeArguments : null;
			if (typeArguments == null || typeArguments.Count > 0 || method.GenericArguments.Any(a => a == null))
				return;
			foreach (var argument in method.GenericArguments)
				typeArguments.Add(AstTypeFor(argument));
		}

		/// <summary>An array created with an initializer: new T[] { ... } rather than new T[n] { ... }.</summary>
		static void DropSize(ArrayCreateExpression arrayCreation)
		{
			if (arrayCreation.Initializer.IsNull || arrayCreation.Initializer.Elements.Count == 0 || arrayCreation.Arguments.Count == 0
				|| !arrayCreation.Arguments.All(a => a is PrimitiveExpression))
				return;
			var rank = arrayCreation.Arguments.Count;
			foreach (var argument in arrayCreation.Arguments.ToList())
				argument.Remove();
			var specifier = new ArraySpecifier(rank);
			if (arrayCreation.AdditionalArraySpecifiers.Count == 0)
				arrayCreation.AdditionalArraySpecifiers.Add(specifier);
			else
				arrayCreation.AdditionalArraySpecifiers.InsertBefore(arrayCreation.AdditionalArraySpecifiers.First(), specifier);
		}

		/// <summary>An array created in an attribute argument has its type too, as every other expression.</summary>
		static void AddArrayType(ArrayCreateExpression arrayCreation)
		{
			var type = arrayCreation.Type.Annotation<TypeReference>();
			if (type == null || arrayCreation.Annotation<TypeInformation>() != null)
				return;
			var ranks = (arrayCreation.Arguments.Count > 0 ? new[] { arrayCreation.Arguments.Count } : new int[0])
				.Concat(arrayCreation.AdditionalArraySpecifiers.Select(s => s.Dimensions));
			foreach (var rank in ranks.Reverse())
				type = new Mono.Cecil.ArrayType(type, rank);
			arrayCreation.AddAnnotation(new TypeInformation(type));
		}

		/// <summary>Leading assignments to static fields in the static constructor become field initializers.</summary>
		static void MoveStaticInitializers(TypeDeclaration type)
		{
			var definition = type.Annotation<TypeDefinition>();
			var constructor = type.Members.OfType<ConstructorDeclaration>().FirstOrDefault(c => c.HasModifier(Modifiers.Static));
			if (definition == null || !definition.IsBeforeFieldInit || constructor == null)
				return;
			foreach (var statement in constructor.Body.Statements.ToList())
			{
				var assignment = statement is ExpressionStatement ? ((ExpressionStatement)statement).Expression as AssignmentExpression : null;
				var field = assignment == null || assignment.Operator != AssignmentOperatorType.Assign ? null : assignment.Left.Annotation<FieldReference>();
				var declaration = field == null ? null : type.Members.OfType<FieldDeclaration>()
					.FirstOrDefault(f => f.Annotation<FieldDefinition>() == field.Resolve() && f.Variables.Count == 1 && f.Variables.Single().Initializer.IsNull);
				if (declaration == null)
					break;
				var value = assignment.Right;
				value.Remove();
				declaration.Variables.Single().Initializer = value;
				statement.Remove();
			}
			if (constructor.Body.Statements.Count == 0)
				constructor.Remove();
		}

		public static AstType AstTypeFor(TypeReference type)
		{
			AstType result;
			string keyword;
			var array = type as Mono.Cecil.ArrayType;
			var instance = type as GenericInstanceType;
			if (array != null)
			{
				var composed = new ComposedType { BaseType = AstTypeFor(array.ElementType) };
				composed.ArraySpecifiers.Add(new ArraySpecifier(array.Rank));
				result = composed;
			}
			else if (type is TypeSpecification && instance == null)
				return AstTypeFor(((TypeSpecification)type).ElementType);
			else if (instance != null)
			{
				result = AstTypeFor(instance.ElementType);
				var typeArguments = result is MemberType ? ((MemberType)result).TypeArguments : ((SimpleType)result).TypeArguments;
				foreach (var argument in instance.GenericArguments)
					typeArguments.Add(AstTypeFor(argument));
				return result;
			}
			else if (keywords.TryGetValue(type.FullName, out keyword))
				result = new PrimitiveType(keyword);
			else
			{
				var name = type.Name.Contains('`') ? type.Name.Substring(0, type.Name.IndexOf('`')) : type.Name;
				result = type.DeclaringType != null && !(type is GenericParameter)
					? (AstType)new MemberType(AstTypeFor(type.DeclaringType), name)
					: new SimpleType(name);
			}
			result.AddAnnotation(type);
			return result;
		}
	}
}
