using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Ast
{
	public static class NamespaceExtensions
	{
		/// <summary>
		/// Marks the node as a member of the converter's runtime namespace (the Namespace.cil2as
		/// annotation), and returns it so calls can be chained.
		/// </summary>
		public static T InCil2AsNamespace<T>(this T node) where T : AstNode
		{
			node.AddAnnotation(Namespace.cil2as);
			return node;
		}
	}
}
