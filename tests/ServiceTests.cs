/*
 * Tests the folder-polling service on an inbox holding valid data files, an unreadable XML file, a
 * non-invoice XML file and a .txt file. A subclass exposes OnStart and OnStop and gates
 * ScanDirectories behind a ManualResetEventSlim, so a test can hold the first scan and check
 * whether OnStart returns without it. Other tests check imported rows, FPA_ERRORI rows, which
 * files move to "old", and per-file log lines. They also cover error.log for a missing directory,
 * leftover temp files after a signed input, and PutAside on a name clash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using XmlMapperDirectory.FileSystem;
using XmlMapperFatturePaAbstractProgram;

namespace XmlMapperFatturePa.Tests
{
  public class ServiceTests
  {
    private const string Invoice = "IT01234567890_FPA01.xml";
    private const string SignedInvoice = "IT01234567890_FPA03.xml.p7m";
    private const string Receipt = "IT01234567890_FPA01_RC_001.xml";
    private const string Rejection = "IT01234567890_FPA02_NS_001.xml";

    private class StartableService : MainService
    {
      /// <summary>
      /// The gate starts open, so scans run freely unless a test calls Reset.
      /// </summary>
      public readonly ManualResetEventSlim Scan = new ManualResetEventSlim(true);
      public StartableService(Parameters parameters) : base(parameters) { }
      public void RunOnStart() => OnStart(new string[0]);
      protected override void ScanDirectories(FatturaPaDao dao)
      {
        Scan.Wait();
        base.ScanDirectories(dao);
      }
      public void RunOnStop() => OnStop();
    }

    private static string InboxWithBadFiles(TestFolder folder)
    {
      var inbox = folder.Inbox(Invoice, SignedInvoice, Receipt);
      File.WriteAllText(Path.Combine(inbox, "rotto.xml"), "questo non è XML");
      File.WriteAllText(Path.Combine(inbox, "ordine.XML"), "<Ordine><Numero>1</Numero></Ordine>");
      File.WriteAllText(Path.Combine(inbox, "nota.txt"), "<Nota/>");
      return inbox;
    }

    /// <summary>
    /// Polls every 100 ms for up to 10 seconds and returns quietly on timeout, leaving the
    /// following asserts to report the failure.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
      var watch = Stopwatch.StartNew();
      while (!condition() && watch.ElapsedMilliseconds < 10000)
      {
        Thread.Sleep(100);
      }
    }

    [Fact]
    public void FolderService_ImportsEachFileMovesItToOldAndTakesNewFilesOnTheNextTick()
    {
      using (var folder = new TestFolder())
      {
        var inbox = InboxWithBadFiles(folder);
        var service = new StartableService(new Parameters { Path = inbox, Interval = 300, Db = folder.Db(), RunningAsService = true });
        // With the gate closed the first scan blocks, so Wait(5000) returns true only if OnStart
        // returns without finishing that scan.
        service.Scan.Reset();
        var started = Task.Run(() => service.RunOnStart()).Wait(5000);
        // Opening the gate before the assert lets the scan proceed even if the assert fails.
        service.Scan.Set();
        Assert.True(started, "OnStart waited for the first import");
        try
        {
          // One file left means all five candidates were moved; nota.txt stays even though its
          // content is XML.
          WaitFor(() => Directory.GetFiles(inbox).Length == 1);
          Assert.Equal(new[] { "101", "102" }, folder.Query("SELECT NUMERO FROM FPA_FATTURE ORDER BY NUMERO").Select(r => r[0].ToString()));
          Assert.Equal("RicevutaConsegna", folder.Query("SELECT TIPO FROM FPA_MESSAGGI").Single()[0]);
          Assert.Equal(new[] { SignedInvoice + "|InvalidFatturePaContentException", "ordine.XML|InvalidFatturePaContentException", "rotto.xml|InvalidFatturePaContentException" },
            folder.Query("SELECT PATH_FILE, ECCEZIONE FROM FPA_ERRORI ORDER BY PATH_FILE").Select(r => Path.GetFileName(r[0].ToString()) + "|" + r[1]));
          Assert.Equal(new[] { "nota.txt" }, Directory.GetFiles(inbox).Select(Path.GetFileName));
          // Ordinal ordering puts upper-case names first and compares '.' before '_', so FPA01.xml
          // precedes FPA01_RC_001.xml.
          Assert.Equal(new[] { Invoice, Receipt, SignedInvoice, "ordine.XML", "rotto.xml" },
            Directory.GetFiles(Path.Combine(inbox, "old")).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));

          // The file is written outside the inbox and then moved in, both under the same temp
          // directory, so it appears in the inbox complete in one step.
          var dropped = Path.Combine(folder.Dir, Rejection);
          File.Copy(TestFolder.Data(Rejection), dropped);
          File.Move(dropped, Path.Combine(inbox, Rejection));
          // With Interval 300 a later tick picks the file up; the exact assert after the wait
          // would catch a second import of the same file.
          WaitFor(() => folder.Count("FPA_MESSAGGI") >= 2);
          Assert.Equal(2, folder.Count("FPA_MESSAGGI"));
        }
        finally
        {
          // Stopping in finally halts the service even when an assert fails, before TestFolder
          // deletes the directory.
          service.RunOnStop();
        }
        Assert.True(File.Exists(Path.Combine(inbox, "old", Rejection)));
      }
    }

    [Fact]
    public void DetailedLogging_PrintsALineForEachFile()
    {
      using (var folder = new TestFolder())
      {
        var inbox = InboxWithBadFiles(folder);
        var output = TestFolder.Console(() => new MainService(new Parameters { Path = inbox, DetailedLogging = true, Db = folder.Db() }).Execute());

        var lines = output.Split('\n').Where(l => l.StartsWith("Importing")).ToList();
        // Five lines, one per candidate file; nota.txt gets none, and each line must contain the
        // full inbox path of its file.
        Assert.Equal(5, lines.Count);
        foreach (var file in new[] { Invoice, SignedInvoice, Receipt, "rotto.xml", "ordine.XML" })
        {
          Assert.Single(lines, l => l.Contains(Path.Combine(inbox, file)));
        }
      }
    }

    [Fact]
    public void FailureOfTheWholeRun_GoesToErrorLog()
    {
      using (var folder = new TestFolder())
      {
        var errorLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
        File.Delete(errorLog);
        // Execute is expected to return normally on a missing path, writing the exception type
        // into error.log beside the binaries.
        new MainService(new Parameters { Path = Path.Combine(folder.Dir, "missing"), Db = folder.Db(), RunningAsService = true }).Execute();

        Assert.Contains("DirectoryNotFoundException", File.ReadAllText(errorLog));
      }
    }

    [Fact]
    public void SignedFile_IsRefusedBecauseTheLibraryStaysLocked()
    {
      using (var folder = new TestFolder())
      {
        var inbox = folder.Inbox(SignedInvoice);
        // TestFolder.Dir lies under the temp path too, but GetFiles lists only files, so only new
        // top-level temp files show up in the comparison at 296.
        var tempFiles = Directory.GetFiles(Path.GetTempPath());
        new MainService(new Parameters { Path = inbox, Db = folder.Db(), RunningAsService = true }).Execute();

        Assert.Equal(SignedInvoice, Path.GetFileName(folder.Query("SELECT PATH_FILE FROM FPA_ERRORI").Single()[0].ToString()));
        Assert.Equal(0, folder.Count("FPA_FATTURE"));
        Assert.True(File.Exists(Path.Combine(inbox, "old", SignedInvoice)));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFiles));
      }
    }

    [Fact]
    public void PutAside_KeepsAFileOfTheSameNameAlreadyInOld()
    {
      using (var folder = new TestFolder())
      {
        var inbox = folder.Inbox(Receipt);
        var directory = new FileSystemDirectory(inbox);
        directory.PutAside(directory.Documents.Single());
        // Copying the same name into the inbox again makes the second PutAside hit a file of that
        // name already in old; both copies must remain.
        folder.Inbox(Receipt);
        directory.PutAside(directory.Documents.Single());

        Assert.Empty(Directory.GetFiles(inbox));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(inbox, "old")).Length);
      }
    }
  }
}
