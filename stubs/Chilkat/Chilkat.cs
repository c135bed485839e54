/*
 * Stand-in for the Chilkat library, which is not served here, with only what AbstractXmlMap calls.
 * Global.UnlockBundle is the library's licence check: it refuses every code and no key exists.
 * Crypt2.VerifyP7M verifies the CMS signature of a .p7m file (DER, or the same as base64 text)
 * with BouncyCastle and writes the signed content to the output path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace Chilkat
{
  public class Global
  {
    /// <summary>
    /// Always false: the stand-in has no licence to grant.
    /// </summary>
    public bool UnlockBundle(string unlockCode)
    {
      return false;
    }
  }

  public class Crypt2
  {
    /// <summary>
    /// True, with the signed content written to outputPath, when every signer's signature
    /// verifies against its certificate in the file; false on any failure: the file is not CMS
    /// signed data, a signature does not verify or a certificate was not valid when it signed.
    /// </summary>
    public bool VerifyP7M(string p7mPath, string outputPath)
    {
      try
      {
        var signed = new CmsSignedData(ReadDer(File.ReadAllBytes(p7mPath)));
        var signers = signed.GetSignerInfos().GetSigners();
        var certificates = signed.GetCertificates();
        if (signed.SignedContent == null || signers.Count == 0)
        {
          return false;
        }
        foreach (SignerInformation signer in signers)
        {
          var certificate = certificates.EnumerateMatches(signer.SignerID).FirstOrDefault();
          if (certificate == null || !signer.Verify(certificate))
          {
            return false;
          }
        }
        using (var output = File.Create(outputPath))
        {
          signed.SignedContent.Write(output);
        }
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    private static byte[] ReadDer(byte[] content)
    {
      // DER signed data starts with a SEQUENCE tag; anything else is read as base64 text.
      if (content.Length > 0 && content[0] == 0x30)
      {
        return content;
      }
      var text = Encoding.ASCII.GetString(content);
      var base64 = string.Concat(text.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim()));
      return Convert.FromBase64String(base64);
    }
  }
}
