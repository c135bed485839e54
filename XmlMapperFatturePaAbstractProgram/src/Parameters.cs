/*
 * Holds every setting of the import and maps it to and from conf.ini. The global keys path,
 * interval and detailed_logging sit outside any section, connection data sits in [db] and [email],
 * and free custom database values sit in [parameters]. Load fills fields from the file, except
 * where the ExclusionLoadingConstraint says the command line already set them. Save writes all
 * fields back over the existing file. Subclasses extend both through the virtual Load and
 * SaveValues, which must use the same section and key names so values round-trip.
 */
using System.Globalization;
using XmlMapper.Crypt;
using XmlMapperDirectory.Dto;

namespace XmlMapperFatturePaAbstractProgram
{
  public class Parameters
  {
    /// <summary>
    /// Milliseconds between service runs.
    /// </summary>
    public int Interval { get; set; } = 5000;
    public string Path { get; set; }
    public bool IsValidDirectory
    {
      get
      {
        // Only checks that a path is given, not that the directory exists.
        return !string.IsNullOrWhiteSpace(Path);
      }
    }

    public XmlMapperFatturePa.DbParameterFatturaPa Db { get; set; } = new XmlMapperFatturePa.DbParameterFatturaPa();
    public EmailConfiguration Imap { get; set; } = new EmailConfiguration();

    public bool DetailedLogging { get; set; }

    public bool RunningAsService { get; set; }

    public static Parameters LoadStatic(ExclusionLoadingConstraint constraint = null)
    {
      var instance = new Parameters();
      instance.Load(constraint);
      return instance;
    }

    /// <summary>
    /// A null constraint loads every key from the file. The loader writes into this instance, so
    /// values not found in the file keep what was set before, such as command-line values or
    /// defaults.
    /// </summary>
    public void Load(ExclusionLoadingConstraint constraint = null)
    {
      if (constraint == null)
      {
        constraint = new ExclusionLoadingConstraint();
      }
      var loader = new IniParametersLoader<Parameters>(this);
      Load(constraint, loader);
    }

    protected virtual void Load(ExclusionLoadingConstraint constraint, IniParametersLoader<Parameters> loader)
    {
      if (!constraint.IgnorePathOrEmail)
      {
        loader.SetValue("path", (o, v) => o.Path = v);
      }
      if (!constraint["interval"])
      {
        // Parsing uses the invariant culture; a non-numeric value throws and stops the rest of the
        // load.
        loader.SetValue("interval", (o, v) => o.Interval = int.Parse(v, CultureInfo.InvariantCulture));
      }

      if (!constraint["detailed_logging"])
      {
        loader.SetValue("detailed_logging", (o, v) => o.DetailedLogging = bool.Parse(v));
      }


      if (!constraint.IgnoreDb)
      {
        loader.SetValue("db", "host", (o, v) => o.Db.Host = v);
        loader.SetValue("db", "port", (o, v) => o.Db.Port = int.Parse(v, CultureInfo.InvariantCulture));
        loader.SetValue("db", "sid", (o, v) => o.Db.ServiceName = v);
        loader.SetValue("db", "username", (o, v) => o.Db.Username = v);
        // Passwords are kept as an EncryptedString built from the file text, not as plain strings.
        loader.SetValue("db", "password", (o, v) => o.Db.Password = new EncryptedString(v, true));
        loader.SetValue("db", "rollback", (o, v) => o.Db.Rollback = bool.Parse(v));
      }

      if (!constraint.IgnorePathOrEmail)
      {
        loader.SetValue("email", "host", (o, v) => o.Imap.Host = v);
        loader.SetValue("email", "port", (o, v) => o.Imap.Port = int.Parse(v, CultureInfo.InvariantCulture));
        loader.SetValue("email", "ssl", (o, v) => o.Imap.Ssl = bool.Parse(v));
        loader.SetValue("email", "username", (o, v) => o.Imap.Username = v);
        loader.SetValue("email", "password", (o, v) => o.Imap.Password = new EncryptedString(v, true));
        loader.SetValue("email", "old_folder", (o, v) => o.Imap.OldFolder = v);
      }

      // Every key of [parameters] becomes a custom db value; for example, schema=X gives
      // Db["schema"] = "X".
      if (!constraint.IgnoreParameters)
      {
        var values = loader.MapAllValuesSection("parameters");
        foreach (var p in values)
        {
          Db[p.Key] = p.Value;
        }
      }
    }

    public void Save()
    {
      // A loader created without an object reads the current file, so keys this class does not
      // write stay in the saved file.
      var loader = new IniParametersLoader<Parameters>();
      SaveValues(loader);
      loader.Save();
    }

    protected virtual void SaveValues(IniParametersLoader<Parameters> loader)
    {
      loader.InsertValue("path", Path);
      loader.InsertValue("interval", Interval);
      loader.InsertValue("detailed_logging", DetailedLogging);

      loader.InsertValue("db", "host", Db.Host);
      loader.InsertValue("db", "port", Db.Port);
      loader.InsertValue("db", "sid", Db.ServiceName);
      loader.InsertValue("db", "username", Db.Username);
      loader.InsertValue("db", "password", Db.Password); // encrypted
      loader.InsertValue("db", "rollback", Db.Rollback);

      loader.InsertValue("email", "host", Imap.Host);
      loader.InsertValue("email", "port", Imap.Port);
      loader.InsertValue("email", "ssl", Imap.Ssl);
      loader.InsertValue("email", "username", Imap.Username);
      loader.InsertValue("email", "password", Imap.Password); // encrypted
      loader.InsertValue("email", "old_folder", Imap.OldFolder);

      // Custom values go to [parameters], where Load reads them back into Db.
      foreach (var p in Db.CustomRefValues)
      {
        loader.InsertValue("parameters", p.Key, p.Value);
      }
    }
  }
}
