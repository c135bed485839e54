/*
 * Runs the XML import either once on demand or repeatedly as a Windows service. On start, a timer
 * fires every Interval milliseconds. Each tick, like the first run, goes through ExecuteService,
 * whose lock keeps runs from overlapping. Each run opens one data-access object and scans the
 * configured file directory and then the IMAP mailbox, handing each one to a new DirectoryScanner.
 * Errors are appended to error.log beside the assembly and also sent to the debug log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace XmlMapperFatturePaAbstractProgram
{
  public class MainService : ServiceBase
  {
    /// <summary>
    /// Shared by the timer ticks and the first background run, so only one Execute runs at a time.
    /// </summary>
    private object _locker = new object();

    protected readonly Parameters Parameters;
    private System.Timers.Timer _timer;

    private IContainer components = null;

    public MainService(Parameters parameters)
    {
      Parameters = parameters;
      InitializeComponent(); 
    }

    protected override void OnStart(string[] args)
    {
      // Interval is in milliseconds; the default of 5000 gives a run every five seconds.
      _timer = new System.Timers.Timer(Parameters.Interval);
      _timer.Elapsed += Timer_Elapsed;
      // The first import runs in the background, so the start does not wait for it.
      System.Threading.Tasks.Task.Run(() => ExecuteService());
      _timer.Start();
    }

    private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      ExecuteService();
    }

    protected override void OnStop()
    {
      _timer.Stop();
      _timer.Dispose();
    }

    private void ExecuteService()
    {
      // test concorrenza
      lock (_locker)
      {
        // Execute already catches its own errors; this catch logs anything that still escapes it.
        try
        {
          Execute();
        }
        catch (Exception e)
        {
          LogError(e.ToString(), Parameters.RunningAsService);
        }
      }
    }

    private static void LogError(string message, bool runningAsService = false)
    {
      var builder = new System.Text.StringBuilder();
      builder.AppendLine(string.Format("XmlMapperFatturaPa {0}:", DateTime.Now));
      builder.AppendLine(message);


      // Appends to the file, so it grows across runs; a failure to write here is not caught in
      // this method.
      System.IO.File.AppendAllText(System.IO.Path.Combine(XmlMapper.Utils.AssemblyDirectory, "error.log"), builder.ToString());
      XmlMapper.Utils.DebugLog(typeof(MainService), message, runningAsService);
    }

    public void Execute()
    {
      XmlMapper.Utils.DebugLog(typeof(MainService), "BEGIN PROGRAM", Parameters.RunningAsService);
      try
      {
        // One data-access object serves both the directory scan and the email scan of this run,
        // and is disposed when the run ends.
        using (var dao = new XmlMapperFatturePa.FatturaPaDao(Parameters.Db))
        {
          ScanDirectories(dao);
        }
      }
      catch (Exception e)
      {
        LogError(e.ToString(), Parameters.RunningAsService);
      }
      XmlMapper.Utils.DebugLog(typeof(MainService), "END PROGRAM", Parameters.RunningAsService);
    }

    protected virtual void ScanDirectories(XmlMapperFatturePa.FatturaPaDao dao)
    {
      // Both sources can be set; the directory is scanned first, then the mailbox.
      if (Parameters.IsValidDirectory)
      {
        XmlMapper.Utils.DebugLog(typeof(MainService), "Executing XML Directory importation", Parameters.RunningAsService);
        using (var directory = new XmlMapperDirectory.FileSystem.FileSystemDirectory(Parameters.Path))
        {
          ExecuteDirectory(directory, dao);
        }
      }
      if (!string.IsNullOrWhiteSpace(Parameters.Imap.Host))
      {
        XmlMapper.Utils.DebugLog(typeof(MainService), "Executing email importation", Parameters.RunningAsService);
        using (var directory = new XmlMapperDirectory.Imap.ImapDirectory(Parameters.Imap))
        {
          ExecuteDirectory(directory, dao);
        }
      }
    }

    protected void ExecuteDirectory(XmlMapperDirectory.IDirectory directory, XmlMapperFatturePa.FatturaPaDao dao)
    {
      new XmlMapperDirectory.Scanner.DirectoryScanner(dao)
      {
        // Debug follows RunningAsService, the same flag passed to DebugLog elsewhere.
        DetailedLogging = Parameters.DetailedLogging,
        Debug = Parameters.RunningAsService
      }.ExecuteDirectory(directory);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.ServiceName = "XmlMapperFatturePaService";
    }

    #endregion
  }
}
