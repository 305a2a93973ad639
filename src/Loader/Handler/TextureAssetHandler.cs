/*
 * Turns an image file into an immutable RGBA texture. It reads each pixel through System.Drawing
 * and uploads the packed array as the texture's only mip level.
 */
using System.Drawing;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Prirerix.Loader.Handler
{
	/// <summary>
	/// Loads an image into a texture
	/// </summary>
	class TextureAssetHandler : IAssetHandler
	{
		private Device device;

		public TextureAssetHandler(Device device)
		{
			this.device = device;
		}

		public object Handle(string filename)
		{
			using (var bitmap = new Bitmap(filename))
			{
				// Row-major, so in a 4-pixel-wide image pixel (1, 2) lands at 2 × 4 + 1 = 9.
				var pixels = new int[bitmap.Width * bitmap.Height];
				for (int y = 0; y < bitmap.Height; y++)
				{
					for (int x = 0; x < bitmap.Width; x++)
					{
						var color = bitmap.GetPixel(x, y);
						pixels[y * bitmap.Width + x] = new SharpDX.Color(color.R, color.G, color.B, color.A).ToRgba();
					}
				}

				using (var stream = DataStream.Create(pixels, true, false))
				{
					// An immutable texture takes its data only at creation; the row pitch is Width
					// × 4 bytes, one int per pixel.
					return new Texture2D(device, new Texture2DDescription()
					{
						ArraySize = 1,
						BindFlags = BindFlags.ShaderResource,
						CpuAccessFlags = CpuAccessFlags.None,
						Format = Format.R8G8B8A8_UNorm,
						Width = bitmap.Width,
						Height = bitmap.Height,
						MipLevels = 1,
						OptionFlags = ResourceOptionFlags.None,
						SampleDescription = new SampleDescription(1, 0),
						Usage = ResourceUsage.Immutable
					}, new DataRectangle(stream.DataPointer, bitmap.Width * 4));
				}
			}
		}
	}
}
