/*
 * Precision-and-scale type size whose DDL suffix lists both values, e.g. 30 and 10 give "(30,
 * 10)". ColumnRule uses it as the default for numeric types and for WithSize(precision, scale).
 */
namespace XmlMapper.Model {
    public class NumericTypeSize : ITypeSize {
        public readonly int Precision;
        public readonly int Scale;

        public NumericTypeSize(int precision, int scale, bool isDefault = false) {
            Precision = precision;
            Scale = scale;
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
                return string.Format("({0}, {1})", Precision, Scale);
            }
        }
    }
}
