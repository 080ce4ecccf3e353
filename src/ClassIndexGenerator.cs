/*
 * Builds ActionScript source text with an indented writer. CodeGenerator supplies the block,
 * indentation and separated-list helpers, which all write to one shared Writer.
 * ClassIndexGenerator collects fully qualified type names through Add, then in ToString emits a
 * package holding one class. That class imports each name and has a static InitializeClasses
 * function that refers to each class in turn, tracing its name when verbose is set.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace cil2as
{
	public class ClassIndexGenerator : CodeGenerator
	{
		private readonly string _className;
		/// <summary>
		/// Names are kept in insertion order and duplicates are not removed, so each Add produces
		/// its own import line and its own initializer line.
		/// </summary>
		private readonly List<string> _types = new List<string>();

		public ClassIndexGenerator(string className)
		{
			_className = className;
		}

		public void Add(string typeName)
		{
			_types.Add(typeName);
		}

		/// <summary>
		/// For the class GameClassIndex and the type a.B, this produces "package {", "public class
		/// GameClassIndex {", "import a.B;", a blank line, the function header, "var c:Class;",
		/// then the trace and "c = a.B;" lines, followed by three closing braces.
		/// </summary>
		public override string ToString()
		{
			// Each call builds a fresh tab-indented writer, so calling ToString again gives the
			// same text and does not append to earlier output.
			Writer = new System.CodeDom.Compiler.IndentedTextWriter(new StringWriter(), "\t");
			try
			{
				Write("package ");
				BeginBlock();
    
				Write("public class {0} ", _className);
				BeginBlock();
				foreach (var typeName in _types)
					WriteLine("import {0};", typeName); 

				WriteLine();
				Write("public static function InitializeClasses(verbose:Boolean):int");
				BeginBlock();
				WriteLine("var c:Class;");
				foreach (var typeName in _types) {
					WriteLine("if (verbose) trace('Initializing {0}');", typeName);
					// The assignment makes the generated function refer to every listed class by
					// name.
					WriteLine("c = {0};", typeName); 
				}
            
				WriteLine("return 44;");
				
				// The three closing blocks close, in reverse order, the function, the class and
				// the package opened above.
				EndBlock();

				EndBlock();

				EndBlock();

				return Writer.InnerWriter.ToString();
			}
			finally
			{
				// The writer is cleared even when writing throws, so Writer is set only while
				// ToString runs.
				Writer = null;
			}
		}
	}


	/// <summary>
	/// Every write helper dereferences Writer, so a subclass must set it before calling any of
	/// them.
	/// </summary>
	public class CodeGenerator
	{
		System.CodeDom.Compiler.IndentedTextWriter _writer;

		protected CodeGenerator()
		{
		}

		protected CodeGenerator(System.CodeDom.Compiler.IndentedTextWriter writer)
		{
			Writer = writer;
		}

		protected CodeGenerator(TextWriter writer) : this(new System.CodeDom.Compiler.IndentedTextWriter(writer, "\t"))
		{
		}

		protected System.CodeDom.Compiler.IndentedTextWriter Writer
		{
			get { return _writer; }
			set { _writer = value; }
		}

		protected void WriteParenthesizedCommaSeparatedListOf<T>(IEnumerable<T> items, Action<T> action)
		{
			Write("(");
			WriteCommaSeparatedListOf(items, action);
			Write(")");
		}

		protected void WriteCommaSeparatedListOf<T>(IEnumerable<T> items, Action<T> action)
		{
			WriteSeparatedListOf(items, action, ", ");
		}

		/// <summary>
		/// The separator goes only between items. For a, b and c with ", " the output is "a, b, c".
		/// An empty sequence writes nothing.
		/// </summary>
		private void WriteSeparatedListOf<T>(IEnumerable<T> items, Action<T> action, string separator)
		{
			IEnumerator<T> e = items.GetEnumerator();
			if (e.MoveNext())
			{
				action(e.Current);
				while (e.MoveNext())
				{
					Write(separator);
					action(e.Current);
				}
			}
		}

		/// <summary>
		/// Dedenting before "}" lines the brace up with the line that opened the block.
		/// </summary>
		protected void EndBlock(bool newLine = true)
		{
			Dedent();
			Write("}");
			WriteBlockSuffix(newLine);
		}

		/// <summary>
		/// Subclasses override this to change what follows a closing brace. By default it is a line
		/// break, or a single space when newLine is false.
		/// </summary>
		virtual protected void WriteBlockSuffix(bool newLine)
		{
			if (newLine)
				WriteLine();
			else
				Write(" ");
		}

		protected void Dedent()
		{
			_writer.Indent--;
		}

		protected void BeginBlock()
		{
			WriteLine("{");
			Indent();
		}

		protected void Indent()
		{
			_writer.Indent++;
		}

		protected void WriteLine()
		{
			_writer.WriteLine();
		}

		protected void WriteLine(string line)
		{
			_writer.WriteLine(line);
		}

		protected void WriteLine(string format, params object[] args)
		{
			_writer.WriteLine(format, args);
		}

		protected void Write(string text)
		{
			_writer.Write(text);
		}

		protected void Write(string format, params object[] args)
		{
			_writer.Write(format, args);
		}
	}
}
