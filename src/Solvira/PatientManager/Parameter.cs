/*
 * Describes one parameter: a type name string, a value that falls back to @default, and metadata
 * such as range, step, options, unit and display name. GetType here hides object.GetType and maps
 * the type string to a CLR type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solvira.PatientManager
{
	[Serializable]
	public class Parameter
	{
		public string type;
		private object _value;
		public object value
		{
			get
			{
				// Setting null restores the default on read.
				return _value ?? @default;
			}
			set
			{
				_value = value;
			}
		}
		public object @default;
		public float min;
		public float max;
		public string unit;
		public string displayName;
		public float step;
		public Dictionary<string, string> options;

		public Type GetType()
		{
			switch (type)
			{
				case "int":
					return typeof(System.Int32);
				case "float":
					return typeof(System.Single);
				case "bool":
					return typeof(System.Boolean);
				case "string":
					return typeof(System.String);
				case "object":
					return typeof(System.Object);
				default:
					// Returning null makes typed GPv3 access to this parameter fail its type
					// check.
					Debug.LogError("Cannot convert " + type + " to a standard C# type, please add a new option.");
					return null;
			}
		}

		public Settings.Units GetUnit()
		{
			return Utility.EnumParser.Parse<Settings.Units>(unit, Settings.Units.Custom);
		}

		public override string ToString()
		{
			return value + " as " + type + "(" + GetType() + ")";
		}
	}
}
