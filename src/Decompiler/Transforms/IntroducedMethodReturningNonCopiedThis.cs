/*
 * Declares an internal class with no members and no behavior.
 */
namespace cil2as.Decompiler.Transforms
{
    class IntroducedMethodReturningNonCopiedThis
    {
    }
}
