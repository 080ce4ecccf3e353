/*
 * Emits upp.UPPReplace read and write calls at a named pointer plus a running offset, and advances
 * that offset by each call's width. The offset is split into an int constant and a list of
 * expressions for sizes that are only known as expressions, such as a nested struct's SizeOf.
 * Reset clears both parts. PtrVariableIncrement moves the accumulated offset into the pointer
 * variable itself and then resets.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal class UPPReplaceMemoryBuilder
	{
		private int _currentOffset;

		private readonly string _ptrVariableName;

		private readonly List<Expression> _incrementExpressions = new List<Expression>();

		public UPPReplaceMemoryBuilder(string ptrVariableName)
		{
			_ptrVariableName = ptrVariableName;
		}

		public void Reset()
		{
			_currentOffset = 0;
			_incrementExpressions.Clear();
		}

		public Expression CurrentOffset
		{
			get
			{
				// The expression list is cloned on each read, so the returned offset can be placed
				// in the tree again and again. For example, increments [A.SizeOf] and a constant 6
				// give A.SizeOf + 6, and with no increments the result is the literal 6.
				return _incrementExpressions.Count > 0 ? _incrementExpressions.CloneAll().Sum().Plus(_currentOffset) : _currentOffset.ToExpression();
			}
		}

		public bool HasOutstandingPtrIncrement
		{
			// When this is false, PtrPlusOffset returns the bare pointer instead of emitting
			// pointer + 0.
			get { return _incrementExpressions.Count > 0 || _currentOffset > 0; }
		}

		public Statement ByteWrite(Expression value)
		{
			return InvocationOf("writeByte", value, 1);
		}

		public Statement IntWrite(Expression value)
		{
			return InvocationOf("writeInt", value, 4);
		}

		public Statement ShortWrite(Expression value)
		{
			return InvocationOf("writeShort", value, 2);
		}

		/// <summary>
		/// Writes at the current address but leaves the offset unchanged, so the next call uses the
		/// same address.
		/// </summary>
		public Statement IntWriteWithoutOffsetIncrement(Expression value)
		{
			return InvocationOf("writeInt", value, 0);
		}

		public Statement FloatWrite(Expression value)
		{
			return InvocationOf("writeFloat", value, 4);
		}

		public Statement DoubleWrite(Expression value)
		{
			return InvocationOf("writeDouble", value, 8);
		}

		public Expression ByteRead()
		{
			return InvocationOf("readByte", 1);
		}

		public Expression ShortRead()
		{
			return InvocationOf("readShort", 2);
		}

		public Expression IntRead()
		{
			return InvocationOf("readInt", 4);
		}

		public Expression FloatRead()
		{
			return InvocationOf("readFloat", 4);
		}

		public Expression DoubleRead()
		{
			return InvocationOf("readDouble", 8);
		}

		/// <summary>
		/// The address is built before the offset advances, so each value lands at the old offset.
		/// For example, at offset 4 IntWrite emits writeInt(value, pointer + 4) and leaves the
		/// offset at 8.
		/// </summary>
		private Statement InvocationOf(string methodName, Expression arg, int argSize)
		{
			var invocation = UPPReplaceType().Invoke(methodName, arg, PtrPlusOffset());
			_currentOffset += argSize;
			return invocation.ToStatement();
		}

		private InvocationExpression InvocationOf(string methodName, int argSize)
		{
			var invocation = UPPReplaceType().Invoke(methodName, PtrPlusOffset());
			_currentOffset += argSize;
			return invocation;
		}

		private static AstType UPPReplaceType()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("upp", "UPPReplace", false);
		}

		public Expression PtrPlusOffset()
		{
			return HasOutstandingPtrIncrement ? Ptr().Plus(CurrentOffset) : Ptr();
		}

		public IdentifierExpression Ptr()
		{
			return _ptrVariableName.ToIdentifier();
		}

		/// <summary>
		/// The offset is captured into the += expression before Reset, so later addresses are
		/// counted from the pointer's new value.
		/// </summary>
		public Expression PtrVariableIncrement()
		{
			var incrementStatement = Ptr().PlusAssign(CurrentOffset);
			Reset();
			return incrementStatement;
		}

		public void IncrementOffsetBy(Expression expression)
		{
			_incrementExpressions.Add(expression);
		}

		public void IncrementOffsetBy(int offset)
		{
			_currentOffset += offset;
		}

		public void IncrementOffsetByPointerSize()
		{
			// A pointer takes 4 bytes here, the same width as an int write.
			IncrementOffsetBy(4);
		}
	}
}
