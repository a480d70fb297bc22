using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Peldenor.Core.Properties;
using Peldenor.Core.Security.Cryptography;

namespace Peldenor.Core.Security.Cryptography
{
    /// <summary>
    /// Provides encryption/decryption methods for a private key.
    /// </summary>
    public class CryptoService
    {
        #region Constants

        /// <summary>
        /// A public key.
        /// </summary>
        private const string DEFAULT_PUBLIC_KEY_XML = "<RSAKeyValue><Modulus>oodoK6XlFnlJrByI+2olSShG2kLifpshJPDNZkgaJ+eDW6gHodEMYMnUMBxNIv06QE4S/il+9DO4jRl3QWPUmrSLjwyXYhcJnpLUMVGgDWjZJ6XECEV3kAxxAEjVIeYAJ4k2+dSdNnMB4jXXHOOB+/bOwZIDU6/KLfQ2xUqVgZk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        #endregion

        #region Member Variables

        private readonly string _keyXml;
        private bool? _hasPrivateKey;

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether this instance has a private key.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has a private key; otherwise, <c>false</c>.
        /// </value>
        public bool HasPrivateKey
        {
            get
            {
                if (!_hasPrivateKey.HasValue)
                {
                    using (var provider = new RSACryptoServiceProvider())
                    {
                        try
                        {
                            provider.FromXmlString(_keyXml);
                            _hasPrivateKey = !provider.PublicOnly;
                        }
                        catch (CryptographicException)
                        {
                            _hasPrivateKey = false;
                        }
                    }
                }

                return _hasPrivateKey.Value;
            }
        }

        #endregion

        #region Constructors

        /// <overloads>
        /// <summary>
        /// Initializes a new instance of the <see cref="CryptoService"/> class.
        /// </summary>
        /// </overloads>
        /// <summary>
        /// Initializes a new instance of the <see cref="CryptoService"/> class using a public key.
        /// </summary>
        public CryptoService()
        {
            _keyXml = DEFAULT_PUBLIC_KEY_XML;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CryptoService"/> class using a specified key.
        /// </summary>
        /// <param name="keyXml">The key in Xml format.</param>
        /// <exception cref="ObjectNullOrEmptyException"><paramref name="keyXml" /> is <see langword="null" />.-or- <paramref name="keyXml" /> is empty.</exception>
        public CryptoService(string keyXml)
        {
            if (string.IsNullOrWhiteSpace(keyXml))
            {
                throw new ObjectNullOrEmptyException("keyXml");
            }

            _keyXml = keyXml;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Encrypts a string using the specified provider key and writes it to a file.
        /// </summary>
        /// <param name="text">The text to encrypt.</param>
        /// <param name="file">The file to write the encrypted string to.</param>
        /// <exception cref="ObjectNullOrEmptyException"><paramref name="text" /> is <see langword="null" />.-or- <paramref name="text" /> is empty.-or- <paramref name="file" /> is <see langword="null" />.-or- <paramref name="file" /> is empty.</exception>
        /// <exception cref="CryptoException">An encryption error occurred.</exception>
        public void Encrypt(string text, string file)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ObjectNullOrEmptyException("text");
            }

            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ObjectNullOrEmptyException("file");
            }

