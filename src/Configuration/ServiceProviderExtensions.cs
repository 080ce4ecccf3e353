/*
 * Typed shortcut over IServiceProvider.GetService that casts the untyped result to the requested
 * type.
 */
using System;
using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as.Configuration
{
	public static class ServiceProviderExtensions
	{
		public static T GetService<T>(this IServiceProvider serviceProvider)
		{
			return (T)serviceProvider.GetService(typeof(T));
		}
	}
}
