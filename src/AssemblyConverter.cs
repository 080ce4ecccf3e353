/*
 * Converts every type from the member definition provider to ActionScript, one type at a time, and
 * logs each failure instead of stopping. It then writes an optional class index of the types that
 * converted and asks the whitelist generator to write out the types it collected. The generator,
 * the whitelist and the index all share the output settings injected through the constructor. Run
 * is the only entry point, and its steps must stay in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Transforms;
using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as
{
	internal class AssemblyConverter
	{
		private readonly PackageNameProvider _packageNameProvider;
		private readonly Logger _logger;
		private readonly OutputDir _outputDir;
		private readonly IMemberDefinitionProvider _memberDefinitionProvider;
		private readonly LibId _libId;
		private readonly GenerateClassIndex _generateClassIndex;
		private readonly EcmaScriptGenerator _ecmaScriptGenerator;
		private readonly WhiteListGenerator _whiteListGenerator;

		public AssemblyConverter(IMemberDefinitionProvider memberDefinitionProvider, EcmaScriptGenerator ecmaScriptGenerator, PackageNameProvider packageNameProvider, Logger logger, OutputDir outputDir,
			LibId libId, GenerateClassIndex generateClassIndex, WhiteListGenerator whiteListGenerator)
		{
			_packageNameProvider = packageNameProvider;
			_logger = logger;
			_outputDir = outputDir;
			_memberDefinitionProvider = memberDefinitionProvider;
			_libId = libId;
			_generateClassIndex = generateClassIndex;
			_ecmaScriptGenerator = ecmaScriptGenerator;
			_whiteListGenerator = whiteListGenerator;
		}

		/// <summary>
		/// Conversion must come first because it fills the whitelist and produces the failure list
		/// that the index leaves out. The returned count becomes the process exit code in Program.
		/// </summary>
		public int Run()
		{
			var failedTypes = ConvertTypesToActionScript();
			GenerateClassIndexExcluding(failedTypes);
			GenerateWhiteList();
			return failedTypes.Count;
		}

		private void GenerateWhiteList()
		{
			_whiteListGenerator.Generate();
		}

		private List<TypeDefinition> ConvertTypesToActionScript()
		{
			var failedTypes = new List<TypeDefinition>();

			// Holds the full names seen so far. A second type with the same full name throws an
			// ApplicationException, which is logged and counted as a failure, while the first type
			// keeps its files and its whitelist entry.
			var seenTypeNames = new HashSet<string>();
			foreach (var type in _memberDefinitionProvider.Types)
			{
				try
				{
					var fullName = type.FullName;
					if (seenTypeNames.Contains(fullName))
						throw new ApplicationException(string.Format("Type '{0}' is defined in multiple scripts. Please rename one of them.",
							fullName));

					_ecmaScriptGenerator.GenerateActionScriptCodeFor(type);

					// The name is recorded only after generation succeeds, so a type that failed
					// does not make a later type with the same name count as a duplicate.
					seenTypeNames.Add(fullName);
					AddTypeToWhiteList(type);
					// Skips the failedTypes.Add below, which only a catch path reaches.
					continue;
				}
				catch (InvalidNodeException exception)
				{
					// InvalidNodeException is logged with its source node and message only.
					// ConversionException also includes the full exception text. The last two
					// handlers have no node to report.
					_logger.Error(exception.SourceNode, "Failed to convert type '{0}': {1}.", type, exception.Message);
				}
				catch (ConversionException exception)
				{
					_logger.Error(exception.SourceNode, "Failed to convert type '{0}': {1}\n{2}", type, exception.Message, exception);
				}
				catch (ApplicationException exception)
				{
					_logger.Error(exception.Message);
				}
				catch (Exception exception)
				{
					_logger.Error("Failed to convert type '{0}': {1}\n{2}", type, exception.Message, exception);
				}

				// Files written for this type before the exception stay on disk, because nothing
				// removes them.
				failedTypes.Add(type);
			}

			return failedTypes;
		}

		private void AddTypeToWhiteList(TypeDefinition type)
		{
			_whiteListGenerator.Add(type);
		}

		private void GenerateClassIndexExcluding(IEnumerable<TypeDefinition> failedTypes)
		{
			if (!_generateClassIndex.Value)
				return;

			// For example, a LibId of "Game" gives the class GameClassIndex, written to
			// GameClassIndex.as at the root of the output directory.
			var className = _libId.Value + "ClassIndex";

			var indexGenerator = new ClassIndexGenerator(className);
			foreach (var type in AllTypesExcept(failedTypes))
			{
				var actionScriptName = ActionScriptNameFor(type);
				indexGenerator.Add(actionScriptName);
			}

			FileWriter.WriteFile(_outputDir.Combine(className + ".as"), indexGenerator.ToString());
		}

		private IEnumerable<TypeDefinition> AllTypesExcept(IEnumerable<TypeDefinition> failedTypes)
		{
			// Except returns the distinct provider types not in the failed list, in the provider's
			// order.
			return _memberDefinitionProvider.Types.Except(failedTypes);
		}

		private string ActionScriptNameFor(TypeReference type)
		{
			var package = _packageNameProvider.PackageFor(type);
			var className = ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);
			// For example, package "foo.bar" and class "Baz" give "foo.bar.Baz". An empty or null
			// package gives just "Baz".
			return string.IsNullOrEmpty(package) ? className : package + "." + className;
		}
	}
}
