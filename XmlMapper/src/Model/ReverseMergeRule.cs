/*
 * Inserts a referenced-table row for each repeated XML element and links each row to the owning
 * table's key by updating its reference columns. Table.ReverseMerge creates the rule with an
 * owner, while Table.ReverseMergeBuild creates a root rule without one, the only form GenerateDdl
 * and ExecuteDml accept. Execute walks the elements under XpathToMerge and, per element, the
 * protected overload walks those under Xpath. It queues an insert for each row and, when an owner
 * exists, an update writing the owner's key values into the reference columns. Ddl emits the
 * referenced table, or just its reference columns, plus a foreign key unless suppressed.
 */
using System;
using System.Collections.Generic;
using XmlMapper.Dto;
using System.Linq;
using XmlMapper.Generator;

namespace XmlMapper.Model
{
    [Serializable]
    public class ReverseMergeRule : IRule<ReverseMergeRule>, IBuildable, IExternalReference
    {
        public int Id { get { return _id; } }
        public Table Table { get; private set; }
        public Table ReferencedTable { get; protected set; }
        /// <summary>
        /// Reference column names, in the order they are paired with the owner's key values; copied
        /// from the constructor arguments into a new list.
        /// </summary>
        private readonly List<String> _refColumns;
        public IEnumerable<String> RefColumns { get { return _refColumns.AsReadOnly(); } }
        public string Xpath { get; protected set; }
        public bool DiscriminationContraint { get; protected set; }
        public string XpathToMerge { get; protected set; }
        public readonly Table TableToMerge;
        /// <summary>
        /// Exposes the referenced table for the IExternalReference contract.
        /// </summary>
        public Table ExternalTable { get { return ReferencedTable; } }
        public bool MergedRule { get; set; }

        private readonly int _id = Counter.NextId();
        /// <summary>
        /// Extra values added to every referenced row's insert; clones copy the entries, so both
        /// rules point to the same value sequences.
        /// </summary>
        protected readonly IDictionary<string, IEnumerable<Object>> ValueToInsert = new Dictionary<string, IEnumerable<object>>(5);

        /// <summary>
        /// table is null for a root rule built by Table.ReverseMergeBuild.
        /// </summary>
        public ReverseMergeRule(Table table, Table tableToMerge, Table referencedTable, params string[] refColumns)
        {
            Table = table;
            ReferencedTable = referencedTable;
            this._refColumns = new List<String>(refColumns);
            TableToMerge = tableToMerge;
        }

        public ReverseMergeRule Clone(Table table, string name = null, ISet<IRule<Object>> toExclude = null)
        {
            // do not clone twice if is present
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this))
                return this;
            toExclude.Add(this);

