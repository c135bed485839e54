/*
 * Holds the outcome of running a document: a success flag, the errors gathered and the reference
 * values, which the indexer reads and writes by column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XmlMapper.Dao
{
    public class ExecutionResult
    {
        /// <summary>
        /// Tells if the execution is a success.
        /// </summary>
        public bool Success
        {
            get;
            set;
        } = true;
        /// <summary>
        /// Tells if there's any problem during the execution.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                // ErrorList must be set before this is read, because Any throws on a null
                // collection. Setting Success to false makes this true even with no errors.
                return ErrorList.Any() || !Success;
            }
        }
        /// <summary>
        /// The liste of error during the execution.
        /// </summary>
        public ICollection<Exception> ErrorList
        {
            get;
            set;
        }
        /// <summary>
        /// The list of reference values.
        /// </summary>
        public IDictionary<string, Object> ReferenceValues
        {
            get;
            set;
        }
        /// <summary>
        /// Gets a reference value by its name.
        /// </summary>
        /// <param name="index">The name of the column.</param>
        /// <returns>The reference value if exists, null otherwise.</returns>
        public Object this[string index]
        {
            get
            {
                // ReferenceValues must be set first. An unknown name gives null, the same as a
                // name stored with null.
                if (ReferenceValues.ContainsKey(index))
                    return ReferenceValues[index];
                return null;
            }
            set
            {
                // Adds the name or replaces its value.
                ReferenceValues[index] = value;
            }
        }
        
    }
}
