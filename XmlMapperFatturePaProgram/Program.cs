/*
 * An entry point that hands the command-line arguments to AbstractProgram.DoMain.
 */
using XmlMapperFatturePaAbstractProgram;

namespace XmlMapperFatturePaProgram
{
  public class Program : AbstractProgram
  {
    public static void Main(string[] args)
    {
      new Program().DoMain(args);
    }
  }
}
