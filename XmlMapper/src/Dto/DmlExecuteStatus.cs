/*
 * Carries the state of one pass that fills database rows from an XML document by rules: the
 * current table, the name and xpath prefixes, key values, excluded columns, and a node of the
 * value tree that collects values to insert. The public constructor starts a pass. The creation
 * methods then derive new statuses for nested tables, merged tables, subsections and repeated
 * nodes. Each derived status shares the document, the functions, the deferred action list, the
 * error list and the reference dictionary with the status it came from. Values written through any
 * status land in SetValueNode trees that derived statuses share, so writes made deep in the walk
 * stay reachable from the root. Deferred actions queued along the way run once, in list order,
 * when ExecuteAll is called at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using XmlMapper.Model;
using System.Xml.Linq;
using System.Xml.XPath;
using static XmlMapper.Utils;

namespace XmlMapper.Dto
{
    /// <summary>
    /// Manages the status of the DML execution.
    /// </summary>
    public class DmlExecuteStatus
    {
        /// <summary>
        /// Shared read-only empty results that the two xpath methods return when the merged xpath
        /// is blank, so callers never receive null.
        /// </summary>
        private static readonly IEnumerable<string> EmptyStringList = new List<string>().AsReadOnly();
        private static readonly IEnumerable<XElement> EmptyElementList = new List<XElement>().AsReadOnly();


        /// <summary>
        /// The name prefix of subsequent values.
        /// </summary>
        public readonly string Prefix;

        /// <summary>
        /// The prefix of the xpath for every subsequent rule.
        /// </summary>
        public readonly string XpathPrefix;

        /// <summary>
        /// The table of the document to explore (or <code>null</code> if none).
        /// </summary>
        public readonly Table TableToOperate;

        /// <summary>
        /// The document to explore.
        /// </summary>
        public readonly XDocument Document;

        /// <summary>
        /// The function to execute.
        /// </summary>
        public readonly ExecuteFunctionType ExecuteFunction;

        /// <summary>
        /// Shared empty key list used when no keys are given; it keeps KeyValues non-null after
        /// construction, which makes Insert true.
        /// </summary>
        private static readonly IEnumerable<Tuple<ColumnRule, object>> KeyValuesEmpty = new List<Tuple<ColumnRule, object>>().AsReadOnly();


        /// <summary>
        /// The values of the keys, to implement a INSERT--ON DUPLICATE KEY UPDATE statement.
        /// </summary>
        public readonly IEnumerable<Tuple<ColumnRule, object>> KeyValues;

        /// <summary>
        /// True when there are no key tuples, so the row is a plain insert. With at least one tuple
        /// it is false and the keys drive an insert-or-update. The null check also counts a missing
        /// list as no keys.
        /// </summary>
        public bool Insert
        {
            get
            {
                return !(KeyValues?.Any() == true);
            }
        }

        /// <summary>
        /// A list of names of columns that must not be added.
        /// </summary>
        private readonly ISet<string> ExcludeColumns;

        /// <summary>
        /// The default set of columns to exclude.
        /// </summary>
        private static ISet<string> EmptyStringSet
        {
            get
            {
                // Returns a new set on every read, so each status built without exclusions owns
                // its own empty set instead of sharing one instance.
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// The list of values to insert.
        /// </summary>
        private readonly SetValueNode ValueToInsertNode;

        /// <summary>
        /// The warning function.
        /// </summary>
        public readonly WarningFunction WarningFunction;

        /// <summary>
        /// A double-end queue for the tasks to execute at the end of the document execution.
        /// </summary>
        private readonly LinkedList<Action> ActionList;

        /// <summary>
        /// The list of the values on which the reference columns will refer.
        /// </summary>
        private readonly IDictionary<string, object> ReferenceValues;

        /// <summary>
        /// The list of exceptions during the execution (if there's any).
        /// </summary>
        private readonly List<Exception> ErrorListMutable;
        public ICollection<Exception> ErrorList
        {
            get
            {
                // A read-only wrapper over the live list, so it shows errors added later by any
                // status sharing that list, while callers cannot add to it.
                return ErrorListMutable.AsReadOnly();
            }
        }


        /// <summary>
        /// The position in the node where there is the list of nodes that generated this execution.
        /// </summary>
        private int Position = 0;


        /// <summary>
        /// The function that will be used to check is the columns already exists in a given table.
        /// </summary>
        private readonly CheckExistingColumnFunction CheckExisting;



        /// <summary>
        /// Returns the value of the elements at the given xpath.
        /// </summary>
        /// <param name="suffix">The suffix of the xpath.</param>
        /// <returns>The values of the elements or an empty collection if there's nothing.</returns>
        public IEnumerable<string> ExecuteXpath(string suffix = null)
        {
            // The status prefix and the rule suffix are merged here. When the result is null or
            // whitespace there is nothing to query, and the shared empty list is returned.
            var xpath = Utils.MergeSimple(XpathPrefix, suffix);
            if (String.IsNullOrWhiteSpace(xpath))
                return EmptyStringList;

            // The query is lazy, so the XPath runs again each time the result is enumerated. Each
            // item is XElement.Value, the concatenated text of the element and all its
            // descendants.
            return from el in Document.XPathSelectElements(xpath)
                   select el.Value;
        }

        /// <summary>
        /// Returns the elements at the given xpath.
        /// </summary>
        /// <param name="suffix">The suffix of the xpath.</param>
        /// <returns>The elements or an empty collection if there's nothing.</returns>
        public IEnumerable<XElement> ExecuteXpathDocument(string suffix = null)
        {
            var xpath = Utils.MergeSimple(XpathPrefix, suffix);
            if (String.IsNullOrWhiteSpace(xpath))
                return EmptyElementList;

            // Same merge and blank check as ExecuteXpath, but it yields the matching elements
            // themselves, so callers can read attributes or children.
            return Document.XPathSelectElements(xpath);
        }



        /// <summary>
        /// Create a new status with the given table, document and named functions.
        /// </summary>
        /// <param name="table">The table to fill. (Can be <code>null</code> if the tables are hard-coded in rules.)</param>
        /// <param name="document">The document to explore. (Can be <code>null</code> if the tables are hard-coded in rules.)</param>
        /// <param name="executeFunction">The name of the function to execute. (Can be <code>null</code> if the function are hard-coded in rules.)</param>
        /// <param name="warningFunction">The warning function to execute if there's the need of throwing a warning error. (Can be <code>null</code> to use the default one.)</param>
        /// <param name="checkExisting">The function that will be used to check is the columns already exists in a given table. (Can be <code>null</code> to use the default one.)</param>
        /// <param name="referenceValues">The list of values that references columns will refer to.</param>
        public DmlExecuteStatus(
                Table table,
                XDocument document,
                ExecuteFunctionType executeFunction,
                WarningFunction warningFunction,
                CheckExistingColumnFunction checkExisting,
                IDictionary<string, object> referenceValues)
            : this(
                  prefix: null,
                  xpathPrefix: table?.Xpath,
                  tableToOperate: table,
                  document: document,
                  executeFunction: executeFunction,
                  warningFunction: warningFunction,
                  checkExisting: checkExisting,
                  actionList: null,
                  errorList: null,
                  referenceValues: referenceValues,
                  keyValues: null,
                  excludeColumns: null,
                  valueToInsert: null,
                  newReference: true)
        { }


        /// <summary>
        /// Create an empty status with the given prefixes, table, document and named functions.
        /// </summary>
        /// <param name="prefix">The prefix of the name for the values to insert. (Can be <code>null</code> for no prefix.)</param>
        /// <param name="xpathPrefix">The prefix of the xpath for every subsequent rule. (Can be <code>null</code> for no prefix.)</param>
        /// <param name="tableToOperate">The table to operate. (Can be <code>null</code> for no table)</param>
        /// <param name="document">The document to explore. (Can be <code>null</code> for no xpath exploration.)</param>
        /// <param name="executeFunction">The name of the function to execute. (Can be <code>null</code> for no function.)</param>
        /// <param name="warningFunction">The warning function to execute if there's the need of throwing a warning error. (Can be <code>null</code> to use the default one.)</param>
        /// <param name="checkExisting">The function that will be used to check is the columns already exists in a given table. (Can be <code>null</code> to use the default one.)</param>
        /// <param name="actionList">The stack of action to execute at the end of the document execution. (Can be <code>null</code> to start from an empty list.)</param>
        /// <param name="errorList">The list of all exceptions in the execution the document. (Can be <code>null</code> to start from an empty list.)</param>
        /// <param name="referenceValues">The value on which the reference columns will refer.</param>
        /// <param name="keyValues">The collection of key values (already associated with their columns).</param>
        /// <param name="excludeColumns">A list of columns to exclude.</param>
        /// <param name="valueToInsert">The list of values to insert.</param>
        /// <param name="newReference">Tells if the status need to have a new list of reference values (<code>true</code>) or if it can be shared with other already existing statuses (<code>false</code>).</param>
        private DmlExecuteStatus(
                string prefix,
                string xpathPrefix,
                Table tableToOperate,
                XDocument document,
                ExecuteFunctionType executeFunction,
                WarningFunction warningFunction,
                CheckExistingColumnFunction checkExisting,
                LinkedList<Action> actionList,
                List<Exception> errorList,
                IDictionary<string, object> referenceValues,
                IEnumerable<Tuple<ColumnRule, object>> keyValues = null,
                ISet<String> excludeColumns = null,
                SetValueNode valueToInsert = null,
                bool newReference = false)
        {
            Prefix = prefix;
            XpathPrefix = xpathPrefix;
            TableToOperate = tableToOperate;
            Document = document;
            ExecuteFunction = executeFunction;
            // Null functions are replaced with the Utils defaults, so WarningFunction and
            // CheckExisting can always be invoked without a null check.
            WarningFunction = warningFunction ?? Utils.NopWarningFunction;
            CheckExisting = checkExisting ?? Utils.NopCheckExistingColumnFunction;
            // A null list starts a fresh one. Derived statuses pass their parent's list, so every
            // status of a pass queues into the same list that ExecuteAll drains.
            ActionList = actionList ?? new LinkedList<Action>();
            // A null dictionary becomes an empty one with capacity 1.
            var referenceValue = referenceValues ?? new Dictionary<string, object>(1);
            // Only the public constructor passes newReference true. It gives the pass its own copy
            // of the caller's dictionary, so later changes to either dictionary are not seen by
            // the other. Derived statuses pass false and share the same instance.
            ReferenceValues = newReference ? new Dictionary<string, object>(referenceValue) : referenceValue;
            // Shared with every derived status, so failures from any depth of the walk collect in
            // one list.
            ErrorListMutable = errorList ?? new List<Exception>();
            KeyValues = keyValues ?? KeyValuesEmpty;
            ExcludeColumns = excludeColumns ?? EmptyStringSet;
            // A null node starts a new root value tree. The creation methods instead pass a node
            // of the parent's tree, which keeps all values of the pass in one tree.
            ValueToInsertNode = valueToInsert ?? new SetValueNode();
        }

        /// <summary>
        /// Tells if the status tells to exclude the given value.
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <returns>True if the column must be excluded.</returns>
        public bool ToExclude(string name)
        {
            // With the set created here this is an exact, case-sensitive match under the default
            // string comparer. A set passed in by the caller keeps whatever comparer it was built
            // with.
            return ExcludeColumns.Contains(name);
        }

        /// <summary>
        /// Gets the list of values to insert with the given name.
        /// </summary>
        /// <param name="name">The name to search.</param>
        /// <returns>The values to search, if there's any.</returns>
        public IEnumerable<object> GetValueToInsert(string name)
        {
            // Contains is checked first because the node indexer throws for an unknown name. A
            // missing name gives an empty array, never null.
            if (ValueToInsertNode.Contains(name))
                return ValueToInsertNode[name];
            else
                return new object[0];
        }

        /// <summary>
        /// Count the number of tables in the list of values to insert that have the given name and at least one column not null.
        /// </summary>
        /// <param name="name">The name of the tables.</param>
        /// <returns>The number of tables having at least one non-null column.</returns>
        public int CountTables(string name)
        {
            // Counts the child nodes stored under name in the current node that are marked
            // Inserted, meaning a non-null value was set in them or in any node below them.
            return ValueToInsertNode.CountTables(name);
        }


        //******************* Creation family *******************


        /// <summary>
        /// Creates a copy of the current status with the given key values.
        /// 
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <param name="keyValues">The collection of key values (already associated with their columns).</param>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus HasKeyValues(IEnumerable<Tuple<ColumnRule, object>> keyValues)
        {
            // Keeps the prefixes, table and shared lists, but starts a fresh value tree with no
            // exclusions and restarts Position at 0. keyValues is copied into a read-only list, so
            // later changes to the caller's sequence do not reach the status. A null argument
            // throws from ToList.
            return new DmlExecuteStatus(
                xpathPrefix: XpathPrefix,
                prefix: Prefix,
                tableToOperate: TableToOperate,
                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,

                errorList: ErrorListMutable,

                referenceValues: ReferenceValues,

                keyValues: keyValues.ToList().AsReadOnly(),

                excludeColumns: null,

                valueToInsert: null,

                newReference: false);
        }

        /// <summary>
        /// Creates a copy of the current status with a different prefix, xpath prefix and list of columns to exclude.
        /// 
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <param name="prefix">The prefix of the name for the values to insert. (Can be <code>null</code> for no prefix.)</param>
        /// <param name="xpathPrefix">The prefix of the xpath for every subsequent rule. (Can be <code>null</code> for no prefix.)</param>
        /// <param name="excludeColumns">The list of columns to exclude. (Can be <code>null</code> for no columns to exclude.)</param>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus MergeTable(string prefix = null, string xpathPrefix = null, ISet<String> excludeColumns = null)
        {
            // NB: The node will be shared between the status creations.
            var newValueNode = GenerateNode(prefix);
            // The child node comes from GenerateNode, keyed by the given prefix at the current
            // Position, so calling again at the same position reuses that node. The name prefix is
            // combined through MergeNames and the xpath prefix through MergeSimple.
            var newName = Utils.MergeNames(Prefix, prefix);
            var newXpathPrefix = Utils.MergeSimple(XpathPrefix, xpathPrefix);

            // Table and key values carry over. The exclusions are replaced by the given set, and a
            // null set becomes a new empty one. Position restarts at 0.
            return new DmlExecuteStatus(
                prefix: newName,
                xpathPrefix: newXpathPrefix,
                tableToOperate: TableToOperate,
                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,


                errorList: ErrorListMutable,

                referenceValues: ReferenceValues,

                keyValues: KeyValues,

                excludeColumns: excludeColumns,

                valueToInsert: newValueNode,

                newReference: false);
        }


        /// <summary>
        /// Creates a copy of the current status for a new specific table.
        /// 
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <param name="newTable">The table to operate.</param>
        /// <param name="xpathPrefix">The prefix of the xpath for every subsequent rule. (Can be <code>null</code> for no prefix.)</param>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus NewTable(Table newTable, string xpathPrefix = null)
        {
            // NB: The node will be shared between the status creations.
            var newValueNode = GenerateNode(newTable.Name);
            // The child node is keyed by the new table's name at the current Position. newTable
            // must not be null, because its Name is read before anything else.
            var newXpathPrefix = Utils.MergeSimple(XpathPrefix, xpathPrefix);

            // A new table resets the name prefix, the key values and the exclusions, so its rows
            // start as plain inserts. Only the xpath prefix carries over, merged with the given
            // one.
            return new DmlExecuteStatus(
                prefix: null,
                xpathPrefix: newXpathPrefix,
                tableToOperate: newTable,
                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,


                errorList: ErrorListMutable,

                referenceValues: ReferenceValues,

                keyValues: null,

                excludeColumns: null,

                valueToInsert: newValueNode,

                newReference: false);
        }

        /// <summary>
        /// Creates a copy of the current status with a given map of values to insert based on the current node.
        /// 
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <param name="values">The values to insert.</param>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus AddValuesToInsert(IDictionary<string, IEnumerable<object>> values)
        {
            // NB: The node will be shared between the status creations.
            // Writes into this status's own node, not into a copy, so the values are also visible
            // through every status sharing that node. A name already present is overwritten, and
            // each write with a non-null value marks the node and its ancestors as Inserted.
            foreach (var e in values)
            {
                ValueToInsertNode[e.Key] = e.Value;
            }

            // The copy shares everything, the value node included, but Position is not passed on
            // and restarts at 0.
            return new DmlExecuteStatus(
                prefix: Prefix,
                xpathPrefix: XpathPrefix,
                tableToOperate: TableToOperate,
                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,

                errorList: ErrorListMutable,

                keyValues: KeyValues,
                excludeColumns: ExcludeColumns,
                referenceValues: ReferenceValues,

                valueToInsert: ValueToInsertNode);
        }

        /// <summary>
        /// Adds the given values to the values to insert.
        /// 
        /// The other attributes are not affected.
        /// </summary>
        /// <param name="values">The values to insert.</param>
        public void SetValuesToInsert(IDictionary<string, IEnumerable<object>> values)
        {
            // Same writes as AddValuesToInsert, without building a new status. Enumerating a null
            // dictionary throws.
            foreach (var e in values)
            {
                ValueToInsertNode[e.Key] = e.Value;
            }
        }

        /// <summary>
        /// Merges the values to insert of the given status to the values of the current one.
        /// 
        /// The other attributes are not affected.
        /// </summary>
        /// <param name="oldStatus">The old status.</param>
        public void MergeValuesToInsert(DmlExecuteStatus oldStatus)
        {
            // Copies the other node's values and child-node lists into this node, and on equal
            // names the other status wins. Child lists are shared rather than copied. Inserted
            // flags are left unchanged because the dictionaries are written directly, not through
            // the indexer.
            ValueToInsertNode.Merge(oldStatus.ValueToInsertNode);
        }

        /// <summary>
        /// Adds the given values to the values to insert.
        /// 
        /// The other attributes are not affected.
        /// </summary>
        /// <param name="key">The key name of the value.</param>
        /// <param name="value">The value node.</param>
        public void SetValuesToInsert(string key, IEnumerable<object> value)
        {
            // Replaces any values already stored under key, and marks the node and its ancestors
            // as Inserted when one of the values is not null.
            ValueToInsertNode[key] = value;
        }

        /// <summary>
        /// Adds the given value (single or <code>null</code>) to the values to insert at the current node.
        /// 
        /// The other attributes are not affected.
        /// </summary>
        /// <param name="key">The key name of the value.</param>
        /// <param name="value">The value.</param>
        public void SetValueToInsert(string key, object value = null)
        {
            // Wraps the single value, null included, in a one-element array, so GetValueToInsert
            // later yields exactly one item. The node counts as Inserted only when value is not null.
            ValueToInsertNode[key] = new object[] { value };
        }

        /// <summary>
        /// Creates a copy of the current status with a different xpath prefix.
        /// 
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <param name="xpathPrefix">The prefix of the xpath for every subsequent rule. (Can be <code>null</code> for no prefix.)</param>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus AppendXpathPrefix(string xpathPrefix = null)
        {
            // Only the xpath prefix changes. The value node is the same object, so values written
            // through either status are seen by both. Position restarts at 0 in the copy.
            var newXpathPrefix = Utils.MergeSimple(XpathPrefix, xpathPrefix);

            return new DmlExecuteStatus(
                prefix: Prefix,

                xpathPrefix: newXpathPrefix,

                tableToOperate: TableToOperate,

                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,

                errorList: ErrorListMutable,

                referenceValues: ReferenceValues,

                keyValues: KeyValues,
                excludeColumns: ExcludeColumns,
                valueToInsert: ValueToInsertNode);
        }

        /// <summary>
        /// Creates a copy of the current status for a value with the given key.
        /// 
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <param name="key">The of the child node.</param>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus Subsection(string key)
        {
            // The child node is keyed by key at the current Position. With Position 1 and two
            // nodes already under key, the node at index 1 is reused. With only one node, a new
            // node is appended at index 1.
            var subSection = GenerateNode(key);


            // Prefixes, keys and exclusions stay the same. Only the value node changes to the
            // child, and Position restarts at 0.
            return new DmlExecuteStatus(
                prefix: Prefix,

                xpathPrefix: XpathPrefix,

                tableToOperate: TableToOperate,

                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,

                errorList: ErrorListMutable,

                referenceValues: ReferenceValues,

                keyValues: KeyValues,
                excludeColumns: ExcludeColumns,
                valueToInsert: subSection);
        }

        /// <summary>
        /// Creates a copy of the current status for the next value on the list of operations.
        /// 
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus Next()
        {
            // Same settings and same value node, one position further on. The next GenerateNode
            // call for an existing name therefore picks the following repeated child node, or
            // appends one when the list is shorter.
            return new DmlExecuteStatus(
                prefix: Prefix,

                xpathPrefix: XpathPrefix,

                tableToOperate: TableToOperate,

                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,

                errorList: ErrorListMutable,

                referenceValues: ReferenceValues,

                keyValues: KeyValues,
                excludeColumns: ExcludeColumns,
                valueToInsert: ValueToInsertNode)
            { Position = this.Position + 1 };
        }

        /// <summary>
        /// Creates a copy of the current status for the start of operations in the parent node.
        /// 
        /// NB: Beware when you use this method. If the current node was created explicitly for the use of the columns in it (with the method <code>Use</code>),
        ///             you may need to use this method to get back in the original context before using other columns for another rule.
        ///             
        /// The other attributes are shared with the current status.
        /// </summary>
        /// <returns>The resulting set of values</returns>
        public DmlExecuteStatus BeforeStart()
        {
            // With Position -1, any GenerateNode call made directly on this status appends a new
            // child node, because negative positions are never used as an index.
            return new DmlExecuteStatus(
                prefix: Prefix,

                xpathPrefix: XpathPrefix,

                tableToOperate: TableToOperate,

                document: Document,

                executeFunction: ExecuteFunction,

                warningFunction: WarningFunction,

                actionList: ActionList,

                checkExisting: CheckExisting,

                errorList: ErrorListMutable,

                referenceValues: ReferenceValues,

                keyValues: KeyValues,
                excludeColumns: ExcludeColumns,
                valueToInsert: ValueToInsertNode)
            { Position = -1 }; // Starts to 0 in .NEXT()
        }


        /// <summary>
        /// Generates a node of the value to insert list and fill the current value node with the given name.
        /// </summary>
        /// <param name="name">The name of the node.</param>
        /// <returns>The resulting node.</returns>
        private SetValueNode GenerateNode(string name)
        {
            // Passes the current Position to the node. The returned child becomes the value node
            // of the derived status, so each repetition at a distinct position writes into its own
            // child.
            return ValueToInsertNode.GenerateNode(name, Position);
        }

        /// <summary>
        /// Adds a task to execute at the end of the execution of the document.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        public void AppendAction(Action action)
        {
            // Added at the end, so it runs after everything already queued by any status sharing
            // the list.
            ActionList.AddLast(action);
        }

        /// <summary>
        /// Prepends a task to execute at the end of the execution of the document.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        public void PrependAction(Action action)
        {
            // Added at the front, so it runs before every action already queued. Of several
            // prepended actions, the last one runs first.
            ActionList.AddFirst(action);
        }

        /// <summary>
        /// Executes the pending operation at the bottom of the document.
        /// </summary>
        public void ExecuteAll()
        {
            // Runs the shared actions in list order. The first exception is added to the error
            // list and ends the loop. The list is cleared either way, so actions after a failing
            // one never run, and a second call does nothing until new actions are queued.
            foreach (var action in ActionList)
            {
                try
                {
                    action();
                }
                catch(Exception e)
                {
                    ErrorListMutable.Add(e);
                    break;
                }
            }
            ActionList.Clear();
        }

        /// <summary>
        /// Returns the value to which the reference column need to refer to.
        /// </summary>
        /// <param name="name">The name of the reference column.</param>
        /// <returns>The reference value, if there's any.</returns>
        public object GetReferenceValue(string name = null)
        {
            object result = null;
            // A null name, an unknown name and a name stored with a null value all give null, so
            // callers cannot tell these cases apart.
            if (name != null && ReferenceValues.ContainsKey(name))
                result = ReferenceValues[name];
            return result;
        }

        /// <summary>
        /// Checks if the column already exists in the table.
        /// </summary>
        /// <param name="columnName">The name of the column.</param>
        /// <returns>True if the column already exists in the table.</returns>
        public bool CheckExistingColumn(string columnName)
        {
            // TableToOperate may be null when the status was built without a table; it is passed
            // to the check function as it is.
            return CheckExisting(TableToOperate, columnName);
        }
    }
}
