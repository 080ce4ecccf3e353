using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript "var" is scoped to the whole function, so distinct C# locals that share a
	/// name in one member (declared in sibling blocks) are given distinct names. Declarations of
	/// one ILVariable keep one name; EraseDuplicatedVariables merges those later.
	/// </summary>
	class UniquifyLocalVariables : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			Uniquify(methodDeclaration);
			return null;
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			Uniquify(constructorDeclaration);
			return null;
		}

		public override object VisitAccessor(Accessor accessor, object data)
		{
			Uniquify(accessor);
			return null;
		}

		static void Uniquify(AstNode member)
		{
			var nodes = member.Descendants.ToList();
			var taken = new HashSet<string>(nodes.OfType<IdentifierExpression>().Select(i => i.Identifier)
				.Concat(nodes.OfType<ParameterDeclaration>().Select(p => p.Name))
				.Concat(nodes.OfType<VariableInitializer>().Select(v => v.Name))
				.Concat(nodes.OfType<CatchClause>().Select(c => c.VariableName)));
			var owners = new Dictionary<string, ILVariable>();
			var renames = new Dictionary<ILVariable, string>();

			foreach (var declaration in nodes.Where(n => n is VariableInitializer || n is CatchClause))
			{
				var variable = declaration.Annotation<ILVariable>();
				var name = NameOf(declaration);
				// A catch clause that declares only a type has no name to share.
				if (variable == null || string.IsNullOrEmpty(name))
					continue;
				ILVariable owner;
				if (!owners.TryGetValue(name, out owner))
				{
					// The first variable seen with a name keeps it.
					owners.Add(name, variable);
					continue;
				}
				if (owner == variable)
					continue;
				string newName;
				if (!renames.TryGetValue(variable, out newName))
					renames.Add(variable, newName = FreshName(name, taken));
				Rename(declaration, newName);
			}

			if (renames.Count == 0)
				return;
			foreach (var identifier in nodes.OfType<IdentifierExpression>())
			{
				var variable = identifier.Annotation<ILVariable>();
				string newName;
				if (variable != null && renames.TryGetValue(variable, out newName))
					identifier.Identifier = newName;
			}
		}

		static string NameOf(AstNode declaration)
		{
			var variable = declaration as VariableInitializer;
			return variable != null ? variable.Name : ((CatchClause) declaration).VariableName;
		}

		static void Rename(AstNode declaration, string newName)
		{
			var variable = declaration as VariableInitializer;
			if (variable != null)
				variable.Name = newName;
			else
				((CatchClause) declaration).VariableName = newName;
		}

		/// <summary>
		/// name1, name2, … : the first that no identifier of the member uses yet.
		/// </summary>
		static string FreshName(string name, HashSet<string> taken)
		{
			var suffix = 1;
			while (taken.Contains(name + suffix))
				suffix++;
			var result = name + suffix;
			taken.Add(result);
			return result;
		}
	}
}
