/*
 * Holds a text rendered as an image: an overall size and a list of rows, each row with its own
 * size and pixel positions. The constructors start the lists empty so Add works at once.
 */
using System.Collections.Generic;
using SharpDX;

namespace Prirerix.Loader.Resource
{
	/// <summary>
	/// A representation of a text as image
	/// </summary>
	public class Text
	{
		public int Height { get; set; }
		public int Width { get; set; }
		public List<Row> Rows { get; set; }

		public Text()
		{
			Rows = new List<Row>();
		}

		public class Row
		{
			public int Height { get; set; }
			public int Width { get; set; }
			public List<Vector2> Pixels { get; set; }

			public Row()
			{
				Pixels = new List<Vector2>();
			}
		}
	}
}
