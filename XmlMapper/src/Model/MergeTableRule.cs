/*
 * Embeds another table's columns into the owning table under a name prefix, optionally repeated a
 * fixed number of times. Clone and CloneWithXpath rebuild the rule on a target table through
 * Table.Merge, sharing a visited set so cyclic table graphs are copied only once. Ddl emits the
 * referenced table's columns through a merged DDL status once per copy. Execute runs the
 * referenced table against the matching XML elements by 1-based position and returns its values to
 * the caller. It adds a MergeMultiplicity warning when the input holds more elements than the rule
 * maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlMapper.Dto;
namespace XmlMapper.Model
{
    [Serializable]
    public class MergeTableRule : AbstractWarningRule<MergeTableRule>
    {
        public Table ReferencedTable { get; protected set; }
        public string Prefix { get; private set; }

        /// <summary>
        /// Column names left out of every merged copy; Exclude replaces the whole set rather than
        /// adding to it, and clones receive a reference to the same set instance.
        /// </summary>
        protected ISet<string> ExcludeColumns
        {
            get;
            set;
        }

        public MergeTableRule(Table table, Table referencedTable, string prefix, int multiplicity)
        {
            Table = table;
            ReferencedTable = referencedTable;
            Prefix = prefix;
            Multiplicity = multiplicity;
        }

        public override MergeTableRule Clone(Table table, string name = null, ISet<IRule<Object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            // Already visited in this clone pass: returning this stops recursion through cyclic
            // table references.
            if (toExclude.Contains(this))
                return this;
            toExclude.Add(this);
            // The new rule is created on the target table by Merge, with name overriding the
            // prefix when given; unlike CloneWithXpath, Xpath is not carried over here.
            var result = table.Merge(ReferencedTable.Clone(null, null, toExclude), name ?? Prefix, Multiplicity);
            result.ExcludeColumns = ExcludeColumns;
            result.MergedRule = MergedRule;
            return result;
        }

        public override MergeTableRule CloneWithXpath(Table table, string name = null, string xpath = null, ISet<IRule<Object>> toExclude = null)
        {
            toExclude = Utils.BuildSet(toExclude);
            if (toExclude.Contains(this))
                return this;
            toExclude.Add(this);
            var result = table.Merge(ReferencedTable.CloneWithXpath(null, null, null, toExclude), name ?? Prefix, Multiplicity);
            result.ExcludeColumns = ExcludeColumns;
            result.SetXpath(Utils.MergeSimple(xpath, Xpath));
            result.MergedRule = MergedRule;
            return result;
        }

        public override MergeTableRule SetXpath(string xpath = null)
        {
            // A null path falls back to the prefix, e.g. prefix "ADDR" gives "/ADDR"; with both
            // null, Xpath stays null.
            if (xpath == null && Prefix != null)
                Xpath = "/" + Prefix;
            else
                Xpath = xpath;

            return this;
        }

        public MergeTableRule Exclude(params string[] excludes)
        {
            var exclude = new HashSet<string>();
            foreach (var e in excludes)
                exclude.Add(e);

            ExcludeColumns = exclude;
            return this;
        }

        public override void Ddl(DdlBuildStatus status)
        {
            // The referenced table is skipped when its prefixed name already forms a cycle in the
            // current build or when the prefix is excluded.
            var notCycle = !status.ContainsObjectInCycle(Utils.MergeNames(Prefix, ReferencedTable.Name));
            if (!status.ToExclude(Prefix) && notCycle)
            {
                status.AddToGeneratedObject(ReferencedTable.Name);
                if (IsNotMultiple)
                    ReferencedTable.Ddl(status.MergeTable(ReferencedTable, Prefix, Prefix, ExcludeColumns));
                else
                {
                    // Each copy gets a numbered prefix: Prefix "ADDR" with Multiplicity 3 yields
                    // ADDR1, ADDR2 and ADDR3, each passing the base prefix as the second argument.
                    for (var i = 1; i <= Multiplicity; ++i)
                    {
                        ReferencedTable.Ddl(status.MergeTable(ReferencedTable, $"{Prefix}{i}", Prefix, ExcludeColumns));
                    }
                }
            }
        }

        public override List<Tuple<string, ColumnRule, object>> Execute(DmlExecuteStatus status)
        {
            var result = new List<Tuple<string, ColumnRule, object>>();
            if (!status.ToExclude(Prefix))
            {
                // count how many elements are present in input xml structure overflow
                var elementsCount = status.ExecuteXpathDocument($"{Xpath ?? ""}").Count();
                if (elementsCount > 0)
                {
                    // Overflow tables are looked up under "#<prefix.table>_OVERFLOW"; finding any
                    // also triggers the warning below, even when every element fits.
                    var overflowTableCount = status.CountTables("#{0}_OVERFLOW".FormatWith(Utils.Merge(".", Prefix, ReferencedTable.Name)));
                    if (IsNotMultiple)
                    {
                        result.AddRange(ReferencedTable.Execute(status.MergeTable(Prefix, Xpath + "[1]", ExcludeColumns)));
                        // Probing position 2 tells whether the single mapped slot left further
                        // elements unmapped.
                        elementsCount = status.ExecuteXpathDocument($"{Xpath ?? ""}[2]").Count();
                    }
                    else
                    {
                        int i;
                        for (i = 1; i <= Multiplicity; ++i)
                        {
                            result.AddRange(ReferencedTable.Execute(status.MergeTable($"{Prefix}{i}", Xpath + $"[{i}]", ExcludeColumns)));
                        }

                        // After the loop i equals Multiplicity + 1, so this probes the first
                        // element past the mapped ones: Multiplicity 2 with three matching
                        // elements finds Xpath[3] and warns.
                        elementsCount = status.ExecuteXpathDocument($"{Xpath ?? ""}[{i}]").Count();
                    }
                    if (elementsCount > 0 || overflowTableCount > 0)
                        result.AddRange(SetValueDuringWarning(status, WarningType.MergeMultiplicity, Prefix));
                }
            }
            return result;
        }
        public override string ToString()
        {
            return $"{Prefix}({this.Table.Name}, {ReferencedTable.Name})";
        }
    }
}
