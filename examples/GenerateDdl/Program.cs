using System;
using XmlMapperFatturePa;

namespace GenerateDdl
{
    /// <summary>
    /// Prints the Oracle DDL of the invoice and message mappings.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.Write(FatturaPaTable.FatturaPa().GenerateDdl());
            Console.Write(MessaggioTable.Messaggio().GenerateDdl());
        }
    }
}
