using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Enums become classes whose instances carry the number in the field "value": each member a
	/// static field holding its instance, a static ValueOf(number) that returns the member's
	/// instance (a new one for values no member has) and a static DefaultValue(). Conversions
	/// between enums and numbers, and operators on enums, go through "value" and ValueOf.
	/// </summary>
	class EraseEnums : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;

		public EraseEnums(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.ClassType != ClassType.Enum)
				return base.VisitTypeDeclaration(typeDeclaration, data);
			ConvertToClass(typeDeclaration);
			return null;
		}

		static void ConvertToClass(TypeDeclaration typeDeclaration)
		{
			var definition = typeDeclaration.Definition();
			var valueType = UnderlyingTypeOf(definition);
			typeDeclaration.ClassType = ClassType.Class;
			// The underlying type is no base class; like other classes the enum extends CLIObject
			// (in place of System.Enum), which the reflection type needs as its base.
			typeDeclaration.BaseTypes.Clear();
			typeDeclaration.BaseTypes.Add(AstTypeFor(new MappedTypeReference("System", "CLIObject", definition.BaseType)));

			var valueSwitch = new SwitchStatement { Expression = ValueName.ToIdentifier() };
			var memberOfValue = new Dictionary<object, Expression>();
			foreach (var member in typeDeclaration.Members.OfType<EnumMemberDeclaration>().ToList())
			{
				var field = member.Annotation<FieldDefinition>() ?? definition.GetField(member.Name);
				var reference = new TypeReferenceExpression(typeDeclaration.Reference()).Member(member.Name).WithAnnotation(field).WithTypeInformation(definition);
				Expression firstMember;
				Expression initializer;
				// Members of equal value share one instance, so they compare equal.
				if (memberOfValue.TryGetValue(field.Constant, out firstMember))
					initializer = firstMember.Clone();
				else
				{
					memberOfValue.Add(field.Constant, reference);
					initializer = new ObjectCreateExpression(typeDeclaration.Reference(), field.Constant.ToExpression());
					valueSwitch.SwitchSections.Add(new SwitchSection
					{
						CaseLabels = { new CaseLabel(field.Constant.ToExpression()) },
						Statements = { new ReturnStatement(reference.Clone()) }
					});
				}
				member.ReplaceWith(new FieldDeclaration
				{
					Modifiers = Modifiers.Public | Modifiers.Static,
					ReturnType = typeDeclaration.Reference(),
					Variables = { new VariableInitializer(member.Name, initializer) }
				}.WithAnnotations(member));
			}

			typeDeclaration.Members.Add(new FieldDeclaration
			{
				Modifiers = Modifiers.Public,
				ReturnType = AstTypeFor(valueType),
				Variables = { new VariableInitializer(EnumMemberReferenceBuilder.ValueFieldName) }
			});
			typeDeclaration.Members.Add(new ConstructorDeclaration
			{
				Modifiers = Modifiers.Public,
				Parameters = { new ParameterDeclaration(AstTypeFor(valueType), ValueName) },
				Body = new BlockStatement { EnumMemberReferenceBuilder.Value(new ThisReferenceExpression()).Assign(ValueName.ToIdentifier()) }
			});
			typeDeclaration.Members.Add(new MethodDeclaration
			{
				Name = EnumMemberReferenceBuilder.ValueOfMethodName,
				Modifiers = Modifiers.Public | Modifiers.Static,
				ReturnType = typeDeclaration.Reference(),
				Parameters = { new ParameterDeclaration(AstTypeFor(valueType), ValueName) },
				Body = new BlockStatement
				{
					valueSwitch,
					new ReturnStatement(new ObjectCreateExpression(typeDeclaration.Reference(), ValueName.ToIdentifier()))
				}
			});
			typeDeclaration.Members.Add(DefaultValueMethodBuilder.DefaultValueMethodFor(typeDeclaration,
				EnumMemberReferenceBuilder.ValueOf(typeDeclaration.Reference(), 0.ToExpression())));
		}

		const string ValueName = "value";

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			base.VisitCastExpression(castExpression, data);
			var targetType = castExpression.Type.OptionalTypeReference();
			var sourceType = TypeOf(castExpression.Expression);
			if (targetType == null || sourceType == null || targetType.FullName == sourceType.FullName)
				return null;
			// Casts from or to object (boxing) keep the instance as it is.
			if (targetType.IsEnum() && (sourceType.IsEnum() || sourceType.IsPrimitiveNumber()))
			{
				var operand = castExpression.Expression.Detach();
				castExpression.ReplaceWith(EnumMemberReferenceBuilder.ValueOf(targetType, NumberOf(operand, sourceType)));
			}
			else if (sourceType.IsEnum() && targetType.IsPrimitiveNumber())
				castExpression.Expression.ReplaceWith(e => NumberOf(e, sourceType));
			return null;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);
			var op = binaryOperatorExpression.Operator;
			if (!EnumOperators.Contains(op))
				return null;
			var leftType = TypeOf(binaryOperatorExpression.Left);
			var rightType = TypeOf(binaryOperatorExpression.Right);
			// Only enums with enums or numbers: string concatenation and comparisons with null stay.
			if (leftType == null || rightType == null || !(leftType.IsEnum() || rightType.IsEnum()))
				return null;
			if (!(leftType.IsEnum() || leftType.IsPrimitiveNumber()) || !(rightType.IsEnum() || rightType.IsPrimitiveNumber()))
				return null;

			var enumType = leftType.IsEnum() ? leftType : rightType;
			binaryOperatorExpression.Left.ReplaceWith(e => NumberOf(e, leftType));
			binaryOperatorExpression.Right.ReplaceWith(e => NumberOf(e, rightType));
			// Bitwise operators and adding a number give an enum; comparisons give a bool and the
			// difference of two enums a number.
			var yieldsEnum = op == BinaryOperatorType.BitwiseAnd || op == BinaryOperatorType.BitwiseOr || op == BinaryOperatorType.ExclusiveOr
				|| op == BinaryOperatorType.Add || (op == BinaryOperatorType.Subtract && !(leftType.IsEnum() && rightType.IsEnum()));
			if (!yieldsEnum && op != BinaryOperatorType.Subtract)
				return null;
			binaryOperatorExpression.RemoveAnnotations<TypeInformation>();
			binaryOperatorExpression.AddAnnotation(new TypeInformation(UnderlyingTypeOf(enumType)));
			if (yieldsEnum)
				binaryOperatorExpression.ReplaceWith(e => EnumMemberReferenceBuilder.ValueOf(enumType, e));
			return null;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);
			if (unaryOperatorExpression.Operator != UnaryOperatorType.BitNot)
				return null;
			var type = TypeOf(unaryOperatorExpression.Expression);
			if (type == null || !type.IsEnum())
				return null;
			unaryOperatorExpression.Expression.ReplaceWith(e => NumberOf(e, type));
			unaryOperatorExpression.RemoveAnnotations<TypeInformation>();
			unaryOperatorExpression.AddAnnotation(new TypeInformation(UnderlyingTypeOf(type)));
			unaryOperatorExpression.ReplaceWith(e => EnumMemberReferenceBuilder.ValueOf(type, e));
			return null;
		}

		static readonly HashSet<BinaryOperatorType> EnumOperators = new HashSet<BinaryOperatorType>
		{
			BinaryOperatorType.BitwiseAnd, BinaryOperatorType.BitwiseOr, BinaryOperatorType.ExclusiveOr,
			BinaryOperatorType.Add, BinaryOperatorType.Subtract,
			BinaryOperatorType.Equality, BinaryOperatorType.InEquality,
			BinaryOperatorType.LessThan, BinaryOperatorType.LessThanOrEqual,
			BinaryOperatorType.GreaterThan, BinaryOperatorType.GreaterThanOrEqual
		};

		/// <summary>
		/// The number an enum expression stands for (its "value"); other expressions as they are.
		/// </summary>
		static Expression NumberOf(Expression expression, TypeReference type)
		{
			return type.IsEnum() ? EnumMemberReferenceBuilder.Value(expression).WithTypeInformation(UnderlyingTypeOf(type)) : expression;
		}

		/// <summary>
		/// The type of the enum's one instance field (value__).
		/// </summary>
		static TypeReference UnderlyingTypeOf(TypeReference enumType)
		{
			return enumType.CheckedResolve().Fields.First(f => !f.IsStatic).FieldType;
		}

		TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}
	}
}
