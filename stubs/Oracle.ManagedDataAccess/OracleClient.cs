/*
 * Stand-in for the Oracle managed client: there is no Oracle server here and the served client
 * does not target net48. It keeps only the members FatturaPaDao calls and runs them on SQLite
 * through Mono.Data.Sqlite. The SERVICE_NAME of the connection string names the SQLite file; host,
 * port, user and password are accepted and unused. The Oracle shapes this project emits are
 * rewritten: CREATE SEQUENCE becomes a table with an AUTOINCREMENT key, SELECT S.NEXTVAL ... FROM
 * DUAL inserts into it and returns the new key, ALTER TABLE T ADD(a, b) becomes one ADD COLUMN per
 * column, and ALTER TABLE T ADD CONSTRAINT is skipped because SQLite cannot add it later. Any other
 * statement runs as it is, with ":name" binds.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
  public class OracleConnection : IDisposable
  {
    private static readonly Regex _serviceName = new Regex(@"SERVICE_NAME\s*=\s*([^)]+)\)", RegexOptions.IgnoreCase);

    internal readonly SqliteConnection Sqlite;

    public OracleConnection(string connectionString)
    {
      var match = _serviceName.Match(connectionString);
      if (!match.Success)
      {
        throw new ArgumentException("The connection string names no SERVICE_NAME", nameof(connectionString));
      }
      Sqlite = new SqliteConnection("Data Source=" + match.Groups[1].Value.Trim() + ";Version=3");
    }

    public void Open()
    {
      Sqlite.Open();
    }

    public OracleTransaction BeginTransaction()
    {
      return new OracleTransaction(Sqlite.BeginTransaction());
    }

    public void Dispose()
    {
      Sqlite.Dispose();
    }
  }

  public class OracleTransaction : IDisposable
  {
    private readonly SqliteTransaction _transaction;

    internal OracleTransaction(SqliteTransaction transaction)
    {
      _transaction = transaction;
    }

    public void Commit()
    {
      _transaction.Commit();
    }

    public void Rollback()
    {
      _transaction.Rollback();
    }

    /// <summary>
    /// Rolls back when neither Commit nor Rollback was called.
    /// </summary>
    public void Dispose()
    {
      _transaction.Dispose();
    }
  }

  public class OracleParameter
  {
    public string ParameterName { get; }
    public object Value { get; }

    public OracleParameter(string parameterName, object value)
    {
      ParameterName = parameterName;
      Value = value;
    }
  }

  public class OracleParameterCollection : List<OracleParameter>
  {
    public new OracleParameter Add(OracleParameter parameter)
    {
      base.Add(parameter);
      return parameter;
    }
  }

  public class OracleDataReader : IDisposable
  {
    private readonly SqliteDataReader _reader;

    internal OracleDataReader(SqliteDataReader reader)
    {
      _reader = reader;
    }

    public int FieldCount => _reader.FieldCount;

    public string GetName(int index)
    {
      return _reader.GetName(index);
    }

    public void Dispose()
    {
      _reader.Dispose();
    }
  }

  public class OracleCommand : IDisposable
  {
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly Regex _createSequence = new Regex(@"^CREATE\s+SEQUENCE\s+([\w.$#]+)(\s+NOCACHE)?$", Options);
    private static readonly Regex _nextValue = new Regex(@"^SELECT\s+([\w.$#]+)\.NEXTVAL\s+\w+\s+FROM\s+DUAL$", Options);
    private static readonly Regex _addConstraint = new Regex(@"^ALTER\s+TABLE\s+\S+\s+ADD\s+CONSTRAINT\s", Options);
    private static readonly Regex _addColumns = new Regex(@"^ALTER\s+TABLE\s+(\S+)\s+ADD\s*\((.*)\)$", Options);

    private readonly OracleConnection _connection;

    public string CommandText { get; set; }

    public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

    public OracleCommand(string commandText, OracleConnection connection)
    {
      CommandText = commandText;
      _connection = connection;
    }

    public int ExecuteNonQuery()
    {
      var sql = Statement;
      if (_addConstraint.IsMatch(sql))
      {
        return 0;
      }
      var sequence = _createSequence.Match(sql);
      if (sequence.Success)
      {
        return NonQuery("CREATE TABLE " + sequence.Groups[1].Value + "(ID INTEGER PRIMARY KEY AUTOINCREMENT)");
      }
      var columns = _addColumns.Match(sql);
      if (columns.Success)
      {
        int result = 0;
        foreach (var column in SplitColumns(columns.Groups[2].Value))
        {
          result += NonQuery("ALTER TABLE " + columns.Groups[1].Value + " ADD COLUMN " + column);
        }
        return result;
      }
      return NonQuery(sql);
    }

    public object ExecuteScalar()
    {
      var sequence = _nextValue.Match(Statement);
      if (sequence.Success)
      {
        NonQuery("INSERT INTO " + sequence.Groups[1].Value + " DEFAULT VALUES");
        return Scalar("SELECT last_insert_rowid()");
      }
      return Scalar(Statement);
    }

    public OracleDataReader ExecuteReader()
    {
      return new OracleDataReader(Sqlite(Statement).ExecuteReader());
    }

    public void Dispose()
    {
    }

    private string Statement => CommandText.Trim().TrimEnd(';').Trim();

    private int NonQuery(string sql)
    {
      using (var command = Sqlite(sql))
      {
        return command.ExecuteNonQuery();
      }
    }

    private object Scalar(string sql)
    {
      using (var command = Sqlite(sql))
      {
        return command.ExecuteScalar();
      }
    }

    private SqliteCommand Sqlite(string sql)
    {
      var command = new SqliteCommand(sql, _connection.Sqlite);
      foreach (var parameter in Parameters)
      {
        var name = parameter.ParameterName.StartsWith(":") ? parameter.ParameterName : ":" + parameter.ParameterName;
        command.Parameters.Add(new SqliteParameter(name, parameter.Value));
      }
      return command;
    }

    /// <summary>
    /// Splits "a NUMBER(30, 10), b DATE" at the commas outside parentheses.
    /// </summary>
    private static IEnumerable<string> SplitColumns(string columns)
    {
      int depth = 0, start = 0;
      for (int i = 0; i < columns.Length; i++)
      {
        if (columns[i] == '(') depth++;
        else if (columns[i] == ')') depth--;
        else if (columns[i] == ',' && depth == 0)
        {
          yield return columns.Substring(start, i - start).Trim();
          start = i + 1;
        }
      }
      yield return columns.Substring(start).Trim();
    }
  }
}
