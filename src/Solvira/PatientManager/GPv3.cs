/*
 * Holds the app's parameters and results in static dictionaries filled from files by FileLoader,
 * plus a table that translates display names. Most public accessors call Initialize first, so the
 * first such call loads everything, and Initialize(true) reloads and replaces the dictionaries.
 * Typed access checks that the key exists and compares T with the type named in the entry's type
 * string before reading or writing. Writes go through SetParameterAsObject or SetResultAsObject,
 * which store only a differing value and then raise OnParameterValueChanged or
 * OnResultValueChanged with the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solvira.PatientManager.Settings;

namespace Solvira.PatientManager
{
	public static class GPv3
	{
		/// <summary>
		/// Called with the key after a write has actually changed a parameter's value; equal writes
		/// and loads done by Initialize don't raise it.
		/// </summary>
		public static Action<string> OnParameterValueChanged = null;
		public static Action<string> OnResultValueChanged = null;

		//Initialization
		private static bool s_isInitialized = false;

		/// <summary>
		/// Each successful load replaces this dictionary rather than clearing it, so a reference
		/// returned earlier by GetParametersConstraints still points to the old one after
		/// Initialize(true).
		/// </summary>
		private static Dictionary<string, Parameter> s_parameters = new Dictionary<string, Parameter>();
		private static Dictionary<string, Result> s_result = new Dictionary<string, Result>();
		/// <summary>
		/// Maps a display name to its text in the language from CommonSettings; only GetName reads
		/// it.
		/// </summary>
		private static Dictionary<string, string> s_translations = new Dictionary<string, string>();

		/// <summary>
		/// Looks in parameters only, never results. A key typed "float" that holds a boxed 2.5f,
		/// read with GetValue&lt;float&gt;, passes the type check and Convert returns 2.5f;
		/// GetValue&lt;double&gt; throws InvalidTypeException, since types must match exactly.
		/// </summary>
		public static T GetValue<T>(string key)
		{
			Initialize();

			if (!ExistsAsParameter(key))
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}

			var tType = typeof(T);
			// GetType checks parameters before results, so a key present in both is judged by its
			// parameter entry.
			if (GetType(key) != tType)
			{
				throw new InvalidTypeException(key + " can't be converted as " + tType + " from " + GetType(key));
			}

			object value = GetParameterAsObject(key);

			// A null stored value is accepted for string or object T; for int, float or bool it
			// throws rather than returning a default.
			if (value == null && !IsNullable<T>())
			{
				throw new NullReferenceException("Value extracted from " + key + " is NULL and can't be converted to " + tType);
			}

			return (T)Convert(value, tType);
		}

		public static T GetParameter<T>(string key)
		{
			Initialize();

			if (!ExistsAsParameter(key))
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}

			var tType = typeof(T);
			if (GetType(key) != tType)
			{
				throw new InvalidTypeException(key + " can't be converted as " + tType + " from " + GetType(key));
			}

			object value = GetParameterAsObject(key);

			if (value == null && !IsNullable<T>())
			{
				throw new NullReferenceException("Value extracted from " + key + " is NULL and can't be converted to " + tType);
			}

			return (T)Convert(value, tType);
		}

		public static T GetResult<T>(string key)
		{
			Initialize();

			if (!ExistsAsResult(key))
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}

			var tType = typeof(T);
			if (GetType(key) != tType)
			{
				throw new InvalidTypeException(key + " can't be converted as " + tType + " from " + GetType(key));
			}

			// Result.value falls back to @default while its private field is null, and the result
			// setters here write @default.
			object value = GetResultAsObject(key);

			if (value == null && !IsNullable<T>())
			{
				throw new NullReferenceException("Value extracted from " + key + " is NULL and can't be converted to " + tType);
			}

			return (T)Convert(value, tType);
		}

		/// <summary>
		/// The type is checked before existence, and GetType already throws
		/// InvalidParameterException for a key found in neither dictionary. When a key exists in
		/// both, the parameter is written.
		/// </summary>
		public static void SetValue<T>(string key, T value)
		{
			Initialize();

			var tType = typeof(T);
			if (GetType(key) != tType)
			{
				throw new InvalidTypeException(key + " can't be converted as " + tType + " from " + GetType(key));
			}

			if (value == null && !IsNullable<T>())
			{
				throw new NullReferenceException("Value extracted from " + key + " is NULL and can't be converted to " + tType);
			}

			if (ExistsAsParameter(key))
			{
				SetParameterAsObject(key, value);
			}
			else if (ExistsAsResult(key))
			{
				SetResultAsObject(key, value);
			}
			else
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}
		}
		public static void SetParameter<T>(string key, T value)
		{
			Initialize();

			var tType = typeof(T);
			if (!ExistsAsParameter(key))
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}

			// This calls Parameter.GetType, the mapping from the type string, not object.GetType;
			// an unknown type string maps to null, so every T fails here.
			if (tType != s_parameters[key].GetType())
			{
				throw new InvalidTypeException(key + " can't be converted as " + tType + " from " + GetType(key));
			}

			if (value == null && !IsNullable<T>())
			{
				throw new NullReferenceException("Value extracted from " + key + " is NULL and can't be converted to " + tType);
			}

			SetParameterAsObject(key, value);
		}
		public static void SetResult<T>(string key, T value)
		{
			Initialize();

			var tType = typeof(T);
			if (!ExistsAsResult(key))
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}

			// Result.GetType maps unknown type strings to object, so such results accept only T =
			// object.
			if (tType != s_result[key].GetType())
			{
				throw new InvalidTypeException(key + " can't be converted as " + tType + " from " + GetType(key));
			}

			if (value == null && !IsNullable<T>())
			{
				throw new NullReferenceException("Value extracted from " + key + " is NULL and can't be converted to " + tType);
			}

			SetResultAsObject(key, value);
		}
		/// <summary>
		/// Doesn't call Initialize, so every key throws until the store has been loaded. Example:
		/// displayName "A" with translation "B" gives "B"; an untranslated name is returned as is;
		/// an empty name, or one translated to an empty string, gives back the key.
		/// </summary>
		public static string GetName(string key)
		{
			string value;
			if (ExistsAsParameter(key))
			{
				value = s_parameters[key].displayName;
			}
			else if (ExistsAsResult(key))
			{
				value = s_result[key].displayName;
			}
			else
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}
			if (string.IsNullOrEmpty(value))
			{
				return key;
			}

			if (s_translations.ContainsKey(value))
			{
				value = s_translations[value];
			}

			if (string.IsNullOrEmpty(value))
			{
				return key;
			}

			return value;
		}

		/// <summary>
		/// Also doesn't initialize. The entry's unit string is parsed, with Units.Custom as the
		/// fallback.
		/// </summary>
		public static Units GetUnit(string key)
		{
			if (ExistsAsParameter(key))
			{
				return s_parameters[key].GetUnit();
			}
			else if (ExistsAsResult(key))
			{
				return s_result[key].GetUnit();
			}
			else
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}
		}

		public static bool ExistsAsParameter(string parameterKey)
		{
			return s_parameters.ContainsKey(parameterKey);
		}
		public static bool ExistsAsResult(string resultKey)
		{
			return s_result.ContainsKey(resultKey);
		}

		/// <summary>
		/// No type check is done, so values are stored as received. A failing entry, such as an
		/// unknown key, is logged and skipped, and the remaining entries are still applied.
		/// </summary>
		public static void OnReceivedParameterValues(Dictionary<string, object> dictionary)
		{
			Initialize();
			foreach (KeyValuePair<string, object> tuple in dictionary)
			{
				try
				{
					SetParameterAsObject(tuple.Key, tuple.Value);
				}
				catch (Exception e)
				{
					UnityEngine.Debug.LogException(e);
				}
			}
		}

		public static KeyValuePair<string, object> GetParameterTuple(string parameterKey)
		{
			Initialize();
			if (!ExistsAsParameter(parameterKey))
			{
				throw new InvalidParameterException("The key " + parameterKey + " doesn't exist.");
			}

			return new KeyValuePair<string, object>(parameterKey, s_parameters[parameterKey].value);
		}

		public static KeyValuePair<string, object> GetResultTuple(string resultKey)
		{
			Initialize();
			if (!ExistsAsResult(resultKey))
			{
				throw new InvalidParameterException("The key " + resultKey + " doesn't exist.");
			}

			return new KeyValuePair<string, object>(resultKey, s_result[resultKey].value);
		}

		/// <summary>
		/// Builds a new dictionary, a snapshot of current values with defaults for unset ones;
		/// later changes don't reach it.
		/// </summary>
		public static Dictionary<string, object> GetParameterTuples()
		{
			Initialize();
			IEnumerable<KeyValuePair<string, object>> parameters = s_parameters.ToList().Select(x => new KeyValuePair<string, object>(x.Key, x.Value.value));
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> pair in parameters)
			{
				dictionary.Add(pair.Key, pair.Value);
			}
			return dictionary;
		}

		public static Parameter GetParameterConstraint(string key)
		{
			Initialize();
			// The Dictionary indexer throws KeyNotFoundException for an unknown key, not
			// InvalidParameterException.
			return s_parameters[key];
		}
		public static Dictionary<string, Parameter> GetParametersConstraints()
		{
			Initialize();
			// Returns the live dictionary, so edits made by the caller change the store directly
			// and raise no change events.
			return s_parameters;
		}
		public static Dictionary<string, Result> GetResultsConstraints()
		{
			Initialize();
			return s_result;
		}

		public static Dictionary<string, object> GetResultTuples()
		{
			Initialize();
			// Copies @default, the field the result setters write.
			IEnumerable<KeyValuePair<string, object>> result = s_result.ToList().Select(x => new KeyValuePair<string, object>(x.Key, x.Value.@default));
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> pair in result)
			{
				dictionary.Add(pair.Key, pair.Value);
			}
			return dictionary;
		}

		/// <summary>
		/// The flag is set even when a file fails to load, so a failed load is retried only when
		/// force is passed; a failed parameter or result load keeps the previous dictionary.
		/// </summary>
		public static void Initialize(bool force = false)
		{
			if (!s_isInitialized || force)
			{
				LoadParametersFromFile();
				LoadResultsFromFile();
				LoadTranslation();
				s_isInitialized = true;
			}
		}
		public static bool IsInitialized()
		{
			return s_isInitialized;
		}
		private static void LoadParametersFromFile()
		{
			Dictionary<string, Parameter> parameters = FileLoader.ImportParametersFile();
			if (parameters == null)
			{
				UnityEngine.Debug.LogError("<b>[GPv3]</b> Can't load parameters file");
				return;
			}
			s_parameters = new Dictionary<string, Parameter>(parameters);
		}
		private static void LoadResultsFromFile()
		{
			Dictionary<string, Result> results = FileLoader.ImportResultsFile();
			if (results == null)
			{
				UnityEngine.Debug.LogError("<b>[GPv3]</b> Can't load results file");
				return;
			}
			s_result = new Dictionary<string, Result>(results);
		}
		private static void LoadTranslation()
		{
			// The language is read at load time, so a language change takes effect only after
			// Initialize(true).
			s_translations = new Dictionary<string, string>(FileLoader.ImportTranslationFile(CommonSettings.Singleton.localization.language, true));
		}
		private static void CheckCommonParameters()
		{
			CheckCommonParameter("SESSION_DURATION");
			CheckCommonParameter("SCREEN_MODE");
		}
		/// <summary>
		/// An exact key ends the check silently. Otherwise the first key that matches after
		/// FormattedKey, then the first that matches one of possibleNames, is reported as
		/// malformed; if none matches, the key is reported as missing.
		/// </summary>
		private static void CheckCommonParameter(string officialName, params string[] possibleNames)
		{
			if (ExistsAsParameter(officialName))
			{
				return;
			}

			string foundInvalidKey = null;

			if ((foundInvalidKey = s_parameters.Keys.ToList().Find(x => FormattedKey(x) == FormattedKey(officialName))) != null)
			{
				UnityEngine.Debug.LogWarning("<b>[GPv3]</b> Malformed parameter key " + foundInvalidKey + " must be " + officialName + ". Please correct this mistake.");
				return;
			}
			foreach (string possibleName in possibleNames)
			{
				if ((foundInvalidKey = s_parameters.Keys.ToList().Find(x => FormattedKey(x) == FormattedKey(possibleName))) != null)
				{
					UnityEngine.Debug.LogWarning("<b>[GPv3]</b> Malformed parameter key " + foundInvalidKey + " must be " + officialName + ". Please correct this mistake.");
					return;
				}
			}
			SolviraPackageDebug.LogWarning("Cannot found the parameter key " + officialName, "Please add it to the params.json file, if there is a mistake.");
		}

		/// <summary>
		/// Lower-cases and removes spaces but keeps underscores: "Session Duration" becomes
		/// "sessionduration" and doesn't match "session_duration", while "session_DURATION " does.
		/// </summary>
		private static string FormattedKey(string key)
		{
			return key.ToLowerInvariant().Replace(" ", "");
		}

		private static object GetParameterAsObject(string parameterKey)
		{
			if (!ExistsAsParameter(parameterKey))
			{
				throw new InvalidParameterException("The key " + parameterKey + " doesn't exist.");
			}

			return s_parameters[parameterKey].value;
		}
		private static void SetParameterAsObject(string parameterKey, object value)
		{
			if (!ExistsAsParameter(parameterKey))
			{
				throw new InvalidParameterException("The key " + parameterKey + " doesn't exist.");
			}

			// Compared by value, so setting an equal value, such as a boxed 5 over a boxed 5, raises
			// no notice.
			if (!Equals(s_parameters[parameterKey].value, value))
			{
				s_parameters[parameterKey].value = value;
				OnParameterValueChanged?.Invoke(parameterKey);
			}
		}
		private static object GetResultAsObject(string resultKey)
		{
			if (!ExistsAsResult(resultKey))
			{
				throw new InvalidParameterException("The key " + resultKey + " doesn't exist.");
			}

			return s_result[resultKey].value;
		}
		private static void SetResultAsObject(string resultKey, object value)
		{
			if (!ExistsAsResult(resultKey))
			{
				throw new InvalidParameterException("The key " + resultKey + " doesn't exist.");
			}

			// Compares against @default and writes @default, not the private field behind
			// Result.value.
			if (!Equals(s_result[resultKey].@default, value))
			{
				s_result[resultKey].@default = value;
				OnResultValueChanged?.Invoke(resultKey);
			}
		}

		/// <summary>
		/// Returns the type mapped from the entry's type string, not the runtime type of its value;
		/// typed access compares typeof(T) with it.
		/// </summary>
		private static Type GetType(string key)
		{
			if (ExistsAsParameter(key))
			{
				return s_parameters[key].GetType();
			}
			else if (ExistsAsResult(key))
			{
				return s_result[key].GetType();
			}
			else
			{
				throw new InvalidParameterException("The key " + key + " doesn't exist.");
			}
		}

		/// <summary>
		/// For object, the value passes through unchanged, null included; otherwise null stays null
		/// and anything else goes through System.Convert.ChangeType.
		/// </summary>
		private static object Convert(object value, Type type)
		{
			if (type == typeof(object))
			{
				return value;
			}
			return ((dynamic)value == null) ? null : System.Convert.ChangeType(value, type);
		}

		/// <summary>
		/// int gives false; int? and string give true.
		/// </summary>
		private static bool IsNullable<T>()
		{
			Type type = typeof(T);

			if (!type.IsValueType)
			{
				return true; // ref-type
			}
			if (Nullable.GetUnderlyingType(type) != null)
			{
				return true; // Nullable<T>
			}
			return false; // value-type
		}
	}
}
