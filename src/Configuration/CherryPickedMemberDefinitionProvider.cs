/*
 * Restricts provided definitions to cherry-picked members given as signature strings, where the
 * text before the last "::" names the declaring type. Those declaring types, looked up in every
 * module, become the type list. A member is provided only when its signature string or type name
 * is in the picked set and the base filtering also accepts it.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Configuration
{
	internal class CherryPickedMemberDefinitionProvider : FilteredDefinitionProvider
	{
		private readonly HashSet<string> _cherryPicked;

		public CherryPickedMemberDefinitionProvider(ModuleDefinition[] modules, IMemberDefinitionFilter memberDefinitionFilter, IEnumerable<string> cherryPicked) : base(memberDefinitionFilter, modules, SelectRequiredTypesFor(cherryPicked, modules))
		{
			// Type names are added so that the declaring types themselves pass IsProvided, which
			// base.IsProvided also checks for each member's declaring type.
			_cherryPicked = new HashSet<string>(cherryPicked.Concat(TypeNamesFromSignatures(cherryPicked)));
		}

		private static IEnumerable<TypeDefinition> SelectRequiredTypesFor(IEnumerable<string> cherryPickedMembers, IEnumerable<ModuleDefinition> modules)
		{
			var typeList = TypeNamesFromSignatures(cherryPickedMembers).ToList();
			// Every type name is looked up in every module, and names not found in a module are
			// dropped; if nothing is found anywhere, the base constructor throws.
			return from candidate in
						   (from m in modules from t in typeList select new { m, t })
							.Select(a => new { a, typeDef = a.m.GetType(a.t) })
					where candidate.typeDef != null
					select candidate.typeDef;
		}
		
		private static IEnumerable<string> TypeNamesFromSignatures(IEnumerable<string> cherryPickedMembers)
		{
			return cherryPickedMembers.Select(TypeNameFromSignature).Distinct();
		}
		
		public override FilteringResult IsProvided(IMemberDefinition memberDefinition)
		{
			if (_cherryPicked.Contains(SignatureStringFor(memberDefinition)))
				return base.IsProvided(memberDefinition);
			return FilteringResult.Refused("hasn't been cherry picked");
		}

		private static string TypeNameFromSignature(string s)
		{
			int last = s.LastIndexOf("::");
			// "Ns.Foo::Bar(System.Int32)" gives "Ns.Foo", and a string without "::" is taken whole
			// as a type name.
			return last != -1 ? s.Substring(0, last) : s;
		}

		private static string SignatureStringFor(IMemberDefinition memberDefinition)
		{
			var method = memberDefinition as MethodDefinition;
			if (method != null)
				return method.FullName.Substring(method.ReturnType.FullName.Length + 1);
			return memberDefinition.FullName;
		}
	}
}
