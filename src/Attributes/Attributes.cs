// The namespace of the converter's own attribute classes. No line of the converter needs one: the
// attributes it honours ([NotRenamed], [NotConverted], ...) are put on the input's code and read
// by name from its Cecil definitions (as FilteredDefinitionProvider does for NotConvertedAttribute),
// so only the namespace is declared, for "using cil2as.Attributes;".
namespace cil2as.Attributes
{
}
