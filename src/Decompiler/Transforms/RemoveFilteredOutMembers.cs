/*
 * Removes declarations whose metadata member the provider does not accept, and logs the reason for
 * each one. Nested types are filtered after their contents have been walked. Top-level types are
 * never removed here, but their base types are. Methods, operators, constructors and fields are
 * filtered as a whole, while properties and indexers are filtered one accessor at a time.
 * Parameterless Finalize methods are always removed. Member visits do not call base, so bodies are
 * not walked.
 */
using System;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
    class RemoveFilteredOutMembers : DepthFirstAstTransform
	{
		/// <summary>
		/// Decides for each member definition whether it is kept, and supplies a reason when it is
		/// not.
		/// </summary>
		readonly IMemberDefinitionProvider _provider;

		public RemoveFilteredOutMembers(IMemberDefinitionProvider provider) { _provider = provider; }

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data); // make sure we are on the way up
			var typeDefinition = typeDeclaration.Definition();
			// Top-level types have no declaring type and are kept regardless; a rejected nested
			// type is removed, and its base list is then left alone.
			if (typeDefinition.DeclaringType != null)
				if (!ApplyFilter(typeDeclaration, typeDefinition)) return null;

			FilterBaseTypes(typeDeclaration);
			return null;
		}

		void FilterBaseTypes(TypeDeclaration typeDeclaration)
		{
			if (typeDeclaration.ClassType == ClassType.Enum) return; // don't filter base type of enum, we don't output it anyway
			foreach (var baseType in typeDeclaration.BaseTypes)
			{
				var typeReference = baseType.OptionalTypeReference();
				if (typeReference.MetadataType == MetadataType.Object) continue; // don't filter System.Object out
				// A rejected base type is removed from the base list only; the declaring type
				// itself stays.
				ApplyFilter(baseType, typeReference.CheckedResolve());
			}
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// A parameterless Finalize is removed without asking the provider and without logging.
			if (IsDestructor(methodDeclaration))
			{
				methodDeclaration.Remove();
				return null;
			}
			ApplyFilter(methodDeclaration, methodDeclaration.Annotation<MethodDefinition>());
			return null;
		}

		public override object VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
		{
			ApplyFilter(operatorDeclaration, operatorDeclaration.Annotation<MethodDefinition>());
			return null;
		}

		static bool IsDestructor(MethodDeclaration methodDeclaration)
		{
			// Matches on name and parameter count; a Finalize that takes parameters goes through
			// the normal filter.
			return methodDeclaration.Name == "Finalize" && methodDeclaration.Parameters.Count == 0;
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			ApplyFilter(constructorDeclaration, constructorDeclaration.Annotation<MethodDefinition>());
			return null;
		}

		public override object VisitDestructorDeclaration(DestructorDeclaration destructorDeclaration, object data)
		{
			// Destructors are expected to arrive as methods named Finalize, so reaching this
			// visitor is treated as an error.
			throw new NotSupportedException("destructors should have been detected by VisitMethodDeclaration");
		}

		public override object VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
		{
			var property = indexerDeclaration.Annotation<PropertyDefinition>();
			// Each accessor is checked against its own method, so a property can lose only its
			// getter or only its setter. The declaration itself stays even when both are removed.
			ApplyFilterToOptionalNode(indexerDeclaration.Getter, property.GetMethod);
			ApplyFilterToOptionalNode(indexerDeclaration.Setter, property.SetMethod);
			return null;
		}

		public override object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
		{
			var property = propertyDeclaration.Annotation<PropertyDefinition>();
			ApplyFilterToOptionalNode(propertyDeclaration.Getter, property.GetMethod);
			ApplyFilterToOptionalNode(propertyDeclaration.Setter, property.SetMethod);
			return null;
		}

		public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			ApplyFilter(fieldDeclaration, fieldDeclaration.Definition());
			return null;
		}

		void ApplyFilterToOptionalNode(AstNode node, IMemberDefinition member)
		{
			// A missing accessor appears as a null node, and there is nothing to remove.
			if (node.IsNull) return;
			ApplyFilter(node, member);
		}

		bool ApplyFilter(AstNode node, IMemberDefinition member)
		{
			var result = _provider.IsProvided(member);
			if (result.HasBeenAccepted)
				return true;
			Logger.LogIgnoredDefinition(member, result.Reason);
			node.Remove();
			// The return value is used only to skip base-type filtering for a removed nested type.
			return false;
		}
	}
}
