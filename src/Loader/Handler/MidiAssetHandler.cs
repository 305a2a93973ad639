/*
 * Wraps a file name into a new Resource.Midi, returned as object.
 */
namespace Prirerix.Loader.Handler
{
	class MidiAssetHandler : IAssetHandler
	{
		public MidiAssetHandler()
		{
		}

		public object Handle(string filename)
		{
			return new Resource.Midi(filename);
		}
	}
}
