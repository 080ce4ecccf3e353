// Stand-in for the old decompiler API (namespace ICSharpCode.Decompiler.Ast.Transforms): the pipeline that runs
// after AstBuilder. ICSharpCode.Decompiler 11 has already done the rest of the old steps; operator recovery and
// negation pushing are done here on the NRefactory tree.
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
	public interface IAstTransform
	{
		void Run(AstNode compilationUnit);
	}

	public static class TransformationPipeline
	{
		public static IAstTransform[] CreatePipeline(DecompilerContext context)
		{
			return new IAstTransform[]
			{
				new PushNegation(),
				new ReplaceMethodCallsWithOperators(context),
				new AddCheckedBlocks(),
				new IntroduceExtensionMethods(context),
			};
		}
	}

	/// <summary>Checked blocks: 11 writes them already (src filters this step out).</summary>
	public class AddCheckedBlocks : IAstTransform
	{
		/// <summary>
		/// The body is empty, so the tree is left as it is, unlike the old step, which wrapped
		/// overflow-checked arithmetic in checked and unchecked blocks.
		/// </summary>
		public void Run(AstNode compilationUnit)
		{
		}
	}

	/// <summary>Extension method calls are left as static calls (src filters this step out).</summary>
	public class IntroduceExtensionMethods : IAstTransform
	{
		/// <summary>
		/// The context is ignored here.
		/// </summary>
		public IntroduceExtensionMethods(DecompilerContext context)
		{
		}

		/// <summary>
		/// The body is empty, so static calls stay as they are, unlike the old step, which rewrote
		/// calls of extension methods as calls on their first argument.
		/// </summary>
		public void Run(AstNode compilationUnit)
		{
		}
	}

	/// <summary>Turns calls of operator methods (op_Addition, op_Implicit, ...) and string.Concat into operators.</summary>
	public class ReplaceMethodCallsWithOperators : DepthFirstAstVisitor<object, object>, IAstTransform
	{
		/// <summary>
		/// The context is ignored here, and nothing reads the settings.
		/// </summary>
		public ReplaceMethodCallsWithOperators(DecompilerContext context)
		{
		}

		public void Run(AstNode compilationUnit)
		{
			compilationUnit.AcceptVisitor(this, null);
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);
			var method = invocationExpression.Annotation<MethodReference>();
			if (method == null || method.HasThis)
				return null;
			var arguments = invocationExpression.Arguments.ToArray();
			if (method.DeclaringType.FullName == "System.String" && method.Name == "Concat" && arguments.Length >= 2
				&& method.Parameters.All(p => !p.ParameterType.IsArray))
			{
				foreach (var argument in arguments)
					argument.Remove();
				Expression concat = arguments[0];
				for (var i = 1; i < arguments.Length; i++)
					concat = new BinaryOperatorExpression(concat, BinaryOperatorType.Add, arguments[i]);
				// No method annotation: a + with one is read as a user-defined operator.
				invocationExpression.ReplaceWith(concat);
				if (invocationExpression.Annotation<TypeInformation>() != null)
					concat.AddAnnotation(invocationExpression.Annotation<TypeInformation>());
				return null;
			}
			var binary = BinaryOperatorFor(method.Name);
			if (binary != null && arguments.Length == 2)
			{
				foreach (var argument in arguments)
					argument.Remove();
				Replace(invocationExpression, new BinaryOperatorExpression(arguments[0], binary.Value, arguments[1]));
				return null;
			}
			var unary = UnaryOperatorFor(method.Name);
			if (unary != null && arguments.Length == 1)
			{
				arguments[0].Remove();
				Replace(invocationExpression, new UnaryOperatorExpression(unary.Value, arguments[0]));
				return null;
			}
			if ((method.Name == "op_Explicit" || method.Name == "op_Implicit") && arguments.Length == 1)
			{
				arguments[0].Remove();
				var target = method.ReturnType;
				Replace(invocationExpression, new CastExpression(Shapes.AstTypeFor(target), arguments[0]));
			}
			return null;
		}

		static void Replace(InvocationExpression invocation, Expression replacement)
		{
			invocation.ReplaceWith(replacement);
			foreach (var annotation in invocation.Annotations)
				replacement.AddAnnotation(annotation);
		}

		static BinaryOperatorType? BinaryOperatorFor(string name)
		{
			switch (name)
			{
				case "op_Addition": return BinaryOperatorType.Add;
				case "op_Subtraction": return BinaryOperatorType.Subtract;
				case "op_Multiply": return BinaryOperatorType.Multiply;
				case "op_Division": return BinaryOperatorType.Divide;
				case "op_Modulus": return BinaryOperatorType.Modulus;
				case "op_BitwiseAnd": return BinaryOperatorType.BitwiseAnd;
				case "op_BitwiseOr": return BinaryOperatorType.BitwiseOr;
				case "op_ExclusiveOr": return BinaryOperatorType.ExclusiveOr;
				case "op_LeftShift": return BinaryOperatorType.ShiftLeft;
				case "op_RightShift": return BinaryOperatorType.ShiftRight;
				case "op_Equality": return BinaryOperatorType.Equality;
				case "op_Inequality": return BinaryOperatorType.InEquality;
				case "op_LessThan": return BinaryOperatorType.LessThan;
				case "op_LessThanOrEqual": return BinaryOperatorType.LessThanOrEqual;
				case "op_GreaterThan": return BinaryOperatorType.GreaterThan;
				case "op_GreaterThanOrEqual": return BinaryOperatorType.GreaterThanOrEqual;
				default: return null;
			}
		}

		static UnaryOperatorType? UnaryOperatorFor(string name)
		{
			switch (name)
			{
				case "op_LogicalNot": return UnaryOperatorType.Not;
				case "op_OnesComplement": return UnaryOperatorType.BitNot;
				case "op_UnaryNegation": return UnaryOperatorType.Minus;
				case "op_UnaryPlus": return UnaryOperatorType.Plus;
				case "op_Increment": return UnaryOperatorType.Increment;
				case "op_Decrement": return UnaryOperatorType.Decrement;
				default: return null;
			}
		}
	}

	/// <summary>Pushes ! into comparisons and through &amp;&amp; / || (De Morgan), and drops double negations.</summary>
	public class PushNegation : DepthFirstAstVisitor<object, object>, IAstTransform
	{
		public void Run(AstNode compilationUnit)
		{
			compilationUnit.AcceptVisitor(this, null);
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unary, object data)
		{
			var operand = unary.Expression;
			while (operand is ParenthesizedExpression)
				operand = ((ParenthesizedExpression)operand).Expression;
			if (unary.Operator == UnaryOperatorType.Not)
			{
				var inner = operand as UnaryOperatorExpression;
				if (inner != null && inner.Operator == UnaryOperatorType.Not)
				{
					var expression = inner.Expression;
					expression.Remove();
					unary.ReplaceWith(expression);
					return expression.AcceptVisitor(this, data);
				}
				var binary = operand as BinaryOperatorExpression;
				var inverse = binary == null ? null : Inverse(binary.Operator);
				if (inverse != null)
				{
					binary.Remove();
					binary.Operator = inverse.Value;
					unary.ReplaceWith(binary);
					return binary.AcceptVisitor(this, data);
				}
				if (binary != null && (binary.Operator == BinaryOperatorType.ConditionalAnd || binary.Operator == BinaryOperatorType.ConditionalOr))
				{
					binary.Remove();
					binary.Operator = binary.Operator == BinaryOperatorType.ConditionalAnd ? BinaryOperatorType.ConditionalOr : BinaryOperatorType.ConditionalAnd;
					var left = binary.Left;
					var right = binary.Right;
					left.Remove();
					right.Remove();
					binary.Left = new UnaryOperatorExpression(UnaryOperatorType.Not, left);
					binary.Right = new UnaryOperatorExpression(UnaryOperatorType.Not, right);
					unary.ReplaceWith(binary);
					return binary.AcceptVisitor(this, data);
				}
			}
			return base.VisitUnaryOperatorExpression(unary, data);
		}

		static BinaryOperatorType? Inverse(BinaryOperatorType op)
		{
			switch (op)
			{
				case BinaryOperatorType.Equality: return BinaryOperatorType.InEquality;
				case BinaryOperatorType.InEquality: return BinaryOperatorType.Equality;
				case BinaryOperatorType.LessThan: return BinaryOperatorType.GreaterThanOrEqual;
				case BinaryOperatorType.LessThanOrEqual: return BinaryOperatorType.GreaterThan;
				case BinaryOperatorType.GreaterThan: return BinaryOperatorType.LessThanOrEqual;
				case BinaryOperatorType.GreaterThanOrEqual: return BinaryOperatorType.LessThan;
				default: return null;
			}
		}
	}
}
