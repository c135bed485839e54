using System;
using System.Collections.Generic;
using XmlMapper.Dto;
using static XmlMapper.Utils;

namespace XmlMapper.Model
{
    /// <summary>
    /// The table used to construct the DDL and the DML to execute on the corresponding SQL database.
    /// </summary>
    public interface IBuildable
    {
        /// <summary>
        /// Returns the list of DDL to generate to insert the data related to the table.
        /// </summary>
        /// <returns>The string of DDL.</returns>
        string GenerateDdl();

        /// <summary>
        /// Returns the list of DML to execute to set the data related to the table.
        /// </summary>
        /// <param name="document">The targeted document.</param>
        /// <param name="executeFunction">The executing function</param>
        /// <param name="warningFunction">Function to use when a warning is needed.</param>
        /// <param name="checkExisting">The function to use to check if columns exists in a given table.</param>
        /// <param name="referenceValues">The values to refer in the reference columns.</param>
        /// <returns>The errors that occurred during the execution (if any).</returns>
        ICollection<Exception> ExecuteDml(
            IXmlMap document,
            ExecuteFunctionType executeFunction,
            WarningFunction warningFunction = null,
            CheckExistingColumnFunction checkExisting = null,
            IDictionary<string, Object> referenceValues = null);
    }
}
