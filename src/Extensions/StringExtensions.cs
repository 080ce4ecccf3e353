/*
 * String helpers for changing the case of names and for preparing multi-line text, such as
 * numbering its lines.
 */
using System;
using System.Linq;
using System.Text;

namespace cil2as.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Needs a non-empty string, because self[0] throws on an empty one. Only the first
        /// character changes, so "fooBar" becomes "FooBar".
        /// </summary>
        public static string ToPascalCase(this string self)
        {
            return Char.ToUpper(self[0]) + self.Substring(1);
        }

        public static string ToCamelCase(this string self)
        {
            return Char.ToLower(self[0]) + self.Substring(1);
        }

        public static string NormalizeLineEndings(this string self)
        {
            return self.Replace("\r\n", "\n");
        }
        /// <summary>
        /// Zip stops when the lines run out, so "a\nb" yields "1\ta" and "2\tb", each ended by
        /// Environment.NewLine.
        /// </summary>
        public static string WithLineNumbers(this string self)
        {
            return self.Split('\n')
                .Zip(Enumerable.Range(1, int.MaxValue), (line, number) => new { line, number })
                .Select(numberedLine => string.Format("{0}\t{1}", numberedLine.number, numberedLine.line))
                .Aggregate(new StringBuilder(), (sb, s) => sb.AppendLine(s)).ToString();
        }

    }
}
