/*
 * Singleton type size with an empty DDL suffix, for types declared without length or precision,
 * and marked as a default size.
 */
namespace XmlMapper.Model {
    public class ArbitraryTypeSize : ITypeSize {
        public static readonly ArbitraryTypeSize Instance = new ArbitraryTypeSize();

        private ArbitraryTypeSize() {
        }

        public string DdlTypeSuffix
        {
            get { return ""; }
        }

        public bool Default
        {
            get { return true; }
        }
    }
}
