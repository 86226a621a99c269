using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Solvira.Tools;
using Solvira.Utility;

namespace Solvira
{
    /// <summary>
    /// Static logger that prefixes every message with a bracketed header path and always forwards
    /// it to InGameConsole; the Unity console only receives it while SolviraPackage.s_debugMode is
    /// set.
    /// </summary>
    public static class SolviraPackageDebug {
        
        /// <summary>
        /// Colors associated to the different headers
        /// </summary>
        public static Dictionary<string, string> colorPairs = new Dictionary<string, string>() {
            { "Initialization", "#1FA4DE" },
            { "Auto generated", "#1FA4DE" },
            { "Build", "#1FA4DE" },
            { "GPv3", "#5EAF4D" },
            { "LocalSettings", "#5EAF4D" },
            { "CommonSettings", "#5EAF4D" },
            { "DeviceSettings", "#5EAF4D" },
            { "QLM", "#916BBF" },
            { "Device", "#6db580" },
            { "TrackerManager", "#6db580" },
            { "MotionVR", "#6db580" },
            { "MotionVR+", "#6db580" },
            { "StaticVR", "#6db580" },
            { "StaticVR-Research", "#6db580" },
        };

        /// <summary>
        /// Definition list of headers
        /// </summary>
        public static List<string> headers = new List<string>();

        /// <summary>
        /// Adding a specific header to the debug
        /// </summary>
        /// <param name="header"></param>
        public static void PushHeader(string header) { headers.Add(header); }
        /// <summary>
        /// Removing last header
        /// </summary>
        public static void PopHeader() { if (headers.Count > 0) headers.RemoveAt(headers.Count - 1); }
        /// <summary>
        /// Debug - Log Information with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="headers"></param>
        public static void Log(string title, string message, params string[] headers)
        {
            // The verbose flag is passed along but the shown overloads never read it, and
            // GlobalVerbose is always true.
            Log(title, message, GlobalVerbose, headers);
        }
        /// <summary>
        /// Debug - Log Information with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="verbose"></param>
        /// <param name="headers"></param>
        public static void Log(string title, string message, bool verbose, params string[] headers)
        {
            // Headers are always displayed here, so a message carries the pushed headers plus any
            // given in the call.
            string text = GetText(title, message, true, headers);

            // The editor console is gated by debug mode, but the in-game console below receives
            // every message regardless.
            if (SolviraPackage.s_debugMode) Debug.Log(text);

            InGameConsole.AddLog(text, InGameConsole.LogType.LOG);
        }
        /// <summary>
        /// Debug - Log errors on console with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="headers"></param>
        public static void LogError(string title, string message, params string[] headers)
        {
            LogError(title, message, GlobalVerbose, headers);
        }
        /// <summary>
        /// Debug - Log errors on console with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="verbose"></param>
        /// <param name="headers"></param>
        public static void LogError(string title, string message, bool verbose, params string[] headers)
        {
            // The title is wrapped in red rich-text tags, so the Unity console and InGameConsole
            // must render rich text to show it cleanly.
            string text = GetText("<color=#D12F2A>" + title + "</color>", message, true, headers);

            if (SolviraPackage.s_debugMode) Debug.LogError(text);
            
            InGameConsole.AddLog(text, InGameConsole.LogType.ERROR);
        }
        /// <summary>
        /// Debug - Log exceptions on console with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="exception"></param>
        /// <param name="headers"></param>
        public static void LogException(string title, System.Exception exception, params string[] headers)
        {
            // Unlike the other short overloads, this one passes true directly rather than
            // GlobalVerbose.
            LogException(title, exception, true, headers);
        }
        /// <summary>
        /// Debug - Log exceptions on console with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="exception"></param>
        /// <param name="verbose"></param>
        /// <param name="headers"></param>
        public static void LogException(string title, System.Exception exception, bool verbose, params string[] headers)
        {
            // The full exception with its stack trace goes only to the Unity console; the in-game
            // console gets just exception.Message through LogError.
            if (SolviraPackage.s_debugMode) Debug.LogException(exception);
            
            LogError(title, exception.Message, verbose, headers);
        }
        /// <summary>
        /// Debug - Log warnings on console with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="headers"></param>
        public static void LogWarning(string title, string message, params string[] headers)
        {
            LogWarning(title, message, GlobalVerbose, headers);
        }
        /// <summary>
        /// Debug - Log warnings on console with headers
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="verbose"></param>
        /// <param name="headers"></param>
        public static void LogWarning(string title, string message, bool verbose, params string[] headers)
        {
            // The title is wrapped in amber rich-text tags, matching the red treatment used for
            // errors.
            string text = GetText("<color=#FFB000>" + title + "</color>", message, true, headers);

            if (SolviraPackage.s_debugMode) Debug.LogWarning(text);
            
            InGameConsole.AddLog(text, InGameConsole.LogType.WARNING);
        }
        /// <summary>
        /// Print headers
        /// </summary>
        /// <param name="additionalHeaders"></param>
        public static string GetHeaderString(params string[] additionalHeaders) {
            // With no pushed and no extra headers the prefix is empty rather than an empty "[]".
            if (headers.Count + additionalHeaders.Length == 0) return "";

            string color = null;
            List<string> fullHeader = new List<string>();
            // Pushed headers come first and call-site headers after, so "Build" pushed plus "QLM"
            // passed gives "[Build/QLM]".
            foreach (var header in headers.Concat(additionalHeaders))
            {
                if (colorPairs.ContainsKey(header))
                {
                    // The first header found in colorPairs sets the colour; later matches never
                    // override it. If none match, color stays null and the tag becomes
                    // "<color=>".
                    color = color ?? colorPairs[header];
                }
                fullHeader.Add(header);
            }

            return "<color=" + color + "><b>[" + string.Join("/", fullHeader) + "]</b></color> ";
        }
        /// <summary>
        /// Is the verbose mode enabled
        /// </summary>
        public static bool GlobalVerbose { get => true; }

