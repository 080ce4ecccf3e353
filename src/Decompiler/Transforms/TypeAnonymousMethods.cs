using System.Linq;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Wraps every anonymous method in a cast to the return type of its delegate, the form the
	/// output visitor prints as a typed function expression.
	/// </summary>
	class TypeAnonymousMethods : DepthFirstAstTransform
	{
		readonly TypeInference _typeInference;
		readonly ITypeSystemProvider _typeSystemProvider;

		public TypeAnonymousMethods(TypeInference typeInference, ITypeSystemProvider typeSystemProvider)
		{
			_typeInference = typeInference;
			_typeSystemProvider = typeSystemProvider;
		}

		public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			// Nested anonymous methods are typed first.
			base.VisitAnonymousMethodExpression(anonymousMethodExpression, data);
			var cast = anonymousMethodExpression.Parent as CastExpression;
			if (cast != null && cast.Expression == anonymousMethodExpression)
				return null;

			var returnType = ReturnTypeFor(anonymousMethodExpression);
			anonymousMethodExpression.ReplaceWith(e => e.CastTo(returnType));
			return null;
		}

		TypeReference ReturnTypeFor(AnonymousMethodExpression anonymousMethod)
		{
			var delegateType = DelegateTypeFor(anonymousMethod);
			var invoke = delegateType != null && delegateType.IsDelegate() ? delegateType.Resolve().Methods.FirstOrDefault(m => m.Name == "Invoke") : null;
			if (invoke != null)
				return ReturnTypeOf(invoke, delegateType);
			// No delegate type in sight: the body tells whether the function returns a value.
			var returnsValue = anonymousMethod.Body.Descendants<ReturnStatement>()
				.Any(r => !r.Expression.IsNull && r.Enclosing<AnonymousMethodExpression>() == anonymousMethod);
			return returnsValue ? _typeSystemProvider.TypeSystem.Object : _typeSystemProvider.TypeSystem.Void;
		}

		/// <summary>
		/// The delegate type comes from the node's own type information or from the place the
		/// anonymous method is passed to; null when neither tells.
		/// </summary>
		TypeReference DelegateTypeFor(AnonymousMethodExpression anonymousMethod)
		{
			var typeInformation = anonymousMethod.Annotation<TypeInformation>();
			if (typeInformation != null && typeInformation.InferredType != null && typeInformation.InferredType.IsDelegate())
				return typeInformation.InferredType;

			var parent = anonymousMethod.Parent;
			var creation = parent as ObjectCreateExpression;
			if (creation != null)
				return creation.Type.OptionalTypeReference();

			var invocation = parent as InvocationExpression;
			if (invocation != null)
			{
				var method = invocation.Annotation<MethodReference>();
				var index = invocation.Arguments.ToList().IndexOf(anonymousMethod);
				return method != null && index >= 0 && index < method.Parameters.Count ? method.Parameters[index].ParameterType : null;
			}

			if (parent is VariableInitializer)
				return parent.Parent.GetChildByRole(Roles.Type).OptionalTypeReference();

			var assignment = parent as AssignmentExpression;
			if (assignment != null)
				return _typeInference.TypeOf(assignment.Left);

			if (parent is ReturnStatement)
			{
				var function = parent.Ancestors.FirstOrDefault(a => a is AnonymousMethodExpression || a is EntityDeclaration);
				var method = function as MethodDeclaration;
				return method != null ? method.ReturnType.OptionalTypeReference() : null;
			}
			return null;
		}

		/// <summary>
		/// The return type of the delegate's Invoke method, with the delegate's own type arguments
		/// put in (Func&lt;int&gt; returns int).
		/// </summary>
		static TypeReference ReturnTypeOf(MethodDefinition invoke, TypeReference delegateType)
		{
			var returnType = invoke.ReturnType;
			var genericParameter = returnType as GenericParameter;
			var genericInstance = delegateType as GenericInstanceType;
			if (genericParameter != null && genericInstance != null && genericParameter.Type == GenericParameterType.Type)
				return genericInstance.GenericArguments[genericParameter.Position];
			return returnType;
		}
	}
}
