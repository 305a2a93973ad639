namespace Prirerix.Systems
{
	/// <summary>
	/// A method that can be called from the console
	/// </summary>
	public delegate void ConsoleCallback(params object[] parameters);
}