        #region Named arguments
        // Headers given by name come as context, additional, then tags. logInConsole writes to the
        // Unity console outside debug mode too; beep is accepted and not played.

        public static void Log(string title, string message = "", bool verbose = true, string context = null, string additional = null, string tags = null, bool beep = false, bool logInConsole = false)
        {
            string[] named = NamedHeaders(context, additional, tags);
            if (logInConsole && !SolviraPackage.s_debugMode) Debug.Log(GetText(title, message, true, named));
            Log(title, message, verbose, named);
        }
        public static void LogWarning(string title, string message = "", bool verbose = true, string context = null, string additional = null, string tags = null, bool beep = false, bool logInConsole = false)
        {
            string[] named = NamedHeaders(context, additional, tags);
            if (logInConsole && !SolviraPackage.s_debugMode) Debug.LogWarning(GetText(title, message, true, named));
            LogWarning(title, message, verbose, named);
        }
        public static void LogError(string title, string message = "", bool verbose = true, string context = null, string additional = null, string tags = null, bool beep = false, bool logInConsole = false)
        {
            string[] named = NamedHeaders(context, additional, tags);
            if (logInConsole && !SolviraPackage.s_debugMode) Debug.LogError(GetText(title, message, true, named));
            LogError(title, message, verbose, named);
        }
        public static void LogException(string title, System.Exception exception, bool verbose = true, string context = null, string additional = null, string tags = null, bool beep = false, bool logInConsole = false)
        {
            if (logInConsole && !SolviraPackage.s_debugMode) Debug.LogException(exception);
            LogException(title, exception, verbose, NamedHeaders(context, additional, tags));
        }
        private static string[] NamedHeaders(params string[] headers) => headers.Where(h => !string.IsNullOrEmpty(h)).ToArray();

        #endregion

        #region Debug tools
        
        /// <summary>
        /// Create formated text
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="displayHeader"></param>
        /// <param name="additionalHeaders"></param>
        /// <returns></returns>
        private static string GetText(string title, string message, bool displayHeader = true, params string[] additionalHeaders)
        {
            // An empty title or message drops the line break and italics, leaving only the header
            // followed by the remaining text.
            if(string.IsNullOrEmpty(title))
                return (displayHeader ? GetHeaderString(additionalHeaders) : "") + message;
            else if(string.IsNullOrEmpty(message))
                return (displayHeader ? GetHeaderString(additionalHeaders) : "") + title;
            else
                return (displayHeader ? GetHeaderString(additionalHeaders) : "") + title + "\n" + "<i>" + message.Replace("\n", "</i>\n<i>") + "</i>";
        }

        #endregion
    }
}
