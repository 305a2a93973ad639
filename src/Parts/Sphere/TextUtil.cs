/*
 * Hands out the pixel positions of a Text one at a time, row by row. The constructor first
 * rescales every row in place into screen coordinates. getPoint then consumes the first entry of
 * text.Rows, removing it once all its pixels are given and returning false for that step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prirerix.Loader.Resource;
using SharpDX;

namespace Prirerix.Parts.Sphere {
    class TextUtil {
        private Text text;
        private Text.Row currentRow;
        /// <summary>
        /// Index of the next pixel in currentRow; it is reset to 0 whenever a row is removed.
        /// </summary>
        private int givenPixels;
        private int currentRowIndex;

        public TextUtil(Text text, Vector2 topLeft, Vector2 bottomRight) {
            this.text = text;
            convertTextPixels(text, topLeft, bottomRight);
        }

        public bool hasTextLeft() {
            return text.Rows.Count > 0;
        }

        /// <summary>
        /// For a row of 3 pixels, calls 1 to 3 return pixels 0 to 2, and call 4 removes the row and
        /// returns false. Rows[0] is read on first use, so a row must exist then.
        /// </summary>
        public bool getPoint(out Vector2 ret) {
            if (currentRow == null) {
                currentRow = text.Rows[0];
            }

            if (givenPixels == currentRow.Pixels.Count) {
                text.Rows.RemoveAt(0);
                if (text.Rows.Count > 0) {
                    currentRow = text.Rows[0];
                    ++currentRowIndex;
                }
                givenPixels = 0;

                ret = new Vector2();
                // row is finished. return information that the flying object can fly on a straight line
                return false;
            }

            ret = currentRow.Pixels[givenPixels++];
            return true;
        }

        public Text.Row getRow() {
            if (currentRow == null) {
                currentRow = text.Rows[0];
            }
            return currentRow;
        }

        /// <summary>
        /// Modifies the passed Text itself. Each unit becomes 50 pixels from topLeft, with Y
        /// subtracted: point (2,1) at (100,300) becomes (200,250).
        /// </summary>
        public void convertTextPixels(Text text, Vector2 topLeft, Vector2 bottomRight) {
            foreach (var row in text.Rows) {
                var newPixelsList = new List<Vector2>();
                foreach (var point in row.Pixels) {
                    var newPoint = new Vector2();
                    newPoint.X = topLeft.X + point.X * 50;
                    newPoint.Y = topLeft.Y - point.Y * 50;

                    newPixelsList.Add(newPoint);
                }
                row.Pixels = newPixelsList;

                row.Height *= 50;
                row.Width *= 50;
            }

            text.Width *= 100;
            text.Height *= 100;
        }
    }
}
