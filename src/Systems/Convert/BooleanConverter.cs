/*
 * Implements ITypeConverter for bool, turning strings into values with bool.Parse, which accepts
 * only "true" or "false", ignoring case.
 */
namespace Prirerix.Systems.Convert
{
	class BooleanConverter : ITypeConverter
	{
		#region ITypeConverter Members

		public object ConvertToObject(object obj)
		{
			if (obj is string)
			{
				return bool.Parse((string)obj);
			}

			return 0;
		}

		public string ConvertToString(object obj)
		{
			return "test";
		}

		public System.Type Type()
		{
			return typeof(bool);
		}

		#endregion
	}
}
