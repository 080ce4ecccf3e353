/*
 * Infers which members can be converted by checking the types they use: field types, method return
 * and parameter types, and every definition a method body's instructions reference, recursively.
 * The vetoer filter has the final say on any result the automatic checks accept. When the
 * automatic checks refuse, the decorated delegate filter gets a second chance, and if it also
 * refuses, both reasons are merged. A stack of methods under inspection stops recursion through
 * methods that reference each other. Non-corlib type references are resolved and judged as
 * definitions through the same Filter.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.CecilTools.Extensions;
using cil2as.Decompiler.Transforms.Marshalling;

namespace cil2as.Configuration
{
	internal class AutoMemberDefinitionFilter : MemberDefinitionFilterDecorator
	{
		private readonly IMemberDefinitionFilter _vetoer;
		/// <summary>
		/// Methods currently being examined; references back to any of them are skipped so that
		/// cycles end.
		/// </summary>
		private readonly Stack<IMemberDefinition> _referencePath = new Stack<IMemberDefinition>();
		private static readonly IMemberDefinition[] NoDefinitions = new IMemberDefinition[0];

		public AutoMemberDefinitionFilter(IMemberDefinitionFilter @delegate, IMemberDefinitionFilter vetoer)
			: base(@delegate)
		{
			_vetoer = vetoer;
		}

		public override FilteringResult Filter(IMemberDefinition member)
		{
			var method = member as MethodDefinition;
			if (method != null)
				return ComposeResult(FilterMethodDefinition(method), member);
			var field = member as FieldDefinition;
			if (field != null)
				return ComposeResult(FilterFieldType(field.FieldType), member);
			var type = member as TypeDefinition;
			if (type != null)
				return ComposeResult(FilterTypeDefinition(type), member);
			// Members other than methods, fields and types go straight to the delegate.
			return base.Filter(member);
		}

		private FilteringResult FilterFieldType(TypeReference fieldType)
		{
			var result = FilterTypeReference(fieldType);
			if (result.HasBeenAccepted)
				return result;
			return FilteringResult.Refused("of field type ({0})", result.Reason);
		}

		private FilteringResult ComposeResult(FilteringResult result, IMemberDefinition member)
		{
			// The vetoer can still refuse what the automatic checks accepted, and its result is
			// returned unchanged.
			if (result.HasBeenAccepted)
				return GiveChanceToVeto(member);
			var delegateResult = base.Filter(member);
			if (delegateResult.HasBeenAccepted)
				return delegateResult;
			// If the automatic reason already ends with the delegate's text, that text isn't
			// appended a second time.
			if (result.Reason.EndsWith(delegateResult.Reason))
				return result;
			return FilteringResult.Refused("{0} and {1}", result.Reason, delegateResult.Reason);
		}

		private FilteringResult GiveChanceToVeto(IMemberDefinition member)
		{
			return _vetoer.Filter(member);
		}

		private FilteringResult FilterMethodDefinition(MethodDefinition method)
		{
			// Constructors skip the return-type check.
			if (!method.IsConstructor)
			{
				var result = FilterTypeReference(method.ReturnType);
				if (!result.HasBeenAccepted)
					return FilteringResult.Refused("of its return type ({0})", result.Reason);
			}
			var parameterResult = FilterByParameters(method);
			if (!parameterResult.HasBeenAccepted)
				return parameterResult;
			// Internal-call methods have no IL to inspect, so the marshalling body builder decides
			// whether they are accepted.
			if (method.IsInternalCall)
				return ExternMethodBodyBuilder.Filter(method);
			return FilterByReferences(method);
		}

		private FilteringResult FilterByReferences(MethodDefinition method)
		{
			_referencePath.Push(method);
			try
            {
				// The query is lazy: Filter runs on each referenced definition only as
				// FirstOrDefault enumerates, so checking stops at the first refusal. The push
				// above must stay in effect until then, which the try/finally ensures. The full
				// Filter is used, so referenced members also go through veto and delegate
				// fallback.
				var all = from d in DefinitionsReferencedBy(method).Except(_referencePath)
                            select new {Definition = d, Result = Filter(d)};
                var refused = (from r in all 
                                where !r.Result.HasBeenAccepted 
                                select r).FirstOrDefault();
                if (refused != null)
                    return FilteringResult.Refused("it references '{0}' which has been refused because {1}",
                                                refused.Definition, refused.Result.Reason);

				return FilteringResult.Accepted;
			}
			finally
			{
				// Popping in finally keeps the stack balanced even when a nested check throws.
				_referencePath.Pop();
			}
		}

		private static IEnumerable<IMemberDefinition> DefinitionsReferencedBy(MethodDefinition method)
		{
			// Only operands that are themselves IMemberDefinition objects are followed; constants,
			// branch targets and plain member references are skipped.
			return method.HasBody ? method.Body.Instructions.Select(instruction => instruction.Operand).OfType<IMemberDefinition>() : NoDefinitions;
		}

		private FilteringResult FilterByParameters(MethodDefinition method)
		{
			// The first refused parameter ends the check, so only its name is reported.
			foreach (var parameter in method.Parameters)
			{
				var result = FilterTypeReference(parameter.ParameterType);
				if (!result.HasBeenAccepted)
					return FilteringResult.Refused("of the type of parameter '{0}' ({1})", parameter.Name,
												   result.Reason);
			}
			return FilteringResult.Accepted;
		}

		private static FilteringResult FilterTypeDefinition(TypeDefinition type)
		{
			// Only classes deriving, directly or indirectly, from System.Attribute are refused
			// here; enums, value types, interfaces and types without a base are accepted.
			if (type.IsEnum)
				return FilteringResult.Accepted;
			if (type.IsValueType)
				return FilteringResult.Accepted;
			if (type.IsInterface)
				return FilteringResult.Accepted;
			if (type.BaseType == null)
				return FilteringResult.Accepted;
			if (IsAttribute(type))
				return FilteringResult.Refused("it's an attribute type");
			return FilteringResult.Accepted;
		}

		private static bool IsAttribute(TypeDefinition type)
		{
			var baseType = type.BaseType;
			if (baseType == null)
				return false;
			// Compared by full name, so System.Attribute from any corlib matches.
			if (baseType.FullName == typeof(System.Attribute).FullName)
				return true;
			// Each base type is resolved in turn, walking up until System.Attribute or a type with
			// no base.
			return IsAttribute(baseType.CheckedResolve());
		}

		private FilteringResult FilterTypeReference(TypeReference type)
		{
			if (type.IsGenericParameter)
				return FilteringResult.Accepted;
			// Arrays and by-ref types are judged by their element type, so int[] is judged as int.
			if (type.IsArray)
				return FilterTypeReference(type.GetElementType());
			if (type.IsByReference)
				return FilterTypeReference(type.GetElementType());
			if (type.FullName == "System.Decimal")
				return FilteringResult.Refused("Decimal is unsupported");
			if (type.IsPointer)
				return FilteringResult.Refused("Pointers are unsupported");
			if (type.IsPrimitive)
				return FilteringResult.Accepted;
			// Any other type from a scope named mscorlib is accepted. The Decimal and pointer
			// refusals must stay above this check, because Decimal also lives in mscorlib.
			if (type.Scope.Name == "mscorlib")
				return FilteringResult.Accepted;
			// Other types are resolved and judged as definitions through the full Filter,
			// including veto and delegate fallback.
			return Filter(type.CheckedResolve());
		}
	}
}
