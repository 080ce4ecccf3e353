using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class ExpressionExtensions
	{
		/// <summary>
		/// Empty marker annotation; its presence on a cast node is the only thing that tells a
		/// DirectCastTo result apart from a CastTo result.
		/// </summary>
		internal class DirectCastAnnotation{}

		public static Expression CastTo(this Expression self, TypeReference type)
		{
			return self.CastTo(ActionScriptAstNodeBuilder.AstTypeFor(type)).WithTypeInformation(type);
		}

		public static Expression DirectCastTo(this Expression self, TypeReference type)
		{
			// Builds the same cast as CastTo and then adds the DirectCastAnnotation marker.
			return self.CastTo(ActionScriptAstNodeBuilder.AstTypeFor(type))
				.WithTypeInformation(type)
				.WithAnnotation(new DirectCastAnnotation());
		}

		public static Statement ToStatement(this Expression self)
		{
			return new ExpressionStatement(self);
		}

		public static Expression Conditional(this Expression condition, Expression trueValue, Expression falseValue)
		{
			return new ConditionalExpression(condition, trueValue, falseValue);
		}

		public static Expression ToExpression(this object value)
		{
			return new PrimitiveExpression(value);
		}

		public static Expression Equal(this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression(lhs, BinaryOperatorType.Equality, rhs);
		}
		public static Expression NotEqual(this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression(lhs, BinaryOperatorType.InEquality, rhs);
		}
		public static Expression Plus(this Expression lhs, int value)
		{
			// Adding zero returns lhs unchanged and builds no node: i.Plus(0) is i, while
			// i.Plus(2) is i + 2.
			return value != 0 ? lhs.Plus(value.ToExpression()) : lhs;
		}
		
		public static Expression Plus(this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression(lhs, BinaryOperatorType.Add, rhs);
		}

		public static Expression Times(this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression(lhs, BinaryOperatorType.Multiply, rhs);
		}

		public static BinaryOperatorExpression Minus(this Expression lhs, int rhs)
		{
			// Unlike Plus(int), zero is not skipped, so x.Minus(0) still builds x - 0.
			return lhs.Minus(rhs.ToExpression());
		}

		public static BinaryOperatorExpression Minus(this Expression lhs, Expression expression)
		{
			return new BinaryOperatorExpression(lhs, BinaryOperatorType.Subtract, expression);
		}

		public static Expression LessThan(this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression(lhs, BinaryOperatorType.LessThan, rhs);
		}

		public static Expression GreaterThanOrEqual(this Expression lhs, Expression rhs)
		{
			return new BinaryOperatorExpression(lhs, BinaryOperatorType.GreaterThanOrEqual, rhs);
		}

		public static Expression PostIncrement(this Expression expression)
		{
			return new UnaryOperatorExpression(UnaryOperatorType.PostIncrement, expression);
		}

		public static Expression Assign(this Expression lhs, Expression rhs)
		{
			return new AssignmentExpression(lhs, AssignmentOperatorType.Assign, rhs);
		}

		public static Expression PlusAssign(this Expression lhs, Expression rhs)
		{
			return new AssignmentExpression(lhs, AssignmentOperatorType.Add, rhs);
		}

		public static Expression Sum(this IEnumerable<Expression> expressions)
		{
			// Aggregate folds left, so a, b, c becomes (a + b) + c; a single item is returned as
			// is, and an empty sequence throws InvalidOperationException.
			return expressions.Aggregate((a, b) => a.Plus(b));	
		}

		public static Statement Return(this Expression expression)
		{
			return new ReturnStatement(expression);
		}

		public static VariableDeclarationStatement Declare(this string identifier, TypeReference type, Expression initializer = null)
		{
			// Called on the variable name, so "i".Declare(type) declares a local named i of the
			// mapped syntax type.
			return new VariableDeclarationStatement(ActionScriptAstNodeBuilder.AstTypeFor(type), identifier, initializer);
		}

		public static IdentifierExpression ToIdentifier(this string identifier)
		{
			return new IdentifierExpression(identifier);
		}

		/// <summary>
		/// Adds the type argument and returns the same node, so a call can follow, as in
		/// Vector.&lt;T&gt;(...).
		/// </summary>
		public static IdentifierExpression WithTypeArgument(this IdentifierExpression identifier, AstType typeArgument)
		{
			identifier.TypeArguments.Add(typeArgument);
			return identifier;
		}

		public static bool IsBeingAssignedTo(this Expression expression)
		{
			// The parent check confirms the left-slot role comes from an assignment and not from
			// another parent that may use the same role.
			return expression.Role == AssignmentExpression.LeftRole && expression.Parent is AssignmentExpression;
		}

		public static bool IsLocalVariable(this Expression expression)
		{
			// A local is any expression carrying an ILVariable that is not a parameter; an
			// expression with no ILVariable is neither.
			if (!expression.HasAnnotation<ILVariable>()) return false;
			return !expression.IsParameter();
		}

		public static bool IsParameter(this Expression expression)
		{
			var variable = expression.Annotation<ILVariable>();
			if (variable == null) return false;
			return variable.IsParameter;
		}

		public static bool IsField(this Expression expression)
		{
			// Only the presence of the FieldReference annotation matters; its value is not
			// inspected.
			return expression.HasAnnotation<FieldReference>();
		}
	}
}
