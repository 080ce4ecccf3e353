/*
 * Parses the command line into a plain options object with Mono.Options. Named switches set
 * fields, and the remaining positional arguments name the input assemblies followed by the output
 * directory. Parse throws ArgumentException with a usage text when no positional argument is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Options;

namespace cil2as.Configuration
{
	class ConversionOptions
	{
		public string[] Assemblies;
		public string OutputDir;
		public string LibId;
		public string FilterAttributeName;
		public bool AutoFiltering;
		public string BlacklistFile;
		public string OutputWhitelistFile;
		public bool GenerateClassIndex;
		public bool WithGlobalPackage;
		public string[] SpecificTypes;
		public string[] DisabledTransforms;
		/// <summary>
		/// Created up front because each --cherry-pick occurrence appends to it; the array fields
		/// stay null when their option is absent.
		/// </summary>
		public List<string> CherryPickedMembers = new List<string>();
		public string BaseClassLibrariesDirectory;
		public bool Javascript = false;

		public static ConversionOptions Parse(params string[] args)
		{
			ConversionOptions result = new ConversionOptions();
			// In Mono.Options a trailing ":" marks an option whose value is optional, and names
			// without it act as flags that only set booleans. The types and disable-transforms
			// values are split on commas without trimming.
			var os = new OptionSet {
				{ "javascript", v => result.Javascript = true },
				{ "f:|filter-by-attribute:", v => result.FilterAttributeName = v },
				{ "auto", v => result.AutoFiltering = true },
				{ "blacklist:", v => result.BlacklistFile = v },
				{ "generate-whitelist:", v => result.OutputWhitelistFile = v },
				{ "with-class-index", v => result.GenerateClassIndex = true },
				{ "libid:", v => result.LibId = v },
				{ "with-global-package", v => result.WithGlobalPackage = true },
				{ "types:", v => result.SpecificTypes = v.Split(',') },
				{ "disable-transforms:", v => result.DisabledTransforms = v.Split(',') },
				{ "cherry-pick:", v => result.CherryPickedMembers.Add(v) },
				{ "baseclasslibraries-directory:", v => result.BaseClassLibrariesDirectory = v}

			};
			// Parse returns every argument not consumed by an option, in order.
			var positionalArgs = os.Parse(args);

			if (positionalArgs.Count < 1)
				throw new ArgumentException("Usage:\n" +
							 "\tcil2as [assemblies] <output directory> [--libid:LibId] [--types:type1,type2] [--with-class-index] [--baseclasslibraries-directory] " +
							 "[--filter-by-attribute:AttributeTypeName] [--auto] [--blacklist:/path/to/blacklist] " +
							 "[--disable-transforms:<simpleTypeName1>,<simpleTypeName2>] " +
							 "[--cherry-pick:Foo.Bar(System.Int32) --cherry-pick:Foo.Bar(Baz)] " +
							 "[--generate-whitelist:/path/to/whitelist]");

			// The last positional argument is the output directory and all earlier ones are
			// assemblies. For "a.dll b.dll out", outputDirIndex = 2.
			int outputDirIndex = positionalArgs.Count - 1;
			// With a single positional argument, Take(0) gives an empty assembly list and that
			// argument becomes the output directory.
			result.Assemblies = positionalArgs.Take(outputDirIndex).ToArray();
			result.OutputDir = positionalArgs[outputDirIndex];
			return result;
		}
	}
}
