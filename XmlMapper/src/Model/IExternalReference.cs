/*
 * Marks a rule that points at another table. It exposes the table holding the reference, the table
 * referenced and the names of the referenced columns, which can be several.
 */
using System.Collections.Generic;

namespace XmlMapper.Model
{
    /// <summary>
    /// Indicates that the rule use an external reference.
    /// </summary>
    public interface IExternalReference
    {
        /// <summary>
        /// The table where the reference is.
        /// </summary>
        Table ExternalTable
        {
            get;
        }
        /// <summary>
        /// The table referenced.
        /// </summary>
        Table ReferencedTable
        {
            get;
        }
        /// <summary>
        /// The names of the columns on the referenced table.
        /// </summary>
        IEnumerable<string> RefColumns
        {
            get;
        }
    }
}
