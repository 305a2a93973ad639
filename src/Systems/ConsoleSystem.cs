using System;
using System.Collections.Generic;
using System.Reflection;
using Prirerix.Systems.Convert;

namespace Prirerix.Systems
{
	/// <summary>
	/// Holds the console variables and the properties bound to them
	/// </summary>
	public static class ConsoleSystem
	{
		static Dictionary<string, object> variables = new Dictionary<string, object>();
		static Dictionary<string, List<BindObject>> bindings = new Dictionary<string, List<BindObject>>();

		/// <summary>
		/// Sets the variable and every property bound to it
		/// </summary>
		public static void AddVariable<T>(string name, T value)
		{
			variables[name] = value;
			List<BindObject> binds;
			if (bindings.TryGetValue(name, out binds))
			{
				foreach (var bind in binds) setValue(bind, value);
			}
		}

		/// <summary>
		/// Binds each console variable property of the object's type
		/// and gives it the variable's value when there is one
		/// </summary>
		public static void SetBindings(object obj)
		{
			foreach (var property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
			{
				var attribute = (ConsoleVariableAttribute)Attribute.GetCustomAttribute(property, typeof(ConsoleVariableAttribute));
				if (attribute == null) continue;

				var bind = new BindObject(property.GetGetMethod(true).IsStatic ? null : obj, property);
				if (!bindings.ContainsKey(attribute.Name)) bindings[attribute.Name] = new List<BindObject>();
				bindings[attribute.Name].Add(bind);

				object value;
				if (variables.TryGetValue(attribute.Name, out value)) setValue(bind, value);
			}
		}

		/// <summary>
		/// Runs a settings line: the variable's name and its value
		/// </summary>
		public static void Execute(string line)
		{
			var parts = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 2) AddVariable<string>(parts[0], parts[1].Trim());
		}

		public static void WriteLine(string text)
		{
			Console.WriteLine(text);
		}

		static void setValue(BindObject bind, object value)
		{
			var type = bind.property.PropertyType;
			if (value is string && type != typeof(string))
			{
				var convert = typeof(TypeConverter).GetMethod("ConvertToObject").MakeGenericMethod(type);
				value = convert.Invoke(null, new[] { value });
			}
			bind.property.SetValue(bind.obj, value, null);
		}
	}
}
