using System;
using System.Security.Cryptography;
using System.Text;

namespace Peldenor.Core.Security
{
    /// <summary>
    /// Provides methods for hashing strings.
    /// </summary>
    public class HashProvider
    {
        #region Member Variables

        /// <summary>
        /// Shared by all instances. The lock in GetHash serialises use because a hash object keeps
        /// state between calls.
        /// </summary>
        private static readonly SHA1CryptoServiceProvider _cryptoProvider = new SHA1CryptoServiceProvider();

        #endregion

        /// <summary>
        /// Gets the hash value of the specified string.
        /// </summary>
        /// <param name="data">The string to hash.</param>
        /// <returns>The base-64 encoded hash.</returns>
        public string GetHash(string data)
        {
            lock (_cryptoProvider)
            {
                // SHA-1 gives 20 bytes, so the result is always 28 base-64 characters. Null data
                // throws from GetBytes.
                return Convert.ToBase64String(_cryptoProvider.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }
    }
}