            // Write the data to a file.
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                Encrypt(text, stream, false);
            }
        }

        /// <summary>
        /// Encrypts a string using the specified provider key, and returns the encrypted string.
        /// </summary>
        /// <param name="text">The text to encrypt.</param>
        /// <returns>The encrypted string.</returns>
        /// <exception cref="ObjectNullOrEmptyException"><paramref name="text" /> is <see langword="null" />.-or- <paramref name="text" /> is empty.</exception>
        /// <exception cref="CryptoException">An encryption error occurred.</exception>
        public string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ObjectNullOrEmptyException("text");
            }

            using (var stream = new MemoryStream())
            {
                return Encrypt(text, stream, true);
            }
        }

        /// <summary>
        /// Decrypts a file using the specified provider key.
        /// </summary>
        /// <param name="file">The file that has the encrypted data.</param>
        /// <returns>The decrypted string.</returns>
        /// <exception cref="ObjectNullOrEmptyException"><paramref name="file" /> is <see langword="null" />.-or- <paramref name="file" /> is empty.</exception>
        /// <exception cref="CryptoException">A decryption error occurred.</exception>
        public string DecryptFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ObjectNullOrEmptyException("file");
            }

            // Read the data from file.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                return DecryptStream(stream);
            }
        }

        /// <summary>
        /// Decrypts a string using the specified provider key.
        /// </summary>
        /// <param name="encryptedString">The encrypted string to decrypt.</param>
        /// <returns>The decrypted string.</returns>
        /// <exception cref="ObjectNullOrEmptyException"><paramref name="encryptedString" /> is <see langword="null" />.-or- <paramref name="encryptedString" /> is empty.</exception>
        /// <exception cref="CryptoException">A decryption error occurred.</exception>
        public string DecryptString(string encryptedString)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                throw new ObjectNullOrEmptyException("encryptedString");
            }

            // The data is base 64 encoded for transport, so decode it.
            using (var stream = new MemoryStream(Convert.FromBase64String(encryptedString)))
            {
                return DecryptStream(stream);
            }
        }

        /// <summary>
        /// Signs the text using the provider key.
        /// </summary>
        /// <param name="text">The text to sign.</param>
        /// <returns>A base-64 string representing the signed text.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="text" /> is <see langword="null" />.</exception>
        /// <exception cref="CryptoException">A signing error occurred.</exception>
        public string SignData(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            try
            {
                using (var sha256 = new SHA256CryptoServiceProvider())
                    using (var provider = new RSACryptoServiceProvider())
                    {
                        provider.FromXmlString(_keyXml);
                        byte[] originalData = Encoding.UTF8.GetBytes(text);
                        return Convert.ToBase64String(provider.SignData(originalData, sha256));
                    }
            }
            catch (Exception ex)
            {
                throw new CryptoException(Resources.CryptoServiceSigningError, ex);
            }
        }

        /// <summary>
        /// Verifies the text sigature matches the original text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="signature">The signature.</param>
        /// <returns>
        /// <c>true</c> if the signatures match, otherwise <c>false</c>.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="text" /> is <see langword="null" />. -or- <paramref name="signature" /> is <see langword="null" />.</exception>
        /// <exception cref="CryptoException">A verification error occurred.</exception>
        public bool VerifyData(string text, string signature)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            if (signature == null)
            {
                throw new ArgumentNullException("signature");
            }

            try
            {
                using (var provider = new RSACryptoServiceProvider())
                {
                    provider.FromXmlString(_keyXml);
                    byte[] originalData = Encoding.UTF8.GetBytes(text);
                    byte[] signedData = Convert.FromBase64String(signature);

                    return provider.VerifyData(originalData, new SHA256CryptoServiceProvider(), signedData);
                }
            }
            catch (FormatException)
            {
                // The automatic conversion from Base64 String may raise exceptions that should be treated as non-verification
                return false;
            }
            catch (Exception ex)
            {
                throw new CryptoException(Resources.CryptoServiceVerificationError, ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Encrypts the specified string using the key provider.
        /// </summary>
        /// <param name="text">The text to encrypt.</param>
        /// <param name="stream">The target <see cref="Stream"/>.</param>
        /// <param name="returnEncryptedString">If set to <c>true</c> the return value will be the encrypted string.</param>
        /// <returns>The encrypted string (base 64), or <c>null</c> if <paramref name="returnEncryptedString"/> is <c>false</c>.</returns>
        /// <exception cref="CryptoException">Thrown if an error occurs during encryption.</exception>
        private string Encrypt(string text, Stream stream, bool returnEncryptedString)
        {
            try
            {
                // Wrap up the resources in using blocks for when the operation is done, they are disposed of properly.
                using (var aesProvider = new AesCryptoServiceProvider())
                        using (var provider = new RSACryptoServiceProvider())
                        {
                            provider.FromXmlString(_keyXml);

                            // Write the encrypted key to the stream.
                            byte[] encryptedKey = provider.Encrypt(aesProvider.Key, true);
                            byte[] encryptedIV = provider.Encrypt(aesProvider.IV, true);

                            stream.Write(encryptedKey, 0, encryptedKey.Length);
                            stream.Write(encryptedIV, 0, encryptedIV.Length);

                            // Encrypt the data using the crypto service and write it to the stream.
                            var transformEnc = aesProvider.CreateEncryptor();

                            using (var encryptor = new CryptoStream(stream, transformEnc, CryptoStreamMode.Write))
                                using (var encryptWriter = new StreamWriter(encryptor))
                                {
                                    encryptWriter.Write(text);

                                    // If we are supposed to return the encryped string, read it from the stream.
                                    if (returnEncryptedString)
                                    {
                                        encryptWriter.Flush();
                                        encryptor.FlushFinalBlock();

                                        // Set the stream position back to the beginning.
                                        stream.Seek(0, SeekOrigin.Begin);

                                        // Read the bytes from the stream.
                                        var bytes = new byte[stream.Length];
                                        stream.Read(bytes, 0, (int)stream.Length);

                                        // Return the encrypted string (base 64)
                                        return Convert.ToBase64String(bytes);
                                    }
                                }
                        }

                return null;
            }
            catch (Exception ex)
            {
                throw new CryptoException(Resources.CryptoServiceEncryptionError, ex);
            }
        }

        /// <summary>
        /// Decrypts a stream using the specified provider and returns a string.
        /// </summary>
        /// <param name="stream">The encrypted <see cref="Stream" />.</param>
        /// <returns>The decrypted string.</returns>
        /// <exception cref="CryptoException">Thrown if an error occurs during encryption.</exception>
        private string DecryptStream(Stream stream)
        {
            try
            {
                // Wrap up the resources in using blocks for when the operation is done, they are disposed of properly.
                using (var aesProvider = new AesCryptoServiceProvider())
                    using (var provider = new RSACryptoServiceProvider())
                    {
                        provider.FromXmlString(_keyXml);

                        // Read..Decrypt the symmetric key and set the AES provider.
                        var encryptedKey = new byte[provider.KeySize / 8];
                        var encryptedIV = new byte[provider.KeySize / 8];

                        stream.Read(encryptedKey, 0, encryptedKey.Length);
                        stream.Read(encryptedIV, 0, encryptedIV.Length);

                        aesProvider.Key = provider.Decrypt(encryptedKey, true);
                        aesProvider.IV = provider.Decrypt(encryptedIV, true);

                        // Decrypt the data using the crypto services and writer it to a string.
                        var transformDec = aesProvider.CreateDecryptor();

                        using (var decryptor = new CryptoStream(stream, transformDec, CryptoStreamMode.Read))
                            using (var decryptReader = new StreamReader(decryptor))
                            {
                                return decryptReader.ReadToEnd();
                            }
                    }
            }
            catch (Exception ex)
            {
                throw new CryptoException(Resources.CryptoServiceDecryptionError, ex);
            }
        }

        #endregion
    }
}
