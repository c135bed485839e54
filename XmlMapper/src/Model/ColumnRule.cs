/*
 * Maps one table column to its source in an XML document and turns it into DDL and DML pieces. The
 * column's CLR type picks a default size and a text-to-value converter from static tables filled
 * once. During DML, ExtractValue reads values from an XPath, from values set for insertion, or
 * from a reference value. It then fits them to the column's multiplicity, and Execute turns them
 * into name/column/value triples. Fluent setters configure the rule, and the Clone methods copy it
 * into another table while a shared exclusion set stops cycles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Xml;
using XmlMapper.Dto;
using XmlMapper.Generator;
using XmlMapper.Model;

namespace XmlMapper.Model {
    public class ColumnRule : AbstractWarningRule<ColumnRule> {

        public readonly string Name;

        public readonly Type Type;

        /// <summary>
        /// Turns XML text into a boxed value, or null when the input is null or does not parse.
        /// </summary>
        private delegate object XmlConvertFunction(string value);

        /// <summary>
        /// Default sizes by type; DateTime and byte[] have none unless one is set.
        /// </summary>
        private static readonly Dictionary<Type, ITypeSize> _typeSizeMap = new Dictionary<Type, ITypeSize>();

        /// <summary>
        /// Parsers by type; a type not listed here, such as string, keeps the raw text.
        /// </summary>
        private static readonly Dictionary<Type, XmlConvertFunction> _convertFunctionMap = new Dictionary<Type, XmlConvertFunction>();

        static ColumnRule()
        {
            // One numeric default of precision 30 and scale 10 covers every integer and floating
            // type. bool gets length 1, while char and string get 255.
            NumericTypeSize numericSize = new NumericTypeSize(30, 10, true);
            _typeSizeMap[typeof(bool)] = new GenericTypeSize(1, true);
            _typeSizeMap[typeof(byte)] = numericSize;
            _typeSizeMap[typeof(decimal)] = numericSize;
            _typeSizeMap[typeof(double)] = numericSize;
            _typeSizeMap[typeof(float)] = numericSize;
            _typeSizeMap[typeof(int)] = numericSize;
            _typeSizeMap[typeof(long)] = numericSize;
            _typeSizeMap[typeof(sbyte)] = numericSize;
            _typeSizeMap[typeof(short)] = numericSize;
            _typeSizeMap[typeof(uint)] = numericSize;
            _typeSizeMap[typeof(ulong)] = numericSize;
            _typeSizeMap[typeof(ushort)] = numericSize;
            GenericTypeSize charString = new GenericTypeSize(255, true);
            _typeSizeMap[typeof(char)] = charString;
            _typeSizeMap[typeof(string)] = charString;
            _convertFunctionMap[typeof(bool)] = ToNonStruct<bool>(XmlConvert.ToBoolean);
            _convertFunctionMap[typeof(byte)] = ToNonStruct<byte>(XmlConvert.ToByte);
            _convertFunctionMap[typeof(decimal)] = ToNonStruct<decimal>(XmlConvert.ToDecimal);
            _convertFunctionMap[typeof(double)] = ToNonStruct<double>(XmlConvert.ToDouble);
            _convertFunctionMap[typeof(float)] = ToNonStruct<float>(XmlConvert.ToSingle);
            _convertFunctionMap[typeof(int)] = ToNonStruct<int>(XmlConvert.ToInt32);
            _convertFunctionMap[typeof(long)] = ToNonStruct<long>(XmlConvert.ToInt64);
            _convertFunctionMap[typeof(sbyte)] = ToNonStruct<sbyte>(XmlConvert.ToSByte);
            _convertFunctionMap[typeof(short)] = ToNonStruct<short>(XmlConvert.ToInt16);
            _convertFunctionMap[typeof(uint)] = ToNonStruct<uint>(XmlConvert.ToUInt32);
            _convertFunctionMap[typeof(ulong)] = ToNonStruct<ulong>(XmlConvert.ToUInt64);
            _convertFunctionMap[typeof(ushort)] = ToNonStruct<ushort>(XmlConvert.ToUInt16);
            _convertFunctionMap[typeof(char)] = ToNonStruct<char>(XmlConvert.ToChar);
            _convertFunctionMap[typeof(DateTime)] = ToNonStruct<DateTime>(v => XmlConvert.ToDateTime(v, XmlDateTimeSerializationMode.Local));
            // Base64 text decodes to bytes; a FormatException from bad Base64 is not caught here.
            _convertFunctionMap[typeof(byte[])] = v => v == null ? null : Convert.FromBase64String(v);
        }

        /// <summary>
        /// Null input gives null, and only FormatException becomes null. Other exceptions, such as
        /// XmlConvert's OverflowException for an out-of-range number, still propagate.
        /// </summary>
        private static XmlConvertFunction ToNonStruct<T>(Func<string, T> func) where T : struct {
            return v => { 
                object result = null;
                if (v != null) {
                    try {
                        result = func(v);
                    } catch (FormatException) {
                        //ignore, just to be in sync to .Hmtl? returms and Nullable
                    }
                }
                return result;
            };
        }

        public virtual bool PrimaryKeyColumn
        {
            get;
            protected set;
        }
        
        public virtual string Sequence
        {
            get;
            protected set;
        }
        
        /// <summary>
        /// A null or whitespace-only sequence name counts as no sequence.
        /// </summary>
        public bool HasSequence
        {
            get { return !String.IsNullOrWhiteSpace(Sequence); }
        }

        public override bool IsNotMultiple
        {
            get
            {
                // A primary key column counts as single-valued whatever its multiplicity.
                return Multiplicity <= 1 || PrimaryKeyColumn;
            }
        }

        public object DefaultValue
        {
            get;
            protected set;
        }

        public string ReferenceValue
        {
            get;
            protected set;
        }

        /// <summary>
        /// Looks up the type's default on first read and caches it, so an explicit size set earlier
        /// is kept. For unmapped types the result stays null.
        /// </summary>
        public ITypeSize Size
        {
            get
            {
                if (_size == null && _typeSizeMap.ContainsKey(Type)) {
                    _size = _typeSizeMap[Type];
                }
                return _size;
            }
            protected set
            {
                _size = value;
            }
        }
        private ITypeSize _size;

        /// <summary>
        /// A null type falls back to string.
        /// </summary>
        public ColumnRule(Table table, string name, Type type) {
            Table = table;
            Name = name;
            if (type == null) {
                Type = typeof(string);
            } else {
                Type = type;
            }
        }

        /// <summary>
        /// Copies like CloneWithoutKey, then also carries over the primary key flag and the
        /// sequence. A rule already in the set is returned as is.
        /// </summary>
        public override ColumnRule Clone(Table table, string name = null, ISet<IRule<object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this)) {
                return this;
            }
            
            ColumnRule clone = CloneWithoutKey(table, name, toExclude);
            clone.PrimaryKeyColumn = PrimaryKeyColumn;
            clone.Sequence = Sequence;
            return clone;
        }

        /// <summary>
        /// Marks this rule visited before copying, so a cycle back here returns this rule. The copy
        /// gets the reference value, default, size, multiplicity and merged flag. The key flag and
        /// sequence stay as the new column has them.
        /// </summary>
        public ColumnRule CloneWithoutKey(Table table, string name = null, ISet<IRule<object>> toExclude = null) {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this)) {
                return this;
            }
            toExclude.Add(this);
            
            ColumnRule clone = IstantiateForCloning(table, name);
            clone.ReferenceValue = ReferenceValue;
            clone.DefaultValue = DefaultValue;
            // Reads through Size, so the copy gets the resolved default size too, not only an
            // explicit one.
            clone.Size = Size;
            clone.Multiplicity = Multiplicity;
            clone.MergedRule = MergedRule;
            return clone;
        }

        /// <summary>
        /// Asks the target table for a column with the new name, or the current one, and the same
        /// type.
        /// </summary>
        protected virtual ColumnRule IstantiateForCloning(Table table, string name)
        {
            return table.Column(name ?? Name, Type);
        }

        /// <summary>
        /// Sets the clone's XPath to the given xpath followed by this rule's own, e.g. "/a" and
        /// "/b" give "/a/b". When this rule has no XPath, the given xpath is not applied.
        /// </summary>
        public override ColumnRule CloneWithXpath(Table table, string name = null, string xpath = null, ISet<IRule<object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this)) {
                return this;
            }
            ColumnRule clone = Clone(table, name);
            
            if (Xpath != null) {
                clone.SetXpath(Utils.MergeSimple(xpath, Xpath));
            }
            
            return clone;
        }

        public ColumnRule SetPrimaryKeyColumn(bool value = true)
        {
            PrimaryKeyColumn = value;
            return this;
        }

        public ColumnRule SetSequence(string sequence = null)
        {
            Sequence = sequence;
            return this;
        }

        /// <summary>
        /// 0, negatives and 1 all become 1.
        /// </summary>
        public ColumnRule SetMultiplicity(int multiplicity = 1)
        {
            if (multiplicity <= 1)
            {
                Multiplicity = 1;
            }
            else
            {
                Multiplicity = multiplicity;
            }
            return this;
        }

        public ColumnRule SetDefaultValue(object value = null)
        {
            DefaultValue = value;
            return this;
        }

        public ColumnRule SetReferenceValue(string value = null)
        {
            ReferenceValue = value;
            return this;
        }

        public override ColumnRule SetXpath(string xpath = null)
        {
            Xpath = xpath;
            return this;
        }

        /// <summary>
        /// Explicit sizes are marked non-default.
        /// </summary>
        public ColumnRule WithSize(int size){
            Size = new GenericTypeSize(size);
            return this;
        }

        public ColumnRule WithSize(int precision, int scale)
        {
            Size = new NumericTypeSize(precision, scale);
            return this;
        }

        /// <summary>
        /// Emits at most once per key of the form "table.prefix_name", e.g. table T, prefix p and
        /// name c give "T.p_c", and skips excluded names. When generating, the sequence comes first
        /// unless already recorded; column DDL is only for non-key columns.
        /// </summary>
        public override void Ddl(DdlBuildStatus status){
            string refObject = string.Format("{0}.{1}", status.TableToOperate.Name, Utils.MergeNames(status.Prefix, Name));
            if (!status.ToExclude(Name) && !status.ContainsObject(refObject)) {
                status.AddToGeneratedObject(refObject);
                if (status.Generate) {
                    if (!status.ContainsObject(Sequence)) {
                        status.Append(DdlGenerator.CreateSequence(this));
                        status.AddToGeneratedObject(Sequence);
                    }
                }
                if (!PrimaryKeyColumn)
                {
                    status.Append(DdlGenerator.CreateColumn(this, status.TableToOperate, status.Prefix));
                }
            }
        }

        /// <summary>
        /// Source order is XPath results (converted to the column type), then values set for
        /// insertion under this name, then the reference value, then nothing. The non-XPath values
        /// are not passed through ConvertValue.
        /// </summary>
        public IEnumerable<object> ExtractValue(DmlExecuteStatus status, out bool isOverflow) {
            IEnumerable<object> value;
            List<object> returnValue = new List<object>();
            isOverflow= false;
            if (Xpath != null) {
                value = DoExtractValue(status);
            } else {
                IEnumerable<object> valueToInsert = status.GetValueToInsert(Name);
                object refValue = status.GetReferenceValue(ReferenceValue);
                if (valueToInsert != null && valueToInsert.Any()) {
                    value = valueToInsert;
                } else if (refValue != null) {
                    value = new object[]{ refValue };
                } else {
                    value = new object[]{};
                }
                value = value.ToList();
            } 
            // Single-valued columns give exactly one value, the first one or the default. Values
            // [x, y] give [x] and set overflow.
            if (IsNotMultiple) {
                returnValue.Add(value.FirstOrDefault() ?? DefaultValue);
                if (value.Count() > 1) {
                    isOverflow = true;
                }
            } else {
                // Multi-valued columns give exactly Multiplicity entries, and null or missing
                // slots get the default. Multiplicity 3 with [a, null] gives [a, default,
                // default]; more values than slots sets overflow.
                using (IEnumerator<object> enumerator = value.GetEnumerator()) {
                    bool isNotOver = true;
                    for (int i = 0; i < Multiplicity; i++) {
                        if (isNotOver) {
                            isNotOver = enumerator.MoveNext();
                        }
                        if (isNotOver) {
                            returnValue.Add(enumerator.Current ?? DefaultValue);
                        } else {
                            returnValue.Add(DefaultValue);
                        }
                    }
                    if (value.Count() > Multiplicity) {
                        isOverflow = true;
                    }
                }
            }

            // Truncation runs lazily, when the caller enumerates the result.
            return returnValue.Select(r => TruncateStringValue(r));
        }

        /// <summary>
        /// Only string columns with a length size are cut, measured in UTF-8 bytes.
        /// </summary>
        protected object TruncateStringValue(object toTruncate) {
            if (toTruncate != null && Type == typeof(string) && Size is GenericTypeSize)
            {
                GenericTypeSize size = ((GenericTypeSize) Size);
                return Utils.TruncateString(toTruncate.ToString(), size.Size);
            }
            return toTruncate;
        }

        /// <summary>
        /// Each matched text is converted by ConvertValue, and the list is built at once.
        /// </summary>
        protected virtual IEnumerable<object> DoExtractValue(DmlExecuteStatus status) {
            return status.ExecuteXpath(Xpath).Select(v => ConvertValue(v)).ToList();
        }

        public IEnumerable<object> ExtractValue(DmlExecuteStatus status) {
            bool isOverflow;
            return ExtractValue(status, out isOverflow);
        }
        
        public object ConvertValue(string input) {
            if (_convertFunctionMap.ContainsKey(Type)) {
                return _convertFunctionMap[Type](input);
            } else {
                return input;
            }
        }

        /// <summary>
        /// Key columns and excluded names give an empty list. So do columns whose values are all
        /// null, and then no overflow warning is raised either. Warning triples come before the
        /// value triples.
        /// </summary>
        public override List<Tuple<string, ColumnRule, object>> Execute(DmlExecuteStatus status){
            List<Tuple<string, ColumnRule, object>> dmlColumnValue = new List<Tuple<string, ColumnRule, object>>();
            if (!PrimaryKeyColumn && !status.ToExclude(Name)) {
                List<Tuple<ColumnRule, object>> valueToUpdate = new List<Tuple<ColumnRule, object>>();
                bool isOverflow = false;
                IEnumerable<object> value = ExtractValue(status, out isOverflow);
                valueToUpdate.AddRange(value.Select(v => Tuple.Create(this, v)));
                if(valueToUpdate.Where(vp => vp.Item2 != null).Any()) {
                    if (isOverflow) {
                        dmlColumnValue.AddRange(SetValueDuringWarning(status, WarningType.ColumnMultiplicity));
                    }
                    int counter = 1;
                    ColumnRule lastColumn = null;
                    // Multi-valued names get a 1-based suffix counted over non-null values only.
                    // Prefix "p", name "c" and values [a, null, b] give "p_c1"=a and "p_c2"=b.
                    for (int i = 0; i < valueToUpdate.Count; i++) {
                        Tuple<ColumnRule, object> vp = valueToUpdate[i];
                        if (vp.Item2 != null) {
                            if (lastColumn != vp.Item1) {
                                counter = 1;
                            }
                            if (vp.Item1.IsNotMultiple) {
                                dmlColumnValue.Add(Tuple.Create(Utils.MergeNames(status.Prefix, Name), vp.Item1, vp.Item2));
                            } else {
                                dmlColumnValue.Add(Tuple.Create(Utils.MergeNames(status.Prefix, Name) + (counter++), vp.Item1, vp.Item2));
                            }
                        }
                        lastColumn = vp.Item1;
                    }
                }
            }
            return dmlColumnValue;
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}", Table.Name, Name);
        }
    }
}
