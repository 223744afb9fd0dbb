/*
 * Holds one RSA key as a constant XML key-value string for other code to load.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SolreNia
{
    internal static class SupportKey
    {
        /// <summary>
        /// Only the modulus and exponent elements are present, so this is public key material that
        /// can check signatures or encrypt but cannot sign or decrypt.
        /// </summary>
        internal const string Value =
            "<RSAKeyValue><Modulus>tp6lxdYfMVgUn9iFNZclvZL8eufzCvk08owT1hjlxyfukcbSHU5IUJxdfaStosrlbqKINMhwGP4fZ+WrIHBzTsTeHYZxDAHzAzvNxR3S73mryBmv0pXXPlcm707B8b2XrTLubqiuuvNg5C61X8vdl6FJmX3m5Nsri7czjeE7fCEUp0XotqIVtyF+bVvcyHR0nQARYHZuLLdlGxlMlnMJpfh7iAWStiD7a2sNgxhTRCvkjf3u5MMQ2Xj4eVElghdAz1fjQ0y/GvbiZv1jzZ20jq6vai9IXxsFqCcT4oQH7Woe/hXu0BIkADli/cBGeyNa2gohpWMZeo+e/4SJaozsTV09LCoUW89MqwEMY5FBpDfO501E0Y3l6aMHAdN78avGQ9XD1K1AuHR/3OuXCB5qRq3b9HGQVYjfA5xqjEnlKsb7l64chNjKnTlrxt87LtOlTI6TuPnlFj0BClqhsPfRKG9SKRFuQbcWS8b5ap5jisYj5YcaHl8v3kfIGtCOYPch</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
