/*
 * Builds a tree of values to insert. Each node holds named value lists and, for each name, a list
 * of child nodes, one per repetition of a nested table or section. DmlExecuteStatus reaches
 * children through GenerateNode with its current position, which reuses the child at that index or
 * appends a new one. Setting a non-null value marks the node and every ancestor as Inserted, and
 * CountTables uses that flag to count the children that received values. Merge copies another
 * node's entries into this one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace XmlMapper.Dto
{
    /// <summary>
    /// Manages a list of values to set.
    /// </summary>
    internal class SetValueNode
    {
        /// <summary>
        /// The list of value to set with their name.
        /// </summary>
        private readonly IDictionary<string, IEnumerable<object>> ValueToInsert = new Dictionary<string, IEnumerable<object>>(10);

        /// <summary>
        /// The table to filled in the multiple time relations.
        /// </summary>
        private readonly IDictionary<string, List<SetValueNode>> TableToFill = new Dictionary<string, List<SetValueNode>>(10);

        /// <summary>
        /// Gel or set the value to insert with the given name.
        /// </summary>
        /// <param name="name">The name of the field.</param>
        /// <returns>The list of values associated to the given name.</returns>
        public IEnumerable<object> this[string name]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown name, so callers check Contains
                // first.
                return ValueToInsert[name];
            }
            set
            {
                ValueToInsert[name] = value;
                // Only a list with at least one non-null value marks the node as Inserted.
                if (value != null && value.Any(v => v != null))
                    Inserted = true;
            }
        }
        
        /// <summary>
        /// Tells if there's value with the given name.
        /// </summary>
        /// <param name="name">The name of the field.</param>
        /// <returns><code>true</code> if the list of values to insert contains the given name, else <code>false</code>.</returns>
        public bool Contains(string name)
        {
            return ValueToInsert.ContainsKey(name);
        }

        /// <summary>
        /// The parent of the node.
        /// </summary>
        SetValueNode Parent = null;

        /// <summary>
        /// Tells if one of the values is not null.
        /// </summary>
        private bool _inserted = false;
        public bool Inserted
        {
            get
            {
                return _inserted;
            }
            protected set
            {
                // The flag only ever moves from false to true. Setting false, or setting true
                // again, does nothing, which also ends the walk up the parents once an ancestor is
                // already marked.
                if(!_inserted && value)
                {
                    _inserted = true;
                    // A root node has no parent. Children get their parent in CreateValue.
                    if (Parent != null)
                        Parent.Inserted = true;
                }
            }
        }

        /// <summary>
        /// Generates a node of the value to insert list and fill the current value node with the given name.
        /// </summary>
        /// <param name="name">The name of the node.</param>
        /// <param name="position">the index where to get the value.</param>
        /// <returns>The resulting node.</returns>
        public SetValueNode GenerateNode(string name, int position)
        {
            // Replacing null by "" for tableToFill
            name = name ?? "";

            SetValueNode resultNode = null;
            if (TableToFill.ContainsKey(name))
            {
                var listNodes = TableToFill[name];
                // Only a position inside the current list reuses a node. With three children under
                // name, position 2 returns the third. Position 3, 7 or -1 falls through, and a new
                // child is appended at index 3.
                if (listNodes != null && position >= 0 && position < listNodes.Count)
                {
                    resultNode = listNodes[position];

                }
            }

            if (resultNode == null)
                resultNode = CreateValue(name);

            return resultNode;
        }

        /// <summary>
        /// Creates and add a new value node to this node.
        /// </summary>
        /// <param name="name">The name of the node.</param>
        /// <returns>The newly created node.</returns>
        private SetValueNode CreateValue(string name)
        {
            List<SetValueNode> list = null;
            if (TableToFill.ContainsKey(name))
            {
                list = TableToFill[name];
            }
            // The list is created on first use of a name. The new node always goes at the end,
            // whatever position the caller asked for.
            if (list == null)
            {
                list = new List<SetValueNode>();
                TableToFill[name] = list;
            }

            var resultNode = new SetValueNode();
            list.Add(resultNode);

            // The parent link lets Inserted propagate upward from this child.
            resultNode.Parent = this;

            return resultNode;
        }

        /// <summary>
        /// Count the number of tables in the list of values to insert that have the given name and at least one column not null.
        /// </summary>
        /// <param name="name">The name of the tables.</param>
        /// <returns>The number of tables having at least one non-null column.</returns>
        public int CountTables(string name)
        {
            // A null name throws here, because Dictionary rejects null keys. GenerateNode, by
            // contrast, maps null to the empty string.
            if(TableToFill.ContainsKey(name))
            {
                var listNodes = TableToFill[name];
                // Children with no value set anywhere below them are not counted, so the result
                // can be lower than the length of the list.
                return listNodes.Where(n => n.Inserted).Count();
            }
            return 0;
        }

        /// <summary>
        /// Puts all the values of the given node in this one. 
        /// </summary>
        /// <param name="node">The node to merge with.</param>
        public void Merge(SetValueNode node)
        {
            // Entries from node overwrite entries with the same name. The value sequences are
            // shared, not cloned.
            foreach (var keyValue in node.ValueToInsert.ToList())
            {
                this.ValueToInsert[keyValue.Key] = keyValue.Value;
            }

            foreach (var keyValue in node.TableToFill.ToList())
            {
                // Each child list replaces the whole list under the same name rather than being
                // appended to it. The copied children keep Parent links pointing to node.
                this.TableToFill[keyValue.Key] = keyValue.Value;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SetValueNode{");
            // Prints the values and then the child nodes, recursing through each child's ToString.
            // A node with a = [1, null] and no children gives SetValueNode{a: [1, null, ]}.
            foreach (var valueKey in ValueToInsert)
            {
                sb.Append(String.Format("{0}: [", valueKey.Key));
                foreach (var valueValue in valueKey.Value)
                {
                    sb.Append(String.Format("{0}, ", valueValue?.ToString() ?? "null"));
                }
                sb.Append("]");
            }
            foreach (var tableKey in TableToFill)
            {
                sb.Append(String.Format("{0}: [", tableKey.Key));
                foreach (var tableValue in tableKey.Value)
                {
                    sb.Append(String.Format("{0}, ", tableValue?.ToString() ?? "null"));
                }
                sb.Append("], ");
            }
            sb.Append("}");
            return sb.ToString();
        }
    }
}
