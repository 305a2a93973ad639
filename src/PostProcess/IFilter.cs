using Prirerix.Engine;

namespace Prirerix.PostProcess
{
	/// <summary>
	/// A filter working on its input in place
	/// </summary>
	public interface IFilter<T>
	{
		T input { set; }

		void Apply(Scene scene);
	}

	/// <summary>
	/// A filter giving its output from its input
	/// </summary>
	public interface IFilter<TIn, TOut> : IFilter<TIn>
	{
		TOut output { get; }
	}
}
