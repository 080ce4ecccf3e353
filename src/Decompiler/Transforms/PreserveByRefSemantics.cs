/*
 * Turns by-reference parameters whose element type is not a struct into ByRef objects.
 * Declarations of such parameters get the ByRef type. Inside the body, reads become the ByRef
 * value member cast to the element type, assignments write that member, and unary operators go
 * through UnaryExpressionToClosureRewriter. At calls and object creations, an argument for such a
 * parameter is replaced by new ByRef(getter, setter), two closures over the argument, unless it is
 * itself such a parameter, which is passed on as is.
 */
using System;
using System.Linq;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal partial class PreserveByRefSemantics : ErrorLoggingDepthFirstAstTransform
	{
		readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		readonly TypeInference _typeInference;

		public PreserveByRefSemantics(PrimitiveTypeBuilder primitiveTypeBuilder, TypeInference typeInference)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_typeInference = typeInference;
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration ctorDeclaration, object data)
		{
			// Only the body and the parameters are visited; the constructor's other parts are left
			// untouched.
			ctorDeclaration.Body.AcceptVisitor(this, data);
			foreach (var parameter in ctorDeclaration.Parameters)
				parameter.AcceptVisitor(this, data);

			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			methodDeclaration.Body.AcceptVisitor(this, data);
			foreach (var parameter in methodDeclaration.Parameters)
				parameter.AcceptVisitor(this, data);
			return null;
		}

		public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			base.VisitParameterDeclaration(parameterDeclaration, data);

			var parameterDefinition = parameterDeclaration.Annotation<ParameterDefinition>();
			if (parameterDefinition == null)
				return null;

			// For example, ref int x gets the ByRef type, while a ref parameter of a struct type
			// keeps its declared type.
			if (IsNonStructByRef(parameterDefinition.ParameterType))
				parameterDeclaration.Type.ReplaceWith(ByRef());

			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var method = invocationExpression.Annotation<MethodReference>();
			// Calls without a MethodReference, and Interlocked.CompareExchange, get the default
			// traversal, so their arguments are not wrapped in ByRef objects.
			if (method == null || IsMapped(method))
			{
				return base.VisitInvocationExpression(invocationExpression, data);
			}

			invocationExpression.Target.AcceptVisitor(this, data);
			PreserveSemanticsForArgumentsOf(method, invocationExpression.Arguments);
			return null;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			var method = objectCreateExpression.Annotation<MethodReference>();
			if (method == null)
				return base.VisitObjectCreateExpression(objectCreateExpression, data);

			PreserveSemanticsForArgumentsOf(method, objectCreateExpression.Arguments);

			return null;
		}

		private void PreserveSemanticsForArgumentsOf(MethodReference method, AstNodeCollection<Expression> arguments)
		{
			// Zip pairs each argument with the parameter type at the same position and stops at
			// the shorter list, so an argument without a parameter type is not visited.
			foreach (var argumentParameter in arguments.Zip(method.ParameterTypes(), Tuple.Create))
				PreserveSemanticsForInvocationArgument(argumentParameter.Item1, argumentParameter.Item2);
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			var variable = NonStructByRefParameterFor(assignmentExpression.Left);
			if (variable == null)
				return base.VisitAssignmentExpression(assignmentExpression, data);

			// The target becomes the ByRef value member, and only the right side is visited
			// because the left has already been rewritten.
			assignmentExpression.Left.ReplaceWith(ValueMemberOf(assignmentExpression.Left));
			assignmentExpression.Right.AcceptVisitor(this, data);

			// When the assignment's value is used, as in return x = 5, that value is cast back to
			// the parameter's element type.
			if (IsTypeOfExpressionRelevantToItsParent(assignmentExpression))
				AddCastToAssignmentToOriginalType(assignmentExpression, variable);

			return null;
		}

		private static void AddCastToAssignmentToOriginalType(AssignmentExpression assignmentExpression, ILVariable variable)
		{
			assignmentExpression.ReplaceWith(assignmentExpression.Clone().CastTo(ElementType.For(variable.Type)));
		}

		private static bool IsTypeOfExpressionRelevantToItsParent(AssignmentExpression assignmentExpression)
		{
			// An assignment directly under a statement has its value discarded, so it needs no
			// cast.
			return !(assignmentExpression.Parent is Statement);
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			var parameter = NonStructByRefParameterFor(identifierExpression);
			// Other identifiers are returned unchanged.
			if (parameter == null)
				return null;

			identifierExpression.ReplaceWith(
				ValueMemberOf(identifierExpression).CastTo(ElementType.For(parameter.Type)));

			return null;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			var parameter = NonStructByRefParameterFor(unaryOperatorExpression.Expression);
			if (parameter == null)
				return base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);

			var elementType = ElementType.For(parameter.Type);
			var valueExpression = ValueMemberOf(unaryOperatorExpression.Expression);
			UnaryExpressionToClosureRewriter.Rewrite(unaryOperatorExpression, valueExpression.CastTo(elementType), valueExpression, elementType);
			return null;
		}

		private static Expression ValueMemberOf(Expression e)
		{
			// The clone is needed because e is still in the tree and is the node being replaced.
			return ByRefMemberReferenceBuilder.Value(e.Clone());
		}

		private static ILVariable NonStructByRefParameterFor(Expression e)
		{
			var parameter = e.Annotation<ILVariable>();
			// Only parameters count; other variables are left alone even when their type is
			// by-reference.
			if (parameter == null || !IsNonStructByRefParameter(parameter))
				return null;
			return parameter;
		}

		private static bool IsMapped(MethodReference method)
		{
			return method.Name == "CompareExchange" && method.DeclaringType.FullName == "System.Threading.Interlocked";
		}

		private void PreserveSemanticsForInvocationArgument(Expression argument, TypeReference parameterType)
		{
			if (!IsNonStructByRef(parameterType))
			{
				argument.AcceptVisitor(this, null);
				return;
			}

			var value = ExtractValueFor(argument);
			// The argument's inferred type is read before the argument is replaced; SetterFor
			// compares it with the element type.
			var variableType = _typeInference.TypeOf(value);

			var parameter = value.Annotation<ILVariable>();
			// A by-ref parameter passed to another by-ref parameter already holds a ByRef.
			// Returning before any visit keeps the identifier from being turned into a value read,
			// so the same object is passed on.
			if (parameter != null && IsNonStructByRefParameter(parameter))
				return;

			// Runs ThisCapturer over the argument before it is cloned into the closures.
			CaptureThisReferencesInVariable(value);

			var getter = GetterFor(value, ByRefElementTypeOf(parameterType));
			var setter = SetterFor(value, ByRefElementTypeOf(parameterType), variableType);

			var byRef = new ObjectCreateExpression(ByRef(), getter, setter);

			value.ReplaceWith(byRef);


			// The closures hold clones of the argument. They are visited now, so by-ref parameters
			// inside them, such as i in arr[i], are rewritten too.
			byRef.AcceptVisitor(this, null);
		}

		private static Expression ExtractValueFor(Expression expression)
		{
			var direction = expression as DirectionExpression;
			return direction == null ? expression : direction.Expression;
		}

		private static void CaptureThisReferencesInVariable(Expression expression)
		{
			expression.AcceptVisitor(new ThisCapturer(null), null);
		}

		private static bool IsNonStructByRef(TypeReference parameterType)
		{
			return parameterType.IsByReference && !ElementType.For(parameterType).IsStruct();
		}

		private static bool IsNonStructByRefParameter(ILVariable variable)
		{
			return variable.IsParameter && IsNonStructByRef(variable.Type);
		}

		Expression SetterFor(Expression value, TypeReference parameterType, TypeReference variableType)
		{
			// When the MetadataTypes differ, the incoming $value$ is cast to the argument's type
			// before the assignment.
			var assignedValue = parameterType.MetadataType == variableType.MetadataType
				? (Expression) ExpressionExtensions.ToIdentifier("$value$")
				: ExpressionExtensions.ToIdentifier("$value$").CastTo(AstTypeFor(variableType));

			var body = new BlockStatement();
			body.Add(ExpressionExtensions.Assign(value.Clone(), assignedValue));

			// The setter takes one $value$ parameter of the type passed in and is cast to void.
			return new AnonymousMethodExpression(
				body,
				new ParameterDeclaration(AstTypeFor(parameterType), "$value$", ParameterModifier.None)).CastTo(_primitiveTypeBuilder.Void());
		}

		private static AstType AstTypeFor(TypeReference typeReference)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(typeReference);
		}

		static Expression GetterFor(Expression value, TypeReference parameterType)
		{
			var body = new BlockStatement();
			body.Add(new ReturnStatement(value.Clone()));
			// The getter returns a clone of the argument, cast to the type passed in.
			return new AnonymousMethodExpression(body).CastTo(parameterType);
		}

		private static AstType ByRef()
		{
			return ActionScriptAstNodeBuilder.ByRef();
		}

	}
}
