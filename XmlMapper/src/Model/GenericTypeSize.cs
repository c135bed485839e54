/*
 * Length-only type size whose DDL suffix is the size in parentheses, e.g. 255 gives "(255)".
 * Default is true for ColumnRule's per-type sizes and false for WithSize.
 */
namespace XmlMapper.Model {
    public class GenericTypeSize : ITypeSize {
        public readonly int Size;

        public GenericTypeSize(int size, bool isDefault = false) {
            Size = size;
            Default = isDefault;
        }

        public bool Default
        {
            get;
            protected set;
        }

        public string DdlTypeSuffix
        {
            get
            {
                return string.Format("({0})", Size);
            }
        }
    }
}
