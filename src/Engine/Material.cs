using SharpDX;
using SharpDX.Direct3D11;

namespace Prirerix.Engine
{
	/// <summary>
	/// The textures and lighting values a mesh is drawn with
	/// </summary>
	public struct Material
	{
		public ShaderResourceView height;
		public ShaderResourceView texture;
		public bool transparent;
		public float lightAmbient;
		public float lightDistortion;
		public float lightPower;
		public float lightScale;
		public float specularPower;
		public Color3 subsurfaceColor;
	}
}
