/*
 * Writes a type declaration as ActionScript by running an ActionScriptOutputVisitor over the
 * declaration's parent node. Output files use the .as extension.
 */
using System.CodeDom.Compiler;
using cil2as.Decompiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as
{
	class ActionScriptTypeDeclarationWriter : ITypeDeclarationWriter
	{
		public string FileExtension
		{
			get { return ".as"; }
		}

		public void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration)
		{
			declaration.Parent.AcceptVisitor(new ActionScriptOutputVisitor(writer), null);
		}
	}
}
