/*
 * Loads a Lanmeno3D model file by creating a Lanmeno3DFile on the device it was given.
 */
using Prirerix.Loader.Resource;
using SharpDX.Direct3D11;

namespace Prirerix.Loader.Handler
{
	class Lanmeno3DAssetHandler : IAssetHandler
	{
		private Device device;

		public Lanmeno3DAssetHandler(Device device)
		{
			this.device = device;
		}

		public object Handle(string filename)
		{
			return new Lanmeno3DFile(filename, device);
		}
	}
}
