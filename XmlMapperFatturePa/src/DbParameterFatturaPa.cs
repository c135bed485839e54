using System.Collections.Generic;
using XmlMapper.Crypt;

namespace XmlMapperFatturePa
{
    /// <summary>
    /// Connection settings of the Oracle database and the custom values that every imported row
    /// refers to (e.g. OPERATORE and STATO).
    /// </summary>
    public class DbParameterFatturaPa
    {
        private readonly Dictionary<string, string> _customRefValues = new Dictionary<string, string>();

        public string Host { get; set; }
        public int Port { get; set; } = 1521;
        public string ServiceName { get; set; }
        public string Username { get; set; }
        public EncryptedString Password { get; set; }

        /// <summary>
        /// When true every document is rolled back: a dry run.
        /// </summary>
        public bool Rollback { get; set; }

        /// <summary>
        /// Sets a custom reference value by name. Names are kept in upper case, as the reference columns
        /// name them, so "stato" and "STATO" are the same value.
        /// </summary>
        public string this[string name]
        {
            set
            {
                _customRefValues[name.ToUpperInvariant()] = value;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> CustomRefValues
        {
            get
            {
                return _customRefValues;
            }
        }
    }
}
