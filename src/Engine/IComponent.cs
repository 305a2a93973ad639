namespace Prirerix.Engine
{
	/// <summary>
	/// A component of a scene object
	/// </summary>
	public interface IComponent
	{
	}
}
