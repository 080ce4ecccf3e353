/*
 * Converts five sample naming types once and checks the printed names. Generic arity becomes $n,
 * nested types are joined with an underscore, and attribute and built-in renames apply. It also
 * checks the fixed forms printed for ref parameters, closures, runtime type values and array
 * accesses.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// The naming and mapping rules the printed ActionScript depends on (Samples/Naming.cs).
	/// </summary>
	public class NamingTests
	{
		/// <summary>
		/// The field is static, so the conversion runs once before its first use and every test
		/// reads from its files; the type list uses a backtick for arity and a slash for the nested
		/// Lid.
		/// </summary>
		static readonly Conversion Naming = Conversion.OfSamples("--types:Samples.Naming.Names,Samples.Naming.Box`1,Samples.Naming.Box`1/Lid,Samples.Naming.Kept`1,Samples.Naming.Sealed");

		static string Names
		{
			get { return Naming.File("Samples/Naming/Names.as"); }
		}

		[Fact]
		public void GenericNestedAndNotRenamedTypesGetTheirClassNames()
		{
			Assert.Contains("public class Box$1 extends", Naming.File("Samples/Naming/Box$1.as"));
			Assert.Contains("public class Box$1_Lid$1 extends", Naming.File("Samples/Naming/Box$1_Lid$1.as"));
			Assert.Contains("public class Kept extends", Naming.File("Samples/Naming/Kept.as"));
			// Kept keeps its plain name and is written with its type argument as Kept.<int>,
			// unlike Box$1.
			Assert.Contains("(lid: Box$1_Lid$1, kept: Kept.<int>, $function: int): void", Names);
		}

		[Fact]
		public void MembersAreRenamedByTheirAttributesBuiltinNamesAndObjectsToString()
		{
			Assert.Contains("public function renamed(): void", Names);
			// The output also holds an object literal that pairs the original name with the new
			// one.
			Assert.Contains("{\"Original\" : \"renamed\", ", Names);
			Assert.Contains("public function Keep(): void", Naming.File("Samples/Naming/Kept.as"));
			Assert.Contains("override public function toString(): String", Names);
			var sealedType = Naming.File("Samples/Naming/Sealed.as");
			Assert.Contains("public var Sealed$String$: int", sealedType);
			Assert.Contains("public var plain: int", sealedType);
		}

		[Fact]
		public void RefAndOutParametersAreByRefBoxes()
		{
			Assert.Contains("Names_Swap_Int32Ref_Int32Ref(a: ByRef, b: ByRef): void {\n\t\t\tb.value = a.value as int;\n\t\t\ta.value = (a.value as int) + 1;", Names);
			// A field passed by reference becomes a ByRef built from a function that reads the
			// field through $this; the next check shows the assigning function for the local b.
			Assert.Contains("Names_Swap_Int32Ref_Int32Ref(new ByRef((function(): int {\n\t\t\t\treturn $this.Names$total$;", Names);
			Assert.Contains("(function($value$: int): void {\n\t\t\t\tb = $value$;", Names);
			Assert.Contains("this.Names$level$ = Level.ValueOf(level.value + 1);", Names);
		}

		[Fact]
		public void ClosuresReachThisThroughOneCapturedVariable()
		{
			// The pattern takes the text from Names_Adder_Int32 up to its second closing brace,
			// which spans the method and the function nested in it; within that text $this must be
			// declared exactly once.
			var adder = Regex.Match(Names, @"Names_Adder_Int32[^}]*\}[^}]*\}").Value;
			Assert.Single(Regex.Matches(adder, @"var \$this: Names = this;"));
			Assert.Contains("return $this.Names$total$ + x;", adder);
			Assert.Contains("return $this.Names$total$;", Names);
			// An anonymous method with unused parameters keeps no "this", within a chain of members too.
			Assert.Contains("Names$total$ = int(Names$level$.value);", Names);
		}

		[Fact]
		public void TypesBecomeRuntimeTypeValues()
		{
			var box = Naming.File("Samples/Naming/Box$1.as");
			Assert.Contains("return $$genericInstanceType.GetGenericArgument(T);", box);
			Assert.Contains("return $$genericInstanceType.GetGenericArgument(T)._Type_IsInstanceOfType_Object(o);", box);
			Assert.Contains("Type.ForClass(Names), Type.ForClass(int).MakeArrayType(), Type.ForClass(Box$1).MakeGenericType(Type.ForClass(String)), Type.ForClass(int).MakeArrayType(2))", Names);
			// The argument keeps its cast to the parameter type when the result is cast too.
			Assert.Contains("return (Names_Read$1_Names(Names(item), Type.ForClass(String)) as String).length;", Names);
		}

		[Fact]
		public void CompoundAssignmentsAndArrayAccessesAreSpelledOut()
		{
			var box = Naming.File("Samples/Naming/Box$1.as");
			Assert.Contains("return items.elements[0]", box);
			Assert.DoesNotContain(" as T", box);
			Assert.Contains("this.Names$total$ = this.Names$total$ + x;\n\t\t\tthis.Names$total$ = this.Names$total$ << 1;", Names);
			// A multi-dimensional read passes all its indices as one Vector.<int> to CLIArray's
			// GetValue.
			Assert.Contains("grid.CLIArray_GetValue_Vector$1(Vector.<int>([0, 1]))", Names);
			Assert.Contains("CLIArrayFactory.NewArrayWithDimensionsAndElements(Type.ForClass(String), [2, 2], [\"a\", \"b\", \"c\", \"d\"])", Names);
		}
	}
}
