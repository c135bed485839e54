/*
 * A boolean column that tells whether the number of nodes its XPath matches falls between Min and
 * Max, optionally negated. It is always single, never a key column, and has no sequence. Clones
 * are created through the target table and copy the bounds and the inversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlMapper.Dto;

namespace XmlMapper.Model.SpecialColumn
{
    public class IntervalCheckColumnRule : ColumnRule
    {
        public override bool IsNotMultiple => true;
        public override bool PrimaryKeyColumn => false;
        public override string Sequence => null;
        public override int Multiplicity => 1;
        public int Min { get; protected set; }
        public bool InverseCondition { get; protected set; }
        /// <summary>
        /// By default Min is 0 and Max is 1, so the check passes when there is at most one node.
        /// </summary>
        public int Max { get; protected set; } = 1;

        public IntervalCheckColumnRule(Table table, string name) : base(table, name, typeof(bool))
        {
        }

        protected override ColumnRule IstantiateForCloning(Table table, string name)
        {
            IntervalCheckColumnRule column = table.IntervalCheck(name ?? this.Name);
            column.Min = this.Min;
            column.Max = this.Max;
            column.InverseCondition = this.InverseCondition;
            return column;
        }

        protected override IEnumerable<object> DoExtractValue(DmlExecuteStatus status)
        {
            var length = status.ExecuteXpath(this.Xpath).Count();
            var ret = new List<object>(1);
            // A negative Max removes the upper bound: with Min 1 and Max -1, three nodes give
            // true. With Min 0 and Max 1, two nodes give false, and true if InverseCondition is
            // set.
            var value = this.Min <= length;
            if (this.Max >= 0)
            {
                value &= (length <= this.Max);
            }

            value = InverseCondition ? !value : value;

            ret.Add(value);
            return ret;
        }

        /// <summary>
        /// The setters return this so calls can be chained.
        /// </summary>
        public IntervalCheckColumnRule SetMax(int max = 1)
        {
            this.Max = max;
            return this;
        }

        public IntervalCheckColumnRule SetMin(int min = 0)
        {
            this.Min = min;
            return this;
        }

        public IntervalCheckColumnRule SetInverseCondition(bool inverse = false)
        {
            this.InverseCondition = inverse;
            return this;
        }
    }
}
