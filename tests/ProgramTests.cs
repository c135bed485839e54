/*
 * Drives Program.Main as a command-line tool and checks the conf.ini it writes beside the test
 * binaries, reading it back through Parameters.LoadStatic. Console output is captured so that
 * error messages can be asserted. The constructor and Dispose both delete conf.ini, so each test
 * starts without one and leaves none behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using XmlMapperFatturePaAbstractProgram;

namespace XmlMapperFatturePa.Tests
{
  public class ProgramTests : IDisposable
  {
    /// <summary>
    /// The same location that Main writes to, so tests can read and delete the file.
    /// </summary>
    private static readonly string ConfIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf.ini");

    public ProgramTests()
    {
      File.Delete(ConfIni);
    }

    public void Dispose()
    {
      File.Delete(ConfIni);
    }

    private static string Run(params string[] args)
    {
      return TestFolder.Console(() => XmlMapperFatturePaProgram.Program.Main(args));
    }

    [Fact]
    public void Config_WritesConfIniThatLaterRunsKeepAndRead()
    {
      Run("--config", "--path", "/srv/fatture", "--db_host", "localhost", "--db_sid", "fatture.db", "--db_user", "u", "--db_pass", "secret", "-p_OPERATORE", "mario");
      var ini = File.ReadAllText(ConfIni);
      Assert.Contains("path = /srv/fatture", ini);
      Assert.Contains("[db]", ini);
      Assert.Contains("sid = fatture.db", ini);
      // The password is absent from the file text, yet LoadStatic still returns "secret" further
      // down.
      Assert.DoesNotContain("secret", ini);
      Assert.Contains("[parameters]", ini);
      Assert.Contains("OPERATORE = mario", ini);

      // Only the interval is given here, and the asserts show that path, db and custom parameter
      // values from the previous run survive.
      Run("--config", "--interval", "9000");
      var parameters = Parameters.LoadStatic();

      Assert.Equal(9000, parameters.Interval);
      Assert.Equal("/srv/fatture", parameters.Path);
      Assert.Equal("fatture.db", parameters.Db.ServiceName);
      Assert.Equal("secret", parameters.Db.Password.Value);
      Assert.Equal("mario", parameters.Db.CustomRefValues.Single(p => p.Key == "OPERATORE").Value);
    }

    [Fact]
    public void Config_AnOptionOnTheCommandLineReplacesItsWholeGroup()
    {
      Run("--config", "--path", "/srv/fatture", "--db_host", "db1", "--db_sid", "vecchio.db", "--db_user", "u", "--db_pass", "p");
      // Unlike the run at 119, these options leave Db.Host and Path null afterwards while setting
      // the new sid and IMAP host.
      Run("--config", "--db_sid", "nuovo.db", "--email_host", "imap.example.it");
      var parameters = Parameters.LoadStatic();

      Assert.Equal("nuovo.db", parameters.Db.ServiceName);
      Assert.Null(parameters.Db.Host);
      Assert.Null(parameters.Path);
      Assert.Equal("imap.example.it", parameters.Imap.Host);
    }

    [Fact]
    public void InvalidCommandLine_PrintsNotValidParametersAndWritesNothing()
    {
      // A non-numeric interval is rejected before anything is written, so no conf.ini exists
      // afterwards.
      Assert.Contains("Not valid parameters", Run("--config", "--interval", "abc"));
      Assert.False(File.Exists(ConfIni));
    }

    [Fact]
    public void CustomValues_GoIntoEveryRowWhateverTheCaseOfTheirName()
    {
      using (var folder = new TestFolder())
      {
        var inbox = folder.Inbox("IT01234567890_FPA01.xml", "IT01234567890_FPA01_RC_001.xml");
        // The custom name is given in lower case as "stato", yet its value lands in the STATO
        // column.
        Run("--config", "--path", inbox, "--db_sid", folder.DbPath, "-p_OPERATORE", "mario", "-p_stato", "NUOVO");
        var parameters = Parameters.LoadStatic();
        parameters.RunningAsService = true;
        new MainService(parameters).Execute();

        var rows = folder.Query("SELECT OPERATORE, STATO FROM FPA_FATTURE UNION ALL SELECT OPERATORE, STATO FROM FPA_MESSAGGI");
        // The invoice file yields two FPA_FATTURE rows and the receipt one FPA_MESSAGGI row,
        // giving 3.
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.Equal("mario|NUOVO", string.Join("|", r)));
      }
    }
  }
}
