/*
 * Serves shader include directives for the SharpDX D3D compiler by loading the included source
 * through the AssetLoader as a string and returning it as a read-only ASCII stream, which Close
 * later closes.
 */
using System;
using System.Text;
using System.IO;
using SharpDX.D3DCompiler;
using SharpDX;

namespace Prirerix.Loader
{
    class ShaderInclude : Include
    {
        private AssetLoader assetLoader;

        public ShaderInclude(AssetLoader assetLoader)
        {
            this.assetLoader = assetLoader;
        }

        public void Close(Stream stream)
        {
            stream.Close();
        }

        public Stream Open(IncludeType type, string fileName, Stream parentStream)
        {
            // Only the last extension is dropped, so "common.fx.hlsl" becomes asset "common.fx"; a
            // name without a dot makes Substring throw.
            var dot = fileName.LastIndexOf('.');
            var assetName = fileName.Substring(0, dot);
            var shader = assetLoader.GetAsset<string>(assetName);

            return new MemoryStream(Encoding.ASCII.GetBytes(shader), false);
        }

        public void Dispose() { }
        public IDisposable Shadow { get; set; }
    }
}
