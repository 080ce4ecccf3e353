using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Attributes;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Generics
{
	class EraseGenerics : ErrorLoggingDepthFirstAstTransform
	{
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		private readonly TypeInference _typeInference;
		/// <summary>
		/// Set at the start of each method visit and cleared when it ends; compared in
		/// TryToMatchOriginalMethodSignature to tell a retargeted method from its own original.
		/// </summary>
		private MethodDefinition _currentMethodDefinition;
		/// <summary>
		/// Maps each original parameter of a method retargeted from a generic original to that
		/// original parameter's type. It is null outside such methods, which makes
		/// VisitIdentifierExpression do nothing.
		/// </summary>
		private Dictionary<ParameterDefinition, TypeReference> _originalParameterTypeLookup;

		public EraseGenerics(PrimitiveTypeBuilder primitiveTypeBuilder, TypeInference typeInference)
		{ 
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_typeInference = typeInference;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.TypeParameters.Count > 0)
				ProcessGenericType(typeDeclaration);
			else
				ProcessRegularType(typeDeclaration);

			// Children are visited after the type-level rewrites, so a constructor inserted by
			// ProcessRegularType is visited as well.
			base.VisitTypeDeclaration(typeDeclaration, data);
			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			_currentMethodDefinition = methodDeclaration.Definition();

			// Runs before signature matching. The appended type parameters come after the original
			// ones, and TryToMatchOriginalMethodSignature leaves them out by taking only as many
			// parameters as the original has.
			TryToEraseTypeParameters(methodDeclaration);
			TryToMatchOriginalMethodSignature(methodDeclaration);
			try
			{
				base.VisitMethodDeclaration(methodDeclaration, data);
			}
			finally
			{
				// Cleared in finally so that a failure inside one body does not carry this
				// method's state into the next.
				_originalParameterTypeLookup = null;
				_currentMethodDefinition = null;
			}

			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var method = invocationExpression.Annotation<MethodReference>();
			if (method == null)
				return base.VisitInvocationExpression(invocationExpression, data);

			// Type arguments are appended before the arguments are visited, so the appended typeof
			// expressions are visited too. The argument casts and then the return cast come after,
			// so they wrap the already rewritten call; the return cast replaces the call by a copy,
			// so the argument casts must already be in it.
			EraseGenericMethodInvocation(invocationExpression, method);
			base.VisitInvocationExpression(invocationExpression, data);
			IntroduceCastForArgumentsOfGenericType(invocationExpression, method);
			EraseReturnTypeOf(invocationExpression, method);
			
			return null;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifier, object data)
		{
			//local rewrites only need to happen when retargeting generic method to erasure of import
			if (_originalParameterTypeLookup == null) return null;

			// Writes to a parameter are left alone, since a cast expression cannot be assigned to.
			if (identifier.IsBeingAssignedTo()) return null;

			var ilvariable = identifier.Annotation<ILVariable>();
			if (ilvariable == null || !ilvariable.IsParameter) return null;

			// Keys are the parameter definitions of the leading original parameters collected in
			// TryToMatchOriginalMethodSignature.
			var parameterType = _originalParameterTypeLookup[ilvariable.OriginalParameter];
			if (!ReferencesGenericParameter(parameterType)) return null;

			// A read of such a parameter is cast from its original generic type to the erased type
			// recorded on the IL variable.
			ReplaceByCastToErasedType(identifier, parameterType, ilvariable.Type);

			return null;
		}
		
		public override object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			// typeof(T) is not descended into, so its T is kept for the runtime type value instead
			// of being turned into Object by VisitSimpleType.
			var genericParameter = typeOfExpression.Type.Annotation<GenericParameter>();
			if (genericParameter == null)
				return base.VisitTypeOfExpression(typeOfExpression, data);
			
			return null;
		}

		public override object VisitIsExpression(IsExpression isExpression, object data)
		{
			var genericParameter = isExpression.Type.Annotation<GenericParameter>();
			if (genericParameter == null)
				return base.VisitIsExpression(isExpression, data);

			// The operand is detached first so it can be moved into the new call as its argument.
			var expression = isExpression.Expression.Detach();
			var typeExpression = new TypeExpressionBuilder().GenericParameterValueExpressionFor(genericParameter);

			// For example, `x is T` becomes a call of _Type_IsInstanceOfType_Object on the type
			// value built for T, with x as the argument.
			var isInstanceOf = typeExpression.Invoke("_Type_IsInstanceOfType_Object", expression);
			isExpression.ReplaceWith(isInstanceOf);

			// The moved operand is no longer under the replaced node, so it is visited here
			// explicitly.
			return expression.AcceptVisitor(this, data);
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			// Type arguments are skipped, so generic parameters inside generic instance types are
			// not replaced by Object; so is the constrained type parameter of a constraint, whose
			// role takes only a SimpleType.
			if (simpleType.IsTypeArgument() || simpleType.Role == Roles.ConstraintTypeParameter) 
				return null;

			var reference = simpleType.OptionalTypeReference();

			if (reference == null) return base.VisitSimpleType(simpleType, data); //renamed types

			if (AttributePredicates.IsNotRenamed(reference)) //mostly for DefaultValueExpression ( type of prototypes doesn't matter there ) 
				return base.VisitSimpleType(simpleType, data);

			// Only generic-parameter types are replaced. Other resolved types are returned without
			// visiting their children.
			if (reference.IsGenericParameter)
			{
				simpleType.ReplaceWith(_primitiveTypeBuilder.Object());
				return null;
			}

			return null;
		}

		public override object VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
		{
			// Uses inferred types. Only default(T) for a generic parameter becomes null; any other
			// default expression is kept.
			var type = TypeOf(defaultValueExpression);
			if (type == null)
				return null;

			if (!type.IsGenericParameter)
				return null;

			defaultValueExpression.ReplaceWith(new NullReferenceExpression());
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			// Children are rewritten first, so a nested access such as a.b.c already carries its
			// cast when the outer member is examined.
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);

			if (memberReferenceExpression.IsBeingAssignedTo()) return null;

			var fieldReference = memberReferenceExpression.Annotation<FieldReference>();
			if (fieldReference != null)
			{
				EraseFieldReference(memberReferenceExpression, fieldReference);
				return null;
			}

			var propertyReference = memberReferenceExpression.Annotation<PropertyDefinition>();
			if (propertyReference != null)
			{
				ErasePropertyReference(memberReferenceExpression);
				return null;
			}

			return null;
		}

        void IntroduceCastForArgumentsOfGenericType(InvocationExpression invocationExpression, IMethodSignature method)
        {
            // Zip pairs by position and stops at the shorter list, so typeof arguments appended
            // after the declared parameters are never paired or cast.
            var castableArguments = invocationExpression.Arguments
                .Zip(method.Parameters, Tuple.Create)
                .Where(CanCastToOriginalType);

            foreach (var t in castableArguments)
                CastToParameterType(t.Item1, t.Item2);
        }

        private static void CastToParameterType(Expression argument, ParameterDefinition parameterDefinition)
        {
            argument.ReplaceWith(argument.Clone().DirectCastTo(parameterDefinition.ParameterType));
        }

        /// <summary>
        /// A cast is needed when the argument's inferred type is a generic parameter but the
        /// callee's parameter type is concrete.
        /// </summary>
        private bool CanCastToOriginalType(Tuple<Expression, ParameterDefinition> t)
        {
            if (!IsGenericParameter(_typeInference.TypeOf(t.Item1)))
                return false;

            var parameterType = t.Item2.ParameterType;
            return !parameterType.IsGenericParameter;
        }

        private static bool IsGenericParameter(TypeReference typeReference)
		{
			return typeReference != null && typeReference.IsGenericParameter;
		}

		private static void ProcessGenericType(TypeDeclaration typeDeclaration)
		{
			new GenericTypeProcessor(typeDeclaration).Run();
		}

		private static void ProcessRegularType(TypeDeclaration typeDeclaration)
		{
			if (typeDeclaration.IsSubclassOfGenericType())
				IntroduceBaseGenericTypeConstructorInvocation(typeDeclaration);
		}

		private static void IntroduceBaseGenericTypeConstructorInvocation(TypeDeclaration typeDeclaration)
		{
			var members = typeDeclaration.Members;
			// Inserted as the first member: a parameterless constructor whose body calls base with
			// typeof of the definition's base type.
			var constructorDeclaration = new ConstructorDeclaration
			{
				Body = new BlockStatement
				{
					Statements =
					{
						new BaseReferenceExpression().Invoke(new TypeOfExpression(AstTypeFor(typeDeclaration.Definition().BaseType)))
							.ToStatement(),
					},
				}
			};
			members.InsertFirst(constructorDeclaration);
		}

		static AstType SystemType()
		{
			return ActionScriptAstNodeBuilder.SystemType();
		}

		private void TryToMatchOriginalMethodSignature(MethodDeclaration methodDeclaration)
		{
			var originalMethod = OriginalGenericMethodFor(methodDeclaration);
			// There is nothing to match when no generic original exists or the method is that
			// original itself.
			if (originalMethod == null || originalMethod == _currentMethodDefinition)
				return;

            // For example, with an original Foo<T>(T x) and an erased Foo(x, T), only x is taken
            // and mapped to T. This leaves the appended type parameter out of the lookup.
            _originalParameterTypeLookup = methodDeclaration.Parameters.Take(originalMethod.Parameters.Count)
                .Select(p => p.MandatoryDefinition())
                .Zip(originalMethod.ParameterTypes(), Tuple.Create)
                .ToDictionary(t => t.Item1, t => t.Item2);

			EraseSignatureToMatchOriginalMethod(methodDeclaration, originalMethod);
		}

		private static void TryToEraseTypeParameters(MethodDeclaration methodDeclaration)
		{
			if (methodDeclaration.TypeParameters.Count > 0)
				EraseTypeParameters(methodDeclaration);

			// Static methods of generic types have no instance to carry type arguments, so they
			// get one extra parameter after any method type parameters.
			if (methodDeclaration.IsStatic() && methodDeclaration.DeclaringType().TypeParameters.Count > 0)
				IntroduceGenericInstanceParameter(methodDeclaration);
		}

		private static void EraseTypeParameters(MethodDeclaration methodDeclaration)
		{
			// For example, M<T, U>(int a) becomes M(int a, T, U), with T and U typed by
			// SystemType().
			foreach (var typeParameter in methodDeclaration.TypeParameters)
				methodDeclaration.Parameters.Add(
					new ParameterDeclaration(SystemType(), typeParameter.Name, ParameterModifier.None));
		}

		private static void IntroduceGenericInstanceParameter(MethodDeclaration methodDeclaration)
		{
			methodDeclaration.Parameters.Add(new ParameterDeclaration(SystemType(), "$$genericInstanceType", ParameterModifier.None));
		}

		private static MethodDefinition OriginalGenericMethodFor(AbstractAnnotatable node)
		{
			var original = OriginalMethod.For(node);
			// Also null when neither the declaring type nor the method itself has generic
			// parameters.
			return original == null || (!original.DeclaringType.HasGenericParameters && !original.HasGenericParameters)
				? null
				: original;
		}

		static void EraseSignatureToMatchOriginalMethod(MethodDeclaration methodDeclaration, MethodDefinition originalMethod)
		{
			// Zip stops at the shorter list, so appended type parameters keep their SystemType()
			// type. The return type is added as the last pair.
			var erasePairs = originalMethod.ParameterTypes()
				.Zip(methodDeclaration.Parameters.Select(p => p.Type), Tuple.Create<TypeReference, AstType>)
				.Concat(new[]
				{
					Tuple.Create(originalMethod.ReturnType, methodDeclaration.ReturnType), 
				});

			foreach (var typePair in erasePairs)
				typePair.Item2.ReplaceWith(AstTypeFor(typePair.Item1));
		}

		static void EraseGenericMethodInvocation(InvocationExpression invocationExpression, MethodReference method)
		{
			var genericInstance = method as GenericInstanceMethod;
			if (genericInstance != null)
				AppendGenericArguments(invocationExpression, genericInstance);

			// The declaring type's argument is appended after the method's type arguments, which
			// matches the parameter order built by TryToEraseTypeParameters.
			if (!method.HasThis && method.DeclaringType.IsGenericInstance)
				AppendTypeArgumentTo(invocationExpression, method.DeclaringType);
		}

		static void AppendGenericArguments(InvocationExpression invocationExpression, GenericInstanceMethod instance)
		{
			foreach (var argument in instance.GenericArguments)
				AppendTypeArgumentTo(invocationExpression, argument);
		}

		private static void AppendTypeArgumentTo(InvocationExpression invocationExpression, TypeReference argument)
		{
			invocationExpression
				.Arguments.Add(new TypeOfExpression(AstTypeFor(argument)));
		}

		static void EraseReturnTypeOf(InvocationExpression invocationExpression, MethodReference method)
		{
			// The result of a call used as a statement is discarded, so no cast is needed.
			if (invocationExpression.Parent is ExpressionStatement)
				return;

			// For example, a call returning T on a List<int> instance resolves T to int, and the
			// call is cast to int.
			var erasureResult = TryToEraseGenericParametersFrom(method.ReturnType, genericParameter => ResolveGenericParameter(genericParameter, method));
			if (erasureResult.ErasedAny)
			{
				ReplaceByCastToErasedType(invocationExpression, method.ReturnType, erasureResult.ErasedType);
				return;
			}

			// Otherwise the return type of a generic original method of the call target, if known,
			// decides the cast.
			var originalInstanceReturnType = OriginalReturnTypeFor(invocationExpression.Target);
			if (originalInstanceReturnType != null && ReferencesGenericParameter(originalInstanceReturnType))
				ReplaceByCastToErasedType(invocationExpression, originalInstanceReturnType, method.ReturnType);
		}

		struct ErasureResult
		{
			public bool ErasedAny;
			public TypeReference ErasedType;

			public static ErasureResult Create(bool eraseAny, TypeReference erasedType)
			{
				return new ErasureResult {ErasedAny = eraseAny, ErasedType = erasedType};
			}
		};

		/// <summary>
		/// Substitutes resolved generic parameters through arrays and generic instances. For
		/// example, T[] with T resolved to int gives int[], and Dictionary&lt;T, string&gt; gives
		/// Dictionary&lt;int, string&gt;.
		/// </summary>
		static ErasureResult TryToEraseGenericParametersFrom(TypeReference type, Func<GenericParameter, TypeReference> parameterResolver)
		{
			switch (type.MetadataType)
			{
				case MetadataType.MVar:
				case MetadataType.Var:
					{
						var resolved = parameterResolver((GenericParameter)type);
						// A parameter that is unresolved, or that resolves to another generic
						// parameter, counts as not erased.
						if (resolved != null && !resolved.IsGenericParameter)
							return ErasureResult.Create(true, resolved);

						break;
					}
				case MetadataType.Array:
					{
						var arrayType = (ArrayType)type;
						var erasureResult = TryToEraseGenericParametersFrom(arrayType.ElementType, parameterResolver);
						if (erasureResult.ErasedAny)
							return ErasureResult.Create(true, erasureResult.ErasedType.MakeArrayType());
						break;
					}
				case MetadataType.GenericInstance:
					{
						var instance = (GenericInstanceType)type;
						var results = instance.GenericArguments.Select(a => TryToEraseGenericParametersFrom(a, parameterResolver));
						if (results.Any(r => r.ErasedAny))
							return ErasureResult.Create(true, instance.ElementType.InstantiateGenericType(results.Select(r => r.ErasedType).ToArray()));

						break;
					}
				default:
					break;
			}

			// Nothing erased: the input type is returned unchanged with ErasedAny false.
			return ErasureResult.Create(false, type);
		}

		static TypeReference ResolveGenericParameter(GenericParameter genericParameter, MethodReference method)
		{
			switch (genericParameter.Owner.GenericParameterType)
			{
				case GenericParameterType.Type:
					{
                        // A non-instance declaring type returns the parameter itself, which the
                        // caller treats as not erased.
                        var instance = method.DeclaringType as GenericInstanceType;
						if (instance == null)
							return genericParameter;

						return ResolveGenericParameter(genericParameter, instance);
					}
				case GenericParameterType.Method:
					return ResolveGenericParameter(genericParameter, (GenericInstanceMethod)method);
				default:
					throw new InvalidOperationException();
			}
		}

		void ErasePropertyReference(MemberReferenceExpression memberReferenceExpression)
		{
			var originalReturnType = OriginalReturnTypeFor(memberReferenceExpression);
			// Only properties whose original getter return type mentions a generic parameter are
			// cast. When no original method is known, the cast still proceeds from the inferred
			// type, which then stands for the original type too.
			if (originalReturnType != null && !ReferencesGenericParameter(originalReturnType))
				return;

			var erasedReturnType = TypeOf(memberReferenceExpression);
			if (erasedReturnType == null)
				return;

			ReplaceByCastToErasedType(memberReferenceExpression, originalReturnType ?? erasedReturnType, erasedReturnType);	
		}

		private static TypeReference OriginalReturnTypeFor(Expression memberReferenceExpression)
		{
			var originalMethod = OriginalMethod.For(memberReferenceExpression);
			return originalMethod == null ? null : originalMethod.ReturnType;
		}

		TypeReference TypeOf(Expression e)
		{
			return _typeInference.TypeOf(e);
		}

		static bool ReferencesGenericParameter(TypeReference type)
		{
			switch (type.MetadataType)
			{
				case MetadataType.MVar:
				case MetadataType.Var:
					return true;
				case MetadataType.Array:
					var arrayType = (ArrayType)type;
					return ReferencesGenericParameter(arrayType.ElementType);
				case MetadataType.GenericInstance:
					var instance = (GenericInstanceType)type;
					return instance.GenericArguments.Any(ReferencesGenericParameter);
			}

			return false;
		}

		static void EraseFieldReference(MemberReferenceExpression memberReferenceExpression, FieldReference field)
		{
			EraseMemberReference(memberReferenceExpression, field, field.FieldType);
		}

		static void EraseMemberReference(MemberReferenceExpression memberReferenceExpression, MemberReference member, TypeReference memberType)
		{
			var erasureResult = TryToEraseGenericParametersFrom(memberType, parameter => ResolveGenericParameter(parameter, member.DeclaringType as GenericInstanceType));
			if (!erasureResult.ErasedAny)
				return;

			ReplaceByCastToErasedType(memberReferenceExpression, memberType, erasureResult.ErasedType);
		}

        static void ReplaceByCastToErasedType(Expression expression, TypeReference originalType, TypeReference erasedType)
        {
            // Generic instance types are not cast, and a cast to a still-generic parameter or to
            // Object would change nothing.
            if (originalType.IsGenericInstance)
                return;

            if (erasedType.IsGenericParameter)
                return;

            if (erasedType.MetadataType == MetadataType.Object)
                return;

			// An array itself is not cast. When it is being indexed, the element read is cast
			// instead, one level per recursion.
			if (erasedType.IsArray && originalType.IsArray)
			{
                //dig down one level to actually cast the Array of Type that was returned
                var parentIndex = expression.Parent as IndexerExpression;
                if (parentIndex != null && parentIndex.Target == expression)
                    ReplaceByCastToErasedType(parentIndex, ((ArrayType)originalType).ElementType, ((ArrayType)erasedType).ElementType);
            }
			else
                expression.ReplaceWith(expression.Clone().CastTo(erasedType).WithTypeInformation(erasedType));
        }

		static TypeReference ResolveGenericParameter(GenericParameter typeParameter, GenericInstanceType instance)
		{
			// Gives -1 when the parameter belongs to another type, which yields null and leaves
			// the type unerased.
			var index = instance.ElementType.GenericParameters.IndexOf(typeParameter);
			return index != -1 ? instance.GenericArguments[index] : null;		
		}

		static TypeReference ResolveGenericParameter(GenericParameter typeParameter, GenericInstanceMethod instance)
		{
            // Resolved by position: the index in the element method's generic parameters selects
            // the matching generic argument.
            return instance.GenericArguments[instance.ElementMethod.GenericParameters.IndexOf(typeParameter)];
		}

        static ICSharpCode.NRefactory.CSharp.AstType AstTypeFor(TypeReference erasedType)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(erasedType);
		}
	}
}
