using System.Collections.Generic;
using System.Linq;
using Prirerix.Engine;
using SharpDX.Direct3D11;

namespace Prirerix.PostProcess
{
	/// <summary>
	/// Runs the added filters over each frame in ascending order
	/// </summary>
	public static class PostProcessSystem
	{
		private static List<KeyValuePair<int, IFilter<ShaderResourceView, ShaderResourceView>>> filters = new List<KeyValuePair<int, IFilter<ShaderResourceView, ShaderResourceView>>>();

		/// <summary>
		/// The depth view of the frame being processed
		/// </summary>
		public static ShaderResourceView Depth { get; private set; }

		public static void AddFilter(int order, IFilter<ShaderResourceView, ShaderResourceView> filter)
		{
			filters.Add(new KeyValuePair<int, IFilter<ShaderResourceView, ShaderResourceView>>(order, filter));
		}

		public static void Remove(IFilter<ShaderResourceView, ShaderResourceView> filter)
		{
			filters.RemoveAll(pair => pair.Value == filter);
		}

		/// <summary>
		/// Gives each filter the previous one's output and returns the last output, or input when there is no filter
		/// </summary>
		public static ShaderResourceView Apply(ShaderResourceView input, ShaderResourceView depth, Scene scene)
		{
			Depth = depth;
			foreach (var filter in filters.OrderBy(pair => pair.Key).Select(pair => pair.Value))
			{
				filter.input = input;
				filter.Apply(scene);
				input = filter.output;
			}
			return input;
		}
	}
}
