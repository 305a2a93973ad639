using System;

namespace Prirerix.Systems
{
	/// <summary>
	/// Binds a property to the console variable of the given name
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ConsoleVariableAttribute : Attribute
	{
		public string Name { get; private set; }

		public ConsoleVariableAttribute(string name)
		{
			Name = name;
		}
	}
}
