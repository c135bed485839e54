/*
 * Links a table to a referenced table through named reference columns, and drives that table's DDL
 * and row inserts. Ddl builds the referenced table, or only its reference columns if the table is
 * already present, then adds the constraint when needed. Execute inserts referenced-table rows:
 * one per XPath match plus the number CountTables reports for that table name. It then queues an
 * update that writes the outer row's key values into each new row's reference columns. The Clone
 * methods copy the rule and recursively clone the referenced table, sharing one exclusion set so
 * cycles end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlMapper.Dto;
using XmlMapper.Generator;

namespace XmlMapper.Model {
    public class ForeignKeyRule : IRule<ForeignKeyRule>, IExternalReference {

        /// <summary>
        /// Each instance takes the next global id when it is created.
        /// </summary>
        private readonly int _id = Counter.NextId();
        private readonly List<string> _refColumns;
        /// <summary>
        /// Fixed values pushed into every referenced-table row, as a sequence of values per column
        /// name.
        /// </summary>
        protected readonly IDictionary<string, IEnumerable<object>> ValueToInsert = new Dictionary<string, IEnumerable<object>>(5);

        public int Id
        {
            get { return _id; }
        }

        public Table Table
        {
            get;
            private set;
        }

        public Table ReferencedTable
        {
            get;
            protected set;
        }

        public IEnumerable<string> RefColumns
        {
            get { return _refColumns.AsReadOnly(); }
        }

        public string Xpath
        {
            get;
            protected set;
        }

        public bool DiscriminationConstraint
        {
            get;
            protected set;
        }

        public bool MergedRule { get; set; }

        public ForeignKeyRule(Table table, Table referencedTable, params string[] refColumns) {
            Table = table;
            ReferencedTable = referencedTable;
            _refColumns = new List<string>(refColumns);
        }
        
        public ForeignKeyRule Clone(Table table, string name = null, ISet<IRule<object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this)) {
                return this;
            }
            toExclude.Add(this);
            // This rule is marked visited before the referenced table is cloned with the same set,
            // so a path back here returns this rule instead of recursing forever. The value
            // sequences are shared with the original, not copied.
            ForeignKeyRule clone = table.ForeignKey(ReferencedTable.Clone(null, null, toExclude), RefColumns.ToArray());
            clone.DiscriminationConstraint = DiscriminationConstraint;
            foreach (KeyValuePair<string, IEnumerable<object>> valuePair in ValueToInsert) {
                clone.ValueToInsert[valuePair.Key] = valuePair.Value;
            }
            clone.MergedRule = MergedRule;
            return clone;
        }

        public ForeignKeyRule CloneWithXpath(Table table, string name = null, string xpath = null, ISet<IRule<object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this)) {
                return this;
            }
            toExclude.Add(this);

            ForeignKeyRule clone = table.ForeignKey(ReferencedTable.CloneWithXpath(null, null, null, toExclude), RefColumns.ToArray());
            clone.DiscriminationConstraint = DiscriminationConstraint;
            foreach (KeyValuePair<string, IEnumerable<object>> valuePair in ValueToInsert)
            {
                clone.ValueToInsert[valuePair.Key] = valuePair.Value;
            }
            
            // The xpath is set even when this rule has none; MergeSimple then gives the passed
            // xpath alone.
            clone.SetXpath(Utils.MergeSimple(xpath, Xpath));
            clone.MergedRule = MergedRule;
            return clone;
        }

        public Table ExternalTable
        {
            get { return ReferencedTable; }
        }

        public ForeignKeyRule SetXpath(string xpath = null)
        {
            Xpath = xpath;
            return this;
        }

        public ForeignKeyRule HasDiscriminationContraint(bool value = true)
        {
            DiscriminationConstraint = value;
            return this;
        }

        /// <summary>
        /// Replaces any earlier value or sequence for the column with this one value.
        /// </summary>
        public ForeignKeyRule SetValue(string column, object value)
        {
            ValueToInsert[column] = new [] { value };
            return this;
        }

        public ForeignKeyRule SetValueMultiple(string column, IEnumerable<object> values)
        {
            ValueToInsert[column] = values;
            return this;
        }

        public virtual void Ddl(DdlBuildStatus status)
        {
            string[] refColumns = RefColumns.ToArray();
            // Both checks run before NewTable, so they describe the status as it was on entry.
            bool isInserted = status.InsertedRefColumns(ReferencedTable, refColumns);
            bool containsTable = status.ContainsTable(ReferencedTable);
            DdlBuildStatus newStatus = status.NewTable(ReferencedTable, refColumns);
            if (containsTable) {
                foreach (string column in refColumns) {
                    ReferencedTable[column].Ddl(newStatus);
                }
            } else {
                ReferencedTable.Ddl(newStatus);
            }

            // No constraint is emitted for a discrimination constraint, when the columns were
            // already inserted, or when there is no owning table.
            if (!DiscriminationConstraint && !isInserted && Table != null) {
                status.Append(DdlGenerator.CreateForeignKey(this, status.TableToOperate));
            }
        }

        /// <summary>
        /// The work goes through the status, and the method returns null instead of column triples
        /// for the owning table.
        /// </summary>
        public virtual List<Tuple<string, ColumnRule, object>> Execute(DmlExecuteStatus status) {
            Execute(status, null);
            return null;
        }

        protected void Execute(DmlExecuteStatus status, IDictionary<string, IEnumerable<object>> values) {
            // Counts XPath matches. For example, 2 matches with CountTables giving 1 makes 3
            // passes, and status.Next runs from i = 2 on. With 0 matches, BeforeStart is skipped
            // and Next runs on every pass.
            int unitToExecute = status.NewTable(ReferencedTable, Xpath).ExecuteXpathDocument(null).Count();
            int repeat = unitToExecute + status.CountTables(ReferencedTable.Name);
            // Snapshot of the outer row's key values, taken before status is replaced. They pair
            // with RefColumns by position, so there must be at least as many key values as
            // reference columns.
            List<Tuple<ColumnRule, object>> originalKeyValues = status.KeyValues.ToList();
            List<string> refColumns = RefColumns.ToList();
            if (unitToExecute > 0) {
                status = status.BeforeStart();
            }
            for (int i = 1; i <= repeat; i++)
            {
                DmlExecuteStatus newStatus = status.NewTable(ReferencedTable, Xpath);
                newStatus = newStatus.HasKeyValues(newStatus.TableToOperate.CreatePrimaryKey(newStatus));
                newStatus = newStatus.AddValuesToInsert(ValueToInsert);
                if (values != null) {
                    newStatus.AddValuesToInsert(values);
                }
                // A 1-based positional predicate, so pass i reads the i-th matching node, e.g.
                // "[2]".
                newStatus = newStatus.AppendXpathPrefix(string.Format("[{0}]", i));
                List<Tuple<string, ColumnRule, object>> valueToUpdate = newStatus.TableToOperate.Execute(newStatus);
                newStatus = newStatus.TableToOperate.ExecuteInsertInto(newStatus, valueToUpdate);
                if (Table != null) {
                    List<Tuple<ColumnRule, object>> valueKeyToUpdate = new List<Tuple<ColumnRule, object>>();
                    for (int j = 0; j < refColumns.Count; j++)
                    {
                        // The j-th reference column of the new row gets the j-th outer key value.
                        valueKeyToUpdate.Add(Tuple.Create(newStatus.TableToOperate[refColumns[j]], originalKeyValues[j].Item2));
                    }
                    ExecuteForeignKey(newStatus, valueKeyToUpdate);
                }
                if (i >= unitToExecute) {
                    status = status.Next();
                }
            }
        }

        protected void ExecuteForeignKey(DmlExecuteStatus status, IEnumerable<Tuple<ColumnRule, object>> valueToUpdate)
        {
            // Builds the UPDATE for the given columns of the status table. The parameters list the
            // values being set under prefixed names, followed by the row's key values under plain
            // column names.
            string update = DmlGenerator.Update(valueToUpdate.Select(p => p.Item1), status.TableToOperate, status.Prefix);
            List<Tuple<string, ColumnRule, object>> valuePair = new List<Tuple<string, ColumnRule, object>>();
            valuePair.AddRange(valueToUpdate.Select(v => Tuple.Create(Utils.MergeNames(status.Prefix, v.Item1.Name), v.Item1, v.Item2)));
            valuePair.AddRange(status.KeyValues.Select(v => Tuple.Create(v.Item1.Name, v.Item1, v.Item2)));
            // Deferred as an action on the status; the lambda captures this status, the query and
            // the parameters.
            status.AppendAction(() => status.ExecuteFunction(update, valuePair, status.TableToOperate));
        }
    }
}
