using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Peldenor.Core.Security
{
    /// <summary>
    /// Generates license keys for products.
    /// </summary>
    public class ProductLicenseGenerator
    {
        /// <summary>
        /// Must contain the private key; this is not checked until SignHash runs in GetLicenseKey.
        /// </summary>
        private string _privateKeyXml;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicenseGenerator"/> class.
        /// </summary>
        /// <param name="privateKeyXml">The private key.</param>
        public ProductLicenseGenerator(string privateKeyXml)
        {
            _privateKeyXml = privateKeyXml;
        }

        /// <summary>
        /// Gets a license key using the specified username, license duration, and product information.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns>The license key.</returns>
        public string GetLicenseKey(string productName, string userName)
        {
            // A null version and a zero duration leave out MaxVersion and ExpireDate, giving a
            // license with no version limit and no expiry.
            return GetLicenseKey(productName, userName, null, TimeSpan.Zero);
        }

        /// <summary>
        /// Gets a license key using the specified username, license duration, and product information.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="maxVersion">The max product version.</param>
        /// <param name="duration">The license duration.</param>
        /// <returns>The license key.</returns>
        public string GetLicenseKey(string productName, string userName, string maxVersion, TimeSpan duration)
        {
            // Make sure our code strings don't have padded surrounding whitespaces.
            productName = productName.Trim();
            // Trimming happens before validation, so a whitespace-only name is rejected as empty.
            // A null name fails at Trim before validation.
            string errorMessage;
            if (!IsValidProduct(productName, out errorMessage))
            {
                throw new ArgumentException(errorMessage, "productName");
            }

            userName = userName.Trim();
            if (!IsValidUsername(userName, out errorMessage))
            {
                throw new ArgumentException(errorMessage, "userName");
            }

            // Null is allowed and means no version limit.
            maxVersion = maxVersion == null ? null : maxVersion.Trim();
            if (!IsValidMaxVersion(maxVersion, out errorMessage))
            {
                throw new ArgumentException(errorMessage, "maxVersion");
            }

            if (!IsValidDuration(duration, out errorMessage))
            {
                throw new ArgumentException(errorMessage, "duration");
            }

            // Local date with the time dropped. Dates are written with the current culture's short
            // format, so the text depends on the machine that generates the key.
            var issueDate = DateTime.Now.Date;

            // Build a license data dictionary.
            var data = new Dictionary<string, string>
                       {
                           {"Product", productName},
                           {"User", userName},
                           {"IssueDate", issueDate.ToShortDateString()}
                       };

            if (!string.IsNullOrEmpty(maxVersion))
            {
                data["MaxVersion"] = maxVersion;
            }

            if (duration != TimeSpan.Zero)
            {
                // Example: a 30-day duration issued on day D gives ExpireDate D + 30; 1.5 days
                // lands at noon of the next day, so the short date is D + 1.
                data["ExpireDate"] = issueDate.Add(duration).ToShortDateString();
            }

            // Format the output string of license data.
            var builder = new StringBuilder();

            foreach (string key in data.Keys)
            {
                if (builder.Length != 0)
                {
                    builder.Append(';');
                }

                // Entries are joined as key=value with ';' between them, e.g.
                // Product=A;User=B;IssueDate=..., without escaping values.
                builder.AppendFormat("{0}={1}", key, data[key]);
            }
            string licenseData = builder.ToString();

            // Create the CspParameters and the RSA provider.
            var parameters = new CspParameters(1)
            {
                KeyContainerName = "PeldenorLicenseKeyContainer",
                Flags = CspProviderFlags.UseMachineKeyStore
            };

            // Provider type 1 (PROV_RSA_FULL) with a named container in the machine key store.
            // FromXmlString then loads the supplied key into it.
            var provider = new RSACryptoServiceProvider(parameters);
            provider.FromXmlString(_privateKeyXml);

            // Encode\Hash\Sign the license data.
            byte[] header = Encoding.UTF8.GetBytes(licenseData);
            // Despite the name, this is the raw UTF-8 data, not a hash. The same bytes are both
            // digested and base-64 encoded.
            byte[] hashedHeader = header;

            var signatureProvider = new SHA1CryptoServiceProvider();
            byte[] digest = signatureProvider.ComputeHash(hashedHeader);

            // The OID must name the algorithm that made the digest. A verifier must SHA-1 hash the
            // decoded data part.
            byte[] signature = provider.SignHash(digest, CryptoConfig.MapNameToOID("SHA1"));

            // Format the final output string: Data + Signature.
            string headerAsBase64String = Convert.ToBase64String(hashedHeader);
            string signatureAsBase64String = Convert.ToBase64String(signature);
            // Format: base64(data) + ";sig=" + base64(signature). Base 64 never contains ';', so
            // the first ";sig=" always marks the split.
            string licenseKey = headerAsBase64String + ";sig=" + signatureAsBase64String;

            return licenseKey;
        }

        /// <summary>
        /// Determines whether the specified value is a valid product name.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="errorMessage">An output string that returns an error message.</param>
        /// <returns>
        /// 	<c>true</c> if the specified value is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidProduct(string value, out string errorMessage)
        {
            errorMessage = null;

            // No trimming here; GetLicenseKey trims before calling.
            if (string.IsNullOrEmpty(value))
            {
                errorMessage = "Value is required.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified value is a valid username.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="errorMessage">An output string that returns an error message.</param>
        /// <returns>
        /// 	<c>true</c> if the specified value is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidUsername(string value, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrEmpty(value))
            {
                errorMessage = "Value is required.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified value is a valid max version.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="errorMessage">An output string that returns an error message.</param>
        /// <returns>
        /// 	<c>true</c> if the specifed value is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidMaxVersion(string value, out string errorMessage)
        {
            errorMessage = null;
            float result;

            // Null or empty means no limit. The value must parse as a float in the current
            // culture, e.g. "2.5" passes but "2.0.1" fails.
            if (!string.IsNullOrEmpty(value) && !float.TryParse(value, out result))
            {
                errorMessage = "Invalid format.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified value is a valid duration in days.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="errorMessage">An output string that returns an error message.</param>
        /// <returns>
        /// 	<c>true</c> if the specified value is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidDuration(string value, out string errorMessage)
        {
            errorMessage = null;

            if (!string.IsNullOrEmpty(value))
            {
                int days;

                // Takes a day count as text: "30" passes; "0", "-5" and "abc" fail; empty means no
                // expiry.
                if (!int.TryParse(value, out days) || days < 1)
                {
                    errorMessage = "Must be a positive integer greater than zero.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified value is a valid timespan representing the duration of a license.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="errorMessage">An output string that returns an error message.</param>
        /// <returns>
        /// 	<c>true</c> if the specified value is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidDuration(TimeSpan value, out string errorMessage)
        {
            errorMessage = null;

            // Zero means no expiry. Any other value under one day is rejected, including negatives
            // and e.g. 12 hours, while 1.5 days passes.
            if (value != TimeSpan.Zero && value.TotalDays < 1)
            {
                errorMessage = "Must be at least one day.";
                return false;
            }

            return true;
        }
    }
}
