/*
 * Reads conf.ini into memory, copies chosen keys into a target object through callbacks, and
 * writes values back. SetValue and MapAllValuesSection read the data; InsertValue and Save write
 * it. Save stores the whole in-memory data, including keys that were read from the file but never
 * changed.
 */
using IniParser;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using XmlMapper;
using IO = System.IO;

namespace XmlMapperFatturePaAbstractProgram
{
  public class IniParametersLoader<TBuildType>
    where TBuildType : class, new()
  {
    public readonly TBuildType Parameters;

    private readonly IniData _data;
    private readonly FileIniDataParser _parser = new FileIniDataParser();
    private readonly string _confFile;

    public IniParametersLoader(TBuildType anObject = null, string confFile = "conf.ini")
    {
      // The file path is relative to the assembly's directory, not the current working directory.
      _confFile = IO.Path.Combine(Utils.AssemblyDirectory, confFile);

      // set from ini
      if (!IO.File.Exists(_confFile))
      {
        // A missing file gives empty data, so every SetValue returns false and Save creates the
        // file.
        _data = new IniData();
      }
      else
      {
        _data = _parser.ReadFile(_confFile);
      }
      // Sections are not created on lookup, which is why InsertValue adds missing sections itself.
      _data.Configuration.AllowCreateSectionsOnFly = false;
      _data.Configuration.CaseInsensitive = true;
      _data.Configuration.AllowDuplicateKeys = false;
      _data.Configuration.AllowDuplicateSections = false;

      if (anObject == null)
      {
        Parameters = new TBuildType();
      }
      else
      {
        Parameters = anObject;
      }
    }

    /// <summary>
    /// Returns true only when the section exists and the key holds a non-blank value. Otherwise the
    /// action is not run and the target keeps its current value. A null section means the global
    /// keys that sit before any section. Exceptions from the action, such as a failed int.Parse,
    /// pass to the caller.
    /// </summary>
    public bool SetValue(string section, string key, Action<TBuildType, string> action)
    {
      bool ok = false;
      KeyDataCollection collection;
      if (section == null)
      {
        collection = _data.Global;
      }
      else
      {
        collection = _data[section];
      }

      ok = collection != null;
      if (ok)
      {
        var value = collection[key];
        ok = !string.IsNullOrWhiteSpace(value);
        if (ok)
        {
          action(Parameters, value);
        }
      }
      return ok;
    }

    public bool SetValue(string key, Action<TBuildType, string> action)
    {
      return SetValue(null, key, action);
    }

    /// <summary>
    /// A missing section gives an empty dictionary instead of null.
    /// </summary>
    public IDictionary<string, string> MapAllValuesSection(string section)
    {
      KeyDataCollection data = _data[section];
      if (data != null)
      {
        return data.ToDictionary(k => k.KeyName, k => k.Value);
      }
      return new Dictionary<string, string>();
    }

    public void InsertValue(string key, object value)
    {
      InsertValue(null, key, value);
    }

    public void InsertValue(string section, string key, object value)
    {
      KeyDataCollection collection;
      if (section == null)
      {
        collection = _data.Global;
      }
      else
      {
        if (_data.Sections.ContainsSection(section))
        {
          collection = _data[section];
        }
        else
        {
          _data.Sections.AddSection(section);
          collection = _data[section];
        }
      }
      // Values are stored as text: an int 5000 becomes "5000" and true becomes "True", which
      // bool.Parse reads back. A null value is stored as null.
      collection[key] = value == null ? null : value.ToString();
    }

    public void Save()
    {
      _parser.WriteFile(_confFile, _data);
    }
  }
}
