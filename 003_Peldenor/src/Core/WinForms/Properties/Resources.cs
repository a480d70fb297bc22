using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Peldenor.Core.WinForms.Properties
{
    [DebuggerNonUserCode]
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (ReferenceEquals(resourceMan, null))
                {
                    var resourceManager = new ResourceManager("Peldenor.Core.WinForms.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = resourceManager;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get;
            set;
        }

        internal static Bitmap keys
        {
            get
            {
                var @object = ResourceManager.GetObject("keys", Culture);
                return (Bitmap)@object;
            }
        }

        internal static string LicenseEnterKeyText
        {
            get
            {
                return ResourceManager.GetString("LicenseEnterKeyText", Culture);
            }
        }

        internal static string LicenseExpiredText
        {
            get
            {
                return ResourceManager.GetString("LicenseExpiredText", Culture);
            }
        }

        internal static string LicenseValidationInvalidKeyText
        {
            get
            {
                return ResourceManager.GetString("LicenseValidationInvalidKeyText", Culture);
            }
        }

        internal static string LicenseValidationKeyExpiredText
        {
            get
            {
                return ResourceManager.GetString("LicenseValidationKeyExpiredText", Culture);
            }
        }
    }
}
