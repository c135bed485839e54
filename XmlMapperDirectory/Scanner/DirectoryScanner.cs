using System;
using XmlMapper;
using XmlMapper.Dao;

namespace XmlMapperDirectory.Scanner
{
  /// <summary>
  /// Imports every document of a directory through the DAO; the failure of one document is written
  /// to the database and the scan goes on. Each document is then put aside.
  /// </summary>
  public class DirectoryScanner
  {
    private readonly IDao _dao;

    public bool DetailedLogging { get; set; }

    /// <summary>
    /// Running as a service, when DebugLog stays silent.
    /// </summary>
    public bool Debug { get; set; }

    public DirectoryScanner(IDao dao)
    {
      _dao = dao;
    }

    public void ExecuteDirectory(IDirectory directory)
    {
      foreach (var document in directory.Documents)
      {
        if (DetailedLogging)
        {
          Utils.DebugLog(this, string.Format("Importing \"{0}\"", document.FilePath), Debug);
        }
        try
        {
          _dao.Execute(document);
        }
        catch (Exception e)
        {
          _dao.LogErrorToDatabase(e, document.FilePath);
        }
        directory.PutAside(document);
      }
    }
  }
}
