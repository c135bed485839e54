using XmlMapper.Crypt;

namespace XmlMapperDirectory.Dto
{
  /// <summary>
  /// The IMAP mailbox to import from, and the folder where its handled messages go.
  /// </summary>
  public class EmailConfiguration
  {
    public string Host { get; set; }
    public int Port { get; set; }
    public bool Ssl { get; set; }
    public string Username { get; set; }
    public EncryptedString Password { get; set; }
    public string OldFolder { get; set; }
  }
}
