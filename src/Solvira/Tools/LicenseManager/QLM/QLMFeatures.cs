/*
 * Lists the license features a key can carry. Each feature is identified by a set number and a
 * feature number. GetAllFeaturesList builds a new list on every call, and each entry's ID joins
 * the two numbers into one string.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solvira.Tools.LicenseManager.QLM
{
    /// <summary>
    /// List of class of features
    /// </summary>
    [System.Serializable]
    public class QLMFeatures
    {
        /// <summary>
        /// Return the list of all known features
        /// </summary>
        public static List<QLMFeature> GetAllFeaturesList()
        {
            // Within each set the feature numbers double (1, 2, 4, 8, ...), so each one is a
            // single bit. The same name can appear in more than one set, as Balance and Physio do
            // in sets 1 and 2, so a name alone does not identify a feature.
            List<QLMFeature> qlmfeatures = new List<QLMFeature>();
            qlmfeatures.Add(new QLMFeature(0, 1, "Starter"));
            qlmfeatures.Add(new QLMFeature(0, 2, "Advanced"));
            qlmfeatures.Add(new QLMFeature(0, 4, "Elite"));
            qlmfeatures.Add(new QLMFeature(1, 1, "Balance"));
            qlmfeatures.Add(new QLMFeature(1, 2, "Physio"));
            qlmfeatures.Add(new QLMFeature(2, 1, "Balance"));
            qlmfeatures.Add(new QLMFeature(2, 2, "Physio"));
            qlmfeatures.Add(new QLMFeature(2, 4, "Prilato"));
            qlmfeatures.Add(new QLMFeature(3, 1, "PsychoVR"));
            qlmfeatures.Add(new QLMFeature(3, 2, "StaticVR"));
            qlmfeatures.Add(new QLMFeature(3, 4, "MotionVR"));
            qlmfeatures.Add(new QLMFeature(3, 8, "CinetoVR"));
            qlmfeatures.Add(new QLMFeature(3, 16, "AVD"));
            qlmfeatures.Add(new QLMFeature(3, 32, "VOR"));
            return qlmfeatures;
        }

        [System.Serializable]
        public class QLMFeature
        {
            public int featureSet = 0;
            public int featureID = 0;
            public string name = "";

            /// <summary>
            /// The groupID argument is stored as featureSet.
            /// </summary>
            public QLMFeature(int groupID, int featureID, string name)
            {
                this.featureSet = groupID;
                this.featureID = featureID;
                this.name = name;
            }

            /// <summary>
            /// For set 3 and feature 16 this gives "FeatureID_3_16".
            /// </summary>
            public string ID => $"FeatureID_{featureSet}_{featureID}";
        }
    }
}
