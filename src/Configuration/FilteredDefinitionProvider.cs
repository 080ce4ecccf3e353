/*
 * Supplies the types to convert and decides whether any member is provided, by combining a member
 * filter with the modules being converted. The public constructor gathers the convertible
 * top-level types from the modules, keeps those accepted, and logs each rejected one with its
 * reason. The protected constructor takes a type list chosen by the caller. IsProvided accepts
 * anything outside the modules outright; otherwise the member and, recursively, every enclosing
 * type must pass the filter. The type system and imported runtime types come from the module of
 * the first kept type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Configuration
{
	public class FilteredDefinitionProvider : IMemberDefinitionProvider, ITypeSystemProvider
	{
		private readonly TypeDefinition[] _types;
		private readonly IMemberDefinitionFilter _filter;
		private readonly ModuleDefinition[] _modules;

		public FilteredDefinitionProvider(IMemberDefinitionFilter filter, ModuleDefinition[] modules)
		{
			_filter = filter;
			_modules = modules;
			_types = FilterTypes(modules);
		}

		protected FilteredDefinitionProvider(IMemberDefinitionFilter filter, ModuleDefinition[] modules, IEnumerable<TypeDefinition> types)
		{
			_filter = filter;
			_modules = modules;
			_types = types.ToArray();
			if (_types.Length == 0)
				throw new ArgumentException("at least one type must be specified");
		}

		public TypeSystem TypeSystem
		{
			get { return Module.TypeSystem; }
		}

		private ModuleDefinition Module
		{
			// Depends on _types having at least one element, which the protected constructor
			// enforces.
			get { return _types[0].Module; }
		}

		public TypeReference TypeReferenceFor(Type runtimeType)
		{
			var reference = Module.Import(runtimeType);
			// The converted module's own corlib, not the one this program runs on.
			reference.Scope = Module.TypeSystem.Corlib;
			return reference;
		}

		public IEnumerable<TypeDefinition> Types
		{
			get { return _types; }
		}

		public virtual FilteringResult IsProvided(IMemberDefinition memberDefinition)
		{
			if (IsExternalDefinition(memberDefinition))
				return FilteringResult.Accepted;
			var result = _filter.Filter(memberDefinition);
			// Walks outward, so a nested member is provided only if each enclosing type is too,
			// and the first refusal found is returned.
			if (result.HasBeenAccepted && memberDefinition.DeclaringType != null)
				return IsProvided(memberDefinition.DeclaringType);
			return result;
		}

		private bool IsExternalDefinition(IMemberDefinition memberDefinition)
		{
			var type = memberDefinition as TypeDefinition;
			if (type != null)
				return IsExternalType(type);
			// For members other than types, externality follows the declaring type's module.
			return IsExternalType(memberDefinition.DeclaringType);
		}

		private bool IsExternalType(TypeDefinition type)
		{
			return !_modules.Contains(type.Module);
		}

		private TypeDefinition[] FilterTypes(IEnumerable<ModuleDefinition> modules)
		{
			// ModuleDefinition.Types lists only top-level types, so nested types aren't gathered
			// here.
			return Filter(modules.SelectMany(m => m.Types).Where(IsConvertible));
		}

		private static bool IsConvertible(TypeDefinition type)
		{
			// Skips the <Module> pseudo-type, <PrivateImplementationDetails> types, delegates, and
			// types marked NotConverted.
			return type.Name != "<Module>"
				   && type.Name.StartsWith("<PrivateImplementationDetails>") == false
					&& !type.IsDelegate()
					&& !IsNotConverted(type);
		}
		
		private static bool IsNotConverted(TypeDefinition typeDefinition)
		{
			// Matched by simple name only, so an attribute class of that name counts whatever its
			// namespace.
			return typeDefinition.Name == "NotConvertedAttribute" ||
				   typeDefinition.CustomAttributes.Any(ca => ca.AttributeType.Name == "NotConvertedAttribute");
		}

		private T[] Filter<T>(IEnumerable<T> definitions) where T : IMemberDefinition
		{
			var result = new List<T>();
			foreach (var definition in definitions)
			{
				var filterResult = IsProvided(definition);
				if (filterResult.HasBeenAccepted)
					result.Add(definition);
				else
					Logger.LogIgnoredDefinition(definition, filterResult.Reason);
			}
			return result.ToArray();
		}
	}
}
