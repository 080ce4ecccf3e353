/*
 * Maps a type to its output package name, which is the namespace from SafeNamespace, or the
 * configured global package value when that namespace is null or empty.
 */
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Extensions;

namespace cil2as.Configuration
{
	public class PackageNameProvider
	{
		private readonly GlobalPackage _globalPackage;

		public PackageNameProvider(GlobalPackage globalPackage)
		{
			_globalPackage = globalPackage;
		}
		public virtual string PackageFor(TypeReference type)
		{
			var ns = type.SafeNamespace();
			return string.IsNullOrEmpty(ns) ? _globalPackage.Value : ns;
		}
	}
}
