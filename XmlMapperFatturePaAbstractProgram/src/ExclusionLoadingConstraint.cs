/*
 * Records which settings were already given on the command line, so Parameters.Load skips them in
 * the file. Named flags cover groups of settings, the indexer covers single keys, and unknown keys
 * read as false.
 */
using System.Collections.Generic;

namespace XmlMapperFatturePaAbstractProgram
{
  public class ExclusionLoadingConstraint
  {
    private Dictionary<string, bool> _ignoreCustomGlobalParameter = new Dictionary<string, bool>();

    public bool IgnorePathOrEmail { get; set; }
    public bool IgnoreDb { get; set; }
    public bool IgnoreParameters { get; set; }

    public bool this[string index]
    {
      get
      {
        return _ignoreCustomGlobalParameter.ContainsKey(index) && _ignoreCustomGlobalParameter[index];
      }
      set
      {
        _ignoreCustomGlobalParameter[index] = value;
      }
    }
  }
}
