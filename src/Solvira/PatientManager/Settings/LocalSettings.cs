/*
 * Keeps the local data-folder path as a lazily loaded singleton: the first read of Singleton
 * imports it through FileLoader and falls back to an in-memory default, which is not saved.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace Solvira.PatientManager.Settings
{
    [Serializable]
    public class LocalSettings
    {

        [NonSerialized]
        private static LocalSettings _singleton;
        public static LocalSettings Singleton { get => LoadFromFile(); set => _singleton = value; }

        public Paths paths;

        internal static LocalSettings LoadFromFile()
        {
            if (_singleton == null)
            {
                if (FileLoader.ImportLocalSettings(true))
                {
                    SolviraPackageDebug.Log("Settings imported !", _singleton.ToString(), "LocalSettings");
                } else
                {
                    _singleton = new LocalSettings();
                    SolviraPackageDebug.LogWarning("Settings created from default !", _singleton.ToString(), "LocalSettings");
                }
            }

            return _singleton;
        }

        public LocalSettings()
        {
            paths = new Paths();
        }

        public override string ToString()
        {
            // Prints the stored path next to FileLoader.SolviraDataFolder so both can be compared
            // in the log.
            return " - SolviraDataPath: \"" + paths.solviraData + "\" -> \"" + FileLoader.SolviraDataFolder + "\"";
        }

        [Serializable]
        public class Paths
        {
            public string solviraData = "";
        }
    }
}
