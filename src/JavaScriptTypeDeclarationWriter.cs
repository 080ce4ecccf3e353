/*
 * Writes a type declaration as JavaScript by running a JavaScriptOutputVisitor over the
 * declaration's parent node. Output files use the .js extension.
 */
using System.CodeDom.Compiler;
using cil2as.Decompiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as
{
	class JavaScriptTypeDeclarationWriter : ITypeDeclarationWriter
	{
		public string FileExtension
		{
			get { return ".js"; }
		}

		public void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration)
		{
			declaration.Parent.AcceptVisitor(new JavaScriptOutputVisitor(writer), null);
		}
	}
}
