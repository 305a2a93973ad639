/*
 * Resolves a sound asset by returning its filename unchanged, without loading anything.
 */
namespace Prirerix.Loader.Handler
{
    internal class SoundAssetHandler : IAssetHandler
    {
        public object Handle(string filename)
        {
            return filename;
        }
    }
}
