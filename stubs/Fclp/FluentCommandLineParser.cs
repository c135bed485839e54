/*
 * Stand-in for the FluentCommandLineParser library, which NuGet does not serve here. It holds only
 * what AbstractProgram calls. Options are written "--name value", "-name value" or "/name value",
 * or with "=" as "--name=value". A bool option given alone means true. An option that was not set
 * up goes to AdditionalOptionsFound (name without dashes, value). A value that does not convert to
 * the option's type sets HasErrors, and then no callback runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fclp
{
  public class FluentCommandLineParser
  {
    private static readonly Regex _optionRegex = new Regex(@"^(?:--?|/)([A-Za-z_][A-Za-z0-9_]*)(?:=(.*))?$", RegexOptions.Singleline);

    private readonly List<IOption> _options = new List<IOption>();

    public bool IsCaseSensitive { get; set; } = true;

    public CommandLineOption<T> Setup<T>(string name)
    {
      var option = new CommandLineOption<T>(name);
      _options.Add(option);
      return option;
    }

    public ParserResult Parse(string[] args)
    {
      var result = new ParserResult();
      var callbacks = new List<Action>();
      var comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
      for (int i = 0; i < args.Length; i++)
      {
        var match = _optionRegex.Match(args[i]);
        if (!match.Success)
        {
          result.HasErrors = true;
          continue;
        }
        string name = match.Groups[1].Value;
        string value = match.Groups[2].Success ? match.Groups[2].Value : null;
        var option = _options.FirstOrDefault(o => string.Equals(o.Name, name, comparison));
        bool nextIsValue = i + 1 < args.Length && !_optionRegex.IsMatch(args[i + 1]);
        if (option == null)
        {
          if (value == null && nextIsValue)
          {
            value = args[++i];
          }
          result.Additional.Add(new KeyValuePair<string, string>(name, value));
          continue;
        }
        if (value == null)
        {
          if (option.IsBool)
          {
            bool unused;
            value = nextIsValue && bool.TryParse(args[i + 1], out unused) ? args[++i] : "true";
          }
          else if (i + 1 < args.Length)
          {
            value = args[++i];
          }
        }
        Action callback;
        if (value != null && option.TryBind(value, out callback))
        {
          callbacks.Add(callback);
        }
        else
        {
          result.HasErrors = true;
        }
      }
      if (!result.HasErrors)
      {
        callbacks.ForEach(c => c());
      }
      return result;
    }
  }

  internal interface IOption
  {
    string Name { get; }
    bool IsBool { get; }
    bool TryBind(string value, out Action callback);
  }

  public class CommandLineOption<T> : IOption
  {
    private Action<T> _callback = v => { };

    public string Name { get; }

    bool IOption.IsBool => typeof(T) == typeof(bool);

    internal CommandLineOption(string name)
    {
      Name = name;
    }

    public CommandLineOption<T> Callback(Action<T> callback)
    {
      _callback = callback;
      return this;
    }

    bool IOption.TryBind(string value, out Action callback)
    {
      callback = null;
      T converted;
      try
      {
        converted = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
      }
      catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
      {
        return false;
      }
      callback = () => _callback(converted);
      return true;
    }
  }

  public class ParserResult
  {
    internal readonly List<KeyValuePair<string, string>> Additional = new List<KeyValuePair<string, string>>();

    public bool HasErrors { get; internal set; }

    /// <summary>
    /// Always false in this stub, unlike the library, which reports true when its help option was
    /// given.
    /// </summary>
    public bool HelpCalled => false;

    public IEnumerable<KeyValuePair<string, string>> AdditionalOptionsFound => Additional;
  }
}
