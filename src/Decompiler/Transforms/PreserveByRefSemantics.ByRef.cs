using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as.Decompiler.Transforms
{
	internal partial class PreserveByRefSemantics
	{
		/// <summary>
		/// The type a ref or out parameter refers to: T for ref T.
		/// </summary>
		static TypeReference ByRefElementTypeOf(TypeReference byRefParameterType)
		{
			return ElementType.For(byRefParameterType);
		}
	}
}
