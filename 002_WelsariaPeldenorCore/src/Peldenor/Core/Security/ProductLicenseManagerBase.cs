using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Globalization;
using System.Deployment.Application;
using Peldenor.Core.ComponentModel;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Core.Security
{
    /// <summary>
    /// Base class implementation for product license manager.
    /// </summary>
    public abstract class ProductLicenseManagerBase : BindingObjectBase<ProductLicenseManagerBase>
    {
        // Holds public RSA key (XML form) that is used to verify sent license key.
        private readonly string _publicKeyXml;

        // Holds service data from the license key.
        private Dictionary<string, string> _keyData;

        // Holds the key that the user has instered. Associated directly with the regitry value.
        private string _key = null;

        // Caches the user's name.
        private string _userName = null;

        #region Abstract members

        /// <summary>
        /// Gets name of the product.
        /// </summary>
        public abstract string ProductName
        {
            get;
        }

        /// <summary>
        /// Gets support's e-mail of the product.
        /// </summary>
        public abstract string SupportEmail
        {
            get;
        }

        /// <summary>
        /// Gets support's phone number of the product.
        /// </summary>
        public abstract string SupportPhone
        {
            get;
        }

        /// <summary>
        /// Gets path in Windows system registry of the current user where
        /// the license key is stored.
        /// </summary>
        protected abstract string RegistryKeyPath
        {
            get;
        }

        #endregion

        #region Public/protected members

        /// <summary>
        /// Parsed name/value pairs of the current key, with names lower-cased; empty when the key
        /// is missing, malformed or its signature fails to verify.
        /// </summary>
        protected Dictionary<string, string> KeyData
        {
            get
            {
                // Lazily parse key data only when needed
                if (_keyData == null)
                {
                    // GetKeyData also assigns _keyData itself, so this assignment only repeats
                    // that.
                    _keyData = GetKeyData(Key);
                }
                return _keyData;
            }
        }

        /// <summary>
        /// Gets version of the installed product.
        /// </summary>
        public virtual Version InstalledVersion
        {
            get
            {
                // A ClickOnce install reports the deployment version, which can differ from the
                // entry assembly's version.
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    return ApplicationDeployment.CurrentDeployment.CurrentVersion;
                }
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Gets the URL where the user may request the license key.
        /// </summary>
        public virtual Uri LicenseKeyUrl
        {
            get { return null; }
        }

        #region Protected/internal members

        /// <summary>
        /// Gets or sets a valid license key.
        /// The are no verifications made by the setter and the value is simply stored in the system registry.
        /// The user of this library should make sure that the key is a valid one prior to assigning it
        /// to this property.
        /// </summary>
        protected virtual string Key
        {
            get
            {
                // Lazily get the key from the system registry
                if (string.IsNullOrEmpty(_key))
                {
                    Microsoft.Win32.RegistryKey regKey = null;
                    try
                    {
                        regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                        if (regKey != null)
                        {
                            object oKey = regKey.GetValue(ProductName);
                            if (oKey != null)
                            {
                                _key = oKey.ToString();
                            }
                        }
                    }
                    finally
                    {
                        if (regKey != null)
                        {
                            regKey.Close();
                        }
                    }
                }
                return _key;
            }
            set
            {
                // Assigning the same value again skips the registry write, the cache reset and the
                // notifications.
                if (_key != value)
                {
                    Microsoft.Win32.RegistryKey regKey = null;
                    try
                    {
                        // A null value is stored as an empty string, because the registry value is
                        // always written and then read back as text.
                        _key = value ?? string.Empty;
                        regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                        if (regKey != null)
                        {
                            regKey.SetValue(ProductName, _key);
                        }
                        else
                        {
                            throw new ApplicationException("Failed to create registry subkey for license.");
                        }
                    }
                    finally
                    {
                        if (regKey != null)
                        {
                            regKey.Close();
                        }
                    }

                    // Clear cached values (and property-change notification)
                    _keyData = null;
                    // MinValue and -1 are the "not yet read" markers of the cached properties, so
                    // resetting them makes each one re-read the new key.
                    _expireDate = DateTime.MinValue;
                    _issueDate = DateTime.MinValue;
                    _maxVersion = -1;
                    _userName = null;

                    // Bindings are notified only after the caches are cleared, so handlers read
                    // values from the new key.
                    OnPropertyChanged(o => o.ExpireDate);
                    OnPropertyChanged(o => o.InstalledVersion);
                    OnPropertyChanged(o => o.IssueDate);
                    OnPropertyChanged(o => o.MaxVersion);
                    OnPropertyChanged(o => o.UserName);
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets name of the user, associated with this license.
        /// </summary>
        public string UserName
        {
            get
            {
                // Cached as empty when the key has no "user" entry, so the lookup runs only once
                // per key.
                if (_userName == null)
                {
                    string val;
                    if (KeyData.TryGetValue("user", out val))
                    {
                        _userName = val;
                    }
                    else
                    {
                        _userName = string.Empty;
                    }
                }
                return _userName;
            }
        }

        // Cached value of 'IssueDate'
        private DateTime _issueDate = DateTime.MinValue;

        /// <summary>
        /// Gets issue date of the license key.
        /// </summary>
        public DateTime IssueDate
        {
            get
            {
                // MinValue marks "not computed"; a missing entry caches MaxValue. A key whose own
                // date parses to MinValue is parsed again on each access.
                if (_issueDate == DateTime.MinValue)
                {
                    string val;
                    if (KeyData.TryGetValue("issuedate", out val))
                    {
                        // Throws FormatException on an unparsable date, whereas IsKeyValid only
                        // logs a warning for the same text.
                        _issueDate = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else
                    {
                        // A key without an issue date reports MaxValue, not MinValue.
                        _issueDate = DateTime.MaxValue;
                    }
                }
                return _issueDate;
            }
        }

        // Cached value of 'ExpireDate'
        private DateTime _expireDate = DateTime.MinValue;

        /// <summary>
        /// Gets expiration day of the key
        /// after that day the key is no longer valid.
        /// </summary>
        public DateTime ExpireDate
        {
            get
            {
                if (_expireDate == DateTime.MinValue)
                {
                    string val;
                    if (KeyData.TryGetValue("expiredate", out val))
                    {
                        _expireDate = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else
                    {
                        // A missing expiry date reads as MaxValue, so the key never expires; this
                        // matches IsKeyValid.
                        _expireDate = DateTime.MaxValue;
                    }
                }
                return _expireDate;
            }
        }

        // Cached value of 'MaxVersion'
        private float _maxVersion = -1;

        /// <summary>
        /// Gets maximum version of the product this key may be applied to.
        /// </summary>
        public float MaxVersion
        {
            get
            {
                // -1 marks "not computed"; if the key itself holds -1, it is parsed again on each
                // access.
                if (_maxVersion == -1)
                {
                    string val;
                    if (KeyData.TryGetValue("maxversion", out val))
                    {
                        _maxVersion = float.Parse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // A missing limit reads as MaxValue, so every version is allowed.
                        _maxVersion = float.MaxValue;
                    }
                }
                return _maxVersion;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicenseManagerBase"/> class.
        /// </summary>
        /// <param name="publicKeyXml">The public key (in XML form) used to verify the license key.</param>
        public ProductLicenseManagerBase(string publicKeyXml)
        {
            _publicKeyXml = publicKeyXml;
        }

        /// <summary>
        /// Validates the current license key or obtains a valid one if the current key is invalid.
        /// </summary>
        /// <returns>True if a valid license key is present or has been obtained. False if the user refuses to obtain a key or the key is invalid.</returns>
        public bool ValidateLicense()
        {
            // Validate the obtained key
            bool expired;
            // This checks the stored key. A key entered by the user is stored without being
            // checked here, so callers must check it before it is returned.
            if (!IsKeyValid(Key, out expired))
            {
                // Provide an opportunity for the user to obtain the valid license key
                string entered = GetKeyFromUser(expired);
                // A null or empty result means the user declined, and the stored key is left
                // unchanged.
                if (string.IsNullOrEmpty(entered))
                {
                    return false;
                }
                Key = entered;
            }
            return true;
        }

        protected Dictionary<string, string> GetKeyData(string key)
        {
            // This replaces the shared cache even when IsKeyValid checks a key other than the
            // stored one, so KeyData can describe a key that is not stored.
            _keyData = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(key))
            {
                // Init the RSA crypto service provider with the public key
                RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
                csp.FromXmlString(_publicKeyXml);

                // Verify the key. Key is contained in the form: '{data};sig={signature}', where
                // 'data' is base 64 encoded string formatted as: 'name_1=val_1;name_2=val_2...name_n=val_n',
                // 'sig' is base 64 encoded byte array of the computed signature for the key data.
                SHA1CryptoServiceProvider hasher = new SHA1CryptoServiceProvider();
                // A marker at index 0 means there is no data part, so such a key is rejected like
                // one with no marker.
                int sigIndex = key.IndexOf(";sig=");
                if (sigIndex > 0)
                {
                    string keyData = key.Substring(0, sigIndex);
                    string sigBase64 = key.Substring(sigIndex + 5);
                    // Try parse the key signature from base 64 string; Consider spaces a valid sig chars.
                    sigBase64 = sigBase64.Replace(" ", "+");
                    try
                    {
                        byte[] keyDataBytes = Convert.FromBase64String(keyData);
                        byte[] sigBytes = Convert.FromBase64String(sigBase64);
                        // Verify signature against key data
                        if (csp.VerifyData(keyDataBytes, hasher, sigBytes))
                        {
                            // Convert key data back to string
                            keyData = Encoding.UTF8.GetString(keyDataBytes);
                            // Split into separate name/value pairs
                            string[] opts = keyData.Split(';');
                            foreach(string o in opts)
                            {
                                // Then split each pair on equal char to get the name/value separately
                                string[] valPair = o.Split('=');
                                // Name and value must be contain proper characters in proper amount
                                if (valPair.Length != 1)
                                {
                                    _keyData[valPair[0].ToLowerInvariant()] = valPair[1];
                                }
                            }
                        }
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            return _keyData;
        }

        public bool IsKeyValid(string key, out bool expired)
        {
            bool keyIsValid = false;
            expired = false;
            Dictionary<string, string> keyData = GetKeyData(key);
            string val;
            // Make sure that the key contains product name and the name matches our product.
            if (keyData.TryGetValue("product", out val) && string.Compare(val, ProductName, true) == 0)
            {
                // Check if the generated key applies to this version
                bool versionOk = false;
                string sMaxVersion;
                if (!keyData.TryGetValue("maxversion", out sMaxVersion))
                {
                    // The key has no MaxVersion in it which means that it's good for all versions
                    versionOk = true;
                }
                else
                {
                    // Try to parse provided max. version
                    float maxVersion;
                    if (!float.TryParse(sMaxVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out maxVersion))
                    {
                        // An unparsable limit leaves versionOk false, so the key is rejected.
                        Tracer.WriteWarning("Invalid value for 'MaxVersion' ('{0}') in license key.", sMaxVersion);
                    }
                    else
                    {
                        // Only accept Major.Minor part of version for comparison
                        float version = float.Parse(InstalledVersion.Major + "." + InstalledVersion.Minor, CultureInfo.InvariantCulture);
                        if (version <= maxVersion)
                        {
                            versionOk = true;
                        }
                    }
                }
                // Check expiration date of the key
                if (versionOk)
                {
                    string sExpireDate;
                    //  Strictly speaking, key is invalid if the expire date is missing but it means that the key was issued for sale
                    //  so we keep it in the list of valid ones.
                    if (!keyData.TryGetValue("expiredate", out sExpireDate))
                    {
                        keyIsValid = true;
                    }
                    else
                    {
                        DateTime expireDate;
                        // Try to parse the expiration date 
                        if (!DateTime.TryParse(sExpireDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out expireDate))
                        {
                            Tracer.WriteWarning("Invalid value for 'ExpireDate' ('{0}') in license key.", sExpireDate);
                        }
                        else
                        {
                            // Only dates are compared, so the key stays valid through the whole
                            // expiry day. The day after it sets expired.
                            if (DateTime.Today.CompareTo(expireDate.Date) <= 0)
                            {
                                // Key has not expired yet - it is still valid
                                keyIsValid = true;
                            }
                            else
                            {
                                // The key has expired
                                expired = true;
                            }
                        }
                    }
                }
            }
            return keyIsValid;
        }

        /// <summary>
        /// Returns the key the user entered, or null or empty if the user cancelled. The expired
        /// flag lets the prompt tell an expired key from a missing or bad one.
        /// </summary>
        protected abstract string GetKeyFromUser(bool expired);

        #endregion
    }
}
