/*
 * Part of the Oracle client stand-in: the stand-in for SQL*Plus. It applies an Oracle script such
 * as schema.sql to a SQLite database file, one statement at a time through OracleCommand.
 * Usage: mono Oracle.ManagedDataAccess.exe DATABASE_FILE SCRIPT_FILE
 */
using System;
using System.IO;
using System.Linq;

namespace Oracle.ManagedDataAccess.Client
{
  public static class SqlPlus
  {
    public static int Main(string[] args)
    {
      if (args.Length != 2)
      {
        Console.Error.WriteLine("Usage: mono Oracle.ManagedDataAccess.exe DATABASE_FILE SCRIPT_FILE");
        return 1;
      }
      var lines = File.ReadAllLines(args[1]).Where(l => !l.TrimStart().StartsWith("--"));
      var statements = string.Join("\n", lines).Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
      using (var connection = new OracleConnection("Data Source=(DESCRIPTION=(CONNECT_DATA=(SERVICE_NAME=" + args[0] + ")))"))
      {
        connection.Open();
        foreach (var statement in statements)
        {
          using (var command = new OracleCommand(statement, connection))
          {
            command.ExecuteNonQuery();
          }
        }
      }
      Console.WriteLine("{0} statements applied to {1}", statements.Count, args[0]);
      return 0;
    }
  }
}
