using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// The initial value of a variable of the given type in the target language. Null or a null
	/// node means the variable gets no initializer.
	/// </summary>
	public interface IDefaultValueProvider
	{
		Expression DefaultValueFor(TypeReference type);
	}
}
