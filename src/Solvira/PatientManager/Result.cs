/*
 * Describes one result: a type name string, a value that falls back to @default, a unit and a
 * display name. GetType maps the type string to a CLR type.
 */
using System;
using UnityEngine;

namespace Solvira.PatientManager
{
	[Serializable]
	public class Result
	{
		public string type;
		private object _value;
		public object value
		{
			get
			{
				return _value ?? @default;
			}
			set
			{
				_value = value;
			}
		}
		public object @default;
		public string unit;
		public string displayName;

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
				case "object":
					return typeof(System.Object);
				// "string" isn't listed, so a string-typed result logs this error and is treated
				// as object.
				default:
					Debug.LogError("Cannot convert " + type + " to a standard C# type, please add a new option.");
					return typeof(System.Object);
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
