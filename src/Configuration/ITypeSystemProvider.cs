using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Cecil references for the primitive types and for runtime types, taken from the converted
	/// modules.
	/// </summary>
	public interface ITypeSystemProvider
	{
		TypeSystem TypeSystem { get; }

		TypeReference TypeReferenceFor(Type runtimeType);
	}
}
