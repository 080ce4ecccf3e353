/*
 * Accepts a member when it carries a configured attribute itself. It also accepts a member when
 * its declaring type carries that attribute with one array argument whose strings list the
 * member's name or, for methods, its signature. Property getters and setters are judged through
 * their owning property, so annotating the property covers both accessors. Attribute arguments are
 * cached per type, including a null result for types without a usable attribute, so each type's
 * custom attributes are scanned once per filter instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Configuration
{
	public class AttributeFilter : IMemberDefinitionFilter
	{
		private readonly TypeReference _attribute;
		/// <summary>
		/// Built once because the refusal message is the same for every member.
		/// </summary>
		private readonly FilteringResult _refusedResult;
		private readonly Dictionary<TypeDefinition, string[]> _attributeArgsCache = new Dictionary<TypeDefinition, string[]>();
		public AttributeFilter(TypeReference attribute)
		{
			_attribute = attribute;
			_refusedResult = FilteringResult.Refused("it hasn't been annotated with {0}", attribute);
		}
		public FilteringResult Filter(IMemberDefinition member)
		{
			var method = member as MethodDefinition;
			if (method != null)
				return FilterMethodDefinition(method);
			return FilterByAttribute(member);
		}

		private FilteringResult FilterMethodDefinition(MethodDefinition method)
		{
			// Accessors are found by reference identity among the declaring type's properties, and
			// First throws if no property owns the accessor.
			if (method.IsGetter)
				return FilterByAttribute(method.DeclaringType.Properties.Where(a => a.GetMethod == method).First());
			else if (method.IsSetter)
				return FilterByAttribute(method.DeclaringType.Properties.Where(a => a.SetMethod == method).First());
			return FilterByAttribute(method);
		}

		private FilteringResult FilterByAttribute(IMemberDefinition member)
		{
			if (ContainsAttribute(member) || IsContainedInDeclaringTypeAttribute(member))
				return FilteringResult.Accepted;
			return _refusedResult;
		}

		private bool IsContainedInDeclaringTypeAttribute(IMemberDefinition member)
		{
			TypeDefinition declaringType = member.DeclaringType;
			if (declaringType == null)
				return false;
			string[] args = AttributeArgsFor(declaringType);
			if (args == null)
				return false;
			// The plain name is checked first, so a listed name such as "Update" matches every
			// overload with that name.
			if (Array.IndexOf(args, member.Name) != -1)
				return true;
			var method = member as MethodDefinition;
			// Only methods get a second match by signature, which lets one overload be listed
			// apart from the others.
			return method != null && args.Contains(method.Signature());
		}

		string[] AttributeArgsFor(TypeDefinition type)
		{
			string[] result;
			if (_attributeArgsCache.TryGetValue(type, out result))
				return result;
			result = ExtractAttributeArgsFrom(type);
			// Null results are cached too, so a type without the attribute isn't scanned again.
			_attributeArgsCache.Add(type, result);
			return result;
		}

		string[] ExtractAttributeArgsFrom(TypeDefinition type)
		{
			// Attribute types are compared with ==, which on TypeReference is reference equality,
			// not a name comparison.
			var att = type.CustomAttributes.FirstOrDefault(a => a.AttributeType == _attribute);
			if (att == null)
				return null;
			// Only an attribute with exactly one constructor argument counts; zero or several
			// arguments give null.
			if (att.ConstructorArguments.Count != 1)
				return null;
			var constructorArgs = att.ConstructorArguments[0].Value as CustomAttributeArgument[];
			if (constructorArgs == null)
				return null;
			// Array elements that aren't strings are dropped.
			return constructorArgs.Select(a => a.Value).OfType<string>().ToArray();
		}

		private bool ContainsAttribute(IMemberDefinition member)
		{
			return member.CustomAttributes.Any(a => a.AttributeType == _attribute);
		}
	}
}
