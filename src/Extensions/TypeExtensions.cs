/*
 * Converts a reflection type name to Cecil's nested form, so Outer+Inner becomes Outer/Inner.
 */
using System;

namespace cil2as.Extensions
{
    static class TypeExtensions
    {
        public static string CecilTypeName(this Type self)
        {
            return self.FullName.Replace('+', '/');
        }
    }
}
