/*
 * Builds detached Cecil TypeReferences, with null module and scope, from a namespace and name, or
 * from a full name split at its last dot; a name without dots gets an empty namespace.
 */
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	static class TypeReferenceBuilder
	{
		public static TypeReference FakeTypeReferenceFor(string @namespace, string typeName)
		{
			return new TypeReference(@namespace, typeName, null, null);
		}

		public static TypeReference FakeTypeReferenceFor(string fullName)
		{
			var indexOfLastDot = fullName.LastIndexOf('.');
			if (indexOfLastDot == -1)
				return FakeTypeReferenceFor("", fullName);
			return FakeTypeReferenceFor(fullName.Substring(0, indexOfLastDot), fullName.Substring(indexOfLastDot + 1));
		}
	}
}
