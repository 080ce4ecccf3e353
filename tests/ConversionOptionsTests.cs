/*
 * Calls ConversionOptions.Parse directly, without Program.Main, and checks how the positional
 * arguments split into assemblies and output directory, and which field each option sets.
 */
using System;
using cil2as.Configuration;
using Xunit;

namespace cil2as.Tests
{
	public class ConversionOptionsTests
	{
		[Fact]
		public void NoPositionalArgumentGivesTheUsage()
		{
			// Options alone are not enough: with no positional argument Parse throws, and the
			// exception's message carries the usage text.
			var error = Assert.Throws<ArgumentException>(() => ConversionOptions.Parse("--auto"));
			Assert.StartsWith("Usage:", error.Message);
		}

		[Fact]
		public void TheLastPositionalArgumentIsTheOutputDirectory()
		{
			var options = ConversionOptions.Parse("a.dll", "b.dll", "out");
			Assert.Equal(new[] { "a.dll", "b.dll" }, options.Assemblies);
			Assert.Equal("out", options.OutputDir);
		}

		[Fact]
		public void OptionsSetTheirFields()
		{
			var options = ConversionOptions.Parse("-f:Short", "--types:A,B", "--cherry-pick:A.M()", "--cherry-pick:B.N(System.Int32)", "--javascript", "out");
			Assert.Equal("Short", options.FilterAttributeName);
			Assert.Equal(new[] { "A", "B" }, options.SpecificTypes);
			Assert.Equal(new[] { "A.M()", "B.N(System.Int32)" }, options.CherryPickedMembers);
			Assert.True(options.Javascript);
			Assert.Equal("Long", ConversionOptions.Parse("--filter-by-attribute:Long", "out").FilterAttributeName);
			// A single positional argument is taken as the output directory, which leaves no
			// assembly.
			Assert.Empty(ConversionOptions.Parse("out").Assemblies);
		}
	}
}
