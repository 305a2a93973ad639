namespace Prirerix.Engine
{
	/// <summary>
	/// A mesh drawn with its material
	/// </summary>
	public sealed class Renderable : IComponent
	{
		public IMesh mesh;
		public Material material;
	}
}
