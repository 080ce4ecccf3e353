/*
 * Each test runs the whole converter through the Conversion helper, which calls Program.Main with
 * the output directory appended and captures Console.Error. It then checks the exit code, the
 * files written and their text. Most runs convert the sample assembly against the .NET 3.5
 * reference assemblies, and some add Broken.dll, compiled with mcs from Data/Broken.cs, as a
 * second input. The assertions fix exact fragments, so spacing, tabs and generated names are all
 * part of what is checked.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace cil2as.Tests
{
	/// <summary>
	/// One test a job: each option of ConversionOptions run through Program.Main on the samples.
	/// </summary>
	public class ConversionTests
	{
		[Fact]
		public void ConvertsEveryTypeToAnActionScriptFileInItsPackage()
		{
			var conversion = Conversion.OfSamples();

			Assert.Equal(0, conversion.ExitCode);
			// A nested type is written as its own file named Outer_Inner, and a type with no
			// namespace lands at the root of the output directory.
			Assert.Contains("Samples/Shapes/Counter_Step.as", conversion.Files);
			Assert.Contains("GlobalThing.as", conversion.Files);
			var rectangle = conversion.File("Samples/Shapes/Rectangle.as");
			Assert.Contains("package Samples.Shapes {", rectangle);
			Assert.Contains("public class Rectangle extends Shape {", rectangle);
			Assert.Contains("return this.Rectangle$width$ * this.Rectangle$height$;", rectangle);
			Assert.Contains("this.Rectangle_Constructor_Double_Double(side, side);", conversion.File("Samples/Shapes/Square.as"));
			Assert.Contains("public interface IShape", conversion.File("Samples/Shapes/IShape.as"));
			var algorithms = conversion.File("Samples/Shapes/Algorithms.as");
			Assert.Contains("switch (color) {", algorithms);
			Assert.Contains("} catch (", algorithms);
			// The literal holds the newline and four tabs of the printed nesting, so a change to
			// the printer's indentation breaks this check; each catch variable gets its own
			// numbered temporary.
			Assert.Contains("} catch ($tmp0: FormatException) {\n\t\t\t\tthrow $tmp0.WithStackTrace();", algorithms);
			Assert.Contains("catch ($tmp1: OverflowException) {\n\t\t\t\tthrow $tmp1.WithStackTrace();", algorithms);
			Assert.Contains("return n > threshold;", algorithms);
			Assert.Contains("return Type.ForClass(List$1);", algorithms);
			Assert.Contains("return super.Maker_Make$1_T(seed, T);", conversion.File("Samples/Shapes/CopyMaker.as"));
		}

		[Fact]
		public void JavaScriptWritesJsFiles()
		{
			var conversion = Conversion.OfSamples("--javascript");

			Assert.Equal(0, conversion.ExitCode);
			Assert.Contains("Samples/Shapes/Counter_Step.js", conversion.Files);
			Assert.Contains("Samples.Shapes.IShape.prototype = new System.CLIObject();", conversion.File("Samples/Shapes/IShape.js"));
			Assert.Contains("Samples.Shapes.Rectangle.prototype.IShape_Area = function () {", conversion.File("Samples/Shapes/Rectangle.js"));
		}

		[Fact]
		public void TypesConvertsOnlyTheListedTypes()
		{
			var conversion = Conversion.OfSamples("--types:Samples.Shapes.Color,GlobalThing");

			// Files returns relative paths sorted, so the expected array must be in that order;
			// types left out of the list are reported on Console.Error and not written.
			Assert.Equal(new[] { "GlobalThing.as", "Samples/Shapes/Color.as" }, conversion.Files);
			Assert.Contains("Ignoring type 'Samples.Shapes.Point' because is not in the white list.", conversion.Errors);
		}

		[Fact]
		public void FilterByAttributeConvertsWhatTheAttributeMarks()
		{
			var conversion = Conversion.OfSamples("-f:Samples.Filtering.ConvertAttribute");

			Assert.Equal(new[] { "Samples/Filtering/Marked.as" }, conversion.Files);
			var marked = conversion.File("Samples/Filtering/Marked.as");
			Assert.Contains("Marked_Twice_Int32", marked);
			Assert.DoesNotContain("Skipped", marked);

			var missing = Conversion.OfSamples("--filter-by-attribute:Samples.Missing");
			// An attribute name that the assembly does not define ends the run with exit code 1.
			Assert.Equal(1, missing.ExitCode);
			Assert.Contains("Attribute 'Samples.Missing' not found in 'Samples'!", missing.Errors);
		}

		[Fact]
		public void AutoAcceptsMembersByItsRulesAndTheBlacklistVetoes()
		{
			var auto = Conversion.OfSamples("--auto", "--types:Samples.Auto.Calculator");
			Assert.Contains("Ignoring method 'System.Decimal Samples.Auto.Calculator::Money()' because of its return type (Decimal is unsupported)", auto.Errors);
			Assert.Contains("Calculator_Twice_Int32", auto.File("Samples/Auto/Calculator.as"));

			var blacklist = Path.GetTempFileName();
			// The blacklist file names one member per line, in the form the messages use: return
			// type, then Type::Name(parameters). It vetoes that member even though the auto rules
			// accept it.
			File.WriteAllText(blacklist, "System.Int32 Samples.Auto.Calculator::Twice(System.Int32)\n");
			var vetoed = Conversion.OfSamples("--auto", "--blacklist:" + blacklist, "--types:Samples.Auto.Calculator");
			Assert.Contains("Ignoring method 'System.Int32 Samples.Auto.Calculator::Twice(System.Int32)' because it has been blacklisted.", vetoed.Errors);
			Assert.DoesNotContain("Twice", vetoed.File("Samples/Auto/Calculator.as"));
		}

		[Fact]
		public void CherryPickConvertsThePickedMembersOfEachType()
		{
			// The second assembly defines neither picked type.
			var broken = Conversion.CompileWithMono(Path.Combine(Conversion.TestsDirectory, "Data", "Broken.cs"));
			// OfSamples puts its options first, so Broken.dll comes before the sample assembly;
			// only the types of the two picked members are written, and none of Broken's types
			// are.
			var conversion = Conversion.OfSamples(broken, "--cherry-pick:Samples.Auto.Calculator::Twice(System.Int32)", "--cherry-pick:Samples.Filtering.Marked::Twice(System.Int32)");

			Assert.Equal(0, conversion.ExitCode);
			Assert.Equal(new[] { "Samples/Auto/Calculator.as", "Samples/Filtering/Marked.as" }, conversion.Files);
			Assert.Contains("Calculator_Twice_Int32", conversion.File("Samples/Auto/Calculator.as"));
			Assert.DoesNotContain("Skipped", conversion.File("Samples/Filtering/Marked.as"));
		}

		[Fact]
		public void DisableTransformsSkipsTheNamedSteps()
		{
			var conversion = Conversion.OfSamples("--types:Samples.Auto.Calculator", "--disable-transforms:IntroduceReflectionType,MangleMethodNames");

			var calculator = conversion.File("Samples/Auto/Calculator.as");
			Assert.Contains("public function Twice(x: int): int", calculator);
			Assert.DoesNotContain("$Type", calculator);

			// The later steps take the nested types and the bare rethrows that are left.
			var left = Conversion.OfSamples("--types:Samples.Shapes.Counter,Samples.Shapes.Counter/Step,Samples.Steps.Lamp", "--disable-transforms:EraseNestedTypes,ReplaceRethrowWithExplicitThrow");
			Assert.Contains("import System.Threading.Interlocked;", left.File("Samples/Shapes/Counter.as"));
			Assert.Contains("throw ;", left.File("Samples/Steps/Lamp.as"));
		}

		[Fact]
		public void GenerateWhitelistListsTheConvertedTypesAndMembers()
		{
			var whitelist = Path.GetTempFileName();
			Conversion.OfSamples("--types:Samples.Auto.Calculator", "--generate-whitelist:" + whitelist);

			// Each type is written as its full name and a brace, then one tab-indented line per
			// member with its return type and ::Name(parameters), then a closing brace and a blank
			// line. Carriage returns are stripped so the check does not depend on the platform's
			// line ending.
			Assert.Equal("Samples.Auto.Calculator {\n\tSystem.Int32 ::Twice(System.Int32)\n\tSystem.Decimal ::Money()\n\tSystem.Void ::.ctor()\n}\n\n",
				File.ReadAllText(whitelist).Replace("\r", ""));
		}

		[Fact]
		public void ClassIndexIsNamedAfterTheLibIdOrTheFirstAssembly()
		{
			// With --libid, the index class and its file take that name plus ClassIndex; without
			// it, as the last assertion shows, they take the first assembly's name.
			var index = Conversion.OfSamples("--types:Samples.Auto.Calculator,GlobalThing", "--with-class-index", "--libid:Lib").File("LibClassIndex.as");
			Assert.Contains("public class LibClassIndex", index);
			Assert.Contains("import Samples.Auto.Calculator;", index);
			Assert.Contains("c = GlobalThing;", index);

			Assert.Contains("public class SamplesClassIndex", Conversion.OfSamples("--types:GlobalThing", "--with-class-index").File("SamplesClassIndex.as"));
		}

		[Fact]
		public void GlobalPackageTakesTheTypesWithoutNamespace()
		{
			var conversion = Conversion.OfSamples("--types:GlobalThing", "--with-global-package");

			// Without this option the same type is written at the root, as the first test shows.
			Assert.Equal(new[] { "global/GlobalThing.as" }, conversion.Files);
			Assert.StartsWith("package global {", conversion.File("global/GlobalThing.as"));
		}

		[Fact]
		public void BaseClassLibrariesDirectoryResolvesTheReferences()
		{
			// Of, unlike OfSamples, adds no reference directory, and without one the run fails.
			Assert.NotEqual(0, Conversion.Of(Conversion.Samples, "--types:GlobalThing").ExitCode);
			Assert.Equal(0, Conversion.Of(Conversion.Samples, "--types:GlobalThing", "--baseclasslibraries-directory:" + Conversion.ReferenceAssemblies).ExitCode);
		}

		[Fact]
		public void NoArgumentsGivesTheUsage()
		{
			// With no arguments, Run appends no output directory, so Program.Main receives an
			// empty array.
			var conversion = Conversion.Of();

			Assert.Equal(1, conversion.ExitCode);
			Assert.Contains("Usage:", conversion.Errors);
		}

		[Fact]
		public void FailedTypesAreLoggedWithTheirSourceLineAndCounted()
		{
			var broken = Conversion.CompileWithMono(Path.Combine(Conversion.TestsDirectory, "Data", "Broken.cs"));
			var conversion = Conversion.Of(broken, "--baseclasslibraries-directory:" + Conversion.ReferenceAssemblies);

			Assert.Equal(1, conversion.ExitCode);
			Assert.Contains("ERROR: Failed to convert type 'Samples.Broken.Raw': ActionScript.Statement and ActionScript.Expression can only be called with a literal string as 1st argument. ", conversion.Errors);
			// The position names the Statement(text) call in Raw.Log and comes from the .mdb
			// symbols that CompileWithMono checks for. The failed type does not stop
			// ActionScript.as from being written, but the exit code is still 1.
			Assert.Contains("Broken.cs(22)", conversion.Errors);
			Assert.Contains("Samples/Broken/ActionScript.as", conversion.Files);

			// Broken.dll also defines Samples.Shapes.Rectangle, so converting it together with the
			// samples makes the two names clash.
			var clash = Conversion.OfSamples(broken, "--types:Samples.Shapes.Rectangle");
			Assert.Contains("ERROR: Type 'Samples.Shapes.Rectangle' is defined in multiple scripts. Please rename one of them.", clash.Errors);
			Assert.Equal(1, clash.ExitCode);
		}
	}
}
