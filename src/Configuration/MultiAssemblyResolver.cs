/*
 * Cecil assembly resolver that searches each input assembly's directory and, once the inputs are
 * read, hands back those loaded assemblies when they are referenced.
 */
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace cil2as.Configuration
{
	internal class MultiAssemblyResolver : DefaultAssemblyResolver
	{
		public MultiAssemblyResolver(IEnumerable<string> assemblyFiles)
		{
			foreach (var assemblyFile in assemblyFiles)
				AddSearchDirectory(Path.GetDirectoryName(assemblyFile));
		}

		public void RegisterModules(IEnumerable<ModuleDefinition> modules)
		{
			foreach (var module in modules)
			    RegisterAssembly(module.Assembly);
		}
    }
}
