/*
 * Carries the state of a recursive DDL build: the table being handled, an optional name prefix, a
 * StringBuilder collecting the output, and sets of names already generated. NewTable and
 * MergeTable create child states for nested tables. A child shares the global generated set, the
 * builder and the foreign-key set with its parent, but gets its own copy of the in-cycle set, so
 * names added there stay on the current branch. Depth grows by one with each child, and
 * ReachedMaxDepth becomes true at 15.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using XmlMapper.Model;
using XmlMapper.Model.SpecialColumn;

namespace XmlMapper.Dto
{
    public class DdlBuildStatus
    {
        /// <summary>
        /// Builds a new set on every access, so instances do not share one exclude set.
        /// </summary>
        private static ISet<string> EmptyStringSet => new HashSet<string>();
        private const int MaxDepth = 15;

        public readonly string Prefix;
        public readonly Table TableToOperate;
        private readonly ISet<string> GeneratedObject;
        /// <summary>
        /// Holds the names generated along the chain of states from the root to this one, which
        /// ContainsObjectInCycle uses to spot recursion into a table already on the path.
        /// </summary>
        private readonly ISet<string> GeneratedObjectInCycle;
        public readonly StringBuilder Builder;
        public readonly bool Generate;
        private readonly ISet<string> ExcludeColumns;
        private readonly int _depth;
        /// <summary>
        /// Built with CoupleEqualityComparer, so two entries match when their table name and column
        /// arrays are equal by content.
        /// </summary>
        private readonly ISet<Tuple<string, string[]>> ExistingForeignKey;

        /// <summary>
        /// Root state: no prefix, depth 0, Generate true, and a new foreign-key set.
        /// </summary>
        public DdlBuildStatus(Table tableToOperate) :
            this(null, tableToOperate, new HashSet<string>(), null, new StringBuilder(), null, 0)
        {
        }

        private DdlBuildStatus(string prefix, Table tableToOperate, 
            ISet<string> generatedTables, ISet<string> generatedTablesInCycle, StringBuilder builder
            , ISet<Tuple<string, string[]>> existingForeignKey,
            int depth, bool generate = true, ISet<string> excludeColumns = null)
        {
            this.Prefix = prefix;
            this.TableToOperate = tableToOperate;
            this.GeneratedObject = generatedTables;
            this.GeneratedObjectInCycle = generatedTablesInCycle ?? new HashSet<string>();
            this.Builder = builder;
            this.Generate = generate;
            this.ExcludeColumns = excludeColumns ?? EmptyStringSet;
            this.ExistingForeignKey = existingForeignKey
                ?? new HashSet<Tuple<string, string[]>>(CoupleEqualityComparer.Comparer);
            this._depth = depth;
        }

        public bool ToExclude(string name)
        {
            return this.ExcludeColumns.Contains(name);
        }

        public bool InsertedRefColumns(Table table, params string[] refColumns)
        {
            return this.ExistingForeignKey.Contains(Tuple.Create<string, string[]>(table.Name, refColumns));
        }

        public DdlBuildStatus NewTable(Table newTable, params string[] refColumns)
        {
            // The generated set gets the prefixed name, but the foreign-key set gets the bare
            // table name, which is the name InsertedRefColumns looks up.
            string tableName = Utils.MergeNames(this.Prefix, newTable.Name);
            this.GeneratedObject.Add(tableName);
            this.ExistingForeignKey.Add(Tuple.Create<string, string[]>(newTable.Name, refColumns));

            HashSet<string> generatedSetInCycle = new HashSet<string>();
            generatedSetInCycle.UnionWith(this.GeneratedObjectInCycle);
            generatedSetInCycle.Add(tableName);

            // The child works on newTable with no prefix and with Generate true.
            return new DdlBuildStatus(null, newTable, 
                this.GeneratedObject, generatedSetInCycle, this.Builder, this.ExistingForeignKey, this._depth + 1);
        }

        /// <summary>
        /// The child keeps this state's TableToOperate, its prefix is this prefix merged with
        /// newPrefix, and Generate is false; newTable only supplies the name recorded with
        /// standardPrefix.
        /// </summary>
        public DdlBuildStatus MergeTable(Table newTable, string newPrefix, string standardPrefix,
            ISet<string> excludeColumns = null)
        {
            string tableName = Utils.MergeNames(standardPrefix, newTable.Name);
            string mergedTableName = Utils.MergeNames(this.Prefix, newPrefix);
            this.GeneratedObject.Add(tableName);

            HashSet<string> generatedSetInCycle = new HashSet<string>();
            generatedSetInCycle.UnionWith(this.GeneratedObjectInCycle);
            generatedSetInCycle.Add(tableName);

            return new DdlBuildStatus(mergedTableName, TableToOperate,
                this.GeneratedObject, generatedSetInCycle, this.Builder, this.ExistingForeignKey, this._depth + 1, false, excludeColumns);
        }

        public void Append(string aString)
        {
            Builder.Append(aString);
        }

        public void AddToGeneratedObject(string name)
        {
            this.GeneratedObject.Add(name);
        }

        public bool ContainsTable(Table table)
        {
            return ContainsObject(table.Name);
        }

        public bool ContainsObject(string anObject)
        {
            return this.GeneratedObject.Contains(anObject);
        }

        public bool ContainsObjectInCycle(string anObject)
        {
            return this.GeneratedObjectInCycle.Contains(anObject);
        }

        /// <summary>
        /// For example, the root has depth 0 and the fifteenth nested state has depth 15, which
        /// returns true.
        /// </summary>
        public bool ReachedMaxDepth => this._depth >= MaxDepth;
        
        public override string ToString()
        {
            return this.Builder.ToString();
        }
    }
}
