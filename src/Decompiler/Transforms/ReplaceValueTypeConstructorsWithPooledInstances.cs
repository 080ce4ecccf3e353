/*
 * Replaces new S() for poolable structs with a call to the pool method that ValueTypePoolBuilder
 * supplies for S. A replacement happens only when escape analysis says the value lives no longer
 * than one frame, the creation is outside a static property getter, and it has no arguments or
 * initializer. Whole methods in the cil2as namespace, and methods annotated for deserialization
 * support, are skipped.
 */
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class ReplaceValueTypeConstructorsWithPooledInstances : ErrorLoggingDepthFirstAstTransform
	{
		readonly ValueTypePoolBuilder _valueTypePoolBuilder;
		readonly ExpressionEscapeAnalysis _expressionEscapeAnalysis;

		public ReplaceValueTypeConstructorsWithPooledInstances(ValueTypePoolBuilder valueTypePoolBuilder, ExpressionEscapeAnalysis expressionEscapeAnalysis)
		{
			_valueTypePoolBuilder = valueTypePoolBuilder;
			_expressionEscapeAnalysis = expressionEscapeAnalysis;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			// Inner creations are handled before this node is considered for replacement.
			base.VisitObjectCreateExpression(objectCreateExpression, data);

			var type = objectCreateExpression.Type.OptionalTypeReference();
			if (type == null) return null;
			if (!ValueTypePoolBuilder.IsPoolableStruct(type)) return null;
			if (!_expressionEscapeAnalysis.IsGuaranteedToNotLiveLongerThanOneFrame(objectCreateExpression)) return null;
			// Creations inside static property getters are kept as new instances.
			if (IsInStaticPropertyAccessor(objectCreateExpression)) return null;
			// A pooled instance holds only the default value, so a creation that passes arguments
			// (a kept [NotRenamed] constructor) or has an initializer stays as it is.
			if (objectCreateExpression.Arguments.Count > 0 || !objectCreateExpression.Initializer.IsNull) return null;

			objectCreateExpression.ReplaceWith(InstanceFromPool(type));
			return null;
		}

		static bool IsInStaticPropertyAccessor(AstNode node)
		{
			var method = node.EnclosingMethod();
			if (method == null) return false;
			if (!method.IsStatic()) return false;
			var methodDefinition = method.Definition();
			// IsGetter is true only for property get accessors, so other static methods still get
			// pooling.
			return (methodDefinition != null && methodDefinition.IsGetter);
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// Returning without calling base leaves the whole method body untouched.
			if (methodDeclaration.Namespace() == Decompiler.Ast.Namespace.cil2as) return null;
			if (methodDeclaration.HasAnnotation<ImplementDeserializationSupportAnnotation>()) return null;
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		InvocationExpression InstanceFromPool(TypeReference type)
		{
			// Each replacement is a fresh invocation of the pool method for that type.
			return _valueTypePoolBuilder.InstanceFromPoolMethodFor(type).Invoke();
		}
	}
}
