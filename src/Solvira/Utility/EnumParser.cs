using System;
using UnityEngine;

namespace Solvira.Utility
{
	/// <summary>
	/// Maps indexes and loosely matching names onto enum values, logging a warning and returning a
	/// fallback when the input is out of range or unrecognized.
	/// </summary>
	public class EnumParser : MonoBehaviour
	{
		public static T Parse<T>(int index, T defaultValue = default(T))
		{
			if (index < 0 || index >= Enum.GetValues(typeof(T)).Length)
			{
				Debug.LogWarning("[EnumParser] Incorrect index detected. The default value will be used.");
				return defaultValue;
			}
			// Treats the index as the underlying value, which matches only enums numbered 0, 1, 2
			// and so on.
			return (T)Enum.ToObject(typeof(T), index);
		}

		public static T Parse<T>(string name, T defaultValue = default(T)) where T : struct
		{
			// Trying to parse the given name, will only succed if the name match exactly the name of an available value from the provided enum
			if (Enum.TryParse(name, ignoreCase: true, out T value))
			{
				return value;
			}

			// Parse all values from the given enum
			for (int i = 0; i < Enum.GetValues(typeof(T)).Length; i++)
			{
				// The first value whose name contains the input, or is contained by it, wins, so
				// the order of declaration decides ties.
				T loopValue = (T)Enum.GetValues(typeof(T)).GetValue(i);
				if (NamesFilterMatch(loopValue.ToString(), name))
				{
					// Nof exact match found, but something similar. Presumably the user made a typo
					Debug.LogWarning($"[EnumParser] Incorrect name detected \"{name}\". Use {loopValue} instead.");
					return loopValue;
				}
			}

			// No match, too different
			Debug.LogWarning($"[EnumParser] Incorrect name detected \"{name}\". The default value will be used.");
			return defaultValue;
		}

		/// <summary>Return true if one of the two string has common characters ordered idetically</summary>
		private static bool NamesFilterMatch(string a, string b)
		{
			if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
			{
				return false;
			}

			// Case insensitive
			string na = a.ToLowerInvariant();
			string nb = b.ToLowerInvariant();

			// Matches by substring only, so a single wrong letter in the middle of a name fails.
			return na.Contains(nb) || nb.Contains(na);
		}
	}
}
