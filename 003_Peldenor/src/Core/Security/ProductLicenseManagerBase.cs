/*
 * Checks a signed license key and exposes the fields it carries. A key is base64 data, then
 * ";sig=", then a base64 signature. GetKeyData verifies that signature with the embedded RSA
 * public key over SHA-1, and only if it verifies splits the decoded text into name=value pairs.
 * ValidateLicense tests the stored Key through IsKeyValid, which requires a matching product, an
 * allowed major.minor version and an unexpired date, and otherwise asks the subclass for a new
 * key. UserName, IssueDate, ExpireDate and MaxVersion parse lazily from the cached KeyData.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Core.Security
{
	abstract class ProductLicenseManagerBase
	{
		const string _publicKeyXml = @"<RSAKeyValue><Modulus>whm2PdYgCHd/m9Qj9u4+P8IakUem9CF9VL6wSUNOkRu8+ZVKb4PwRLmxRzmZCDi03E3yNFquXGIALH0yOw96KeLiiZ4OCfM5aiEa35TWQgnLRA900TMM309E/b2gaiH5hQKESqP42sowPz8sccX8mOI90BSjv7V6pJyVb8FzU4U=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		Dictionary<string, string> _keyData;
		string _userName;

		public abstract string ProductName { get; }

		public abstract Assembly ProductMainAssembly { get; }

		public abstract Uri LicenseKeyUrl { get; }

		public abstract string SupportEmail { get; }

		protected abstract string Key { get; set; }

		DateTime _issueDate = DateTime.MinValue;
		DateTime _expireDate = DateTime.MinValue;
		/// <summary>
		/// -1 marks "not read yet"; a missing entry is cached as float.MaxValue so the lookup runs
		/// only once.
		/// </summary>
		float _maxVersion = -1f;

		protected Dictionary<string, string> KeyData
		{
			get
			{
				if ( _keyData == null )
				{
					_keyData = GetKeyData(Key);
				}

				return _keyData;
			}
		}

		public string UserName
		{
			get
			{
				if ( _userName == null )
				{
					string value;
					if ( KeyData.TryGetValue("user", out value) )
					{
						_userName = value;
					}
					else
					{
						_userName = string.Empty;
					}
				}

				return _userName;
			}
		}

		public DateTime IssueDate
		{
			get
			{				
				if ( _issueDate == DateTime.MinValue )
				{
					string value;
					if ( KeyData.TryGetValue("issuedate", out value) )
					{
						_issueDate = DateTime.Parse(value, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), DateTimeStyles.AssumeLocal);
					}
					else
					{
						// A missing issuedate is cached as DateTime.MaxValue, which also stops the
						// lookup from repeating.
						_issueDate = DateTime.MaxValue;
					}
				}

				return _issueDate;
			}
		}

		public DateTime ExpireDate
		{
			get
			{
				if ( _expireDate == DateTime.MinValue )
				{
					string value;
					if ( KeyData.TryGetValue("expiredate", out value) )
					{
						_expireDate = DateTime.Parse(value, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), DateTimeStyles.AssumeLocal);
					}
					else
					{
						_expireDate = DateTime.MaxValue;
					}
				}

				return _expireDate;
			}
		}

		public float MaxVersion
		{
			get
			{
				if ( _maxVersion == -1f )
				{
					string value;
					if ( KeyData.TryGetValue("maxversion", out value) )
					{
						_maxVersion = float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
					}
					else
					{
						_maxVersion = float.MaxValue;
					}
				}

				return _maxVersion;
			}
		}

		protected abstract string GetKeyFromUser(bool expired);

		public bool ValidateLicense()
		{
			bool expired;
			if ( !IsKeyValid(Key, out expired) )
			{
				string key = GetKeyFromUser(expired);
				if ( string.IsNullOrEmpty(key) )
				{
					return false;
				}
				// A non-empty key from the user is stored through the Key setter and the method
				// reports success.
				Key = key;
			}

			return true;
		}

		protected Dictionary<string, string> GetKeyData(string key)
		{
			// Assigning the field as well as returning it means every call, including IsKeyValid
			// on another key, replaces the cache read by KeyData and the lazy properties.
			_keyData = new Dictionary<string, string>();

			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(_publicKeyXml);

			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();

			int sigIndex = key.IndexOf(@";sig=");
			// The marker must have data before it, so a key starting with ";sig=" or lacking it
			// yields an empty dictionary.
			if ( sigIndex > 0 )
			{
				string data = key.Substring(0, sigIndex);
				// 5 is the length of ";sig=", so sig begins right after the marker.
				string sig = key.Substring(sigIndex + 5);

				sig = sig.Replace(" ", "+"); // Work-around for E-Junkie's replacing the + with spaces (because of the form encoding)
				
				// A FormatException from bad base64 in either part is swallowed below, leaving the
				// dictionary empty, as a signature mismatch does.
				try
				{
					byte[] dataBytes = Convert.FromBase64String(data);
					byte[] sigBytes = Convert.FromBase64String(sig);
					bool isKeyValid = rsa.VerifyData(dataBytes, sha1, sigBytes);
					
					if ( isKeyValid )
					{
						data = Encoding.UTF8.GetString(dataBytes);

						string[] pairs = data.Split(';');
						foreach ( string pair in pairs )
						{
							string[] keyValue = pair.Split('=');

							// A pair without "=" is skipped; with several "=" only the second
							// piece is kept, so "a=b=c" stores "b" under "a".
							if ( keyValue.Length != 1 )
							{
								// Names are lowercased, so lookups elsewhere use lowercase keys
								// such as "expiredate".
								_keyData[keyValue[0].ToLowerInvariant()] = keyValue[1];
							}
						}
					}
				}
				catch ( FormatException )
				{
				}
			}

			return _keyData;
		}

		public bool IsKeyValid(string key, out bool expired)
		{
			bool isValid = false;
			expired = false;

			Dictionary<string, string> keyData = GetKeyData(key);
			AssemblyName name = ProductMainAssembly.GetName();

			string product;
			// The product match ignores case; a missing product entry makes the key invalid
			// without setting expired.
			if ( keyData.TryGetValue("product", out product) && string.Compare(product, ProductName, true) == 0 )
			{
				bool isVersionOk = false;

				string maxVersion;
				if ( !keyData.TryGetValue("maxversion", out maxVersion) )
				{
					isVersionOk = true;
				}
				else
				{
					float maxVersionFloat;
					// An unparseable maxversion is logged and leaves isVersionOk false.
					if ( !float.TryParse(maxVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out maxVersionFloat) )
					{
						Tracer.WriteWarning("Invalid value for 'MaxVersion' ('{0}') in license key.", maxVersion);
					}
					else
					{
						float v = float.Parse(name.Version.Major + "." + name.Version.Minor, CultureInfo.InvariantCulture);
						if ( v <= maxVersionFloat )
						{
							isVersionOk = true;
						}
					}
				}

				if ( isVersionOk )
				{
					string expireDate;
					if ( !keyData.TryGetValue("expiredate", out expireDate) )
					{
						isValid = true;
					}
					else
					{
						DateTime expireDateValue;
						if ( !DateTime.TryParse(expireDate, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), DateTimeStyles.AssumeLocal, out expireDateValue) )
						{
							Tracer.WriteWarning("Invalid value for 'ExpireDate' ('{0}') in license key.", expireDate);
						}
						else if ( DateTime.Today.CompareTo(expireDateValue.Date) <= 0 )
						{
							isValid = true;
						}
						else
						{
							expired = true;
						}
					}
				}
			}

			return isValid;
		}
	}
}
