/*
 * Adds a using directive for the given import to a namespace, placing it in front of the member
 * passed as the anchor, which must already be a child of that namespace.
 */
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
	static class NamespaceDeclarationExtensions
	{
		public static void InsertUsingBefore(this NamespaceDeclaration namespaceDeclaration, AstNode originalFirstMember, string import)
		{
			namespaceDeclaration.InsertChildBefore(originalFirstMember, new UsingDeclaration {Import = new SimpleType(import)}, NamespaceDeclaration.MemberRole);
		}
	}
}
