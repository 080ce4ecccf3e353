/*
 * Rewrites the names of simple types to the ActionScript names to emit. Types mapped by TypeMapper
 * get their mapped name, and other types get their package-qualified valid class name. Attributes
 * and using declarations are skipped, member types raise an error, and nodes without a type
 * reference, types marked as not renamed and builtin primitives keep their names.
 */
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Configuration;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class FullyQualifyTypes : DepthFirstAstTransform
	{
		readonly PackageNameProvider _packageNameProvider;

		public FullyQualifyTypes(PackageNameProvider packageNameProvider) => _packageNameProvider = packageNameProvider;

		public override object VisitAttribute(Attribute attribute, object data)
		{
			// Returning null without visiting children keeps type names inside attributes
			// unchanged.
			return null;
		}

		/// <summary>
		/// Imports already name their type in full.
		/// </summary>
		public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			return null;
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			// Errors.Unexpected returns an exception that is thrown here, so any MemberType
			// reaching this pass stops the conversion.
			throw Errors.Unexpected(memberType, null);
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			// The base visit runs first so generic type arguments are qualified before this node's
			// own name is replaced.
			base.VisitSimpleType(simpleType, data);

			var type = simpleType.OptionalTypeReference();
			if (type == null) return null;

			if (AttributePredicates.IsNotRenamed(type) || IsBuiltinPrimitive(type))
				return null;

			if (IsMappedType(type))
				simpleType.Identifier = MappedTypeNameFor(type);
			else
				simpleType.Identifier = SimpleTypeName(type);
			return null;
		}

		private static bool IsMappedType(TypeReference type) => TypeMapper.IsMappedType(type);

		private static string MappedTypeNameFor(TypeReference type) => TypeMapper.MappedTypeNameFor(type);

		private static bool IsBuiltinPrimitive(TypeReference type)
		{
			return TypeMapper.IsBuiltin(type);
		}

		private string SimpleTypeName(TypeReference type)
		{
			var package = PackageFor(type);
			var typeName = ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);
			// A null or empty package yields the bare class name; otherwise, for example, package
			// "a.b" and name "C" give "a.b.C".
			if (string.IsNullOrEmpty(package))
				return typeName;
			return string.Format("{0}.{1}", package, typeName);
		}

		private string PackageFor(TypeReference type)
		{
			return _packageNameProvider.PackageFor(type);
		}
	}
}
