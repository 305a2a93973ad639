/*
 * Reads a whole file as UTF-8 text and returns the resulting string as the handled asset object.
 */
using System;
using System.Text;
using System.IO;
using SharpDX;


namespace Prirerix.Loader.Handler
{
    class TextfileAssetHandler : IAssetHandler
    {
        public TextfileAssetHandler()
        {
        }

        public Object Handle(string filename)
        {
            using TextReader reader = new StreamReader(filename, Encoding.UTF8);

            return reader.ReadToEnd();
        }
    }
}
