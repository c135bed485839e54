/*
 * Provides a per-test scratch directory under the system temp path with a SQLite database built by
 * running SqlPlus.Main on schema.sql. Tests copy data files into its "in" subfolder, point
 * DbParameterFatturaPa at the database file and read tables back with raw queries. The assembly
 * attribute turns off xUnit parallelism, which the shared console redirection, conf.ini and
 * error.log require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Oracle.ManagedDataAccess.Client;
using XmlMapperFatturePa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XmlMapperFatturePa.Tests
{
  /// <summary>
  /// A temporary folder holding a database made from schema.sql, with helpers to read it back.
  /// </summary>
  public sealed class TestFolder : IDisposable
  {
    public static readonly string DataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "fpa-test-" + Guid.NewGuid().ToString("N"));
    public string DbPath => Path.Combine(Dir, "fatture.db");

    public TestFolder()
    {
      Directory.CreateDirectory(Dir);
      // The exit code is asserted, so a failed schema load fails the test at construction.
      Assert.Equal(0, SqlPlus.Main(new[] { DbPath, Data("schema.sql") }));
    }

    public static string Data(string name)
    {
      return Path.Combine(DataDirectory, name);
    }

    /// <summary>
    /// Copies test data files into a subfolder and returns its path.
    /// </summary>
    public string Inbox(params string[] names)
    {
      // Every call returns the same "in" path, and copying with overwrite lets a later call
      // replace a file of the same name.
      var inbox = Path.Combine(Dir, "in");
      Directory.CreateDirectory(inbox);
      foreach (var name in names)
      {
        File.Copy(Data(name), Path.Combine(inbox, name), true);
      }
      return inbox;
    }

    /// <summary>
    /// Runs the action and returns what it printed on the console.
    /// </summary>
    public static string Console(Action action)
    {
      // Console.SetOut is process-wide; the finally block restores the previous writer even when
      // the action throws.
      var output = new StringWriter();
      var console = System.Console.Out;
      System.Console.SetOut(output);
      try
      {
        action();
      }
      finally
      {
        System.Console.SetOut(console);
      }
      return output.ToString();
    }

    public DbParameterFatturaPa Db()
    {
      // ServiceName carries the SQLite file path that the service is given as its database.
      return new DbParameterFatturaPa { Host = "localhost", ServiceName = DbPath, Username = "u", Password = "p" };
    }

    /// <summary>
    /// Each row is an object array in column order; a query with no rows returns an empty list.
    /// </summary>
    public List<object[]> Query(string sql)
    {
      var rows = new List<object[]>();
      using (var connection = new SqliteConnection("Data Source=" + DbPath + ";Version=3"))
      {
        connection.Open();
        using (var command = new SqliteCommand(sql, connection))
        using (var reader = command.ExecuteReader())
        {
          while (reader.Read())
          {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
          }
        }
      }
      return rows;
    }

    public long Count(string table)
    {
      // The table name is concatenated into the SQL; Convert handles whatever numeric type SQLite
      // returns for COUNT.
      return Convert.ToInt64(Query("SELECT COUNT(*) FROM " + table)[0][0]);
    }

    public void Dispose()
    {
      // Clearing the pools closes pooled connections so no open handle remains on the database
      // file while the directory is deleted.
      SqliteConnection.ClearAllPools();
      Directory.Delete(Dir, true);
    }
  }
}
