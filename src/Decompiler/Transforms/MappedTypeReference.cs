/*
 * A TypeReference with a new namespace and name that copies the original's module, scope and
 * value-type flag and still resolves to the original definition.
 */
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public class MappedTypeReference : TypeReference
	{
	    private readonly TypeReference _originalType;

		public MappedTypeReference(string nspace, string name, TypeReference originalType) : base(nspace, name, originalType.Module, originalType.Scope, originalType.IsValueType)
		{			
			_originalType = originalType;
		}

		public override TypeDefinition Resolve()
		{
		    return _originalType.Resolve();
		}
	}
}
