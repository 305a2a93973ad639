/*
 * Draws a small PNG with known dark pixels, loads it through ImageTextHandler into a Text, and
 * checks how it splits into rows and how TextUtil maps those rows to points in a target area.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Prirerix.Loader.Handler;
using Prirerix.Loader.Resource;
using Prirerix.Parts.Sphere;
using SharpDX;
using Point = System.Drawing.Point;
using Xunit;

namespace Prirerix.Tests
{
    public class TextTests
    {
        /// <summary>
        /// Two rows of dark pixels on white: a 2x2 block at (1,2), and a 3x1 line at (2,6) with a grey pixel that is not dark
        /// </summary>
        static Text Image()
        {
            var file = Path.Combine(Shared.TempFolder(), "text.text");
            using (var bitmap = new Bitmap(6, 9))
            {
                // A new Bitmap starts fully transparent, so it is cleared to white first.
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(System.Drawing.Color.White);
                foreach (var p in new[] { new Point(1, 2), new Point(2, 2), new Point(1, 3), new Point(2, 3), new Point(2, 6), new Point(3, 6), new Point(4, 6) })
                {
                    bitmap.SetPixel(p.X, p.Y, System.Drawing.Color.Black);
                }
                // This light grey pixel lies on the second row but must not count as dark.
                bitmap.SetPixel(5, 6, System.Drawing.Color.FromArgb(200, 200, 200));
                bitmap.Save(file, ImageFormat.Png);
            }
            return (Text)new ImageTextHandler().Handle(file);
        }

        [Fact]
        public void ImageTextSplitsDarkPixelsIntoRowsAtWhiteLines()
        {
            var text = Image();

            // The all-white lines between image rows 3 and 6 split the text, giving heights 2 and
            // 1.
            Assert.Equal(new[] { 2, 1 }, text.Rows.Select(row => row.Height));
            Assert.Equal(new[] { 2, 4 }, text.Rows.Select(row => row.Width));
            // Pixel y is relative to the row's top, so image row 2 becomes 0, while x keeps its
            // image column.
            Assert.Equal(new[] { new Vector2(1, 0), new Vector2(2, 0), new Vector2(1, 1), new Vector2(2, 1) }, text.Rows[0].Pixels);
            Assert.Equal(new[] { new Vector2(2, 0), new Vector2(3, 0), new Vector2(4, 0) }, text.Rows[1].Pixels);
        }

        [Fact]
        public void TextUtilGivesEachRowsPointsInTheTextAreaThenEndsTheRow()
        {
            // The expected values fit 50 units per pixel, so Height 100 is the first row's 2 pixel
            // lines times 50.
            var util = new TextUtil(Image(), new Vector2(-7000, 2000), new Vector2(-3000, -2000));
            Assert.Equal(100, util.getRow().Height);

            var points = new System.Collections.Generic.List<Vector2>();
            Vector2 point;
            while (util.getPoint(out point)) points.Add(point);
            // Pixel (1,0) lands at x -7000 + 1*50 = -6950 and y 2000 - 0*50, so y falls from the
            // area's first corner.
            Assert.Equal(new[] { new Vector2(-6950, 2000), new Vector2(-6900, 2000), new Vector2(-6950, 1950), new Vector2(-6900, 1950) }, points);
            Assert.True(util.hasTextLeft());

            // Draining the second row's points leaves no text.
            while (util.getPoint(out point)) { }
            Assert.False(util.hasTextLeft());
        }
    }
}
