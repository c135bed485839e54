/*
 * Runs FatturaPaDao against fresh test databases from TestFolder and checks the rows it leaves
 * behind. The tests cover invoices, exchange messages, dry runs, a statement refused by a trigger,
 * and a column dropped from the table. One more test checks that the DDL printed by the
 * GenerateDdl example is contained in schema.sql.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using XmlMapper.Dto;

namespace XmlMapperFatturePa.Tests
{
  public class DaoTests
  {
    /// <summary>
    /// Test data files: an invoice, a delivery receipt and a rejection notice.
    /// </summary>
    private const string Invoice = "IT01234567890_FPA01.xml";
    private const string Receipt = "IT01234567890_FPA01_RC_001.xml";
    private const string Rejection = "IT01234567890_FPA02_NS_001.xml";

    [Fact]
    public void Invoice_EachBodyIsARowWithItsHeaderLinesSummariesAndPayments()
    {
      using (var folder = new TestFolder())
      {
        using (var dao = new FatturaPaDao(folder.Db()))
        {
          dao.Execute(new FileXmlMap(TestFolder.Data(Invoice)));
        }

        var invoices = folder.Query("SELECT NUMERO, ID_FILE, DATA_FILE, NOME_FILE, CED_PR_DENOMINAZIONE, C_CM_DENOMINAZIONE FROM FPA_FATTURE ORDER BY NUMERO");
        // The invoice file holds two bodies, numbers 101 and 102, and each becomes its own
        // FPA_FATTURE row.
        Assert.Equal(new[] { "101", "102" }, invoices.Select(r => r[0].ToString()));
        Assert.All(invoices, r =>
        {
          // Every row of the same file must carry the one ID_FILE drawn for it.
          Assert.Equal(invoices[0][1], r[1]);
          Assert.NotEqual(DBNull.Value, r[2]);
          Assert.Equal(Invoice, r[3]);
          Assert.Equal("Forniture Rossi SRL", r[4]);
          Assert.Equal("Comune di Esempio", r[5]);
        });

        // Each entry is invoice number, line number and description, so "101:2:Penne" is the
        // second line of invoice 101.
        Assert.Equal(new[] { "101:1:Risme di carta", "101:2:Penne", "102:1:Toner" },
          folder.Query("SELECT f.NUMERO, l.NUMERO_LINEA, l.DESCRIZIONE FROM FPA_FATTURA_LINEE l JOIN FPA_FATTURE f ON f.ID_FATTURA = l.ID_FATTURA ORDER BY 1, 2")
            .Select(r => string.Join(":", r)));
        Assert.Equal(new[] { "101:100:22", "102:50:11" },
          folder.Query("SELECT f.NUMERO, r.IMPONIBILE, r.IMPOSTA FROM FPA_FATTURA_RIEPILOGO_LINEE r JOIN FPA_FATTURE f ON f.ID_FATTURA = r.ID_FATTURA ORDER BY 1")
            .Select(r => string.Join(":", r)));
        // Invoice 102 has no IBAN; the null column joins as an empty string, which leaves the
        // trailing colon.
        Assert.Equal(new[] { "101:TP02:MP05:122:IT60X0542811101000000123456", "102:TP02:MP01:61:" },
          folder.Query("SELECT f.NUMERO, p.CONDIZIONI, p.MODALITA, p.IMPORTO, p.IBAN FROM FPA_PAGAMENTI p JOIN FPA_FATTURE f ON f.ID_FATTURA = p.ID_FATTURA ORDER BY 1")
            .Select(r => string.Join(":", r)));
        Assert.Equal(0, folder.Count("FPA_ERRORI"));
      }
    }

    [Fact]
    public void Messages_BecomeRowsTypedByTheirRoot()
    {
      using (var folder = new TestFolder())
      {
        using (var dao = new FatturaPaDao(folder.Db()))
        {
          dao.Execute(new FileXmlMap(TestFolder.Data(Receipt)));
          dao.Execute(new FileXmlMap(TestFolder.Data(Rejection)));
        }

        // Concatenating with '' turns the timestamps into text; the rejection has no delivery
        // time, so its last field is empty.
        Assert.Equal(new[]
          {
            "NotificaScarto|" + Rejection + "|2026-11-03 09:30:00|",
            "RicevutaConsegna|" + Receipt + "|2026-11-02 10:00:00|2026-11-02 10:05:00"
          },
          folder.Query("SELECT TIPO, NOME_FILE, DATA_ORA_RICEZIONE || '', DATA_ORA_CONSEGNA || '' FROM FPA_MESSAGGI ORDER BY TIPO")
            .Select(r => string.Join("|", r)));
      }
    }

    [Fact]
    public void Rollback_LeavesEveryTableEmpty()
    {
      using (var folder = new TestFolder())
      {
        var db = folder.Db();
        // Dry run: both documents are rolled back.
        db.Rollback = true;
        using (var dao = new FatturaPaDao(db))
        {
          dao.Execute(new FileXmlMap(TestFolder.Data(Invoice)));
          dao.Execute(new FileXmlMap(TestFolder.Data(Receipt)));
        }

        // FPA_ERRORI is empty too, since a dry run without errors logs nothing.
        foreach (var table in new[] { "FPA_FATTURE", "FPA_FATTURA_LINEE", "FPA_FATTURA_RIEPILOGO_LINEE", "FPA_PAGAMENTI", "FPA_MESSAGGI", "FPA_ERRORI" })
        {
          Assert.Equal(0, folder.Count(table));
        }
      }
    }

    [Fact]
    public void FailedStatement_RollsBackTheDocumentAndLogsTheErrorWithItsFileId()
    {
      using (var folder = new TestFolder())
      {
        // The trigger makes every payment insert fail, which gives ExecuteDml an error partway
        // through the document.
        folder.Query("CREATE TRIGGER NO_PAYMENTS BEFORE INSERT ON FPA_PAGAMENTI BEGIN SELECT RAISE(ABORT, 'payments refused'); END");
        using (var dao = new FatturaPaDao(folder.Db()))
        {
          dao.Execute(new FileXmlMap(TestFolder.Data(Invoice)));
        }

        // The invoice and line rows inserted before the payments are undone with the rest of the
        // transaction.
        Assert.Equal(0, folder.Count("FPA_FATTURE"));
        Assert.Equal(0, folder.Count("FPA_FATTURA_LINEE"));
        var error = folder.Query("SELECT ID_FILE, PATH_FILE, MESSAGGIO FROM FPA_ERRORI").Single();
        // The error row keeps the ID_FILE of the failed document, because it is logged after the
        // rollback.
        Assert.NotEqual(DBNull.Value, error[0]);
        Assert.Equal(TestFolder.Data(Invoice), error[1]);
        Assert.Contains("payments refused", error[2].ToString());
      }
    }

    [Fact]
    public void ColumnMissingFromTheTable_IsLeftOutOfTheRow()
    {
      using (var folder = new TestFolder())
      {
        // Once CAUSALE is gone, CheckExistingColumn leaves it out of the insert instead of letting
        // the insert fail.
        folder.Query("ALTER TABLE FPA_FATTURE DROP COLUMN CAUSALE");
        using (var dao = new FatturaPaDao(folder.Db()))
        {
          dao.Execute(new FileXmlMap(TestFolder.Data(Invoice)));
        }

        Assert.Equal(2, folder.Count("FPA_FATTURE"));
        Assert.Equal(0, folder.Count("FPA_ERRORI"));
      }
    }

    [Fact]
    public void Example_PrintsTheDdlThatSchemaSqlHolds()
    {
      var output = TestFolder.Console(GenerateDdl.Program.Main);

      // Line endings and the numbers after _FK may differ between the output and the file, so both
      // are normalised before comparing.
      Func<string, string> normalize = s => Regex.Replace(s.Replace("\r\n", "\n"), @"_FK\d+", "_FK");
      Assert.Contains("CREATE TABLE FPA_MESSAGGI", output);
      Assert.Contains(normalize(output), normalize(File.ReadAllText(TestFolder.Data("schema.sql"))));
    }
  }
}
