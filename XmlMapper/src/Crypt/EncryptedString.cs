/*
 * Holds a clear-text string that is stored encrypted under a class-wide passphrase. The
 * constructor decrypts by default, the implicit conversion takes a string as clear text, and
 * ToString encrypts the text again through CryptUtil.
 */
namespace XmlMapper.Crypt
{
    public class EncryptedString
    {
        private const string _secret = "SECRET_PLACEHOLDER";

        public string Value { get; private set; }

        /// <param name="encrypted">set to false to load a clear password string as if it were encrypted</param>
        public EncryptedString(string value, bool encrypted = true)
        {
            if (encrypted)
            {
                // An empty or null input yields CryptUtil's error marker rather than an exception.
                Value = CryptUtil.Decrypt(value, _secret);
            }
            else
            {
                Value = value;
            }
        }

        /// <summary>
        /// Allows creation of EncryptedString from a normal string (e.g. EncryptedString e = "blah";)
        /// </summary>
        public static implicit operator EncryptedString(string value)
        {
            return new EncryptedString(value, encrypted: false);
        }

        /// <summary>
        /// Encrypts this string with the universal secret.
        /// </summary>
        public override string ToString()
        {
            // A fresh IV on each call makes the output differ every time, yet each result decrypts
            // to Value. An empty Value throws.
            return CryptUtil.Encrypt(this.Value, _secret);
        }
    }
}
