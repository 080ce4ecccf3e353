/*
 * Rewrites type names inside each namespace declaration and rebuilds its using list. Existing
 * usings are collected into a sorted set and removed from the tree. While the namespace's members
 * are visited, each resolved simple type keeps its identifier, gets its ActionScript class name,
 * or gets a package-qualified name when that name clashes with a member of the current type or its
 * base types, and the imports it needs go into the same set. After the namespace is visited, the
 * set is written back as usings and cleared. Type declarations save and restore the current type
 * definition that the clash check reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using Attribute = ICSharpCode.NRefactory.CSharp.Attribute;

namespace cil2as.Decompiler.Transforms
{
	class OrganizeImports : DepthFirstAstTransform
	{
		NamespaceDeclaration _namespaceDeclaration;
		/// <summary>
		/// Ordered by ImportComparer; two entries the comparer rates equal count as one, so each
		/// import appears once.
		/// </summary>
		readonly SortedSet<string> _imports = new SortedSet<string>(new ImportComparer());
		readonly PackageNameProvider _packageNameProvider;
		/// <summary>
		/// Innermost type being visited, read by IsAmbiguousName through MemberNames.
		/// </summary>
		TypeDefinition _currentTypeDefinition;

		string CurrentPackage
		{
			get { return _namespaceDeclaration != null ? _namespaceDeclaration.Name : string.Empty; }
		}

		public OrganizeImports(PackageNameProvider packageNameProvider)
		{
			_packageNameProvider = packageNameProvider;
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			_namespaceDeclaration = namespaceDeclaration;
			// Children go first so every import they need is in the set before FlushImports writes
			// it out.
			base.VisitNamespaceDeclaration(namespaceDeclaration, data);
			FlushImports();
			return null;
		}
		

		public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			// Existing usings leave the tree here and are re-added by FlushImports in one sorted
			// run with the new imports.
			_imports.Add(usingDeclaration.Import.ToString());
			usingDeclaration.Remove();
			return null;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var enclosingTypeDefinition = _currentTypeDefinition;
			_currentTypeDefinition = typeDeclaration.Definition();
			try
			{
				base.VisitTypeDeclaration(typeDeclaration, data);
			}
			finally
			{
				// Restored even on failure, so the members after a nested type, and a later type,
				// never resolve member names against a stale definition.
				_currentTypeDefinition = enclosingTypeDefinition;
			}
			return null;
		}

		public override object VisitAttribute(Attribute attribute, object data)
		{
			// Without the base visit, types inside attributes are neither renamed nor imported.
			return null;
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
		  // Qualified member types are not expected when this transform runs, so reaching one
		  // throws.
		  throw Errors.Unexpected(memberType, null);
		}

		private void FlushImports()
		{
			if (_imports.Count == 0) return;
			var namespaceDeclaration = _namespaceDeclaration;
			// Every using is inserted before this same first member, so the set's sorted order is
			// kept. Members.First() is reached only when there are imports.
			AstNode location = namespaceDeclaration.Members.First();
			foreach (var import in _imports)
				namespaceDeclaration.InsertUsingBefore(location, import);
			_imports.Clear();
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
			var type = simpleType.OptionalTypeReference();
			if (type == null)
				return null;
			// A type marked as not renamed keeps its identifier and is imported by its full name,
			// unless it has no namespace.
			if (AttributePredicates.IsNotRenamed(type))
			{
				if (!string.IsNullOrEmpty(type.SafeNamespace()))
					EnsureTypeIsImported(type.FullName);
				return null;
			}
			if (IsBuiltinPrimitive(type))
				return null;
			if (type.IsGenericParameter)
				return null;
			if (IsMappedType(type))
			{
				EnsureTypeIsImported(MappedTypeNameFor(type));
				return null;
			}
			simpleType.Identifier = SimpleTypeName(type);
			return null;
		}

		static bool IsMappedType(TypeReference type)
		{
			return TypeMapper.IsMappedType(type);
		}

		static string MappedTypeNameFor(TypeReference type)
		{
			return TypeMapper.MappedTypeNameFor(type);
		}

		private static bool IsBuiltinPrimitive(TypeReference type)
		{
			return TypeMapper.IsBuiltin(type);
		}

		private string SimpleTypeName(TypeReference type)
		{
			var package = PackageFor(type);
			var typeName = ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);
			if (string.IsNullOrEmpty(package))
				return typeName;
			var effectiveFullName = package + "." + typeName;
			// Example: package a.b and class name Foo, inside a type that has a method, field or
			// property named Foo, give the identifier a.b.Foo; without the clash it is just Foo.
			var effectiveTypeName = IsAmbiguousName(typeName) ? effectiveFullName : typeName;
			if (package == CurrentPackage)
				return effectiveTypeName;
			EnsureTypeIsImported(effectiveFullName);
			return effectiveTypeName;
		}


		private string PackageFor(TypeReference type)
		{
			return _packageNameProvider.PackageFor(type);
		}

		private bool IsAmbiguousName(string effectiveTypeName)
		{
			if (_namespaceDeclaration == null)
				return true;
			return MemberNames().Contains(effectiveTypeName);
		}

		private void EnsureTypeIsImported(string effectiveFullName)
		{
			if (!_imports.Contains(effectiveFullName))
				_imports.Add(effectiveFullName);
		}

		private IEnumerable<string> MemberNames()
		{
			return TypeHierarchyOf(_currentTypeDefinition).SelectMany(MemberNamesOf);
		}

		static IEnumerable<TypeDefinition> TypeHierarchyOf(TypeDefinition typeDefinition)
		{
			// Yields the type, then each resolved base type, ending with the first one that has no
			// base type; for C : B : Object it yields C, B, Object.
			while (typeDefinition.BaseType != null)
			{
				yield return typeDefinition;
				typeDefinition = typeDefinition.BaseType.CheckedResolve();
			}
			yield return typeDefinition;
		}

		static IEnumerable<string> MemberNamesOf(TypeDefinition typeDefinition)
		{
			// Events and nested types are not among the names checked for clashes.
			return typeDefinition.Methods.Cast<IMemberDefinition>()
				.Concat(typeDefinition.Fields)
				.Concat(typeDefinition.Properties)
				.Select(m => m.Name);
		}

		class ImportComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				var fx = TypeReferenceBuilder.FakeTypeReferenceFor(x);
				var fy = TypeReferenceBuilder.FakeTypeReferenceFor(y);

				var c = Comparer<string>.Default.Compare(fx.Namespace, fy.Namespace);
				return c == 0 ? Comparer<string>.Default.Compare(fx.Name, fy.Name) : c;
			}
		}
	}
}
