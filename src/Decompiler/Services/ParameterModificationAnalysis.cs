using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Reads a method's IL to tell, for each parameter, whether the method may change the value it
	/// receives (stores to its fields, starg, its address passed on) and whether it may keep the
	/// value beyond the call (stored where the converted code does not copy it). Where the IL
	/// cannot tell, both are assumed.
	/// </summary>
	class ParameterModificationAnalysis
	{
		public class Result
		{
			public Result(ParameterDefinition parameter, bool isModified, bool isStored)
			{
				Parameter = parameter;
				IsModified = isModified;
				IsStored = isStored;
			}

			public ParameterDefinition Parameter { get; private set; }

			/// <summary>The method may change the instance it is given.</summary>
			public bool IsModified { get; private set; }

			/// <summary>The method may keep a reference to the instance after it returns.</summary>
			public bool IsStored { get; private set; }
		}

		private readonly Dictionary<MethodDefinition, Result[]> _results = new Dictionary<MethodDefinition, Result[]>();
		private readonly Dictionary<MethodDefinition, bool> _modifiesThis = new Dictionary<MethodDefinition, bool>();

		public IEnumerable<Result> AnalyzeParametersOf(MethodDefinition method)
		{
			Result[] results;
			if (!_results.TryGetValue(method, out results))
				_results[method] = results = method.Parameters.Select(p => Analyze(method, p)).ToArray();
			return results;
		}

		private Result Analyze(MethodDefinition method, ParameterDefinition parameter)
		{
			if (!HasKnownBody(method))
			{
				// Internal calls and P/Invokes are marshalled, so they see a copy; of any other
				// method without a known body nothing is known.
				var unknown = !(method.IsInternalCall || method.IsPInvokeImpl);
				return new Result(parameter, unknown, unknown);
			}

			bool isModified = false, isStored = false;
			foreach (var instruction in UsesOf(parameter, method))
			{
				switch (instruction.OpCode.Code)
				{
					case Code.Starg:
					case Code.Starg_S:
						isModified = true;
						break;
					case Code.Ldarga:
					case Code.Ldarga_S:
						isModified |= IsModifiedThrough(instruction, method);
						break;
					default:
						isStored |= IsStoredFrom(instruction, method);
						break;
				}
			}
			return new Result(parameter, isModified, isStored);
		}

		/// <summary>
		/// A method of a value type changes its instance when it writes through this (which is an
		/// address there).
		/// </summary>
		private bool ModifiesThis(MethodDefinition method)
		{
			bool result;
			if (_modifiesThis.TryGetValue(method, out result))
				return result;

			// Assumed while the method is analysed, so recursion ends.
			_modifiesThis[method] = true;
			result = !HasKnownBody(method) || !method.DeclaringType.IsValueType ||
				UsesOf(method.Body.ThisParameter, method).Any(i => IsStarg(i) || IsModifiedThrough(i, method));
			_modifiesThis[method] = result;
			return result;
		}

		/// <summary>
		/// Whether the value pushed by the load may end up where the converted code keeps it as it
		/// is: a field, array element or pointer target whose type is not a struct (struct-typed
		/// targets are assigned field by field), a local that is not a struct, or the return value
		/// of a method whose return type is not a struct. Loads passed on to other methods are left
		/// to the analysis of those calls.
		/// </summary>
		private static bool IsStoredFrom(Instruction load, MethodDefinition method)
		{
			int operand;
			var consumer = ConsumerOf(load, method, out operand);
			if (consumer == null)
				return true;

			switch (consumer.OpCode.Code)
			{
				case Code.Stfld:
				case Code.Stsfld:
					return operand == 0 && !IsStruct(((FieldReference) consumer.Operand).FieldType);
				case Code.Stelem_Any:
					return operand == 0 && !IsStruct((TypeReference) consumer.Operand);
				case Code.Stloc:
				case Code.Stloc_S:
				case Code.Stloc_0:
				case Code.Stloc_1:
				case Code.Stloc_2:
				case Code.Stloc_3:
					return !IsStruct(VariableOf(consumer, method).VariableType);
				case Code.Ret:
					return !IsStruct(method.ReturnType);
				case Code.Dup:
					return true;
				default:
					return operand == 0 && (IsStelem(consumer.OpCode.Code) || consumer.OpCode.Code == Code.Stobj || IsStind(consumer.OpCode.Code));
			}
		}

		/// <summary>
		/// Whether the address pushed by the load may be written through: anything but reading a
		/// field or the whole value, or calling a method of the value type that does not change its
		/// instance.
		/// </summary>
		private bool IsModifiedThrough(Instruction addressLoad, MethodDefinition method)
		{
			int operand;
			var consumer = ConsumerOf(addressLoad, method, out operand);
			if (consumer == null)
				return true;

			switch (consumer.OpCode.Code)
			{
				case Code.Ldfld:
				case Code.Ldobj:
				case Code.Pop:
					return false;
				case Code.Call:
				case Code.Callvirt:
					var callee = (MethodReference) consumer.Operand;
					var isThisOperand = callee.HasThis && operand == callee.Parameters.Count;
					if (!isThisOperand)
						return true;
					var definition = callee.Resolve();
					return definition == null || IsOverridable(definition) || ModifiesThis(definition);
				default:
					return true;
			}
		}

		/// <summary>
		/// Follows the value that the instruction pushes until the instruction that pops it, and
		/// gives the value's place among that instruction's operands (0: top of the stack). Only
		/// straight code and unconditional branches are followed; null when the value cannot be
		/// followed.
		/// </summary>
		private static Instruction ConsumerOf(Instruction producer, MethodDefinition method, out int operand)
		{
			var above = 0;
			var visited = new HashSet<Instruction>();
			var instruction = producer.Next;
			while (instruction != null && visited.Add(instruction))
			{
				var pops = PopCount(instruction, method);
				if (pops < 0)
					break;
				if (pops > above)
				{
					operand = above;
					return instruction;
				}
				above += PushCount(instruction) - pops;

				var code = instruction.OpCode.Code;
				if (code == Code.Br || code == Code.Br_S)
					instruction = (Instruction) instruction.Operand;
				else if (instruction.OpCode.FlowControl == FlowControl.Next || instruction.OpCode.FlowControl == FlowControl.Call)
					instruction = instruction.Next;
				else
					break;
			}
			operand = -1;
			return null;
		}

		/// <summary>
		/// Number of values the instruction pops; -1 when unknown.
		/// </summary>
		private static int PopCount(Instruction instruction, MethodDefinition method)
		{
			switch (instruction.OpCode.StackBehaviourPop)
			{
				case StackBehaviour.Pop0:
					return 0;
				case StackBehaviour.Pop1:
				case StackBehaviour.Popi:
				case StackBehaviour.Popref:
					return 1;
				case StackBehaviour.Pop1_pop1:
				case StackBehaviour.Popi_pop1:
				case StackBehaviour.Popi_popi:
				case StackBehaviour.Popi_popi8:
				case StackBehaviour.Popi_popr4:
				case StackBehaviour.Popi_popr8:
				case StackBehaviour.Popref_pop1:
				case StackBehaviour.Popref_popi:
					return 2;
				case StackBehaviour.Popi_popi_popi:
				case StackBehaviour.Popref_popi_popi:
				case StackBehaviour.Popref_popi_popi8:
				case StackBehaviour.Popref_popi_popr4:
				case StackBehaviour.Popref_popi_popr8:
				case StackBehaviour.Popref_popi_popref:
					return 3;
				case StackBehaviour.Varpop:
					if (instruction.OpCode.Code == Code.Ret)
						return method.ReturnType.MetadataType == MetadataType.Void ? 0 : 1;
					var signature = (IMethodSignature) instruction.Operand;
					var pops = signature.Parameters.Count;
					if (signature.HasThis && instruction.OpCode.Code != Code.Newobj)
						pops++;
					if (instruction.OpCode.Code == Code.Calli)
						pops++;
					return pops;
				default:
					return -1;
			}
		}

		private static int PushCount(Instruction instruction)
		{
			switch (instruction.OpCode.StackBehaviourPush)
			{
				case StackBehaviour.Push0:
					return 0;
				case StackBehaviour.Push1_push1:
					return 2;
				case StackBehaviour.Varpush:
					return ((IMethodSignature) instruction.Operand).ReturnType.MetadataType == MetadataType.Void ? 0 : 1;
				default:
					return 1;
			}
		}

		/// <summary>
		/// The instructions that load, store or take the address of the parameter.
		/// </summary>
		private static IEnumerable<Instruction> UsesOf(ParameterDefinition parameter, MethodDefinition method)
		{
			return method.Body.Instructions.Where(i => ParameterOf(i, method) == parameter);
		}

		private static ParameterDefinition ParameterOf(Instruction instruction, MethodDefinition method)
		{
			switch (instruction.OpCode.Code)
			{
				case Code.Ldarg_0:
					return ArgumentAt(0, method);
				case Code.Ldarg_1:
					return ArgumentAt(1, method);
				case Code.Ldarg_2:
					return ArgumentAt(2, method);
				case Code.Ldarg_3:
					return ArgumentAt(3, method);
				case Code.Ldarg:
				case Code.Ldarg_S:
				case Code.Ldarga:
				case Code.Ldarga_S:
				case Code.Starg:
				case Code.Starg_S:
					return (ParameterDefinition) instruction.Operand;
				default:
					return null;
			}
		}

		/// <summary>
		/// The argument in an IL argument slot: slot 0 is this in an instance method.
		/// </summary>
		private static ParameterDefinition ArgumentAt(int slot, MethodDefinition method)
		{
			if (method.HasThis)
				return slot == 0 ? method.Body.ThisParameter : method.Parameters[slot - 1];
			return method.Parameters[slot];
		}

		private static VariableDefinition VariableOf(Instruction store, MethodDefinition method)
		{
			switch (store.OpCode.Code)
			{
				case Code.Stloc_0:
					return method.Body.Variables[0];
				case Code.Stloc_1:
					return method.Body.Variables[1];
				case Code.Stloc_2:
					return method.Body.Variables[2];
				case Code.Stloc_3:
					return method.Body.Variables[3];
				default:
					return (VariableDefinition) store.Operand;
			}
		}

		/// <summary>
		/// An overridable method may run another body than its own, and the bodies of reference
		/// assemblies (stripped or throwing) are not the ones that run.
		/// </summary>
		private static bool HasKnownBody(MethodDefinition method)
		{
			return method.HasBody && method.Body.Instructions.Count > 0 && !IsOverridable(method) && !IsInReferenceAssembly(method);
		}

		private static bool IsInReferenceAssembly(MethodDefinition method)
		{
			var assembly = method.Module.Assembly;
			return assembly != null && assembly.HasCustomAttribute("System.Runtime.CompilerServices.ReferenceAssemblyAttribute");
		}

		private static bool IsOverridable(MethodDefinition method)
		{
			return method.IsVirtual && !method.IsFinal && !method.DeclaringType.IsSealed;
		}

		/// <summary>
		/// Metadata tells value types apart, so only those are resolved.
		/// </summary>
		private static bool IsStruct(TypeReference type)
		{
			return type.IsValueType && type.IsStruct();
		}

		private static bool IsStarg(Instruction instruction)
		{
			return instruction.OpCode.Code == Code.Starg || instruction.OpCode.Code == Code.Starg_S;
		}

		private static bool IsStelem(Code code)
		{
			return code >= Code.Stelem_I && code <= Code.Stelem_Ref;
		}

		private static bool IsStind(Code code)
		{
			return (code >= Code.Stind_Ref && code <= Code.Stind_R8) || code == Code.Stind_I;
		}
	}
}
