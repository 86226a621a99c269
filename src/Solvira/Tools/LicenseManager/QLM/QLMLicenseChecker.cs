using System;
using System.Collections.Generic;
using System.Linq;
using QLMLicenseLib;

namespace Solvira.Tools.LicenseManager.QLM
{
    /// <summary>
    /// Validates, through the QLM library, the license keys stored on this computer for one product.
    /// </summary>
    public class QLMLicenseChecker
    {
        /// <summary>
        /// The product a key belongs to, as defined on the license server.
        /// </summary>
        [Serializable]
        public class LicenseInformations
        {
            public int productID;
            public string productName;
            public int productMajorVersion;
            public int productMinorVersion;
            public string persistanceKey;
            public string publicKey;
            public bool useOldLicenseSystem;
            public string xmlFilePath;
        }

        public LicenseInformations QLMLicenseInformations;

        /// <summary>
        /// True when a permanent key, or an evaluation key that has not expired, is stored for the
        /// product.
        /// </summary>
        public bool CheckForLicense()
        {
            return Validate(out _);
        }

        /// <summary>
        /// As CheckForLicense, and the key must also enable the features: all of them when
        /// allFeaturesNeeded, otherwise at least one.
        /// </summary>
        public bool CheckForLicense(List<QLMFeatures.QLMFeature> features, bool allFeaturesNeeded)
        {
            if (!Validate(out QlmLicense license))
                return false;

            Func<QLMFeatures.QLMFeature, bool> enabled = feature => license.IsFeatureEnabledEx(feature.featureSet, feature.featureID);
            return allFeaturesNeeded ? features.All(enabled) : features.Any(enabled);
        }

        private bool Validate(out QlmLicense license)
        {
            LicenseInformations info = QLMLicenseInformations;
            license = new QlmLicense();
            license.DefineProduct(info.productID, info.productName, info.productMajorVersion, info.productMinorVersion, "", info.persistanceKey);
            license.PublicKey = info.publicKey;

            string activationKey = "", computerKey = "";
            license.ReadKeys(ref activationKey, ref computerKey);
            // A computer-bound key, once activation gave one, replaces the activation key.
            license.ValidateLicenseEx(string.IsNullOrEmpty(computerKey) ? activationKey : computerKey, Environment.MachineName);

            int status = (int)license.GetStatus();
            bool permanent = (status & (int)ELicenseStatus.EKeyPermanent) != 0;
            bool evaluation = (status & (int)ELicenseStatus.EKeyDemo) != 0 && (status & (int)ELicenseStatus.EKeyExpired) == 0;
            return permanent || evaluation;
        }
    }
}
