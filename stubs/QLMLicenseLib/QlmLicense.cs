// Stand-in for the Quick License Manager library (QlmLicenseLib) and its license server. No key
// is stored on this computer and every key given is refused as invalid.
using System;

namespace QLMLicenseLib
{
    [Flags]
    public enum ELicenseStatus
    {
        EKeyNotFound = 0,
        EKeyNotSet = 1,
        EKeyPermanent = 2,
        EKeyDemo = 4,
        EKeyInvalid = 8,
        EKeyProductInvalid = 16,
        EKeyVersionInvalid = 32,
        EKeyExpired = 64,
        EKeyMachineInvalid = 256,
        EKeyNeedsActivation = 512
    }

    public class QlmLicense
    {
        ELicenseStatus _status = ELicenseStatus.EKeyNotSet;
        string _product;

        public string PublicKey { get; set; }

        public void DefineProduct(int productID, string productName, int majorVersion, int minorVersion, string encryptionKey, string guid)
        {
            _product = $"{productName} {majorVersion}.{minorVersion} (ID {productID})";
        }

        /// <summary>Reads the keys stored for the product: there are none here.</summary>
        public bool ReadKeys(ref string activationKey, ref string computerKey)
        {
            activationKey = "";
            computerKey = "";
            _status = ELicenseStatus.EKeyNotFound;
            return false;
        }

        public string ValidateLicense(string licenseKey) => ValidateLicenseEx(licenseKey, "");

        public string ValidateLicenseEx(string licenseKey, string computerID)
        {
            _status = string.IsNullOrEmpty(licenseKey) ? ELicenseStatus.EKeyNotFound : ELicenseStatus.EKeyInvalid;
            return _status == ELicenseStatus.EKeyNotFound ? $"No license key for {_product}." : $"The license key is invalid for {_product}.";
        }

        public ELicenseStatus GetStatus() => _status;

        public bool IsFeatureEnabledEx(int featureSet, int featureID) => false;
    }
}
