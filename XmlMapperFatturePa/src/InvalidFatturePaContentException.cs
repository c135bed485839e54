/*
 * Exception for an invoice file whose root node is not a recognised standard format; the Italian
 * message quotes the path and root node.
 */
using System;

namespace XmlMapperFatturePa
{
    public class InvalidFatturePaContentException : Exception
    {
        public InvalidFatturePaContentException(string path, string rootNode)
            : base(
                $"La fattura \"{path}\" non è in un formato standard valido " +
                $"(Nodo radice \"{rootNode}\")")
        {
        }
    }
}
