namespace Prirerix.Loader
{
	/// <summary>
	/// Loads one kind of asset file into its resource
	/// </summary>
	public interface IAssetHandler
	{
		object Handle(string filename);
	}
}
