using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Decides where a struct value must be copied so that no two places share one instance: when
	/// it moves into a variable, a return value or a box, and when it is passed to a method that
	/// changes or keeps its parameter. New values (object creations, results of calls) are never
	/// copied.
	/// </summary>
	class ValueTypeCopyRequirements
	{
		private readonly TypeInference _typeInference;
		private readonly ExpressionEscapeAnalysis _escapeAnalysis;

		public ValueTypeCopyRequirements(TypeInference typeInference, ExpressionEscapeAnalysis escapeAnalysis)
		{
			_typeInference = typeInference;
			_escapeAnalysis = escapeAnalysis;
		}

		public CopyRequirement DoesTypeTransitionRequireCopy(TypeReference toType, Expression fromExpression)
		{
			var fromStruct = IsStruct(_typeInference.TypeOf(fromExpression));
			var toStruct = IsStruct(toType);

			// A struct is copied when it moves into a struct, a box or a type parameter, unless it
			// is new; a struct taken out of a box is always copied, as the box may be shared.
			if (fromStruct ? (toType.IsValueType && !toStruct) || IsNewValue(fromExpression) : !toStruct)
				return CopyRequirement.None;

			// A boxed copy may be kept anywhere.
			if (!toStruct)
				return CopyRequirement.LongTerm;

			// The copy of an unboxing cast replaces the cast, so its use is that of the cast.
			var copied = fromExpression.Parent is CastExpression ? (Expression) fromExpression.Parent : fromExpression;
			return _escapeAnalysis.IsGuaranteedToNotLiveLongerThanOneFrame(copied) ? CopyRequirement.Temporary : CopyRequirement.LongTerm;
		}

		public CopyRequirement DoesInvocationArgumentRequireCopy(Expression argument, ParameterModificationAnalysis.Result parameterAnalysis)
		{
			// A by-ref parameter must reach the caller's own instance.
			if (parameterAnalysis.Parameter.ParameterType.IsByReference)
				return CopyRequirement.None;
			if (!IsStruct(_typeInference.TypeOf(argument)) || IsNewValue(argument))
				return CopyRequirement.None;

			if (parameterAnalysis.IsStored)
				return CopyRequirement.LongTerm;
			return parameterAnalysis.IsModified ? CopyRequirement.Temporary : CopyRequirement.None;
		}

		/// <summary>
		/// A value that nothing else refers to: an object creation, a default value, or what a
		/// method, property or indexer returns (returns are copied in the callee) unless the
		/// callee's declared return type is a type parameter, whose values are passed on as they
		/// are. Constructor and Assign calls return their target, which is new only when the
		/// target is.
		/// </summary>
		private static bool IsNewValue(Expression expression)
		{
			if (expression is ObjectCreateExpression || expression is DefaultValueExpression)
				return true;

			var conditional = expression as ConditionalExpression;
			if (conditional != null)
				return IsNewValue(conditional.TrueExpression) && IsNewValue(conditional.FalseExpression);

			var invocation = expression as InvocationExpression;
			if (invocation != null && invocation.HasAnnotation<IntroducedMethodReturningNonCopiedThis>())
				return IsNewValue(invocation.TargetObject());

			var method = expression.Annotation<MethodReference>();
			if (invocation != null)
				// Calls without a method annotation are the Copy calls introduced for structs.
				return method == null || ReturnsNewValue(method);

			return (expression is MemberReferenceExpression || expression is IndexerExpression) && method != null && ReturnsNewValue(method);
		}

		private static bool ReturnsNewValue(MethodReference method)
		{
			var definition = method.Resolve();
			return definition == null || !definition.ReturnType.IsGenericParameter;
		}

		private static bool IsStruct(TypeReference type)
		{
			return type != null && type.IsStruct();
		}
	}
}
