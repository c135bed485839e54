/*
 * Stand-in for the Chilkat library, which is not served here, with only what AbstractXmlMap calls.
 * Global.UnlockBundle is the library's licence check: it refuses every code and no key exists, so
 * the bundle is never unlocked. A locked library fails every call: Crypt2.VerifyP7M verifies
 * nothing, returns false and writes nothing, so every .p7m file is refused.
 */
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
    /// Always false, with nothing written to outputPath: the bundle is locked.
    /// </summary>
    public bool VerifyP7M(string p7mPath, string outputPath)
    {
      return false;
    }
  }
}
