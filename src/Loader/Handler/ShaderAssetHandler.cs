using System.IO;
using SharpDX.D3DCompiler;

namespace Prirerix.Loader.Handler
{
	/// <summary>
	/// Loads a compiled shader
	/// </summary>
	class ShaderAssetHandler : IAssetHandler
	{
		public object Handle(string filename)
		{
			return new ShaderBytecode(File.ReadAllBytes(filename));
		}
	}
}
