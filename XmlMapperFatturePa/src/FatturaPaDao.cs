/*
 * Imports one parsed XML document per Execute call into the database. The document's root node
 * picks the mapping: FatturaElettronica or one of the exchange-system message roots. Each document
 * runs in its own transaction and draws a fresh ID_FILE from FPA_FILE_SEQ. That ID and the file
 * data are passed as reference values to the mapping's ExecuteDml, together with ExecuteFunction
 * for running statements and CheckExistingColumn for filtering columns. Errors are written to
 * FPA_ERRORI after the transaction ends, so they survive a rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using XmlMapper;
using XmlMapper.Dao;
using XmlMapper.Dto;
using XmlMapper.Model;

namespace XmlMapperFatturePa
{
    /// <summary>
    /// Imports invoices (FatturaElettronica) and the exchange system's messages into the Oracle
    /// database through the mappings of FatturaPaTable and MessaggioTable, one transaction per
    /// document, and writes failures to the error table FPA_ERRORI.
    /// </summary>
    public class FatturaPaDao : IDao
    {
        /// <summary>
        /// The root node is compared by exact, case-sensitive string equality.
        /// </summary>
        private const string FatturaRootNode = "FatturaElettronica";

        /// <summary>
        /// Root nodes of the exchange system's messages.
        /// </summary>
        private static readonly ISet<string> MessaggioRootNodes = new HashSet<string>
        {
            "RicevutaConsegna", "NotificaMancataConsegna", "NotificaScarto", "NotificaEsito",
            "NotificaEsitoCommittente", "ScartoEsitoCommittente", "NotificaDecorrenzaTermini",
            "AttestazioneTrasmissioneFattura", "RicevutaImpossibilitaRecapito", "MetadatiInvioFile"
        };

        private const string FileSequence = "FPA_FILE_SEQ";
        /// <summary>
        /// The binds are positional: :v0 to :v4 take idFile, path, time, exception type name and
        /// text, in that order.
        /// </summary>
        private const string InsertError =
            "INSERT INTO FPA_ERRORI(ID_FILE, PATH_FILE, DATA_ERRORE, ECCEZIONE, MESSAGGIO) VALUES (:v0, :v1, :v2, :v3, :v4)";
        /// <summary>
        /// The limit passed to Utils.TruncateString for the exception text stored in MESSAGGIO.
        /// </summary>
        private const int MessageSize = 4000;

        private readonly DbParameterFatturaPa _parameters;
        private readonly OracleConnection _connection;
        /// <summary>
        /// A cache of real column names per table FullName, filled by CheckExistingColumn for the
        /// life of the connection.
        /// </summary>
        private readonly Dictionary<string, ISet<string>> _tableColumns = new Dictionary<string, ISet<string>>();

        public FatturaPaDao(DbParameterFatturaPa parameters)
        {
            _parameters = parameters;
            // A null Password formats as an empty string, since string.Format writes null
            // arguments as empty.
            _connection = new OracleConnection(string.Format(
                "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA=(SERVICE_NAME={2})));User Id={3};Password={4};",
                parameters.Host, parameters.Port, parameters.ServiceName, parameters.Username, parameters.Password?.Value));
            _connection.Open();
        }

        public void Execute(IXmlMap document)
        {
            IBuildable table;
            // An unknown root throws before any transaction or ID_FILE is taken; a caller such as
            // DirectoryScanner then logs it without a file ID.
            if (document.RootNode == FatturaRootNode)
            {
                table = FatturaPaTable.FatturaPa();
            }
            else if (MessaggioRootNodes.Contains(document.RootNode))
            {
                table = MessaggioTable.Messaggio();
            }
            else
            {
                throw new InvalidFatturePaContentException(document.FilePath, document.RootNode);
            }

            ExecutionResult result;
            using (var transaction = _connection.BeginTransaction())
            {
                // If this throws, the using block disposes the transaction without calling Commit.
                result = Execute(table, document);
                // The Rollback setting makes a dry run: every row is undone even when there are no
                // errors, and nothing is written to FPA_ERRORI.
                if (result.HasErrors || _parameters.Rollback)
                {
                    transaction.Rollback();
                }
                else
                {
                    transaction.Commit();
                }
            }
            // Errors are logged after the using block so that their rows are not undone by the
            // rollback.
            foreach (var error in result.ErrorList)
            {
                LogErrorToDatabase(error, document.FilePath, result["ID_FILE"]);
            }
        }

        public ExecutionResult Execute(IBuildable table, IXmlMap document)
        {
            var result = new ExecutionResult { ReferenceValues = new Dictionary<string, object>() };
            // Custom values are set before the fixed keys, so a custom value named ID_FILE,
            // DATA_FILE, NOME_FILE_ID or ROOT_NODE is overwritten.
            foreach (var customValue in _parameters.CustomRefValues)
            {
                result[customValue.Key] = customValue.Value;
            }
            // One sequence value per document; every row of the document and any error rows refer
            // to it.
            result["ID_FILE"] = ExecuteQuery(string.Format("SELECT {0}.NEXTVAL COL_SEQ FROM DUAL", FileSequence), null, true);
            result["DATA_FILE"] = document.LastWriteTime;
            result["NOME_FILE_ID"] = document.FileName;
            result["ROOT_NODE"] = document.RootNode;

            // ExecuteDml runs its statements through ExecuteFunction and asks CheckExistingColumn
            // about each mapped column.
            result.ErrorList = table.ExecuteDml(document, ExecuteFunction, null, CheckExistingColumn, result.ReferenceValues);
            result.Success = !result.ErrorList.Any();
            return result;
        }

        /// <summary>
        /// idFile stays null when the failure came before an ID_FILE was drawn.
        /// </summary>
        public void LogErrorToDatabase(Exception e, string pathFile, object idFile = null)
        {
            ExecuteQuery(InsertError, new object[]
            {
                idFile, pathFile, DateTime.Now, e.GetType().Name, Utils.TruncateString(e.ToString(), MessageSize)
            }, false);
        }

        private object ExecuteFunction(string query, IEnumerable<Tuple<string, ColumnRule, object>> valueTriples, Table tableToOperate, bool select = false, bool multiple = false)
        {
            // Only the third item of each triple, the value, is bound, in order, so the query's
            // :v0, :v1 … must follow that order.
            return ExecuteQuery(query, valueTriples?.Select(t => t.Item3), select);
        }

        /// <summary>
        /// Runs the query with the values bound in order as :v0, :v1, ...; a select returns its
        /// scalar result.
        /// </summary>
        private object ExecuteQuery(string query, IEnumerable<object> values, bool select)
        {
            using (var command = new OracleCommand(query, _connection))
            {
                int index = 0;
                foreach (var value in values ?? Enumerable.Empty<object>())
                {
                    // For example, three values become :v0, :v1 and :v2.
                    command.Parameters.Add(new OracleParameter("v" + index++, ToDbValue(value)));
                }
                // A select gives the first column of the first row; any other statement gives its
                // affected-row count.
                return select ? command.ExecuteScalar() : command.ExecuteNonQuery();
            }
        }

        private static object ToDbValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is bool)
            {
                // A bool is stored as a number: true becomes 1 and false becomes 0.
                return (bool)value ? 1 : 0;
            }
            return value;
        }

        /// <summary>
        /// Reads the real columns of each table once, so that a column of the mapping that the
        /// table lacks is left out of the insert.
        /// </summary>
        private bool CheckExistingColumn(Table table, string columnName)
        {
            ISet<string> columns;
            if (!_tableColumns.TryGetValue(table.FullName, out columns))
            {
                // The comparison ignores case, so a mapped column named "causale" matches CAUSALE.
                columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The always-false condition returns no rows, but the reader still describes every
                // column of the table.
                using (var command = new OracleCommand(string.Format("SELECT * FROM {0} WHERE 1 = 0", table.FullName), _connection))
                using (var reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(reader.GetName(i));
                    }
                }
                // The column list is never refreshed, so a column added while the program runs
                // stays unseen.
                _tableColumns[table.FullName] = columns;
            }
            return columns.Contains(columnName);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
