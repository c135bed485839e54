/*
 * Lists the warning kinds: column multiplicity, merge multiplicity and not implemented.
 */
namespace XmlMapper
{
    public enum WarningType
    {
        ColumnMultiplicity, MergeMultiplicity, NotImplemented
    }
}
