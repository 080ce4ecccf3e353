/*
 * Namespace values come only from this class's static fields, since the constructor is private.
 */
namespace cil2as.Decompiler.Ast {
    public class Namespace {
        private Namespace(string name) => Name = name;
        public string Name { get; private set; }

        public static readonly Namespace cil2as = new Namespace("cil2as");
    }
}
