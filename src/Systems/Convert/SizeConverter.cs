/*
 * Turns a string holding exactly two integers into a System.Drawing.Size, width first; any other
 * input, including non-strings, yields an empty Size.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace Prirerix.Systems.Convert
{
	class SizeConverter : ITypeConverter
	{
		#region ITypeConverter Members

		public object ConvertToObject(object obj)
		{
			if (obj is string)
			{
				// parse the string and return a size object
				Regex matcher = new Regex(@"(\d+)", RegexOptions.Compiled);
				var matches = matcher.Matches((string)obj);

				// For "640x480" the two matches give Size(640, 480), while "1x2x3" gives three
				// matches and falls through to default; a digit run beyond int range makes
				// int.Parse throw.
				if(matches.Count == 2)
				{
					return new Size(int.Parse(matches[0].Value), int.Parse(matches[1].Value));
				}
			}

			return default(Size);
		}

		public string ConvertToString(object obj)
		{
			return "test";
		}

		public System.Type Type()
		{
			return typeof(Size);
		}

		#endregion
	}
}
