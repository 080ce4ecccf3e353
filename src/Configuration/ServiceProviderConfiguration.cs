/*
 * Turns parsed ConversionOptions into a ServiceProvider. It reads every input assembly with one
 * shared resolver and builds the member filter from the attribute, auto-filtering, blacklist and
 * specific-type options. The Javascript flag picks the JavaScript or ActionScript implementations
 * of the declaration writer, default-value provider and transformation pipeline. Plain option
 * values are bound inside Setting types so the provider can tell them apart by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using Mono.Cecil;
using Unity.CecilTools;

namespace cil2as.Configuration
{
	internal static class ServiceProviderConfiguration
	{
		public static ServiceProvider From(ConversionOptions options)
		{
			var moduleDefinitions = ReadModules(options.Assemblies, options.BaseClassLibrariesDirectory);
			var filter = GetEffectiveFilter(options.FilterAttributeName, options.AutoFiltering, options.BlacklistFile, moduleDefinitions);
			// Naming specific types narrows whichever filter was chosen: a type must be listed and
			// must also pass the inner filter.
			if (options.SpecificTypes != null)
				filter = new WhitelistFilter(filter, options.SpecificTypes);
            // Without an explicit LibId, the first assembly's simple name is used; First throws if
            // no assemblies were given.
            var libId = options.LibId ?? moduleDefinitions.First().SimpleAssemblyName();
            FilteredDefinitionProvider typeDefinitionProvider = options.CherryPickedMembers.Count > 0 ? new CherryPickedMemberDefinitionProvider(moduleDefinitions, filter, options.CherryPickedMembers) : new FilteredDefinitionProvider(filter, moduleDefinitions);

			ITypeDeclarationWriter typeDeclarationWriter = options.Javascript ? (ITypeDeclarationWriter) new JavaScriptTypeDeclarationWriter() : (ITypeDeclarationWriter) new ActionScriptTypeDeclarationWriter();

		    IDefaultValueProvider defaultValueProvider = options.Javascript ? (IDefaultValueProvider)new cil2as.Decompiler.Services.JavaScriptDefaultValueProvider() : new ActionScriptDefaultValueProvider();

		    var serviceProvider = new ServiceProvider(
				new OutputDir(options.OutputDir),
				new LibId(libId),
				typeDefinitionProvider,
				new GenerateClassIndex(options.GenerateClassIndex),
				new GlobalPackage(options.WithGlobalPackage ? "global" : ""),
				new DisabledTransforms(options.DisabledTransforms),
				WhiteListGeneratorFor(options.OutputWhitelistFile),
                typeDeclarationWriter,
                defaultValueProvider);

		    // The pipeline provider is added after construction because its constructor takes the
		    // provider itself.
		    ITransformationPipelineProvider transformationPipelineProvider = options.Javascript ? (ITransformationPipelineProvider) new JavaScriptTransformationPipelineProvider(serviceProvider) : new ActionScriptTransformationPipelineProvider(serviceProvider);
            serviceProvider.AddService(transformationPipelineProvider);

			return serviceProvider;
		}

		private static WhiteListGenerator WhiteListGeneratorFor(string outputFileName)
		{
			if (string.IsNullOrEmpty(outputFileName)) return new DummyWhiteListGenerator();
			return new GendarmeWhiteListGenerator(outputFileName);
		}

		private static ModuleDefinition[] ReadModules(IEnumerable<string> assemblyFiles, string baseClassLibrariesDirectory)
		{
			var assemblyResolver = new MultiAssemblyResolver(assemblyFiles);
			if (baseClassLibrariesDirectory != null)
				assemblyResolver.AddSearchDirectory(baseClassLibrariesDirectory);
			// Modules are read eagerly and only then registered, so references between the input
			// assemblies resolve to these same instances.
			var modules = assemblyFiles.Select(assemblyFile => ModuleDefinition.ReadModule(assemblyFile, new ReaderParameters { AssemblyResolver = assemblyResolver, ReadingMode = ReadingMode.Immediate })).ToArray();
			assemblyResolver.RegisterModules(modules);
			return modules;
		}

		private static IMemberDefinitionFilter GetEffectiveFilter(string attributeName, bool auto, string blacklistFile, IEnumerable<ModuleDefinition> modules)
		{
			var attributeFilter = attributeName == null ? null : new AttributeFilter(GetAttributeTypeFrom(modules, attributeName));
			// Without auto-filtering, the attribute filter alone decides, or every member is
			// accepted when no attribute is named.
			if (!auto) return attributeFilter ?? AnyMemberDefinitionFilter.Default;

			var blackList = blacklistFile == null ? null : BlacklistMemberDefinitionFilter.FromFile(blacklistFile);
			// With auto-filtering, a missing attribute falls back to
			// NoMemberDefinitionFilter.Default and a missing blacklist falls back to
			// AnyMemberDefinitionFilter.Default.
			return new AutoMemberDefinitionFilter(attributeFilter ?? NoMemberDefinitionFilter.Default, blackList ?? AnyMemberDefinitionFilter.Default);
		}

		private static TypeDefinition GetAttributeTypeFrom(IEnumerable<ModuleDefinition> modules, string attributeName)
		{
			var attributeTypeDefinition = modules
				.Select(module => module.GetType(attributeName)).Where(attributeType => attributeType != null)
				.SingleOrDefault();
			if (attributeTypeDefinition != null) return attributeTypeDefinition;
			throw new ArgumentException(string.Format("Attribute '{0}' not found in '{1}'!", attributeName, modules.CommaSeparatedListOf(m => m.SimpleAssemblyName())));
		}
	}
}
