/*
 * Writes diagnostics to standard error. LogIgnoredDefinition reports a Cecil member being skipped
 * and names it as a method, field or type. Warning and Error prefix their format string with a
 * severity tag. When they are given an AST node, they ask the SourceLocator for the nearest file
 * and line and append it to the message.
 */
using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class Logger
	{
		private readonly SourceLocator _sourceLocator;

		public static void LogIgnoredDefinition(IMemberDefinition definition, string reason)
		{
			WriteLine("Ignoring {0} '{1}' because {2}.", DefinitionKind(definition), definition, reason);
		}

		public Logger(SourceLocator sourceLocator)
		{
			_sourceLocator = sourceLocator;
		}

		public void Warning(AstNode sourceNode, string format, params object[] objects)
		{
			WriteLineWithLocation(sourceNode, "WARNING: " + format, objects);
		}

		public void Error(AstNode sourceNode, string format, params object[] args)
		{
			WriteLineWithLocation(sourceNode, "ERROR: " + format, args);
		}

		public void Error(string format, params object[] args)
		{
			WriteLine("ERROR: " + format, args);
		}

		private void WriteLineWithLocation(AstNode sourceNode, string format, object[] args)
		{
			var location = ClosestSourceLocationFor(sourceNode);
			if (location != null)
				WriteLine(format + string.Format(" {0}({1}) ", location.FileName, location.LineNumber).Replace("{", "{{").Replace("}", "}}"), args);
			else
				WriteLine(format, args);
		}

		private SourceLocator.SourceLocation ClosestSourceLocationFor(AstNode sourceNode)
		{
			return _sourceLocator.ClosestSourceLocationFor(sourceNode);
		}

		private static void WriteLine(string format, params object[] args)
		{
			Console.Error.WriteLine(format, args);
		}

		private static string DefinitionKind(IMemberDefinition definition)
		{
			if (definition is MethodDefinition)
				return "method";
			if (definition is FieldDefinition)
				return "field";

			// Any other member kind, such as a property or event, is reported as a type.
			return "type";
		}
	}
}
