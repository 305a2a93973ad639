/*
 * Holds a named console callback; Call forwards its arguments to the callback as one object array.
 */
using System;
using System.Collections.Generic;

namespace Prirerix.Systems
{
	#region class ConsoleMethod
	/// <summary>
	/// A wrapper class for in Console callable Methods 
	/// </summary>
	public sealed class ConsoleMethod
	{
		public string Name { get; private set; }
		private ConsoleCallback Func;
		private List<BindObject> binds;

		public ConsoleMethod(string name, ConsoleCallback func)
		{
			Name = name;
			Func = func;
			binds = new List<BindObject>();
		}

		public void Call(params object[] parameters)
		{
			// With no arguments, params passes an empty array rather than null.
			Func(parameters);
		}
	}
	#endregion
}
