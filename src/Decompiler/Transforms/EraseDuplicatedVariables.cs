using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class EraseDuplicatedVariables : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			// Collection finishes before any tree change, so the visitor never walks nodes that
			// are being removed or replaced.
			MoveDuplicates(FindDuplicates(methodDeclaration));
			return null;
		}

		static IDictionary<ILVariable, List<VariableInitializer>> FindDuplicates(MethodDeclaration methodDeclaration)
		{
			// Keeps only variables with two or more declarations, so a variable declared once
			// stays untouched.
			return new VariableCollector(methodDeclaration)
				.Variables.Where(pair => pair.Value.Count > 1)
				.ToDictionary(pair => pair.Key, pair => pair.Value);
		}
	
		class VariableCollector : DepthFirstAstVisitor<object, object>
		{
			public readonly Dictionary<ILVariable, List<VariableInitializer>> Variables = new Dictionary<ILVariable, List<VariableInitializer>>();

			public VariableCollector(MethodDeclaration method)
			{
				method.AcceptVisitor(this);
			}

			public override object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
			{
				var variable = variableInitializer.Annotation<ILVariable>();
				// Initializers without an ILVariable annotation are skipped and never merged.
				if (variable == null)
					return null;

				List<VariableInitializer> list;
				if (!Variables.TryGetValue(variable, out list))
				{
					list = new List<VariableInitializer>();
					Variables.Add(variable, list);
				}
				list.Add(variableInitializer);
				return null;
			}
		}

		static void MoveDuplicates(IDictionary<ILVariable, List<VariableInitializer>> duplicatesMap)
		{
			foreach (var pair in duplicatesMap)
				MoveDuplicates(pair.Key, pair.Value);
		}

		static void MoveDuplicates(ILVariable variable, List<VariableInitializer> duplicates)
		{
			var commonBlock = FindCommonBlockFor(duplicates);
			CreateCommonDeclarationOn(commonBlock, variable, FirstVariableDeclarationStatement(duplicates));
			EraseDeclarations(duplicates);
		}

		static VariableDeclarationStatement FirstVariableDeclarationStatement(List<VariableInitializer> duplicates)
		{
			// The merged declaration takes its type and name from the first duplicate in visit
			// order.
			return (VariableDeclarationStatement) duplicates[0].Parent;
		}

		static BlockStatement FindCommonBlockFor(List<VariableInitializer> duplicates)
		{
			var ancestorsMap = duplicates.Select(AncestorBlocksOf);
			var first = ancestorsMap.Take(1).Single();
			var rest = ancestorsMap.Skip(1);
			// Each ancestor list runs from the nearest block outward, so the first block found in
			// every list is the innermost common one. For example, declarations in the then and
			// else branches of an if resolve to the block holding that if.
			return first.FirstOrDefault(a => rest.All(r => r.Contains(a)));
		}

		static List<BlockStatement> AncestorBlocksOf(VariableInitializer initializer)
		{
			// Stops at the method declaration so only blocks inside this method count.
			return initializer.Ancestors.TakeWhile(a => !(a is MethodDeclaration)).OfType<BlockStatement>().ToList();
		}

		static void CreateCommonDeclarationOn(BlockStatement block, ILVariable variable, VariableDeclarationStatement template)
		{
			var statement = new VariableDeclarationStatement(template.Type.Clone(), template.VariableName());
			statement.Variables.Single().AddAnnotation(variable);
			// Inserting first in the block puts the declaration ahead of every former declaration
			// site.
			block.InsertFirst(statement);
		}

		static void EraseDeclarations(IEnumerable<VariableInitializer> duplicates)
		{
			foreach (var duplicate in duplicates)
				EraseDeclaration(duplicate);
		}

		static void EraseDeclaration(VariableInitializer initializer)
		{
			// A declaration without a value is dropped. One with a value becomes an assignment
			// whose identifier keeps the ILVariable annotation.
			if (initializer.Initializer.IsNull)
				initializer.Parent.Remove();
			else
				initializer.Parent.ReplaceWith(
					initializer
						.Name
						.ToIdentifier()
						.WithAnnotation(initializer.Annotation<ILVariable>())
						.Assign(initializer.Initializer.Detach())
						.ToStatement());
		}
	}
}
