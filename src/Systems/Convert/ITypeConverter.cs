namespace Prirerix.Systems.Convert
{
	/// <summary>
	/// Converts console values from and to strings
	/// </summary>
	public interface ITypeConverter
	{
		object ConvertToObject(object obj);

		string ConvertToString(object obj);

		System.Type Type();
	}
}
