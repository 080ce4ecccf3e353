/*
 * Rewrites invocations so that arrays can be passed where collection interfaces are expected.
 * After the children are visited, each array-typed argument is wrapped in a new VectorAdapter if
 * its parameter type is an IEnumerable or ICollection type in a System.Collections namespace. The
 * InvocationRewriter then applies a table keyed by predicates on the method definition.
 * ArrayList.ToArray(Type) becomes a Vector<T> call over the target's ToArray() result.
 * Array.GetEnumerator() becomes a new VectorAdapterEnumerator over the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class IntroduceCollectionAdapters : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;
		
		/// <summary>
		/// Each key matches a method by its full Cecil name, and the paired action replaces the
		/// invocation node in place.
		/// </summary>
		readonly Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>> _invocationRewrites = new Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>>
		{
			{m => m.FullName == "System.Array System.Collections.ArrayList::ToArray(System.Type)", RewriteArrayListToArray},
			{m => m.FullName == "System.Collections.IEnumerator System.Array::GetEnumerator()", RewriteArrayGetEnumerator},
		};
		
		readonly InvocationRewriter _invocationRewriter;
		
		public IntroduceCollectionAdapters(TypeInference typeInference)
		{
			_typeInference = typeInference;
			// The rewriter is created in the constructor because it takes the instance field's
			// rewrite table.
			_invocationRewriter = new InvocationRewriter(_invocationRewrites);
		}
		
		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);
			
			var methodReference = invocationExpression.Annotation<MethodReference>();
			// An invocation without a Cecil method reference is neither adapted nor rewritten.
			if (methodReference == null) return null;
			
			// Zip stops at the shorter sequence, so any surplus arguments or parameter types are
			// not checked.
			foreach (var param in methodReference.ParameterTypes().Zip(invocationExpression.Arguments, Tuple.Create))
				ReplaceByAdapterIfNeeded(param.Item1, param.Item2);
			
			_invocationRewriter.RewriteInvocation(invocationExpression);
			
			return null;
		}
		
		void ReplaceByAdapterIfNeeded(TypeReference expectedType, Expression expression)
		{
			var type = _typeInference.TypeOf(expression);
			if (type == null) return;
			if (type.IsArray && IsAdaptableCollectionInterface(expectedType))
				expression.ReplaceWith(VectorAdapterFor(expression));
		}
		
		static bool IsAdaptableCollectionInterface(TypeReference expectedType)
		{
			// StartsWith also accepts sub-namespaces such as System.Collections.Generic and
			// generic names such as IEnumerable`1.
			if (!expectedType.SafeNamespace().StartsWith("System.Collections"))
				return false;
			
			return expectedType.Name.StartsWith("IEnumerable") || expectedType.Name.StartsWith("ICollection");
		}
		
		static AstNode VectorAdapterFor(Expression expression)
		{
			return CollectionAdapterFor("VectorAdapter", expression);
		}
		
		static AstNode CollectionAdapterFor(string adapterType, Expression expression)
		{
			return new ObjectCreateExpression(AstTypeFor("System.Collections", adapterType), expression.Clone());
		}
		
		static AstType AstTypeFor(string @namespace, string typeName)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, typeName, false);
		}
		
		static void RewriteArrayListToArray(InvocationExpression invocation)
		{
			// Single throws unless there is exactly one argument, and the cast throws unless that
			// argument is a typeof expression.
			var typeArgument = (TypeOfExpression) invocation.Arguments.Single();
			
			// The type argument and the target are detached so they can move into the new
			// expression; for example, list.ToArray(typeof(Foo)) becomes
			// Vector<Foo>(list.ToArray()).
			InvocationExpression invoke = new IdentifierExpression ("Vector")
				.WithTypeArgument (typeArgument.Type.Detach ())
				.Invoke (invocation.TargetObject().Detach().Invoke("ToArray"));
				//create "Vector<T>(xx.ToArray())"
			
			invocation.ReplaceWith(invoke);
		}
		
		static void RewriteArrayGetEnumerator(InvocationExpression invocation)
		{
			invocation.ReplaceWith(CollectionAdapterFor("VectorAdapterEnumerator", invocation.TargetObject().Detach()));
		}
	}
}
