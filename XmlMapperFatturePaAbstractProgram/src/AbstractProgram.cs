/*
 * Builds the program's Parameters from command-line options and then from conf.ini, and then
 * either saves them back or runs the import. DoMain registers one callback per option. Each
 * callback writes its value into the Parameters and marks an ExclusionLoadingConstraint, so the
 * later file load skips those keys and the command line wins. Options of the form p_name fill
 * custom database values. Subclasses can swap in their own Parameters, extra options and service
 * through three virtual hooks. DoMain calls them in that order: parameters first, options before
 * parsing, and the service last.
 */
using Fclp;
using System;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using XmlMapper;

namespace XmlMapperFatturePaAbstractProgram
{
  public abstract class AbstractProgram
  {
    /// <summary>
    /// Matches custom options such as p_schema_name and captures the part after p_, so the key
    /// becomes schema_name; the match ignores case.
    /// </summary>
    private static readonly Regex _customParamsRegex = new Regex(@"^p_([a-z0-9_]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    protected void DoMain(string[] args)
    {
      var parameters = InstantiateParameters();
      var p = new FluentCommandLineParser();
      // Option names match regardless of case, so Path and path are the same option.
      p.IsCaseSensitive = false;


      // Collects which values came from the command line; Load reads it after parsing and leaves
      // those values untouched.
      var constraint = new ExclusionLoadingConstraint();
      bool saveConfig = false;

      p.Setup<string>("path")
       .Callback(v =>
       {
         parameters.Path = v;
         // A path also stops every email setting from being read from the file, because path and
         // email share one flag.
         constraint.IgnorePathOrEmail = true;
       });

      p.Setup<int>("interval")
       .Callback(v =>
       {
         parameters.Interval = v;
         constraint["interval"] = true;
       });

      p.Setup<bool>("det_log")
       .Callback(v =>
       {
         parameters.DetailedLogging = v;
         // The indexer key must be the name Parameters.Load checks, not the option name: det_log
         // marks detailed_logging.
         constraint["detailed_logging"] = true;
       });


      // db
      p.Setup<string>("db_host")
       .Callback(v =>
       {
         parameters.Db.Host = v;
         // Any one db option skips the whole [db] section of the file, so the other db settings
         // keep their defaults unless they are also given.
         constraint.IgnoreDb = true;
       });

      p.Setup<int>("db_port")
       .Callback(v =>
       {
         parameters.Db.Port = v;
         constraint.IgnoreDb = true;
       });

      p.Setup<string>("db_sid")
       .Callback(v =>
       {
         parameters.Db.ServiceName = v;
         constraint.IgnoreDb = true;
       });

      p.Setup<string>("db_user")
       .Callback(v =>
       {
         parameters.Db.Username = v;
         constraint.IgnoreDb = true;
       });

      p.Setup<string>("db_pass")
       .Callback(v =>
       {
         parameters.Db.Password = v;
         constraint.IgnoreDb = true;
       });

      p.Setup<bool>("db_rollback")
       .Callback(v =>
       {
         parameters.Db.Rollback = v;
         constraint.IgnoreDb = true;
       });

      // email/imap
      p.Setup<string>("email_host")
       .Callback(v =>
       {
         parameters.Imap.Host = v;
         constraint.IgnorePathOrEmail = true;
       });
      p.Setup<int>("email_port")
       .Callback(v =>
       {
         parameters.Imap.Port = v;
         constraint.IgnorePathOrEmail = true;
       });
      p.Setup<bool>("email_ssl")
       .Callback(v =>
       {
         parameters.Imap.Ssl = v;
         constraint.IgnorePathOrEmail = true;
       });
      p.Setup<string>("email_user")
       .Callback(v =>
       {
         parameters.Imap.Username = v;
         constraint.IgnorePathOrEmail = true;
       });
      p.Setup<string>("email_pass")
       .Callback(v =>
       {
         parameters.Imap.Password = v;
         constraint.IgnorePathOrEmail = true;
       });

      p.Setup<string>("email_old_dir")
       .Callback(v =>
       {
         parameters.Imap.OldFolder = v;
         constraint.IgnorePathOrEmail = true;
       });

      p.Setup<bool>("config")
       .Callback(v =>
       {
         // With config set, the merged parameters are written to the file instead of running the
         // import.
         saveConfig = v;
       });


      // Runs before Parse, so options added by a subclass are parsed in the same pass.
      SetFurtherLineCommands(parameters, p, constraint);

      var result = p.Parse(args);
      if (!result.HasErrors && !result.HelpCalled)
      {
        // custom parameters
        foreach (var kv in result.AdditionalOptionsFound)
        {
          // Options the parser does not know arrive here; only those matching p_name are kept, and
          // the others are ignored.
          var match = _customParamsRegex.Match(kv.Key);
          if (match.Success)
          {
            parameters.Db[match.Groups[1].Value] = kv.Value;
            // A single custom option skips the whole [parameters] section of the file.
            constraint.IgnoreParameters = true;
          }
        }

        // da file
        parameters.Load(constraint);

        // Load has already merged the file under the constraint, so saving writes the command-line
        // values plus the file values that were not overridden.
        if (saveConfig)
        {
          parameters.Save();
        }
        else
        {
          // UserInteractive is false when the service control manager starts the process. A
          // console launch runs one pass through Execute, while a service launch starts the timer
          // through ServiceBase.Run.
          parameters.RunningAsService = !Environment.UserInteractive;
          if (!parameters.RunningAsService)
          {
            // executed as program
            var service = IstantiateService(parameters);
            service.Execute();
          }
          else
          {
            // executed as service
            ServiceBase.Run(new ServiceBase[] { IstantiateService(parameters) });
          }
        }
      }
      else
      {
        // Reached on parse errors or a help request; nothing is loaded or run.
        System.Console.WriteLine("Not valid parameters");
      }
    }

    /// <summary>
    /// Hook for a subclass to supply its own MainService; it receives the fully loaded parameters.
    /// </summary>
    protected virtual MainService IstantiateService(Parameters parameter)
    {
      return new MainService(parameter);
    }

    protected virtual void SetFurtherLineCommands(Parameters parameter, FluentCommandLineParser parser, ExclusionLoadingConstraint constraint)
    {

    }

    /// <summary>
    /// Hook for a subclass to return a derived Parameters with its own Load and SaveValues.
    /// </summary>
    protected virtual Parameters InstantiateParameters()
    {
      return new Parameters();
    }
  }
}
