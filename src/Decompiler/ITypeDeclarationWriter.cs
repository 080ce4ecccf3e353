using System.CodeDom.Compiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
	/// <summary>
	/// Prints a converted type declaration in the target language, one file a type.
	/// </summary>
	public interface ITypeDeclarationWriter
	{
		string FileExtension { get; }

		void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration);
	}
}
