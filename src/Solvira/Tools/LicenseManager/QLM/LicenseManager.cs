using QLMLicenseLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using Solvira.PatientManager;

namespace Solvira.Tools.LicenseManager.QLM
{
    /// <summary>
    /// Take care to verify the integrity of the .dll and check for associated license
    /// </summary>
    public class LicenseManager : Singleton<LicenseManager>
    {
        /// <summary>
        /// Expected lowercase hex MD5 of QlmLicenseLib.dll, in the format GetMD5 returns.
        /// </summary>
        public static string QLM_MD5 = "8c4e7aadffff3da1830e6ca311cdb4cc";

        void Start()
        {
            // Integrity is checked before the license so a replaced library is never asked to
            // validate keys.
            CheckForIntegrity();
            CheckForLicense();
        }

        /// <summary>
        /// Check the integrity of the .dll file
        /// </summary>
        void CheckForIntegrity()
        {
            if (!MD5_CheckSum())
            {
                SolviraPackageDebug.LogError("Invalid QLM file detected!", "", logInConsole: true, tags: "QLM");
                // Application.Quit has no effect in the editor, and Start goes on to the license
                // check.
                Application.Quit();
            }
        }
        /// <summary>
        /// Check for a valid license on all key
        /// No valid license will quit the application
        /// </summary>
        void CheckForLicense()
        {
            var licenseData = Projects.GetProject().LicenseData;

            if (licenseData.useSolviraLicenseKey)
            {
                // get features for main license key
                if (licenseData.GetQLMFeatures().Count == 0)
                {
                    SolviraPackageDebug.LogWarning("Invalid SolviraLicenseKey", "No feature set", logInConsole: true, tags: "QLM");
                }
                else if (IsKeyValid(LicenseData.LicenseKeyData.SolviraLicenseKey, licenseData.GetQLMFeatures()))
                {
                    SolviraPackageDebug.Log("Valid license found", $"The main license key was found", tags: "QLM");
                    return;
                }

                foreach (var key in licenseData.subLicenseKeys)
                {
                    if (IsKeyValid(key))
                    {
                        SolviraPackageDebug.Log("Valid license found", $"The {key.productName} license key was found", tags: "QLM");
                        return;
                    }
                }
            }
            else
            {
                if (IsKeyValid(licenseData.otherLicenseKey))
                {
                    SolviraPackageDebug.Log("Valid license found", $"The special {licenseData.otherLicenseKey.productName} license key was found", tags: "QLM");
                    return;
                }
            }

            // Reached whenever no key returned true, including keys that threw inside IsKeyValid.
            SolviraPackageDebug.LogError("Invalid license", $"There is no valid key found on this computer!", tags: "QLM");
            Application.Quit();
        }
        /// <summary>
        /// Test a QLMLicenseInformation for validity
        /// </summary>
        /// <param name="licenseKeyData">The license key to test</param>
        bool IsKeyValid(LicenseData.LicenseKeyData licenseKeyData)
        {
            try
            {
                QLMLicenseChecker checker = new QLMLicenseChecker
                {
                    QLMLicenseInformations = licenseKeyData.ToQLMFormat(),
                };
                // Any exception, such as a malformed key, counts as an invalid license.
                return checker.CheckForLicense();
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Test a QLMLicenseInformation for validity with features
        /// </summary>
        /// <param name="licenseKeyData">The license key to test</param>
        /// <param name="features">The features required</param>
        bool IsKeyValid(LicenseData.LicenseKeyData licenseKeyData, List<QLMFeatures.QLMFeature> features)
        {
            try
            {
                QLMLicenseChecker checker = new QLMLicenseChecker
                {
                    QLMLicenseInformations = licenseKeyData.ToQLMFormat(),
                };
                return checker.CheckForLicense(features, false);
            }
            catch (Exception) { };
            return false;
        }
        /// <summary>
        /// Check the .dll file
        /// </summary>
        bool MD5_CheckSum()
        {
            // Application.dataPath + "/Managed" is where a Mono player build keeps its assemblies;
            // in the editor the file is not there, so the check fails.
            return GetMD5(Application.dataPath + "/Managed/QlmLicenseLib.dll") == QLM_MD5;
        }
        /// <summary>
        /// Compute md5 checksum
        /// </summary>
        /// <param name="filePath">The file to check</param>
        string GetMD5(string filePath)
        {
            if (File.Exists(filePath))
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            // A missing file gives "", which never matches the expected hash.
            return "";
        }
    }
}
