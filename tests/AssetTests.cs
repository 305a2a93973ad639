/*
 * Builds a small folder of asset files and loads it with an AssetLoader using the registered
 * handlers. Some files are made in code: bitmaps, a hand-assembled 3D Studio chunk tree, text and
 * raw bytes. Others are copied from the application's data folder, so the test needs those files
 * next to the binaries. Each asset is then read back by its slash-separated name without
 * extension, and its type and content are checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.Loader.Resource;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Xunit;

namespace Prirerix.Tests
{
    public class AssetTests
    {
        /// <summary>
        /// Writes the id as 2 bytes, then a 4-byte length that counts the 6 header bytes plus the
        /// body, then the body; for example, a 4-byte body gives a length of 10 and 10 bytes in
        /// all.
        /// </summary>
        static byte[] Chunk(ushort id, params byte[][] body)
        {
            var data = body.SelectMany(b => b).ToArray();
            return BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(6 + data.Length)).Concat(data).ToArray();
        }

        /// <summary>
        /// A float becomes 4 bytes and any other value is cast to ushort, giving 2 bytes, so
        /// Values(3, 0f) is 6 bytes.
        /// </summary>
        static byte[] Values(params object[] values)
        {
            return values.SelectMany(v => v is float ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes((ushort)(int)v)).ToArray();
        }

        /// <summary>
        /// A 3D Studio file with one mesh object: a triangle with mapping coordinates
        /// </summary>
        static byte[] ThreeDS()
        {
            return Chunk(0x4D4D, Chunk(0x3D3D, Chunk(0x4000, Encoding.ASCII.GetBytes("tri\0"), Chunk(0x4100,
                Chunk(0x4110, Values(3, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f)),
                Chunk(0x4120, Values(1, 0, 1, 2, 7), Chunk(0x4150, new byte[4])),
                Chunk(0x4140, Values(3, 0f, 0f, 1f, 0f, 0f, 1f))))));
        }

        [Fact]
        public void LoadsEachExtensionDemoRegistersIntoItsResourceUnderItsName()
        {
            var folder = Shared.TempFolder();
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Action<string, byte[]> write = (name, bytes) =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
                File.WriteAllBytes(Path.Combine(folder, name), bytes);
            };
            using (var bitmap = new Bitmap(3, 2))
            {
                // The images are saved with Bitmap.Save rather than the write helper, so their
                // folder has to be created here first.
                Directory.CreateDirectory(Path.Combine(folder, "img"));
                bitmap.Save(Path.Combine(folder, "img/a.png"), ImageFormat.Png);
                bitmap.Save(Path.Combine(folder, "img/b.jpg"), ImageFormat.Jpeg);
            }
            write("models/tri.3ds", ThreeDS());
            foreach (var extension in new[] { "fx", "xml", "txt", "hlsl" }) write("text/" + extension + "." + extension, Encoding.UTF8.GetBytes(extension));
            write("music/song.mid", File.ReadAllBytes(Path.Combine(data, "music/javuridemo_28.mid")));
            write("music/song2.ogg", new byte[0]);
            write("models/ball.lanmeno", File.ReadAllBytes(Path.Combine(data, "models/ball.lanmeno")));
            write("img/tekstit.text", File.ReadAllBytes(Path.Combine(data, "img/tekstit.text")));
            write("compiled/shader.fxo", new byte[] { 1, 2, 3 });
            write("notes.md", new byte[] { 1 });

            var loader = new AssetLoader(folder);
            // Registers every extension and handler pair found under "handlers" in Shared.Assets,
            // one extension per call.
            foreach (var handler in Shared.Get<Dictionary<string, IAssetHandler>>(Shared.Assets, "handlers"))
            {
                loader.RegisterAssetHandler(handler.Value, handler.Key);
            }
            var progress = new List<float>();
            loader.ProgressChanged += percent => progress.Add(percent);
            loader.Load();

            // Thirteen files are written, but notes.md is expected to have no handler and be
            // filtered out, so progress rises in twelve steps: 8.33, 16.67 and so on up to 100.
            Assert.Equal(Enumerable.Range(1, 12).Select(i => 100f * i / 12), progress);
            Assert.Equal(Format.R8G8B8A8_UNorm, loader.GetAsset<Texture2D>("img/a").Description.Format);
            Assert.Equal(3, loader.GetAsset<Texture2D>("img/b").Description.Width);
            var mesh = loader.GetAsset<StaticMesh>("models/tri");
            Assert.Equal(new[] { 3, 3 }, new[] { mesh.vertexCount, mesh.indexCount });
            // The third vertex comes from the last three floats of the vertex list written in
            // ThreeDS.
            Assert.Equal(new SharpDX.Vector3(0, 1, 0), mesh.vertexPositions[2]);
            Assert.Equal("hlsl", loader.GetAsset<string>("text/hlsl"));
            Assert.Equal(13, loader.GetAsset<Midi>("music/song").tracks.Length);
            // For the empty ogg file the asset is expected to be its full path rather than its
            // content.
            Assert.Equal(Path.Combine(folder, "music", "song2.ogg"), loader.GetAsset<string>("music/song2"));
            Assert.NotNull(loader.GetAsset<Lanmeno3DFile>("models/ball").getMesh("GeoSphere001"));
            Assert.Equal(2, loader.GetAsset<Text>("img/tekstit").Rows.Count);
            // The implicit conversion gives back the file's bytes unchanged.
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])loader.GetAsset<ShaderBytecode>("compiled/shader"));
            Assert.Throws<KeyNotFoundException>(() => loader.GetAsset<object>("notes"));
        }
    }
}
