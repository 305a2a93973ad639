namespace Prirerix.Loader.Handler {
    using System;
    using System.Drawing;
    using System.Linq;
    using Prirerix.Loader.Resource;
    using SharpDX;

    /// <summary>
    /// Represents an <see cref="IAssetHandler"/> handling <see cref="Text"/> respources from Images.
    /// </summary>
    internal class ImageTextHandler : IAssetHandler {
		/// <summary>
		/// Handles an arbitrary file and extracts its underlying <see cref="Text"/>.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <returns>The extract <see cref="Text"/>.</returns>
		public object Handle(String filename) {
            using var bitmap = new Bitmap(filename);

            var text = new Text();
            byte greyThreshold = 120;
            var currentHeight = 0;

            var currentRow = new Text.Row();

            int startHeight = -1;
            int maxWidth = 0;

            // the pass below the bottom row ends a row that reaches it
            for (int height = 0; height <= bitmap.Height; height++) {
                for (int width = 0; width < bitmap.Width && height < bitmap.Height; width++) {
                    var color = bitmap.GetPixel(width, height);
                    // A pixel counts as ink only when all three channels are below the threshold.
                    if (color.R < greyThreshold && color.G < greyThreshold && color.B < greyThreshold) {
                        if (startHeight == -1)
                            startHeight = height;

                        currentHeight++;
                        // X stays absolute, while Y is relative to the row's first inked scanline.
                        currentRow.Pixels.Add(new Vector2(width, height - startHeight));
                        if (width > maxWidth)
                            maxWidth = width;
                    }
                }

                // A row closes on the first scanline without ink. Ink from y 10 to 17 closes at 18
                // with Height 8. Width is the largest x index, not a pixel count.
                if (currentHeight == 0 && currentRow.Pixels.Count > 0) {
                    currentRow.Height = height - startHeight;
                    currentRow.Width = maxWidth;
                    text.Rows.Add(currentRow);
                    currentRow = new Text.Row();
                    startHeight = -1;
                    maxWidth = 0;
                }

                currentHeight = 0;
            }

            return text;
        }
    }
}