            // ReverseMerge on the target table also copies key columns and standard rules into the
            // cloned tables, as it does when the rule is first created.
            var result = table.ReverseMerge(TableToMerge.Clone(null, null, toExclude), ReferencedTable.Clone(null, null, toExclude), toExclude, RefColumns.ToArray());
            result.DiscriminationContraint = DiscriminationContraint;
            foreach (var pair in ValueToInsert)
                result.ValueToInsert[pair.Key] = pair.Value;
            result.MergedRule = MergedRule;
            return result;
        }

        public ReverseMergeRule CloneWithXpath(Table table, string name = null, string xpath = null, ISet<IRule<Object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this))
                return this;
            toExclude.Add(this);

            var result = table.ReverseMerge(TableToMerge.CloneWithXpath(null, null, null, toExclude), ReferencedTable.CloneWithXpath(null, null, null, toExclude), toExclude, RefColumns.ToArray());
            result.DiscriminationContraint = DiscriminationContraint;
            foreach (var pair in ValueToInsert)
                result.ValueToInsert[pair.Key] = pair.Value;
            // Only XpathToMerge is combined with the incoming path; Xpath is carried over
            // unchanged.
            result.SetXpathToMerge(Utils.MergeSimple(xpath, XpathToMerge));
            result.SetXpath(Xpath);
            result.MergedRule = MergedRule;
            return result;
        }

        public ReverseMergeRule SetXpath(string xpath = null)
        {
            Xpath = xpath;
            return this;
        }

        public ReverseMergeRule SetXpathToMerge(string xpath = null)
        {
            XpathToMerge = xpath;
            return this;
        }

        public List<Tuple<string, ColumnRule, object>> Execute(DmlExecuteStatus status)
        {
            // Captured before BeforeStart and Next replace status, so every iteration uses the
            // owner's key values that Table.Execute set before running external references.
            var keyValues = status.KeyValues;
            var elementsCount = status.NewTable(TableToMerge, XpathToMerge).ExecuteXpathDocument(null).Count();
            // The loop bound adds the tables counted under the referenced table's name to the
            // element count, and Next is called on every step from i = elementsCount on: 2
            // elements and 1 counted table run i from 1 to 3, calling Next at 2 and 3.
            var totElements = elementsCount + status.CountTables(ReferencedTable.Name);
            if(elementsCount > 0)
                status = status.BeforeStart();
            for (var i = 1; i <= totElements; ++i)
            {
                var st = status.NewTable(TableToMerge, XpathToMerge).AppendXpathPrefix($"[{i}]");
                Execute(st, null, keyValues);
                if (i >= elementsCount)
                    status = status.Next();
            }
            // Table.Execute discards the result of external-reference rules, so nothing is
            // returned.
            return null;
        }

        protected void Execute(DmlExecuteStatus status, IDictionary<string, IEnumerable<object>> values, IEnumerable<Tuple<ColumnRule, object>> keyValues)
        {
            var elementsCount = status.NewTable(ReferencedTable, Xpath).ExecuteXpathDocument(null).Count();
            var totElements = elementsCount + status.CountTables(ReferencedTable.Name);
            // kv and refCol are paired by index below, refCol[k] receiving kv[k]'s value, so the
            // owner needs at least as many key values as there are reference columns or the
            // indexing throws.
            var kv = keyValues.ToList();
            var refCol = this.RefColumns.ToList();
            if (elementsCount > 0)
                status = status.BeforeStart();
            for (var i = 1; i <= totElements; ++i)
            {
                var newStatus = status.NewTable(ReferencedTable, Xpath);
                // Each referenced row gets its own primary key before the extra values and the
                // position [i] are applied.
                newStatus = newStatus.HasKeyValues(newStatus.TableToOperate.CreatePrimaryKey(newStatus));
                newStatus = newStatus.AddValuesToInsert(ValueToInsert);
                if (values != null)
                    newStatus.AddValuesToInsert(values);

                newStatus = newStatus.AppendXpathPrefix($"[{i}]");
                // Table.Execute returns the row's column values, which ExecuteInsertInto then uses
                // for the insert.
                var toAdd = newStatus.TableToOperate.Execute(newStatus);

                newStatus = newStatus.TableToOperate.ExecuteInsertInto(newStatus, toAdd);

                if (Table != null)
                {
                    var valueToUpdate = new List<Tuple<ColumnRule, object>>();
                    for (var k = 0; k < refCol.Count; k++)
                        valueToUpdate.Add(Tuple.Create(newStatus.TableToOperate[refCol[k]], kv[k].Item2));
                    ExecuteForeignKey(newStatus, valueToUpdate);
                }
                if (i >= elementsCount)
                    status = status.Next();
            }
        }

        protected void ExecuteForeignKey(DmlExecuteStatus status, IEnumerable<Tuple<ColumnRule, Object>> valueToUpdate)
        {
            // The UPDATE covers only the reference columns; its parameters are those columns named
            // with the status prefix, followed by the row's own key values.
            string update = DmlGenerator.Update(valueToUpdate.Select(p => p.Item1), status.TableToOperate, status.Prefix);

            var valuePair = new List<Tuple<string, ColumnRule, object>>();
            valuePair.AddRange(valueToUpdate.Select(v => Tuple.Create(Utils.MergeNames(status.Prefix, v.Item1.Name), v.Item1, v.Item2)));
            valuePair.AddRange(status.KeyValues.Select(v => Tuple.Create(v.Item1.Name, v.Item1, v.Item2)));
            // The update is deferred as an action on the status instead of being run here.
            status.AppendAction(() => status.ExecuteFunction(update, valuePair, status.TableToOperate, false, false));
        }

        public void Ddl(DdlBuildStatus status)
        {
            if (Table != null)
            {
                var refCols = RefColumns.ToArray();
                // Checked before any DDL is emitted, so the foreign key is added only when the
                // reference columns were not already there.
                var isInserted = status.InsertedRefColumns(ReferencedTable, refCols);
                var notPresent = !status.ContainsTable(ReferencedTable);
                var subStatus = status.NewTable(ReferencedTable, refCols);
                // A referenced table not yet in the build gets its full DDL; an existing one only
                // receives DDL for the reference columns.
                if (notPresent)
                    ReferencedTable.Ddl(subStatus);
                else
                {
                    foreach (var column in refCols)
                        ReferencedTable[column].Ddl(subStatus);
                }

                if (!DiscriminationContraint && !isInserted)
                    status.Append(DdlGenerator.CreateForeignKey(this, status.TableToOperate));
            }
            else if (!status.ContainsTable(ReferencedTable))
            {
                status.AddToGeneratedObject(ReferencedTable.Name);
                ReferencedTable.Ddl(status);
            }
        }

        public string GenerateDdl()
        {
            // Only a root rule, with no owning table, may start generation.
            if (Table != null)
                throw new InvalidOperationException("IBuildable must be built from the root");
            var status = new DdlBuildStatus(ReferencedTable);
            Ddl(status);
            return status.ToString();
        }

        public ICollection<Exception> ExecuteDml(IXmlMap document, Utils.ExecuteFunctionType executeFunction, Utils.WarningFunction warning = null, Utils.CheckExistingColumnFunction checkExisting = null, IDictionary<string, object> referenceValues = null)
        {
            if (Table != null)
                throw new InvalidOperationException("IBuildable must be built from the root");
            // The status starts with no table to operate on; Execute switches it to TableToMerge
            // and ReferencedTable through NewTable, and ExecuteAll is called once every action is
            // queued.
            var status = new DmlExecuteStatus(null, document.Document, executeFunction, warning, checkExisting, document.PutFurtherRefValues(referenceValues));
            Execute(status);
            status.ExecuteAll();
            return status.ErrorList;
        }
    }
}
