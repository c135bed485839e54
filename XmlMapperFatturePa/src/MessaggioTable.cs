/*
 * Builds and returns the mapping for the FPA_MESSAGGI table, matched at the document root. Its
 * columns draw on three sources: reference values named by key (file id, date, name, operator,
 * root node, state), two timestamp XPaths, and optional constant columns passed by the caller.
 */
using System;
using System.Collections.Generic;
using XmlMapper.Model;

namespace XmlMapperFatturePa
{
    public static class MessaggioTable
    {
        /// <param name="customRows">
        /// Colonne il cui valore è costante per tutti i records di questa tabella
        /// e coincide con il parametro Value
        /// </param>
        public static IBuildable Messaggio(IDictionary<string, string> customRows = null)
        {
            var fpaMessaggi = Table.Build("FPA_MESSAGGI")
                .SetXpath("/*");
            fpaMessaggi.AutoincrementKey("ID_MESSAGGIO");
            fpaMessaggi.Column("ID_FILE", typeof(decimal))
                .SetReferenceValue("ID_FILE");
            fpaMessaggi.Column("DATA_FILE", typeof(DateTime))
                .SetReferenceValue("DATA_FILE");
            fpaMessaggi.Column("NOME_FILE", null).SetReferenceValue("NOME_FILE_ID");
            fpaMessaggi.Column("DATA_ORA_RICEZIONE", typeof(DateTime))
                .SetXpath("/DataOraRicezione");
            fpaMessaggi.Column("DATA_ORA_CONSEGNA", typeof(DateTime))
                .SetXpath("/DataOraConsegna");
            fpaMessaggi.Column("OPERATORE", null).SetReferenceValue("OPERATORE");
            fpaMessaggi.Column("TIPO", null).SetReferenceValue("ROOT_NODE");
            fpaMessaggi.Column("STATO", null).SetReferenceValue("STATO");
            // When customRows is null or empty, only the fixed columns are mapped.
            if (customRows != null)
            {
                foreach (var column in customRows)
                {
                    fpaMessaggi.Column(column.Key, null)
                        .SetDefaultValue(column.Value);
                }
            }

            // The table is returned as IBuildable, so the caller finishes building it.
            return fpaMessaggi;
        }
    }
}
