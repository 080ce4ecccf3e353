/*
 * Looks up Cecil definitions in a module from CLR reflection types, generic type arguments and
 * delegates. Each CLR type name is converted with CecilTypeName before the module's own GetType is
 * called, and methods are then found on the resolved type definition.
 */
using System;
using Mono.Cecil;

namespace cil2as.Extensions
{
	static class ModuleDefinitionExtensions
	{
		public static TypeDefinition GetType<T>(this ModuleDefinition module)
		{
			return module.GetType(typeof(T));
		}
		
		public static TypeDefinition GetType(this ModuleDefinition module, Type type)
		{
			return module.GetType(type.CecilTypeName());
		}

		public static MethodDefinition GetMethod<T1, T2, TResult>(this ModuleDefinition module, Func<T1, T2, TResult> methodRef)
		{
			// Only the delegate's target MethodInfo is used, so the lambda or method group must
			// name a method whose declaring type is in this module.
			return module.MethodDefinitionFor(methodRef.Method);
		}

		public static MethodDefinition MethodDefinitionFor(this ModuleDefinition module, System.Reflection.MethodInfo method)
		{
			// Matching is by method name; parameter types are not compared here.
			return module.GetType(method.DeclaringType).GetMethod(method.Name);
		}

		public static string SimpleAssemblyName(this ModuleDefinition module)
		{
			return module.Assembly.Name.Name;
		}
	}
}
