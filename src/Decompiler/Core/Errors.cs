using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Core
{
	/// <summary>
	/// Exceptions that carry the offending node. The node's text is not put in the message: C#
	/// printing throws for the nodes only the target language has.
	/// </summary>
	public static class Errors
	{
		/// <summary>
		/// A node the code at hand cannot meet in a well-formed tree.
		/// </summary>
		public static Exception Unexpected(AstNode node)
		{
			return Unexpected(node, null);
		}

		public static Exception Unexpected(AstNode node, string message)
		{
			return new ConversionException(node, WithNodeKind("Unexpected", node, message));
		}

		public static Exception InvalidNode(AstNode node, string message)
		{
			return new InvalidNodeException(node, message);
		}

		/// <summary>
		/// A construct the target language or the converter does not support.
		/// </summary>
		public static Exception NotSupported(AstNode node)
		{
			return NotSupported(node, null);
		}

		public static Exception NotSupported(AstNode node, string message)
		{
			return new ConversionException(node, WithNodeKind("Not supported", node, message));
		}

		/// <summary>
		/// For example "Unexpected ReturnStatement" or "Not supported ParameterDeclaration: message".
		/// </summary>
		static string WithNodeKind(string prefix, AstNode node, string message)
		{
			var text = prefix + " " + node.GetType().Name;
			return message != null ? text + ": " + message : text;
		}
	}
}
