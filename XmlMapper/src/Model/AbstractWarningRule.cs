/*
 * Base class for rules bound to a table and an XPath. Each instance gets an id from Counter.NextId
 * when it is built, and a shared helper lets a warning callback supplied by the caller provide a
 * value for a column.
 */
using System;
using System.Collections.Generic;
using XmlMapper.Dto;

namespace XmlMapper.Model
{
    public abstract class AbstractWarningRule<T> : IRule<T> where T : class
    {
        private readonly int _id = Counter.NextId();
        public int Id { get { return _id; } }
        public virtual Table Table { get; protected set; }
        public virtual string Xpath { get; protected set; }
        public bool MergedRule { get; set; }
        public virtual int Multiplicity { get; protected set; }
        /// <summary>
        /// A multiplicity of 0 or 1 counts as a single occurrence.
        /// </summary>
        public virtual bool IsNotMultiple => this.Multiplicity <= 1;

        public abstract T Clone(Table table, string name = null, ISet<IRule<object>> toExclude = null);
        public abstract T CloneWithXpath(Table table, string name = null, string xpath = null, ISet<IRule<object>> toExclude = null);

        public abstract void Ddl(DdlBuildStatus status);
        public abstract List<Tuple<string, ColumnRule, object>> Execute(DmlExecuteStatus status);

        /// <summary>
        /// Passes the warning type, the table, this rule, the merged prefix and name, and the key
        /// values to the callback. It returns an empty list if there is no callback, no value, or
        /// no column with the returned name in this rule's table; otherwise it stores the value and
        /// returns that column's Execute results.
        /// </summary>
        protected List<Tuple<string, ColumnRule, object>> SetValueDuringWarning(DmlExecuteStatus status, WarningType type, string nameToAppend = null)
        {
            List<Tuple<string, ColumnRule, object>> ret = new List<Tuple<string, ColumnRule, object>>();

            var val = status.WarningFunction?.Invoke(type, status.TableToOperate, this, Utils.MergeNames(status.Prefix, nameToAppend), status.KeyValues);

            if (val?.Item2 == null)
            {
                return ret;
            }

            var col = this.Table[val.Item1];

            if (col == null)
            {
                return ret;
            }

            status.SetValueToInsert(val.Item1, val.Item2);
            ret.AddRange(col.Execute(status));

            return ret;
        }

        public abstract T SetXpath(string xpath = null);
    }
}
