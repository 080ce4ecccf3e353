using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Finds methods along base classes and interfaces by name and signature, with the generic
	/// arguments of each base type or interface put in place of its type parameters.
	/// </summary>
	static class TypeHierarchyExplorer
	{
		public static bool IsOverride(MethodDefinition method)
		{
			return BaseMethodOverriddenBy(method) != null;
		}

		/// <summary>
		/// The virtual base class method that a virtual method without newslot takes the slot of;
		/// null when there is none.
		/// </summary>
		internal static MethodDefinition BaseMethodOverriddenBy(MethodDefinition method)
		{
			if (!method.IsVirtual || method.IsNewSlot)
				return null;
			return InheritedMethodMatching(method, null, method.DeclaringType, m => m.IsVirtual);
		}

		/// <summary>
		/// The first method of a base class of <paramref name="type"/> (nearest first) with the
		/// name and signature of <paramref name="method"/> that satisfies the predicate.
		/// </summary>
		internal static MethodDefinition InheritedMethodMatching(MethodReference method, GenericInstanceType methodContext, TypeDefinition type, Func<MethodDefinition, bool> predicate)
		{
			return BaseTypesOf(type)
				.Select(baseType => MethodMatching(method, methodContext, baseType, predicate))
				.FirstOrDefault(m => m != null);
		}

		/// <summary>
		/// The method of <paramref name="type"/> with the name and signature of
		/// <paramref name="method"/> that satisfies the predicate; null when the type cannot be
		/// resolved or has none.
		/// </summary>
		internal static MethodDefinition MethodMatching(MethodReference method, GenericInstanceType methodContext, TypeReference type, Func<MethodDefinition, bool> predicate)
		{
			var definition = type.Resolve();
			if (definition == null)
				return null;
			return definition.Methods.FirstOrDefault(m => predicate(m) && HaveSameSignature(method, methodContext, m, type as GenericInstanceType));
		}

		/// <summary>
		/// The base classes of a type, nearest first, each written in terms of the type parameters
		/// of <paramref name="type"/>. Stops at the first base that cannot be resolved.
		/// </summary>
		internal static IEnumerable<TypeReference> BaseTypesOf(TypeDefinition type)
		{
			GenericInstanceType context = null;
			var baseType = type.BaseType;
			while (baseType != null)
			{
				baseType = Substitute(baseType, context);
				yield return baseType;
				var definition = baseType.Resolve();
				if (definition == null)
					yield break;
				context = baseType as GenericInstanceType;
				baseType = definition.BaseType;
			}
		}

		/// <summary>
		/// Same name, number of generic parameters and parameter types, each side read in its own
		/// generic context (null: the type's own type parameters).
		/// </summary>
		internal static bool HaveSameSignature(MethodReference a, GenericInstanceType aContext, MethodReference b, GenericInstanceType bContext)
		{
			if (a.Name != b.Name || a.Parameters.Count != b.Parameters.Count || a.GenericParameters.Count != b.GenericParameters.Count)
				return false;
			return a.Parameters.Zip(b.Parameters, (pa, pb) => KeyOf(Substitute(pa.ParameterType, aContext)) == KeyOf(Substitute(pb.ParameterType, bContext)))
				.All(same => same);
		}

		/// <summary>
		/// Puts the generic arguments of <paramref name="context"/> in place of the type
		/// parameters of its type.
		/// </summary>
		internal static TypeReference Substitute(TypeReference type, GenericInstanceType context)
		{
			if (context == null)
				return type;

			var genericParameter = type as GenericParameter;
			if (genericParameter != null)
				return genericParameter.Type == GenericParameterType.Type ? context.GenericArguments[genericParameter.Position] : type;

			var arrayType = type as ArrayType;
			if (arrayType != null)
				return new ArrayType(Substitute(arrayType.ElementType, context), arrayType.Rank);

			var byReferenceType = type as ByReferenceType;
			if (byReferenceType != null)
				return new ByReferenceType(Substitute(byReferenceType.ElementType, context));

			var genericInstance = type as GenericInstanceType;
			if (genericInstance != null)
				return genericInstance.ElementType.InstantiateGenericType(genericInstance.GenericArguments.Select(a => Substitute(a, context)));

			return type;
		}

		/// <summary>
		/// A name for comparing types in signatures: method type parameters are named by position,
		/// so Foo&lt;T&gt;(T) and Foo&lt;U&gt;(U) match.
		/// </summary>
		static string KeyOf(TypeReference type)
		{
			var genericParameter = type as GenericParameter;
			if (genericParameter != null && genericParameter.Type == GenericParameterType.Method)
				return "!!" + genericParameter.Position;

			var arrayType = type as ArrayType;
			if (arrayType != null)
				return KeyOf(arrayType.ElementType) + "[" + arrayType.Rank + "]";

			var byReferenceType = type as ByReferenceType;
			if (byReferenceType != null)
				return KeyOf(byReferenceType.ElementType) + "&";

			var genericInstance = type as GenericInstanceType;
			if (genericInstance != null)
				return KeyOf(genericInstance.ElementType) + "<" + genericInstance.GenericArguments.CommaSeparatedListOf(KeyOf) + ">";

			return type.FullName;
		}
	}
}
