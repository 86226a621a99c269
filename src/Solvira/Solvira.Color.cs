using UnityEngine;

namespace Solvira
{
    /// <summary>
    /// Brand colours as linear 0–1 RGB; each getter builds a new Color, so callers may change the
    /// returned value freely.
    /// </summary>
    public class SolviraColor
    {
        /// <summary>
        /// Solvira blue color
        /// </summary>
        public static Color Blue { get => new Color(0.121f, 0.643f, 0.87f); }
        /// <summary>
        /// Solvira orange color
        /// </summary>
        public static Color Orange { get => new Color(0.925f, 0.392f, 0.101f); }
        /// <summary>
        /// Solvira dark grey color
        /// </summary>
        public static Color DarkGrey { get => new Color(0.25f, 0.25f, 0.258f); }
        /// <summary>
        /// Solvira grey color
        /// </summary>
        public static Color Grey { get => new Color(0.725f, 0.725f, 0.725f); }
        /// <summary>
        /// Solvira light grey color
        /// </summary>
        public static Color LightGrey { get => new Color(0.874f, 0.882f, 0.886f); }
        /// <summary>
        /// Solvira light blue color
        /// </summary>
        public static Color LightBlue { get => new Color(0.301f, 0.556f, 0.054f); }
        /// <summary>
        /// Solvira clear blue color
        /// </summary>
        public static Color ClearBlue { get => new Color(0.952f, 0.96f, 0.972f); }
        /// <summary>
        /// Solvira red color
        /// </summary>
        public static Color Red { get => new Color(0.819f, 0.184f, 0.164f); }

    }
}
