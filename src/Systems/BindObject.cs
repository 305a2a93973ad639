using System.Reflection;

namespace Prirerix.Systems
{
	/// <summary>
	/// A property bound to a console variable
	/// </summary>
	public sealed class BindObject
	{
		/// <summary>
		/// The object holding the property, null for a static one
		/// </summary>
		public readonly object obj;
		public readonly PropertyInfo property;

		public BindObject(object obj, PropertyInfo property)
		{
			this.obj = obj;
			this.property = property;
		}
	}
}
