/*
 * Describes a database table mapped from XML, with its columns, key columns and rules that merge,
 * reverse-merge or reference other tables. Builder methods add rules to a shared rule list and
 * keep a name index of columns. Ddl walks the rules in order to emit table DDL. Execute first runs
 * non-reference rules to collect values, then queues the row insert with a new primary key, then
 * runs external-reference rules with that key in the status. Clone and CloneWithXpath copy the
 * table and its non-merged rules, using a visited set to stop on cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlMapper.Dto;
using XmlMapper.Generator;
using XmlMapper.Model.SpecialColumn;

namespace XmlMapper.Model
{
    [Serializable]
    public class Table : AbstractBuildModel, IRule<Table>
    {
        public readonly string Name;
        public readonly string Schema;
        public int Id { get { return _id; } }

        public string FullName
        {
            get { return Schema != null ? "{0}.{1}".FormatWith(Schema, Name) : Name; }
        }

        public string SchemaPrefix
        {
            get { return Schema != null ? "{0}.".FormatWith(Schema) : ""; }
        }
        public string Xpath { get; protected set; }
        /// <summary>
        /// Key columns in rule order; CreatePrimaryKey and the positional refColumns pairing in
        /// ForeignKey and ReverseMerge depend on this order.
        /// </summary>
        public IEnumerable<ColumnRule> PrimaryKeyColumns { get { return Rules.Where(r => r is ColumnRule).Select(r => new { r, c = r as ColumnRule }).Where(c => c.c.PrimaryKeyColumn).Select(c => c.c); } }
        /// <summary>
        /// Every rule except primary key columns, including non-column rules such as merges and
        /// foreign keys.
        /// </summary>
        public IEnumerable<IRule<object>> StandardRules { get { return Rules.Select(r => new { r, c = r as ColumnRule }).Where(c => c.c == null || (!c.c?.PrimaryKeyColumn ?? true)).Select(c => c.r); } }

        private readonly int _id = Counter.NextId();
        /// <summary>
        /// Name index behind the indexer; adding a column with an existing name replaces the entry
        /// here while both rules stay in the rule list.
        /// </summary>
        private readonly Dictionary<string, ColumnRule> _columns = new Dictionary<string, ColumnRule>();
        private readonly ISet<Tuple<string, string[]>> ForeignKeys = new HashSet<Tuple<string, string[]>>(CoupleEqualityComparer.Comparer);
        public bool MergedRule { get; set; }

        public Table(string name, string schema)
        {
            Name = name;
            Schema = schema;
        }

        public ColumnRule AutoincrementKey(string name = null)
        {
            // Table "ORDERS" gets column ID_ORDERS of type decimal, marked as key and fed from
            // sequence ORDERS_SEQ.
            return Column(name ?? "ID_{0}".FormatWith(Name), typeof(decimal)).SetPrimaryKeyColumn().SetSequence("{0}_SEQ".FormatWith(Name));
        }

        public ColumnRule Column(string name, Type type = null)
        {
            var column = new ColumnRule(this, name, type);
            RulesMutable.Add(column);
            _columns[name] = column;
            return column;
        }

        public IntervalCheckColumnRule IntervalCheck(string name)
        {
            var column = new IntervalCheckColumnRule(this, name);
            RulesMutable.Add(column);
            _columns[name] = column;
            return column;
        }

        public Table SetXpath(string xpath = null)
        {
            // A null path defaults to the table name, e.g. "/ORDERS".
            if (xpath == null)
                Xpath = "/" + Name;
            else
                Xpath = xpath;
            return this;
        }

        /// <returns>ForeignKey that is created</returns>
        public ForeignKeyRule ForeignKey(Table table, params string[] refColumns)
        {
            var foreignKey = new ForeignKeyRule(this, table, refColumns);
            RulesMutable.Add(foreignKey);
            var key = Tuple.Create(table.Name, refColumns);
            {
                int i = 0;
                // Each key column of this table is copied by CloneWithoutKey into the other table
                // under refColumns[i], matched by position; fewer names than key columns make the
                // indexing throw.
                foreach (var column in PrimaryKeyColumns.ToList())
                {
                    column.CloneWithoutKey(table, refColumns[i++]);
                }
            }
            ForeignKeys.Add(key);
            return foreignKey;
        }

        public ReverseMergeRule ReverseMerge(Table table, Table referencedTable, params string[] refColumns)
        {
            return ReverseMerge(table, referencedTable, null, refColumns);
        }

        public ReverseMergeRule ReverseMerge(Table table, Table referencedTable, ISet<IRule<Object>> toExclude, params string[] refColumns)
        {
            var reverseMerge = new ReverseMergeRule(this, table, referencedTable, refColumns);
            RulesMutable.Add(reverseMerge);
            var key = Tuple.Create(referencedTable.Name, refColumns);
            {
                int i = 0;
                foreach (var column in PrimaryKeyColumns.ToList())
                {
                    column.CloneWithoutKey(table, refColumns[i++]);
                }
            }
            ForeignKeys.Add(key);
            // Non-merged standard rules of the merge table are copied into the referenced table
            // with the XPath parent step "/.." and marked MergedRule, so clones and later reverse
            // merges skip them; ToList fixes the list before copying.
            foreach (var rule in table.StandardRules.Where(r => !r.MergedRule).ToList())
                (rule.CloneWithXpath(referencedTable, xpath: "/..", toExclude: toExclude) as IRule<Object>).MergedRule = true;
            foreach (var s in refColumns)
                table[s]?.Clone(referencedTable, toExclude: toExclude);
            return reverseMerge;
        }

        public MergeTableRule Merge(Table table, string prefix = null, int multiplicity = 1)
        {
            var merge = new MergeTableRule(this, table, prefix, multiplicity);
            RulesMutable.Add(merge);
            return merge;
        }

        public ColumnRule this[string name]
        {
            // Unknown names give null instead of throwing.
            get { return _columns.ContainsKey(name) ? _columns[name] : null; }
        }

        public static Table Build(string name, string schema = null)
        {
            return new Table(name, schema);
        }

        public static ReverseMergeRule ReverseMergeBuild(Table table, Table referencedTable)
        {
            // The xpaths are read from both tables at this point, so SetXpath must already have
            // been called on them; later changes are not seen by the rule.
            var rev = new ReverseMergeRule(null, table, referencedTable).SetXpathToMerge(table.Xpath).SetXpath(referencedTable.Xpath);
            foreach (var rule in table.StandardRules.Where(r => !r.MergedRule))
                (rule.CloneWithXpath(referencedTable, xpath: "/..") as IRule<Object>).MergedRule = true;
            return rev;
        }

        public override string GenerateDdl()
        {
            var status = new DdlBuildStatus(this);
            Ddl(status);
            return status.ToString();
        }

        public void Ddl(DdlBuildStatus status)
        {
            // The skeleton is emitted only when the status asks for generation; rules then emit
            // their DDL in the order they were added.
            if (status.Generate)
                status.Append(DdlGenerator.CreateTableSkeleton(status.TableToOperate));
            foreach (var rule in Rules)
                rule.Ddl(status);
        }

        public override ICollection<Exception> ExecuteDml(IXmlMap document, Utils.ExecuteFunctionType executeFunction, Utils.WarningFunction warning = null, Utils.CheckExistingColumnFunction checkExisting = null, IDictionary<string, object> referenceValues = null)
        {
            var status = new DmlExecuteStatus(this, document.Document, executeFunction, warning, checkExisting, document.PutFurtherRefValues(referenceValues));
            Execute(status);
            status.ExecuteAll();
            return status.ErrorList;
        }
        public List<Tuple<string, ColumnRule, object>> Execute(DmlExecuteStatus status)
        {
            var toAdd = new List<Tuple<string, ColumnRule, object>>();
            // Non-reference rules run first so their values are ready for this row's insert.
            foreach (var rule in Rules.Where(r => !(r is IExternalReference)))
                toAdd.AddRange(rule.Execute(status));

            // The key and insert exist only when the status asks to insert; the collected values
            // are returned either way, and MergeTableRule.Execute adds them to its own result.
            if (status.Insert)
            {
                var keyValue = CreatePrimaryKey(status);

                status = status.HasKeyValues(keyValue);

                status = ExecuteInsertInto(status, toAdd);
            }

            // External references run last, on the status carrying this row's key values from
            // HasKeyValues, which ReverseMergeRule reads as the owner's keys.
            foreach (var rule in Rules.Where(r => r is IExternalReference))
                rule.Execute(status);

            return toAdd;
        }

        public DmlExecuteStatus ExecuteInsertInto(DmlExecuteStatus status, List<Tuple<string, ColumnRule, object>> toAdd = null)
        {
            var validToAdd = new List<Tuple<string, ColumnRule, object>>();

            var presentMap = new Dictionary<string, int>();
            var presentName = new List<string>();
            if (toAdd != null)
                for (var i = 0; i < toAdd.Count; ++i)
                {
                    var add = toAdd[i];
                    // Columns rejected by CheckExistingColumn are dropped. A repeated name keeps
                    // its first position but takes the later value: A=1, B=2, A=3 gives columns
                    // [A, B] with values [3, 2].
                    if (status.CheckExistingColumn(add.Item1))
                    {
                        if (presentMap.ContainsKey(add.Item1))
                            validToAdd[presentMap[add.Item1]] = add;
                        else
                        {
                            validToAdd.Add(add);
                            presentName.Add(add.Item1);
                            presentMap[add.Item1] = validToAdd.Count - 1;
                        }
                    }
                }

            var insert = DmlGenerator.InsertInto(this, presentName);
            // Parameters list the key values first, named by column name, then the kept column
            // values.
            var values = status.KeyValues.ToList().Select(v => Tuple.Create(v.Item1.Name, v.Item1, v.Item2)).ToList();

            values.AddRange(validToAdd);
            // The insert is deferred through PrependAction instead of being run now; the same
            // status is returned.
            status.PrependAction(() => status.ExecuteFunction(insert, values, status.TableToOperate, false, false));
            return status;
        }

        public List<Tuple<ColumnRule, object>> CreatePrimaryKey(DmlExecuteStatus status)
        {
            var keyValue = new List<Tuple<ColumnRule, object>>();

            foreach (var keyColumn in PrimaryKeyColumns)
            {

                if (keyColumn.HasSequence)
                {
                    // Sequence keys are fetched at once through ExecuteFunction rather than
                    // deferred, so the value is known before the insert is built; other keys take
                    // the first value the column extracts, or null when none.
                    var newKey = status.ExecuteFunction(DmlGenerator.SelectSequence(keyColumn), null, status.TableToOperate, true, false);
                    keyValue.Add(Tuple.Create(keyColumn, newKey));
                }
                else
                {
                    var newKey = keyColumn.ExtractValue(status).FirstOrDefault();
                    keyValue.Add(Tuple.Create(keyColumn, newKey));
                }
            }
            return keyValue;
        }

        public Table Clone(Table table, string name = null, ISet<IRule<Object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            // Already visited in this clone pass: returning the original stops recursion through
            // cyclic references.
            if (toExclude.Contains(this))
                return this;
            toExclude.Add(this);
            var clone = Table.Build(name ?? Name);
            // Rules marked MergedRule are left out; ReverseMerge copies them in again when a
            // reverse merge rule is cloned.
            foreach (var rule in Rules.Where(r => !r.MergedRule))
                rule.Clone(clone, null, toExclude);
            clone.MergedRule = MergedRule;
            return clone;
        }

        public Table CloneWithXpath(Table table, string name = null, string xpath = null, ISet<IRule<Object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this))
                return this;
            toExclude.Add(this);
            var result = Table.Build(name ?? Name);
            // With its own Xpath, the table's rules are cloned unchanged and the incoming path is
            // combined into the table's Xpath; without one, the incoming path is passed down to
            // each rule instead.
            if (Xpath != null)
            {
                foreach (var rule in Rules.Where(r => !r.MergedRule))
                    rule.CloneWithXpath(result, toExclude: toExclude);
                result.SetXpath(Utils.MergeSimple(xpath, Xpath));
            }
            else
            {
                foreach (var rule in Rules.Where(r => !r.MergedRule).ToList())
                    rule.CloneWithXpath(result, xpath: xpath, toExclude: toExclude);
            }
            result.MergedRule = MergedRule;
            return result;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A table has no owning table, so its IRule owner is null.
        /// </summary>
        Table IRule<Table>.Table { get { return null; } }
    }
}
