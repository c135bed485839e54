/*
 * Contract for the data-access side, which runs documents against the database and records
 * failures. A document can run on its own or together with a rule table; the second form returns
 * an ExecutionResult. LogErrorToDatabase takes the exception, the path of the source file and an
 * optional file id. Implementations are disposable, so callers release them with Dispose after
 * use.
 */
using System;
using XmlMapper.Dto;
using XmlMapper.Model;

namespace XmlMapper.Dao
{
    public interface IDao : IDisposable
    {
        /// <summary>
        /// Executes the given document.
        /// </summary>
        /// <param name="document">The document to execute.</param>
        void Execute(IXmlMap document);
        /// <summary>
        /// Executes the given document with the given rule table.
        /// </summary>
        /// <param name="table">The table to execute.</param>
        /// <param name="document">The document to execute.</param>
        /// <returns>The result of the execution.</returns>
        ExecutionResult Execute(IBuildable table, IXmlMap document);





        /// <summary>
        /// Logs an exception to a log file.
        /// </summary>
        /// <param name="e">The exception to log.</param>
        /// <param name="pathFile">The path of the file that generated the error.</param>
        /// <param name="idFile">The id of the file.</param>
        void LogErrorToDatabase(Exception e, String pathFile, object idFile = null);
    }
}
