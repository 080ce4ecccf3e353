/*
 * Maps a syntax tree node back to a source file and line using Mono .mdb debug symbols. It finds
 * the MethodDefinition annotated on the enclosing declaration and reads that method's symbols from
 * the module's symbol file. It then prefers the instruction covered by the nearest ILRange
 * annotation above the node, and otherwise falls back to the method's first sequence point. The
 * result is null when there is no method, no body or no symbol file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;

namespace cil2as
{
	public class SourceLocator
	{
		private readonly MdbReaderProvider _symbolReaderProvider = new MdbReaderProvider();

		public SourceLocation ClosestSourceLocationFor(AstNode node)
		{
			var method = EnclosingMethodDefinitionOf(node);
			// The symbol file must sit beside the module, so it is checked before any reader is
			// opened.
			if (method == null || !method.HasBody || !ExistSymbolFileFor(method.DeclaringType.Module))
				return null;

			var methodSymbols = MethodSymbolsFor(method);
			// Ancestors are searched outward, so the innermost enclosing node that carries IL
			// ranges decides the location.
			var ilRange = node.Ancestors
				.Select(n => n.Annotation<List<ILRange>>())
				.FirstOrDefault(r => r != null);

			if (ilRange != null)
			{
				// Takes the first instruction whose offset falls inside any of those ranges.
				var instructionAtILRange = methodSymbols.Instructions
					.FirstOrDefault(i => ilRange.Any(range => range.Contains(i.Offset)));

				if (instructionAtILRange.SequencePoint != null)
					return SourceLocationFor(instructionAtILRange.SequencePoint);
			}

			// Falls back to the first instruction in the method that has a sequence point, which
			// gives a location near the start of the method.
			var sequencePoint = methodSymbols.Instructions.FirstOrDefault(i => i.SequencePoint != null).SequencePoint;
			return sequencePoint == null ? null : SourceLocationFor(sequencePoint);
		}

		private static SourceLocation SourceLocationFor(SequencePoint sequencePoint)
		{
			return new SourceLocation(sequencePoint.Document.Url, sequencePoint.StartLine);
		}

		private MethodSymbols MethodSymbolsFor(MethodDefinition method)
		{
			// A reader is opened and disposed on every call, so no symbol file stays open between
			// lookups.
			using (var reader = MdbReaderFor(method.DeclaringType.Module))
			{
				var methodSymbols = new MethodSymbols(method.MetadataToken);
				// The body's local variables are added before Read, so the reader has the method's
				// variables to attach symbol information to.
				foreach (var loc in method.Body.Variables)
					methodSymbols.Variables.Add(loc);
				reader.Read(methodSymbols);
				return methodSymbols;
			}
		}

		private static bool ExistSymbolFileFor(ModuleDefinition module)
		{
			// Follows the Mono naming, where Foo.dll's symbols are expected in Foo.dll.mdb.
			return File.Exists(module.FullyQualifiedName + ".mdb");
		}

		private static MethodDefinition EnclosingMethodDefinitionOf(AstNode node)
		{
			var methodDeclaration = node.EnclosingOrDefault<EntityDeclaration>();
			if (methodDeclaration != null)
				return methodDeclaration.Annotation<MethodDefinition>();
			return null;
		}

		private MdbReader MdbReaderFor(ModuleDefinition module)
		{
			// The provider reads from the .mdb file beside the module, and the cast assumes it
			// returns an MdbReader.
			return (MdbReader) _symbolReaderProvider.GetSymbolReader(module, module.FullyQualifiedName);
		}

		public class SourceLocation
		{
			/// <summary>
			/// The file name comes from the sequence point document's Url, and the line number is
			/// its StartLine.
			/// </summary>
			public readonly string FileName;
			public readonly int LineNumber;

			public SourceLocation(string fileName, int lineNumber)
			{
				FileName = fileName;
				LineNumber = lineNumber;
			}
		}
	}
}
