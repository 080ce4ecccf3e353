using System.Linq;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Tells whether a struct value is used up within the expression that takes it, so that no
	/// reference to it is left once the current frame ends.
	/// </summary>
	class ExpressionEscapeAnalysis
	{
		private readonly ParameterModificationAnalysis _parameterModificationAnalysis;

		public ExpressionEscapeAnalysis(ParameterModificationAnalysis parameterModificationAnalysis)
		{
			_parameterModificationAnalysis = parameterModificationAnalysis;
		}

		/// <summary>
		/// True when the value is read from (a field or property read or a call on it), copied
		/// from (the argument of Assign) or passed to a method, operator or setter that does not
		/// keep its parameter. Values kept in variables, fields, returned, cast or used anywhere
		/// else may live on.
		/// </summary>
		public bool IsGuaranteedToNotLiveLongerThanOneFrame(Expression expression)
		{
			var value = OutermostExpressionOf(expression);
			var parent = value.Parent;

			// A call on the value or a read of one of its fields or properties.
			var memberReference = parent as MemberReferenceExpression;
			if (memberReference != null)
				return memberReference.Parent is InvocationExpression && memberReference.Role == Roles.TargetExpression
					|| memberReference.HasAnnotation<FieldReference>() || memberReference.HasAnnotation<PropertyDefinition>();

			var invocation = parent as InvocationExpression;
			if (invocation != null)
			{
				if (value.Role != Roles.Argument)
					return false;
				// Assign copies its argument field by field.
				if (!invocation.HasAnnotation<MethodReference>())
					return invocation.HasAnnotation<IntroducedMethodReturningNonCopiedThis>();
				return IsNotKeptBy(invocation.Annotation<MethodReference>(), invocation.Arguments.TakeWhile(a => a != value).Count());
			}

			var binaryOperator = parent as BinaryOperatorExpression;
			if (binaryOperator != null)
			{
				// Built-in operators only compare or compute.
				var method = binaryOperator.Annotation<MethodReference>();
				return method == null || IsNotKeptBy(method, value == binaryOperator.Left ? 0 : 1);
			}

			var unaryOperator = parent as UnaryOperatorExpression;
			if (unaryOperator != null)
			{
				var method = unaryOperator.Annotation<MethodReference>();
				return method != null && IsNotKeptBy(method, 0);
			}

			var assignment = parent as AssignmentExpression;
			if (assignment != null && value == assignment.Right)
			{
				// A property setter takes the value as its last parameter.
				var setter = assignment.Left.Annotation<MethodReference>();
				return setter != null && IsNotKeptBy(setter, setter.Parameters.Count - 1);
			}

			return false;
		}

		/// <summary>
		/// Constructor and Assign calls return the instance they are called on, and a conditional
		/// returns one of its branches, so the value lives on as that expression.
		/// </summary>
		private static AstNode OutermostExpressionOf(Expression expression)
		{
			AstNode value = expression;
			while (true)
			{
				var parent = value.Parent;
				var invocation = parent == null ? null : parent.Parent as InvocationExpression;
				if (parent is MemberReferenceExpression && invocation != null && invocation.Target == parent && invocation.HasAnnotation<IntroducedMethodReturningNonCopiedThis>())
				{
					value = invocation;
					continue;
				}

				var conditional = parent as ConditionalExpression;
				if (conditional != null && value != conditional.Condition)
				{
					value = conditional;
					continue;
				}

				return value;
			}
		}

		private bool IsNotKeptBy(MethodReference method, int parameterIndex)
		{
			var definition = method.Resolve();
			if (definition == null || parameterIndex < 0 || parameterIndex >= definition.Parameters.Count)
				return false;

			var result = _parameterModificationAnalysis.AnalyzeParametersOf(definition).ElementAt(parameterIndex);
			return !result.IsStored && !result.Parameter.ParameterType.IsByReference;
		}
	}
}
